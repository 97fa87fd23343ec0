using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VALROVO.PhoneDesk.Core.Bluetooth;
using VALROVO.PhoneDesk.Services;
using VALROVO.PhoneDesk.ViewModels;
using VALROVO.PhoneDesk.Views;

namespace VALROVO.PhoneDesk;

/// <summary>The main window: the Phone, Calls and Messages pages, bound to <see cref="App.Vm"/>.</summary>
public sealed partial class MainWindow : Window
{
    private RingingWindow? _ringing;
    private bool _shutDown;

    public MainWindow()
    {
        InitializeComponent();
        WindowPlacement.CenterInWorkArea(this, 1000, 720, 640, 520);
        VersionText.Text = "Version " + AppUpdates.CurrentVersion;
        ShowPhone();

        // Raised off the UI thread.
        AppUpdates.Ready += version => DispatcherQueue.TryEnqueue(() =>
        {
            UpdateBar.Message = $"Version {version} installs when PhoneDesk restarts.";
            UpdateBar.IsOpen = true;
        });
        Vm.RingingChanged += OnRingingChanged;
        AppWindow.Closing += OnClosing;
    }

    public MainViewModel Vm => App.Vm;

    public void ShowPhone() => Show(PhoneItem);

    public void ShowCalls() => Show(CallsItem);

    public void ShowMessages() => Show(MessagesItem);

    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        Activate();
    }

    private void Show(NavigationViewItem item)
    {
        Nav.SelectedItem = item;
        PhonePage.Visibility = item == PhoneItem ? Visibility.Visible : Visibility.Collapsed;
        CallsPage.Visibility = item == CallsItem ? Visibility.Visible : Visibility.Collapsed;
        MessagesPage.Visibility = item == MessagesItem ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is NavigationViewItem item) Show(item);
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Vm.ConnectAsync();
        }
        catch (PhoneConnectionException ex)
        {
            Vm.Problem = ex.Message;
        }
    }

    private async void PairAndroid_Click(object sender, RoutedEventArgs e)
        => await new AndroidPairingDialog { XamlRoot = Content.XamlRoot }.ShowAsync();

    private void Digit_Click(object sender, RoutedEventArgs e) => Vm.AppendDigit((string)((Button)sender).Content);

    private void RecentCall_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is CallLogItem { Number: { } number }) _ = Vm.CallFromLinkAsync(number);
    }

    private void RestartNow_Click(object sender, RoutedEventArgs e) => AppUpdates.RestartNow();

    /// <summary>The ringing window shows at the bottom right while the phone rings.</summary>
    private void OnRingingChanged(bool ringing)
    {
        _ringing?.Close();
        _ringing = null;
        if (!ringing) return;
        _ringing = new RingingWindow();
        _ringing.Activate();
    }

    /// <summary>The close waits until the phone link and the hub are down.</summary>
    private async void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_shutDown) return;
        args.Cancel = true;
        _ringing?.Close();
        try
        {
            await Vm.ShutdownAsync();
        }
        finally
        {
            Notifications.Shutdown();
            _shutDown = true;
            Close();
        }
    }
}
