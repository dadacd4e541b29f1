using Microsoft.Xna.Framework;

namespace Velrovia.UI
{
	public static class UIUtils
	{
		/// <summary>
		/// A position in screen units as a fraction of the screen, (0, 0) top left to (1, 1)
		/// bottom right, on a screen of that aspect ratio.
		/// </summary>
		public static Vector2 ToScreenSpace(Vector2 screenUnits, float aspectRatio)
		{
			return new Vector2(screenUnits.X / aspectRatio + 0.5f, screenUnits.Y + 0.5f);
		}
	}
}
