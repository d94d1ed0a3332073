/*
 * Checks the hit freeze end to end through Host.Run. Each test restarts the host with
 * TestHost.Start, writing a config file first when one is given. It then feeds damage calls and
 * elapsed seconds, and reads Plugin.Controller's IsHit and IsFreezing along with the body, the GUI
 * and the arm directions. Time adds up across Run calls, so each assertion depends on every step
 * before it in the same test.
 */
using HitToTPoseMod;
using UnityEngine;
using Xunit;

public class HitTests
{
    /// <summary>
    /// Only the final IsHit is returned, so the states between the steps go unchecked.
    /// </summary>
    private static bool IsHitAfter(params string[] steps)
    {
        foreach (var step in steps) Host.Run(step);
        return Plugin.Controller.IsHit;
    }

    [Fact]
    public void AHitFreezesThePlayerInThePoseThenRestoresAll()
    {
        TestHost.Start();
        var body = Host.Agent.AnimatorBody.gameObject;

        Host.Run("tentacle");
        Host.Run("0.1");
        Assert.False(Plugin.Controller.IsFreezing);
        Assert.False(body.activeSelf);

        Host.Run("0.1");
        Assert.True(Plugin.Controller.IsFreezing);
        Assert.True(body.activeSelf);
        Assert.False(Host.Gui.enabled);
        TestHost.AssertDirection(new Vector3(-1f, 0.15f, 0f), Host.Direction(Host.LeftArm, 1));
        TestHost.AssertDirection(new Vector3(0f, 1f, 0.08f), Host.Direction(Host.RightArm, 2));

        Host.Run("0.5");
        Assert.False(Plugin.Controller.IsHit);
        Assert.False(body.activeSelf);
        Assert.True(Host.Gui.enabled);
    }

    [Theory]
    [InlineData("", "shooter", false)]
    [InlineData("TriggerOnTentacle = false", "tentacle", false)]
    [InlineData("TriggerOnAllDamage = true\nTriggerOnEnemyMelee = false", "melee", true)]
    public void TheDamageSwitchesChooseWhatFreezes(string triggers, string damage, bool freezes)
    {
        TestHost.Start("[DamageTriggers]\n" + triggers + "\n");
        Assert.Equal(freezes, IsHitAfter(damage));
    }

    [Fact]
    public void HitsAreIgnoredDuringAFreezeAndItsCooldown()
    {
        TestHost.Start();
        // The first melee at time 0 still counts as a hit at 0.6 seconds, while the second melee
        // at 0.3 lands inside the freeze.
        Assert.True(IsHitAfter("melee", "0.3", "melee", "0.3"));
        // The second hit did not restart the freeze, which ends on time.
        Assert.False(IsHitAfter("0.1"));
        Assert.False(IsHitAfter("melee"));
        Assert.True(IsHitAfter("5", "melee", "0.1"));
        // Each hit waits the full confirmation again.
        Assert.False(Plugin.Controller.IsFreezing);
    }
}
