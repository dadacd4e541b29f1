using System;
using Microsoft.Xna.Framework.Net;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// A gamer signed in on this machine, or one read from the local gamer cache. Guests have a
    /// negative id and are never stored.
    /// </summary>
    public class SignedInGamer : Gamer
    {
        bool isSignedInToLive;

        /// <summary>
        /// Raised after a gamer is added to SignedInGamers.
        /// </summary>
        public static event EventHandler<SignedInEventArgs> SignedIn;

        /// <summary>
        /// Raised after a gamer is removed from SignedInGamers.
        /// </summary>
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        public int Id { get; internal set; }
        public string Email { get; internal set; }

        /// <summary>
        /// The password hash sent to the server at logon; written to the cache only when
        /// SavePassword is set.
        /// </summary>
        internal byte[] Code { get; set; }

        public bool SavePassword { get; internal set; }
        public bool SignInAutomatically { get; internal set; }
        public bool IsGuest { get; internal set; }
        public SignInOptions SignInOptions { get; internal set; }

        /// <summary>
        /// Signed in hidden: the gamer takes no visible slot in a session.
        /// </summary>
        public bool IsHidden
        {
            get { return (SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden; }
        }

        /// <summary>
        /// Always false while Guide.SimulateOffline is set.
        /// </summary>
        public bool IsSignedInToLive
        {
            get { return isSignedInToLive && !Guide.SimulateOffline; }
            internal set { isSignedInToLive = value; }
        }

        /// <summary>
        /// Whether any signed-in gamer is signed in to the server.
        /// </summary>
        public static bool IsAnyGamerSignedInToLive
        {
            get
            {
                foreach (SignedInGamer gamer in SignedInGamers)
                {
                    if (gamer.IsSignedInToLive)
                        return true;
                }
                return false;
            }
        }

        internal static void AddSignedInGamer(SignedInGamer gamer)
        {
            SignedInGamers.AddGamer(gamer);
            if (SignedIn != null)
                SignedIn(null, new SignedInEventArgs(gamer));
        }

        /// <summary>
        /// Takes the gamer off SignedInGamers. The server is told of the logout unless the
        /// connection to it was lost.
        /// </summary>
        internal static void RemoveSignedInGamer(SignedInGamer gamer, bool connectionLost)
        {
            if (!connectionLost && gamer.IsSignedInToLive && !gamer.IsGuest && NetworkSession.IsConnectedToServer)
                NetworkSession.SendLogoutMessage(gamer.Id);
            SignedInGamers.RemoveGamer(gamer);
            if (SignedOut != null)
                SignedOut(null, new SignedOutEventArgs(gamer));
        }

        /// <summary>
        /// Removes the gamer from the local gamer cache; false if it was not there or could not be
        /// written.
        /// </summary>
        public static bool DeleteGamerFromLocalStore(int gamerId)
        {
            return GamersLocalStorage.TryDeleteStoredGamer(gamerId);
        }
    }
}
