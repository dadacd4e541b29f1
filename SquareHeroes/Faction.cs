/*
 * Flags enum of factions where Blue and Red are distinct single bits and None is zero.
 */
using System;
using Velrovia;

namespace SquareHeroes
{
	[Flags]
	public enum Faction
	{
		None = 0,
		Blue = 1024,
		Red = 4096
	}
}
