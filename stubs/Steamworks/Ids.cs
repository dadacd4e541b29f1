// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// the ids and handles the game passes around.
namespace Steamworks {
	public struct CSteamID {
		public ulong m_SteamID;

		public CSteamID(ulong id) {
			m_SteamID = id;
		}
	}

	public struct AppId_t {
		internal uint Value;

		public AppId_t(uint value) {
			Value = value;
		}
	}

	/// <summary>Handle of an asynchronous call; its result comes to the CallResult set on it. 0 is no call.</summary>
	public struct SteamAPICall_t {
		internal ulong Value;
	}

	public struct SteamLeaderboard_t {
		internal ulong Value;
	}

	public struct SteamLeaderboardEntries_t {
		internal ulong Value;
	}
}
