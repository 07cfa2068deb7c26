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
    internal class SettingsData
    {
        public bool AutoStartEnabled { get; set; } = true;
        public string SelectedTheme { get; set; } = null!;
        public string Language { get; set; } = null!;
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
}
