/*
 * Runs one level's match from load to exit. It moves LevelState through WaitingForPlayers,
 * CountingDownToStartGame, InGame and PostGame, and decides winners for each game mode. Initialize
 * builds per-faction spawn tables, terrain physics, pools of enemies, pickups, blood, arrows and
 * loot events, and the HUD texts, then schedules OnLevelStarted as a timed event. Update drains
 * the timed-event list every frame and watches host responsiveness, co-op readiness, music fades
 * and team score flashing. Closing loadout screens, ready notices and host packets drive the state
 * changes, and the host or an offline game is the authority that starts and ends matches. Faction
 * scores live in one dictionary keyed by the Faction integer, which the HUD texts, win checks and
 * post-match reports all read.
 */
using System;
using System.Collections.Generic;
using Velrovia;
using Velrovia.Audio;
using Velrovia.Entities;
using Velrovia.Util;
using SquareHeroes.Audio;
using FarseerPhysics.Dynamics;
using Velrovia.Inputs;
using Velrovia.Anim;
using Velrovia.Physics;
using Velrovia.UI;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Menu;
using SquareHeroes.PostProcess;
using SquareHeroes.Profile;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities {
    public class LevelController : Entity {
        /// <summary>
        /// Used in two places: it caps the catch-up offset a client adds to its start countdown,
        /// and it is the short post-game countdown when no other humans need to be waited for.
        /// </summary>
        private const float START_LEVEL_COUNTDOWN = 5f;
        private const float COUNTDOWN_TO_NEXT_LEVEL_DURATION = 30f;
        private const float COUNTDOWN_TO_NEXT_LEVEL_DURATION_SHORT = 5f;
        /// <summary>
        /// On internet clients, Update compares the time since the last packet from the host
        /// against this. Past 6 seconds the host is flagged unresponsive, and past the doubled 12
        /// seconds the session is ended.
        /// </summary>
        private static readonly TimeSpan UnresponsiveInterval = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan TwoUnresponsiveInterval = UnresponsiveInterval + UnresponsiveInterval;
        /// <summary>
        /// Seconds a co-op host waits after the first human becomes ready before it starts the
        /// countdown without the rest. Update checks this window.
        /// </summary>
        private const double WAIT_FOR_ALL_PLAYERS_TIME = 20.0;
        // Constants.
        public const string SCREEN_TEXT_FONT = @"Fonts\MenuFontHeading";
        public const float TEAM_SCORE_SIZE = 0.1f;
        public static readonly Vector2 TEAM_SCORE_RED_POS = new Vector2(-0.53f, -0.48f);
        public static readonly Vector2 TEAM_SCORE_BLUE_POS = new Vector2(0.43f, -0.48f);
        /// <summary>
        /// Base delay added to the death animation length in StartRespawningPlayerDelayed.
        /// PlayerSpawnWait swaps in the longer Kingslayer value.
        /// </summary>
        public const float PLAYER_SPAWN_WAIT = 3f;
        public const float PLAYER_SPAWN_WAIT_KINGSLAYER = 10f;
        /// <summary>
        /// Short delay used when spawning local humans out of the loadout screens, and the offset
        /// at which Initialize schedules OnLevelStarted.
        /// </summary>
        public const float PLAYER_FIRST_SPAWN_DURATION = .4f;
        /// <summary>
        /// Standard respawn delay used by RespawnPlayer and by the two-argument StartSpawningPlayer
        /// overload.
        /// </summary>
        public const float PLAYER_SPAWN_DURATION = 2f;
        /// <summary>
        /// Delay before leaving a tournament level, and before the co-op post-game transition that
        /// Update schedules.
        /// </summary>
        public const float TOURNAMENT_EXIT_DURATION = 3f;
        // Components.
        private class FactionSpawns {
            private LevelScreen levelScreen;
            /// <summary>
            /// Index of the marker last returned by GetNextSpawnPos. A value of -1 means none has
            /// been returned yet, so the first call picks a random starting point.
            /// </summary>
            internal int LastSpawnId = -1;
            internal readonly List<LevelMarker> PlayerSpawns = new List<LevelMarker>();

            internal FactionSpawns(LevelScreen screen) {
                levelScreen = screen;
            }

            /// <summary>
            /// Walks the markers round-robin, starting after LastSpawnId, and returns the first one
            /// with no active player within 2 units. With 3 markers and LastSpawnId 2, it tries 0,
            /// 1, 2, 0 (Count + 1 checks). If every one is occupied it returns the last marker
            /// tried, which is 0. LastSpawnId stays on the marker returned, so the next call
            /// continues after it.
            /// </summary>
            internal Vector2 GetNextSpawnPos() {
                if (PlayerSpawns.Count == 0) {
                    return Vector2.Zero;
                }

                // The loop increments before reading, so the first marker handed out is the one
                // after this random pick.
                if (LastSpawnId == -1) {
                    LastSpawnId = Rand.Next(PlayerSpawns.Count);
                }

                // For now there is no priority spawning, just people in order.
                Vector2 result;
                int tries = 0;

                do {
                    LastSpawnId++;
                    tries++;

                    // Wraps the index back to 0 after the last marker.
                    LastSpawnId %= PlayerSpawns.Count;

                    result = PlayerSpawns[LastSpawnId].Settings.Position;
                    // Occupancy is judged by levelScreen with a 2-unit radius, which spreads
                    // consecutive spawns over free markers.
                    if (!levelScreen.GetIsActivePlayerNearPos(result, 2f)) {
                        return result;
                    }
                } while (tries <= PlayerSpawns.Count);

                // Oh well, we tried...
                return result;
            }

            /// <summary>
            /// Picks any marker at random and ignores whether a player stands near it. An empty
            /// marker list gives Vector2.Zero.
            /// </summary>
            internal Vector2 GetRandomSpawnPos() {
                if (PlayerSpawns.Count == 0) {
                    return Vector2.Zero;
                }

                int random = Rand.Next(PlayerSpawns.Count);
                return PlayerSpawns[random].Settings.Position;
            }

            /// <summary>
            /// Returns the arithmetic mean of all marker positions for this faction.
            /// </summary>
            internal Vector2 GetAverageSpawnPos() {
                Vector2 total = Vector2.Zero;
                for (int i = 0; i < PlayerSpawns.Count; i++) {
                    total += PlayerSpawns[i].Settings.Position;
                }
                return total / PlayerSpawns.Count;
            }
        }

        /// <summary>
        /// Recomputed in every Update, but only on internet clients; elsewhere it keeps its last
        /// value, which starts as false. While it is true, the next-level countdown text is hidden.
        /// </summary>
        internal bool IsHostUnresponsive { get; private set; }

        /// <summary>
        /// The parent screen cast to LevelScreen in Initialize. Most methods read AllPlayers
        /// through it, so they must not run before Initialize.
        /// </summary>
        private LevelScreen levelScreen;

        private PhysicsStructure physics;
        /// <summary>
        /// The first static body of the level's physics structure, chosen at the end of the physics
        /// setup in Initialize.
        /// </summary>
        internal Body TerrainBody;

        private List<EnemySettings> enemySettings;
        private List<PickupSettings> pickupSettings;

        public LevelControllerSettings Settings;

        /// <summary>
        /// Reusable pools. Arrows, blood emitters, enemies and pickups come back to their pool
        /// through Deactivated handlers, and loot events come back through SpawnPickupEventDone
        /// once they fire.
        /// </summary>
        private CacheQueue<SpawnLootEvent> LootSpawners;
        private CacheQueue<ObjectiveArrow> ObjectiveArrows;
        private CacheQueue<ParticleEmitterEntity> BloodSpurts;

        private Text waitingForPlayersText, scenarioDescText, redTeamScoreText, blueTeamScoreText;
        private NextLevelStartingText nextLevelCountdownText;
        private MatchStartingText matchStartingText;
        /// <summary>
        /// Delegates created once and handed to List.Sort on HumanPlayersAtLevelStart when
        /// post-match results are posted.
        /// </summary>
        private readonly Comparison<Player> sortPlayersFunction = SortPlayers;
        private readonly Comparison<Player> sortPlayersOnDeathsFunction = SortPlayersOnDeaths;
        private LevelTimer countdownTimer;
        /// <summary>
        /// IsFirstKillDone is cleared in TransitionToInGame and overwritten from LevelStatus.
        /// HasBeenNotifiedMatchEnded is set when the host's match-ended packet has been applied.
        /// </summary>
        public bool IsFirstKillDone, HasMatchJustEnded, IsDrawnMatch, IsLevelUnloading, IsSpectating, HasBeenNotifiedMatchEnded;

        private GnomeSpawnManager gnomeSpawnManager;
        private MiniLeaderboard miniLeaderboard;
        /// <summary>
        /// Total time at which a co-op host first saw any human ready. It opens the
        /// WAIT_FOR_ALL_PLAYERS_TIME window in Update and is not cleared again here.
        /// </summary>
        private Double? timeFirstPlayerReady;

        public static float PlayerSpawnWait {
            get { return GameStatus.Instance.IsKingslayerMode ? PLAYER_SPAWN_WAIT_KINGSLAYER : PLAYER_SPAWN_WAIT; }
        }
        /// <summary>
        /// Compares the red and blue scores, and a tie gives Faction.None. Red 7 against blue 4
        /// gives Red.
        /// </summary>
        public Faction WinningFaction {
            get {
                int redScore = factionScores[(int)Faction.Red];
                int blueScore = factionScores[(int)Faction.Blue];
                if (blueScore > redScore) {
                    return Faction.Blue;
                } else if (redScore > blueScore) {
                    return Faction.Red;
                }
                return Faction.None;
            }
        }
        /// <summary>
        /// Absolute gap between the two team scores. Red 7 against blue 4 gives 3.
        /// </summary>
        public int WinningFactionMargin {
            get { return Math.Abs(factionScores[(int)Faction.Blue] - factionScores[(int)Faction.Red]); }
        }
        /// <summary>
        /// Seconds for the next-level countdown, handed from TransitionToPostGameOnNextUpdate or
        /// the co-op ending in Update to OnTransitionIntoPostGame, which passes it on and zeroes
        /// it.
        /// </summary>
        private float transitionIntoPostGameSecondsTillNextLevel;
        /// <summary>
        /// Keyed by (int)Faction. ResetFactionScores fills the None, Red and Blue keys, so the
        /// indexers used elsewhere find their entries. On a tie, WinningFactionScore reads the None
        /// entry.
        /// </summary>
        private readonly Dictionary<Int32, Int32> factionScores = new Dictionary<Int32, Int32>();

        public Boolean IsInGame { get { return LevelState == LevelState.InGame; } }
        public Boolean IsPostGame { get { return LevelState == LevelState.PostGame; } }
        /// <summary>
        /// Code here compares states with &lt; and &gt;, treating them as ordered from waiting,
        /// through counting down and in game, to post game.
        /// </summary>
        public LevelState LevelState { get; private set; }

        /// <summary>
        /// countdownTimer is created only for a Minutes win condition. In other modes the getter
        /// gives 0 and the setter does nothing.
        /// </summary>
        public Single SecondsRemainingTillMatchEnd {
            get {
                return countdownTimer != null ? countdownTimer.TimeRemaining : 0;
            }
            set {
                if (countdownTimer != null) {
                    countdownTimer.TimeRemaining = value;
                }
            }
        }

        /// <summary>
        /// Measured from matchStartTime, which TransitionToInGame stores. Before that it counts
        /// from a start time of 0.
        /// </summary>
        public Single SecondsEllapsedSinceMatchStart {
            get {
                return (float)(parentScreen.TotalTime - matchStartTime);
            }
        }
        private Double matchStartTime;

        public Single SecondsEllapsedTillMatchStart {
            get {
                return matchStartingText.SecondsEllapsed;
            }
        }
        /// <summary>
        /// Created once in the constructor and passed to matchStartingText.Show as its callback on
        /// every countdown start.
        /// </summary>
        private readonly Action transitionToInGame;

        public Single SecondsTillNextLevel {
            get { return nextLevelCountdownText.TimeRemaining; }
        }

        /// <summary>
        /// Only the host or an offline game spawns gnomes. Clients follow through the Network*
        /// gnome methods.
        /// </summary>
        public Boolean IsGnomeSpawnAuthority {
            get { return GameStatus.Instance.IsHostOrOffline; }
        }

        /// <summary>
        /// Only the host or an offline game detects match ends and sends the match-ended packet.
        /// Clients wait for HandelNotifyMatchEnded.
        /// </summary>
        public Boolean IsStartMatchAuthority {
            get { return GameStatus.Instance.IsHostOrOffline; }
        }

        public GnomeSpawnManager GnomeSpawnManager {
            get {
                return gnomeSpawnManager;
            }
        }

        /// <summary>
        /// TransitionToInGame fills this with the human players present at the start. On the host,
        /// TransitionToPostGame sorts it and posts it as the match results.
        /// </summary>
        public List<Player> HumanPlayersAtLevelStart { get; private set; }

        /// <summary>
        /// Counts the loadout screens that are still active. OnLoadoutDeactivated goes on only once
        /// this drops to 0.
        /// </summary>
        public int ActiveLoadoutScreenCount {
            get {
                int count = 0;
                for (int i = 0; i < LoadoutScreens.Count; ++i) {
                    var loadoutScreen = LoadoutScreens[i];
                    if (loadoutScreen.IsActivated)
                        ++count;
                }
                return count;
            }
        }
        public int WinningFactionScore {
            get { return factionScores[(int)WinningFaction]; }
        }

        /// <summary>
        /// Filled by ShowLoadoutScreens. Entries are not removed here, so inactive screens stay in
        /// the list and are skipped by the count.
        /// </summary>
        public List<GameScreen> LoadoutScreens = new List<GameScreen>();
        // Dictionaries.
        private readonly Dictionary<Int32, CacheQueue<Pickup>> Pickups = new Dictionary<Int32, CacheQueue<Pickup>>(10);
        private readonly Dictionary<String, CacheList<Enemy>> Enemies = new Dictionary<String, CacheList<Enemy>>(10);
        /// <summary>
        /// States and loadouts received for network ids that have no Player yet.
        /// OnNewPlayerJoinedActiveLevel applies them and drops them once the player arrives.
        /// </summary>
        private Dictionary<UInt16, PlayerState> pendingPlayerStates = new Dictionary<UInt16, PlayerState>();
        private Dictionary<UInt16, PlayerLoadout> pendingPlayerLoadouts = new Dictionary<UInt16, PlayerLoadout>();

        // Lists.
        private readonly List<TimedEvent> addedEvents = new List<TimedEvent>(20), pendingEvents = new List<TimedEvent>(50), removedEvents = new List<TimedEvent>(20);
        /// <summary>
        /// One FactionSpawns per Faction value, keyed by its integer.
        /// </summary>
        private readonly Dictionary<Int32, FactionSpawns> factionSpawns = new Dictionary<Int32, FactionSpawns>();
        /// <summary>
        /// Pre-game music loop started in OnLevelStarted. Update fades it out and drops it once the
        /// countdown has passed.
        /// </summary>
        private Cue preGameLoopCue;

        /// <summary>
        /// At this point levelScreen is still null, so ResetFactionScores seeds stay-alive team
        /// scores straight from WinConditionOption.Value without counting players.
        /// </summary>
        public LevelController() {
            transitionToInGame = TransitionToInGame;

            ResetFactionScores();

            HumanPlayersAtLevelStart = new List<Player>();
        }

        /// <summary>
        /// Orders players from best to worst: higher Score first, then more PlayerKills, then fewer
        /// PlayerDeaths, then by name via String.Compare. Two players on score 5 with 2 and 3 kills
        /// put the 3-kill player first.
        /// </summary>
        private static int SortPlayers(Player p1, Player p2) {
            if (p1.Score > p2.Score) {
                return -1;
            } else if (p2.Score > p1.Score) {
                return 1;
            }
            if (p1.PlayerKills > p2.PlayerKills) {
                return -1;
            } else if (p2.PlayerKills > p1.PlayerKills) {
                return 1;
            }
            if (p1.PlayerDeaths < p2.PlayerDeaths) {
                return -1;
            } else if (p2.PlayerDeaths < p1.PlayerDeaths) {
                return 1;
            }
            return String.Compare(p1.Name, p2.Name);
        }

        /// <summary>
        /// Orders players for stay-alive modes: fewest PlayerDeaths first, then most PlayerKills,
        /// then by name.
        /// </summary>
        private static int SortPlayersOnDeaths(Player p1, Player p2) {
            if (p1.PlayerDeaths < p2.PlayerDeaths) {
                return -1;
            } else if (p2.PlayerDeaths < p1.PlayerDeaths) {
                return 1;
            }
            if (p1.PlayerKills > p2.PlayerKills) {
                return -1;
            } else if (p2.PlayerKills > p1.PlayerKills) {
                return 1;
            }
            return String.Compare(p1.Name, p2.Name);
        }

        #region Event Handlers
        private void ArrowDeactivated(Entity obj) {
            ObjectiveArrows.Insert((ObjectiveArrow)obj);
        }

        /// <summary>
        /// ParentClip is cleared because SpawnBloodSpurt sets it only when a clip is given. A
        /// reused emitter would otherwise keep following the clip from its previous use.
        /// </summary>
        private void BloodDeactivated(Entity obj) {
            ParticleEmitterEntity particle = (ParticleEmitterEntity)obj;
            particle.ParentClip = null;
            BloodSpurts.Insert(particle);
        }

        private void EnemyDeactivated(Entity obj) {
            InsertEnemy((Enemy)obj);
        }

        /// <summary>
        /// Returns the pickup to the pool of its own type. It must have come from that pool, so the
        /// key exists.
        /// </summary>
        private void PickupDeactivated(Entity obj) {
            Pickup pickup = (Pickup)obj;
            Pickups[(int)pickup.Settings.PickupType].Insert(pickup);
        }

        /// <summary>
        /// Reacts to a loadout screen closing. Nothing more happens while the level unloads, once
        /// it is in post-game, while the controller is inactive, or while any other loadout screen
        /// is still open. After that, local humans and bots are marked ready and the level moves on
        /// according to the network role.
        /// </summary>
        private void OnLoadoutDeactivated(GameScreen gs) {
            if (IsLevelUnloading) {
                return;
            }

            // Cleared only after the unloading check, so a screen closing during unload keeps its
            // handler.
            gs.OnDeactivated = null;

            if (LevelState == Entities.LevelState.PostGame) {
                return;
            }
            if (!IsActivated) {
                return;
            }
            if (this.ActiveLoadoutScreenCount > 0) {
                return;
            }

            foreach (Player p in levelScreen.AllPlayers) {
                if (p.IsLocalHumanPlayer || p.IsBot) {
                    p.IsReady = true;
                }
            }

            // A host with other players waits in co-op and stay-alive modes until every human is
            // ready, showing the waiting text meanwhile. Otherwise it starts the countdown if none
            // has begun yet, or spawns its local humans if the countdown or match is already under
            // way. A host alone moves to waiting for other players.
            if (GameStatus.Instance.IsNetworkGame) {
                if (Network.IsHost) {
                    if (levelScreen.AllPlayers.Count > 1) {
                        if ((GameStatus.Instance.IsAnyCoopMode || GameStatus.Instance.IsAnyStayAliveMode) && !AreAllHumansReady()) {
                            if (!waitingForPlayersText.IsActivated) {
                                waitingForPlayersText.Activate();
                            }
                        } else if (LevelState < Entities.LevelState.CountingDownToStartGame) {
                            TransitionToCountingDownToLevelStart();
                        } else {
                            SpawnAllLocalHumanPlayers();
                        }
                    } else {
                        TransitionToWaitingForOtherPlayers();
                    }
                } else {
                    // A client still waiting reports to the host that its local humans are ready.
                    // If the countdown or match has already begun, it spawns its humans directly.
                    // Post-game never reaches here because of the earlier return.
                    switch (LevelState) {
                    case Entities.LevelState.WaitingForPlayers:
                        if (GameStatus.Instance.IsAnyCoopMode || GameStatus.Instance.IsAnyStayAliveMode) {
                            if (!AreAllHumansReady()) {
                                if (!waitingForPlayersText.IsActivated) {
                                    waitingForPlayersText.Activate();
                                }
                            }
                        }
                        Network.SendAllLocalHumansAreReady();
                        break;
                    case Entities.LevelState.CountingDownToStartGame:
                    case Entities.LevelState.InGame:
                        SpawnAllLocalHumanPlayers();
                        if (scenarioDescText.IsActivated) {
                            scenarioDescText.Deactivate();
                        }
                        break;
                    }
                }
            } else {
                // Offline play has nobody else to wait for, so the countdown starts at once.
                TransitionToCountingDownToLevelStart();
            }
            parentScreen.ParentGame.GarbageCollectCounter = 3;
        }
        #endregion

        /// <summary>
        /// In stay-alive modes each team starts at the larger of WinConditionOption.Value and its
        /// player count once levelScreen is known. With a value of 3 and 5 red players, red starts
        /// at 5. Other modes start both teams at 0, and None is always 0.
        /// </summary>
        private void ResetFactionScores() {
            factionScores[(int)Faction.None] = 0;
            if (GameStatus.Instance.IsAnyStayAliveMode) {
                if (levelScreen == null) {
                    factionScores[(int)Faction.Red] = GameStatus.Instance.Scenario.WinConditionOption.Value;
                    factionScores[(int)Faction.Blue] = GameStatus.Instance.Scenario.WinConditionOption.Value;
                } else {
                    factionScores[(int)Faction.Red] = Math.Max(GameStatus.Instance.Scenario.WinConditionOption.Value, levelScreen.GetPlayersInFactionCount(Faction.Red));
                    factionScores[(int)Faction.Blue] = Math.Max(GameStatus.Instance.Scenario.WinConditionOption.Value, levelScreen.GetPlayersInFactionCount(Faction.Blue));
                }
            } else {
                factionScores[(int)Faction.Red] = 0;
                factionScores[(int)Faction.Blue] = 0;
            }
        }

        private void ResetAllPlayersForLevelStarting() {
            // Reset all the players, being sure they are in temporary godmode.
            foreach (Player p in levelScreen.AllPlayers) {
                p.OnLevelStarting();
            }
        }

        /// <summary>
        /// Runs after a loot event fires and puts it back into LootSpawners for SpawnLootSpray to
        /// reuse.
        /// </summary>
        private void SpawnPickupEventDone(TimedEvent obj) {
            SpawnLootEvent spawnLoot = (SpawnLootEvent)obj;
            LootSpawners.Insert(spawnLoot);
        }
        /// <summary>
        /// Tracks the highest PlayerKills and how many players share it, and returns true only when
        /// exactly one player leads. Kills of 4, 4 and 2 give a count of 2 and false. The out value
        /// is the last player seen at the top value, even on a tie. Players with 0 kills tie with
        /// the starting value of 0.
        /// </summary>
        private Boolean TryGetWinningPlayerByPlayerKills(out Player winningPlayer) {
            winningPlayer = null;
            int winningScore = 0, sameCount = 0;
            foreach (Player player in levelScreen.AllPlayers) {
                if (player.PlayerKills > winningScore) {
                    winningScore = player.PlayerKills;
                    winningPlayer = player;
                    sameCount = 1;
                } else if (player.PlayerKills == winningScore) {
                    winningPlayer = player;
                    sameCount++;
                }
            }
            return sameCount == 1;
        }

        /// <summary>
        /// Same leader-and-tie count as the kills version, applied to Score.
        /// </summary>
        private Boolean TryGetWinningPlayerByScore(out Player winningPlayer) {
            winningPlayer = null;
            int winningScore = 0, sameCount = 0;
            foreach (Player player in levelScreen.AllPlayers) {
                if (player.Score > winningScore) {
                    winningScore = player.Score;
                    winningPlayer = player;
                    sameCount = 1;
                } else if (player.Score == winningScore) {
                    winningPlayer = player;
                    sameCount++;
                }
            }
            return sameCount == 1;
        }

        /// <summary>
        /// Same leader-and-tie count, applied to AlienKills.
        /// </summary>
        private Boolean TryGetWinningPlayerByAlienKills(out Player winningPlayer) {
            winningPlayer = null;
            int winningScore = 0, sameCount = 0;
            foreach (Player player in levelScreen.AllPlayers) {
                if (player.AlienKills > winningScore) {
                    winningScore = player.AlienKills;
                    winningPlayer = player;
                    sameCount = 1;
                } else if (player.AlienKills == winningScore) {
                    winningPlayer = player;
                    sameCount++;
                }
            }
            return sameCount == 1;
        }

        /// <summary>
        /// Despite the variable names, the totals are the PlayerKills of each team's members.
        /// Players in other factions are ignored, and equal totals give Faction.None.
        /// </summary>
        private Faction GetWinningFactionByKills() {
            int redTeamDeaths = 0, blueTeamDeaths = 0;
            foreach (Player player in levelScreen.AllPlayers) {
                switch (player.Faction) {
                case Faction.Blue:
                    blueTeamDeaths += player.PlayerKills;
                    break;
                case Faction.Red:
                    redTeamDeaths += player.PlayerKills;
                    break;
                }
            }
            if (redTeamDeaths == blueTeamDeaths) {
                return Faction.None;
            } else if (redTeamDeaths > blueTeamDeaths) {
                return Faction.Red;
            } else {
                return Faction.Blue;
            }
        }

        /// <summary>
        /// factionSpawns has an entry for every Faction value, so the indexer finds one even when
        /// that faction has no markers.
        /// </summary>
        private Vector2 GetRandomSpawnPosition(Faction faction) {
            return factionSpawns[(int)faction].GetRandomSpawnPos();
        }

        /// <summary>
        /// Spawns beside a random living teammate. It tries offsets of 3 units along +Y, -Y, +X and
        /// -X in that order, and returns the first one with a clear terrain line back to the
        /// teammate. With no teammate, or with all four blocked, it falls back to a random marker
        /// of the faction.
        /// </summary>
        private Vector2 GetSpawnPositionCloseToComrades(Faction faction) {
            Vector2 ventPos;
            if (levelScreen.TryGetRandomPlayerPos(faction, out ventPos)) {
                Vector2 testPos = ventPos + 3f * Vector2.UnitY;
                if (IsPointVisibleFrom(ref testPos, ref ventPos)) {
                    return testPos;
                }
                testPos = ventPos - 3f * Vector2.UnitY;
                if (IsPointVisibleFrom(ref testPos, ref ventPos)) {
                    return testPos;
                }
                testPos = ventPos + 3f * Vector2.UnitX;
                if (IsPointVisibleFrom(ref testPos, ref ventPos)) {
                    return testPos;
                }
                testPos = ventPos - 3f * Vector2.UnitX;
                if (IsPointVisibleFrom(ref testPos, ref ventPos)) {
                    return testPos;
                }
            }
            return GetRandomSpawnPosition(faction);
        }

        /// <summary>
        /// Casts a ray against Cat1, the category Initialize gives to the collision-file terrain
        /// fixtures, and reports visible when nothing is hit.
        /// </summary>
        private Boolean IsPointVisibleFrom(ref Vector2 posA, ref Vector2 posB) {
            return !parentScreen.Physics.RayTerrainCollide(ref posA, ref posB, Category.Cat1);
        }

        /// <summary>
        /// Runs once per Update. It first merges events added or removed since the last pass, then
        /// fires every event whose Time is strictly before TotalTime. Events added by a handler
        /// wait in addedEvents until the next pass, so a chained event fires one frame later at the
        /// earliest.
        /// </summary>
        private void HandlePendingEvents() {
            // Handle events added during these handlers.
            if (addedEvents.Count > 0) {
                foreach (TimedEvent te in addedEvents) {
                    pendingEvents.Add(te);
                }
                addedEvents.Clear();
            }
            if (removedEvents.Count > 0) {
                foreach (TimedEvent te in removedEvents) {
                    pendingEvents.Remove(te);
                }
                removedEvents.Clear();
            }

            // Fired events are only collected here and removed after the loop, because removing
            // inside the foreach would break the enumeration.
            foreach (TimedEvent te in pendingEvents) {
                if (te.Time < parentScreen.TotalTime) {
                    te.DoEvent(this);
                    removedEvents.Add(te);
                }
            }

            if (removedEvents.Count > 0) {
                foreach (TimedEvent te in removedEvents) {
                    pendingEvents.Remove(te);
                }
                removedEvents.Clear();
            }
        }

        /// <summary>
        /// Consumes the seconds stored for the next-level countdown and zeroes them. A stored 0
        /// therefore reaches TransitionToPostGame as 0 rather than NaN.
        /// </summary>
        private void OnTransitionIntoPostGame(TimedEvent te) {
            TransitionToPostGame(transitionIntoPostGameSecondsTillNextLevel);
            transitionIntoPostGameSecondsTillNextLevel = 0;
        }

        /// <summary>
        /// Only the host or an offline game loads the next scenario. On clients the countdown ends
        /// with no action here.
        /// </summary>
        private void OnNextLevelCountdownComplete() {
            if (!GameStatus.Instance.IsHostOrOffline) {
                return;
            }
            SquareHeroesGame.Instance.LoadNextScenario();
        }

        private void StartNextLevelCountDown(Single secondsRemaining = COUNTDOWN_TO_NEXT_LEVEL_DURATION) {
            nextLevelCountdownText.Show(OnNextLevelCountdownComplete, secondsRemaining);
        }

        /// <summary>
        /// Buffered into addedEvents, so the event only becomes live on the next
        /// HandlePendingEvents pass.
        /// </summary>
        private void AddTimedEvent(TimedEvent evt) {
            addedEvents.Add(evt);
        }

        /// <summary>
        /// Respawns every local, non-bot player at the faction's next marker with the short
        /// first-spawn delay. It goes through StartSpawningPlayer, so network games broadcast the
        /// spawn.
        /// </summary>
        private void SpawnAllLocalHumanPlayers() {
            foreach (Player player in levelScreen.AllPlayers) {
                if (!player.IsRemoteNetworkPlayer && !player.IsBot) {
                    if (player.IsActivated) {
                        player.Deactivate();
                    }
                    Vector2 spawnPos = GetNextSpawnPosition(player.Faction);
                    player.SetPosition(spawnPos);
                    StartSpawningPlayer(player, spawnPos, PLAYER_FIRST_SPAWN_DURATION);
                }
            }
        }

        /// <summary>
        /// Opens one loadout screen per local human with a profile, using screens named loadout0,
        /// loadout1 and so on. Each screen is 0.33 wide, and the row is centred: for 3 players the
        /// width is 0.99 and the offsets are -0.33, 0 and 0.33. For 1 player the offset is 0.
        /// </summary>
        void ShowLoadoutScreens() {
            var localPlayers = new List<PlayerInstanceSettings>();
            for (int i = 0; i < GameStatus.Instance.Players.Count; i++) {
                var player = GameStatus.Instance.Players[i];
                if (!player.IsRemoteNetworkPlayer && !player.IsBot && player.Profile != null) {
                    localPlayers.Add(player);
                }
            }

            int index = 0;
            float width = 0.33f * localPlayers.Count;
            for (int i = 0; i < localPlayers.Count; i++) {
                var p = localPlayers[i];
                var loadoutScreen = parentScreen.ParentGame.GetScreen<LoadoutScreen>(String.Format("loadout{0}", index));
                if (loadoutScreen != null) {
                    loadoutScreen.CurrentProfile = p.Profile;
                    loadoutScreen.RestrictInput = p.InputDevice;
                    loadoutScreen.Offset = new Vector2(-0.5f * (width - 0.33f) + 0.33f * index, 0);
                    loadoutScreen.DrawEnabled = true;
                    loadoutScreen.HandleInput = true;
                    loadoutScreen.Activate();
                    loadoutScreen.OnDeactivated = OnLoadoutDeactivated;
                    LoadoutScreens.Add(loadoutScreen);
                }
                // The index advances even when a screen is missing, so each remaining player keeps
                // its own slot and name.
                index++;
            }
        }

        /// <summary>
        /// Fires once, shortly after Initialize. Tournament hub levels other than the final one
        /// spawn everyone instantly and go straight to InGame. Other levels that are not yet in
        /// post-game either open loadout screens, or turn late local joiners into spectators.
        /// Before the match starts, the pre-game loop replaces the current song, and the host or
        /// offline game marks bots ready.
        /// </summary>
        private void OnLevelStarted(TimedEvent te) {
            if (GameStatus.Instance.IsHostOrOffline) {
                SquareHeroesGame.Instance.KickSurplusBots(0);
            }

            if (GameStatus.Instance.IsTournamentHubLevel && !GameStatus.Instance.IsFinalLevel) {
                // New spawn positions
                foreach (Player player in levelScreen.AllPlayers) {
                    Vector2 spawnPos = GameStatus.Instance.TournamentHubSpawnPos.HasValue ? GameStatus.Instance.TournamentHubSpawnPos.Value : GetNextSpawnPosition(player.Faction);
                    SpawnPlayerInstantly(player, spawnPos);
                    player.IsReady = true;
                }
                LevelState = Entities.LevelState.InGame;
            } else if (LevelState < Entities.LevelState.PostGame) {
                // While the match has not started, all spectator flags are cleared, so only joins
                // after the countdown begins can produce spectators.
                if (LevelState < Entities.LevelState.CountingDownToStartGame) {
                    foreach (Player player in levelScreen.AllPlayers) {
                        player.PlayerInstanceSettings.JoinedAsSpectator = false;
                    }
                }
                // Late joins in modes where new players may not enter make local humans spectators
                // and set InGame locally with no loadout screens.
                if (NewPlayersShouldJoinAsSpectators) {
                    IsSpectating = true;
                    if (scenarioDescText.IsActivated) {
                        scenarioDescText.Deactivate();
                    }
                    foreach (Player player in levelScreen.AllPlayers) {
                        if (player.IsLocalHumanPlayer) {
                            player.PlayerInstanceSettings.JoinedAsSpectator = true;
                        }
                    }
                    LevelState = Entities.LevelState.InGame;
                } else {
                    ShowLoadoutScreens();
                }

                // Tournament levels with foe dialog lines open the dialog screen on top of the
                // loadouts.
                if(GameStatus.Instance.IsTournament && GameStatus.Instance.Scenario.TournamentDialogs != null && GameStatus.Instance.Scenario.TournamentDialogs.Count > 0) {
                    parentScreen.ParentGame.GetScreen<DialogFoeScreen>("dialogFoe").Activate();
                }
            }

            if (LevelState < Entities.LevelState.InGame) {
                parentScreen.ParentGame.Audio.StopCurrentSong(1.5f);
                preGameLoopCue = parentScreen.ParentGame.Audio.Play("PreGameLoop", true);
            }
            if (GameStatus.Instance.IsHostOrOffline) {
                foreach (Player p in levelScreen.AllPlayers) {
                    if (p.IsBot) {
                        p.IsReady = true;
                    }
                }
            }
        }

        /// <summary>
        /// Stores a loadout for a player id that may not exist yet. A later loadout for the same id
        /// replaces the earlier one.
        /// </summary>
        internal void AddPendingLoadoutChanges(ushort playerId, ref PlayerLoadout loadout) {
            pendingPlayerLoadouts[playerId] = loadout;
        }

        /// <summary>
        /// Applies any loadout or state that arrived before this player joined, then drops it. A
        /// player is spawned at its position only if the applied state leaves it activated and
        /// ready.
        /// </summary>
        internal void OnNewPlayerJoinedActiveLevel(Player player) {
            PlayerLoadout loadout;
            if (pendingPlayerLoadouts.TryGetValue(player.NetworkId, out loadout)) {
                loadout.ApplyToProfile(player.Profile);
                player.ApplyLoadoutChanges();
                pendingPlayerLoadouts.Remove(player.NetworkId);
            }
            PlayerState state;
            if (pendingPlayerStates.TryGetValue(player.NetworkId, out state)) {
                player.ApplyState(state);
                if (player.IsActivated && player.IsReady) {
                    SpawnPlayerInstantly(player, player.Position);
                }
                pendingPlayerStates.Remove(player.NetworkId);
            }
        }

        /// <summary>
        /// Applies states to known players and spawns those that are activated and ready. States
        /// for unknown ids wait in pendingPlayerStates until OnNewPlayerJoinedActiveLevel.
        /// </summary>
        private void ApplyPlayerStates(KeyValuePair<UInt16, PlayerState>[] playerStates) {
            foreach (var kvp in playerStates) {
                Player player;
                if (NetworkLevelManager.TryGetPlayer(kvp.Key, out player)) {
                    player.ApplyState(kvp.Value);
                    if (player.IsActivated && player.IsReady) {
                        SpawnPlayerInstantly(player, player.Position);
                    }
                } else {
                    pendingPlayerStates[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Builds one id and state pair for each player, in AllPlayers order.
        /// </summary>
        public KeyValuePair<UInt16, PlayerState>[] GetPlayerStates() {
            KeyValuePair<UInt16, PlayerState>[] result = new KeyValuePair<UInt16, PlayerState>[levelScreen.AllPlayers.Count];
            for (Int32 i = 0; i < levelScreen.AllPlayers.Count; i++) {
                Player player = levelScreen.AllPlayers[i];
                var kvp = new KeyValuePair<UInt16, PlayerState>(player.NetworkId, player.GetState());
                result[i] = kvp;
            }
            return result;
        }

        /// <summary>
        /// Used by a host that is alone. It shows the waiting text and spawns every player at once
        /// at the next marker.
        /// </summary>
        private void TransitionToWaitingForOtherPlayers() {
            waitingForPlayersText.Activate();

            LevelState = Entities.LevelState.WaitingForPlayers;

            foreach (Player player in levelScreen.AllPlayers) {
                Vector2 spawnPos = GetNextSpawnPosition(player.Faction);
                SpawnPlayerInstantly(player, spawnPos);
            }
        }

        /// <summary>
        /// Ends the tournament. A win records completion on the player's profile, triggers
        /// achievements and saves profiles, and uses three scientist lines; a loss uses one alien
        /// king line. The scenario's TournamentDialogs are swapped for these end lines. After 4
        /// seconds the dialog screen opens, and when it closes the original dialogs come back and
        /// either credits follow 2 seconds later or the exit timer starts.
        /// </summary>
        private void TransitionToEndOfTournament(Boolean won, Player player) {
            GameStatus.Instance.TournamentLevelId = -2;
            DisableInputAndFadeToGrey();
            List<TournamentDialogEntry> endTextEntries = null;
            if (won) {
                endTextEntries = new List<TournamentDialogEntry> {
                    new TournamentDialogEntry { Character = TournamentCharacter.None, IsScientist = true, Dialog = "FoeDialog_Win_A", SoundToPlay = "FinalLevelEnd01" },
                    new TournamentDialogEntry { Character = TournamentCharacter.None, IsScientist = true, Dialog = "FoeDialog_Win_B", SoundToPlay = "FinalLevelEnd02" },
                    new TournamentDialogEntry { Character = TournamentCharacter.None, IsScientist = true, Dialog = "FoeDialog_Win_C", SoundToPlay = "FinalLevelEnd03" }
                };
                player.Profile.Tournament.SetIsComplete(18);
                AchievementManager.OnLevelCompleted(player);
                SquareHeroesGame.Instance.PersistPlayerProfiles();
            } else {
                endTextEntries = new List<TournamentDialogEntry> { new TournamentDialogEntry { Character = TournamentCharacter.AlienKing, Dialog = "FoeDialog_Lose_A" } };
            }
            var intro = GameStatus.Instance.Scenario.TournamentDialogs;
            GameStatus.Instance.Scenario.TournamentDialogs = endTextEntries;
            // PostGame is set directly here and TransitionToPostGame is bypassed, so no winners
            // are decided or results posted for this ending.
            LevelState = Entities.LevelState.PostGame;
            SquareHeroesGame.Instance.ClearConsole();
            AddTimedEvent(new TimedEvent {
                Time = parentScreen.TotalTime + 4, EventDone = te => {
                    SquareHeroesGame.Instance.ClearConsole();
                    DialogFoeScreen dialogScreen = parentScreen.ParentGame.GetScreen<DialogFoeScreen>("dialogFoe");
                    // The dialog screen is closed first if it is already open, so Activate starts
                    // it fresh.
                    if (dialogScreen.IsActivated) {
                        dialogScreen.Deactivate();
                    }
                    dialogScreen.Activate();
                    dialogScreen.DeActivatedCallback = gs => {
                        dialogScreen.DeActivatedCallback = null;
                        GameStatus.Instance.Scenario.TournamentDialogs = intro;
                        if (won) {
                            AddTimedEvent(new TimedEvent {
                                Time = parentScreen.TotalTime + 2, EventDone = te2 => {
                                    parentScreen.ParentGame.GetScreen<CreditsScreen>("creditsScreen").Activate();
                                }
                            });
                        } else {
                            StartExitLevelTimer(gs);
                        }
                    };
                }
            });
        }

        public int GetFactionScore(Faction faction) {
            return factionScores[(int)faction];
        }

        /// <summary>
        /// Writes the score and redraws only the matching team text, and only when the value
        /// changes. Scores for None are stored without any text.
        /// </summary>
        private void SetFactionScore(Faction faction, int score) {
            if (factionScores[(int)faction] != score) {
                factionScores[(int)faction] = score;
                switch (faction) {
                case Faction.Blue:
                    blueTeamScoreText.ClearBuilder();
                    blueTeamScoreText.AppendNumber(score);
                    break;
                case Faction.Red:
                    redTeamScoreText.ClearBuilder();
                    redTeamScoreText.AppendNumber(score);
                    break;
                }
            }
        }
        /// <summary>
        /// Starts the pre-match countdown. NaN means no elapsed time was reported. The host spawns
        /// its ready players, sends a StartLevel packet and starts the countdown. A client starts
        /// with an offset of host latency plus any reported elapsed time, capped at
        /// START_LEVEL_COUNTDOWN, so latency 0.2 and elapsed 4.9 give 5.1, capped to 5. Offline
        /// play spawns everyone and starts the countdown.
        /// </summary>
        internal void TransitionToCountingDownToLevelStart(Single secondsEllapsed = Single.NaN) {
            if (waitingForPlayersText.IsActivated) {
                waitingForPlayersText.Deactivate();
            }
            if (scenarioDescText.IsActivated) {
                scenarioDescText.Deactivate();
            }

            ResetAllPlayersForLevelStarting();

            if (GameStatus.Instance.IsNetworkGame) {
                if (Network.IsHost) {
                    foreach (Player player in levelScreen.AllPlayers) {
                        if (player.IsReady) {
                            Vector2 spawnPos = GetNextSpawnPosition(player.Faction);
                            SpawnPlayerInstantly(player, spawnPos);
                        }
                    }

                    // Packet layout: type byte, player count as a byte, then one id and state pair
                    // for each player. It is sent reliable and in order.
                    PacketWriter pw = Network.PacketWriter;
                    pw.WriteByte((Byte)NetworkPacketType.StartLevel);
                    pw.WriteByte((Byte)levelScreen.AllPlayers.Count);
                    KeyValuePair<UInt16, PlayerState>[] playerStates = GetPlayerStates();
                    foreach (KeyValuePair<UInt16, PlayerState> kvp in playerStates) {
                        pw.WriteUInt16(kvp.Key);
                        kvp.Value.WriteToPacket(pw);
                    }
                    Network.SendDataToAll(pw, SendDataOptions.Reliable | SendDataOptions.InOrder);

                    matchStartingText.Show(transitionToInGame);
                } else {
                    Single network = Network.HostLatency;
                    if (!Single.IsNaN(secondsEllapsed)) {
                        network += secondsEllapsed;
                        if (network > START_LEVEL_COUNTDOWN) {
                            network = START_LEVEL_COUNTDOWN;
                        }
                    }
                    matchStartingText.Show(transitionToInGame, network);
                    // Co-op clients push any loadout screens still open to ready, so their humans
                    // are not left behind once the countdown runs.
                    if (GameStatus.Instance.IsAnyCoopMode) {
                        ForceActiveLoadoutsReady();
                    }
                }
            } else {
                foreach (Player player in levelScreen.AllPlayers) {
                    Vector2 spawnPos = GetNextSpawnPosition(player.Faction);
                    SpawnPlayerInstantly(player, spawnPos);
                }
                matchStartingText.Show(transitionToInGame);
            }

            // Timed matches preset the clock, so a value of 5 gives 300 seconds. The setter only
            // acts when the Minutes timer exists.
            if (GameStatus.Instance.Scenario.WinConditionOption.Condition == WinCondition.Minutes) {
                SecondsRemainingTillMatchEnd = GameStatus.Instance.Scenario.WinConditionOption.Value * 60f;
            }

            // Input stays off for the whole countdown and is turned back on in TransitionToInGame.
            levelScreen.IsPlayerInputDisabled = true;

            InGameLeaderboard ilLeaderboard = parentScreen.ParentGame.GetScreen<InGameLeaderboard>();
            if (ilLeaderboard != null && ilLeaderboard.IsActivated) {
                ilLeaderboard.HideHeading();
            }

            LevelState = Entities.LevelState.CountingDownToStartGame;
        }

        /// <summary>
        /// Skips screens that are already on their way out.
        /// </summary>
        void ForceActiveLoadoutsReady() {
            foreach (var activeScreen in parentScreen.ParentGame.ActiveScreens) {
                var loadout = activeScreen as LoadoutScreen;
                if (loadout != null && loadout.IsActivated && !loadout.IsDeactivating) {
                    loadout.ForceReady();
                }
            }
        }

        /// <summary>
        /// Starts play. Team modes reset scores, now counting players because levelScreen is set,
        /// and show the team texts if they are hidden. Timed matches start the clock and hook its
        /// time-up handler, and gnome modes activate the spawn manager. Input comes back on,
        /// matchStartTime is stored, and human players are added to HumanPlayersAtLevelStart.
        /// </summary>
        internal void TransitionToInGame() {
            if (waitingForPlayersText != null && waitingForPlayersText.IsActivated) {
                waitingForPlayersText.Deactivate();
            }
            if (scenarioDescText.IsActivated) {
                scenarioDescText.Deactivate();
            }

            IsFirstKillDone = false;
            if (GameStatus.Instance.IsAnyTeamMode) {
                ResetFactionScores();
                if (redTeamScoreText != null && !redTeamScoreText.IsActivated) {
                    redTeamScoreText.ClearBuilder();
                    redTeamScoreText.AppendNumber(factionScores[(int)Faction.Red]);
                    redTeamScoreText.Activate();
                }

                if (blueTeamScoreText != null && !blueTeamScoreText.IsActivated) {
                    blueTeamScoreText.ClearBuilder();
                    blueTeamScoreText.AppendNumber(factionScores[(int)Faction.Blue]);
                    blueTeamScoreText.Activate();
                }

            }

            WinCondition wc = GameStatus.Instance.Scenario.WinConditionOption.Condition;
            switch (wc) {
            case WinCondition.Minutes:
                countdownTimer.Activate();
                countdownTimer.OnTimeUp = OnCountdownTimerTimeUp;
                break;
            case WinCondition.Kills:
                break;
            case WinCondition.TeamKills:
                break;
            case WinCondition.Gnomes:
                break;
            default:
                break;
            }

            GameMode mode = GameStatus.Instance.Scenario.Mode;
            switch (mode) {
            case GameMode.GnomeHunt:
            case GameMode.TeamGnomeHunt:
                gnomeSpawnManager.Activate();
                break;
            default:
                break;
            }

            SquareHeroesGame.Instance.PlaySong(Songs.NextInGameSong, 2f, GameStatus.Instance.Options.MusicLevelInGame);

            levelScreen.IsPlayerInputDisabled = false;
            LevelState = Entities.LevelState.InGame;

            matchStartTime = parentScreen.TotalTime;

            foreach (Player player in levelScreen.AllPlayers) {
                if (player.IsHuman) {
                    levelScreen.LevelController.HumanPlayersAtLevelStart.Add(player);
                }
            }
        }

        /// <summary>
        /// Only the authority ends the match when time runs out. A client just greys out and waits
        /// for the host's match-ended packet.
        /// </summary>
        internal void OnCountdownTimerTimeUp() {
            if (LevelState < Entities.LevelState.PostGame) {
                if (IsStartMatchAuthority) {
                    TransitionToPostGame();
                } else {
                    DisableInputAndFadeToGrey();
                }
            }
        }

        /// <summary>
        /// Schedules post-game for a later frame. A small allowance is taken off the countdown and
        /// clamped at 0. The event is added through the buffer and needs Time strictly before
        /// TotalTime, so it fires on a following Update, after the InGame setup has run.
        /// </summary>
        internal void TransitionToPostGameOnNextUpdate(float secondsRemainingTillNextLevel) {
            transitionIntoPostGameSecondsTillNextLevel = secondsRemainingTillNextLevel - 0.016666668f;
            if (transitionIntoPostGameSecondsTillNextLevel < 0) {
                transitionIntoPostGameSecondsTillNextLevel = 0;
            }
            AddTimedEvent(new TimedEvent {
                Time = parentScreen.TotalTime + 0.0083333337679505348,
                EventDone = OnTransitionIntoPostGame
            });
        }

        /// <summary>
        /// NaN leaves the next-level countdown to be chosen from the network role and the player
        /// counts.
        /// </summary>
        internal void TransitionToPostGame() {
            TransitionToPostGame(Single.NaN);
        }

        /// <summary>
        /// Ends the match. It greys out the screen, stops the clock, and marks winners by mode,
        /// with IsWinner set and living winners celebrating. It then ends the level for every
        /// player, shows the end pause, handles unlocks and tournament exits, and saves profiles.
        /// The host posts ranked results, and in network games the next-level countdown starts and
        /// the authority broadcasts final statistics.
        /// </summary>
        internal void TransitionToPostGame(Single secondsRemainingTillNextLevel) {
            DisableInputAndFadeToGrey();

            HasMatchJustEnded = true;

            if (countdownTimer != null && countdownTimer.IsActivated) {
                countdownTimer.Deactivate();
            }

            // Sort winners.
            GameMode gm = GameStatus.Instance.Scenario.Mode;
            switch (gm) {
            case GameMode.GnomeHunt:
                gnomeSpawnManager.Deactivate();

                Player winningPlayer;
                // A GnomeHunt win needs a single top Score above 0. A tie leaves the match drawn
                // and nobody marked.
                IsDrawnMatch = !TryGetWinningPlayerByScore(out winningPlayer);
                if (!IsDrawnMatch) {
                    if (winningPlayer.Score > 0) {
                        winningPlayer.IsWinner = true;
                        if (winningPlayer.IsAlive) {
                            winningPlayer.BeHappy();
                            winningPlayer.ShowGnomesText(winningPlayer.Score, 5f);
                        }
                    }
                }
                break;
            case GameMode.TeamGnomeHunt:
                gnomeSpawnManager.Deactivate();

                int redScore = factionScores[(int)Faction.Red];
                int blueScore = factionScores[(int)Faction.Blue];
                // Team gnome hunts compare faction scores. Equal scores are a draw, and otherwise
                // every non-spectator on the higher team wins.
                IsDrawnMatch = redScore == blueScore;
                if (!IsDrawnMatch) {
                    Faction winningFaction = redScore > blueScore ? Faction.Red : Faction.Blue;
                    foreach (Player p in levelScreen.AllPlayers) {
                        if (p.Faction == winningFaction && !p.PlayerInstanceSettings.JoinedAsSpectator) {
                            p.IsWinner = true;
                            if (p.IsAlive) {
                                p.BeHappy();
                                p.ShowGnomesText(p.PlayerKills, 5f);
                            }
                        }
                    }
                }
                break;
            case GameMode.StayAlive:
                // In StayAlive, every living non-spectator with Score above 0 wins. The match
                // counts as drawn only when nobody qualifies.
                Player robot = null;
                foreach (Player player in levelScreen.AllPlayers) {
                    if (!player.IsAlive) {
                        continue;
                    }
                    if (player.Score > 0 && !player.PlayerInstanceSettings.JoinedAsSpectator) {
                        robot = player;
                        player.IsWinner = true;
                        if (player.IsAlive) {
                            player.BeHappy();
                        }
                    }
                }
                IsDrawnMatch = (robot == null);
                break;
            case GameMode.TeamStayAlive:
                int redAlive = factionScores[(int)Faction.Red];
                int blueAlive = factionScores[(int)Faction.Blue];
                Faction winner = Faction.None;
                // The authority counts living non-spectators on each side. A team is out only when
                // both its score and its living count are 0, and both teams out is a draw. Clients
                // cannot see respawns, so they judge by scores alone: red at 0 means blue wins,
                // and otherwise red wins.
                if (IsStartMatchAuthority) {
                    int redStillAlive = 0, blueStillAlive = 0;
                    foreach (Player player in levelScreen.AllPlayers) {
                        if (player.IsAlive && !player.PlayerInstanceSettings.JoinedAsSpectator) {
                            if (player.Faction == Faction.Red) {
                                redStillAlive++;
                            } else {
                                blueStillAlive++;
                            }
                        }
                    }
                    IsDrawnMatch = redAlive == 0 && redStillAlive == 0 && blueAlive == 0 && blueStillAlive == 0;
                    if (!IsDrawnMatch) {
                        if (redAlive == 0 && redStillAlive == 0) {
                            winner = Faction.Blue;
                        } else if (blueAlive == 0 && blueStillAlive == 0) {
                            winner = Faction.Red;
                        }
                    }
                } else {
                    IsDrawnMatch = redAlive == 0 && blueAlive == 0;
                    if (!IsDrawnMatch) {
                        winner = redAlive == 0 ? Faction.Blue : Faction.Red;
                    }
                }
                // Marks non-spectators on the chosen faction as winners. If neither team is out,
                // the winner stays Faction.None.
                foreach (Player player in levelScreen.AllPlayers) {
                    if (player.Faction == winner) {
                        if (!player.PlayerInstanceSettings.JoinedAsSpectator) {
                            player.IsWinner = true;
                            if (player.IsAlive) {
                                player.BeHappy();
                            }
                        }
                        continue;
                    }
                }
                break;
            case GameMode.Deathmatch:
                // A Deathmatch win needs a single top PlayerKills count above 0.
                IsDrawnMatch = !TryGetWinningPlayerByPlayerKills(out winningPlayer);
                if (!IsDrawnMatch) {
                    if (winningPlayer.PlayerKills > 0) {
                        winningPlayer.IsWinner = true;
                        if (winningPlayer.IsAlive) {
                            winningPlayer.BeHappy();
                            winningPlayer.ShowKillText(winningPlayer.PlayerKills, 5f);
                        }
                    }
                }
                break;
            case GameMode.TeamDeathmatch: {
                // Teams are compared on the summed PlayerKills of their members.
                Faction winningFaction = GetWinningFactionByKills();
                IsDrawnMatch = winningFaction == Faction.None;
                if (!IsDrawnMatch) {
                    foreach (Player p in levelScreen.AllPlayers) {
                        if (p.Faction == winningFaction && !p.PlayerInstanceSettings.JoinedAsSpectator) {
                            p.IsWinner = true;
                            if (p.IsAlive) {
                                p.BeHappy();
                                p.ShowKillText(p.PlayerKills, 5f);
                            }
                        }
                    }
                }
                break;
            }
            case GameMode.Survival:
                // Survival needs a single top AlienKills count above 0, and the winner must still
                // be alive.
                IsDrawnMatch = !TryGetWinningPlayerByAlienKills(out winningPlayer);
                if (!IsDrawnMatch && winningPlayer.AlienKills > 0 && winningPlayer.IsAlive) {
                    winningPlayer.IsWinner = true;
                    winningPlayer.BeHappy();
                }
                break;
            case GameMode.Kingslayer:
                // In Kingslayer, every living non-spectator who is not the alien king and has at
                // least one kill wins. IsDrawnMatch is left unchanged.
                foreach (Player player in levelScreen.AllPlayers) {
                    if (!player.IsAlienKing && player.PlayerKills > 0 && !player.PlayerInstanceSettings.JoinedAsSpectator && player.IsAlive) {
                        player.IsWinner = true;
                        player.BeHappy();
                    }
                }
                break;
            // Any mode without a case here throws.
            default:
                throw new NotImplementedException();
            }

            foreach (Player player in levelScreen.AllPlayers) {
                player.OnLevelEnding(true);
            }

            if (miniLeaderboard != null) {
                miniLeaderboard.RefreshGrid();
            }

            SquareHeroesGame.Instance.ShowPause(PauseMode.EndLevel);

            // With pending unlocks, the post-game song starts and the unlocks screen opens 1.5
            // seconds later; in tournaments, closing it starts the exit timer. Without unlocks,
            // tournaments start the exit timer at once.
            UnlocksScreen unlocks = levelScreen.ParentGame.GetScreen<UnlocksScreen>();
            Boolean hasPendingUnlocks = unlocks != null && unlocks.HasPendingUnlocks;

            if (hasPendingUnlocks) {
                SquareHeroesGame.Instance.PlaySong("postgame", 0.5f, GameStatus.Instance.Options.MusicLevel);
                parentScreen.AddPendingCommand(
                    EntityCommand.CreateFromCache(parentScreen, 1.5f, c => {
                            unlocks.Activate();
                            if (GameStatus.Instance.IsTournament) {
                                unlocks.OnDeactivated = StartExitLevelTimer;
                            }
                        }));
            } else {
                if (GameStatus.Instance.IsTournament) {
                    GameStatus.Instance.TournamentLevelId = -2;
                    StartExitLevelTimer(null);
                }
            }

            // Save profiles on consoles.
            SquareHeroesGame.Instance.PersistPlayerProfiles();

            // Results are posted only by the host, only outside co-op, and only when more than one
            // human was present at the start.
            if (Network.IsHost) {
                List<Player> players = HumanPlayersAtLevelStart;
                if (players.Count > 1 && !GameStatus.Instance.IsAnyCoopMode) {
                    var results = new List<KeyValuePair<Int32, PlayerPostMatchResult>>();

                    // Stay-alive modes rank by fewest deaths, and other modes by score, kills and
                    // deaths.
                    players.Sort(GameStatus.Instance.IsAnyStayAliveMode ? sortPlayersOnDeathsFunction : sortPlayersFunction);

                    foreach (Player player in players) {
                        var postMatchResult = new PlayerPostMatchResult();
                        if (GameStatus.Instance.IsAnyTeamMode) {
                            postMatchResult.IsRedTeam = player.Faction == Faction.Red;
                        }
                        switch (GameStatus.Instance.Scenario.Mode) {
                        case GameMode.Deathmatch:
                        case GameMode.TeamDeathmatch:
                            postMatchResult.Score = (UInt16)player.PlayerKills;
                            break;
                        case GameMode.GnomeHunt:
                        case GameMode.TeamGnomeHunt:
                        case GameMode.StayAlive:
                            postMatchResult.Score = (UInt16)player.Score;
                            break;
                        case GameMode.TeamStayAlive:
                            // TeamStayAlive reports the starting value minus deaths, so a value of
                            // 5 with 2 deaths reports 3.
                            postMatchResult.Score = (UInt16)(GameStatus.Instance.Scenario.WinConditionOption.Value - player.PlayerDeaths);
                            break;
                        }
                        results.Add(new KeyValuePair<Int32, PlayerPostMatchResult>(player.Profile.GamerId, postMatchResult));
                    }

                    if (GameStatus.Instance.IsAnyTeamMode) {
                        // Red counts as team one: true when red leads, false when blue leads, and
                        // null on a tie.
                        Boolean? teamOneIsWinner = null;
                        Faction winningFaction = WinningFaction;
                        if (winningFaction == Faction.Red) {
                            teamOneIsWinner = true;
                        }
                        if (winningFaction == Faction.Blue) {
                            teamOneIsWinner = false;
                        }
                        NetworkSession.PostTeamMatchResults(results, teamOneIsWinner);
                    } else {
                        NetworkSession.PostMatchResults(results);
                    }
                }
            }

            LevelState = Entities.LevelState.PostGame;

            if (GameStatus.Instance.IsNetworkGame) {
                // With no forced value, the authority uses the short countdown when there are no
                // pending unlocks and every human is local, and the long one otherwise. Clients
                // use the long one minus host latency. A value from the host is clamped at 0 and
                // used as is.
                if (Single.IsNaN(secondsRemainingTillNextLevel)) {
                    if (IsStartMatchAuthority) {
                        if (!hasPendingUnlocks && levelScreen.GetHumanPlayerCount() == levelScreen.GetLocalHumanPlayerCount()) {
                            StartNextLevelCountDown(START_LEVEL_COUNTDOWN);
                        } else {
                            StartNextLevelCountDown();
                        }
                    } else {
                        StartNextLevelCountDown(COUNTDOWN_TO_NEXT_LEVEL_DURATION - Network.HostLatency);
                    }
                } else {
                    secondsRemainingTillNextLevel = Math.Max(0, secondsRemainingTillNextLevel);
                    StartNextLevelCountDown(secondsRemainingTillNextLevel);
                }
                if (IsStartMatchAuthority) {
                    // Packet layout: type byte, player count as a byte, then an id and statistics
                    // for each player, then in team modes the red and blue scores as bytes.
                    // HandelNotifyMatchEnded reads fields in this same order.
                    PacketWriter gamePacket = Network.PacketWriter;
                    gamePacket.WriteByte((Byte)NetworkPacketType.NotifyMatchEnded);
                    gamePacket.WriteByte((Byte)levelScreen.AllPlayers.Count);
                    foreach (Player player in levelScreen.AllPlayers) {
                        gamePacket.WriteUInt16(player.NetworkId);
                        player.GetStatistics().WriteToPacket(gamePacket);
                    }
                    if (GameStatus.Instance.IsAnyTeamMode) {
                        gamePacket.WriteByte((Byte)factionScores[(int)Faction.Red]);
                        gamePacket.WriteByte((Byte)factionScores[(int)Faction.Blue]);
                    }
                    Network.SendDataToAll(gamePacket, SendDataOptions.Reliable | SendDataOptions.InOrder);
                }
            } else {
                // Offline tournaments get no next-level countdown and rely on the exit timer
                // started above. Other offline games use the short countdown for a single human
                // with no unlocks.
                if (!GameStatus.Instance.IsTournament) {
                    if (!hasPendingUnlocks && levelScreen.GetHumanPlayerCount() == 1) {
                        StartNextLevelCountDown(START_LEVEL_COUNTDOWN);
                    } else {
                        StartNextLevelCountDown();
                    }
                }
            }
        }

        private void DisableInputAndFadeToGrey() {
            levelScreen.PostProcess.BloomLerpTo(BloomSettings.Desaturated, 1f);
            levelScreen.IsPlayerInputDisabled = true;
        }

        /// <summary>
        /// The scenario description shows only before the countdown, outside tournaments, and while
        /// the leaderboard is hidden.
        /// </summary>
        internal void UpdateScenarioWinConditionTextVisibility(Boolean isLeaderboardScreenShown) {
            if (LevelState >= Entities.LevelState.CountingDownToStartGame || GameStatus.Instance.IsTournament || isLeaderboardScreenShown) {
                if (scenarioDescText.IsActivated) {
                    scenarioDescText.Deactivate();
                }
            } else if (!scenarioDescText.IsActivated) {
                scenarioDescText.Activate();
            }
        }

        /// <summary>
        /// The screen argument is unused. It is there so this method fits the screen deactivation
        /// callbacks it is assigned to, and it exits after TOURNAMENT_EXIT_DURATION.
        /// </summary>
        internal void StartExitLevelTimer(GameScreen screenDeactivated) {
            parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, TOURNAMENT_EXIT_DURATION, ExitLevel));
        }

        /// <summary>
        /// Leaving before post-game ends the level for every player without a finished match and
        /// saves profiles first. It then always returns to the menu.
        /// </summary>
        internal void ExitLevel(EntityCommand e = null) {
            if (LevelState < Entities.LevelState.PostGame) {
                foreach (Player player in levelScreen.AllPlayers) {
                    player.OnLevelEnding(false);
                }
                SquareHeroesGame.Instance.PersistPlayerProfiles();
            }
            SquareHeroesGame.Instance.ReturnToMenu(NetworkSessionEndReason.ClientSignedOut);
        }

        internal Vector2 GetAveragePlayerSpawnPosition(Faction faction = Faction.None) {
            FactionSpawns spawns = null;
            if (factionSpawns.TryGetValue((int)faction, out spawns)) {
                return spawns.GetAverageSpawnPos();
            }
            return Vector2.Zero;
        }


        /// <summary>
        /// Handles three cases. A player already respawning only has its queued RespawnPlayerEvent
        /// moved to the new time and position; events still waiting in addedEvents are not found. A
        /// player with a delayed respawn has that respawn cancelled and nothing else happens. Any
        /// other player gets a ghost flying from its skull, loses any replacement bot, and gets a
        /// new respawn event.
        /// </summary>
        internal void StartSpawningPlayerLocally(Player player, Vector2 pos, Single delay) {
            if (player.IsRespawning) {
                RespawnPlayerEvent playerEvent = null;
                foreach (TimedEvent te in pendingEvents) {
                    RespawnPlayerEvent respawnEvent = te as RespawnPlayerEvent;
                    if (respawnEvent != null && respawnEvent.ToRespawn == player) {
                        playerEvent = respawnEvent;
                        break;
                    }
                }
                if (playerEvent != null) {
                    playerEvent.Time = parentScreen.TotalTime + delay;
                    playerEvent.Position = pos;
                }
                return;
            }

            // StartSpawningPlayer clears this flag before calling, so this branch applies only to
            // callers that reach this method directly.
            if (player.IsRespawningDelayed) {
                player.IsRespawningDelayed = false;

                foreach (TimedEvent te in pendingEvents) {
                    RespawnPlayerDelayedEvent respawnEvent = te as RespawnPlayerDelayedEvent;
                    if (respawnEvent != null && respawnEvent.ToRespawn == player) {
                        removedEvents.Add(respawnEvent);
                    }
                }
                return;
            }

            if (player.Skull != null && player.Skull.IsActivated) {
                player.Skull.Deactivate();
                player.Ghost.SetTarget(player.Skull.Position, pos);
                player.Ghost.Activate();
            }

            if (player.ReplacementBot != null) {
                SquareHeroesGame.Instance.KickPlayer(player.ReplacementBot, false);
                player.ReplacementBot = null;
            }

            player.IsRespawning = true;
            player.IsRespawningDelayed = false;

            AddTimedEvent(new RespawnPlayerEvent {
                Time = parentScreen.TotalTime + delay,
                ToRespawn = player,
                Position = pos
            });

            // For bots, the warp effect starts half a second before the spawn. A delay of 2 gives
            // width 1.5 and speed 0.5, and a delay of 0.4 gives width 0 and speed 0.4.
            if (player.IsBot) {
                float width = Math.Max(0, delay - 0.5f);
                float speed = MathHelper.Clamp(delay - width, 0.1f, 0.5f);
                player.WarpInBotParticles(pos, width, speed);
            }
        }

        /// <summary>
        /// Brings a client up to the host's level status. Counting down restarts the countdown with
        /// the reported seconds plus latency. In game sets the remaining clock minus latency and
        /// enters play. Post game first enters play with almost no time left, then schedules
        /// post-game for the next update with the remaining countdown minus latency.
        /// </summary>
        internal void ApplyLevelStatus(LevelStatus levelStatus) {
            ApplyPlayerStates(levelStatus.PlayerStates);
            switch (levelStatus.LevelState) {
            case Entities.LevelState.CountingDownToStartGame:
                TransitionToCountingDownToLevelStart(levelStatus.Seconds + Network.HostLatency);
                break;
            case Entities.LevelState.InGame:
                SecondsRemainingTillMatchEnd = levelStatus.Seconds - Network.HostLatency;
                TransitionToInGame();
                break;
            case Entities.LevelState.PostGame:
                SecondsRemainingTillMatchEnd = 0.0083333337679505348f;
                TransitionToInGame();
                TransitionToPostGameOnNextUpdate(levelStatus.Seconds - Network.HostLatency);
                break;
            case Entities.LevelState.WaitingForPlayers:
                break;
            }
            IsFirstKillDone = levelStatus.IsFirstKillDone;
            if (GameStatus.Instance.IsAnyGnomeMode) {
                gnomeSpawnManager.ApplyStatus(levelStatus.GnomeSpawnManagerStatus);
                gnomeSpawnManager.Gnome.ApplyStatus(levelStatus.GnomeStatus);
            }
            // Scores go through SetFactionScore, so the team texts update only when the values
            // differ.
            if (GameStatus.Instance.IsAnyTeamMode) {
                SetFactionScore(Faction.Red, levelStatus.RedScore);
                SetFactionScore(Faction.Blue, levelStatus.BlueScore);
            }
        }

        internal void StartLevel(KeyValuePair<UInt16, PlayerState>[] playerStates) {
            ApplyPlayerStates(playerStates);
            TransitionToCountingDownToLevelStart();
        }

        /// <summary>
        /// Used on the final tournament level. It picks out the local human and the alien king; the
        /// local human dying first means a loss, and the king dying means a win. While both live,
        /// nothing happens.
        /// </summary>
        private void DetectFinalEndLevel() {
            Player lPlayer = null, rKing = null;
            foreach (Player player in levelScreen.AllPlayers) {
                if (player.IsLocalHumanPlayer) {
                    lPlayer = player;
                } else if (player.IsAlienKing) {
                    rKing = player;
                }
            }
            if (!lPlayer.IsAlive) {
                TransitionToEndOfTournament(false, lPlayer);
            } else if (!rKing.IsAlive) {
                TransitionToEndOfTournament(true, lPlayer);
            }
        }

        /// <summary>
        /// In StayAlive, the match ends when fewer than two non-spectators still have Score above
        /// 0, or in a tournament when no local human does. Scores of 2, 0 and 0 give a count of 1
        /// and end the match. In TeamStayAlive, players who are alive or respawning count, and the
        /// match ends when either team has none and a score of 0. Any other mode throws.
        /// </summary>
        internal Boolean DetectLastAliveEndOfLevel(GameMode mode) {
            Boolean result = false;
            switch (mode) {
            case GameMode.StayAlive:
                int count = 0, localCount = 0;
                foreach (Player player in levelScreen.AllPlayers) {
                    if (player.Score > 0 && !player.PlayerInstanceSettings.JoinedAsSpectator) {
                        count++;
                        if (player.IsLocalHumanPlayer) {
                            localCount++;
                        }
                    }
                }
                if (count < 2 || (GameStatus.Instance.IsTournament && localCount == 0)) { // assume a 1 person game means practice
                    result = true;
                }
                break;
            case GameMode.TeamStayAlive:
                int redAlive = 0, blueAlive = 0;
                foreach (Player player in levelScreen.AllPlayers) {
                    if (!player.IsAlive && !player.IsRespawning && !player.IsRespawningDelayed) {
                        continue;
                    }
                    if (player.PlayerInstanceSettings.JoinedAsSpectator) {
                        continue;
                    }
                    if (player.Faction == Faction.Red) {
                        redAlive++;
                    } else {
                        blueAlive++;
                    }
                }
                if ((redAlive == 0 && factionScores[(int)Faction.Red] == 0) || (blueAlive == 0 && factionScores[(int)Faction.Blue] == 0)) {
                    result = true;
                }
                break;
            default:
                throw new NotImplementedException();
            }
            return result;
        }

        /// <summary>
        /// Only the host or offline game checks score limits, and only InGame. Timed matches,
        /// Survival and Kingslayer return early here.
        /// </summary>
        internal void DetectEndLevelOnScoreOrKill() {
            if (!IsStartMatchAuthority || LevelState != Entities.LevelState.InGame) {
                return;
            }
            if (GameStatus.Instance.IsFinalLevel) {
                DetectFinalEndLevel();
                return;
            }
            GameMode mode = GameStatus.Instance.Scenario.Mode;
            WinConditionOption option = GameStatus.Instance.Scenario.WinConditionOption;
            // Team gnome hunts and deathmatches end when either faction score reaches the value.
            // Free-for-all modes end when any single player does, so with a value of 10 the first
            // player to 10 kills ends a Deathmatch.
            if (option.Condition == WinCondition.Minutes || mode == GameMode.Survival || mode == GameMode.Kingslayer) {
                return;
            }

            int value = option.Value;
            Boolean result = false;
            switch (mode) {
            case GameMode.Deathmatch:
                foreach (Player player in levelScreen.AllPlayers) {
                    if (player.PlayerKills >= value) {
                        result = true;
                        break;
                    }
                }
                break;
            case GameMode.GnomeHunt:
                foreach (Player player in levelScreen.AllPlayers) {
                    if (player.Score >= value) {
                        result = true;
                        break;
                    }
                }
                break;
            case GameMode.TeamDeathmatch:
            case GameMode.TeamGnomeHunt:
                if (factionScores[(int)Faction.Red] >= value || factionScores[(int)Faction.Blue] >= value) {
                    result = true;
                }
                break;
            case GameMode.StayAlive:
            case GameMode.TeamStayAlive:
                result = DetectLastAliveEndOfLevel(mode);
                break;
            default:
                throw new NotImplementedException();
            }

            if (result) {
                TransitionToPostGame();
            }
        }

        public Single ScreenDepthMin { get { return Settings.ScreenDepthMin; } }
        public Single ScreenDepthMax { get { return Settings.ScreenDepthMax; } }
        public Single DefaultCameraZ { get { return Settings.DefaultCameraZ; } }

        // Methods.
        // Can return null.
        public ObjectiveArrow TrackObjectiveEntity(Entity entity, Vector2 offset) {
            // Gives null when every arrow from the pool is in use. The arrow goes back to the pool
            // when it deactivates.
            var arrow = ObjectiveArrows.Fetch();
            if (arrow == null) {
                return null;
            }
            arrow.TrackEntity(entity, offset);
            return arrow;
        }

        /// <summary>
        /// Takes an emitter from a pool of 10, or gives null when none is free. When a clip is
        /// given, the offset from it is kept so the spurt follows it. It is activated and then set
        /// to emit one burst and deactivate when done, which sends it back to the pool.
        /// </summary>
        public ParticleEmitterEntity SpawnBloodSpurt(Vector2 pos, Vector2 direction, ClipEntity3D attachToClip, Single duration = 0.12f, Single positionZ = 0.3f) {
            var bloodSpawn = BloodSpurts.Fetch();
            if (bloodSpawn == null) {
                return null;
            }

            bloodSpawn.Position = new Vector3(pos, positionZ);

            if (attachToClip != null) {
                bloodSpawn.ParentClip = attachToClip;
                bloodSpawn.ParentClipOffset = pos - attachToClip.Position; 
            }

            bloodSpawn.emitter.AdditionalVelocity = new Vector3(direction, 0);
            bloodSpawn.Activate();

            bloodSpawn.EmitBurstTime = duration;
            bloodSpawn.EmitBurstDeactivateWhenDone = true;

            return bloodSpawn;
        }

        public Enemy SpawnEnemy(String poolName, Vector2 position) {
            var enemy = FetchEnemyFromCache(poolName);
            if (enemy != null) {
                enemy.SetPosition(position);
                enemy.Activate();
            }
            return enemy;
        }

        /// <summary>
        /// The pool name must have been set up in Initialize, or the dictionary indexer throws.
        /// With an enemy given, that instance is taken out of its pool instead of the next free
        /// one.
        /// </summary>
        public Enemy FetchEnemyFromCache(String poolName, Enemy enemy = null) {
            var cacheList = Enemies[poolName];
            if (enemy == null)
                return cacheList.Fetch();

            cacheList.RemoveSpecificObject(enemy);
            return enemy;
        }

        public void InsertEnemy(Enemy e) {
            Enemies[e.PoolName].Insert(e);
        }

        public Vector2 GetNextSpawnPosition(Faction faction) {
            FactionSpawns spawns = null;
            if (factionSpawns.TryGetValue((int)faction, out spawns)) {
                return spawns.GetNextSpawnPos();
            }
            return Vector2.Zero;
        }

        /// <summary>
        /// Co-op and team modes spawn near a teammate. Other modes use a random marker of the
        /// faction.
        /// </summary>
        public Vector2 GetSpawnPos(Player player) {
            if (GameStatus.Instance.IsAnyCoopMode || GameStatus.Instance.IsAnyTeamMode) {
                return GetSpawnPositionCloseToComrades(player.Faction);
            }
            return GetRandomSpawnPosition(player.Faction);
        }

        public void RespawnPlayer(Player player) {
            Vector2 pos = GetSpawnPos(player);
            StartSpawningPlayer(player, pos, PLAYER_SPAWN_DURATION);
        }

        public void StartSpawningPlayer(Player player, Vector2 pos) {
            StartSpawningPlayer(player, pos, PLAYER_SPAWN_DURATION);
        }

        /// <summary>
        /// Clears any delayed respawn, spawns locally, broadcasts the spawn when networking is
        /// enabled, and for bots plans a path from the spawn point. Bots are expected to carry a
        /// LocalBotController.
        /// </summary>
        public void StartSpawningPlayer(Player player, Vector2 pos, Single delay) {
            player.IsRespawningDelayed = false;
            StartSpawningPlayerLocally(player, pos, delay);
            if (levelScreen.IsNetworkEnabled) {
                Network.SendPlayerSpawn(player, pos, delay);
            }

            if (player.IsBot) {
                ((LocalBotController)player.playerController).GeneratePathForSpawnPos(pos);
            }
        }

        /// <summary>
        /// Hides any ghost still flying before the screen places the player.
        /// </summary>
        public void SpawnPlayerInstantly(Player player, Vector2 pos) {
            if (player.Ghost != null && player.Ghost.IsActivated) {
                player.Ghost.Deactivate();
            }
            levelScreen.SpawnPlayer(player, pos);
        }

        /// <summary>
        /// Gives null when no pool exists for the type or the pool is empty.
        /// </summary>
        public Pickup SpawnPickup(PickupType pickupType, Vector2 position) {
            Pickup pickup = null;
            CacheQueue<Pickup> pickups;
            if (Pickups.TryGetValue((int)pickupType, out pickups)) {
                pickup = pickups.Fetch();
            }

            if (pickup != null) {
                pickup.SetPosition(position);
                pickup.Activate();
            }

            return pickup;
        }

        /// <summary>
        /// Queues one loot event per pickup until lootValue is used up, and stops early if the
        /// event pool runs dry. A value of 25 with pickups worth 10 gives three events. Each
        /// velocity is the direction tilted sideways by a hash of the entity id and the loot index,
        /// so the same entity and index give the same spread. Events are spaced timeGap apart.
        /// </summary>
        public void SpawnLootSpray(SquareHeroesEntity entity, Vector2 offset, Vector2 direction, int lootValue, PickupType pickupType, float speed, double timeGap) {
            Vector2 perp = direction.GetPerpendicular() * .7f;
            Vector2 perpHalf = perp * .5f;

            UInt32 loot = 0;
            while (lootValue > 0) {
                SpawnLootEvent spawn = LootSpawners.Fetch();
                if (spawn == null) {
                    break;
                }

                float random = FastHash.GetHashFloat((UInt32)entity.Id + loot);
                Vector2 vel = direction - perpHalf + (perp * random);
                vel.Normalize();

                spawn.PickupType = pickupType;
                spawn.Entity = entity;
                spawn.Offset = offset;
                spawn.Velocity = speed * vel;
                spawn.AngularImpulse = 20 * ((random * 23) % 1 - .5f);
                spawn.Time = parentScreen.TotalTime + timeGap * loot;
                AddTimedEvent(spawn);

                lootValue -= (int)Pickup.GetPickupValue(pickupType);
                loot++;
            }
        }

        /// <summary>
        /// gnomeSpawnManager exists only in gnome modes, so these forwarders are meant for those
        /// modes.
        /// </summary>
        public void NetworkSpawnGnome(Int32 levelMarkerIndex, Single secondsSinceSent) {
            gnomeSpawnManager.NetworkStartSpawningGnome(levelMarkerIndex, secondsSinceSent);
        }

        public void NetworkTeamCapturedGnome(Faction faction) {
            gnomeSpawnManager.NetworkTeamCaptureGnome(faction);
        }

        public void NetworkPlayerCapturedGnome(UInt16 networkId) {
            gnomeSpawnManager.NetworkPlayerCapturedGnome(networkId);
        }

        /// <summary>
        /// Marks every player on the sending machine as ready. Before play, co-op and stay-alive
        /// modes start the countdown only once every human is ready, and other modes start it
        /// straight away.
        /// </summary>
        public void HandelNotifyReady(NetworkMachine sender) {
            foreach (Player player in levelScreen.AllPlayers) {
                if (player.NetworkGamer != null && player.NetworkGamer.Machine == sender) {
                    player.IsReady = true;
                }
            }

            if (LevelState < Entities.LevelState.InGame) {
                if (GameStatus.Instance.IsAnyCoopMode || GameStatus.Instance.IsAnyStayAliveMode) {
                    if (AreAllHumansReady()) {
                        TransitionToCountingDownToLevelStart();
                    }
                } else {
                    TransitionToCountingDownToLevelStart();
                }
            }
        }

        /// <summary>
        /// Bots are skipped. With no humans at all, this gives true.
        /// </summary>
        private Boolean AreAllHumansReady() {
            foreach (Player player in levelScreen.AllPlayers) {
                if (!player.IsBot && !player.IsReady) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Bots are skipped. With no humans at all, this gives false.
        /// </summary>
        private Boolean AreAnyHumansReady() {
            foreach (Player player in levelScreen.AllPlayers) {
                if (!player.IsBot && player.IsReady) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the host's match-ended packet in the order it was written. Statistics for ids with
        /// no known player are read and dropped, so the team scores that follow stay aligned. It
        /// then ends the match locally.
        /// </summary>
        public void HandelNotifyMatchEnded(PacketReader reader) {
            int playerCount = reader.ReadByte();
            for (int i = 0; i < playerCount; i++) {
                UInt16 playerId = reader.ReadUInt16();
                PlayerStatistics stats = PlayerStatistics.ReadFromPacket(reader);
                Player player;
                if (NetworkLevelManager.TryGetPlayer(playerId, out player)) {
                    player.ApplyStatistics(stats);
                }
            }
            if (GameStatus.Instance.IsAnyTeamMode) {
                int teamOneScore = reader.ReadByte();
                int teamTwoScore = reader.ReadByte();
                SetFactionScore(Faction.Red, teamOneScore);
                SetFactionScore(Faction.Blue, teamTwoScore);
            }

            HasBeenNotifiedMatchEnded = true;
            TransitionToPostGame();
        }

        /// <summary>
        /// Changes scores only during play. The stored score is clamped at 0, but the unclamped sum
        /// is returned: a score of 1 plus -3 stores 0 and returns -2. Outside play it returns the
        /// current score.
        /// </summary>
        public int AddToFactionScore(Faction faction, int amount) {
            int currScore = factionScores[(int)faction];
            if (LevelState == Entities.LevelState.InGame) {
                int result = currScore + amount;
                SetFactionScore(faction, Math.Max(0, result));
                return result;
            }
            return currScore;
        }

        public void PauseAnyCountdownTimer() {
            if (countdownTimer != null) {
                countdownTimer.Pause();
            }
        }

        public void ResumeAnyCountdownTimer() {
            if (countdownTimer != null) {
                countdownTimer.Resume();
            }
        }

        // Entity methods.
        public override void ApplySettings(EntitySettings settings) {
            base.ApplySettings(settings);

            Settings = CastSettings<LevelControllerSettings>(settings);
        }

        /// <summary>
        /// Order matters: levelScreen and the spawn tables come first, then physics, pools, HUD
        /// texts and the mini leaderboard. The last step schedules OnLevelStarted.
        /// </summary>
        public override void Initialize(GameScreen parentScreen) {
            base.Initialize(parentScreen);

            levelScreen = (LevelScreen)parentScreen;

            LevelState = Entities.LevelState.WaitingForPlayers;

            // One FactionSpawns is made for every Faction value, then each PlayerSpawn marker is
            // filed under its own faction.
            foreach (Faction faction in Enum.GetValues(typeof(Faction))) {
                factionSpawns.Add((int)faction, new FactionSpawns(levelScreen));
            }
            var markers = parentScreen.GetAllEntities<LevelMarker>().FindAll(m => m.MarkerType == LevelMarkerType.PlayerSpawn);

            foreach (var marker in markers) {
                factionSpawns[(int)marker.Settings.Faction].PlayerSpawns.Add(marker);
            }

            // Create physics.
            if (!String.IsNullOrEmpty(Settings.CollisionFile)) {
                PhysicsStructureSettings physicsSettings = new PhysicsStructureSettings();
                physicsSettings.Bodies.Add(new BodySettings { IsStatic = true });

                List<Vector2[]> Vertices = parentScreen.Content.Load<List<Vector2[]>>(Settings.CollisionFile);

                foreach (Vector2[] verts in Vertices) {
                    FixtureSettings FS = new FixtureSettings { Verts = verts, CollisionCategories = Category.Cat1 };
                    physicsSettings.Bodies[0].Fixtures.Add(FS);
                }

                physics = physicsSettings.CreateStructure(parentScreen.Physics.World, Vector2.Zero, true);
            }

            if (Settings.Physics != null) {
                if (physics == null)
                    physics = Settings.Physics.CreateStructure(parentScreen.Physics.World, Vector2.Zero, true);
                else
                    Settings.Physics.AddToStructure(physics, parentScreen.Physics.World, Vector2.Zero, true);
            }

            // The first static body found is kept as the terrain body.
            foreach (var item in physics.Bodies) {
                if (item.IsStatic) {
                    TerrainBody = item;
                    break;
                }
            }

            ClipEntity3DSettings arrowSettings = parentScreen.ParentGame.Content.Load<ClipEntity3DSettings>(@"Props\ObjectiveArrow");
            ObjectiveArrows = new CacheQueue<ObjectiveArrow>(Settings.MaxObjectiveArrows, () => {
                ObjectiveArrow arrow = (ObjectiveArrow)arrowSettings.CreateEntity();
                arrow.Initialize(parentScreen);
                arrow.Deactivated += ArrowDeactivated;
                return arrow;
            });

            ParticleEmitterSettings bloodSettings = new ParticleEmitterSettings(@"Particles\BloodPlumeDefault");
            BloodSpurts = new CacheQueue<ParticleEmitterEntity>(10, () => {
                ParticleEmitterEntity blood = (ParticleEmitterEntity)bloodSettings.CreateEntity();
                blood.Initialize(parentScreen);
                blood.Deactivated += BloodDeactivated;
                return blood;
            });

            enemySettings = parentScreen.ParentGame.Content.Load<List<EnemySettings>>(@"Enemies\EnemySettings");
            // Enemy pools set for particular modes are skipped in other modes. Entries with the
            // same pool name share one cache, and each enemy type gets MaxActiveInstances
            // instances.
            foreach (var ep in Settings.Enemies) {
                var poolName = ep.PoolName;
                if (!String.IsNullOrEmpty(poolName)) {
                    if (ep.OnlyForModes != null && ep.OnlyForModes.Count > 0 && !ep.OnlyForModes.Contains(GameStatus.Instance.Scenario.Mode)) {
                        continue;
                    }
                    CacheList<Enemy> cache;
                    if (!Enemies.TryGetValue(poolName, out cache)) {
                        cache = new CacheList<Enemy>();

                        Enemies[poolName] = cache;
                    }
                    List<Enemy> loadedEnemies = new List<Enemy>();
                    foreach (var eis in ep.EnemyTypes) {
                        var settings = enemySettings.Find(e => e.TemplateName == eis.TemplateName);
                        if (settings != null) {
                            for (Int32 i = 0; i < eis.MaxActiveInstances; i++) {
                                Enemy enemy = (Enemy)settings.CreateEntity();
                                enemy.Initialize(parentScreen);
                                enemy.PoolName = poolName;

                                enemy.Deactivated += EnemyDeactivated;

                                loadedEnemies.Add(enemy);
                            }
                        }
                    }
                    // jumble order.
                    if (ep.EnemyTypes.Count > 0) {
                        // Swaps each position with one chosen by hashing its index, which mixes
                        // the types in a fixed order for a given count.
                        for (Int32 i = 0; i < loadedEnemies.Count; i++) {
                            Int32 random = (Int32)(FastHash.GetHash((UInt32)i) % loadedEnemies.Count);
                            if (i != random) {
                                Enemy e = loadedEnemies[i];
                                loadedEnemies[i] = loadedEnemies[random];
                                loadedEnemies[random] = e;
                            }
                        }
                    }
                    foreach (Enemy enemy in loadedEnemies) {
                        cache.Insert(enemy);
                    }
                }
            }

            pickupSettings = parentScreen.ParentGame.Content.Load<List<PickupSettings>>("Props/PickupSettings");
            // Pickup types with no matching settings get no pool, so SpawnPickup gives null for
            // them.
            foreach (PickupsInLevel pis in Settings.Pickups) {
                PickupSettings ps = pickupSettings.Find(p => p.PickupType == pis.PickupType);
                if (ps != null) {
                    Pickups[(int)ps.PickupType] = new CacheQueue<Pickup>(pis.MaxActiveInstances, () => {
                        Pickup pickup = (Pickup)ps.CreateEntity();
                        pickup.Initialize(parentScreen);
                        pickup.Deactivated += PickupDeactivated;
                        return pickup;
                    });
                }
            }

            LootSpawners = new CacheQueue<SpawnLootEvent>(50, () => {
                SpawnLootEvent spawnLoot = new SpawnLootEvent();
                spawnLoot.EventDone += SpawnPickupEventDone;
                return spawnLoot;
            });

            // Events set in the level go straight into pendingEvents rather than through the
            // buffer, which is possible because no pass is running yet.
            if (Settings.Events != null) {
                pendingEvents.AddRange(Settings.Events);
            }

            // Only a Minutes win condition creates the on-screen timer. It stays inactive until
            // TransitionToInGame.
            switch (GameStatus.Instance.Scenario.WinConditionOption.Condition) {
            case WinCondition.Minutes:
                countdownTimer = (LevelTimer)parentScreen.AddText(SCREEN_TEXT_FONT, "", Color.White, new Vector2(0.06f), new Vector2(-0.05432434f, -0.48f), new Vector2(0.1086486f, 0.06486486f), HorizontalAlignment.Center, true, false, typeof(LevelTimer).AssemblyQualifiedName);
                break;
            case WinCondition.Kills:
                break;
            case WinCondition.TeamKills:
                break;
            case WinCondition.Gnomes:
                break;
            default:
                break;
            }

            switch (GameStatus.Instance.Scenario.Mode) {
            case GameMode.GnomeHunt:
            case GameMode.TeamGnomeHunt:
                // The gnome spawn manager is created inactive and is switched on in
                // TransitionToInGame.
                var gnomeHuntSettings = new GnomeSpawnManagerSettings();
                gnomeHuntSettings.ActivateByDefault = false;
                gnomeSpawnManager = (GnomeSpawnManager)gnomeHuntSettings.CreateEntity();
                gnomeSpawnManager.Initialize(levelScreen);
                break;
            default:
                break;
            }
            if (GameStatus.Instance.IsAnyTeamMode) {
                // Team score texts are created hidden and shown by TransitionToInGame.
                redTeamScoreText = parentScreen.AddText(SCREEN_TEXT_FONT, "0", Color.Red, new Vector2(TEAM_SCORE_SIZE), TEAM_SCORE_RED_POS, true);
                redTeamScoreText.Deactivate();

                blueTeamScoreText = parentScreen.AddText(SCREEN_TEXT_FONT, "0", Color.Blue, new Vector2(TEAM_SCORE_SIZE), TEAM_SCORE_BLUE_POS, true);
                blueTeamScoreText.Deactivate();

            }
            waitingForPlayersText = parentScreen.AddText(SCREEN_TEXT_FONT, Resources.Strings.InGameText_WaitingForOtherPlayers, Color.White, new Vector2(0.06f), new Vector2(-0.45f, 0.2f), new Vector2(0.9f, TEAM_SCORE_SIZE), HorizontalAlignment.Center, true, false);

            matchStartingText = MatchStartingText.CreateInstance(parentScreen, SCREEN_TEXT_FONT);

            nextLevelCountdownText = NextLevelStartingText.CreateInstance(parentScreen, SCREEN_TEXT_FONT);

            InGameLeaderboard ilLeaderboard = parentScreen.ParentGame.GetScreen<InGameLeaderboard>();
            String scenarioText = GameStatus.Instance.Scenario.GetDescription();
            if (ilLeaderboard != null) {
                // Timed matches and hub levels get an empty leaderboard heading. Others get the
                // scenario description.
                if (GameStatus.Instance.IsTimeWinCondition || GameStatus.Instance.IsTournamentHubLevel) {
                    ilLeaderboard.HeadingText = String.Empty;
                } else {
                    ilLeaderboard.HeadingText = scenarioText;
                }
            }

            scenarioDescText = parentScreen.AddText(SCREEN_TEXT_FONT, scenarioText, Color.White, new Vector2(0.05f), new Vector2(-0.45f, -0.46f), new Vector2(0.9f, 0.06f), HorizontalAlignment.Center, true, !GameStatus.Instance.IsTournamentHubLevel);

            // Free-for-all levels outside the hub get a mini leaderboard. Entry 0 of the loaded
            // settings is the background image and entry 1 is the grid. Both are placed in the
            // top-right corner, with x at half the aspect ratio less half the image width, and y
            // at -0.5 plus half its height.
            if (!GameStatus.Instance.IsAnyTeamMode && !GameStatus.Instance.IsTournamentHubLevel && !GameStatus.Instance.IsAnyCoopMode) {
                var settings = ((Velrovia.Core.ContentTracker)parentScreen.ParentGame.Content).LoadFromData<List<EntitySettings>>(@"Screens/MiniLeaderboard");
                var gridSettings = (GridSettings)settings[1];
                var imageSettings = (ImageSettings)settings[0];
                Single screenRatio = parentScreen.ParentGame.ScreenAspectRatio;
                Single right = screenRatio * 0.5f;
                Vector2 pos = new Vector2(right - imageSettings.Size.X * 0.5f, -0.5f + imageSettings.Size.Y * 0.5f);
                imageSettings.Transform(imageSettings, Vector2.One, pos);

                Entity image = imageSettings.CreateEntity();
                image.Initialize(parentScreen);
                image.Activate();

                gridSettings.Transform(gridSettings, Vector2.One, pos);
                miniLeaderboard = gridSettings.CreateEntity() as MiniLeaderboard;
                miniLeaderboard.Initialize(parentScreen);
                miniLeaderboard.Activate();
                miniLeaderboard.CanSelectRows = false;
            }

            AddTimedEvent(new TimedEvent { EventDone = OnLevelStarted, Time = parentScreen.TotalTime + PLAYER_FIRST_SPAWN_DURATION });
        }

        /// <summary>
        /// Runs the per-frame work in order. It fires due timed events, tracks host responsiveness
        /// on internet clients, starts the countdown for a co-op host, fades the pre-game music,
        /// flashes team scores near the limit, and checks for a co-op ending.
        /// </summary>
        public override void Update(float dt) {
            base.Update(dt);

            HandlePendingEvents();

            if (Network.IsInternetGame && !Network.IsHost) {
                // Time since the last packet from the host. Over 6 seconds hides the next-level
                // countdown, and over 12 seconds disconnects.
                TimeSpan unresponsiveness = Network.Session.GetEllapsed() - Network.Host.Machine.EllapsedAtLastReceived;
                IsHostUnresponsive = unresponsiveness > UnresponsiveInterval;
                if (IsHostUnresponsive && unresponsiveness > TwoUnresponsiveInterval) {
                    ForceDisconnectFromHostUnresponsive();
                }
                if (nextLevelCountdownText.IsActivated) {
                    nextLevelCountdownText.IsVisible = !IsHostUnresponsive;
                }
            }

            if (GameStatus.Instance.IsAnyCoopMode && Network.IsHost && LevelState < Entities.LevelState.CountingDownToStartGame) {
                if (!timeFirstPlayerReady.HasValue) {
                    if (AreAnyHumansReady()) {
                        timeFirstPlayerReady = parentScreen.TotalTime;
                    }
                } else {
                    // After the first human is ready, the countdown starts once all are ready or
                    // 20 seconds have passed. First ready at 100 means a start at 120.1 at the
                    // latest.
                    if (AreAllHumansReady() || (AreAnyHumansReady() && parentScreen.TotalTime - timeFirstPlayerReady.Value > WAIT_FOR_ALL_PLAYERS_TIME)) {
                        TransitionToCountingDownToLevelStart();
                    }
                }
            }

            // Once play has begun, the pre-game loop loses dt volume each frame and is stopped and
            // dropped at 0.
            if (LevelState > Entities.LevelState.CountingDownToStartGame && preGameLoopCue != null && preGameLoopCue.IsPlaying) {
                preGameLoopCue.Sound.Volume = Math.Max(0, preGameLoopCue.Sound.Volume - dt);
                if (preGameLoopCue.Sound.Volume <= 0) {
                    preGameLoopCue.Stop();
                    preGameLoopCue = null;
                }
            }

            if (LevelState == Entities.LevelState.InGame && GameStatus.Instance.IsAnyTeamMode) {
                if (GameStatus.Instance.Scenario.WinConditionOption.Condition != WinCondition.Minutes) {
                    int redDiff = 0, blueDiff = 0;
                    switch (GameStatus.Instance.Scenario.Mode) {
                    case GameMode.TeamDeathmatch:
                    case GameMode.TeamGnomeHunt:
                        // Death and gnome modes flash by how far each team is from the target,
                        // while TeamStayAlive flashes by the team's remaining score.
                        redDiff = GameStatus.Instance.Scenario.WinConditionOption.Value - factionScores[(int)Faction.Red];
                        blueDiff = GameStatus.Instance.Scenario.WinConditionOption.Value - factionScores[(int)Faction.Blue];
                        break;
                    case GameMode.TeamStayAlive:
                        redDiff = factionScores[(int)Faction.Red];
                        blueDiff = factionScores[(int)Faction.Blue];
                        break;
                    }
                    if (redTeamScoreText != null) {
                        redTeamScoreText.Tint = FlashScoreText(redTeamScoreText, redDiff);
                    }
                    if (blueTeamScoreText != null) {
                        blueTeamScoreText.Tint = FlashScoreText(blueTeamScoreText, blueDiff);
                    }
                }
            }

            // The co-op authority counts living non-spectators, excluding the alien king bot. It
            // ends the match when none are left, or in Kingslayer mode when the king is no longer
            // alive. isEnding makes sure the post-game event is scheduled only once.
            if (GameStatus.Instance.IsAnyCoopMode && !isEnding && IsStartMatchAuthority && LevelState == Entities.LevelState.InGame) {
                Int32 count = 0;
                Boolean isKingslayer = false;
                foreach (Player player in levelScreen.AllPlayers) {
                    if (player.IsAlive && !player.PlayerInstanceSettings.JoinedAsSpectator) {
                        if (player.IsBot && player.PlayerInstanceSettings.BotInstance.Character == TournamentCharacter.AlienKing) {
                            isKingslayer = true;
                        } else {
                            count++;
                        }
                    }
                }
                if (count == 0 || (!isKingslayer && GameStatus.Instance.IsKingslayerMode)) {
                    isEnding = true;
                    transitionIntoPostGameSecondsTillNextLevel = COUNTDOWN_TO_NEXT_LEVEL_DURATION;
                    AddTimedEvent(new TimedEvent { Time = parentScreen.TotalTime + TOURNAMENT_EXIT_DURATION, EventDone = OnTransitionIntoPostGame });
                }
            }
        }

        /// <summary>
        /// Set once the co-op ending has been scheduled, and not cleared here.
        /// </summary>
        private Boolean isEnding;

        /// <summary>
        /// Closes every open message box before ending the session.
        /// </summary>
        private static void ForceDisconnectFromHostUnresponsive() {
            MessageBoxScreen screen = SquareHeroesGame.Instance.GetActiveScreen<MessageBoxScreen>();
            while (screen != null) {
                screen.Deactivate();
                screen = SquareHeroesGame.Instance.GetActiveScreen<MessageBoxScreen>();

            }
            Network.Session.EndSession(NetworkSessionEndReason.Disconnected);
        }

        /// <summary>
        /// A gap above 2 keeps the normal tint. Smaller gaps pulse between the tint and white at
        /// speeds of 5, 10 and 15 for gaps of 2, 1 and 0. The blend factor stays between 0 and 1.
        /// </summary>
        private Color FlashScoreText(Text uiText, int scoreDiff) {
            if (scoreDiff > 2) {
                return uiText.Settings.Tint;
            }
            float speed = 5f * (3 - scoreDiff);
            return Color.Lerp(uiText.Settings.Tint, Color.White, 0.5f * (1f + (float)Math.Sin(parentScreen.TotalTime * speed)));
        }

        /// <summary>
        /// Compares the player with the best kill count among everyone else. The best other at 7
        /// against the player's 4 gives 3. With no other players it compares against 0.
        /// </summary>
        internal int WinningMarginKills(Player otherPlayer) {
            int winningKills = 0;
            foreach (Player player in levelScreen.AllPlayers) {
                if (player == otherPlayer) {
                    continue;
                }
                winningKills = Math.Max(winningKills, player.PlayerKills);
            }
            return Math.Abs(otherPlayer.PlayerKills - winningKills);
        }

        /// <summary>
        /// Same margin, measured on Score.
        /// </summary>
        internal int WinningMarginScore(Player otherPlayer) {
            int score = 0;
            foreach (Player player in levelScreen.AllPlayers) {
                if (player == otherPlayer) {
                    continue;
                }
                score = Math.Max(score, player.Score);
            }
            return Math.Abs(otherPlayer.Score - score);
        }

        /// <summary>
        /// Same margin, measured on AlienKills.
        /// </summary>
        internal int WinningMarginAlienKills(Player otherPlayer) {
            int aliensKilled = 0;
            foreach (Player player in levelScreen.AllPlayers) {
                if (player == otherPlayer) {
                    continue;
                }
                aliensKilled = Math.Max(aliensKilled, player.AlienKills);
            }
            return Math.Abs(otherPlayer.AlienKills - aliensKilled);
        }

        /// <summary>
        /// Queues a respawn after the spawn wait plus the death animation, for example 3 plus 1.5
        /// gives 4.5 from now. StartSpawningPlayerLocally can cancel it through the
        /// IsRespawningDelayed flag.
        /// </summary>
        internal void StartRespawningPlayerDelayed(Player player) {
            player.IsRespawningDelayed = true;
            AddTimedEvent(new RespawnPlayerDelayedEvent {
                Time = parentScreen.TotalTime + PlayerSpawnWait + player.DeathAnimDuration,
                ToRespawn = player
            });
        }

        public Boolean NewPlayersShouldJoinAsSpectators {
            get {
                // True once the countdown has begun in GnomeHunt or any stay-alive mode.
                // OnLevelStarted then turns local humans into spectators.
                return LevelState >= Entities.LevelState.CountingDownToStartGame && (GameStatus.Instance.Scenario.Mode == GameMode.GnomeHunt || GameStatus.Instance.IsAnyStayAliveMode);
            }
        }
    }
}
