/*
 * Tracks a player's lifetime counters, saves and loads them in a versioned binary layout, merges
 * two copies, and turns the gains between two snapshots into XP. FromBinary reads fields in the
 * order ToBinary writes them, skipping blocks newer than the saved version. ToBinary writes every
 * block, so its output needs a version of 13 or higher to be read back in full. MergeInPlayerStats
 * keeps the larger value of each field. GetXPDifferenceAndApplyTo prices the gains over a previous
 * snapshot and then advances that snapshot, so each gain earns XP once while leftover alien kills
 * carry forward.
 */
using System;

namespace SquareHeroes.Profile {
    /// <summary>
    /// Player statistic that can be tracked
    /// </summary>
    public class PlayerStats
    {
        /// <summary>
        /// XP gained for killing 3 aliens
        /// </summary>
        public const int XP_KILL_3_ALIENS = 1;

        /// <summary>
        /// KillsAlien alone is 32-bit; saves from version 1 or below stored it in 16 bits, which
        /// FromBinary widens.
        /// </summary>
        public ushort KillsPlayer;
        public ushort KillsBot;
        public uint KillsAlien;

        /// <summary>
        /// DeathsAlien and DeathsSelf are tracked but stay out of DeathsDM and the kill/death
        /// ratio.
        /// </summary>
        public ushort DeathsPlayer;
        public ushort DeathsBot;
        public ushort DeathsAlien;
        public ushort DeathsSelf;

        /// <summary>
        /// How many games we played that count towards achievements
        /// </summary>
        public ushort AchievementGamesPlayedInternet;
        /// <summary>
        /// These achievement counters are kept apart from the GamesPlayed counters.
        /// ResetAchievementProgress zeroes them while the lifetime totals stay, and saves older
        /// than version 13 seed them from those totals.
        /// </summary>
        public ushort AchievementGamesPlayedLan;
        public ushort AchievementGamesPlayedLocal;
        public ushort AchievementGamesPlayedTournament;

        /// <summary>
        /// Number of gnomes captured that count towards achievements
        /// </summary>
        public ushort AchievementGnomesCaptured;

        /// <summary>
        /// Games played and won per connection type; the four won counters make up GamesWonTotal,
        /// which drives win XP.
        /// </summary>
        public ushort GamesPlayedInternet;
        public ushort GamesPlayedLan;
        public ushort GamesPlayedLocal;
        public ushort GamesPlayedTournament;

        public ushort GamesWonInternet;
        public ushort GamesWonLan;
        public ushort GamesWonLocal;
        public ushort GamesWonTournament;

        /// <summary>
        /// Adds in int, so four counters at the ushort maximum of 65535 sum to 262140 without
        /// overflow.
        /// </summary>
        public int AchievementGamesPlayedTotal {
            get {
                return (int)AchievementGamesPlayedInternet + (int)AchievementGamesPlayedLan
                    + (int)AchievementGamesPlayedLocal + (int)AchievementGamesPlayedTournament;
            }
        }

        /// <summary>
        /// A single win in any connection type raises this by 1, which is worth XP_GAME_WON (15) in
        /// GetXPDifference.
        /// </summary>
        public int GamesWonTotal {
            get {
                return (int)GamesWonInternet + (int)GamesWonLan + (int)GamesWonLocal + (int)GamesWonTournament;
            }
        }
        
        /// <summary>
        /// How many games of each type we played
        /// </summary>
        public ushort GamesPlayedDeathmatch, GamesPlayedTeamDeathmatch;
        /// <summary>
        /// The mode counters come from two save versions: deathmatch, gnome hunt and coop from
        /// version 2, last-alive and kingslayer from version 12. Older saves leave them at zero.
        /// </summary>
        public ushort GamesPlayedGnomeHunt, GamesPlayedTeamGnomeHunt;
        public ushort GamesPlayedCoop;
        public ushort GamesPlayedLastAlive, GamesPlayedTeamLastAlive;
        public ushort GamesPlayedKingslayer;

        /// <summary>
        /// How many games of each type we won
        /// </summary>
        public ushort GamesWonDeathmatch, GamesWonTeamDeathmatch;
        public ushort GamesWonGnomeHunt, GamesWonTeamGnomeHunt;
        public ushort GamesWonCoop;
        public ushort GamesWonLastAlive, GamesWonTeamLastAlive;
        public ushort GamesWonKingslayer;

        /// <summary>
        /// The number of gnomes captured
        /// </summary>
        public ushort GnomesCaptured;

        /// <summary>
        /// Counts how many times we killed 2/multi/first character
        /// </summary>
        public ushort DoubleKills, MultiKills, FirstKills;

        /// <summary>
        /// Kill streaks
        /// </summary>
        public ushort KillStreaks, StreaksBroken;
        /// <summary>
        /// KillStreakMax holds the longest streak, not a count like the counters beside it.
        /// </summary>
        public ushort KillStreakMax;
        public ushort MegaKills, Devastations, Jackpots;

        /// <summary>
        /// Achievement progress counters that ResetAchievementProgress zeroes for HostHero and
        /// Winning.
        /// </summary>
        public ushort GamesHostedWithRemotePlayers;
        public ushort GamesWonInARow;

        /// <summary>
        /// XP per unit of gain in the matching counter. For example, 2 new bot kills plus 1 double
        /// kill earn 2 * 2 + 10 = 14.
        /// </summary>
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

        /// <summary>
        /// Only player and bot kills count here; alien kills stay out of the ratio.
        /// </summary>
        public int KillsDM { get { return (int)KillsPlayer + (int)KillsBot; } }
        public int DeathsDM { get { return (int)DeathsPlayer + (int)DeathsBot; } }
        /// <summary>
        /// With zero deaths the ratio is 1.0 whatever the kills: 12 kills and 4 deaths give 3.0,
        /// but 12 kills and 0 deaths give 1.0.
        /// </summary>
        public float KillDeathRatioDM { get { return this.DeathsDM != 0 ? (float)KillsDM / (float)DeathsDM : 1.0f; } }

        /// <summary>
        /// Create empty stats
        /// </summary>
        public PlayerStats()
        {
        }

        /// <summary>
        /// From binary
        /// </summary>
        public static PlayerStats FromBinary(System.IO.BinaryReader reader, ushort version)
        {
            // Fields are read in exactly ToBinary's order. Each later block is read only when the
            // saved version includes it, and skipped fields keep the constructor's zeros.
            var value = new PlayerStats();
            value.KillsPlayer = reader.ReadUInt16();
            value.KillsBot = reader.ReadUInt16();
            // Version 1 and below stored this in 16 bits; reading the wrong width would shift
            // every later field by two bytes.
            if (version > 1)
                value.KillsAlien = reader.ReadUInt32();
            else
                value.KillsAlien = reader.ReadUInt16();
            // The deaths and per-connection counters follow; they are read for every version.
            value.DeathsPlayer = reader.ReadUInt16();
            value.DeathsBot = reader.ReadUInt16();
            value.DeathsAlien = reader.ReadUInt16();
            value.DeathsSelf = reader.ReadUInt16();
            value.GamesPlayedInternet = reader.ReadUInt16();
            value.GamesPlayedLan = reader.ReadUInt16();
            value.GamesPlayedLocal = reader.ReadUInt16();
            value.GamesPlayedTournament = reader.ReadUInt16();
            value.GamesWonInternet = reader.ReadUInt16();
            value.GamesWonLan = reader.ReadUInt16();
            value.GamesWonLocal = reader.ReadUInt16();
            value.GamesWonTournament = reader.ReadUInt16();

            // added in v2
            if (version > 1) {
                // The version 2 block holds the per-mode counters, gnomes captured and the
                // kill-type counters.
                value.GamesPlayedDeathmatch = reader.ReadUInt16();
                value.GamesPlayedTeamDeathmatch = reader.ReadUInt16();
                value.GamesPlayedGnomeHunt = reader.ReadUInt16();
                value.GamesPlayedTeamGnomeHunt = reader.ReadUInt16();
                value.GamesPlayedCoop = reader.ReadUInt16();
                value.GamesWonDeathmatch = reader.ReadUInt16();
                value.GamesWonTeamDeathmatch = reader.ReadUInt16();
                value.GamesWonGnomeHunt = reader.ReadUInt16();
                value.GamesWonTeamGnomeHunt = reader.ReadUInt16();
                value.GamesWonCoop = reader.ReadUInt16();
                value.GnomesCaptured = reader.ReadUInt16();
                value.DoubleKills = reader.ReadUInt16();
                value.MultiKills = reader.ReadUInt16();
                value.FirstKills = reader.ReadUInt16();
                value.KillStreaks = reader.ReadUInt16();
                value.StreaksBroken = reader.ReadUInt16();
                value.KillStreakMax = reader.ReadUInt16();
            }

            // added in v3
            if (version > 2) {
                value.MegaKills = reader.ReadUInt16();
                value.Devastations = reader.ReadUInt16();
                value.Jackpots = reader.ReadUInt16();
            }

            // Added in v6
            if (version > 5)
            {
                // Version 6 and later hold the two counters behind HostHero and Winning progress.
                value.GamesHostedWithRemotePlayers = reader.ReadUInt16();
                value.GamesWonInARow = reader.ReadUInt16();
            }

            // Added in v12
            if (version >= 12)
            {
                // Version 12 is the first save holding these six last-alive and kingslayer
                // counters.
                value.GamesPlayedLastAlive = reader.ReadUInt16();
                value.GamesPlayedTeamLastAlive = reader.ReadUInt16();
                value.GamesPlayedKingslayer = reader.ReadUInt16();
                value.GamesWonLastAlive = reader.ReadUInt16();
                value.GamesWonTeamLastAlive = reader.ReadUInt16();
                value.GamesWonKingslayer = reader.ReadUInt16();
            }

            // Added in v13
            if (version >= 13)
            {
                // Version 13 and later store the achievement counters as their own fields.
                value.AchievementGamesPlayedInternet = reader.ReadUInt16();
                value.AchievementGamesPlayedLan = reader.ReadUInt16();
                value.AchievementGamesPlayedLocal = reader.ReadUInt16();
                value.AchievementGamesPlayedTournament = reader.ReadUInt16();
                value.AchievementGnomesCaptured = reader.ReadUInt16();
            }
            else
            {
                // Older saves had no separate achievement counters, so these start from the
                // lifetime totals and progress toward achievements carries over.
                value.AchievementGamesPlayedInternet = value.GamesPlayedInternet;
                value.AchievementGamesPlayedLan = value.GamesPlayedLan;
                value.AchievementGamesPlayedLocal = value.GamesPlayedLocal;
                value.AchievementGamesPlayedTournament = value.GamesPlayedTournament;
                value.AchievementGnomesCaptured = value.GnomesCaptured;
            }

            return value;
        }

        /// <summary>
        /// To binary
        /// </summary>
        public void ToBinary(System.IO.BinaryWriter writer)
        {
            // Writes every block unconditionally, with KillsAlien as 32 bits, in FromBinary's
            // order. A new field belongs at the end here with a matching version-gated read there,
            // or older saves would parse out of step.
            writer.Write(KillsPlayer);
            writer.Write(KillsBot);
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

        public void MergeInPlayerStats(PlayerStats otherStats)
        {
            // Each field takes the larger of the two values, not their sum, so merging with
            // itself, or with stats no larger in any field, changes nothing.
            this.KillsPlayer = Math.Max(this.KillsPlayer, otherStats.KillsPlayer);
            this.KillsBot = Math.Max(this.KillsBot, otherStats.KillsBot);
            // KillsAlien compares as uint; it is the one 32-bit field in the merge.
            this.KillsAlien = Math.Max(this.KillsAlien, otherStats.KillsAlien);

            this.DeathsPlayer = Math.Max(this.DeathsPlayer, otherStats.DeathsPlayer);
            this.DeathsBot = Math.Max(this.DeathsBot, otherStats.DeathsBot);
            this.DeathsAlien = Math.Max(this.DeathsAlien, otherStats.DeathsAlien);
            this.DeathsSelf = Math.Max(this.DeathsSelf, otherStats.DeathsSelf);

            this.GamesPlayedInternet = Math.Max(this.GamesPlayedInternet, otherStats.GamesPlayedInternet);
            this.GamesPlayedLan = Math.Max(this.GamesPlayedLan, otherStats.GamesPlayedLan);
            this.GamesPlayedLocal = Math.Max(this.GamesPlayedLocal, otherStats.GamesPlayedLocal);
            this.GamesPlayedTournament = Math.Max(this.GamesPlayedTournament, otherStats.GamesPlayedTournament);

            this.GamesWonInternet = Math.Max(this.GamesWonInternet, otherStats.GamesWonInternet);
            this.GamesWonLan = Math.Max(this.GamesWonLan, otherStats.GamesWonLan);
            this.GamesWonLocal = Math.Max(this.GamesWonLocal, otherStats.GamesWonLocal);
            this.GamesWonTournament = Math.Max(this.GamesWonTournament, otherStats.GamesWonTournament);

            this.GamesPlayedDeathmatch = Math.Max(this.GamesPlayedDeathmatch, otherStats.GamesPlayedDeathmatch);
            this.GamesPlayedTeamDeathmatch = Math.Max(this.GamesPlayedTeamDeathmatch, otherStats.GamesPlayedTeamDeathmatch);
            this.GamesPlayedGnomeHunt = Math.Max(this.GamesPlayedGnomeHunt, otherStats.GamesPlayedGnomeHunt);
            this.GamesPlayedTeamGnomeHunt = Math.Max(this.GamesPlayedTeamGnomeHunt, otherStats.GamesPlayedTeamGnomeHunt);
            this.GamesPlayedCoop = Math.Max(this.GamesPlayedCoop, otherStats.GamesPlayedCoop);
            this.GamesPlayedLastAlive = Math.Max(this.GamesPlayedLastAlive, otherStats.GamesPlayedLastAlive);
            this.GamesPlayedTeamLastAlive = Math.Max(this.GamesPlayedTeamLastAlive, otherStats.GamesPlayedTeamLastAlive);
            this.GamesPlayedKingslayer = Math.Max(this.GamesPlayedKingslayer, otherStats.GamesPlayedKingslayer);

            this.GamesWonDeathmatch = Math.Max(this.GamesWonDeathmatch, otherStats.GamesWonDeathmatch);
            this.GamesWonTeamDeathmatch = Math.Max(this.GamesWonTeamDeathmatch, otherStats.GamesWonTeamDeathmatch);
            this.GamesWonGnomeHunt = Math.Max(this.GamesWonGnomeHunt, otherStats.GamesWonGnomeHunt);
            this.GamesWonTeamGnomeHunt = Math.Max(this.GamesWonTeamGnomeHunt, otherStats.GamesWonTeamGnomeHunt);
            this.GamesWonCoop = Math.Max(this.GamesWonCoop, otherStats.GamesWonCoop);
            this.GamesWonLastAlive = Math.Max(this.GamesWonLastAlive, otherStats.GamesWonLastAlive);
            this.GamesWonTeamLastAlive = Math.Max(this.GamesWonTeamLastAlive, otherStats.GamesWonTeamLastAlive);
            this.GamesWonKingslayer = Math.Max(this.GamesWonKingslayer, otherStats.GamesWonKingslayer);

            this.GnomesCaptured = Math.Max(this.GnomesCaptured, otherStats.GnomesCaptured);

            this.DoubleKills = Math.Max(this.DoubleKills, otherStats.DoubleKills);
            this.MultiKills = Math.Max(this.MultiKills, otherStats.MultiKills);
            this.FirstKills = Math.Max(this.FirstKills, otherStats.FirstKills);

            this.KillStreaks = Math.Max(this.KillStreaks, otherStats.KillStreaks);
            this.StreaksBroken = Math.Max(this.StreaksBroken, otherStats.StreaksBroken);
            this.KillStreakMax = Math.Max(this.KillStreakMax, otherStats.KillStreakMax);
            this.MegaKills = Math.Max(this.MegaKills, otherStats.MegaKills);
            this.Devastations = Math.Max(this.Devastations, otherStats.Devastations);
            this.Jackpots = Math.Max(this.Jackpots, otherStats.Jackpots);

            this.GamesHostedWithRemotePlayers = Math.Max(this.GamesHostedWithRemotePlayers, otherStats.GamesHostedWithRemotePlayers);
            this.GamesWonInARow = Math.Max(this.GamesWonInARow, otherStats.GamesWonInARow);

            // The achievement counters merge the same way, so a zero left by
            // ResetAchievementProgress on one side gives way to a larger value on the other.
            this.AchievementGamesPlayedInternet = Math.Max(AchievementGamesPlayedInternet, otherStats.AchievementGamesPlayedInternet);
            this.AchievementGamesPlayedLan = Math.Max(AchievementGamesPlayedLan, otherStats.AchievementGamesPlayedLan);
            this.AchievementGamesPlayedLocal = Math.Max(AchievementGamesPlayedLocal, otherStats.AchievementGamesPlayedLocal);
            this.AchievementGamesPlayedTournament = Math.Max(AchievementGamesPlayedTournament, otherStats.AchievementGamesPlayedTournament);
            this.AchievementGnomesCaptured = Math.Max(AchievementGnomesCaptured, otherStats.AchievementGnomesCaptured);
        }

        public PlayerStats Clone()
        {
            // Every field is a numeric value type, so the shallow copy shares nothing with the
            // original and can serve as a snapshot for GetXPDifference.
            return (PlayerStats)this.MemberwiseClone();            
        }

        public void Reset()
        {
            // Zeroes every stored counter, the achievement counters included; unlike
            // ResetAchievementProgress, it also clears the lifetime totals.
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

        internal void ResetAchievementProgress(AchievementKey key)
        {
            // Only these keys have counters here, and any other key changes nothing. Gladiator
            // clears all four achievement game counters, while LanParty clears only the LAN one.
            switch (key) {
                case AchievementKey.HostHero:
                    // HostHero clears only the hosted-games counter. Within this class,
                    // GamesWonInARow is cleared only here for Winning and by Reset.
                    GamesHostedWithRemotePlayers = 0;
                    break;
                case AchievementKey.Winning:
                    GamesWonInARow = 0;
                    break;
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Leaves both objects unchanged; GetXPDifferenceAndApplyTo uses it and then consumes the
        /// gains.
        /// </summary>
        public int GetXPDifference(PlayerStats prevStats)
        {
            // Each term is a counter's gain since prevStats times its weight. The arithmetic is
            // done in int, so a counter behind prevStats gives a negative term rather than
            // wrapping. For example, 3 new player kills, 1 first kill and 1 win give 5 * 3 + 5 * 1
            // + 15 * 1 = 35.
            var difference =
                XP_KILL_BOT * (this.KillsBot - prevStats.KillsBot)
                + XP_KILL_PLAYER * (this.KillsPlayer - prevStats.KillsPlayer)
                + XP_KILL_DOUBLE * (this.DoubleKills - prevStats.DoubleKills)
                + XP_KILL_MULTI * (this.MultiKills - prevStats.MultiKills)
                + XP_KILL_MEGA * (this.MegaKills - prevStats.MegaKills)
                + XP_KILL_DEVO * (this.Devastations - prevStats.Devastations)
                + XP_KILL_STREAK * (this.KillStreaks - prevStats.KillStreaks)
                + XP_KILL_STREAKBREAK * (this.StreaksBroken - prevStats.StreaksBroken)
                + XP_KILL_FIRST * (this.FirstKills - prevStats.FirstKills)
                + XP_CAPTURE_GNOME * (this.GnomesCaptured - prevStats.GnomesCaptured)
                + XP_GAME_WON * (this.GamesWonTotal - prevStats.GamesWonTotal);

            // Alien kills pay only while a coop mode is active at the time of this call, in whole
            // groups of 3 with the remainder truncated: 7 new alien kills give 2 XP. The
            // subtraction runs in long because KillsAlien is unsigned.
            if (GameStatus.Instance.IsAnyCoopMode) {
                difference += (int)(((long)KillsAlien - (long)prevStats.KillsAlien) / 3);
            }

            return difference;
        }

        /// <summary>
        /// Also advances prevStats so the next call counts only newer gains.
        /// </summary>
        public int GetXPDifferenceAndApplyTo(PlayerStats prevStats)
        {
            // Same as GetXPDifference but:
            // - update prevStats with this values
            //   ... we use this to be able to catch up if you gain kills over multiple games
            // - for Alien kills, we carry over remainders instead of scrapping them

            // calculate the difference
            var difference = GetXPDifference(prevStats);

            // apply (by value) all the stats that we completely used in K/D-ratio xp
            prevStats.KillsBot = this.KillsBot;
            // Counters not copied here, such as deaths and games played, carry no XP weight, so
            // prevStats lagging on them changes no result.
            prevStats.KillsPlayer = this.KillsPlayer;
            prevStats.DoubleKills = this.DoubleKills;
            prevStats.MultiKills = this.MultiKills;
            prevStats.MegaKills = this.MegaKills;
            prevStats.Devastations = this.Devastations;
            prevStats.KillStreaks = this.KillStreaks;
            prevStats.StreaksBroken = this.StreaksBroken;
            prevStats.FirstKills = this.FirstKills;
            prevStats.GnomesCaptured = this.GnomesCaptured;
            // The four win counters are copied one by one because GamesWonTotal is computed from
            // them, which leaves the next win difference at zero.
            prevStats.GamesWonInternet = this.GamesWonInternet;
            prevStats.GamesWonLan = this.GamesWonLan;
            prevStats.GamesWonLocal = this.GamesWonLocal;
            prevStats.GamesWonTournament = this.GamesWonTournament;

            // for aliens, we need to carry over any remainders from dividing by 3
            if (KillsAlien - prevStats.KillsAlien >= 3)
                prevStats.KillsAlien = KillsAlien - (KillsAlien % 3);

            // Alien example: with prevStats at 9 and now 16, the call pays 2 XP, then prevStats
            // becomes 16 - 16 % 3 = 15, so the 1 leftover kill counts toward the next group. A
            // gain under 3 leaves prevStats as it was.
            return difference;
        }
    }
}
