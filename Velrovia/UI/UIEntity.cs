using System;
using Microsoft.Xna.Framework;
using Velrovia.Entities;
using Velrovia.Inputs;

namespace Velrovia.UI
{
	/// <summary>
	/// An entity of a screen's 2D layout, placed by its UIEntitySettings. Position is the pixel
	/// position of its pivot; Origin is the pivot within its unscaled size, Scale stretches that
	/// size. The entities laid out from their settings do so again when the screen size changes and
	/// when OnSettingsTransformed is called after their settings were changed.
	/// </summary>
	public abstract class UIEntity : Entity
	{
		/// <summary>
		/// The settings, when they are UIEntitySettings.
		/// </summary>
		internal UIEntitySettings UISettings;

		/// <summary>
		/// Set by the MenuItem the entity is linked to: selected, it is drawn in SelectedTint;
		/// disabled, faded.
		/// </summary>
		internal bool IsMenuItemSelected;
		internal bool IsMenuItemDisabled;

		protected Vector2 position;
		protected Vector2 origin;
		protected Vector2 scale = Vector2.One;
		protected float rotRadians;
		protected Color tint = Color.White;
		protected byte alpha = 255;

		bool followsScreenSize;

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			UISettings = settings as UIEntitySettings;
			if (UISettings != null)
			{
				IsVisible = UISettings.Visible;
				tint = UISettings.Tint;
				rotRadians = MathHelper.ToRadians(UISettings.Rotation);
			}
		}

		/// <summary>
		/// Activates the entity, first initializing it on that screen when it isn't yet.
		/// </summary>
		public void Activate(GameScreen screen)
		{
			if (!IsInitialized)
			{
				Initialize(screen);
			}
			Activate();
		}

		public override void Deinitialize()
		{
			if (followsScreenSize)
			{
				followsScreenSize = false;
				parentScreen.ParentGame.OnScreenSizeChanged -= HandleScreenSizeChanged;
			}
			base.Deinitialize();
		}

		public virtual Vector2 Position
		{
			get { return position; }
			set { position = value; }
		}

		public virtual Vector2 Origin
		{
			get { return origin; }
			set { origin = value; }
		}

		public virtual Vector2 Scale
		{
			get { return scale; }
			set { scale = value; }
		}

		public virtual float RotRadians
		{
			get { return rotRadians; }
			set { rotRadians = value; }
		}

		public virtual Color Tint
		{
			get { return tint; }
			set { tint = value; }
		}

		/// <summary>
		/// Opacity on top of the tint's own.
		/// </summary>
		public virtual byte Alpha
		{
			get { return alpha; }
			set { alpha = value; }
		}

		/// <summary>
		/// The pixel rectangle covered (before rotation). Setting it moves the entity there and
		/// stretches it over the rectangle.
		/// </summary>
		public virtual Rectangle DestRect
		{
			get
			{
				Vector2 topLeft = position - origin * scale;
				Vector2 size = UnscaledSize * scale;
				return new Rectangle((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y), (int)Math.Round(size.X), (int)Math.Round(size.Y));
			}
			set
			{
				Vector2 unscaled = UnscaledSize;
				if (unscaled.X > 0 && unscaled.Y > 0)
				{
					scale = new Vector2(value.Width / unscaled.X, value.Height / unscaled.Y);
				}
				position = new Vector2(value.X, value.Y) + origin * scale;
			}
		}

		/// <summary>
		/// The pixel size at Scale one: by default the settings' Size.
		/// </summary>
		protected virtual Vector2 UnscaledSize
		{
			get { return UISettings == null ? Vector2.Zero : UISettings.Size * parentScreen.ParentGame.ScreenHeight; }
		}

		/// <summary>
		/// Lays the entity out again from its settings, after they were changed.
		/// </summary>
		public virtual void OnSettingsTransformed()
		{
			position = ToPixels(UISettings.Position);
			origin = UISettings.Pivot * UnscaledSize;
			scale = Vector2.One;
			rotRadians = MathHelper.ToRadians(UISettings.Rotation);
		}

		/// <summary>
		/// Called when the MenuItem the entity is linked to is selected or no longer selected.
		/// </summary>
		public virtual void OnMenuItemSelectionChanged(bool isSelected)
		{
			IsMenuItemSelected = isSelected;
		}

		/// <summary>
		/// Menu input passed on by the MenuItem the entity is linked to; true when it was used.
		/// </summary>
		internal virtual bool HandleItemInput(MenuInputs input)
		{
			return false;
		}

		/// <summary>
		/// The MenuItem the entity is linked to became the current item, reached that way.
		/// </summary>
		internal virtual void OnItemEntered(MenuInputs fromDirection)
		{
		}

		/// <summary>
		/// Places the entity's pivot at a position in screen units; its settings stay as they are.
		/// </summary>
		public void SetPositionFromScreenCoords(Vector2 screenPosition)
		{
			Position = ToPixels(screenPosition);
		}

		protected Vector2 ToPixels(Vector2 screenPosition)
		{
			VelroviaGame game = parentScreen.ParentGame;
			return screenPosition * game.ScreenHeight + new Vector2(game.ScreenWidth, game.ScreenHeight) * 0.5f;
		}

		/// <summary>
		/// Lays out from the settings now and whenever the screen size changes.
		/// </summary>
		protected void LayoutFromSettings()
		{
			OnSettingsTransformed();
			if (!followsScreenSize)
			{
				followsScreenSize = true;
				parentScreen.ParentGame.OnScreenSizeChanged += HandleScreenSizeChanged;
			}
		}

		void HandleScreenSizeChanged(int width, int height)
		{
			OnSettingsTransformed();
		}

		/// <summary>
		/// The tint to draw with: SelectedTint while the linked item is selected, times Alpha,
		/// faded while the linked item is disabled.
		/// </summary>
		protected Color GetDrawColour()
		{
			Color colour = IsMenuItemSelected && UISettings != null && UISettings.SelectedTint.A > 0 ? UISettings.SelectedTint : tint;
			colour.A = (byte)(colour.A * (alpha / 255f) * (IsMenuItemDisabled ? 0.4f : 1f));
			return colour;
		}
	}
}
