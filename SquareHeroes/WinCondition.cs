using Microsoft.Xna.Framework;

namespace SquareHeroes
{
	/// <summary>
	/// The numeric values are used for lists, so new entries must only be appended.
	/// </summary>
	public enum WinCondition
	{
		// Note: do NOT change the order of this after release because it is used for 
		// lists etc
		None = 0,
		Minutes,
		Kills,
		TeamKills, // unused now
		Gnomes,
		Lives,
		TeamLives
	}
}
