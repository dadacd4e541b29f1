/*
 * Runs votes on kicking a player, changing the scenario, adding bots or removing bots, with the
 * host in charge and at most one vote active at a time. A client asks the host with a
 * VoteStartRequest packet. The host claims the single vote slot in StartVote, broadcasts
 * VoteStarted, builds the vote text locally and records the starter's yes. Each later vote is
 * broadcast to every machine and recorded for all humans on the voter's machine. Only the host
 * decides the outcome: it ends the vote once HasVoteSucceded holds, or as failed when the
 * 20-second timer runs out or the level closes. It then broadcasts VoteEnded so every machine
 * resets the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using Velrovia.Util;

namespace SquareHeroes
{
    public static class Voting
    {
        //Colors
        private static readonly Color CONSOLE_COLOR = Color.White;

        //Statics
        private const float VOTE_DURATION = 20f;

        //State
        private static VoteType? activeVote;
        /// <summary>
        /// Seconds left in the active vote; StartVote sets it, and it is decremented only on the
        /// host, so clients never act on it.
        /// </summary>
        private static float voteTimer;
        /// <summary>
        /// Kick target Player for KickPlayer votes or LevelScenario for ChangeScenario votes, cast
        /// back in OnVoteEnded; set only on the host, left null by bot votes and cleared whenever a
        /// vote ends.
        /// </summary>
        private static object voteData;
        /// <summary>
        /// One entry per human whose vote is recorded; the ContainsKey checks against it stop a
        /// second vote from the same player, and it is cleared when the vote ends.
        /// </summary>
        private static Dictionary<Player, bool> votes = new Dictionary<Player, bool>();
        /// <summary>
        /// Set once any local human's vote is recorded, including the starter's implicit yes; reset
        /// to false in OnVoteEnded.
        /// </summary>
        private static bool hasVotedInCurrentVote;
        /// <summary>
        /// Description of the active vote, built by the On...Started handlers on every machine and
        /// reused in console messages; it is not cleared when the vote ends.
        /// </summary>
        private static string activeVoteText;

        //Events
        public static Action<bool> OnIsVoteInProgressChanged;

        /// <summary>
        /// Voting needs a level, a live session and at least one local gamer, because VotingPlayer
        /// reads the first local gamer's Tag.
        /// </summary>
        private static bool IsValidToVote
        {
            get
            {
                return SquareHeroesGame.Instance.CurrentLevel != null 
                    && Network.Session != null 
                    && Network.Session.LocalGamers.Count > 0;
            }
        }
        /// <summary>
        /// Player tied to this machine's first local gamer; null if that gamer's Tag is not a
        /// Player.
        /// </summary>
        private static Player VotingPlayer
        {
            get { return Network.FirstLocalGamer.Tag as Player; }
        }
        public static bool IsVoteInProgress
        {
            get { return activeVote != null; }
        }
        public static bool HasVotedInCurrentVote
        {
            get { return hasVotedInCurrentVote; }
        }
        public static string ActiveVoteText
        {
            get { return activeVoteText; }
        }

        /// <summary>
        /// The host starts the kick vote directly, while a client only sends a request; the
        /// client's own vote state changes when the host's VoteStarted packet comes back through
        /// ProcessVoteStarted.
        /// </summary>
        public static void VoteKickPlayer(Player kickPlayer)
        {
            if (!IsValidToVote) return;
                        
            if (Network.IsHost)
            {
                StartVoteKickPlayer(kickPlayer, VotingPlayer);
            }
            else
            {
                //Tell host player want to start vote
                PacketWriter packetWriter = Network.PacketWriter;
                // Request layout is packet type, vote type, then the target's network id, read
                // back in this order by ProcessVoteStartRequest.
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
                packetWriter.WriteByte((byte)VoteType.KickPlayer);
                packetWriter.WriteUInt16(kickPlayer.NetworkId);
                Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
            }
        }

        /// <summary>
        /// Host side; if another vote is active, StartVote returns false and the request is dropped
        /// without any reply to the requester.
        /// </summary>
        private static void StartVoteKickPlayer(Player kickPlayer, Player startingPlayer)
        {
            if (StartVote(startingPlayer, VoteType.KickPlayer))
            {
                // Stored before the starter's yes is cast below, because that yes can end the vote
                // at once and OnVoteEnded reads voteData to find whom to kick.
                voteData = kickPlayer;

                //Notify other machines
                PacketWriter packetWriter = Network.PacketWriter;
                // VoteStarted layout is vote type, starter id, then the type-specific payload;
                // ProcessVoteStarted reads it in the same order.
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
                packetWriter.WriteByte((byte)VoteType.KickPlayer);
                packetWriter.WriteUInt16(startingPlayer.NetworkId);
                packetWriter.WriteUInt16(kickPlayer.NetworkId);
                Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);

                //Notify this machine
                OnVoteKickPlayerStarted(kickPlayer, startingPlayer);
                // The starter's yes is recorded without a Vote packet, since receivers of
                // VoteStarted record it themselves. If this yes is already a majority, for example
                // when the starter's machine holds the only humans, the vote ends inside this
                // call, activeVote is null again and the in-progress event below is skipped.
                Vote(startingPlayer, true, false);

                //Notify external objects
                if (activeVote != null && OnIsVoteInProgressChanged != null)
                    OnIsVoteInProgressChanged(true);
            }
        }

        private static void OnVoteKickPlayerStarted(Player kickPlayer, Player startingPlayer)
        {
            // The shared builder is reused: the vote text is copied out with ToString before
            // Clear, then the same builder forms the console line. This kick message has no pause
            // hint, unlike ShowVoteStartedConsoleMessage.
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(Resources.Strings.PauseMenu_Item_Kick);
            sb.Append(" ");
            sb.Append(kickPlayer.PlayerInstanceSettings.PlayerName);
            activeVoteText = sb.ToString();

            sb.Clear();
            sb.Append(startingPlayer.PlayerInstanceSettings.PlayerName);
            sb.Append(" ");
            sb.Append(Resources.Strings.Voting_StartedVote);
            sb.Append(" ");
            sb.Append(activeVoteText);
            SquareHeroesGame.Instance.ConsoleMessage(sb, CONSOLE_COLOR);
        }

        internal static void VoteAddBots()
        {
            if (!IsValidToVote) return;
            
            if (Network.IsHost)
            {
                StartVoteAddBots(VotingPlayer);
            }
            else
            {
                //Tell host player want to start vote
                PacketWriter packetWriter = Network.PacketWriter;
                // No payload follows the vote type, so ProcessVoteStartRequest reads nothing more
                // for AddBots.
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
                packetWriter.WriteByte((byte)VoteType.AddBots);
                Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
            }
        }

        private static void StartVoteAddBots(Player startingPlayer)
        {
            // Bot votes leave voteData null, since OnVoteEnded needs only the vote type for them.
            if (StartVote(startingPlayer, VoteType.AddBots))
            {
                //Notify other machines
                PacketWriter packetWriter = Network.PacketWriter;
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
                packetWriter.WriteByte((byte)VoteType.AddBots);
                packetWriter.WriteUInt16(startingPlayer.NetworkId);
                Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);

                //Notify this machine
                OnVoteAddBotsStarted(startingPlayer);
                // Same immediate-success case as in StartVoteKickPlayer: the event below fires
                // only if this yes did not already end the vote.
                Vote(startingPlayer, true, false);

                //Notify external objects
                if (activeVote != null && OnIsVoteInProgressChanged != null)
                    OnIsVoteInProgressChanged(true);
            }
        }

        private static void OnVoteAddBotsStarted(Player startingPlayer)
        {
            activeVoteText = Resources.Strings.PauseMenu_Item_AddBots;
            ShowVoteStartedConsoleMessage(startingPlayer);
        }

        internal static void VoteRemoveBots()
        {
            if (!IsValidToVote) return;

            if (Network.IsHost)
            {
                StartVoteRemoveBots(VotingPlayer);
            }
            else
            {
                //Tell host player want to start vote
                PacketWriter packetWriter = Network.PacketWriter;
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
                packetWriter.WriteByte((byte)VoteType.RemoveBots);
                Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
            }
        }

        private static void StartVoteRemoveBots(Player startingPlayer)
        {
            if (StartVote(startingPlayer, VoteType.RemoveBots))
            {
                //Notify other machines
                PacketWriter packetWriter = Network.PacketWriter;
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
                packetWriter.WriteByte((byte)VoteType.RemoveBots);
                packetWriter.WriteUInt16(startingPlayer.NetworkId);
                Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);

                //Notify this machine
                OnVoteRemoveBotsStarted(startingPlayer);
                Vote(startingPlayer, true, false);

                //Notify external objects
                if (activeVote != null && OnIsVoteInProgressChanged != null)
                    OnIsVoteInProgressChanged(true);
            }
        }

        private static void OnVoteRemoveBotsStarted(Player startingPlayer)
        {
            activeVoteText = Resources.Strings.PauseMenu_Item_RemoveBots;
            ShowVoteStartedConsoleMessage(startingPlayer);
        }

        internal static void VoteChangeMode(LevelScenario scenario)
        {
            if (!IsValidToVote) return;

            if (Network.IsHost)
            {
                StartVoteChangeMode(VotingPlayer, scenario);
            }
            else
            {
                //Tell host player want to start vote
                PacketWriter packetWriter = Network.PacketWriter;
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStartRequest);
                packetWriter.WriteByte((byte)VoteType.ChangeScenario);
                // The scenario writes itself after the vote type; LevelScenario.ReadFromPacket on
                // the host must consume exactly these bytes.
                scenario.WriteToPacket(packetWriter);
                Network.SendDataTo(packetWriter, SendDataOptions.ReliableInOrder, Network.FirstLocalGamer, Network.Host);
            }
        }

        private static void StartVoteChangeMode(Player startingPlayer, LevelScenario scenario)
        {
            if (StartVote(startingPlayer, VoteType.ChangeScenario))
            {
                // Stored before the starter's yes for the same reason as the kick target: an
                // immediate success loads this scenario from voteData.
                voteData = scenario;

                //Notify other machines
                PacketWriter packetWriter = Network.PacketWriter;
                packetWriter.WriteByte((byte)NetworkPacketType.VoteStarted);
                packetWriter.WriteByte((byte)VoteType.ChangeScenario);
                packetWriter.WriteUInt16(startingPlayer.NetworkId);
                scenario.WriteToPacket(packetWriter);
                Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);

                //Notify this machine
                OnVoteChangeModeStarted(startingPlayer, scenario);
                Vote(startingPlayer, true, false);

                //Notify external objects
                if (activeVote != null && OnIsVoteInProgressChanged != null)
                    OnIsVoteInProgressChanged(true);
            }
        }

        private static void OnVoteChangeModeStarted(Player startingPlayer, LevelScenario scenario)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(Resources.Strings.PauseMenu_Item_ChangeMode);
            sb.Append(" - ");
            scenario.AppendAbbreviatedDescription(sb);
            activeVoteText = sb.ToString();
            ShowVoteStartedConsoleMessage(startingPlayer);
        }

        /// <summary>
        /// Builds the line "&lt;starter&gt; &lt;started vote&gt;: &lt;vote text&gt;. " and adds the
        /// pause hint only when the starter is not a local human, so the hint is shown on machines
        /// other than the starter's.
        /// </summary>
        private static void ShowVoteStartedConsoleMessage(Player startingPlayer)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(startingPlayer.PlayerInstanceSettings.PlayerName);
            sb.Append(" ");
            sb.Append(Resources.Strings.Voting_StartedVote);
            sb.Append(": ");
            sb.Append(activeVoteText);
            sb.Append(". ");
            if (!startingPlayer.IsLocalHumanPlayer)
            {
                sb.Append(Resources.Strings.Voting_PauseToVote);
            }

            SquareHeroesGame.Instance.ConsoleMessage(sb, CONSOLE_COLOR);
        }

        /// <summary>
        /// Host-only handler; player is the sending gamer's Player and becomes the starter. A kick
        /// request whose target id is no longer found is dropped, and an unknown vote type throws.
        /// </summary>
        internal static void ProcessVoteStartRequest(PacketReader packetReader, NetworkGamer sender, Player player)
        {
            VoteType voteType = (VoteType)packetReader.ReadByte();
            switch (voteType)
            {
                case VoteType.KickPlayer:
                    Player kickPlayer;
                    if (NetworkLevelManager.TryGetPlayer(packetReader.ReadUInt16(), out kickPlayer))
                    {
                        StartVoteKickPlayer(kickPlayer, player);
                    }
                    break;
                case VoteType.ChangeScenario:
                    LevelScenario scenario = LevelScenario.ReadFromPacket(packetReader);
                    StartVoteChangeMode(player, scenario);
                    break;
                case VoteType.AddBots:
                    StartVoteAddBots(player);
                    break;
                case VoteType.RemoveBots:
                    StartVoteRemoveBots(player);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Client handler for the host's VoteStarted, reading fields in the order the host wrote
        /// them. The timer is not started here because only the host times votes. The starter's yes
        /// is recorded locally through OnPlayerVoted, which never ends the vote on a client because
        /// Network.IsHost is false.
        /// </summary>
        internal static void ProcessVoteStarted(PacketReader packetReader)
        {
            activeVote = (VoteType)packetReader.ReadByte();
            Player startingPlayer;
            if (!NetworkLevelManager.TryGetPlayer(packetReader.ReadUInt16(), out startingPlayer))
                return;

            if (startingPlayer.IsLocalHumanPlayer)
            {
                hasVotedInCurrentVote = true;
            }

            switch (activeVote.Value)
            {
                case VoteType.KickPlayer:
                    Player kickPlayer;
                    if (NetworkLevelManager.TryGetPlayer(packetReader.ReadUInt16(), out kickPlayer))
                    {
                        OnVoteKickPlayerStarted(kickPlayer, startingPlayer);
                    }
                    break;
                case VoteType.ChangeScenario:
                    LevelScenario scenario = LevelScenario.ReadFromPacket(packetReader);
                    OnVoteChangeModeStarted(startingPlayer, scenario);
                    break;
                case VoteType.AddBots:
                    OnVoteAddBotsStarted(startingPlayer);
                    break;
                case VoteType.RemoveBots:
                    OnVoteRemoveBotsStarted(startingPlayer);
                    break;
                default:
                    throw new NotImplementedException();
            }

            //Notify external objects
            OnPlayerVoted(startingPlayer, true);
            if (OnIsVoteInProgressChanged != null)
                OnIsVoteInProgressChanged(true);
        }

        /// <summary>
        /// Runs on every machine when a vote ends. Only the host applies the result; clients just
        /// print the message and reset. The success branch needs activeVote set, so a success
        /// report with no active vote only resets state.
        /// </summary>
        private static void OnVoteEnded(bool succeeded)
        {
            if (!succeeded)
            {
                SquareHeroesGame.Instance.ConsoleMessage(Resources.Strings.Voting_VoteFailed, CONSOLE_COLOR);
            }
            else if (activeVote.HasValue)
            {
                SquareHeroesGame.Instance.ConsoleMessage(Resources.Strings.Voting_VoteSucceeded, CONSOLE_COLOR);
                
                
                if (Network.IsHost)
                {
                    switch (activeVote.Value)
                    {
                        case VoteType.KickPlayer:
                            // The kick is skipped when the target's gamer is the host's first
                            // local gamer, so a vote cannot remove the host's own player.
                            if ((voteData as Player).NetworkGamer != Network.FirstLocalGamer) //host cant kick herself
                            {
                                SquareHeroesGame.Instance.KickPlayer(voteData as Player, false);
                            }
                            break;
                        case VoteType.ChangeScenario:
                            LevelScenario scenario = voteData as LevelScenario;
                            SquareHeroesGame.Instance.LoadAndApplyNewScenario(scenario);
                            break;
                        case VoteType.AddBots:
                            if (SquareHeroesGame.Instance.CurrentLevel != null)
                            {
                                // For both bot outcomes the scenario's BotCount is updated before
                                // the level adds or removes bots.
                                GameStatus.Instance.Scenario.BotCount = -1;
                                SquareHeroesGame.Instance.CurrentLevel.FillEmptySlotsWithBots();
                            }
                            break;
                        case VoteType.RemoveBots:
                            if (SquareHeroesGame.Instance.CurrentLevel != null)
                            {
                                GameStatus.Instance.Scenario.BotCount = 0;
                                SquareHeroesGame.Instance.CurrentLevel.KickAllBots();
                            }
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }

            // State is reset on success and failure alike, before listeners are told that no vote
            // is in progress.
            hasVotedInCurrentVote = false;
            activeVote = null;
            voteData = null;
            votes.Clear();

            //Notify external objects
            if (OnIsVoteInProgressChanged != null)
                OnIsVoteInProgressChanged(false);
        }

        /// <summary>
        /// Handles another machine's Vote packet; player is the sender's Player. The boolean is
        /// read before the checks, so the payload is consumed even when the vote is ignored because
        /// none is active, the player already voted, or no level is loaded.
        /// </summary>
        internal static void ProcessVote(PacketReader packetReader, NetworkGamer sender, Player player)
        {
            bool voteYes = packetReader.ReadBoolean();
            if (activeVote == null || votes.ContainsKey(player) || SquareHeroesGame.Instance.CurrentLevel == null)
                return;
            OnPlayerVoted(player, voteYes);
        }

        internal static void ProcessVoteEnded(PacketReader packetReader, NetworkGamer sender)
        {
            OnVoteEnded(packetReader.ReadBoolean());
        }

        /// <summary>
        /// Claims the single vote slot, or returns false while another vote is active so callers
        /// send nothing; on success it restarts the timer at VOTE_DURATION.
        /// </summary>
        private static bool StartVote(Player startingPlayer, VoteType voteType)
        {
            if (activeVote != null)
                return false;

            activeVote = voteType;
            voteTimer = VOTE_DURATION;
            return true;
        }

        /// <summary>
        /// The local player's vote is broadcast to all machines and recorded here too, so every
        /// machine keeps the same tally.
        /// </summary>
        public static void Vote(bool voteYes)
        {
            if (!IsValidToVote) return;
            Vote(VotingPlayer, voteYes, true);
        }

        private static void Vote(Player player, bool voteYes, bool sendVote)
        {
            //Validate
            if (player == null || activeVote == null)
                return;
            if (votes.ContainsKey(player))
                return;

            if (sendVote)
            {
                PacketWriter packetWriter = Network.PacketWriter;
                packetWriter.WriteByte((byte)NetworkPacketType.Vote);
                packetWriter.WriteBool(voteYes);
                Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
            }

            OnPlayerVoted(player, voteYes);
        }

        /// <summary>
        /// Records the vote for every human on the voter's machine and prints one line per such
        /// player. On the host it then checks whether yes has won. It assumes a current level,
        /// since it walks that level's players.
        /// </summary>
        private static void OnPlayerVoted(Player player, bool voteYes)
        {
            if (player.IsLocalHumanPlayer)
            {
                hasVotedInCurrentVote = true;
            }

            // Example: with two split-screen players on one machine, either one voting yes records
            // yes for both, and a later vote from the other is rejected by the ContainsKey checks.
            ApplyVoteFromMachine(player.PlayerInstanceSettings.NetworkGamer.Machine, voteYes);

            /* Console message for each player affected */
            foreach (Player p in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
            {
                if (!p.IsBot && player.NetworkGamer.Machine == p.NetworkGamer.Machine)
                {
                    StringBuilder sb = SingleStringBuilder.AcquireBuilder();
                    sb.Append(p.PlayerInstanceSettings.PlayerName);
                    sb.Append(": ");
                    if (voteYes) 
                        sb.Append(Resources.Strings.MessageBox_Button_Yes);
                    else
                        sb.Append(Resources.Strings.MessageBox_Button_No);

                    SquareHeroesGame.Instance.ConsoleMessage(sb, CONSOLE_COLOR);
                }
            }

            /* End vote if over */
            if (Network.IsHost && HasVoteSucceded())
            {
                // Only success ends a vote early; failure waits for the timer or a closed level in
                // Update.
                SendVoteEnded(true);
                OnVoteEnded(true);
            }
        }

        private static void SendVoteEnded(bool voteSucceeded)
        {
            PacketWriter packetWriter = Network.PacketWriter;
            packetWriter.WriteByte((byte)NetworkPacketType.VoteEnded);
            packetWriter.WriteBool(voteSucceeded);
            Network.SendDataToAll(packetWriter, SendDataOptions.ReliableInOrder);
        }
        /// <summary>
        /// Non-bot players with no network gamer are skipped; the indexer write overwrites an
        /// existing entry instead of throwing.
        /// </summary>
        private static void ApplyVoteFromMachine(NetworkMachine networkMachine, bool voteYes)
        {
            foreach (Player player in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
            {
                if (!player.IsBot && player.PlayerInstanceSettings.NetworkGamer != null
                    && player.PlayerInstanceSettings.NetworkGamer.Machine == networkMachine)
                {
                    votes[player] = voteYes;
                }
            }
        }

        /// <summary>
        /// Timing is host-only: clients never end a vote themselves and wait for VoteEnded.
        /// </summary>
        public static void Update(float dt)
        {
            if (activeVote == null)
                return;

            if (Network.IsHost)
            {
                //End Vote if Unpausing
                if (SquareHeroesGame.Instance.CurrentLevel == null)
                {
                    SendVoteEnded(false);
                    OnVoteEnded(false);
                    return;
                }

                //Update
                voteTimer -= dt;
                // Example: at a dt of 1/60 s it takes about 1200 updates to push 20 s below zero,
                // and the vote then fails.
                if (voteTimer < 0)
                {
                    SendVoteEnded(false);
                    OnVoteEnded(false);
                }
            }
        }

        /// <summary>
        /// Strict-majority rule over humans: every human who voted is counted, a human who did not
        /// vote is counted only when not AFK, and each counted non-voter weighs as a no.
        /// </summary>
        private static bool HasVoteSucceded()
        {
            LevelScreen screen = SquareHeroesGame.Instance.CurrentLevel;
            if (screen == null)
                return false;

            int voteYesCount = 0;
            int voteNoCount = 0;
            int voteTotalCount = 0;
            foreach (Player player in screen.AllPlayers)
            {
                if (player.IsBot)
                    continue;

                bool playerVote = false;
                bool playerVoted = votes.TryGetValue(player, out playerVote);

                if (playerVoted)
                {
                    voteTotalCount++;

                    if (playerVote == true)
                        voteYesCount++;
                    else
                        voteNoCount++;
                }
                else if (!player.IsAFK)
                {
                    voteTotalCount++;
                }
            }

            int voteHasntYesCount = voteTotalCount - voteYesCount - voteNoCount;
            // Example: four humans, one AFK and silent, one active and silent, two yes: total 3,
            // pending 1, and 2 > 0 + 1, so the vote passes. With three active humans and one yes,
            // 1 > 0 + 2 fails.
            return voteYesCount > voteNoCount + voteHasntYesCount;
        }
    }
}
