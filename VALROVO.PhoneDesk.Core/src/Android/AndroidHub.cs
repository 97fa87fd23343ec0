using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using VALROVO.PhoneDesk.Core.Diagnostics;

namespace VALROVO.PhoneDesk.Core.Android;

/// <summary>
/// Where Android phones reach this PC over Wi-Fi: it listens on a TCP port, pairs a
/// phone that brings the code of the current offer, lets a paired phone in with its key, and keeps
/// one live <see cref="AndroidChannel"/> per device, pinging it and closing it when it goes quiet.
/// </summary>
public sealed class AndroidHub : IAsyncDisposable
{
    private const string Area = "Android";
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(60);

    private readonly AndroidPairing _pairing;
    private readonly string _machineName;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, AndroidChannel> _channels = new();

    /// <param name="port">The port to listen on; 0 takes any free one.</param>
    public AndroidHub(string dataDirectory, string machineName, int port = 47821)
    {
        _pairing = new AndroidPairing(dataDirectory);
        _machineName = machineName;
        _listener = new TcpListener(IPAddress.Any, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The paired devices.</summary>
    public IReadOnlyList<AndroidDevice> Devices => _pairing.Devices;

    /// <summary>A phone finished pairing. Raised on a background thread.</summary>
    public event Action<AndroidDevice>? DevicePaired;

    /// <summary>A device's channel opened, before it starts reading. Raised on a background thread.</summary>
    public event Action<AndroidChannel>? ChannelOpened;

    /// <summary>The IPv4 addresses of this PC's network interfaces that are up, loopback aside.</summary>
    public static IReadOnlyList<string> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
        .Select(a => a.Address.ToString())
        .ToList();

    public void Start()
    {
        _listener.Start();
        Log.Info(Area, $"Listening on port {Port}");
        _ = Task.Run(AcceptLoopAsync);
        _ = Task.Run(HeartbeatLoopAsync);
    }

    /// <summary>The device's live channel, if it is connected now.</summary>
    public AndroidChannel? ChannelFor(string deviceId) => _channels.GetValueOrDefault(deviceId);

    /// <summary>A new code for the QR code, replacing the last one.</summary>
    public PairingOffer CreatePairingOffer() => _pairing.CreateOffer(code =>
        $"valrovo-phone://pair?hosts={string.Join(",", LocalAddresses())}&port={Port}&code={code}&pc={Uri.EscapeDataString(_machineName)}");

    public void CancelPairing() => _pairing.Cancel();

    public async Task ForgetAsync(string id)
    {
        _pairing.Forget(id);
        if (_channels.TryRemove(id, out var channel)) await channel.DisposeAsync();
        Log.Info(Area, $"Forgot {id}");
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        foreach (var channel in _channels.Values) await channel.DisposeAsync();
        _channels.Clear();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                _ = Task.Run(() => AdmitAsync(client));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // the hub stopped
        }
    }

    /// <summary>The first line decides: <c>pair</c> with the offer's code, or <c>hello</c> with the key.</summary>
    private async Task AdmitAsync(TcpClient client)
    {
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        var stream = client.GetStream();
        var reader = new JsonLineReader(stream);
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            wait.CancelAfter(SilenceLimit);
            var first = await reader.ReadAsync(wait.Token) ?? throw new IOException("closed before saying hello");
            var type = (string?)first["type"];
            var id = (string?)first["id"] ?? string.Empty;
            var name = (string?)first["name"] ?? id;
            AndroidDevice? device = null;
            var reply = new JsonObject { ["type"] = "welcome" };
            if (type == "pair" && id.Length > 0 && _pairing.TryPair((string?)first["code"], id, name) is { } paired)
            {
                device = paired.Device;
                reply = new JsonObject { ["type"] = "paired", ["key"] = paired.Key };
            }
            else if (type == "hello")
            {
                device = _pairing.Verify(id, (string?)first["key"]);
            }
            if (device is null)
            {
                Log.Warn(Area, $"Refused {type} from {remote}");
                var error = new JsonObject { ["type"] = "error", ["text"] = type == "pair" ? "Wrong or expired code" : "Not paired with this PC" };
                await stream.WriteAsync(Encoding.UTF8.GetBytes(error.ToJsonString() + "\n"), wait.Token);
                client.Dispose();
                return;
            }

            var channel = new AndroidChannel(stream, reader, device.Id, device.Name, remote);
            channel.Closed += c => _channels.TryRemove(KeyValuePair.Create(c.DeviceId, c));
            AndroidChannel? older = null;
            _channels.AddOrUpdate(device.Id, channel, (_, old) => { older = old; return channel; });
            if (older is not null) await older.DisposeAsync();
            await channel.SendAsync(reply);
            ChannelOpened?.Invoke(channel);
            channel.Start();
            if (type == "pair") DevicePaired?.Invoke(device);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or OperationCanceledException or SocketException or ObjectDisposedException)
        {
            Log.Warn(Area, $"{remote} dropped before joining: {e.Message}");
            client.Dispose();
        }
    }

    private async Task HeartbeatLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(PingEvery, _cts.Token);
                foreach (var channel in _channels.Values)
                {
                    if (DateTimeOffset.Now - channel.LastHeard > SilenceLimit)
                    {
                        Log.Warn(Area, $"{channel.DeviceName} went quiet");
                        await channel.DisposeAsync();
                        continue;
                    }
                    try
                    {
                        await channel.SendAsync(new JsonObject { ["type"] = "ping" });
                    }
                    catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
                    {
                        await channel.DisposeAsync();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // the hub stopped
        }
    }
}
