using HarmonyLib;
using Player;
using UnityEngine;

namespace HitToTPoseMod
{
    // --- 受击源补丁：本地玩家受击后交给定身驱动器 ---
    [HarmonyPatch]
    public static class DamagePatches
    {
        // The player whose hit started the current or last freeze.
        public static PlayerAgent HitPlayer;

        [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveTentacleAttackDamage)), HarmonyPostfix]
        public static void OnTentacle(Dam_PlayerDamageLocal __instance)
        {
            if (Plugin.ConfigTriggerTentacle.Value) TriggerFreeze(__instance);
        }

        [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveShooterProjectileDamage)), HarmonyPostfix]
        public static void OnShooterProjectile(Dam_PlayerDamageLocal __instance)
        {
            if (Plugin.ConfigTriggerShooter.Value) TriggerFreeze(__instance);
        }

        [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveMeleeDamage)), HarmonyPostfix]
        public static void OnEnemyMelee(Dam_PlayerDamageLocal __instance)
        {
            if (Plugin.ConfigTriggerEnemyMelee.Value) TriggerFreeze(__instance);
        }

        // A teammate's bullets or a sentry's.
        [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage)), HarmonyPostfix]
        public static void OnFriendlyFire(Dam_PlayerDamageLocal __instance)
        {
            if (Plugin.ConfigTriggerFriendlyFire.Value) TriggerFreeze(__instance);
        }

        // Every kind of damage passes here, fall and explosion damage too.
        [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.OnIncomingDamage)), HarmonyPostfix]
        public static void OnAnyDamage(Dam_PlayerDamageBase __instance)
        {
            if (Plugin.ConfigTriggerAllDamage.Value) TriggerFreeze(__instance);
        }

        /// <summary>
        /// Ignored while the controller holds a hit and during the cooldown after a freeze. The
        /// state is reset first, so each hit waits the full confirmation again.
        /// </summary>
        public static void TriggerFreeze(Dam_PlayerDamageBase damage)
        {
            var controller = Plugin.Controller;
            PlayerAgent owner = damage.Owner;
            if (controller == null || owner == null || !owner.IsLocallyOwned) return;
            if (controller.IsHit || Time.time < controller.CooldownEndTime) return;

            controller.ResetState();
            Animator body = owner.AnimatorBody;
            controller.ModelRoot = body.gameObject;
            controller.PlayerAnimator = body;
            controller.WasModelActive = body.gameObject.activeSelf;
            HitPlayer = owner;
            controller.SetHitState(true);
        }
    }

    // --- 原版客机同步：立正定身时发送敲终端直立姿态并隐藏武器 ---
    [HarmonyPatch(typeof(PlayerSync), nameof(PlayerSync.SendLocomotion))]
    public static class StandSyncPatch
    {
        // Whether the other players are being shown the Stand freeze.
        public static bool IsShowingStand;

        /// <summary>
        /// On frames where the controller holds the Stand pose, the other players receive the
        /// terminal stance, and once an empty hand. Afterwards the real state goes out again,
        /// and once the slot really wielded.
        /// </summary>
        public static void Prefix(PlayerSync __instance, ref PlayerLocomotion.PLOC_State state)
        {
            PlayerAgent agent = DamagePatches.HitPlayer;
            if (agent == null || agent.Sync != __instance) return;

            var controller = Plugin.Controller;
            bool showStand = controller != null && controller.IsTakingControl
                && Plugin.ConfigPoseType.Value == HitPoseType.Stand && Plugin.ConfigSyncStandToVanillaClients.Value;
            if (showStand)
            {
                state = PlayerLocomotion.PLOC_State.OnTerminal;
            }
            if (showStand != IsShowingStand)
            {
                IsShowingStand = showStand;
                __instance.WantsToWieldSlot(showStand ? InventorySlot.None : agent.Inventory.WieldedSlot);
            }
        }
    }
}
