/*
 * Contract for objects with current and maximum HP, where DoHit applies damage and returns a
 * float.
 */
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
	interface IHealthy
	{
		bool IsAlive { get; }
		float CurrentHP { get; set; }
		float MaximumHP { get; set; }

		float DoHit(float damage, DamageType type, Vector2 origin, 
			SquareHeroesEntity source, SquareHeroesEntity aggressor, Velrovia.Entities.Entity implement);
	}
}
