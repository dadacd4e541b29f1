using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Physics
{
	/// <summary>
	/// One convex polygon of a body: Verts in metres relative to the body's position (fewer than
	/// three make no fixture), its density, friction, bounce and collision filter.
	/// </summary>
	public class FixtureSettings
	{
		public Vector2[] Verts;

		[ContentSerializer(Optional = true)]
		public float Density = 1;

		[ContentSerializer(Optional = true)]
		public float Friction = 0.2f;

		[ContentSerializer(Optional = true)]
		public float Restitution;

		[ContentSerializer(Optional = true)]
		public Category CollisionCategories = Category.Cat1;

		[ContentSerializer(Optional = true)]
		public Category CollidesWith = Category.All;

		internal void Attach(Body body)
		{
			if (Verts == null || Verts.Length < 3)
			{
				return;
			}

			Fixture fixture = FixtureFactory.AttachPolygon(new Vertices(Verts), Density, body);
			fixture.Friction = Friction;
			fixture.Restitution = Restitution;
			fixture.CollisionCategories = CollisionCategories;
			fixture.CollidesWith = CollidesWith;
		}
	}
}
