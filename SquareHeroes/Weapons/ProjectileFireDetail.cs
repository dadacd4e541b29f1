/*
 * Carries one shot over the network: launch position, extra velocity, rotation and a one-byte fire
 * sequence. WriteToPacket and ReadFromPacket must keep the same field order, Vector2, Vector2,
 * Single, then Byte.
 */
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Weapons
{
    public struct ProjectileFireDetail
    {
        internal Vector2 Pos;
        internal Vector2 AdditionalV;
        internal float Rotation;
        /// <summary>
        /// A byte, so sequence arithmetic on it wraps modulo 256.
        /// </summary>
        internal byte FiredSeq;

        public void WriteToPacket(PacketWriter writer)
        {
            writer.WriteVector2(this.Pos);
            writer.WriteVector2(this.AdditionalV);
            writer.WriteSingle(this.Rotation);
            writer.WriteByte(this.FiredSeq);
        }

        public static ProjectileFireDetail ReadFromPacket(PacketReader reader)
        {
            return new ProjectileFireDetail {
                Pos = reader.ReadVector2(),
                AdditionalV= reader.ReadVector2(),
                Rotation = reader.ReadSingle(),
                FiredSeq = reader.ReadByte()
            };
        }

    }
}
