/*
 * Requests a slice of a leaderboard and returns its rows. The request holds the type and span
 * bytes, an optional start index behind a presence flag, a row count and search text. The reply
 * writes a UInt16 row count followed by each row's gamertag, position, score and own-gamer flag,
 * and the reader must follow that exact order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FalconUDP;


namespace Microsoft.Xna.Framework.Net
{
    internal class GetLeaderboadDataMessage : ServerMessage
    {
        internal LeaderboardType Type;
        internal LeaderboardSpan Span;
        internal uint? Index;
        internal UInt16 Count;
        internal string SearchText;

        public override void Serialize(Packet packet)
        {
            packet.WriteByte((byte)this.Type);
            packet.WriteByte((byte)this.Span);
            // The flag lets a null Index travel as a single false byte. The reader then leaves
            // Index null.
            packet.WriteBool(this.Index.HasValue);
            if (this.Index.HasValue)
            {
                packet.WriteUInt32(this.Index.Value);
            }
            packet.WriteUInt16(this.Count);
            packet.WriteStringPrefixSize(this.SearchText, UTF8Encoding.UTF8);
        }
        /// <summary>
        /// Reads the fields in the order Serialize writes them, including the conditional index.
        /// </summary>
        public static GetLeaderboadDataMessage Desearlize(Packet packet)
        {
            GetLeaderboadDataMessage msg = new GetLeaderboadDataMessage();
            msg.Type = (LeaderboardType)packet.ReadByte();
            msg.Span = (LeaderboardSpan)packet.ReadByte();
            bool hasIndex = packet.ReadBool();
            if (hasIndex)
            {
                msg.Index = packet.ReadUInt32();
            }
            msg.Count = packet.ReadUInt16();
            msg.SearchText = packet.ReadStringPrefixedWithSize(UTF8Encoding.UTF8);
            return msg;
        }
    }

    /// <summary>
    /// A plain row that is filled only by LeaderboardData.Deserialize.
    /// </summary>
    internal class LeaderboardRow
    {
        internal int Pos;
        internal string Gamertag;
        internal int Score;
        internal bool AreResultsForThisGamer;
    }

    internal class LeaderboardData : ServerMessage
    {
        internal List<LeaderboardRow> Rows = new List<LeaderboardRow>();

        public override void Serialize(Packet packet)
        {
            // On the wire the gamertag comes before Pos, which differs from the field order. The
            // count is cast to UInt16.
            packet.WriteUInt16((UInt16)this.Rows.Count);
            foreach (var row in this.Rows)
            {
                packet.WriteStringPrefixSize(row.Gamertag, UTF8Encoding.UTF8);
                packet.WriteInt32(row.Pos);
                packet.WriteInt32(row.Score);
                packet.WriteBool(row.AreResultsForThisGamer);
            }
        }
        public static LeaderboardData Deserialize(Packet packet)
        {
            LeaderboardData msg = new LeaderboardData();
            UInt16 count = packet.ReadUInt16();
            // A count of zero gives an empty Rows list.
            for (int i = 0; i < count; i++)
            {
                LeaderboardRow row = new LeaderboardRow();
                row.Gamertag = packet.ReadStringPrefixedWithSize(UTF8Encoding.UTF8);
                row.Pos = packet.ReadInt32();
                row.Score = packet.ReadInt32();
                row.AreResultsForThisGamer = packet.ReadBool();
                msg.Rows.Add(row);
            }
            return msg;
        }
    }

}
