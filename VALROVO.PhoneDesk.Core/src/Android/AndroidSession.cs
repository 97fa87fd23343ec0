using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using VALROVO.PhoneDesk.Core.Bluetooth;
using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;
using VALROVO.PhoneDesk.Core.Phone;
using VALROVO.PhoneDesk.Core.Storage;

namespace VALROVO.PhoneDesk.Core.Android;

/// <summary>
/// An Android phone through the companion app: calls and texts over the device's channel on the
/// hub, whenever the phone has one open.
/// </summary>
public sealed class AndroidSession : IPhoneConnection
{
    private static readonly TimeSpan SendTime = TimeSpan.FromSeconds(60);

    private readonly AndroidHub _hub;
    private readonly MessageStore _store;
    private readonly PairedPhone _phone;
    private readonly CallTracker _calls = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _sending = new();
    private volatile AndroidChannel? _channel;
    private volatile bool _stopped;

    public AndroidSession(AndroidHub hub, MessageStore store, PairedPhone phone)
    {
        _hub = hub;
        _store = store;
        _phone = phone;
        _hub.ChannelOpened += OnChannelOpened;
        if (_hub.ChannelFor(phone.Id) is { } channel) OnChannelOpened(channel);
    }

    public event Action? StateChanged;

    public event Action<CallInfo> CallChanged
    {
        add => _calls.Changed += value;
        remove => _calls.Changed -= value;
    }

    public event Action<CallRecord> CallEnded
    {
        add => _calls.Ended += value;
        remove => _calls.Ended -= value;
    }

    public event Action<PhoneStatus>? StatusChanged;

    public event Action<StoredMessage>? MessageReceived;

    public LinkState CallsState => _stopped ? LinkState.Off
        : _channel is { IsOpen: true } ? LinkState.Connected : LinkState.Connecting;

    public LinkState MessagesState => CallsState;

    public string? CallsProblem => CallsState == LinkState.Connecting
        ? $"Waiting for {_phone.Name}. Open the PhoneDesk app on the phone, on the same Wi-Fi network as this PC."
        : null;

    public string? MessagesProblem => CallsProblem;

    public CallInfo CurrentCall => _calls.Current;

    public PhoneStatus Status { get; private set; } = PhoneStatus.Unknown;

    public bool SupportsDtmf => true;

    public Task StopAsync()
    {
        _stopped = true;
        _hub.ChannelOpened -= OnChannelOpened;
        if (_channel is { } channel)
        {
            channel.Received -= OnReceived;
            channel.Closed -= OnClosed;
        }
        FailPending();
        StateChanged?.Invoke();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    public Task DialAsync(string number) => SendAsync(new JsonObject { ["type"] = "dial", ["number"] = PhoneNumber.ForDial(number) });

    public Task AnswerAsync() => SendAsync(new JsonObject { ["type"] = "answer" });

    public Task HangUpAsync() => SendAsync(new JsonObject { ["type"] = "hangup" });

    public Task SendDtmfAsync(char digit) => SendAsync(new JsonObject { ["type"] = "dtmf", ["digit"] = digit.ToString() });

    public async Task<StoredMessage> SendSmsAsync(string number, string text)
    {
        var message = new StoredMessage(Guid.NewGuid().ToString("N"), number, null, text, MessageDirection.Sent, DateTimeOffset.Now, MessageStatus.Sending);
        _store.Add(message);
        var sent = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sending[message.Id] = sent;
        bool ok;
        try
        {
            await SendAsync(new JsonObject { ["type"] = "sms", ["id"] = message.Id, ["number"] = PhoneNumber.ForDial(number), ["text"] = text });
            ok = await sent.Task.WaitAsync(SendTime);
        }
        catch (Exception e) when (e is IOException or TimeoutException or ObjectDisposedException or OperationCanceledException)
        {
            ok = false;
        }
        _sending.TryRemove(message.Id, out _);
        message = message with { Status = ok ? MessageStatus.Done : MessageStatus.Failed };
        _store.Update(message);
        return message;
    }

    private Task SendAsync(JsonObject message) => _channel is { IsOpen: true } channel && !_stopped
        ? channel.SendAsync(message)
        : throw new PhoneConnectionException(CallsProblem ?? "Connect your phone first on the Phone page.");

    private void OnChannelOpened(AndroidChannel channel)
    {
        if (channel.DeviceId != _phone.Id || _stopped) return;
        _channel = channel;
        channel.Received += OnReceived;
        channel.Closed += OnClosed;
        StateChanged?.Invoke();
    }

    private void OnClosed(AndroidChannel channel)
    {
        FailPending();
        StateChanged?.Invoke();
    }

    private void FailPending()
    {
        foreach (var sending in _sending.Values) sending.TrySetResult(false);
    }

    private void OnReceived(AndroidChannel channel, JsonObject message)
    {
        switch ((string?)message["type"])
        {
            case "call":
                var state = (string?)message["state"] switch
                {
                    "incoming" => CallState.Incoming,
                    "dialing" => CallState.Dialing,
                    "alerting" => CallState.Alerting,
                    "active" => CallState.Active,
                    _ => CallState.Idle,
                };
                _calls.Move(state, (string?)message["number"] is { Length: > 0 } number ? number : null);
                break;
            case "sms-sent":
                if (_sending.TryGetValue((string?)message["id"] ?? string.Empty, out var sent)) sent.TrySetResult((bool?)message["ok"] == true);
                break;
            case "sms-received":
                var from = (string?)message["number"] ?? string.Empty;
                var time = (long?)message["time"] is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime() : DateTimeOffset.Now;
                // The phone gives no id; the sender and the time make one, so a text sent again is stored once.
                var id = $"android-{PhoneNumber.ForDial(from)}-{time.ToUnixTimeMilliseconds()}";
                if (_store.Contains(id)) break;
                var received = new StoredMessage(id, from, (string?)message["name"], (string?)message["text"] ?? string.Empty,
                    MessageDirection.Received, time, MessageStatus.Done);
                _store.Add(received);
                MessageReceived?.Invoke(received);
                break;
            case "status":
                Status = new PhoneStatus((int?)message["battery"] ?? -1, (int?)message["signal"] ?? -1,
                    (bool?)message["service"] == true, (bool?)message["roaming"] == true);
                StatusChanged?.Invoke(Status);
                break;
        }
    }
}
