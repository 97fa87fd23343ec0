using System.Text;
using System.Text.Json.Nodes;
using VALROVO.PhoneDesk.Core.Diagnostics;

namespace VALROVO.PhoneDesk.Core.Android;

/// <summary>
/// One live control connection to a paired phone: newline-delimited JSON objects
/// read from the stream and handed to whoever subscribed. Heartbeat and protocol-level handling live in
/// AndroidHub and AndroidSession, not here.
/// </summary>
public sealed class AndroidChannel : IAsyncDisposable
{
    private const string Area = "Android";

    private readonly Stream _stream;
    private readonly JsonLineReader _reader;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// 0 while open, 1 once closed; only ever set through Interlocked.
    /// </summary>
    private int _closed;

    internal AndroidChannel(Stream stream, JsonLineReader reader, string deviceId, string deviceName, string remote)
    {
        _stream = stream;
        _reader = reader;
        DeviceId = deviceId;
        DeviceName = deviceName;
        Remote = remote;
    }

    /// <summary>When we last received a message from the phone. For diagnostics/UI.</summary>
    public DateTimeOffset LastHeard { get; private set; } = DateTimeOffset.Now;

    /// <summary>The phone's stable id from <c>hello</c>.</summary>
    public string DeviceId { get; }

    /// <summary>Human-readable name the phone reported.</summary>
    public string DeviceName { get; }

    /// <summary>Remote endpoint, for Activity/diagnostics.</summary>
    public string Remote { get; }

    /// <summary>False once the link has dropped.</summary>
    public bool IsOpen => _closed == 0;

    /// <summary>An incoming, decoded message.</summary>
    public event Action<AndroidChannel, JsonObject>? Received;

    /// <summary>Fires once when the link ends for any reason.</summary>
    public event Action<AndroidChannel>? Closed;

    /// <summary>Begins the background read loop. Call once after wiring up handlers.</summary>
    public void Start() => _ = Task.Run(ReadLoopAsync);

    /// <summary>Sends one message, serialised against concurrent senders.</summary>
    public async Task SendAsync(JsonObject message)
    {
        // Encoded before taking the lock so serialisation stays outside it; the newline marks the
        // end of the message for the reader.
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await _writeLock.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(bytes, _cts.Token).ConfigureAwait(false);
            await _stream.FlushAsync(_cts.Token).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        var type = (string?)message["type"];
        // Heartbeat pings are left out of the log to keep it readable.
        if (type != "ping") Log.Info(Area, $"> {type}");
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancelling first aborts a pending read, lock wait or write, so the loop exits through
        // the cancellation path.
        _cts.Cancel();
        await _stream.DisposeAsync().ConfigureAwait(false);
        OnClosed();
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var message = await _reader.ReadAsync(_cts.Token).ConfigureAwait(false);
                // The reader returns null when the stream ends.
                if (message is null) break; // clean close
                LastHeard = DateTimeOffset.Now;
                var type = (string?)message["type"];
                if (type != "pong") Log.Info(Area, $"< {type}");
                // Handlers run on the read loop, so the next line is not read until they return.
                Received?.Invoke(this, message);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn(Area, $"{DeviceName} link closed: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        OnClosed();
    }

    private void OnClosed()
    {
        // Both DisposeAsync and the read loop end up here, so the exchange lets only the first
        // caller log and raise Closed.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        Log.Info(Area, $"{DeviceName} disconnected");
        Closed?.Invoke(this);
    }
}
