/*
 * Holds three static helpers for Windows integration. LinkRegistration writes per-user keys under
 * HKCU so the mhsphone and valrovo-phone schemes launch this executable with the link as its
 * argument. It also lists tel, callto, sms and mhsphone in a Capabilities key named under
 * RegisteredApplications, and Unregister deletes the same keys. Notifications registers with the
 * app notification manager, and each Show is skipped unless that succeeded. WindowPlacement turns
 * 96-dpi sizes into pixels using the window's DPI and clamps them to the monitor's work area.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Win32;
using WinRT.Interop;
using Windows.Graphics;
using VALROVO.PhoneDesk.Core.Diagnostics;
using VALROVO.PhoneDesk.Core.Messages;

namespace VALROVO.PhoneDesk.Services;

/// <summary>
/// The protocols PhoneDesk registers so a link on a web page can start a call in it.
/// Handled per-user, with no writes to HKLM.
/// </summary>
public static class LinkRegistration
{
    private const string ProgId = "VALROVO.PhoneDesk.Link";

    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath!;
            // Windows puts the clicked link in place of %1, so the process gets something like
            // mhsphone:+123 as its first argument. Both parts are quoted so paths with spaces
            // survive.
            var command = $"\"{exe}\" \"%1\"";

            using (var k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
            {
                k.SetValue(null, "VALROVO PhoneDesk link");
                // An empty URL Protocol value marks the key as a URL scheme handler rather than a
                // file type.
                k.SetValue("URL Protocol", "");
                using (var icon = k.CreateSubKey("DefaultIcon")) icon.SetValue(null, $"\"{exe}\",0");
                using (var cmd = k.CreateSubKey(@"shell\open\command")) cmd.SetValue(null, command);
            }
            // The mhsphone and valrovo-phone schemes lead to the same handler.
            foreach (var scheme in new[] { "mhsphone", "valrovo-phone" })
            using (var k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}"))
            {
                k.SetValue(null, "URL:VALROVO PhoneDesk");
                k.SetValue("URL Protocol", "");
                using var cmd = k.CreateSubKey(@"shell\open\command");
                cmd.SetValue(null, command);
            }
            // Registered capabilities, so PhoneDesk appears under Default Apps, where someone
            // can point all telephone links at it.
            using (var caps = Registry.CurrentUser.CreateSubKey(CapabilitiesKey))
            {
                caps.SetValue("ApplicationName", "VALROVO PhoneDesk");
                caps.SetValue("ApplicationDescription", "Calls and SMS from your phone, on your PC.");
                using var assoc = caps.CreateSubKey("URLAssociations");
                // Each scheme maps to the ProgId key above, whose open command runs the same
                // executable.
                foreach (var scheme in new[] { "tel", "callto", "sms", "mhsphone" })
                    assoc.SetValue(scheme, ProgId);
            }
            using (var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                reg.SetValue("VALROVO PhoneDesk", CapabilitiesKey);
        }
        catch (Exception e) { Log.Error("Links", "Couldn't register click-to-call links", e); }
    }

    /// <summary>
    /// Register writes this path and Unregister deletes its parent tree, so both must use the same
    /// location.
    /// </summary>
    private const string CapabilitiesKey = @"Software\Example Labs\PhoneDesk\Capabilities";

    public static void Unregister()
    {
        try
        {
            // Passing false makes each delete do nothing when the key is absent, so Unregister can
            // run twice or before Register.
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ProgId}", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\mhsphone", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\valrovo-phone", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Example Labs\PhoneDesk", false);
            using var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true);
            reg?.DeleteValue("VALROVO PhoneDesk", false);
        }
        catch (Exception e) { Log.Error("Links", "Couldn't remove click-to-call links", e); }
    }

    /// <summary>Whether mhsphone: currently leads to this executable.</summary>
    public static bool IsRegistered()
    {
        using var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\mhsphone\shell\open\command");
        // The substring match ignores case, so a command that points at a different executable
        // path returns false.
        return k?.GetValue(null) is string v && v.Contains(Environment.ProcessPath!, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Windows notifications. Show() quietly does nothing if the notification server could not
/// be registered, so a missing notification never breaks a call.
/// </summary>
public static class Notifications
{
    private static bool _ready;

    public static void Initialize(Action<AppNotificationActivatedEventArgs> onInvoked)
    {
        try
        {
            // _ready is set only after both the subscription and Register succeed, so any throw
            // here leaves every Show disabled.
            AppNotificationManager.Default.NotificationInvoked += (_, args) => onInvoked(args);
            AppNotificationManager.Default.Register();
            _ready = true;
        }
        catch (Exception e) { Log.Error("Notify", "Notifications unavailable", e); }
    }

    /// <summary>
    /// Unregisters only after a successful Initialize, and any error it raises is ignored.
    /// </summary>
    public static void Shutdown() { if (_ready) try { AppNotificationManager.Default.Unregister(); } catch { } }

    /// <summary>
    /// The number is attached as an argument that comes back through onInvoked, and the title falls
    /// back to the number when Name is null.
    /// </summary>
    public static void ShowMessage(StoredMessage message) => Show(new AppNotificationBuilder()
        .AddArgument("number", message.Number)
        .AddText(message.Name ?? message.Number)
        .AddText(message.Text));

    public static void ShowInstalled(string version) => Show(new AppNotificationBuilder()
        .AddText("VALROVO PhoneDesk is installed")
        .AddText($"Version {version}. Open it any time from the Start menu or desktop. Updates install by themselves."));

    public static void ShowMissedCall(string who) => Show(new AppNotificationBuilder()
        .AddText("Missed call").AddText(who));

    private static void Show(AppNotificationBuilder builder)
    {
        if (!_ready) return;
        try { AppNotificationManager.Default.Show(builder.BuildNotification()); }
        catch (Exception e) { Log.Error("Notify", "Couldn't show notification", e); }
    }
}

/// <summary>
/// Sizing and placement that respects the monitor's DPI and work area: a small window on a
/// 125% laptop, a large one on a 4K desk, and never sitting under the taskbar.
/// </summary>
public static partial class WindowPlacement
{
    private const int Margin = 24;

    /// <summary>The factor from 96-dpi design units to raw pixels.</summary>
    public static double Scale(Window window) => GetDpiForWindow(WindowNative.GetWindowHandle(window)) / 96.0;

    public static void CenterInWorkArea(Window window, int width, int height, int minWidth, int minHeight)
    {
        var scale = Scale(window);
        var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // For example, 1000 units at 125% become 1250 px, but on a 1200-px-wide work area the
        // width is capped at 1200 - 48 = 1152.
        var w = Math.Min((int)(width * scale), area.Width - 2 * Margin);
        var h = Math.Min((int)(height * scale), area.Height - 2 * Margin);
        // The scaled minimum then overrides the margin cap but never exceeds the whole work area,
        // so a small screen loses the margin before the minimum size.
        w = Math.Max(w, Math.Min((int)(minWidth * scale), area.Width));
        h = Math.Max(h, Math.Min((int)(minHeight * scale), area.Height));
        // The leftover space is split evenly, and area.X/Y move the window onto its own monitor,
        // whose origin need not be 0.
        window.AppWindow.MoveAndResize(new RectInt32(
            area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h));
        if (window.AppWindow.Presenter is OverlappedPresenter p)
        {
            // The resize floor uses the same scaled pixels, without the work-area clamp.
            p.PreferredMinimumWidth = (int)(minWidth * scale);
            p.PreferredMinimumHeight = (int)(minHeight * scale);
        }
    }

    /// <summary>Bottom-right of the work area, where incoming calls and messages appear.</summary>
    public static void BottomRight(Window window, int width, int height)
    {
        var scale = Scale(window);
        var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var w = Math.Min((int)(width * scale), area.Width);
        var h = Math.Min((int)(height * scale), area.Height);
        // The 16-unit gap from the screen edges is scaled too, so it becomes 20 px at 125%.
        var inset = (int)(16 * scale);
        window.AppWindow.MoveAndResize(new RectInt32(
            area.X + area.Width - w - inset, area.Y + area.Height - h - inset, w, h));
    }

    /// <summary>
    /// Returns the window's DPI, such as 120 at 125%, which Scale divides by 96 to get 1.25.
    /// </summary>
    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(nint hwnd);
}
