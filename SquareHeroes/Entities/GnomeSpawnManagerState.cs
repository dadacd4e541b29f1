/*
 * Names the gnome spawning states: spawning, spawned, or stopped.
 */
namespace SquareHeroes.Entities
{
	public enum GnomeSpawnManagerState
	{
		SpawningGnome,
		GnomeSpawned,
		Stopped
	}
}
