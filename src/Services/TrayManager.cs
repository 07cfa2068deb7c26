using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Tray icon + desktop advisories.
///
/// Behavior:
///   1. Real-time protection detects a threat — toast with a View action.
///   2. A scheduled scan finishes — toast with the files scanned and threats found.
///   3. An update installs — toast on success or failure.
///   4. Two minutes after launch and then every 24h, license-expired / shield-disabled
///      reminders are checked.
/// All categories respect the <c>NotifDesktopPopups</c>, <c>GamingMode</c> and per-category toggles
/// stored in <c>%LOCALAPPDATA%\Musix Antivirus\ui-settings.json</c>. All tray / toast calls are
/// wrapped in try-catch so a tray/notification failure can never crash the process.
/// </summary>
public sealed class TrayManager : IDisposable
{
    private readonly ServiceClient _service;
    private readonly NotificationListener _notifications;
    private readonly TrialManager _trial;
    private TaskbarIcon? _icon;
    private System.Threading.Timer? _nagTimer;
    private bool _disposed;
    private const string BuyUrl = "https://store.example/buy";
    /// <summary>
    /// Counts GetStatus failures in a row during the reminder check. Any successful answer resets
    /// it; the third failure in a row stops reminders.
    /// </summary>
    private int _consecutiveServiceFailures;

    public TrayManager(ServiceClient service, NotificationListener notifications, TrialManager trial)
    {
        _service = service;
        _notifications = notifications;
        _trial = trial;
    }

    /// <summary>
    /// Uninstall-time cleanup: flush outstanding toasts from the Action Center and deregister the
    /// toast activator, so no stale notification survives the uninstall.
    /// </summary>
    public static void UninstallCleanup()
    {
        // Either call may throw on some systems, so guard both.
        try { ToastNotificationManagerCompat.History.Clear(); } catch { }
        try { ToastNotificationManagerCompat.Uninstall(); } catch { }
    }

    public void Dispose()
    {
        // A second Dispose does nothing. CheckAndNagAsync checks the same flag for ticks that were
        // already queued.
        if (_disposed) return;
        _disposed = true;
        try { ToastNotificationManagerCompat.OnActivated -= OnToastActivated; }
        catch { }
        _nagTimer?.Dispose();
        _nagTimer = null;
        if (_icon is not null)
        {
            _icon.Dispose();
            _icon = null;
        }
    }

    public void Initialize()
    {
        // Reflect license state in the tray tooltip so even without a toast the user sees something.
        var tooltip = _trial.IsTrialExpired && !_trial.IsActivated
            ? Resources.Strings.App_Title + " — " + Resources.Strings.Status_ActionRequired
            : Resources.Strings.App_Title;

        // The icon setting is read only here, so a ShowTrayIcon change takes effect on the next
        // launch.
        if (LoadSettings().ShowTrayIcon)
        {
            _icon = new TaskbarIcon
            {
                ToolTipText = tooltip,
                IconSource = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/app.ico")),
            };

            _icon.TrayLeftMouseDown += (_, _) => App.ShowMainWindow();
            _icon.TrayMouseDoubleClick += (_, _) => App.ShowMainWindow();

            _icon.ContextMenu = BuildMenu();
            _icon.ForceCreate(enablesEfficiencyMode: true);
        }

        // These handlers run on the listener's background thread.
        _notifications.RtpDetection += OnRtpDetection;
        _notifications.ScanCompleted += OnScanCompleted;
        _notifications.UpdateCompleted += OnUpdateCompleted;
        _notifications.AppUpdateAvailable += OnAppUpdateAvailable;

        ToastNotificationManagerCompat.OnActivated += OnToastActivated;

        // Periodic state nag: first check 2 min after launch (so the app UI is up before any
        // toast), then every 24h.
        _nagTimer = new System.Threading.Timer(
            _ => System.Windows.Application.Current?.Dispatcher.InvokeAsync(CheckAndNagAsync),
            null,
            TimeSpan.FromMinutes(2),
            TimeSpan.FromHours(24));
    }

    /// <summary>Diagnostic — fire one toast per category so users can preview look/position.</summary>
    public void ShowTestNotifications()
    {
        try
        {
            ShowToast(Resources.Strings.Toast_ThreatBlocked_Title,
                string.Format(Resources.Strings.Toast_ThreatBlocked_Body, "EICAR-Test-File"),
                buttonLabel: Resources.Strings.Toast_Action_View, buttonAction: "view");

            ShowToast(Resources.Strings.Toast_ScanComplete_Title,
                string.Format(Resources.Strings.Toast_ScanComplete_Body, "1,284", 0));

            ShowToast(Resources.Strings.Toast_UpdatesInstalled_Title,
                string.Format(Resources.Strings.Toast_UpdatesInstalled_Body, "27.0.0"));

            ShowToast(Resources.Strings.Toast_RtpOff_Title,
                Resources.Strings.Toast_RtpOff_Body,
                buttonLabel: Resources.Strings.Toast_Action_Open, buttonAction: "rtp");

            ShowToast(Resources.Strings.Toast_LicenseExpired_Title,
                Resources.Strings.Toast_LicenseExpired_Body,
                buttonLabel: Resources.Strings.Btn_BuyNow, buttonAction: "buynow");
        }
        catch { }
    }

    // -------- Event handlers ---------

    private void OnRtpDetection(RtpDetectionData data)
    {
        var settings = LoadSettings();
        // Every category checks the master popup switch, its own toggle and gaming mode.
        // LoadSettings rereads the file on each call, so changes apply without a restart.
        if (!settings.NotifDesktopPopups || !settings.NotifThreatDetected || settings.GamingMode) return;
        PlayAlert(settings);
        ShowToast(
            Resources.Strings.Toast_ThreatBlocked_Title,
            string.Format(Resources.Strings.Toast_ThreatBlocked_Body, data.ThreatName),
            buttonLabel: Resources.Strings.Toast_Action_View, buttonAction: "view");
    }

    private void OnScanCompleted(ScanCompletedData data)
    {
        // Scheduled auto-scan results only. Manual (user-initiated) scans have their own result
        // page and don't need a tray toast.
        if (!data.IsScheduled) return;
        var settings = LoadSettings();
        if (!settings.NotifDesktopPopups || !settings.NotifScanComplete || settings.GamingMode) return;
        PlayAlert(settings);
        ShowToast(
            Resources.Strings.Toast_ScanComplete_Title,
            string.Format(Resources.Strings.Toast_ScanComplete_Body,
                data.FilesScanned.ToString("N0", CultureInfo.CurrentCulture),
                data.ThreatsFound));
    }

    private void OnUpdateCompleted(string newVersion)
    {
        var settings = LoadSettings();
        if (!settings.NotifDesktopPopups || settings.GamingMode) return;
        // A null or blank version is the failure marker NotificationListener passes when the
        // update reported an error.
        if (string.IsNullOrWhiteSpace(newVersion))
        {
            // Failure path is gated on NotifUpdateInstalled as well.
            if (!settings.NotifUpdateInstalled) return;
            PlayAlert(settings);
            ShowToast(
                Resources.Strings.Toast_UpdateFailed_Title,
                Resources.Strings.Toast_UpdateFailed_Body,
                buttonLabel: Resources.Strings.Toast_Action_Open,
                buttonAction: "open");
            return;
        }

        // NotifUpdateInstalled defaults to off, so neither update toast appears until the user
        // turns it on.
        if (!settings.NotifUpdateInstalled) return;
        PlayAlert(settings);
        ShowToast(
            Resources.Strings.Toast_UpdatesInstalled_Title,
            string.Format(Resources.Strings.Toast_UpdatesInstalled_Body, newVersion));
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();

        var openApp = new MenuItem { Header = Resources.Strings.Tray_OpenApp };
        openApp.Click += (_, _) => App.ShowMainWindow();

        var quickScan = new MenuItem { Header = Resources.Strings.Tray_RunQuickScan };
        // Exceptions in this async handler are caught here because nothing else observes them. The
        // catch also covers an error answer from the service.
        quickScan.Click += async (_, _) =>
        {
            try
            {
                // Quick scan = the user's common hotspots only (Downloads, Desktop, Documents) —
                // NOT the whole profile.
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var paths = new System.Text.Json.Nodes.JsonArray();
                var hotspots = new List<string>();
                var dl = Path.Combine(profile, "Downloads");
                if (Directory.Exists(dl)) hotspots.Add(dl);
                var desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk)) hotspots.Add(desk);
                var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (!string.IsNullOrEmpty(docs) && Directory.Exists(docs)) hotspots.Add(docs);
                // Deduplicated case-insensitively in case two hotspots resolve to the same folder.
                // If no hotspot exists, an empty paths array is still sent.
                foreach (var h in System.Linq.Enumerable.Distinct(hotspots, StringComparer.OrdinalIgnoreCase))
                    paths.Add(System.Text.Json.Nodes.JsonValue.Create(h));

                await _service.CallAsync("StartScan", new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "custom",
                    ["paths"] = paths,
                });
            }
            catch
            {
                ShowToast(Resources.Strings.Toast_ScanFailed_Title, Resources.Strings.Toast_ScanFailed_Body);
            }
        };

        var exit = new MenuItem { Header = Resources.Strings.Tray_Exit };
        exit.Click += (_, _) => App.QuitApplication();

        menu.Items.Add(openApp);
        menu.Items.Add(quickScan);
        menu.Items.Add(new Separator());
        menu.Items.Add(exit);
        return menu;
    }

    private void OnAppUpdateAvailable(AppUpdateData data)
    {
        // Desktop popups + per-category toggle gate it.
        var settings = LoadSettings();
        if (!settings.NotifDesktopPopups || !settings.NotifUpdateAvailable || settings.GamingMode) return;
        PlayAlert(settings);
        ShowToast(
            Resources.Strings.AppUpdate_ToastTitle,
            string.Format(Resources.Strings.AppUpdate_ToastBody, data.LatestVersion),
            buttonLabel: Resources.Strings.AppUpdate_Download,
            buttonAction: "download",
            url: data.DownloadUrl);
    }

    /// <summary>
    /// At most one reminder per tick: the license reminder first, then shield-off.
    /// </summary>
    private async Task CheckAndNagAsync()
    {
        if (_disposed) return;

        // Throttled by the Timer (24h) in Initialize(); no per-call throttling needed.
        //
        // Toast rule: the license reminder takes priority; shield-off is next.
        var settings = LoadSettings();
        if (!settings.NotifDesktopPopups || settings.GamingMode) return;

        // License expired (or never activated). Fires from the local TrialManager — not the
        // service — because a service-offline event shouldn't suppress the BuyNow reminder.
        if (_trial.IsTrialExpired && !_trial.IsActivated)
        {
            // Refresh tray tooltip as a passive reminder even if the per-category toggle is off.
            if (_icon is not null)
                _icon.ToolTipText = $"{Resources.Strings.App_Title} — {Resources.Strings.Status_ActionRequired}";
            if (settings.NotifLicenseExpiry)
            {
                PlayAlert(settings);
                ShowToast(
                    Resources.Strings.Toast_LicenseExpired_Title,
                    Resources.Strings.Toast_LicenseExpired_Body,
                    buttonLabel: Resources.Strings.Btn_BuyNow,
                    buttonAction: "buynow");
            }
            // Returns whether or not the toast was shown, so the service is not queried while the
            // local trial is expired and unactivated.
            return;
        }

        try
        {
            var status = await _service.CallAsync("GetStatus");
            // A null status leaves the failure count unchanged.
            if (status is null) return;
            _consecutiveServiceFailures = 0;
            if (_icon is not null) _icon.ToolTipText = Resources.Strings.App_Title;

            var licenseState = (string?)status["licenseState"] ?? "unlicensed";
            var rtpEnabled = (bool?)status["rtpEnabled"] ?? false;

            // With the license toggle off, this falls through to the shield check; with it on,
            // shield-off is skipped for this round.
            if (licenseState is "unlicensed" or "expired")
            {
                if (settings.NotifLicenseExpiry)
                {
                    PlayAlert(settings);
                    ShowToast(
                        Resources.Strings.Toast_LicenseExpired_Title,
                        Resources.Strings.Toast_LicenseExpired_Body,
                        buttonLabel: Resources.Strings.Toast_Action_Activate,
                        buttonAction: "activate");
                    return;
                }
            }
            if (!rtpEnabled && settings.NotifShieldDisabled)
            {
                PlayAlert(settings);
                ShowToast(
                    Resources.Strings.Toast_RtpOff_Title,
                    Resources.Strings.Toast_RtpOff_Body,
                    buttonLabel: Resources.Strings.Toast_Action_Open,
                    buttonAction: "rtp");
            }
        }
        catch
        {
            _consecutiveServiceFailures++;
            // Nothing restarts the timer, so reminders stay off for the rest of the session.
            if (_consecutiveServiceFailures < 3) return;
            _nagTimer?.Dispose();
            _nagTimer = null;
        }
    }

    /// <summary>
    /// The same action and url arguments go on both the toast body and its button, so clicking
    /// either one routes the same way in OnToastActivated.
    /// </summary>
    private static void ShowToast(string title, string body, string? buttonLabel = null, string? buttonAction = null, string? url = null)
    {
        try
        {
            // Missing button action defaults to "open" so unarmed toasts still route to the app.
            var action = buttonAction ?? "open";
            var builder = new ToastContentBuilder()
                .AddArgument("action", action);
            if (!string.IsNullOrEmpty(url)) builder.AddArgument("url", url);
            builder.AddText(title)
                .AddText(body);

            // Brand the toast with our own logo; overrides the default identity logo.
            var logo = EnsureToastLogo();
            if (logo is not null) builder.AddAppLogoOverride(new Uri(logo), ToastGenericAppLogoCrop.Circle);
            if (buttonLabel is not null)
            {
                var button = new ToastButton()
                    .SetContent(buttonLabel)
                    .AddArgument("action", action);
                if (!string.IsNullOrEmpty(url)) button.AddArgument("url", url);
                builder.AddButton(button);
            }
            builder.Show();
        }
        catch
        {
            // Notification failures must never crash the tray.
        }
    }

    /// <summary>
    /// Stages our toast logo as a file Windows can read. Toast notifications can't use WPF
    /// resource URIs, so the PNG is embedded as a pack asset and copied to a stable user path the
    /// first time. Returns null on any failure so the toast still shows, just with the default
    /// identity logo. Cached after the first resolve.
    /// </summary>
    private static string? _toastLogoPath;
    private static string? EnsureToastLogo()
    {
        // An empty string records a failed attempt, so the copy is not retried for every toast.
        // Null means not resolved yet.
        if (_toastLogoPath is not null) return _toastLogoPath.Length > 0 ? _toastLogoPath : null;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvalia Antivirus");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "toast-logo-v2.png");
            // An existing file is reused as it is; the copy runs only when the file is missing.
            if (!File.Exists(path))
            {
                var src = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/notification-icon.png"));
                if (src is null) { _toastLogoPath = ""; return null; }
                using var s = src.Stream;
                using var f = File.Create(path);
                s.CopyTo(f);
            }
            _toastLogoPath = path;
            return path;
        }
        catch
        {
            _toastLogoPath = "";
            return null;
        }
    }

    /// <summary>
    /// Arguments that cannot be parsed fall back to "open". The window work is marshalled to the
    /// dispatcher because activation can arrive on another thread.
    /// </summary>
    private void OnToastActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        var action = "open";
        var url = "";
        try
        {
            var args = ToastArguments.Parse(e.Argument);
            if (args.Contains("action")) action = args["action"];
            if (args.Contains("url")) url = args["url"];
        }
        catch { }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.Invoke(() =>
        {
            switch (action)
            {
                case "buynow":
                    // Uses BuyUrl when the toast carried no url.
                    OpenUrl(string.IsNullOrEmpty(url) ? BuyUrl : url);
                    break;
                case "download":
                    // A download toast without a url opens the Updates page instead.
                    if (!string.IsNullOrEmpty(url)) OpenUrl(url);
                    else ShowPage("Updates");
                    break;
                case "activate":
                    ShowPage("Activation");
                    break;
                case "view":
                    ShowPage("Quarantine");
                    break;
                case "rtp":
                    ShowPage("RTP");
                    break;
                default:
                    App.ShowMainWindow();
                    break;
            }
        });
    }

    private static void ShowPage(string tag)
    {
        App.ShowMainWindow();
        // Navigation errors are swallowed; the window is already shown.
        try { App.Resolve<ViewModels.MainViewModel>().Navigate(tag); } catch { }
    }

    /// <summary>
    /// Anything that is not an absolute http or https URL is dropped without a message.
    /// </summary>
    private static void OpenUrl(string url)
    {
        // Only web links are handed to the shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Reread on every call. A missing or unreadable file gives the TraySettings defaults.
    /// </summary>
    private static TraySettings LoadSettings()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zenvalia Antivirus", "ui-settings.json");
            if (!File.Exists(path)) return new TraySettings();
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // These fallbacks repeat the TraySettings initialisers and have to stay in step with
            // them.
            return new TraySettings
            {
                ShowTrayIcon = GetBool(root, "ShowTrayIcon", true),
                GamingMode = GetBool(root, "GamingMode", false),
                NotifThreatDetected = GetBool(root, "NotifThreatDetected", true),
                NotifShieldDisabled = GetBool(root, "NotifShieldDisabled", true),
                NotifScanComplete = GetBool(root, "NotifScanComplete", true),
                NotifUpdateAvailable = GetBool(root, "NotifUpdateAvailable", true),
                NotifUpdateInstalled = GetBool(root, "NotifUpdateInstalled", false),
                NotifLicenseExpiry = GetBool(root, "NotifLicenseExpiry", true),
                NotifDesktopPopups = GetBool(root, "NotifDesktopPopups", true),
                NotifSoundAlerts = GetBool(root, "NotifSoundAlerts", false),
            };
        }
        catch
        {
            return new TraySettings();
        }
    }

    /// <summary>
    /// A value that is not a JSON boolean, such as the string "true" or the number 1, gets the
    /// fallback.
    /// </summary>
    private static bool GetBool(System.Text.Json.JsonElement root, string name, bool fallback) =>
        root.TryGetProperty(name, out var v) && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? v.GetBoolean() : fallback;

    private static void PlayAlert(TraySettings settings)
    {
        if (!settings.NotifSoundAlerts) return;
        try { SystemSounds.Exclamation.Play(); }
        catch { }
    }

    /// <summary>
    /// By default, popups and the threat, shield, scan, update-available and license reminders are
    /// on; update-installed, sound and gaming mode are off.
    /// </summary>
    private sealed class TraySettings
    {
        public bool ShowTrayIcon { get; init; } = true;
        public bool GamingMode { get; init; }
        public bool NotifThreatDetected { get; init; } = true;
        public bool NotifShieldDisabled { get; init; } = true;
        public bool NotifScanComplete { get; init; } = true;
        public bool NotifUpdateAvailable { get; init; } = true;
        public bool NotifUpdateInstalled { get; init; }
        public bool NotifLicenseExpiry { get; init; } = true;
        public bool NotifDesktopPopups { get; init; } = true;
        public bool NotifSoundAlerts { get; init; }
    }
}
