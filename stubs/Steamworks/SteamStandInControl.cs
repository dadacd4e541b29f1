// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// the control of the local stand-in client, for tests and runs. It is not part of the client API.
namespace Steamworks {
	public static class SteamStandInControl {
		/// <summary>
		/// What the user "types" in the gamepad text dialog; set from STEAM_STANDIN_GAMEPAD_TEXT when the
		/// client starts. Null: the dialog can't open (as outside Big Picture mode) and ShowGamepadTextInput
		/// returns false.
		/// </summary>
		public static string GamepadText { get; set; }

		/// <summary>The last overlay dialog the game opened (e.g. "LobbyInvite"); null if none.</summary>
		public static string LastOverlayDialog { get; internal set; }

		/// <summary>A friend asks this user to join a lobby: GameLobbyJoinRequested_t comes on the next RunCallbacks.</summary>
		public static void RaiseGameLobbyJoinRequest(CSteamID friend, CSteamID lobby) {
			StandInClient.PostCallback(new GameLobbyJoinRequested_t { m_steamIDFriend = friend, m_steamIDLobby = lobby });
		}
	}
}
