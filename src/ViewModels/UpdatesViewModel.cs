/*
 * Drives the updates page as a small state machine. Its flags UpdateAvailable, IsDownloading,
 * IsReadyToInstall, IsInstalling and IsChecking are changed only through SetState, and IsUpToDate
 * is derived from them and the license. The constructor subscribes to the notification listener
 * and runs RefreshAsync, which reads the service status, adopts an already staged or running
 * download, and then silently checks for an update. A found update starts StartDownloadAsync when
 * the license is valid. Progress, ready and failure then arrive as listener events run on the UI
 * thread, and InstallAndRestart launches the staged installer with elevation.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.ViewModels;

public partial class UpdatesViewModel : ObservableObject, INavigationAware
{
    private readonly ServiceClient _service;
    private readonly NotificationListener _notifications;

    /// <summary>
    /// Installer path taken from GetStatus or the ready event. InstallAndRestart falls back to
    /// downloading again when it is empty or the file no longer exists.
    /// </summary>
    private string? _stagedInstallerPath;

    /// <summary>
    /// Each state flag notifies IsUpToDate, so bindings to it refresh whenever SetState changes a
    /// flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpToDate))]
    private bool updateAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpToDate))]
    private bool isDownloading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpToDate))]
    private bool isReadyToInstall;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpToDate))]
    private bool isInstalling;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpToDate))]
    private bool isChecking;

    [ObservableProperty]
    private int downloadPercent;

    [ObservableProperty]
    private string currentVersion = "1.0.0";

    [ObservableProperty]
    private string engineVersion = "1.0.0";

    [ObservableProperty] private string signatureVersion = "—";
    [ObservableProperty] private string autoUpdateScheduleText = Strings.Updates_AutoSchedule;
    [ObservableProperty] private Brush statusBrush = Brushes.Gray;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LicenseInvalid))]
    private bool licenseValid = true;

    public bool LicenseInvalid => !LicenseValid;

    /// <summary>
    /// False while the license is invalid, even when nothing is pending. It becomes true after
    /// SetState() with no arguments if the license is valid.
    /// </summary>
    public bool IsUpToDate => LicenseValid
                              && !UpdateAvailable
                              && !IsDownloading
                              && !IsReadyToInstall
                              && !IsInstalling
                              && !IsChecking;

    [ObservableProperty] private string latestVersion = "";
    [ObservableProperty] private string releaseNotes = "";
    [ObservableProperty] private string statusText = "";

    public UpdatesViewModel(ServiceClient service, NotificationListener notifications)
    {
        _service = service;
        _notifications = notifications;

        // Each handler does its work through the application dispatcher, so it touches the bound
        // properties on the UI thread. If Application.Current is null, the event is dropped.
        _notifications.AppUpdateAvailable += OnAppUpdateAvailable;
        _notifications.AppUpdateDownloadProgress += OnDownloadProgress;
        _notifications.AppUpdateReady += OnUpdateReady;
        _notifications.AppUpdateDownloadFailed += OnDownloadFailed;

        CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        EngineVersion = CurrentVersion;

        // Not awaited; RefreshAsync catches its own failures.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Re-queries the status each time the page is shown.
    /// </summary>
    public void OnNavigatedTo() => _ = RefreshAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            var st = await _service.CallAsync("GetStatus");
            // A null status ends the refresh without checking for updates.
            if (st is null) return;

            SignatureVersion = Helpers.CleanSignatureVersion((string?)st["signatureVersion"]);
            // A missing licenseValid counts as invalid, which blocks automatic downloads.
            LicenseValid = (bool?)st["licenseValid"] ?? false;

            var svcVer = (string?)st["appVersion"];
            if (!string.IsNullOrWhiteSpace(svcVer))
                EngineVersion = svcVer;

            var readyPath = (string?)st["updateReadyPath"];
            // A staged installer takes priority over the downloading flag. Either one makes the
            // silent check that follows return at once.
            if (!string.IsNullOrWhiteSpace(readyPath))
            {
                _stagedInstallerPath = readyPath;
                LatestVersion = (string?)st["updateReadyVersion"] ?? LatestVersion;
                SetState(readyToInstall: true);
            }
            else if ((bool?)st["updateDownloading"] == true)
            {
                SetState(downloading: true);
            }

            // Errors inside the check are handled there, so the catch below covers GetStatus and
            // reading its fields.
            await CheckForUpdatesAsync(silent: true);
        }
        catch
        {
            StatusText = Strings.Status_Detail_Offline;
            StatusBrush = Brushes.OrangeRed;
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync() => await CheckForUpdatesAsync(silent: false);

    private async Task CheckForUpdatesAsync(bool silent)
    {
        // No check runs while a download, a staged installer or an install is in progress, so
        // those states are not cleared.
        if (IsDownloading || IsReadyToInstall || IsInstalling)
            return;

        if (!silent)
            SetState(checking: true);

        try
        {
            var result = await _service.CallAsync("CheckAppUpdate", new JsonObject { ["currentVersion"] = CurrentVersion });

            // A null result or a missing field counts as no update and takes the up-to-date
            // branch.
            var available = (bool?)result?["available"] == true;

            if (available)
            {
                LatestVersion = (string?)result?["latestVersion"] ?? "";
                ReleaseNotes = (string?)result?["releaseNotes"] ?? "";
                SetState(available: true);

                // An invalid license leaves the state at available without starting a download.
                if (LicenseValid)
                    await StartDownloadAsync();
            }
            else
            {
                // The up-to-date text is set even for silent checks; only the error message is
                // suppressed.
                SetState();
                StatusText = Strings.Updates_StatusUpToDate;
                StatusBrush = Brushes.SeaGreen;
            }
        }
        catch
        {
            SetState();
            if (!silent)
            {
                StatusText = Strings.Status_Detail_Offline;
                StatusBrush = Brushes.OrangeRed;
            }
        }
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        await StartDownloadAsync();
    }

    private async Task StartDownloadAsync()
    {
        if (!LicenseValid)
        {
            // Builds an IpcException so the same failure dialog used for service errors shows the
            // license message.
            UpdateDialog.ShowRequestFailure(new ServiceClient.IpcException(-1, "License required to download updates."));
            return;
        }

        // Keeps a second download from starting when both the check and the available event call
        // this method.
        if (IsDownloading || IsReadyToInstall || IsInstalling)
            return;

        SetState(downloading: true);
        DownloadPercent = 0;
        StatusText = Strings.Updates_Preparing;
        StatusBrush = Brushes.Gray;

        try
        {
            var r = await _service.CallAsync("DownloadAppUpdate");
            // If the service does not report ready, the state stays downloading, and later
            // progress or ready events move it on.
            if ((bool?)r?["ready"] == true)
            {
                LatestVersion = (string?)r?["version"] ?? LatestVersion;
                SetState(readyToInstall: true);
            }
        }
        catch (Exception ex)
        {
            // On failure the state returns to available, so the download command can be retried.
            SetState(available: true);
            UpdateDialog.ShowRequestFailure(ex);
        }
    }

    [RelayCommand]
    private void InstallAndRestart()
    {
        // A missing or deleted installer sends the page back to downloading instead of failing.
        if (string.IsNullOrWhiteSpace(_stagedInstallerPath) || !File.Exists(_stagedInstallerPath))
        {
            SetState(available: true);
            _ = StartDownloadAsync();
            return;
        }

        if (MessageBox.Show(Application.Current?.MainWindow,
                Strings.Updates_InstallConfirmBody,
                Strings.Updates_InstallConfirmTitle,
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            // UseShellExecute with the runas verb asks Windows for elevation, and the arguments
            // are passed to the installer as given.
            var psi = new ProcessStartInfo
            {
                FileName = _stagedInstallerPath,
                Arguments = "/SILENT /NORESTART",
                UseShellExecute = true,
                Verb = "runas",
            };
            Process.Start(psi);
            // Set only after Process.Start succeeds; the installer runs on its own, and this view
            // does not wait for it.
            SetState(installing: true);
            StatusText = Strings.Updates_Installing;
            StatusBrush = Brushes.Gray;
        }
        catch (Exception)
        {
            // Start can throw, for example when the elevation prompt is declined; the state goes
            // back to ready so the user can try again.
            SetState(readyToInstall: true);
        }
    }

    private void OnAppUpdateAvailable(AppUpdateData data)
    {
        // Invoke runs the async lambda on the UI thread, and the returned task is discarded, so
        // the listener waits only until the lambda first yields.
        _ = Application.Current?.Dispatcher.Invoke(async () =>
        {
            if (IsDownloading || IsReadyToInstall || IsInstalling)
                return;

            LatestVersion = data.LatestVersion;
            ReleaseNotes = data.ReleaseNotes;
            SetState(available: true);

            if (LicenseValid)
                await StartDownloadAsync();
        });
    }

    /// <summary>
    /// Every progress event forces the downloading state; for example, percent 42 puts 42 into the
    /// formatted status text.
    /// </summary>
    private void OnDownloadProgress(string version, int percent)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            if (!string.IsNullOrWhiteSpace(version))
                LatestVersion = version;
            SetState(downloading: true);
            DownloadPercent = percent;
            StatusText = string.Format(Strings.Updates_Downloading, percent);
            StatusBrush = Brushes.Gray;
        });
    }

    private void OnUpdateReady(string version, string path)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // The path stored here is the one InstallAndRestart launches.
            _stagedInstallerPath = path;
            if (!string.IsNullOrWhiteSpace(version))
                LatestVersion = version;
            SetState(readyToInstall: true);
            StatusText = Strings.Updates_ReadyToInstall;
            StatusBrush = Brushes.SeaGreen;
        });
    }

    private void OnDownloadFailed(string error)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Returns to available after the failure dialog, so the download can be retried.
            SetState(available: true);
            UpdateDialog.ShowDownloadFailure(error);
        });
    }

    /// <summary>
    /// Every flag not passed is reset to false. Each call in this class passes at most one flag, so
    /// no two states are set together, and SetState() clears all of them.
    /// </summary>
    private void SetState(bool available = false, bool downloading = false, bool readyToInstall = false, bool installing = false, bool checking = false)
    {
        UpdateAvailable = available;
        IsDownloading = downloading;
        IsReadyToInstall = readyToInstall;
        IsInstalling = installing;
        IsChecking = checking;
    }
}
