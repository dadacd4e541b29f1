using System;
using Microsoft.Xna.Framework.Graphics;
using Velrovia;
using Velrovia.IO;
using SquareHeroes;
using SquareHeroes.Menu;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The program's start, in the shared game window (GameWindow).
    /// </summary>
    [Collection("Game window")]
    public class StartTests
    {
        readonly GameWindow window;

        public StartTests(GameWindow window)
        {
            // One shared window and game across the collection, so state left by one test is seen
            // by the next.
            this.window = window;
        }

        [Fact]
        public void GameHasEveryScreenOfGameSettingsAndTheSplashGivesWayThroughTheFade()
        {
            SquareHeroesGame game = window.Game;
            foreach (GameScreenSettings screenSettings in game.Settings.GameScreens)
            {
                GameScreen screen = game.GetScreen<GameScreen>(screenSettings.ScreenName);
                Assert.NotNull(screen);
                // ScreenClass is a type name resolved by Type.GetType, so a wrong assembly or
                // namespace shows up as a mismatch here.
                Assert.Equal(Type.GetType(screenSettings.ScreenClass), screen.GetType());
            }

            // The splash alone, then after three seconds the fade over it; the splash goes once
            // dark, and the fade once clear again, leaving the main menu, whose first focus opens
            // the sign-in (which may be there already as the fade goes).
            Assert.Equal(new[]
            {
                "splash True, fade False, top splashScreen, splash time 0",
                "splash True, fade True, top fadeScreen, splash time 3",
                "splash False, fade True, top fadeScreen, splash time 3"
            }, window.Start.GetRange(0, 3));
            // The fourth record depends on timing: the sign-in may already be on top of the main
            // menu.
            Assert.Contains(window.Start[3], new[]
            {
                "splash False, fade False, top mainMenu, splash time 3",
                "splash False, fade False, top profileSelectScreen, splash time 3"
            });
            Assert.Equal("then profileSelectScreen", window.Start[4]);
            // No more records, so the splash and fade do not come back.
            Assert.Equal(5, window.Start.Count);
        }

        [Fact]
        public void MenuFontsAreBuiltWithLatin1()
        {
            foreach (string font in new[] { "Fonts\\MenuFont", "Fonts\\MenuFontBold", "Fonts\\MenuFontHeading" })
            {
                SpriteFont spriteFont = window.Game.Content.Load<SpriteFont>(font);
                // A character missing from a SpriteFont makes MeasureString throw unless the font
                // has a default character.
                Assert.True(spriteFont.MeasureString("Héros Ü ñ").X > 0);
                // U+00FF is the last Latin-1 character, so its presence shows the range runs to
                // the end.
                Assert.Contains('\u00FF', spriteFont.Characters);
            }
        }

        [Fact]
        public void CommandLineSwitchesReachConfig()
        {
            // Both values come from the switches the shared window was started with, not from
            // defaults.
            Assert.Equal("127.0.0.1", window.Game.Config.ServerAddress);
            Assert.Equal(LogCategory.Info, window.Game.Config.LogCategory);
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
            // The message holds the type name exactly as given in ScreenClass.
            Assert.Equal("Failed to find GameScreen Type: SquareHeroes.Menu.NoSuchScreen, SquareHeroesTypes", e.Message);
        }
    }
}
