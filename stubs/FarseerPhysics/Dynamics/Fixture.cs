// Stand-in for the Farseer Physics library, written from its callers: a shape attached to a
// body, with its collision filter, and the collision categories.
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;

namespace FarseerPhysics.Dynamics {
	[Flags]
	public enum Category {
		None = 0,
		Cat1 = 1 << 0, Cat2 = 1 << 1, Cat3 = 1 << 2, Cat4 = 1 << 3, Cat5 = 1 << 4, Cat6 = 1 << 5,
		Cat7 = 1 << 6, Cat8 = 1 << 7, Cat9 = 1 << 8, Cat10 = 1 << 9, Cat11 = 1 << 10, Cat12 = 1 << 11,
		Cat13 = 1 << 12, Cat14 = 1 << 13, Cat15 = 1 << 14, Cat16 = 1 << 15, Cat17 = 1 << 16, Cat18 = 1 << 17,
		Cat19 = 1 << 18, Cat20 = 1 << 19, Cat21 = 1 << 20, Cat22 = 1 << 21, Cat23 = 1 << 22, Cat24 = 1 << 23,
		Cat25 = 1 << 24, Cat26 = 1 << 25, Cat27 = 1 << 26, Cat28 = 1 << 27, Cat29 = 1 << 28, Cat30 = 1 << 29,
		Cat31 = 1 << 30,
		All = int.MaxValue,
	}

	public class Fixture {
		private static int nextId;

		internal readonly int Id = ++nextId;

		// World-space copy of the shape, refreshed when the body has moved.
		internal Vector2[] WorldPoints;
		internal Vector2[] WorldNormals;
		internal Vector2 WorldCenter;
		internal Vector2 AabbMin, AabbMax;
		private int syncedVersion = -1;

		internal Fixture(Body body, Shape shape, object userData) {
			Body = body;
			Shape = shape;
			UserData = userData;
			CollisionCategories = Category.Cat1;
			CollidesWith = Category.All;
			Friction = 0.2f;
			if (shape.Points != null) {
				WorldPoints = new Vector2[shape.Points.Length];
				WorldNormals = new Vector2[shape.Points.Length];
			}
		}

		public Body Body { get; internal set; }

		public Shape Shape { get; private set; }

		public object UserData { get; set; }

		public bool IsSensor { get; set; }

		public float Friction { get; set; }

		public float Restitution { get; set; }

		/// <summary>The categories this fixture is in.</summary>
		public Category CollisionCategories { get; set; }

		/// <summary>The categories this fixture collides with.</summary>
		public Category CollidesWith { get; set; }

		/// <summary>Fixtures with the same non-zero group never collide.</summary>
		public short CollisionGroup { get; set; }

		/// <summary>
		/// Two fixtures collide when either one's CollidesWith holds a category of the other: a
		/// fixture in no category still meets what it collides with, and nothing meets it first.
		/// </summary>
		internal static bool ShouldCollide(Fixture a, Fixture b) {
			if (a.CollisionGroup != 0 && a.CollisionGroup == b.CollisionGroup)
				return false;
			return (a.CollidesWith & b.CollisionCategories) != 0 || (b.CollidesWith & a.CollisionCategories) != 0;
		}

		internal void Sync() {
			if (syncedVersion == Body.Version)
				return;
			syncedVersion = Body.Version;
			float cos = (float)Math.Cos(Body.Angle), sin = (float)Math.Sin(Body.Angle);
			Vector2 origin = Body.Position;
			if (Shape.Points == null) {
				WorldCenter = origin + Rotate(Shape.Center, cos, sin);
				Vector2 r = new Vector2(Shape.CircleRadius);
				AabbMin = WorldCenter - r;
				AabbMax = WorldCenter + r;
				return;
			}
			AabbMin = new Vector2(float.MaxValue);
			AabbMax = new Vector2(float.MinValue);
			WorldCenter = Vector2.Zero;
			for (int i = 0; i < WorldPoints.Length; i++) {
				Vector2 p = origin + Rotate(Shape.Points[i], cos, sin);
				WorldPoints[i] = p;
				WorldNormals[i] = Rotate(Shape.Normals[i], cos, sin);
				WorldCenter += p;
				AabbMin = Vector2.Min(AabbMin, p);
				AabbMax = Vector2.Max(AabbMax, p);
			}
			WorldCenter /= WorldPoints.Length;
		}

		internal static Vector2 Rotate(Vector2 v, float cos, float sin) {
			return new Vector2(cos * v.X - sin * v.Y, sin * v.X + cos * v.Y);
		}
	}
}
