/*
 * Drives the scan screen. It builds scan requests for a quick scan (home folders), a full scan
 * (fixed drives) or a custom scan (one folder), sends them to a background service through
 * ServiceClient, and turns the service's answers into bindable properties, a progress arc and a
 * rolling file log. Progress arrives two ways, as pushed notifications matched by scan id and as a
 * GetStatus poll loop, and both feed UpdateProgressPercent and TrackScannedFile. FinishScanAsync
 * claims a TaskCompletionSource so that only one of the two paths completes a scan, while a
 * generation counter, a cancel flag and the active scan id make late callbacks from a cancelled or
 * replaced scan stand down. Service calls resume with ConfigureAwait(false), so property changes
 * go through Dispatch onto the WPF UI thread. File counts are estimated ahead of time by
 * enumerating the target folders, so a percentage can show before the service has finished
 * counting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.ViewModels;

public partial class ScanViewModel : ObservableObject
{
    /// <summary>
    /// Client for the service's named calls (StartScan, GetStatus, CancelScan, PauseScan,
    /// ResumeScan, ListQuarantine), whose results are read here as JSON nodes.
    /// </summary>
    private readonly ServiceClient _service;
    /// <summary>
    /// Source of the pushed ScanProgress, ScanCompleted and ThreatFound events, which the
    /// constructor subscribes to.
    /// </summary>
    private readonly NotificationListener _notifications;
    /// <summary>
    /// Measures scan time. It is stopped while paused so ElapsedTime leaves out paused spans, and
    /// FinishScanAsync reads it for ScanDuration.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();
    /// <summary>
    /// One-second ticker that only copies the stopwatch into ElapsedTime; it does not drive
    /// polling.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cancels the current scan's startup animation, pre-work waits and poll loop. StartScanAsync
    /// cancels the old source and creates a new one for every scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Completion signal for the running scan. A finish path sets it to true when it claims the
    /// scan; a cancel or a newer start sets it to false to release the waiter in StartScanAsync.
    /// </summary>
    private TaskCompletionSource<bool>? _activeScanDone;

    [ObservableProperty]
    private string scanStatus = "";

    [ObservableProperty]
    private Brush scanStatusBrush = Brushes.Gray;

    [ObservableProperty]
    private bool isIdle = true;

    [ObservableProperty]
    private bool isScanning;

    [ObservableProperty]
    private bool isStopping;

    [ObservableProperty]
    private bool scanDone;

    [ObservableProperty]
    private string currentFile = "";

    /// <summary>
    /// Pixel width for a linear bar, derived in OnScanProgressChanged from an 800-unit track.
    /// </summary>
    [ObservableProperty]
    private double scanProgressWidth;

    /// <summary>
    /// Percentage from 0 to 100. Its change handler also rebuilds ScanProgressWidth and
    /// ScanProgressGeometry.
    /// </summary>
    [ObservableProperty]
    private double scanProgress;

    [ObservableProperty]
    private Geometry scanProgressGeometry = Geometry.Empty;

    [ObservableProperty]
    private Visibility scanStatusVisibility = Visibility.Collapsed;

    /// <summary>
    /// Expected to be "quick", "full" or "custom"; any other value starts a quick scan and shows
    /// the quick label.
    /// </summary>
    [ObservableProperty]
    private string selectedScanType = "quick";

    [ObservableProperty]
    private bool isQuickSelected = true;

    [ObservableProperty]
    private bool isFullSelected;

    [ObservableProperty]
    private bool isCustomSelected;

    [ObservableProperty]
    private bool isPaused;

    [ObservableProperty]
    private string elapsedTime = "00:00";

    [ObservableProperty]
    private int filesScanned;

    /// <summary>
    /// Displayed denominator, recomputed by UpdateProgressPercent so it is never below
    /// FilesScanned.
    /// </summary>
    [ObservableProperty]
    private int totalFiles;

    [ObservableProperty]
    private string scanDuration = "00:00";
    [ObservableProperty]
    private int filesRemaining;

    [ObservableProperty]
    private int threatsFound;

    [ObservableProperty]
    private int quarantined;

    /// <summary>
    /// Replaced only by FinishScanAsync, with the file count and duration of the finished scan.
    /// </summary>
    [ObservableProperty]
    private string lastScanSummary = Strings.Scan_NoScansYet;

    [ObservableProperty]
    private bool scanSucceeded;

    [ObservableProperty]
    private string scanResultHeadline = Strings.Scan_ScanComplete;

    [ObservableProperty]
    private string scanResultDetail = Strings.Scan_SystemClean;

    /// <summary>
    /// Text shown before a scan starts, filled in by UpdateEstimatesForType; the dash stays until
    /// the first estimate arrives.
    /// </summary>
    [ObservableProperty]
    private string estimatedFileCount = "—";

    [ObservableProperty]
    private string estimatedTime = "—";

    /// <summary>When true the service is still counting files (totalFiles is a moving target).</summary>
    private bool _serviceCounting = true;

    /// <summary>UI-built scan log shown to the user.</summary>
    public ObservableCollection<ScanLogEntry> ScanLog { get; } = [];

    // Auto-generate ICommand properties for XAML bindings (SelectScanTypeCommand, SelectAndStartCommand, etc.)

    private string? _activeScanId;
    /// <summary>
    /// File count guessed by enumerating the target folders; it is the fallback denominator while
    /// the service is still counting.
    /// </summary>
    private int _estimatedTotalFiles;
    /// <summary>
    /// Progress and completion notifications also write it, and only positive totals overwrite it.
    /// </summary>
    private long _serviceTotalFiles; // true enumerated total from GetStatus (0 = unknown)
    /// <summary>
    /// Quarantine size taken just before StartScan, so FinishScanAsync can count the items added
    /// during the scan.
    /// </summary>
    private int _quarantineCountBefore;
    /// <summary>
    /// Set by CancelScanAsync and cleared by StartScanAsync. While it is set, progress and
    /// completion notifications are dropped and FinishScanAsync does nothing.
    /// </summary>
    private bool _scanCancelRequested;
    private string? _previousFilePath; // track previous file to avoid duplicates
    /// <summary>
    /// PollUntilDoneAsync takes a snapshot of this value and stops as soon as it changes.
    /// </summary>
    private int _scanGeneration; // incremented on each new scan to detect stale updates
    private bool _realTotalLocked; // once true, percentage switches from estimate to file-count
    /// <summary>
    /// AddLogEntry removes the oldest rows beyond this count.
    /// </summary>
    private const int MaxLogEntries = 200;

    public ScanViewModel(ServiceClient service, NotificationListener notifications)
    {
        _service = service;
        _notifications = notifications;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            if (!IsPaused)
            {
                // Under an hour the format is mm:ss, and after that h:mm:ss, so 3,725 seconds
                // shows as 1:02:05.
                ElapsedTime = _stopwatch.Elapsed.ToString(_stopwatch.Elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
            }
        };

        // Each handler filters by scan id before handing property updates to Dispatch, which moves
        // them onto the UI thread when needed.
        _notifications.ScanProgress += OnScanProgress;
        _notifications.ScanCompleted += OnScanCompleted;
        _notifications.ThreatFound += OnThreatFound;

        // Pre-compute estimates for the default scan type (quick) on background thread.
        _ = Task.Run(() => UpdateEstimatesForType("quick"));
    }

    // ---- UI / Log State ----------------------------------------------------

    public string SelectedScanLabel => SelectedScanType switch
    {
        "quick" => Strings.Btn_QuickScan,
        "full" => Strings.Btn_FullScan,
        "custom" => Strings.Btn_CustomScan,
        _ => Strings.Btn_QuickScan,
    };

    /// <summary>
    /// For example, 25 gives a width of 200 and a quarter-circle arc.
    /// </summary>
    partial void OnScanProgressChanged(double value)
    {
        ScanProgressWidth = value / 100.0 * 800.0;
        ScanProgressGeometry = BuildProgressGeometry(value);
    }

    /// <summary>
    /// Keeps the three selection flags mutually exclusive and refreshes the label. The estimate
    /// runs on a background thread because enumerating folders can take a while.
    /// </summary>
    partial void OnSelectedScanTypeChanged(string value)
    {
        IsQuickSelected = value == "quick";
        IsFullSelected = value == "full";
        IsCustomSelected = value == "custom";
        OnPropertyChanged(nameof(SelectedScanLabel));
        _ = Task.Run(() => UpdateEstimatesForType(value));
    }

    // ---- Commands ----------------------------------------------------------

    [RelayCommand]
    private void SelectScanType(string type)
    {
        // Ignored while a scan runs or stops, so the selection and its estimate can't change under
        // the active scan.
        if (IsScanning || IsStopping) { return; }
        SelectedScanType = type;
    }

    [RelayCommand]
    private async Task SelectAndStartAsync(string type)
    {
        // Same guard as SelectScanType, so a click during a scan neither changes the type nor
        // starts a second scan.
        if (IsScanning || IsStopping) { return; }
        SelectedScanType = type;
        await StartSelectedScanAsync();
    }

    [RelayCommand]
    private async Task StartSelectedScanAsync()
    {
        // Routes to the command for the selected type; unknown values fall back to a quick scan.
        switch (SelectedScanType)
        {
            case "full":
                await FullScanAsync();
                break;
            case "custom":
                await CustomScanAsync();
                break;
            default:
                await QuickScanAsync();
                break;
        }
    }

    [RelayCommand]
    private async Task QuickScanAsync()
    {
        // A quick scan covers only Downloads under the user profile plus the Desktop and Documents
        // special folders, and each is added only if it exists.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var paths = new List<string>();

        // 1. Downloads
        var downloads = Path.Combine(home, "Downloads");
        if (Directory.Exists(downloads)) paths.Add(downloads);

        // 2. Desktop
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (!string.IsNullOrEmpty(desktop) && Directory.Exists(desktop)) paths.Add(desktop);

        // 3. Documents
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrEmpty(documents) && Directory.Exists(documents)) paths.Add(documents);

        var pathArray = new JsonArray();
        // Case-insensitive de-duplication sends a folder only once when two of these routes
        // resolve to the same path. If none of the folders exist, the array is sent empty.
        foreach (var p in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            pathArray.Add(JsonValue.Create(p));
        }

        await StartScanAsync(new JsonObject
        {
            ["type"] = "quick",
            ["paths"] = pathArray,
        }, Strings.Btn_QuickScan);
    }

    [RelayCommand]
    private async Task FullScanAsync()
    {
        // Sends the root, such as "C:\", of every fixed drive that is ready; removable, network
        // and not-ready drives are left out.
        var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToArray();
        var pathArray = new JsonArray();
        foreach (var d in drives)
        {
            pathArray.Add(JsonValue.Create(d));
        }

        await StartScanAsync(new JsonObject
        {
            ["type"] = "full",
            ["paths"] = pathArray,
        }, Strings.Btn_FullScan);
    }

    [RelayCommand]
    private async Task CustomScanAsync(string? folder = null)
    {
        // A folder passed as the command parameter skips the dialog. Closing the dialog without
        // choosing a folder returns before any scan state changes.
        if (folder is null)
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog() != true) { return; }
            folder = dialog.FolderName;
        }

        await StartScanAsync(new JsonObject
        {
            ["type"] = "custom",
            ["paths"] = new JsonArray { JsonValue.Create(folder) },
        }, Strings.Btn_CustomScan);
    }

    [RelayCommand]
    private async Task PauseScanAsync()
    {
        try
        {
            // The stopwatch and IsPaused change only after the service call succeeds, so a failed
            // call leaves both as they were.
            if (IsPaused)
            {
                await _service.CallAsync("ResumeScan");
                _stopwatch.Start();
                IsPaused = false;
                ScanStatus = string.Format(Strings.Scan_Running, SelectedScanLabel);
                return;
            }

            await _service.CallAsync("PauseScan");
            _stopwatch.Stop();
            IsPaused = true;
            ScanStatus = Strings.Scan_Paused;
        }
        catch (Exception)
        {
            // IsPaused has not changed yet at this point, so a failure while paused reports a
            // failed resume, and otherwise a failed pause.
            ScanStatus = IsPaused ? Strings.Scan_ResumeFailed : Strings.Scan_PauseFailed;
        }
    }

    [RelayCommand]
    private async Task CancelScanAsync()
    {
        // Re-entry guard: a second cancel while stopping does nothing.
        if (IsStopping) { return; }

        // The flag and the cleared scan id make the notification handlers drop late events. The
        // generation bump ends PollUntilDoneAsync, and releasing _activeScanDone with false lets
        // StartScanAsync stop waiting without finishing the scan.
        _scanCancelRequested = true;
        _scanGeneration++; // invalidate any in-flight progress callbacks
        _scanCts?.Cancel();
        _activeScanDone?.TrySetResult(false);

        // Stop timers before clearing state
        _activeScanId = null;
        _stopwatch.Stop();
        _timer.Stop();
        _previousFilePath = null;

        // Disable all buttons during stop
        IsScanning = false;
        IsPaused = false;
        ScanDone = false;
        // With IsIdle and IsScanning both false and IsStopping true, this is the interim state in
        // which the selection commands refuse input.
        IsIdle = false;
        IsStopping = true;

        ScanStatus = Strings.Scan_Stopping;
        ScanStatusBrush = Brushes.Gray;
        CurrentFile = "";

        // Best-effort cancel request to the service
        try
        {
            // ConfigureAwait(false) means the code below may resume off the UI thread, which is
            // why the reset goes through Dispatch.
            await _service.CallAsync("CancelScan").ConfigureAwait(false);
        }
        catch { /* may fail if service already stopped the scan */ }

        // Clear progress UI state even if the service already stopped the scan.
        Dispatch(() =>
        {
            // Runs whether or not CancelScan succeeded, so the screen always returns to idle with
            // zeroed counts and a cleared log.
            ScanLog.Clear();
            ScanProgress = 0;
            FilesScanned = 0;
            TotalFiles = 0;
            FilesRemaining = 0;
            _serviceTotalFiles = 0;
            _estimatedTotalFiles = 0;
            _realTotalLocked = false;
            IsStopping = false;
            IsIdle = true;
            ScanStatus = Strings.Scan_Cancelled;
        });
    }

    [RelayCommand]
    private void ResetToIdle()
    {
        // Returns from the result panel to the selection view. Counts and log are left in place
        // for the next StartScanAsync to clear.
        ScanDone = false;
        IsIdle = true;
        ScanProgress = 0;
    }

    // ---- Scan Helpers ------------------------------------------------------

    private async Task StartScanAsync(JsonObject parameters, string scanName)
    {
        // Cancel any previous in-flight scan and its event handlers
        _scanCts?.Cancel();
        // Releasing the previous waiter with false and bumping the generation make an earlier
        // scan's poll loop and late callbacks stand down before this scan takes over.
        _activeScanDone?.TrySetResult(false);
        _scanCancelRequested = false;
        _scanGeneration++;

        // A client-made id goes into the request so that notifications can be matched before the
        // service answers; if the response carries its own scanId, that one replaces it.
        var newScanId = Guid.NewGuid().ToString();
        _activeScanId = newScanId;
        parameters["scanId"] = newScanId;

        // Show scan status section, hide right panel
        ScanStatusVisibility = Visibility.Visible;
        IsScanning = true;
        IsStopping = false;
        IsIdle = false;
        ScanDone = false;
        IsPaused = false;
        ScanStatus = string.Format(Strings.Scan_Running, scanName);
        ScanStatusBrush = Brushes.Gray;
        CurrentFile = Strings.Scan_Preparing;
        ScanProgress = 0;
        FilesScanned = 0;
        TotalFiles = 0;
        FilesRemaining = 0;
        ThreatsFound = 0;
        Quarantined = 0;
        _serviceTotalFiles = 0;
        _serviceCounting = true;
        _realTotalLocked = false;
        _previousFilePath = null;
        ScanLog.Clear();
        // Restart zeroes the stopwatch, so elapsed time counts from here, preparation included.
        _stopwatch.Restart();
        _timer.Start();

        _scanCts = new CancellationTokenSource();
        _activeScanDone = new TaskCompletionSource<bool>();

        // Keep UI responsive while preparing — cycle through step texts
        var startupSteps = new[]
        {
            Strings.Scan_Preparing,
            Strings.Scan_CheckingSignatures,
            Strings.Scan_StartingEngine,
            Strings.Scan_ScanningFiles,
        };
        // Linked to the scan token so that cancelling the scan also stops the animation, while the
        // animation alone can still be stopped once the service confirms the start.
        var stepAnimationCts = CancellationTokenSource.CreateLinkedTokenSource(_scanCts.Token);
        _ = Task.Run(async () =>
        {
            int si = 0;
            while (si < startupSteps.Length && !stepAnimationCts.Token.IsCancellationRequested)
            {
                var step = startupSteps[si];
                Dispatch(() =>
                {
                    CurrentFile = step;
                    // Every 2.5 seconds the next step text shows and progress creeps to 2, 4, 6
                    // and then 8 percent, so the arc moves before real counts exist. After the
                    // fourth step the loop ends on its own.
                    ScanProgress = Math.Min(8, (si + 1) * 2);
                });
                try { await Task.Delay(2500, stepAnimationCts.Token); } catch { return; }
                si++;
            }
        });

        try
        {
            // Parallel pre-work: cancel the stale service scan AND fetch quarantine
            // count simultaneously.
            var quarantineCountTask = Task.Run(async () =>
            {
                try
                {
                    // Baseline quarantine size. This task is awaited before StartScan is sent, so
                    // the value is in place first; any failure counts as zero.
                    var quarantineList = await _service.CallAsync("ListQuarantine").ConfigureAwait(false);
                    _quarantineCountBefore = (quarantineList as JsonArray)?.Count ?? 0;
                }
                catch { _quarantineCountBefore = 0; }
            });

            var scanPathsArray = parameters["paths"] as JsonArray;
            // Non-empty path strings from the request feed a background estimate. That task is not
            // awaited, so the estimate may arrive after progress has started.
            string[]? scanPaths = scanPathsArray is null
                ? null
                : scanPathsArray.Select(p => (string?)p).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToArray();
            _ = Task.Run(() => _estimatedTotalFiles = EstimateFileCount(scanPaths));

            // Cancel stale service scan (best-effort parallel while quarantineCountTask runs)
            try { await _service.CallAsync("CancelScan").ConfigureAwait(false); } catch { /* no-op */ }

            // Wait for the service to fully stop before starting the new scan (avoids "StartScan already active" race)
            await WaitForScanToStopAsync(_scanCts.Token).ConfigureAwait(false);

            // Wait for parallel pre-work to finish
            await quarantineCountTask.ConfigureAwait(false);
            // A cancel during the pre-work surfaces here as OperationCanceledException, which the
            // first catch below swallows.
            _scanCts.Token.ThrowIfCancellationRequested();

            var response = await _service.CallAsync("StartScan", parameters).ConfigureAwait(false);
            if (_scanCts.Token.IsCancellationRequested)
            {
                // Cancelled while the start request was pending: stop the scan the service has just begun.
                try { await _service.CallAsync("CancelScan").ConfigureAwait(false); } catch { /* no-op */ }
                return;
            }
            // Service and client ids must agree for the notification handlers to accept events, so
            // a non-empty id from the service wins.
            var responseId = (string?)response?["scanId"];
            if (!string.IsNullOrEmpty(responseId)) { _activeScanId = responseId; }

            // Stop the startup step animation — scan is really starting now.
            stepAnimationCts.Cancel();
            Dispatch(() => CurrentFile = Strings.Scan_Scanning);

            var scanDoneTask = _activeScanDone.Task;

            var pollTask = PollUntilDoneAsync(_scanCts.Token);
            // WhenAny finishes when either a finish path sets the signal or the poll loop ends.
            // The second await rethrows the poll loop's failure or cancellation, so the catch
            // blocks below see it.
            await await Task.WhenAny(scanDoneTask, pollTask).ConfigureAwait(false);

            // If the poll loop ended first, the scan is still marked running and is finished here;
            // if a notification already claimed the signal, FinishScanAsync returns at once.
            if (IsScanning)
            {
                await FinishScanAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* user cancelled */ }
        catch (ServiceClient.IpcException ex)
        {
            // IPC errors show the service's message as the failure detail and end in the result
            // view rather than the idle view.
            stepAnimationCts.Cancel();
            Dispatch(() =>
            {
                _stopwatch.Stop();
                _timer.Stop();
                ScanStatus = string.Format(Strings.Scan_ScanFailedDetail, ex.Message);
                ScanStatusBrush = Brushes.OrangeRed;
                CurrentFile = "";
                ScanSucceeded = false;
                ScanResultHeadline = Strings.Scan_ScanFailed;
                ScanResultDetail = ex.Message;
                IsScanning = false;
                ScanDone = true;
            });
        }
        catch
        {
            // Any other exception leaves the same failed result view, with the generic unreachable
            // text instead of a message.
            stepAnimationCts.Cancel();
            Dispatch(() =>
            {
                _stopwatch.Stop();
                _timer.Stop();
                ScanStatus = Strings.Quarantine_Unreachable;
                ScanStatusBrush = Brushes.OrangeRed;
                CurrentFile = "";
                ScanSucceeded = false;
                ScanResultHeadline = Strings.Scan_ScanFailed;
                ScanResultDetail = Strings.Quarantine_Unreachable;
                IsScanning = false;
                ScanDone = true;
            });
        }
    }

    /// <summary>
    /// Only a fixed, cancellable pause; it does not ask the service whether the earlier scan has
    /// really ended.
    /// </summary>
    private async Task WaitForScanToStopAsync(CancellationToken ct)
    {
        // Give the service a fixed delay to stop gracefully.
        // The CancelScan call returns immediately; the scanner may take
        // a moment to finish the current file before fully exiting.
        await Task.Delay(200, ct).ConfigureAwait(false);
    }

    private async Task PollUntilDoneAsync(CancellationToken ct)
    {
        // The first poll comes after one second, and later polls follow every 1.5 seconds.
        await Task.Delay(1000, ct).ConfigureAwait(false);
        // A generation change, from a cancel or a newer start, stops this loop at the next check,
        // even inside a pending dispatch.
        var gen = _scanGeneration;
        int consecutiveFalse = 0;
        int failedPolls = 0;
        int pollRound = 0;
        var scanningMessages = new[]
        {
            Strings.Scan_ScanningFiles,
            Strings.Scan_AnalyzingContents,
            Strings.Scan_CheckingSignatures,
            Strings.Scan_DeepScanning,
            Strings.Scan_InspectingHeaders,
        };
        while (!ct.IsCancellationRequested && IsScanning)
        {
            if (_scanGeneration != gen) { break; }
            try
            {
                var status = await _service.CallAsync("GetStatus").ConfigureAwait(false);
                failedPolls = 0;
                if (_scanGeneration != gen) { break; }

                // Missing fields read as false or zero, because GetJsonInt and GetJsonLong return
                // 0 for null, so a sparse status does not throw.
                var running = status?["scanning"]?.GetValue<bool>() == true;
                var svcFiles = GetJsonInt(status?["filesScanned"]);
                var svcTotalFiles = GetJsonLong(status?["totalFiles"]);
                var svcCounting = status?["counting"]?.GetValue<bool>() == true;
                var svcThreats = GetJsonInt(status?["threatsFound"]);
                pollRound++;

                // Capture current path on the background thread before dispatching.
                var svcCurrentPath = (string?)status?["currentPath"];

                Dispatch(() =>
                {
                    if (_scanGeneration != gen) { return; }
                    // Poll values only raise counts and never lower them, because a notification
                    // may already have applied a newer figure.
                    if (svcFiles > FilesScanned) { FilesScanned = svcFiles; }
                    if (svcTotalFiles > 0) { _serviceTotalFiles = svcTotalFiles; }
                    _serviceCounting = svcCounting;
                    if (svcThreats > ThreatsFound) { ThreatsFound = svcThreats; }

                    if (running)
                    {
                        UpdateProgressPercent();

                        // Show the actual current file path as soon as the service reports it.
                        if (!string.IsNullOrEmpty(svcCurrentPath))
                        {
                            TrackScannedFile(svcCurrentPath);
                        }
                        else if (FilesScanned == 0)
                        {
                            // Only show generic text before the very first file.
                            var msgIdx = (pollRound / 4) % scanningMessages.Length;
                            CurrentFile = scanningMessages[msgIdx];
                        }
                    }
                });

                // Consider done if scanning flag is false for 3 consecutive polls.
                // The service can briefly report false while still counting.
                if (!running) { consecutiveFalse++; } else { consecutiveFalse = 0; }
                // Three idle replies in a row, about 4.5 seconds at the 1.5-second interval, end
                // the loop; any running reply resets the count.
                if (consecutiveFalse >= 3) { break; }
            }
            catch (Exception) when (++failedPolls < 3) { /* transient connection issues – keep polling; the third failure in a row ends the scan as failed */ }

            // The delay throws on cancellation, so a cancel usually ends the loop through that
            // exception rather than through the while condition.
            await Task.Delay(1500, ct).ConfigureAwait(false);
        }
    }

    // ---- Notification handlers -----------------------------------------

    private void OnScanProgress(ScanProgressData data)
    {
        // Scheduled scans and events for any other scan id are ignored, and so is every event once
        // a cancel has been requested.
        if (data.IsScheduled) { return; }
        if (_scanCancelRequested || _activeScanId is null || data.ScanId != _activeScanId) { return; }

        Dispatch(() =>
        {
            // Unlike the poll, notifications overwrite the counts directly, so they can also lower
            // them.
            FilesScanned = ClampToInt(data.FilesScanned);
            if (data.TotalFiles > 0)
            {
                _serviceTotalFiles = data.TotalFiles;
            }
            _serviceCounting = data.Counting;
            ThreatsFound = data.ThreatsFound;
            IsPaused = data.IsPaused;

            TrackScannedFile(data.CurrentPath);
            UpdateProgressPercent();
        });
    }

    private void UpdateProgressPercent()
    {
        // keepsMoving means the service has finished counting and reported a positive total, so
        // that total is the real denominator.
        var keepsMoving = !_serviceCounting && _serviceTotalFiles > 0;
        // Until then, the largest of the service total, the estimate and the files scanned stands
        // in. For example, with an estimate of 50,000, a service total of 0 and 10,000 files
        // scanned, the base is 50,000 and progress is 20 percent.
        var estimateBase = keepsMoving
            ? (double)_serviceTotalFiles
            : Math.Max(Math.Max(_serviceTotalFiles, _estimatedTotalFiles), FilesScanned);

        // The denominator is ALWAYS at least filesScanned, so processed files
        // never exceed the total. Keeps the top-line count, the bottom "Files
        // Remaining" figure and the progress ring mutually consistent (we do
        // not want to keep bumping the denominator, which would make the % drop
        // back down).
        var effectiveTotal = (long)Math.Max(estimateBase, FilesScanned);
        TotalFiles = ClampToInt(effectiveTotal);
        FilesRemaining = Math.Max(0, TotalFiles - FilesScanned);

        // With no files scanned yet, the counts are updated but the startup animation's percentage
        // stays.
        if (FilesScanned <= 0 || estimateBase <= 0)
        {
            return;
        }

        var percent = (double)FilesScanned / estimateBase * 100.0;

        if (keepsMoving)
        {
            // The 99 cap leaves 100 percent to FinishScanAsync.
            percent = Math.Min(99, percent);

            // The first reading with a real total is applied even if it is lower than the
            // estimate-based figure, which corrects a wrong estimate once; after that, progress
            // only rises. For example, 20 percent from the estimate jumps to 50 when a real total
            // of 20,000 arrives at 10,000 files scanned.
            if (!_realTotalLocked)
            {
                _realTotalLocked = true;
                ScanProgress = percent;
                return;
            }

            if (percent > ScanProgress)
            {
                ScanProgress = percent;
            }
            return;
        }

        // While the total is still a guess, progress is capped at 90 and only rises.
        percent = Math.Min(90, percent);
        if (percent > ScanProgress)
        {
            ScanProgress = percent;
        }
    }

    private void OnScanCompleted(ScanCompletedData data)
    {
        if (data.IsScheduled) { return; }
        if (_scanCancelRequested || _activeScanId is null || data.ScanId != _activeScanId) { return; }

        // The async lambda is not awaited by Dispatch, so this handler returns before the scan is
        // finished.
        Dispatch(async () =>
        {
            FilesScanned = ClampToInt(data.FilesScanned);
            if (data.TotalFiles > 0)
            {
                _serviceTotalFiles = data.TotalFiles;
            }
            ThreatsFound = data.ThreatsFound;
            await FinishScanAsync();
            // Releases StartScanAsync's wait even when FinishScanAsync returned early without
            // claiming the signal, for instance when IsScanning was already false.
            _activeScanDone?.TrySetResult(true);
        });
    }

    private void OnThreatFound(ThreatFoundData data)
    {
        // With no active scan id, every threat passes. Only a row still in the log can be marked,
        // so a path that was trimmed off or never logged changes nothing.
        if (_activeScanId is not null && data.ScanId != _activeScanId) { return; }

        Dispatch(() =>
        {
            // Mark the matching log entry as a threat so the UI can highlight it.
            var path = data.Path;
            if (string.IsNullOrEmpty(path)) return;
            var entry = ScanLog.FirstOrDefault(e => e.FilePath == path);
            if (entry is not null)
            {
                entry.Status = ScanLogStatus.Threat;
            }
        });
    }

    private void TrackScannedFile(string? filePath)
    {
        // Skips a path equal to the last one logged, since both the poll and the notifications
        // report the current path.
        if (string.IsNullOrEmpty(filePath) || filePath == _previousFilePath) return;
        CurrentFile = filePath;
        AddLogEntry(filePath);
    }

    private void AddLogEntry(string filePath)
    {
        // Mark the previous entry as completed (clean unless already set to threat).
        if (ScanLog.Count > 0)
        {
            // Index 0 is the newest row, and only that row can still be active.
            var prev = ScanLog[0];
            if (prev.IsActive)
            {
                prev.IsActive = false;
                // A row already marked Threat by OnThreatFound keeps that status.
                if (prev.Status == ScanLogStatus.Scanning) prev.Status = ScanLogStatus.Clean;
            }
        }

        // New entry goes to top.
        ScanLog.Insert(0, new ScanLogEntry
        {
            FilePath = filePath,
            Status = ScanLogStatus.Scanning,
            IsActive = true,
        });

        // Trim to max.
        while (ScanLog.Count > MaxLogEntries)
        {
            ScanLog.RemoveAt(ScanLog.Count - 1);
        }

        _previousFilePath = filePath;
    }

    private async Task FinishScanAsync()
    {
        // Claiming the done signal lets only one of the completion notification and the poll finish the scan.
        if (!IsScanning || _scanCancelRequested || _activeScanDone?.TrySetResult(true) == false) { return; }

        _stopwatch.Stop();
        _timer.Stop();
        // Same format as the ticker, taken before the awaits below so the service calls do not add
        // to the duration.
        ScanDuration = _stopwatch.Elapsed.ToString(_stopwatch.Elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
        ElapsedTime = ScanDuration;

        // Fetch final status from service to make sure counts are exact
        try
        {
            // The awaits resume off the UI thread, so the results are applied through Dispatch,
            // and they only ever raise the counts.
            var status = await _service.CallAsync("GetStatus").ConfigureAwait(false);
            var svcFiles = GetJsonInt(status?["filesScanned"]);
            var svcThreats = GetJsonInt(status?["threatsFound"]);
            var svcTotal = GetJsonLong(status?["totalFiles"]);
            Dispatch(() =>
            {
                if (svcFiles > FilesScanned) FilesScanned = svcFiles;
                if (svcThreats > ThreatsFound) ThreatsFound = svcThreats;
                if (svcTotal > 0) _serviceTotalFiles = svcTotal;
            });
        }
        catch { /* final poll best-effort */ }

        try
        {
            var quarantineList = await _service.CallAsync("ListQuarantine").ConfigureAwait(false);
            var quarantineCountAfter = (quarantineList as JsonArray)?.Count ?? 0;
            Dispatch(() =>
            {
                Quarantined = quarantineCountAfter;
                // For example, with 3 items before, 5 after and 1 reported threat, ThreatsFound
                // becomes 2; Quarantined shows the total of 5, not the difference.
                ThreatsFound = Math.Max(ThreatsFound, Math.Max(0, quarantineCountAfter - _quarantineCountBefore));
            });
        }
        catch { /* quarantine count is best-effort; don't block scan completion UI */ }

        Dispatch(() =>
        {
            CurrentFile = "";
            ScanStatus = Strings.Scan_Complete;
            ScanStatusBrush = Brushes.SeaGreen;
            ScanProgress = 100;
            // Keeps the denominator at least equal to the final file count, so the result never
            // shows more files scanned than in total.
            TotalFiles = Math.Max(TotalFiles, FilesScanned);
            FilesRemaining = 0;
            ScanSucceeded = true;
            ScanResultHeadline = Strings.Scan_ScanComplete;
            ScanResultDetail = ThreatsFound > 0
                ? string.Format(Strings.Scan_ThreatsFoundDetail, ThreatsFound)
                : Strings.Scan_SystemClean;
            IsScanning = false;
            ScanDone = true;
            IsIdle = false;
            // For example, 12345 files and 02:15 give "12,345 files · 02:15", with the group
            // separator taken from the current culture.
            LastScanSummary = $"{FilesScanned:N0} files · {ScanDuration}";
        });
    }

    // ---- Helpers -----------------------------------------------------------

    private static Geometry BuildProgressGeometry(double progress)
    {
        // The arc lies on a circle of radius 67 centred at (70,70); it starts at the top point
        // (70,3) and sweeps clockwise.
        var clamped = Math.Clamp(progress, 0, 100);
        if (clamped <= 0)
        {
            return Geometry.Empty;
        }

        // A full 360-degree arc would end where it begins and draw nothing, so 100 percent uses
        // 359.99 degrees.
        var sweep = clamped >= 100 ? 359.99 : (clamped / 100.0 * 360.0);
        // Subtracting 90 degrees moves the zero point from the right-hand side to the top. For
        // example, 25 percent is a 90-degree sweep, an angle of 0, and an end point of (137,70).
        var angle = (sweep - 90) * Math.PI / 180.0;
        var start = new Point(70, 3);
        var end = new Point(70 + 67 * Math.Cos(angle), 70 + 67 * Math.Sin(angle));
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(start, false, false);
            // The large-arc flag above 180 degrees picks the longer of the two arcs joining the
            // start and end points.
            ctx.ArcTo(end, new Size(67, 67), 0, sweep > 180, SweepDirection.Clockwise, true, false);
        }
        // Freezing makes the geometry read-only, which lets WPF use it from any thread without
        // tracking changes.
        geometry.Freeze();
        return geometry;
    }

    private static void Dispatch(Action action)
    {
        // Without a running Application, the action is dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) { return; }

        // On the UI thread the action runs inline and in order; otherwise it is queued with
        // BeginInvoke and the caller does not wait for it.
        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    private static void Dispatch(Func<Task> asyncAction)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) { return; }

        // The returned task is not awaited in either branch, so the caller goes on before the
        // async work finishes.
        if (dispatcher.CheckAccess())
            asyncAction();
        else
            dispatcher.BeginInvoke(asyncAction);
    }

    private static int GetJsonInt(JsonNode? node)
    {
        // Values outside the int range saturate; for example, 3,000,000,000 becomes int.MaxValue.
        return ClampToInt(GetJsonLong(node));
    }

    private static int ClampToInt(long value)
    {
        if (value > int.MaxValue)
        {
            return int.MaxValue;
        }
        if (value < int.MinValue)
        {
            return int.MinValue;
        }

        return (int)value;
    }

    private static long GetJsonLong(JsonNode? node)
    {
        if (node is null)
        {
            return 0L;
        }

        // Each attempt that throws falls through to the next: long, int, ulong, then double
        // truncated (12.9 becomes 12), then a numeric string ("42" becomes 42). Anything else, or
        // an unparsable string, yields 0.
        try { return node.GetValue<long>(); } catch { }
        try { return node.GetValue<int>(); } catch { }
        // The checked cast throws for values above long.MaxValue, so such values fall through to
        // the double attempt.
        try { return checked((long)node.GetValue<ulong>()); } catch { }
        try { return (long)node.GetValue<double>(); } catch { }
        try
        {
            var value = node.GetValue<string>();
            return long.TryParse(value, out var parsed) ? parsed : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Pre-compute file count estimate and estimated time immediately when
    /// the user selects a scan type, so values are visible before Start is clicked.
    /// </summary>
    private void UpdateEstimatesForType(string scanType)
    {
        string[]? paths;
        switch (scanType)
        {
            case "quick":
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var homePaths = new List<string>();
                var downloads = Path.Combine(home, "Downloads");
                if (Directory.Exists(downloads)) homePaths.Add(downloads);
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (!string.IsNullOrEmpty(desktop) && Directory.Exists(desktop)) homePaths.Add(desktop);
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (!string.IsNullOrEmpty(documents) && Directory.Exists(documents)) homePaths.Add(documents);
                // Same folder rules and de-duplication as QuickScanAsync, so the estimate covers
                // the paths that would really be sent.
                paths = homePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                break;
            case "full":
                paths = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                        .Select(d => d.RootDirectory.FullName).ToArray();
                break;
            default:
                paths = null; // custom = can't estimate without a folder selection
                break;
        }

        if (paths is null)
        {
            Dispatch(() =>
            {
                EstimatedFileCount = Strings.Scan_Varies;
                EstimatedTime = Strings.Scan_Varies;
                // Custom falls back to 50,000 files as the denominator, unless a scan is running
                // and keeps its own estimate.
                if (!IsScanning) { _estimatedTotalFiles = 50000; } // a running scan keeps its own estimate
            });
            return;
        }

        var est = EstimateFileCount(paths);
        // Integer division at 7,500 files per minute: 30,000 files gives "~4 min", and anything
        // under 15,000 shows "~1 min".
        var minutes = Math.Max(1, est / 7500);
        // Below 1,000 the raw count gets a tilde, for example "~850"; larger counts use culture
        // grouping, such as "12,345".
        var countStr = est < 1000 ? $"~{est}" : $"{est:N0}";
        var timeStr = minutes < 2 ? "~1 min" : $"~{minutes} min";

        Dispatch(() =>
        {
            // Estimates run on background threads and may finish out of order, so a result for a
            // type that is no longer selected is discarded.
            if (SelectedScanType != scanType) { return; } // a later selection owns the estimate
            _estimatedTotalFiles = est;
            EstimatedFileCount = countStr;
            EstimatedTime = timeStr;
        });
    }

    /// <summary>
    /// Quick estimate of file count. Uses a 500 K-file cap per path
    /// so it never blocks long on large folder trees. The number is used only for
    /// the initial "~N files" display and the "Files Remaining" counter — the
    /// actual scan sets the real total once enumeration completes.
    /// </summary>
    private int EstimateFileCount(string[]? paths)
    {
        // Each path is capped at 500,000 files. A null or empty list, or a failure outside the
        // per-path try, yields 50,000, and any other result is at least 100.
        const int HardCapPerDir = 500_000;
        try
        {
            if (paths is null || paths.Length == 0)
            {
                return 50000;
            }

            var total = 0;
            foreach (var path in paths)
            {
                if (!Directory.Exists(path)) continue;
                try
                {
                    // Reparse points are skipped so junctions and linked folders are not followed
                    // twice, inaccessible entries are skipped, and Take stops the enumeration
                    // early at the cap.
                    total += Directory.EnumerateFiles(path, "*",
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                        .Take(HardCapPerDir)
                        .Count();
                }
                catch { /* ignore access errors */ }
            }
            // A floor of 100 keeps the denominator from being tiny when the folders are empty or
            // missing.
            return Math.Max(total, 100);
        }
        catch
        {
            return 50000;
        }
    }
}
