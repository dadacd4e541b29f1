/*
 * Draws an animated character preview inside menus, built on a UI clip. LoadClipInstance loads the
 * clip, applies the skin colours, animations and melee weapon pose of the bot that matches the
 * current character, and finds the back arm joint so its rotation can be set. Draw2D can limit
 * drawing to a screen rectangle by swapping in a scissor-enabled rasterizer state, then restoring
 * the previous state.
 */
using System;
using Velrovia;
using Velrovia.Anim;
using Velrovia.Core;
using Velrovia.IO;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Resources;
using SquareHeroes.Weapons;
using System.IO;

namespace SquareHeroes.Menu
{
	public class CharacterClip : UIClip
	{
		/// <summary>
		/// Setting this re-poses the clip at once, so it must only be set after the clip instance
		/// has been loaded.
		/// </summary>
		public TournamentCharacter Character {
			get { return character; }
			set {
				character = value;
				SetCharacter(character);
			}
		}

		/// <summary>
		/// When null, Draw2D draws without clipping.
		/// </summary>
		public Rectangle? ClippingRect { get; set; }

		RasterizerState defaultRasterizerState;
		RasterizerState clippingRasterizerState;

		/// <summary>
		/// This is the character posed when the clip first loads, unless Character was set earlier.
		/// </summary>
		TournamentCharacter character = TournamentCharacter.Octopus;

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			// A single scissor-enabled state is made here and reused on every clipped draw.
			clippingRasterizerState = new RasterizerState();
			clippingRasterizerState.ScissorTestEnable = true;
		}

		protected override void LoadClipInstance()
		{
			Settings.ClipFile = FileUtils.GetCurrentPlatformPath(Settings.ClipFile);
			Clip parentClip = (parentScreen.ParentGame.Content as ContentTracker).LoadFromData<Clip>(Settings.ClipFile);
			parentClip.Init(parentScreen.ParentGame.Content, Path.GetDirectoryName(Settings.ClipFile));
			ClipInstance = new ClipInstance(parentClip);

			Player.InitFoeJointColours(ClipInstance.Clip, Color.White, null);

            // SetCharacter reads ClipInstance, so it runs only after the instance has been created
            // above.
            SetCharacter(character);

			gunArmJointId = ClipInstance.FindJointId("foe.armBack.0");
			SetGunArmRotation(20);
		}

		private void SetCharacter(TournamentCharacter chrcter)
		{
			// The bot definition is looked up by the character's numeric value, so the enum value
			// must be a valid index into BotDefinition.Foes.
			BotDefinition foe = BotDefinition.Foes[(ushort)character];
			PlayerSettings playerSettings = parentScreen.ParentGame.Content.Load<PlayerSettings>(foe.SkinFile);

			Clip.SetJointAnimColours(ClipInstance.Clip.AnimSet.Anims[0], foe.Colour, (string)null);

			// The default animation, the face animation and then the weapon animation are layered
			// in turn, each followed by Update(0) so the pose applies without advancing time.
			ClipInstance.Play(Settings.DefaultAnim, Settings.DefaultAnimLooping);
			ClipInstance.Update(0);

			// normal
			ClipInstance.Play(playerSettings.FaceNormalAnim);
			ClipInstance.Update(0);

			// weapon
			WeaponSettings weaponSettings = PlayerProfile.GetWeaponForSlotAndSlotValue(Weapons.WeaponSlot.Melee, foe.Loadout.Slot1);
			ClipInstance.Play(weaponSettings.WeaponAnim);
			ClipInstance.Update(0);
		}

		int gunArmJointId;
		public void SetGunArmRotation(float degrees)
		{
			// Degrees are converted to radians, so the 20 used on load becomes about 0.349
			// radians.
			ClipInstance.JointStates[gunArmJointId].Transform.Rot = MathHelper.ToRadians(degrees);
			ClipInstance.Update(0);
		}

		public override void Draw2D(SpriteBatch spriteBatch)
		{
			bool needSetRrasterizer = false;
			if (ClippingRect.HasValue) {
				// The clip rectangle is trimmed to the screen. For example, (-50, 0, 200, 100) on
				// a 1280x720 screen becomes (0, 0, 150, 100). A rectangle lying wholly off screen
				// gives zero size and the clip is drawn unclipped.
				Rectangle displayClipped = Rectangle.Intersect(ClippingRect.Value, new Rectangle(0, 0, parentScreen.ParentGame.ScreenWidth, parentScreen.ParentGame.ScreenHeight));
				if (displayClipped.Width > 0 && displayClipped.Height > 0) {
					GraphicsDevice device = parentScreen.ParentGame.GraphicsDevice;

					// The device's current state is kept so that it can be put back after drawing.
					defaultRasterizerState = device.RasterizerState;
					device.RasterizerState = clippingRasterizerState;
					needSetRrasterizer = true;

					try
					{
						device.ScissorRectangle = displayClipped;
					}
					catch (ArgumentException e)
					{
						// If the scissor rectangle is rejected, the error is logged and drawing
						// goes ahead with the scissor state still set.
						Logger.Log(LogCategory.Error, "ArgumentException", "CharacterClip.Draw2D: set_ScissorRectangle - " + e.Message);
					}
				}
			}

			base.Draw2D(spriteBatch);

			if (needSetRrasterizer) {
				parentScreen.ParentGame.GraphicsDevice.RasterizerState = defaultRasterizerState;
			}
		}

		internal void PlayAnim(string animName)
		{
			ClipInstance.Play(animName);
			ClipInstance.Update(0);
		}

		internal void SwingMelee()
		{
			ClipInstance.Play("melee");
			ClipInstance.Update(0);
		}
	}
}
