using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.IO;
using Velrovia.UI;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The main menu and the screens it opens, driven by key presses in the shared game window.
    /// Each test starts on the main menu, nobody signed in, and ends there.
    /// </summary>
    [Collection("Game window")]
    public class MenuTests
    {
        readonly GameWindow window;

        /// <summary>
        /// The collection shares one game window, so every test is first put back on the main menu,
        /// and it must find nobody signed in there.
        /// </summary>
        public MenuTests(GameWindow window)
        {
            this.window = window;
            window.BackToMainMenu();
            Assert.Empty(GameStatus.Instance.Players);
        }

        /// <summary>
        /// Assert.IsType wants the exact type, so a screen derived from T fails here too.
        /// </summary>
        T Top<T>() where T : GameScreen
        {
            return Assert.IsType<T>(window.Game.GetTopScreenThatCanFocus());
        }

        [Fact]
        public void SettingsChangedThroughTheScreensItemsAreInOptionsXmlAfterOk()
        {
            // Culture, options and the volume are kept so that finally can hand the next test in
            // the shared window the settings it started with.
            CultureInfo culture = CultureInfo.CurrentCulture;
            GameOptions options = GameStatus.Instance.Options;
            float sfx = options.SoundEffectsLevel;
            try
            {
                window.Execute("mnuSettings");
                SettingsScreen settings = Top<SettingsScreen>();

                Assert.Equal("mnuVolumeSfx", settings.CurrentItem.Name);
                // One Right is one volume step: the saved level must be the old one plus 0.05,
                // e.g. 0.5 becomes 0.55.
                window.Press(Keys.Right);
                settings.SetSelectedItem(settings.GetEntity<MenuItem>("mnuLanguage").MenuItemId);
                // Right from English gives French, whose code "fr" is checked in the file.
                window.Press(Keys.Right);
                window.Execute("mnuUPNP");
                window.Execute("mnuOk");

                // UPnP changed: a box says it takes effect at the next start; then the language's.
                window.Press(Keys.Enter);
                // The second Enter is pressed only once the settings screen has closed.
                window.RunUntil(() => !settings.IsActivated);
                window.Press(Keys.Enter);
                Top<MainMenu>();

                XElement saved = XElement.Load(Path.Combine(ApplicationData.Root, "options.xml"));
                // The 4 is decimal places, as the float sum need not match to the last bit.
                Assert.Equal(sfx + 0.05f, (float)saved.Element("SoundEffectsLevel"), 4);
                Assert.Equal("fr", (string)saved.Element("LanguageCode"));
                Assert.True((bool)saved.Element("AddUPnPMapping"));
            }
            finally
            {
                options.SoundEffectsLevel = sfx;
                options.AddUPnPMapping = false;
                // The culture is put back by hand as well as the language.
                options.CurrentLanguage = GameOptions.Languages.English;
                CultureInfo.CurrentCulture = culture;
                CultureInfo.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void KeyReboundInControlsEditIsTheOneMappedAfterwardsUntilDefaultsAreRestored()
        {
            window.Execute("mnuSettings");
            window.Execute("mnuControls");
            window.Execute("mnuEditKeys");
            ControlsEditScreen edit = Top<ControlsEditScreen>();
            Grid grid = edit.GetEntity<Grid>("gridInputs");
            while (grid.FocusedRowId != (int)PlayerInputs.MoveDown)
            {
                window.Press(Keys.Down);
            }

            // Enter picks the row; the next key pressed is its new key.
            window.Press(Keys.Enter);
            window.Press(Keys.K);
            window.Execute("mnuOk");
            Top<ControlsScreen>();

            // S is the default for MoveDown, as the check after restoring defaults shows.
            window.Feed(Keys.K);
            Assert.True(PlayerInputState.KeyInputJustDown(PlayerInputs.MoveDown));
            window.Feed(Keys.S);
            Assert.False(PlayerInputState.KeyInputJustDown(PlayerInputs.MoveDown));

            window.Execute("mnuEditKeys");
            window.Execute("mnuSetDefaults");
            window.Execute("mnuOk");
            window.Feed(Keys.S);
            Assert.True(PlayerInputState.KeyInputJustDown(PlayerInputs.MoveDown));

            window.Press(Keys.Escape);
            window.Execute("mnuOk");
            // Leaving a screen takes frames, so wait for the main menu.
            window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is MainMenu);
        }

        [Fact]
        public void ExitAsksBeforeItQuits()
        {
            bool exiting = false;
            // Kept in a variable so finally can take it off the shared game again.
            EventHandler<ExitingEventArgs> onExiting = (sender, e) => exiting = true;
            window.Game.Exiting += onExiting;
            try
            {
                window.Execute("mnuExit");
                MessageBoxScreen box = Top<MessageBoxScreen>();
                Assert.Equal("Are you sure you want to quit?", box.GetEntity<Text>("txtMessage").TextValue);

                // Cancel is the default; Exit is to its left.
                window.Press(Keys.Enter);
                // The button's action is checked only after a frame has run.
                window.Game.RunOneFrame();
                Assert.False(exiting);
                Top<MainMenu>();

                window.Execute("mnuExit");
                window.Press(Keys.Left);
                window.Press(Keys.Enter);
                window.Game.RunOneFrame();
                Assert.True(exiting);
            }
            finally
            {
                window.Game.Exiting -= onExiting;
            }
        }

        [Fact]
        public void DisabledItemsAreSkippedAndCantBeExecuted()
        {
            // Nobody signed in: Tournament, Create Game and Find Games are off, so down from the
            // first hero card goes to Settings.
            MainMenu menu = Top<MainMenu>();
            menu.SetSelectedItem(menu.GetEntity<MenuItem>("mnuProfile0").MenuItemId);
            // With nobody signed in, Play is off.
            Assert.False(menu.GetEntity<MenuItem>("mnuPlay").MenuItemEnabled);
            window.Press(Keys.Down);
            Assert.Equal("mnuSettings", menu.CurrentItem.Name);

            MenuItem exit = menu.GetEntity<MenuItem>("mnuExit");
            menu.SetSelectedItem(exit.MenuItemId);
            // Exit is disabled while selected, so Enter must leave the main menu on top; finally
            // enables it again for later tests.
            exit.MenuItemEnabled = false;
            try
            {
                window.Press(Keys.Enter);
                Top<MainMenu>();
            }
            finally
            {
                exit.MenuItemEnabled = true;
            }
        }

        [Fact]
        public void OptionItemsWrapAround()
        {
            window.Execute("mnuSettings");
            SettingsScreen settings = Top<SettingsScreen>();
            settings.SetSelectedItem(settings.GetEntity<MenuItem>("mnuLanguage").MenuItemId);
            Text language = settings.GetEntity<Text>("txtLanguageOption");

            Assert.Equal("English", language.TextValue);
            window.Press(Keys.Left);
            // English is first and Korean last, so Left from English wraps to Korean.
            Assert.Equal("Korean", language.TextValue);
            window.Press(Keys.Right);
            Assert.Equal("English", language.TextValue);

            window.Execute("mnuOk");
            // The language ends as it began, so Ok shows no box before the main menu.
            window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is MainMenu);
        }

        /// <summary>
        /// Esc goes down on the display's keyboard for a frame, as the game reads it: every screen
        /// that updates sees it, the main menu under the top one too.
        /// </summary>
        void Esc()
        {
            Match.Hold(Keys.Escape);
            window.Game.RunOneFrame();
            Match.Release(Keys.Escape);
            // The release frame lets the next press be a new one.
            window.Game.RunOneFrame();
        }

        [Fact]
        public void EscInSettingsAndInTheHeroEditorOfAKeyboardHeroOpensNoSignIn()
        {
            try
            {
                Match.Hero(window);
                // The keys pressed so far were the keyboard's.
                Input.LastNormalisedInputDevice = InputDevice.Keyboard1;
                // Taken before the Esc presses so its state can be read after them.
                ProfileSelectScreen signIn = window.Game.GetScreen<ProfileSelectScreen>();

                window.Execute("mnuSettings");
                Top<SettingsScreen>();
                Esc();
                Assert.False(signIn.IsActivated);
                window.Execute("mnuOk");
                window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is MainMenu);

                window.Execute("mnuProfile0");
                Top<ProfileEditScreen>();
                Esc();
                Assert.False(signIn.IsActivated);
            }
            finally
            {
                // In finally, so the next test still finds nobody signed in.
                Match.Leave(window);
            }
        }
    }
}
