/*
 * Names the three outcomes of Steam initialisation: restarting, failed or success.
 */
namespace SquareHeroes
{
	public enum InitializeSteamResult
	{
		Restarting,
		Failed,
		Success
	}
}
