/*
 * Runs the gnome's spawn cycle. It owns a single Gnome, picks one of the level's GnomeSpawn
 * markers, waits SpawnDelay seconds, then activates the gnome there and shows an arrow toward it
 * for five seconds. A capture calls OnGnomeHuntd, which restarts the cycle at a different marker
 * when there is more than one. Only the spawn authority chooses markers and broadcasts its choice;
 * other machines follow through NetworkStartSpawningGnome and ApplyStatus, with
 * GnomeSpawnManagerStatus as the packet form. Every frame the arrow sits above the gnome when it
 * is on screen, and otherwise at the screen edge in its direction.
 */
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;
using System;
using System.Xml.Serialization;
using Velrovia.Anim;
using Velrovia.IO;
using Velrovia.Util;
using Velrovia.UI;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Resources;
using SquareHeroes.AI.Path;
using System.Collections.Generic;

namespace SquareHeroes.Entities
{
    public struct GnomeSpawnManagerStatus
    {
        public bool IsGnomeSpawned;
        public int CurrentSpawnLevelMarkerIndex;

        public void WriteToPacket(PacketWriter writer)
        {
            writer.WriteBool(IsGnomeSpawned);
            // The marker index is sent as one byte, so only indexes from 0 to 255 survive the
            // trip.
            writer.WriteByte((byte)CurrentSpawnLevelMarkerIndex);
        }

        public static GnomeSpawnManagerStatus ReadFromPacket(PacketReader reader)
        {
            GnomeSpawnManagerStatus status = new GnomeSpawnManagerStatus();
            status.IsGnomeSpawned = reader.ReadBoolean();
            status.CurrentSpawnLevelMarkerIndex = reader.ReadByte();
            return status;
        }
    }

    public class GnomeSpawnManagerSettings : EntitySettings
    {
        [ContentSerializer(Optional = true)]
        public float SpawnDelay = 7;

        public GnomeSpawnManagerSettings()
        {
            EntityClass = "SquareHeroes.Entities.GnomeSpawnManager, SquareHeroesTypes";
        }
    }

    public class GnomeSpawnManager : Entity
    {
        const float ARROW_VISIBLE_DURATION    = 5.0f;

        LevelScreen levelScreen;
        float timeSinceStartSpawningGnome;
        /// <summary>
        /// Update only counts time in SpawningGnome; the other states make it do nothing.
        /// </summary>
        GnomeSpawnManagerState state;
        GnomeSpawnManagerSettings settings;
        /// <summary>
        /// gnomeLevelMarkers and gnomeClosestWaypoints are parallel lists: the waypoint at an index
        /// belongs to the marker at the same index.
        /// </summary>
        List<LevelMarker> gnomeLevelMarkers;
        List<PathWaypoint> gnomeClosestWaypoints;
        LevelMarker currentSpawnLevelMarker;
        int currentSpawnLevelMarkerIndex;
        Gnome gnome;
        UIClip arrow;
        bool gnomeVisibleWhenSpawned;

        public Gnome Gnome
        {
            get {return gnome;}
        }

        public float TimeSinceStartSpawningGnome
        {
            get
            {
                return timeSinceStartSpawningGnome;
            }
            set
            {
                timeSinceStartSpawningGnome = value;
            }
        }

        /// <summary>
        /// Places and activates the gnome at the chosen marker, then moves to GnomeSpawned so
        /// Update stops counting.
        /// </summary>
        void SpawnGnome ()
        {
            gnome.Position = currentSpawnLevelMarker.Position;
            gnome.Activate ();
            state = GnomeSpawnManagerState.GnomeSpawned;
            UpdateArrowPosition();
            // Only an arrow that is not already showing is shown and scheduled to hide after
            // ARROW_VISIBLE_DURATION seconds.
            if (! arrow.IsActivated)
            {
                arrow.Activate();
                arrow.Deactivate(ARROW_VISIBLE_DURATION);// auto-deactivate arrow after a while 
            }
            return;
        }

        static bool IsLevelMarkerGnomeSpawnType (LevelMarker lm)
        {
            return lm.MarkerType == LevelMarkerType.GnomeSpawn;
        }

        public PathWaypoint GnomeClosestWaypoint
        {
            // Valid only after OnPostInitialise has filled the waypoint list.
            get { return gnomeClosestWaypoints[currentSpawnLevelMarkerIndex]; }
        }

        public void OnGnomeHuntd ()
        {
            StartSpawningGnome();
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            levelScreen = (LevelScreen)parentScreen;

            GnomeSettings gnomeSettings = new GnomeSettings();
            gnomeSettings.ActivateByDefault = false;
            gnomeSettings.ClipFile          = "Clips\\propGnome";
            // The gnome is built here and starts inactive; SpawnGnome activates it later.
            gnome = (Gnome)gnomeSettings.CreateEntity();
            gnome.SetSpawnManager(this);

            // The order of this list fixes the indexes sent in network messages, so every machine
            // must build it in the same order for an index to mean the same marker.
            gnomeLevelMarkers = parentScreen.GetAllEntities<LevelMarker>().FindAll (IsLevelMarkerGnomeSpawnType);

            gnome.Initialize(levelScreen);


            UIClipSettings uiArrowSettings = new UIClipSettings();
            uiArrowSettings.ActivateByDefault = false;
            uiArrowSettings.ClipFile = "Clips\\UIArrow";
            uiArrowSettings.Scale = new Vector2(0.3f);
            uiArrowSettings.FlipY = true;
            arrow = (UIClip)uiArrowSettings.CreateEntity();
            arrow.Initialize(levelScreen);
        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();
            gnomeClosestWaypoints = new List<PathWaypoint>();
            var pathManager = parentScreen.GetEntity<AIPathManager>();
            foreach(var lm in gnomeLevelMarkers)
            {
                // Adds one waypoint per marker, in marker order, so GnomeClosestWaypoint can index
                // it with the marker index.
                PathWaypoint waypoint = pathManager.GetClosestWaypoint (lm.Position, true);
                gnomeClosestWaypoints.Add (waypoint);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Activation begins the first spawn cycle.
            StartSpawningGnome();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate ();

            // Stopped ends the countdown in Update.
            state = GnomeSpawnManagerState.Stopped;
        }

        public void StartSpawningGnome ()
        {
            // Machines that are not the authority never pick a marker; they wait for the
            // authority's choice.
            if ( ! levelScreen.LevelController.IsGnomeSpawnAuthority)
                return;

            // With one marker the gnome always respawns there. With several, the loop redraws
            // until the index differs from the current one, so the gnome never appears at the same
            // marker twice in a row.
            if (gnomeLevelMarkers.Count == 1)
            {
                if (currentSpawnLevelMarker == null)
                {
                    currentSpawnLevelMarker = gnomeLevelMarkers[0];
                    currentSpawnLevelMarkerIndex = 0;
                }
            }
            else
            {
                int index;

                do
                {
                    index = Rand.Next(gnomeLevelMarkers.Count);
                }
                while (index == currentSpawnLevelMarkerIndex);

                currentSpawnLevelMarkerIndex = index;
                currentSpawnLevelMarker = gnomeLevelMarkers[currentSpawnLevelMarkerIndex];
            }
            timeSinceStartSpawningGnome = 0;
            state = GnomeSpawnManagerState.SpawningGnome;

            // The chosen index is broadcast so other machines start the same countdown.
            if (GameStatus.Instance.IsNetworkGame)
                Network.SendSpawnGnome(currentSpawnLevelMarkerIndex);
        }

        bool IsValidLevelMarkerIndex (int levelMarkerIndex)
        {
            return levelMarkerIndex >= 0 && levelMarkerIndex < gnomeLevelMarkers.Count;
        }

        /// <summary>
        /// Receiving side of StartSpawningGnome. secondsEllapsed lets the countdown carry on from
        /// where the sender was; for example, 2 seconds elapsed with a 7-second delay spawns the
        /// gnome 5 seconds later. Invalid indexes are ignored.
        /// </summary>
        public void NetworkStartSpawningGnome (int levelMarkerIndex, float secondsEllapsed)
        {
            if (! IsValidLevelMarkerIndex(levelMarkerIndex))
                return;

            currentSpawnLevelMarkerIndex = levelMarkerIndex;
            currentSpawnLevelMarker = gnomeLevelMarkers[currentSpawnLevelMarkerIndex];
            this.timeSinceStartSpawningGnome = secondsEllapsed;
            state = GnomeSpawnManagerState.SpawningGnome;
        }
        public void NetworkTeamCaptureGnome (Faction faction)
        {
            gnome.NetworkTeamCapture(faction);
        }
        public void NetworkPlayerCapturedGnome (UInt16 networkId)
        {
            gnome.NetworkPlayerCapture(networkId);
        }

        /// <summary>
        /// Out-of-range indexes are ignored. A snapshot saying the gnome is up spawns it at once,
        /// while one saying it is down never deactivates the local gnome.
        /// </summary>
        public void ApplyStatus (GnomeSpawnManagerStatus status)
        {
            if (! IsValidLevelMarkerIndex(status.CurrentSpawnLevelMarkerIndex))
                return;

            currentSpawnLevelMarkerIndex = status.CurrentSpawnLevelMarkerIndex;
            currentSpawnLevelMarker = gnomeLevelMarkers[currentSpawnLevelMarkerIndex];

            if (status.IsGnomeSpawned && ! gnome.IsActivated)
                SpawnGnome();
        }

        public GnomeSpawnManagerStatus GetStatus ()
        {
            GnomeSpawnManagerStatus status = new GnomeSpawnManagerStatus();

            status.IsGnomeSpawned = gnome.IsActivated;
            status.CurrentSpawnLevelMarkerIndex = currentSpawnLevelMarkerIndex;

            return status;
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings (settings);

            this.settings = CastSettings<GnomeSpawnManagerSettings>(settings);
        }

        public override void Update(float dt)
        {
            base.Update (dt);

            // Once the delay passes, SpawnGnome switches the state, so the spawn fires only once
            // per cycle.
            switch (state)
            {
                case GnomeSpawnManagerState.SpawningGnome:
                {
                    timeSinceStartSpawningGnome += dt;
                    if (timeSinceStartSpawningGnome >= settings.SpawnDelay)
                    {
                        SpawnGnome();
                    }
                    break;
                }
            }
            

            if (arrow.IsActivated)
                UpdateArrowPosition();

        }
        /// <summary>
        /// If the gnome's projected point is on screen, the arrow goes above the gnome. Otherwise
        /// it goes where a ray from the screen centre, in the gnome's direction from the camera,
        /// leaves the screen, pulled inward by the margin.
        /// </summary>
        void UpdateArrowPosition()
        {
            const float indicatorMarginRatio = 0.11f; // as a percentage of height
            // The margin is 11% of the screen height, for example 79.2 pixels at a height of 720.
            float indicatorMargin = indicatorMarginRatio * levelScreen.ParentGame.ScreenHeight;

            Vector2 worldPosition = gnome.Position + new Vector2(0, 0.5f); // middlish

			Vector2 gnomeScreenPos = levelScreen.Camera3D.Project(worldPosition);

			// if gnome on screen, position above it.
            if (gnomeScreenPos.X > 0 && gnomeScreenPos.Y > 0 && gnomeScreenPos.X < levelScreen.ParentGame.ScreenWidth && gnomeScreenPos.Y < levelScreen.ParentGame.ScreenHeight)
            {
                arrow.Position = gnomeScreenPos - new Vector2 (0, indicatorMargin );
                arrow.RotRadians = (float)Math.PI;

                return;
            }

            //https://stackoverflow.com/questions/3495111/generic-screen-clipping-algorithm-with-center-point-on-x-and-a-direction-is-a-ve/3496195#3496195

			Vector2 playerToGnome = worldPosition - VectorUtils.AsVec2(levelScreen.Camera3D.Position);
            // When the camera is within 0.1 units of the gnome the direction is undefined, so the
            // arrow keeps its last placement.
            if (playerToGnome.LengthSquared() <= 0.01f)
                return;

            playerToGnome.Normalize();

            arrow.RotRadians = (float)VectorUtils.GetRotationAngle(playerToGnome) - (float)Math.PI / 2.0f;
            Vector2 screenMid = new Vector2(levelScreen.ParentGame.ScreenWidth * 0.5f, levelScreen.ParentGame.ScreenHeight * 0.5f);
            arrow.Position = screenMid;

            // Y is negated for screen pixels, where Y grows downward.
            Vector2 reverseDirNormalised = new Vector2(playerToGnome.X, -playerToGnome.Y);

            // cos is the cosine of the angle between the horizontal and the centre-to-corner line.
            // A direction whose X is beyond it exits through a side edge; otherwise it exits
            // through the top or bottom. For 16:9, atan(9/16) is about 0.51 radians and cos is
            // about 0.87.
            float cos = (float)Math.Cos (Math.Atan (1f / levelScreen.ParentGame.ScreenAspectRatio));

            if (reverseDirNormalised.X > cos)    //right
            {
                // Example at 1280x720 with a screen direction of (0.96, -0.28): scale = 640 /
                // 0.96, about 667, giving the edge point (1280, 360 - 0.28 * 667), about (1280,
                // 173). Subtracting the 79.2-pixel margin along the direction gives about (1204,
                // 195).
                float scale = screenMid.X / reverseDirNormalised.X;
                arrow.Position = new Vector2(screenMid.X * 2, screenMid.Y + reverseDirNormalised.Y * scale) - reverseDirNormalised * indicatorMargin;
                return;
            }
            else if (reverseDirNormalised.X < -cos)//left
            {
                // X is negative here, so scale is negative, and the flipped sign before Y lands on
                // the matching left-edge point.
                float scale = screenMid.X / reverseDirNormalised.X;
                arrow.Position = new Vector2(0, screenMid.Y - reverseDirNormalised.Y * scale) - reverseDirNormalised * indicatorMargin;
                return;
            }
            else if (reverseDirNormalised.Y > 0)    //top
            {
                float scale = screenMid.Y / reverseDirNormalised.Y;
                // A positive Y lands on the edge where Y equals the screen height.
                arrow.Position = new Vector2(screenMid.X + reverseDirNormalised.X * scale, screenMid.Y * 2) - reverseDirNormalised * indicatorMargin;
                return;
            }
            else if (reverseDirNormalised.Y < 0)  //bottom
            {
                float scale = screenMid.Y / reverseDirNormalised.Y;
                // A negative Y lands on Y = 0; scale is negative, so the sign before X is flipped.
                arrow.Position = new Vector2(screenMid.X - reverseDirNormalised.X * scale, 0)  - reverseDirNormalised * indicatorMargin;
                return;
            }
        }
    }
}
