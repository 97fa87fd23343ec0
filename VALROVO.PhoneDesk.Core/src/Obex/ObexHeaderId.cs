namespace VALROVO.PhoneDesk.Core.Obex;

/// <summary>
/// OBEX header identifiers.
/// </summary>
public static class ObexHeaderId
{
    /// <summary>
    /// The string ends with two zero bytes, one UTF-16 null.
    /// </summary>
    public const byte Name = 0x01; // UTF-16, null-terminated
    public const byte Type = 0x42; // null-terminated bytes
    public const byte Target = 0x46; // which service this connection is for
    public const byte Body = 0x48; // a chunk of the object, more follows
    public const byte EndOfBody = 0x49; // a chunk of the object, and it is the last
    public const byte Who = 0x4A; // echoed back so the client knows the service
    public const byte AppParameters = 0x4C; // tag-length-value blocks
    /// <summary>
    /// Sent on requests after Connect, so the phone routes them to the session it opened.
    /// </summary>
    public const byte ConnectionId = 0xCB; // 4 bytes: identifies the session once one is established
}
