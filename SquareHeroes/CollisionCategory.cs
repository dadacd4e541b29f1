/*
 * Gives each kind of game object its own power-of-two bit and builds, for each kind, a mask of the
 * kinds it collides with, so testing whether a mask includes a category is a single bitwise check.
 */
namespace SquareHeroes
{
	/// <summary>
	/// Single-bit flags. The *CollidesWith values are unions of these used as collision masks.
	/// </summary>
	public enum CollisionCategory
	{
		/// <summary>
		/// Default is zero, so it sets no bit and matches no mask.
		/// </summary>
		Default = 				0,
		Terrain =				1,
		Player =				2,
		PlayerBullet =			4,
		OtherPlayers =			8,
		Enemy =					16,
		EnemyBullet =			32,
		EnemyGib =				64,
		Sensor =				128,
		Pickup =				256,
		Crate =					512,
		BlueFaction =			1024,
		RedFactionBullets =		2048,
		RedFaction =			4096,
		BlueFactionBullets =	8192,
		PlayerMelee =			16384,
		Skull =					32768,
		Mine =					65536,
		/// <summary>
		/// Sheep is bit 17. Any new category needs the next unused power of two, because a shared
		/// bit would make two categories indistinguishable in every mask.
		/// </summary>
		Sheep =					131072,

		/// <summary>
		/// Every bit set, so terrain collides with every category.
		/// </summary>
		TerrainCollidesWith = int.MaxValue,

		PlayerCollidesWith =
		Terrain |
		Enemy |
		EnemyBullet |
		Pickup |
		Crate,

		PlayerBulletCollidesWith =
		Terrain |
		OtherPlayers |
		Enemy |
		EnemyBullet |
		Crate,

		/// <summary>
		/// This adds PlayerBullet to the bullet mask: 569 plus 4 gives 573.
		/// </summary>
		PlayerMeleeCollidesWith = PlayerBulletCollidesWith | PlayerBullet,

		EnemyCollidesWith =
		Terrain |
		Player |
		PlayerBullet |
		PlayerMelee,

		/// <summary>
		/// Unlike EnemyCollidesWith, this mask has no Terrain bit.
		/// </summary>
		EnemyShipCollidesWith =
		Player |
		PlayerBullet |
		PlayerMelee,

		EnemyBulletCollidesWith =
		Terrain |
		Player |
		PlayerBullet,

		EnemyGibCollidesWith =
		Terrain | 
		Crate,

		SensorCollidesWith = 
		Player,

		PickupCollidesWith =
		Terrain |
		Player |
		Pickup |
		Skull,

		CrateCollidesWith =
		Terrain |
		Player |
		PlayerBullet |
		PlayerMelee,

		GravityFieldCollidesWith =
		Pickup,

		SkullCollidesWith =
		Terrain | Pickup,

		MineCollidesWith =
		Terrain | PlayerBullet
	}
}
