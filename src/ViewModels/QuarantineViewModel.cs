/*
 * Runs the Quarantine and Real-Time Protection pages by exchanging JSON with the background
 * service through ServiceClient.CallAsync. QuarantineViewModel rebuilds its Items rows from
 * "ListQuarantine", sends one restore or delete call per checked row id, then reloads the list.
 * RTPViewModel mirrors protection state from three sources: GetStatus replies,
 * NotificationListener events and the shared RtpStateService. An _initializing flag separates
 * those service-driven updates from user toggles, so that only user toggles are sent back to the
 * service. ScanLogEntry and ScanLogStatus are observable rows for a scan log.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvalia.AV.UI.Presentation;
using Zenvalia.AV.UI.Services;
using Zenvalia.AV.UI.Resources;

namespace Zenvalia.AV.UI.ViewModels;

/// <summary>Single row in the Quarantine list.</summary>
public partial class QuarantineItem : ObservableObject
{
    public string Id { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string ThreatName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Holds display text: a parseable timestamp reformatted to local time, otherwise the service's
    /// raw string.
    /// </summary>
    public string QuarantinedAt { get; set; } = "";
    public bool IsHistoryEntry { get; set; }

    /// <summary>
    /// Observable so that SelectAll and DeselectAll update bound checkboxes row by row.
    /// </summary>
    [ObservableProperty]
    private bool isChecked;
    /// <summary>
    /// RefreshAsync leaves Risk and Action at these defaults, so every listed row shows them.
    /// </summary>
    public string Risk { get; set; } = "High";
    public string FileSize { get; set; } = "—";
    public string Action { get; set; } = Strings.Quarantine_Quarantined;
}

/// <summary>Quarantine page: the service's quarantined files, restored or deleted by their ids.</summary>
public partial class QuarantineViewModel : ObservableObject, INavigationAware
{
    private readonly ServiceClient _service;
    private readonly MainViewModel _mainVm;

    /// <summary>
    /// Cleared and refilled in place, so bound views keep the same collection instance.
    /// </summary>
    public ObservableCollection<QuarantineItem> Items { get; } = new();

    [ObservableProperty]
    private string statusText = "";

    public QuarantineViewModel(ServiceClient service, MainViewModel mainVm)
    {
        _service = service;
        _mainVm = mainVm;
    }

    /// <summary>
    /// Runs without being awaited; RefreshAsync catches its own exceptions into StatusText.
    /// </summary>
    public void OnNavigatedTo() => _ = RefreshAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            // A reply that is not a JSON array becomes null and is treated as an empty list; Items
            // is cleared only after the call returns, so a failed call keeps the old rows.
            var list = await _service.CallAsync("ListQuarantine") as JsonArray;
            Items.Clear();
            foreach (var node in list ?? [])
            {
                // Null array entries are skipped.
                if (node is null) continue;
                var quarantinedAt = (string?)node["quarantinedAt"] ?? "";
                // A value that is present but not a string or number makes the cast throw, which
                // jumps to the catch and keeps the rows added so far; a missing size is formatted
                // as 0.
                Items.Add(new QuarantineItem
                {
                    Id = (string?)node["id"] ?? "",
                    OriginalPath = (string?)node["originalPath"] ?? "",
                    ThreatName = (string?)node["threatName"] ?? "",
                    Sha256 = (string?)node["sha256"] ?? "",
                    QuarantinedAt = DateTime.TryParse(quarantinedAt, out var at) ? at.ToLocalTime().ToString("g") : quarantinedAt,
                    FileSize = FileSizeText.Format((long?)node["size"] ?? 0),
                });
            }
            // Cleared only on success.
            StatusText = "";
        }
        catch (Exception)
        {
            StatusText = Strings.Quarantine_Unreachable;
        }
    }

    /// <summary>
    /// The selection is copied with ToList because the RefreshAsync that follows clears Items.
    /// </summary>
    [RelayCommand]
    private Task RestoreSelectedAsync() => ApplyToEachAsync(Items.Where(i => i.IsChecked).ToList(), "RestoreQuarantine",
        Strings.Quarantine_RestoredItems, Strings.Quarantine_RestoreFailed);

    [RelayCommand]
    private Task DeleteSelectedAsync() => ApplyToEachAsync(Items.Where(i => i.IsChecked).ToList(), "DeleteQuarantine",
        Strings.Quarantine_DeletedItems, Strings.Quarantine_DeleteFailed);

    /// <summary>
    /// Empties the quarantine by sending the per-id DeleteQuarantine call for every listed row.
    /// </summary>
    [RelayCommand]
    private Task EmptyQuarantineAsync() => ApplyToEachAsync(Items.ToList(), "DeleteQuarantine",
        Strings.Quarantine_Emptied, Strings.Quarantine_EmptyFailed);

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var item in Items) item.IsChecked = true;
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var item in Items) item.IsChecked = false;
    }

    /// <summary>
    /// Passes the clicked row to MainViewModel, which performs the navigation.
    /// </summary>
    [RelayCommand]
    private void OpenDetail(QuarantineItem item) => _mainVm.NavigateToQuarantineDetail(item);

    /// <summary>Calls <paramref name="method"/> once per item, then reloads the list.</summary>
    private async Task ApplyToEachAsync(List<QuarantineItem> items, string method, string doneFormat, string failedFormat)
    {
        // An empty selection makes no call and no refresh, and leaves the status unchanged.
        if (items.Count == 0) return;
        string status;
        try
        {
            // Calls run one at a time; the first failure skips the remaining items, while earlier
            // ones stay applied.
            foreach (var item in items)
                await _service.CallAsync(method, new JsonObject { ["id"] = item.Id });
            // The done format receives the item count, so three restored rows fill {0} with 3.
            status = string.Format(doneFormat, items.Count);
        }
        catch (Exception ex)
        {
            status = string.Format(failedFormat, ex.Message);
        }
        // Reloads after success or failure, and sets the status afterwards because a successful
        // refresh clears StatusText.
        await RefreshAsync();
        StatusText = status;
    }
}

/// <summary>Real-Time Protection page ViewModel.</summary>
public partial class RTPViewModel : ObservableObject
{
    private readonly ServiceClient _service;
    private readonly RtpStateService _rtpState;
    private readonly NotificationListener _notifications;

    /// <summary>While true, changes to MasterEnabled do not toggle the service.</summary>
    private bool _initializing = true;

    /// <summary>
    /// Every change runs OnMasterEnabledChanged.
    /// </summary>
    [ObservableProperty]
    private bool masterEnabled = true;

    [ObservableProperty]
    private bool fileShieldOn = true;

    [ObservableProperty]
    private long rtpBlockedToday;

    [ObservableProperty]
    private string lastThreatTime = Strings.Rtp_Never;

    [ObservableProperty]
    private long rtpBlockedTotal;

    [ObservableProperty]
    private string statusText = "";

    /// <summary>
    /// Copied from RtpStateService by SyncPauseState.
    /// </summary>
    [ObservableProperty]
    private bool isPaused;

    [ObservableProperty]
    private string pauseRemainingText = "";

    [ObservableProperty]
    private bool showPauseMenu;

    public RTPViewModel(ServiceClient service, RtpStateService rtpState, NotificationListener notifications)
    {
        _service = service;
        _rtpState = rtpState;
        _notifications = notifications;
        _notifications.RtpDetection += OnRtpDetection;
        _notifications.RtpStateChanged += OnRtpStateChanged;
        _rtpState.PropertyChanged += OnRtpServiceStateChanged;
        // Starts the first load without awaiting it, so the constructor returns before the service
        // has answered.
        _ = RefreshWithRetryAsync();
    }

    private void OnRtpStateChanged(bool enabled)
    {
        // Invoke runs the update synchronously on the UI thread; without a current Application
        // nothing is updated.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Suppresses ToggleRtpAsync, so a state the service reported is not sent back to it;
            // the finally resets the flag even if a setter throws.
            _initializing = true;
            try
            {
                MasterEnabled = enabled;
                FileShieldOn = enabled;
                _rtpState.Enabled = enabled;
                SyncPauseState();
            }
            finally
            {
                _initializing = false;
            }
        });
    }

    private void OnRtpServiceStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            _initializing = true;
            try
            {
                // Only an Enabled change touches the toggles; any other property change just
                // refreshes the pause fields.
                if (e.PropertyName == nameof(RtpStateService.Enabled))
                {
                    MasterEnabled = _rtpState.Enabled;
                    FileShieldOn = _rtpState.Enabled;
                }

                SyncPauseState();
            }
            finally
            {
                _initializing = false;
            }
        });
    }

    private void SyncPauseState()
    {
        IsPaused = _rtpState.IsPaused;
        PauseRemainingText = _rtpState.PauseRemainingText;
    }

    private async Task ToggleRtpAsync(bool enable)
    {
        // Enabling goes through ResumeFromPauseAsync rather than a separate enable call.
        if (enable)
        {
            await _rtpState.ResumeFromPauseAsync();
            return;
        }

        await _rtpState.DisableAsync();
    }

    [RelayCommand]
    private void TogglePauseMenu()
    {
        ShowPauseMenu = !ShowPauseMenu;
    }

    [RelayCommand]
    private async Task PauseRtpFor(string minutes)
    {
        ShowPauseMenu = false;
        // An unlisted string falls back to 15 minutes; "120" gives two hours, and "0" passes
        // TimeSpan.Zero through unchanged.
        var duration = minutes switch
        {
            "5" => TimeSpan.FromMinutes(5),
            "15" => TimeSpan.FromMinutes(15),
            "30" => TimeSpan.FromMinutes(30),
            "35" => TimeSpan.FromMinutes(35),
            "60" => TimeSpan.FromMinutes(60),
            "120" => TimeSpan.FromHours(2),
            "360" => TimeSpan.FromHours(6),
            "1440" => TimeSpan.FromDays(1),
            "0" => TimeSpan.Zero,
            _ => TimeSpan.FromMinutes(15),
        };

        await _rtpState.PauseForAsync(duration);
        // Runs after the await so the pause banner shows the new pause.
        SyncPauseState();
    }

    [RelayCommand]
    private async Task ResumeRtp()
    {
        await _rtpState.ResumeFromPauseAsync();
        // Guarded so that writing the resumed state back to MasterEnabled does not call the
        // service again.
        _initializing = true;
        try
        {
            MasterEnabled = _rtpState.Enabled;
            FileShieldOn = _rtpState.Enabled;
            SyncPauseState();
        }
        finally
        {
            _initializing = false;
        }
    }

    partial void OnMasterEnabledChanged(bool value)
    {
        // FileShieldOn follows MasterEnabled even during initialization; only unguarded changes,
        // that is user toggles, reach the service.
        FileShieldOn = value;
        if (!_initializing)
        {
            _ = ToggleRtpAsync(value);
        }
    }

    private void OnRtpDetection(RtpDetectionData data)
    {
        // A detection refreshes only the counters, not the enabled state.
        _ = RefreshCountersAsync();
    }

    /// <summary>Reloads the RTP counters from the service; failures are ignored.</summary>
    private async Task RefreshCountersAsync()
    {
        try
        {
            var status = await _service.CallAsync("GetStatus");
            // A null reply leaves the counters unchanged; any exception is swallowed.
            if (status == null) return;

            Application.Current?.Dispatcher.Invoke(() =>
            {
                RtpBlockedTotal = GetLong(status, "rtpBlockedTotal");
                RtpBlockedToday = GetLong(status, "rtpBlockedToday");
                LastThreatTime = FormatEpoch(GetLong(status, "rtpLastThreatTime"));
            });
        }
        catch { }
    }

    /// <summary>Loads RTP state, retrying with delays of 1 to 5 s until the service answers.</summary>
    private async Task RefreshWithRetryAsync()
    {
        // Held for all attempts so that TryRefreshAsync's assignments never toggle the service.
        _initializing = true;
        try
        {
            // Allows up to six attempts: one immediately, then one after each delay. Waits total
            // 15 s, and there is no wait after the last attempt.
            var delays = new[] { 1000, 2000, 3000, 4000, 5000 };
            for (int i = 0; i <= delays.Length; i++)
            {
                if (await TryRefreshAsync()) { return; }
                if (i < delays.Length) { await Task.Delay(delays[i]); }
            }
        }
        finally { _initializing = false; }
    }

    private async Task<bool> TryRefreshAsync()
    {
        try
        {
            var status = await _service.CallAsync("GetStatus");
            // A null reply counts as a failure and triggers the next retry.
            if (status == null) return false;

            // A missing rtpEnabled key counts as disabled; a non-boolean value throws, which shows
            // the connecting status and retries.
            var effectivelyEnabled = status["rtpEnabled"]?.GetValue<bool>() ?? false;
            // When the service reports protection off and it is not paused, RtpStateService is
            // asked to enable it, and its resulting Enabled value is used; a paused state stays
            // off.
            if (!effectivelyEnabled && !_rtpState.IsPaused)
            {
                await _rtpState.EnsureEnabledOnStartupAsync();
                effectivelyEnabled = _rtpState.Enabled;
            }

            MasterEnabled = effectivelyEnabled;
            FileShieldOn = effectivelyEnabled;
            StatusText = "";

            // Pushes the service's answer into the shared RtpStateService.
            _rtpState.Enabled = effectivelyEnabled;
            SyncPauseState();
            RtpBlockedTotal = GetLong(status, "rtpBlockedTotal");
            RtpBlockedToday = GetLong(status, "rtpBlockedToday");
            LastThreatTime = FormatEpoch(GetLong(status, "rtpLastThreatTime"));
            return true;
        }
        catch (Exception)
        {
            StatusText = Strings.Rtp_Connecting;
            return false;
        }
    }

    /// <summary>Safe read of a long from GetStatus JSON; returns 0 if missing or wrong type.</summary>
    private static long GetLong(JsonNode? node, string key)
    {
        // GetValue throws on a mismatched type, so a string or bool value yields 0 as well.
        try { return node?[key]?.GetValue<long>() ?? 0; }
        catch { return 0; }
    }

    private static string FormatEpoch(long epoch)
    {
        // Zero or negative epochs mean no threat recorded.
        if (epoch <= 0) return Strings.Rtp_Never;
        var dt = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
        var ago = DateTime.Now - dt;
        // A timestamp 30 s old, or one in the future, gives a negative or small span and shows
        // "just now"; 90 minutes gives TotalHours 1.5, shown as 1 hour.
        if (ago.TotalMinutes < 1) return Strings.Rtp_JustNow;
        if (ago.TotalMinutes < 60) return string.Format(Strings.Rtp_MinAgo, (int)ago.TotalMinutes);
        if (ago.TotalHours < 24) return string.Format(Strings.Rtp_HoursAgo, (int)ago.TotalHours);
        // Spans of 24 hours or more switch to an absolute date, with month names from the current
        // culture.
        return dt.ToString("MMM d, yyyy h:mm tt");
    }
}

/// <summary>Scan Log entry with Active flag for pulsing dot animation.</summary>
public partial class ScanLogEntry : ObservableObject
{
    [ObservableProperty]
    private string filePath = "";

    /// <summary>
    /// New entries start as Clean, so an in-progress file must be set to Scanning explicitly.
    /// </summary>
    [ObservableProperty]
    private ScanLogStatus status = ScanLogStatus.Clean;

    [ObservableProperty]
    private bool isActive;
}

/// <summary>State of one Scan Log entry.</summary>
public enum ScanLogStatus
{
    Scanning,
    Clean,
    Threat,
}
