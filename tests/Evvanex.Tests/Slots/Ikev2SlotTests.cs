using Evvanex.Tunnel;

namespace Evvanex.Tests.Slots;

[Collection("WfpHost")]
public sealed class Ikev2SlotTests
{
    [Fact]
    public void IsAvailable_tells_whether_this_machine_has_RAS()
    {
        // RAS ships with every Windows desktop; these Linux machines have none, and hello says so.
        Assert.Equal(OperatingSystem.IsWindows(), RasIkev2Tunnel.IsAvailable());
    }

    [Fact]
    public void Kill_switch_release_with_no_IKEv2_entry_handed_over_still_releases_the_parked_session()
    {
        // Fail-closed, so Park keeps the session instead of disposing it at once.
        KillSwitchHandover.FailClosed = true;
        KillSwitchHandover.Park(EvvanexWfpSession.TryInstall(new WfpInstallSpec { AllowLan = true }, null)!);

        // DisposeParked ends in ReleaseHandedOverEntry; with nothing handed over it must not reach
        // RAS (there is none here) nor stop the release.
        KillSwitchHandover.ReleaseAll();
        Assert.False(KillSwitchHandover.HasParked);
        // A second call with nothing handed over must also return without error.
        RasIkev2Tunnel.ReleaseHandedOverEntry();
    }
}
