using Microsoft.Xna.Framework;
using Velrovia.Entities;

namespace Velrovia.UI
{
	/// <summary>
	/// Where and how a UIEntity is laid out, in screen units: measured from the screen centre in
	/// screen heights, y down. On a 1280x720 screen Position (0.25, 0) is the pixel (820, 360) and
	/// Size (0.5, 0.1) is 360x72 pixels. Pivot is the point of the entity, as a fraction of its size,
	/// that sits on Position: (0, 0) its top left, (0.5, 0.5) its centre. Rotation is in degrees.
	/// </summary>
	public class UIEntitySettings : EntitySettings
	{
		public Vector2 Position;

		public Vector2 Size;

		public Vector2 Pivot;

		public float Rotation;

		public Color Tint = Color.White;

		/// <summary>
		/// Drawn instead of Tint while the MenuItem the entity is linked to is selected; none when
		/// left transparent.
		/// </summary>
		public Color SelectedTint = Color.Transparent;

		public bool Visible = true;

		/// <summary>
		/// Sets Position from a pixel position on a screen of that width and height.
		/// </summary>
		public void SetPositionFromPixelPos(Vector2 pixelPos, int screenWidth, int screenHeight)
		{
			Position = (pixelPos - new Vector2(screenWidth, screenHeight) * 0.5f) / screenHeight;
		}

		/// <summary>
		/// Writes these settings' position and size into target, scaled then moved by offset
		/// (target may be these settings).
		/// </summary>
		public void Transform(UIEntitySettings target, Vector2 scale, Vector2 offset)
		{
			target.Position = Position * scale + offset;
			target.Size = Size * scale;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
