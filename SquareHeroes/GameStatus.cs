/*
 * Keeps the process-wide state of the current match in one shared instance: the players, the
 * chosen LevelScenario and GameOptions, and tournament and server flags. The mode properties read
 * Scenario.Mode, so Scenario must be set before they are used. The network properties instead
 * treat a null Scenario as offline. The methods search, count and edit the Players list in stored
 * order, pick input devices and factions for new players, and rebuild the scenario's bot list so
 * that team sizes stay balanced.
 */
using System.Collections.Generic;
using Velrovia.Inputs;
using Velrovia.IO;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Profile;
using SquareHeroes.Utils;
using SquareHeroes.Weapons;

namespace SquareHeroes
{
    public class GameStatus
    {
        /// <summary>
        /// Created once by the static initializer; every caller shares this instance and its
        /// Players list.
        /// </summary>
        private static GameStatus instance = new GameStatus();

        public static GameStatus Instance { get { return instance; } }

        /// <summary>
        /// The list reference cannot be replaced, but the methods below edit its contents in place.
        /// List order decides which player the search methods return first.
        /// </summary>
        public readonly List<PlayerInstanceSettings> Players;

        public LevelScenario Scenario;
        public GameOptions Options;

        public bool IsTournament { get; set; }

        public bool IsTournamentHubLevel
        {
            get
            {
                // A hub level is marked by a scenario whose LevelId is -1 while a level is
                // actually loaded.
                return this.Scenario != null && this.Scenario.LevelId == -1 && SquareHeroesGame.Instance.CurrentLevel != null;
            }
        }

        public int TournamentLevelId { get; set; }
        public TournamentLevelResult TournamentLastResult { get; set; }
        public bool JustFinishedPenultimateLevelForFirstTime { get; set; }
        public bool IsDedicatedServer { get; set; }
        public Vector2? TournamentHubSpawnPos { get; set; }

        public bool IsFinalLevel { get; set; }

        public bool IsNetworkGame
        {
            get
            {
                return this.Scenario != null && this.Scenario.SessionType != GameSessionType.Offline;
            }
        }

        public bool IsHostOrOffline
        {
            get
            {
                // True for any offline or unset scenario even when Network.IsHost is false, a case
                // that IsNetworkHost rejects.
                return !this.IsNetworkGame || Network.IsHost;
            }
        }

        public bool IsNetworkHost
        {
            get
            {
                return this.IsNetworkGame && Network.IsHost;
            }
        }

        public bool IsDeathmatchMode
        {
            get
            {
                // Throws NullReferenceException when Scenario is null, as do the other mode checks
                // that read Scenario.Mode without a null test.
                return this.Scenario.Mode == GameMode.Deathmatch;
            }
        }

        public bool IsAnyTeamMode
        {
            get
            {
                return this.Scenario.Mode == GameMode.TeamDeathmatch || this.Scenario.Mode == GameMode.TeamStayAlive || this.Scenario.Mode == GameMode.TeamGnomeHunt;
            }
        }

        public bool IsAnyStayAliveMode
        {
            get
            {
                return this.Scenario.Mode == GameMode.StayAlive || this.Scenario.Mode == GameMode.TeamStayAlive;
            }
        }

        public bool IsAnyGnomeMode
        {
            get
            {
                return this.Scenario.Mode == GameMode.GnomeHunt || this.Scenario.Mode == GameMode.TeamGnomeHunt;
            }
        }

        public bool IsAnyCoopMode
        {
            get
            {
                return this.Scenario.Mode == GameMode.Survival || this.Scenario.Mode == GameMode.Kingslayer;
            }
        }

        public bool IsKingslayerMode
        {
            get { return this.Scenario.Mode == GameMode.Kingslayer; }
        }

        public bool IsSurvivalMode
        {
            get { return this.Scenario.Mode == GameMode.Survival; }
        }

        public bool IsMobaMode
        {
            get { return false; }
        }

        public bool IsTimeWinCondition
        {
            get
            {
                return this.Scenario != null && this.Scenario.WinConditionOption.Condition == WinCondition.Minutes;
            }
        }

        public bool AreAnyRemotePlayersConnected
        {
            get
            {
                foreach (var pis in this.Players)
                {
                    if (pis.IsRemoteNetworkPlayer) return true;
                }

                return false;
            }
        }

        public PlayerInstanceSettings FirstLocalHuman
        {
            get
            {
                // Returns the first player in list order that is neither a bot nor remote, or null
                // when there is none.
                foreach (var pis in this.Players)
                {
                    if (!pis.IsBot && !pis.IsRemoteNetworkPlayer)
                    {
                        return pis;
                    }
                }

                return null;
            }
        }

        public GameStatus()
        {
            this.Players = new System.Collections.Generic.List<PlayerInstanceSettings>();
        }

        public bool IsInputDeviceInUse(InputDevice dvc)
        {
            foreach (var pis in this.Players)
            {
                if (pis.InputDevice == dvc)
                {
                    return true;
                }
            }

            return false;
        }

        internal bool TryGetFreeInputDevice(out InputDevice dvc)
        {
            InputDevice? firstConnectedButNotUsed = null;

            // Walks every device from the enum's default value up to Last in order, and the first
            // unused connected device wins with a true result. Otherwise it returns false with dvc
            // set to the first unused device that is not connected, or to Last if every candidate
            // is in use or skipped. For example, with device A in use and devices B and C free but
            // disconnected, dvc becomes B.
            for (InputDevice d = default(InputDevice); d <= InputDevice.Last; ++d)
            {
                // Don't add gundash players in normal mode
                if (!SquareHeroesGame.Instance.Config.IsGundashMode && (d == InputDevice.Player1 || d == InputDevice.Player2 || d == InputDevice.Player3 || d == InputDevice.Player4))
                {
                    continue;
                }

                if (this.IsInputDeviceInUse(d))
                {
                    continue;
                }

                if (Input.IsInputDeviceConnected(d))
                {
                    dvc = d;
                    return true;
                }

                if (firstConnectedButNotUsed == null)
                {
                    firstConnectedButNotUsed = d;
                }
            }

            dvc = firstConnectedButNotUsed != null ? ((InputDevice)firstConnectedButNotUsed) : InputDevice.Last;

            return false;
        }

        public int CountPlayersInFaction(Faction faction)
        {
            int count = 0;

            foreach (var pis in this.Players)
            {
                if (pis.Faction == faction)
                {
                    count += 1;
                }
            }

            return count;
        }

        public int CountBotsInFaction(Faction faction)
        {
            int count = 0;

            foreach (var pis in this.Players)
            {
                if (pis.Faction == faction && pis.IsBot)
                {
                    count += 1;
                }
            }

            return count;
        }

        internal Faction GetDefaultFaction()
        {
            if (this.IsAnyTeamMode)
            {
                // Red is chosen only when it has strictly fewer players, so a tie such as 2
                // against 2 gives Blue. Modes without teams get None.
                if (this.CountPlayersInFaction(Faction.Red) < this.CountPlayersInFaction(Faction.Blue))
                {
                    return Faction.Red;
                }
                else 
                {
                    return Faction.Blue;
                }
            }
            else
            {
                return Faction.None;
            }
        }

        internal Faction GetLocalPlayersFaction()
        {
            if (this.IsAnyTeamMode)
            {
                foreach (var pis in this.Players)
                {
                    // Returns the faction of the first local human in list order; Red is used when
                    // no local human exists.
                    if (pis.IsLocalHumanPlayer)
                    {
                        return pis.Faction;
                    }
                }

                // Fallback
                return Faction.Red;
            }
            else
            {
                return Faction.None;
            }
        }

        internal PlayerInstanceSettings GetPlayerByGamerId(int gamerId)
        {
            foreach (var pis in this.Players)
            {
                // Players without a Profile are skipped, and only the first match is returned even
                // if several players share the gamer id.
                if (pis.Profile != null && pis.Profile.GamerId == gamerId)
                {
                    return pis;
                }
            }

            return null;
        }

        internal bool TryGetPlayerProfileByGamerId(int gamerId, out PlayerProfile profile)
        {
            foreach (var pis in this.Players)
            {
                if (pis.Profile != null && pis.Profile.GamerId == gamerId)
                {
                    profile = pis.Profile;
                    return true;
                }
            }

            profile = null;
            return false;
        }

        internal PlayerInstanceSettings GetPlayerByProfile(PlayerProfile profile)
        {
            foreach (var pis in this.Players)
            {
                if (pis.Profile == profile)
                {
                    return pis;
                }
            }

            return null;
        }

        internal void RemoveFirstPlayerByName(string name)
        {
            for (int i = 0; i < this.Players.Count; i++)
            {
                if (this.Players[i].PlayerName == name)
                {
                    // Only the first player with this exact name is removed; later players with
                    // the same name stay in the list.
                    this.Players.RemoveAt(i);
                    --i;
                    return;
                }
            }
        }

        internal void RemovePlayer(int gamerId)
        {
            for (int i = 0; i < this.Players.Count; ++i)
            {
                var pis = this.Players[i];
                // Unlike RemoveFirstPlayerByName, this removes every player with the gamer id.
                // Stepping i back keeps the loop on the element that shifted into the removed
                // slot.
                if (pis.Profile != null && pis.Profile.GamerId == gamerId)
                {
                    this.Players.RemoveAt(i);
                    --i;
                    continue;
                }
            }
        }

        internal int GetBotCount()
        {
            int botCount = 0;

            for (int i = 0; i < this.Players.Count; i++)
            {
                if (this.Players[i].IsBot)
                {
                    botCount++;
                }
            }

            return botCount;
        }

        internal int GetHumanCount()
        {
            int count = 0;

            for (int i = 0; i < this.Players.Count; i++)
            {
                if (!this.Players[i].IsBot)
                {
                    count++;
                }
            }

            return count;
        }

        public int MaxValidBotCount
        {
            // Can be negative when there are more humans than Scenario.MaxPlayers. For example,
            // MaxPlayers 4 with 5 humans gives -1, and RecreateBotInstances then adds no regular
            // bots.
            get { return this.Scenario.MaxPlayers - this.GetHumanCount(); }
        }

        internal void AssignPlayerInstanceDefaultFactions()
        {
            // red and blue count only the players already visited, so a player with no faction is
            // balanced against those before it. For example, in team mode with factions None,
            // Blue, None: the first player gets Red (0 <= 0), Blue raises blue to 1, and the third
            // gets Red because red 1 <= blue 1. Kingslayer forces every player to Red, and
            // non-team modes clear factions to None.
            for (int i = 0, red = 0, blue = 0; i < this.Players.Count; i++)
            {
                var p = this.Players[i];

                if (this.IsKingslayerMode)
                {
                    p.Faction = Faction.Red;
                    ++red;
                }
                else if (this.IsAnyTeamMode)
                {
                    if (p.Faction == Faction.None)
                    {
                        if (red <= blue)
                        {
                            p.Faction = Faction.Red;
                            ++red;
                        }
                        else
                        {
                            p.Faction = Faction.Blue;
                            ++blue;
                        }
                    }
                    else if (p.Faction == Faction.Red)
                    {
                        ++red;
                    }
                    else if (p.Faction == Faction.Blue)
                    {
                        ++blue;
                    }
                }
                else
                {
                    p.Faction = Faction.None;
                }
            }
        }

        internal void RecreateBotInstances(LevelScenario scenario)
        {
            // Existing bot players are dropped first so the counts below reflect the remaining
            // players only. The new bots go into scenario.Bots, not into Players.
            this.Players.RemoveAll(pis => pis.IsBot);

            int red = 0;
            int blue = 0;

            for (int i = 0; i < this.Players.Count; ++i)
            {
                var pis = this.Players[i];

                if (pis.Faction == Faction.Red)
                {
                    ++red;
                }
                else if (pis.Faction == Faction.Blue)
                {
                    ++blue;
                }
            }

            // A negative BotCount means fill the scenario, so MaxValidBotCount regular bots are
            // created.
            int count = scenario.BotCount;

            if (scenario.BotCount < 0)
            {
                count = this.MaxValidBotCount;
            }

            scenario.Bots.Clear();

            int start = Rand.Next(5);
            // Bot network ids count up from 32767, one per bot in creation order, including the
            // king added at the end.
            ushort id = 32767;

            for (int i = 0; i < count; ++i)
            {
                Faction f = Faction.None;

                if (this.IsKingslayerMode)
                {
                    f = Faction.Red;
                    ++red;
                }
                else if (this.IsAnyTeamMode)
                {
                    // Ties go to Red here, the opposite of GetDefaultFaction. With 1 red and 1
                    // blue player, three bots become Red, Blue, Red.
                    if (red > blue)
                    {
                        f = Faction.Blue;
                        ++blue;
                    }
                    else
                    {
                        f = Faction.Red;
                        ++red;
                    }
                }

                // The character value cycles through 1 to 5 from the random start. For start 3 the
                // bots get 4, 5, 1, 2 and so on.
                scenario.Bots.Add(new BotInstance { Skill = scenario.BotSkill, Faction = f, Seed = Rand.Next(), NetworkId = id++, Character = (TournamentCharacter)((ushort)((start + i) % 5 + 1)) });
            }

            if (this.IsKingslayerMode)
            {
                // In Kingslayer mode every regular bot is Red and one extra Elite AlienKing bot
                // joins Blue, so scenario.Bots holds count plus one entries.
                scenario.Bots.Add(new BotInstance { Skill = BotSkill.Elite, Faction = Faction.Blue, Seed = Rand.Next(), NetworkId = id++, Character = TournamentCharacter.AlienKing });
            }
        }

        public void AutoSwitchSinglePlayerInputDeviceToLastUsed()
        {
            if (this.Players.Count == 1)
            {
                // Only a single player left on Auto is switched. Once it holds any device other
                // than Auto, later calls leave it alone.
                if (this.Players[0].InputDevice == InputDevice.Auto)
                {
                    if (this.Players[0].InputDevice != Input.LastNormalisedInputDevice)
                    {
                        this.Players[0].InputDevice = Input.LastNormalisedInputDevice;
                    }
                }
            }
        }
    }
}
