namespace VALROVO.PhoneDesk.Core.Hfp;

using System.Collections.Generic;

/// <summary>Result of one AT command: <see cref="Ok"/> for OK, otherwise the ERROR/+CME text.</summary>
public sealed record AtResult(bool Ok, string Final, IReadOnlyList<string> Lines);
