using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Represents a gamer in a networking session using the local computer.
    /// </summary>
    public sealed class LocalNetworkGamer : NetworkGamer
    {
        /// <summary>
        /// Gets whether there is data available to be read in the LocalNetworkGamer queue.
        /// </summary>
        public bool IsDataAvailable { get { return this.receivedPackets.Count > 0; } }

        /// <summary>
        /// Packets are stored together with their sender and handed out in arrival order, one per
        /// ReceiveData call.
        /// </summary>
        private Queue<KeyValuePair<Packet, NetworkGamer>> receivedPackets;

        internal LocalNetworkGamer(NetworkSession session, SignedInGamer signedInGamer, int id, bool isHost)
            :base(session, id, signedInGamer.Gamertag, isHost, true, signedInGamer.GamerData)
        {
            this.SignedInGamer = signedInGamer;
            this.receivedPackets = new Queue<KeyValuePair<Packet, NetworkGamer>>();
        }

        /// <summary>
        /// Gets the signed-in gamer that corresponds with this local network session gamer.
        /// </summary>
        public SignedInGamer SignedInGamer { get; private set; }

        /// <summary>
        /// Chat is sent as Reliable, and any unlisted option is sent with no delivery guarantee.
        /// </summary>
        private static SendOptions GetSendOptionsFromSendDataOptions(SendDataOptions opts)
        {
            switch (opts)
            {
                case SendDataOptions.InOrder:
                    return SendOptions.InOrder;
                case SendDataOptions.ReliableInOrder:
                    return SendOptions.ReliableInOrder;
                case SendDataOptions.Chat:
                case SendDataOptions.Reliable:
                    return SendOptions.Reliable;
                default:
                    return SendOptions.None;
            }
        }

        internal void AddReceivedPacket(Packet packet, NetworkGamer sender)
        {
            receivedPackets.Enqueue(new KeyValuePair<Packet,NetworkGamer>(packet, sender));
        }

        /// <summary>
        /// Used to add packets from a local source to received packets
        /// </summary>
        internal void AddLocalPacket(Packet packet, LocalNetworkGamer sender)
        {
            // A local packet is a clone of the outgoing packet, which still carries its routing
            // header. Reading the header byte and both 16-bit ids here moves the position past
            // them, as already happens for packets from the network.
            packet.ReadByte(); // The Head Bytes
            packet.ReadUInt16(); // The From Id (shortened to 16 bits)
            packet.ReadUInt16(); // The To Id (shortened to 16 bits)

            this.receivedPackets.Enqueue(new KeyValuePair<Packet, NetworkGamer>(packet, sender));
        }

        /// <summary>
        /// Gets incoming data bound for this local gamer, if any is available. The NetworkGamer in 
        /// the list of all gamers within a network session is filled with network data.
        /// </summary>
        /// <param name="data">Object to hold incoming data. This is the only data
        /// available until the next call to GetData for this gamer.</param>
        /// <param name="sender">The gamer who sent the data.</param>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            // An empty queue leaves data untouched and returns 0 with a null sender.
            if (receivedPackets.Count == 0)
            {
                sender = null;
                return 0;
            }

            var packetAndSender = this.receivedPackets.Dequeue();

            // The packet from the previous call goes back to the pool here, which is why only the
            // most recent packet is readable.
            if (data.Packet != null) NetworkSession.FalconPeer.ReturnPacketToPool(data.Packet);
            data.Packet = packetAndSender.Key;
            sender = packetAndSender.Value;
            // The byte count is taken from the current read position, so any header already
            // skipped is not counted.
            return data.Packet.BytesRemaining;
        }

        /// <summary>
        /// Sends data to all remote gamers in the networking session using the specified 
        /// delivery protocol.
        /// </summary>
        /// <param name="data">The data to send to all the gamers in the session. 
        /// The maximum size for this data is 512 bytes.</param>
        /// <param name="options">Specify Reliable, Guaranteed, or Chat, 
        /// to tell the networking session what protocol to use
        /// for delivering the data.</param>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            // Nothing is written when the writer is empty, and the writer is not reset in that
            // case.
            if (data.Packet.BytesWritten == 0) return;

            // A recipient id of ushort.MaxValue means all gamers. Ids are cut to 16 bits on the
            // wire.
            data.WriteGamerIdToAndFrom(ushort.MaxValue, (ushort)this.Id);

            // With no remote gamers nothing is sent, but the packet is still returned to the pool
            // and the writer reset below.
            if (this.Session.RemoteGamers.Count > 0)
            {
                foreach (var machine in this.Session.RemoteMachines)
                {
                    var falconSoendOptions = GetSendOptionsFromSendDataOptions(options);
                    NetworkSession.FalconPeer.EnqueueSendTo(machine.FalconPeerId, falconSoendOptions, data.Packet);
                    if ((falconSoendOptions & SendOptions.Reliable) == SendOptions.Reliable)
                    {
                        // The time of the last reliable send is recorded for each machine.
                        machine.EllasedAtLastReliableSend = NetworkSession.FalconPeer.GetEllapsedSinceStarted();
                    }
                }
            }

            // The packet is pooled again right after it is queued, and the writer is reset for its
            // next use.
            NetworkSession.FalconPeer.ReturnPacketToPool(data.Packet);
            data.Init();
        }

        /// <summary>
        /// Sends data to one remote gamer in the networking session using the specified 
        /// delivery protocol.
        /// </summary>
        /// <param name="data">The data to send to the remote gamer. The maximum size for this 
        /// data is 512 bytes.</param>
        /// <param name="options">Specify Reliable, Guaranteed, or Chat, 
        /// to tell the networking session what protocol to use
        /// for delivering the data.</param>
        /// <param name="recipient">The network gamer who should receive the data.</param>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            if (data.Packet.BytesWritten == 0) return;
            // A recipient that is not in the session is dropped silently, and the writer is not
            // reset in that case.
            if (recipient == null) throw new ArgumentNullException("recipient");
            if (!this.Session.AllGamers.Contains(recipient)) return;

            if (recipient.IsLocal)
            {
                // A local recipient gets its own pooled copy, because the original packet goes
                // back to the pool below.
                var localPacket = NetworkSession.FalconPeer.BorrowPacketFromPool();
                Packet.Clone(data.Packet, localPacket, resetPosition: true);
                ((LocalNetworkGamer)recipient).AddLocalPacket(localPacket, this);
            }
            else
            {
                data.WriteGamerIdToAndFrom((ushort)recipient.Id, (ushort)this.Id);

                var falconSendOptions = GetSendOptionsFromSendDataOptions(options);
                NetworkSession.FalconPeer.EnqueueSendTo(recipient.FalconPeerId, falconSendOptions, data.Packet);
                if ((falconSendOptions & SendOptions.Reliable) == SendOptions.Reliable)
                {
                    recipient.Machine.EllasedAtLastReliableSend = NetworkSession.FalconPeer.GetEllapsedSinceStarted();
                }
            }

            NetworkSession.FalconPeer.ReturnPacketToPool(data.Packet);
            data.Init();
        }
    }
}
