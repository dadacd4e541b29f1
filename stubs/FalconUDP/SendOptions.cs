// Stand-in for the FalconUDP library's SendOptions, written from its callers in the game's network layer.
using System;

namespace FalconUDP
{
    /// <summary>
    /// How a packet is delivered. Reliable packets are resent until the remote peer acknowledges
    /// them; in-order packets are handed over in the order they were sent (unreliable in-order ones
    /// that arrive late are dropped); None is fire and forget.
    /// </summary>
    [Flags]
    public enum SendOptions : byte
    {
        None = 0,
        Reliable = 1,
        InOrder = 2,
        ReliableInOrder = Reliable | InOrder,
        /// <summary>Delivered whatever it takes: reliable and in order.</summary>
        AllCostDelivery = Reliable | InOrder,
        /// <summary>Marks traffic between game peers (as opposed to the server); it travels like the options it is combined with.</summary>
        IsPeerToPeer = 4,
    }
}
