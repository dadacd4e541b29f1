/*
 * Map rotation setting: off, on, or in random order.
 */
namespace SquareHeroes
{
	public enum MapRotation
	{
		Off,
		On,
		Random
	}
}
