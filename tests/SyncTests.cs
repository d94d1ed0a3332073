/*
 * Checks what PlayerSync last received from the local player around a freeze. A Stand freeze sends
 * the OnTerminal stance with no slot, then Stand and GearStandard once it ends. Surrender, or
 * Stand with SyncStandPoseToVanillaClients off, leaves the sent values unchanged even while the
 * body is shown.
 */
using Player;
using Xunit;

public class SyncTests
{
    private static void AssertSent(PlayerLocomotion.PLOC_State state, InventorySlot slot)
    {
        Assert.Equal(state, Host.Agent.Sync.ReceivedState);
        Assert.Equal(slot, Host.Agent.Sync.ReceivedSlot);
    }

    [Fact]
    public void AStandFreezeShowsTheTerminalStanceAndAnEmptyHand()
    {
        TestHost.Start();
        Host.Run("F4");
        Host.Run("tentacle");
        Host.Run("0.3");
        AssertSent(PlayerLocomotion.PLOC_State.OnTerminal, InventorySlot.None);

        Host.Run("0.5");
        AssertSent(PlayerLocomotion.PLOC_State.Stand, InventorySlot.GearStandard);
    }

    [Theory]
    [InlineData("")]
    [InlineData("PoseType = Stand\n[NetworkSync]\nSyncStandPoseToVanillaClients = false")]
    public void SurrenderOrTheEntryOffChangesNothingSent(string config)
    {
        TestHost.Start("[PoseSettings]\n" + config + "\n");
        Host.Run("tentacle");
        Host.Run("0.3");
        Assert.True(Host.Agent.AnimatorBody.gameObject.activeSelf);
        AssertSent(PlayerLocomotion.PLOC_State.Stand, InventorySlot.GearStandard);
    }
}
