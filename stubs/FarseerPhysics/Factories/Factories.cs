// Stand-in for the Farseer Physics library, written from its callers: shortcuts that make bodies
// and attach fixtures of the usual shapes.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;

namespace FarseerPhysics.Factories {
	public static class FixtureFactory {
		/// <summary>A convex polygon (Triangulate.ConvexPartition splits a concave one).</summary>
		public static Fixture AttachPolygon(Vertices vertices, float density, Body body, object userData = null) {
			return body.CreateFixture(new PolygonShape(vertices, density), userData);
		}

		public static List<Fixture> AttachCompoundPolygon(List<Vertices> list, float density, Body body, object userData = null) {
			var fixtures = new List<Fixture>();
			foreach (Vertices vertices in list)
				fixtures.Add(AttachPolygon(vertices, density, body, userData));
			return fixtures;
		}

		public static Fixture AttachRectangle(float width, float height, float density, Vector2 offset, Body body, object userData = null) {
			var v = new Vertices(new[] { new Vector2(-width / 2, -height / 2), new Vector2(width / 2, -height / 2), new Vector2(width / 2, height / 2), new Vector2(-width / 2, height / 2) });
			v.Translate(offset);
			return AttachPolygon(v, density, body, userData);
		}

		public static Fixture AttachCircle(float radius, float density, Body body, Vector2 offset = default(Vector2), object userData = null) {
			return body.CreateFixture(new CircleShape(radius, density, offset), userData);
		}

		public static Fixture AttachEdge(Vector2 start, Vector2 end, Body body, object userData = null) {
			return body.CreateFixture(new EdgeShape(start, end), userData);
		}

		/// <summary>An open chain of edges, one fixture per edge.</summary>
		public static List<Fixture> AttachChainShape(Vertices vertices, Body body, object userData = null) {
			var fixtures = new List<Fixture>();
			// Farseer's AttachChainShape makes a single fixture with a ChainShape. This stub makes
			// one edge fixture per segment instead, and a chain of fewer than two vertices gives
			// an empty list.
			for (int i = 0; i + 1 < vertices.Count; i++)
				fixtures.Add(AttachEdge(vertices[i], vertices[i + 1], body, userData));
			return fixtures;
		}
	}

	public static class BodyFactory {
		public static Body CreateBody(World world, Vector2 position = default(Vector2), float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
			return new Body(world, position, rotation, bodyType, userData);
		}

		public static Body CreateRectangle(World world, float width, float height, float density, Vector2 position = default(Vector2), float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
			Body body = CreateBody(world, position, rotation, bodyType, userData);
			FixtureFactory.AttachRectangle(width, height, density, Vector2.Zero, body);
			return body;
		}

		public static Body CreateCircle(World world, float radius, float density, Vector2 position = default(Vector2), BodyType bodyType = BodyType.Static, object userData = null) {
			Body body = CreateBody(world, position, 0f, bodyType, userData);
			FixtureFactory.AttachCircle(radius, density, body);
			return body;
		}

		public static Body CreatePolygon(World world, Vertices vertices, float density, Vector2 position = default(Vector2), float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
			Body body = CreateBody(world, position, rotation, bodyType, userData);
			FixtureFactory.AttachPolygon(vertices, density, body);
			return body;
		}

		public static Body CreateCompoundPolygon(World world, List<Vertices> list, float density, Vector2 position = default(Vector2), float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
			Body body = CreateBody(world, position, rotation, bodyType, userData);
			FixtureFactory.AttachCompoundPolygon(list, density, body);
			return body;
		}

		public static Body CreateEdge(World world, Vector2 start, Vector2 end, object userData = null) {
			Body body = CreateBody(world, Vector2.Zero, 0f, BodyType.Static, userData);
			FixtureFactory.AttachEdge(start, end, body);
			return body;
		}

		public static Body CreateChainShape(World world, Vertices vertices, Vector2 position = default(Vector2), object userData = null) {
			Body body = CreateBody(world, position, 0f, BodyType.Static, userData);
			FixtureFactory.AttachChainShape(vertices, body);
			return body;
		}
	}
}
