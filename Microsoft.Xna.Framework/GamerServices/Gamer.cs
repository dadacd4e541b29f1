namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// A gamer as the game sees it: a signed-in gamer on this machine or a gamer in a network
    /// session. The static list holds the gamers signed in on this machine.
    /// </summary>
    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        /// <summary>
        /// The gamers signed in on this machine, in the order they signed in.
        /// </summary>
        public static SignedInGamerCollection SignedInGamers { get { return signedInGamers; } }

        public string Gamertag { get; internal set; }
        public string DisplayName { get; internal set; }

        /// <summary>
        /// The game's data blob for this gamer (its profile).
        /// </summary>
        public byte[] GamerData { get; set; }

        /// <summary>
        /// Arbitrary data attached by the game
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// The number of signed-in gamers that were not signed in hidden.
        /// </summary>
        public static int GetNonHiddenCount()
        {
            int count = 0;
            foreach (SignedInGamer gamer in signedInGamers)
            {
                if (!gamer.IsHidden)
                    count++;
            }
            return count;
        }

        public override string ToString()
        {
            return Gamertag;
        }
    }
}
