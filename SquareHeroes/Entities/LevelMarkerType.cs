/*
 * Names three level marker kinds: player, crate and gnome spawns.
 */
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Entities
{
	public enum LevelMarkerType
	{
		PlayerSpawn,
		CrateSpawn,
		GnomeSpawn,

	}
}
