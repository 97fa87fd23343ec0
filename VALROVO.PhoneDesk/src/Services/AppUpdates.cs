/*
 * Runs a background update loop over a Velopack web feed: when the app was installed, it checks
 * every six hours, downloads any newer full release once, and schedules it to apply when the
 * process exits. The downloaded asset stays in _ready. RestartNow uses it to apply the update at
 * once, and Ready passes its version to listeners. RestartNow does nothing until RunAsync has
 * downloaded something.
 */
using VALROVO.PhoneDesk.Core.Diagnostics;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace VALROVO.PhoneDesk.Services;

/// <summary>
/// Keeps PhoneDesk on its own current version.
/// </summary>
public static class AppUpdates
{
    public const string Feed = "https://updates.example/downloads/phonedesk/windows";
    private const string Area = "Updates";
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
    private static UpdateManager? _manager;
    private static VelopackAsset? _ready;

    public static event Action<string>? Ready;
    public static string CurrentVersion => _manager?.CurrentVersion?.ToString()
        ?? typeof(AppUpdates).Assembly.GetName().Version?.ToString(3) ?? "";

    public static async Task RunAsync()
    {
        try { _manager = new UpdateManager(new SimpleWebSource(Feed)); }
        catch (Exception e) { Log.Warn(Area, "Updates unavailable: " + e.Message); return; }
        if (!_manager.IsInstalled)
        {
            // `dotnet run` never installs: there's nothing to update.
            Log.Info(Area, "Not installed with Setup; automatic updates are off");
            return;
        }
        while (true)
        {
            try
            {
                var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
                // Comparing against _ready stops a release fetched in an earlier pass from
                // downloading again, while a newer one replaces it.
                if (update is not null && update.TargetFullRelease.Version != _ready?.Version)
                {
                    Log.Info(Area, $"Downloading {update.TargetFullRelease.Version}");
                    await _manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
                    // _ready is set before the apply is scheduled, so RestartNow can already use
                    // it.
                    _ready = update.TargetFullRelease;
                    // Safe point: wait for PhoneDesk to close, then restart. A call in
                    // progress is never interrupted by the updater.
                    _manager.WaitExitThenApplyUpdates(_ready, restart: true, silent: false);
                    Log.Info(Area, $"Version {_ready.Version} is ready");
                    Ready?.Invoke(_ready.Version.ToString());
                }
            }
            catch (Exception e) { Log.Warn(Area, "Update check failed: " + e.Message); }
            // A failed check is logged and the loop keeps going, so an error only delays the next
            // attempt.
            await Task.Delay(CheckEvery).ConfigureAwait(false);
        }
    }

    public static void RestartNow()
    {
        if (_manager is not null && _ready is not null)
        {
            Log.Info(Area, $"Restarting to install {_ready.Version}");
            _manager.ApplyUpdatesAndRestart(_ready);
        }
    }
}
