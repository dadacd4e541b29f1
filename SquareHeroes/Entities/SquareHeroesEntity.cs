/*
 * Game entities that join an animated clip model to Farseer physics, hit points, death, hit and
 * attack animation subsets, an optional thruster and HUD elements. The settings class holds the
 * serialized data and, through EditableVerts, lets an editor reshape the first fixture of the
 * first body, which rebuilds the created entity's physics. ApplySettings must run before
 * Initialize, which reads Settings to build animation subsets, HUD and physics. CreatePhysics sets
 * the shared body field that position, velocity, force and collision calls go through; clip
 * keyframes can later swap it. Update copies the body's position into the render Position each
 * frame, adding a decaying display nudge, and clamps speed. Damage flows from DoHit into
 * TakeDamage, and OnKilled picks how long the entity lingers before deactivation.
 */
namespace SquareHeroes.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using FarseerPhysics.Common;
    using FarseerPhysics.Factories;
    using FarseerPhysics.Dynamics;
    using FarseerPhysics.Dynamics.Contacts;
    using FarseerPhysics.Collision.Shapes;

    using Velrovia;
    using Velrovia.ContentPipeline.Models;
    using Velrovia.Diagnostics;
    using Velrovia.Anim;
    using Velrovia.Graphics;
    using Velrovia.Entities;
    using Velrovia.IO;
    using Velrovia.Physics;
    using Velrovia.Util;

    using SquareHeroes.Hud;

    /// <summary>
    /// Serialized data for a SquareHeroesEntity. Fields marked Optional keep their initial values
    /// when absent from content.
    /// </summary>
    public class SquareHeroesEntitySettings : ClipEntity3DSettings, IEditablePolygon
    {
        [ContentSerializer(Optional = true)]
        public bool UseClipCollisions = true;

        [ContentSerializer(Optional = true)]
        public PhysicsStructureSettings Physics; // set this rather than physics in clip

        [ContentSerializer(Optional = true)]
        public CollisionCategory CollisionCategories = CollisionCategory.Default; // unset just does nothing; does not remove any categories
        [ContentSerializer(Optional = true)]
        public CollisionCategory CollidesWith = CollisionCategory.Default; // unset just does nothing; does not remove any categories

        [ContentSerializer(Optional = true)]
        public float MoveForce = 0.0f; // with no movement script, this specifies the amount of movement force per frame

        [ContentSerializer(Optional = true)]
        public float MaxSpeed = 0.0f;

        [ContentSerializer(Optional = true)]
        public float HitPointsMax = 100.0f;

        [ContentSerializer(Optional = true)]
        public bool DeathDisablePhysics = true;

        /// <summary>
        /// A value of zero or more replaces the death animation's length as the delay before
        /// deactivation on death; a negative value means use the animation, or deactivate at once
        /// if there is none.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float DeathDurationOverride = -1.0f;

        [ContentSerializer(Optional = true)]
        public string DeathAnims;

        [ContentSerializer(Optional = true)]
        public string HitAnims;

        [ContentSerializer(Optional = true)]
        public string AttackAnims;

        /// <summary>
        /// Lets the EditableVerts getter build a one-body, one-fixture structure with no verts when
        /// none exists, so a polygon can be drawn from scratch.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public bool CreateDefaultPhysics = false;

        [ContentSerializer(Optional = true)]
        public bool RotateWithPhysics = false;

        [ContentSerializer(Optional = true)]
        public float ProjectileImpulsePower = 5.0f;

        [ContentSerializer(Optional = true)]
        public float MeleeImpulsePower = 25.0f;

        [ContentSerializer(Optional = true)]
        public ThrusterSettings ThrusterSettings;
        
        [ContentSerializer(Optional = true)]
        public float DisablePhysicsDelay;

        /// <summary>
        /// Exposes the first fixture of the first body, shifted by Position on read and by
        /// -Position on write, so the editor works in the same space as Position while the settings
        /// keep the verts relative to it.
        /// </summary>
        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts
        {
            get
            {
                if (Physics == null || Physics.HasNoEditableVerts)
                {
                    if (!CreateDefaultPhysics)
                    {
                        return null;
                    }
                    else
                    {
                        // create the default
                        Physics = new PhysicsStructureSettings();
                        Physics.Bodies = new List<BodySettings>();

                        Physics.Bodies.Add(new BodySettings());
                        Physics.Bodies[0].Fixtures = new List<FixtureSettings>();

                        Physics.Bodies[0].Fixtures.Add(new FixtureSettings());
                        Physics.Bodies[0].Fixtures[0].Verts = new Vector2[]{};
                    }
                }

                // When the getter has just built the default structure this is an empty list,
                // since the new fixture has no verts.
                return Physics.Bodies[0].Fixtures[0].Verts.ToList().TranslateList(Position);
            }

            set
            {
                // Without at least one body holding one fixture there is nowhere to store the
                // verts, so the edit is dropped.
                if (Physics == null
                 || Physics.Bodies == null
                 || Physics.Bodies.Count < 1
                 || Physics.Bodies[0].Fixtures == null
                 || Physics.Bodies[0].Fixtures.Count < 1)
                {
                    return;
                }

                Physics.Bodies[0].Fixtures[0].Verts = value.TranslateList(-Position).ToArray();

                // recreate
                if (this.CreatedEntity != null)
                    (CreatedEntity as SquareHeroesEntity).CreatePhysics();
            }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return true; }
        }

        /// <summary>
        /// Restates the same defaults as the field initializers and sets the base entity class.
        /// </summary>
        public SquareHeroesEntitySettings()
        {
            this.EntityClass = "SquareHeroes.Entities.SquareHeroesEntity,SquareHeroesTypes";
            UseClipCollisions = true;
            CollisionCategories = CollisionCategory.Default;
            CollidesWith = CollisionCategory.Default;
            MoveForce = 0.0f;
            MaxSpeed = 0.0f;
            HitPointsMax = 100.0f;
        }
    }

    public class SquareHeroesEntity : ClipEntity3D, IHealthy, IEditablePolygon, IEditableTransform2D, IAligned
    {
        public SquareHeroesEntitySettings Settings;

        internal LevelScreen screen; // will always be the LevelScreen for all our derived SquareHeroesEntities
                                     // don't use GameScreen in any derived SquareHeroesEntities

        protected PhysicsStructure physics;  // created from clip if that's specified

        /// <summary>
        /// Reset from Settings.HitPointsMax on every activation.
        /// </summary>
        protected float hitPointsMaximum;
        protected float hitPointsCurrent;

        protected bool isAlive;

        /// <summary>
        /// The primary body; Physics.Bodies[0] after CreatePhysics unless HandleClipPhysicsAnim
        /// swaps it. It stays null when no structure is created, and members that use it without a
        /// null check need it set.
        /// </summary>
        protected internal Body body;

        // we move all the anims other tham the "default" from the clip here, cos they are all handled locally
        protected ClipAnimSet deathAnims;
        protected ClipAnimSet hitAnims;
        protected ClipAnimSet attackAnims;

        protected Thruster thruster;

        internal float maxSpeed;

        protected EntityHudElements hud;

        /// <summary>
        /// Only ApplyForce writes this, so forces applied to the body by other code are not
        /// reflected.
        /// </summary>
        protected Vector2 lastAppliedForce = new Vector2();

        private Faction faction;
        private CollisionCategory collisionCategories;
        private CollisionCategory collidesWith;

        /// <summary>
        /// Render-only offset added to the body position in Update; it moves the drawn model
        /// without moving the physics body.
        /// </summary>
        private Vector2 displayOffset = new Vector2();
        private Vector2 displayOffsetVelocity = new Vector2();
        private Vector2 displayOffsetVecocityStart = new Vector2();
        private bool displayOffsetActive = false;

        /// <summary>
        /// Settings can be applied again after physics exists; the body is then moved to the
        /// settings' position and rotation as well.
        /// </summary>
        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);

            Settings = CastSettings<SquareHeroesEntitySettings>(settings);

            maxSpeed = Settings.MaxSpeed;

            if (body != null)
            {
                SetPosition(Settings.Position);
                SetRotation(Settings.Rotation);
            }
        }

        public ushort NetworkId { get; set; }

        public event System.Action Killed;

        // Used for kill credit attribution purposes
        private SquareHeroesEntity lastAttacker;
        public SquareHeroesEntity LastAttacker
        {
            get
            {
                return this.lastAttacker;
            }
            set
            {
                lastAttacker = value;
            }
        }

        public float MaxSpeed
        {
            get
            {
                return this.maxSpeed;
            }
        }

        public EntityHudElements Hud
        {
            get
            {
                return hud;
            }
        }

        public List<Vector2> EditableVerts
        {
            get
            {
                return Settings.EditableVerts;
            }

            set
            {
                Settings.EditableVerts = value;
            }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return true; }
        }

        public void SetPosition(Vector2 pos)
        {
            // The body gets the raw position while the render Position includes the current
            // display offset.
            body.Position = pos;
            Position = pos + displayOffset;
        }

        public Vector2 GetVelocity()
        {
            return body.LinearVelocity;
        }

        public void SetVelocity(Vector2 vel)
        {
            body.LinearVelocity = vel;
        }

        public void AddLinearVelocity(Vector2 v)
        {
            body.LinearVelocity += v;
        }

        public void SubtractLinearVelocity(Vector2 v)
        {
            body.LinearVelocity -= v;
        }

        public void SetRotation(float rotRadians)
        {
            body.Rotation = rotRadians;
            base.Rotation = rotRadians;
        }

        public void SetAngularVelocity(float angVel)
        {
            body.AngularVelocity = angVel;
        }

        /// <summary>
        /// Records the force before applying it, so GetLastAppliedForce returns the last force sent
        /// through this method.
        /// </summary>
        public void ApplyForce(Vector2 force)
        {
            lastAppliedForce = force;
            body.ApplyForce(ref force);
        }

        public Vector2 GetLastAppliedForce()
        {
            return lastAppliedForce;
        }

        public virtual Faction Faction
        {
            get
            {
                return faction;
            }
            set
            {
                faction = value;
            }
        }

        /// <summary>
        /// Setting this writes both the cached value and the body's Farseer categories, so body
        /// must already exist.
        /// </summary>
        public CollisionCategory CollisionCategories
        {
            get
            {
                return collisionCategories;
            }
            set
            {
                collisionCategories = value;
                body.CollisionCategories = (Category)value;
            }
        }

        public CollisionCategory CollidesWith
        {
            get
            {
                return collidesWith;
            }

            set
            {
                collidesWith = value;
                body.CollidesWith = (Category)value;
            }
        }

        /// <summary>
        /// The screen is cast before base.Initialize so it is set for anything that runs during
        /// base initialization; a screen that is not a LevelScreen throws InvalidCastException
        /// here.
        /// </summary>
        public override void Initialize(GameScreen parentScreen)
        {
            this.screen = (LevelScreen)parentScreen;

            base.Initialize(parentScreen);

            char[] sep = new char[] { ',' };

            if (!string.IsNullOrEmpty(Settings.DeathAnims))
            {
                // Each comma-separated name list becomes a subset of the clip's animations; an
                // empty or null string leaves that set null, which the play methods check for.
                deathAnims = ClipInstance.Clip.AnimSet.CreateSubSet(true, Settings.DeathAnims.Split(sep));
            }

            if (!string.IsNullOrEmpty(Settings.HitAnims))
            {
                hitAnims = ClipInstance.Clip.AnimSet.CreateSubSet(true, Settings.HitAnims.Split(sep));
            }

            if (!string.IsNullOrEmpty(Settings.AttackAnims))
            {
                attackAnims = ClipInstance.Clip.AnimSet.CreateSubSet(true, Settings.AttackAnims.Split(sep));
            }

            this.hud = new EntityHudElements(this);

            // Physics is built after the HUD and before the thruster, which receives this entity.
            CreatePhysics();
            CreateThruster();           
        }

        protected virtual void CreateThruster()
        {
            if(Settings.ThrusterSettings != null)
            {
                thruster = new Thruster(this, Settings.ThrusterSettings);
                thruster.Initialise();
            }
        }

        /// <summary>
        /// Can be called repeatedly, as the EditableVerts setter does; the old structure is
        /// destroyed first. Clip collisions take precedence over Settings.Physics, and if neither
        /// applies, physics and body keep their current values.
        /// </summary>
        internal virtual void CreatePhysics()
        {
            if (physics != null)
            {
                physics.Destroy();
                physics = null;
            }

            if (Settings.UseClipCollisions && ClipInstance.Clip.Physics != null)
            {
                physics = new PhysicsStructure(Position);

                //all bodies in physics structures are active when created!
                physics.Enabled = false;

                // One body is created for each clip joint that has collisions, in clip order, so
                // Bodies[0] comes from the first joint.
                foreach (JointCollisions jc in ClipInstance.Clip.Physics)
                {
                    BodySettings bodySettings = null;

                    // Find corresponding body from settings file
                    // If no body is found, create a default one
                    if (Settings.Physics != null)
                    {
                        // Settings can override the body for a joint by matching its attachment
                        // id; otherwise a default body with a single fixture is used.
                        Settings.Physics.TryFindBodyByAttachmentId(jc.JointId, out bodySettings);
                    }

                    if (bodySettings == null)
                    {
                        bodySettings = new BodySettings();
                        bodySettings.Fixtures.Add(new FixtureSettings());
                    }

                    // For each body shape, we need to recreate the velrovia vertices created by the clip processor
                    // into farseer vertices so they can be used by the physics system.

                    // Create fixture in body
                    foreach (BodyShape shape in jc.BodyShapes)
                    {
                        // Fixture i takes polygon i of the shape. Fixtures beyond the shape's
                        // polygon count keep the verts they already had, and extra polygons are
                        // ignored.
                        for (int i = 0; i < bodySettings.Fixtures.Count; i++)
                        {
                            if (i < shape.Polygons.Count)
                            {
                                Vertices v = new Vertices(shape.Polygons[i]);
                                Vector2 translation = v.GetCentroid();
                                v.Translate(-translation);

                                // Flip Y so the velrovia verts match up the the clip
                                v.Scale(new Vector2(1.0f / PIXELS_PER_METER, -1.0f / PIXELS_PER_METER));
                                // Example: a pixel polygon with centroid (128,64) and vertex
                                // (160,64) is centred to (32,0), scaled to (32/PIXELS_PER_METER,
                                // 0), then moved by (128,64)/PIXELS_PER_METER. The Y flip is
                                // applied around the centroid, so the centroid itself keeps its
                                // sign.
                                v.Translate(translation / PIXELS_PER_METER);

                                bodySettings.Fixtures[i].Verts = v.ToArray();
                            }
                        }
                    }

                    Body newBody = bodySettings.CreateBody(parentScreen.Physics.World, Position, false);
                    physics.Bodies.Add(newBody);
                }

                // The clip calls back when a joint animation keyframe toggles a collision body;
                // only clip-built structures register it.
                ClipInstance.OnPhysicsStateChanged = HandleClipPhysicsAnim;
            }
            else if (Settings.Physics != null)
            {
                physics = Settings.Physics.CreateStructure(parentScreen.Physics.World, Position, false);
            }

            if (physics != null)
            {
                // Entities not active by default stay disabled until OnActivate enables the body.
                // The clip path has already disabled the whole structure above.
                if (!Settings.ActivateByDefault)
                {
                    physics.Enabled = false;
                }

                // Position, velocity, force and collision calls act on this first body; its
                // UserData lets collision handlers such as Pickup's recognise the entity.
                body = physics.Bodies[0];
                body.UserData = this;
                body.Position = Settings.Position;
                body.Rotation = Settings.Rotation;

                // Default means unset, so a settings value only replaces the body's categories
                // when it was given.
                if (Settings.CollisionCategories != CollisionCategory.Default)
                {
                    CollisionCategories = Settings.CollisionCategories;
                }

                if (Settings.CollisionCategories != CollisionCategory.Default)
                {
                    CollidesWith = Settings.CollidesWith;
                }
            }
        }

        public override void Deinitialize()
        {
            base.Deinitialize();

            // no need for this at the moment but should remain for consistency
            ClipInstance.OnPhysicsStateChanged = null;
        }

        /// <summary>
        /// jointId and collisionId come from the clip keyframe; collisionId indexes the structure's
        /// bodies, which follow clip joint order.
        /// </summary>
        private void HandleClipPhysicsAnim(int jointId, int collisionId, bool enable)
        {
            // A Joint Animation Keyframe is triggered!
            Body enableBody = physics.Bodies[collisionId];
            bool wasEnabled = enableBody.Enabled;
            enableBody.Enabled = enable;

            // When the body for joint 0 switches from disabled to enabled, it takes the current
            // body's position and spin and becomes the primary body, so later updates follow it.
            if (jointId == 0 & enable && !wasEnabled)
            {
                enableBody.Position = body.Position;
                enableBody.AngularVelocity = body.AngularVelocity;
                body = enableBody;
            }
        }

        /// <summary>
        /// Render Position is taken straight from the body, without the display offset; hit points,
        /// alive state and attack attribution are reset for reuse.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();

            if (body != null)
            {
                body.Enabled = true;

                // This also needs to be set as Base.Position is used for final world render
                Position = body.Position;
            }

            this.hitPointsMaximum = Settings.HitPointsMax;
            this.hitPointsCurrent = this.hitPointsMaximum;
            this.isAlive = true;

            this.LastAttacker = null;
            this.LastDamageSource = null;

            this.hud.Activate(this.parentScreen);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            if (body != null)
            {
                body.Enabled = false;
                // ResetDynamics clears velocities and forces, so a reactivated entity starts at
                // rest.
                body.ResetDynamics();
            }

            hud.Deactivate();
        }

        protected virtual void UpdateHudElements()
        {
            if (this.hud != null)
            {
                this.hud.UpdateOffsets(Position, parentScreen.Camera3D);
                // Scales HUD elements by camera height above the level's nearest screen depth.
                this.hud.UpdateZoomFactors(screen.LevelController.ScreenDepthMin, screen.Camera3D.Position.Z);
            }
        }

        /// <summary>
        /// The body is the source of truth for position; Position is overwritten every frame with
        /// body position plus display offset, so writing Position directly only lasts until the
        /// next update.
        /// </summary>
        public override void Update(float dt)
        {
            base.Update(dt);

            UpdateDisplayOffset(dt);

            if (body != null)
            {
                Position = body.Position + displayOffset;

                if (Settings.RotateWithPhysics)
                {
                    Rotation = body.Rotation;
                }

                float localMaxSpeed = MaxSpeed;

                // Example: MaxSpeed 10 and velocity (12,16), length 20, is scaled by 10/20 to
                // (6,8). A MaxSpeed of zero disables the clamp, and dead entities are not clamped.
                if (localMaxSpeed > 0.0f && this.IsAlive)
                {
                    float currentSpeed = body.LinearVelocity.Length();
                    if (currentSpeed > localMaxSpeed)
                    {
                        body.LinearVelocity *= localMaxSpeed / currentSpeed;
                    }
                }
            }

            UpdateHudElements();
            UpdateThruster(dt);
        }

        /// <summary>
        /// Works like a spring: the offset moves by its velocity, and the velocity is pulled back
        /// by the offset times its length. displayOffsetLengthSquared holds the offset's Length().
        /// </summary>
        void UpdateDisplayOffset(float dt)
        {
            if (displayOffsetActive)
            {
                displayOffset += displayOffsetVelocity * dt;
                float displayOffsetLengthSquared = displayOffset.Length();

                // The nudge ends as soon as the offset points against the original nudge
                // direction, snapping back to zero instead of oscillating.
                if (Vector2.Dot(displayOffset, displayOffsetVecocityStart) < 0.0f)
                {
                    displayOffset = Vector2.Zero;
                    displayOffsetActive = false;
                }
                else
                {
                    // Example: nudge (1,0) with dt 0.01 gives offset (0.01,0) and length 0.01, so
                    // velocity drops by 0.01 × 0.01 × 2000 × 0.01 = 0.002 to (0.998,0).
                    displayOffsetVelocity -= displayOffset * displayOffsetLengthSquared * 2000.0f * dt;
                }
            }
        }

        /// <summary>
        /// Restarts the nudge from whatever offset is current, replacing any velocity already in
        /// progress.
        /// </summary>
        public void NudgeDisplay(Vector2 nudgeVel)
        {
            displayOffsetActive = true;
            displayOffsetVecocityStart = nudgeVel;
            displayOffsetVelocity = nudgeVel;
        }

        protected virtual void UpdateThruster(float dt)
        {
            if(thruster!=null)
            {
                thruster.Update(dt);
            }
        }

        public bool IsAlive
        {
            get
            {
                return this.isAlive;
            }
        }

        public float CurrentHP
        {
            get
            {
                return this.hitPointsCurrent;
            }

            set
            {
                this.hitPointsCurrent = value;
            }
        }

        public float MaximumHP
        {
            get
            {
                return this.hitPointsMaximum;
            }

            set
            {
                this.hitPointsMaximum = value;
            }
        }

        /// <summary>
        /// Example: 25 of 100 HP reads 0.25, and setting 0.5 makes CurrentHP 50. MaximumHP of zero
        /// gives a division by zero.
        /// </summary>
        public float CurrentHPRatio
        {
            get
            {
                return CurrentHP / MaximumHP;
            }

            set
            {
                this.CurrentHP = value * MaximumHP;
            }
        }

        /// <summary>
        /// This function accepts a collision hit as a request for damage.
        /// The default implementation calls TakeDamage and returns the amount taken.
        /// Override DoHit to cause an entity to receive the hit or not and to affect
        /// How much damage is taken, or to change the type of damage that appears.
        /// </summary>
        public virtual float DoHit(float damage, DamageType type, Vector2 origin, SquareHeroesEntity source, SquareHeroesEntity aggressor, Entity implement)
        {
            // The default accepts every hit as unforced damage; origin and implement are not used
            // here.
            return TakeDamage(damage, type, false, source, aggressor);
        }

        // Used for kill credit attribution purposes
        public SquareHeroesEntity LastDamageSource;
        public DamageType LastDamageType;

        /// <summary>
        /// Do damage to the entity without fear or favour.
        /// </summary>
        /// <returns>Inflicted damage amount</returns>
        protected virtual float TakeDamage(float damageHitpoints, DamageType type, bool forced, SquareHeroesEntity source, SquareHeroesEntity aggressor)
        {
            // Dead entities absorb nothing, so repeated hits after death return zero.
            if (!this.isAlive)
            {
                return 0.0f;
            }
            else
            {
                // make sure we don't take any more damage than the number of hit points we have left
                float inflictedDamage = Math.Min(damageHitpoints, this.hitPointsCurrent);
                // Example: 30 HP hit for 50 inflicts 30, leaves 0 HP and returns 30. Reaching zero
                // only clears isAlive; OnKilled is not called here.
                this.hitPointsCurrent -= inflictedDamage;
                this.isAlive = this.hitPointsCurrent > 0.0f;

                // Zero-damage hits leave the attribution fields alone, so credit stays with
                // whoever last did real damage.
                if (inflictedDamage > 0.0f)
                {
                    this.LastDamageSource = source;
                    this.LastAttacker = aggressor;
                    this.LastDamageType = type;
                }

                return inflictedDamage;
            }
        }

        public virtual void OnTouch(SquareHeroesEntity entity)
        {
        }

        public SquareHeroesEntity LastKiller;

        /// <summary>
        /// Snapshots the attacker as killer, then forces HP to zero and alive to false so a direct
        /// Kill also leaves consistent state.
        /// </summary>
        protected virtual void OnKilled()
        {
            this.LastKiller = this.LastAttacker;
            this.hitPointsCurrent = 0.0f;
            this.isAlive = false;

            // The delay choice: with death anims, the override if zero or more, else the played
            // anim's length; without them, the override or immediate deactivation. Example:
            // override -1 and a 1.2 second death anim deactivates after 1.2 seconds.
            if (this.IsActivated)
            {
                if (deathAnims != null)
                {
                    ClipInstance.Play(deathAnims.GetNextAnim(), false, 1.0f);

                    if (Settings.DeathDurationOverride >= 0.0f)
                    {
                        Deactivate(Settings.DeathDurationOverride);
                    }
                    else
                    {
                        Deactivate(ClipInstance.CurrentAnim.DurationInSeconds);
                    }
                }
                else if (Settings.DeathDurationOverride >= 0.0f)
                {
                    Deactivate(Settings.DeathDurationOverride);
                }
                else
                {
                    this.Deactivate();
                }
            }

            // Physics can be left enabled on death so the corpse keeps moving, when
            // DeathDisablePhysics is false.
            if (body != null)
            {
                if (Settings.DeathDisablePhysics)
                {
                    body.Enabled = false;
                }
            }

            // The Killed event fires whether or not the entity was activated.
            if (this.Killed != null)
            {
                Killed();
            }
        }

        #region IEditableTransform2D members
        /// <summary>
        /// Editor transform writes go into Settings so they are saved, into the render transform,
        /// and into the body when present. Scale below is not applied to the body.
        /// </summary>
        Vector2 IEditableTransform2D.Position
        {
            get { return base.Position; }
            set
            {
                // update the position we saved for deserialization
                Settings.Position = value;

                base.Position = value;

                if (this.body != null)
                {
                    this.body.Position = value;
                }
            }
        }

        Vector2 IEditableTransform2D.Scale
        {
            get { return base.Scale; }
            set
            {
                // update the scale we saved for deserialization
                Settings.Scale = value;

                base.Scale = value;
            }
        }

        float IEditableTransform2D.Rotation
        {
            get { return base.Rotation; }
            set
            {
                // update the rotation we saved for deserialization
                Settings.Rotation = value;

                base.Rotation = value;

                if (this.body != null)
                {
                    this.body.Rotation = value;
                }
            }
        }
        #endregion

        #region Script Action interfaces
        /// <summary>
        /// Script entry point that runs the full death path, whatever the current hit points.
        /// </summary>
        public void Kill()
        {
            OnKilled();
        }

        public bool FinishedCurrentAnim
        {
            get { return ClipInstance.CurrentAnim.PlayingState == AnimPlayingState.Ended; }
        }

        public void PlayNamedAnim(string name, bool looping = false)
        {
            ClipInstance.Play(name, looping, 1.0f);
        }

        public void PlayDefaultAnim()
        {
            ClipInstance.Play(Settings.DefaultAnim, true, 1.0f);
        }

        public virtual void PlayNextHitAnim()
        {
            // we bypass the ClipInstance.Play() check of only triggers progression to the next anim if
            // the previous one has finished.
            if (hitAnims != null)
            {
                ClipInstance.Play(hitAnims.GetNextAnim());
            }
        }

        /// <summary>
        /// True only while an unfinished current animation belongs to the attack subset; no subset
        /// or an ended animation reads false.
        /// </summary>
        public bool IsPlayingAttackAnim
        {
            get
            {
                if (attackAnims == null)
                {
                    return false;
                }
                else if (FinishedCurrentAnim)
                {
                    return false;
                }
                else
                {
                    return attackAnims.Anims.Contains(ClipInstance.CurrentAnim.Anim);
                }
            }
        }

        public void PlayNextAttackAnim(bool looping)
        {
            if (attackAnims != null)
            {
                ClipInstance.Play(attackAnims.GetNextAnim(), looping, 1.0f);
            }
        }

        /// <summary>
        /// Follows OnKilled's choice of override first, but reads the first death anim, which can
        /// differ from the one GetNextAnim plays. Zero when neither applies.
        /// </summary>
        public float DeathAnimDuration
        {
            get
            {
                if (Settings.DeathDurationOverride >= 0.0f)
                {
                    return Settings.DeathDurationOverride;
                }
                else if (deathAnims != null && deathAnims.Anims.Count > 0)
                {
                    return deathAnims.Anims[0].DurationInSeconds;
                }
                else
                {
                    return 0.0f;
                }
            }
        }
        #endregion
    }
}
