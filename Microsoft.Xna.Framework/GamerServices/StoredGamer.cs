using System.Linq;
using Microsoft.Xna.Framework;
using Velrovia.IO;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class StoredGamer
    {
        public int GamerId { get; private set; }
        public string Gamertag { get; internal set; }
        internal int Options;
        public byte[] Data { get; set; }

        /// <summary>
        /// Arbitrary data attached by the game
        /// </summary>
        public object Tag { get; set; }
        /// <summary>
        /// If a ghost gamer, ie player in game but made up from cached data
        /// </summary>
        public bool IsOfflineGamer { get; internal set; }

        /// <summary>
        /// The data array is stored by reference, so later changes to the caller's array show
        /// through Data.
        /// </summary>
        public StoredGamer(int gamerId, string gamertag, byte[] data)
        {
            GamerId = gamerId;
            Gamertag = gamertag;
            Data = data;
        }
    }
}
