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
    private readonly DispatcherTimer _trialTimer;

    [ObservableProperty]
    private UserControl? currentView;
    [ObservableProperty]
    private string currentTag = "Dashboard";
    [ObservableProperty]
    private string pageTitle = Zenvalia.AV.UI.Resources.Strings.Page_DashboardTitle;
    [ObservableProperty]
    private string pageSubtitle = Zenvalia.AV.UI.Resources.Strings.Page_DashboardSub;
    [ObservableProperty]
    private string licenseLabel = Zenvalia.AV.UI.Resources.Strings.Common_Loading;
    [ObservableProperty]
    private string versionLabel = $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0"}";
    [ObservableProperty]
    private Visibility activationNavVisibility;

    public MainViewModel(ServiceClient service, TrialManager trial)
    {
        _service = service;
        _trial = trial;
        LicenseLabel = _trial.GetStatusLabel();
        ActivationNavVisibility = _trial.IsActivated ? Visibility.Collapsed : Visibility.Visible;

        _trial.PropertyChanged += (_, _) =>
        {
            LicenseLabel = _trial.GetStatusLabel();
            ActivationNavVisibility = _trial.IsActivated ? Visibility.Collapsed : Visibility.Visible;
        };

        _trialTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _trialTimer.Tick += (_, _) =>
        {
            LicenseLabel = _trial.GetStatusLabel();
            if (IsExpired && CurrentView is not DashboardView)
                Navigate("Dashboard");
        };
        _trialTimer.Start();
    }

    public bool IsExpired => _trial.IsTrialExpired && !_trial.IsActivated;

    public void Navigate(string tag)
    {
        if (IsExpired && tag != "Dashboard" && tag != "Activation" && tag != "Settings")
            tag = "Dashboard";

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

        if (CurrentView?.DataContext is INavigationAware aware)
            aware.OnNavigatedTo();

        var (title, subtitle) = GetPageMeta(tag);
        PageTitle = title;
        PageSubtitle = IsExpired && tag == "Dashboard" ? Zenvalia.AV.UI.Resources.Strings.Page_TrialExpiredSub : subtitle;
    }

    private static (string title, string subtitle) GetPageMeta(string tag) => tag switch
    {
        "Dashboard" => (Zenvalia.AV.UI.Resources.Strings.Page_DashboardTitle, Zenvalia.AV.UI.Resources.Strings.Page_DashboardSub),
        "Scan" => (Zenvalia.AV.UI.Resources.Strings.Page_ScanTitle, Zenvalia.AV.UI.Resources.Strings.Page_ScanSub),
        "RTP" => (Zenvalia.AV.UI.Resources.Strings.Page_RTPTitle, Zenvalia.AV.UI.Resources.Strings.Page_RTPSub),
        "Quarantine" => (Zenvalia.AV.UI.Resources.Strings.Page_QuarantineTitle, Zenvalia.AV.UI.Resources.Strings.Page_QuarantineSub),
        "History" => (Zenvalia.AV.UI.Resources.Strings.Page_HistoryTitle, Zenvalia.AV.UI.Resources.Strings.Page_HistorySub),
        "Schedule" => (Zenvalia.AV.UI.Resources.Strings.Page_ScheduleTitle, Zenvalia.AV.UI.Resources.Strings.Page_ScheduleSub),
        "Updates" => (Zenvalia.AV.UI.Resources.Strings.Page_UpdatesTitle, Zenvalia.AV.UI.Resources.Strings.Page_UpdatesSub),
        "Settings" => (Zenvalia.AV.UI.Resources.Strings.Page_SettingsTitle, Zenvalia.AV.UI.Resources.Strings.Page_SettingsSub),
        "Activation" => (Zenvalia.AV.UI.Resources.Strings.Page_ActivationTitle, Zenvalia.AV.UI.Resources.Strings.Page_ActivationSub),
        _ => (tag, "")
    };

    public void NavigateToQuarantineDetail(QuarantineItem item)
    {
        var detailView = new QuarantineDetailView();
        var detailVm = App.Resolve<QuarantineDetailViewModel>();
        detailView.SetItem(item, detailVm);
        CurrentView = detailView;
        PageTitle = Zenvalia.AV.UI.Resources.Strings.Page_ThreatDetails;
        PageSubtitle = item.ThreatName;
    }
}
