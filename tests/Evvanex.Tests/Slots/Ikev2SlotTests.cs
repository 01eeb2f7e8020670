using Evvanex.Tunnel;

namespace Evvanex.Tests.Slots;

[Collection(KillSwitchCollection.Name)]
public sealed class Ikev2SlotTests
{
    [Fact]
    public void IsAvailable_tells_whether_this_machine_has_RAS()
    {
        // RAS ships with every Windows desktop; these Linux machines have none, and hello says so.
        Assert.Equal(OperatingSystem.IsWindows(), RasIkev2Tunnel.IsAvailable());
    }

    [Fact]
    public void Kill_switch_drop_and_release_run_through_the_handover_entry_release_with_nothing_handed_over()
    {
        KillSwitchHandover.FailClosed = true;
        KillSwitchHandover.Park(EvvanexWfpSession.TryInstall(new WfpInstallSpec { AllowLan = true }, null)!);
        Assert.True(KillSwitchHandover.HasParked);

        // A drop inside a handover window keeps the parked session for the next tunnel.
        KillSwitchHandover.BeginHold();
        KillSwitchHandover.DropAll();
        Assert.True(KillSwitchHandover.HasParked);

        // Release ends the window and disposes the parked session; ReleaseHandedOverEntry runs with
        // no IKEv2 entry handed over, which must not reach RAS (there is none here).
        KillSwitchHandover.ReleaseAll();
        Assert.False(KillSwitchHandover.HasParked);
        Assert.False(KillSwitchHandover.IsHolding);
        RasIkev2Tunnel.ReleaseHandedOverEntry();
    }
}

[CollectionDefinition(Name)]
public sealed class KillSwitchCollection
{
    // KillSwitchHandover is process-wide: tests that park or release run one at a time.
    public const string Name = "Slots kill switch";
}
