using System.Text;
using System.Text.RegularExpressions;
using VALROVO.PhoneDesk.Core.Diagnostics;

namespace VALROVO.PhoneDesk.Core.Hfp;

/// <summary>
/// The hands-free side of HFP over the phone's RFCOMM stream: AT commands out, one final
/// OK / ERROR / +CME ERROR back for each, and the phone's unsolicited +CIEV, RING and +CLIP raised.
/// </summary>
public sealed partial class HfpClient(Stream stream) : IAsyncDisposable
{
    private const string Area = "HFP";
    /// <summary>Supported features sent with AT+BRSF: CLI presentation and enhanced call status.</summary>
    private const int Features = 0x04 | 0x20;
    private static readonly TimeSpan ReplyTime = TimeSpan.FromSeconds(10);

    private readonly Stream _stream = stream;
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private readonly List<string> _lines = [];
    private readonly Dictionary<int, string> _indicatorNames = [];
    private TaskCompletionSource<AtResult>? _pending;

    /// <summary>An indicator changed: its name (e.g. "callsetup") and new value.</summary>
    public event Action<string, int>? IndicatorChanged;

    public event Action? Ring;

    /// <summary>The caller's number from +CLIP.</summary>
    public event Action<string>? CallerId;

    /// <summary>The link ended.</summary>
    public event Action? Closed;

    /// <summary>
    /// Starts reading and sets up the service level connection. Returns every indicator's
    /// current value by name.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> ConnectAsync(CancellationToken ct = default)
    {
        _ = Task.Run(ReadLoopAsync, CancellationToken.None);
        await RequireAsync($"AT+BRSF={Features}", ct).ConfigureAwait(false);
        var support = await RequireAsync("AT+CIND=?", ct).ConfigureAwait(false);
        var names = IndicatorName().Matches(string.Join(",", support.Lines)).Select(m => m.Groups[1].Value).ToList();
        var values = await RequireAsync("AT+CIND?", ct).ConfigureAwait(false);
        var current = values.Lines.FirstOrDefault(l => l.StartsWith("+CIND:"))?[6..].Split(',') ?? [];
        var result = new Dictionary<string, int>();
        lock (_indicatorNames)
        {
            for (var i = 0; i < names.Count; i++)
            {
                _indicatorNames[i + 1] = names[i];
                if (i < current.Length && int.TryParse(current[i], out var value)) result[names[i]] = value;
            }
        }
        await RequireAsync("AT+CMER=3,0,0,1", ct).ConfigureAwait(false);
        await RequireAsync("AT+CLIP=1", ct).ConfigureAwait(false);
        Log.Info(Area, "Service level connection up: " + string.Join(", ", result.Select(p => $"{p.Key}={p.Value}")));
        return result;
    }

    public Task<AtResult> DialAsync(string number) => SendAsync($"ATD{number};");

    public Task<AtResult> AnswerAsync() => SendAsync("ATA");

    public Task<AtResult> HangUpAsync() => SendAsync("AT+CHUP");

    public Task<AtResult> SendDtmfAsync(char digit) => SendAsync($"AT+VTS={digit}");

    /// <summary>Sends one command and waits for its final result.</summary>
    public async Task<AtResult> SendAsync(string command, CancellationToken ct = default)
    {
        await _commandLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var pending = new TaskCompletionSource<AtResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lines)
            {
                _lines.Clear();
                _pending = pending;
            }
            await _stream.WriteAsync(Encoding.ASCII.GetBytes(command + "\r"), ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
            var result = await pending.Task.WaitAsync(ReplyTime, ct).ConfigureAwait(false);
            if (!result.Ok) Log.Warn(Area, $"{command}: {result.Final}");
            return result;
        }
        finally
        {
            _commandLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stream.DisposeAsync().ConfigureAwait(false);
        _commandLock.Dispose();
    }

    private async Task<AtResult> RequireAsync(string command, CancellationToken ct)
    {
        var result = await SendAsync(command, ct).ConfigureAwait(false);
        return result.Ok ? result : throw new IOException($"The phone refused {command} ({result.Final}).");
    }

    private async Task ReadLoopAsync()
    {
        var line = new StringBuilder();
        var buffer = new byte[512];
        try
        {
            int read;
            while ((read = await _stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    if (c is not ('\r' or '\n'))
                    {
                        line.Append(c);
                        continue;
                    }
                    if (line.Length > 0) OnLine(line.ToString().Trim());
                    line.Clear();
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn(Area, "Link closed: " + e.Message);
        }
        _pending?.TrySetException(new IOException("The phone's Bluetooth link closed."));
        Closed?.Invoke();
    }

    private void OnLine(string line)
    {
        if (line is "OK" or "ERROR" || line.StartsWith("+CME ERROR"))
        {
            lock (_lines) _pending?.TrySetResult(new AtResult(line == "OK", line, _lines.ToList()));
        }
        else if (line == "RING")
        {
            Ring?.Invoke();
        }
        else if (line.StartsWith("+CIEV:"))
        {
            var parts = line[6..].Split(',');
            string? name;
            lock (_indicatorNames) name = int.TryParse(parts[0], out var index) ? _indicatorNames.GetValueOrDefault(index) : null;
            if (name is not null && parts.Length > 1 && int.TryParse(parts[1], out var value)) IndicatorChanged?.Invoke(name, value);
        }
        else if (line.StartsWith("+CLIP:"))
        {
            CallerId?.Invoke(line[6..].Split(',')[0].Trim().Trim('"'));
        }
        else
        {
            lock (_lines) _lines.Add(line);
        }
    }

    [GeneratedRegex("\\(\"([^\"]+)\"")]
    private static partial Regex IndicatorName();
}
