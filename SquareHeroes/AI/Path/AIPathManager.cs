/*
 * Builds a navigation graph for AI out of editor-placed points and answers lookups on it. Pairs of
 * points are linked when they are close enough and no terrain lies between them.
 * AIPathManagerSettings holds the points and tuning values. Whenever they change through
 * ApplySettings or the editor's vertex setter, AIPathManager throws away every PathWaypoint and
 * rebuilds the points and their Connections from scratch, but only after Initialize has run,
 * because the terrain ray tests need the parent screen's physics. Callers register entities to
 * keep away from and ask for the nearest reachable waypoint, and the diagnostics draw shows every
 * link plus any recorded Bezier segments.
 */
namespace SquareHeroes.AI.Path
{
    using FarseerPhysics.Dynamics;
    using Velrovia.Diagnostics;
    using Velrovia.Entities;
    using Velrovia.IO;
    using Velrovia.Util;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using SquareHeroes.Entities;
    using SquareHeroes.Weapons;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Editor-facing data for one path manager. The two default points sit 4 units apart (16
    /// squared), well under the default link length of 10 (100 squared), so they pass the length
    /// test when the graph is built.
    /// </summary>
    public class AIPathManagerSettings : EntitySettings, IEditablePolygon
    {
        public float MaxConnectionLength = 10;
        public float WaypointRadius = 2;
        /// <summary>
        /// Threshold on PathSegment.Dot above which two links leaving the same waypoint count as
        /// similar; ConnectWaypoints uses it to prune the longer of such links.
        /// </summary>
        public float MaxAngleCloseness = 0.7f;

        public Vector2[] Waypoints = new Vector2[]
        {
            new Vector2(-2, 0),
            new Vector2(2, 0),
        };

        public AIPathManagerSettings()
        {
            // Assembly-qualified name pointing at AIPathManager in the SquareHeroesTypes assembly.
            EntityClass = "SquareHeroes.AI.Path.AIPathManager, SquareHeroesTypes";
            ActivateByDefault = true;
        }

        [ContentSerializerIgnore]
        public System.Collections.Generic.List<Vector2> EditableVerts
        {
            get
            {
                // Hands out a copy, so changes to the returned list have no effect until the list
                // is assigned back through the setter.
                return new List<Vector2>(Waypoints);
            }
            set
            {
                // Replacing the array and reapplying it to the live entity makes that entity
                // rebuild its waypoints and links, if it is already initialized.
                Waypoints = value.ToArray();

                if (CreatedEntity != null)
                    CreatedEntity.ApplySettings(this);
            }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return false; }
        }
    }

    public class AIPathManager : Entity, IEditablePolygon, IDiagnosticsProvider
    {
        /// <summary>
        /// Cached line-list vertices for the link drawing, rebuilt only when diagVertsDirty is set
        /// or nothing has been built yet.
        /// </summary>
        VertexPositionColor[] diagVerts;
        VertexPositionColor[] diagSegmentVerts;
        List<BezierSegment> diagSegments = new List<BezierSegment>();
        bool diagVertsDirty = true;

        public AIPathManagerSettings Settings;
        public List<PathWaypoint> Waypoints;
        /// <summary>
        /// Entities to keep away from, managed by callers. List.Add does not check for duplicates,
        /// and Remove drops only the first match, so an entity added twice must be removed twice.
        /// </summary>
        List<SquareHeroesEntity> AvoidancePoints = new List<SquareHeroesEntity>();

        #region Dynamic waypoints

        /// <summary>
        /// Count passed to DynamicWaypoints.Init after each rebuild.
        /// </summary>
        const int NUM_DYNAMIC_WAYPOINTS = 256;
        /// <summary>
        /// Kept squared so ShouldAvoidWaypoint can compare it with DistanceSquared without a square
        /// root: a radius of 6 units gives 36.
        /// </summary>
        const float AVOIDANCE_RADIUS_SQR = 6 * 6;

        #endregion

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed from any caller
        /// compiled without DIAGNOSTICS defined, and diagSegments then stays empty.
        /// </summary>
        [System.Diagnostics.Conditional("DIAGNOSTICS")]
        public void AddDiagnosticSegment(BezierSegment seg)
        {
            diagSegments.Add(seg);
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);

            Settings = CastSettings<AIPathManagerSettings>(settings);

            // Before Initialize there is no parent screen to ray-test against, so the rebuild is
            // left to Initialize.
            if (IsInitialized)
                GenerateWaypointsAndConnections();
        }

        public override void Initialize(Velrovia.GameScreen parentScreen)
        {
            // Stops a second Initialize call from running base setup and the rebuild again.
            if (IsInitialized)
                return;

            base.Initialize(parentScreen);
            GenerateWaypointsAndConnections();
        }

        public void AddAvoidancePoint(SquareHeroesEntity toAvoid)
        {
            AvoidancePoints.Add(toAvoid);
        }

        public void RemoveAvoidancePoint(SquareHeroesEntity toAvoid)
        {
            AvoidancePoints.Remove(toAvoid);
        }

        /// <summary>
        /// Returns true as soon as any registered entity lies strictly within 6 units of wp. With
        /// no entities registered it returns false.
        /// </summary>
        public bool ShouldAvoidWaypoint(PathWaypoint wp)
        {
            foreach (var ap in AvoidancePoints)
                if (Vector2.DistanceSquared(ap.Position, wp.Pos) < AVOIDANCE_RADIUS_SQR)
                    return true;

            return false;
        }

        /// <summary>
        /// Scans every waypoint for the smallest squared distance to pos. Unless
        /// canPassThroughTerrain is set, a waypoint is skipped when a Cat1 terrain ray from pos to
        /// it hits. Returns null when there are no waypoints or all are blocked. On a tie the
        /// earlier waypoint wins, because only a strictly smaller distance replaces it.
        /// </summary>
        public PathWaypoint GetClosestWaypoint(Vector2 pos, bool canPassThroughTerrain)
        {
            PathWaypoint closest = null;
            float closestDistance = float.MaxValue;

            foreach (var wp in Waypoints)
            {
                if (!canPassThroughTerrain)
                    if (parentScreen.Physics.RayTerrainCollide(ref pos, ref wp.Pos, Category.Cat1))
                        continue;

                float dist;
                Vector2.DistanceSquared(ref wp.Pos, ref pos, out dist);

                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closest = wp;
                }
            }

            return closest;
        }

        #region Generation

        private void GenerateWaypointsAndConnections()
        {
            Waypoints = new List<PathWaypoint>();
            // New PathWaypoint objects are made on each rebuild, so references that callers hold
            // to earlier waypoints no longer belong to the graph.
            Waypoints.AddRange(Settings.Waypoints.Select(v => new PathWaypoint() { Pos = v }));

            for (int f = 0; f < Waypoints.Count; f++)
            {
                // Id is the list index cast to byte, so it wraps from index 256 onward (256
                // becomes 0).
                Waypoints[f].Id = (byte)f;
                Waypoints[f].pathManager = this;
            }

            // Squared to match DistanceSquared. With the default of 10 this gives 100, so two
            // points exactly 10 apart are not linked.
            float maxLengthSqr = Settings.MaxConnectionLength * Settings.MaxConnectionLength;

            // Each unordered pair is tested once, because other starts at f + 1. A pair that
            // passes is linked in both directions.
            for (int f = 0; f < Waypoints.Count - 1; f++)
            {
                for (int other = f + 1; other < Waypoints.Count; other++)
                {
                    var wpi = Waypoints[f].Pos;
                    var wpo = Waypoints[other].Pos;

                    float distSqr;
                    Vector2.DistanceSquared(ref wpi, ref wpo, out distSqr);

                    // Coincident points are skipped before the length and terrain tests.
                    if (distSqr < float.Epsilon) continue;
                    if (distSqr >= maxLengthSqr) continue;
                    if (parentScreen.Physics.RayTerrainCollide(ref wpi, ref wpo, Category.Cat1)) continue;

                    ConnectWaypoints(Waypoints[f], Waypoints[other]);
                    ConnectWaypoints(Waypoints[other], Waypoints[f]);
                }
            }

            // Makes DrawDiag rebuild its link vertices for the new graph.
            diagVertsDirty = true;

            DynamicWaypoints.Init(Waypoints, NUM_DYNAMIC_WAYPOINTS);
        }

        /// <summary>
        /// Links leaving wp1 whose Dot with the new link exceeds MaxAngleCloseness count as
        /// similar. Longer similar links are removed, and the new link is added only if no similar
        /// link of equal or shorter length remains. Example with threshold 0.7: an existing link of
        /// length 8 with Dot 0.9 is replaced by a new one of length 5, while an existing link of
        /// length 4 with Dot 0.9 keeps the new one out.
        /// </summary>
        private void ConnectWaypoints(PathWaypoint wp1, PathWaypoint wp2)
        {
            var seg1 = new PathSegment(wp1, wp2);

            wp1.Connections.RemoveAll(s => s.Dot(seg1) > Settings.MaxAngleCloseness && s.Length > seg1.Length);

            if (!wp1.Connections.Exists(s => s.Dot(seg1) > Settings.MaxAngleCloseness && s.Length <= seg1.Length))
                wp1.Connections.Add(seg1);
        }

        #endregion

        /// <summary>
        /// Forwards to the settings, whose setter reapplies them to the created entity and so
        /// rebuilds the graph.
        /// </summary>
        public List<Vector2> EditableVerts
        {
            get { return Settings.EditableVerts; }
            set { Settings.EditableVerts = value; }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return false; }
        }

        void IDiagnosticsProvider.DrawDiag(Color drawColor)
        {
            VectorRenderer.SetViewProjMatrix(parentScreen.Camera3D.MatrixViewProj);

            if ((diagVerts == null) || diagVertsDirty)
            {
                diagVertsDirty = false;

                List<Vector2> verts = new List<Vector2>();

                // Each stored connection adds its A and B positions as one pair, so the array is a
                // line list drawn as Length / 2 segments. A link stored in both directions adds
                // two pairs.
                for (int i = 0; i < Waypoints.Count; i++)
                {
                    var iiwp = Waypoints[i];
                    var iiicon = iiwp.Connections;

                    for (int j = 0; j < iiicon.Count; j++)
                    {
                        var jjcon = iiicon[j];
                        var j2cona = jjcon.A;
                        verts.Add(j2cona.Pos);
                        var j2conb = jjcon.B;
                        verts.Add(j2conb.Pos);
                    }
                }

                // Reallocates only when the vertex count changes; otherwise the existing array is
                // overwritten in place.
                if ((diagVerts == null) || (diagVerts.Length != verts.Count))
                {
                    diagVerts = new VertexPositionColor[verts.Count];
                }

                for (int i = 0; i < diagVerts.Length; i++)
                {
                    diagVerts[i].Position = new Vector3(verts[i], 0);
                    diagVerts[i].Color = Color.Azure;
                }
            }

            if ((diagVerts != null) && (diagVerts.Length > 0))
                VectorRenderer.DrawLineSegments(diagVerts, diagVerts.Length / 2);

            // Each valid recorded segment is sampled at 30 evenly spaced proportions from 0 to 1
            // (i / 29) into one shared buffer. Points past seg.LastProp are green and the rest
            // red. With LastProp 0.5, i = 14 gives about 0.483 (red) and i = 15 about 0.517
            // (green).
            foreach (var seg in diagSegments)
            {
                if (!seg.IsValid) continue;

                if (diagSegmentVerts == null)
                    diagSegmentVerts = new VertexPositionColor[30];

                for (int i = 0; i < 30; i++)
                {
                    float prop = (float)i / (30 - 1);

                    diagSegmentVerts[i].Position = new Vector3(seg.GetPosition(prop), 0);

                    if (prop > seg.LastProp)
                        diagSegmentVerts[i].Color = Color.Green;
                    else
                        diagSegmentVerts[i].Color = Color.Red;
                }

                VectorRenderer.DrawLinePath(diagSegmentVerts, 30, false);
            }
        }
    }
}
