using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Velrovia.Entities;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The world engine under the game's own entities, as a level joins them: the Caverns map of
    /// a Deathmatch started from Create Game (its ground's top at y 0, a platform 12 wide and 1
    /// high at (0, 15.5), open air between).
    /// </summary>
    [Collection("Game window")]
    public class WorldTests : IDisposable
    {
        readonly GameWindow window;

        public WorldTests(GameWindow window)
        {
            this.window = window;
            // Every test starts at the main menu, and Dispose leaves the match, because the window
            // is shared.
            window.BackToMainMenu();
        }

        public void Dispose()
        {
            Match.Leave(window);
        }

        LevelScreen Play(int bots)
        {
            return Match.Play(window, GameMode.Deathmatch, WinCondition.Minutes, 4, bots);
        }

        static void Place(Player player, float x, float y)
        {
            player.SetPosition(new Vector2(x, y));
            // Velocity is cleared so the new position carries no motion from before.
            player.SetVelocity(Vector2.Zero);
        }

        [Fact]
        public void PlayerFlyingDownLandsOnAPlatformAndStaysOnIt()
        {
            LevelScreen level = Play(0);
            Player me = Match.Me(level);
            // y 19 is above the platform's top at 16 (15.5 plus half its height of 1).
            Place(me, 0, 19);

            Match.Hold(Keys.S);
            Match.Step(window, 60);
            float landed = me.Position.Y;
            // At 60 steps a second, 120 steps is the two seconds the comment below refers to.
            Match.Step(window, 120);

            // On the platform's top (y 16), not through it, and still there two seconds on.
            Assert.InRange(landed, 16f, 17.5f);
            Assert.InRange(me.Position.Y, landed - 0.05f, landed + 0.05f);
            Assert.InRange(me.Position.X, -0.5f, 0.5f);
        }

        [Fact]
        public void ProjectileReachingAPlayerHitsItOnceAndIsGone()
        {
            LevelScreen level = Play(1);
            Player me = Match.Me(level);
            Player bot = level.AllPlayers.Single(p => p.IsBot);
            Match.RunUntil(window, () => bot.IsAlive && bot.IsActivated, 300);
            // Stops player input so the shot and the bot's place stay as set below.
            level.IsPlayerInputDisabled = true;

            me.CurrentLoot = 5;
            Assert.True(me.UnlockWeapons());
            me.SelectWeaponSlot(WeaponSlot.Light);
            Place(me, 0, 5);
            Place(bot, 0, 5);
            // The bot stands three units along my aim, so the shot reaches it within the 30 steps
            // below.
            bot.SetPosition(me.Position + me.AimDirection * 3);
            // The arm the shot leaves from moves with the drawn figure.
            Match.Step(window, 12);
            float hp = bot.CurrentHP;

            ProjectileWeapon pistol = Assert.IsType<ProjectileWeapon>(me.ActiveWeapon);
            pistol.Fire();
            Match.Step(window, 30);
            Assert.Equal(hp - pistol.Settings.ProjectileSettings.ImpactDamage, bot.CurrentHP);
            Assert.DoesNotContain(Projectile.ActiveProjectiles, p => p.IsActivated);

            // A second hit would take more HP within these 60 further steps.
            Match.Step(window, 60);
            Assert.Equal(hp - pistol.Settings.ProjectileSettings.ImpactDamage, bot.CurrentHP);
        }

        [Fact]
        public void PickupTakesAPlayerPassingThroughWithoutStoppingIt()
        {
            LevelScreen level = Play(0);
            Player me = Match.Me(level);
            me.CurrentHP -= 100;
            float hurt = me.CurrentHP;
            Assert.True(hurt < me.MaximumHP);

            // Dropped at y 1, the pickup should settle on the ground's top (y 0) within the 60
            // steps.
            Pickup health = level.LevelController.SpawnPickup(PickupType.Health, new Vector2(0, 1));
            Match.Step(window, 60);
            Vector2 at = health.Position;
            Assert.InRange(at.Y, 0f, 1f);

            // Three units to the left, slightly above the ground, so holding D walks the player
            // through it.
            Place(me, at.X - 3, at.Y + 0.2f);
            Match.Hold(Keys.D);
            Match.RunUntil(window, () => !health.IsActivated, 120);
            Match.Step(window, 30);

            Assert.Equal(me.MaximumHP, me.CurrentHP);
            // The player must end more than one unit past the pickup, so the pickup did not block
            // it.
            Assert.True(me.Position.X > at.X + 1, "stopped at " + me.Position);
        }

        [Fact]
        public void GhostLetsGoOfItsTrailOnlyOnceItsParticlesHaveLived()
        {
            LevelScreen level = Play(0);
            Player me = Match.Me(level);
            // One more than the current HP is enough to kill.
            me.DoHit(me.CurrentHP + 1, DamageType.Touch, me.Position, null, null, null);
            Match.Step(window, 30);
            Assert.True(me.Skull.IsActivated);

            // The ghost carries the hero from its skull to where it spawns again.
            level.LevelController.RespawnPlayer(me);
            Assert.True(me.Ghost.IsActivated);
            ParticleEmitterEntity trail = level.GetAllEntities<ParticleEmitterEntity>().Single(e => e.IsActivated && e.Settings.ParticleFile == "Particles/EnergyTrail");

            Match.RunUntil(window, () => !me.Ghost.IsActivated, 600);
            float life = trail.system.Settings.Duration;
            Assert.True(trail.IsActivated);
            // With a duration of 2 seconds this steps 114 (120 minus 6) and the trail is still
            // there; the 12 steps after end 6 past the duration, when it must be gone.
            Match.Step(window, (int)(life * 60) - 6);
            Assert.True(trail.IsActivated);
            Match.Step(window, 12);
            Assert.False(trail.IsActivated);
        }
    }
}
