/*
 * Declares a sign-in callback over a list of stored gamers, plus the combinable sign-in option
 * flags and the sign-in result codes.
 */
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public delegate void ShowSignInFunc(System.Collections.Generic.List<StoredGamer> gamers);

    [Flags]
    public enum SignInOptions
    {
        None = 0,
        OnlineSignIn = 1,
        Hidden = 128,
    }

    public enum SignInResult
    {
        Failed = 0,
        SignedInLocally = 1,
        SignedInOnline = 2,
        Cancelled = 3,
    }
}
