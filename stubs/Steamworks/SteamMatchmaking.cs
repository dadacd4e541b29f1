// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// lobbies, kept in lobbies.txt (rows: lobby, owner[, key, value]) so every stand-in user on the
// machine sees them. CreateLobby/JoinLobby/SetLobbyData/LeaveLobby are for the game's lobby host
// and SquareHeroesGame.JoinSteamLobby.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks {
	public static class SteamMatchmaking {
		/// <summary>Result LobbyCreated_t; the owner also gets LobbyEnter_t. Every stand-in user may see and join it (type and size are not kept).</summary>
		public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) {
			ulong lobby = (ulong)Random.Shared.NextInt64(1, Int64.MaxValue);
			List<string[]> lobbies = StandInClient.Read("lobbies.txt");
			lobbies.Add(new[] { lobby.ToString(), StandInClient.UserId.ToString() });
			StandInClient.Write("lobbies.txt", lobbies);
			StandInClient.PostCallback(new LobbyEnter_t { m_ulSteamIDLobby = lobby });
			return StandInClient.PostResult(new LobbyCreated_t { m_ulSteamIDLobby = lobby });
		}

		/// <summary>Result and callback LobbyEnter_t.</summary>
		public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) {
			LobbyEnter_t entered = new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID };
			StandInClient.PostCallback(entered);
			return StandInClient.PostResult(entered);
		}

		/// <summary>The owner leaving ends the lobby.</summary>
		public static void LeaveLobby(CSteamID steamIDLobby) {
			List<string[]> lobbies = StandInClient.Read("lobbies.txt");
			string lobby = steamIDLobby.m_SteamID.ToString();
			if (lobbies.RemoveAll(l => l[0] == lobby && l[1] == StandInClient.UserId.ToString()) > 0)
				StandInClient.Write("lobbies.txt", lobbies);
		}

		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) {
			List<string[]> lobbies = StandInClient.Read("lobbies.txt");
			string lobby = steamIDLobby.m_SteamID.ToString();
			string[] owner = lobbies.FirstOrDefault(l => l[0] == lobby);
			if (owner == null)
				return false;
			lobbies.RemoveAll(l => l[0] == lobby && l.Length == 4 && l[2] == pchKey);
			lobbies.Add(new[] { lobby, owner[1], pchKey, pchValue });
			StandInClient.Write("lobbies.txt", lobbies);
			return true;
		}

		/// <summary>"" when the lobby or the key is unknown.</summary>
		public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) {
			string lobby = steamIDLobby.m_SteamID.ToString();
			string[] row = StandInClient.Read("lobbies.txt").FirstOrDefault(l => l[0] == lobby && l.Length == 4 && l[2] == pchKey);
			return row != null ? row[3] : "";
		}

		/// <summary>LobbyDataUpdate_t comes on the next pump.</summary>
		public static void RequestLobbyData(CSteamID steamIDLobby) {
			StandInClient.PostCallback(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID });
		}
	}
}
