/*
 * Tests that run an AndroidHub against StubCompanionApp over a loopback TCP port. Every test first
 * pairs one stub through a fresh offer code. It then checks one of these: the saved device file
 * and reconnecting with the key, refused joins, a session's call and text flows, the link closing
 * when a handler throws, or forgetting a device. The hub's device file and the message stores
 * share the per-test folder.
 */
using VALROVO.PhoneDesk.Core;
using VALROVO.PhoneDesk.Core.Android;
using VALROVO.PhoneDesk.Core.Bluetooth;
using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;
using VALROVO.PhoneDesk.Core.Storage;
using VALROVO.PhoneDesk.Stubs;

namespace VALROVO.PhoneDesk.Tests;

public class AndroidTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own empty folder and
    /// no devices or messages leak between tests.
    /// </summary>
    private readonly string _folder = Loopback.NewFolder();

    private async Task<(AndroidHub Hub, StubCompanionApp App)> PairedAsync()
    {
        var hub = new AndroidHub(_folder, "TEST-PC", 0);
        hub.Start();
        var paired = new TaskCompletionSource<AndroidDevice>();
        // Subscribed before the stub connects, so a DevicePaired raised during the handshake is
        // not missed; TrySetResult ignores any later raise instead of throwing.
        hub.DevicePaired += d => paired.TrySetResult(d);
        var app = await StubCompanionApp.PairAsync(hub.Port, hub.CreatePairingOffer().Code);
        // The five-second limit turns a pairing that never completes into a timeout failure rather
        // than a hung test.
        await paired.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return (hub, app);
    }

    private AndroidSession Session(AndroidHub hub, MessageStore store)
        => new(hub, store, new PairedPhone("stub-phone", "Stub Pixel", false, PhoneKind.AndroidApp));

    [Fact]
    public async Task PairingWithTheCodeStoresTheDeviceAndItsKeyOpensTheLinkLater()
    {
        var (hub, app) = await PairedAsync();
        await using var _ = hub;

        Assert.True(app.Joined);
        Assert.Equal("stub-phone", Assert.Single(hub.Devices).Id);
        // The device file must contain the key's hash but never the key the stub was given.
        var saved = File.ReadAllText(Path.Combine(_folder, "android-devices.json"));
        Assert.Contains(hub.Devices[0].KeyHash, saved);
        Assert.DoesNotContain(app.Key!, saved);
        // The paired link is closed first, so the welcome below comes from a new connection that
        // presents only the stored key.
        await app.DisposeAsync();

        await using var again = await StubCompanionApp.HelloAsync(hub.Port, app.Key!);
        Assert.Equal("welcome", (string?)again.Reply!["type"]);
    }

    [Fact]
    public async Task WrongCodeCancelledOfferAndWrongKeyAreRefused()
    {
        var (hub, app) = await PairedAsync();
        await using var _ = hub;
        var offer = hub.CreatePairingOffer();
        // Picks a code that cannot equal the offer: an offer of "000000" is tried as "000001", any
        // other as "000000".
        var wrongCode = offer.Code == "000000" ? "000001" : "000000";

        await using var wrongCodeApp = await StubCompanionApp.PairAsync(hub.Port, wrongCode, "other");
        // Cancelled after the wrong-code attempt, so the correct code sent next must still be
        // refused because the offer is gone.
        hub.CancelPairing();
        await using var cancelledApp = await StubCompanionApp.PairAsync(hub.Port, offer.Code, "other");
        await using var wrongKeyApp = await StubCompanionApp.HelloAsync(hub.Port, Convert.ToBase64String(new byte[32]));

        Assert.All(new[] { wrongCodeApp, cancelledApp, wrongKeyApp }, a => Assert.Equal("error", (string?)a.Reply!["type"]));
        // The one device from PairedAsync remains; none of the three refused joins added another.
        Assert.Single(hub.Devices);
    }

    [Fact]
    public async Task SessionDialsAndEndsTheCallWithARecord()
    {
        var (hub, app) = await PairedAsync();
        await using var _ = hub;
        await using var session = Session(hub, new MessageStore(Path.Combine(_folder, "messages.json")));
        var states = new List<CallState>();
        var ended = new TaskCompletionSource<CallRecord>();
        session.CallChanged += c => states.Add(c.State);
        session.CallEnded += r => ended.TrySetResult(r);

        Assert.Equal(LinkState.Connected, session.CallsState);
        await session.DialAsync("+1 555 010 2000");
        // The stub answers a dial with dialing, alerting and active in turn, so hanging up waits
        // for Active to get an answered call.
        await Loopback.Until(() => session.CurrentCall.State == CallState.Active);
        await session.HangUpAsync();
        var record = await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal([CallState.Dialing, CallState.Alerting, CallState.Active, CallState.Idle], states);
        // The number was dialled with spaces, yet the record must hold it without them, and a call
        // that reached Active counts as answered.
        Assert.Equal((CallDirection.Outgoing, "+15550102000", true), (record.Direction, record.Number, record.Answered));
    }

    [Fact]
    public async Task SessionSendsTextsAndStoresAReceivedTextOnce()
    {
        var (hub, app) = await PairedAsync();
        await using var _ = hub;
        var store = new MessageStore(Path.Combine(_folder, "messages.json"));
        await using var session = Session(hub, store);
        var received = new List<StoredMessage>();
        session.MessageReceived += received.Add;

        var sent = await session.SendSmsAsync("+15550102000", "Hello");
        // From here the stub answers each sms with ok set to false, so only the second send must
        // end Failed.
        app.RefuseSms = true;
        var refused = await session.SendSmsAsync("+15550102000", "Again");
        var time = DateTimeOffset.Now;
        await app.ReceiveSmsAsync("+15550103000", "Ann Lee", "Hi there", time);
        // The same text, sender and time arrive twice, and the store must keep only one: two sent
        // plus one received gives 3.
        await app.ReceiveSmsAsync("+15550103000", "Ann Lee", "Hi there", time);
        await Loopback.Until(() => store.All.Count == 3);
        // Until returns as soon as the count is 3, so this pause gives a duplicate that would
        // wrongly be stored time to show up in the asserts.
        await Task.Delay(200);

        Assert.Equal((MessageStatus.Done, MessageStatus.Failed), (sent.Status, refused.Status));
        Assert.Equal(MessageStatus.Done, store.All.Single(m => m.Id == sent.Id).Status);
        Assert.Equal(3, store.All.Count);
        Assert.Equal(("Ann Lee", "Hi there", MessageDirection.Received), (received[0].Name, received[0].Text, received[0].Direction));
        Assert.Single(received);
    }

    [Fact]
    public async Task AHandlerThatThrowsClosesTheLink()
    {
        var (hub, app) = await PairedAsync();
        await using var _ = hub;
        var channel = hub.ChannelFor("stub-phone")!;
        // Every message on this link now throws in its handler, and the sms below must make the
        // hub close the channel and stop returning it.
        channel.Received += (_, _) => throw new InvalidOperationException("handler failed");

        await app.ReceiveSmsAsync("+15550103000", null, "Hi", DateTimeOffset.Now);

        await Loopback.Until(() => !channel.IsOpen);
        Assert.Null(hub.ChannelFor("stub-phone"));
    }

    [Fact]
    public async Task ForgettingADeviceDropsItAndClosesItsLink()
    {
        var (hub, app) = await PairedAsync();
        await using var _ = hub;

        await hub.ForgetAsync("stub-phone");

        Assert.Empty(hub.Devices);
        // Closed completes only when the stub's read loop ends, which proves the hub shut the TCP
        // link from its side.
        await app.Closed.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Null(hub.ChannelFor("stub-phone"));
    }
}
