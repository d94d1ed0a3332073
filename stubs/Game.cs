// Stand-in for the game's own assembly: the GUI manager, the player agent with its third-person
// body, its local damage receiver and its network sync. The stand-in network keeps what the other
// players last received.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum InventorySlot { None, GearStandard }

public class GuiManager : MonoBehaviour
{
    public GuiManager(IntPtr ptr) : base(ptr) { }
}

namespace Player
{
    public class PlayerLocomotion
    {
        public enum PLOC_State { Stand, OnTerminal }
    }

    public class PlayerInventoryBase
    {
        public InventorySlot WieldedSlot;
    }

    public class PlayerAgent : MonoBehaviour
    {
        public PlayerAgent(IntPtr ptr) : base(ptr) { }

        public bool IsLocallyOwned;
        // The Animator of the player's third-person body.
        public Animator AnimatorBody;
        public PlayerSync Sync;
        public PlayerInventoryBase Inventory = new PlayerInventoryBase();
        // Stands for the game's locomotion: the state the player is really in.
        public PlayerLocomotion.PLOC_State LocomotionState;
    }

    public class Dam_PlayerDamageBase : MonoBehaviour
    {
        public Dam_PlayerDamageBase(IntPtr ptr) : base(ptr) { }

        public PlayerAgent Owner;
        public float Health = 25f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnIncomingDamage(float damage) => Health -= damage;
    }

    public class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
    {
        public Dam_PlayerDamageLocal(IntPtr ptr) : base(ptr) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveTentacleAttackDamage(float damage) => OnIncomingDamage(damage);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveShooterProjectileDamage(float damage) => OnIncomingDamage(damage);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveMeleeDamage(float damage) => OnIncomingDamage(damage);
        // A teammate's bullets or a sentry's.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveBulletDamage(float damage) => OnIncomingDamage(damage);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveFallDamage(float damage) => OnIncomingDamage(damage);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveExplosionDamage(float damage) => OnIncomingDamage(damage);
    }

    /// <summary>Each frame sends the locomotion state, and the wielded slot when it changes.</summary>
    public class PlayerSync : MonoBehaviour
    {
        public PlayerSync(IntPtr ptr) : base(ptr) { }

        // What the other players last received.
        public PlayerLocomotion.PLOC_State ReceivedState;
        public InventorySlot ReceivedSlot;
        private InventorySlot? sentSlot;

        public void Update()
        {
            var agent = GetComponent<PlayerAgent>();
            SendLocomotion(agent.LocomotionState);
            if (sentSlot != agent.Inventory.WieldedSlot)
            {
                sentSlot = agent.Inventory.WieldedSlot;
                WantsToWieldSlot(agent.Inventory.WieldedSlot);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendLocomotion(PlayerLocomotion.PLOC_State state) => ReceivedState = state;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WantsToWieldSlot(InventorySlot slot) => ReceivedSlot = slot;
    }
}
