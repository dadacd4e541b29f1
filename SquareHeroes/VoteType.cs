/*
 * Names the five vote kinds, from kicking a player to the next match.
 */
namespace SquareHeroes
{
	public enum VoteType
	{
		KickPlayer,
		AddBots,
		RemoveBots,
		ChangeScenario,
		NextMatch
	}
}
