/*
 * Holds a player's lifetime counters for kills, deaths, games played and won per connection kind
 * and game mode, and special kill events, plus separate counters that drive achievement progress.
 * FromBinary reads a versioned record in which each newer version appends fields, while ToBinary
 * always writes the full newest layout, so a record written here reads back field for field only
 * when parsed as version 13 or later. MergeInPlayerStats combines two copies by keeping the larger
 * value of each counter, Reset zeroes everything, and ResetAchievementProgress clears only the
 * counters tied to one achievement. Derived properties add counters in int.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Profile
{
    /// <summary>
    /// Plain mutable container: all 48 counters are public value-type fields, and a new instance
    /// starts with each at zero.
    /// </summary>
    public class PlayerStats
    {
        /// <summary>
        /// Experience point amounts per event; only XP_KILL_3_ALIENS is visible outside the class.
        /// </summary>
        public const int XP_KILL_3_ALIENS = 1;
        private const int XP_GAME_WON = 15;
        private const int XP_KILL_BOT = 2;
        private const int XP_KILL_PLAYER = 5;
        private const int XP_KILL_DOUBLE = 10;
        private const int XP_KILL_MULTI = 20;
        private const int XP_KILL_MEGA = 30;
        private const int XP_KILL_DEVO = 40;
        private const int XP_KILL_STREAK = 10;
        private const int XP_KILL_STREAKBREAK = 5;
        private const int XP_KILL_FIRST = 5;
        private const int XP_CAPTURE_GNOME = 10;

        // stats
        public ushort KillsPlayer;
        public ushort KillsBot;
        public uint KillsAlien;
        public ushort DeathsPlayer;
        public ushort DeathsBot;
        public ushort DeathsAlien;
        public ushort DeathsSelf;
        public ushort GamesPlayedInternet;
        public ushort GamesPlayedLan;
        public ushort GamesPlayedLocal;
        public ushort GamesPlayedTournament;
        public ushort GamesWonInternet;
        public ushort GamesWonLan;
        public ushort GamesWonLocal;
        public ushort GamesWonTournament;
        public ushort GamesPlayedDeathmatch;
        public ushort GamesPlayedTeamDeathmatch;
        public ushort GamesPlayedGnomeHunt;
        public ushort GamesPlayedTeamGnomeHunt;
        public ushort GamesPlayedCoop;
        public ushort GamesWonDeathmatch;
        public ushort GamesWonTeamDeathmatch;
        public ushort GamesWonGnomeHunt;
        public ushort GamesWonTeamGnomeHunt;
        public ushort GamesWonCoop;
        public ushort GnomesCaptured;
        public ushort DoubleKills;
        public ushort MultiKills;
        public ushort FirstKills;
        public ushort KillStreaks;
        public ushort StreaksBroken;
        public ushort KillStreakMax;
        public ushort MegaKills;
        public ushort Devastations;
        public ushort Jackpots;
        public ushort GamesHostedWithRemotePlayers;
        public ushort GamesWonInARow;
        public ushort GamesPlayedLastAlive;
        public ushort GamesPlayedTeamLastAlive;
        public ushort GamesPlayedKingslayer;
        public ushort GamesWonLastAlive;
        public ushort GamesWonTeamLastAlive;
        public ushort GamesWonKingslayer;
        /// <summary>
        /// Achievement counters are kept apart from the lifetime counters above, so
        /// ResetAchievementProgress can zero them without losing statistics; FromBinary seeds them
        /// from the lifetime counters for records older than version 13.
        /// </summary>
        public ushort AchievementGamesPlayedInternet;
        public ushort AchievementGamesPlayedLan;
        public ushort AchievementGamesPlayedLocal;
        public ushort AchievementGamesPlayedTournament;
        public ushort AchievementGnomesCaptured;

        /// <summary>
        /// Adds the four achievement games-played counters in int, so the sum cannot wrap: at most
        /// 4 × 65535 = 262140.
        /// </summary>
        public int AchievementGamesPlayedTotal
        {
            get
            {
                return (int)AchievementGamesPlayedInternet +
                    (int)AchievementGamesPlayedLan +
                    (int)AchievementGamesPlayedLocal +
                    (int)AchievementGamesPlayedTournament;
            }
        }

        /// <summary>
        /// Wins over the four connection kinds only; the per-mode win counters are not added in.
        /// </summary>
        public int GamesWonTotal
        {
            get
            {
                return (int)GamesWonInternet +
                    (int)GamesWonLan +
                    (int)GamesWonLocal +
                    (int)GamesWonTournament;
            }
        }

        /// <summary>
        /// Kills of players and bots only; alien kills are excluded.
        /// </summary>
        public int KillsDM
        {
            get
            {
                return (int)KillsPlayer + (int)KillsBot;
            }
        }

        /// <summary>
        /// Deaths to players and bots only; alien and self deaths are excluded.
        /// </summary>
        public int DeathsDM
        {
            get
            {
                return (int)DeathsPlayer + (int)DeathsBot;
            }
        }

        /// <summary>
        /// With zero deaths the ratio is fixed at 1 rather than the kill count: 10 kills and 4
        /// deaths give 2.5, while 10 kills and 0 deaths give 1.
        /// </summary>
        public float KillDeathRatioDM
        {
            get
            {
                return DeathsDM == 0 ? 1 : (float)KillsDM / (float)DeathsDM;
            }
        }

        /// <summary>
        /// Builds a new instance from a record whose layout depends on version. Fields from blocks
        /// newer than version keep their default zero, and a stream that ends early makes
        /// BinaryReader throw EndOfStreamException. Fields carry no tags, so the read order must
        /// match ToBinary exactly.
        /// </summary>
        public static PlayerStats FromBinary(BinaryReader reader, ushort version)
        {
            PlayerStats profileGamer = new PlayerStats();

            profileGamer.KillsPlayer = reader.ReadUInt16();
            profileGamer.KillsBot = reader.ReadUInt16();

            // From version 2 on, alien kills take 4 bytes; versions 0 and 1 store 2 bytes, widened
            // to uint here.
            if (version > 1)
                profileGamer.KillsAlien = reader.ReadUInt32();
            else
                profileGamer.KillsAlien = reader.ReadUInt16();

            // From here through GamesWonTournament the fields are present in every version; a
            // version 1 record is fifteen 2-byte values, 30 bytes.
            profileGamer.DeathsPlayer = reader.ReadUInt16();
            profileGamer.DeathsBot = reader.ReadUInt16();
            profileGamer.DeathsAlien = reader.ReadUInt16();
            profileGamer.DeathsSelf = reader.ReadUInt16();
            profileGamer.GamesPlayedInternet = reader.ReadUInt16();
            profileGamer.GamesPlayedLan = reader.ReadUInt16();
            profileGamer.GamesPlayedLocal = reader.ReadUInt16();
            profileGamer.GamesPlayedTournament = reader.ReadUInt16();
            profileGamer.GamesWonInternet = reader.ReadUInt16();
            profileGamer.GamesWonLan = reader.ReadUInt16();
            profileGamer.GamesWonLocal = reader.ReadUInt16();
            profileGamer.GamesWonTournament = reader.ReadUInt16();
            // Version 2 adds mode-specific games, gnome captures and kill-event counters, taking
            // the record from 30 to 66 bytes (2 more for the wider alien count and 34 for these 17
            // fields).
            if (version > 1)
            {
                profileGamer.GamesPlayedDeathmatch = reader.ReadUInt16();
                profileGamer.GamesPlayedTeamDeathmatch = reader.ReadUInt16();
                profileGamer.GamesPlayedGnomeHunt = reader.ReadUInt16();
                profileGamer.GamesPlayedTeamGnomeHunt = reader.ReadUInt16();
                profileGamer.GamesPlayedCoop = reader.ReadUInt16();
                profileGamer.GamesWonDeathmatch = reader.ReadUInt16();
                profileGamer.GamesWonTeamDeathmatch = reader.ReadUInt16();
                profileGamer.GamesWonGnomeHunt = reader.ReadUInt16();
                profileGamer.GamesWonTeamGnomeHunt = reader.ReadUInt16();
                profileGamer.GamesWonCoop = reader.ReadUInt16();
                profileGamer.GnomesCaptured = reader.ReadUInt16();
                profileGamer.DoubleKills = reader.ReadUInt16();
                profileGamer.MultiKills = reader.ReadUInt16();
                profileGamer.FirstKills = reader.ReadUInt16();
                profileGamer.KillStreaks = reader.ReadUInt16();
                profileGamer.StreaksBroken = reader.ReadUInt16();
                profileGamer.KillStreakMax = reader.ReadUInt16();
            }
            // Version 3 adds three more kill-event counters, 72 bytes in all.
            if (version > 2)
            {
                profileGamer.MegaKills = reader.ReadUInt16();
                profileGamer.Devastations = reader.ReadUInt16();
                profileGamer.Jackpots = reader.ReadUInt16();
            }

            // Versions 4 and 5 add nothing to this record; version 6 adds the hosting and
            // win-streak counters, reaching 76 bytes.
            if (version > 5)
            {
                profileGamer.GamesHostedWithRemotePlayers = reader.ReadUInt16();
                profileGamer.GamesWonInARow = reader.ReadUInt16();
            }

            // Versions 7 to 11 add no fields; version 12 adds the last-alive and kingslayer
            // counters, reaching 88 bytes.
            if (version >= 12)
            {
                profileGamer.GamesPlayedLastAlive = reader.ReadUInt16();
                profileGamer.GamesPlayedTeamLastAlive = reader.ReadUInt16();
                profileGamer.GamesPlayedKingslayer = reader.ReadUInt16();
                profileGamer.GamesWonLastAlive = reader.ReadUInt16();
                profileGamer.GamesWonTeamLastAlive = reader.ReadUInt16();
                profileGamer.GamesWonKingslayer = reader.ReadUInt16();
            }

            // Version 13 stores the five achievement counters, completing the 98-byte layout that
            // ToBinary writes.
            if (version >= 13)
            {
                profileGamer.AchievementGamesPlayedInternet = reader.ReadUInt16();
                profileGamer.AchievementGamesPlayedLan = reader.ReadUInt16();
                profileGamer.AchievementGamesPlayedLocal = reader.ReadUInt16();
                profileGamer.AchievementGamesPlayedTournament = reader.ReadUInt16();
                profileGamer.AchievementGnomesCaptured = reader.ReadUInt16();
            }
            else
            {
                // Older records hold no achievement counters, so progress starts from the lifetime
                // values just read; for a version 0 or 1 record gnome progress starts at 0 because
                // GnomesCaptured was never read.
                profileGamer.AchievementGamesPlayedInternet = profileGamer.GamesPlayedInternet;
                profileGamer.AchievementGamesPlayedLan = profileGamer.GamesPlayedLan;
                profileGamer.AchievementGamesPlayedLocal = profileGamer.GamesPlayedLocal;
                profileGamer.AchievementGamesPlayedTournament = profileGamer.GamesPlayedTournament;
                profileGamer.AchievementGnomesCaptured = profileGamer.GnomesCaptured;
            }

            return profileGamer;
        }

        /// <summary>
        /// Always writes the newest layout with no version marker of its own: 47 ushorts of 2 bytes
        /// and one uint of 4, 98 bytes. Reading it back through FromBinary needs a version of 13 or
        /// more, or later fields shift out of place.
        /// </summary>
        public void ToBinary(BinaryWriter writer)
        {
            writer.Write(KillsPlayer);
            writer.Write(KillsBot);
            // The uint field picks the 4-byte Write overload, matching the version 2 and later
            // read.
            writer.Write(KillsAlien);
            writer.Write(DeathsPlayer);
            writer.Write(DeathsBot);
            writer.Write(DeathsAlien);
            writer.Write(DeathsSelf);
            writer.Write(GamesPlayedInternet);
            writer.Write(GamesPlayedLan);
            writer.Write(GamesPlayedLocal);
            writer.Write(GamesPlayedTournament);
            writer.Write(GamesWonInternet);
            writer.Write(GamesWonLan);
            writer.Write(GamesWonLocal);
            writer.Write(GamesWonTournament);
            writer.Write(GamesPlayedDeathmatch);
            writer.Write(GamesPlayedTeamDeathmatch);
            writer.Write(GamesPlayedGnomeHunt);
            writer.Write(GamesPlayedTeamGnomeHunt);
            writer.Write(GamesPlayedCoop);
            writer.Write(GamesWonDeathmatch);
            writer.Write(GamesWonTeamDeathmatch);
            writer.Write(GamesWonGnomeHunt);
            writer.Write(GamesWonTeamGnomeHunt);
            writer.Write(GamesWonCoop);
            writer.Write(GnomesCaptured);
            writer.Write(DoubleKills);
            writer.Write(MultiKills);
            writer.Write(FirstKills);
            writer.Write(KillStreaks);
            writer.Write(StreaksBroken);
            writer.Write(KillStreakMax);
            writer.Write(MegaKills);
            writer.Write(Devastations);
            writer.Write(Jackpots);
            writer.Write(GamesHostedWithRemotePlayers);
            writer.Write(GamesWonInARow);
            writer.Write(GamesPlayedLastAlive);
            writer.Write(GamesPlayedTeamLastAlive);
            writer.Write(GamesPlayedKingslayer);
            writer.Write(GamesWonLastAlive);
            writer.Write(GamesWonTeamLastAlive);
            writer.Write(GamesWonKingslayer);
            writer.Write(AchievementGamesPlayedInternet);
            writer.Write(AchievementGamesPlayedLan);
            writer.Write(AchievementGamesPlayedLocal);
            writer.Write(AchievementGamesPlayedTournament);
            writer.Write(AchievementGnomesCaptured);
        }

        /// <summary>
        /// Combines two copies by taking, for every counter, the larger of the two values, not
        /// their sum; the result does not depend on which side is merged into which, and merging
        /// the same stats twice changes nothing. Counters are chosen one by one, so the result can
        /// mix sources: 10 kills and 2 deaths merged with 8 kills and 5 deaths gives 10 kills and 5
        /// deaths. A null otherStats throws NullReferenceException.
        /// </summary>
        public void MergeInPlayerStats(PlayerStats otherStats)
        {
            // Math.Max has ushort and uint overloads, so each result keeps the field's own type
            // without a cast.
            KillsPlayer = Math.Max(KillsPlayer, otherStats.KillsPlayer);
            KillsBot = Math.Max(KillsBot, otherStats.KillsBot);
            KillsAlien = Math.Max(KillsAlien, otherStats.KillsAlien);
            DeathsPlayer = Math.Max(DeathsPlayer, otherStats.DeathsPlayer);
            DeathsBot = Math.Max(DeathsBot, otherStats.DeathsBot);
            DeathsAlien = Math.Max(DeathsAlien, otherStats.DeathsAlien);
            DeathsSelf = Math.Max(DeathsSelf, otherStats.DeathsSelf);
            GamesPlayedInternet = Math.Max(GamesPlayedInternet, otherStats.GamesPlayedInternet);
            GamesPlayedLan = Math.Max(GamesPlayedLan, otherStats.GamesPlayedLan);
            GamesPlayedLocal = Math.Max(GamesPlayedLocal, otherStats.GamesPlayedLocal);
            GamesPlayedTournament = Math.Max(GamesPlayedTournament, otherStats.GamesPlayedTournament);
            GamesWonInternet = Math.Max(GamesWonInternet, otherStats.GamesWonInternet);
            GamesWonLan = Math.Max(GamesWonLan, otherStats.GamesWonLan);
            GamesWonLocal = Math.Max(GamesWonLocal, otherStats.GamesWonLocal);
            GamesWonTournament = Math.Max(GamesWonTournament, otherStats.GamesWonTournament);
            GamesPlayedDeathmatch = Math.Max(GamesPlayedDeathmatch, otherStats.GamesPlayedDeathmatch);
            GamesPlayedTeamDeathmatch = Math.Max(GamesPlayedTeamDeathmatch, otherStats.GamesPlayedTeamDeathmatch);
            GamesPlayedGnomeHunt = Math.Max(GamesPlayedGnomeHunt, otherStats.GamesPlayedGnomeHunt);
            GamesPlayedTeamGnomeHunt = Math.Max(GamesPlayedTeamGnomeHunt, otherStats.GamesPlayedTeamGnomeHunt);
            GamesPlayedCoop = Math.Max(GamesPlayedCoop, otherStats.GamesPlayedCoop);
            GamesPlayedLastAlive = Math.Max(GamesPlayedLastAlive, otherStats.GamesPlayedLastAlive);
            GamesPlayedTeamLastAlive = Math.Max(GamesPlayedTeamLastAlive, otherStats.GamesPlayedTeamLastAlive);
            GamesPlayedKingslayer = Math.Max(GamesPlayedKingslayer, otherStats.GamesPlayedKingslayer);
            GamesWonDeathmatch = Math.Max(GamesWonDeathmatch, otherStats.GamesWonDeathmatch);
            GamesWonTeamDeathmatch = Math.Max(GamesWonTeamDeathmatch, otherStats.GamesWonTeamDeathmatch);
            GamesWonGnomeHunt = Math.Max(GamesWonGnomeHunt, otherStats.GamesWonGnomeHunt);
            GamesWonTeamGnomeHunt = Math.Max(GamesWonTeamGnomeHunt, otherStats.GamesWonTeamGnomeHunt);
            GamesWonCoop = Math.Max(GamesWonCoop, otherStats.GamesWonCoop);
            GamesWonLastAlive = Math.Max(GamesWonLastAlive, otherStats.GamesWonLastAlive);
            GamesWonTeamLastAlive = Math.Max(GamesWonTeamLastAlive, otherStats.GamesWonTeamLastAlive);
            GamesWonKingslayer = Math.Max(GamesWonKingslayer, otherStats.GamesWonKingslayer);
            GnomesCaptured = Math.Max(GnomesCaptured, otherStats.GnomesCaptured);
            DoubleKills = Math.Max(DoubleKills, otherStats.DoubleKills);
            MultiKills = Math.Max(MultiKills, otherStats.MultiKills);
            FirstKills = Math.Max(FirstKills, otherStats.FirstKills);
            KillStreaks = Math.Max(KillStreaks, otherStats.KillStreaks);
            StreaksBroken = Math.Max(StreaksBroken, otherStats.StreaksBroken);
            KillStreakMax = Math.Max(KillStreakMax, otherStats.KillStreakMax);
            MegaKills = Math.Max(MegaKills, otherStats.MegaKills);
            Devastations = Math.Max(Devastations, otherStats.Devastations);
            Jackpots = Math.Max(Jackpots, otherStats.Jackpots);
            GamesHostedWithRemotePlayers = Math.Max(GamesHostedWithRemotePlayers, otherStats.GamesHostedWithRemotePlayers);
            // The win streak also keeps the larger value, so a longer streak from either side
            // survives even if the other side's streak was reset to 0.
            GamesWonInARow = Math.Max(GamesWonInARow, otherStats.GamesWonInARow);
            AchievementGamesPlayedInternet = Math.Max(AchievementGamesPlayedInternet, otherStats.AchievementGamesPlayedInternet);
            AchievementGamesPlayedLan = Math.Max(AchievementGamesPlayedLan, otherStats.AchievementGamesPlayedLan);
            AchievementGamesPlayedLocal = Math.Max(AchievementGamesPlayedLocal, otherStats.AchievementGamesPlayedLocal);
            AchievementGamesPlayedTournament = Math.Max(AchievementGamesPlayedTournament, otherStats.AchievementGamesPlayedTournament);
            AchievementGnomesCaptured = Math.Max(AchievementGnomesCaptured, otherStats.AchievementGnomesCaptured);
        }

        /// <summary>
        /// MemberwiseClone copies every field, and since all of them are value types the clone
        /// shares no state with this instance.
        /// </summary>
        public PlayerStats Clone()
        {
            return (PlayerStats)MemberwiseClone();
        }

        /// <summary>
        /// Zeroes all 48 counters, the achievement counters included, unlike
        /// ResetAchievementProgress, which clears only one achievement's counters.
        /// </summary>
        public void Reset()
        {
            KillsPlayer = 0;
            KillsBot = 0;
            KillsAlien = 0;
            DeathsPlayer = 0;
            DeathsBot = 0;
            DeathsAlien = 0;
            DeathsSelf = 0;
            GamesPlayedInternet = 0;
            GamesPlayedLan = 0;
            GamesPlayedLocal = 0;
            GamesPlayedTournament = 0;
            GamesWonInternet = 0;
            GamesWonLan = 0;
            GamesWonLocal = 0;
            GamesWonTournament = 0;
            GamesPlayedDeathmatch = 0;
            GamesPlayedTeamDeathmatch = 0;
            GamesPlayedGnomeHunt = 0;
            GamesPlayedTeamGnomeHunt = 0;
            GamesPlayedCoop = 0;
            GamesPlayedLastAlive = 0;
            GamesPlayedTeamLastAlive = 0;
            GamesPlayedKingslayer = 0;
            GamesWonDeathmatch = 0;
            GamesWonTeamDeathmatch = 0;
            GamesWonGnomeHunt = 0;
            GamesWonTeamGnomeHunt = 0;
            GamesWonCoop = 0;
            GamesWonLastAlive = 0;
            GamesWonTeamLastAlive = 0;
            GamesWonKingslayer = 0;
            GnomesCaptured = 0;
            DoubleKills = 0;
            MultiKills = 0;
            FirstKills = 0;
            KillStreaks = 0;
            StreaksBroken = 0;
            KillStreakMax = 0;
            MegaKills = 0;
            Devastations = 0;
            Jackpots = 0;
            GamesHostedWithRemotePlayers = 0;
            GamesWonInARow = 0;
            AchievementGamesPlayedInternet = 0;
            AchievementGamesPlayedLan = 0;
            AchievementGamesPlayedLocal = 0;
            AchievementGamesPlayedTournament = 0;
            AchievementGnomesCaptured = 0;
        }

        /// <summary>
        /// Clears only the counters behind one achievement so its progress restarts. Only HostHero,
        /// Winning, Gladiator, GnomeHunter and LanParty have cases; any other key does nothing. The
        /// switch compares whole values, so a combined key such as HostHero | Winning (32 + 1024 =
        /// 1056) matches no case and clears nothing.
        /// </summary>
        internal void ResetAchievementProgress(AchievementKey key)
        {
            switch (key)
            {
                case AchievementKey.HostHero:
                    GamesHostedWithRemotePlayers = 0;
                    break;
                case AchievementKey.Winning:
                    GamesWonInARow = 0;
                    break;
                // Gladiator clears all four achievement games-played counters, so it also restarts
                // the LAN count that LanParty uses; the lifetime GamesPlayed counters are left as
                // they are.
                case AchievementKey.Gladiator:
                    AchievementGamesPlayedInternet = 0;
                    AchievementGamesPlayedLocal = 0;
                    AchievementGamesPlayedLan = 0;
                    AchievementGamesPlayedTournament = 0;
                    break;
                case AchievementKey.GnomeHunter:
                    AchievementGnomesCaptured = 0;
                    break;
                case AchievementKey.LanParty:
                    AchievementGamesPlayedLan = 0;
                    break;
            }
        }
    }
}
