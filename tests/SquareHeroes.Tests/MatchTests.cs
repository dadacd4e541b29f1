using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// A level of the shared game, played as Create Game starts it and driven a frame at a time:
    /// each step is one of the game's updates of 1/60 s, run faster than real time, every tenth
    /// drawn. Held keys go down on the display's keyboard, as the game reads it each frame.
    /// </summary>
    public static class Match
    {
        static readonly MethodInfo update = typeof(Game).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly List<Keys> keysDown = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        static TimeSpan total;
        static int frames;

        /// <summary>
        /// Signs a hero in from the hero list, as a user does after the main menu asks who plays,
        /// and closes the list; the hero has no server, so it signs in locally, with a new profile.
        /// </summary>
        public static void Hero(GameWindow window)
        {
            // The hero stored as the create screen leaves it, with no profile data yet.
            GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Id = 4321, Gamertag = "Tester", DisplayName = "Tester", Email = "tester@example.com" });
            ProfileSelectScreen select = window.Game.GetScreen<ProfileSelectScreen>();
            Guide.StopSignIn();
            Guide.ShowSignIn(1, true);
            window.RunUntil(() => select.IsActivated && select.Gamers != null, 10);
            select.SignIn(select.Gamers.Single(g => g.Gamertag == "Tester"), PlatformUserType.None);
            window.RunUntil(() => GameStatus.Instance.Players.Count == 1, 10);
            window.BackToMainMenu();
        }

        /// <summary>
        /// Create Game, Offline, the scenario's mode, map, win condition and bots, then Play; the
        /// loadout readied as shown; back when the match is on.
        /// </summary>
        public static LevelScreen Play(GameWindow window, GameMode mode, WinCondition condition, int value, int bots, int levelId = 0)
        {
            if (GameStatus.Instance.Players.Count == 0)
            {
                Hero(window);
            }
            // The keys pressed so far were the keyboard's.
            Input.LastNormalisedInputDevice = InputDevice.Keyboard1;

            MainMenu main = Assert.IsType<MainMenu>(window.Game.GetTopScreenThatCanFocus());
            main.SetSelectedItem(main.GetEntity<MenuItem>("mnuCreateGame").MenuItemId);
            window.Press(Keys.Enter);
            CreateGameMenu create = Assert.IsType<CreateGameMenu>(window.Game.GetTopScreenThatCanFocus());

            create.SetSelectedItem(create.GetEntity<MenuItem>("mnuType").MenuItemId);
            for (int i = 0; i < 3 && create.scenario.SessionType != GameSessionType.Offline; i++)
            {
                window.Press(Keys.Left);
            }
            Assert.Equal(GameSessionType.Offline, create.scenario.SessionType);
            create.scenario.Mode = mode;
            create.scenario.LevelId = levelId;
            create.scenario.MaxPlayers = bots + 1;
            create.scenario.BotCount = bots;
            create.scenario.BotSkill = BotSkill.Medium;
            create.scenario.MapRotation = MapRotation.On;
            create.scenario.WinConditionOption = new WinConditionOption { Condition = condition, Value = value };

            create.SetSelectedItem(create.GetEntity<MenuItem>("mnuPlay").MenuItemId);
            window.Press(Keys.Enter);
            RunUntil(window, () => window.Game.CurrentLevel != null, 300);
            return Ready(window, window.Game.CurrentLevel);
        }

        /// <summary>
        /// Runs the level until its loadouts show, readies them, and runs until the match is on.
        /// </summary>
        public static LevelScreen Ready(GameWindow window, LevelScreen level)
        {
            RunUntil(window, () => level.IsInitialized && level.LevelController.ActiveLoadoutScreenCount > 0, 600);
            foreach (LoadoutScreen loadout in level.LevelController.LoadoutScreens.ToArray())
            {
                loadout.ForceReady();
            }
            RunUntil(window, () => level.LevelController.IsInGame, 600);
            return level;
        }

        public static Player Me(LevelScreen level)
        {
            return level.AllPlayers.Single(p => p.IsLocalHumanPlayer);
        }

        public static void Step(GameWindow window, int count)
        {
            for (int i = 0; i < count; i++)
            {
                frames++;
                total += TimeSpan.FromSeconds(1 / 60.0);
                try
                {
                    update.Invoke(window.Game, new object[] { new GameTime(total, TimeSpan.FromSeconds(1 / 60.0)) });
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                if (frames % 10 == 0)
                {
                    window.Game.RunOneFrame();
                }
            }
        }

        public static void RunUntil(GameWindow window, Func<bool> condition, int maxFrames)
        {
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < maxFrames, "not within " + maxFrames + " frames; active screens: " + string.Join(", ", window.Game.ActiveScreens.ConvertAll(s => s.Name)));
                Step(window, 1);
            }
        }

        public static void Hold(Keys key)
        {
            keysDown.Add(key);
        }

        public static void Release(Keys key)
        {
            keysDown.Remove(key);
        }

        /// <summary>
        /// Leaves any level for the menus and signs everyone out, as the menu tests expect.
        /// </summary>
        public static void Leave(GameWindow window)
        {
            keysDown.Clear();
            if (window.Game.CurrentLevel != null || window.Game.GetScreen<FadeScreen>().IsActivated)
            {
                window.Game.ReturnToMenu();
                RunUntil(window, () => window.Game.CurrentLevel == null && !window.Game.GetScreen<FadeScreen>().IsActivated, 300);
            }
            foreach (SignedInGamer gamer in Gamer.SignedInGamers.ToArray())
            {
                Guide.SignOut(gamer);
            }
            window.RunUntil(() => GameStatus.Instance.Players.Count == 0);
            window.BackToMainMenu();
        }
    }

    /// <summary>
    /// Local matches against bots, from Create Game to the next map, and the rules they rest on.
    /// </summary>
    [Collection("Game window")]
    public class MatchTests : IDisposable
    {
        readonly GameWindow window;

        public MatchTests(GameWindow window)
        {
            this.window = window;
            window.BackToMainMenu();
        }

        public void Dispose()
        {
            Match.Leave(window);
        }

        /// <summary>
        /// The hero deals the blow that kills, as a melee swing does.
        /// </summary>
        static void KillBy(Player killer, Player victim)
        {
            victim.DoHit(victim.CurrentHP + 1, DamageType.Melee, killer.Position, killer, killer, killer.ActiveWeapon);
        }

        [Fact]
        public void DeathmatchToFiveKillsEndsWithTheHeroWinningTakingXpAndGoesOnToTheNextMap()
        {
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Kills, 5, 3);
            Player me = Match.Me(level);
            PlayerProfile profile = me.Profile;
            int xp = profile.XP;
            Assert.Equal(4, level.AllPlayers.Count);

            for (int kills = 0; kills < 5; kills++)
            {
                Player bot = null;
                Match.RunUntil(window, () => (bot = level.ActivePlayers.FirstOrDefault(p => p.IsBot && p.IsAlive)) != null, 600);
                Assert.True(level.LevelController.IsInGame);
                KillBy(me, bot);
                Match.Step(window, 1);
            }

            Assert.Equal(5, me.PlayerKills);
            Assert.True(level.LevelController.IsPostGame);
            Assert.Equal(new[] { me }, level.AllPlayers.Where(p => p.IsWinner));
            Assert.True(profile.XP > xp);

            InGameLeaderboard scores = window.Game.GetScreen<InGameLeaderboard>();
            Assert.True(scores.IsActivated);
            Assert.Equal(PauseMode.EndLevel, scores.PauseMode);
            UnlocksScreen unlocks = window.Game.GetScreen<UnlocksScreen>();
            Match.RunUntil(window, () => unlocks.IsActivated, 200);

            // The unlock cards shown, the next map of the rotation follows.
            Match.RunUntil(window, () => window.Game.CurrentLevel != null && window.Game.CurrentLevel != level, 60 * 60);
            Assert.Equal(1, GameStatus.Instance.Scenario.LevelId);
            Match.Ready(window, window.Game.CurrentLevel);
        }
    }
}
