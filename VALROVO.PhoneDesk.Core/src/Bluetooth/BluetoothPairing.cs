/*
 * Pairs this PC with a phone over Bluetooth using the Windows device enumeration APIs. PairAsync
 * returns early if IsPairedAsync already finds the name among paired devices, then requires a
 * default adapter and calls FindAsync. FindAsync watches unpaired endpoints until one with a
 * matching name can pair, the caller's token is cancelled, or the search time elapses. PairAsync
 * then runs custom pairing: it accepts confirm-only requests itself and hands passkeys to the
 * caller's callback. Failures surface as PhoneConnectionException with a user-facing message
 * chosen from the pairing status.
 */
using VALROVO.PhoneDesk.Core.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace VALROVO.PhoneDesk.Core.Bluetooth;

/// <summary>
/// Derives from IOException, so callers that catch IOException also catch these failures.
/// </summary>
public sealed class PhoneConnectionException : System.IO.IOException
{
    public PhoneConnectionException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Pairs the PC and phone over Bluetooth.</summary>
public static class BluetoothPairing
{
    private const string Area = "BT";
    /// <summary>
    /// Upper bound on the FindAsync watch; the caller's token can end it sooner.
    /// </summary>
    private static readonly TimeSpan SearchTime = TimeSpan.FromSeconds(40);

    /// <summary>This PC's Bluetooth address as colon-separated hex. Null if the PC
    /// has no Bluetooth.</summary>
    public static async Task<string?> GetPcAddressAsync()
    {
        BluetoothAdapter? adapter = await BluetoothAdapter.GetDefaultAsync();
        return adapter?.BluetoothAddress is { } address ? FormatAddress(address) : null;
    }

    /// <summary>
    /// Protocol filter that FindAsync puts in front of its watcher query, which also requires
    /// IsPaired to be false.
    /// </summary>
    private const string ClassicProtocol =
        "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";

    /// <summary>Whether this PC is already paired with the named phone.</summary>
    public static async Task<bool> IsPairedAsync(string name)
    {
        var paired = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true));
        return paired.Any(d => NameMatches(d.Name, name));
    }

    /// <summary>Pairs with the named phone; the user confirms on the phone. A passkey goes to
    /// <paramref name="confirmPin"/>, which shows it for the user to compare with the phone's or
    /// type there, and says whether they confirmed; without it, a passkey pairing is declined.</summary>
    public static async Task PairAsync(string name, Func<string, Task<bool>>? confirmPin = null, CancellationToken ct = default)
    {
        // Makes repeated calls harmless, and skips the adapter check on this path.
        if (await IsPairedAsync(name))
        {
            Log.Info(Area, $"{name} is already paired");
            return;
        }

        BluetoothAdapter? adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter is null)
            throw new PhoneConnectionException("This PC has no Bluetooth, or it's turned off.");

        DeviceInformation? info = await FindAsync(name, ct)
            ?? throw new PhoneConnectionException(
                "The PC couldn't find the phone over Bluetooth. Keep the phone close to the PC and try again.");
        Log.Info(Area, $"Pairing with {info.Name}");

        DeviceInformationCustomPairing custom = info.Pairing.Custom;
        // Confirm-only requests are accepted at once, since the user confirms on the phone. Other
        // kinds take a deferral so pairing waits for confirmPin. Leaving a request unaccepted
        // declines it.
        custom.PairingRequested += async (_, args) =>
        {
            if (args.PairingKind == DevicePairingKinds.ConfirmOnly)
            {
                args.Accept();
                return;
            }
            // Disposing at the end of the handler completes the deferral, but only after
            // confirmPin has answered.
            using var deferral = args.GetDeferral();
            if (confirmPin is not null && await confirmPin(args.Pin)) args.Accept();
        };

        DevicePairingResult result = await custom.PairAsync(
            DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin | DevicePairingKinds.ConfirmPinMatch,
            DevicePairingProtectionLevel.Default);
        Log.Info(Area, $"Pairing result: {result.Status}");

        // AlreadyPaired counts as success, for example when the phone got paired between the
        // IsPairedAsync check and this call.
        if (result.Status is not (DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired))
        {
            throw new PhoneConnectionException(result.Status switch
            {
                DevicePairingResultStatus.ConnectionRejected or DevicePairingResultStatus.AuthenticationTimeout
                    or DevicePairingResultStatus.PairingCanceled or DevicePairingResultStatus.RejectedByHandler
                    => "Pairing wasn't confirmed. Tap Pair on the phone when it asks.",
                DevicePairingResultStatus.NotReadyToPair => "The phone wasn't ready. Try again.",
                _ => $"Bluetooth pairing failed ({result.Status}).",
            });
        }
    }

    /// <summary>Watches for an unpaired classic Bluetooth device with the given name
    /// that can pair. Null if none turns up before the search time runs out or the
    /// token is cancelled.</summary>
    private static async Task<DeviceInformation?> FindAsync(string name, CancellationToken ct)
    {
        // TrySetResult lets the first outcome win, whether a match or the timeout, and ignores
        // later ones. Asynchronous continuations keep the awaiting code off the watcher's event
        // thread and the cancel callback.
        var found = new TaskCompletionSource<DeviceInformation?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Keyed by device Id. Updated events carry only changes, so they are merged into the
        // stored DeviceInformation, and updates for ids never added are dropped. The lock guards
        // against watcher events arriving concurrently.
        var seen = new Dictionary<string, DeviceInformation>();

        DeviceWatcher watcher = DeviceInformation.CreateWatcher(
            ClassicProtocol + " AND System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#False",
            new[] { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsPaired" },
            DeviceInformationKind.AssociationEndpoint);

        void Consider(DeviceInformation info)
        {
            // Runs on both add and update, since an update may supply the name or make CanPair
            // true.
            if (NameMatches(info.Name, name) && info.Pairing.CanPair) found.TrySetResult(info);
        }

        watcher.Added += (_, info) => { lock (seen) seen[info.Id] = info; Consider(info); };
        watcher.Updated += (_, update) =>
        {
            DeviceInformation? merged;
            lock (seen)
            {
                if (!seen.TryGetValue(update.Id, out merged)) return;
                merged.Update(update);
            }
            Consider(merged);
        };
        watcher.EnumerationCompleted += (_, _) => Log.Info(Area, $"Searching for {name}…");

        Log.Info(Area, $"Looking for {name} over Bluetooth");
        watcher.Start();
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // If the caller cancels after 10 seconds, the result is null at 10 seconds; otherwise
            // it is null at 40 seconds if nothing matched.
            timeout.CancelAfter(SearchTime);
            using var reg = timeout.Token.Register(() => found.TrySetResult(null));
            return await found.Task.ConfigureAwait(false);
        }
        finally
        {
            // Stops the watcher only when its status is Started or EnumerationCompleted.
            if (watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted) watcher.Stop();
            // Lists every device the watch saw, matching or not, to help when the phone wasn't
            // found.
            lock (seen) Log.Info(Area, $"Nearby: {(seen.Count == 0 ? "none" : string.Join(", ", seen.Values.Select(d => string.IsNullOrEmpty(d.Name) ? "(no name)" : d.Name)))}");
        }
    }

    /// <summary>
    /// For example, " Pixel " matches "pixel", while a null or blank device name never matches.
    /// </summary>
    private static bool NameMatches(string? a, string b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes bytes from the top down starting at bit 40, so 0x001A7DDA7113 becomes
    /// "00:1A:7D:DA:71:13".
    /// </summary>
    private static string FormatAddress(ulong address) => string.Join(":",
        Enumerable.Range(0, 6).Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2")));
}
