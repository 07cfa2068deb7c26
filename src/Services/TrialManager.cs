using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Hosting;
using Zenvalia.AV.UI.Resources;
using ResStrings = Zenvalia.AV.UI.Resources.Strings;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Mirrors the service-side license state. The service is the single source of truth; the UI
/// applies its snapshots through <see cref="SyncFromService"/>.
/// </summary>
public sealed class TrialManager : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isActivated;
    // State set ⊆ {unlicensed, trial, active, expired}; "expired" is overloaded —
    // _licenseExpired disambiguates an expired paid license from an ended trial.
    private bool _licenseExpired;
    private string _serverState = "";
    private bool _serviceKnown;
    /// <summary>
    /// A negative value means the service has sent no countdown, so Remaining reports the 24h
    /// nominal.
    /// </summary>
    private double _trialSecondsRemaining = -1;

    /// <summary>
    /// Trial time left. Returns <see cref="TimeSpan.MaxValue"/> when activated; otherwise the
    /// service's countdown, or the 24h nominal while no countdown is known.
    /// </summary>
    public TimeSpan Remaining
    {
        get
        {
            if (_isActivated) return TimeSpan.MaxValue;
            return _trialSecondsRemaining >= 0
                ? TimeSpan.FromSeconds(_trialSecondsRemaining)
                : TimeSpan.FromHours(24);
        }
    }

    public bool IsActivated
    {
        get => _isActivated;
        set
        {
            if (_isActivated == value) return;
            _isActivated = value;
            RaiseAll();
        }
    }

    /// <summary>
    /// An expired paid license also arrives as "expired", so it is excluded here and reported by
    /// IsLicenseExpired.
    /// </summary>
    public bool IsTrialExpired => _serviceKnown && !_isActivated && !_licenseExpired && _serverState == "expired";
    public bool IsTrialActive  => _serviceKnown && !_isActivated && _serverState == "trial";
    public bool IsLicenseExpired => _serviceKnown && _licenseExpired;

    /// <summary>
    /// Compact label for the dashboard status badge. Taxonomy is derived from the service's
    /// licenseState × _licenseExpired disambiguation — never IsActivated alone — because
    /// "expired" is overloaded (trial end OR expired license).
    /// Before the first sync, and for any other state, the remaining trial time is shown.
    /// </summary>
    public string GetStatusLabel()
    {
        if (_isActivated) return ResStrings.Trial_Premium;
        // Before the first sync Remaining is the 24h nominal, so this shows 24 hours and 0
        // minutes.
        if (!_serviceKnown) return FormatRemaining(Remaining);
        return _serverState switch
        {
            "expired" => _licenseExpired ? ResStrings.License_Expired : ResStrings.Trial_Expired,
            "unlicensed" => ResStrings.License_Unlicensed,
            _ => FormatRemaining(Remaining),
        };
    }

    /// <summary>
    /// Apply the service's authoritative license snapshot.
    ///
    /// <paramref name="trialSecondsRemaining"/> is the service's own countdown. A negative value
    /// (the default) keeps the 24h nominal fallback.
    /// </summary>
    public void SyncFromService(string? licenseState, double trialSecondsRemaining = -1)
    {
        _serviceKnown = true;
        // A null state is stored as empty, which matches no known state and falls to the
        // remaining-time label.
        _serverState = licenseState ?? "";
        _trialSecondsRemaining = trialSecondsRemaining;
        // "expired" covers both an ended trial and an expired paid license; a negative
        // countdown marks the latter.
        _licenseExpired = _serverState == "expired" && trialSecondsRemaining < 0;
        // Fields are written directly rather than through IsActivated, so every sync raises all
        // notifications, even when nothing changed.
        _isActivated = _serverState == "active";
        RaiseAll();
    }

    private static string FormatRemaining(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Hours come from TotalHours and are not capped at 24: 26h 5m formats as 26 and 5. Under
        // an hour, 45 minutes uses the minutes-only string.
        return t.TotalHours >= 1
            ? string.Format(ResStrings.Trial_RemainingHM, (int)t.TotalHours, t.Minutes)
            : string.Format(ResStrings.Trial_RemainingM, t.Minutes);
    }

    private void RaiseAll()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActivated)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTrialExpired)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTrialActive)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLicenseExpired)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Remaining)));
    }
}
