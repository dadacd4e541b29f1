// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// achievements of the user (achievements-<id>.txt, rows: name, 0|1, written by StoreStats) and
// leaderboards (leaderboards.txt, rows: board[, user, score]). Ranks count from 0, best score first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks {
	public static class SteamUserStats {
		/// <summary>Null until RequestCurrentStats has delivered UserStatsReceived_t.</summary>
		static Dictionary<string, bool> achievements;
		static readonly List<string> boards = new List<string>();
		static readonly List<LeaderboardEntry_t[]> downloads = new List<LeaderboardEntry_t[]>();

		static string AchievementsFile {
			get { return "achievements-" + StandInClient.UserId + ".txt"; }
		}

		public static bool RequestCurrentStats() {
			StandInClient.Post(() => {
				achievements = StandInClient.Read(AchievementsFile).ToDictionary(r => r[0], r => r[1] == "1");
				Callback<UserStatsReceived_t>.Dispatch(new UserStatsReceived_t());
			});
			return true;
		}

		/// <summary>False for a name the client doesn't know (the stand-in knows the names stored in its file).</summary>
		public static bool GetAchievement(string pchName, out bool pbAchieved) {
			pbAchieved = false;
			return achievements != null && achievements.TryGetValue(pchName, out pbAchieved);
		}

		public static bool SetAchievement(string pchName) {
			if (achievements == null)
				return false;
			achievements[pchName] = true;
			return true;
		}

		public static bool StoreStats() {
			if (achievements == null)
				return false;
			StandInClient.Write(AchievementsFile, achievements.Select(a => new[] { a.Key, a.Value ? "1" : "0" }));
			return true;
		}

		/// <summary>Result LeaderboardFindResult_t; the board is made if it is new.</summary>
		public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType) {
			List<string[]> rows = StandInClient.Read("leaderboards.txt");
			if (!rows.Any(r => r[0] == pchLeaderboardName)) {
				rows.Add(new[] { pchLeaderboardName });
				StandInClient.Write("leaderboards.txt", rows);
			}
			if (!boards.Contains(pchLeaderboardName))
				boards.Add(pchLeaderboardName);
			return StandInClient.PostResult(new LeaderboardFindResult_t {
				m_hSteamLeaderboard = new SteamLeaderboard_t { Value = (ulong)(boards.IndexOf(pchLeaderboardName) + 1) },
				m_bLeaderboardFound = 1
			});
		}

		/// <summary>The board's scores, best first.</summary>
		static List<string[]> Ranked(string board) {
			return StandInClient.Read("leaderboards.txt").Where(r => r[0] == board && r.Length == 3).OrderByDescending(r => Int32.Parse(r[2])).ToList();
		}

		/// <summary>Result LeaderboardScoreUploaded_t; KeepBest keeps the user's higher score.</summary>
		public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount) {
			string board = boards[(int)hSteamLeaderboard.Value - 1];
			string user = StandInClient.UserId.ToString();
			int rankPrevious = Ranked(board).FindIndex(r => r[1] == user);
			List<string[]> rows = StandInClient.Read("leaderboards.txt");
			string[] mine = rows.FirstOrDefault(r => r[0] == board && r.Length == 3 && r[1] == user);
			bool changed = mine == null || nScore > Int32.Parse(mine[2]);
			if (changed) {
				rows.Remove(mine);
				rows.Add(new[] { board, user, nScore.ToString() });
				StandInClient.Write("leaderboards.txt", rows);
			}
			return StandInClient.PostResult(new LeaderboardScoreUploaded_t {
				m_bScoreChanged = (byte)(changed ? 1 : 0),
				m_nScore = nScore,
				m_nGlobalRankPrevious = rankPrevious,
				m_nGlobalRankNew = Ranked(board).FindIndex(r => r[1] == user)
			});
		}

		/// <summary>Result LeaderboardScoresDownloaded_t with the entries ranked nRangeStart to nRangeEnd.</summary>
		public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd) {
			List<string[]> ranked = Ranked(boards[(int)hSteamLeaderboard.Value - 1]);
			LeaderboardEntry_t[] entries = Enumerable.Range(0, ranked.Count).Where(i => i >= nRangeStart && i <= nRangeEnd).Select(i => new LeaderboardEntry_t {
				m_steamIDUser = new CSteamID(UInt64.Parse(ranked[i][1])),
				m_nGlobalRank = i,
				m_nScore = Int32.Parse(ranked[i][2])
			}).ToArray();
			downloads.Add(entries);
			return StandInClient.PostResult(new LeaderboardScoresDownloaded_t {
				m_hSteamLeaderboardEntries = new SteamLeaderboardEntries_t { Value = (ulong)downloads.Count },
				m_cEntryCount = entries.Length
			});
		}

		/// <summary>No details are kept, so pDetails is left as it is.</summary>
		public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax) {
			LeaderboardEntry_t[] entries = downloads[(int)hSteamLeaderboardEntries.Value - 1];
			pLeaderboardEntry = index >= 0 && index < entries.Length ? entries[index] : default(LeaderboardEntry_t);
			return index >= 0 && index < entries.Length;
		}
	}
}
