namespace VALROVO.PhoneDesk.Core.Bluetooth;

/// <summary>
/// A phone the PC can ring and answer/reject calls on. It is either a Bluetooth-paired phone or,
/// when <see cref="PhoneKind"/> is Android, an Android app over Wi-Fi.
/// <see cref="IsIPhone"/> tells, at a glance, whether the phone is an iPhone.
/// </summary>
public sealed record PairedPhone(string Id, string Name, bool IsIPhone, PhoneKind Kind = PhoneKind.Bluetooth)
{
    /// <summary>One-line description of the connection, for list items.</summary>
    public string Description => Kind == PhoneKind.AndroidApp
        ? "Android · Wi-Fi"
        : IsIPhone ? "iPhone · Bluetooth" : "Bluetooth";
}
