/*
 * Backs the dashboard screen by pulling status, quarantine and detection counts from the
 * background service over named calls and turning them into display strings, brushes and lock
 * flags. Startup data arrives through StartWithInitialData; when it is absent, a retry loop polls
 * RefreshAsync every five seconds until the service answers. Service notifications (detections,
 * protection toggles, licence changes, signature updates, service ready) are marshalled onto the
 * UI dispatcher and mostly end in another RefreshAsync. ApplyStatus is the one place that decides
 * the lock screen and the headline, so every refresh path funnels through it.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject, INavigationAware
{
    private readonly ServiceClient _service;
    private readonly RtpStateService _rtpState;
    private readonly TrialManager _trial;
    private readonly NotificationListener _notifications;
    private readonly SupportInfoService _support;
    /// <summary>
    /// Set before the first fetch completes, so repeated lock-screen refreshes request support
    /// details at most once.
    /// </summary>
    private bool _supportLoaded;

    private const string BuyUrl = "https://store.example/antivirus";

    [ObservableProperty] private string statusHeadline = Strings.Common_Loading;
    [ObservableProperty] private string statusDetail = "";
    [ObservableProperty] private System.Windows.Media.Brush statusBrush = System.Windows.Media.Brushes.Gray;
    [ObservableProperty] private bool isHealthy = true;
    [ObservableProperty] private bool isConnecting = true;
    [ObservableProperty] private bool isRtpEnabled;
    /// <summary>
    /// Changing this re-evaluates CanExecute for the quick scan and update commands, which are
    /// disabled while locked.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(QuickScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpdateCommand))]
    private bool isExpiredLocked;
    [ObservableProperty] private string lockedTitle = Strings.Dashboard_TrialExpired;
    [ObservableProperty] private string lockedDetail = Strings.Dashboard_TrialExpiredDetail;

    // support
    [ObservableProperty] private bool showSupportContact;
    [ObservableProperty] private bool hasSupportEmail;
    [ObservableProperty] private string supportEmail = "";
    /// <summary>
    /// Derived from SupportEmail, so it raises no change of its own; EnsureSupportLoadedAsync
    /// raises it by hand after setting the email.
    /// </summary>
    public string SupportEmailUri => $"mailto:{SupportEmail}";
    public ObservableCollection<SupportPhone> SupportPhones { get; } = new();

    /// <summary>
    /// Placeholder strings such as "—" and "0" stay visible until the first successful status
    /// arrives.
    /// </summary>
    [ObservableProperty] private string signatureVersion = "—";
    [ObservableProperty] private string rtpStatus = "—";
    [ObservableProperty] private string licenseStatus = "—";
    [ObservableProperty] private string quarantineCount = "0";
    [ObservableProperty] private string totalDetections = "0";
    [ObservableProperty] private string detections24h = "0";
    [ObservableProperty] private string totalScans = "0";

    private readonly MainViewModel _mainVm;

    public DashboardViewModel(ServiceClient service, RtpStateService rtpState, TrialManager trial,
                              NotificationListener notifications, MainViewModel mainVm,
                              SupportInfoService support)
    {
        _service = service;
        _rtpState = rtpState;
        _trial = trial;
        _notifications = notifications;
        _mainVm = mainVm;
        _support = support;

        // Reacts to any property change on the shared RTP state, not only Enabled. ApplyStatus and
        // OnRtpStateChanged write Enabled there as well, so this handler re-applies the same
        // values.
        _rtpState.PropertyChanged += (_, _) =>
        {
            IsRtpEnabled = _rtpState.Enabled;
            RtpStatus = _rtpState.Enabled ? Strings.Common_On : Strings.Common_Off;
        };
        _notifications.RtpDetection += OnRtpDetection;
        _notifications.RtpStateChanged += OnRtpStateChanged;
        _notifications.LicenseChanged += OnLicenseChanged;
        _notifications.UpdateCompleted += OnUpdateCompleted;
        _notifications.ServiceReady += OnServiceReady;
    }

    public void OnNavigatedTo() => _ = RefreshAsync();

    /// <summary>
    /// Seeds the dashboard with data already fetched at startup.
    /// When non-null the service is online and the data is immediately applied.
    /// When null the service is unreachable; we kick off the background
    /// connect loop instead.
    /// </summary>
    public void StartWithInitialData(JsonNode? initialData)
    {
        if (initialData is not null)
        {
            ApplyStatus(initialData);
            return;
        }

        // Not awaited. The loop runs in the background and updates properties as it goes.
        _ = ConnectOrGoOfflineAsync();
    }

    private async Task ConnectOrGoOfflineAsync()
    {
        const int retryIntervalMs = 5_000;

        // While IsConnecting is still true, a failure that throws inside this first attempt shows
        // the grey "connecting" state rather than "offline".
        if (await RefreshAsync()) return;

        // Reset IsConnecting=false on the first failure so the spinner stops immediately.
        IsConnecting = false;
        PopulateOfflineDefaults();

        // Retry until the service responds.
        do
        {
            // There is no retry limit. Polling stops only when RefreshAsync returns true, and
            // ApplyStatus then also clears IsConnecting.
            await Task.Delay(retryIntervalMs);
        }
        while (!await RefreshAsync());
    }

    [RelayCommand]
    private async Task<bool> RefreshAsync()
    {
        try
        {
            // GetStatus is the only call whose failure makes the refresh fail. A null result
            // returns false without touching the displayed values.
            var status = await _service.CallAsync("GetStatus");
            if (status is null) return false;

            ApplyStatus(status);

            try
            {
                var quarantine = await _service.CallAsync("ListQuarantine");
                // A non-array reply counts as zero items. A failing call shows "—" instead, so an
                // empty quarantine and an unknown count look different.
                QuarantineCount = ((quarantine as JsonArray)?.Count ?? 0).ToString();
            }
            catch (Exception)
            {
                QuarantineCount = "—";
            }

            try
            {
                var stats = await _service.CallAsync("GetDetectionStats");
                // Failures here are swallowed, so the previous counts stay on screen. A missing
                // field becomes 0.
                if (stats is not null)
                {
                    TotalDetections = ((long?)stats["totalDetections"] ?? 0).ToString();
                    TotalScans = ((long?)stats["totalScans"] ?? 0).ToString();
                    Detections24h = ((long?)stats["last24h"] ?? 0).ToString();
                }
            }
            catch (Exception) { /* silent */ }
            // Reports success even when the quarantine or stats calls failed, because status was
            // applied.
            return true;
        }
        catch (ServiceClient.IpcException)
        {
            PopulateOfflineDefaults();
            return false;
        }
        catch (Exception)
        {
            PopulateOfflineDefaults();
            return false;
        }
    }

    /// <summary>
    /// Order matters: the trial manager is synced before its label is read, and IsExpiredLocked is
    /// set before health and headline are derived from it.
    /// </summary>
    public void ApplyStatus(JsonNode status)
    {
        IsConnecting = false;
        var rtpEnabled = (bool?)status["rtpEnabled"] ?? false;
        var licenseState = (string?)status["licenseState"] ?? "unlicensed";
        // -1 stands for "field absent". It decides whether an "expired" state counts as a trial
        // ending (value 0 or more) or a licence expiry (negative).
        var trialSecondsRemaining = (double?)status["trialSecondsRemaining"] ?? -1;
        var engineLoaded = (bool?)status["engineLoaded"] ?? false;

        SignatureVersion = Helpers.CleanSignatureVersion((string?)status["signatureVersion"]);

        _rtpState.Enabled = rtpEnabled;
        IsRtpEnabled = rtpEnabled;
        RtpStatus = rtpEnabled ? Strings.Common_On : Strings.Common_Off;

        _trial.SyncFromService(licenseState, trialSecondsRemaining);
        // Example: "expired" with 120 seconds gives Trial_Expired, while "expired" with the field
        // missing (-1) gives License_Expired. Any state not listed, such as "trial", falls back to
        // the trial manager's label.
        LicenseStatus = licenseState switch
        {
            "active"      => Strings.License_Active,
            "expired"     => trialSecondsRemaining < 0 ? Strings.License_Expired : Strings.Trial_Expired,
            "unlicensed"  => Strings.License_Unlicensed,
            _             => _trial.GetStatusLabel(),
        };

        // The lock screen covers every "not usable" state: trial ended, licence expired
        // and unlicensed.
        var trialEnded     = licenseState == "expired" && trialSecondsRemaining >= 0;
        // The same split as above. "expired" with -1 is treated as a lapsed subscription,
        // "expired" with 0 or more as a finished trial.
        var licenseExpired = licenseState == "expired" && trialSecondsRemaining < 0;
        var unlicensed     = licenseState == "unlicensed";

        IsExpiredLocked = trialEnded || licenseExpired || unlicensed;
        ShowSupportContact = IsExpiredLocked;

        if (IsExpiredLocked)
        {
            // Fire-and-forget; the support email and phones fill in when the fetch completes.
            _ = EnsureSupportLoadedAsync();
        }

        // Example: engine loaded, RTP off, licence active gives healthy false. That reaches the
        // final branch and shows the "enable RTP" detail.
        var healthy = engineLoaded && rtpEnabled && !IsExpiredLocked;
        IsHealthy = healthy;

        // Locked states are checked first and force RtpStatus to Off, overriding the value set
        // from rtpEnabled above.
        if (licenseExpired)
        {
            StatusHeadline = Strings.Dashboard_ProtectionDisabled;
            StatusDetail = Strings.Dashboard_SubscriptionEndedDetail;
            StatusBrush = System.Windows.Media.Brushes.OrangeRed;
            RtpStatus = Strings.Common_Off;
            LockedTitle = Strings.Dashboard_LicenseExpired;
            LockedDetail = Strings.Dashboard_SubscriptionEndedDetail;
        }
        else if (trialEnded)
        {
            StatusHeadline = Strings.Dashboard_ProtectionDisabled;
            StatusDetail = Strings.Dashboard_TrialEndedDetail;
            StatusBrush = System.Windows.Media.Brushes.OrangeRed;
            RtpStatus = Strings.Common_Off;
            LockedTitle = Strings.Dashboard_TrialExpired;
            LockedDetail = Strings.Dashboard_TrialExpiredDetail;
        }
        else if (unlicensed)
        {
            StatusHeadline = Strings.Status_ActionRequired;
            StatusDetail = Strings.Status_Detail_Activate;
            StatusBrush = System.Windows.Media.Brushes.OrangeRed;
            RtpStatus = Strings.Common_Off;
            LockedTitle = Strings.Dashboard_Unlicensed;
            LockedDetail = Strings.Dashboard_UnlicensedDetail;
        }
        else if (healthy)
        {
            StatusHeadline = Strings.Status_Protected;
            // Uses the cleaned SignatureVersion assigned earlier in this method.
            StatusDetail = string.Format(Strings.Status_Detail_Healthy, SignatureVersion);
            StatusBrush = System.Windows.Media.Brushes.SeaGreen;
        }
        else
        {
            StatusHeadline = Strings.Status_ActionRequired;
            StatusBrush = System.Windows.Media.Brushes.OrangeRed;
            if (!engineLoaded) StatusDetail = Strings.Status_Detail_EngineLoading;
            else if (!rtpEnabled) StatusDetail = Strings.Status_Detail_EnableRtp;
            else StatusDetail = Strings.Status_Detail_Activate;
        }
    }

    private async Task EnsureSupportLoadedAsync()
    {
        if (_supportLoaded) return;
        _supportLoaded = true;

        var info = await _support.GetAsync();
        // Applies the results through the dispatcher, because SupportPhones is a bound
        // ObservableCollection. Nothing is applied if there is no current Application.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            SupportEmail = info.Email;
            HasSupportEmail = !string.IsNullOrEmpty(SupportEmail);
            OnPropertyChanged(nameof(SupportEmailUri));

            // Cleared before refilling so the list holds only the latest fetch; each phone is
            // copied into a new SupportPhone.
            SupportPhones.Clear();
            foreach (var p in info.Phones)
            {
                SupportPhones.Add(new SupportPhone { Label = p.Label, Number = p.Number });
            }
        });
    }

    private void OnServiceReady(ServiceReadyData data)
    {
        // Re-run the data sequence: refresh the dashboard data and re-arm
        // the engine if RTP is still down.
        Application.Current?.Dispatcher.Invoke(async () =>
        {
            await RefreshAsync();
            // Re-arms protection only when the ready notice reports RTP as off. The returned task
            // is not awaited.
            if (!data.RtpEnabled) _rtpState.EnsureEnabledOnStartupAsync();
        });
    }

    private void OnRtpDetection(RtpDetectionData data)
    {
        Application.Current?.Dispatcher.Invoke(async () =>
        {
            // The threat message stays only until the refresh below applies a new status, which
            // rewrites StatusDetail and StatusBrush.
            StatusDetail = string.Format(Strings.Dashboard_ThreatBlocked, data.ThreatName, data.Path);
            StatusBrush = System.Windows.Media.Brushes.OrangeRed;
            await RefreshAsync();
        });
    }

    private void OnRtpStateChanged(bool enabled)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Updates the shared RTP state as well as this view, so other views reading it see the
            // change.
            _rtpState.Enabled = enabled;
            IsRtpEnabled = enabled;
            RtpStatus = enabled ? Strings.Common_On : Strings.Common_Off;
        });
    }

    private void OnLicenseChanged(string newState)
    {
        Application.Current?.Dispatcher.Invoke(async () =>
        {
            // Shown at once from the raw state, then replaced by the fuller mapping in ApplyStatus
            // once the refresh succeeds.
            LicenseStatus = LocaliseLicense(newState);
            await RefreshAsync();
        });
    }

    private void OnUpdateCompleted(string newVersion)
    {
        Application.Current?.Dispatcher.Invoke(async () =>
        {
            // A null version skips the immediate update, and the refresh supplies the version from
            // status instead.
            if (newVersion != null)
                SignatureVersion = Helpers.CleanSignatureVersion(newVersion);
            await RefreshAsync();
        });
    }

    [RelayCommand]
    private void ManageShields() => _mainVm.Navigate("RTP");

    [RelayCommand]
    private void BuyNow()
    {
        try
        {
            // Shell execution hands the link to the system's default browser; launch errors are
            // ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BuyUrl) { UseShellExecute = true });
        }
        catch { /* silent */ }
    }

    [RelayCommand]
    private void ActivateLicense() => _mainVm.Navigate("Activation");

    [RelayCommand(CanExecute = nameof(CanExecuteProtectedAction))]
    private async Task QuickScanAsync()
    {
        try
        {
            StatusDetail = Strings.Dashboard_StartingQuickScan;

            // Downloads is built under the user profile, while Desktop and Documents come from
            // special-folder lookups. Each is included only if it exists.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var folders = new List<string>();

            var downloads = Path.Combine(profile, "Downloads");
            if (Directory.Exists(downloads)) folders.Add(downloads);

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (!string.IsNullOrEmpty(desktop) && Directory.Exists(desktop)) folders.Add(desktop);

            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(documents) && Directory.Exists(documents)) folders.Add(documents);

            var paths = new JsonArray();
            // Removes duplicates case-insensitively, for example when two special folders resolve
            // to the same path. If no folder exists, an empty path list is still sent.
            foreach (var folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                paths.Add(JsonValue.Create(folder));
            }

            await _service.CallAsync("StartScan", new JsonObject
            {
                ["type"] = "custom",
                ["paths"] = paths,
            });
            // Set when the start request returns. Scan progress itself is not tracked here.
            StatusDetail = Strings.Dashboard_QuickScanInProgress;
        }
        catch (ServiceClient.IpcException ex)
        {
            StatusDetail = string.Format(Strings.Scan_ScanFailedDetail, ex.Message);
            StatusBrush = System.Windows.Media.Brushes.OrangeRed;
        }
        catch
        {
            StatusDetail = Strings.Quarantine_Unreachable;
            StatusBrush = System.Windows.Media.Brushes.OrangeRed;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteProtectedAction))]
    private async Task UpdateAsync()
    {
        try
        {
            StatusDetail = Strings.Dashboard_CheckingUpdates;
            await _service.CallAsync("UpdateSignatures");
            // A fixed pause before refreshing, so the status read afterwards has a chance to show
            // the new signature version.
            await Task.Delay(3000);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // A failed request still refreshes, so the dashboard reflects whatever state the
            // service now reports.
            UpdateDialog.ShowRequestFailure(ex);
            await RefreshAsync();
        }
    }


    /// <summary>
    /// Guards both quick scan and update. Re-evaluation is driven by the NotifyCanExecuteChangedFor
    /// attributes on IsExpiredLocked.
    /// </summary>
    private bool CanExecuteProtectedAction() => !IsExpiredLocked;

    /// <summary>
    /// Populates the dashboard with "between the states" values when the service is offline.
    /// While still connecting we show the connecting message in grey; once a failure has
    /// been confirmed, the status shows offline in orange.
    /// </summary>
    private void PopulateOfflineDefaults()
    {
        // The connecting branch leaves IsHealthy unchanged. Only a confirmed failure marks the
        // dashboard unhealthy.
        if (IsConnecting)
        {
            StatusHeadline = Strings.Rtp_Connecting;
            StatusDetail = "";
            StatusBrush = System.Windows.Media.Brushes.Gray;
            // The licence label comes from the trial manager's local state, since the service
            // cannot be asked.
            LicenseStatus = _trial.GetStatusLabel();
            return;
        }

        IsHealthy = false;
        StatusHeadline = Strings.Status_ServiceOffline;
        StatusDetail = Strings.Status_Detail_Offline;
        StatusBrush = System.Windows.Media.Brushes.OrangeRed;
        LicenseStatus = _trial.GetStatusLabel();
    }

    /// <summary>
    /// Unlike ApplyStatus, any unknown state, including null-like values, maps to Unlicensed rather
    /// than the trial manager's label.
    /// </summary>
    private static string LocaliseLicense(string raw) => raw switch
    {
        "active"     => Strings.License_Active,
        "trial"      => Strings.License_Trial,
        "expired"    => Strings.License_Expired,
        _            => Strings.License_Unlicensed,
    };
}
