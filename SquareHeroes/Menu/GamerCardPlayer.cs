/*
 * Displays a player's animated rig in the UI, coloured and dressed from a PlayerProfile. Its eyes
 * ease toward a target angle, and its face returns to a smirk after a pause. Setting
 * CurrentProfile, or calling Refresh, rebuilds the pose by playing the base, hat, weapon and face
 * animations in turn. Update then eases the eyes and runs the two timers that gate eye targeting
 * and the face reset. Draw2D can restrict drawing to ClippingRect by restarting the sprite batch
 * with a scissor test.
 */
using System;
using System.Linq;
using Velrovia;
using Velrovia.Anim;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using Microsoft.Xna.Framework.Audio;
using Velrovia.UI;
using Velrovia.Core;
using Velrovia.Util;
using System.IO;
using Velrovia.IO;

namespace SquareHeroes.Menu
{
    public class GamerCardPlayer : UIClip
    {
        private const string FACE_DEFAULT_ANIM = "mouth_smirk";
		private const string FACE_SMILE_ANIM = "mouth_smile";
		private const string FACE_LOOK_ANIM = "mouth_default";

		/// <summary>
		/// Restarted by each look request or PlayAnim. When it runs out, the face goes back to the
		/// default animation, and Ready means the default face is showing.
		/// </summary>
		SimpleTimer faceDefaultTimer = new SimpleTimer(2.0f);
		/// <summary>
		/// Eye targets are ignored until this runs out after RefreshClip.
		/// </summary>
		SimpleTimer animDelayTimer = new SimpleTimer(0.5f);
                
        int gunArmJointId;
        
        int eye0JointId;
        int eye1JointId;
        /// <summary>
        /// The target is what callers ask for, and the rotation is the angle actually applied to
        /// both eye joints. Update moves the rotation toward the target.
        /// </summary>
        float eyeRotationTarget = 0.0f;
        float eyeRotation = 0.0f;

		RasterizerState defaultRasterizerState;
		RasterizerState clippingRasterizerState;

		private PlayerProfile currentProfile = null;
		public PlayerProfile CurrentProfile
		{
			get
			{
			    return currentProfile;
			}

			set
			{
				currentProfile = value;

				if (currentProfile == null)
				{
					Clear();
				}
				else
				{
				    RefreshClip();
				}
			}
		}

        public Rectangle? ClippingRect
        {
            get;
            set;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

			// The scissor test is what makes ScissorRectangle limit drawing in Draw2D. This state
			// is created once and reused every draw.
			clippingRasterizerState = new RasterizerState();
			clippingRasterizerState.ScissorTestEnable = true;
        }
        
        protected override void LoadClipInstance()
        {
            // The stored clip path is rewritten for the current platform before loading, and Init
            // resolves the clip's resources relative to that file's folder.
            Settings.ClipFile = FileUtils.GetCurrentPlatformPath(Settings.ClipFile);
            Clip clip = (parentScreen.ParentGame.Content as ContentTracker).
                LoadFromData<Clip>(Settings.ClipFile);

			clip.Init(parentScreen.ParentGame.Content, Path.GetDirectoryName(Settings.ClipFile));
            ClipInstance = new ClipInstance(clip);
            // White is only the starting joint colour; RefreshClip recolours from the profile.
            SquareHeroes.Entities.Player.InitPlayerJointColours(ClipInstance.Clip, Color.White);
            gunArmJointId = ClipInstance.FindJointId("player.armBack.0");

            eye0JointId = ClipInstance.FindJointId("player.eye.0");
            eye1JointId = ClipInstance.FindJointId("player.eye.1");
        }

        public void SetFromPlayerProfile(PlayerProfile profile)
        {
            CurrentProfile = profile;
            Refresh();
        }
        
        public void SetGunArmRotation(float gunRotRadians)
        {
            ClipInstance.JointStates[gunArmJointId].Transform.Rot = gunRotRadians;
        }

        public void SetEyeRotationTarget(float rotRadians)
        {
			// When the face is at its default, the look animation starts. Resetting
			// faceDefaultTimer afterwards delays the return to default by a full interval from
			// this call.
			if (animDelayTimer.Ready)
			{
				eyeRotationTarget = rotRadians;
				if (faceDefaultTimer.Ready)
				{
					ClipInstance.Play(FACE_LOOK_ANIM);
					ClipInstance.Update(0);
				}
				faceDefaultTimer.Reset();
			}
        }

        public void SetEyeRotation(float rotRadians)
        {
            eyeRotation = rotRadians;
            // Setting both values makes the eyes jump at once instead of easing.
            eyeRotationTarget = rotRadians;

            UpdateEyeRotation();
        }
        
        private void UpdateEyeRotation()
        {
            ClipInstance.JointStates[eye0JointId].Transform.Rot = eyeRotation;
            ClipInstance.JointStates[eye1JointId].Transform.Rot = eyeRotation;
        }

        public void Clear()
        {
        }

        internal void Refresh()
        {
            if (CurrentProfile == null)
            {
                Clear();
            }
            else
            {
                RefreshClip();
            }
        }
        
        public void RefreshClip()
        {
			SquareHeroes.Entities.Player.SetRigJointColours(ClipInstance.Clip, CurrentProfile.Colour);

			// The first animation of the set plays, then hat, melee weapon and face, each followed
			// by Update(0). This applies each layer in turn without advancing time.
			ClipInstance.Play(ClipInstance.Clip.AnimSet.Anims[0]);
            ClipInstance.Update(0);

            ClipInstance.Play(CurrentProfile.HatAnim);
            ClipInstance.Update(0.0f);

            ClipInstance.Play(CurrentProfile.MeleeWeaponAnim);
            ClipInstance.Update(0.0f);

			ClipInstance.Play(FACE_DEFAULT_ANIM);
			ClipInstance.Update(0.0f);
			// Marks the default face as showing, so the next eye target plays the look animation.
			faceDefaultTimer.Ready = true;
            
            // The gun arm is posed at 20 degrees (about 0.349 radians) after the animations. The
            // final Update and ComputeAbsoluteTransforms then bring the joint transforms up to
            // date.
            SetGunArmRotation(MathHelper.ToRadians(20.0f));
            
            ClipInstance.Update(0.0f);
			ClipInstance.ComputeAbsoluteTransforms();
			// Starts the delay during which SetEyeRotationTarget does nothing.
			animDelayTimer.Reset();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // A gap within 0.01 counts as arrived. Example: target 1.0 and current 0.2 give a
            // delta of 0.8 and a rate of clamp(8, 3, 10) = 8, so at dt 0.016 the eyes move 0.128
            // toward the target.
            float eyeRotDelta = eyeRotationTarget - eyeRotation;
            if (Math.Abs(eyeRotDelta) > 0.01f)
            {
                if(eyeRotDelta > MathHelper.Pi)
                {
                    eyeRotDelta -= MathHelper.Pi;
                }

                // The rate grows with distance but stays between 3 and 10 per unit of dt, so small
                // gaps still close quickly and large ones are capped.
                float deltaMult = MathHelper.Clamp(Math.Abs(eyeRotDelta) * 10.0f, 3.0f, 10.0f);

                eyeRotation += Math.Sign(eyeRotDelta) * deltaMult * dt;

                UpdateEyeRotation();
            }

			// The timer is only advanced while not Ready. When it fires, the face switches back to
			// the smirk.
			if (!faceDefaultTimer.Ready && faceDefaultTimer.Update(dt))
			{
				ClipInstance.Play(FACE_DEFAULT_ANIM);
				ClipInstance.Update(0.0f);                
			}

			if(!animDelayTimer.Ready)
			{
				animDelayTimer.Update(dt);
			}
        }

        public override void Draw2D(SpriteBatch spriteBatch)
        {
            if (ClippingRect != null)
            {
                // The clip rect is cut to the screen bounds. An empty result falls back to
                // unclipped drawing below.
                Rectangle checkedClippingRect =
                    Rectangle.Intersect(ClippingRect.Value, new Rectangle(0, 0, parentScreen.ParentGame.ScreenWidth, parentScreen.ParentGame.ScreenHeight));

                if (checkedClippingRect.Width > 0 && checkedClippingRect.Height > 0)
                {
                    // The caller's batch is ended so the scissor state takes effect. Immediate
                    // mode draws each sprite while the clipping rasterizer is bound.
                    spriteBatch.End();
                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

					GraphicsDevice device = parentScreen.ParentGame.GraphicsDevice;
					// The device's previous rasterizer state is saved here and restored after
					// drawing.
					defaultRasterizerState = device.RasterizerState;
					device.RasterizerState = clippingRasterizerState;
					try
					{
						// A rejected scissor rectangle is logged, and drawing continues.
						device.ScissorRectangle = checkedClippingRect;
					}
					catch (ArgumentException exception)
					{
						Velrovia.IO.Logger.Log(LogCategory.Error, "ArgumentException", "GamerCardPlayer.Draw2D: set_ScissorRectangle - " + exception.Message);
					}

					base.Draw2D(spriteBatch);

					spriteBatch.End(); 

					device.RasterizerState = defaultRasterizerState;
					// Reopens a batch, because the caller's batch was ended above.
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                }
                else
                {
                    base.Draw2D(spriteBatch);
                }
            }
            else
            {
                base.Draw2D(spriteBatch);
            }
        }
        
        internal void PlayAnim(string animName)
        {
            ClipInstance.Play(animName);
            ClipInstance.Update(0.0f);

            // Restarting the face timer returns the face to default after the interval.
            faceDefaultTimer.Reset();
        }
        
        internal void Smile()
        {
            // Unlike PlayAnim, this does not restart the face timer.
            ClipInstance.Play(FACE_SMILE_ANIM);
            ClipInstance.Update(0);
        }

        internal void SwingMelee()
        {
            ClipInstance.Play("melee");
            ClipInstance.Update(0);
        }
    }
}
