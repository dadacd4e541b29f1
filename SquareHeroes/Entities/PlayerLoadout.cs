/*
 * Carries a player's hat and six loadout slot values as one value type. ReadFromPacket builds it
 * from a network packet, and ApplyToProfile copies it onto a PlayerProfile.
 */
using System;
using System.Xml.Serialization;
using Velrovia.Util;
using Velrovia.IO;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Profile;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Only reading is shown here: a UInt16 hat, then six slot bytes, in that order. Any writer
    /// must use the same order.
    /// </summary>
    public struct PlayerLoadout
    {
        public UInt16 Hat;
        byte Slot1;
        byte Slot2;
        byte Slot3;
        byte Slot4;
        byte Slot5;
        byte Slot6;

        /// <summary>
        /// Overwrites the profile's hat and all six slots outright, with no merge and no checks on
        /// the values.
        /// </summary>
        internal void ApplyToProfile(SquareHeroes.Profile.PlayerProfile profile)
        {
            profile.Hat = Hat;
            profile.Loadout.Slot1 = Slot1;
            profile.Loadout.Slot2 = Slot2;
            profile.Loadout.Slot3 = Slot3;
            profile.Loadout.Slot4 = Slot4;
            profile.Loadout.Slot5 = Slot5;
            profile.Loadout.Slot6 = Slot6;
        }
        internal static PlayerLoadout ReadFromPacket(PacketReader packet)
        {
            // ret is never initialized as a whole, so C# accepts the return only because every
            // field is assigned below; a new field must be read here too.
            PlayerLoadout ret;
            ret.Hat = packet.ReadUInt16();
            ret.Slot1 = packet.ReadByte();
            ret.Slot2 = packet.ReadByte();
            ret.Slot3 = packet.ReadByte();
            ret.Slot4 = packet.ReadByte();
            ret.Slot5 = packet.ReadByte();
            ret.Slot6 = packet.ReadByte();
            return ret;
        }
    }

}
