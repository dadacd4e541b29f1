/*
 * Runs real levels of the shared game window frame by frame. Match starts an offline match through
 * the Create Game menus, signing a hero in first when no player is there, and readies the
 * loadouts. Its Step calls the game's non-public Update (and every tenth step DoDraw) with a
 * GameTime it builds itself, and Hold puts keys into the keyboard's own key list. MatchTests gets
 * the menus back in its constructor and calls Match.Leave in Dispose, so each test starts from the
 * main menu with no hero. total and frames are static, so game time and the draw count carry on
 * from one test to the next.
 */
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
    /// drawn (drawn only: the game's own tick would update it again by the real time gone, so
    /// its time would run ahead of the steps on a slow machine). Held keys go down on the
    /// display's keyboard, as the game reads it each frame.
    /// </summary>
    public static class Match
    {
        /// <summary>
        /// Update is protected on Game, so it is fetched by reflection once. Step can then run
        /// exactly one update per call, without the catch-up of the game's own tick.
        /// </summary>
        static readonly MethodInfo update = typeof(Game).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly MethodInfo draw = typeof(Game).GetMethod("DoDraw", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// This is the list object the Keyboard class itself holds, not a copy. A key added here
        /// reads as down from the next update on, until it is removed or Leave clears the list.
        /// </summary>
        static readonly List<Keys> keysDown = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        /// <summary>
        /// Counts the game time of every Step in the process and is never reset. Each GameTime
        /// passed on is 1/60 s past the one before, even across tests.
        /// </summary>
        static TimeSpan total;
        static int frames;

        /// <summary>
        /// Hero stores the gamer under this id and Leave deletes that stored gamer by it, so the
        /// two must agree.
        /// </summary>
        const int HeroId = 4321;

        /// <summary>
        /// Signs a hero in from the hero list, as a user does after the main menu asks who plays,
        /// and closes the list; the hero has no server, so it signs in locally, with a new profile.
        /// </summary>
        public static void Hero(GameWindow window)
        {
            // The hero stored as the create screen leaves it, with no profile data yet.
            GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Id = HeroId, Gamertag = "Tester", DisplayName = "Tester", Email = "tester@example.com" });
            ProfileSelectScreen select = window.Game.GetScreen<ProfileSelectScreen>();
            // Any sign-in under way is stopped before a new one is shown, so the list opens again
            // and holds the gamer just stored.
            Guide.StopSignIn();
            Guide.ShowSignIn(1, true);
            // Gamers stays null until the list has loaded. Both conditions are needed before a
            // gamer can be picked from it.
            window.RunUntil(() => select.IsActivated && select.Gamers != null, 10);
            // Single throws unless exactly one listed gamer has this gamertag.
            select.SignIn(select.Gamers.Single(g => g.Gamertag == "Tester"), PlatformUserType.None);
            // The sign-in counts as done only once GameStatus holds the player.
            window.RunUntil(() => GameStatus.Instance.Players.Count == 1, 10);
            // Back closes the list.
            window.RunUntil(() => select.HasInput, 10);
            // The close item is picked by its name and entered with Enter. Press waits until the
            // list takes input before it feeds the key.
            select.SetSelectedItem(select.GetEntity<MenuItem>("mnuClose").MenuItemId);
            window.Press(Keys.Enter);
            window.RunUntil(() => !select.IsActivated);
            window.BackToMainMenu();
        }

        /// <summary>
        /// Create Game, Offline, the scenario's mode, map, win condition and bots, then Play; the
        /// loadout readied as shown; back when the match is on.
        /// </summary>
        public static LevelScreen Play(GameWindow window, GameMode mode, WinCondition condition, int value, int bots, int levelId = 0)
        {
            // A test that has already called Hero, such as one that changes the profile's hat
            // first, keeps that hero and its changes.
            if (GameStatus.Instance.Players.Count == 0)
            {
                Hero(window);
            }
            // The keys pressed so far were the keyboard's.
            Input.LastNormalisedInputDevice = InputDevice.Keyboard1;

            // Precondition: the main menu has focus. The constructor's BackToMainMenu and the last
            // test's Leave see to this.
            Assert.IsType<MainMenu>(window.Game.GetTopScreenThatCanFocus());
            window.Execute("mnuCreateGame");
            CreateGameMenu create = Assert.IsType<CreateGameMenu>(window.Game.GetTopScreenThatCanFocus());

            create.SetSelectedItem(create.GetEntity<MenuItem>("mnuType").MenuItemId);
            // Left steps through the session types. At most three presses are tried, so Offline
            // must lie within three steps of the current type, or the assert below fails.
            for (int i = 0; i < 3 && create.scenario.SessionType != GameSessionType.Offline; i++)
            {
                window.Press(Keys.Left);
            }
            Assert.Equal(GameSessionType.Offline, create.scenario.SessionType);
            // The scenario is set on the menu's own object rather than through its items. Only the
            // session type has to be chosen by keys.
            create.scenario.Mode = mode;
            create.scenario.LevelId = levelId;
            // One seat beyond the bots, for the hero. For example, 3 bots give MaxPlayers 4, the
            // four players the deathmatch test counts.
            create.scenario.MaxPlayers = bots + 1;
            create.scenario.BotCount = bots;
            create.scenario.BotSkill = BotSkill.Medium;
            // With rotation on, a finished match goes on to the next map; the deathmatch test sees
            // LevelId go from 0 to 1.
            create.scenario.MapRotation = MapRotation.On;
            create.scenario.WinConditionOption = new WinConditionOption { Condition = condition, Value = value };

            window.Execute("mnuPlay");
            // From here on, frames are run with Step rather than the window's RunOneFrame. 300
            // frames is 5 s of game time for the level to load.
            RunUntil(window, () => window.Game.CurrentLevel != null, 300);
            return Ready(window, window.Game.CurrentLevel);
        }

        /// <summary>
        /// Runs the level until its loadouts show, readies them, and runs until the match is on.
        /// </summary>
        public static LevelScreen Ready(GameWindow window, LevelScreen level)
        {
            // A level counts as ready only once it is initialized and at least one loadout screen
            // shows. 600 frames is 10 s of game time.
            RunUntil(window, () => level.IsInitialized && level.LevelController.ActiveLoadoutScreenCount > 0, 600);
            // The screens are copied before the loop, so the loop walks a fixed set even if
            // readying changes the controller's list.
            foreach (LoadoutScreen loadout in level.LevelController.LoadoutScreens.ToArray())
            {
                loadout.ForceReady();
            }
            RunUntil(window, () => level.LevelController.IsInGame, 600);
            return level;
        }

        public static Player Me(LevelScreen level)
        {
            // Single throws unless the level holds exactly one local human player.
            return level.AllPlayers.Single(p => p.IsLocalHumanPlayer);
        }

        public static void Step(GameWindow window, int count)
        {
            for (int i = 0; i < count; i++)
            {
                frames++;
                // Every step is exactly 1/60 s of game time, however long the machine took. A
                // test's frame counts therefore stand for fixed spans, e.g. 60 frames is 1 s.
                total += TimeSpan.FromSeconds(1 / 60.0);
                var time = new GameTime(total, TimeSpan.FromSeconds(1 / 60.0));
                try
                {
                    update.Invoke(window.Game, new object[] { time });
                    // frames is shared across tests, so which step draws depends on the steps run
                    // before. For example, if frames was 9, the first step of a test draws.
                    if (frames % 10 == 0)
                    {
                        draw.Invoke(window.Game, new object[] { time });
                    }
                }
                catch (TargetInvocationException e)
                {
                    // A call made by reflection wraps the game's exception in
                    // TargetInvocationException. Throwing the inner one again, with its stack
                    // kept, makes a failing test show the game's own exception.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }

        public static void RunUntil(GameWindow window, Func<bool> condition, int maxFrames)
        {
            // The condition is checked before each step. If it already holds, no frame is run.
            for (int i = 0; !condition(); i++)
            {
                // Fails once maxFrames steps have gone without the condition, naming the active
                // screens to show where the game stopped.
                Assert.True(i < maxFrames, "not within " + maxFrames + " frames; active screens: " + string.Join(", ", window.Game.ActiveScreens.ConvertAll(s => s.Name)));
                Step(window, 1);
            }
        }

        public static void Hold(Keys key)
        {
            // List semantics apply: a key held twice is in the list twice, and one Release removes
            // only one of them.
            keysDown.Add(key);
        }

        public static void Release(Keys key)
        {
            keysDown.Remove(key);
        }

        /// <summary>
        /// Leaves any level for the menus, signs everyone out and forgets the hero, as the other
        /// window tests expect.
        /// </summary>
        public static void Leave(GameWindow window)
        {
            // Keys are let go first, so none held by a failed test leaks into the menus or the
            // next test.
            keysDown.Clear();
            // A level can still be fading in or out while CurrentLevel is null, so the fade screen
            // is checked too.
            if (window.Game.CurrentLevel != null || window.Game.GetScreen<FadeScreen>().IsActivated)
            {
                window.Game.ReturnToMenu();
                RunUntil(window, () => window.Game.CurrentLevel == null && !window.Game.GetScreen<FadeScreen>().IsActivated, 300);
            }
            // The gamers are copied first, since the loop signs them out while it walks them.
            foreach (SignedInGamer gamer in Gamer.SignedInGamers.ToArray())
            {
                Guide.SignOut(gamer);
            }
            // Waits until GameStatus has dropped every player. Then Play of the next test signs
            // the hero in again, through Hero.
            window.RunUntil(() => GameStatus.Instance.Players.Count == 0);
            GamersLocalStorage.TryDeleteStoredGamer(HeroId);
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
            // xUnit makes a new instance for each test and passes in the one window the collection
            // shares. The window is brought back to the main menu before each test.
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
            // One more than the victim's hit points, so the blow kills whatever they are; e.g. 100
            // HP takes 101. The killer's own weapon is named as the one used.
            victim.DoHit(victim.CurrentHP + 1, DamageType.Melee, killer.Position, killer, killer, killer.ActiveWeapon);
        }

        [Fact]
        public void DeathmatchToFiveKillsEndsWithTheHeroWinningTakingXpAndGoesOnToTheNextMap()
        {
            // Five kills to win against three bots, so four players take part.
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Kills, 5, 3);
            Player me = Match.Me(level);
            PlayerProfile profile = me.Profile;
            int xp = profile.XP;
            Assert.Equal(4, level.AllPlayers.Count);

            for (int kills = 0; kills < 5; kills++)
            {
                Player bot = null;
                // Bots respawn after a kill, so each round waits for one that is alive and
                // activated again.
                Match.RunUntil(window, () => (bot = level.ActivePlayers.FirstOrDefault(p => p.IsBot && p.IsAlive)) != null, 600);
                Assert.True(level.LevelController.IsInGame);
                KillBy(me, bot);
                // One frame lets the game act on the kill before the next bot is sought. After the
                // fifth kill the match is in post-game.
                Match.Step(window, 1);
            }

            Assert.Equal(5, me.PlayerKills);
            Assert.True(level.LevelController.IsPostGame);
            Assert.Equal(new[] { me }, level.AllPlayers.Where(p => p.IsWinner));
            Assert.True(profile.XP > xp);
            // The win's XP, once applied to the last stats, is not counted again.
            profile.Stats.GetXPDifferenceAndApplyTo(me.lastProfileStats);
            Assert.Equal(0, profile.Stats.GetXPDifferenceAndApplyTo(me.lastProfileStats));

            InGameLeaderboard scores = window.Game.GetScreen<InGameLeaderboard>();
            Assert.True(scores.IsActivated);
            Assert.Equal(PauseMode.EndLevel, scores.PauseMode);
            UnlocksScreen unlocks = window.Game.GetScreen<UnlocksScreen>();
            Match.RunUntil(window, () => unlocks.IsActivated, 200);

            // The unlock cards shown, the next map of the rotation follows.
            Match.RunUntil(window, () => window.Game.CurrentLevel != null && window.Game.CurrentLevel != level, 60 * 60);
            // The match began on LevelId 0, so rotation moves on to 1.
            Assert.Equal(1, GameStatus.Instance.Scenario.LevelId);
            Match.Ready(window, window.Game.CurrentLevel);
        }

        [Fact]
        public void GnomeHuntEndsOnceAPlayerHasTheGnomesItsWinConditionAsks()
        {
            LevelScreen level = Match.Play(window, GameMode.GnomeHunt, WinCondition.Gnomes, 5, 1);
            Player me = Match.Me(level);

            // A captured gnome scores one for its captor.
            for (int gnomes = 0; gnomes < 4; gnomes++)
            {
                // Four points, one short of the five the win condition asks.
                me.UpdateScore(1);
            }
            // A step after the fourth point shows the match still goes on.
            Match.Step(window, 1);
            Assert.True(level.LevelController.IsInGame);
            me.UpdateScore(1);

            // No frame has run since the fifth point, so the end is decided within UpdateScore
            // itself.
            Assert.True(level.LevelController.IsPostGame);
            Assert.Equal(new[] { me }, level.AllPlayers.Where(p => p.IsWinner));
        }

        [Fact]
        public void TeamGnomeIsCapturedByTheTeamWithMorePlayersAtItAtTheirPace()
        {
            LevelScreen level = Match.Play(window, GameMode.TeamGnomeHunt, WinCondition.Gnomes, 5, 3);
            Player me = Match.Me(level);
            Gnome gnome = level.LevelController.GnomeSpawnManager.Gnome;
            // Waits for the gnome and all four players to be in play before anyone is moved.
            Match.RunUntil(window, () => gnome.IsActivated && level.AllPlayers.All(p => p.IsAlive && p.IsActivated), 60 * 60);
            // With input off, neither bots nor hero walk off the gnome on their own.
            level.IsPlayerInputDisabled = true;
            // The hero's whole team plus one enemy, so the hero's side outnumbers the other at the
            // gnome two to one.
            List<Player> atGnome = level.AllPlayers.Where(p => p.Faction == me.Faction).ToList();
            atGnome.Add(level.AllPlayers.First(p => p.Faction != me.Faction));

            Action<int> keepAtGnome = frames =>
            {
                for (int i = 0; i < frames; i++)
                {
                    foreach (Player p in atGnome)
                    {
                        // Positions are set again every frame, so nobody drifts off the gnome
                        // while the capture runs.
                        p.SetPosition(gnome.Position);
                        p.SetVelocity(Vector2.Zero);
                    }
                    Match.Step(window, 1);
                }
            };

            // Two against one: the two capture at one and a half times the pace of one.
            int capture = (int)(gnome.GnomeSettings.TimeToCapture / 1.5f * 60);
            // For example, with TimeToCapture 3 s, capture is 3 / 1.5 * 60 = 120 frames. After 110
            // frames there is no point yet; 20 frames more pass the mark.
            keepAtGnome(capture - 10);
            Assert.Equal(0, level.LevelController.GetFactionScore(me.Faction));
            keepAtGnome(20);
            Assert.Equal(1, level.LevelController.GetFactionScore(me.Faction));
            // The outnumbered enemy team gets nothing, though its player stood at the gnome the
            // whole time.
            Assert.Equal(0, level.LevelController.GetFactionScore(atGnome.Last().Faction));
        }

        [Fact]
        public void CountdownShownInItsLastSecondStillStartsTheMatch()
        {
            // No bots; the test is about the countdown only.
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Minutes, 4, 0);
            // As a client that joins with 4.5 of the host's 5 s gone shows it.
            MatchStartingText countdown = MatchStartingText.CreateInstance(level, "Fonts\\MenuFont");
            bool started = false;
            countdown.Show(() => started = true, 4.5f);
            // 4.5 of 5 s gone leaves 0.5 s. 60 frames is a full second, enough for the countdown
            // to run out, call its action and close.
            Match.Step(window, 60);
            Assert.True(started);
            Assert.False(countdown.IsActivated);
        }

        [Fact]
        public void GundashPlayerMovesWithTheKeysOfItsOwnLayout()
        {
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Minutes, 4, 0);
            Player me = Match.Me(level);
            // The third gundash layout: I, K, J, L move.
            me.PlayerInstanceSettings.InputDevice = InputDevice.Player3;
            // Set at (0, 5), the point the tests use as open air, with two frames to settle before
            // the keys are tried.
            me.SetPosition(new Vector2(0, 5));
            Match.Step(window, 2);

            float x = me.Position.X;
            Match.Hold(Keys.D);
            Match.Step(window, 20);
            Match.Release(Keys.D);
            // D, a key of another layout, leaves the hero where it was, within two decimals.
            Assert.Equal(x, me.Position.X, 2);

            Match.Hold(Keys.L);
            Match.Step(window, 20);
            Match.Release(Keys.L);
            // L, the right key of this layout, moves the hero more than half a unit in 20 frames.
            Assert.True(me.Position.X > x + 0.5f);
        }

        [Fact]
        public void KingslayerSetsTheAlienKingAgainstTheHeroesAndEndsOnceHeIsSlain()
        {
            // Kingslayer with one bot: that bot is the king, on Blue, against the hero on Red.
            LevelScreen level = Match.Play(window, GameMode.Kingslayer, WinCondition.Lives, 1, 1);
            Player me = Match.Me(level);
            Player king = level.AllPlayers.Single(p => p.IsAlienKing);
            Assert.Equal(Faction.Red, me.Faction);
            Assert.Equal(Faction.Blue, king.Faction);

            // The king may not have spawned yet when the match goes on, so the test waits until he
            // can be hit.
            Match.RunUntil(window, () => king.IsAlive && king.IsActivated, 600);
            int xp = me.Profile.XP;
            int won = me.Profile.Stats.GamesWonKingslayer;
            KillBy(me, king);
            // Unlike a kill in Deathmatch, the end here is awaited over frames rather than checked
            // at once.
            Match.RunUntil(window, () => level.LevelController.IsPostGame, 600);
            // The hero who slew him wins.
            Assert.Equal(new[] { me }, level.AllPlayers.Where(p => p.IsWinner));
            Assert.True(me.Profile.XP > xp);
            Assert.Equal(won + 1, me.Profile.Stats.GamesWonKingslayer);
        }

        /// <summary>
        /// Both in open air at (0, 5) and 3 along the hero's aim, everyone's input off so they stay.
        /// </summary>
        void FaceEachOther(LevelScreen level, Player me, Player target)
        {
            // Input stays off after this, for the rest of the test.
            level.IsPlayerInputDisabled = true;
            me.SetPosition(new Vector2(0, 5));
            me.SetVelocity(Vector2.Zero);
            // The target is placed 3 units from the hero along its aim, so a shot heads straight
            // at it.
            target.SetPosition(me.Position + me.AimDirection * 3);
            target.SetVelocity(Vector2.Zero);
            // The arm a shot leaves from moves with the drawn figure.
            Match.Step(window, 12);
        }

        [Fact]
        public void ProjectileHittingAPlayerTakesItsWeaponsDamageRaisedByTheShootersHat()
        {
            // The hero is signed in before Play, so its profile exists and its hat can be set
            // first.
            Match.Hero(window);
            // The hat chosen raises projectile damage by 0.1 and gives no projectile defence, so
            // it only adds 10% to the hit.
            int hat = PlayerProfile.Hats.FindIndex(h => h.Perks.DamageProjectile == 0.1f && h.Perks.GetDefenceModifier(DamageType.Projectile) == 0);
            GameStatus.Instance.Players[0].Profile.Hat = (ushort)hat;
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Minutes, 4, 1);
            Player me = Match.Me(level);
            Player bot = level.AllPlayers.Single(p => p.IsBot);
            Match.RunUntil(window, () => bot.IsAlive && bot.IsActivated, 300);

            // Five loot is spent by UnlockWeapons to unlock the pistol of the light slot.
            me.CurrentLoot = 5;
            me.UnlockWeapons();
            me.SelectWeaponSlot(WeaponSlot.Light);
            FaceEachOther(level, me, bot);
            float hp = bot.CurrentHP;
            ProjectileWeapon pistol = Assert.IsType<ProjectileWeapon>(me.ActiveWeapon);
            pistol.Fire();
            // 30 frames give the shot half a second to cross the 3 units.
            Match.Step(window, 30);

            // For example, an impact of 20 takes 22 hit points, checked to three decimals.
            Assert.Equal(hp - pistol.Settings.ProjectileSettings.ImpactDamage * 1.1f, bot.CurrentHP, 3);
        }

        [Fact]
        public void CrateBrokenOpenGivesItsPickupWhereItStood()
        {
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Minutes, 4, 0);
            Player me = Match.Me(level);
            Crate crate = null;
            // Crates appear over time, so the test waits up to a minute of game time for an active
            // one.
            Match.RunUntil(window, () => (crate = level.CrateManager.Crates.FirstOrDefault(c => c.IsActivated)) != null, 60 * 60);
            PickupType type = (PickupType)crate.PickupId;
            Vector2 at = crate.Position;

            // Blows of 50 every 20 frames until it breaks, at most 100 of them.
            for (int blow = 0; crate.IsAlive; blow++)
            {
                Assert.True(blow < 100, "the crate breaks");
                crate.DoHit(50, DamageType.Melee, me.Position, me, me, me.ActiveWeapon);
                Match.Step(window, 20);
            }

            // Its pickup, or a spray of coins, from where it stood.
            List<Pickup> given = level.GetAllEntities<Pickup>().Where(p => p.IsActivated && p.PickupType == type).ToList();
            // A coin crate gives a spray of 12 coins; any other pickup comes as one.
            Assert.Equal(type == PickupType.Coin ? 12 : 1, given.Count);
            // Every pickup given lies within 1.5 units of where the crate stood.
            Assert.All(given, p => Assert.InRange(Vector2.Distance(p.Position, at), 0, 1.5f));

            // With no crate left standing, a joining peer is still sent the id the crates are up to.
            Assert.Equal(crate.SpawnId, level.CrateManager.GetCurrentStatus().CurrentSpawnId);
        }

        [Fact]
        public void FirstKillAchievementIsAwardedOnceKeptInTheProfileAndShown()
        {
            // Twenty kills to win, and two bots, so the two kills here never end the match.
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Kills, 20, 2);
            Player me = Match.Me(level);
            Achievement firstKill = AchievementManager.GetByKey(AchievementKey.FirstKill);
            AchievementScreen toast = window.Game.GetScreen<AchievementScreen>();
            Text title = toast.GetEntity<Text>("txtAchievement");
            int shown = 0;
            bool wasShowing = false;
            Action<int> run = frames =>
            {
                for (int i = 0; i < frames; i++)
                {
                    Match.Step(window, 1);
                    // The toast counts as showing this achievement only while it is active with
                    // its name, so a toast for another achievement is not counted.
                    bool showing = toast.IsActivated && title.TextValue == firstKill.Name;
                    // Only a rise from not showing to showing counts, so one toast held over many
                    // frames counts once.
                    if (showing && !wasShowing)
                    {
                        shown++;
                    }
                    wasShowing = showing;
                }
            };

            foreach (Player bot in level.AllPlayers.Where(p => p.IsBot).ToList())
            {
                Match.RunUntil(window, () => bot.IsAlive && bot.IsActivated, 600);
                KillBy(me, bot);
                // Six seconds after each kill is long enough for a toast to come and go.
                run(60 * 6);
            }

            Assert.Equal(2, me.PlayerKills);
            Assert.True(me.Profile.Achievements.GetIsComplete(AchievementKey.FirstKill));
            // Two kills and a single toast: the second kill does not award the achievement again.
            Assert.Equal(1, shown);
        }

        [Fact]
        public void TeamDeathmatchScoresAnEnemyKillForTheTeamNotATeammatesAndTakesOneForASuicide()
        {
            // Three bots make two teams of two, with one mate and two enemies for the hero.
            LevelScreen level = Match.Play(window, GameMode.TeamDeathmatch, WinCondition.TeamKills, 20, 3);
            Player me = Match.Me(level);
            Player enemy = level.AllPlayers.First(p => p.IsBot && p.Faction != me.Faction);
            Player mate = level.AllPlayers.First(p => p.IsBot && p.Faction == me.Faction);
            Match.RunUntil(window, () => enemy.IsAlive && mate.IsAlive && enemy.IsActivated && mate.IsActivated, 600);
            Faction other = enemy.Faction;

            KillBy(me, enemy);
            // No frame is run between kills, so team score and kills are updated on the blow
            // itself.
            Assert.Equal(1, level.LevelController.GetFactionScore(me.Faction));
            Assert.Equal(1, me.PlayerKills);

            KillBy(me, mate);
            Assert.Equal(1, level.LevelController.GetFactionScore(me.Faction));
            // Killing a teammate takes back the hero's kill but leaves the team's score as it was.
            Assert.Equal(0, me.PlayerKills);

            KillBy(me, me);
            // A suicide takes one from the hero's team: 1 becomes 0, while the other team stays at
            // 0.
            Assert.Equal(0, level.LevelController.GetFactionScore(me.Faction));
            Assert.Equal(0, level.LevelController.GetFactionScore(other));
        }

        [Fact]
        public void KilledBotRespawnsByItselfAfterTheWaitAndTheHeroMayRespawnOnlyOnceItHasPassed()
        {
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Minutes, 4, 1);
            Player me = Match.Me(level);
            Player bot = level.AllPlayers.Single(p => p.IsBot);
            Match.RunUntil(window, () => bot.IsAlive && bot.IsActivated, 600);
            // For example, a PlayerSpawnWait of 3 s gives 180 frames.
            int wait = (int)(LevelController.PlayerSpawnWait * 60);

            KillBy(me, bot);
            KillBy(bot, me);
            // The respawn comes only after the death animation as well, so this is the later mark.
            int afterWait = (int)((LevelController.PlayerSpawnWait + bot.DeathAnimDuration) * 60);
            // Ten frames before the wait ends, neither the bot nor the hero may come back.
            Match.Step(window, wait - 10);
            Assert.False(bot.IsRespawning || bot.IsAlive);
            Assert.False(me.CanManualRespawnNow);
            // Brings the total to 20 frames past the later mark. The bot is back by itself, and
            // the hero may respawn but has not.
            Match.Step(window, afterWait - wait + 20);
            Assert.True(bot.IsRespawning || bot.IsAlive);
            Assert.True(me.CanManualRespawnNow);
            Assert.False(me.IsActivated);

            // The hero respawns when its player presses the action key.
            level.LevelController.RespawnPlayer(me);
            Match.RunUntil(window, () => me.IsAlive && me.IsActivated, 300);
        }

        [Fact]
        public void LootBuysTheNextWeaponAtItsCostAndAShotCostsItsAmmoOrFallsBackToMelee()
        {
            LevelScreen level = Match.Play(window, GameMode.Deathmatch, WinCondition.Minutes, 4, 0);
            Player me = Match.Me(level);
            WeaponSettings pistol = me.Weapons[(int)WeaponSlot.Light].Settings;
            WeaponSettings heavy = me.Weapons[(int)WeaponSlot.Heavy].Settings;

            // Enough for the pistol but one short of the heavy weapon as well. For example, costs
            // of 5 and 10 give 14 loot, leaving 9 after the pistol.
            me.CurrentLoot = pistol.LootCost + heavy.LootCost - 1;
            Assert.True(me.UnlockWeapons());
            Assert.Equal(WeaponSlot.Light, me.CurrentUnlock);
            Assert.Equal(heavy.LootCost - 1, me.CurrentLoot);

            // Key 2 takes the pistol; a tap of an attack key fires one shot that way.
            Match.Hold(Keys.D2);
            Match.Step(window, 2);
            Match.Release(Keys.D2);
            Assert.Equal(WeaponSlot.Light, me.ActiveWeaponSlot);
            float ammo = me.Ammo.Amount;
            Match.Hold(Keys.Right);
            // Holding Right for 12 frames counts as a tap of the attack key, and 30 more frames
            // let the shot go.
            Match.Step(window, 12);
            Match.Release(Keys.Right);
            Match.Step(window, 30);
            Assert.Equal(ammo - pistol.AmmoCost, me.Ammo.Amount);

            // One short of a shot's cost.
            me.Ammo.Amount = pistol.AmmoCost - 1;
            Match.Hold(Keys.Right);
            Match.Step(window, 12);
            Match.Release(Keys.Right);
            Match.Step(window, 2);
            // Instead of firing, the hero falls back to melee and no ammo is taken.
            Assert.Equal(WeaponSlot.Melee, me.ActiveWeaponSlot);
            Assert.Equal(pistol.AmmoCost - 1, me.Ammo.Amount);
        }

        [Fact]
        public void BotTargetsTheClosestLivingPlayerOfAnotherTeamWithinReach()
        {
            LevelScreen level = Match.Play(window, GameMode.TeamDeathmatch, WinCondition.TeamKills, 20, 3);
            Player me = Match.Me(level);
            // Input goes off only once all four are in play, and the positions are set by hand.
            Match.RunUntil(window, () => level.AllPlayers.All(p => p.IsAlive && p.IsActivated), 600);
            level.IsPlayerInputDisabled = true;
            Player seeker = level.AllPlayers.First(p => p.Faction != me.Faction);
            Player seekersMate = level.AllPlayers.Single(p => p.Faction == seeker.Faction && p != seeker);
            Player myMate = level.AllPlayers.Single(p => p.Faction == me.Faction && p != me);
            // On one line: the seeker's mate 1 unit away, the hero 4 units, the hero's mate 6
            // units on the other side.
            seeker.SetPosition(new Vector2(0, 5));
            seekersMate.SetPosition(new Vector2(1, 5));
            me.SetPosition(new Vector2(4, 5));
            myMate.SetPosition(new Vector2(-6, 5));

            // Itself and its own team are left out, the nearest of the rest chosen, none past the reach.
            Assert.Same(me, level.GetClosestTargetPlayer(seeker.Position, seeker.Faction, 20, seeker));
            // Within a reach of 3 only the seeker's own mate is found, and it is left out, so
            // there is no target.
            Assert.Null(level.GetClosestTargetPlayer(seeker.Position, seeker.Faction, 3, seeker));
            KillBy(seeker, me);
            // Once the hero is dead, the hero's mate at 6 units is the nearest living enemy.
            Assert.Same(myMate, level.GetClosestTargetPlayer(seeker.Position, seeker.Faction, 20, seeker));
        }
    }
}
