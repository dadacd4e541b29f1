using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using System.Security.Cryptography;

using Velrovia.IO;
using Microsoft.Xna.Framework.Resources;

namespace Microsoft.Xna.Framework.GamerServices
{
    #region Exceptions

    public class NetworkException : Exception
    {

        public NetworkException()
        { }
        public NetworkException(string msg) : base(msg)
        {
        }
        public NetworkException(string msg, Exception innerException) : base(msg, innerException)
        {
        }
    }

    public class GuideAlreadyVisibleException : Exception
    {
        public GuideAlreadyVisibleException()
            : base("The function cannot be completed at this time: the Guide UI is already active. Wait until Guide.IsVisible is false before issuing this call.")
        {
        }
    }
    #endregion

    #region Event Args


    /// <summary>
    /// Provides data for the SignedIn event.
    /// </summary>
    public class SignedInEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; private set; }
        public SignedInEventArgs(SignedInGamer gamer)
        {
            this.Gamer = gamer;
        }
    }
    /// <summary>
    /// Provides data for the Signout event.
    /// </summary>
    public class SignedOutEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; private set; }
        public SignedOutEventArgs(SignedInGamer gamer)
        {
            this.Gamer = gamer;
        }
    }
    #endregion

    /// <summary>
    /// Static entry point for sign-in and profile calls. Initialise must run once before the
    /// sign-in screen is used.
    /// </summary>
    public static class Guide
    {
        static bool isInitialised = false;
        static SignInScreen signInScreen;
        internal static GameWindow Window { get; private set; }
        static bool isExiting = false;
        internal static bool IsExiting { get { return isExiting; } }
        /// <summary>
        /// A single slot. Starting another sign-in or retrieve replaces the callback of one still
        /// pending.
        /// </summary>
        static Action<SignInResult, string> signInCallback;
        static readonly StringBuilder stringBuilder = new StringBuilder(1024);
        internal static Game Game { get; private set; }
        /// <summary>
        /// Counts down and is never reset, so guests get -1, -2 and so on. A negative id is what
        /// marks a guest.
        /// </summary>
        static int guestGamerId = 0;

        #region Public Functions

        /// <summary>
        /// Gets or sets whether the screen saver is enabled.
        /// </summary>
        public static bool IsScreenSaverEnabled
        {
            get;
            set;
        }


        /// <summary>
        /// Gets whether the game is in trial mode.
        /// </summary>
        public static bool IsTrialMode
        {
            get
            {
                return SimulateTrialMode;
            }
        }

        /// <summary>
        /// Get whether the Guide UI is currently visible.
        /// </summary>
        public static bool IsVisible
        {
            get
            {
                return signInScreen != null && signInScreen.Visible;
            }
        }

        /// <summary>
        /// When set to true, all calls to to Guide.IsTrialMode will return true.
        /// Use this property to test your game’s responsiveness to the IsTrialMode property.
        /// </summary>
        public static bool SimulateTrialMode
        {
            get;
            set;
        }

        /// <summary>
        /// When set to true, all calls to gamer.IsSignedInToLive will return false.
        /// Use this property to test your game’s responsiveness to the relevant gamer’s IsSignedInToLive property.
        /// </summary>
        public static bool SimulateOffline
        {
            get;
            set;
        }

        public static bool IsBusy
        {
            get;
            internal set;
        }
        /// <summary>
        /// Passes a notification to the hooked up UI
        /// </summary>
        public static void Notify(NotificationPosition pos, string txt)
        {
            // Once the game raises Exiting, notifications and messages are dropped instead of
            // reaching the UI hooks.
            if (isExiting)
                return;

            if (notifyDelegate != null)
                notifyDelegate(pos, txt);
        }

        internal static void ShowMessage(MessageBoxIcon icon, string caption, string msg)
        {
            if (isExiting)
                return;

            if (messageDelegate != null)
                messageDelegate(icon, caption, msg);
        }

        #endregion

        /// <summary>
        /// May run only once. It adds the sign-in screen as a hidden, disabled component and
        /// watches for Exiting.
        /// </summary>
        internal static void Initialise(Game game)
        {
            if (isInitialised)
                throw new InvalidOperationException("already initalized");

            signInScreen = new SignInScreen(game);
            signInScreen.Visible = false;
            signInScreen.Enabled = false;
            game.Components.Add(signInScreen);
            game.Exiting += OnGameExiting;
            Game = game;
            Window = game.Window;
            isInitialised = true;
        }

        private static void OnGameExiting(object sender, EventArgs e)
        {
            isExiting = true;
        }

        private static void CheckInitialised()
        {
            if (!isInitialised)
                throw new InvalidOperationException("The Gamer Services functionality must be initialized before you call this method.");
        }

        internal static readonly string GuestGamerTag = "Guest";

        /// <summary>
        /// Allow ui hooks
        /// </summary>
        public static void HookUpUICallbacks(NotifyDelegate notificationCallback, MessageDelegate messageCallback, ShowSignInFunc showSignInFunc)
        {
            notifyDelegate = notificationCallback;
            messageDelegate = messageCallback;
            ShowSignInFuncDelegate = showSignInFunc;
        }



        /// <summary>
        /// Open sign in UI for one user. This can only be called for one user at a time.
        /// </summary>
        /// <param name="paneCount">Must be 1.  Two player support not available.</param>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            // Before Initialise, signInScreen is null and IsVisible is false, so CheckInitialised
            // is what throws.
            if (paneCount != 1)
                throw new ArgumentException("paneCount can only be 1");
            if (IsVisible)
                throw new GuideAlreadyVisibleException();

            CheckInitialised();

            signInScreen.Start();
        }

        /// <summary>
        /// Signs out the gamer, turning off automatic sign in for them if it was on.
        /// </summary>
        /// <param name="gamer">The gamer to sign out.</param>
        public static void SignOut(SignedInGamer gamer)
        {           
            // The stored record is rewritten only to clear the auto sign-in flag. Otherwise the
            // disk is left untouched.
            if (gamer.SignInAutomatically)
            {
                gamer.SignInAutomatically = false;
                GamersLocalStorage.TryAddOrUpdateStoredGamer(gamer);
            }
            SignedInGamer.RemoveSignedInGamer(gamer, false);
        }

        /// <summary>
        /// Updates the guide object.
        /// </summary>
        /// <param name="gt"></param>
        public static void Update(GameTime gt)
        {
        }

        internal static int GetNextGuestGamerId()
        {
            return --guestGamerId;
        }
        internal static bool GetIsGuestGamerId(int gamerId)
        {
            return gamerId < 0;
        }
        public static bool GetIsGuestGamertag(string gamertag)
        {
            // The comparison is ordinal and case-sensitive, so "guest" is not treated as the guest
            // tag.
            return String.CompareOrdinal(gamertag, GuestGamerTag) == 0;
        }

        static NotifyDelegate notifyDelegate;
        static MessageDelegate messageDelegate;
        internal static ShowSignInFunc ShowSignInFuncDelegate;

        /// <summary>
        /// Completes the sign-in of signInScreen.GamerSigningIn. There are three outcomes: signed
        /// in online, signed in locally when the server was unreachable, or failed.
        /// </summary>
        private static void ProcessSignInReturnValues(NetOperationResult<SignInReturnValues> result)
        {
            if (result.Success)
            {
                signInScreen.GamerSigningIn.IsSignedInToLive = result.ReturnValue.IsAllowedToPlayOnline;
                signInScreen.GamerSigningIn.GamerData = result.ReturnValue.GamerData;
                signInScreen.GamerSigningIn.Email = result.ReturnValue.Email;
                SignedInGamer.AddSignedInGamer(signInScreen.GamerSigningIn);
                // Only the online branch clears GamerSigningIn. The unreachable-server branch
                // below leaves it set.
                signInScreen.GamerSigningIn = null;
                if (signInCallback != null)
                    signInCallback(SignInResult.SignedInOnline, null);
            }
            else if (result.ReturnValue != null && result.ReturnValue.FailedToConnectToServer) // Failed to connect to the server.
            {
                // Notify the user
                Guide.Notify(NotificationPosition.BottomCenter, Strings.GuideMessage_FailedToConnect);
                // Let them sign in anyway
                signInScreen.GamerSigningIn.IsSignedInToLive = false;
                // GamerData and Email are not updated in this branch because no server reply was
                // received.
                SignedInGamer.AddSignedInGamer(signInScreen.GamerSigningIn);
                if (signInCallback != null)
                    signInCallback(SignInResult.SignedInLocally, null);
            }
            else
            {
                // The same server message is shown to the user and passed to the callback.
                ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_FailedToSignIn, result.NonSuccessMessage);
                if (signInCallback != null)
                    signInCallback(SignInResult.Failed, result.NonSuccessMessage);
            }
        }


        /// <summary>
        /// Signs in a gamer.
        /// </summary>
        /// <param name="gamer">The gamer to sign in.</param>
        /// <param name="platform">The gamer's platform type.</param>
        /// <param name="pass">The gamer’s password.</param>
        /// <param name="callback">An optional method to call when the sign in operation is complete.</param>
        public static void SignInGamer(StoredGamer gamer, PlatformUserType platform, string pass, string langCode, Action<SignInResult, string> callback = null, SignInOptions options = SignInOptions.None)
        {
            if (!signInScreen.Visible)
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");

            signInCallback = callback;

            // Guests skip the server. Each gets a new negative id and is online only if some gamer
            // is already signed in to live. The callback runs before this method returns.
            if (GetIsGuestGamertag(gamer.Gamertag))
            {
                SignedInGamer guestGamer = new SignedInGamer();
                guestGamer.Id = GetNextGuestGamerId();
                guestGamer.IsGuest = true;
                guestGamer.Gamertag = GuestGamerTag;
                guestGamer.DisplayName = GuestGamerTag;
                guestGamer.IsSignedInToLive = Microsoft.Xna.Framework.GamerServices.SignedInGamer.IsAnyGamerSignedInToLive;
                SignedInGamer.AddSignedInGamer(guestGamer);

                if (callback != null)
                    callback(guestGamer.IsSignedInToLive ? SignInResult.SignedInOnline : SignInResult.SignedInLocally, null);
                return;
            }

            StringBuilder sb = Logger.AcquireStringBuilder().Append("Gamer: ").Append(gamer.Gamertag);
            Logger.Log(LogCategory.Info, "Guide.SignInGamer()", sb);

            signInScreen.SignInAsync(gamer, platform, pass, langCode, options, results => ProcessSignInReturnValues(results), false);
        }

        /// <summary>
        /// Modify an existing gamer. Gamertag must be unique.
        /// </summary>
        /// <param name="gamerId">Id of gamer to modify.</param>
        /// <param name="gamertagNew">New gamertag. If blank, will keep existing</param>
        /// <param name="email">Email to use for gamer. If blank, will keep existing</param>
        /// <param name="callback">Function to call when operation complete</param>
        public static void EditGamer(int gamerId, string gamertagNew, string email, Action<bool, string> callback)
        {
            // Goes straight to the network. It needs no visible sign-in screen and does not change
            // the local cache.
            NetworkSession.SendEditGamer(gamerId, gamertagNew, email, callback);
        }

        static SignedInGamer CreateSignedInGamer(int gamerId, string gamertag, string email, bool savePassword, bool signInAutomatically, byte[] code, PlatformUserType userType, ulong platformUserId, byte[] gamerData)
        {
            return new SignedInGamer()
            {
                Id = gamerId,
                DisplayName = gamertag,
                Gamertag = gamertag,
                Email = email,
                Code = code,
                SavePassword = savePassword,
                SignInAutomatically = signInAutomatically,
                GamerData = gamerData
            };
        }


        /// <summary>
        /// Create a new gamer.
        /// </summary>
        /// <param name="gamertag">Gamertag of new gamer (must be unique)</param>
        /// <param name="email">Email to associate with gamer (optional)</param>
        /// <param name="pass">Password for gamer (optional)</param>
        /// <param name="savePassword">save password to disk</param>
        /// <param name="signInAutomatically">Sign in automatically when open sign in ui</param>
        /// <param name="userType">The gamer's platform type.</param>
        /// <param name="platformUserId">The platform user id of the gamer</param>
        /// <param name="gamerData">The data blob to store in the profle</param>
        /// <param name="callback">Function to call when operation complete</param>
        public static void CreateGamer(string gamertag, string email, string pass, bool savePassword, bool signInAutomatically, PlatformUserType userType, ulong platformUserId, byte[] gamerData, Action<StoredGamer, string> callback)
        {
            if (!signInScreen.Visible)
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");

            int gamerId = 0;

            signInScreen.CreateNewGamerAsync(gamertag, email, pass, savePassword, signInAutomatically, userType, platformUserId, gamerData, results =>
            {
                if (!results.Success)
                {
                    ShowMessage(MessageBoxIcon.Error, Strings.FailedToCreate, results.NonSuccessMessage);
                    if (callback != null)
                        callback(null, results.NonSuccessMessage);
                    return;
                }
                // Now add this to the list of local gamers
                gamerId = results.ReturnValue.GamerId;
                // Code comes from the server result, not from the password passed in.
                SignedInGamer newLocalGamer = CreateSignedInGamer(gamerId, gamertag, email, savePassword, signInAutomatically, results.ReturnValue.Code, userType, platformUserId, gamerData);
                // The new gamer is saved to disk and also added to the screen's list so it shows
                // without a reload.
                GamersLocalStorage.TryAddOrUpdateStoredGamer(newLocalGamer);
                signInScreen.LocallyStoredGamers.Add(newLocalGamer);

                // Allow the game to sign it in now, or do something else
                if (callback != null)
                    callback(new StoredGamer(results.ReturnValue.GamerId, gamertag, gamerData), results.NonSuccessMessage);

            });
        }

        /// <summary>
        /// Retreive a gamer's profile. 
        /// </summary>
        /// <param name="gamertag">The gamer's gamertag.</param>
        /// <param name="email">The gamer’s email address.</param>
        /// <param name="pass">The gamer’s password.</param>
        /// <param name="requestProfileCallback">Method to call with the result of the profile request.</param>
        /// <param name="onSuccessSignInCallback">Method to call when the gamer has been signed in following the retrieve request.</param>
        public static void RetrieveProfile(string gamertag, string email, string pass, string langCode, Action<RequestProfileResult, string> requestProfileCallback, Action<SignInResult, string> onSuccessSignInCallback)
        {
            if (!signInScreen.Visible)
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");

            // Replaces any sign-in callback still pending.
            signInCallback = onSuccessSignInCallback;

            signInScreen.RetrieveProfileAsync(gamertag, email, pass, langCode, new NetOperationCallback<RetriveProfileReturnValues>(result =>
            {
                if (!result.Success)
                {
                    // requestProfileCallback is called without a null check, so it must be
                    // supplied.
                    requestProfileCallback(RequestProfileResult.OtherFailure, result.NonSuccessMessage);
                    return;
                }
                requestProfileCallback(result.ReturnValue.RequestProfileResult, null);
                // A sign-in happens only when the server returned sign-in values, and it then goes
                // through the same three-way handling.
                if (result.ReturnValue.SignReturnValues != null)
                {
                    ProcessSignInReturnValues(new NetOperationResult<SignInReturnValues>(result.Success, result.NonSuccessMessage, result.ReturnValue.SignReturnValues));
                }
            }));
        }

        public static void StopSignIn()
        {
            if (signInScreen.Enabled)
                signInScreen.Stop(false);
        }

        public static bool PersistGamers()
        {
            // The bulk update makes the loop write the file once instead of once per gamer. The
            // first update reads from disk, and the later ones edit the pending list.
            GamersLocalStorage.BeginBulkUpdate();
            foreach (var gamer in Gamer.SignedInGamers)
            {
                // Guests must be skipped because TryAddOrUpdateStoredGamer throws for them.
                if (!gamer.IsGuest)
                {
                    // Store it
                    GamersLocalStorage.TryAddOrUpdateStoredGamer(gamer);
                }
            }
            // Only the final write's result is returned. The result of each single update is
            // ignored.
            return GamersLocalStorage.EndBulkUpdate();
        }

        /// <summary>
        /// Reads the gamer data of all locally stored gamers
        /// </summary>
        /// <returns>The list of gamer data</returns>
        public static List<byte[]> ReadGamerData()
        {
            // Get all the gamer data
            List<byte[]> gds = new List<byte[]>();
            List<SignedInGamer> gamers;
            // If the read fails, the result is an empty list. Gamers without data are skipped, so
            // positions do not line up with the stored gamers.
            if (GamersLocalStorage.TryReadGamersFromFile(out gamers))
            {
                foreach (var gamer in gamers)
                {
                    if (gamer.GamerData != null)
                    {
                        gds.Add(gamer.GamerData);
                    }
                }
            }
            return gds;
        }

        public static void TrySignInPlatformUser(PlatformUserType userType, ulong platformUserId, string langCode, Action<LoginPlatformUserResult, string> callback)
        {
            if (!signInScreen.Visible)
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");

            StringBuilder sb = Logger.AcquireStringBuilder().Append("PlatformUserID: ").Append(platformUserId);
            Logger.Log(LogCategory.Info, "Guide.TrySignInPlatformUser()", sb);

            signInScreen.SignInPlatformUserAsync(userType, platformUserId, langCode, new NetOperationCallback<SignInPlatformUserReturnValues>(result =>
                {
                    // The callback runs before success is checked and reads ReturnValue, so
                    // ReturnValue must be set even for failures. The callback must also be
                    // non-null.
                    callback(result.ReturnValue.LoginPlatformUserResult, result.NonSuccessMessage);
                    if (result.Success)
                    {
                        ProcessSignInReturnValues(new NetOperationResult<SignInReturnValues>(true, result.NonSuccessMessage, result.ReturnValue.SignInReturnValues));
                    }
                })
            );
        }
    }
    
}
