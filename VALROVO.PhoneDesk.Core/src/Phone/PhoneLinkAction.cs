namespace VALROVO.PhoneDesk.Core.Phone;

/// <summary>
/// What can be done with a person through the phone.
/// </summary>
public enum PhoneLinkAction
{
    Call,
    Sms,
}
