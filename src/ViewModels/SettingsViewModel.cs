/*
 * Backs the settings page by reading a per-user JSON file into observable properties when it is
 * constructed. The page then edits those properties and the two exclusion lists, and a save writes
 * the file back, updates the Run registry entry and sends the scan fields to the service. Load and
 * ToData are the two directions of one mapping between SettingsData and the properties, and
 * ResetDefaults reuses Load with a fresh SettingsData. A missing or unreadable file, or fields
 * absent from it, fall back to the initializer values in SettingsData and the defaults in Load.
 * The language is tracked apart from the other fields so that a changed choice is marked explicit,
 * applied, and reported as needing a restart.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.ViewModels
{
    /// <summary>
    /// Shape of the JSON file. System.Text.Json fills it through the parameterless constructor, so
    /// a field missing from the file keeps the initializer value given here. The string and list
    /// members start null and get their real defaults in Load.
    /// </summary>
    internal class SettingsData
    {
        public bool AutoStartEnabled { get; set; } = true;
        public string SelectedTheme { get; set; } = null!;
        public string Language { get; set; } = null!;
        /// <summary>
        /// Stays false until the user saves a language different from the one loaded. While it is
        /// false, Load ignores Language and picks a language from the UI culture instead.
        /// </summary>
        public bool LanguageExplicitlySet { get; set; }
        public bool GamingMode { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public bool ShowTrayIcon { get; set; } = true;
        public bool NotifThreatDetected { get; set; } = true;
        public bool NotifShieldDisabled { get; set; } = true;
        public bool NotifScanComplete { get; set; } = true;
        public bool NotifUpdateAvailable { get; set; } = true;
        public bool NotifLicenseExpiry { get; set; } = true;
        public bool NotifDesktopPopups { get; set; } = true;
        public bool NotifUpdateInstalled { get; set; }
        public bool NotifSoundAlerts { get; set; }
        public string ScanMaxSize { get; set; } = null!;
        public bool ScanArchives { get; set; } = true;
        public bool ScanPua { get; set; } = true;
        public string ScanFrequency { get; set; } = null!;
        public string ScanTime { get; set; } = null!;
        public List<string> ExcludedPaths { get; set; } = null!;
        public List<string> ExcludedExtensions { get; set; } = null!;
    }

    /// <summary>
    /// Settings page. Loads and saves ui-settings.json (read back by TrayManager and LocalizationService),
    /// hands the scan fields to the service and keeps the autostart entry in the registry.
    /// </summary>
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Name of the value under the per-user Run key; ApplyAutoStart sets and deletes this same
        /// name.
        /// </summary>
        private const string AutoStartValueName = "Zenvalia Antivirus";

        /// <summary>
        /// Per-user file under local application data, shared by MigrateLegacySettings, the
        /// constructor and SaveAsync.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvalia Antivirus", "ui-settings.json");

        private readonly ServiceClient _service;
        private readonly TrayManager _tray;
        /// <summary>
        /// Copied into LanguageExplicitlySet on save; Load clears it when the stored language is
        /// not among the supported locales.
        /// </summary>
        private bool _languageExplicitlySet;
        /// <summary>
        /// Language as last loaded or saved. SaveAsync compares against it to decide whether the
        /// language changed.
        /// </summary>
        private string _savedLanguage = "";

        public IReadOnlyList<string> Themes { get; } = ["Light", "Dark"];
        public IReadOnlyList<string> Languages => LocalizationService.SupportedLocales;
        public IReadOnlyList<string> ScanFrequencies { get; }
        public IReadOnlyList<string> ScanTimes { get; }
        public IReadOnlyList<string> MaxFileSizes { get; } = ["25 MB", "50 MB", "100 MB", "250 MB", "500 MB"];

        [ObservableProperty] private bool autoStartEnabled;
        [ObservableProperty] private string selectedTheme = "Light";
        [ObservableProperty] private string language = "";
        [ObservableProperty] private bool gamingMode;
        [ObservableProperty] private bool minimizeToTray;
        [ObservableProperty] private bool showTrayIcon;
        [ObservableProperty] private bool notifThreatDetected;
        [ObservableProperty] private bool notifShieldDisabled;
        [ObservableProperty] private bool notifScanComplete;
        [ObservableProperty] private bool notifUpdateAvailable;
        [ObservableProperty] private bool notifLicenseExpiry;
        [ObservableProperty] private bool notifDesktopPopups;
        [ObservableProperty] private bool notifUpdateInstalled;
        [ObservableProperty] private bool notifSoundAlerts;
        [ObservableProperty] private string scanMaxSize = "";
        [ObservableProperty] private bool scanArchives;
        [ObservableProperty] private bool scanPua;
        [ObservableProperty] private string scanFrequency = "";
        [ObservableProperty] private string scanTime = "";
        /// <summary>
        /// Edited in place by the add and remove commands; ToData copies them into new lists.
        /// </summary>
        public ObservableCollection<string> ExcludedPaths { get; } = new();
        public ObservableCollection<string> ExcludedExtensions { get; } = new();
        [ObservableProperty] private string newExcludedPath = "";
        [ObservableProperty] private string newExcludedExtension = "";
        [ObservableProperty] private string statusText = "";

        public SettingsViewModel(ServiceClient service, TrayManager tray, ScheduleViewModel schedule)
        {
            _service = service;
            _tray = tray;
            // Must be assigned before Load, which falls back to the first entry of
            // ScanFrequencies.
            ScanFrequencies = schedule.Frequencies;
            ScanTimes = schedule.Times;

            SettingsData? saved = null;
            try
            {
                // Any read or parse failure leaves saved null. A file holding the JSON literal
                // null also yields null, so both cases load the defaults.
                if (File.Exists(SettingsPath))
                    saved = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(SettingsPath));
            }
            catch { /* unreadable file: defaults */ }
            Load(saved ?? new SettingsData());
            // Taken after Load, so a first save counts as a language change only if the user
            // picked another language.
            _savedLanguage = Language;
        }

        /// <summary>Copies ui-settings.json from its older home when the new one is missing. Never throws.</summary>
        public static void MigrateLegacySettings()
        {
            try
            {
                var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Musix Antivirus", "ui-settings.json");
                // Copies only when the new file is missing and the old one exists, so an existing
                // settings file is never overwritten.
                if (File.Exists(SettingsPath) || !File.Exists(legacy)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.Copy(legacy, SettingsPath);
            }
            catch { }
        }

        /// <summary>
        /// Generated hook that runs when SelectedTheme changes to a different value, including
        /// changes made through Load and ResetDefaults. The theme therefore shows before anything
        /// is saved.
        /// </summary>
        partial void OnSelectedThemeChanged(string value) => ThemeService.Apply(value);

        private void Load(SettingsData d)
        {
            AutoStartEnabled = d.AutoStartEnabled;
            // An unknown or missing theme name, for example "Blue" or null, becomes "Light".
            SelectedTheme = Themes.Contains(d.SelectedTheme) ? d.SelectedTheme : "Light";
            _languageExplicitlySet = d.LanguageExplicitlySet && Languages.Contains(d.Language);
            // A stored language whose flag is false is ignored, and LocalizationService chooses
            // one from CurrentUICulture instead.
            Language = _languageExplicitlySet ? d.Language : LocalizationService.ResolveBestMatch(CultureInfo.CurrentUICulture);
            GamingMode = d.GamingMode;
            MinimizeToTray = d.MinimizeToTray;
            ShowTrayIcon = d.ShowTrayIcon;
            NotifThreatDetected = d.NotifThreatDetected;
            NotifShieldDisabled = d.NotifShieldDisabled;
            NotifScanComplete = d.NotifScanComplete;
            NotifUpdateAvailable = d.NotifUpdateAvailable;
            NotifLicenseExpiry = d.NotifLicenseExpiry;
            NotifDesktopPopups = d.NotifDesktopPopups;
            NotifUpdateInstalled = d.NotifUpdateInstalled;
            NotifSoundAlerts = d.NotifSoundAlerts;
            // Null strings and lists, as in a fresh SettingsData or a file without these fields,
            // take their defaults here.
            ScanMaxSize = d.ScanMaxSize ?? "100 MB";
            ScanArchives = d.ScanArchives;
            ScanPua = d.ScanPua;
            ScanFrequency = d.ScanFrequency ?? ScanFrequencies[0];
            ScanTime = d.ScanTime ?? "02:00";
            // Cleared before refilling, so ResetDefaults replaces the lists rather than appending
            // to them.
            ExcludedPaths.Clear();
            foreach (var p in d.ExcludedPaths ?? []) ExcludedPaths.Add(p);
            ExcludedExtensions.Clear();
            foreach (var e in d.ExcludedExtensions ?? []) ExcludedExtensions.Add(e);
        }

        /// <summary>
        /// Builds the snapshot that is saved and sent. The collections are copied with ToList, so
        /// the snapshot does not follow later edits to ExcludedPaths or ExcludedExtensions.
        /// </summary>
        private SettingsData ToData() => new()
        {
            AutoStartEnabled = AutoStartEnabled,
            SelectedTheme = SelectedTheme,
            Language = Language,
            LanguageExplicitlySet = _languageExplicitlySet,
            GamingMode = GamingMode,
            MinimizeToTray = MinimizeToTray,
            ShowTrayIcon = ShowTrayIcon,
            NotifThreatDetected = NotifThreatDetected,
            NotifShieldDisabled = NotifShieldDisabled,
            NotifScanComplete = NotifScanComplete,
            NotifUpdateAvailable = NotifUpdateAvailable,
            NotifLicenseExpiry = NotifLicenseExpiry,
            NotifDesktopPopups = NotifDesktopPopups,
            NotifUpdateInstalled = NotifUpdateInstalled,
            NotifSoundAlerts = NotifSoundAlerts,
            ScanMaxSize = ScanMaxSize,
            ScanArchives = ScanArchives,
            ScanPua = ScanPua,
            ScanFrequency = ScanFrequency,
            ScanTime = ScanTime,
            ExcludedPaths = ExcludedPaths.ToList(),
            ExcludedExtensions = ExcludedExtensions.ToList(),
        };

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Checked before ToData, so a changed language is written with LanguageExplicitlySet
            // true and later loads keep it rather than following the UI culture.
            var languageChanged = Language != _savedLanguage;
            if (languageChanged) _languageExplicitlySet = true;
            var data = ToData();
            // The steps run in order: file, then registry, then service. A failure in a later step
            // leaves the earlier ones done, shows the failure message, and skips applying the
            // language.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                ApplyAutoStart();
                await _service.CallAsync("SetScanSettings", new JsonObject
                {
                    ["scanMaxSize"] = data.ScanMaxSize,
                    ["scanArchives"] = data.ScanArchives,
                    ["scanPua"] = data.ScanPua,
                    ["scanFrequency"] = data.ScanFrequency,
                    ["scanTime"] = data.ScanTime,
                    ["excludedPaths"] = new JsonArray(data.ExcludedPaths.Select(p => JsonValue.Create(p)).ToArray<JsonNode?>()),
                    ["excludedExtensions"] = new JsonArray(data.ExcludedExtensions.Select(e => JsonValue.Create(e)).ToArray<JsonNode?>()),
                });
            }
            catch (Exception ex)
            {
                StatusText = string.Format(Strings.Settings_SaveFailed, ex.Message);
                return;
            }

            if (languageChanged)
            {
                // Labels are read once per view, so the new language shows after a restart.
                LocalizationService.ApplyLocale(Language);
                // Updated only after a successful save, so a failed save keeps the language change
                // pending for the next attempt.
                _savedLanguage = Language;
                StatusText = Strings.Settings_RestartRequired;
                return;
            }
            StatusText = Strings.Settings_Saved;
        }

        /// <summary>Adds or removes the app under HKCU\...\Run, started with --tray.</summary>
        private void ApplyAutoStart()
        {
            // CreateSubKey opens the Run key or creates it. The stored command is the quoted
            // process path followed by --tray.
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // When disabled, the value is deleted with throwOnMissingValue false, so disabling is
            // a no-op if the entry is already absent.
            if (AutoStartEnabled)
                run.SetValue(AutoStartValueName, $"\"{Environment.ProcessPath}\" --tray");
            else
                run.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
        }

        [RelayCommand]
        private void ResetDefaults()
        {
            // Resets the properties in memory only, with the language re-resolved from the UI
            // culture; nothing is written until SaveAsync runs.
            Load(new SettingsData());
            StatusText = Strings.Settings_ResetDone;
        }

        /// <summary>Adds the typed path, or asks for a folder when none is typed.</summary>
        [RelayCommand]
        private void AddExcludedPath()
        {
            var path = NewExcludedPath.Trim();
            if (path.Length == 0)
            {
                var dialog = new OpenFolderDialog();
                // A cancelled dialog adds nothing and leaves the typed text as it was.
                if (dialog.ShowDialog() != true) return;
                path = dialog.FolderName;
            }
            // Duplicates are checked ignoring case, so C:\Temp is skipped when c:\temp is already
            // listed.
            if (!ExcludedPaths.Contains(path, StringComparer.OrdinalIgnoreCase)) ExcludedPaths.Add(path);
            NewExcludedPath = "";
        }

        [RelayCommand]
        private void RemoveExcludedPath(string path) => ExcludedPaths.Remove(path);

        [RelayCommand]
        private void AddExcludedExtension()
        {
            var ext = NewExcludedExtension.Trim();
            // Empty input is ignored, and the text box is not cleared.
            if (ext.Length == 0) return;
            // For example, " exe " trims to "exe" and becomes ".exe"; ".EXE" is then skipped if
            // ".exe" is already listed.
            if (!ext.StartsWith('.')) ext = "." + ext;
            if (!ExcludedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) ExcludedExtensions.Add(ext);
            NewExcludedExtension = "";
        }

        [RelayCommand]
        private void RemoveExcludedExtension(string extension) => ExcludedExtensions.Remove(extension);

        [RelayCommand]
        private void TestNotifications()
        {
            // Asks TrayManager to show its test notifications; the status text only confirms that
            // the request was made.
            _tray.ShowTestNotifications();
            StatusText = Strings.Settings_DevNotificationsSent;
        }
    }
}
