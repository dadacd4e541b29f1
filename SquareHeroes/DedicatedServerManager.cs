using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes;

namespace SquareHeroes
{
    // Auto-signs in the host gamer and creates a game session
    internal class DedicatedServerManager
    {
        private DedicatedServerState state = DedicatedServerState.NotStarted;

        private SquareHeroesGame game;
        private string hostGamerTag;

        public DedicatedServerManager(SquareHeroesGame game, string hostGamerTag)
        {
            // Registers this object as the Guide's UI handler, so notices and message boxes go to
            // the console log, and the sign-in request from Start reaches HandelShowSignIn instead
            // of a dialog.
            Guide.HookUpUICallbacks(HandleGuideNotification, HandleGuideMessage, HandelShowSignIn);
            this.game = game;
            this.hostGamerTag = hostGamerTag;
        }

        private void Log(string msg, params object[] args)
        {
            Console.WriteLine(msg, args);
        }
        internal void HandleGuideNotification(NotificationPosition pos, string msg)
        {
            Log("GUIDE NOTICE: {0}", msg);
        }
        internal void HandleGuideMessage(MessageBoxIcon icon, string title, string msg)
        {
            Log("GUIDE {0} MESSAGE - {1}: {2}", icon.ToString(), title, msg);
        }
        internal void HandelShowSignIn(List<StoredGamer> gamers)
        {
            // The gamertag match ignores case, so the host name given on the command line need not
            // match the stored casing.
            StoredGamer hostGamer = gamers.Find(g => string.Compare(g.Gamertag, hostGamerTag, StringComparison.OrdinalIgnoreCase) == 0);
            if (hostGamer == null)
            {
                Log("Server Host: \"{0}\", not found.", hostGamerTag);
                // With no matching stored gamer there is nobody to host as, so the process exits
                // rather than waiting.
                game.ExitGame();
            }
            else
            {
                Log("Signing in: {0}", hostGamer.Gamertag);
                // Sign-in completes through the callback below; the session is only created after
                // a successful result.
                Guide.SignInGamer(hostGamer, PlatformUserType.None, "test",
                    "en", (result, msg) =>
                    {
                        if (result != SignInResult.SignedInOnline)
                        {
                            Log("Failed to Sign-in {0} - {1}: {2}", hostGamer.Gamertag, result.ToString(), msg);
                            game.ExitGame();
                        }
                        else
                        { 
                            // The host reuses the scenario saved in options; LastScenario reads
                            // GameStatus.Scenario, so this assignment writes it back to itself.
                            LevelScenario s = GameStatus.Instance.Options.LastScenario;
                            GameStatus.Instance.Scenario = s;

                            NetworkSessionProperties prop = new NetworkSessionProperties();

                            // Mode and level go into the session properties so that clients
                            // searching for matches can filter on them.
                            prop[(int)NetworkGameProperty.GameMode]=(int)s.Mode;
                            prop[(int)NetworkGameProperty.Level] = s.LevelId;

                            // Factions are assigned before bots are rebuilt, so the new bot
                            // instances see the current player factions.
                            GameStatus.Instance.AssignPlayerInstanceDefaultFactions();
                            GameStatus.Instance.RecreateBotInstances(s);
                        
                            Log("Creating session, scenario: {0}...", s.ToString());
                            Network.CreateGameAsync(NetworkSessionType.PlayerMatch, prop, s.MaxPlayers, false);
                        }

                    } , SignInOptions.OnlineSignIn | SignInOptions.Hidden); 
            }
        }

        public void Start()
        {
            // Asks the Guide to sign in one gamer; with the UI callbacks hooked up, this arrives
            // at HandelShowSignIn rather than on screen.
            Guide.ShowSignIn(1, true);
            state = DedicatedServerState.SigningIn;
        }

        /// <summary>
        /// Every state is currently a no-op, and only SigningIn is ever set.
        /// </summary>
        public void Update(float dt)
        {
            switch (state)
            {
                case DedicatedServerState.NotStarted: break;
                case DedicatedServerState.SigningIn: break;
                case DedicatedServerState.CreatingGame: break;
                case DedicatedServerState.InGame: break;
            }
            
        }
        private enum DedicatedServerState
        {
            NotStarted,
            SigningIn,
            CreatingGame,
            InGame,
        }

    }
}
