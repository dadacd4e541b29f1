/*
 * Optional extra tournament win condition: none, killing streak or jackpot.
 */
namespace SquareHeroes
{
	public enum TournamentExtraWinCondition
	{
		None,
		KillingStreak,
		Jackpot
	}
}
