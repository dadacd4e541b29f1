/*
 * Level start data: an array of player states paired with ushort keys.
 */
using System.Collections.Generic;
using SquareHeroes.Entities;

namespace SquareHeroes
{
	struct StartLevelParams
	{
		internal KeyValuePair<ushort, PlayerState>[] PlayerStates;
	}
}
