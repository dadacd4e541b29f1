/*
 * Names the kinds of damage a hit can carry, defaulting to Unspecified.
 */
using Microsoft.Xna.Framework;
using Velrovia;
using FarseerPhysics.Dynamics;

namespace SquareHeroes.Entities
{
	public enum DamageType
	{
		Unspecified,
		Touch,
		Projectile,
		Explosion,
		Melee,
		Network
	}
}
