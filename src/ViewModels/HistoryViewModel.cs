/*
 * Shows the detection and scan history fetched from the background service. LoadAsync makes three
 * service calls in turn (statistics, then detections with a limit of 200, then scans with a limit
 * of 100). It rebuilds the two observable collections from the returned JSON and sets the summary
 * counters as strings. It runs once at construction, again whenever the notification listener
 * reports a finished scan or a found threat, and on each navigation to the page. DetectionItem and
 * ScanItem hold the raw fields and compute localized labels and local display times for binding.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvalia.AV.UI.Services;
using Zenvalia.AV.UI.Resources;

namespace Zenvalia.AV.UI.ViewModels;

public partial class HistoryViewModel : ObservableObject, INavigationAware
{
    private readonly ServiceClient _service;
    private readonly NotificationListener _notifications;

    public HistoryViewModel(ServiceClient service, NotificationListener notifications)
    {
        _service = service;
        _notifications = notifications;

        // Event arguments are ignored, so any completed scan or new threat triggers a full reload
        // rather than an incremental update.
        _notifications.ScanCompleted += _ => RefreshOnUiThread();
        _notifications.ThreatFound += _ => RefreshOnUiThread();

        // The returned task is not awaited, so the constructor returns before any data arrives,
        // and IsLoading and StatusText report the progress.
        LoadAsync();
    }

    public void OnNavigatedTo()
    {
        RefreshOnUiThread();
    }

    /// <summary>
    /// Routes the reload through the application dispatcher so the collections bound to the view
    /// are changed on the UI thread, whatever thread raised the notification.
    /// </summary>
    private void RefreshOnUiThread()
    {
        var dispatcher = App.Current?.Dispatcher;
        // When App.Current is null there is no dispatcher, so the load starts directly on the
        // calling thread.
        if (dispatcher == null)
        {
            _ = LoadAsync();
            return;
        }

        // Invoke runs LoadAsync on the UI thread until its first await and hands back the task,
        // which is discarded; the rest of the load continues later on the UI thread.
        _ = dispatcher.Invoke(() => LoadAsync());
    }

    [ObservableProperty]
    private ObservableCollection<DetectionItem> detections = [];
    [ObservableProperty]
    private ObservableCollection<ScanItem> scans = [];
    [ObservableProperty]
    private string totalDetections = "0";
    [ObservableProperty]
    private string detections24h = "0";
    [ObservableProperty]
    private string totalScansCount = "0";
    [ObservableProperty]
    private bool isLoading;
    [ObservableProperty]
    private int selectedTab;
    [ObservableProperty]
    private string statusText = "";

    /// <summary>
    /// The attribute generates a LoadCommand that wraps this method, so the view can trigger the
    /// same reload.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // A null statistics response leaves the three counters at their previous values, while
            // a missing key inside it shows as 0.
            var stats = await _service.CallAsync("GetDetectionStats");
            if (stats != null)
            {
                TotalDetections = (stats["totalDetections"]?.GetValue<long>() ?? 0).ToString();
                Detections24h = (stats["last24h"]?.GetValue<long>() ?? 0).ToString();
                TotalScansCount = (stats["totalScans"]?.GetValue<long>() ?? 0).ToString();
            }

            var detHistory = await _service.CallAsync("GetDetectionHistory", new JsonObject { ["limit"] = 200 });
            // The list is cleared before the result's type is checked, so a response that is not a
            // JSON array leaves the tab empty rather than showing stale rows.
            Detections.Clear();
            if (detHistory is JsonArray detArr)
            {
                foreach (var node in detArr)
                {
                    // Null array entries are skipped, and missing string fields become empty
                    // strings so the item properties never hold null.
                    if (node == null) continue;
                    Detections.Add(new DetectionItem
                    {
                        Timestamp = (string?)node["timestamp"] ?? "",
                        Source = (string?)node["source"] ?? "",
                        FilePath = (string?)node["filePath"] ?? "",
                        ThreatName = (string?)node["threatName"] ?? "",
                        Action = (string?)node["action"] ?? "",
                        Sha256 = (string?)node["sha256"] ?? ""
                    });
                }
            }

            var scanHistory = await _service.CallAsync("GetScanHistory", new JsonObject { ["limit"] = 100 });
            // If the scan history call throws, the detections list has already been rebuilt and
            // the scans list keeps its previous rows.
            Scans.Clear();
            if (scanHistory is JsonArray scanArr)
            {
                foreach (var node in scanArr)
                {
                    if (node == null) continue;
                    Scans.Add(new ScanItem
                    {
                        ScanId = (string?)node["scanId"] ?? "",
                        ScanType = (string?)node["scanType"] ?? "",
                        StartTime = (string?)node["startTime"] ?? "",
                        EndTime = (string?)node["endTime"] ?? "",
                        FilesScanned = node["filesScanned"]?.GetValue<long>() ?? 0,
                        ThreatsFound = (int?)node["threatsFound"] ?? 0,
                        Status = (string?)node["status"] ?? ""
                    });
                }
            }
            // A successful pass clears any earlier unreachable message.
            StatusText = "";
        }
        catch (Exception)
        {
            // Any exception, whether it comes from a service call or from reading a field, shows
            // the same unreachable message.
            StatusText = Strings.Quarantine_Unreachable;
        }
        finally
        {
            // Runs after both success and failure, so the loading indicator is turned off either
            // way.
            IsLoading = false;
        }
    }
}

/// <summary>
/// Holds one detection record from the service; the fields stay as raw strings, and only the
/// computed properties reformat them for display.
/// </summary>
public class DetectionItem
{
    public string Timestamp { get; set; } = "";
    public string Source { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string ThreatName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// A timestamp with an offset or a trailing Z is converted to local time during parsing, and
    /// one without is treated as UTC by ToLocalTime. Either is then shown in the culture's short
    /// date and time pattern, and a value that does not parse is shown as is.
    /// </summary>
    public string DisplayTime => DateTime.TryParse(Timestamp, out var dt) ? dt.ToLocalTime().ToString("g") : Timestamp;

    /// <summary>
    /// Several source codes share a label; for example, both "quick" and "quick_scan" map to the
    /// quick scan text. An unknown code is shown unchanged.
    /// </summary>
    public string SourceLabel => Source switch
    {
        "rtp" => Strings.History_SourceRTP,
        "quick" or "quick_scan" => Strings.History_SourceQuickScan,
        "full" or "full_scan" => Strings.History_SourceFullScan,
        "custom" or "targeted_scan" => Strings.History_SourceTargetedScan,
        "startup_monitor" => Strings.History_SourceStartupMonitor,
        "etw" => Strings.History_SourceProcessMonitor,
        _ => Source
    };
}

/// <summary>
/// Holds one scan record from the service; FilesScanned is a long to match the value read in
/// LoadAsync.
/// </summary>
public class ScanItem
{
    public string ScanId { get; set; } = "";
    public string ScanType { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public long FilesScanned { get; set; }
    public int ThreatsFound { get; set; }
    public string Status { get; set; } = "";

    /// <summary>
    /// Applies the same parsing and formatting as DetectionItem.DisplayTime to the start time.
    /// </summary>
    public string DisplayStart => DateTime.TryParse(StartTime, out var dt) ? dt.ToLocalTime().ToString("g") : StartTime;

    /// <summary>
    /// Only the short type codes are mapped, reusing the detection source labels; any other value
    /// is shown raw.
    /// </summary>
    public string TypeLabel => ScanType switch
    {
        "quick" => Strings.History_SourceQuickScan,
        "full" => Strings.History_SourceFullScan,
        "custom" => Strings.History_SourceTargetedScan,
        _ => ScanType
    };

    /// <summary>
    /// Unknown status values fall through unchanged.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "completed" => Strings.History_StatusCompleted,
        "cancelled" => Strings.History_StatusCancelled,
        "running" => Strings.History_StatusRunning,
        "failed" => Strings.History_StatusFailed,
        _ => Status
    };
}
