using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Entities;
using Velrovia.Graphics;

namespace Velrovia.UI
{
	/// <summary>
	/// A texture (or the SourceRect part of it) stretched over its settings' Size. Setting Scale
	/// stretches it otherwise; DefaultSettingsScale is the scale the settings give.
	/// </summary>
	public class Image : UIEntity, IDrawable2D
	{
		public ImageSettings Settings;

		public Texture2D Texture;

		public Rectangle? SourceRect;

		public Vector2 DefaultSettingsScale { get; private set; }

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<ImageSettings>(settings);
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			if (!string.IsNullOrEmpty(Settings.TextureName))
			{
				Texture = parentScreen.Content.Load<Texture2D>(Settings.TextureName);
			}

			LayoutFromSettings();
		}

		/// <summary>
		/// The size of the texture part drawn, in texels.
		/// </summary>
		protected override Vector2 UnscaledSize
		{
			get
			{
				if (SourceRect.HasValue)
				{
					return new Vector2(SourceRect.Value.Width, SourceRect.Value.Height);
				}
				return Texture == null ? Vector2.One : new Vector2(Texture.Width, Texture.Height);
			}
		}

		public override void OnSettingsTransformed()
		{
			Vector2 texels = UnscaledSize;
			position = ToPixels(Settings.Position);
			origin = Settings.Pivot * texels;
			rotRadians = MathHelper.ToRadians(Settings.Rotation);
			scale = Settings.Size == Vector2.Zero ? Vector2.One : Settings.Size * parentScreen.ParentGame.ScreenHeight / texels;
			DefaultSettingsScale = scale;
		}

		public virtual void Draw2D(SpriteBatch spriteBatch)
		{
			if (Texture != null)
			{
				spriteBatch.Draw(Texture, position, SourceRect, GetDrawColour(), rotRadians, origin, scale, SpriteEffects.None, 0);
			}
		}

		public virtual int LayerID
		{
			get { return 0; }
		}

		public virtual float DrawOrder
		{
			get { return 0; }
		}
	}
}
