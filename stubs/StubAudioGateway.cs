// Stand-in for a Bluetooth phone's Handsfree Audio Gateway (HFP), the device this machine lacks.
// It speaks the gateway's side of the AT command set over any Stream: the service level
// connection, call and status indicators reported with +CIEV, RING and +CLIP for an incoming call,
// and ATD / ATA / AT+CHUP / AT+VTS. Tests ring it, call out from its keypad and change its battery.
using System.Text;

namespace VALROVO.PhoneDesk.Stubs;

public sealed class StubAudioGateway
{
    private static readonly string[] Names = ["service", "call", "callsetup", "battchg", "signal", "roam"];
    private readonly int[] _values = [1, 0, 0, 5, 4, 0];
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private bool _reporting;
    private bool _callerId;

    public StubAudioGateway(Stream stream)
    {
        _stream = stream;
        _ = Task.Run(RunAsync);
    }

    /// <summary>Every command the hands-free side sent, in order.</summary>
    public List<string> Commands { get; } = [];

    /// <summary>Makes the next dials fail with ERROR.</summary>
    public bool RefuseDial { get; set; }

    public async Task RingAsync(string number)
    {
        await SetAsync("callsetup", 1);
        await SendAsync("RING");
        if (_callerId) await SendAsync($"+CLIP: \"{number}\",145");
    }

    public Task SetBatteryAsync(int level) => SetAsync("battchg", level);

    /// <summary>An outgoing call as the phone reports it: set up, ringing out, then connected.</summary>
    public async Task CallFromKeypadAsync()
    {
        await SetAsync("callsetup", 2);
        await SetAsync("callsetup", 3);
        await SetAsync("call", 1);
        await SetAsync("callsetup", 0);
    }

    private async Task RunAsync()
    {
        var line = new StringBuilder();
        var buffer = new byte[256];
        int read;
        try
        {
            while ((read = await _stream.ReadAsync(buffer)) > 0)
            {
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    if (c != '\r') { line.Append(c); continue; }
                    var command = line.ToString().Trim();
                    line.Clear();
                    lock (Commands) Commands.Add(command);
                    await HandleAsync(command);
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // the hands-free side hung up the link
        }
    }

    private async Task HandleAsync(string command)
    {
        int Value(string name) => _values[Array.IndexOf(Names, name)];
        if (command.StartsWith("AT+BRSF=")) await SendAsync("+BRSF: 871");
        else if (command == "AT+CIND=?") await SendAsync("+CIND: " + string.Join(",", Names.Select(n => $"(\"{n}\",(0-5))")));
        else if (command == "AT+CIND?") await SendAsync("+CIND: " + string.Join(",", _values));
        else if (command.StartsWith("AT+CMER=3,0,0,1")) _reporting = true;
        else if (command == "AT+CLIP=1") _callerId = true;
        else if (command.StartsWith("ATD") && command.EndsWith(';') && !RefuseDial && Value("call") == 0)
        {
            await SendAsync("OK");
            await CallFromKeypadAsync();
            return;
        }
        else if (command == "ATA" && Value("callsetup") == 1)
        {
            await SendAsync("OK");
            await SetAsync("call", 1);
            await SetAsync("callsetup", 0);
            return;
        }
        else if (command == "AT+CHUP" && (Value("call") == 1 || Value("callsetup") > 0))
        {
            await SendAsync("OK");
            await SetAsync(Value("call") == 1 ? "call" : "callsetup", 0);
            return;
        }
        else if (!(command.StartsWith("AT+VTS=") && Value("call") == 1))
        {
            await SendAsync("ERROR");
            return;
        }
        await SendAsync("OK");
    }

    private async Task SetAsync(string name, int value)
    {
        var index = Array.IndexOf(Names, name);
        _values[index] = value;
        if (_reporting) await SendAsync($"+CIEV: {index + 1},{value}");
    }

    private async Task SendAsync(string line)
    {
        await _writeLock.WaitAsync();
        try
        {
            await _stream.WriteAsync(Encoding.ASCII.GetBytes($"\r\n{line}\r\n"));
            await _stream.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
