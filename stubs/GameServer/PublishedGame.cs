// Stand-in for the game's server: an internet game a host published, as listed to finders.
using Microsoft.Xna.Framework.Net;

namespace GameServer
{
    internal class PublishedGame
    {
        /// <summary>The listing sent in game lists (its HostPeerId is the host's connection).</summary>
        public GameMessage Listing;
        public string Password;
    }
}
