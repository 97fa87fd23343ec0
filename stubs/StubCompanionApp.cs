// Stand-in for the PhoneDesk companion app on an Android phone, the device this machine lacks.
// It connects to a hub's port on this machine, pairs with a code or says hello with its key, then
// acts as the phone: it answers dial / answer / hangup with call states, acknowledges sms with
// sms-sent (ok unless told to refuse), answers ping with pong, and sends an incoming call or
// sms-received when a test asks.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace VALROVO.PhoneDesk.Stubs;

public sealed class StubCompanionApp : IAsyncDisposable
{
    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private string _number = "";

    private StubCompanionApp(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
        _reader = new StreamReader(_stream, Encoding.UTF8);
    }

    /// <summary>The PC's answer to pair or hello.</summary>
    public JsonObject? Reply { get; private set; }

    /// <summary>The link key the PC gave when pairing.</summary>
    public string? Key => (string?)Reply?["key"];

    public bool Joined => (string?)Reply?["type"] is "paired" or "welcome";

    /// <summary>Every message the PC sent after joining.</summary>
    public List<JsonObject> Received { get; } = [];

    /// <summary>Completes when the PC closes the link.</summary>
    public Task Closed { get; private set; } = Task.CompletedTask;

    public bool RefuseSms { get; set; }

    public static Task<StubCompanionApp> PairAsync(int port, string code, string id = "stub-phone", string name = "Stub Pixel")
        => JoinAsync(port, new JsonObject { ["type"] = "pair", ["code"] = code, ["id"] = id, ["name"] = name });

    public static Task<StubCompanionApp> HelloAsync(int port, string key, string id = "stub-phone", string name = "Stub Pixel")
        => JoinAsync(port, new JsonObject { ["type"] = "hello", ["id"] = id, ["name"] = name, ["key"] = key });

    public Task RingAsync(string number) => CallAsync("incoming", number);

    public Task ReceiveSmsAsync(string number, string? name, string text, DateTimeOffset time)
        => SendAsync(new JsonObject { ["type"] = "sms-received", ["number"] = number, ["name"] = name, ["text"] = text, ["time"] = time.ToUnixTimeMilliseconds() });

    public async ValueTask DisposeAsync()
    {
        _client.Dispose();
        await Closed;
    }

    private static async Task<StubCompanionApp> JoinAsync(int port, JsonObject first)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var app = new StubCompanionApp(client);
        await app.SendAsync(first);
        var line = await app._reader.ReadLineAsync();
        app.Reply = line is null ? null : JsonNode.Parse(line) as JsonObject;
        if (app.Joined) app.Closed = Task.Run(app.RunAsync);
        return app;
    }

    private async Task RunAsync()
    {
        try
        {
            while (await _reader.ReadLineAsync() is { } line)
            {
                var message = (JsonObject)JsonNode.Parse(line)!;
                lock (Received) Received.Add(message);
                switch ((string?)message["type"])
                {
                    case "dial":
                        _number = (string?)message["number"] ?? "";
                        await CallAsync("dialing", _number);
                        await CallAsync("alerting", _number);
                        await CallAsync("active", _number);
                        break;
                    case "answer":
                        await CallAsync("active", _number);
                        break;
                    case "hangup":
                        await CallAsync("idle", _number);
                        break;
                    case "sms":
                        await SendAsync(new JsonObject { ["type"] = "sms-sent", ["id"] = (string?)message["id"], ["ok"] = !RefuseSms });
                        break;
                    case "ping":
                        await SendAsync(new JsonObject { ["type"] = "pong" });
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // the link is gone
        }
    }

    private Task CallAsync(string state, string number)
    {
        _number = number;
        return SendAsync(new JsonObject { ["type"] = "call", ["state"] = state, ["number"] = number });
    }

    private async Task SendAsync(JsonObject message)
    {
        await _writeLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(Encoding.UTF8.GetBytes(message.ToJsonString() + "\n"));
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
