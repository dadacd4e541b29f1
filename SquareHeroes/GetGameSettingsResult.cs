/*
 * Byte-sized result of getting game settings: Success or NoLongerExists.
 */
using Steamworks;

namespace SquareHeroes
{
	public enum GetGameSettingsResult : byte
	{
		Success,
		NoLongerExists
	}
}
