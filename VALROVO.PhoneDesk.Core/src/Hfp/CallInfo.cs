/*
 * Immutable snapshot of one call's state, direction, number and times; None marks no call.
 */
namespace VALROVO.PhoneDesk.Core.Hfp;

public sealed record CallInfo(CallState State, CallDirection Direction, string? Number, DateTimeOffset StartedAt, DateTimeOffset? ConnectedAt)
{
    public static readonly CallInfo None = new(CallState.Idle, CallDirection.Incoming, null, DateTimeOffset.MinValue, null);
}
