/*
 * Byte-sized flags with one bit per player state field, so all eight can be combined in one byte,
 * plus a struct of player spawn parameters.
 */
using System;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;

namespace SquareHeroes
{
	[Flags]
	enum PlayerStates : byte
	{
		None =       0x00,
		HPRatio =    0x01,
		AmmoRatio =  0x02,
		Loot =       0x04,
		Kills =      0x08,
		Deaths =     0x10,
		Position =   0x20,
		AlienKills = 0x40,
        BotPath =    0x80,
	}

	struct PlayerSpawnParams
	{
		internal ushort PlayerId;
		internal Vector2 Pos;
		internal float Delay;	// how long till we're allowed to move
	}
}
