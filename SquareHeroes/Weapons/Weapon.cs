/*
 * A base weapon entity whose timing, ammo cost and attack animation come from WeaponSettings. Fire
 * starts a cooldown, takes ammo from the holder and plays the attack animation on the holder's
 * clip. Update counts the cooldown down, and CanFire reports when it has run out. SwitchFromWeapon
 * records the time and SwitchToWeapon subtracts the time since then, so the cooldown also runs out
 * while the weapon is put away. Holder must be set before Initialize and before Fire, because both
 * use it directly.
 */
using System;
using System.Linq;
using Velrovia;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Velrovia.Entities;
using SquareHeroes.Entities;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Weapons
{
    public class Weapon : Entity
    {
        public WeaponSettings Settings;

        double switchAwayTime;
        /// <summary>
        /// Seconds until the weapon may fire again; Update can leave it slightly below zero, by at
        /// most one frame's dt.
        /// </summary>
        protected float attackCooldown = 0;
        public Player Holder;
        Velrovia.Anim.ClipAnim AttackAnim;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<WeaponSettings>(settings);
        }

        public int LootCost
        {
            get
            {
                return Settings.LootCost;
            }
        }
        public string WeaponAnim
        {
            get
            {
                return Settings.WeaponAnim;
            }
        }
        public bool IsMelee
        {
            get { return Settings.WeaponSlot == WeaponSlot.Melee; }
        }
        public int AmmoCost
        {
            get
            {
                return Settings.AmmoCost;
            }
        }
        public virtual bool CanFire
        {
            get
            {
                return attackCooldown <= 0;
            }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            if(!string.IsNullOrEmpty(Settings.AttackAnim))
            {
                 // The attack animation is looked up in the holder's animation set, so Holder must
                 // not be null here whenever AttackAnim is set.
                 AttackAnim = Holder.ClipInstance.Clip.AnimSet[Settings.AttackAnim];
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (attackCooldown > 0)
            {
                attackCooldown -= dt;
            }
        }

        public virtual void Fire()
        {
            // Fire does not check CanFire itself; ammo goes through the Ammo.Amount setter, so it
            // stops at zero instead of going negative.
            attackCooldown = Settings.FireDelay;
            Holder.Ammo.Amount -= Settings.AmmoCost;

            if (AttackAnim != null)
            {
                Holder.ClipInstance.Play(AttackAnim);
            }
        }

        /// <summary>
        /// The base overloads ignore their extra arguments and fall back to plain Fire; subclasses
        /// can override them to use muzzle position and timing.
        /// </summary>
        public virtual void Fire(float tempVelocityMultiplier, float secondsBehind)
        {
            Fire();
        }

        public virtual void Fire(float tempVelocityMultiplier, float secondsBehind, Vector2 muzzlePos, Vector2 playerV)
        {
            Fire();
        }

        public virtual void SwitchToWeapon()
        {
            // With cooldown 0.5, switched away at 10.0 and back at 10.3, it leaves 0.2; back at
            // 11.0, it leaves 0.
            float elapsed = (float)(parentScreen.TotalTime - switchAwayTime);
            attackCooldown = Math.Max(0, attackCooldown - elapsed);
        }

        public virtual void SwitchFromWeapon()
        {
            switchAwayTime = parentScreen.TotalTime;
        }

        public static WeaponSlot GetWeaponSlotFromType(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.BagHealth:
                case WeaponType.BagAmmo:
                case WeaponType.BagMachine:
                case WeaponType.BagNuke:
                    return WeaponSlot.Special;

                case WeaponType.RocketLauncher:
                case WeaponType.GrenadeLauncher:
                case WeaponType.StickyBomb:
                case WeaponType.Molotov:
                case WeaponType.ProximityMine:
                case WeaponType.BombLauncher:
                    return WeaponSlot.Explosive;

                case WeaponType.Shotgun:
                case WeaponType.Harpoon:
                case WeaponType.Laser:
                case WeaponType.FlameThrower:
                    return WeaponSlot.Heavy;

                case WeaponType.Pistol:
                case WeaponType.DoubleShot:
                case WeaponType.TripleShot:
                case WeaponType.Crossbow:
                    return WeaponSlot.Light;

                // Any weapon type not listed above, including new ones, falls into the melee slot.
                default:
                    return WeaponSlot.Melee;
            }
        }
    }
}
