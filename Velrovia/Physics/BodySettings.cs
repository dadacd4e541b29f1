using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Physics
{
	/// <summary>
	/// A physics body as data: static or moving, whether gravity pulls it, and its fixtures.
	/// AttachmentId is the clip joint the body belongs to in a PhysicsStructureSettings.
	/// </summary>
	public class BodySettings
	{
		[ContentSerializer(Optional = true)]
		public int AttachmentId;

		[ContentSerializer(Optional = true)]
		public bool IsStatic;

		[ContentSerializer(Optional = true)]
		public bool IgnoreGravity;

		public List<FixtureSettings> Fixtures = new List<FixtureSettings>();

		/// <summary>
		/// The body at the world's origin, enabled.
		/// </summary>
		public Body CreateBody(World world)
		{
			return CreateBody(world, Vector2.Zero, true, null);
		}

		public Body CreateBody(World world, Vector2 position, bool enabled)
		{
			return CreateBody(world, position, enabled, null);
		}

		/// <summary>
		/// Makes the body in the world at the position with its fixtures, plus one fixture of
		/// default settings for each of the extra polygons.
		/// </summary>
		public Body CreateBody(World world, Vector2 position, bool enabled, List<Vector2[]> extraPolygons)
		{
			Body body = BodyFactory.CreateBody(world, position, 0f, IsStatic ? BodyType.Static : BodyType.Dynamic);
			body.IgnoreGravity = IgnoreGravity;

			foreach (FixtureSettings fixture in Fixtures)
			{
				fixture.Attach(body);
			}

			if (extraPolygons != null)
			{
				foreach (Vector2[] polygon in extraPolygons)
				{
					new FixtureSettings { Verts = polygon }.Attach(body);
				}
			}

			body.Enabled = enabled;
			return body;
		}
	}
}
