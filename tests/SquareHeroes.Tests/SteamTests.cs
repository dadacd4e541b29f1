using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using SquareHeroes.Profile;
using Velrovia;
using Steamworks;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// Steam in the shared game window, both ways: with the Steam stand-in's client started for one
    /// user (STEAM_STANDIN_USER) and without it. SteamManager can be set up once a process, so each
    /// test ends it again; the sign-in runs offline (as /offline).
    /// </summary>
    [Collection("Game window")]
    public class SteamTests : IDisposable
    {
        /// <summary>
        /// Any id: the stand-in never asks for a restart through the client.
        /// </summary>
        const uint AppId = 0;

        readonly GameWindow window;
        readonly string[] variables = { "STEAM_STANDIN_USER", "STEAM_STANDIN_ID", "STEAM_STANDIN_DIR", "STEAM_STANDIN_GAMEPAD_TEXT" };
        readonly string[] values;
        readonly bool offline = Guide.SimulateOffline;
        readonly string folder = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));

        public SteamTests(GameWindow window)
        {
            this.window = window;
            values = Array.ConvertAll(variables, Environment.GetEnvironmentVariable);
            foreach (string variable in variables)
                Environment.SetEnvironmentVariable(variable, null);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", folder);
            Guide.SimulateOffline = true;
        }

        public void Dispose()
        {
            foreach (SignedInGamer gamer in SignedInGamer.SignedInGamers.Where(g => g.Id >= 900).ToList())
                Guide.SignOut(gamer);
            // Back on the main menu, the screens over it closed.
            for (GameScreen top = window.Game.GetTopScreenThatCanFocus(); !(top is MainMenu); top = window.Game.GetTopScreenThatCanFocus())
            {
                top.Deactivate();
                window.Game.RunOneFrame();
            }
            SteamManager.Shutdown();
            // Shutdown leaves IsInitalized set; the next test starts without Steam, as the game did.
            typeof(SteamManager).GetProperty(nameof(SteamManager.IsInitalized)).SetValue(null, false);
            for (int i = 0; i < variables.Length; i++)
                Environment.SetEnvironmentVariable(variables[i], values[i]);
            Guide.SimulateOffline = offline;

            // Back on the main menu, as the other window tests expect.
            foreach (GameScreen screen in new GameScreen[] { window.Game.GetScreen<ProfileCreateScreen>(), window.Game.GetScreen<ProfileSelectScreen>() })
                if (screen.IsActivated)
                    screen.Deactivate();
            Guide.StopSignIn();
            window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is MainMenu);
        }

        /// <summary>
        /// A hero stored on this machine, of the Steam user with that id (0: none).
        /// </summary>
        static void StoreHero(int id, string name, ulong steamId, params AchievementKey[] achievements)
        {
            PlayerProfile profile = PlayerProfile.CreateDefault(name);
            profile.PlatformUserType = steamId == 0 ? PlatformUserType.None : PlatformUserType.Steam;
            profile.PlatformUserId = steamId;
            foreach (AchievementKey key in achievements)
                profile.Achievements.SetIsComplete(key);
            Assert.True(GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Id = id, Gamertag = name, DisplayName = name, GamerData = profile.ToBytes() }));
        }

        /// <summary>
        /// The sign-in opened again, as the main menu opens it: the stored heroes in the profile list.
        /// </summary>
        ProfileSelectScreen ShowSignIn()
        {
            ProfileSelectScreen profileSelect = window.Game.GetScreen<ProfileSelectScreen>();
            if (profileSelect.IsActivated)
                profileSelect.Deactivate();
            Guide.StopSignIn();
            Guide.ShowSignIn(1, true);
            window.RunUntil(() => profileSelect.IsActivated);
            return profileSelect;
        }

        /// <summary>
        /// The stand-in's client started for the user, Steam set up as at the game's start (its
        /// first frame takes the user's stats), then the sign-in opened with the user's hero stored.
        /// </summary>
        PlayerInstanceSettings SignInSteamHero(int id, string name, ulong steamId, params AchievementKey[] achievements)
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", name);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_ID", steamId.ToString());
            Assert.Equal(InitializeSteamResult.Success, SteamManager.TryInitialize(AppId));
            window.Game.RunOneFrame();
            StoreHero(id, name, steamId, achievements);
            ShowSignIn();
            window.RunUntil(() => GameStatus.Instance.GetPlayerByGamerId(id) != null);
            return GameStatus.Instance.GetPlayerByGamerId(id);
        }

        [Fact]
        public void SteamHeroSignsInByItselfAndAnAwardedAchievementIsStoredOnSteam()
        {
            PlayerInstanceSettings hero = SignInSteamHero(901, "SteamHero", 76561190000000901UL);
            Assert.Equal("SteamHero", hero.Profile.GamerTag);

            // Finishing the tutorial earns Rookie.
            AchievementManager.OnTutorialComplete(new Player { PlayerInstanceSettings = hero });
            Assert.True(hero.Profile.Achievements.GetIsComplete(AchievementKey.Rookie));

            // What the client has stored, read again.
            SteamUserStats.RequestCurrentStats();
            window.Game.RunOneFrame();
            bool achieved;
            Assert.True(SteamUserStats.GetAchievement("Rookie", out achieved));
            Assert.True(achieved);
        }

        [Fact]
        public void AchievementLockedOnSteamIsRevokedFromTheSteamHeroAtSignIn()
        {
            // The stand-in's record of the user's achievements on Steam.
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "achievements-76561190000000902.txt"), new[] { "First Kill\t0", "Survivor\t1" });

            PlayerInstanceSettings hero = SignInSteamHero(902, "Revoked", 76561190000000902UL, AchievementKey.FirstKill);

            Assert.False(hero.Profile.Achievements.GetIsComplete(AchievementKey.FirstKill));
            Assert.True(hero.Profile.Achievements.GetIsComplete(AchievementKey.Survivor));
        }

        [Fact]
        public void TextTypedInSteamsGamepadDialogComesBackToTheScreenThatOpenedIt()
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Typist");
            Environment.SetEnvironmentVariable("STEAM_STANDIN_GAMEPAD_TEXT", "gg well played");
            Assert.Equal(InitializeSteamResult.Success, SteamManager.TryInitialize(AppId));

            string entered = null;
            TextInputManager.ShowDialog(false, "Chat", 7, "", (ok, text) => entered = ok ? text : "cancelled");
            window.RunUntil(() => entered != null);

            Assert.Equal("gg well", entered);
        }

        [Fact]
        public void WithoutTheClientSteamFailsAndTheStoredHeroesAreListedForSignIn()
        {
            Assert.Equal(InitializeSteamResult.Failed, SteamManager.TryInitialize(AppId));
            Assert.False(SteamManager.IsInitalized);

            StoreHero(801, "SteamOnly", 76561190000000801UL);
            StoreHero(802, "Local", 0);
            ProfileSelectScreen profileSelect = ShowSignIn();
            for (int i = 0; i < 10; i++)
                window.Game.RunOneFrame();

            Assert.DoesNotContain(SignedInGamer.SignedInGamers, g => g.Id == 801 || g.Id == 802);
            Assert.Equal(new[] { "SteamOnly", "Local", Guide.GuestGamerTag }, profileSelect.Gamers.Where(g => g.GamerId >= 800 || g.GamerId == 0).Select(g => g.Gamertag));
        }
    }
}
