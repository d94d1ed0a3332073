// The start: plays the host's part for the plug-in, the loader's (creates Plugin and calls Load),
// the engine's (frames at 60 per second) and the game's (one local player), then runs the steps
// given as arguments and prints one line after each.
using System;
using HitToTPoseMod;
using Player;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// One engine frame at 60 per second; Run turns a number of seconds into whole frames of this
    /// length.
    /// </summary>
    public const float FrameTime = 1f / 60f;
    public static PlayerAgent Agent;
    public static Dam_PlayerDamageLocal Damage;
    public static GuiManager Gui;
    // Shoulder, upper arm, forearm and hand on each side.
    public static Transform[] LeftArm, RightArm;

    public static void Main(string[] args)
    {
        // Start must run first, because Run reads Damage, Agent and Plugin.Controller, and those
        // exist only after it.
        Start();
        foreach (var step in args) Console.WriteLine(Run(step));
    }

    public static void Start()
    {
        // Reset empties GameObject.All before the plug-in loads, so objects left from an earlier
        // start, as in the tests, are not stepped again.
        EngineLoop.Reset();
        new Plugin().Load();

        Gui = new GameObject("GuiManager").AddComponent<GuiManager>();
        var player = new GameObject("PlayerAgent");
        Agent = player.AddComponent<PlayerAgent>();
        Agent.IsLocallyOwned = true;
        // GearStandard is the slot that SyncTests expect to be sent again once a Stand freeze
        // ends.
        Agent.Inventory.WieldedSlot = InventorySlot.GearStandard;
        Agent.Sync = player.AddComponent<PlayerSync>();
        Damage = player.AddComponent<Dam_PlayerDamageLocal>();
        Damage.Owner = Agent;

        // The third-person body, hidden as in first person, its animator holding both arms hanging down.
        var body = new GameObject("ThirdPersonBody");
        body.transform.SetParent(player.transform);
        Agent.AnimatorBody = body.AddComponent<Animator>();
        var chest = Bone("Chest", body.transform, 0f, 1.4f);
        LeftArm = Arm("L", chest, -1f, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand);
        RightArm = Arm("R", chest, 1f, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand);
        body.SetActive(false);

        // One frame runs before any step, so the animator has written its clip and every behaviour
        // has had one Update and LateUpdate before Run begins.
        EngineLoop.Step(FrameTime);
    }

    private static Transform Bone(string name, Transform parent, float x, float y)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent);
        bone.localPosition = new Vector3(x, y, 0f);
        return bone;
    }

    /// <summary>
    /// Builds the arm as a chain of parent bones, mirrored by sign (-1 on the left): the shoulder
    /// sits 0.15 out from the chest, the upper arm 0.1 further out, the forearm 0.3 below it and
    /// the hand 0.25 below that. Only the last three are mapped as humanoid bones, in the order
    /// passed. The clip resets each of them to identity in every frame's animation pass, before
    /// LateUpdate. So Direction(arm, 1) starts as (0, -0.3, 0) normalized, which is (0, -1, 0).
    /// </summary>
    private static Transform[] Arm(string side, Transform chest, float sign, params HumanBodyBones[] humanBones)
    {
        var shoulder = Bone("Shoulder_" + side, chest, sign * 0.15f, 0f);
        var upper = Bone("UpperArm_" + side, shoulder, sign * 0.1f, 0f);
        var fore = Bone("ForeArm_" + side, upper, 0f, -0.3f);
        var hand = Bone("Hand_" + side, fore, 0f, -0.25f);
        var arm = new[] { shoulder, upper, fore, hand };
        for (int i = 0; i < 3; i++)
        {
            Agent.AnimatorBody.HumanBones[humanBones[i]] = arm[i + 1];
            Agent.AnimatorBody.Clip[arm[i + 1]] = Quaternion.identity;
        }
        return arm;
    }

    public static string Run(string step)
    {
        switch (step)
        {
            // A damage step only calls the damage method with 1 and advances no time.
            case "tentacle": Damage.ReceiveTentacleAttackDamage(1f); break;
            case "shooter": Damage.ReceiveShooterProjectileDamage(1f); break;
            case "melee": Damage.ReceiveMeleeDamage(1f); break;
            case "bullet": Damage.ReceiveBulletDamage(1f); break;
            case "fall": Damage.ReceiveFallDamage(1f); break;
            case "explosion": Damage.ReceiveExplosionDamage(1f); break;
            case "F4":
                // The press takes effect in the one frame that follows, so F4 is down in exactly
                // that frame.
                Input.Press(KeyCode.F4);
                EngineLoop.Step(FrameTime);
                break;
            default:
                // Any other step is a number of seconds, parsed in the invariant culture: 0.1
                // becomes round(0.1 × 60) = 6 frames. Text that is not a number makes float.Parse
                // throw.
                int frames = (int)Math.Round(float.Parse(step, System.Globalization.CultureInfo.InvariantCulture) / FrameTime);
                for (int i = 0; i < frames; i++) EngineLoop.Step(FrameTime);
                break;
        }
        var c = Plugin.Controller;
        return $"{step}: IsHit={c.IsHit} IsFreezing={c.IsFreezing} body={(Agent.AnimatorBody.gameObject.activeSelf ? "shown" : "hidden")} " +
            $"gui={(Gui.enabled ? "enabled" : "disabled")} pose={Plugin.ConfigPoseType.Value} " +
            $"L.upper={Direction(LeftArm, 1)} L.fore={Direction(LeftArm, 2)} R.upper={Direction(RightArm, 1)} R.fore={Direction(RightArm, 2)} " +
            $"sent={Agent.Sync.ReceivedState}/{Agent.Sync.ReceivedSlot}";
    }

    /// <summary>Where the arm's bone at index points: toward the next bone.</summary>
    public static Vector3 Direction(Transform[] arm, int index) => (arm[index + 1].position - arm[index].position).normalized;
}
