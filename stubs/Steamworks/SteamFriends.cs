// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// names of the user and of the other stand-in users, and the overlay (which only records the dialog).
using System;
using System.Linq;

namespace Steamworks {
	public static class SteamFriends {
		public static string GetPersonaName() {
			return StandInClient.PersonaName;
		}

		/// <summary>The name of any stand-in user seen on this machine; "" for an unknown id.</summary>
		public static string GetFriendPersonaName(CSteamID steamIDFriend) {
			string[] user = StandInClient.Read("users.txt").FirstOrDefault(u => u[0] == steamIDFriend.m_SteamID.ToString());
			return user != null ? user[1] : "";
		}

		public static void ActivateGameOverlay(string pchDialog) {
			SteamStandInControl.LastOverlayDialog = pchDialog;
			Console.WriteLine("Steam stand-in: overlay " + pchDialog);
			StandInClient.PostCallback(new GameOverlayActivated_t());
		}
	}
}
