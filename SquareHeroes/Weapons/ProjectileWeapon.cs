/*
 * Fires pooled projectiles in one of three modes chosen by settings. With IsHoldDown, Fire only
 * grabs a projectile and holds it at the muzzle until FireHoldDownProjectile or a weapon switch
 * releases it. With IsHoldAlways, Update keeps a projectile held whenever it can and Fire releases
 * it; otherwise Fire launches one projectile or a fan of SpreadCount projectiles. Projectiles come
 * from a CacheQueue built in Initialize and go back to it when they deactivate, and CanFire is
 * false while the queue is empty. NetworkStartHoldingDown and NetworkFire replay the same modes
 * from received ProjectileFireDetail data, and automatic weapons with start, loop and release
 * sounds get those sounds from Update instead of per shot.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using Velrovia.Physics;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util;
using SquareHeroes.Entities;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;


namespace SquareHeroes.Weapons
{
    public class ProjectileWeapon : Weapon, IAligned
    {


        public ProjectileWeaponSettings Settings;

        private Faction faction;
        /// <summary>
        /// Every assignment is passed to each projectile the queue enumerates, even when the value
        /// is unchanged. Projectiles must exist, so set this only after Initialize.
        /// </summary>
        public Faction Faction
        {
            get
            {
                return this.faction;
            }
            set
            {
                this.faction = value;
                foreach(var p in this.Projectiles)
                {
                    p.Faction = value;
                }
            }
        }

        /// <summary>
        /// Pool sized by MaxProjectiles; callers here null-check each Fetch result, and
        /// ProjectileDeactivated puts projectiles back.
        /// </summary>
        public CacheQueue<Projectile> Projectiles;

        public override bool CanFire
        {
            get
            {
                // With every projectile in flight the queue is empty and the weapon cannot fire,
                // for example MaxProjectiles 3 with three shots still alive.
                return base.CanFire && this.Projectiles.Count > 0;
            }
        }

        /// <summary>
        /// Firing state from the previous Update, used for edge detection in PlaySoundStartLoopEnd.
        /// </summary>
        bool wasFiring;
        /// <summary>
        /// True only for automatic weapons that set FireSound, FireSoundLoop and FireSoundRelease;
        /// it moves sound handling from PlayFireSound to Update.
        /// </summary>
        bool isSoundStartLoopStop;
        /// <summary>
        /// Cue for the looping fire sound while firing continues; stopped and cleared on release.
        /// </summary>
        Velrovia.Audio.Cue loopingSoundCue;

        //new Fields added for networking project        
        internal Projectile holdingProjectile;
        /// <summary>
        /// LifeLeft of the held projectile at the moment FireHoldDownProjectile released it.
        /// </summary>
        internal float holdingProjectileLifeLeftWhenFired;
        /// <summary>
        /// Filled in place by SetLastFireDetail.
        /// </summary>
        internal ProjectileFireDetail lastFireDetail;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            //cache the correctly typed settings          
            this.Settings = CastSettings<ProjectileWeaponSettings>(settings);
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            this.isSoundStartLoopStop = this.Settings.IsAutomatic &&
                !string.IsNullOrEmpty(this.Settings.FireSound) && !string.IsNullOrEmpty(this.Settings.FireSoundLoop) && !string.IsNullOrEmpty(this.Settings.FireSoundRelease);

            // Each projectile the factory makes points back to this weapon, is initialized on the
            // same screen and returns itself to the pool when deactivated. The factory reads
            // Settings, so ApplySettings must run first.
            this.Projectiles = new CacheQueue<Projectile>(this.Settings.MaxProjectiles, () =>
                {
                    var p = (Projectile)this.Settings.ProjectileSettings.CreateEntity();
                    p.parentWeapon = this;
                    p.Initialize(parentScreen);
                    p.Deactivated += this.ProjectileDeactivated;
                    return p;
                });
        }

        /// <summary>
        /// In this class, deactivation is the only path back into the pool, including for a held
        /// projectile deactivated on a weapon switch.
        /// </summary>
        private void ProjectileDeactivated(Entity p)
        {
            this.Projectiles.Insert((Projectile)p);
        }

        public override void SwitchFromWeapon()
        {
            base.SwitchFromWeapon();
            if (this.holdingProjectile != null)
            {
                // Clean up if the weapon holds its ammo in a projectile
                if (this.Settings.IsHoldAlways)
                {
                    // Deactivating also returns the projectile to the pool through
                    // ProjectileDeactivated.
                    if (this.holdingProjectile.IsActivated)
                    {
                        this.holdingProjectile.Deactivate();
                    }
                    this.holdingProjectile = null;
                }
                else if (this.Settings.IsHoldDown)
                {
                    // Only a local, living holder releases the projectile here; otherwise the held
                    // reference is kept.
                    if (this.Holder.IsLocalPlayer && this.Holder.IsAlive)
                    {
                        // if we're holding something down because of this weapon we switched away from, we should fire it now
                        this.FireHoldDownProjectile();
                        this.Holder.didFire = true; //don't fire again for click state
                        this.holdingProjectile = null;
                    }
                }
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Runs every frame rather than per shot, because the start and release sounds depend
            // on when firing begins and ends.
            if (this.isSoundStartLoopStop)
            {
                this.PlaySoundStartLoopEnd();
            }

            if (this.holdingProjectile != null)
            {
                // A held projectile rides the muzzle each frame, turning with the gun arm and
                // mirroring the holder horizontally.
                this.holdingProjectile.SetPosition(GetMuzzlePosition());
                this.holdingProjectile.SetRotation(this.Holder.gunRotation);
                this.holdingProjectile.FlipX = this.Holder.FlipX;
                this.holdingProjectile.FlipY = false;
            }
            else
            {
                if (this.Settings.IsHoldAlways)
                {
                    // Refills the hold as soon as the holder is alive and the pool has a
                    // projectile, so a new one appears right after each release.
                    if (this.Holder.IsAlive && this.CanFire)
                    {
                        this.holdingProjectile = this.Projectiles.Fetch();
                        if (this.holdingProjectile != null)
                        {
                            this.holdingProjectile.SetPosition(this.GetMuzzlePosition());
                            // First placement uses the aim direction; later frames switch to
                            // gunRotation in the branch above.
                            this.holdingProjectile.SetRotation(VectorUtils.GetRotationAngle(this.Holder.AimDirection));
                            this.holdingProjectile.Activate();
                        }
                    }
                }
            }
        }


        void PlaySoundStartLoopEnd()
        {
            // Firing counts only while ammo covers the cost. For example, 2 ammo with cost 3
            // counts as released even with the trigger held, so the release sound plays when ammo
            // runs out.
            var newFiring = this.Holder.IsFiring && this.Holder.Ammo.Amount >= this.Settings.AmmoCost;
            if (newFiring && !this.wasFiring)
            {
                this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSound, false, this.Holder);
                // Keeps the looping cue so the falling edge can stop it.
                this.loopingSoundCue = this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSoundLoop, true, this.Holder);
            }
            else if (!newFiring && this.wasFiring)
            {
                this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSoundRelease, false, this.Holder);
                if (this.loopingSoundCue != null)
                {
                    this.loopingSoundCue.Stop();
                }
                this.loopingSoundCue = null;
            }
            this.wasFiring = newFiring;
        }

        /// <summary>
        /// Returns false when nothing is held. For hold-down shots base.Fire runs here, at the
        /// release, because Fire's hold-down branch never calls it.
        /// </summary>
        public bool FireHoldDownProjectile()
        {
            if (this.holdingProjectile != null)
            {
                var pos = this.GetMuzzlePosition();
                var v = this.GetAimDirection();
                // Adds part of the holder's velocity, scaled by HolderVelocityFactor, to the shot.
                var v2 = this.Holder.GetVelocity() * this.Settings.HolderVelocityFactor;
                this.holdingProjectile.Fire(pos, v, v2);
                this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSound, false, this.holdingProjectile);
                // Read before the reference is cleared.
                this.holdingProjectileLifeLeftWhenFired = this.holdingProjectile.LifeLeft;
                this.holdingProjectile = null;
                base.Fire();
                return true;
            }
            return false;
        }

        public override void Fire()
        {
            // Computed before the mode is chosen, though the hold-down branch uses none of them.
            var pos = this.GetMuzzlePosition();
            var v = this.GetAimDirection();
            var v2 = this.Holder.GetVelocity() * this.Settings.HolderVelocityFactor;

            if (this.Settings.IsHoldDown)
            {
                // A second Fire while already holding does nothing, so only one projectile is held
                // at a time.
                if (this.holdingProjectile == null)
                {
                    this.holdingProjectile = this.Projectiles.Fetch();
                    if (this.holdingProjectile != null)
                    {
                        Holder.justStartedHoldingDown = true;
                        this.holdingProjectile.Activate();
                        // The loop sound follows the held projectile and is stored on it as
                        // fireSoundCue.
                        this.holdingProjectile.fireSoundCue = this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSoundLoop, true, this.holdingProjectile);
                    }
                }
            }
            else if (this.Settings.IsHoldAlways && this.holdingProjectile != null)
            {
                // Holding Projectile projectiles (like the biohead droplets) are always pre-fired at the Holder, 
                // so Release here always works when the player releases the key, button or mouse.
                this.holdingProjectile.Fire(pos, v, v2);
                // Clears the hold so the next Update can fetch a new projectile.
                this.holdingProjectile.fireSoundCue = this.PlayFireSound(this.holdingProjectile);
                this.holdingProjectile = null;
                base.Fire();
            }
            else
            {
                // Also reached when IsHoldAlways is set but nothing is held yet.
                base.Fire();
                // fire the projectile
                if (this.Settings.SpreadCount > 1)
                {
                    // The fan spans SpreadDegrees with its ends at plus and minus half. For
                    // example, 30 degrees and 3 projectiles give a 15 degree step and angles of
                    // aim-15, aim and aim+15.
                    var totalRadians = MathHelper.ToRadians(this.Settings.SpreadDegrees);
                    var stepRadians = totalRadians / (this.Settings.SpreadCount - 1);
                    var baseRadians = VectorUtils.GetRotationAngle(v) - (totalRadians * 0.5f);

                    Projectile p = null;
                    for (int i = 0; i < this.Settings.SpreadCount; i++)
                    {
                        var v2d = VectorUtils.GetDirectionFromAngle(baseRadians);
                        p = this.Projectiles.Fetch();
                        // An empty pool skips this projectile, but the angle still advances so the
                        // others keep their places.
                        if (p != null)
                        {
                            p.Fire(pos, v2d, v2);
                            p.Activate();
                        }
                        baseRadians += stepRadians;
                    }
                    // One fire sound per volley, attached to the last projectile fetched; a null
                    // last fetch means no sound.
                    if (p != null)
                    {
                        p.fireSoundCue = this.PlayFireSound(p);
                    }
                }
                else
                {
                    var p = this.Projectiles.Fetch();
                    if (p != null)
                    {
                        p.Fire(pos, v, v2);
                        p.fireSoundCue = this.PlayFireSound(p);
                        p.Activate();
                    }
                }
            }
        }

        /// <summary>
        /// Virtual so subclasses can move the launch point; MuzzleOffsetPixels is converted to a
        /// world position through the holder's weapon arm.
        /// </summary>
        public virtual Vector2 GetMuzzlePosition()
        {
            return this.Holder.GetWorldPositionWeaponArm(this.Settings.MuzzleOffsetPixels);
        }

        /// <summary>
        /// Virtual aim hook used by Fire and FireHoldDownProjectile; NetworkFire takes its angles
        /// from the received detail instead.
        /// </summary>
        protected virtual Vector2 GetAimDirection()
        {
            return this.Holder.AimDirection;
        }

        /// <summary>
        /// Remote counterpart of Fire's hold-down branch; does nothing in other modes.
        /// </summary>
        public void NetworkStartHoldingDown()
        {
            if (this.Settings.IsHoldDown)
            {
                this.holdingProjectile = this.Projectiles.Fetch();
                if (this.holdingProjectile != null)
                {
                    Holder.justStartedHoldingDown = true;
                    this.holdingProjectile.Activate();
                    this.holdingProjectile.fireSoundCue = this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSoundLoop, true, this.holdingProjectile);
                }
            }
        }

        /// <summary>
        /// Replays a received shot through the same mode branches as Fire and passes the ref
        /// arguments on to Projectile.NetworkFire. base.Fire runs first on every path, even when
        /// nothing is held, and lifeLeft defaults to NaN.
        /// </summary>
        public void NetworkFire(ref float secondsBehind, ref ProjectileFireDetail detail, ref float speedUpFactor, float lifeLeft = Single.NaN)
        {
            //note we ignore ref FireDetail.Rotation, because we already set it when the gun was rotated

            base.Fire(); // increments lastUsageSequence
            if (this.Settings.IsHoldDown)
            {
                if (this.holdingProjectile != null)
                {
                    this.holdingProjectile.NetworkFire(ref secondsBehind, ref detail, ref speedUpFactor, lifeLeft);
                    this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSound, false, this.holdingProjectile);
                    this.holdingProjectile = null;
                }
            }
            else if (this.Settings.IsHoldAlways)
            {
                if (this.holdingProjectile != null)
                {
                    this.holdingProjectile.NetworkFire(ref secondsBehind, ref detail, ref speedUpFactor, lifeLeft);
                    this.holdingProjectile.fireSoundCue = this.PlayFireSound(this.holdingProjectile);
                    this.holdingProjectile = null;
                }
            }
            else
            {
                // fire the projectile
                if (this.Settings.SpreadCount > 1)
                {
                    // The step here is SpreadDegrees / SpreadCount, and the last projectile gets
                    // the received rotation. For example, 30 degrees and 3 projectiles give a 10
                    // degree step and angles of rot-20, rot-10 and rot.
                    var stepRadians = MathHelper.ToRadians(this.Settings.SpreadDegrees) / this.Settings.SpreadCount;
                    var baseRadians = detail.Rotation - (this.Settings.SpreadCount - 1) * stepRadians;
                    // Byte arithmetic wraps, so FiredSeq 1 minus 3 gives 254.
                    detail.FiredSeq -= (byte)this.Settings.SpreadCount; //reset back to the first one, before incrementing in network fire below
                    Projectile p = null;
                    for (int i = 0; i < this.Settings.SpreadCount; i++)
                    {
                        VectorUtils.GetDirectionFromAngle(baseRadians);
                        p = this.Projectiles.Fetch();
                        if (p != null)
                        {
                            // Writes through ref to the caller's detail, so after the loop it
                            // holds the last projectile's angle.
                            detail.Rotation = baseRadians;
                            p.NetworkFire(ref secondsBehind, ref detail, ref speedUpFactor, lifeLeft);
                            p.Activate();
                        }
                        baseRadians += stepRadians;
                    }
                    if (p != null)
                    {
                        // Same one-sound-per-volley rule as the local spread shot.
                        p.fireSoundCue = this.PlayFireSound(p);
                    }
                }
                else
                {
                    var p = this.Projectiles.Fetch();
                    if (p != null)
                    {
                        p.NetworkFire(ref secondsBehind, ref detail, ref speedUpFactor, lifeLeft);
                        p.fireSoundCue = this.PlayFireSound(p);
                        p.Activate();
                    }
                }
            }
        }

        /// <summary>
        /// Plays per-shot sounds unless isSoundStartLoopStop hands them to Update. Returns the
        /// looping cue attached to the projectile, or null when there is none.
        /// </summary>
        private Velrovia.Audio.Cue PlayFireSound(Projectile p)
        {
            if (!this.isSoundStartLoopStop)
            {
                if (!string.IsNullOrEmpty(this.Settings.FireSound))
                {
                    this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSound, false, this.Holder);
                }
                // Plays the reload sound only while ammo exceeds the cost; for example, 5 ammo
                // with cost 5 plays none.
                if (!string.IsNullOrEmpty(this.Settings.ReloadSound) && this.Holder.Ammo.Amount > this.Settings.AmmoCost)
                {
                    this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.ReloadSound, false, this.Holder);
                }
                if (!string.IsNullOrEmpty(this.Settings.FireSoundLoop))
                {
                    return this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSoundLoop, true, p);
                }
            }
            return null;
        }



        /// <summary>
        /// lastFireDetail is a struct field, so these assignments change the weapon's own copy in
        /// place.
        /// </summary>
        internal void SetLastFireDetail(Vector2 pos, Vector2 v, float rotation, byte firedSeq)
        {
            this.lastFireDetail.Pos = pos;
            this.lastFireDetail.AdditionalV = v;
            this.lastFireDetail.Rotation = rotation;
            this.lastFireDetail.FiredSeq = firedSeq;
        }






    }
}
