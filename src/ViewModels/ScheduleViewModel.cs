/*
 * Holds the quick- and full-scan schedule settings that the settings view binds to, and keeps them
 * in step with the background service. The constructor subscribes to scan-completion notifications
 * and then fills the settings from schedule.json on disk. Saving does not write that file: it
 * sends the current values to the service as a "SetSchedule" call. Completed scheduled scans
 * update a result line on the UI thread.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.ViewModels;

public partial class ScheduleViewModel : ObservableObject
{
    private readonly NotificationListener _notifications;
    private readonly ServiceClient _service;

    public ObservableCollection<string> Frequencies { get; } = ["Daily", "Weekly", "Monthly"];

    /// <summary>
    /// Twenty-four whole-hour entries; the default times below are among them, but values loaded
    /// from file are not checked against this list or Frequencies.
    /// </summary>
    public ObservableCollection<string> Times { get; } =
    [
        "00:00", "01:00", "02:00", "03:00", "04:00", "05:00", "06:00", "07:00",
        "08:00", "09:00", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00",
        "16:00", "17:00", "18:00", "19:00", "20:00", "21:00", "22:00", "23:00"
    ];

    [ObservableProperty] private bool quickScanEnabled = true;
    [ObservableProperty] private string quickScanFrequency = "Daily";
    [ObservableProperty] private string quickScanTime = "02:00";

    [ObservableProperty] private bool fullScanEnabled;
    [ObservableProperty] private string fullScanFrequency = "Weekly";
    [ObservableProperty] private string fullScanTime = "03:00";

    [ObservableProperty] private string statusText = "";

    // Feedback on the result of the last scheduled scan.
    [ObservableProperty] private string lastScheduledScanResult = "";

    public ScheduleViewModel(NotificationListener notifications, ServiceClient service)
    {
        _notifications = notifications;
        _service = service;
        _notifications.ScanCompleted += OnScheduledScanCompleted;
        LoadFromFile();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Uses the same QuickScan/FullScan and Enabled/Frequency/Time key names that LoadFromFile
        // reads.
        var payload = new JsonObject
        {
            ["QuickScan"] = new JsonObject { ["Enabled"] = QuickScanEnabled, ["Frequency"] = QuickScanFrequency, ["Time"] = QuickScanTime },
            ["FullScan"] = new JsonObject { ["Enabled"] = FullScanEnabled, ["Frequency"] = FullScanFrequency, ["Time"] = FullScanTime }
        };
        // Any exception from the call ends here and only changes StatusText; nothing is rethrown.
        try
        {
            await _service.CallAsync("SetSchedule", payload);
            StatusText = Strings.Schedule_Saved;
        }
        catch
        {
            StatusText = Strings.Quarantine_Unreachable;
        }
    }

    private void OnScheduledScanCompleted(ScanCompletedData data)
    {
        // Scans that were not scheduled leave the last-result text unchanged.
        if (!data.IsScheduled)
            return;
        // The event may arrive off the UI thread, so the bound property is set through the
        // dispatcher; with no current Application, nothing is shown.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            // The timestamp is when this handler runs, not one carried in the event data.
            LastScheduledScanResult = string.Format(Strings.Schedule_LastResult, data.FilesScanned, data.ThreatsFound, DateTime.Now);
        });
    }

    private void LoadFromFile()
    {
        // On a typical Windows install this resolves under ProgramData.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvalia Antivirus", "schedule.json");
        if (!File.Exists(path))
            return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("QuickScan", out var q))
            {
                // GetProperty throws when a key is missing, and the fallbacks apply only to JSON
                // null; values assigned before a throw are kept, so a load can be partial.
                QuickScanEnabled = q.GetProperty("Enabled").GetBoolean();
                QuickScanFrequency = q.GetProperty("Frequency").GetString() ?? "Daily";
                QuickScanTime = q.GetProperty("Time").GetString() ?? "02:00";
            }
            if (root.TryGetProperty("FullScan", out var f))
            {
                FullScanEnabled = f.GetProperty("Enabled").GetBoolean();
                FullScanFrequency = f.GetProperty("Frequency").GetString() ?? "Weekly";
                FullScanTime = f.GetProperty("Time").GetString() ?? "03:00";
            }
        }
        catch (Exception)
        {
            // A missing file returns earlier and sets no status; only a read or parse failure
            // shows this message.
            StatusText = Strings.Schedule_LoadFailed;
        }
    }
}
