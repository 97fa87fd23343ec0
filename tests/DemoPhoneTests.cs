/*
 * Tests for DemoPhone, the phone that needs no device. They check that its seed data is written
 * into empty stores only once, that dialling and ringing each end with the right call record, and
 * that a text it sends ends Done in the store. Each test gets a fresh folder.
 */
using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;
using VALROVO.PhoneDesk.Core.Phone;
using VALROVO.PhoneDesk.Core.Storage;

namespace VALROVO.PhoneDesk.Tests;

public class DemoPhoneTests
{
    private readonly string _folder = Loopback.NewFolder();

    /// <summary>
    /// Step is set on the type, so every DemoPhone in the test run moves through its 30 ms states.
    /// </summary>
    public DemoPhoneTests() => DemoPhone.Step = TimeSpan.FromMilliseconds(30);

    [Fact]
    public void SeedFillsEmptyStoresOnlyOnce()
    {
        var messages = new MessageStore(Path.Combine(_folder, "messages.json"));
        var calls = new CallLogStore(Path.Combine(_folder, "calls.json"));

        DemoPhone.Seed(messages, calls);
        var counts = (messages.All.Count, calls.All.Count);
        // Seeding again through new stores over the same files must add nothing, because those
        // stores are no longer empty.
        DemoPhone.Seed(new MessageStore(Path.Combine(_folder, "messages.json")), new CallLogStore(Path.Combine(_folder, "calls.json")));

        Assert.True(counts.Item1 > 0 && counts.Item2 > 0);
        Assert.Equal(counts, (new MessageStore(Path.Combine(_folder, "messages.json")).All.Count, new CallLogStore(Path.Combine(_folder, "calls.json")).All.Count));
    }

    [Fact]
    public async Task DiallingAndRingingEndWithTheirRecords()
    {
        var phone = new DemoPhone(new MessageStore(Path.Combine(_folder, "messages.json")));
        var states = new List<CallState>();
        var records = new List<CallRecord>();
        phone.CallChanged += c => states.Add(c.State);
        phone.CallEnded += records.Add;

        await phone.DialAsync("+15550102000");
        await Loopback.Until(() => phone.CurrentCall.State == CallState.Active);
        await phone.HangUpAsync();
        // Ringing and then hanging up without answering must give an incoming call record marked
        // unanswered, after the outgoing one.
        phone.Ring();
        await phone.HangUpAsync();

        Assert.Equal([CallState.Dialing, CallState.Alerting, CallState.Active, CallState.Idle, CallState.Incoming, CallState.Idle], states);
        Assert.Equal((CallDirection.Outgoing, true), (records[0].Direction, records[0].Answered));
        Assert.Equal((CallDirection.Incoming, false), (records[1].Direction, records[1].Answered));
    }

    [Fact]
    public async Task ASentTextEndsDone()
    {
        var store = new MessageStore(Path.Combine(_folder, "messages.json"));

        var sent = await new DemoPhone(store).SendSmsAsync("+15550102000", "Hi");

        // The sent message must reach Done in the store, not just in the value SendSmsAsync
        // returned.
        Assert.Equal(MessageStatus.Done, Assert.Single(store.All, m => m.Id == sent.Id).Status);
    }
}
