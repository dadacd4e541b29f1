extern alias GameServerStandIn;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.IO;
using Velrovia.UI;
using SquareHeroes.Menu;
using Xunit;
using StandIn = GameServerStandIn::GameServer;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The tests that open a game window (run under xvfb-run where there is no display). The game
    /// is one per process, so they share one, started as Program.Main starts it, with its files
    /// under a temporary ApplicationData.Root.
    /// </summary>
    [CollectionDefinition("Game window")]
    public class GameWindowCollection : ICollectionFixture<GameWindow>
    {
    }

    public sealed class GameWindow : IDisposable
    {
        /// <summary>
        /// The command line the game is started with: its network peer on a free port, and no
        /// server where it looks for one, so test runs side by side don't reach each other.
        /// </summary>
        public static readonly string[] Args = { "/serveraddr", "127.0.0.1", "/serverport", NetworkSessionTests.FreePort().ToString(), "/localport", NetworkSessionTests.FreePort().ToString(), "/log", "Info" };

        public readonly SquareHeroesGame Game;

        /// <summary>
        /// What happened at the start, frame by frame: each change of the splash's and the fade's
        /// activation, with the splash's time and the top screen, until both had gone; then the
        /// screen that opened over the main menu.
        /// </summary>
        public readonly List<string> Start = new List<string>();

        public GameWindow()
        {
            ApplicationData.Root = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));

            // As Program.Main starts it; RunOneFrame opens the window, initializes and runs a frame:
            // one update of 1/60 s, however long the machine took since the last, so the game's
            // time keeps to the frames run.
            Game = new SquareHeroesGame(Args);
            Game.MaxElapsedTime = Game.TargetElapsedTime;
            Game.RunOneFrame();

            SplashScreen splash = Game.GetScreen<SplashScreen>();
            FadeScreen fade = Game.GetScreen<FadeScreen>();
            string last = null;
            RunUntil(() =>
            {
                string state = "splash " + splash.IsActivated + ", fade " + fade.IsActivated;
                if (state != last)
                {
                    last = state;
                    Start.Add(state + ", top " + Game.GetTopScreen().Name + ", splash time " + Math.Floor(splash.TotalTime));
                }
                return !splash.IsActivated && !fade.IsActivated;
            }, 8);

            // The main menu's first focus asks who plays; the sign-in is closed as a user would.
            RunUntil(() => !(Game.GetTopScreen() is MainMenu));
            Start.Add("then " + Game.GetTopScreen().Name);
            Press(Keys.Escape);
        }

        /// <summary>
        /// The key, and no other, went down since the last frame.
        /// </summary>
        public void Feed(Keys key)
        {
            Input.LastKeyboardState = new KeyboardState();
            Input.CurrentKeyboardState = new KeyboardState(key);
        }

        /// <summary>
        /// A key press as the top screen that takes input sees it in its update (once it has input,
        /// a frame after the screens above have gone; in a level, the screen under the chat
        /// console, which stays on top and passes the keys down); then a frame is
        /// run (the key is up again: the display's keyboard has none down), which applies the
        /// screens activated and deactivated.
        /// </summary>
        public void Press(Keys key)
        {
            RunUntil(() => Game.GetTopFocusNonConsoleScreen().HasInput);
            GameScreen screen = Game.GetTopFocusNonConsoleScreen();
            Feed(key);
            screen.Update(0);
            Game.RunOneFrame();
        }

        /// <summary>
        /// The item of the top menu selected and Enter pressed on it.
        /// </summary>
        public void Execute(string item)
        {
            MenuScreen menu = Assert.IsAssignableFrom<MenuScreen>(Game.GetTopScreenThatCanFocus());
            menu.SetSelectedItem(menu.GetEntity<MenuItem>(item).MenuItemId);
            Press(Keys.Enter);
        }

        /// <summary>
        /// Closes the screens left over the main menu as a user would: Enter on a message box,
        /// Back on the others.
        /// </summary>
        public void BackToMainMenu()
        {
            for (int i = 0; i < 5 && !(Game.GetTopScreenThatCanFocus() is MainMenu); i++)
            {
                Press(Game.GetTopScreenThatCanFocus() is MessageBoxScreen ? Keys.Enter : Keys.Escape);
            }
            RunUntil(() => Game.GetTopScreenThatCanFocus() is MainMenu);
        }

        /// <summary>
        /// The game-server stand-in on that port, its heroes kept in that file, run on a thread of
        /// its own; the action returned stops it.
        /// </summary>
        public static Action StartServer(int port, string data)
        {
            var server = new StandIn.Server(port, data);
            Assert.True(server.Start().Success);
            var stop = new CancellationTokenSource();
            var thread = new Thread(() => server.Run(stop.Token)) { IsBackground = true };
            thread.Start();
            return () =>
            {
                stop.Cancel();
                thread.Join();
            };
        }

        /// <summary>
        /// The game-server stand-in on the game's server port; the action returned stops it, once
        /// the game has dropped it.
        /// </summary>
        public Action StartServer(string data)
        {
            Action stop = StartServer(Game.Config.ServerPort, data);
            return () =>
            {
                stop();
                RunUntil(() => !NetworkSession.IsConnectedToServer);
            };
        }

        /// <summary>
        /// Runs frames until the condition holds, within that many seconds of the game's time (as
        /// long in real time at the least: a frame waits for its 1/60 s).
        /// </summary>
        public void RunUntil(Func<bool> condition, double maxSeconds = 3)
        {
            for (int frame = 0; !condition(); frame++)
            {
                Assert.True(frame < maxSeconds * 60, "timed out; active screens: " + string.Join(", ", Game.ActiveScreens.ConvertAll(s => s.Name)));
                Game.RunOneFrame();
            }
        }

        public void Dispose()
        {
            Game.Dispose();
        }
    }
}
