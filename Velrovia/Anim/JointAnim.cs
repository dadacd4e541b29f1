using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Anim
{
	/// <summary>
	/// What an anim does to one joint, frame by frame. Frame i of the anim shows frame i of each
	/// joint anim; past its last frame a looping joint anim starts again, another holds its last
	/// frame.
	/// </summary>
	public abstract class JointAnim
	{
		[XmlAttribute("Joint")]
		public string JointName;

		[XmlAttribute]
		public bool IsLooping;

		/// <summary>
		/// Index of the joint in the clip, set by Init; -1 when the clip has no such joint.
		/// </summary>
		[XmlIgnore]
		public int JointId = -1;

		public abstract int FrameCount { get; }

		/// <summary>
		/// Binds the joint anim to its joint in the anim's clip; content and directory load what
		/// its frames name.
		/// </summary>
		public virtual void Init(ContentManager content, ClipAnim anim, string directory)
		{
			JointId = anim.Clip.FindJointId(JointName);
		}

		internal void Apply(ClipInstance instance, int animFrame)
		{
			int count = FrameCount;
			if (JointId < 0 || count == 0)
			{
				return;
			}

			int frame = IsLooping ? animFrame % count : System.Math.Min(animFrame, count - 1);
			ApplyFrame(instance, frame);
		}

		protected abstract void ApplyFrame(ClipInstance instance, int frame);
	}
}
