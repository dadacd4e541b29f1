using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Velrovia.Anim
{
	/// <summary>
	/// Moves, turns and scales a joint relative to its parent (pixels, radians).
	/// </summary>
	public class JointAnimTransform : JointAnim
	{
		/// <summary>
		/// This XML type name is distinct from the one for JointAnimColour's Frame.
		/// </summary>
		[XmlType("TransformFrame")]
		public class Frame
		{
			[XmlAttribute]
			public float X;

			[XmlAttribute]
			public float Y;

			[XmlAttribute]
			public float Rot;

			/// <summary>
			/// Scale defaults to 1, and position and rotation to 0, so omitted attributes give the
			/// identity transform.
			/// </summary>
			[XmlAttribute]
			public float ScaleX = 1;

			[XmlAttribute]
			public float ScaleY = 1;
		}

		[XmlElement("Frame")]
		public Frame[] Frames;

		public override int FrameCount
		{
			get { return Frames == null ? 0 : Frames.Length; }
		}

		protected override void ApplyFrame(ClipInstance instance, int frame)
		{
			Frame f = Frames[frame];
			instance.JointStates[JointId].Transform = new JointTransform(new Vector2(f.X, f.Y), f.Rot, new Vector2(f.ScaleX, f.ScaleY));
		}
	}
}
