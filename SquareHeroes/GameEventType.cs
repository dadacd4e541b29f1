/*
 * Byte-sized game event kinds, with SwitchLevels at zero as the only one.
 */
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;

namespace SquareHeroes
{
	internal enum GameEventType : byte
	{
		SwitchLevels,
	}
}
