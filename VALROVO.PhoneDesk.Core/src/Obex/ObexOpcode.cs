namespace VALROVO.PhoneDesk.Core.Obex;

/// <summary>
/// OBEX request opcodes, as far as a MAP client needs them.
/// </summary>
public static class ObexOpcode
{
    /// <summary>
    /// Values with the high bit 0x80 set are final packets; 0x02 and 0x82 differ only in that bit.
    /// </summary>
    public const byte Connect = 0x80;
    /// <summary>
    /// Final bit set, like Connect; these two take a single packet.
    /// </summary>
    public const byte Disconnect = 0x81;

    /// <summary>Not final: a Put can carry an object in several packets.</summary>
    public const byte Put = 0x02;

    /// <summary>The opcode of the last, or only, Put packet.</summary>
    public const byte PutFinal = 0x82;

    /// <summary>A Get with the final bit set.</summary>
    public const byte GetFinal = 0x83;

    /// <summary>A SetPath request (0x85), already final.</summary>
    public const byte SetPath = 0x85;
}
