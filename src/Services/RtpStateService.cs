using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvalia.AV.UI.Resources;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// The UI's single view of real-time protection. Every change goes to the service as <c>SetRtp</c>;
/// a pause turns RTP off until it is resumed, by the user or when the pause runs out.
/// </summary>
public sealed partial class RtpStateService : ObservableObject
{
    private readonly ServiceClient _service;
    private Timer? _pauseTimer;
    private DateTime _resumeAtUtc;

    /// <summary>
    /// Set only from the service's answer to SetRtp. A failed call leaves it unchanged.
    /// </summary>
    [ObservableProperty] private bool enabled;
    [ObservableProperty] private bool isPaused;
    [ObservableProperty] private string pauseRemainingText = "";

    public RtpStateService(ServiceClient service) => _service = service;

    /// <summary>Turns RTP on unless the user paused it.</summary>
    public Task EnsureEnabledOnStartupAsync() => IsPaused ? Task.CompletedTask : SetAsync(true);

    public Task DisableAsync() => SetAsync(false);

    /// <summary>Turns RTP off; <see cref="TimeSpan.Zero"/> pauses until resumed.</summary>
    public async Task PauseForAsync(TimeSpan duration)
    {
        // If the service call fails, no pause is entered and no timer starts.
        if (!await SetAsync(false)) return;

        // A new pause replaces any countdown already running.
        StopPauseTimer();
        IsPaused = true;
        if (duration == TimeSpan.Zero)
        {
            PauseRemainingText = Strings.Rtp_PausedPermanently;
            return;
        }

        // Counts down to a fixed UTC deadline, so late timer ticks do not stretch the pause.
        _resumeAtUtc = DateTime.UtcNow + duration;
        UpdateRemainingText();
        // Ticks once a second on a thread-pool thread, so property changes are raised from that
        // thread.
        _pauseTimer = new Timer(_ => OnPauseTick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Pause state is cleared before the call, so a failed SetRtp leaves RTP off but no longer
    /// paused.
    /// </summary>
    public async Task ResumeFromPauseAsync()
    {
        StopPauseTimer();
        IsPaused = false;
        PauseRemainingText = "";
        await SetAsync(true);
    }

    /// <summary>
    /// At the deadline the pause ends and RTP is requested on; ResumeFromPauseAsync stops the
    /// timer.
    /// </summary>
    private void OnPauseTick()
    {
        if (DateTime.UtcNow >= _resumeAtUtc)
            _ = ResumeFromPauseAsync();
        else
            UpdateRemainingText();
    }

    private void UpdateRemainingText()
    {
        var left = _resumeAtUtc - DateTime.UtcNow;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // For example, 1 h 5 min 30 s left passes 1 and 5; 4 min 20 s passes 4 and 20; under a
        // minute passes seconds only.
        PauseRemainingText = left.TotalHours >= 1
            ? string.Format(Strings.Rtp_ResumesInHM, (int)left.TotalHours, left.Minutes)
            : left.TotalMinutes >= 1
                ? string.Format(Strings.Rtp_ResumesInMS, left.Minutes, left.Seconds)
                : string.Format(Strings.Rtp_ResumesInS, left.Seconds);
    }

    private void StopPauseTimer()
    {
        _pauseTimer?.Dispose();
        _pauseTimer = null;
    }

    /// <summary>
    /// Sends the state to the service. On failure Enabled stays as it was, and PropertyChanged is raised
    /// all the same so that a switch the user flipped snaps back.
    /// </summary>
    private async Task<bool> SetAsync(bool enable)
    {
        try
        {
            var result = await _service.CallAsync("SetRtp", new JsonObject { ["enabled"] = enable });
            // The service's answer wins; the requested value is used only when the result has no
            // "enabled".
            Enabled = (bool?)result?["enabled"] ?? enable;
            return true;
        }
        catch
        {
            OnPropertyChanged(nameof(Enabled));
            return false;
        }
    }
}
