using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Settings for the magnetic pull of powerup pickups
    /// </summary>
    public class GravityFieldSettings : EntitySettings
    {
        /// <summary>
        /// The range of the gravity field as a radius around the parent entity
        /// </summary>
        public float Radius = 5.0f;

        /// <summary>
        /// The density of the physics shape
        /// </summary>
        public float Density = 5.0f;

        /// <summary>
        /// The speed at which objects pulled into the field will go towards it's center
        /// </summary>
        public float GravityForce = 5.0f;

        /// <summary>
        /// The pickup types the field pulls in
        /// </summary>
        public List<PickupType> PickupTypes = new List<PickupType>();

        public GravityFieldSettings()
        {
            EntityClass = "SquareHeroes.Entities.GravityField,SquareHeroesTypes";
        }
    }

    public class GravityField
        : Entity
    {
        public GravityFieldSettings Settings;

        public GravityField()
        {
            Settings = new GravityFieldSettings();
        }

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings );
            Settings = CastSettings<GravityFieldSettings>( settings );
        }

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen );

            // Initialise the field storage
            m_pickups = new HashSet<Pickup>();

            // Setup the field physics entity
            CreatePhysics();
        }

        public override void Update( float dt )
        {
            base.Update( dt );

            // Update the field
            SquareHeroesEntity player = (SquareHeroesEntity)Parent;
            // Parent is assumed to be a SquareHeroesEntity; the field follows it each frame.
            m_field.Position = player.Position;

            // Remove any deleted pickups
            m_pickups.RemoveWhere( pickupIsDeactivatedPredicate );

            // Update pickups within the field
            foreach ( Pickup pickup in m_pickups )
            {
                // Calculate the direction towards the pickup
                Vector2 forceDir = m_field.Position - pickup.Position;

                // Move the pickup towards the player
                if ( Math.Abs( forceDir.X ) > float.Epsilon || Math.Abs( forceDir.Y ) > float.Epsilon )
                {
                    forceDir.Normalize();
                    pickup.ApplyForce( forceDir * Settings.GravityForce );
                }
            }
        }

        public void ReleaseAll()
        {
            // Release all pickups
            foreach ( Pickup pickup in m_pickups )
            {
                // The InField flag is cleared so that another field can claim the pickup later.
                pickup.InField = false;
            }
            m_pickups.Clear();
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Position myself
            SquareHeroesEntity player = (SquareHeroesEntity)Parent;
            m_field.Position = player.Position;

            // Start ticking for collisions
            m_field.Enabled = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // Stop ticking for collisions
            m_field.Enabled = false;

            // Release all pickups
            ReleaseAll();
        }

        private bool OnFieldCollision( Fixture fixtureA, Fixture fixtureB, FarseerPhysics.Dynamics.Contacts.Contact contact )
        {
            // Find the pickup that just collided
            Pickup pickup = fixtureB.Body.UserData as Pickup;

            // If that pickup was valid and was not already enabled, then enable and add it to the list
            if ( pickup != null && Settings.PickupTypes.Contains( pickup.PickupType ) && pickup.IsActivated && !pickup.InField )
            {
                m_pickups.Add( pickup );
                pickup.InField = true;
            }

            // Do not actually collide
            return false;
        }

        internal void CreatePhysics()
        {
            m_field = BodyFactory.CreateCircle( ParentScreen.Physics.World, Settings.Radius, Settings.Density, new Vector2(), BodyType.Static, this );
            m_field.IsSensor = true;
            m_field.IsStatic = false;                                                           // Needed because we don't actually want to be static, we want to be kinematic (i.e. no Level interactions, but we can still move/apply forces)
            m_field.OnCollision += new OnCollisionEventHandler( OnFieldCollision );
            if ( !isActivated )
            {
                // The body is created enabled, so it is turned off here if the field starts
                // inactive.
                m_field.Enabled = false;
            }
            m_field.CollisionCategories = Category.None;                                // Not needed because it is a sensor
            // Sensor contacts are reported only for fixtures in Cat9.
            m_field.CollidesWith = Category.Cat9;
        }

        private static bool PickupIsDeactivated( Pickup p )
        {
            return !p.IsActivated;
        }

        /// <summary>
        /// The predicate is cached once so that RemoveWhere does not allocate a new delegate every
        /// frame.
        /// </summary>
        private Predicate<Pickup> pickupIsDeactivatedPredicate = new Predicate<Pickup>( PickupIsDeactivated );

        private Body m_field;

        private HashSet<Pickup> m_pickups;
    }
}
