/*
 * Runs the sign-in flow: it loads the locally stored gamers, asks the server for any missing gamer
 * ids, and then runs four asynchronous server operations: password sign-in, platform-user sign-in,
 * profile retrieval and gamer creation. Each operation stores its caller's callback in a field,
 * and a non-null field marks that operation as pending. The operation connects to the server first
 * if needed and then sends its request. The matching handler receives either the reply or a
 * failure built after a connect error or by Update's timeout, and it clears the field before
 * invoking the callback, so each callback fires at most once. Start must run before SignInAsync,
 * because SignInAsync searches LocallyStoredGamers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Resources;

namespace Microsoft.Xna.Framework.GamerServices {

    /// <summary>
    /// Result passed to sign-in callbacks; most values are fixed at construction, while
    /// FailedToConnectToServer and GamerData can be set afterwards.
    /// </summary>
    internal class SignInReturnValues {
        public bool FailedToConnectToServer { get; set; }
        public string Gamertag { get; private set; }
        public string Email { get; private set; }
        public byte[] GamerData { get; set; }
        public bool IsAllowedToPlayOnline { get; private set; }
        public string ServerMessage { get; private set; }
        public string LanguageCode { get; private set; }
        internal SignInReturnValues(string gamertag, string email, byte[] gamerData, bool isAllowedToPlayOnline,
            string serverMessage, string langCode) {
            this.Gamertag = gamertag;
            this.Email = email;
            this.GamerData = gamerData;
            this.IsAllowedToPlayOnline = isAllowedToPlayOnline;
            this.ServerMessage = serverMessage;
            this.LanguageCode = langCode;
        }
    }

    /// <summary>
    /// Result of a profile request; SignReturnValues stays null unless the server's logon message
    /// reported success.
    /// </summary>
    internal class RetriveProfileReturnValues {
        public RequestProfileResult RequestProfileResult;
        public SignInReturnValues SignReturnValues;
    }

    /// <summary>
    /// Result of a platform-user sign-in; SignInReturnValues is filled only on full success.
    /// </summary>
    internal class SignInPlatformUserReturnValues {
        public SignInReturnValues SignInReturnValues;
        public LoginPlatformUserResult LoginPlatformUserResult;
    }

    /// <summary>
    /// Result of a gamer creation, copied field by field from the server's CreateGamerResponse.
    /// </summary>
    internal class CreateGamerReturnValues {
        public byte[] Code;
        public int GamerId;
        public bool FailedToConnectToServer;
    }

    internal class SignInScreen : DrawableGameComponent {
        /// <summary>
        /// One limit shared by all four operations; Update fails any pending operation once its own
        /// timer passes 10 seconds.
        /// </summary>
        static readonly TimeSpan signInTimeout = TimeSpan.FromSeconds(10.0f);

        /// <summary>
        /// Hash of a fixed string, used as the Code of gamers built from platform sign-in and
        /// profile replies.
        /// </summary>
        static readonly byte[] testCode = GetPassHash("test");

        /// <summary>
        /// Each operation's timer is reset when it starts and is advanced only while that operation
        /// is pending.
        /// </summary>
        TimeSpan ellapsedSinceSignInStart;
        NetOperationCallback<SignInReturnValues> signInCallback;

        /// <summary>
        /// Pending flag: true from SignInAsync until ProccessSignInResponse or Stop clears the
        /// callback.
        /// </summary>
        bool IsSigningInToServer { get { return signInCallback != null; } }

        TimeSpan ellapsedSinceCreateGamerStart;
        TimeSpan ellapsedSinceRetrieveProfileStart;
        TimeSpan ellapsedSinceSignInPlatformUserStart;

        NetOperationCallback<CreateGamerReturnValues> createGamerCallback;
        NetOperationCallback<RetriveProfileReturnValues> retrieveProfileCallback;
        NetOperationCallback<SignInPlatformUserReturnValues> signInPlatformUserCallback;

        bool IsCreatingNewGamer { get { return createGamerCallback != null; } }

        bool IsRetrievingProfile { get { return retrieveProfileCallback != null; } }

        bool IsSigningInPlatformUser { get { return signInPlatformUserCallback != null; } }

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed screen.
        /// </summary>
        internal static SignInScreen Instance { get; private set; }

        /// <summary>
        /// Filled by Start. After CompleteStart, every stored entry with Id 0 is removed, and then
        /// a guest entry is added with Id 0.
        /// </summary>
        internal List<SignedInGamer> LocallyStoredGamers;
        internal SignedInGamer GamerSigningIn;

        public SignInScreen(Game game)
            : base(game) {
            SignInScreen.Instance = this;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text with SHA-384, which gives a 48-byte array; a null
        /// string makes GetBytes throw.
        /// </summary>
        internal static byte[] GetPassHash(string pass) {
            using (SHA384 sha384 = SHA384.Create()) {
                byte[] passBytes = Encoding.UTF8.GetBytes(pass);
                byte[] hash = sha384.ComputeHash(passBytes);
                return hash;
            }
        }

        #region public methods

        /// <summary>
        /// Ignored when no sign-in is pending, so a late reply after a timeout is dropped. The
        /// callback is taken and its field cleared before the call, so a new SignInAsync started
        /// inside the callback is not wiped out.
        /// </summary>
        internal void ProccessSignInResponse(GamerLogonResponseMessage response, bool failedToConnect = false) {
            if (!this.IsSigningInToServer)
                return;

            SignInReturnValues res = new SignInReturnValues(response.Gamertag, response.Email, response.GamerData,
                response.IsAllowedToPlayOnlineGames, response.Message, response.LanguageCode);
            res.FailedToConnectToServer = failedToConnect;

            if (!string.IsNullOrEmpty(response.Message))
                Guide.Notify(NotificationPosition.BottomCenter, response.Message);

            NetOperationCallback<SignInReturnValues> callback = signInCallback;
            signInCallback = null;
            callback(new NetOperationResult<SignInReturnValues>(response.Success, response.NonSuccessMessage, res));
        }

        /// <summary>
        /// Maps a platform sign-in reply to a result. It succeeds only when Result is Success and
        /// the embedded logon message succeeded, in which case the gamer is added to the list and
        /// to storage. If the logon message succeeded but Result is neither Success nor
        /// UnknownPlatformUser, that Result is passed on as a failure with a null message.
        /// </summary>
        internal void ProcessSignInPlatformUserResponse(LoginPlatformUserResponse response, bool failedToConnect = false) {
            if (!this.IsSigningInPlatformUser)
                return;

            LoginPlatformUserResult loginResult = response.Result;
            string nonSuccessfulMessage = null;
            SignInPlatformUserReturnValues signInPlatformUserReturnValues = new SignInPlatformUserReturnValues();
            // The connect-failure and timeout paths pass a blank Failed response with this flag
            // set, so the user sees the connection message.
            if (failedToConnect) {
                loginResult = LoginPlatformUserResult.Failed;
                nonSuccessfulMessage = Strings.GuideMessage_FailedToConnect;
            }
            else if (response.Result == LoginPlatformUserResult.UnknownPlatformUser) {
                loginResult = response.Result;
                nonSuccessfulMessage = Strings.GuideMessage_FailedToSignIn;
            }
            else if (response.LogonResponseMessage != null) {
                GamerLogonResponseMessage logonMsg = response.LogonResponseMessage;

                if (!logonMsg.Success) {
                    loginResult = LoginPlatformUserResult.Failed;
                    nonSuccessfulMessage = logonMsg.NonSuccessMessage;
                }
                else if (response.Result == LoginPlatformUserResult.Success) {
                    signInPlatformUserReturnValues.SignInReturnValues = new SignInReturnValues(logonMsg.Gamertag,
                        logonMsg.Email,
                        logonMsg.GamerData,
                        logonMsg.IsAllowedToPlayOnlineGames,
                        logonMsg.Message,
                        logonMsg.LanguageCode);

                    // Replaces GamerSigningIn with a gamer built from the server's logon data.
                    GamerSigningIn = new SignedInGamer {
                        Id = logonMsg.GamerId,
                        DisplayName = logonMsg.Gamertag,
                        Gamertag = logonMsg.Gamertag,
                        Email = logonMsg.Email,
                        Code = testCode,
                        SavePassword = true,
                        SignInAutomatically = false,
                        GamerData = response.LogonResponseMessage.GamerData

                    };
                    // Added both to the in-memory list and to persistent storage, so the gamer
                    // appears without reloading.
                    this.LocallyStoredGamers.Add(GamerSigningIn);
                    GamersLocalStorage.TryAddOrUpdateStoredGamer(GamerSigningIn);
                }
            }
            else {
                loginResult = LoginPlatformUserResult.Failed;
                nonSuccessfulMessage = Strings.GuideMessage_FailedToSignIn;
            }

            signInPlatformUserReturnValues.LoginPlatformUserResult = loginResult;
            NetOperationCallback<SignInPlatformUserReturnValues> callback = signInPlatformUserCallback;
            signInPlatformUserCallback = null;
            callback(new NetOperationResult<SignInPlatformUserReturnValues>(loginResult == LoginPlatformUserResult.Success,
                nonSuccessfulMessage,
                signInPlatformUserReturnValues));
        }

        /// <summary>
        /// Throws if the gamer is not in LocallyStoredGamers. When offline or forceOffline is set,
        /// it answers through the callback at once, with FailedToConnectToServer set and the
        /// locally stored GamerData. That path never sets signInCallback, so no timeout applies.
        /// </summary>
        internal void SignInAsync(StoredGamer gamer, PlatformUserType platform, string pass, string langCode, SignInOptions options, NetOperationCallback<SignInReturnValues> callback, bool forceOffline = false) {
            this.GamerSigningIn = LocallyStoredGamers.Find((g => g.Id == gamer.GamerId));
            if (this.GamerSigningIn == null) {
                throw new InvalidOperationException(string.Format("{0} not found", gamer.Gamertag));
            }
            // The hash is computed before the offline check and passed to the overload, which
            // never sees the plain password.
            byte[] hash = GetPassHash(pass);

            //Fail if already offline
            if (Guide.SimulateOffline || !FalconUDP.FalconPeer.GetIsNetworkAvaliable() || forceOffline) {
                SignInReturnValues res = new SignInReturnValues(gamer.Gamertag, string.Empty,
                GamerSigningIn.GamerData, false, null, null);
                res.FailedToConnectToServer = true;
                callback(new
                    NetOperationResult<SignInReturnValues>(false, Strings.NetworkDown, res));
                return;
            }

            this.SignInAsync(gamer.GamerId, platform, hash, langCode, options, callback);
        }

        /// <summary>
        /// Expects GamerSigningIn to be set already, as the other overload does. The callback is
        /// stored first so that the already-signed-in check below can finish through
        /// ProccessSignInResponse, which ignores calls when nothing is pending.
        /// </summary>
        internal void SignInAsync(int gamerId, PlatformUserType platform, byte[] hash, string langCode, SignInOptions options, NetOperationCallback<SignInReturnValues> callback) {
            this.signInCallback = callback;
            this.ellapsedSinceSignInStart = TimeSpan.Zero;

            this.GamerSigningIn.SignInOptions = options;

            //Fail if already signed in
            foreach (SignedInGamer gamer in Gamer.SignedInGamers) {
                if (gamer.Id == gamerId) {
                    this.ProccessSignInResponse(new GamerLogonResponseMessage(NetworkSession.gameVersion) { Success = false, NonSuccessMessage = Strings.AlreadySignedIn });
                    return;
                }
            }

            if (NetworkSession.IsConnectedToServer)
                NetworkSession.SendLogonMessage(gamerId, platform, hash, langCode);
            else {
                NetworkSession.ConnectToServerAsync(result => {
                    // If the operation timed out or was stopped while connecting, the callback is
                    // gone and nothing is sent.
                    if (!this.IsSigningInToServer)
                        return;

                    if (result.Success)
                        NetworkSession.SendLogonMessage(gamerId, platform, hash, langCode);
                    else
                        this.ProccessSignInResponse(new GamerLogonResponseMessage(NetworkSession.gameVersion) { Success = false, NonSuccessMessage = result.NonSuccessMessage }, true);
                });
            }
        }

        /// <summary>
        /// Same connect-then-send pattern as SignInAsync, with its own callback and timer; the
        /// reply arrives through ProcessSignInPlatformUserResponse.
        /// </summary>
        internal void SignInPlatformUserAsync(PlatformUserType userType, ulong platformUserId, string langCode, NetOperationCallback<SignInPlatformUserReturnValues> callback) {
            this.signInPlatformUserCallback = callback;
            this.ellapsedSinceSignInPlatformUserStart = TimeSpan.Zero;

            if (NetworkSession.IsConnectedToServer)
                NetworkSession.SendLoginPlatformUserMessage(userType, platformUserId, langCode);
            else {
                // A failed connect reports Failed with failedToConnect set, so the connection
                // message replaces the server's text.
                NetworkSession.ConnectToServerAsync(result => {
                    if (!this.IsSigningInPlatformUser)
                        return;

                    if (result.Success)
                        NetworkSession.SendLoginPlatformUserMessage(userType, platformUserId, langCode);
                    else
                        this.ProcessSignInPlatformUserResponse(new LoginPlatformUserResponse { Result = LoginPlatformUserResult.Failed }, true);
                });
            }
        }

        /// <summary>
        /// Shared completion for a profile reply, a connect failure and a timeout; the last two
        /// pass a null response, so RequestProfileResult keeps its default. A failed logon message
        /// inside a reply overrides the success argument. On success the gamer is stored as in the
        /// platform path, but without GamerData.
        /// </summary>
        void CallRequestProfileCallback(bool success, string nonSuccessMessage, RequestProfileResponse response) {
            NetOperationCallback<RetriveProfileReturnValues> callback = retrieveProfileCallback;
            retrieveProfileCallback = null;
            RetriveProfileReturnValues returnValues = new RetriveProfileReturnValues();
            if (response != null) {
                returnValues.RequestProfileResult = response.Result;
                if (response.LogonResponseMessage != null) {
                    if (!response.LogonResponseMessage.Success) {
                        success = false;
                        nonSuccessMessage = response.LogonResponseMessage.NonSuccessMessage;
                    }
                    else {
                        GamerLogonResponseMessage logonMessage = response.LogonResponseMessage;
                        returnValues.SignReturnValues = new SignInReturnValues(logonMessage.Gamertag, logonMessage.Email,
                            logonMessage.GamerData, logonMessage.IsAllowedToPlayOnlineGames, logonMessage.Message,
                            logonMessage.LanguageCode);

                        GamerSigningIn = new SignedInGamer {
                            Id = logonMessage.GamerId,
                            DisplayName = logonMessage.Gamertag,
                            Gamertag = logonMessage.Gamertag,
                            Email = logonMessage.Email,
                            Code = testCode,
                            SavePassword = true,
                            SignInAutomatically = false
                        };
                        LocallyStoredGamers.Add(GamerSigningIn);
                        GamersLocalStorage.TryAddOrUpdateStoredGamer(GamerSigningIn);
                    }
                }
            }

            callback(new NetOperationResult<RetriveProfileReturnValues>(success, nonSuccessMessage, returnValues));
        }

        internal void ProcessRequestProfileResponse(RequestProfileResponse response) {
            // As in the other handlers, a reply with no pending callback is dropped.
            if (!this.IsRetrievingProfile)
                return;

            // Success is passed as true; the real outcome comes from the response's logon message.
            this.CallRequestProfileCallback(true, null, response);
        }

        /// <summary>
        /// The password is hashed here. The request goes out at once if connected, or after
        /// connecting; a connect failure finishes with a null response.
        /// </summary>
        internal void RetrieveProfileAsync(string gamertag, string email, string pass, string langCode, NetOperationCallback<RetriveProfileReturnValues> callback) {
            this.retrieveProfileCallback = callback;
            this.ellapsedSinceRetrieveProfileStart = TimeSpan.Zero;

            byte[] hash = GetPassHash(pass);

            if (NetworkSession.IsConnectedToServer)
                NetworkSession.SendRequestProfile(gamertag, email, hash, langCode);
            else {
                NetworkSession.ConnectToServerAsync(result => {
                    if (!this.IsRetrievingProfile)
                        return;
                    if (result.Success)
                        NetworkSession.SendRequestProfile(gamertag, email, hash, langCode);
                    else
                        this.CallRequestProfileCallback(false, result.NonSuccessMessage, null);
                });
            }
        }

        /// <summary>
        /// Dropped when no creation is pending; otherwise it clears the callback and forwards the
        /// server's values unchanged.
        /// </summary>
        internal void ProcessCreateGamerResponse(CreateGamerResponse response) {
            if (!this.IsCreatingNewGamer)
                return;

            NetOperationCallback<CreateGamerReturnValues> callback = createGamerCallback;
            createGamerCallback = null;
            callback(new NetOperationResult<CreateGamerReturnValues>(response.Success, response.NonSuccessMessage, new CreateGamerReturnValues { Code = response.Code, GamerId = response.GamerId, FailedToConnectToServer = response.FailedToConnectToServer }));
        }

        /// <summary>
        /// Same connect-then-send pattern. A connect failure is reported through
        /// ProcessCreateGamerResponse with FailedToConnectToServer set, while a timeout leaves it
        /// false.
        /// </summary>
        internal void CreateNewGamerAsync(string gamertag, string email, string pass, bool savePassword, bool signInAutomatically, PlatformUserType userType, ulong platformUserId, byte[] gamerData, NetOperationCallback<CreateGamerReturnValues> callback) {
            this.createGamerCallback = callback;
            this.ellapsedSinceCreateGamerStart = TimeSpan.Zero;

            byte[] hash = GetPassHash(pass);

            if (NetworkSession.IsConnectedToServer)
                NetworkSession.SendCreateNewGamer(gamertag, email, hash, userType, platformUserId, gamerData);
            else {
                NetworkSession.ConnectToServerAsync(result => {
                    if (!this.IsCreatingNewGamer)
                        return;
                    if (result.Success)
                        NetworkSession.SendCreateNewGamer(gamertag, email, hash, userType, platformUserId, gamerData);
                    else
                        this.ProcessCreateGamerResponse(new CreateGamerResponse { Success = false, NonSuccessMessage = result.NonSuccessMessage, FailedToConnectToServer = true });
                });
            }
        }

        /// <summary>
        /// Clears the sign-in and creation callbacks so that their later replies are dropped.
        /// Disabling the component also stops Update, so no timeout fires while stopped.
        /// </summary>
        internal void Stop(bool selectGamerFormClosed = false) {
            if (signInCallback != null)
                signInCallback = null;
            if (createGamerCallback != null)
                createGamerCallback = null;
            base.Visible = false;
            base.Enabled = false;
        }

        /// <summary>
        /// Loads the stored gamers, and if any lack a server id (Id 0) it resolves them first;
        /// CompleteStart then shows the sign-in choice.
        /// </summary>
        internal void Start() {
            this.Visible = true;
            this.Enabled = true;

            this.ellapsedSinceSignInStart = TimeSpan.Zero;

            // An unreadable or missing file leaves an empty list rather than null.
            if (!GamersLocalStorage.TryReadGamersFromFile(out LocallyStoredGamers)) {
                LocallyStoredGamers = new List<SignedInGamer>();
            }

            GetGamerIdsRequest getGamersIdsRequest = null;

            // All gamers with Id 0 are gathered into one request, by gamertag.
            foreach (SignedInGamer gamer in LocallyStoredGamers) {
                if (gamer.Id == 0) {
                    if (getGamersIdsRequest == null)
                        getGamersIdsRequest = new GetGamerIdsRequest();
                    getGamersIdsRequest.Gamertags.Add(gamer.Gamertag);
                }
            }

            if (getGamersIdsRequest != null) {
                // Guide stays busy until CompleteStart clears the flag.
                Guide.IsBusy = true;
                if (NetworkSession.IsConnectedToServer)
                    NetworkSession.SendGetGamerIdsRequest(getGamersIdsRequest, this.OnGamerIdsResponse);
                else {
                    // A failed connect shows the migration error and calls CompleteStart(false),
                    // which drops the unresolved gamers and shows no sign-in list.
                    NetworkSession.ConnectToServerAsync(result => {
                        if (result.Success)
                            NetworkSession.SendGetGamerIdsRequest(getGamersIdsRequest, this.OnGamerIdsResponse);
                        else {
                            Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_MigrationFailedTitle,
                                Strings.GuideMessage_MigrationFailed + "\n\n" + Strings.GuideMessage_CheckInternetConnection);

                            this.CompleteStart(false);
                        }
                    });
                }
            }
            else
                this.CompleteStart();
        }

        /// <summary>
        /// For each returned gamertag and id pair, it sets the id on stored gamers that still have
        /// Id 0 and match the gamertag, and persists each one inside one bulk update. CompleteStart
        /// runs even if the request failed, and gamers still at 0 are then removed from the list.
        /// </summary>
        private void OnGamerIdsResponse(NetOperationResult<GetGamerIdsResponse> result) {
            if (result.Success) {
                GamersLocalStorage.BeginBulkUpdate();
                try {
                    foreach (var tuple in result.ReturnValue.GamertagIds) {
                        foreach (SignedInGamer storedGamer in LocallyStoredGamers) {
                            if (storedGamer.Gamertag == tuple.Item1 &&
                                storedGamer.Id == 0) {
                                storedGamer.Id = tuple.Item2;
                                // The predicate matches stored entries that still have Id 0 under
                                // this gamertag.
                                GamersLocalStorage.TryAddOrUpdateStoredGamer(storedGamer, g =>
                                    g.Id == 0 && g.Gamertag == storedGamer.Gamertag);
                            }
                        }
                    }
                }
                finally {
                    // In finally, so the bulk update is closed even if a write throws.
                    GamersLocalStorage.EndBulkUpdate();
                }
            }

            this.CompleteStart();
        }

        internal void CompleteStart(bool showSignIn = true) {
            Guide.IsBusy = false;

            // Unresolved gamers are removed only from the list; nothing here deletes them from
            // storage.
            LocallyStoredGamers.RemoveAll(g => g.Id == 0);

            if (!showSignIn)
                return;

            // The guest is added after the removal, so it is the one Id 0 entry that remains.
            this.LocallyStoredGamers.Add(new SignedInGamer { Id = 0, Gamertag = Guide.GuestGamerTag, DisplayName = Guide.GuestGamerTag, IsGuest = true });

            // The sign-in UI receives plain StoredGamer copies holding only id, gamertag and data.
            List<StoredGamer> storedGamers = new List<StoredGamer>();
            foreach (SignedInGamer gamer in LocallyStoredGamers) {
                storedGamers.Add(new StoredGamer(gamer.Id, gamer.Gamertag, gamer.GamerData));
            }
            Guide.ShowSignInFuncDelegate(storedGamers);
        }

        /// <summary>
        /// Advances the timer of each pending operation and fails it with "timed-out" once the
        /// timer is strictly over 10 seconds; at 60 frames per second each frame adds about 16.7
        /// ms, so this takes about 600 frames. Sign-in and platform timeouts set failedToConnect,
        /// but creation and profile timeouts do not.
        /// </summary>
        public override void Update(GameTime gameTime) {
            base.Update(gameTime);

            if (this.IsSigningInToServer) {
                this.ellapsedSinceSignInStart += gameTime.ElapsedGameTime;
                if (this.ellapsedSinceSignInStart > SignInScreen.signInTimeout)
                    this.ProccessSignInResponse(new GamerLogonResponseMessage(NetworkSession.gameVersion) { Success = false, NonSuccessMessage = "timed-out" }, true);
            }

            if (this.IsCreatingNewGamer) {
                this.ellapsedSinceCreateGamerStart += gameTime.ElapsedGameTime;
                if (this.ellapsedSinceCreateGamerStart > SignInScreen.signInTimeout)
                    this.ProcessCreateGamerResponse(new CreateGamerResponse { Success = false, NonSuccessMessage = "timed-out" });
            }

            if (this.IsRetrievingProfile) {
                this.ellapsedSinceRetrieveProfileStart += gameTime.ElapsedGameTime;
                if (this.ellapsedSinceRetrieveProfileStart > SignInScreen.signInTimeout)
                    this.CallRequestProfileCallback(false, "timed-out", null);
            }

            if (this.IsSigningInPlatformUser) {
                this.ellapsedSinceSignInPlatformUserStart += gameTime.ElapsedGameTime;
                if (this.ellapsedSinceSignInPlatformUserStart > SignInScreen.signInTimeout)
                    this.ProcessSignInPlatformUserResponse(new LoginPlatformUserResponse { Result = LoginPlatformUserResult.Failed }, true);
            }
        }

        /// <summary>
        /// Only the base drawing runs; nothing is rendered here.
        /// </summary>
        public override void Draw(GameTime gameTime) {
            base.Draw(gameTime);
        }

        #endregion
    }
}
