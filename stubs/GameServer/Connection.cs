// Stand-in for the game's server: one game client joined to the server's FalconUDP peer.
using System.Collections.Generic;
using System.Net;
using Microsoft.Xna.Framework.Net;

namespace GameServer
{
    public class Connection
    {
        public int PeerId;
        /// <summary>The client's endpoint as the server sees it (its public endpoint).</summary>
        public IPEndPoint EndPoint;
        /// <summary>Heroes logged on through this client.</summary>
        public readonly List<int> GamerIds = new List<int>();
        /// <summary>The game version the client last sent (logon, game list, publish); null until then.</summary>
        public ushort? GameVersion;
        public PlatformUserType Platform;
        public bool IsChatSubscriber;
    }
}
