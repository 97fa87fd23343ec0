// Stand-in for a Bluetooth phone's Message Access Server (MAP over OBEX), the device this machine
// lacks. It is the OBEX server side over any Stream: Connect (only with the MAS target), SetPath
// in its telecom/msg tree, the inbox listing (x-bt/MAP-msg-listing) and each message
// (x-bt/message, a bMessage it writes) from its own list, and a put to the outbox, which it keeps.
// Its packets are small, so long objects go across several packets both ways.
using System.Buffers.Binary;
using System.Text;
using System.Xml.Linq;

namespace VALROVO.PhoneDesk.Stubs;

/// <summary>
/// Imitates the message side of a phone for tests. RunAsync reads one OBEX packet at a time from
/// the stream, hands it to Connect, SetPath, Get or Put by opcode, and writes exactly one reply, so
/// client and stub take turns. The current folder, the unsent rest of a Get body and the bytes of
/// an unfinished Put stay in fields between packets. Deliver adds texts to the inbox that the
/// listing and message gets read from.
/// </summary>
public sealed record StubText(string Handle, string Number, string? Name, string Text, DateTime Time);

public sealed class StubMessageServer
{
    public static readonly byte[] MasTarget =
        [0xBB, 0x58, 0x2B, 0x40, 0x42, 0x0C, 0x11, 0xDB, 0xB0, 0xDE, 0x08, 0x00, 0x20, 0x0C, 0x9A, 0x66];

    private const int MaxPacket = 256;
    private const byte Success = 0xA0, Continue = 0x90, NotFound = 0xC4, NotAcceptable = 0xC6, BadRequest = 0xC0;
    private static readonly string[] Tree = ["", "telecom", "telecom/msg", "telecom/msg/inbox", "telecom/msg/outbox"];

    private readonly Stream _stream;
    private readonly List<StubText> _inbox = [];
    private readonly List<byte> _put = [];
    private string _path = "";
    private byte[] _pendingBody = [];

    public StubMessageServer(Stream stream)
    {
        _stream = stream;
        _ = Task.Run(RunAsync);
    }

    /// <summary>The bMessages put to the outbox, as received.</summary>
    public List<string> Outbox { get; } = [];

    /// <summary>A text arrives in the phone's inbox.</summary>
    public void Deliver(string number, string? name, string text)
    {
        lock (_inbox) _inbox.Add(new StubText($"{_inbox.Count + 1:X16}", number, name, text, DateTime.Now));
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                var head = new byte[3];
                await _stream.ReadExactlyAsync(head);
                var rest = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(1)) - 3];
                await _stream.ReadExactlyAsync(rest);
                var opcode = head[0];
                var skip = opcode switch { 0x80 => 4, 0x85 => 2, _ => 0 };
                var headers = ParseHeaders(rest.AsSpan(skip));
                var (code, reply) = opcode switch
                {
                    0x80 => Connect(headers),
                    0x85 => SetPath(rest[0], headers),
                    0x83 => Get(headers),
                    0x02 or 0x82 => Put(opcode == 0x82, headers),
                    0x81 => (Success, new List<byte>()),
                    _ => (BadRequest, new List<byte>()),
                };
                await ReplyAsync(code, opcode == 0x80 && code == Success ? [0x10, 0x00, MaxPacket >> 8, MaxPacket & 0xFF, .. reply] : reply);
                if (opcode == 0x81) return;
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // the client dropped the link
        }
    }

    private (byte, List<byte>) Connect(Dictionary<byte, byte[]> headers)
        => headers.TryGetValue(0x46, out var target) && target.SequenceEqual(MasTarget)
            ? (Success, [0xCB, 0, 0, 0, 1, .. Header(0x4A, MasTarget)])
            : (NotAcceptable, []);

    private (byte, List<byte>) SetPath(byte flags, Dictionary<byte, byte[]> headers)
    {
        var name = headers.TryGetValue(0x01, out var raw) ? Text(raw) : "";
        var path = (flags & 0x01) != 0 ? (_path.Contains('/') ? _path[.._path.LastIndexOf('/')] : "")
            : name.Length == 0 ? ""
            : _path.Length == 0 ? name : $"{_path}/{name}";
        if (!Tree.Contains(path)) return (NotFound, []);
        _path = path;
        return (Success, []);
    }

    /// <summary>
    /// Only the Type and Name headers are read and application parameter headers are ignored, so
    /// the listing is never filtered or limited and a message always comes back in UTF-8 whatever
    /// charset was asked for; a real MAP server acts on those parameters.
    /// </summary>
    private (byte, List<byte>) Get(Dictionary<byte, byte[]> headers)
    {
        if (headers.TryGetValue(0x42, out var type))
        {
            var name = headers.TryGetValue(0x01, out var raw) ? Text(raw) : "";
            string? body;
            lock (_inbox)
            {
                body = Encoding.ASCII.GetString(type).TrimEnd('\0') switch
                {
                    "x-bt/MAP-msg-listing" when name == "inbox" && _path == "telecom/msg" => Listing(),
                    "x-bt/message" => _inbox.FirstOrDefault(t => t.Handle == name) is { } text ? BMessage(text) : null,
                    _ => null,
                };
            }
            if (body is null) return (NotFound, []);
            _pendingBody = Encoding.UTF8.GetBytes(body);
        }
        // Each reply carries what fits; Continue until the last piece.
        var room = MaxPacket - 3 - 3;
        var piece = _pendingBody[..Math.Min(room, _pendingBody.Length)];
        _pendingBody = _pendingBody[piece.Length..];
        return _pendingBody.Length > 0 ? (Continue, Header(0x48, piece)) : (Success, Header(0x49, piece));
    }

    private (byte, List<byte>) Put(bool final, Dictionary<byte, byte[]> headers)
    {
        if (headers.TryGetValue(0x01, out var name) && Text(name) != "outbox") return (NotFound, []);
        foreach (var id in new byte[] { 0x48, 0x49 })
            if (headers.TryGetValue(id, out var piece)) _put.AddRange(piece);
        if (!final) return (Continue, []);
        lock (Outbox) Outbox.Add(Encoding.UTF8.GetString([.. _put]));
        _put.Clear();
        return (Success, Header(0x01, [.. Encoding.BigEndianUnicode.GetBytes($"OUT{Outbox.Count}"), 0, 0]));
    }

    private string Listing() => new XElement("MAP-msg-listing", new XAttribute("version", "1.0"),
        _inbox.Select(t => new XElement("msg",
            new XAttribute("handle", t.Handle),
            new XAttribute("subject", t.Text),
            new XAttribute("datetime", t.Time.ToString("yyyyMMdd'T'HHmmss")),
            new XAttribute("sender_name", t.Name ?? ""),
            new XAttribute("sender_addressing", t.Number),
            new XAttribute("type", "SMS_GSM"),
            new XAttribute("read", "no")))).ToString();

    private static string BMessage(StubText text)
    {
        var msg = $"BEGIN:MSG\r\n{text.Text}\r\nEND:MSG\r\n";
        return "BEGIN:BMSG\r\nVERSION:1.0\r\nSTATUS:UNREAD\r\nTYPE:SMS_GSM\r\nFOLDER:telecom/msg/inbox\r\n"
            + $"BEGIN:VCARD\r\nVERSION:2.1\r\nFN:{text.Name}\r\nTEL:{text.Number}\r\nEND:VCARD\r\n"
            + $"BEGIN:BENV\r\nBEGIN:BBODY\r\nCHARSET:UTF-8\r\nLENGTH:{Encoding.UTF8.GetByteCount(msg)}\r\n{msg}END:BBODY\r\nEND:BENV\r\nEND:BMSG\r\n";
    }

    private static string Text(byte[] raw) => Encoding.BigEndianUnicode.GetString(raw).TrimEnd('\0');

    private static List<byte> Header(byte id, byte[] value) => [id, (byte)((value.Length + 3) >> 8), (byte)(value.Length + 3), .. value];

    private static Dictionary<byte, byte[]> ParseHeaders(ReadOnlySpan<byte> data)
    {
        var headers = new Dictionary<byte, byte[]>();
        while (data.Length > 0)
        {
            var id = data[0];
            var (start, length) = (id & 0xC0) switch
            {
                0x80 => (1, 2),
                0xC0 => (1, 5),
                _ => (3, (int)BinaryPrimitives.ReadUInt16BigEndian(data[1..])),
            };
            headers[id] = data[start..length].ToArray();
            data = data[length..];
        }
        return headers;
    }

    private async Task ReplyAsync(byte code, List<byte> body)
    {
        var packet = new byte[3 + body.Count];
        packet[0] = code;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(1), (ushort)packet.Length);
        body.CopyTo(packet, 3);
        await _stream.WriteAsync(packet);
        await _stream.FlushAsync();
    }
}
