using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvalia.AV.UI;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.ViewModels
{
    /// <summary>A single support phone row.</summary>
    public class SupportPhone
    {
        public string Label { get; set; } = "";
        public string Number { get; set; } = "";

        /// <summary>tel: URI for the phone number.</summary>
        public string TelUri =>
            "tel:" + Number.Replace(" ", "").Replace("(", "").Replace(")", "");
    }

    public partial class ActivationViewModel : ObservableObject, INavigationAware
    {
        private readonly ServiceClient _service;
        private readonly TrialManager _trial;
        private readonly MainViewModel _mainVm;
        private readonly SupportInfoService _support;

    [ObservableProperty] private string licenseKey = "";
    [ObservableProperty] private string resultMessage = "";
    [ObservableProperty] private Brush resultBrush = Brushes.Gray;
    [ObservableProperty] private Visibility resultVisibility = Visibility.Collapsed;
    [ObservableProperty] private string trialStatusText = "";
    [ObservableProperty] private bool isTrialExpired;

        // Variant-aware header strings — default to License Activation (the default variant)
        [ObservableProperty] private string headerTitle = Strings.Activation_Title;
        [ObservableProperty] private string promptText = Strings.Activation_Prompt;

        // Support contacts — loaded from the backend, fallback strings kept if that fails
        [ObservableProperty] private string supportMessage = Strings.Activation_SupportMessage;
        [ObservableProperty] private string supportEmail = "";
        [ObservableProperty] private bool hasSupportEmail;
        public ObservableCollection<SupportPhone> SupportPhones { get; } = new();

        /// <summary>mailto: URI for the support email.</summary>
        public string SupportEmailUri => "mailto:" + SupportEmail;

        public ActivationViewModel(
            ServiceClient service,
            TrialManager trial,
            MainViewModel mainVm,
            SupportInfoService support)
        {
            _service = service;
            _trial = trial;
            _mainVm = mainVm;
            _support = support;

            _trial.PropertyChanged += (_, _) =>
                System.Windows.Application.Current?.Dispatcher.Invoke(UpdateTrialStatus);

            UpdateTrialStatus();
            _ = LoadSupportInfoAsync();
        }

        /// <summary>
        /// Re-sync with the service each time this screen appears. The trial (and
        /// license expiry) run in the background, so a screen constructed back when
        /// the trial was live would otherwise keep showing stale text forever — e.g.
        /// "Trial: 1 day(s) remaining" after the license has already expired.
        /// </summary>
        public void OnNavigatedTo() => _ = SyncStateAsync();

        private async Task SyncStateAsync()
        {
            try
            {
                var status = await _service.CallAsync("GetStatus");
                if (status != null)
                {
                    var state = (string?)status["licenseState"] ?? "unlicensed";
                    var secs = (double?)status["trialSecondsRemaining"] ?? -1;
                    _trial.SyncFromService(state, secs);
                }
            }
            catch
            {
                // Keep showing what we already know if the service is unreachable.
            }

            Application.Current?.Dispatcher.Invoke(UpdateTrialStatus);
        }

        #region Trial & License

        private void UpdateTrialStatus()
        {
            IsTrialExpired = _trial.IsTrialExpired;
            TrialStatusText = _trial.GetStatusLabel();

            if (_trial.IsLicenseExpired)
            {
                HeaderTitle = Strings.Activation_LicenseExpiredTitle;
                PromptText = Strings.Activation_LicenseExpiredPrompt;
            }
            else if (IsTrialExpired)
            {
                HeaderTitle = Strings.Activation_TrialExpiredTitle;
                PromptText = Strings.Activation_TrialExpiredPrompt;
            }
            else
            {
                HeaderTitle = Strings.Activation_Title;
                PromptText = Strings.Activation_Prompt;
            }
        }

        private async Task LoadSupportInfoAsync()
        {
            var info = await _support.GetAsync();
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!string.IsNullOrEmpty(info.Message)) SupportMessage = info.Message;
                SupportEmail = info.Email;
                HasSupportEmail = !string.IsNullOrEmpty(SupportEmail);
                OnPropertyChanged(nameof(SupportEmailUri));
                SupportPhones.Clear();
                foreach (var p in info.Phones)
                    SupportPhones.Add(new SupportPhone { Label = p.Label, Number = p.Number });
            });
        }

        #endregion

        #region Key Activation

        [RelayCommand]
        private async Task ActivateAsync()
        {
            if (string.IsNullOrWhiteSpace(LicenseKey)) return;

            ResultMessage = Strings.Activation_Activating;
            ResultBrush = Brushes.Gray;
            ResultVisibility = Visibility.Visible;

            var key = LicenseKey.Trim();

            try
            {
                var result = await _service.CallAsync("Activate", new JsonObject
                {
                    ["licenseKey"] = key
                });

                if (result?["success"]?.GetValue<bool>() == true)
                {
                    _trial.IsActivated = true;
                    ResultMessage = Strings.Activation_Success;
                    ResultBrush = Brushes.SeaGreen;
                    ResultVisibility = Visibility.Visible;

                    UpdateTrialStatus();

                    await Task.Delay(1200);
                    _mainVm.Navigate("Dashboard");
                    return;
                }
                else if (await TryOfflineDevKeyAsync(key))
                {
                    // Server rejected, but the dev key still works locally
                    return;
                }
                else
                {
                    var rawError = (string?)result?["error"] ?? "";
                    ResultMessage = HumanizeActivationError(rawError);
                    ResultBrush = Brushes.OrangeRed;
                }
            }
            catch (ServiceClient.IpcException ex)
            {
                if (await TryOfflineDevKeyAsync(key)) return;
                ResultMessage = HumanizeActivationError(ex.Message);
                ResultBrush = Brushes.OrangeRed;
            }
            catch
            {
                // Any other failure
                if (await TryOfflineDevKeyAsync(key)) return;
                ResultMessage = Strings.Activation_ErrUnreachable;
                ResultBrush = Brushes.OrangeRed;
            }

            ResultVisibility = Visibility.Visible;
            UpdateTrialStatus();
        }

        /// <summary>
        /// Local dev key fallback in debug builds so the application remains testable offline.
        /// </summary>
        private async Task<bool> TryOfflineDevKeyAsync(string key)
        {
#if !DEBUG
            await Task.CompletedTask;
            return false;
#else
            if (key != "DEV_LICENSE_KEY_PLACEHOLDER") return false;

            _trial.IsActivated = true;

            ResultMessage = Strings.Activation_OfflineActivated;
            ResultBrush = Brushes.SeaGreen;
            ResultVisibility = Visibility.Visible;

            UpdateTrialStatus();

            await Task.Delay(1200);
            _mainVm.Navigate("Dashboard");
            return true;
#endif
        }

        /// <summary>
        /// Maps a raw backend/IPC error string onto a friendly localized message.
        /// </summary>
        private static string HumanizeActivationError(string? raw)
        {
            var e = (raw ?? "").ToLowerInvariant();

            if (e.Contains("expired"))
                return Strings.Activation_ErrExpired;

            if (e.Contains("in use") || e.Contains("already activated") || e.Contains("already in use") ||
                e.Contains("max") || e.Contains("limit") || e.Contains("too many") ||
                e.Contains("device") || e.Contains("409"))
                return Strings.Activation_ErrKeyInUse;

            if (e.Contains("invalid") || e.Contains("not found") || e.Contains("no such") ||
                e.Contains("unknown key") || e.Contains("404"))
                return Strings.Activation_ErrInvalidKey;

            if (e.Contains("timed out") || e.Contains("timeout") || e.Contains("could not connect") ||
                e.Contains("couldn't connect") || e.Contains("could not resolve") || e.Contains("resolve host") ||
                e.Contains("connection") || e.Contains("network") || e.Contains("offline") ||
                e.Contains("unreachable") || e.Contains("ssl") || e.Contains("curl"))
                return Strings.Activation_ErrUnreachable;

            if (e.Contains("500") || e.Contains("502") || e.Contains("503") || e.Contains("504") ||
                e.Contains("server"))
                return Strings.Activation_ErrServerBusy;

            return Strings.Activation_ErrGeneric;
        }

        #endregion

        #region Action Links

        [RelayCommand]
        private void Buy()
        {
            Process.Start(new ProcessStartInfo("https://store.dodopayments.com/zenvalia-softwares") { UseShellExecute = true });
        }

        #endregion
    }
}
