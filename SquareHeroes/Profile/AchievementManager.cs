/*
 * Keeps the game's achievement definitions, decides when a player earns one, and queues on-screen
 * notifications for the awards. Init builds every Achievement with the event that triggers it and
 * a checker delegate, then groups them by event. The public On… hooks pass an event and a player
 * to CheckEventCompletionStatus, which runs the checker of each unearned achievement for that
 * event. AwardAchievement queues the notification, marks the profile and Steam, and may cascade
 * into the overall-completion award. Update drains the queue one notification at a time through
 * Next. Every static field here is shared, and Init must run before any hook or Update can show
 * anything.
 */
using System.Collections.Generic;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using Velrovia;
using SquareHeroes.Weapons;
using Steamworks;
using System;
using Microsoft.Xna.Framework.Net;
using System.Resources;

namespace SquareHeroes.Profile
{
    /// <summary>
    /// Static hub for achievements. All state lives in static fields, so there is one definition
    /// table and one notification queue for the whole process.
    /// </summary>
    public static class AchievementManager
    {
        #region Constants

        /// <summary>
        /// Time an achievement notification will display before
        /// moving on to the next.
        /// </summary>
        public const float ACHIEVEMENT_DISPLAY_TIME = 4.0f;

        #endregion

        #region Fields

        /// <summary>
        /// All the AcheivementDef types by APP_ID.
        /// </summary>
        private static readonly Dictionary<AchievementKey, Achievement> s_allAchievements =
            new Dictionary<AchievementKey, Achievement>(AchievementKeyComparer.Instance);

        /// <summary>
        /// All achievements that can be won on a particular evenet.
        /// </summary>
        private static readonly Dictionary<AchievementEvent, List<Achievement>> s_achievementsOnEvent =
            new Dictionary<AchievementEvent, List<Achievement>>(AchievementEventComparer.Instance);

        /// <summary>
        /// All keys / IDs.
        /// </summary>
        private static readonly AchievementKey[] s_achievementKeys = 
            Enum.GetValues(typeof(AchievementKey)) as AchievementKey[];

        #endregion

        #region State

        #region Pending Achievements To Award

        /// <summary>
        /// Achievements that have been awarded and are waiting to ask the user.
        /// </summary>
        static readonly Queue<AchievementAward> achievementAwards = new Queue<AchievementAward>();

        /// <summary>
        /// Object for showing users achievements being awarded on screen.
        /// </summary>
        static AchievementScreen achievementScreen;

        #endregion

        #region Curren Notification Properties

        /// <summary>
        /// Time the current acheivement notification has been shown,
        /// if zero a new notification can be shown.
        /// </summary>
        private static float currentNotificationDisplayTime = 0.0f;

        #endregion

        /// <summary>
        /// In charge of displaying Keys.
        /// </summary>
        /// <remarks>
        /// This gets passed into achievement awarded so that this
        /// dependancy doesnt need to propogate around the
        /// codebase.
        /// </remarks>
        static Action<Player, Achievement> achievementCompletedDelegate;

        #endregion

        /// <summary>
        /// Counts the defined achievements, so it reads zero until Init has filled the table.
        /// </summary>
        public static int AchievementCount
        { get { return s_allAchievements.Count; } }

        /// <summary>
        /// Set by AwardAchievement whenever it writes a Steam achievement, and cleared at the start
        /// of each CheckEventCompletionStatus call, so StoreStats is sent at most once per event
        /// check.
        /// </summary>
        static bool anySteamAchievementsAwarded;

        /// <summary>
        /// Runs once before any static member is used. It gives achievementAwards a fresh empty
        /// queue.
        /// </summary>
        static AchievementManager()
        {
            // A static readonly field may still be assigned here because this is the static
            // constructor.
            achievementAwards = new Queue<AchievementAward>();
        }

        /// <summary>
        /// Initalizes the AchievementManager.  Must be invoked after steam manager
        /// has been created.
        /// </summary>
        /// <param name="screen"></param>
        public static void Init(AchievementScreen screen, UnlocksScreen unlocksScreen)
        {
            // Update does nothing while this is null, so no notification appears until Init has
            // been called.
            AchievementManager.achievementScreen = screen;

            // The completion callback stays null when no unlocks screen is given, and
            // AwardAchievement checks for null before calling it.
            if (unlocksScreen != null)
                achievementCompletedDelegate = unlocksScreen.OnAchievementComplete;

            #region Define all achievements

            // AP_FIRST_KILL
            Achievement a = new Achievement()
            {
                Key = AchievementKey.FirstKill,
                SteamKey = "First Kill",
                StringKey = "FirstKill",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) => s.FirstKills - ls.FirstKills > 0,
            };
            // Indexer assignment replaces any earlier entry for the key, so calling Init again
            // rebuilds the table without duplicates. Checkers of the form s.X - ls.X > 0 compare
            // the live profile stats with the snapshot taken at level start. For example,
            // FirstKills of 3 at start and 4 now gives 1, so the achievement is earned.
            s_allAchievements[a.Key] = a;

            // AP_SURVIVOR
            a = new Achievement()
            {
                Key = AchievementKey.Survivor,
                SteamKey = "Survivor",
                StringKey = "Survivor",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) => s.GamesWonCoop - ls.GamesWonCoop > 0,
            };
            s_allAchievements[a.Key] = a;

            // AP_SAPPER
            a = new Achievement()
            {
                Key = AchievementKey.Sapper,
                SteamKey = "Sapper",
                StringKey = "Sapper",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) =>
                     p.LastKillWeaponType == WeaponType.ProximityMine,
            };
            s_allAchievements[a.Key] = a;

            // HI_TECH
            a = new Achievement()
            {
                Key = AchievementKey.HiTech,
                SteamKey = "Hi-Tech",
                StringKey = "HiTech",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) =>
                {
                    // This checker records each qualifying weapon on the player as a side effect.
                    // Both kills may happen at different times; the flags remember the first one
                    // until the second arrives.
                    if (p.LastKillWeaponType == WeaponType.Laser)
                        p.HasKilledWithLaser = true;
                    else if (p.LastKillWeaponType == WeaponType.BagMachine)
                        p.HasKilledWithMachine = true;

                    // Earned only after both weapon flags are set, in either order.
                    return p.HasKilledWithLaser && p.HasKilledWithMachine;
                },
            };
            s_allAchievements[a.Key] = a;

            // GOOD_SAMARITAN
            a = new Achievement()
            {
                Key = AchievementKey.GoodSamaritan,
                SteamKey = "Good Samaritan",
                StringKey = "GoodSamaritan",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                {
                    // Needs nothing from the stats: finishing any level as network host with at
                    // least one remote player connected is enough.
                    return (GameStatus.Instance.IsNetworkHost &&
                            GameStatus.Instance.AreAnyRemotePlayersConnected);
                },
            };
            s_allAchievements[a.Key] = a;

            // HOST_HERO
            a = new Achievement()
            {
                Key = AchievementKey.HostHero,
                SteamKey = "Host Hero",
                StringKey = "HostHero",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                {
                    // An absolute threshold on the lifetime stat, not a per-level delta. Any level
                    // completed with 20 or more hosted games qualifies.
                    return s.GamesHostedWithRemotePlayers >= 20;
                },
            };
            s_allAchievements[a.Key] = a;

            // DOUBLE_KILL
            a = new Achievement()
            {
                Key = AchievementKey.DoubleKill,
                SteamKey = "Double Kill",
                StringKey = "DoubleKill",
                Event = AchievementEvent.BonusCombo,
                IsCompleteChecker = (p, s, ls) =>
                    s.DoubleKills - ls.DoubleKills > 0,

            };
            s_allAchievements[a.Key] = a;

            // TRIPLE_KILL
            a = new Achievement()
            {
                Key = AchievementKey.TripleKill,
                SteamKey = "Multi Kill",
                StringKey = "MultiKill",
                Event = AchievementEvent.BonusCombo,
                IsCompleteChecker = (p, s, ls) =>
                    s.MultiKills - ls.MultiKills > 0,
            };
            s_allAchievements[a.Key] = a;

            // MEGA_KILL
            a = new Achievement()
            {
                Key = AchievementKey.MegaKill,
                SteamKey = "Mega Kill",
                StringKey = "MegaKill",
                Event = AchievementEvent.BonusCombo,
                IsCompleteChecker = (p, s, ls) =>
                    s.MegaKills - ls.MegaKills > 0,
            };
            s_allAchievements[a.Key] = a;

            // QUADRUPAL_KILL 
            a = new Achievement()
            {
                Key = AchievementKey.QuadrupalKill,
                SteamKey = "Devastation",
                StringKey = "Devastation",
                Event = AchievementEvent.BonusCombo,
                IsCompleteChecker = (p, s, ls) =>
                    s.Devastations - ls.Devastations > 0,
            };
            s_allAchievements[a.Key] = a;

            // WINNING
            a = new Achievement()
            {
                Key = AchievementKey.Winning,
                SteamKey = "Winning",
                StringKey = "Winning",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                    s.GamesWonInARow >= 5,
            };
            s_allAchievements[a.Key] = a;

            // RASPUTIN
            a = new Achievement()
            {
                Key = AchievementKey.Rasputin,
                SteamKey = "Rasputin",
                StringKey = "Rasputin",
                Event = AchievementEvent.BagWeaponEffectApplied,
                IsCompleteChecker = (p, s, ls) =>
                    p.HealthRegeneratedPerMax >= 2.0f,
            };
            s_allAchievements[a.Key] = a;

            // MEDIC
            a = new Achievement()
            {
                Key = AchievementKey.Medic,
                SteamKey = "Medic",
                StringKey = "Medic",
                Event = AchievementEvent.BagWeaponEffectApplied,
                IsCompleteChecker = (player, s, ls) =>
                {
                    if (player.TeamHealthRegeneratedPerMax >= 2.0f)
                    {
                        // Picks the opposing faction: Red maps to Blue, and every other faction
                        // maps to Red.
                        Faction team = player.Faction == Faction.Red ? Faction.Blue : Faction.Red;

                        // The heal threshold only counts when the other faction has at least one
                        // player. Otherwise the one-time notice below is shown instead of an
                        // award.
                        if (GameStatus.Instance.CountPlayersInFaction(team) > 0)
                        {
                            return true;
                        }
                        else if (!SquareHeroesGame.Instance.HasNotifiedNiceTry)
                        {
                            // The HasNotifiedNiceTry flag on the game instance limits this notice
                            // to once for Medic and Ammo Drop together, because both checkers
                            // share the flag.
                            SquareHeroesGame.Instance.Notify("Nice Try ;)");
                            SquareHeroesGame.Instance.HasNotifiedNiceTry = true;
                        }
                    }

                    return false;
                },
            };
            s_allAchievements[a.Key] = a;

            // AMMO_DROP
            a = new Achievement()
            {
                Key = AchievementKey.AmmoDrop,
                SteamKey = "Ammo Drop",
                StringKey = "AmmoDrop",
                Event = AchievementEvent.BagWeaponEffectApplied,
                IsCompleteChecker = (player, s, ls) =>
                {
                    // Same pattern as Medic, with a lower threshold of 1.5 on team ammo
                    // regenerated per max.
                    if (player.TeamAmmoRegeneratedPerMax >= 1.5f)
                    {
                        Faction team = player.Faction == Faction.Red ? Faction.Blue : Faction.Red;

                        if (GameStatus.Instance.CountPlayersInFaction(team) > 0)
                        {
                            return true;
                        }
                        else if (!SquareHeroesGame.Instance.HasNotifiedNiceTry)
                        {
                            SquareHeroesGame.Instance.Notify("Nice Try ;)");
                            SquareHeroesGame.Instance.HasNotifiedNiceTry = true;
                        }
                    }

                    return false;
                },
            };
            s_allAchievements[a.Key] = a;

            // BOMBARDIER
            a = new Achievement()
            {
                Key = AchievementKey.Bombardier,
                SteamKey = "Bombardier",
                StringKey = "Bombardier",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                    p.IsWinner &&
                    !GameStatus.Instance.IsAnyTeamMode &&
                    !GameStatus.Instance.IsAnyCoopMode &&
                    p.PlayerKills > 0 &&
                    p.HasKilledWithOnlyExplosives &&
                    SquareHeroesGame.Instance.CurrentLevel != null &&
                    SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count > 2,
            };
            s_allAchievements[a.Key] = a;

            // GNOME_STEALER
            a = new Achievement()
            {
                Key = AchievementKey.GnomeStealer,
                SteamKey = "Gnome Stealer",
                StringKey = "GnomeStealer",
                Event = AchievementEvent.GnomeCaptured,
                IsCompleteChecker = (p, s, ls) =>
                {
                    // With no current level there is no gnome to inspect, so the checker returns
                    // false.
                    if (SquareHeroesGame.Instance.CurrentLevel != null)
                    {
                        var gnome = SquareHeroesGame.Instance.CurrentLevel.LevelController.GnomeSpawnManager.Gnome;

                        // Requires that the previous capture attempt got more than three quarters
                        // of the way. For example, 8 captured of a 10-unit capture time gives 0.8,
                        // which passes.
                        if (gnome.PreviousAmountCaptured / gnome.GnomeSettings.TimeToCapture > 0.75f)
                        {
                            if (GameStatus.Instance.IsAnyTeamMode)
                            {
                                // In team modes the interrupted capturer must be a real faction
                                // other than this player's faction.
                                if (gnome.PreviousFactionCapturing != Faction.None &&
                                    gnome.PreviousFactionCapturing != p.Faction)
                                    return true;
                            }
                            else
                            {
                                // In free-for-all modes the interrupted capturer must be another
                                // player, not null and not this player.
                                if (gnome.PreviousPlayerCapturing != null &&
                                    gnome.PreviousPlayerCapturing != p)
                                    return true;
                            }
                        }
                    }

                    return false;
                },
            };
            s_allAchievements[a.Key] = a;

            // SPARKLING
            a = new Achievement()
            {
                Key = AchievementKey.Sparkling,
                SteamKey = "Sparkling",
                StringKey = "Sparkling",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) => s.KillStreaks - ls.KillStreaks > 0,
            };
            s_allAchievements[a.Key] = a;

            // RAMPAGE
            a = new Achievement()
            {
                Key = AchievementKey.Rampage,
                SteamKey = "Rampage",
                StringKey = "Rampage",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) => p.KillStreaksInMatch > 1,
            };
            s_allAchievements[a.Key] = a;

            // DOMINATING
            a = new Achievement()
            {
                Key = AchievementKey.Dominating,
                SteamKey = "Dominating",
                StringKey = "Dominating",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) => p.KillStreaksInMatch > 2,
            };
            s_allAchievements[a.Key] = a;

            // LAN_PARTY
            a = new Achievement()
            {
                Key = AchievementKey.LanParty,
                SteamKey = "LAN Party",
                StringKey = "LANParty",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) => s.AchievementGamesPlayedLan >= 5,
            };
            s_allAchievements[a.Key] = a;

            // GLADIATOR
            a = new Achievement()
            {
                Key = AchievementKey.Gladiator,
                SteamKey = "Gladiator",
                StringKey = "Gladiator",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) => s.AchievementGamesPlayedTotal >= 100,
            };
            s_allAchievements[a.Key] = a;

            // CARRY_TEAM
            a = new Achievement()
            {
                Key = AchievementKey.CarryTeam,
                SteamKey = "Carry Team",
                StringKey = "CarryTeam",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                {
                    // Only winning players qualify, in team modes that are not stay-alive modes,
                    // on a level with at least four players.
                    if (!GameStatus.Instance.IsAnyTeamMode ||
                        GameStatus.Instance.IsAnyStayAliveMode ||
                        p.IsWinner == false ||
                        SquareHeroesGame.Instance.CurrentLevel == null ||
                        SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count < 4)
                        return false;

                    // Co-op modes measure the player's score; other team modes measure their
                    // player kills.
                    int playerScore = GameStatus.Instance.IsAnyCoopMode ? p.Score : p.PlayerKills;
                    int totalFactionScore = SquareHeroesGame.Instance.CurrentLevel.LevelController.WinningFactionScore;

                    // The player must supply at least three quarters of the winning faction's
                    // score. For example, 15 of 20 gives 0.75, which passes.
                    return ((float)playerScore / (float)totalFactionScore) >= 0.75f;
                },
            };
            s_allAchievements[a.Key] = a;

            #region KING_SLAYER

            // Earned on finishing the final level, when the player has a profile whose tournament
            // status reports entry 18 complete.
            a = new Achievement()
            {
                Key = AchievementKey.KingSlayer,
                SteamKey = "King Slayer",
                StringKey = "KingSlayer",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                    GameStatus.Instance.IsFinalLevel &&
                    p.Profile != null &&
                    p.Profile.Tournament.GetIsComplete(18),
            };
            s_allAchievements[a.Key] = a;

            #endregion

            // ARCHER
            a = new Achievement()
            {
                Key = AchievementKey.Archer,
                SteamKey = "Archer",
                StringKey = "Archer",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) =>
                {
                    // Same two-weapon flag pattern as Hi-Tech, with the crossbow and the harpoon.
                    if (p.LastKillWeaponType == WeaponType.Crossbow)
                        p.HasKilledWithCorssbow = true;
                    else if (p.LastKillWeaponType == WeaponType.Harpoon)
                        p.HasKilledWithHarpoon = true;

                    return p.HasKilledWithCorssbow && p.HasKilledWithHarpoon;
                },
            };
            s_allAchievements[a.Key] = a;


            // KAMIKAZE
            a = new Achievement()
            {
                Key = AchievementKey.Kamikaze,
                SteamKey = "Kamikaze",
                StringKey = "Kamikaze",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) =>
                    !p.IsAlive && p.LastKillWeaponType == WeaponType.BagNuke,
            };
            s_allAchievements[a.Key] = a;

            // Die Hard
            a = new Achievement()
            {
                Key = AchievementKey.DieHard,
                SteamKey = "Die Hard",
                StringKey = "DieHard",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                    SquareHeroesGame.Instance.CurrentLevel != null &&
                    SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count > 2 &&
                    p.PlayerDeaths == 0 &&
                    (p.PlayerKills > 0 || p.Score > 0) &&
                    p.IsActivated &&
                    p.IsAlive &&
                    p.StartedWhenRoundStarted,
            };
            s_allAchievements[a.Key] = a;

            // Perfect
            a = new Achievement()
            {
                Key = AchievementKey.Perfect,
                SteamKey = "Perfect",
                StringKey = "Perfect",
                Event = AchievementEvent.LevelCompleted,
                IsCompleteChecker = (p, s, ls) =>
                {
                    // Every rule below reads the current level's players, so without a level the
                    // checker returns false.
                    if (SquareHeroesGame.Instance.CurrentLevel == null)
                        return false;

                    bool perfect =
                        SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count > 2 &&
                        p.IsWinner &&
                        p.StartedWhenRoundStarted;

                    if (perfect == false)
                        return false;

                    foreach (var otherPlayer in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
                    {
                        if (p != otherPlayer)
                        {
                            // The player's win counts only if no other player scored in this mode:
                            // no kills in deathmatch modes, no score in gnome modes.
                            switch (GameStatus.Instance.Scenario.Mode)
                            {
                                case GameMode.Deathmatch:
                                case GameMode.TeamDeathmatch:

                                    if (otherPlayer.PlayerKills > 0)
                                        return false;

                                    break;

                                case GameMode.GnomeHunt:
                                case GameMode.TeamGnomeHunt:

                                    if (otherPlayer.Score > 0)
                                        return false;

                                    break;

                                // Any other game mode can never give this achievement.
                                default:
                                    return false;
                            }
                        }
                    }

                    return true;
                },
            };
            s_allAchievements[a.Key] = a;

            // Arsonist
            a = new Achievement()
            {
                Key = AchievementKey.Arsonist,
                SteamKey = "Arsonist",
                StringKey = "Arsonist",
                Event = AchievementEvent.MadeKill,
                IsCompleteChecker = (p, s, ls) =>
                {
                    if (p.LastKillWeaponType == WeaponType.FlameThrower)
                        p.HasKilledWithFlamethrower = true;
                    else if (p.LastKillWeaponType == WeaponType.Molotov)
                        p.HasKilledWithMolotov = true;

                    return p.HasKilledWithFlamethrower && p.HasKilledWithMolotov;
                },
            };
            s_allAchievements[a.Key] = a;

            // AchievementHunter
            a = new Achievement()
            {
                Key = AchievementKey.AchievementHunter,
                SteamKey = "Achievement Hunter",
                StringKey = "AchievementHunter",
                Event = AchievementEvent.AchievementAwarded,
            };
            // Has no checker. Its event is never passed to CheckEventCompletionStatus here; it is
            // awarded through OnAchievementEarned.
            s_allAchievements[a.Key] = a;

            // GnomeHunter
            a = new Achievement()
            {
                Key = AchievementKey.GnomeHunter,
                SteamKey = "Gnome Hunter",
                StringKey = "GnomeHunter",
                Event = AchievementEvent.GnomeCaptured,
                IsCompleteChecker = (p, s, ls) =>
                    s.AchievementGnomesCaptured >= 15,
            };
            s_allAchievements[a.Key] = a;

            // Rookie
            a = new Achievement()
            {
                Key = AchievementKey.Rookie,
                SteamKey = "Rookie",
                StringKey = "Rookie",
                Event = AchievementEvent.TutorialComplete,
                IsCompleteChecker = (p, s, ls) =>
                    true,
            };
            // The checker always returns true, so the first tutorial-complete event for a
            // non-guest profile awards it.
            s_allAchievements[a.Key] = a;

            #endregion

            // Create a map of all AcheivementDef for every event.
            foreach (AchievementEvent e in (AchievementEvent[])Enum.GetValues(typeof(AchievementEvent)))
                s_achievementsOnEvent[e] = new List<Achievement>();

            // For every Acheivemnt, confiugre the awarding conditions.
            foreach (var kv in s_allAchievements)
            {
                // Set up the achievemnt on event map.
                s_achievementsOnEvent[kv.Value.Event].Add(kv.Value);

                // An achievement that unlocks a hat shows that hat's graphic. The others fall back
                // to the baseball hat graphic below.
                HatDef hat = PlayerProfile.Hats.Find(h => h.UnlockAtAchievement == kv.Key);

                // This loop also fills the per-event lists, so every event value has a list after
                // Init, even an empty one.
                if (hat == null)
                    kv.Value.Graphic = "player-hatBaseball";
                else
                    kv.Value.Graphic = hat.Graphic;
            }
        }

        public static Achievement GetByKey(AchievementKey key)
        {
            // Uses the dictionary indexer, so a key not defined in Init throws
            // KeyNotFoundException.
            return s_allAchievements[key];
        }

        /// <summary>
        /// Count the completion of acheivements.
        /// </summary>
        /// <param name="status">AcheivementStatus</param>
        /// <returns>How many acheivemnts complete for a player.</returns>
        public static int GetCompletionCount(AchievementStatus status)
        {
            int count = 0;
            // Walks every enum value and skips the one whose numeric value is zero. The rest are
            // counted only when the status reports them complete.
            foreach (var achievementKey in s_achievementKeys)
                if ((ulong)achievementKey != 0 && status.GetIsComplete(achievementKey))
                    count += 1;
            return count;
        }

        /// <summary>
        /// Moves an award to the next on screen in content-based notification mode.
        /// </summary>
        static void Next()
        {
            // Shows the next queued award and resets the timer. With nothing queued, it hides the
            // screen instead.
            if (achievementAwards.Count > 0)
            {
                var notification = achievementAwards.Dequeue();
                achievementScreen.SetAcheivement(notification.Achievement, notification.PlayerProfile);
                currentNotificationDisplayTime = ACHIEVEMENT_DISPLAY_TIME;

                SquareHeroesGame.Instance.Audio.Play("Achievement");

                if (achievementScreen.IsActivated == false)
                {
                    achievementScreen.Activate();
                    achievementScreen.BringToFront();
                }
            }
            else
            {
                // Reached when the timer runs out with an empty queue, which closes the
                // notification.
                achievementScreen.Deactivate();
            }
        }

        /// <summary>
        /// Awards an achievement to a player.
        /// </summary>
        /// <param name="player">Player that has acheived something.</param>
        /// <param name="achievement">What has been acheived</param>
        static void AwardAchievement(Player player, Achievement achievement, bool raiseOnAchievementEarned = true)
        {
            // Ensure that the profile has valid platform socials.
            if (player.Profile.PlatformUserType != PlatformUserType.None)
            {
                // A profile tied to a platform account is only awarded when Steam is running as
                // that same account. Profiles with no platform type skip this check.
                bool canContinue = false;
                if (SteamManager.IsInitalized && SteamManager.SteamID.HasValue)
                    if (SteamManager.SteamID.Value.m_SteamID == player.Profile.PlatformUserId)
                        canContinue = true;

                // If we cant continue abandon the awarding of the achievement.
                if (!canContinue)
                    return;
            }

            // The notification is queued before the profile is marked, and Update shows it later.
            achievementAwards.Enqueue(new AchievementAward()
            {
                Achievement = achievement,
                PlayerProfile = player.Profile
            });

            // AchievementHunter is awarded with this flag set to false, so awarding it cannot
            // start another overall-completion check.
            if (raiseOnAchievementEarned)
                AchievementManager.OnAchievementEarned(player, achievement.Key);

            // Lets the unlocks screen react to the award without this class depending on it.
            if (achievementCompletedDelegate != null)
                achievementCompletedDelegate(player, achievement);

            // Marks the achievement itself and the matching hat unlock. Both use the same key.
            player.Profile.Achievements.SetIsComplete(achievement.Key);
            player.Profile.HatsUnlockedStatus.SetIsComplete(achievement.Key);

            // Update Steam Acheivements
            if (SteamManager.IsInitalized == true &&
                player.Profile.PlatformUserType == PlatformUserType.Steam &&
                player.Profile.PlatformUserId == SteamManager.SteamID.Value.m_SteamID)
            {
                // Sets the Steam achievement now. StoreStats is sent later, once, by
                // CheckEventCompletionStatus.
                SteamUserStats.SetAchievement(achievement.SteamKey);
                anySteamAchievementsAwarded = true;
            }
        }

        /// <summary>
        /// Completely revokes an achievement.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="key"></param>
        static void RevokeAchievement(PlayerProfile profile, AchievementKey key)
        {
            // Does nothing for an achievement that is not complete. Otherwise it clears it
            // together with the progress behind it.
            if (profile.Achievements.GetIsComplete(key))
            {
                profile.Achievements.UnSetIsComplete(key);

                // Rookie has no stats progress; revoking it marks the tutorial as not done
                // instead.
                if (key == AchievementKey.Rookie)
                {
                    profile.IsTutorialComplete = false;
                }
                else
                {
                    profile.Stats.ResetAchievementProgress(key);
                }
            }
        }

        /// <summary>
        /// Revokes any steam achievements that the PlayerProfile already has.
        /// </summary>
        /// <param name="profile">Profile to check</param>
        static internal void SyncSteamAchievements(PlayerProfile profile)
        {
            // Update Steam Achievements
            if (SteamManager.IsInitalized == true &&
                profile.PlatformUserType == PlatformUserType.Steam &&
                SteamManager.SteamID.HasValue &&
                profile.PlatformUserId == SteamManager.SteamID.Value.m_SteamID)
            {
                // Get the current achievement state from steam.
                foreach (var achievementKey in s_achievementKeys)
                {
                    // The zero-valued key is skipped. Every other enum key must have been defined
                    // in Init, because the indexer below throws for a missing key.
                    if ((ulong)achievementKey > 0)
                    {
                        bool isComplete;
                        // A false return from GetAchievement leaves the local state untouched.
                        // Otherwise Steam's answer overrides the profile in both directions.
                        if (SteamUserStats.GetAchievement(s_allAchievements[achievementKey].SteamKey, out isComplete))
                        {
                            if (isComplete)
                            {
                                profile.Achievements.SetIsComplete(achievementKey);
                            }
                            else
                            {
                                // Not complete on Steam means the local completion and its
                                // progress are cleared.
                                RevokeAchievement(profile, achievementKey);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks against an event to see if a player has met the criteria
        /// to finalize an achievement.
        /// </summary>
        /// <param name="achievementEvent">Event to check status of.</param>
        static void CheckEventCompletionStatus(AchievementEvent achievementEvent, Player player)
        {
            // Reset first so StoreStats below reflects only awards made during this call.
            anySteamAchievementsAwarded = false;

            if (player.Profile == null)
                return;

            // If the player is not logged in, cant have achievmenets.
            if (player.Profile.IsGuest)
                return;

            // Shortcut variables
            AchievementStatus status = player.Profile.Achievements;
            // These lifetime stats are checked against player.profileStatsOnLevelStart, the
            // snapshot taken at level start, to find per-level increases.
            PlayerStats state = player.Profile.Stats;

            // Achievements on the particular event.
            var achievementsForEvent = s_achievementsOnEvent[achievementEvent];

            // For every achievement on that event check if
            // it can be awarded.
            foreach (var achievement in achievementsForEvent)
                if (!status.GetIsComplete(achievement.Key))
                    if (achievement.IsCompleteChecker(player, state, player.profileStatsOnLevelStart))
                        AwardAchievement(player, achievement);

            // One StoreStats call covers every Steam achievement set in the loop above.
            if (anySteamAchievementsAwarded)
                SteamUserStats.StoreStats();
        }

        /// <summary>
        /// Fire this when a achievement is earned.
        /// </summary>
        /// <param name="key"></param>
        public static void OnAchievementEarned(Player player, AchievementKey key)
        {
            // If the player is not logged in, cant have achievmenets.
            if (player.Profile == null)
                return;

            // If the player is not logged in, cant have achievmenets.
            if (player.Profile.IsGuest)
                return;

            #region Raise Overall Achievements

            // Overall Completion
            if (!player.Profile.Achievements.GetIsComplete(AchievementKey.AchievementHunter) &&
                player.Profile.Achievements.GetIsAllComplete(1879048191L))
                AwardAchievement(player, s_allAchievements[AchievementKey.AchievementHunter], false);

            #endregion
        }

        /// <summary>
        /// Fire this event to determine achievements that
        /// are awarded when a kill is made.
        /// </summary>
        public static void OnMadeKill(Player player)
        {
            AchievementManager.CheckEventCompletionStatus(AchievementEvent.MadeKill, player);
        }

        /// <summary>
        /// Fire this when a level is completed.
        /// </summary>
        public static void OnLevelCompleted(Player player)
        {
            AchievementManager.CheckEventCompletionStatus(AchievementEvent.LevelCompleted, player);
            // Checks overall completion again after level-end awards, so AchievementHunter can be
            // earned on the same level completion.
            AchievementManager.OnAchievementEarned(player, AchievementKey.AchievementHunter);
        }

        public static void OnGnomeCaptured(Player player)
        {
            AchievementManager.CheckEventCompletionStatus(AchievementEvent.GnomeCaptured, player);
        }

        /// <summary>
        /// Fire when bonus is awarded
        /// </summary>
        /// <param name="player"></param>
        public static void OnBonusAwarded(Player player)
        {
            AchievementManager.CheckEventCompletionStatus(AchievementEvent.BonusCombo, player);
        }

        public static void OnTutorialComplete(Player player)
        {
            AchievementManager.CheckEventCompletionStatus(AchievementEvent.TutorialComplete, player);
        }

        public static void OnBagWeaponEffectApplied(Player player)
        {
            AchievementManager.CheckEventCompletionStatus(AchievementEvent.BagWeaponEffectApplied, player);
        }

        /// <summary>
        /// Call once per frame with the elapsed seconds. Awards queued before Init sets the screen
        /// stay in the queue.
        /// </summary>
        public static void Update(float dt)
        {
            if (achievementScreen == null)
                return;

            if (achievementScreen.IsActivated)
            {
                if (achievementAwards.Count > 0)
                {
                    // A waiting backlog drains the current notice twice as fast. A 4-second notice
                    // then lasts 2 seconds.
                    currentNotificationDisplayTime -= (dt * 2.0f);
                }
                else
                {
                    currentNotificationDisplayTime -= dt;
                }

                // When the time runs out, the next notice is shown, or the screen is hidden if
                // none is left.
                if (currentNotificationDisplayTime <= 0.0f)
                {
                    Next();
                }
            }
            else
            {
                // Starts showing a notice as soon as something is queued while the screen is
                // hidden.
                if (achievementAwards.Count > 0)
                {
                    Next();
                }
            }
        }
    }
}
