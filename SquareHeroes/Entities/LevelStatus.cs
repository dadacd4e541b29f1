using System.Collections.Generic;

namespace SquareHeroes.Entities
{
	/// <summary>
	/// The state of a running level, taken by LevelScreen.GetLevelStatus and applied on a peer
	/// that joins mid-match. Seconds is the clock of the current LevelState (time since the
	/// countdown started, time left in the match, or time till the next level).
	/// </summary>
	public class LevelStatus
	{
		public LevelState LevelState;
		public float Seconds;
		public Faction Faction;
		public KeyValuePair<ushort, PlayerState>[] PlayerStates;
		public GnomeSpawnManagerStatus GnomeSpawnManagerStatus;
		public GnomeStatus GnomeStatus;
		public CrateManagerStatus CrateManagerStatus;
		public bool IsFirstKillDone;
		public byte RedScore;
		public byte BlueScore;
	}
}
