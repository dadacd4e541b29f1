using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Physics
{
	/// <summary>
	/// A screen's physics world, stepped by the screen each update, with ray tests against its
	/// terrain: the enabled, non-sensor fixtures in the given categories (Cat1 by default).
	/// </summary>
	public class PhysicsSystem
	{
		readonly GameScreen screen;

		BasicEffect debugEffect;

		public World World { get; private set; }

		public PhysicsSystem(GameScreen screen, Vector2 gravity)
		{
			this.screen = screen;
			World = new World(gravity);
		}

		public void Update(float dt)
		{
			World.Step(dt);
		}

		public bool RayTerrainCollide(Vector2 from, Vector2 to, Category categories)
		{
			return RayTerrainCollide(ref from, ref to, categories);
		}

		public bool RayTerrainCollide(ref Vector2 from, ref Vector2 to)
		{
			return RayTerrainCollide(ref from, ref to, Category.Cat1);
		}

		public bool RayTerrainCollide(ref Vector2 from, ref Vector2 to, Category categories)
		{
			float fraction;
			Vector2 point, normal;
			return RayTerrainCollide(ref from, ref to, categories, out fraction, out point, out normal);
		}

		/// <summary>
		/// Whether the segment from-to meets terrain; if so, where first: the proportion of the way
		/// along, the point and the surface normal there.
		/// </summary>
		public bool RayTerrainCollide(ref Vector2 from, ref Vector2 to, Category categories, out float fraction, out Vector2 point, out Vector2 normal)
		{
			bool hit = false;
			float hitFraction = 1f;
			Vector2 hitPoint = to;
			Vector2 hitNormal = Vector2.Zero;

			World.RayCast((fixture, p, n, f) =>
			{
				if (fixture.IsSensor || (fixture.CollisionCategories & categories) == 0)
				{
					return -1f;
				}

				hit = true;
				hitFraction = f;
				hitPoint = p;
				hitNormal = n;
				return f;
			}, from, to);

			fraction = hitFraction;
			point = hitPoint;
			normal = hitNormal;
			return hit;
		}

		/// <summary>
		/// Marks each enabled body with a cross through the screen's camera: red for static, green
		/// for moving.
		/// </summary>
		internal void DrawDebug()
		{
			GraphicsDevice device = screen.ParentGame.GraphicsDevice;

			if (debugEffect == null)
			{
				debugEffect = new BasicEffect(device);
				debugEffect.VertexColorEnabled = true;
			}

			VertexPositionColor[] lines = new VertexPositionColor[World.BodyList.Count * 4];
			int count = 0;
			foreach (Body body in World.BodyList)
			{
				if (!body.Enabled)
				{
					continue;
				}

				Color colour = body.IsStatic ? Color.Red : Color.Lime;
				Vector3 p = new Vector3(body.Position, 0);
				lines[count++] = new VertexPositionColor(p - Vector3.UnitX * 0.5f, colour);
				lines[count++] = new VertexPositionColor(p + Vector3.UnitX * 0.5f, colour);
				lines[count++] = new VertexPositionColor(p - Vector3.UnitY * 0.5f, colour);
				lines[count++] = new VertexPositionColor(p + Vector3.UnitY * 0.5f, colour);
			}

			if (count == 0)
			{
				return;
			}

			debugEffect.View = screen.Camera3D.View;
			debugEffect.Projection = screen.Camera3D.Projection;
			debugEffect.CurrentTechnique.Passes[0].Apply();
			device.DrawUserPrimitives(PrimitiveType.LineList, lines, 0, count / 2);
		}
	}
}
