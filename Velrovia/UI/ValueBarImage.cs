using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.UI
{
	/// <summary>
	/// A bar over an entity showing an amount from 0 to 1: the texture is drawn that far across,
	/// at HiddenOpacity unless ForceShow shows it fully for a while. Position is its top left;
	/// ZoomFactor scales it with the camera.
	/// </summary>
	public class ValueBarImage : Image
	{
		/// <summary>
		/// Seconds a bar stays fully shown after ForceShow.
		/// </summary>
		const float ShowTime = 2f;

		public static float HiddenOpacity = 1f;

		public float Amount = 1f;

		public float ZoomFactor = 1f;

		float showTimeLeft;
		float flickerTimeLeft;

		public void SetAmount(float maxValue, float currentValue)
		{
			Amount = maxValue > 0 ? MathHelper.Clamp(currentValue / maxValue, 0f, 1f) : 0f;
		}

		public void ForceShow()
		{
			showTimeLeft = ShowTime;
		}

		/// <summary>
		/// Shows the bar fully, blinking for the first seconds given.
		/// </summary>
		public void ForceShowAndFlicker(float seconds)
		{
			flickerTimeLeft = seconds;
			showTimeLeft = ShowTime + seconds;
		}

		/// <summary>
		/// The bar's pixel size at the current zoom.
		/// </summary>
		public Vector2 ZoomedSize
		{
			get { return UnscaledSize * scale * ZoomFactor; }
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			showTimeLeft -= dt;
			flickerTimeLeft -= dt;
		}

		public override void Draw2D(SpriteBatch spriteBatch)
		{
			if (Texture == null || (flickerTimeLeft > 0 && (int)(flickerTimeLeft * 8) % 2 == 1))
			{
				return;
			}

			Vector2 texels = UnscaledSize;
			Vector2 size = ZoomedSize;
			Rectangle source = SourceRect ?? new Rectangle(0, 0, Texture.Width, Texture.Height);
			source.Width = (int)(texels.X * Amount);
			Rectangle destination = new Rectangle((int)position.X, (int)position.Y, (int)(size.X * Amount), (int)size.Y);

			Color colour = GetDrawColour();
			if (showTimeLeft <= 0)
			{
				colour.A = (byte)(colour.A * HiddenOpacity);
			}
			spriteBatch.Draw(Texture, destination, source, colour);
		}
	}
}
