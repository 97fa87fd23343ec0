/*
 * Unit tests for rules that need no phone. They cover reading JSON lines, matching and cleaning
 * phone numbers, parsing the link forms, message and call stores surviving a reopen, and JsonFile
 * turning a bad file into null. The store tests create a second store on the same path, so what
 * they check is what was written to disk.
 */
using System.Text;
using VALROVO.PhoneDesk.Core.Android;
using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;
using VALROVO.PhoneDesk.Core.Phone;
using VALROVO.PhoneDesk.Core.Storage;

namespace VALROVO.PhoneDesk.Tests;

public class CoreRulesTests
{
    [Fact]
    public async Task JsonLineReaderReadsObjectsUntilTheEndAndRefusesOtherLines()
    {
        var reader = new JsonLineReader(new MemoryStream(Encoding.UTF8.GetBytes("{\"type\":\"a\"}\n{\"type\":\"b\"}\n")));
        Assert.Equal("a", (string?)(await reader.ReadAsync())!["type"]);
        Assert.Equal("b", (string?)(await reader.ReadAsync())!["type"]);
        // After the last line, the end of the stream reads as null rather than throwing.
        Assert.Null(await reader.ReadAsync());

        var notAnObject = new JsonLineReader(new MemoryStream(Encoding.UTF8.GetBytes("[1,2]\n")));
        // A line that is valid JSON but not an object must throw InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => notAnObject.ReadAsync());
    }

    [Fact]
    public void PhoneNumbersShareAConversationWithOrWithoutTheCountryCode()
    {
        Assert.True(PhoneNumber.SameNumber("+1 (555) 010-2000", "5550102000"));
        // A leading-zero national form must match the same number written with a plus and country
        // code.
        Assert.True(PhoneNumber.SameNumber("+8801700000000", "01700000000"));
        // For dialling, spaces, dashes and letters are dropped, while the plus sign, * and # are
        // kept.
        Assert.Equal("+15550102000*1#", PhoneNumber.ForDial("+1 555 CALL 010-2000 *1#"));
        // Text that is not a number becomes a conversation key that is trimmed and lower-cased.
        Assert.Equal("bank", PhoneNumber.ConversationKey(" Bank "));
    }

    [Theory]
    [InlineData("tel:+15550102000", PhoneLinkAction.Call, "+15550102000", null)]
    [InlineData("callto://+15550102000", PhoneLinkAction.Call, "+15550102000", null)]
    [InlineData("sms:+15550102000?body=See%20you+soon", PhoneLinkAction.Sms, "+15550102000", "See you+soon")]
    [InlineData("mhsphone://call?number=%2B15550102000&ref=R1&source=crm", PhoneLinkAction.Call, "+15550102000", null)]
    [InlineData("valrovo-phone://sms?number=5550102000&body=Hi", PhoneLinkAction.Sms, "5550102000", "Hi")]
    [InlineData("\"C:\\Program Files\\PhoneDesk\\PhoneDesk.exe\" \"tel:+1 555 010 2000\"", PhoneLinkAction.Call, "+1 555 010 2000", null)]
    public void PhoneLinksParseEachForm(string raw, PhoneLinkAction action, string number, string? body)
    {
        Assert.True(PhoneLink.TryParse(raw, out var link));
        Assert.Equal((action, number, body), (link.Action, link.Number, link.Body));
        // Reference and Source are checked only for the mhsphone form, the one case that carries
        // ref and source.
        if (raw.StartsWith("mhsphone")) Assert.Equal(("R1", "crm"), (link.Reference, link.Source));
    }

    [Theory]
    [InlineData("--demo")]
    [InlineData("")]
    [InlineData("tel:nobody")]
    public void TextsWithoutADialableLinkAreNotLinks(string raw) => Assert.False(PhoneLink.TryParse(raw, out _));

    [Fact]
    public void MessageStoreKeepsChangesAcrossReopeningAndRaisesThem()
    {
        var path = Path.Combine(Loopback.NewFolder(), "messages.json");
        var store = new MessageStore(path);
        var raised = new List<string>();
        store.MessageAdded += m => raised.Add("added " + m.Status);
        store.MessageUpdated += m => raised.Add("updated " + m.Status);
        var message = new StoredMessage("m1", "+15550102000", null, "Hi", MessageDirection.Sent, DateTimeOffset.Now, MessageStatus.Sending);

        store.Add(message);
        store.Update(message with { Status = MessageStatus.Done });

        // Each change raises exactly one event, in order, carrying the status at that moment.
        Assert.Equal(["added Sending", "updated Done"], raised);
        var reopened = new MessageStore(path);
        Assert.Equal(MessageStatus.Done, Assert.Single(reopened.All).Status);
        Assert.True(reopened.Contains("m1"));
        Assert.False(reopened.Contains("m2"));
    }

    [Fact]
    public void CallLogComesBackNewestFirst()
    {
        var path = Path.Combine(Loopback.NewFolder(), "calls.json");
        var log = new CallLogStore(path);
        var now = DateTimeOffset.Now;
        log.Add(new CallRecord(CallDirection.Incoming, "1", now.AddHours(-2), TimeSpan.Zero, false));
        log.Add(new CallRecord(CallDirection.Outgoing, "2", now, TimeSpan.FromMinutes(1), true));
        log.Add(new CallRecord(CallDirection.Incoming, "3", now.AddHours(-1), TimeSpan.Zero, false));

        // Records were added out of time order, and the reopened log must list them newest first:
        // now, an hour ago, then two hours ago.
        Assert.Equal(["2", "3", "1"], new CallLogStore(path).All.Select(r => r.Number));
    }

    [Fact]
    public void MissingOrCorruptJsonReadsAsNull()
    {
        var folder = Loopback.NewFolder();
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");
        Assert.Null(JsonFile.Read<AppSettings>(Path.Combine(folder, "missing.json")));
        // A corrupt file gives null just as a missing one does, rather than throwing.
        Assert.Null(JsonFile.Read<AppSettings>(Path.Combine(folder, "settings.json")));
    }
}
