/*
 * Runs a capturable gnome. Each frame, Update rebuilds the set of living players within the
 * capture radius and the head count per faction. A team rule or a free-for-all rule then raises or
 * drains amountCaptured, which is measured in seconds, and reaching GnomeSettings.TimeToCapture
 * ends in a capture. Only the spawn authority awards a capture directly: it broadcasts the
 * capture, and other machines award it when NetworkTeamCapture or NetworkPlayerCapture is called.
 * GnomeStatus carries a capture snapshot between machines; GetGnomeStatus produces it and
 * ApplyStatus consumes it. After a capture the gnome resets, deactivates and asks its
 * GnomeSpawnManager to begin the next spawn cycle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Inputs;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Network snapshot of a capture in progress. When nothing is being captured, only the flag
    /// travels and every other field keeps its default.
    /// </summary>
    public struct GnomeStatus
    {
        public bool IsBeingCaptured;
        public float AmountCaptured;
        /// <summary>
        /// Network ids of the players in the zone. It is null whenever IsBeingCaptured is false.
        /// </summary>
        public ushort[] PlayersInZone;

        // in a team game, the count of players of the red team and of the blue team in the zone
        public int RedInZone;
        public int BlueInZone;
        public Faction FactionCapturing;

        // the network id of the capturing player in free-for-all modes
        public ushort PlayerCapturing;

        [SuppressMessage("ReSharper", "UnusedVariable")]
        public void WriteToPacket(PacketWriter writer)
        {
            // A zero amount goes out as a lone false flag, and ReadFromPacket returns straight
            // after reading it, so no other bytes belong to this status.
            if (AmountCaptured == 0)
            {
                writer.WriteBool(false);
                return;
            }
            writer.WriteBool(true);
            // The count is written as one byte, so the reader expects at most 255 ids.
            writer.WriteByte((byte) PlayersInZone.Length);
            foreach (ushort player in PlayersInZone)
            {
                writer.WriteUInt16(player);
            }
            // The layout depends on the game mode, and ReadFromPacket reads the same fields in the
            // same order, so sender and receiver must be in the same mode.
            if (GameStatus.Instance.IsAnyTeamMode)
            {
                writer.WriteByte((byte) RedInZone);
                writer.WriteByte((byte) BlueInZone);
                writer.WriteInt32((int) FactionCapturing);
            }
            else
            {
                writer.WriteUInt16(PlayerCapturing);
            }
            writer.WriteSingle(AmountCaptured);
        }

        [SuppressMessage("ReSharper", "UnusedVariable")]
        public static GnomeStatus ReadFromPacket(PacketReader reader)
        {
            GnomeStatus status = new GnomeStatus();            
            status.IsBeingCaptured = reader.ReadBoolean();
            // A false flag ends the status here: PlayersInZone stays null and AmountCaptured stays
            // zero.
            if (!status.IsBeingCaptured)
            {
                return status;
            }
            int length = reader.ReadByte();
            status.PlayersInZone = new ushort[length];
            for (int i = 0; i < length; i++)
            {
                status.PlayersInZone[i] = reader.ReadUInt16();
            }
            if (GameStatus.Instance.IsAnyTeamMode)
            {
                status.RedInZone = reader.ReadByte();
                status.BlueInZone = reader.ReadByte();
                status.FactionCapturing = (Faction) reader.ReadInt32();
            }
            else
            {
                status.PlayerCapturing = reader.ReadUInt16();
            }
            status.AmountCaptured = reader.ReadSingle();
            return status;
        }
    }

    public class GnomeSettings : ClipEntity3DSettings
    {
        /// <summary>
        /// Seconds of capture needed by a single capturer. Extra team-mates shorten it. It may be
        /// left out of content, in which case 4 is used.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float TimeToCapture = 4;

        public GnomeSettings()
        {
            EntityClass = "SquareHeroes.Entities.Gnome, SquareHeroesTypes";
        }
    }

    public class Gnome : ClipEntity3D
    {
        /// <summary>
        /// A living player closer than this distance to the gnome counts as in the zone.
        /// </summary>
        private const float CAPTURE_RADIUS = 3;
        /// <summary>
        /// Wobble speed per second while progress grows. At 60 frames per second each step is about
        /// 0.083, already past the 0.07 limits, so starting from 0 the angle runs -0.083, 0, 0.083,
        /// 0, -0.083 and so on.
        /// </summary>
        private const float ROTATION_RATE  = 5f;
        private const float MAX_ROTATION   = 0.07f;
        private const float MIN_ROTATION   = -0.07f;
        /// <summary>
        /// Head count per faction of the players in playersInZone, keyed by the faction's int
        /// value. Only None, Blue and Red have entries, so any other faction value would throw on
        /// the increment in Update.
        /// </summary>
        private readonly Dictionary<int, int> factionsInZoneCount;

        private SquareHeroesGame game;
        private LevelScreen levelScreen;

        private Faction currentFactionCapturing = Faction.None;
        private Player currentPlayerCapturing = null;

        /// <summary>
        /// Capture progress in seconds, from 0 up to GnomeSettings.TimeToCapture. It grows while
        /// the capturer holds the zone and drains toward 0 while the capture is being lost.
        /// </summary>
        private float amountCaptured;

        private GnomeSpawnManager manager;

        private bool isRotatingForward;

        /// <summary>
        /// Living players within CAPTURE_RADIUS, each listed once; Update keeps factionsInZoneCount
        /// in step with it.
        /// </summary>
        private readonly List<Player> playersInZone = new List<Player>(); 
        
        private CircleProgressMeter progressMeter;

        private bool isPlayingCapturingSound = false;
        /// <summary>
        /// The amount at the end of the previous Update. Comparing against it tells whether
        /// progress grew this frame, which drives the wobble, the sound and the vibration.
        /// </summary>
        private float lastAmountCaptured = 0;

        internal GnomeSettings GnomeSettings;
        /// <summary>
        /// The Previous fields record the capturer and their amount on the first frame a capture
        /// starts losing ground. They are cleared once the amount is back at zero with an empty
        /// zone, and on activation.
        /// </summary>
        internal float PreviousAmountCaptured;
        internal Player PreviousPlayerCapturing;
        internal Faction PreviousFactionCapturing;

        public GnomeSpawnManager Manager
        {
            get { return manager; }
        }

        public Gnome()
        {
            factionsInZoneCount = new Dictionary<int, int>();
            // Seeding all three keys lets Update increment and decrement counts without checking
            // whether a key exists.
            factionsInZoneCount[(int) Faction.None] = 0;
            factionsInZoneCount[(int) Faction.Blue] = 0;
            factionsInZoneCount[(int) Faction.Red]  = 0;
        }

        /// <summary>
        /// Returns the gnome to an uncaptured state after a capture. The Previous fields are not
        /// touched here; OnActivate clears them instead.
        /// </summary>
        private void Reset()
        {
            currentFactionCapturing     = Faction.None;
            lastAmountCaptured          = 0;
            amountCaptured              = 0;
            factionsInZoneCount[(int) Faction.None] = 0;
            factionsInZoneCount[(int) Faction.Blue] = 0;
            factionsInZoneCount[(int) Faction.Red]  = 0;
            playersInZone.Clear();
            Rotation                    = 0;

            if (progressMeter.IsActivated)
            {
                progressMeter.Deactivate();
            }
            StopCapturingSoundIfStarted();
            currentPlayerCapturing = null;
        }

        /// <summary>
        /// isPlayingCapturingSound keeps the capturing sound from being started twice, and the stop
        /// method only calls the audio layer after a start.
        /// </summary>
        private void StartCapturingSoundIfStopped()
        {
            if (!isPlayingCapturingSound)
            {
                isPlayingCapturingSound = true;
                game.Audio.PlayPseudo3D("GnomeCapturing", this);
            }
        }

        private void StopCapturingSoundIfStarted()
        {
            if (isPlayingCapturingSound)
            {
                isPlayingCapturingSound = false;
                game.Audio.StopSoundEffect("GnomeCapturing");
            }
        }

        /// <summary>
        /// Shows the meter tinted for whoever is capturing. In free-for-all, currentPlayerCapturing
        /// must already be set, which UpdateFreeForAllGame does just before calling this.
        /// </summary>
        private void StartCapturing()
        {
            if (!progressMeter.IsActivated)
            {
                progressMeter.Activate();
            }

            if (GameStatus.Instance.IsAnyTeamMode)
            {
                progressMeter.Tint = currentFactionCapturing.GetFactionColour();
            }
            else
            {
                progressMeter.Tint = currentPlayerCapturing.PlayerInstanceSettings.Color;
            }
            StartCapturingSoundIfStopped();
        }
        
        /// <summary>
        /// Abandons a capture: it zeroes progress and stops all pad vibration, but leaves
        /// currentFactionCapturing and currentPlayerCapturing as they were. The capturing sound
        /// stops in Update once progress no longer grows.
        /// </summary>
        private void StopCapturing()
        {
            if (progressMeter.IsActivated)
            {
                progressMeter.Deactivate();
            }
            amountCaptured = 0;
            Rotation = 0;
            Input.UnsetAllConstantPadVibration();
        }

        /// <summary>
        /// Awards a capture. This runs both when the authority reaches the target locally and when
        /// a capture is announced over the network; afterwards it tears the gnome down and starts
        /// the next spawn cycle.
        /// </summary>
        private void ActuallyCapture()
        {
            Input.UnsetAllConstantPadVibration();
            if (GameStatus.Instance.IsAnyTeamMode)
            {
                // The team gains one point. Because of the break, only the first player of that
                // team found in the zone gets personal credit.
                int newScore = levelScreen.LevelController.AddToFactionScore(currentFactionCapturing, 1);
                foreach (Player player in playersInZone)
                {
                    if (player.Faction == currentFactionCapturing)
                    {
                        player.UpdateScore(1);
                        player.ShowGnomesText(newScore, 2.0f);
                        player.OnGnomeCaptured();
                        break;
                    }
                }
            }
            else if (currentPlayerCapturing != null)
            {
                currentPlayerCapturing.UpdateScore(1);
                // In free-for-all the text shows the player's own total after the increment.
                currentPlayerCapturing.ShowGnomesText(currentPlayerCapturing.Score, 2.0f);
                currentPlayerCapturing.OnGnomeCaptured();
            }
            game.Audio.PlayPseudo3D("GnomeHunt", this);
            game.Audio.PlayPseudo3D("GnomeCaptured", this);
            if (currentPlayerCapturing != null)
            {
                List<string> victorySounds = currentPlayerCapturing.Settings.VictorySounds;
                // Rand.Next(4) picks an index from 0 to 3, so VictorySounds needs at least four
                // entries.
                game.Audio.PlayPseudo3D(victorySounds[Rand.Next(4)], this);
            }
            // Reset clears the meter, the sound and the zone state so the next spawn starts fresh.
            // The manager then restarts its spawn timer, and the end-of-level check runs last so
            // it sees the new score.
            Reset();
            Deactivate();
            manager.OnGnomeHuntd();
            levelScreen.LevelController.DetectEndLevelOnScoreOrKill();
        }

        private void Capture()
        {
            // Only the spawn authority decides a capture; it tells the other machines first and
            // then applies the capture locally.
            if (levelScreen.LevelController.IsGnomeSpawnAuthority)
            {
                if (GameStatus.Instance.IsNetworkGame)
                {
                    if (GameStatus.Instance.IsAnyTeamMode)
                    {
                        Network.SendTeamCaptureGnome(currentFactionCapturing);
                    }
                    else
                    {
                        Network.SendPlayerCaptureGnome(currentPlayerCapturing);
                    }
                }
                ActuallyCapture();
            }
            else
            {
                // On other machines the amount is pulled back by one sixtieth of a second each
                // time the target is reached. This keeps progress near the target until the
                // authority's capture arrives through NetworkTeamCapture or NetworkPlayerCapture.
                amountCaptured -= 1f / 60;
            }
        }

        /// <summary>
        /// Team rule. A faction with strictly more players than every other faction advances or
        /// reverses the capture. A tie for the top freezes progress while a capture is underway and
        /// keeps any new capture from starting. An empty zone drains progress at one second per
        /// second.
        /// </summary>
        private void UpdateTeamGame(float dt)
        {
            if (playersInZone.Count > 0)
            {
                // one or several players are in the zone
                // find the faction with the more players in zone
                Faction fullestFaction = Faction.None;
                int fullestFactionCount = 0;
                int secondFactionCount  = 0;
                // After this loop, fullestFaction is the faction with the most players and
                // secondFactionCount holds that faction's head count; on a tie for the top they
                // become None and 0. Example: Blue 2 and Red 1 give Blue and 2, while Blue 2 and
                // Red 2 give None and 0.
                foreach (KeyValuePair<int, int> pair in factionsInZoneCount)
                {
                    int count = pair.Value;
                    if (count == fullestFactionCount)
                    {
                        fullestFaction   = Faction.None;
                        secondFactionCount = 0;
                    }
                    else if (count > fullestFactionCount)
                    {
                        fullestFaction     = (Faction) pair.Key;
                        fullestFactionCount  = count;
                        secondFactionCount = count;
                    }
                }
                if (amountCaptured > 0)
                {
                    // someone is already capturing
                    if (secondFactionCount > 0)
                    {
                        // we've got someone in the zone to deal with...
                        if (fullestFaction == currentFactionCapturing)
                        {
                            // it's the same faction that was capturing, so carry on with the capture and see if we reached the target
                            amountCaptured += dt;
                            // Each extra team-mate adds half speed. Three Blue players gain dt *
                            // (1 + 2 * 0.5) = 2 dt per frame, so a 4-second capture takes 2
                            // seconds.
                            if (secondFactionCount > 1)
                            {
                                // if more than one player of the same team is capturing, add extra
                                amountCaptured += (secondFactionCount - 1)*0.5f*dt;
                            }
                            // On a machine that is not the spawn authority, Capture only nudges
                            // the amount back instead of finishing the capture.
                            if (amountCaptured >= GnomeSettings.TimeToCapture)
                            {
                                Capture();
                            }
                        }
                        else
                        {
                            // the other faction is capturing
                            if (PreviousFactionCapturing == Faction.None)
                            {
                                // The first losing frame records who was capturing and how far
                                // they had got; the check on None keeps later frames from
                                // overwriting it.
                                PreviousFactionCapturing = currentFactionCapturing;
                                PreviousAmountCaptured = amountCaptured;
                            }
                            // Reversal uses the same rate rule as gaining, based on the head count
                            // of the leading opposing faction.
                            amountCaptured -= dt;
                            if (secondFactionCount > 1)
                            {
                                // if more than one player of another team is capturing back, remove extra
                                amountCaptured -= (secondFactionCount - 1) * 0.5f * dt;
                            }
                            if (amountCaptured <= 0)
                            {
                                // StopCapturing zeroes the amount, so on the next frame the zone
                                // counts as free and the leading faction can start its own
                                // capture.
                                StopCapturing();
                            }
                        }
                    }
                }
                else
                {
                    // The zone had no progress and one faction clearly leads, so that faction
                    // takes the capture. A tie starts nothing.
                    if (secondFactionCount > 0)
                    {
                        // the zone was free before, and the fullest faction has players in it
                        currentFactionCapturing = fullestFaction;
                        amountCaptured          += dt;
                        if (secondFactionCount > 1)
                        {
                            // if more than one player is capturing, add extra
                            amountCaptured += (secondFactionCount - 1) * 0.5f * dt;
                        }
                        StartCapturing();
                    }
                }
            }
            else
            {
                // Nobody is in the zone, so progress drains at one second per second.
                if (amountCaptured > 0)
                {
                    if (PreviousFactionCapturing == Faction.None)
                    {
                        PreviousFactionCapturing = currentFactionCapturing;
                        PreviousAmountCaptured = amountCaptured;
                    }
                    amountCaptured -= dt;
                    if (amountCaptured <= 0)
                    {
                        StopCapturing();
                    }
                }
                else
                {
                    // Once progress has fully drained, the recorded previous capture is forgotten.
                    if (PreviousFactionCapturing != Faction.None)
                    {
                        PreviousAmountCaptured = 0;
                        PreviousFactionCapturing = Faction.None;
                    }
                }
            }
        }

        /// <summary>
        /// Free-for-all rule. A lone player advances the capture if they are its capturer or if
        /// there is no progress. A different lone player drains it at double speed. Several players
        /// freeze it when the capturer is among them, and drain it at double speed otherwise.
        /// </summary>
        private void UpdateFreeForAllGame(float dt)
        {
            // game is FFA
            if (playersInZone.Count == 0)
            {
                if (amountCaptured > 0)
                {
                    // someone is already capturing but now the zone is empty
                    // if no player replaced the current one, begin a possible timeout
                    if (PreviousPlayerCapturing == null)
                    {
                        PreviousPlayerCapturing = currentPlayerCapturing;
                        PreviousAmountCaptured = amountCaptured;
                    }
                    amountCaptured -= dt;
                    if (amountCaptured <= 0)
                    {
                        // ...and we ran out of time; gnome goes back home to get a sleep, Stop Capturing
                        StopCapturing();
                    }
                }
                else
                {
                    if (PreviousPlayerCapturing != null)
                    {
                        PreviousPlayerCapturing = null;
                        PreviousAmountCaptured = 0;
                    }
                }
            }
            else if (playersInZone.Count == 1)
            {
                // someone is in the zone...
                Player player = playersInZone[0];
                // A different lone player must first drain the old capturer's progress at double
                // speed; for example, 3 seconds of progress are gone after 1.5 seconds.
                if ((currentPlayerCapturing == null || currentPlayerCapturing != player) && amountCaptured > 0)
                {
                    // ...but it's not the person we were dealing with before, and someone was already capturing
                    // if no player replaced the current one, begin a possible timeout
                    if (PreviousPlayerCapturing == null)
                    {
                        PreviousPlayerCapturing = currentPlayerCapturing;
                        PreviousAmountCaptured = amountCaptured;
                    }
                    amountCaptured -= dt * 2;
                    if (amountCaptured <= 0)
                    {
                        // ...and we ran out of time; gnome goes back home to get a sleep, StopCapturing
                        StopCapturing();
                    }
                }
                else
                {
                    // the player in the zone takes over or continues the capture
                    currentPlayerCapturing = player;

                    // A new player can only take over once progress is back at zero, so a fresh
                    // capture always starts from nothing.
                    if (amountCaptured > 0)
                    {   // the current player resumed the capture, then we check it reached the target
                        amountCaptured += dt;
                        if (amountCaptured >= GnomeSettings.TimeToCapture)
                        {
                            Capture();
                        }
                    }
                    else
                    {
                        // the current player starts the capture
                        amountCaptured += dt;
                        StartCapturing();
                    }
                }
            }
            else
            {
                // More than one player in zone...
                if (!playersInZone.Contains(currentPlayerCapturing))
                {
                    // ...but none of them is the player we were dealing with before. That gets tricky...
                    if (currentPlayerCapturing != null)
                    {
                        // Unlike the other branches, this records the previous capturer again on
                        // every frame they stay absent.
                        PreviousPlayerCapturing = currentPlayerCapturing;
                        PreviousAmountCaptured = amountCaptured;
                    }
                    amountCaptured -= dt*2;
                    if (amountCaptured <= 0)
                    {
                        // ...and we ran out of time; gnome goes back home to get a sleep, StopCapturing
                        StopCapturing();
                    }
                }
            }
        }
        /// <summary>
        /// Network entry point: applies a capture the authority decided for this faction, without
        /// checking local progress.
        /// </summary>
        public void NetworkTeamCapture(Faction faction)
        {
            currentFactionCapturing = faction;
            ActuallyCapture();
        }

        /// <summary>
        /// Network entry point for free-for-all. ActuallyCapture skips player scoring and the
        /// victory sound when currentPlayerCapturing ends up null.
        /// </summary>
        public void NetworkPlayerCapture(ushort networkId)
        {
            NetworkLevelManager.TryGetPlayer(networkId, out currentPlayerCapturing);
            ActuallyCapture();
        }

        public void SetSpawnManager(GnomeSpawnManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Must run before the first Update or capture, because game, levelScreen and progressMeter
        /// are set only here. The cast requires the parent to be a LevelScreen.
        /// </summary>
        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            levelScreen = (LevelScreen) parentScreen;
            game = (SquareHeroesGame) levelScreen.ParentGame;

            progressMeter = new CircleProgressMeter(this);
            progressMeter.Initialize(parentScreen);
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            GnomeSettings = CastSettings<GnomeSettings>(settings);
        }

        /// <summary>
        /// Each spawn starts with an empty zone and no recorded previous capture.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            playersInZone.Clear();
            game.Audio.Play("GnomeSpawn");
            PreviousAmountCaptured = 0;
            PreviousFactionCapturing = Faction.None;
            PreviousPlayerCapturing = null;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
        }

        /// <summary>
        /// Merges a remote snapshot. A snapshot with no capture changes nothing. Players are only
        /// added, never removed. Red and Blue counts are overwritten rather than recounted from the
        /// added players.
        /// </summary>
        public void ApplyStatus(GnomeStatus status)
        {
            if (!status.IsBeingCaptured)
            {
                return;
            }
            foreach (ushort player in status.PlayersInZone)
            {
                Player somePlayer;
                // Ids not known locally are skipped.
                if (NetworkLevelManager.TryGetPlayer(player, out somePlayer))
                {
                    if (!playersInZone.Contains(somePlayer))
                    {
                        playersInZone.Add(somePlayer);
                    }
                }
            }
            if (GameStatus.Instance.IsAnyTeamMode)
            {
                factionsInZoneCount[(int) Faction.Red]  = status.RedInZone;
                factionsInZoneCount[(int) Faction.Blue] = status.BlueInZone;
                currentFactionCapturing   = status.FactionCapturing;                
            }
            else
            {
                Player capturingPlayer;
                // The capturer is replaced only when its id resolves to a player.
                if (NetworkLevelManager.TryGetPlayer(status.PlayerCapturing, out capturingPlayer))
                {
                    currentPlayerCapturing = capturingPlayer;
                }
            }
            amountCaptured            = status.AmountCaptured;
        }

        /// <summary>
        /// Builds the snapshot sent to other machines. With no progress, only IsBeingCaptured =
        /// false is filled, which matches the early exit in WriteToPacket.
        /// </summary>
        public GnomeStatus GetGnomeStatus()
        {
            GnomeStatus status = new GnomeStatus();
            status.IsBeingCaptured = amountCaptured > 0;
            if (!status.IsBeingCaptured)
            {
                return status;
            }
            status.AmountCaptured = amountCaptured;
            status.PlayersInZone = new ushort[playersInZone.Count];
            for (int i = 0; i < playersInZone.Count; i++)
            {
                status.PlayersInZone[i] = playersInZone[i].NetworkId;
            }
            if (GameStatus.Instance.IsAnyTeamMode)
            {
                status.RedInZone  = factionsInZoneCount[(int)Faction.Red];
                status.BlueInZone = factionsInZoneCount[(int)Faction.Blue];
                status.FactionCapturing = currentFactionCapturing;
            }
            else
            {
                // With no capturer, PlayerCapturing stays 0.
                if (currentPlayerCapturing != null)
                {
                    status.PlayerCapturing  = currentPlayerCapturing.NetworkId;
                }
            }
            return status;
        }

        /// <summary>
        /// Each frame this refreshes zone membership, runs the current mode's capture rule, then
        /// drives the wobble, sound, meter and vibration from whether progress grew this frame.
        /// </summary>
        public override void Update(float dt)
        {
            base.Update(dt);

            foreach (Player player in levelScreen.AllPlayers)
            {
                // A dead player is treated like one who walked out, so their faction count is
                // removed too.
                if (Vector2.Distance(player.Position, Position) < CAPTURE_RADIUS && player.IsAlive)
                {
                    if (!playersInZone.Contains(player))
                    {
                        factionsInZoneCount[(int) player.Faction]++;
                        playersInZone.Add(player);
                    }
                }
                else if (playersInZone.Count > 0)
                {
                    // Every removal decrements that player's faction count, which keeps
                    // factionsInZoneCount matched to playersInZone.
                    int playerIndex = playersInZone.IndexOf(player);
                    if (playerIndex > -1)
                    {
                        factionsInZoneCount[(int) player.Faction]--;
                        playersInZone.RemoveAt(playerIndex);
                        player.ClearVibration();
                    }
                }
            }
            // Players who left the level are not visited by the loop above, so they are removed
            // here. Iterating backwards keeps RemoveAt from skipping entries.
            for (int i = playersInZone.Count - 1; i>=0; i--)
            {
                Player player = playersInZone[i];
                if (!levelScreen.AllPlayers.Contains(player))
                {
                    factionsInZoneCount[(int)player.Faction]--;
                    playersInZone.RemoveAt(i);
                    player.ClearVibration();
                }                
            }
            if (GameStatus.Instance.IsAnyTeamMode)
            {
                UpdateTeamGame(dt);
            }
            else
            {
                UpdateFreeForAllGame(dt);
            }

            // rotation and sound
            if (amountCaptured > lastAmountCaptured)
            {
                // The gnome wobbles only on frames where progress grew; a stalled or draining
                // capture stops the sound instead.
                float rotation = Rotation;
                if (isRotatingForward)
                {
                    rotation += ROTATION_RATE*dt;
                    if (rotation > MAX_ROTATION)
                    {
                        isRotatingForward = false;
                    }
                }
                else
                {
                    rotation -= ROTATION_RATE*dt;
                    if (rotation < MIN_ROTATION)
                    {
                        isRotatingForward = true;
                    }
                }
                Rotation = rotation;
                StartCapturingSoundIfStopped();
            }
            else
            {
                StopCapturingSoundIfStarted();
            }
            if (progressMeter.IsActivated)
            {
                // The meter shows progress as a fraction capped at 1; for example, 3 of 4 seconds
                // sets it to 0.75.
                float timePos = amountCaptured/GnomeSettings.TimeToCapture;
                if (timePos > 1)
                {
                    timePos = 1;
                }
                progressMeter.ClipInstance.SetRelativeTimePosition(timePos);
            }
            if (amountCaptured > lastAmountCaptured)
            {
                if (playersInZone.Count > 0)
                {
                    foreach (Player player in playersInZone)
                    {
                        // Only local human players on the capturing side rumble.
                        if (!player.IsLocalHumanPlayer)
                        {
                            continue;
                        }
                        bool isCapturing = false;
                        if (GameStatus.Instance.IsAnyTeamMode)
                        {
                            isCapturing = currentFactionCapturing == player.Faction;
                        }
                        else
                        {
                            isCapturing = currentPlayerCapturing == player;
                        }
                        if (!isCapturing)
                        {
                            continue;
                        }
                        // Strength rises with progress: 2 of 4 seconds gives 0.25 on both motors,
                        // and the target gives 0.5.
                        float vibrationPower = amountCaptured / GnomeSettings.TimeToCapture * 0.5f;
                        player.SetVibrationConstant(vibrationPower, vibrationPower);
                    }
                }
            }
            // This is stored last, so the next frame compares against this frame's final amount,
            // including any zeroing by StopCapturing or Reset.
            lastAmountCaptured = amountCaptured;
        }
    }
}
