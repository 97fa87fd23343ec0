using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Markup;
using QRCoder;
using Windows.Storage.Streams;
using VALROVO.PhoneDesk.Core.Android;
using VALROVO.PhoneDesk.Core.Bluetooth;
using VALROVO.PhoneDesk.ViewModels;

namespace VALROVO.PhoneDesk.Views;

/// <summary>
/// Pairing flow for Android. The phone scans a QR code containing a one-time
/// token plus this PC's address.
/// </summary>
public sealed partial class AndroidPairingDialog : ContentDialog
{
    private readonly DispatcherQueueTimer _timer;
    private PairingOffer? _offer;

    public AndroidPairingDialog()
    {
        InitializeComponent();
        // The timer belongs to the UI thread's queue, so Tick may touch controls directly.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => UpdateExpiry();

        Opened += (_, _) =>
        {
            // Subscribed on open and removed on close, so reopening the dialog never attaches the
            // handler twice.
            Vm.AndroidPaired += OnPaired;
            NewOffer();
            _timer.Start();
        };

        Closed += (_, _) =>
        {
            _timer.Stop();
            Vm.AndroidPaired -= OnPaired;
            // Closed on any path, paired or dismissed: the pending offer is
            // cancelled either way.
            Vm.CancelAndroidPairing();
        };
    }

    public MainViewModel Vm => App.Vm;

    /// <summary>
    /// A new token and a new QR code; called again whenever the current offer
    /// expires.
    /// </summary>
    private void NewOffer()
    {
        _offer = Vm.StartAndroidPairing();

        // The phone has to be able to reach this PC over the network.
        var addresses = AndroidHub.LocalAddresses();
        NetworkWarning.IsOpen = addresses.Count == 0;

        // The fallback shows exactly when the warning is open; only the first address is offered
        // for manual entry.
        ManualText.Text = $"{addresses.FirstOrDefault() ?? "no network"}:{Vm.Hub.Port}  ·  {_offer.Code}";
        // Not awaited: the text updates at once and the previous QR image stays until the new one
        // is decoded.
        _ = ShowQrAsync(_offer.Uri);
        UpdateExpiry();
    }

    private async Task ShowQrAsync(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var bytes = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 8);

        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Writing leaves the stream position at the end, so it has to be rewound or SetSourceAsync
        // would read nothing.
        stream.Seek(0);

        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(stream);
        QrImage.Source = bitmap;
    }

    private void UpdateExpiry()
    {
        if (_offer is null)
        {
            return;
        }
        var left = _offer.ExpiresAt - DateTimeOffset.Now;
        // Renewal happens from the tick, and NewOffer calls back here to show the new countdown.
        if (left <= TimeSpan.Zero)
        {
            NewOffer();
            return;
        }
        // For example, 90 seconds left shows "1:30"; hours are not shown.
        ExpiryText.Text = $"Code refreshes in {left:m\\:ss}";
    }

    private void OnPaired(PairedPhone phone) => Hide();
}
