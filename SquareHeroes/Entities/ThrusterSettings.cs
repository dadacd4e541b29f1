using System;
using System.Linq;
using Velrovia;
using Velrovia.Anim;
using Velrovia.Audio;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Velrovia.Entities;
using SquareHeroes.PostProcess;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// All data for an engine thruster emitter, for particles or distortion.
    /// Allows full customisation of path etc.
    /// </summary>
    public class ThrusterSettings
    {
        /// <summary>
        /// The local co-ordinates of the emit point, using the 'MainJoint' which is
        /// the root joint which is referenced to create the rest of a ClipInstance.
        /// </summary>
        public Vector2 EmitOffsetPixels = Vector2.Zero;

        public String SmokeParticles;
        public String FireParticles;
        public String DistortParticles;

        /// <summary>
        /// At what power of normalised speed should the emit rate start to drop from the maximum
        /// </summary>
        public double SmokePower;
        public double FirePower;
        public double DistortPower;

        /// <summary>
        /// Sounds used by this thruster
        /// </summary>
        public String ThrustSoundStart;
        public String ThrustSoundLoop;
    }

    /// <summary>
    /// A set of attached emitters which mimic a jet or rocket
    /// </summary>
    public class Thruster
    {
        /// <summary>
        /// Settings
        /// </summary>
        public ThrusterSettings Settings;

        /// <summary>
        /// This is the parent entity. We attach emitters to the same 
        /// parent screen and transform.
        /// </summary>
        private SquareHeroesEntity parentEntity;

        /// <summary>
        /// The jet smoke emitter
        /// </summary>
        private ParticleEmitterEntity emitJetSmoke;
        /// <summary>
        /// The rocket fire emitter
        /// </summary>
        private ParticleEmitterEntity emitRocketFire;
        /// <summary>
        /// The distortion emitter
        /// </summary>
        private ParticleEmitterEntity emitDistortion;
        /// <summary>
        /// Thruster sound
        /// </summary>
        private Cue thrustSound;

        /// <summary>
        /// Last FlipX seen; a change means the emitters jump to the mirrored spot instead of
        /// trailing particles across it.
        /// </summary>
        private bool wasFlipped;

        public Vector2 JetPos
        {
            get
            {
				// Transform 0 is the main joint, which is what EmitOffsetPixels is measured
				// against.
				ref var mainXfrm = ref parentEntity.ClipInstance.AbsoluteTransforms[0];
				// The X scale of -1 mirrors the offset when the parent is flipped.
				return mainXfrm.TransformPoint(Settings.EmitOffsetPixels, new Vector2(parentEntity.FlipX ? -1f : 1f, 1f));
            }
        }

        /// <summary>
        /// These start as the emitters' own rates from Initialise; Update then scales from them, so
        /// the loaded rate stays as the maximum.
        /// </summary>
        private float emitRateJet = 1.0f;
        private float emitRateFire = 1.0f;
        private float emitRateDistort = 1.0f;

        public Thruster(SquareHeroesEntity parent, ThrusterSettings settings)
        {
            this.parentEntity = parent;
            this.Settings = settings;
            // Emitters follow the parent's life through these events; nothing in this class
            // unsubscribes them.
            parent.Deactivated += parent_Deactivated;
            parent.Activated += parent_Activated;
            parent.Killed += parent_Killed;
        }



        private void parent_Killed()
        {
            this.Deactivate();
        }

        void parent_Activated(Entity obj)
        {
            this.Activate();
        }

        void parent_Deactivated(Entity obj)
        {
            this.Deactivate();
            // The looping sound stops only on deactivate; on killed the emitters wind down and the
            // sound keeps playing.
            if (this.thrustSound != null && this.thrustSound.IsPlaying)
                this.thrustSound.Stop();
        }

        /// <summary>
        /// Must run before Activate or Update, since both use emitJetSmoke without a null check;
        /// smoke is always created, and fire and distortion only when named.
        /// </summary>
        public void Initialise()
        {
            var jetSmokeSetting = new ParticleEmitterSettings(this.Settings.SmokeParticles)
            {
                DrawGroup = (int)PostProcess.DistortionRenderer.DrawLayerModifier.Smoke
            };
            this.emitJetSmoke = (ParticleEmitterEntity)jetSmokeSetting.CreateEntity();
            this.emitJetSmoke.Initialize(this.parentEntity.ParentScreen);
            this.emitRateJet = this.emitJetSmoke.emitter.EmitRate;
            if (!String.IsNullOrEmpty(this.Settings.FireParticles))
            {
                var rocketFireSetting = new ParticleEmitterSettings(this.Settings.FireParticles)
                {
                    DrawGroup = (int)DistortionRenderer.DrawLayerModifier.Fire
                };
                this.emitRocketFire = (ParticleEmitterEntity)rocketFireSetting.CreateEntity();
                this.emitRocketFire.Initialize(this.parentEntity.ParentScreen);
                this.emitRateFire = this.emitRocketFire.emitter.EmitRate;
            }
            if (!String.IsNullOrEmpty(this.Settings.DistortParticles))
            {
                var distortionSetting = new SquareHeroes.PostProcess.DistortionEmitterSettings(
                    this.Settings.DistortParticles); 
                this.emitDistortion = (ParticleEmitterEntity)distortionSetting.CreateEntity();
                this.emitDistortion.Initialize(this.parentEntity.ParentScreen);
                this.emitRateDistort = this.emitDistortion.emitter.EmitRate;
            }
            this.wasFlipped = this.parentEntity.FlipX;
        }

        private void Activate()
        {
            var p = new Vector3(this.JetPos, 0f);
            this.emitJetSmoke.Position = p;
            this.emitJetSmoke.ResetSystem();
            if (!this.emitJetSmoke.IsActivated)
                this.emitJetSmoke.Activate();
            this.emitJetSmoke.EnableEmitter(true);
            if (this.emitRocketFire != null)
            {
                this.emitRocketFire.Position = p;
                this.emitRocketFire.ResetSystem();
                if (!this.emitRocketFire.IsActivated)
                    this.emitRocketFire.Activate();
                // Fire and distortion start off; Update turns them on once thrust goes past 0.2.
                this.emitRocketFire.EnableEmitter(false);
            }
            if (this.emitDistortion != null)
            {
                this.emitDistortion.Position = p;
                this.emitDistortion.ResetSystem();
                if (!this.emitDistortion.IsActivated)
                    this.emitDistortion.Activate();
                this.emitDistortion.EnableEmitter(false);
            }
        }

        private void Deactivate()
        {
            if (this.emitJetSmoke.IsActivated)
                this.emitJetSmoke.DeactivateWhenCurrentParticlesExpire();
            if (this.emitRocketFire != null && this.emitRocketFire.IsActivated)
                this.emitRocketFire.DeactivateWhenCurrentParticlesExpire();
            if (this.emitDistortion != null && this.emitDistortion.IsActivated)
                this.emitDistortion.DeactivateWhenCurrentParticlesExpire();
        }

        public void Update(float dt)
        {
            var p = new Vector3(this.JetPos, 0f);
            if (this.parentEntity.IsActivated)
            {
                // Positions follow the parent only while it is active, so a dead parent's trails
                // stay where they were.
                this.emitJetSmoke.Position = p;
                if (this.emitRocketFire != null)
                    this.emitRocketFire.Position = p;
                if (this.emitDistortion != null)
                    this.emitDistortion.Position = p;
            }
            if (this.wasFlipped != this.parentEntity.FlipX)
            {
                // Moves the emitter's tracked position to the new point so it does not draw a
                // streak between the two sides.
                this.emitJetSmoke.emitter.ResetPosition(p);
                if (this.emitRocketFire != null)
                    this.emitRocketFire.emitter.ResetPosition(p);
                if (this.emitDistortion != null)
                    this.emitDistortion.emitter.ResetPosition(p);
            }

            // Determine thrust from acceleration direction
            // Only works in a platformer game because gravity always pulls down
            // In a top-down game we would have to pick the AI thrust direction
            // For now, just track positive y component, normalised
            float accelUp = 0.0f;
            var accel = this.parentEntity.GetLastAppliedForce();
            // Forces below a length of 0.1 count as no thrust, which also keeps Normalize away
            // from a zero vector.
            if (accel.LengthSquared() > 0.01f)
            {
                // Cosine between the force and +Y, from -1 to 1.
                accelUp = Vector2.Dot(Vector2.Normalize(accel), Vector2.UnitY);
            }

            // When accelUp is close to 1, rocket engines & distortion should light up
            if (accelUp < 0.2f && this.thrustSound != null && thrustSound.IsPlaying)
            {
                if (this.thrustSound != null && this.thrustSound.IsPlaying)
                {
                    this.thrustSound.Stop();
                    this.thrustSound = null;
                }
            }
            else if (accelUp >= 0.2f && (this.thrustSound == null || !this.thrustSound.IsPlaying))
            {
                if (!String.IsNullOrEmpty(this.Settings.ThrustSoundStart))
                {
                    // This is a one-off, ignore return
                    this.parentEntity.ParentScreen.ParentGame.Audio.PlayPseudo3D(
                        this.Settings.ThrustSoundStart, this.parentEntity);
                }
                if (!String.IsNullOrEmpty(this.Settings.ThrustSoundLoop))
                {
                    // Keeps only the loop cue; the start cue runs once, untracked.
                    this.thrustSound = this.parentEntity.ParentScreen.ParentGame.Audio.PlayPseudo3D(
                        this.Settings.ThrustSoundLoop, true, parentEntity);
                }
            }
            // Full rate above 0.8, otherwise rate × max(0.2, (accelUp+0.2)^power); e.g. accelUp
            // 0.3 with power 2 gives 0.25 of the rate. Smoke still runs slightly below level, down
            // to -0.1.
            this.EnableEmitter(this.emitJetSmoke, accelUp > -0.1f, 
                accelUp > 0.8f ? emitRateJet : emitRateJet * Math.Max(0.2f, (float)Math.Pow((accelUp + 0.2f), this.Settings.SmokePower)));
            this.EnableEmitter(this.emitRocketFire, accelUp > 0.2f, 
                accelUp > 0.8f ? emitRateFire : emitRateFire * Math.Max(0.2f, (float)Math.Pow((accelUp + 0.2f), this.Settings.FirePower)));
            // The distortion rate uses FirePower; DistortPower is never read.
            this.EnableEmitter(this.emitDistortion, accelUp > 0.2f, 
                accelUp > 0.8f ? emitRateDistort : emitRateDistort * Math.Max(0.2f, (float)Math.Pow((accelUp + 0.2f), this.Settings.FirePower)));

            // Stored after the comparison, so a flip resets the emitter positions only once.
            this.wasFlipped = this.parentEntity.FlipX;
        }

        /// <summary>
        /// Enable thruster on a particle emitter with specified enable, and if enabled, emitter rate
        /// </summary>
        private void EnableEmitter(ParticleEmitterEntity emitter, bool enable, float rateModifier)
        {
            if (emitter != null)
            {
                if (emitter.EmitEnabled != enable)
                    emitter.EnableEmitter(enable);
                if (enable)
                    emitter.emitter.EmitRate = rateModifier;
            }
        }

    }
}
