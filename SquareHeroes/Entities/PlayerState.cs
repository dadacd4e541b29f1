/*
 * Packs one player's network snapshot: position, faction, a flag byte, the weapon type and
 * statistics. The four bool properties read and write single bits of that byte through
 * GetIsFlagSet and SetFlag. WriteToPacket and ReadFromPacket serialize the fields, and
 * PlayerStatistics handles its own part of the packet.
 */
using System;
using System.Xml.Serialization;
using Velrovia;
using Velrovia.Anim;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Weapons;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Wire order is position, Int32 faction, flag byte, weapon byte, then stats. WriteToPacket and
    /// ReadFromPacket must stay in the same order.
    /// </summary>
    public struct PlayerState
    {
        /// <summary>
        /// Each member is its own bit, so IsAlive plus IsReady gives 1 | 4 = 5, and the byte has
        /// room for four more flags.
        /// </summary>
        [FlagsAttribute]
        enum PlayerStateFlags : byte
        {
            IsAlive                           = 1 << 0,
            IsActivated                       = 1 << 1,
            IsReady                           = 1 << 2,
            IsBagEquipped                     = 1 << 3,
        }
        /// <summary>
        /// Bits outside the four defined ones are not masked on read, so they are kept and written
        /// back out unchanged.
        /// </summary>
        PlayerStateFlags flags;

        public bool IsAlive
        {
            get
            {
                return GetIsFlagSet(PlayerStateFlags.IsAlive);
            }
            set
            {
                SetFlag(PlayerStateFlags.IsAlive, value);
            }
        }
        public bool IsActivated
        {
            get
            {
                return GetIsFlagSet(PlayerStateFlags.IsActivated);
            }
            set
            {
                SetFlag(PlayerStateFlags.IsActivated, value);
            }
        }
        public bool IsReady
        {
            get
            {
                return GetIsFlagSet(PlayerStateFlags.IsReady);
            }
            set
            {
                SetFlag(PlayerStateFlags.IsReady, value);
            }
        }
        public bool IsBagEquipped
        {
            get
            {
                return GetIsFlagSet(PlayerStateFlags.IsBagEquipped);
            }
            set
            {
                SetFlag(PlayerStateFlags.IsBagEquipped, value);
            }
        }

        bool GetIsFlagSet (PlayerStateFlags flag)
        {
            // Checks that every bit of flag is set, which is correct for multi-bit values as well.
            return (flags & flag) == flag;
        }
        /// <summary>
        /// Setting ORs the bit in; clearing ANDs with its complement. For example, clearing
        /// IsActivated (2) from 7 gives 7 &amp; ~2 = 5 and leaves the other bits alone.
        /// </summary>
        void SetFlag(PlayerStateFlags flag, bool isSet)
        {
            if (isSet)
            {
                flags |= flag;
            }
            else
            {
                flags &= ~flag;
            }
        }
        /// <summary>
        /// These are plain public fields that callers set directly, while flag bits change only
        /// through the properties.
        /// </summary>
        public Vector2 Pos;
        public Faction Faction;
        public PlayerStatistics Stats;
        public WeaponType WeaponType;

        public void WriteToPacket(PacketWriter writer)
        {
            writer.WriteVector2(Pos);
            // Faction goes out as a four-byte Int32 and is cast back without any range check.
            writer.WriteInt32((int)Faction);
            writer.WriteByte((byte)flags);
            // WeaponType is cut down to a byte, so values above 255 would not come through intact.
            writer.WriteByte((byte)WeaponType);
            // Stats is written last, and its length depends on the game mode, so any field added
            // after it relies on both sides agreeing on that mode.
            Stats.WriteToPacket(writer);
        }

        public static PlayerState ReadFromPacket(PacketReader reader)
        {
            // An object initializer evaluates its assignments in the order they are written, which
            // keeps these reads in wire order.
            return new PlayerState()
            {
                Pos = reader.ReadVector2(),
                Faction = (Faction)reader.ReadInt32(),
                flags = (PlayerStateFlags)reader.ReadByte(),
                WeaponType = (WeaponType)reader.ReadByte(),
                Stats = PlayerStatistics.ReadFromPacket(reader)
            };
        }
    }
}
