/*
 * Drives RtpStateService and SupportInfoService against the stub service. RTP is read back through
 * GetStatus, so each step checks what reached the service rather than only the local flags.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.Tests;

[Collection("stub")]
public sealed class RtpAndSupportTests
{
    private readonly ServiceClient _client = new();

    private async Task<bool> ServiceRtpAsync() => (bool)(await _client.CallAsync("GetStatus"))!["rtpEnabled"]!;

    [Fact]
    public async Task Pausing_and_resuming_reach_the_service_and_startup_obeys_the_pause()
    {
        var rtp = new RtpStateService(_client);

        await rtp.PauseForAsync(TimeSpan.FromMinutes(5));
        Assert.False(await ServiceRtpAsync());
        Assert.True(rtp.IsPaused);
        // Builds a regex from the localized format by replacing each escaped {n} with \d+. This
        // way the remaining-time text matches whatever wording the current culture uses.
        var pattern = "^" + Regex.Replace(Regex.Escape(Strings.Rtp_ResumesInMS), @"\\\{\d+}", @"\d+") + "$";
        Assert.Matches(pattern, rtp.PauseRemainingText);

        // While a pause is active, the startup check must not turn RTP back on.
        await rtp.EnsureEnabledOnStartupAsync();
        Assert.False(await ServiceRtpAsync());

        await rtp.ResumeFromPauseAsync();
        Assert.True(await ServiceRtpAsync());
        Assert.False(rtp.IsPaused);

        // A zero duration means a pause with no end.
        await rtp.PauseForAsync(TimeSpan.Zero);
        Assert.Equal(Strings.Rtp_PausedPermanently, rtp.PauseRemainingText);

        await rtp.ResumeFromPauseAsync();
        await rtp.DisableAsync();
        await rtp.EnsureEnabledOnStartupAsync();
        // After an explicit disable with no pause, the startup check turns RTP on again.
        Assert.True(await ServiceRtpAsync() && rtp.Enabled);
        await rtp.DisableAsync();
    }

    [Fact]
    public async Task Support_info_comes_from_the_service()
    {
        var info = await new SupportInfoService(_client).GetAsync();

        // The expected values come from support.json next to the test binaries, which is the same
        // data the service answers with.
        using var shipped = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "support.json")));
        var phone = shipped.RootElement.GetProperty("phones")[0];
        Assert.Equal(shipped.RootElement.GetProperty("message").GetString(), info.Message);
        Assert.Equal(shipped.RootElement.GetProperty("email").GetString(), info.Email);
        Assert.Equal(new SupportInfoService.Phone(phone.GetProperty("label").GetString()!, phone.GetProperty("number").GetString()!), info.Phones[0]);
    }
}
