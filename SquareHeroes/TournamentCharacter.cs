/*
 * Ushort-backed tournament characters, where None uses ushort.MaxValue so it stays clear of the
 * others.
 */
namespace SquareHeroes
{
	public enum TournamentCharacter : ushort
	{
		AlienKing,
		Robot,
		Monster,
		Octopus,
		Bird,
		Fish,
		Player,
		None = ushort.MaxValue
	}
}
