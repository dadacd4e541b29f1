using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace Velrovia.Physics
{
	/// <summary>
	/// The bodies of an entity as data (BodySettings), positioned relative to the entity.
	/// </summary>
	public class PhysicsStructureSettings
	{
		public List<BodySettings> Bodies = new List<BodySettings>();

		/// <summary>
		/// True when there is no first fixture of a first body with verts to edit.
		/// </summary>
		public bool HasNoEditableVerts
		{
			get
			{
				return Bodies == null || Bodies.Count == 0
					|| Bodies[0].Fixtures == null || Bodies[0].Fixtures.Count == 0
					|| Bodies[0].Fixtures[0].Verts == null;
			}
		}

		/// <summary>
		/// Makes the bodies in the world at the position, enabled or not.
		/// </summary>
		public PhysicsStructure CreateStructure(World world, Vector2 position, bool enabled)
		{
			PhysicsStructure structure = new PhysicsStructure(position);
			AddToStructure(structure, world, position, enabled);
			return structure;
		}

		public void AddToStructure(PhysicsStructure structure, World world, Vector2 position, bool enabled)
		{
			foreach (BodySettings body in Bodies)
			{
				structure.Bodies.Add(body.CreateBody(world, position, enabled));
			}
		}

		/// <summary>
		/// The body settings attached to that clip joint, if any.
		/// </summary>
		public bool TryFindBodyByAttachmentId(int attachmentId, out BodySettings bodySettings)
		{
			bodySettings = Bodies.Find(b => b.AttachmentId == attachmentId);
			return bodySettings != null;
		}
	}
}
