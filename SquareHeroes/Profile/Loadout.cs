/*
 * Holds a player's weapon choice for each slot as six bytes, and moves them to and from save files
 * and network packets. Both formats write Slot1 through Slot6 in the same order, and reading must
 * follow that order. Game code reaches the first five slots through WeaponSlot with GetSlotValue
 * and SetSlotValue.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

using SquareHeroes.Weapons;

namespace SquareHeroes.Profile
{
    /// <summary>
    /// Represents a loadout set.  Players will have many of these per profile,
    /// loadsouts sets represent the weapons the player wants on each loadout.
    /// Loadout sets contain listings of the weapon in each slot.
    /// </summary>
    public class Loadout
    {
        /// <summary>
        /// Each slot is one byte, so it holds a value from 0 to 255.
        /// </summary>
        public byte Slot1;
        public byte Slot2;
        public byte Slot3;
        public byte Slot4;
        public byte Slot5;
        public byte Slot6;

        #region Initialization

        public Loadout()
        {
            
        }

        /// <summary>
        /// Slot6 keeps its default of zero here.
        /// </summary>
        public Loadout(byte slot1, byte slot2, byte slot3, byte slot4, byte slot5)
        {
            this.Slot1 = slot1;
            this.Slot2 = slot2;
            this.Slot3 = slot3;
            this.Slot4 = slot4;
            this.Slot5 = slot5;
        }

        /// <summary>
        /// Reads exactly six bytes in ToBinary's order. The version argument does not change the
        /// layout.
        /// </summary>
        public static Loadout FromBinary(BinaryReader reader, ushort version)
        {
            return new Loadout()
            {
                Slot1 = reader.ReadByte(),
                Slot2 = reader.ReadByte(),
                Slot3 = reader.ReadByte(),
                Slot4 = reader.ReadByte(),
                Slot5 = reader.ReadByte(),
                Slot6 = reader.ReadByte(),
            };
        }

        /// <summary>
        /// Writes six bytes, one per slot, in the order FromBinary reads them back.
        /// </summary>
        public void ToBinary(BinaryWriter writer)
        {
            writer.Write(this.Slot1);
            writer.Write(this.Slot2);
            writer.Write(this.Slot3);
            writer.Write(this.Slot4);
            writer.Write(this.Slot5);
            writer.Write(this.Slot6);
        }

        #endregion

        /// <summary>
        /// Gets the Loadout set value for a particular slot.
        /// </summary>
        /// <param name="slot"></param>
        /// <returns></returns>
        public int GetSlotValue(WeaponSlot slot)
        {
            // Maps Melee, Light, Heavy, Explosive and Special to Slot1 through Slot5. Slot6 cannot
            // be reached through this method.
            switch (slot)
            {
                case WeaponSlot.Melee:
                    return this.Slot1;

                case WeaponSlot.Light:
                    return this.Slot2;

                case WeaponSlot.Heavy:
                    return this.Slot3;

                case WeaponSlot.Explosive:
                    return this.Slot4;

                case WeaponSlot.Special:
                    return this.Slot5;

                // Any other WeaponSlot value throws, and so does SetSlotValue.
                default:
                    throw new ArgumentException("WeaponSlot not valid");
            }
        }

        /// <summary>
        /// Sets a particular slot with the value passed in.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="value"></param>
        public void SetSlotValue(WeaponSlot slot, int value)
        {
            // Uses the same slot mapping as GetSlotValue.
            switch (slot)
            {
                case WeaponSlot.Melee:
                    // The int is narrowed to a byte. In the default unchecked context, 300 is
                    // stored as 44.
                    this.Slot1 = (byte)value;
                    break;

                case WeaponSlot.Light:
                    this.Slot2 = (byte)value;
                    break;

                case WeaponSlot.Heavy:
                    this.Slot3 = (byte)value;
                    break;

                case WeaponSlot.Explosive:
                    this.Slot4 = (byte)value;
                    break;

                case WeaponSlot.Special:
                    this.Slot5 = (byte)value;
                    break;

                default:
                    throw new ArgumentException("WeaponSlot not valid");
            }
        }

        /// <summary>
        /// Sends the same six bytes as ToBinary, in the same order.
        /// </summary>
        internal void WriteToPacket(PacketWriter packet)
        {
            packet.WriteByte(Slot1);
            packet.WriteByte(Slot2);
            packet.WriteByte(Slot3);
            packet.WriteByte(Slot4);
            packet.WriteByte(Slot5);
            packet.WriteByte(Slot6);
        }

        /// <summary>
        /// Must read in the same order that WriteToPacket writes.
        /// </summary>
        internal void ReadFromPacket(PacketReader packet)
        {
            Slot1 = packet.ReadByte();
            Slot2 = packet.ReadByte();
            Slot3 = packet.ReadByte();
            Slot4 = packet.ReadByte();
            Slot5 = packet.ReadByte();
            Slot6 = packet.ReadByte();
        }
    }
}
