using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using VALROVO.PhoneDesk.Services;
using Velopack;

namespace VALROVO.PhoneDesk;

/// <summary>
/// The start: the Windows App SDK loaded, Velopack's install hooks, one instance per user, then the app.
/// </summary>
public static class Program
{
    /// <summary>The version Setup just installed, on the first run after it; null otherwise.</summary>
    public static string? JustInstalled { get; private set; }

    [STAThread]
    private static void Main()
    {
        Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        VelopackApp.Build()
            .OnFirstRun(version => JustInstalled = version.ToString())
            .OnBeforeUninstallFastCallback(_ => LinkRegistration.Unregister())
            .Run();
        WinRT.ComWrappersSupport.InitializeComWrappers();

        // A second launch (a link clicked while PhoneDesk runs) hands its activation to the first and ends.
        var instance = AppInstance.FindOrRegisterForKey("VALROVO.PhoneDesk");
        if (!instance.IsCurrent)
        {
            var args = AppInstance.GetCurrent().GetActivatedEventArgs();
            Task.Run(() => instance.RedirectActivationToAsync(args).AsTask()).Wait();
            return;
        }
        instance.Activated += (_, args) => App.OnActivatedByAnotherInstance(args);

        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
