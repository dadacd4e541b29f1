/*
 * Names the combo kinds, from a first kill through streaks to Jackpot.
 */
namespace SquareHeroes.Entities
{
	enum ComboType
	{
		FirstKill,
		DoubleKill,
		MultiKill,
		MegaKill,
		DevastationKill,
		KillingStreak,
		StreakBreaker,
		Suicidal,
		Jackpot
	}
}
