using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;

namespace SquareHeroes
{
	/// <summary>
	/// Sent as a byte, so peers must share the same order. Inserting a value would shift every
	/// later id, and at most 256 types fit.
	/// </summary>
	internal enum NetworkPacketType : byte
	{
		PlayerState,
		PlayerInputUpdate,
		PlayerAngleUpdate,
		PlayerWeaponType,
		PlayerBagEquipped,
		GameEvent,
		Chat,
		ChatType,
		PlayerDeath,
		PlayerSpawn,
		RequestGameSettings,
		RequestPostJoinSettings,
		GameSettings,
		SpawnEnemy,
		EnemyState,
		EnemyKilledByPlayer,
		BotState,
		BotTargetChange,
		BotFiredWeapon,
		BotWeaponType,
		BotBagEquipped,
		BotAdded,
		PlayerFactionChange,
		StartLevel,
		SpawnCrate,
		CrateDestroyed,
		LoadoutChanged,
		BagWeaponFired,
		KickPlayer,
		SwitchTeams,
		RequestSwitchTeams,
		SpawnGnome,
		GnomeTeamCaptured,
		GnomePlayerCaptured,
		NotifyMachineReady, // send when machine is ready to receive PlayerSpawn
		NotifyMatchEnded, // send when match is over and dialog is over and we're at the main menu
		BombState,
		ProximityMineCountdown,
		PlayerFiredWeapon,
		WeaponStartedHoldingDown,
		VoteStartRequest,
		VoteStarted,
		Vote,
		VoteEnded
	}
}
