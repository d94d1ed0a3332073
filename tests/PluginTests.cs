/*
 * Tests config loading, the F4 hotkey and the two poses, and holds TestHost, the start-up that
 * every test file shares. TestHost.Start moves into a new temporary directory, so the relative
 * config path begins empty. It writes any given config there before Host.Start creates the
 * plug-in. It also removes every Harmony patch made under the plug-in's id, so patches from an
 * earlier test in this process are gone before Load runs again. The pose tests compare bone
 * directions, taken from world positions, with expected vectors that are normalized first.
 */
using System.IO;
using HarmonyLib;
using HitToTPoseMod;
using UnityEngine;
using Xunit;

// The plug-in's config and patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestHost
{
    /// <summary>
    /// Relative to the working directory that Start sets; it is the path the BasePlugin stub builds
    /// from the plug-in's GUID.
    /// </summary>
    public const string ConfigPath = "BepInEx/config/com.gtfo.hittotpose.cfg";

    /// <summary>Starts the host in a fresh working directory, with the user's config file if given.</summary>
    public static void Start(string config = null)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        new Harmony("tests").UnpatchAll("com.gtfo.hittotpose");
        Host.Start();
    }

    public static void AssertDirection(Vector3 expected, Vector3 actual)
    {
        // Passes when the normalized expectation and the actual direction differ by less than
        // 0.001 in length (1e-6 squared). The actual value is compared as it is, so it must
        // already be unit length, as Host.Direction returns it.
        Assert.True((expected.normalized - actual).sqrMagnitude < 1e-6f, $"expected {expected.normalized}, got {actual}");
    }
}

public class PluginTests
{
    [Fact]
    public void LoadWritesAllEntriesAndReadsTheUsersValues()
    {
        TestHost.Start("[PoseSettings]\nFreezeDuration = 1.5\n");

        string file = File.ReadAllText(TestHost.ConfigPath);
        // Load must write every entry, defaults included, while the one value in the user's file,
        // FreezeDuration 1.5, replaces its default.
        foreach (var entry in new[] { "PoseType = Surrender", "FreezeDuration = 1.5", "CooldownDuration = 5", "SurrenderPalmTwistAngle = 90",
            "TriggerOnTentacle = True", "TriggerOnShooterProjectile = False", "TriggerOnEnemyMelee = True", "EnableFriendlyFireTrigger = True",
            "TriggerOnAllDamage = False", "SyncStandPoseToVanillaClients = True", "EnableF4TogglePose = True" })
        {
            Assert.Contains(entry, file);
        }
        Assert.Equal(1.5f, Plugin.ConfigFreezeDuration.Value);
        Assert.Equal(HideFlags.HideAndDontSave, Plugin.Controller.gameObject.hideFlags);
    }

    [Fact]
    public void F4FlipsThePoseAndSavesIt()
    {
        TestHost.Start();
        Host.Run("F4");
        Assert.Equal(HitPoseType.Stand, Plugin.ConfigPoseType.Value);
        Assert.Contains("PoseType = Stand", File.ReadAllText(TestHost.ConfigPath));
        Host.Run("F4");
        Assert.Equal(HitPoseType.Surrender, Plugin.ConfigPoseType.Value);

        TestHost.Start("[Hotkeys]\nEnableF4TogglePose = false\n");
        Host.Run("F4");
        Assert.Equal(HitPoseType.Surrender, Plugin.ConfigPoseType.Value);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SurrenderRaisesTheArmsThroughTheHumanoidMapOrTheNameScan(bool humanoid)
    {
        TestHost.Start();
        var body = Host.Agent.AnimatorBody;
        // Emptying the map makes GetBoneTransform find nothing, so the pose must reach the same
        // expected directions without the humanoid map.
        if (!humanoid) body.HumanBones.Clear();

        PoseHelper.ApplySurrenderPose(body.gameObject, body);

        TestHost.AssertDirection(new Vector3(-1f, 0.15f, 0f), Host.Direction(Host.LeftArm, 1));
        TestHost.AssertDirection(new Vector3(0f, 1f, 0.08f), Host.Direction(Host.LeftArm, 2));
        TestHost.AssertDirection(new Vector3(1f, 0.15f, 0f), Host.Direction(Host.RightArm, 1));
        TestHost.AssertDirection(new Vector3(0f, 1f, 0.08f), Host.Direction(Host.RightArm, 2));
    }

    [Fact]
    public void StandLeavesTheBones()
    {
        TestHost.Start();
        Host.Run("F4");
        var body = Host.Agent.AnimatorBody;

        // After one F4 the configured pose is Stand, so the arms must keep pointing straight down
        // as Host built them.
        PoseHelper.ApplyConfiguredPose(body.gameObject, body);

        TestHost.AssertDirection(new Vector3(0f, -1f, 0f), Host.Direction(Host.LeftArm, 1));
        TestHost.AssertDirection(new Vector3(0f, -1f, 0f), Host.Direction(Host.RightArm, 2));
    }
}
