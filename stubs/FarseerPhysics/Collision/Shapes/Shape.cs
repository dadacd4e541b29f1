// Stand-in for the Farseer Physics library, written from its callers: the fixture shapes
// (convex polygon, circle, edge), in body-local coordinates.
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;

namespace FarseerPhysics.Collision.Shapes {
	public abstract class Shape {
		// Polygons and edges: points counter-clockwise and the outward normal of the side
		// from point i to point i+1 (an edge is a two-sided, two-point polygon).
		internal Vector2[] Points;
		internal Vector2[] Normals;
		// Circles: centre and radius.
		internal Vector2 Center;
		internal float CircleRadius;

		public float Density { get; set; }

		internal abstract Shape Clone();

		/// <summary>Mass, centre of mass and rotational inertia about the body origin.</summary>
		internal abstract void ComputeMass(out float mass, out Vector2 center, out float inertia);

		internal void SetPoints(Vector2[] points) {
			Points = points;
			Normals = new Vector2[points.Length];
			for (int i = 0; i < points.Length; i++) {
				Vector2 e = points[(i + 1) % points.Length] - points[i];
				Vector2 n = new Vector2(e.Y, -e.X);
				Normals[i] = n == Vector2.Zero ? Vector2.UnitY : Vector2.Normalize(n);
			}
		}
	}

	/// <summary>A convex polygon; the points may come in either winding.</summary>
	public class PolygonShape : Shape {
		public PolygonShape(Vertices vertices, float density) {
			Density = density;
			Vector2[] pts = vertices.ToArray();
			if (vertices.GetSignedArea() < 0f)
				Array.Reverse(pts);
			SetPoints(pts);
		}

		internal override Shape Clone() {
			return new PolygonShape(new Vertices(Points), Density);
		}

		internal override void ComputeMass(out float mass, out Vector2 center, out float inertia) {
			// Triangle fan from the first point.
			Vector2 s = Points[0], c = Vector2.Zero;
			float area = 0f, i = 0f;
			for (int k = 1; k + 1 < Points.Length; k++) {
				Vector2 e1 = Points[k] - s, e2 = Points[k + 1] - s;
				float d = e1.X * e2.Y - e1.Y * e2.X;
				float tri = 0.5f * d;
				area += tri;
				c += tri * (e1 + e2) / 3f;
				float ix = e1.X * e1.X + e2.X * e1.X + e2.X * e2.X;
				float iy = e1.Y * e1.Y + e2.Y * e1.Y + e2.Y * e2.Y;
				i += 0.25f / 3f * d * (ix + iy);
			}
			mass = Density * area;
			if (area <= 0f) {
				center = s;
				inertia = 0f;
				return;
			}
			c /= area;
			center = c + s;
			// Inertia about s, moved to the centroid and then to the body origin.
			inertia = Density * i + mass * (Vector2.Dot(center, center) - Vector2.Dot(c, c));
		}
	}

	public class CircleShape : Shape {
		/// <summary>A circle centred at offset in body coordinates.</summary>
		public CircleShape(float radius, float density, Vector2 offset = default(Vector2)) {
			CircleRadius = radius;
			Density = density;
			Center = offset;
		}

		internal override Shape Clone() {
			return new CircleShape(CircleRadius, Density, Center);
		}

		internal override void ComputeMass(out float mass, out Vector2 center, out float inertia) {
			float r2 = CircleRadius * CircleRadius;
			mass = Density * MathHelper.Pi * r2;
			center = Center;
			inertia = mass * (0.5f * r2 + Vector2.Dot(Center, Center));
		}
	}

	/// <summary>A line segment; it has no mass and collides from both sides.</summary>
	public class EdgeShape : Shape {
		public EdgeShape(Vector2 start, Vector2 end) {
			SetPoints(new[] { start, end });
		}

		internal override Shape Clone() {
			return new EdgeShape(Points[0], Points[1]) { Density = Density };
		}

		internal override void ComputeMass(out float mass, out Vector2 center, out float inertia) {
			mass = 0f;
			center = 0.5f * (Points[0] + Points[1]);
			inertia = 0f;
		}
	}
}
