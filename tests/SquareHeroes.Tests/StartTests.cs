using System;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Velrovia;
using Velrovia.IO;
using SquareHeroes;
using SquareHeroes.Menu;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The program's start, in a window (run under xvfb-run where there is no display). Tests that
    /// open a game window share this collection, so only one game runs at a time.
    /// </summary>
    [Collection("Game window")]
    public class StartTests
    {
        static SquareHeroesGame StartGame(params string[] args)
        {
            ApplicationData.Root = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));

            // As Program.Main starts it; RunOneFrame opens the window, initializes and runs a frame.
            SquareHeroesGame game = new SquareHeroesGame(args);
            game.RunOneFrame();
            return game;
        }

        static void RunUntil(SquareHeroesGame game, Func<bool> condition, double maxSeconds)
        {
            DateTime end = DateTime.Now.AddSeconds(maxSeconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                game.RunOneFrame();
            }
        }

        [Fact]
        public void GameHasEveryScreenOfGameSettingsAndTheSplashGivesWayThroughTheFade()
        {
            using (SquareHeroesGame game = StartGame())
            {
                foreach (GameScreenSettings screenSettings in game.Settings.GameScreens)
                {
                    GameScreen screen = game.GetScreen<GameScreen>(screenSettings.ScreenName);
                    Assert.NotNull(screen);
                    Assert.Equal(Type.GetType(screenSettings.ScreenClass), screen.GetType());
                }

                SplashScreen splash = game.GetScreen<SplashScreen>();
                FadeScreen fade = game.GetScreen<FadeScreen>();
                Assert.True(splash.IsActivated);
                Assert.False(fade.IsActivated);

                // After three seconds the fade covers the splash, which deactivates once dark.
                RunUntil(game, () => fade.IsActivated, 5);
                Assert.True(splash.TotalTime > 3);
                Assert.True(splash.IsActivated);
                Assert.Same(fade, game.GetTopScreen());

                RunUntil(game, () => !splash.IsActivated, 2);
                Assert.True(fade.IsActivated);

                RunUntil(game, () => !fade.IsActivated, 2);
            }
        }

        [Fact]
        public void MenuFontsAreBuiltWithLatin1()
        {
            using (SquareHeroesGame game = StartGame())
            {
                foreach (string font in new[] { "Fonts\\MenuFont", "Fonts\\MenuFontBold", "Fonts\\MenuFontHeading" })
                {
                    SpriteFont spriteFont = game.Content.Load<SpriteFont>(font);
                    Assert.True(spriteFont.MeasureString("Héros Ü ñ").X > 0);
                    Assert.Contains('\u00FF', spriteFont.Characters);
                }
            }
        }

        [Fact]
        public void ScreenEntryWithAClassThatDoesNotExistGivesTheError()
        {
            GameScreenSettings screenSettings = new GameScreenSettings
            {
                ScreenName = "missing",
                ScreenClass = "SquareHeroes.Menu.NoSuchScreen, SquareHeroesTypes"
            };

            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => screenSettings.CreateScreen());
            Assert.Equal("Failed to find GameScreen Type: SquareHeroes.Menu.NoSuchScreen, SquareHeroesTypes", e.Message);
        }
    }
}
