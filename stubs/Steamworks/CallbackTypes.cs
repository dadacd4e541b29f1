// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// the data of the callbacks and call results, with the fields the game reads.
namespace Steamworks {
	public struct UserStatsReceived_t {
	}

	public struct GameOverlayActivated_t {
	}

	public struct NumberOfCurrentPlayers_t {
	}

	public struct GamepadTextInputDismissed_t {
	}

	/// <summary>A friend asks to join a lobby (the stand-in raises it through SteamStandInControl).</summary>
	public struct GameLobbyJoinRequested_t {
		public CSteamID m_steamIDLobby;
		public CSteamID m_steamIDFriend;
	}

	public struct LobbyCreated_t {
		public ulong m_ulSteamIDLobby;
	}

	public struct LobbyEnter_t {
		public ulong m_ulSteamIDLobby;
	}

	public struct LobbyDataUpdate_t {
		public ulong m_ulSteamIDLobby;
	}

	public struct LeaderboardFindResult_t {
		public SteamLeaderboard_t m_hSteamLeaderboard;
		public byte m_bLeaderboardFound;
	}

	/// <summary>Ranks count from 0; -1 is no rank.</summary>
	public struct LeaderboardScoreUploaded_t {
		public byte m_bScoreChanged;
		public int m_nScore;
		public int m_nGlobalRankNew;
		public int m_nGlobalRankPrevious;
	}

	public struct LeaderboardScoresDownloaded_t {
		public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries;
		public int m_cEntryCount;
	}

	public struct LeaderboardEntry_t {
		public CSteamID m_steamIDUser;
		public int m_nGlobalRank;
		public int m_nScore;
	}
}
