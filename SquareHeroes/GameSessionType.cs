/*
 * Names where a game session runs: offline, LAN or internet.
 */
namespace SquareHeroes
{
	public enum GameSessionType
	{
		Offline,
		LAN,
		Internet
	}
}
