/*
 * Drives the main window shell by holding the page control on display, its navigation tag, title
 * and subtitle, and the license and version labels. Navigate resolves a page view from the
 * application container by tag, notifies its view model if that implements INavigationAware, and
 * sets the page header. License state comes from the trial manager and is refreshed on its
 * property changes and by a one-minute timer. An expired, unactivated trial limits navigation to
 * the Dashboard, Activation and Settings pages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;
using Zenvalia.AV.UI.Views;

namespace Zenvalia.AV.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ServiceClient _service;
    private readonly TrialManager _trial;
    /// <summary>
    /// Ticks on the UI thread every minute so the status label is recomputed as time passes, even
    /// when the trial manager raises no property change.
    /// </summary>
    private readonly DispatcherTimer _trialTimer;

    [ObservableProperty]
    private UserControl? currentView;
    [ObservableProperty]
    private string currentTag = "Dashboard";
    [ObservableProperty]
    private string pageTitle = Strings.Page_DashboardTitle;
    [ObservableProperty]
    private string pageSubtitle = Strings.Page_DashboardSub;
    [ObservableProperty]
    private string licenseLabel = Strings.Common_Loading;
    [ObservableProperty]
    private string versionLabel = $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0"}";
    /// <summary>
    /// Hides the activation entry once the product is activated; it is set in the constructor and
    /// on every trial change.
    /// </summary>
    [ObservableProperty]
    private Visibility activationNavVisibility;

    public MainViewModel(ServiceClient service, TrialManager trial)
    {
        _service = service;
        _trial = trial;
        LicenseLabel = _trial.GetStatusLabel();
        ActivationNavVisibility = _trial.IsActivated ? Visibility.Collapsed : Visibility.Visible;

        // Keeps the label and the activation entry in step with activation or trial changes made
        // outside this class.
        _trial.PropertyChanged += (_, _) =>
        {
            LicenseLabel = _trial.GetStatusLabel();
            ActivationNavVisibility = _trial.IsActivated ? Visibility.Collapsed : Visibility.Visible;
        };

        _trialTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _trialTimer.Tick += (_, _) =>
        {
            LicenseLabel = _trial.GetStatusLabel();
            // An expiry noticed between navigations forces the user back to the Dashboard, which
            // then shows the expired subtitle.
            if (IsExpired && CurrentView is not DashboardView)
                Navigate("Dashboard");
        };
        _trialTimer.Start();
    }

    /// <summary>
    /// An activated product is never treated as expired, even after the trial period ends.
    /// </summary>
    public bool IsExpired => _trial.IsTrialExpired && !_trial.IsActivated;

    public void Navigate(string tag)
    {
        // While expired, any other requested page is replaced by the Dashboard; for example,
        // Navigate("Scan") ends on the Dashboard with the expired subtitle.
        if (IsExpired && tag != "Dashboard" && tag != "Activation" && tag != "Settings")
            tag = "Dashboard";

        // An unknown tag keeps the current view but still updates CurrentTag, and GetPageMeta then
        // uses the tag itself as the title with an empty subtitle.
        CurrentView = tag switch
        {
            "Dashboard" => App.Resolve<DashboardView>(),
            "Scan" => App.Resolve<ScanView>(),
            "RTP" => App.Resolve<RTPView>(),
            "Quarantine" => App.Resolve<QuarantineView>(),
            "History" => App.Resolve<HistoryView>(),
            "Schedule" => App.Resolve<ScheduleView>(),
            "Updates" => App.Resolve<UpdatesView>(),
            "Settings" => App.Resolve<SettingsView>(),
            "Activation" => App.Resolve<ActivationView>(),
            _ => CurrentView
        };

        CurrentTag = tag;

        // Lets the page's view model react to being shown; for example, HistoryViewModel reloads
        // its data.
        if (CurrentView?.DataContext is INavigationAware aware)
            aware.OnNavigatedTo();

        var (title, subtitle) = GetPageMeta(tag);
        PageTitle = title;
        PageSubtitle = IsExpired && tag == "Dashboard" ? Strings.Page_TrialExpiredSub : subtitle;
    }

    private static (string title, string subtitle) GetPageMeta(string tag) => tag switch
    {
        "Dashboard" => (Strings.Page_DashboardTitle, Strings.Page_DashboardSub),
        "Scan" => (Strings.Page_ScanTitle, Strings.Page_ScanSub),
        "RTP" => (Strings.Page_RTPTitle, Strings.Page_RTPSub),
        "Quarantine" => (Strings.Page_QuarantineTitle, Strings.Page_QuarantineSub),
        "History" => (Strings.Page_HistoryTitle, Strings.Page_HistorySub),
        "Schedule" => (Strings.Page_ScheduleTitle, Strings.Page_ScheduleSub),
        "Updates" => (Strings.Page_UpdatesTitle, Strings.Page_UpdatesSub),
        "Settings" => (Strings.Page_SettingsTitle, Strings.Page_SettingsSub),
        "Activation" => (Strings.Page_ActivationTitle, Strings.Page_ActivationSub),
        _ => (tag, "")
    };

    /// <summary>
    /// The detail page is created directly rather than resolved and receives the item through
    /// SetItem. CurrentTag is left unchanged, and OnNavigatedTo is not called.
    /// </summary>
    public void NavigateToQuarantineDetail(QuarantineItem item)
    {
        var detailView = new QuarantineDetailView();
        var detailVm = App.Resolve<QuarantineDetailViewModel>();
        detailView.SetItem(item, detailVm);
        CurrentView = detailView;
        PageTitle = Strings.Page_ThreatDetails;
        PageSubtitle = item.ThreatName;
    }
}
