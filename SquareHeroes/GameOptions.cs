using System;
using System.IO;
using System.Linq;
using Velrovia;
using Velrovia.Util;
using Velrovia.Inputs;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using SquareHeroes.Entities;
using System.Threading;
using System.Globalization;
using Microsoft.Xna.Framework.Input;
using Velrovia.IO;


namespace SquareHeroes
{
    public class GameOptions
    {
        public enum Languages 
        { 
            English,
            French, 
            German, 
            Spanish, 
            Italian, 
            Brazilian, 
            Japanese, 
            Russian, 
            Korean 
        };
        public string LanguageCode;
        /// <summary>
        /// An unknown or missing code reads as English, while the setter indexes the code table by
        /// the enum value, so the enum order must match s_languageCodes.
        /// </summary>
        public Languages CurrentLanguage { get { int langIndex = Array.IndexOf(s_languageCodes, LanguageCode); if (langIndex >= 0) return (Languages)langIndex; else return Languages.English; } set { LanguageCode = s_languageCodes[(int)value]; } }
        public bool HasNotifiedOfMusicError;
        public bool IsFullscreen = true;
        public bool VSync = true;
        public int WindowedResWidth = 1280;
        public int WindowedResHeight = 720;
        public float SoundEffectsLevel = 0.5f;
        public float MusicLevel = 0.7f;
        public float MusicLevelInGame = 0.3f; 
        public bool AutoEquipNewItems = true;
        public Color CrosshairColour = Color.Red;
        public bool AddUPnPMapping;
        public float StatBarsOpacity = 0.4f;
        public bool IsFirstRunEver = true;
        public InputKey[] InputKeys;
        public InputButton[] InputButtons;
        public bool ReplaceInactivePlayersWithBots = true;
        public bool PreferControllersIfConnected = true;

        public LevelScenario LastScenario { get { return GameStatus.Instance.Scenario; } set { GameStatus.Instance.Scenario = value; } }

        internal void OnLoaded()
        {
            ValueBarImage.HiddenOpacity = GameStatus.Instance.Options.StatBarsOpacity;

            // A missing array (first run or an older file) is filled with defaults; otherwise the
            // saved bindings are pushed into the global input tables.
            if (InputKeys == null) SetKeysToDefault(); else ApplyKeyInputs();
            if (InputButtons == null) SetButtonsToDefault(); else ApplyButtonInputs();

            // Ensure that the selected language is valid
            if (String.IsNullOrEmpty(LanguageCode))
            {
                // Tries the full culture name first, then its two-letter language, so "pt-br" can
                // match exactly while "fr-ca" falls back to "fr".
                string culture = Thread.CurrentThread.CurrentCulture.Name.ToLower();
                string cultureLanguage = culture.Length <= 2 ? culture : culture.Substring(0, 2);                

                if (s_languageCodes.Contains(culture))
                    LanguageCode = culture;
                else if (s_languageCodes.Contains(cultureLanguage))
                    LanguageCode = cultureLanguage;
                else
                    LanguageCode = s_languageCodes[0];
            }

            ApplyLanguageChange();
        }

        public void ApplyButtonInputs()
        {
            foreach (InputButton ib in InputButtons)
                PlayerInputState.BUTTONS[(int)ib.Input] = ib.Button;
        }
        public void ApplyKeyInputs()
        {
            foreach (InputKey ik in InputKeys)
                PlayerInputState.KEYS[(int)ik.Input] = ik.Key;            
        }

        public void ApplyLanguageChange()
        {
            // Set the culture if it isn't already
            if (!Thread.CurrentThread.CurrentCulture.Name.StartsWith(LanguageCode))
            {
                CultureInfo newCulture = CultureInfo.CreateSpecificCulture(LanguageCode);
                Thread.CurrentThread.CurrentCulture = newCulture;
                Thread.CurrentThread.CurrentUICulture = newCulture;
            }

            // Enable word wrap on needed languages
            // Wordwrap is auto-enabled on japanese
            int langIndex = Array.IndexOf(s_languageCodes, LanguageCode);
            // Japanese keeps words together when wrapping; every other language, including an
            // unknown code, uses normal wrapping.
            if (langIndex == (int)Languages.Japanese)
                TextElement.WrapTechnique = WrapTechnique.HoldWordsTogether;
            else
                TextElement.WrapTechnique = WrapTechnique.Normal;
        }

        /// <summary>
        /// The array is indexed by the enum value, so PlayerInputs must be numbered from zero with
        /// no gaps, and DEFAULT_KEYS must cover every value.
        /// </summary>
        public void SetKeysToDefault()
        {
            Array keys = Enum.GetValues(typeof(PlayerInputs));
            InputKeys = new InputKey[keys.Length];
            foreach (PlayerInputs v in keys)
                InputKeys[(int)v] = new InputKey { Input = v, Key = PlayerInputState.DEFAULT_KEYS[(int)v] };
        }

        public void SetButtonsToDefault()
        {
            Array keys = Enum.GetValues(typeof(PlayerInputs));
            InputButtons = new InputButton[keys.Length];
            foreach (PlayerInputs v in keys)
                InputButtons[(int)v] = new InputButton { Input = v, Button = PlayerInputState.DEFAULT_BUTTONS[(int)v] };
        }

        /// <summary>
        /// A key belongs to only one input: when it is assigned, any other input holding the same
        /// key is cleared to NoButton.
        /// </summary>
        internal void SetInputKey(PlayerInputs input, ButtonGeneric key)
        {
            for (int i = 0; i < InputKeys.Length; i++)
            {
                if (InputKeys[i].Input == input)
                    InputKeys[i].Key = key;
                else if (InputKeys[i].Key == key)
                    InputKeys[i].Key = ButtonGeneric.NoButton;
            }
        }

        internal ButtonGeneric? GetInputKey(PlayerInputs input)
        {
            for (int i = 0; i < InputKeys.Length; i++)
                if (InputKeys[i].Input == input)
                    return InputKeys[i].Key;
            return null;
        }
        internal GamePadButton? GetInputButton(PlayerInputs input)
        {
            for (int i = 0; i < InputButtons.Length; i++)
                if (InputButtons[i].Input == input)
                    return InputButtons[i].Button;
            return null;
        }

        internal PlayerInputs? GetInputForButton(GamePadButton button)
        {
            for (int i = 0; i < InputButtons.Length; i++)
                if (InputButtons[i].Button == button)
                    return InputButtons[i].Input;
            return null;
        }

        /// <summary>
        /// As with keys, a gamepad button is taken from any other input that held it, which then
        /// falls back to xButton.
        /// </summary>
        internal void SetInputButton(PlayerInputs input, GamePadButton button)
        {
            for (int i = 0; i < InputButtons.Length; i++)
            {
                if (InputButtons[i].Input == input)
                    InputButtons[i].Button = button;
                else if (InputButtons[i].Button == button)
                    InputButtons[i].Button = GamePadButton.xButton;
            }
        }

        /// <summary>
        /// The order must match the Languages enum, because the enum value is used as an index into
        /// this table.
        /// </summary>
        private static string[] s_languageCodes = { "en", "fr", "de", "es", "it", "pt-br", "ja", "ru", "ko" };
    }

    public static class GameOptionsStorage
    {
        private const string FileName = "options.xml";
        private static string FilePath;
        
        static GameOptionsStorage()
        {
            FilePath = ApplicationData.GetFullPath(FileName);
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed save never interrupts the game.
        /// </summary>
        public static void Save()
        {

            GameOptions options = GameStatus.Instance.Options;
            
            try
            {
                XmlSerializerUtil.SaveAbsolute<GameOptions>(FilePath, options);      
            }
            catch (Exception e)
            {
                string msg = e.GetFullMessage();
                SquareHeroesGame.Log(LogCategory.Error, "Error saving options.xml", msg);
            }
        }
        public static void Load()
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    // A corrupt file is logged, and the options then fall to whatever was already
                    // set, or to defaults if that is null.
                    GameStatus.Instance.Options = XmlSerializerUtil.LoadAbsolute<GameOptions>(FilePath);
                }
                catch (Exception e)
                {
                    string msg = e.GetFullMessage();
                    SquareHeroesGame.Log(LogCategory.Error, "Error loading options.xml", msg);
                }

            }

            if (GameStatus.Instance.Options == null)
                GameStatus.Instance.Options = new GameOptions();

            // OnLoaded always runs, even on freshly created defaults, so bindings and language are
            // always applied.
            GameStatus.Instance.Options.OnLoaded();
        }
    }
    static class DeploymentUtils
    {
        public static bool GetIsFirstRun()
        {            
            return GameStatus.Instance.Options.IsFirstRunEver;
        }
    }
}
