// Stand-in for the FalconUDP library: the kinds of datagram this stand-in puts on the wire (first byte).
namespace FalconUDP
{
    internal enum DatagramType : byte
    {
        JoinRequest = 1,    // sender guid, join pass, user data
        JoinAccept,         // sender guid
        JoinRefuse,         // reason
        Data,               // channel, sequence, payload
        Ack,                // channel, sequence
        KeepAlive,
        Ping,               // to-peer flag, sender time stamp
        Pong,               // echoed flag and time stamp
        DiscoveryRequest,   // sender guid, has-token flag, token
        DiscoveryReply,     // sender guid
        PunchThrough,       // token
        PunchThroughReply,  // token
        Bye,
    }
}
