using Microsoft.Xna.Framework;

namespace Velrovia
{
	/// <summary>
	/// Constants of the level's physical world (metres, seconds; Y up).
	/// </summary>
	public static class LevelConstants
	{
		public static readonly Vector2 GravitationalAcceleration = new Vector2(0, -40f);
	}
}
