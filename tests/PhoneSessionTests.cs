/*
 * Runs PhoneSession end to end over loopback links. A stub audio gateway sits on the call link and
 * an optional stub message server sits on the message link. Each test starts a session through
 * StartAsync, drives the stubs or the session, and waits with Loopback.Until for events and state
 * changes before it asserts. The tests cover answering and ending calls, dial states and a refused
 * dial, battery status, storing texts once, handlers that throw, and a phone with no message link.
 * Each test gets its own message store, while the shortened poll interval is static and shared by
 * every session.
 */
using VALROVO.PhoneDesk.Core;
using VALROVO.PhoneDesk.Core.Bluetooth;
using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;
using VALROVO.PhoneDesk.Core.Storage;
using VALROVO.PhoneDesk.Stubs;

namespace VALROVO.PhoneDesk.Tests;

public class PhoneSessionTests
{
    /// <summary>
    /// The field initialiser runs for each test instance, so every test gets its own store file in
    /// a new folder and no messages carry over between tests.
    /// </summary>
    private readonly MessageStore _store = new(Path.Combine(Loopback.NewFolder(), "messages.json"));

    /// <summary>
    /// PollEvery is static, so this setting applies to every session and makes the tests notice new
    /// messages quickly.
    /// </summary>
    public PhoneSessionTests() => PhoneSession.PollEvery = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// The before callback runs on the message server before the session starts, so messages seeded
    /// there already exist at the first listing. When withMessages is false, a null message stream
    /// is passed, leaving the session with only the call link.
    /// </summary>
    private async Task<(PhoneSession Session, StubAudioGateway Gateway, StubMessageServer? Messages)> StartAsync(bool withMessages = true, Action<StubMessageServer>? before = null)
    {
        var (hfpPc, hfpPhone) = await Loopback.StreamPairAsync();
        var gateway = new StubAudioGateway(hfpPhone);
        StubMessageServer? messages = null;
        Stream? mapPc = null;
        if (withMessages)
        {
            (mapPc, var mapPhone) = await Loopback.StreamPairAsync();
            messages = new StubMessageServer(mapPhone);
            before?.Invoke(messages);
        }
        var session = new PhoneSession(_store);
        await session.StartAsync(hfpPc, mapPc);
        return (session, gateway, messages);
    }

    [Fact]
    public async Task AnIncomingCallIsAnsweredAndHungUp()
    {
        var (session, gateway, _) = await StartAsync(withMessages: false);
        await using var _session = session;
        var ended = new TaskCompletionSource<CallRecord>();
        // TrySetResult keeps a later raise of the event from throwing on the completed task.
        session.CallEnded += r => ended.TrySetResult(r);

        await gateway.RingAsync("+15550102000");
        await Loopback.Until(() => session.CurrentCall is { State: CallState.Incoming, Number: "+15550102000" });
        await session.AnswerAsync();
        await Loopback.Until(() => session.CurrentCall.State == CallState.Active);
        await session.HangUpAsync();
        var record = await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal((CallDirection.Incoming, "+15550102000", true), (record.Direction, record.Number, record.Answered));
    }

    [Fact]
    public async Task DiallingFollowsTheStatesAndARefusedDialThrows()
    {
        var (session, gateway, _) = await StartAsync(withMessages: false);
        await using var _session = session;
        var states = new List<CallState>();
        session.CallChanged += c => states.Add(c.State);

        await session.DialAsync("+1 555 010 2000");
        // The three expected changes are Dialing, Alerting and Active.
        await Loopback.Until(() => states.Count == 3);
        await session.HangUpAsync();
        await Loopback.Until(() => session.CurrentCall.State == CallState.Idle);
        // Refusal is switched on only after the first call is back to Idle, so only the later dial
        // is refused.
        gateway.RefuseDial = true;

        // The dialled number reaches the gateway with its spaces removed and ends in a semicolon.
        Assert.Contains("ATD+15550102000;", gateway.Commands);
        Assert.Equal([CallState.Dialing, CallState.Alerting, CallState.Active], states.Take(3));
        await Assert.ThrowsAsync<PhoneConnectionException>(() => session.DialAsync("5550102000"));
        await gateway.CallFromKeypadAsync();
        // The keypad-started call adds its own state changes. It carries no number, so
        // CurrentCall.Number stays null.
        await Loopback.Until(() => states.Count == 7);
        Assert.Null(session.CurrentCall.Number);
    }

    [Fact]
    public async Task ABatteryChangeReachesTheStatus()
    {
        var (session, gateway, _) = await StartAsync(withMessages: false);
        await using var _session = session;
        var changed = new TaskCompletionSource<PhoneStatus>();
        session.StatusChanged += s => changed.TrySetResult(s);

        await gateway.SetBatteryAsync(2);

        Assert.Equal(2, (await changed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Battery);
        Assert.Equal(2, session.Status.Battery);
    }

    [Fact]
    public async Task NewInboxTextsAreStoredOnceAndSentTextsReachTheOutbox()
    {
        // The seeded text goes into the store but does not raise MessageReceived, which is why
        // received later holds only one entry.
        var (session, _, messages) = await StartAsync(before: m => m.Deliver("+15550103000", null, "Already there"));
        await using var _session = session;
        var received = new List<StoredMessage>();
        session.MessageReceived += received.Add;
        // The text is delivered only after the message link is connected, so that a poll picks it
        // up as new.
        await Loopback.Until(() => session.MessagesState == LinkState.Connected);

        messages!.Deliver("+15550102000", "Ann Lee", "New one");
        await Loopback.Until(() => received.Count == 1);
        // The 300 ms pause covers three poll periods, giving any duplicate report of the same text
        // time to appear before the store is checked.
        await Task.Delay(300);
        var sent = await session.SendSmsAsync("+15550109999", "Reply");

        Assert.Equal(("Ann Lee", "New one"), (received.Single().Name, received.Single().Text));
        // The store holds the seeded, received and sent texts in that order, each exactly once.
        Assert.Equal(["Already there", "New one", "Reply"], _store.All.Select(m => m.Text));
        Assert.Equal(MessageStatus.Done, sent.Status);
        Assert.Contains("TEL:+15550109999", Assert.Single(messages.Outbox));
    }

    [Fact]
    public async Task AHandlerThatThrowsTurnsTheLinksOff()
    {
        var (session, gateway, messages) = await StartAsync();
        await using var _session = session;
        await Loopback.Until(() => session.MessagesState == LinkState.Connected);
        // Both handlers throw, and the test expects the session to respond by switching both links
        // to Off and recording a problem.
        session.CallChanged += _ => throw new InvalidOperationException("handler failed");
        session.MessageReceived += _ => throw new InvalidOperationException("handler failed");

        await gateway.RingAsync("+15550102000");
        messages!.Deliver("+15550102000", null, "New one");

        await Loopback.Until(() => (session.CallsState, session.MessagesState) == (LinkState.Off, LinkState.Off));
        Assert.NotNull(session.CallsProblem);
    }

    [Fact]
    public async Task APhoneWithoutMessageAccessStillCalls()
    {
        var (session, _, _) = await StartAsync(withMessages: false);
        await using var _session = session;

        // Dialling still works without a message stream. The message link stays Off with a
        // recorded problem while calls remain Connected.
        await session.DialAsync("5550102000");

        Assert.Equal((LinkState.Connected, LinkState.Off), (session.CallsState, session.MessagesState));
        Assert.NotNull(session.MessagesProblem);
    }
}
