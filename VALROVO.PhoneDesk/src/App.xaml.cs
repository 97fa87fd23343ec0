using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using VALROVO.PhoneDesk.Core.Diagnostics;
using VALROVO.PhoneDesk.Core.Phone;
using VALROVO.PhoneDesk.Services;
using VALROVO.PhoneDesk.ViewModels;
using Windows.ApplicationModel.Activation;

namespace VALROVO.PhoneDesk;

public partial class App : Application
{
    // Capture at OnLaunched — DispatcherQueue.GetForCurrentThread() on the second instance
    // (different thread) returns null and silently drops the activation.
    private static Microsoft.UI.Dispatching.DispatcherQueue? _dispatcher;
    public static MainViewModel Vm { get; private set; } = null!;
    public static MainWindow MainWindow { get; private set; } = null!;

    /// <summary>
    /// Any argument starting with "--demo" counts, including "--demo=phone", so demo mode and the
    /// page choice share one flag.
    /// </summary>
    public static bool IsDemo { get; } = Environment.GetCommandLineArgs()
        .Any(a => a.StartsWith("--demo", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Demo mode gets its own "Demo" subfolder so its data stays apart from real data; otherwise
    /// the app folder itself is used.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VALROVO PhoneDesk", IsDemo ? "Demo" : "");

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) => Log.Error(nameof(App), "Unhandled", e.Exception);
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Must run before anything that marshals through _dispatcher; activations and notification
        // clicks are dropped while it is null.
        _dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        Log.Info(nameof(App), $"VALROVO PhoneDesk {typeof(App).Assembly.GetName().Version} starting on {Environment.OSVersion}");
        Vm = new MainViewModel(_dispatcher!, DataDirectory, IsDemo);
        if (!IsDemo) LinkRegistration.Register();
        Log.Info(nameof(App), "Registering notifications");
        // Registered before the window exists; the handler tolerates a null MainWindow and only
        // acts once queued on the UI thread.
        Notifications.Initialize(OnNotificationInvoked);
        if (Program.JustInstalled is { } installedVersion)
            Notifications.ShowInstalled(installedVersion);

        MainWindow = new MainWindow();
        MainWindow.Activate();
        Log.Info(nameof(App), "Window shown");
        _ = StartAsync();
        // Runs on the thread pool so update checks never block startup; demo mode skips both
        // updates and link registration.
        if (!IsDemo) _ = Task.Run(AppUpdates.RunAsync);
        // Handles the link or notification that started this first instance, after Vm and
        // MainWindow exist.
        HandleActivation(AppInstance.GetCurrent().GetActivatedEventArgs());
    }

    private static async Task StartAsync()
    {
        try
        {
            await Vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            // A failed start (the data folder can't be written, the phone can't be reached) is
            // logged and shown on the Phone page; the app runs on without a phone.
            Log.Error(nameof(App), "Start failed", ex);
            Vm.Problem = ex.Message;
        }
        if (IsDemo)
        {
            ShowDemoPage();
            return;
        }
        // Show the dialer at launch, but not while a call is already running.
        if (!Vm.IsRunning)
            MainWindow?.ShowPhone();
    }

    private static void ShowDemoPage()
    {
        // Takes the text after "--demo=", so "--demo=messages" yields "messages"; a bare "--demo"
        // yields null and no page is opened.
        var page = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--demo=", StringComparison.OrdinalIgnoreCase))?["--demo=".Length..];
        switch (page)
        {
            case "messages":
                MainWindow?.ShowMessages();
                Vm.SelectedConversation = Vm.Conversations.FirstOrDefault();
                break;
            case "phone":
                MainWindow?.ShowPhone();
                break;
            case "ringing":
                (Vm.Connection as DemoPhone)?.Ring();
                break;
            case "call":
                Vm.CallFromLinkAsync("+8801700000000");
                break;
        }
    }

    // A second launch (task-pane "Open", or a second valrovo-phone:// link) activates the running
    // instance instead of starting another. Marshal to the UI thread and surface the window.
    public static void OnActivatedByAnotherInstance(AppActivationArguments args)
        => _dispatcher?.TryEnqueue(() =>
        {
            MainWindow?.BringToFront();
            HandleActivation(args);
        });

    private static void HandleActivation(AppActivationArguments args)
    {
        // First launch arrives as a command line (LaunchActivatedEventArgs), a second launch as a
        // protocol/URI activation — valrovo-phone://call?number=...&ref=... | valrovo-phone://sms?number=...&body=...
        var raw = args.Kind switch
        {
            ExtendedActivationKind.Launch => (args.Data as ILaunchActivatedEventArgs)?.Arguments,
            ExtendedActivationKind.Protocol => (args.Data as IProtocolActivatedEventArgs)?.Uri?.AbsoluteUri,
            _ => null,
        };
        // Checked after raw is computed because notification activations yield null there and must
        // not reach link parsing.
        if (args.Kind == ExtendedActivationKind.AppNotification
            && args.Data is AppNotificationActivatedEventArgs notif)
        {
            OnNotificationInvoked(notif);
            return;
        }
        // A null or unparsable argument is ignored, so a plain launch just shows the window.
        if (PhoneLink.TryParse(raw, out var link))
        {
            Log.Info(nameof(App), $"Link: {link.Action} {link.Number} ref={link.Reference ?? "-"} source={link.Source ?? "-"}");
            if (link.Action == PhoneLinkAction.Call)
            {
                MainWindow?.ShowCalls();
                Vm.CallFromLinkAsync(link.Number);
            }
            else
            {
                MainWindow?.ShowMessages();
                Vm.OpenConversation(link.Number, link.Body);
            }
        }
    }

    private static void OnNotificationInvoked(AppNotificationActivatedEventArgs args)
        => _dispatcher?.TryEnqueue(() =>
        {
            MainWindow?.BringToFront();
            // Only a notification carrying a "number" argument opens a conversation; others just
            // surface the window.
            if (args.Arguments.TryGetValue("number", out var n))
            {
                MainWindow?.ShowMessages();
                Vm.OpenConversation(n, null);
            }
        });
}
