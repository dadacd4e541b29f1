using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace Velrovia.Physics
{
	/// <summary>
	/// The bodies of one entity (or of the level), made from a PhysicsStructureSettings or body by
	/// body; they are switched on and off and destroyed together.
	/// </summary>
	public class PhysicsStructure
	{
		public readonly Vector2 Position;

		public List<Body> Bodies = new List<Body>();

		bool enabled = true;

		public PhysicsStructure(Vector2 position)
		{
			Position = position;
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				foreach (Body body in Bodies)
				{
					body.Enabled = value;
				}
			}
		}

		/// <summary>
		/// Takes the bodies out of their world.
		/// </summary>
		public void Destroy()
		{
			foreach (Body body in Bodies)
			{
				body.Dispose();
			}
			Bodies.Clear();
		}
	}
}
