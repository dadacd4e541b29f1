using System.Collections.Generic;

namespace Velrovia.ContentPipeline.Models
{
	/// <summary>
	/// The collision shapes of one joint of a clip (Clip.Physics): JointId is the joint's index,
	/// and each clip entity builds one physics body from them.
	/// </summary>
	public class JointCollisions
	{
		public int JointId;

		public List<BodyShape> BodyShapes = new List<BodyShape>();
	}
}
