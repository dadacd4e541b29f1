/*
 * Short-lived debris pieces with trailing particles, plus a group that scatters its child gibs
 * from one point. GibGroup collects its children as gibs during initialization. Activating it
 * launches each available gib outward in quarter-turn steps, schedules each gib's deactivation
 * after GibLife, and deactivates the group 0.1 seconds after that. A gib can be reused only once
 * its trail particles have also finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    public class GibSettings : SquareHeroesEntitySettings
    {
        public GibSettings()
        {
            EntityClass = "SquareHeroes.Entities.Gib, SquareHeroesTypes";
            CollisionCategories = CollisionCategory.EnemyGib;
            CollidesWith = CollisionCategory.EnemyGibCollidesWith;
        }
    }

    public class Gib : SquareHeroesEntity
        {
            private ParticleEmitterEntity TrailParticles;

            public bool IsAvailable
            {
                // Both the gib and its trail must be inactive, so a gib whose trail is still
                // fading after OnDeactivate is skipped by GibGroup.
                get { return !IsActivated && (TrailParticles == null || !TrailParticles.IsActivated); }
            }

            public override void Initialize( GameScreen parentScreen )
            {
                base.Initialize( parentScreen );

                // Checkout some of the easily accessed children
                TrailParticles = GetChildByType<ParticleEmitterEntity>( false );
            }

            protected override void OnActivate()
            {
                base.OnActivate();

                // Send our particles on their way
                if ( TrailParticles != null )
                {
                    TrailParticles.Position = new Vector3( Position, 0.0f );
                    TrailParticles.Activate();
                }
            }

            protected override void OnDeactivate()
            {
                base.OnDeactivate();

                // Stop our particles doing their thing
                if ( TrailParticles != null )
                {
                    // The trail stops but keeps its existing particles until they expire, which is
                    // what IsAvailable waits for.
                    TrailParticles.DeactivateWhenCurrentParticlesExpire();
                }
            }

            public override void Update( float dt )
            {
                base.Update( dt );

                // Particles always lag behind, and keep working when they are sent off elsewhere.  They have their own timers to pack that up
                if ( TrailParticles != null )
                {
                    TrailParticles.Position = new Vector3( Position, 0.0f );
                }
            }
        }

        public class GibGroupSettings : EntitySettings
        {
            [ContentSerializer( Optional = true )]
            public float GibLife = 3.0f;

            [ContentSerializer( Optional = true )]
            public float GibSpeed = 15.0f;

            public GibGroupSettings()
            {
                EntityClass = "SquareHeroes.Entities.GibGroup, SquareHeroesTypes";
            }
        }

        public class GibGroup : Entity
        {
            /// <summary>
            /// A list of all gibs
            /// </summary>
            private List<Gib> Gibs = new List<Gib>();

            public GibGroupSettings Settings;

            /// <summary>
            /// Where to spawn the gibs from
            /// </summary>
            public Vector2 Position;

            public override void ApplySettings( EntitySettings settings )
            {
                base.ApplySettings( settings );
                Settings = CastSettings<GibGroupSettings>( settings );
            }

            protected override void OnInitialize()
            {
                base.OnInitialize();

                // Add our children
                foreach ( Entity child in Children )
                {
                    // Every child is cast to Gib, so a child of any other type throws
                    // InvalidCastException here.
                    Gibs.Add( (Gib) child );
                }
            }

            protected override void OnActivate()
            {
                base.OnActivate();

                // Spawn gibs a quarter turn apart, starting from a random angle
                float randomAngle = GetCurrentPseudoRandom( 2.0 ) * ( MathHelper.Pi * 2.0f );
                float angleStep = MathHelper.Pi / 2;
                for ( int i = 0; i < Gibs.Count; i++ )
                {
                    Gib gib = Gibs[i];
                    if ( gib.IsAvailable )
                    {
                        // Gib i goes a quarter turn clockwise from gib i-1. With randomAngle 0,
                        // four gibs head along (1,0), (0,-1), (-1,0) and (0,1), and a fifth would
                        // repeat the first direction. Unavailable gibs still use up their index,
                        // leaving a gap.
                        float angle = randomAngle - ( angleStep * i );
                        gib.Activate();
                        gib.SetPosition( Position );
                        // The unit direction is scaled by GibSpeed, 15 by default.
                        gib.SetVelocity( new Vector2(
                                (float) Math.Cos( angle ), (float) Math.Sin( angle ) ) * Settings.GibSpeed );

                        // For a non-negative angle, randomAngle * 10 % 1 lies in [0,1), so the
                        // spin impulse lies in [-0.5,0.5): for example, 1.23 gives 12.3, then 0.3,
                        // then -0.2.
                        gib.body.ApplyAngularImpulse( randomAngle * 10 % 1 - ( 1 / 2.0f ) );
                        // Each gib deactivates after GibLife, 3 seconds by default; Crate sets it
                        // to 2.5.
                        gib.Deactivate( Settings.GibLife );
                    }
                }

                // Deactivate self when gibs are done
                Deactivate( Settings.GibLife + 0.1f );
            }
        }
}
