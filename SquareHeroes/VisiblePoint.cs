/*
 * A position paired with the time at which it should be removed.
 */
using Microsoft.Xna.Framework;

namespace SquareHeroes
{
	struct VisiblePoint
	{
		public Vector2 Position;
		public double RemoveTime;
	}
}
