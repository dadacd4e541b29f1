/*
 * Names the level phases in order, from waiting for players to post-game.
 */
namespace SquareHeroes.Entities
{
	public enum LevelState
	{
		WaitingForPlayers,
		CountingDownToStartGame,
		InGame,
		PostGame
	}
}
