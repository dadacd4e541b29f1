using System.Linq;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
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
    /// The tournament, from the main menu's Tournament in the shared game window, played by the
    /// guest signed in from the sign-in screen (with a hero's profile where it matters). Each test
    /// ends on the main menu, nobody signed in.
    /// </summary>
    [Collection("Game window")]
    public class TournamentTests
    {
        readonly GameWindow window;

        public TournamentTests(GameWindow window)
        {
            this.window = window;
        }

        SquareHeroesGame Game
        {
            get { return window.Game; }
        }

        LevelScreen Level
        {
            get { return Game.CurrentLevel; }
        }

        void RunFor(double seconds)
        {
            for (int frame = 0; frame < seconds * 60; frame++)
            {
                Game.RunOneFrame();
            }
        }

        /// <summary>
        /// The guest signs in, on the keyboard and with that profile, and Tournament is pressed:
        /// the hub, in play.
        /// </summary>
        void StartTournament(PlayerProfile profile)
        {
            Guide.ShowSignIn(1, false);
            ProfileSelectScreen select = Game.GetScreen<ProfileSelectScreen>();
            window.RunUntil(() => select.IsActivated, 10);
            select.SignIn(select.Gamers.First(g => Guide.GetIsGuestGamertag(g.Gamertag)), PlatformUserType.None);
            // Signed in once the screen takes input again; then it is closed.
            window.RunUntil(() => GameStatus.Instance.Players.Count == 1 && select.GetEntity<MenuItem>("mnuNewProfile").MenuItemEnabled && select.HasInput, 10);
            select.SetSelectedItem(select.GetEntity<MenuItem>("mnuClose").MenuItemId);
            window.Press(Keys.Enter);
            window.RunUntil(() => Game.GetTopScreenThatCanFocus() is MainMenu);

            PlayerInstanceSettings hero = GameStatus.Instance.Players[0];
            profile.GamerId = hero.Profile.GamerId;
            hero.Profile = profile;
            Input.LastNormalisedInputDevice = InputDevice.Keyboard1;

            Assert.IsType<MainMenu>(Game.GetTopScreenThatCanFocus());
            window.Execute("mnuPlay");
            window.RunUntil(() => GameStatus.Instance.IsTournamentHubLevel && Level.LevelController.LevelState == LevelState.InGame, 10);
        }

        /// <summary>
        /// Pressed through, one entry after another.
        /// </summary>
        void ReadDialog(DialogFoeScreen dialog)
        {
            window.RunUntil(() => dialog.IsActivated, 10);
            for (int entry = 0; dialog.IsActivated; entry++)
            {
                Assert.True(entry < 40, "the dialog ends");
                RunFor(0.6);
                if (dialog.IsActivated)
                {
                    window.Press(Keys.Escape);
                }
            }
        }

        /// <summary>
        /// Through the hub's door (as the door does) to the next level: its foe dialog read, the
        /// loadout readied, the match under way.
        /// </summary>
        void EnterNextLevel(bool throughDoor = true)
        {
            if (throughDoor)
            {
                Game.LoadNextScenario();
            }
            ReadDialog(Game.GetScreen<DialogFoeScreen>("dialogFoe"));

            LoadoutScreen loadout = Game.GetScreen<LoadoutScreen>("loadout0");
            window.RunUntil(() => Game.GetTopFocusNonConsoleScreen() == loadout);
            loadout.SetSelectedItem(loadout.GetEntity<MenuItem>("mnuReady").MenuItemId);
            window.Press(Keys.Enter);
            window.RunUntil(() => Level.LevelController.LevelState == LevelState.InGame, 10);
        }

        /// <summary>
        /// The hero's blows fell the foe each time it is back, until the match is over.
        /// </summary>
        void BeatFoe()
        {
            LevelScreen level = Level;
            Player hero = level.AllPlayers.Single(p => p.IsLocalHumanPlayer);
            Player foe = level.AllPlayers.Single(p => p.IsBot);
            for (int blow = 0; level.LevelController.LevelState == LevelState.InGame; blow++)
            {
                Assert.True(blow < 30, "the match ends");
                window.RunUntil(() => foe.IsAlive || level.LevelController.LevelState != LevelState.InGame, 10);
                if (level.LevelController.LevelState == LevelState.InGame)
                {
                    foe.DoHit(10000, DamageType.Melee, foe.Position, hero, hero, null);
                }
            }
        }

        /// <summary>
        /// Back on the main menu, nobody signed in (without asserting, so a test's own failure
        /// is the one reported).
        /// </summary>
        void EndOnMainMenu()
        {
            if (Level != null)
            {
                Game.ReturnToMenu();
            }
            for (int frame = 0; frame < 600 && (Level != null || Game.GetScreen<FadeScreen>().IsActivated); frame++)
            {
                Game.RunOneFrame();
            }
            GameStatus.Instance.IsTournament = false;
            Game.GetScreen<ProfileSelectScreen>().Deactivate();
            foreach (SignedInGamer gamer in Gamer.SignedInGamers.ToList())
            {
                Guide.SignOut(gamer);
            }
            // The last level's bots are left over.
            GameStatus.Instance.Players.Clear();
            Game.RunOneFrame();
        }

        [Fact]
        public void WinningATournamentLevelSetsItsBitAndReturnsToTheHub()
        {
            try
            {
                PlayerProfile profile = PlayerProfile.CreateGuest();
                profile.IsTutorialComplete = true;
                StartTournament(profile);

                EnterNextLevel();
                Assert.Equal(0, GameStatus.Instance.TournamentLevelId);
                Assert.False(GameStatus.Instance.IsTournamentHubLevel);
                Assert.Equal(TournamentCharacter.Robot, Level.AllPlayers.Single(p => p.IsBot).PlayerInstanceSettings.BotInstance.Character);

                BeatFoe();
                Assert.True(profile.Tournament.GetIsComplete(0));
                Assert.False(profile.Tournament.GetIsComplete(1));

                window.RunUntil(() => GameStatus.Instance.IsTournamentHubLevel && Level.LevelController.LevelState == LevelState.InGame, 20);
                Assert.Equal(TournamentLevelResult.None, GameStatus.Instance.TournamentLastResult);
            }
            finally
            {
                EndOnMainMenu();
            }
        }

        [Fact]
        public void WinningTheFinalShowsTheCreditsAndCompletesTheTournament()
        {
            try
            {
                PlayerProfile profile = PlayerProfile.CreateGuest();
                profile.IsTutorialComplete = true;
                for (int id = 0; id < 17; id++)
                {
                    profile.Tournament.SetIsComplete(id);
                }
                StartTournament(profile);

                // The door leads to level 17, Kingslayer: the hero who slays the alien king wins it.
                EnterNextLevel();
                Assert.Equal(17, GameStatus.Instance.TournamentLevelId);
                Assert.True(GameStatus.Instance.IsKingslayerMode);
                BeatFoe();
                Assert.True(profile.Tournament.GetIsComplete(17));

                // Then the final, against the alien king, on the hub.
                window.RunUntil(() => GameStatus.Instance.IsFinalLevel && Level != null, 30);
                EnterNextLevel(false);
                Assert.True(GameStatus.Instance.IsFinalLevel);
                Assert.True(GameStatus.Instance.IsTournamentHubLevel);
                Assert.True(Level.AllPlayers.Single(p => p.IsBot).IsAlienKing);

                BeatFoe();
                Assert.True(profile.Tournament.GetIsComplete(18));

                // The scientist's word on the win, then the credits, which end on the main menu.
                Assert.Equal("FoeDialog_Win_A", GameStatus.Instance.Scenario.TournamentDialogs[0].Dialog);
                ReadDialog(Game.GetScreen<DialogFoeScreen>("dialogFoe"));
                CreditsScreen credits = Game.GetScreen<CreditsScreen>("creditsScreen");
                window.RunUntil(() => credits.IsActivated, 5);
                for (int step = 0; credits.IsActivated; step++)
                {
                    Assert.True(step < 2000, "the credits end");
                    credits.Update(2);
                }
                window.RunUntil(() => Level == null && Game.GetTopScreenThatCanFocus() is MainMenu, 5);
                Assert.Equal(19, profile.TournamentLevelsComplete);
            }
            finally
            {
                EndOnMainMenu();
            }
        }

        /// <summary>
        /// The tutorial's screen and level updated for that long with those keys down, as the
        /// game's frames would.
        /// </summary>
        void Play(TutorialScreen tutorial, float seconds, params Keys[] keys)
        {
            LevelScreen level = Level;
            for (float t = 0; t < seconds; t += 1 / 60f)
            {
                Input.LastKeyboardState = Input.CurrentKeyboardState;
                Input.CurrentKeyboardState = new KeyboardState(keys);
                tutorial.Update(1 / 60f);
                level.Update(1 / 60f);
                Game.ProcessAddRemoveInserts();
            }
        }

        static bool IsStepShown(TutorialScreen tutorial, TutorialState step)
        {
            return tutorial.IsActivated && tutorial.GetEntity<Text>("text0" + (int)step).IsVisible;
        }

        [Fact]
        public void TutorialCompletesOnTheInputsItsStepsAskFor()
        {
            try
            {
                // A new hero: the tutorial starts on the hub.
                PlayerProfile profile = PlayerProfile.CreateDefault("Tess");
                StartTournament(profile);
                TutorialScreen tutorial = Game.GetScreen<TutorialScreen>();
                Assert.True(IsStepShown(tutorial, TutorialState.Hello));
                Player hero = Level.AllPlayers.Single(p => p.IsLocalHumanPlayer);

                Play(tutorial, 11);
                Assert.True(IsStepShown(tutorial, TutorialState.Melee));
                Play(tutorial, 2.5f);
                Assert.True(Level.GetEntity<EnemySpawnZone>("aliens1").IsActivated);

                // The loot of the aliens whacked buys the first gun; E takes it in hand.
                hero.CollectLoot(hero.GetCostOfNextUnlock(), PickupType.JewelRed);
                Play(tutorial, 1.2f);
                Assert.True(IsStepShown(tutorial, TutorialState.WeaponToggle));
                Play(tutorial, 0.1f, Keys.E);
                Play(tutorial, 1.2f);
                Assert.Equal(WeaponSlot.Light, hero.ActiveWeaponSlot);
                Assert.True(IsStepShown(tutorial, TutorialState.Aiming));

                // More aliens shot: the heavy gun; then E held opens the radial menu, the arrow
                // up picks the melee weapon, and letting go of E takes it.
                hero.CollectLoot(hero.GetCostOfNextUnlock(), PickupType.JewelRed);
                Play(tutorial, 1.2f);
                Assert.True(IsStepShown(tutorial, TutorialState.RadialMenu));
                Play(tutorial, 0.5f, Keys.E);
                Play(tutorial, 0.3f, Keys.E, Keys.Up);
                Play(tutorial, 1.2f, Keys.Up);
                Assert.Equal(WeaponSlot.Melee, hero.ActiveWeaponSlot);
                Assert.True(IsStepShown(tutorial, TutorialState.Goodbye));

                Play(tutorial, 11);
                Assert.False(tutorial.IsActivated);
                Assert.True(profile.IsTutorialComplete);
                Assert.True(profile.Achievements.GetIsComplete(AchievementKey.Rookie));
            }
            finally
            {
                EndOnMainMenu();
            }
        }
    }
}
