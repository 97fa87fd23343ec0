/*
 * Drives a message-access session over one OBEX link. ConnectAsync opens the session with the
 * MasTarget bytes and steps into telecom, then msg. After that, ListAsync, GetMessageAsync and
 * SendSmsAsync each issue one OBEX request made of a type string, a Name header and app
 * parameters, and send or decode the body as UTF-8 text. The three request methods share one
 * semaphore, so only one of them runs on the ObexClient at a time; ConnectAsync and DisposeAsync
 * do not take it.
 */
using VALROVO.PhoneDesk.Core.Diagnostics;
using VALROVO.PhoneDesk.Core.Obex;

namespace VALROVO.PhoneDesk.Core.Map;

/// <summary>OBEX client for Message Access Server: read and send messages over SMS.</summary>
public sealed class MapClient : IAsyncDisposable
{
    /// <summary>
    /// Passed as the OBEX target in ConnectAsync.
    /// </summary>
    internal static readonly byte[] MasTarget =
        [0xBB, 0x58, 0x2B, 0x40, 0x42, 0x0C, 0x11, 0xDB, 0xB0, 0xDE, 0x08, 0x00, 0x20, 0x0C, 0x9A, 0x66];

    private const string Area = "MAP";
    private const byte CharsetUtf8 = 0x01;

    /// <summary>
    /// Application-parameter tag bytes, each paired with a value through AppParameters.Add.
    /// </summary>
    private static class Tag
    {
        public const byte MaxListCount = 0x01;
        public const byte Attachment = 0x0A;
        public const byte Transparent = 0x0B;
        public const byte Retry = 0x0C;
        public const byte SubjectLength = 0x13;
        public const byte Charset = 0x14;
    }

    private readonly ObexClient _obex;
    /// <summary>
    /// Has a count of one, so it acts as a mutex that async callers can wait on without blocking a
    /// thread.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public MapClient(Stream stream) => _obex = new ObexClient(stream);

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await _obex.ConnectAsync(MasTarget, ct).ConfigureAwait(false);
        // The null step comes first, then telecom and msg in that order; swapping the named steps
        // would try to enter msg before telecom.
        await _obex.SetPathAsync(null, ct).ConfigureAwait(false);
        await _obex.SetPathAsync("telecom", ct).ConfigureAwait(false);
        await _obex.SetPathAsync("msg", ct).ConfigureAwait(false);
        Log.Info(Area, "Message access ready in telecom/msg");
    }

    /// <summary>List messages in <paramref name="folder"/>.</summary>
    public async Task<IReadOnlyList<MapMessageEntry>> ListAsync(
        string folder, ushort maxCount = 100, CancellationToken ct = default)
    {
        // The wait sits outside try, so if ct cancels here the lock was never taken and no Release
        // runs.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // The finally releases the lock even when the request or the parsing throws.
        try
        {
            var body = await _obex.GetAsync([
                ObexHeader.AsciiZ(ObexHeaderId.Type, "x-bt/MAP-msg-listing"),
                ObexHeader.Unicode(ObexHeaderId.Name, folder),
                new AppParameters().Add(Tag.MaxListCount, maxCount).Add(Tag.SubjectLength, (byte)255).ToHeader(),
            ], ct).ConfigureAwait(false);

            var entries = MapMessageEntry.ParseListing(
                System.Text.Encoding.UTF8.GetString(body), folder);
            Log.Info(Area, $"{folder}: {entries.Count} messages");
            return entries;
        }
        finally { _lock.Release(); }
    }

    public async Task<BMessage> GetMessageAsync(string handle, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var body = await _obex.GetAsync([
                ObexHeader.AsciiZ(ObexHeaderId.Type, "x-bt/message"),
                ObexHeader.Unicode(ObexHeaderId.Name, handle),
                new AppParameters().Add(Tag.Attachment, (byte)0).Add(Tag.Charset, CharsetUtf8).ToHeader(),
            ], ct).ConfigureAwait(false);
            return BMessage.Parse(System.Text.Encoding.UTF8.GetString(body));
        }
        finally { _lock.Release(); }
    }

    /// <summary>Send an SMS via the phone. Returns the outbox handle, if reported.</summary>
    public async Task<string?> SendSmsAsync(string recipient, string text, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var message = BMessage.BuildSms(recipient, text);
            // The built message goes as the UTF-8 body of one put to outbox, with Transparent 0,
            // Retry 1 and the UTF-8 charset.
            var reply = await _obex.PutAsync([
                ObexHeader.AsciiZ(ObexHeaderId.Type, "x-bt/message"),
                ObexHeader.Unicode(ObexHeaderId.Name, "outbox"),
                new AppParameters().Add(Tag.Transparent, (byte)0).Add(Tag.Retry, (byte)1).Add(Tag.Charset, CharsetUtf8).ToHeader(),
            ], System.Text.Encoding.UTF8.GetBytes(message), ct).ConfigureAwait(false);

            // The handle is read from a Name header in the reply; if there is none, null is
            // returned and the log shows "none".
            var handle = reply.Find(ObexHeaderId.Name)?.AsUnicode();
            Log.Info(Area, "SMS handed to phone, handle " + (handle ?? "none"));
            return handle;
        }
        finally { _lock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect goes out before the stream is released, while it can still carry the request;
        // the stream and lock are released even when the link has dropped and the request fails.
        try
        {
            await _obex.DisconnectAsync().ConfigureAwait(false);
        }
        finally
        {
            await _obex.DisposeAsync().ConfigureAwait(false);
            // Once the lock is disposed, any later call to a request method fails at WaitAsync.
            _lock.Dispose();
        }
    }
}
