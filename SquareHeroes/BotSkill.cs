/*
 * Names five bot skill levels, ordered from Idiotic up to Elite.
 */
namespace SquareHeroes
{
	public enum BotSkill
	{
		Idiotic,
		Easy,
		Medium,
		Hard,
		Elite 
	}
}
