// Stand-in for the Farseer Physics library, written from its callers: a touching pair of
// fixtures, its contact points, and the narrow phase that finds them (separating axes).
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics.Contacts {
	public class Contact {
		// Manifold: normal from A to B, up to two points with their separations (negative when
		// overlapping).
		internal Vector2 Normal;
		internal int PointCount;
		internal readonly Vector2[] Points = new Vector2[2];
		internal readonly float[] Separations = new float[2];

		// Solver state per point.
		internal readonly float[] NormalImpulse = new float[2];
		internal readonly float[] TangentImpulse = new float[2];
		internal readonly float[] NormalMass = new float[2];
		internal readonly float[] TangentMass = new float[2];
		internal readonly float[] VelocityBias = new float[2];
		internal readonly Vector2[] RA = new Vector2[2];
		internal readonly Vector2[] RB = new Vector2[2];
		// Last step's points and impulses, to start this step's solve from (warm start).
		internal int OldCount;
		internal readonly Vector2[] OldPoints = new Vector2[2];
		internal readonly float[] OldNormalImpulse = new float[2];
		internal readonly float[] OldTangentImpulse = new float[2];

		/// <summary>Keeps this step's impulses for the next step.</summary>
		internal void SaveImpulses() {
			OldCount = PointCount;
			for (int i = 0; i < PointCount; i++) {
				OldPoints[i] = Points[i];
				OldNormalImpulse[i] = NormalImpulse[i];
				OldTangentImpulse[i] = TangentImpulse[i];
			}
		}

		/// <summary>Starts each point from the impulse of last step's nearest point.</summary>
		internal void LoadImpulses() {
			for (int i = 0; i < PointCount; i++) {
				NormalImpulse[i] = TangentImpulse[i] = 0f;
				float best = 0.01f;
				for (int k = 0; k < OldCount; k++) {
					float d2 = Vector2.DistanceSquared(Points[i], OldPoints[k]);
					if (d2 < best) {
						best = d2;
						NormalImpulse[i] = OldNormalImpulse[k];
						TangentImpulse[i] = OldTangentImpulse[k];
					}
				}
			}
		}

		internal bool Destroyed;
		internal bool Seen;

		internal Contact(Fixture a, Fixture b) {
			FixtureA = a;
			FixtureB = b;
			Enabled = true;
		}

		public Fixture FixtureA { get; private set; }

		public Fixture FixtureB { get; private set; }

		/// <summary>False when a collision handler turned the response off.</summary>
		public bool Enabled { get; set; }

		public bool IsTouching { get; internal set; }

		internal bool IsSensor {
			get { return FixtureA.IsSensor || FixtureB.IsSensor; }
		}

		/// <summary>Within this distance two shapes count as touching.</summary>
		internal const float Margin = 0.005f;

		/// <summary>Recomputes the manifold from the fixtures' current places.</summary>
		internal void Evaluate() {
			Fixture a = FixtureA, b = FixtureB;
			a.Sync();
			b.Sync();
			PointCount = 0;
			bool circleA = a.WorldPoints == null, circleB = b.WorldPoints == null;
			if (circleA && circleB)
				CircleCircle(a, b);
			else if (circleB)
				PolygonCircle(a, b, false);
			else if (circleA)
				PolygonCircle(b, a, true);
			else if (a.WorldPoints.Length > 2 || b.WorldPoints.Length > 2) // edges don't meet edges
				PolygonPolygon(a, b);
		}

		private void Add(Vector2 point, float separation) {
			Points[PointCount] = point;
			Separations[PointCount] = separation;
			PointCount++;
		}

		private void CircleCircle(Fixture a, Fixture b) {
			Vector2 d = b.WorldCenter - a.WorldCenter;
			float ra = a.Shape.CircleRadius, rb = b.Shape.CircleRadius;
			float dist = d.Length();
			if (dist > ra + rb + Margin)
				return;
			Normal = dist > 1e-6f ? d / dist : Vector2.UnitY;
			float sep = dist - ra - rb;
			Add(a.WorldCenter + Normal * (ra + 0.5f * sep), sep);
		}

		/// <summary>Polygon or edge p against circle c; flip when the circle is fixture A.</summary>
		private void PolygonCircle(Fixture p, Fixture c, bool flip) {
			Vector2[] v = p.WorldPoints, n = p.WorldNormals;
			Vector2 center = c.WorldCenter;
			float r = c.Shape.CircleRadius;
			int face = 0;
			float maxSep = float.MinValue;
			for (int i = 0; i < v.Length; i++) {
				float s = Vector2.Dot(n[i], center - v[i]);
				if (s > maxSep) {
					maxSep = s;
					face = i;
				}
			}
			if (maxSep > r + Margin)
				return;
			Vector2 normal;
			float sep;
			Vector2 surface;
			if (maxSep < 1e-6f && v.Length > 2) {
				// Centre inside the polygon: push out through the nearest side.
				normal = n[face];
				sep = maxSep - r;
				surface = center - normal * maxSep;
			}
			else {
				// Nearest point of the outline.
				float best = float.MaxValue;
				surface = v[0];
				for (int i = 0; i < v.Length; i++) {
					Vector2 q = ClosestOnSegment(v[i], v[(i + 1) % v.Length], center);
					float d2 = Vector2.DistanceSquared(q, center);
					if (d2 < best) {
						best = d2;
						surface = q;
					}
				}
				float dist = (float)Math.Sqrt(best);
				if (dist > r + Margin)
					return;
				normal = dist > 1e-6f ? (center - surface) / dist : n[face];
				sep = dist - r;
			}
			Normal = flip ? -normal : normal;
			Add(surface + normal * (0.5f * sep), sep);
		}

		private void PolygonPolygon(Fixture a, Fixture b) {
			float sepA = MaxSeparation(a, b, out int edgeA);
			if (sepA > Margin)
				return;
			float sepB = MaxSeparation(b, a, out int edgeB);
			if (sepB > Margin)
				return;
			Fixture refF = a, incF = b;
			int edge = edgeA;
			bool flip = false;
			if (sepB > sepA + 0.0005f) {
				refF = b;
				incF = a;
				edge = edgeB;
				flip = true;
			}
			Vector2[] rv = refF.WorldPoints, iv = incF.WorldPoints, inrm = incF.WorldNormals;
			Vector2 n = refF.WorldNormals[edge];
			Vector2 v1 = rv[edge], v2 = rv[(edge + 1) % rv.Length];

			// Incident side: the one facing most against the reference normal.
			int inc = 0;
			float minDot = float.MaxValue;
			for (int i = 0; i < iv.Length; i++) {
				float d = Vector2.Dot(n, inrm[i]);
				if (d < minDot) {
					minDot = d;
					inc = i;
				}
			}
			Vector2 p1 = iv[inc], p2 = iv[(inc + 1) % iv.Length];

			// Clip the incident side to the reference side's extent.
			Vector2 t = v2 - v1;
			float len = t.Length();
			if (len < 1e-6f)
				return;
			t /= len;
			if (!Clip(ref p1, ref p2, -t, -Vector2.Dot(t, v1)) || !Clip(ref p1, ref p2, t, Vector2.Dot(t, v2)))
				return;
			Normal = flip ? -n : n;
			foreach (Vector2 p in new[] { p1, p2 }) {
				float sep = Vector2.Dot(n, p - v1);
				if (sep <= Margin)
					Add(p - n * (0.5f * sep), sep);
			}
		}

		/// <summary>Keeps the part of segment p1-p2 where dot(normal, p) &lt;= offset.</summary>
		private static bool Clip(ref Vector2 p1, ref Vector2 p2, Vector2 normal, float offset) {
			float d1 = Vector2.Dot(normal, p1) - offset, d2 = Vector2.Dot(normal, p2) - offset;
			if (d1 > 0f && d2 > 0f)
				return false;
			if (d1 > 0f)
				p1 = p1 + (p2 - p1) * (d1 / (d1 - d2));
			else if (d2 > 0f)
				p2 = p2 + (p1 - p2) * (d2 / (d2 - d1));
			return true;
		}

		/// <summary>Largest gap between b and a side line of a, over a's sides.</summary>
		private static float MaxSeparation(Fixture a, Fixture b, out int edge) {
			Vector2[] av = a.WorldPoints, an = a.WorldNormals, bv = b.WorldPoints;
			edge = 0;
			float best = float.MinValue;
			for (int i = 0; i < av.Length; i++) {
				float min = float.MaxValue;
				for (int j = 0; j < bv.Length; j++)
					min = Math.Min(min, Vector2.Dot(an[i], bv[j] - av[i]));
				if (min > best) {
					best = min;
					edge = i;
				}
			}
			return best;
		}

		internal static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 p) {
			Vector2 e = b - a;
			float l2 = e.LengthSquared();
			if (l2 == 0f)
				return a;
			float t = MathHelper.Clamp(Vector2.Dot(p - a, e) / l2, 0f, 1f);
			return a + e * t;
		}
	}
}
