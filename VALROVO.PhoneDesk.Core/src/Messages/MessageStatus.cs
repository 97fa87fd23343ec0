namespace VALROVO.PhoneDesk.Core.Messages;

/// <summary>
/// Where a sent text is.
/// </summary>
public enum MessageStatus
{
    /// <summary>
    /// Only sent texts move through these states; Done is reached after Sending.
    /// </summary>
    Done,
    Sending,
    Failed,
}
