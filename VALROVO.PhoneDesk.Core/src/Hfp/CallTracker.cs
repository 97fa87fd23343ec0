namespace VALROVO.PhoneDesk.Core.Hfp;

/// <summary>
/// The call as a connection sees it step by step: it raises each change, and when the call goes
/// back to idle, its record (answered when it was ever active, timed from then).
/// </summary>
internal sealed class CallTracker
{
    public event Action<CallInfo>? Changed;

    public event Action<CallRecord>? Ended;

    public CallInfo Current { get; private set; } = CallInfo.None;

    /// <param name="number">The number when this step knows it; else the call keeps the one it has.</param>
    public void Move(CallState state, string? number = null)
    {
        var was = Current;
        var now = DateTimeOffset.Now;
        if (state == CallState.Idle)
        {
            if (was.State == CallState.Idle) return;
            Current = CallInfo.None;
            Changed?.Invoke(Current);
            // An unknown number stays null: the call log shows it as an unknown caller.
            Ended?.Invoke(new CallRecord(was.Direction, was.Number!, was.StartedAt,
                was.ConnectedAt is { } connected ? now - connected : TimeSpan.Zero, was.ConnectedAt is not null));
            return;
        }
        Current = was.State == CallState.Idle
            ? new CallInfo(state, state == CallState.Incoming ? CallDirection.Incoming : CallDirection.Outgoing,
                number, now, state == CallState.Active ? now : null)
            : was with
            {
                State = state,
                Number = number ?? was.Number,
                ConnectedAt = was.ConnectedAt ?? (state == CallState.Active ? now : null),
            };
        if (Current != was) Changed?.Invoke(Current);
    }
}
