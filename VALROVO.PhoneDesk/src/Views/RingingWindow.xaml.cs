using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using VALROVO.PhoneDesk.Services;
using VALROVO.PhoneDesk.ViewModels;

namespace VALROVO.PhoneDesk.Views;

/// <summary>A small window at the bottom right, on top of the others, while the phone rings.</summary>
public sealed partial class RingingWindow : Window
{
    public RingingWindow()
    {
        InitializeComponent();
        WindowPlacement.BottomRight(this, 360, 140);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
    }

    public MainViewModel Vm => App.Vm;
}
