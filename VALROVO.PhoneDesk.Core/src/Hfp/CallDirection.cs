/*
 * Marks whether a call came in or was placed outward.
 */
namespace VALROVO.PhoneDesk.Core.Hfp;

public enum CallDirection
{
    Incoming,
    Outgoing,
}
