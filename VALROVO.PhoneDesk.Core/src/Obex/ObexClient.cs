using System.Buffers.Binary;
using VALROVO.PhoneDesk.Core.Diagnostics;

namespace VALROVO.PhoneDesk.Core.Obex;

/// <summary>
/// The client side of an OBEX session over a stream: one request at a time, each answered by one
/// reply packet (a Get may take several).
/// </summary>
public sealed class ObexClient(Stream stream) : IAsyncDisposable
{
    public const byte Continue = 0x90;
    public const byte Success = 0xA0;

    private const string Area = "OBEX";
    private const ushort OurMaxPacket = 0xFFFF;

    private readonly Stream _stream = stream;
    private ObexHeader? _connectionId;
    private int _maxPacket = 255;

    /// <summary>Connect (OBEX 1.0) to the service named by <paramref name="target"/>.</summary>
    public async Task ConnectAsync(byte[] target, CancellationToken ct = default)
    {
        // Version 1.0, no flags, then the largest packet this side takes.
        byte[] fields = [0x10, 0x00, OurMaxPacket >> 8, OurMaxPacket & 0xFF];
        var reply = Expect(await RequestAsync(ObexOpcode.Connect, fields, [new ObexHeader(ObexHeaderId.Target, target)], ct).ConfigureAwait(false), Success);
        _connectionId = reply.Find(ObexHeaderId.ConnectionId);
        Log.Info(Area, $"Connected, the phone takes packets of {_maxPacket} bytes");
    }

    /// <summary>Into the named folder; null goes back to the root.</summary>
    public async Task SetPathAsync(string? name, CancellationToken ct = default)
    {
        // Flags 0x02: don't create the folder. The root is an empty Name header.
        Expect(await RequestAsync(ObexOpcode.SetPath, [0x02, 0x00],
            [ObexHeader.Unicode(ObexHeaderId.Name, name ?? string.Empty)], ct).ConfigureAwait(false), Success);
    }

    /// <summary>The whole object, gathered across Continue replies.</summary>
    public async Task<byte[]> GetAsync(IReadOnlyList<ObexHeader> headers, CancellationToken ct = default)
    {
        var body = new List<byte>();
        var request = headers;
        while (true)
        {
            var reply = Expect(await RequestAsync(ObexOpcode.GetFinal, [], request, ct).ConfigureAwait(false), Success, Continue);
            foreach (var header in reply.Headers)
            {
                if (header.Id is ObexHeaderId.Body or ObexHeaderId.EndOfBody) body.AddRange(header.Value);
            }
            if (reply.Code == Success) return [.. body];
            request = [];
        }
    }

    /// <summary>Sends an object in as many packets as it takes; returns the final reply.</summary>
    public async Task<ObexReply> PutAsync(IReadOnlyList<ObexHeader> headers, byte[] body, CancellationToken ct = default)
    {
        var pending = new List<ObexHeader>(headers);
        var offset = 0;
        while (true)
        {
            var room = _maxPacket - 3 - (_connectionId?.Size ?? 0) - pending.Sum(h => h.Size) - 3;
            var count = Math.Max(0, Math.Min(room, body.Length - offset));
            var last = offset + count == body.Length;
            pending.Add(new ObexHeader(last ? ObexHeaderId.EndOfBody : ObexHeaderId.Body, body[offset..(offset + count)]));
            offset += count;
            var reply = await RequestAsync(last ? ObexOpcode.PutFinal : ObexOpcode.Put, [], pending, ct).ConfigureAwait(false);
            if (last) return Expect(reply, Success);
            Expect(reply, Continue);
            pending.Clear();
        }
    }

    /// <summary>Says goodbye; a link that is already gone, or a phone that doesn't answer, is left at that.</summary>
    public async Task DisconnectAsync()
    {
        try
        {
            await RequestAsync(ObexOpcode.Disconnect, [], [], CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or TimeoutException)
        {
            Log.Warn(Area, "Disconnect: " + e.Message);
        }
    }

    public ValueTask DisposeAsync() => _stream.DisposeAsync();

    private static ObexReply Expect(ObexReply reply, params byte[] codes)
        => codes.Contains(reply.Code) ? reply : throw new IOException($"The phone refused the request (OBEX response 0x{reply.Code:X2}).");

    private async Task<ObexReply> RequestAsync(byte opcode, byte[] fields, IReadOnlyList<ObexHeader> headers, CancellationToken ct)
    {
        var packet = new List<byte> { opcode, 0, 0 };
        packet.AddRange(fields);
        if (_connectionId is not null && opcode != ObexOpcode.Connect) _connectionId.WriteTo(packet);
        foreach (var header in headers) header.WriteTo(packet);
        var bytes = packet.ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(1), (ushort)bytes.Length);
        await _stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await _stream.FlushAsync(ct).ConfigureAwait(false);

        var head = new byte[3];
        await _stream.ReadExactlyAsync(head, ct).ConfigureAwait(false);
        var rest = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(1)) - 3];
        await _stream.ReadExactlyAsync(rest, ct).ConfigureAwait(false);
        var start = 0;
        if (opcode == ObexOpcode.Connect && rest.Length >= 4)
        {
            // A Connect reply carries version, flags and the phone's largest packet before its headers.
            _maxPacket = BinaryPrimitives.ReadUInt16BigEndian(rest.AsSpan(2));
            start = 4;
        }
        return new ObexReply(head[0], ObexHeader.Parse(rest.AsSpan(start)));
    }
}
