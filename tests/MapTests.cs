/*
 * Runs the MAP client against a stub message server over a loopback link. The first test connects,
 * lists the inbox, fetches one message and sends one SMS, then checks the fetched fields and the
 * parsed outgoing message. The second test checks that error replies become IOException, both for
 * a refused connect and for a listing of an unknown folder.
 */
using VALROVO.PhoneDesk.Core.Map;
using VALROVO.PhoneDesk.Core.Obex;
using VALROVO.PhoneDesk.Stubs;

namespace VALROVO.PhoneDesk.Tests;

public class MapTests
{
    [Fact]
    public async Task MapClientListsGetsAndSendsThroughTheStandIn()
    {
        var (pc, phone) = await Loopback.StreamPairAsync();
        var server = new StubMessageServer(phone);
        server.Deliver("+15550102000", "Ann Lee", "Running ten minutes late, start without me.");
        // A null name covers a sender with no display name.
        server.Deliver("+15550103000", null, "Your code is 482910. It expires in five minutes.");
        await using var map = new MapClient(pc);

        await map.ConnectAsync();
        var inbox = await map.ListAsync("inbox");
        // Inbox order is assumed to follow delivery order, so the first entry is the Ann Lee
        // message.
        var first = await map.GetMessageAsync(inbox[0].Handle);
        await map.SendSmsAsync("+15550109999", "On my way");

        Assert.Equal(2, inbox.Count);
        Assert.Equal(("+15550102000", "Ann Lee", "Running ten minutes late, start without me."),
            (first.OriginatorNumber, first.OriginatorName, first.Text));
        // Assert.Single returns the only entry the stub recorded, which is parsed back into a
        // BMessage to check the recipient and body.
        var sent = BMessage.Parse(Assert.Single(server.Outbox));
        Assert.Equal(("+15550109999", "On my way"), (sent.RecipientNumber, sent.Text));
    }

    [Fact]
    public async Task ObexErrorRepliesSurfaceAsExceptions()
    {
        var (pc, phone) = await Loopback.StreamPairAsync();
        _ = new StubMessageServer(phone);
        await using var wrongTarget = new ObexClient(pc);
        // The test expects a plain ObexClient connecting with this 16-byte target to be refused
        // with IOException.
        await Assert.ThrowsAsync<IOException>(() => wrongTarget.ConnectAsync(new byte[16]));

        (pc, phone) = await Loopback.StreamPairAsync();
        _ = new StubMessageServer(phone);
        await using var map = new MapClient(pc);
        await map.ConnectAsync();
        var error = await Assert.ThrowsAsync<IOException>(() => map.ListAsync("nowhere"));
        // The exception message is expected to carry the reply code written as 0xC4.
        Assert.Contains("0xC4", error.Message);
    }
}
