using System.ComponentModel;
using System.Windows;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI;

/// <summary>Main window: navigation sidebar, page header and the current page.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private bool _forceClose;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Navigates to the dashboard on first load only. A page that is already set, such as Scan
        // from a "--scan" launch, is kept.
        Loaded += (_, _) =>
        {
            if (_vm.CurrentView is null)
                _vm.Navigate("Dashboard");
        };
    }

    /// <summary>
    /// Each nav button's Tag holds the page name that Navigate expects.
    /// </summary>
    private void OnNavClick(object sender, RoutedEventArgs e)
        => _vm.Navigate((string)((FrameworkElement)sender).Tag);

    /// <summary>Shows the window again after it was hidden to the tray or minimised.</summary>
    public void RestoreFromTray()
    {
        Show();
        // Show alone does not restore a minimised window.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Closes the window for real, even when closing would normally hide it to the tray.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Except during ForceClose, closing only hides the window when MinimizeToTray is on, and
        // the app keeps running.
        if (!_forceClose && App.Resolve<SettingsViewModel>().MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // A real close ends the whole application, including the tray icon.
        Application.Current.Shutdown();
    }
}
