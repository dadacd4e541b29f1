using System.Xml.Serialization;

namespace Velrovia.Anim
{
	/// <summary>
	/// Switches which of the clip's physics bodies (an index into Clip.Physics, -1 for none) the
	/// joint has on; a change is reported through ClipInstance.OnPhysicsStateChanged.
	/// </summary>
	public class JointAnimCollision : JointAnim
	{
		[XmlType("CollisionFrame")]
		public class Frame
		{
			[XmlAttribute]
			public int CollisionId = -1;
		}

		[XmlElement("Frame")]
		public Frame[] Frames;

		public override int FrameCount
		{
			get { return Frames == null ? 0 : Frames.Length; }
		}

		protected override void ApplyFrame(ClipInstance instance, int frame)
		{
			int collisionId = Frames[frame].CollisionId;
			int current = instance.JointStates[JointId].CollisionId;

			if (collisionId == current)
			{
				return;
			}

			instance.JointStates[JointId].CollisionId = collisionId;

			if (instance.OnPhysicsStateChanged != null)
			{
				if (current >= 0)
				{
					instance.OnPhysicsStateChanged(JointId, current, false);
				}
				if (collisionId >= 0)
				{
					instance.OnPhysicsStateChanged(JointId, collisionId, true);
				}
			}
		}
	}
}
