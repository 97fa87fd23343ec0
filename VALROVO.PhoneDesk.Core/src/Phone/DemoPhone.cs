using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;
using VALROVO.PhoneDesk.Core.Storage;

namespace VALROVO.PhoneDesk.Core.Phone;

/// <summary>
/// The phone of <c>--demo</c>: sample conversations and calls, and a simulated phone that dials,
/// rings, answers and sends texts with no device at all.
/// </summary>
public sealed class DemoPhone(MessageStore store) : IPhoneConnection
{
    private const string Caller = "+15550104477";
    internal static TimeSpan Step { get; set; } = TimeSpan.FromSeconds(1.5);

    private readonly MessageStore _store = store;
    private readonly CallTracker _calls = new();
    private CancellationTokenSource _progress = new();

    /// <summary>Fills stores that are empty; stores that hold anything are left as they are.</summary>
    public static void Seed(MessageStore messages, CallLogStore calls)
    {
        var now = DateTimeOffset.Now;
        if (messages.All.Count == 0)
        {
            var n = 0;
            void Add(string number, string? name, string text, MessageDirection direction, TimeSpan ago)
                => messages.Add(new StoredMessage($"demo-{++n}", number, name, text, direction, now - ago, MessageStatus.Done));
            Add(Caller, "Maya Collins", "Are we still on for lunch on Friday?", MessageDirection.Received, TimeSpan.FromDays(2));
            Add(Caller, null, "Yes! 12:30 at the usual place.", MessageDirection.Sent, TimeSpan.FromDays(2) - TimeSpan.FromMinutes(5));
            Add(Caller, "Maya Collins", "Perfect, see you there.", MessageDirection.Received, TimeSpan.FromHours(26));
            Add("+15550102030", null, "Your parcel arrives today between 2 and 4 pm.", MessageDirection.Received, TimeSpan.FromHours(3));
            Add("+15550109988", "Leo Park", "Can you call me when you're free?", MessageDirection.Received, TimeSpan.FromMinutes(20));
        }
        if (calls.All.Count == 0)
        {
            calls.Add(new CallRecord(CallDirection.Incoming, Caller, now - TimeSpan.FromDays(1), TimeSpan.FromMinutes(4) + TimeSpan.FromSeconds(12), true));
            calls.Add(new CallRecord(CallDirection.Incoming, "+15550109988", now - TimeSpan.FromHours(5), TimeSpan.Zero, false));
            calls.Add(new CallRecord(CallDirection.Outgoing, "+15550102030", now - TimeSpan.FromHours(2), TimeSpan.FromSeconds(95), true));
        }
    }

    public event Action StateChanged { add { } remove { } }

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

    public event Action<PhoneStatus> StatusChanged { add { } remove { } }

    public event Action<StoredMessage> MessageReceived { add { } remove { } }

    public LinkState CallsState => LinkState.Connected;

    public LinkState MessagesState => LinkState.Connected;

    public string? CallsProblem => null;

    public string? MessagesProblem => null;

    public CallInfo CurrentCall => _calls.Current;

    public PhoneStatus Status { get; } = new(4, 3, true, false);

    public bool SupportsDtmf => true;

    /// <summary>An incoming call from a sample number.</summary>
    public void Ring() => Move(CallState.Incoming, Caller);

    /// <summary>Dialing now, then Alerting and Active a step apart.</summary>
    public Task DialAsync(string number)
    {
        Move(CallState.Dialing, PhoneNumber.ForDial(number));
        var progress = _progress.Token;
        _ = Task.Run(async () =>
        {
            await Task.Delay(Step, progress);
            Move(CallState.Alerting, null, progress);
            await Task.Delay(Step, progress);
            Move(CallState.Active, null, progress);
        }, progress);
        return Task.CompletedTask;
    }

    public Task AnswerAsync()
    {
        if (_calls.Current.State == CallState.Incoming) Move(CallState.Active);
        return Task.CompletedTask;
    }

    public Task HangUpAsync()
    {
        lock (_calls)
        {
            _progress.Cancel();
            _progress = new CancellationTokenSource();
            _calls.Move(CallState.Idle);
        }
        return Task.CompletedTask;
    }

    public Task SendDtmfAsync(char digit) => Task.CompletedTask;

    public async Task<StoredMessage> SendSmsAsync(string number, string text)
    {
        var message = new StoredMessage(Guid.NewGuid().ToString("N"), number, null, text, MessageDirection.Sent, DateTimeOffset.Now, MessageStatus.Sending);
        _store.Add(message);
        await Task.Delay(Step / 3);
        message = message with { Status = MessageStatus.Done };
        _store.Update(message);
        return message;
    }

    public Task StopAsync() => HangUpAsync();

    public ValueTask DisposeAsync() => new(StopAsync());

    private void Move(CallState state, string? number = null, CancellationToken progress = default)
    {
        lock (_calls)
        {
            if (!progress.IsCancellationRequested) _calls.Move(state, number);
        }
    }
}
