/*
 * Signed-in gamer collection that returns the first gamer in enumeration order who is not a guest,
 * or null when it is empty or holds only guests.
 */
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class SignedInGamerCollection : GamerCollection<SignedInGamer>
    {
        internal SignedInGamer FirstNonGuestSignedInGamer
        {
            get
            {
                foreach (SignedInGamer g in this)
                {
                    if (!g.IsGuest)
                        return g;
                }
                return null;
            }
        }
    }
}
