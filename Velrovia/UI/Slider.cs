using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Entities;
using Velrovia.Inputs;

namespace Velrovia.UI
{
	/// <summary>
	/// A value picked along a track: left and right on the menu item linked to it step it, the
	/// mouse drags it. OnValueChanged is raised when the user changes it, not when it is set.
	/// </summary>
	public class Slider : Image
	{
		public new SliderSettings Settings;

		public event Action<Slider> OnValueChanged;

		Texture2D handleTexture;
		float proportion;

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<SliderSettings>(settings);
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			if (!string.IsNullOrEmpty(Settings.HandleTextureName))
			{
				handleTexture = parentScreen.Content.Load<Texture2D>(Settings.HandleTextureName);
			}
		}

		/// <summary>
		/// Where the handle is along the track, 0 to 1.
		/// </summary>
		public float SliderProportion
		{
			get { return proportion; }
			set { proportion = MathHelper.Clamp(value, 0f, 1f); }
		}

		/// <summary>
		/// The proportion as a value from MinValue to MaxValue.
		/// </summary>
		public float SliderValue
		{
			get { return MathHelper.Lerp(Settings.MinValue, Settings.MaxValue, proportion); }
			set { SliderProportion = (value - Settings.MinValue) / (Settings.MaxValue - Settings.MinValue); }
		}

		void ChangeProportion(float value)
		{
			float old = proportion;
			SliderProportion = value;
			if (proportion != old && OnValueChanged != null)
			{
				OnValueChanged(this);
			}
		}

		internal override bool HandleItemInput(MenuInputs input)
		{
			switch (input)
			{
				case MenuInputs.Left:
					ChangeProportion(proportion - Settings.Step);
					return true;
				case MenuInputs.Right:
					ChangeProportion(proportion + Settings.Step);
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Moves the handle under the mouse's pixel x.
		/// </summary>
		internal void DragTo(int mouseX)
		{
			Rectangle track = DestRect;
			if (track.Width > 0)
			{
				ChangeProportion((mouseX - track.Left) / (float)track.Width);
			}
		}

		public override void Draw2D(SpriteBatch spriteBatch)
		{
			base.Draw2D(spriteBatch);

			if (handleTexture != null)
			{
				Rectangle track = DestRect;
				Vector2 size = Settings.HandleSize * parentScreen.ParentGame.ScreenHeight;
				Vector2 centre = new Vector2(track.Left + proportion * track.Width, track.Center.Y);
				Rectangle handle = new Rectangle((int)(centre.X - size.X * 0.5f), (int)(centre.Y - size.Y * 0.5f), (int)size.X, (int)size.Y);
				spriteBatch.Draw(handleTexture, handle, GetDrawColour());
			}
		}
	}
}
