/*
 * Runs the settings menu, where every control writes straight into GameStatus.Instance.Options.
 * Volume, fullscreen, stat bar opacity, the language label and the UPnP tick are also updated at
 * once. OnActivate loads the current options into the controls and snapshots the language code and
 * UPnP flag. OK, or Start when this is the top non-console screen, compares against that snapshot
 * and shows a restart notice if UPnP changed. SaveAndClose then applies any language change,
 * closes the screen and saves the options, and isSaving stops that sequence from running twice in
 * one activation.
 */
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using Velrovia.Util;
using Velrovia.Util.Extensions;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.Resources;

namespace SquareHeroes.Menu
{
    public class SettingsScreen : MenuScreen
    {
        private Image background;
        private Image backgroundInGame;

        /// <summary>
        /// Throttles the sound played while the effects slider moves, so dragging does not play it
        /// on every value change.
        /// </summary>
        SimpleTimer sfxPlayTimer = new SimpleTimer(0.15f);

        Text txtLanguageOption;
        string prevLanguageCode;
        private bool isSaving;

        /// <summary>
        /// UPnP flag captured at activation, which OnOkClicked compares against.
        /// </summary>
        bool prevUPNP;

        public bool IsInGame
        {
            // Relies on LevelState ordering, so any state at or after InGame counts. With no level
            // loaded, the result is false.
            get { return SquareHeroesGame.Instance.CurrentLevel != null && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState >= LevelState.InGame; }
        }

        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);

            GetEntity<Slider>("sldVolumeSfx").OnValueChanged += OnVolumeSfxChanged;
            GetEntity<Slider>("sldVolumeMusic").OnValueChanged += OnVolumeMusicChanged;
            GetEntity<Slider>("sldVolumeMusicInGame").OnValueChanged += OnVolumeMusicInGameChanged;
            GetEntity<Slider>("sldStatBarsOpacity").OnValueChanged += OnStatBarsOpacityChanged;
            GetEntity<MenuItem>("mnuControls").OnItemExecuted += OnControlsClicked;
            GetEntity<MenuItem>("mnuOk").OnItemExecuted = OnOkClicked;
            GetEntity<Slider>("sldCrosshairColour").OnValueChanged += OnCrosshairColourChanged;

            GetEntity<MenuItem>("mnuFullscreen").OnItemExecuted += OnFullscreenClicked;

            background = GetEntity<Image>("background");
            backgroundInGame = GetEntity<Image>("backgroundInGame");

            txtLanguageOption = GetEntity<Text>("txtLanguageOption");
            ImageButton btnLanguageLeft = GetEntity<ImageButton>("btnLanguageLeft");
            ImageButton btnLanguageRight = GetEntity<ImageButton>("btnLanguageRight");

            MenuOptionItem mnuLanguage = GetEntity<MenuOptionItem>("mnuLanguage");

            btnLanguageLeft.ClickedAction = OnLanguageLeft;
            btnLanguageRight.ClickedAction = OnLanguageRight;

            mnuLanguage.OnOptionChanged = OnLanguageChanged;

            GetEntity<MenuItem>("mnuUPNP").OnItemExecuted = (item) =>
            {
                ToggleUPNP();
            };

            GetEntity<ImageButton>("txtUPNPBG").ClickedAction = (clickable) =>
            {
                ToggleUPNP();
            };

            PassDraw = true;
            PassUpdate = true;
            // Input stops at this screen, so screens behind it do not react.
            PassInput = false;
        }

        void ToggleUPNP()
        {
            // The option flips immediately; the restart notice is shown only when OK is pressed.
            GameStatus.Instance.Options.AddUPnPMapping = !GameStatus.Instance.Options.AddUPnPMapping;
            UpdateUPNPGui();
        }

        void UpdateUPNPGui()
        {
            GetEntity<Image>("imgUPNPTick").IsVisible = GameStatus.Instance.Options.AddUPnPMapping;
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            UpdateFullscreenButtonText();

            GetEntity<Slider>("sldVolumeSfx").SliderValue = GameStatus.Instance.Options.SoundEffectsLevel;
            GetEntity<Slider>("sldVolumeMusic").SliderValue = GameStatus.Instance.Options.MusicLevel;
            GetEntity<Slider>("sldVolumeMusicInGame").SliderValue = GameStatus.Instance.Options.MusicLevelInGame;
            // Hue is stored inverted on the slider: a hue of 0.25 shows as 0.75, and
            // OnCrosshairColourChanged undoes it with 1 - 0.75 = 0.25.
            GetEntity<Slider>("sldCrosshairColour").SliderValue = 1.0f - ColourUtils.GetHue(GameStatus.Instance.Options.CrosshairColour);
            GetEntity<Slider>("sldStatBarsOpacity").SliderValue = GameStatus.Instance.Options.StatBarsOpacity;
            UpdateLanguageGui();
            UpdateUPNPGui();

            // The plain backdrop shows in menus and the in-game one over a loaded level.
            background.IsVisible = !SquareHeroesGame.Instance.IsLevelLoaded;
            backgroundInGame.IsVisible = SquareHeroesGame.Instance.IsLevelLoaded;

            // These snapshots let OK tell whether the language or UPnP setting changed during this
            // visit.
            prevLanguageCode = GameStatus.Instance.Options.LanguageCode;
            prevUPNP = GameStatus.Instance.Options.AddUPnPMapping;
            this.isSaving = false;
        }

        void UpdateLanguageGui()
        {
            txtLanguageOption.TextValue = GameStatus.Instance.Options.CurrentLanguage.GetTranslatedValue(parentGame.Resources);
        }

        private bool OnLanguageChanged(MenuOptionItem item, bool increment)
        {
            // Steps the language enum forward or back. Returning true accepts the change, and both
            // arrow buttons reuse this method with no menu item.
            GameStatus.Instance.Options.CurrentLanguage = GameStatus.Instance.Options.CurrentLanguage.NextEnumValue(increment);
            UpdateLanguageGui();
            return true;
        }

        private void OnLanguageRight(IClickable obj)
        {
            OnLanguageChanged(null, true);
        }

        private void OnLanguageLeft(IClickable obj)
        {
            OnLanguageChanged(null, false);
        }

        private void UpdateFullscreenButtonText()
        {
            // Labels the button with the mode a click would switch to, so it reads Windowed while
            // the game is fullscreen.
            GetEntity<Text>("txtFullscreen").TextValue = parentGame.IsFullscreen ? Strings.SettingsMenu_Item_Windowed : Strings.SettingsMenu_Item_FullScreen;
        }

        private void OnFullscreenClicked(MenuItem obj)
        {
            parentGame.ToggleFullscreen();

            // The stored flag is read back from the game after toggling rather than flipped on its
            // own.
            GameStatus.Instance.Options.IsFullscreen = parentGame.IsFullscreen;

            UpdateFullscreenButtonText();
        }

        private void OnControlsClicked(MenuItem obj)
        {
            parentGame.GetScreen<ControlsScreen>().Activate();
        }

        private void OnVolumeSfxChanged(Slider sld)
        {
            GameStatus.Instance.Options.SoundEffectsLevel = sld.SliderValue;
            parentGame.Audio.SetVolumeFX(sld.SliderValue);
            if (sfxPlayTimer.Ready)
            {
                parentGame.Audio.Play("MenuSelect");
                sfxPlayTimer.Reset();
            }
        }

        private void OnVolumeMusicChanged(Slider sld)
        {
            GameStatus.Instance.Options.MusicLevel = sld.SliderValue;
            // Menu and in-game music levels are stored separately, and only the one matching the
            // current context changes the music now playing.
            if (!IsInGame)
            {
                parentGame.Audio.SetVolumeSongs(sld.SliderValue);
            }
        }

        private void OnVolumeMusicInGameChanged(Slider sld)
        {
            GameStatus.Instance.Options.MusicLevelInGame = sld.SliderValue;
            if (IsInGame)
            {
                parentGame.Audio.SetVolumeSongs(sld.SliderValue);
            }
        }

        private void OnCrosshairColourChanged(Slider sld)
        {
            // The other three arguments are fixed at 1, so the slider changes only the hue.
            GameStatus.Instance.Options.CrosshairColour = ColourUtils.ColorFromHSV(1.0f - sld.SliderValue, 1.0f, 1.0f, 1.0f);
        }

        private void OnStatBarsOpacityChanged(Slider sld)
        {
            GameStatus.Instance.Options.StatBarsOpacity = sld.SliderValue;
            // Also copied into ValueBarImage.HiddenOpacity, so stat bars use it at once.
            ValueBarImage.HiddenOpacity = GameStatus.Instance.Options.StatBarsOpacity;
        }

        private void OnOkClicked(MenuItem mi)
        {
            // Ignores further OK presses once a save has started in this activation.
            if (isSaving)
                return;

            if (prevUPNP != GameStatus.Instance.Options.AddUPnPMapping)
            {
                // Display the message box
                if (GameStatus.Instance.Options.AddUPnPMapping)
                {
                    // Either message box saves and closes, whatever the response.
                    MessageBoxHelper.Show(Strings.SettingsMenu_Item_UPNP, Strings.SettingsMenu_Info_UPNP + "\n\n" + Strings.SettingsMenu_Info_Restart, (response) => { SaveAndClose(); });
                }
                else
                {
                    MessageBoxHelper.Show(Strings.SettingsMenu_Item_UPNP, Strings.SettingsMenu_Info_Restart, (response) => { SaveAndClose(); });
                }
            }
            else
            {
                SaveAndClose();
            }
        }

        private void SaveAndClose()
        {
            // A changed language is applied to the options and to the game before closing. Both
            // paths then close with a 0.1 timer and save.
            if (prevLanguageCode != GameStatus.Instance.Options.LanguageCode)
            {
                GameStatus.Instance.Options.ApplyLanguageChange();
                SquareHeroesGame.Instance.ApplyLanguageChange();
                Deactivate(0.1f);
                GameOptionsStorage.Save();
            }
            else
            {
                Deactivate(0.1f);
                GameOptionsStorage.Save();
            }

            isSaving = true;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            sfxPlayTimer.Update(dt);

            // Start acts as OK only when this is the top focused screen other than the console.
            if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this)
            {
                if (Input.ButtonJustDownMapped((int)MenuInputs.Menu_Start))
                {
                    OnOkClicked(null);
                }
            }
        }
    }
}
