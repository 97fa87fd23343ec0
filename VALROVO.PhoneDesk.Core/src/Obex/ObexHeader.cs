using System.Buffers.Binary;
using System.Text;

namespace VALROVO.PhoneDesk.Core.Obex;

/// <summary>
/// One OBEX header. The top two bits of the id give its encoding: 0x00 UTF-16 text and 0x40
/// bytes (both with a two-byte length), 0x80 one byte, 0xC0 four bytes.
/// </summary>
public sealed class ObexHeader(byte id, byte[] value)
{
    public byte Id { get; } = id;

    public byte[] Value { get; } = value;

    /// <summary>ASCII text ending in a zero byte, as the Type header carries it.</summary>
    public static ObexHeader AsciiZ(byte id, string text) => new(id, [.. Encoding.ASCII.GetBytes(text), 0]);

    /// <summary>UTF-16 big-endian text ending in a null; an empty text has no bytes at all.</summary>
    public static ObexHeader Unicode(byte id, string text)
        => new(id, text.Length == 0 ? [] : [.. Encoding.BigEndianUnicode.GetBytes(text), 0, 0]);

    public string AsUnicode() => Encoding.BigEndianUnicode.GetString(Value).TrimEnd('\0');

    /// <summary>Bytes this header takes on the wire.</summary>
    internal int Size => (Id & 0xC0) switch
    {
        0x80 => 2,
        0xC0 => 5,
        _ => 3 + Value.Length,
    };

    internal void WriteTo(List<byte> packet)
    {
        packet.Add(Id);
        if ((Id & 0xC0) is 0x80 or 0xC0)
        {
            packet.AddRange(Value);
            return;
        }
        var length = Size;
        packet.Add((byte)(length >> 8));
        packet.Add((byte)length);
        packet.AddRange(Value);
    }

    internal static List<ObexHeader> Parse(ReadOnlySpan<byte> data)
    {
        var headers = new List<ObexHeader>();
        while (data.Length > 0)
        {
            var id = data[0];
            var length = (id & 0xC0) switch
            {
                0x80 => 2,
                0xC0 => 5,
                _ => data.Length >= 3 ? BinaryPrimitives.ReadUInt16BigEndian(data[1..]) : 0,
            };
            if (length < 2 || length > data.Length) throw new IOException("The phone sent a malformed OBEX header.");
            var valueStart = (id & 0xC0) is 0x80 or 0xC0 ? 1 : 3;
            headers.Add(new ObexHeader(id, data[valueStart..length].ToArray()));
            data = data[length..];
        }
        return headers;
    }
}

/// <summary>A reply to an OBEX request: its response code and headers.</summary>
public sealed class ObexReply(byte code, IReadOnlyList<ObexHeader> headers)
{
    public byte Code { get; } = code;

    public IReadOnlyList<ObexHeader> Headers { get; } = headers;

    public ObexHeader? Find(byte id) => Headers.FirstOrDefault(h => h.Id == id);
}
