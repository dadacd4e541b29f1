using System;
using System.Collections.Generic;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Integer properties of a session (game mode, level, ...) by index; a null entry is not set.
    /// Used both to describe a session and as search criteria, where a null entry matches
    /// anything.
    /// </summary>
    public class NetworkSessionProperties
    {
        private const int PropertyCount = 8;

        private readonly int?[] properties = new int?[PropertyCount];

        public int Count
        {
            get { return this.properties.Length; }
        }

        public int? this[int index]
        {
            get { return this.properties[index]; }
            set { this.properties[index] = value; }
        }

        /// <summary>
        /// True when every property set in searchProperties has the same value here.
        /// </summary>
        internal bool MatchesSearchProperties(NetworkSessionProperties searchProperties)
        {
            for (int i = 0; i < this.properties.Length; i++)
            {
                if (searchProperties.properties[i].HasValue && searchProperties.properties[i] != this.properties[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets each (index, value) pair given.
        /// </summary>
        internal void Update(List<Tuple<int, int?>> newProperties)
        {
            foreach (var t in newProperties)
            {
                this.properties[t.Item1] = t.Item2;
            }
        }

        /// <summary>
        /// For each property a flag saying whether it is set, then its value if so.
        /// </summary>
        internal void WriteToPacket(Packet packet)
        {
            for (int i = 0; i < this.properties.Length; i++)
            {
                packet.WriteBool(this.properties[i].HasValue);
                if (this.properties[i].HasValue)
                {
                    packet.WriteInt32(this.properties[i].Value);
                }
            }
        }

        internal static NetworkSessionProperties ReadFromPacket(Packet packet)
        {
            var result = new NetworkSessionProperties();
            for (int i = 0; i < result.properties.Length; i++)
            {
                if (packet.ReadBool())
                {
                    result.properties[i] = packet.ReadInt32();
                }
            }
            return result;
        }
    }
}
