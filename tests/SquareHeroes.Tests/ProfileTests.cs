extern alias GameServerStandIn;

using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Velrovia.UI;
using SquareHeroes.Menu;
using SquareHeroes.Profile;
using SquareHeroes.Resources;
using Xunit;
using StandIn = GameServerStandIn::GameServer;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// A hero's profile as it is kept in the gamer cache and sent to the server: PlayerProfile's
    /// own bytes.
    /// </summary>
    public class ProfileTests
    {
        /// <summary>
        /// Every part is set away from its default, so a field dropped by the bytes fails the round
        /// trip.
        /// </summary>
        static PlayerProfile PlayedProfile()
        {
            PlayerProfile profile = PlayerProfile.CreateDefault("Aster");
            profile.PlatformUserType = PlatformUserType.Steam;
            // Above the uint range, so all 64 bits must be kept.
            profile.PlatformUserId = 76561190000000042UL;
            profile.GamerId = 1234;
            profile.XP = 5400;
            profile.XPMonthly = 300;
            profile.XPMonthlyLastId = 7;
            profile.Level = 12;
            profile.ColourAsInt = 0x336699;
            profile.Hat = 3;
            profile.Loadout = new Loadout(2, 1, 4, 3, 5);
            profile.Stats.KillsPlayer = 40;
            // Above 65535, so a 16-bit field would wrap.
            profile.Stats.KillsAlien = 70000;
            profile.Stats.DeathsBot = 9;
            profile.Stats.GamesWonInternet = 6;
            profile.Stats.GamesWonTournament = 2;
            profile.Stats.KillStreakMax = 8;
            profile.Achievements.SetIsComplete(AchievementKey.FirstKill);
            profile.Achievements.SetIsComplete(AchievementKey.HiTech);
            profile.HatsUnlockedStatus.SetIsComplete(AchievementKey.Sapper);
            profile.Tournament.SetIsComplete(0);
            // Bit 17 lies past the first two bytes; bit 1 stays clear so that an unset bit is
            // checked too.
            profile.Tournament.SetIsComplete(17);
            profile.IsTutorialComplete = true;
            profile.LastUpdatedUTC = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            return profile;
        }

        [Fact]
        public void PlayedProfileSurvivesItsBytes()
        {
            PlayerProfile before = PlayedProfile();

            PlayerProfile after;
            Assert.Equal(ParseProfileResult.Success, PlayerProfile.TryReadFromBytes(before.ToBytes(), out after));

            // The whole text first, then fields one by one.
            Assert.Equal(before.ToString(), after.ToString());
            Assert.Equal(PlatformUserType.Steam, after.PlatformUserType);
            Assert.Equal(76561190000000042UL, after.PlatformUserId);
            Assert.Equal(1234, after.GamerId);
            Assert.Equal("Aster", after.GamerTag);
            Assert.Equal(12, after.Level);
            Assert.Equal(new byte[] { 2, 1, 4, 3, 5 }, new[] { after.Loadout.Slot1, after.Loadout.Slot2, after.Loadout.Slot3, after.Loadout.Slot4, after.Loadout.Slot5 });
            Assert.Equal(70000u, after.Stats.KillsAlien);
            // Not stored as such: 6 Internet wins plus 2 Tournament wins.
            Assert.Equal(8, after.Stats.GamesWonTotal);
            Assert.Equal(before.Achievements.StatusBits, after.Achievements.StatusBits);
            Assert.Equal(before.HatsUnlockedStatus.StatusBits, after.HatsUnlockedStatus.StatusBits);
            Assert.True(after.Tournament.GetIsComplete(17));
            Assert.False(after.Tournament.GetIsComplete(1));
            Assert.True(after.IsTutorialComplete);
            Assert.Equal(before.LastUpdatedUTC, after.LastUpdatedUTC);
        }

        [Fact]
        public void CutShortBytesAreCorrupted()
        {
            byte[] bytes = PlayedProfile().ToBytes();

            PlayerProfile profile;
            // Three bytes short must fail as corrupted and give no profile.
            Assert.Equal(ParseProfileResult.FailedCorrupted, PlayerProfile.TryReadFromBytes(bytes.AsSpan(0, bytes.Length - 3).ToArray(), out profile));
            Assert.Null(profile);
        }

        [Fact]
        public void ProfileOfANewerVersionIsRefused()
        {
            byte[] bytes = PlayedProfile().ToBytes();
            // The first two bytes are the version, as a ushort in this machine's byte order; one
            // more is a version newer than this build reads.
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 2), (ushort)(BitConverter.ToUInt16(bytes, 0) + 1));

            PlayerProfile profile;
            Assert.Equal(ParseProfileResult.FailedProfileForNewerVersion, PlayerProfile.TryReadFromBytes(bytes, out profile));
            Assert.Null(profile);
        }
    }

    /// <summary>
    /// The hero screens in the shared game window.
    /// </summary>
    [Collection("Game window")]
    public class ProfileScreenTests
    {
        readonly GameWindow window;

        public ProfileScreenTests(GameWindow window)
        {
            this.window = window;
        }

        [Fact]
        public void NewHeroWithAnEmptyOrBadNameIsRefusedWithItsMessage()
        {
            SquareHeroesGame game = window.Game;
            ProfileCreateScreen create = game.GetScreen<ProfileCreateScreen>();
            // false means a new hero is made, not one edited.
            create.IsEditMode = false;
            create.Activate();
            try
            {
                // A name of spaces only and one with '!' must both give the invalid-name box.
                foreach (string name in new[] { "  ", "Zed!" })
                {
                    create.GetEntity<TextInput>("txtNameInput").TextValue = name;
                    MenuItem ok = create.GetEntity<MenuItem>("mnuOK");
                    ok.OnItemExecuted(ok);

                    window.RunUntil(() => game.GetTopFocusNonConsoleScreen() is MessageBoxScreen);
                    MessageBoxScreen box = (MessageBoxScreen)game.GetTopFocusNonConsoleScreen();
                    Assert.Equal(Strings.MessageBox_InvalidName_Title, box.txtTitle.TextValue);
                    Assert.Equal(Strings.MessageBox_InvalidName_Text, box.txtMessage.TextValue);
                    // The refusal must not leave the game busy.
                    Assert.False(SquareHeroesGame.IsBusy);
                    box.Deactivate();
                    // The next name is tried only once the create screen is back on top.
                    window.RunUntil(() => game.GetTopFocusNonConsoleScreen() == create);
                }
            }
            finally
            {
                create.Deactivate();
                // Later tests start from the main menu.
                window.RunUntil(() => game.GetTopScreenThatCanFocus() is MainMenu);
            }
        }

        [Fact]
        public void RetrievedHeroIsListedWithItsProfileAfterARestart()
        {
            SquareHeroesGame game = window.Game;
            // A hero of level 12 the game's server holds, none stored on this machine.
            string data = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N") + ".json");
            PlayerProfile held = PlayerProfile.CreateDefault("Keeper");
            held.Level = 12;
            held.XP = 5400;
            // The Id is kept to delete the local copy in finally.
            int id = new StandIn.HeroStore(data).Add("Keeper", "", SignInScreen.GetPassHash("test"), default, 0, held.ToBytes()).Id;
            Action stopServer = window.StartServer(data);
            ProfileSelectScreen select = game.GetScreen<ProfileSelectScreen>();
            try
            {
                // Choose Your Hero, Retrieve Hero, the name typed, OK: the hero signs in.
                Guide.StopSignIn();
                // Sign-in is stopped first so that it is shown anew.
                Guide.ShowSignIn(1, true);
                window.RunUntil(() => select.IsActivated);
                ProfileRetrieveScreen retrieve = game.GetScreen<ProfileRetrieveScreen>();
                retrieve.Activate();
                retrieve.GetEntity<TextInput>("txtNameInput").TextValue = "Keeper";
                MenuItem ok = retrieve.GetEntity<MenuItem>("mnuOK");
                ok.OnItemExecuted(ok);
                window.RunUntil(() => GameStatus.Instance.Players.Count == 1 && !retrieve.IsActivated, 10);
                Guide.SignOut(Gamer.SignedInGamers.Single());

                // The game started again: Choose Your Hero reads the stored heroes anew.
                Guide.StopSignIn();
                Guide.ShowSignIn(1, true);
                window.RunUntil(() => select.IsActivated);
                // The listed profile is the copy kept on this machine; level and XP prove it holds
                // the server's bytes.
                PlayerProfile listed = Assert.IsType<PlayerProfile>(select.Gamers.Single(g => g.Gamertag == "Keeper").Tag);
                Assert.Equal(12, listed.Level);
                Assert.Equal(5400, listed.XP);
            }
            finally
            {
                // Copied first, as signing out changes the list.
                foreach (SignedInGamer gamer in Gamer.SignedInGamers.ToList())
                    Guide.SignOut(gamer);
                select.Deactivate();
                Guide.StopSignIn();
                // MenuTests asserts no players at its start.
                window.RunUntil(() => game.GetTopScreenThatCanFocus() is MainMenu && GameStatus.Instance.Players.Count == 0);
                stopServer();
                // Otherwise later runs would list Keeper among the stored heroes.
                GamersLocalStorage.TryDeleteStoredGamer(id);
            }
        }
    }
}
