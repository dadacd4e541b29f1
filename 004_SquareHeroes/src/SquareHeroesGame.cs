using System;
using Velrovia;
using Velrovia.IO;
using SquareHeroes.Menu;

namespace SquareHeroes
{
    /// <summary>
    /// The game: at start it opens the log, preloads the sounds, loads the GameSettings data file, creates every screen
    /// it lists (each registered under its ScreenName, then each initialized) and activates the
    /// splash.
    /// </summary>
    public class SquareHeroesGame : VelroviaGame
    {
        public static SquareHeroesGame Instance { get; private set; }

        public GameSettings Settings { get; private set; }

        public Version Version
        {
            get { return typeof(SquareHeroesGame).Assembly.GetName().Version; }
        }

        public SquareHeroesGame(string[] args)
            : base(args)
        {
            Instance = this;
            IsMouseVisible = true;
        }

        public static void Log(LogCategory category, string type, string msg)
        {
            Logger.Log(category, type, msg);
        }

        protected override void Initialize()
        {
            // Config's default level; Config.UpdateFromCommandLine(this) and Config.LogCategory
            // (the /log switch) come here once Config.cs is in the build (it needs Guide).
            Logger.Init(LogCategory.Error);

            base.Initialize();
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            // Until Sounds.cs is in the build (it needs Songs and so GameStatus, and MenuScreen),
            // only the splash's sound is preloaded, as Sounds.LoadSfx(Audio) preloads it.
            Audio.PreloadSoundEffect("splash", "Audio\\Sfx\\licks\\lick_5", false);

            Settings = Content.Load<GameSettings>("GameSettings");

            foreach (GameScreenSettings screenSettings in Settings.GameScreens)
            {
                AddScreen(screenSettings.ScreenName, screenSettings.CreateScreen());
                Log(LogCategory.Info, "Screen created", screenSettings.ScreenName + " (" + screenSettings.ScreenClass + ")");
            }

            // Every screen exists before any is initialized, as screens look each other up then.
            foreach (GameScreenSettings screenSettings in Settings.GameScreens)
            {
                GetScreen<GameScreen>(screenSettings.ScreenName).Initialize(this);
            }

            GetScreen<SplashScreen>().Activate();
        }
    }
}
