// Stand-in for the game's server: a hero (gamer account) as the server keeps it in its data file.
using Microsoft.Xna.Framework.Net;

namespace GameServer
{
    public class Hero
    {
        public int Id { get; set; }
        public string Gamertag { get; set; }
        public string Email { get; set; }
        /// <summary>The 48-byte SHA-384 password hash the client sent when the hero was created.</summary>
        public byte[] Code { get; set; }
        public PlatformUserType PlatformUserType { get; set; }
        public ulong PlatformUserId { get; set; }
        /// <summary>The game's profile bytes, returned at each logon.</summary>
        public byte[] GamerData { get; set; }
        /// <summary>Ranking points: the sum of the match scores posted for this hero.</summary>
        public int Points { get; set; }
        public int RankedGames { get; set; }
    }
}
