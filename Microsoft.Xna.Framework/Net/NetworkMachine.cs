/*
 * Models one machine taking part in a network session, either the local machine or a remote one,
 * with the gamers it hosts and the endpoints it can be reached at. The factory methods set local
 * or remote state through a private constructor. WriteToPacket and ReadFromPacket serialize a
 * machine, so their field order must stay in step: a 16-bit id, a byte count of endpoints, each
 * endpoint, a byte count of gamers, then each gamer. A remote machine read this way gets a new
 * gamer collection whose gamers point back to it.
 */
using System;
using System.Net;
using Microsoft.Xna.Framework.GamerServices;
using System.Collections.Generic;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class NetworkMachine
    {
        internal int Id { get; private set; }
        internal int FalconPeerId { get; set; }
        internal TimeSpan RoundTripTime;
        internal bool IsNotResponding;
        private bool isLocal;
        internal NetworkSession Session { get; private set;}
        internal List<IPEndPoint> IPEndPoints { get; private set; }
        /// <summary>
        /// Set only by the join overload of ReadFromPacket; other machines keep the default zero.
        /// </summary>
        internal TimeSpan EllapsedAtStartPendingFalconJoin { get; private set; }

        public TimeSpan EllasedAtLastReliableSend { get; internal set; }
        public TimeSpan EllapsedAtLastReceived { get; internal set; }
        public GamerCollection<NetworkGamer> Gamers { get; internal set; }

        private NetworkMachine(NetworkSession session, int id)
        {
            this.Id = id;
            this.Session = session;
        }

        /// <summary>
        /// Each gamer's Machine is set to the new machine, so gamers read from a packet can reach
        /// their owner.
        /// </summary>
        internal static NetworkMachine CreateRemoteNetworkMachine(NetworkSession session, int id, int falconPeerId, List<IPEndPoint> ips, List<NetworkGamer> remoteGamers)
        {
            NetworkMachine machine = new NetworkMachine(session, id);
            machine.IPEndPoints = ips;
            machine.isLocal = false;
            machine.FalconPeerId = falconPeerId;
            machine.Gamers = new GamerCollection<NetworkGamer>(remoteGamers);

            foreach (NetworkGamer gamer in machine.Gamers)
                gamer.Machine = machine;

            return machine;
        }

        internal static NetworkMachine CreateLocalNetworkMachine(NetworkSession session, int id)
        {
            NetworkMachine machine = new NetworkMachine(session, id);
            machine.IPEndPoints = NetworkSession.FalconPeer.GetLocalIPEndPoints();
            machine.isLocal = true;
            machine.FalconPeerId = -1; //Local machine. No peer id associated.

            machine.Gamers = new GamerCollection<NetworkGamer>();

            return machine;
        }

        /// <summary>
        /// Only the session host may drop a remote machine; a local machine or a non-host caller
        /// gets InvalidOperationException.
        /// </summary>
        public void RemoveFromSession()
        {
            if (isLocal)
                throw new InvalidOperationException("This local NetworkMachine cannot be removed from the session.");

            if (!Session.IsHost)
                throw new InvalidOperationException("This method can only be called by the session host.");

            // Peers are told of the drop before the machine is removed locally.
            Session.SendDropMachine(this.Id);
            Session.DropMachine(this.Id);
        }

        internal void WriteToPacket(Packet packet, PlatformUserType requestorUserType)
        {
            // The id is cast to 16 bits and each count to one byte to match the widths
            // ReadFromPacket reads.
            packet.WriteUInt16((ushort)this.Id);
            packet.WriteByte((byte)IPEndPoints.Count);
            foreach (IPEndPoint ipEndPoint in IPEndPoints)
                packet.WriteIPEndPoint(ipEndPoint);

            packet.WriteByte((byte)Gamers.Count);
            foreach (NetworkGamer gamer in Gamers)
                gamer.WriteToPacket(packet, requestorUserType);
        }

        /// <summary>
        /// Join overload: there is no Falcon peer yet, so the peer id is -1, and the time the join
        /// started is kept on the machine.
        /// </summary>
        internal static NetworkMachine ReadFromPacket(Packet packet, NetworkSession session, TimeSpan ellapsedAtStartJoin, PlatformUserType platformUserType)
        {
            NetworkMachine machine = NetworkMachine.ReadFromPacket(packet, session, -1, platformUserType);
            machine.EllapsedAtStartPendingFalconJoin = ellapsedAtStartJoin;
            return machine;
        }

        /// <summary>
        /// Reads fields in the order WriteToPacket writes them; for example, with 2 endpoints and 1
        /// gamer it reads a ushort id, byte 2, two endpoints, byte 1, then one gamer.
        /// </summary>
        internal static NetworkMachine ReadFromPacket(Packet packet, NetworkSession session, int falconPeerId, PlatformUserType hostUserType)
        {
            int id = packet.ReadUInt16();
            int numberOfIps = packet.ReadByte();
            List<IPEndPoint> ips = new List<IPEndPoint>(numberOfIps);
            for (int i = 0; i < numberOfIps; i++)
                ips.Add(packet.ReadIPEndPoint());

            int numberOfGamers = (int)packet.ReadByte();
            List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
            for (int i = 0; i < numberOfGamers; i++)
                remoteGamers.Add(NetworkGamer.ReadFromPacket(packet, session, hostUserType));

            // The result is always a remote machine, even when the packet describes the sender's
            // own machine.
            return NetworkMachine.CreateRemoteNetworkMachine(session, id, falconPeerId, ips, remoteGamers);
        }
    }
}
