/*
 * Pickups are collectable physics entities that players gather by touching them. Initialize hooks
 * a Farseer collision handler, gives each loot pickup its own collision group and registers the
 * pickup with the network level manager in network games. OnActivate records the activation time
 * and, when Life is positive, schedules deactivation. The collision handler lets a living player
 * pass through and collects the pickup once MinAliveTime has passed, deactivating it before
 * OnCollected applies ammo, health, a respawn or loot by PickupType.
 */
namespace SquareHeroes.Entities
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using FarseerPhysics.Dynamics;
    using FarseerPhysics.Dynamics.Contacts;
    using Velrovia;
    using Velrovia.Entities;


    
    public class PickupSettings : SquareHeroesEntitySettings
    {

        public PickupType PickupType;

        /// <summary>
        /// Seconds after activation before OnActivate's scheduled deactivation; zero or less leaves
        /// the pickup in place until something else deactivates it.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float Life = 20.0f;

        /// <summary>
        /// Seconds after activation during which touching players pass through without collecting
        /// it.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float MinAliveTime = 0.5f;

        /// <summary>
        /// The base constructor runs first and sets Default categories. These assignments replace
        /// them, so a pickup is in the Pickup category and reacts only to Enemy and
        /// PickupCollidesWith fixtures.
        /// </summary>
        public PickupSettings()
        {
            EntityClass = "SquareHeroes.Entities.Pickup, SquareHeroesTypes";
            CollisionCategories = CollisionCategory.Pickup;
            CollidesWith = CollisionCategory.Enemy | CollisionCategory.PickupCollidesWith;
        }
    }

    public class Pickup : SquareHeroesEntity
    {
        public PickupSettings Settings;
        /// <summary>
        /// The player a PlayerSkull belongs to; the collision handler reads its Faction and
        /// OnCollected respawns it, so it must be set on skull pickups.
        /// </summary>
        public Player PlayerSoul = null;
        public bool InField = false;

        const int COIN_VALUE = 1;
        const int JEWEL_RED_VALUE = 1;
        const int JEWEL_BLUE_VALUE = 2;
        const int JEWEL_PURPLE_VALUE = 5;

        /// <summary>
        /// parentScreen.TotalTime at the last activation, compared against MinAliveTime on contact.
        /// </summary>
        double activateTime = 0.0;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);

            Settings = CastSettings<PickupSettings>(settings);
        }

        public PickupType PickupType
        {
            get
            {
                return Settings.PickupType;
            }
        }

        /// <summary>
        /// These are exactly the four types that GetPickupValue gives a non-zero value and that
        /// OnCollected routes to CollectLoot.
        /// </summary>
        public bool IsLoot
        {
            get
            {
                return (Settings.PickupType == PickupType.Coin)
                    || (Settings.PickupType == PickupType.JewelPurple)
                    || (Settings.PickupType == PickupType.JewelRed)
                    || (Settings.PickupType == PickupType.JewelBlue)
                ;
            }
        }

        /// <summary>
        /// Maps loot types to their value, e.g. JewelPurple gives 5 and JewelBlue 2; Ammo, Health,
        /// PlayerSkull and any other type give 0.
        /// </summary>
        public static int GetPickupValue(PickupType type)
        {
            switch (type)
            {
                case PickupType.Coin:
                    return COIN_VALUE;
                case PickupType.JewelRed:
                    return JEWEL_RED_VALUE;
                case PickupType.JewelBlue:
                    return JEWEL_BLUE_VALUE;
                case PickupType.JewelPurple:
                    return JEWEL_PURPLE_VALUE;
                default:
                    return 0;
            }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            body.OnCollision += body_OnCollision;

            if (IsLoot)
            {
                // give it a collision group id so it doesn't collide with other loot.
                // will it cause problems having so many collision groups? no real alternative really.
                body.CollisionGroup = (short)(500 + this.Id);
            }

            if (GameStatus.Instance.IsNetworkGame)
            {
                // The returned id is stored on the shared NetworkId property of
                // SquareHeroesEntity.
                NetworkId = NetworkLevelManager.AddPickup(this);
            }
        }

        /// <summary>
        /// Returning false tells Farseer to ignore the contact, so inactive pickups and every
        /// player contact produce no physical response; only non-player contacts on an active
        /// pickup collide normally.
        /// </summary>
        bool body_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            if (!this.IsActivated)
            {
                return false;
            }

            if (fixtureB.Body.UserData is Player)
            {
                var pickerUpper = fixtureB.Body.UserData as Player;
                if (!pickerUpper.IsAlive)
                {
                    return false;
                }

                // A skull can be taken by a player with no faction or one on the soul's faction;
                // players on any other faction pass through it.
                if (this.PickupType == PickupType.PlayerSkull
                    && pickerUpper.Faction != Faction.None && pickerUpper.Faction != PlayerSoul.Faction)
                {
                    return false;
                }

                // Example: activated at TotalTime 10.0 with MinAliveTime 0.5, a touch at 10.3
                // gives 0.3 and nothing happens, while a touch at 10.6 gives 0.6 and collects.
                // Deactivate runs first, so IsActivated is false for any later contact in the same
                // step.
                if (parentScreen.TotalTime - activateTime > Settings.MinAliveTime)
                {
                    Deactivate();
                    OnCollected(pickerUpper);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Virtual so derived pickups can change the effect; the base switch ignores types it has
        /// no case for.
        /// </summary>
        protected virtual void OnCollected(Player player)
        {
            switch (Settings.PickupType)
            {
                case PickupType.Ammo:
                    player.FillAmmo(1.0f);
                    break;
                case PickupType.Health:
                    player.FillHealth(1.0f);
                    break;
                case PickupType.PlayerSkull:
                    // Only respawns a soul that is currently inactive and controlled on this
                    // machine, at the spawn position the level controller picks for it.
                    if (!this.PlayerSoul.IsActivated && !this.PlayerSoul.IsRemoteNetworkPlayer)
                    {
                        screen.LevelController.StartSpawningPlayer(this.PlayerSoul, screen.LevelController.GetSpawnPos(this.PlayerSoul));
                    }
                    break;

                case PickupType.Coin:
                case PickupType.JewelRed:
                case PickupType.JewelBlue:
                case PickupType.JewelPurple:
                    player.CollectLoot(GetPickupValue(Settings.PickupType), Settings.PickupType);
                    break;
            }
        }
        protected override void OnActivate()
        {
            base.OnActivate();

            activateTime = parentScreen.TotalTime;

            // Deactivate with a delay schedules removal Life seconds after activation, e.g. 20
            // seconds with the default.
            if (Settings.Life > 0.0f)
            {
                Deactivate(Settings.Life);
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // Clearing InField here means a pickup that is collected, expires or is otherwise
            // deactivated is never left marked as in the field.
            InField = false;
        }
    }
}
