namespace VALROVO.PhoneDesk.Core.Hfp;

/// <summary>One-shot live phone status, queried from the phone.</summary>
public sealed record PhoneStatus(int Battery, int Signal, bool HasService, bool Roaming)
{
    /// <summary>
    /// Placeholder status, with -1 for Battery and Signal meaning no reading.
    /// </summary>
    public static readonly PhoneStatus Unknown = new(-1, -1, false, false);
}
