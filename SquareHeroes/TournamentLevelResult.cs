/*
 * Tournament level outcomes ranked from losing badly to winning big, after None.
 */
namespace SquareHeroes
{
	public enum TournamentLevelResult
	{
		None,
		LoseBadly,
		Lose,
		Win,
		WinBig
	}
}
