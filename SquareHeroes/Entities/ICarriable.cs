/*
 * Contract for a carriable object: its carrier, its physics Body, and calls to start and stop a
 * carry.
 */
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
	interface ICarriable
	{
		SquareHeroesEntity Carrier { get; }
		Body Body { get; }
		bool CanCarry { get; }

		void StartCarry(SquareHeroesEntity carrier);
		void StopCarry(SquareHeroesEntity carrier);

	}
}
