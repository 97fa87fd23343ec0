using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VALROVO.PhoneDesk.Core.Diagnostics;

namespace VALROVO.PhoneDesk.Core.Android;

/// <summary>
/// A paired Android device.
/// </summary>
/// <param name="Id">Stable phone id the phone reports in <c>hello</c>.</param>
/// <param name="Name">Human-readable name (e.g. "Pixel 8 (Android 15)").</param>
/// <param name="KeyHash">Hash of the pre-shared link key.</param>
/// <param name="PairedAt">When pairing completed.</param>
public sealed record AndroidDevice(string Id, string Name, string KeyHash, DateTimeOffset PairedAt);

/// <summary>
/// A pairing offer to be shown as a QR code, with its expiry.
/// </summary>
/// <param name="Uri">The string to render as the QR code.</param>
/// <param name="Code">The pairing code (shown alongside the QR as a fallback).</param>
/// <param name="ExpiresAt">When the offer stops being accepted.</param>
public sealed record PairingOffer(string Uri, string Code, DateTimeOffset ExpiresAt);

/// <summary>
/// The pairing side of the hub: one offer at a time with its code, the link key a
/// paired phone gets, and the paired devices in android-devices.json (the key's hash only).
/// </summary>
internal sealed class AndroidPairing
{
    private const string Area = "Android";
    private static readonly TimeSpan OfferLifetime = TimeSpan.FromMinutes(2);

    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<AndroidDevice> _devices;
    private PairingOffer? _offer;

    public AndroidPairing(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "android-devices.json");
        _devices = Storage.JsonFile.Read<List<AndroidDevice>>(_path) ?? [];
    }

    public IReadOnlyList<AndroidDevice> Devices
    {
        get { lock (_gate) return _devices.ToList(); }
    }

    /// <summary>A new six-digit code, replacing any earlier offer.</summary>
    public PairingOffer CreateOffer(Func<string, string> uriFor)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var offer = new PairingOffer(uriFor(code), code, DateTimeOffset.Now + OfferLifetime);
        lock (_gate) _offer = offer;
        return offer;
    }

    public void Cancel()
    {
        lock (_gate) _offer = null;
    }

    /// <summary>
    /// With the offer's code, in time: the device is saved, the offer used up, and the new link
    /// key (base64) returned. Null otherwise.
    /// </summary>
    public (AndroidDevice Device, string Key)? TryPair(string? code, string id, string name)
    {
        lock (_gate)
        {
            if (_offer is null || _offer.ExpiresAt < DateTimeOffset.Now || code is null
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(_offer.Code)))
                return null;
            _offer = null;
            var key = RandomNumberGenerator.GetBytes(32);
            var device = new AndroidDevice(id, name, Hash(key), DateTimeOffset.Now);
            _devices.RemoveAll(d => d.Id == id);
            _devices.Add(device);
            Storage.JsonFile.Write(_path, _devices);
            Log.Info(Area, $"Paired {name}");
            return (device, Convert.ToBase64String(key));
        }
    }

    /// <summary>The device when <paramref name="key"/> is the one it was given; else null.</summary>
    public AndroidDevice? Verify(string? id, string? key)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(key ?? string.Empty);
        }
        catch (FormatException)
        {
            return null;
        }
        var hash = Encoding.ASCII.GetBytes(Hash(bytes));
        lock (_gate)
        {
            return _devices.FirstOrDefault(d => d.Id == id && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(d.KeyHash), hash));
        }
    }

    public void Forget(string id)
    {
        lock (_gate)
        {
            _devices.RemoveAll(d => d.Id == id);
            Storage.JsonFile.Write(_path, _devices);
        }
    }

    private static string Hash(byte[] key) => Convert.ToHexString(SHA256.HashData(key));
}
