namespace VALROVO.PhoneDesk.Core.Hfp;

/// <summary>
/// Where a call is.
/// </summary>
public enum CallState
{
    /// <summary>
    /// No call; CallChanged reports this when a call ends.
    /// </summary>
    Idle,
    Incoming,
    Dialing,
    Alerting,
    Active,
}
