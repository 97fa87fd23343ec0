namespace VALROVO.PhoneDesk.Core.Bluetooth;

/// <summary>How a phone is reached.</summary>
public enum PhoneKind
{
    /// <summary>
    /// Reached directly over Bluetooth profiles.
    /// </summary>
    Bluetooth,
    /// <summary>
    /// Reached over Wi-Fi through the companion app.
    /// </summary>
    AndroidApp,
}
