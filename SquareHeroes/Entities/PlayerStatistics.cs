/*
 * Holds one player's match counters and serializes them to and from network packets in a fixed
 * order. Kills, score and deaths go as single bytes, then alien kills as a 16-bit value only in
 * co-op modes.
 */
using System;
using System.Xml.Serialization;
using Velrovia.Util;
using Velrovia.IO;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities
{
    public struct PlayerStatistics
    {
        public byte Kills;
        public byte Score;
        public byte Deaths;
        public UInt16 AlienKills;

        public void WriteToPacket(PacketWriter writer)
        {
            writer.WriteByte(Kills);
            writer.WriteByte(Score);
            writer.WriteByte(Deaths);
            // ReadFromPacket checks the same co-op flag. Sender and receiver must agree on the
            // mode, or every field read after this point misaligns.
            if (GameStatus.Instance.IsAnyCoopMode)
                writer.WriteUInt16(AlienKills);
        }

        public static PlayerStatistics ReadFromPacket(PacketReader reader)
        {
            PlayerStatistics stats = new PlayerStatistics();
            stats.Kills = reader.ReadByte();
            stats.Score = reader.ReadByte();
            stats.Deaths = reader.ReadByte();
            if (GameStatus.Instance.IsAnyCoopMode)
                stats.AlienKills = reader.ReadUInt16();
            return stats;
        }
    }
}
