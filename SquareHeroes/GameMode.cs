/*
 * Names the eight game modes, several with a team variant.
 */
namespace SquareHeroes
{
	public enum GameMode
	{
		Survival,
		Kingslayer,
		Deathmatch,
		TeamDeathmatch,
		GnomeHunt,
		TeamGnomeHunt,
		StayAlive,
		TeamStayAlive
	}
}
