/*
 * Marks whether a text was received by the phone or sent.
 */
namespace VALROVO.PhoneDesk.Core.Messages;

public enum MessageDirection
{
    Received,
    Sent,
}
