using System.Security.Cryptography;
using System.Text.Json;
using VALROVO.PhoneDesk.Core.Diagnostics;

namespace VALROVO.PhoneDesk.Core.Android;

/// <summary>
/// A paired Android device (plan §3.4).
/// </summary>
/// <param name="Id">Stable phone id the phone reports in <c>hello</c>.</param>
/// <param name="Name">Human-readable name (e.g. "Pixel 8 (Android 15)").</param>
/// <param name="KeyHash">Hash of the pre-shared link key.</param>
/// <param name="PairedAt">When pairing completed.</param>
public sealed record AndroidDevice(string Id, string Name, string KeyHash, DateTimeOffset PairedAt);

/// <summary>
/// A pairing offer to be shown as a QR code (plan §3.5), with its expiry.
/// </summary>
/// <param name="Uri">The string to render as the QR code.</param>
/// <param name="Code">The pairing code (shown alongside the QR as a fallback).</param>
/// <param name="ExpiresAt">When the offer stops being accepted.</param>
public sealed record PairingOffer(string Uri, string Code, DateTimeOffset ExpiresAt);
