/*
 * Gives level entities a physics body built from content settings, and keeps the settings view and
 * the body view of their shape and position in step. CollidableSettings holds the serialized
 * position and body description. Its EditableVerts lets a polygon editor read and write the first
 * fixture in level coordinates. Collidable.ApplySettings stores the settings, then Initialize
 * calls CreatePhysics to build the body from them, and activation and deactivation toggle
 * Body.Enabled after that. CollidableClip3D and CollidableModel add a typed Settings field and a
 * child lookup, and CollidableModel copies the body position onto its model every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Diagnostics;
using Velrovia.Entities;
using Velrovia.Physics;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Settings for a generic collidable entity.
    /// </summary>
    public class CollidableSettings : EntitySettings, IEditablePolygon
    {
        [ContentSerializer( Optional = true )]
        public Vector2 Position;

        /// <summary>
        /// Required in content, because CreatePhysics calls CreateBody on it without a null check
        /// when no CollisionFile is given.
        /// </summary>
        [ContentSerializer( Optional = false )]
        public BodySettings Body;

        [ContentSerializer( Optional = true )]
        public string CollisionFile;

        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts
        {
            get
            {
                if ( Body == null )
                {
                    CreateDefaultBodySettings();
                }

                // When Body is null, a default body with one empty fixture is created first, so a
                // fresh settings object returns an empty list. The getter translates by Position
                // and the setter by -Position, so the two cancel: with Position (3,1), a stored
                // vertex (1,1) reads as (4,2), and writing (4,2) stores (1,1) again.
                return Body.Fixtures[0].Verts.ToList().TranslateList( Position );
            }

            set
            {
                Body.Fixtures[0].Verts = value.TranslateList( -Position ).ToArray();
            }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return true; }
        }

        /// <summary>
        /// Builds the smallest body description that EditableVerts and CreatePhysics rely on: one
        /// fixture with zero vertices.
        /// </summary>
        public void CreateDefaultBodySettings()
        {
            Body = new BodySettings();
            Body.Fixtures = new List<FixtureSettings>();
            Body.Fixtures.Add( new FixtureSettings() );
            Body.Fixtures[0].Verts = new Vector2[0];
        }

        public CollidableSettings()
        {
            // EntityClass names the entity type paired with these settings in "type,assembly"
            // form; each settings subclass below overwrites it with its own type.
            EntityClass = "SquareHeroes.Entities.Collidable,SquareHeroesTypes";
        }
    }

    /// <summary>
    /// Base class for a collidable entity.
    /// </summary>
    public class Collidable : Entity, IEditablePolygon
    {
        /// <summary>
        /// Subclasses declare their own Settings field that hides this one; their ApplySettings
        /// calls this one first, so both fields end up pointing at the same object.
        /// </summary>
        public CollidableSettings Settings;

        protected Body Body
        {
            get;
            set;
        }

        public Vector2 Position
        {
            get
            {
                // Before CreatePhysics has made a body, Position reads the serialized settings;
                // afterwards it follows the simulated body.
                if ( Body == null )
                {
                    return Settings.Position;
                }

                return Body.Position;
            }
        }

        public List<Vector2> EditableVerts
        {
            get { return Settings.EditableVerts; }
            set
            {
                Settings.EditableVerts = value;
            }
        }

        public bool IsEditablePolygon
        {
            get { return true; }
        }

        public Collidable()
        {
            Body = null;
        }

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings );
            Settings = CastSettings<CollidableSettings>( settings );
        }

        public override void Initialize( GameScreen parentScreen )
        {
            // Runs first because CreatePhysics reads parentScreen for content loading.
            base.Initialize( parentScreen );

            // Create physics
            CreatePhysics( parentScreen.Physics.World );
        }

        public void SetPosition( Vector2 position )
        {
            // Needs the body, so it only works after Initialize has run CreatePhysics.
            Body.Position = position;
        }

        internal virtual void CreatePhysics( World world )
        {
            // The existing body is disposed and cleared first, so a repeat call does not leave the
            // old body in the world. With Body null, the Position passed to CreateBody below also
            // falls back to Settings.Position.
            if ( Body != null )
            {
                Body.Dispose();
                Body = null;
            }

            // Load up the collision models
            List<Vector2[]> collisionModels = null;
            // With a collision file, each loaded model is an array of vertices, and all of them
            // are passed to CreateBody together.
            if ( !String.IsNullOrEmpty( Settings.CollisionFile ) )
            {
                collisionModels = parentScreen.Content.Load<List<Vector2[]>>( Settings.CollisionFile );

                // Default the body one if we don't have it yet
                if ( Settings.Body == null )
                {
                    Settings.CreateDefaultBodySettings();
                }

                Body = Settings.Body.CreateBody( world, Position, Settings.ActivateByDefault, collisionModels );

                // Each loaded model is appended as a further fixture setting after the existing
                // ones, so fixture 0, which EditableVerts edits, keeps its place.
                foreach ( Vector2[] collisionModel in collisionModels )
                {
                    FixtureSettings fixtureSettings = new FixtureSettings();
                    fixtureSettings.Verts = collisionModel;
                    Settings.Body.Fixtures.Add( fixtureSettings );
                }
            }
            else
            {
                Body = Settings.Body.CreateBody( world, Position, Settings.ActivateByDefault, null );
            }

            // UserData points back to this entity so collision handlers can map a body to its
            // owner, as GravityField does with Body.UserData.
            Body.UserData = this;
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Activate body
            Body.Enabled = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // De-activate body
            Body.Enabled = false;
        }
    }

    public class CollidableClip3DSettings : CollidableSettings
    {
        public CollidableClip3DSettings()
        {
            EntityClass = "SquareHeroes.Entities.CollidableClip3D,SquareHeroesTypes";
        }
    }

    public class CollidableClip3D : Collidable
    {
        public CollidableClip3DSettings Settings;

        public ClipEntity3D Clip3D { get; protected set; }

        /// <summary>
        /// Gives Settings a value of the subclass type before ApplySettings replaces it.
        /// </summary>
        public CollidableClip3D()
        {
            Settings = new CollidableClip3DSettings();
        }

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings );
            Settings = CastSettings<CollidableClip3DSettings>( settings );
        }

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen );

            Clip3D = GetChildByType<ClipEntity3D>( true );
        }
    }

    public class CollidableModelSettings : CollidableSettings
    {
        public CollidableModelSettings()
        {
            EntityClass = "SquareHeroes.Entities.CollidableModel,SquareHeroesTypes";
        }
    }

    public class CollidableModel : Collidable
    {
        public CollidableModelSettings Settings;

        public ModelEntity Model { get; protected set; }

        public CollidableModel()
        {
            Settings = new CollidableModelSettings();
        }

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings );
            Settings = CastSettings<CollidableModelSettings>( settings );
        }

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen );

            Model = GetChildByType<ModelEntity>( true );
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Activate model (if it's not already activated)
            if ( Model != null && !Model.IsActivated )
            {
                // The IsActivated checks here and in OnDeactivate keep a child that is already in
                // the requested state from being switched twice.
                Model.Activate();
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // De-activate model (if it's active)
            if ( Model != null && Model.IsActivated )
            {
                Model.Deactivate();
            }
        }

        public override void Update( float dt )
        {
            base.Update( dt );

            if ( Model != null )
            {
                // After the base update, the model is placed at the body position lifted to 3D, so
                // the physics body drives the model and never the reverse.
                Model.Position = Body.Position.AsVec3();
            }
        }
    }
}
