/*
 * Names four enemy behaviour kinds, with Aggressive as the zero default.
 */
namespace SquareHeroes.Entities
{
	public enum EnemyBehaviourType
	{
		Aggressive,
		Explosive,
		Shooter,
		Ship
	}
}
