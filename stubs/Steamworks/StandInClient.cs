// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// the local stand-in client. It runs when STEAM_STANDIN_USER names its one user; what the game
// stores (users, achievements, leaderboards, lobbies) is kept in tab-separated files in
// STEAM_STANDIN_DIR (default: <system temp>/steam-standin), shared by every stand-in client on
// the machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Steamworks {
	internal static class StandInClient {
		internal static bool Running;
		internal static ulong UserId;
		internal static string PersonaName;
		static string folder;
		static ulong lastCall;
		static readonly Queue<Action> pending = new Queue<Action>();
		static string joinFriend;
		static long nextJoinLookup;

		internal static bool Start() {
			string name = Environment.GetEnvironmentVariable("STEAM_STANDIN_USER");
			if (String.IsNullOrEmpty(name))
				return false;
			string id = Environment.GetEnvironmentVariable("STEAM_STANDIN_ID");
			UserId = String.IsNullOrEmpty(id) ? IdFromName(name) : UInt64.Parse(id);
			PersonaName = name;
			folder = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
			if (String.IsNullOrEmpty(folder))
				folder = Path.Combine(Path.GetTempPath(), "steam-standin");
			Directory.CreateDirectory(folder);

			List<string[]> users = Read("users.txt");
			users.RemoveAll(u => u[0] == UserId.ToString());
			users.Add(new[] { UserId.ToString(), name });
			Write("users.txt", users);

			joinFriend = Environment.GetEnvironmentVariable("STEAM_STANDIN_JOIN_FRIEND");
			SteamStandInControl.GamepadText = Environment.GetEnvironmentVariable("STEAM_STANDIN_GAMEPAD_TEXT");
			Running = true;
			return true;
		}

		internal static void Stop() {
			// Leaving the client leaves the lobbies this user owns.
			List<string[]> lobbies = Read("lobbies.txt");
			lobbies.RemoveAll(l => l[1] == UserId.ToString());
			Write("lobbies.txt", lobbies);
			pending.Clear();
			Running = false;
		}

		/// <summary>A steady id for a persona name: the individual-account prefix and a 32-bit FNV-1a hash of the name.</summary>
		static ulong IdFromName(string name) {
			uint hash = 2166136261;
			foreach (byte b in Encoding.UTF8.GetBytes(name))
				hash = (hash ^ b) * 16777619;
			return 0x0110000100000000UL | hash;
		}

		internal static void Post(Action action) {
			pending.Enqueue(action);
		}

		internal static void PostCallback<T>(T data) {
			Post(() => Callback<T>.Dispatch(data));
		}

		/// <summary>Starts a call whose result is made at once and delivered on the next pump.</summary>
		internal static SteamAPICall_t PostResult<T>(T data) {
			ulong call = ++lastCall;
			Post(() => CallResult<T>.Complete(call, data));
			return new SteamAPICall_t { Value = call };
		}

		internal static void Pump() {
			if (Running && joinFriend != null && Environment.TickCount64 >= nextJoinLookup)
				LookForFriendLobby();
			// Only what was posted before this pump runs now; what the handlers post waits for the next.
			for (int n = pending.Count; n > 0; n--)
				pending.Dequeue()();
		}

		/// <summary>STEAM_STANDIN_JOIN_FRIEND: once that friend (persona name or id) owns a lobby, the friend asks this user to join it.</summary>
		static void LookForFriendLobby() {
			nextJoinLookup = Environment.TickCount64 + 1000;
			string friendId = joinFriend;
			string[] user = Read("users.txt").FirstOrDefault(u => u[1] == joinFriend);
			if (user != null)
				friendId = user[0];
			string[] lobby = Read("lobbies.txt").FirstOrDefault(l => l[1] == friendId);
			if (lobby != null) {
				joinFriend = null;
				SteamStandInControl.RaiseGameLobbyJoinRequest(new CSteamID(UInt64.Parse(friendId)), new CSteamID(UInt64.Parse(lobby[0])));
			}
		}

		internal static List<string[]> Read(string file) {
			string path = Path.Combine(folder, file);
			if (!File.Exists(path))
				return new List<string[]>();
			return File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
		}

		internal static void Write(string file, IEnumerable<string[]> rows) {
			File.WriteAllLines(Path.Combine(folder, file), rows.Select(r => String.Join("\t", r)));
		}
	}
}
