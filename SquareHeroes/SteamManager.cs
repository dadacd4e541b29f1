/*
 * Wraps the Steam API for startup, friend invites, leaderboards and the gamepad text box. Once
 * TryInitialize succeeds, Update must run regularly, since every registered callback and call
 * result, including Network's lobby-created one, only fires inside it. A friend's invite asks the
 * player first, then leaves any level and enters the Steam lobby. Entering it as a non-host
 * requests the lobby data. The host name read from that data drives an internet search, which
 * joins the first session hosted under that name. Leaderboards are cached by name, and each wraps
 * its own asynchronous find, upload and download.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using System.Net.Sockets;
using System.Linq;
using System.IO;
using SquareHeroes.Menu;
using SquareHeroes.Resources;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes {
	public static class SteamManager {
		/// <summary>
		/// Network writes the host's gamertag under this key when it creates a lobby, and
		/// OnLobbyDataUpdated reads it back to find the session.
		/// </summary>
		public const String LOBBY_DATA_HOST_NAME_KEY = "host_name";
		/// <summary>
		/// Set by OnJoinedLobby and cleared by the next lobby data update, so only that first
		/// update starts a search and later updates are ignored.
		/// </summary>
		static bool isRequestingLobbyData;
		/// <summary>
		/// Held in fields so each registration lives as long as the class.
		/// </summary>
		static Callback<UserStatsReceived_t> userStatsReceivedCallback;
		static Callback<GameOverlayActivated_t> overlayActivatedCallback;
		static CallResult<NumberOfCurrentPlayers_t> numberOfCurrentPlayersCallback;
		static Callback<GameLobbyJoinRequested_t> joinLobbyRequestedCallback;
		static Callback<LobbyEnter_t> lobbyEnteredCallback;
		static Callback<LobbyDataUpdate_t> lobbyDataCallback;
		static Callback<GamepadTextInputDismissed_t> gamepadTextInputDismissed;

		/// <summary>
		/// One SteamLeaderboard per name, so its Steam find runs once.
		/// </summary>
		static Dictionary<String, SteamLeaderboard> leaderboards = new Dictionary<string, SteamLeaderboard>();

		public static Boolean IsInitalized { get; private set; }
		public static Nullable<UInt64> GameID { get; private set; }
		public static Nullable<CSteamID> SteamID { get; private set; }
		public static String PlayersName { get; private set; }

		/// <summary>
		/// Throws on a second call or on mismatched Steamworks binaries. Restarting means Steam
		/// relaunches the game and this process should exit. Failed leaves every callback
		/// unregistered.
		/// </summary>
		public static InitializeSteamResult TryInitialize(UInt32 appId) {
			if (IsInitalized)
				throw new InvalidOperationException("Already initialized");
			if (!Packsize.Test()) {
				throw new InvalidOperationException("[Steamworks.NET] Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.");
			}
			if (!DllCheck.Test()) {
				throw new InvalidOperationException("[Steamworks.NET] DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.");
			}

			if (SteamAPI.RestartAppIfNecessary(new AppId_t(appId)))
				return InitializeSteamResult.Restarting;

			if (!SteamAPI.Init()) {
				IsInitalized = false;
				return InitializeSteamResult.Failed;
			}
			// Registered only after SteamAPI.Init succeeds.
			userStatsReceivedCallback = Callback<UserStatsReceived_t>.Create(OnUserStatsRecieved);
			overlayActivatedCallback = Callback<GameOverlayActivated_t>.Create(OnSteamOverlayActivated);
			numberOfCurrentPlayersCallback = CallResult<NumberOfCurrentPlayers_t>.Create(OnNumberOfPlayersGot);
			joinLobbyRequestedCallback = Callback<GameLobbyJoinRequested_t>.Create(OnGameLobbyJoinRequested);
			lobbyEnteredCallback = Callback<LobbyEnter_t>.Create(OnJoinedLobby);
			lobbyDataCallback = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdated);
			gamepadTextInputDismissed = Callback<GamepadTextInputDismissed_t>.Create(OnGamepadTextInputDismissed);

			PlayersName = SteamFriends.GetPersonaName();
			SteamID = SteamUser.GetSteamID();

			SteamUserStats.RequestCurrentStats();
			IsInitalized = true;
			return InitializeSteamResult.Success;
		}

		/// <summary>
		/// The first call for a name starts the find and calls back later. Any later call calls
		/// back at once with the cached instance, whose IsValid may still be false while its find
		/// is pending.
		/// </summary>
		public static SteamLeaderboard FindOrCreateLeaderboard(String name, Action<SteamLeaderboard> onLeaderboardFound = null) {
			SteamLeaderboard leaderboard = null;
			if (!leaderboards.TryGetValue(name, out leaderboard)) {
				leaderboard = new SteamLeaderboard(name, onLeaderboardFound);
				leaderboards[name] = leaderboard;
			} else {
				if (onLeaderboardFound != null)
					onLeaderboardFound(leaderboard);
			}
			return leaderboard;
		}

		/// <summary>
		/// Fires when the text box from ShowGamepadTextInput closes. The stored callback runs once
		/// with Steam's result and the text, then is cleared.
		/// </summary>
		static void OnGamepadTextInputDismissed(GamepadTextInputDismissed_t param) {
			UInt32 textLength = SteamUtils.GetEnteredGamepadTextLength();
			String text = String.Empty;
			// One extra character of room for the string's terminator; for example, 5 entered
			// characters ask for 6.
			Boolean result  =SteamUtils.GetEnteredGamepadTextInput(out text, textLength + 1);
			if (onGamepadTextEntered != null) {
				onGamepadTextEntered(result, text);
				onGamepadTextEntered = null;
			}
		}

		/// <summary>
		/// Skipped when initialization failed or never ran.
		/// </summary>
		public static void Shutdown() {
			if (IsInitalized)
				SteamAPI.Shutdown();
		}

		/// <summary>
		/// Dispatches Steam's pending callbacks and call results on this thread.
		/// </summary>
		public static void Update() {
			SteamAPI.RunCallbacks();
		}

		static void OnUserStatsRecieved(UserStatsReceived_t args) {
		}

		static void OnSteamOverlayActivated(GameOverlayActivated_t args) {
		}

		static void OnNumberOfPlayersGot(NumberOfCurrentPlayers_t args, bool result) {
		}

		/// <summary>
		/// A missing persona name becomes empty so the message still formats. On Yes, a level in
		/// play is exited before the lobby is joined.
		/// </summary>
		static void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t args) {
			String name = SteamFriends.GetFriendPersonaName(args.m_steamIDFriend);
			if (name == null)
				name = "";
			MessageBoxHelper.Show(Strings.MessageBox_JoinFriend_Title,String.Format(Strings.MessageBox_JoinFriend_Text,name),x=>{
				if (x == MessageBoxResponse.Yes) {
					if (SquareHeroesGame.Instance.CurrentLevel != null)
						SquareHeroesGame.Instance.CurrentLevel.LevelController.ExitLevel(null);
					SquareHeroesGame.Instance.JoinSteamLobby(args.m_steamIDLobby.m_SteamID);
				}
			},MessageBoxButtons.YesNo);

		}

		/// <summary>
		/// Searches internet games filtered by the host name and joins only the first whose
		/// HostGamertag matches exactly. An empty or absent name does nothing, and the current
		/// session is left only once a name is found.
		/// </summary>
		static void OnLobbyDataUpdated(LobbyDataUpdate_t args) {
			if (isRequestingLobbyData) {
				isRequestingLobbyData = false;
				var value = SteamMatchmaking.GetLobbyData(new CSteamID(args.m_ulSteamIDLobby), LOBBY_DATA_HOST_NAME_KEY);
				if (!String.IsNullOrEmpty(value)) {
					Network.LeaveAnyNetworkSession();
					Network.FindGamesAsync(FindGamesOption.Internet, new NetworkSessionProperties(), avaliableSessions => {
						foreach (var session in avaliableSessions) {
							if (session.HostGamertag == value) {
								Network.JoinGameAsync(session, (result, failReason) => {

								}, null);
								break;
							}
						}

					}, value, PlatformUserType.None);
				}
			}
		}

		/// <summary>
		/// Entering a lobby as the host, which happens when it creates one, or while disconnected
		/// from the server, asks for no data.
		/// </summary>
		static void OnJoinedLobby(LobbyEnter_t args) {
			if (!NetworkSession.IsConnectedToServer)
				return;
			if (Network.IsHost)
				return;

			isRequestingLobbyData = true;
			SteamMatchmaking.RequestLobbyData(new CSteamID(args.m_ulSteamIDLobby));
		}

		/// <summary>
		/// One pending callback; a new text box replaces it.
		/// </summary>
		static Action<bool, String> onGamepadTextEntered;

		/// <summary>
		/// True only for the host of a loaded level with a Steam lobby and fewer gamers than the
		/// scenario allows. Network makes a lobby only for PlayerMatch sessions.
		/// </summary>
		public static bool CanInviteFriends {
			get {
				if (SquareHeroesGame.Instance.CurrentLevel != null && Network.IsHost) {
					if (Network.Session.SessionType == NetworkSessionType.SystemLink || Network.Session.SessionType == NetworkSessionType.PlayerMatch) {
						if (Network.SteamLobbyId != null) {
							return Network.Session.AllGamers.Count < GameStatus.Instance.Scenario.MaxPlayers;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The callback is kept only when Steam shows the text box; the return value says whether
		/// it did.
		/// </summary>
		public static bool ShowGamepadTextInput(bool multiline, String description, UInt32 maxLength, String existingText, Action<bool, String> OnTextEntered) {
			Boolean result = SteamUtils.ShowGamepadTextInput(EGamepadTextInputMode.k_EGamepadTextInputModeNormal, multiline ? EGamepadTextInputLineMode.k_EGamepadTextInputLineModeMultipleLines : EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine, description, maxLength, existingText);
			if (result)
				onGamepadTextEntered = OnTextEntered;
			return result;
		}
	}
	public struct SteamLeaderboardEntry {
		public String Name { get; set; }
		public Int32 Rank { get; set; }
		public Int32 Score { get; set; }
	}

	/// <summary>
	/// Its IsValid turns true once Steam finds or creates the board. Upload and download each keep
	/// one pending callback, replaced by the next call and cleared after firing.
	/// </summary>
	public class SteamLeaderboard {

		public Boolean IsValid { get; private set; }
		internal String Name;
		internal CallResult<LeaderboardFindResult_t> leaderboardFindResult;
		internal CallResult<LeaderboardScoresDownloaded_t> leaderboardScoresDownloaded;
		internal CallResult<LeaderboardScoreUploaded_t> leaderboardScoreUploaded;
		internal SteamLeaderboard_t leaderboard;
		Action<SteamLeaderboard> onLeaderboardFoundCallback;
		Action<List<SteamLeaderboardEntry>> onEntriesDownloadedCallback;
		Action<UploadScoreResult> onScoreUploadedCallback;

		/// <summary>
		/// Created if absent, with descending sort, so higher scores rank first, and numeric
		/// display.
		/// </summary>
		public SteamLeaderboard(String name, Action<SteamLeaderboard> onLeaderboardFound) {
			this.Name = name;
			this.leaderboardFindResult = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFindResult);
			this.leaderboardScoresDownloaded = CallResult<LeaderboardScoresDownloaded_t>.Create(OnLeaderboardScoresDownloaded);
			this.leaderboardScoreUploaded = CallResult<LeaderboardScoreUploaded_t>.Create(OnLeaderboardScoreUploaded);

			IsValid = false;
			onLeaderboardFoundCallback = onLeaderboardFound;
			SteamAPICall_t apiCall = SteamUserStats.FindOrCreateLeaderboard(name, ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);
			leaderboardFindResult.Set(apiCall);
		}

		/// <summary>
		/// On an I/O failure or a board not found, IsValid stays false and the callback receives
		/// null instead of this.
		/// </summary>
		void OnLeaderboardFindResult(LeaderboardFindResult_t pCallback, bool bIOFailure) {
			if (!bIOFailure && pCallback.m_bLeaderboardFound != 0) {
				this.leaderboard = pCallback.m_hSteamLeaderboard;
				IsValid = true;
			}
			if (onLeaderboardFoundCallback != null) {
				onLeaderboardFoundCallback(this.IsValid ? this : null);
				onLeaderboardFoundCallback = null;
			}
		}

		/// <summary>
		/// Returns false without calling Steam while the board is not valid. Without a callback,
		/// the upload runs but its result is not listened for.
		/// </summary>
		public Boolean UploadScore(Int32 score, Action<UploadScoreResult> onScoreUploaded) {
			if (!IsValid)
				return false;

			this.onScoreUploadedCallback = onScoreUploaded;
			// KeepBest with descending sort keeps the higher score; for example, a stored 500 and
			// an upload of 300 leave 500, and ScoreChanged comes back false.
			SteamAPICall_t apiCall = SteamUserStats.UploadLeaderboardScore(leaderboard, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, score, new int[0], 0);
			if (onScoreUploadedCallback != null)
				leaderboardScoreUploaded.Set(apiCall);
			return true;
		}

		void OnLeaderboardScoreUploaded(LeaderboardScoreUploaded_t pCallback, bool bIOFailure) {
			if (this.onScoreUploadedCallback != null) {
				UploadScoreResult result = new UploadScoreResult() {
					ScoreChanged = pCallback.m_bScoreChanged != 0,
					Score = pCallback.m_nScore,
					RankNew = pCallback.m_nGlobalRankNew,
					RankPrevious = pCallback.m_nGlobalRankPrevious,
				};
				onScoreUploadedCallback(result);
				onScoreUploadedCallback = null;
			}
		}

		public void DownloadEntries(ELeaderboardDataRequest requestType, Int32 rangeStart, Int32 rangeEnd, Action<List<SteamLeaderboardEntry>> onEntriesDownloaded) {
			this.onEntriesDownloadedCallback = onEntriesDownloaded;

			SteamAPICall_t apiCall = SteamUserStats.DownloadLeaderboardEntries(leaderboard, requestType, rangeStart, rangeEnd);
			leaderboardScoresDownloaded.Set(apiCall);
			
		}

		/// <summary>
		/// An entry Steam fails to return is skipped, so the list can be shorter than
		/// m_cEntryCount. A count of 0 gives an empty list.
		/// </summary>
		void OnLeaderboardScoresDownloaded(LeaderboardScoresDownloaded_t pCallback, bool bIOFailure) {
			List<SteamLeaderboardEntry> entries = new List<SteamLeaderboardEntry>();

			for (int i = 0; i < pCallback.m_cEntryCount; i++) {
				LeaderboardEntry_t leaderboardEntry;
				if (SteamUserStats.GetDownloadedLeaderboardEntry(pCallback.m_hSteamLeaderboardEntries, i, out leaderboardEntry, null, 0)) {
					entries.Add(new SteamLeaderboardEntry() {
						Name = Steamworks.SteamFriends.GetFriendPersonaName(leaderboardEntry.m_steamIDUser),
						Rank = leaderboardEntry.m_nGlobalRank,
						Score = leaderboardEntry.m_nScore
					});
				}
			}
			if (onEntriesDownloadedCallback != null) {
				onEntriesDownloadedCallback(entries);
				onEntriesDownloadedCallback = null;
			}
		}
	}

	/// <summary>
	/// Routes text entry to Steam's gamepad text box. The callback gets Steam's result and the
	/// entered text once the box closes.
	/// </summary>
	static class TextInputManager {
		public static void ShowDialog(bool multiline, string title, uint maxLength, string defaultText, Action<Boolean,String> callback) {
			SteamManager.ShowGamepadTextInput(multiline, title, maxLength, defaultText, callback);
		}
		
	}
}
