/*
 * Sends the per-player scores at the end of a match. Each entry is keyed by gamer id. For team
 * games, a red-team-won flag and each player's team flag are also sent. Of the PlayerMatchResult
 * fields, only Score and IsRedTeam travel on the wire.
 */
using System;
using System.Collections.Generic;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net {
    /// <summary>
    /// The specific client result for each player
    /// </summary>
    internal class PlayerMatchResult {
        internal UInt16 Score;
        internal bool IsRedTeam;
        /// <summary>
        /// Only Score and IsRedTeam are serialized by PostMatchResults, so this and the fields
        /// after it stay at defaults on a deserialized message.
        /// </summary>
        internal int Points;
        internal int RankedGames;
        internal float ScoreExpected;
        internal float ScoreActual;
        internal bool ScoreApplied;
        internal int Pos;
    }

    /// <summary>
    /// This is sent from every client when a match ends
    /// </summary>
    internal class PostMatchResults : ServerMessage {

        /// <summary>
        /// The key is the gamer id, written as Int32 ahead of each result.
        /// </summary>
        internal List<KeyValuePair<int, PlayerMatchResult>> PlayerResults = new List<KeyValuePair<int, PlayerMatchResult>>();
        internal bool IsTeamGame;
        internal bool? DidRedTeamWin;

        public override void Serialize(Packet packet) {
            packet.WriteBool(this.IsTeamGame);
            if (this.IsTeamGame) {
                // A null DidRedTeamWin is written as false, so it arrives as false. Non-team games
                // omit the flag, and the reader leaves it null.
                packet.WriteBool(this.DidRedTeamWin.HasValue ? this.DidRedTeamWin.Value : false);
            }
            // The count is cast to byte, so only up to 255 players round-trip.
            packet.WriteByte((byte)this.PlayerResults.Count);
            foreach (var pair in this.PlayerResults) {
                packet.WriteInt32(pair.Key);
                packet.WriteUInt16(pair.Value.Score);
                // Team flags are present only for team games, which matches the read side's test.
                if (this.IsTeamGame) {
                    packet.WriteBool(pair.Value.IsRedTeam);
                }
            }
        }

        public static PostMatchResults Deseralize(Packet packet) {
            PostMatchResults msg = new PostMatchResults();
            msg.IsTeamGame = packet.ReadBool();
            if (msg.IsTeamGame) {
                msg.DidRedTeamWin = packet.ReadBool();
            }
            int count = packet.ReadByte();
            for (int i = 0; i < count; i++) {
                int gamerId = packet.ReadInt32();
                var result = new PlayerMatchResult();
                result.Score = packet.ReadUInt16();
                if (msg.IsTeamGame) {
                    result.IsRedTeam = packet.ReadBool();
                }
                msg.PlayerResults.Add(new KeyValuePair<int,PlayerMatchResult>(gamerId, result));
            }
            return msg;
        }
    }
}
