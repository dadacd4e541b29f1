/*
 * Turns an editable polygon into a static Farseer sensor body and fires command lists as players
 * enter it, leave it or press a button inside it. SensorSettings holds the vertices and the
 * command lists. Changing the vertices through the settings rebuilds the body of the Sensor
 * created from them. Sensor tracks overlapping players in PlayersInZone from the body's collision
 * and separation callbacks, and DoEvent queues commands on the parent screen. Activation enables
 * the body and events; deactivation disables the body and empties the player list.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Velrovia;
using Velrovia.Anim;
using Velrovia.Diagnostics;
using Velrovia.Entities;
using Velrovia.Inputs;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using SquareHeroes.PostProcess;

using FarseerPhysics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Collision;
using FarseerPhysics.Factories;
using FarseerPhysics.Common;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Settings for a Sensor
    /// </summary>
    public class SensorSettings : EntitySettings, IEditablePolygon
    {
        /// <summary>
        /// Vertices
        /// </summary>
        public Vector2[] Vertices;

        /// <summary>
        /// Will this entity deactivate after its command event(s) have run?
        /// </summary>
        [ContentSerializer(Optional=true)]
        public bool DeactivateAfterEvent = false;

        /// <summary>
        /// Disable after last event
        /// </summary>
        [ContentSerializer( Optional = true )]
        public bool DisableAfterEvent = false;

        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts
        {
            // Returns a new list built from Vertices, so editing the returned list changes nothing
            // until it is assigned back through the setter.
            get { return new List<Vector2>(this.Vertices); }
            set
            {
                // Replaces the vertex array and, if an entity has already been created from these
                // settings, rebuilds its body so the new outline takes effect at once.
                this.Vertices = value.ToArray();
                if (this.CreatedEntity != null)
                    ((this.CreatedEntity) as Sensor).CreatePhysics();
            }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return true; }
        }

        /// <summary>
        /// An optional list of commands to execute when a player enters this sensor.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<EntityCommand>
            OnEnterCommands = new List<EntityCommand>();

        /// <summary>
        /// Queued when, after an entry, the number of players inside equals the level's active
        /// player count.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<EntityCommand>
            OnAllEnterCommands = new List<EntityCommand>();

        /// <summary>
        /// An optional list of commands to execute when a player leaves this sensor.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<EntityCommand>
            OnExitCommands = new List<EntityCommand>();

        /// <summary>
        /// Queued when the last tracked player leaves.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<EntityCommand>
            OnAllExitCommands = new List<EntityCommand>();

        /// <summary>
        /// Commands to execute when a player presses the 'use' button while inside this 
        /// Sensor (any button)
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<EntityCommand>
            OnButtonPressedCommands = new List<EntityCommand>();


        public SensorSettings()
        {
            this.EntityClass = "SquareHeroes.Entities.Sensor, SquareHeroesTypes";
            Vertices = new Vector2[0];
            DeactivateAfterEvent = false;
        }
    }

    /// <summary>
    /// A Sensor is an entity that can be so implant and outlined by
    /// the means of vertices. When a player enters or leaves the polygon, events can be triggered.
    /// </summary>
    public class Sensor : Entity, IEditablePolygon
    {
        private LevelScreen level;
        public SensorSettings Settings;
        protected internal FarseerPhysics.Dynamics.Body body;

        /// <summary>
        /// Gates DoEvent. It is set on activation and again on every new player entry, so
        /// DisableAfterEvent only blocks events until the next player enters.
        /// </summary>
        private bool eventEnabled = false;

        /// <summary>
        /// Holds each player at most once; entries are added on first contact and removed on
        /// separation.
        /// </summary>
        public List<Player> PlayersInZone = new List<Player>(4);

        #region IEditablePolygon Members

        public List<Vector2> EditableVerts
        {
            get { return this.Settings.EditableVerts;  }
            set { this.Settings.EditableVerts = value; }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return true; }
        }

        #endregion

        public Sensor() : base()
        {
            Settings = new SensorSettings();
        }


        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<SensorSettings>(settings);
        }

        public void SetPosition(Vector2 pos)
        {
            this.body.Position = pos;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            level = parentScreen as LevelScreen;

            CreatePhysics();

            foreach (var ec in this.Settings.OnEnterCommands)
                ec.Initialize(parentScreen);
            foreach (var ec in this.Settings.OnExitCommands)
                ec.Initialize(parentScreen);
            foreach (var ec in this.Settings.OnAllEnterCommands)
                ec.Initialize(parentScreen);
            foreach (var ec in this.Settings.OnAllExitCommands)
                ec.Initialize(parentScreen);
            foreach (var ec in this.Settings.OnButtonPressedCommands)
                ec.Initialize(parentScreen); 
        }

        /// <summary>
        /// Can run more than once. The old body's handlers are unhooked and the body disposed
        /// before a replacement is built, so callbacks are never doubled.
        /// </summary>
        internal void CreatePhysics()
        {
            // The polygon may be concave, so it is split into convex pieces, one fixture each in
            // the compound body.
            var triangulatedVertices = FarseerPhysics.Common.Decomposition.Triangulate.ConvexPartition(
                new FarseerPhysics.Common.Vertices(this.Settings.Vertices),
                    FarseerPhysics.Common.Decomposition.TriangulationAlgorithm.Bayazit, true, 0.001f);

            if (this.body != null)
            {
                this.body.OnCollision -= this.body_OnCollision;
                this.body.OnSeparation -= this.body_OnSeparation;
                this.body.Dispose();
            }

            this.body = BodyFactory.CreateCompoundPolygon(this.ParentScreen.Physics.World, triangulatedVertices, 1.0f);
            this.body.IsStatic = true;
            this.body.IsSensor = true;
            this.body.OnCollision += this.body_OnCollision;
            this.body.OnSeparation += this.body_OnSeparation;
            // A rebuild while inactive keeps the body disabled until OnActivate.
            if (!this.isActivated)
                this.body.Enabled = false;
            this.body.UserData = this;
            // Sensor is in category 8 and only reports contacts with category 2 bodies.
            this.body.CollisionCategories = Category.Cat8;
            this.body.CollidesWith = Category.Cat2;
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            body.Enabled = true;
            eventEnabled = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            body.Enabled = false;
            PlayersInZone.Clear();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Input is only polled when there are button commands to run.
            if (this.Settings.OnButtonPressedCommands.Count > 0)
            {
                if (Input.ButtonJustDownMapped(1) ||
                    Input.ButtonJustDownGeneric(ButtonGeneric.Start))
                {
                    // Only a press from a device owned by a player inside the zone counts, and the
                    // break makes one press queue the commands once even with several players
                    // inside.
                    foreach (var player in this.PlayersInZone)
                    {
                        if (Input.LastNormalisedInputDevice == player.PlayerInstanceSettings.InputDevice)
                        {
                            this.DoEvent(this.Settings.OnButtonPressedCommands);
                            break;
                        }
                    }
                }
            }
        }

        private bool body_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            // The other body's UserData identifies a player; returning false for anything else
            // cancels that contact in Farseer.
            Player player = fixtureB.Body.UserData as Player;
            // sometimes other things collide with the sensor
            // just as things are being stepped/entered, so the Player
            // pointer will be null or invalid
            if (player == null)
                return false;
            // The compound body has several fixtures, so one player can touch several pieces; this
            // check stops repeat enter events.
            if (!this.PlayersInZone.Contains(player))
            {
                eventEnabled = true;

                PlayersInZone.Add(player);
                DoEvent(this.Settings.OnEnterCommands);
                // With two active players, the first entry gives a count of 1 and only
                // OnEnterCommands; the second gives 2 == 2 and also queues OnAllEnterCommands.
                if (PlayersInZone.Count == this.level.ActivePlayers.Count)
                    DoEvent(this.Settings.OnAllEnterCommands);
            }
            return true;
        }

		private void body_OnSeparation(Fixture fixtureA, Fixture fixtureB)
		{
			var player = fixtureB.Body.UserData as Player;
			if (player == null)
				return;

			// Remove returns false for players never tracked, so their separations fire nothing.
			if (PlayersInZone.Remove(player))
			{
                this.DoEvent(this.Settings.OnExitCommands);
                if (PlayersInZone.Count == 0)
					this.DoEvent(this.Settings.OnAllExitCommands);
			}
		}

		private void DoEvent(List<EntityCommand> commands)
		{
			// An empty list returns early, so it never triggers deactivation or disabling.
			if (this.eventEnabled && commands.Count > 0)
			{
				// Commands are queued on the screen rather than run here, so they execute after
				// this collision callback has returned.
				foreach (var command in commands)
					parentScreen.AddPendingCommand(command);

				// Deactivating right after queuing also disables the body and clears
				// PlayersInZone.
				if (this.IsActivated && this.Settings.DeactivateAfterEvent)
					this.Deactivate();

				if (this.Settings.DisableAfterEvent)
					this.eventEnabled = false;
			}
		}
	}
}
