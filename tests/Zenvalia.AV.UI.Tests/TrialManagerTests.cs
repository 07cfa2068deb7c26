/*
 * Feeds TrialManager each license state the service can report and checks the status label and
 * flags it derives. A new instance reports 24 hours remaining with no flags set.
 */
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.Tests;

public sealed class TrialManagerTests
{
    [Fact]
    public void Each_service_state_gives_its_label_and_flags()
    {
        var trial = new TrialManager();
        Assert.Equal(string.Format(Strings.Trial_RemainingHM, 24, 0), trial.GetStatusLabel());
        Assert.False(trial.IsTrialExpired || trial.IsTrialActive || trial.IsLicenseExpired);

        trial.SyncFromService("active");
        Assert.Equal((Strings.Trial_Premium, true), (trial.GetStatusLabel(), trial.IsActivated));

        // 3*3600+125 = 10925 seconds, which is 3 h 2 min 5 s. The label shows 3 and 2 and drops
        // the seconds.
        trial.SyncFromService("trial", 3 * 3600 + 125);
        Assert.Equal((string.Format(Strings.Trial_RemainingHM, 3, 2), true), (trial.GetStatusLabel(), trial.IsTrialActive));
        // 600 seconds is under an hour, so the minutes-only format is used, with 10.
        trial.SyncFromService("trial", 600);
        Assert.Equal(string.Format(Strings.Trial_RemainingM, 10), trial.GetStatusLabel());

        trial.SyncFromService("expired", 0);
        Assert.Equal((Strings.Trial_Expired, true, false), (trial.GetStatusLabel(), trial.IsTrialExpired, trial.IsLicenseExpired));

        // With "expired", 0 seconds marks an expired trial and -1 marks an expired license.
        trial.SyncFromService("expired", -1);
        Assert.Equal((Strings.License_Expired, false, true), (trial.GetStatusLabel(), trial.IsTrialExpired, trial.IsLicenseExpired));

        trial.SyncFromService("unlicensed", -1);
        Assert.Equal(Strings.License_Unlicensed, trial.GetStatusLabel());
        Assert.False(trial.IsActivated || trial.IsTrialExpired || trial.IsTrialActive || trial.IsLicenseExpired);
    }
}
