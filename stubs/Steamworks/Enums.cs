// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// the enum values the game passes.
namespace Steamworks {
	public enum ELeaderboardSortMethod {
		k_ELeaderboardSortMethodDescending
	}

	public enum ELeaderboardDisplayType {
		k_ELeaderboardDisplayTypeNumeric
	}

	public enum ELeaderboardUploadScoreMethod {
		k_ELeaderboardUploadScoreMethodKeepBest
	}

	/// <summary>Global: the entries ranked rangeStart to rangeEnd (ranks from 0).</summary>
	public enum ELeaderboardDataRequest {
		k_ELeaderboardDataRequestGlobal
	}

	public enum EGamepadTextInputMode {
		k_EGamepadTextInputModeNormal
	}

	public enum EGamepadTextInputLineMode {
		k_EGamepadTextInputLineModeSingleLine,
		k_EGamepadTextInputLineModeMultipleLines
	}

	public enum ELobbyType {
		k_ELobbyTypeFriendsOnly
	}
}
