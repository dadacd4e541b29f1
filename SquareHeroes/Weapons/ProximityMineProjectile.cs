/*
 * A mine projectile that arms itself some time after being fired, then starts a detonation
 * countdown when its sensor touches something. Once fired, Update waits Settings.InactiveTime,
 * then enables a separate kinematic circle body that follows the mine and registers the mine as an
 * AI avoidance point. The sensor's first contact starts a countdown of Settings.ExplodeDelayTime,
 * during which the mine beeps and animates faster until Update kills it. In network games only the
 * holder's local machine starts the countdown and sends it to other peers, which apply it through
 * NetworkCountdown. Activation and deactivation add and remove the mine from the level's
 * explodable list.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using Velrovia.Entities;
using FarseerPhysics.Factories;
using FarseerPhysics.Dynamics.Contacts;
using Steamworks;
using Velrovia;

namespace SquareHeroes.Weapons
{
    public class ProximityMineProjectile : Projectile
    {
        /// <summary>
        /// Used both as beeps per second in BeepRepeatedly and as the animation speed while the
        /// countdown runs.
        /// </summary>
        private const float EXPLODE_BEEP_RATE = 10f;

        public ProximityMineProjectileSettings Settings;

        Body playerSensor;

        double firedTime;
        /// <summary>
        /// Seconds left before detonation; any negative value means no countdown has started, which
        /// IsCountingDown and OnSensorCollision test.
        /// </summary>
        float explodeTimer = -1;

        /// <summary>
        /// Index of the tenth-of-a-second bucket seen last frame, compared against the current one
        /// to decide when to beep.
        /// </summary>
        int explodeBeeper = 0;
        Velrovia.Anim.ClipAnim flashAnim;

        SquareHeroes.AI.Path.AIPathManager pathManager;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<ProximityMineProjectileSettings>(settings);
        }
        public bool IsCountingDown
        {
            get { return explodeTimer >= 0f; }
        }
        
        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            CreateSensor();
            flashAnim = ClipInstance.Clip.AnimSet[Settings.DefaultAnim];
            
            this.pathManager = parentScreen.GetEntity<AI.Path.AIPathManager>();
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            ((LevelScreen)parentScreen).AddExplodableEntity(this);
        }

        internal void CreateSensor()
        {
            // The sensor is its own body, with the mine as its user data, created at the origin;
            // Update moves it onto the mine each frame.
            playerSensor = BodyFactory.CreateCircle(
                ParentScreen.Physics.World,
                Settings.SensorRadius,
                1f,
                Vector2.Zero,
                BodyType.Kinematic,
                this);

            playerSensor.IsSensor = true;
            playerSensor.OnCollision += OnSensorCollision;
            // Starts disabled so nothing can trigger the mine until Update arms it after
            // InactiveTime.
            playerSensor.Enabled = false;

            playerSensor.CollisionCategories = Category.None;

            // In coop modes the mask also includes Cat5 alongside Cat2.
            if (GameStatus.Instance.IsAnyCoopMode)
            {
                playerSensor.CollidesWith = Category.Cat5 | Category.Cat2;
            }
            else
            {
                playerSensor.CollidesWith = Category.Cat2;
            }
        }

        public override Faction Faction
        {
            get { return faction; }
            set
            {
                faction = value;
                CollisionCategories = EnumExtensionMethods.CollisionCategories(faction);
                CollidesWith = CollisionCategory.MineCollidesWith | faction.CollidesWith();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            playerSensor.Position = this.Position;

            if (!isFired)
            {
                // Until the mine is fired, firedTime keeps taking the current time, so
                // InactiveTime counts from the first fired frame: fired at 10.0 with InactiveTime
                // 2 arms on the first frame after 12.0.
                firedTime = parentScreen.TotalTime;
                return;
            }

            // Arming and countdown are exclusive in one frame, and the countdown can only start
            // after arming because the sensor was disabled before.
            if (!playerSensor.Enabled &&
                parentScreen.TotalTime - firedTime > Settings.InactiveTime)
            {
                playerSensor.Enabled = true;
                parentScreen.ParentGame.Audio.PlayPseudo3D("BombBeep", this);
                ClipInstance.CurrentAnim.SpeedModifier = 3f;
                pathManager.AddAvoidancePoint(this);
            }
            else if (explodeTimer > 0f)
            {
                BeepRepeatedly();
                explodeTimer -= dt;
                if (explodeTimer <= 0f &&
                    IsAlive)
                {
                    // LastAttacker is cleared before Kill so the timed detonation carries no
                    // attacker.
                    LastAttacker = null;
                    Kill();
                }
            }
        }

        protected override float TakeDamage(
            float damageHitpoints,
            SquareHeroes.Entities.DamageType type,
            bool forced,
            SquareHeroes.Entities.SquareHeroesEntity source,
            SquareHeroes.Entities.SquareHeroesEntity aggressor)
        {
            // A mine that is already dead takes no further damage and reports zero.
            if (!IsAlive)
            {
                return 0f;
            }
            float damage = base.TakeDamage(damageHitpoints, type, forced, source, aggressor);
            if (!IsAlive)
            {
                // Damage that drops the mine to not alive kills it at once, skipping any
                // countdown.
                Kill();
            }
            return damage;
        }

        private void BeepRepeatedly()
        {
            int previousExplodeBeeper = explodeBeeper;
            // Maps the remaining time to tenth-of-a-second buckets: 0.95 gives 9 and 0.89 gives 8,
            // so a beep plays at each 0.1 s boundary, about ten per second.
            explodeBeeper = (int)(explodeTimer * EXPLODE_BEEP_RATE);
            if (explodeBeeper != previousExplodeBeeper)
            {
                parentScreen.ParentGame.Audio.PlayPseudo3D("BombBeep", this);
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            playerSensor.Enabled = false;
            ((LevelScreen)parentScreen).RemoveExplodableEntity(this);
            pathManager.RemoveAvoidancePoint(this);
        }

        private bool OnSensorCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            // On a peer that does not own the mine, contacts are ignored; the countdown arrives
            // through NetworkCountdown instead.
            if (GameStatus.Instance.IsNetworkGame &&
                !parentWeapon.Holder.IsLocalPlayer)
            {
                return false;
            }

            // Only the first contact starts the countdown; later contacts leave the running timer
            // alone.
            if (explodeTimer < 0f)
            {
                explodeTimer = Settings.ExplodeDelayTime;
                ClipInstance.CurrentAnim.SpeedModifier = EXPLODE_BEEP_RATE;

                if (GameStatus.Instance.IsNetworkGame)
                {
                    // these need to be synchronized
                    Network.SendProximityMineCountdown(parentWeapon.Holder, firedSeq, this.Position);
                }
            }
            // Returns false in every case, so Farseer does not resolve the contact and the mine
            // reacts only through its timer.
            return false;
        }

        internal void NetworkCountdown(Vector2 pos, float elapsed)
        {
            this.Position = pos;
            // Subtracts the time the message took to arrive, keeping at least 1/120 s so Update's
            // countdown branch still runs and kills the mine: delay 1.5 with 0.4 elapsed leaves
            // 1.1, and 2.0 elapsed leaves 1/120.
            explodeTimer = Math.Max(1f/120f, Settings.ExplodeDelayTime - elapsed);
            ClipInstance.CurrentAnim.SpeedModifier = EXPLODE_BEEP_RATE;
        }
    }
}
