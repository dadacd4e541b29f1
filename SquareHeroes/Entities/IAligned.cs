/*
 * Lets any implementing type expose a readable and settable Faction.
 */
namespace SquareHeroes.Entities
{
	public interface IAligned
	{
		Faction Faction { get; set; }
	}
}
