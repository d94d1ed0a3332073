/*
 * Freezes the player's third-person model in a chosen pose for a short time after a hit, then puts
 * it back and starts a cooldown. Plugin.Load binds the config entries, registers
 * ThirdPersonFreezeController with the IL2CPP runtime, puts one instance on a hidden object that
 * survives scene loads, and applies the assembly's Harmony patches. The controller's public fields
 * (IsHit, ModelRoot, PlayerAnimator, WasModelActive) are set from outside. Each LateUpdate, once
 * IsHit has held for 0.15 s, it disables the GuiManager and has PoseHelper pose the arms every
 * frame until the duration runs out. PoseHelper finds the arm bones through the humanoid avatar or
 * by name and turns them toward fixed world directions.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Player;

namespace HitToTPoseMod
{
    // --- 定身姿态类型枚举定义 ---
    public enum HitPoseType
    {
        /// <summary>
        /// Any value other than Stand is handled as Surrender by PoseHelper.ApplyConfiguredPose.
        /// </summary>
        Surrender = 0, // 双手高举投降姿态
        Stand = 1      // 立正 A-Pose 姿态
    }

    // --- 定身平滑驱动器 ---
    public class ThirdPersonFreezeController : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected types need this pointer constructor so the runtime can wrap native
        /// instances.
        /// </summary>
        public ThirdPersonFreezeController(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Seconds the pose has been held in the current freeze; compared against FreezeDuration.
        /// </summary>
        public float Elapsed;
        public Animator PlayerAnimator;
        public GameObject ModelRoot;

        /// <summary>
        /// Set once IsHit has lasted 0.15 s. The end of a freeze does not clear it or
        /// HitConfirmTimer, so a later hit skips the delay unless ResetState runs.
        /// </summary>
        public bool IsHitConfirmed;
        public float HitConfirmTimer;
        public bool IsTakingControl;
        /// <summary>
        /// The model's active state to return to whenever the controller is not posing it; this
        /// class never writes it.
        /// </summary>
        public bool WasModelActive;
        /// <summary>
        /// True from the first posed frame until the freeze ends; it guards the one-time setup in
        /// LateUpdate.
        /// </summary>
        public bool IsFreezing;
        /// <summary>
        /// Components this controller switched off, kept so that the same list can switch them back
        /// on.
        /// </summary>
        public List<Behaviour> DisabledBehaviours = new List<Behaviour>();
        public bool IsHit;
        // Hits are ignored until this time, which the end of a freeze sets.
        public float CooldownEndTime;

        public void SetHitState(bool hit)
        {
            IsHit = hit;
        }

        /// <summary>
        /// Undoes a freeze at any stage and drops the model and animator references, so they must
        /// be assigned again before the next hit can pose anything. WasModelActive and
        /// CooldownEndTime are kept.
        /// </summary>
        public void ResetState()
        {
            if (ModelRoot != null && ModelRoot.activeSelf != WasModelActive)
            {
                ModelRoot.SetActive(WasModelActive);
            }

            // Null entries are skipped because a listed component may have been destroyed since it
            // was disabled.
            foreach (var comp in DisabledBehaviours)
            {
                if (comp != null)
                {
                    comp.enabled = true;
                }
            }
            DisabledBehaviours.Clear();

            Elapsed = 0f;
            IsHit = false;
            IsFreezing = false;
            IsHitConfirmed = false;
            HitConfirmTimer = 0f;
            IsTakingControl = false;
            PlayerAnimator = null;
            ModelRoot = null;
        }

        // LateUpdate runs after the animation pass, so the pose set here is not overwritten.
        public void LateUpdate()
        {
            // The hotkey is checked before the hit logic, so it works whether or not a freeze is
            // running. A missing toggle entry counts as enabled.
            if (Input.GetKeyDown(KeyCode.F4))
            {
                bool enableToggle = Plugin.ConfigEnableToggleKey != null ? Plugin.ConfigEnableToggleKey.Value : true;
                if (enableToggle && Plugin.ConfigPoseType != null)
                {
                    // The new value goes into the ConfigEntry, so the next posed frame already
                    // uses it and BepInEx may save it to the config file.
                    if (Plugin.ConfigPoseType.Value == HitPoseType.Surrender)
                    {
                        Plugin.ConfigPoseType.Value = HitPoseType.Stand;
                        Plugin.Logger.LogInfo("[HitToTPose] 实时切换为：立正姿态 (A-Pose)");
                    }
                    else
                    {
                        Plugin.ConfigPoseType.Value = HitPoseType.Surrender;
                        Plugin.Logger.LogInfo("[HitToTPose] 实时切换为：投降高举姿态 (Surrender)");
                    }
                }
            }

            // When no hit is active, this branch puts back the model state and any disabled
            // components every frame and returns. DisabledBehaviours is not cleared here; the next
            // freeze clears it at setup.
            if (!IsHit)
            {
                if (ModelRoot != null && ModelRoot.activeSelf != WasModelActive)
                {
                    ModelRoot.SetActive(WasModelActive);
                }

                if (IsFreezing)
                {
                    foreach (var comp in DisabledBehaviours)
                    {
                        if (comp != null)
                        {
                            comp.enabled = true;
                        }
                    }
                    IsFreezing = false;
                }
                IsTakingControl = false;
                return;
            }

            // Confirmation delay: at 60 fps, 0.15 s takes about nine or ten frames of IsHit
            // staying true. Until then the model keeps its normal state.
            if (!IsHitConfirmed)
            {
                HitConfirmTimer += Time.deltaTime;
                if (HitConfirmTimer >= 0.15f)
                {
                    IsHitConfirmed = true;
                }
                else
                {
                    if (ModelRoot != null && ModelRoot.activeSelf != WasModelActive)
                    {
                        ModelRoot.SetActive(WasModelActive);
                    }
                    IsTakingControl = false;
                    return;
                }
            }

            // A duration of 0 or less never reaches the end branch below, so the freeze lasts
            // until IsHit is cleared from outside.
            float duration = Plugin.ConfigFreezeDuration != null ? Plugin.ConfigFreezeDuration.Value : 0.5f;

            // One-time setup on the first confirmed frame of a freeze.
            if (!IsFreezing)
            {
                if (ModelRoot != null)
                {
                    // The model is forced active so its bones can be posed and shown even if it is
                    // normally hidden.
                    ModelRoot.SetActive(true);
                }

                // Animators are turned on so the Stand pose, which sets no bones, still shows the
                // animator's own pose. The empty catch keeps a failure here from stopping the
                // freeze.
                try
                {
                    if (PlayerAnimator != null)
                    {
                        PlayerAnimator.enabled = true;
                    }
                    if (ModelRoot != null)
                    {
                        foreach (var anim in ModelRoot.GetComponentsInChildren<Animator>(true))
                        {
                            if (anim != null) anim.enabled = true;
                        }
                    }
                }
                catch
                {
                }

                // Clearing first means this list holds only the components disabled for this
                // freeze.
                DisabledBehaviours.Clear();
                try
                {
                    // Only the first GuiManager found is disabled and recorded. A failed lookup
                    // leaves the list empty and the freeze goes on.
                    GuiManager guiMgrComp = UnityEngine.Object.FindObjectOfType<GuiManager>();
                    if (guiMgrComp != null)
                    {
                        guiMgrComp.enabled = false;
                        DisabledBehaviours.Add(guiMgrComp);
                    }
                }
                catch
                {
                }

                IsFreezing = true;
            }

            // Example with duration 0.5 and 60 fps: Elapsed grows by about 0.0167 per frame, so
            // about 30 frames get posed and the next one runs the end branch.
            if (duration <= 0f || Elapsed < duration)
            {
                if (ModelRoot != null)
                {
                    // Set active again every frame, in case something else deactivated the model
                    // during the freeze.
                    ModelRoot.SetActive(true);
                    PoseHelper.ApplyConfiguredPose(ModelRoot, PlayerAnimator);
                }
                Elapsed += Time.deltaTime;
                IsTakingControl = true;
            }
            else
            {
                // End of the freeze: the model goes back to WasModelActive, the state is cleared,
                // the cooldown starts at Time.time + CooldownDuration (5 s if the entry is
                // missing), and the disabled components are turned back on.
                if (ModelRoot != null)
                {
                    ModelRoot.SetActive(WasModelActive);
                }

                Elapsed = 0f;
                IsHit = false;
                IsFreezing = false;
                IsTakingControl = false;
                CooldownEndTime = Time.time + (Plugin.ConfigCooldownDuration != null ? Plugin.ConfigCooldownDuration.Value : 5.0f);

                foreach (var comp in DisabledBehaviours)
                {
                    if (comp != null)
                    {
                        comp.enabled = true;
                    }
                }
                DisabledBehaviours.Clear();
            }
        }
    }

    // --- 插件入口与 Config 配置管理 ---
    [BepInPlugin("com.gtfo.hittotpose", "Hit To TPose", "1.3.5")]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Set in Load from the plugin's own log source; the controller writes through it.
        /// </summary>
        public static ManualLogSource Logger;
        // FindObjectOfType skips HideAndDontSave objects, so the controller is kept here.
        public static ThirdPersonFreezeController Controller;

        /// <summary>
        /// These entries are bound in Load. The controller and PoseHelper check them for null and
        /// fall back to the same defaults.
        /// </summary>
        public static ConfigEntry<HitPoseType> ConfigPoseType;
        public static ConfigEntry<float> ConfigFreezeDuration;
        public static ConfigEntry<float> ConfigCooldownDuration;
        public static ConfigEntry<float> ConfigPalmTwistAngle;
        public static ConfigEntry<bool> ConfigEnableToggleKey;
        public static ConfigEntry<bool> ConfigSyncStandToVanillaClients;
        
        // 受击源功能开关整合
        public static ConfigEntry<bool> ConfigTriggerTentacle;
        public static ConfigEntry<bool> ConfigTriggerShooter;
        public static ConfigEntry<bool> ConfigTriggerEnemyMelee;
        public static ConfigEntry<bool> ConfigTriggerFriendlyFire;
        public static ConfigEntry<bool> ConfigTriggerAllDamage;

        /// <summary>
        /// Binds all config entries before the controller exists, so LateUpdate and PoseHelper can
        /// read them from the first frame.
        /// </summary>
        public override void Load()
        {
            Logger = this.Log;

            ConfigPoseType = Config.Bind(
                "PoseSettings", 
                "PoseType", 
                HitPoseType.Surrender, 
                "挨打时的姿势选择：\nSurrender = 双手高举投降姿势（默认）\nStand = 立正姿势（A-Pose）"
            );

            ConfigFreezeDuration = Config.Bind(
                "PoseSettings",
                "FreezeDuration",
                0.5f,
                "挨打后触发第三人称定身与缴械的持续时间（秒）"
            );

            // 0 makes CooldownEndTime equal the time the freeze ended.
            ConfigCooldownDuration = Config.Bind(
                "PoseSettings",
                "CooldownDuration",
                5.0f,
                "定身结束后的内置冷却免控时间（秒），防止被怪群围殴时无限罚站控到死（设为 0 则无冷却）"
            );

            // Used as-is for the left arm and negated for the right, so both palms turn in
            // mirrored directions.
            ConfigPalmTwistAngle = Config.Bind(
                "PoseSettings",
                "SurrenderPalmTwistAngle",
                90.0f,
                "投降姿势下手掌绕手臂轴线的旋转角度（默认 90 度使手心朝正前方）"
            );

            // -------------------------------------------------------------
            // 受击源触发条件开关
            // -------------------------------------------------------------

            ConfigTriggerTentacle = Config.Bind(
                "DamageTriggers",
                "TriggerOnTentacle",
                true,
                "【怪物舌头/触手】被怪物的舌头/触手攻击命中时是否触发（默认开启）"
            );

            ConfigTriggerShooter = Config.Bind(
                "DamageTriggers",
                "TriggerOnShooterProjectile",
                false,
                "【远程怪飞弹】被远程怪（Shooter等）发射的飞弹命中时是否触发（默认开启）"
            );

            ConfigTriggerEnemyMelee = Config.Bind(
                "DamageTriggers",
                "TriggerOnEnemyMelee",
                true,
                "【敌人近战】被敌人近身抓挠/挥击命中时是否触发（默认开启）"
            );

            ConfigTriggerFriendlyFire = Config.Bind(
                "DamageTriggers",
                "EnableFriendlyFireTrigger",
                true,
                "【队友友伤】被队友枪械子弹或哨戒炮误伤时是否触发（默认开启）"
            );

            ConfigTriggerAllDamage = Config.Bind(
                "DamageTriggers",
                "TriggerOnAllDamage",
                false,
                "【所有伤害（非默认）】受到任何伤害（包含高处摔落、地雷爆炸、毒气等一切扣血）均触发（默认关闭，开启后将无视上方单项过滤）"
            );

            // Bound here but not read by the code in this file.
            ConfigSyncStandToVanillaClients = Config.Bind(
                "NetworkSync",
                "SyncStandPoseToVanillaClients",
                true,
                "是否通过伪造原版网络状态包（OnTerminal 敲终端直立姿态 + 隐藏手中武器），让未安装本 Mod 的客机也能看到你卸下端枪架势原地立正定身"
            );

            ConfigEnableToggleKey = Config.Bind(
                "Hotkeys",
                "EnableF4TogglePose",
                true,
                "是否允许在游戏内按 F4 键快捷切换【投降/立正】姿势"
            );

            // 底层类型注入
            ClassInjector.RegisterTypeInIl2Cpp<ThirdPersonFreezeController>();

            // DontDestroyOnLoad plus HideAndDontSave keep the one controller alive across scene
            // loads and out of the hierarchy. Because of that, it is reached through the static
            // field.
            GameObject go = new GameObject("HitToTPoseController");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            Controller = go.AddComponent<ThirdPersonFreezeController>();

            var harmony = new Harmony("com.gtfo.hittotpose");
            // PatchAll applies every Harmony patch class in this assembly.
            harmony.PatchAll();

            Plugin.Logger.LogInfo($"[HitToTPose 1.3.5] 加载成功！当前姿势: {ConfigPoseType.Value}, 定身时长: {ConfigFreezeDuration.Value}s, 免控冷却: {ConfigCooldownDuration.Value}s");
        }
    }

    // --- 静态姿态通用集中驱动器 ---
    public static class PoseHelper
    {
        /// <summary>
        /// Does nothing for a null model. Stand leaves the bones as the animator set them; any
        /// other value applies the surrender arms.
        /// </summary>
        public static void ApplyConfiguredPose(GameObject modelRoot, Animator anim = null)
        {
            if (modelRoot == null) return;

            if (Plugin.ConfigPoseType != null && Plugin.ConfigPoseType.Value == HitPoseType.Stand)
            {
                // A-Pose 默认立正状态，保留动画控制器默认骨骼即可，无需手动修改骨骼旋转
            }
            else
            {
                ApplySurrenderPose(modelRoot, anim);
            }
        }

        public static void ApplySurrenderPose(GameObject modelRoot, Animator anim = null)
        {
            if (modelRoot == null) return;
            // Falls back to an Animator on the root object itself, not on its children.
            if (anim == null) anim = modelRoot.GetComponent<Animator>();

            Transform leftUpperArm = null;
            Transform leftLowerArm = null;
            Transform leftHand = null;
            Transform rightUpperArm = null;
            Transform rightLowerArm = null;
            Transform rightHand = null;

            // 优先通过原生 Mecanim HumanBodyBones 精确获取双手骨骼！
            if (anim != null && anim.isHuman)
            {
                // Humanoid lookup comes first. The empty catch leaves bones null so the name scan
                // below can take over.
                try
                {
                    leftUpperArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                    leftLowerArm = anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                    leftHand     = anim.GetBoneTransform(HumanBodyBones.LeftHand);
                    rightUpperArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                    rightLowerArm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                    rightHand     = anim.GetBoneTransform(HumanBodyBones.RightHand);
                }
                catch
                {
                }
            }

            // 若 Mecanim 骨骼映射缺失（如自定义动作或部分怪物），回退至骨骼名称罗列扫描法
            if (leftUpperArm == null || rightUpperArm == null || leftLowerArm == null || rightLowerArm == null)
            {
                // Runs when any of the four arm bones is missing. It fills only the null slots, so
                // bones already found are kept. Each transform fills at most one slot, and the
                // first matching transform in the returned order wins.
                foreach (var t in modelRoot.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || string.IsNullOrEmpty(t.name)) continue;
                    string name = t.name.ToLowerInvariant();

                    // 过滤模型网格、VFX特效、IK骨架，精细匹配左右手骨骼
                    if (name.Contains("mesh") || name.Contains("vfx") || name.Contains("ik")) continue;

                    // The words left and right outweigh the short markers. A name that carries both
                    // is treated as left.
                    bool isLeft = name.Contains("left") || (!name.Contains("right") && (name.Contains("l_") || name.Contains("_l") || name.Contains(".l")));
                    // Example: "hand_r" has no left marker, so it counts as right through "_r".
                    // "lowerarm_r" fails the upper-arm test because it contains "low" and fills
                    // the right forearm.
                    bool isRight = name.Contains("right") || name.Contains("r_") || name.Contains("_r") || name.Contains(".r");

                    if (isLeft)
                    {
                        // The upper-arm test comes first. A plain "arm" counts only when neither
                        // "fore" nor "low" appears, so forearms fall through to the next test.
                        if (leftUpperArm == null && (name.Contains("upperarm") || name.Contains("uparm") || (name.Contains("arm") && !name.Contains("fore") && !name.Contains("low")))) leftUpperArm = t;
                        else if (leftLowerArm == null && (name.Contains("forearm") || name.Contains("lowerarm") || name.Contains("loarm") || name.Contains("elbow"))) leftLowerArm = t;
                        else if (leftHand == null && (name.Contains("hand") || name.Contains("wrist"))) leftHand = t;
                    }
                    else if (isRight)
                    {
                        if (rightUpperArm == null && (name.Contains("upperarm") || name.Contains("uparm") || (name.Contains("arm") && !name.Contains("fore") && !name.Contains("low")))) rightUpperArm = t;
                        else if (rightLowerArm == null && (name.Contains("forearm") || name.Contains("lowerarm") || name.Contains("loarm") || name.Contains("elbow"))) rightLowerArm = t;
                        else if (rightHand == null && (name.Contains("hand") || name.Contains("wrist"))) rightHand = t;
                    }
                }
            }

            // 常规及复杂骨骼层级回退修补补充
            if (leftUpperArm != null && leftLowerArm == null && leftUpperArm.childCount > 0)
            {
                // When names did not find the lower bones, the first child in the chain stands in
                // for them: upper arm, then forearm, then hand.
                leftLowerArm = leftUpperArm.GetChild(0);
            }
            if (leftLowerArm != null && leftHand == null && leftLowerArm.childCount > 0)
            {
                leftHand = leftLowerArm.GetChild(0);
            }
            if (rightUpperArm != null && rightLowerArm == null && rightUpperArm.childCount > 0)
            {
                rightLowerArm = rightUpperArm.GetChild(0);
            }
            if (rightLowerArm != null && rightHand == null && rightLowerArm.childCount > 0)
            {
                rightHand = rightLowerArm.GetChild(0);
            }

            // The targets use the model's own axes, so the pose follows the model's facing.
            Transform modelTransform = modelRoot.transform;
            Vector3 up = modelTransform.up;
            Vector3 right = modelTransform.right;
            Vector3 forward = modelTransform.forward;

            float twistAngle = Plugin.ConfigPalmTwistAngle != null ? Plugin.ConfigPalmTwistAngle.Value : 90.0f;

            // 投降姿势：大臂向上向侧面上抬，小臂向前曲肘呈现 L 字双臂上举
            Vector3 leftUpperDir = (-right + up * 0.15f).normalized;
            // Worked values: the upper-arm target (-right + 0.15 up) normalizes to about 0.989
            // sideways and 0.148 up. The forearm target normalizes to about 0.997 up and 0.080
            // forward, giving an L shape.
            Vector3 leftLowerDir = (up + forward * 0.08f).normalized;

            Vector3 rightUpperDir = (right + up * 0.15f).normalized;
            Vector3 rightLowerDir = (up + forward * 0.08f).normalized;

            BendArmToSurrender(leftUpperArm, leftLowerArm, leftHand, leftUpperDir, leftLowerDir, twistAngle);
            // The right arm gets the mirrored side direction and the negated twist.
            BendArmToSurrender(rightUpperArm, rightLowerArm, rightHand, rightUpperDir, rightLowerDir, -twistAngle);
        }

        /// <summary>
        /// Turns each bone by the world-space rotation that carries its current direction onto the
        /// target. Both arms are posed from scratch every frame, on top of the pose the animator
        /// set that frame.
        /// </summary>
        private static void BendArmToSurrender(Transform upperArm, Transform lowerArm, Transform hand, Vector3 targetUpperDir, Vector3 targetLowerDir, float twistAngle)
        {
            // Without both upper and lower bones there is no segment to aim, so the arm is left
            // alone.
            if (upperArm == null || lowerArm == null) return;

            // The upper arm's direction is taken from shoulder to elbow positions, not from the
            // bone's local axis.
            Vector3 currentUpperDir = lowerArm.position - upperArm.position;
            // Segments shorter than 0.01 units (squared length 0.0001) are skipped so a near-zero
            // vector is never normalized.
            if (currentUpperDir.sqrMagnitude > 0.0001f)
            {
                Quaternion upperRotDelta = Quaternion.FromToRotation(currentUpperDir.normalized, targetUpperDir);
                // Pre-multiplying applies the delta in world space. Child bones move with it,
                // which is why the forearm direction is measured only after this step.
                upperArm.rotation = upperRotDelta * upperArm.rotation;
            }

            // 重新采样计算当前前臂朝向
            Vector3 currentLowerDir = Vector3.zero;
            // The forearm direction uses the hand if one is known, otherwise the forearm's first
            // child. With neither, it stays zero and the forearm is not moved.
            if (hand != null)
            {
                currentLowerDir = hand.position - lowerArm.position;
            }
            else if (lowerArm.childCount > 0)
            {
                currentLowerDir = lowerArm.GetChild(0).position - lowerArm.position;
            }

            if (currentLowerDir.sqrMagnitude > 0.0001f)
            {
                Quaternion lowerRotDelta = Quaternion.FromToRotation(currentLowerDir.normalized, targetLowerDir);
                lowerArm.rotation = lowerRotDelta * lowerArm.rotation;

                // Angles at or below 0.01 degrees in size skip the twist.
                if (Mathf.Abs(twistAngle) > 0.01f)
                {
                    if (hand != null)
                    {
                        // The twist turns about the forearm's target axis. The forearm gets half
                        // the angle, and the hand gets another half on top. If the hand is a child
                        // of the forearm, it inherits the first half, so the hand ends at the full
                        // angle and the forearm at half.
                        Quaternion twist = Quaternion.AngleAxis(twistAngle * 0.5f, targetLowerDir);
                        lowerArm.rotation = twist * lowerArm.rotation;
                        hand.rotation = twist * hand.rotation;
                    }
                    else
                    {
                        // With no hand bone, the forearm alone takes the whole twist angle.
                        Quaternion twist = Quaternion.AngleAxis(twistAngle, targetLowerDir);
                        lowerArm.rotation = twist * lowerArm.rotation;
                    }
                }
            }
        }
    }
}
