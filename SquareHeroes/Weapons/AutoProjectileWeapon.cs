/*
 * Defines a timed weapon that aims and fires on its own at the nearest valid target when its
 * holder is controlled locally. SwitchToWeapon starts the countdown from SecondsActive. Each
 * Update then either expires the weapon through the holder or, when it can fire, caches the muzzle
 * position, picks a target, checks terrain line of sight and fires. GetMuzzlePosition and
 * GetAimDirection read the cached position and target back during Fire. In network games each shot
 * is broadcast so that remote copies replay it through NetworkFire.
 */
using System;
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Resources;
using SquareHeroes.Entities;
using Velrovia.Anim;

namespace SquareHeroes.Weapons
{
    public class AutoProjectileWeaponSettings : ProjectileWeaponSettings
    {
        public float SecondsActive;

        public AutoProjectileWeaponSettings()
        {
            this.EntityClass = "SquareHeroes.Weapons.AutoProjectileWeapon,SquareHeroesTypes";
        }

        /// <summary>
        /// Shots per second come from FireDelay: a delay of 0.25 s shows as 4.00, while damage and
        /// active time are shown with no decimals.
        /// </summary>
        public override string GetStatsText()
        {
            return string.Format(Strings.StatsText_Machine,
                this.ProjectileSettings.ImpactDamage.ToString("f0"),
                (1f / this.FireDelay).ToString("f2"),
                this.SecondsActive.ToString("f0"));
        }
    }

    public class AutoProjectileWeapon : ProjectileWeapon
    {
        /// <summary>
        /// Target picked in the last firing Update; GetAimDirection reads it while Fire runs.
        /// </summary>
        private SquareHeroesEntity currentTarget;
        private Vector2 currentMuzzlePos;
        /// <summary>
        /// Last normalized aim direction; it is kept when the prediction is near zero and returned
        /// unchanged for remote holders.
        /// </summary>
        private Vector2 currentAimDirn;
        /// <summary>
        /// Seconds left before the holder is told the weapon expired; reset each time the holder
        /// switches to this weapon.
        /// </summary>
        private float secondsRemaining;

        public AutoProjectileWeaponSettings Settings;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = this.CastSettings<AutoProjectileWeaponSettings>(settings);
        }

        public override void SwitchToWeapon()
        {
            base.SwitchToWeapon();

            this.secondsRemaining = this.Settings.SecondsActive;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Nothing runs here, not even the countdown, while the holder is dead or input is
            // disabled.
            if (!Holder.IsAlive || Holder.screen.IsPlayerInputDisabled)
                return;

            // Remote copies never count down or pick targets here; their shots arrive through
            // NetworkFire.
            if (!Holder.IsRemoteNetworkPlayer)
            {
                //Weapon
                secondsRemaining -= dt;
                if (secondsRemaining < 0)
                {
                    Holder.OnFrontArmWeaponExpired();
                }
                else if (CanFire)
                {
                    // The muzzle position is cached before FindTarget, which measures versus-mode
                    // ranges from it, and before Fire, which reads it through GetMuzzlePosition.
                    this.currentMuzzlePos = Holder.GetWorldPositionFrontArm(this.Settings.MuzzleOffsetPixels);
                    this.currentTarget = FindTarget();
                    // Fires only when the straight line from muzzle to target crosses no Cat1
                    // terrain; otherwise this frame passes without a shot.
                    if (this.currentTarget != null && !this.parentScreen.Physics.RayTerrainCollide(currentMuzzlePos, currentTarget.Position, FarseerPhysics.Dynamics.Category.Cat1))
                    {
                        Fire();

                        //Network
                        if (GameStatus.Instance.IsNetworkGame)
                        {
                            PacketWriter packetWriter = Network.PacketWriter;
                            packetWriter.WriteByte((byte)NetworkPacketType.BagWeaponFired);
                            packetWriter.WriteUInt16(Holder.NetworkId);
                            // Payload is the holder's network id followed by the detail Fire left
                            // in lastFireDetail.
                            this.lastFireDetail.WriteToPacket(packetWriter);
                            Network.SendDataToAll(packetWriter, SendDataOptions.Reliable);
                        }
                    }
                }
            }
        }

        internal void NetworkFire(float latency, ref ProjectileFireDetail detail)
        {
            float authorityDistance = 2f;
            NetworkFire(ref latency, ref detail, ref authorityDistance, float.NaN);
        }

        /// <summary>
        /// In co-op it picks among screen enemies, measured from the holder's position. In other
        /// modes it picks among living active players of another faction, measured from the muzzle
        /// and limited by Settings.Range. It returns null when nothing qualifies.
        /// </summary>
        private SquareHeroesEntity FindTarget()
        {
            LevelScreen levelScreen = parentScreen as LevelScreen;

            if (GameStatus.Instance.IsAnyCoopMode)
            {
                float closestTargetDistSq = float.MaxValue;
                Enemy bestTarget = null;

                foreach (Enemy enemy in this.Holder.screen.Enemies)
                {
                    if (enemy.Faction == Faction.None || enemy.Faction != this.Holder.Faction
                         || this.Holder.PlayerInstanceSettings.BotInstance.Character == TournamentCharacter.None)
                    {
                        Vector2 delta = this.Holder.Position - enemy.Position;
                        float distSq = delta.LengthSquared();
                        // These are squared distances, so 400 and 100 mean 20 and 10 units.
                        // Example: enemies at 15 then 8 units give 225 and then 64, which is under
                        // 100 and ends the search.
                        if ((distSq <= 400f) //Always prefer enemies within close range
                            && (distSq < closestTargetDistSq)) //Within Range
                        {
                            closestTargetDistSq = distSq;
                            bestTarget = enemy;

                            if (distSq < 100f) // Stop as soon as an enemy is within slow swivel range
                            {
                                break;
                            }
                        }
                    }
                }

                if (bestTarget != null)
                {
                    return bestTarget;
                }

                return null;
            }
            else
            {
                float closestTargetDistSq = float.MaxValue;
                Player bestTarget = null;
                foreach (Player player in levelScreen.ActivePlayers)
                {
                    if (player != Holder && player.IsAlive)
                    {
                        if (player.Faction != Holder.Faction || player.Faction == Faction.None)
                        {
                            // This holds the plain distance despite its name, which matches the
                            // units of Settings.Range and of the nearest-player comparison.
                            float distSq = Vector2.Distance(currentMuzzlePos, player.Position);

                            if (distSq <= Settings.Range && distSq < closestTargetDistSq)
                            {
                                closestTargetDistSq = distSq;
                                bestTarget = player;
                            }
                        }
                    }
                }

                if (bestTarget != null)
                {
                    return bestTarget;
                }

                return null;
            }
        }

        public override Vector2 GetMuzzlePosition()
        {
            return currentMuzzlePos;
        }

        /// <summary>
        /// Assumes currentTarget was set by the Update that called Fire. Target velocity is taken
        /// relative to the holder and scaled by HolderVelocityFactor, so a factor of 0 ignores the
        /// holder's own motion.
        /// </summary>
        protected override Vector2 GetAimDirection()
        {
            if (this.Holder.IsRemoteNetworkPlayer)
                return currentAimDirn;
            
            Vector2 targetVelocity = this.currentTarget.GetVelocity() - this.Holder.GetVelocity() * Settings.HolderVelocityFactor;
            Vector2 direction = BotUtils.PredictiveAim(
                currentMuzzlePos,
                Settings.ProjectileSettings.FireSpeed,
                currentTarget.Position,
                targetVelocity, 0);

            // A near-zero prediction keeps the previous direction instead of normalizing a zero
            // vector.
            if (direction.LengthSquared() > float.Epsilon)
                Vector2.Normalize(ref direction, out currentAimDirn);
            
            return currentAimDirn;
        }

    }
}
