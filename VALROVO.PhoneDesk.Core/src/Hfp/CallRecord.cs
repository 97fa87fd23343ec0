/*
 * Holds one call's direction, number, start time, duration and whether it was answered, as an
 * immutable value.
 */
namespace VALROVO.PhoneDesk.Core.Hfp;

public sealed record CallRecord(
    CallDirection Direction,
    string Number,
    DateTimeOffset StartedAt,
    TimeSpan Duration,
    bool Answered);
