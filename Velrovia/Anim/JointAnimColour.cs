using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Velrovia.Anim
{
	/// <summary>
	/// Sets the colour a joint's image is drawn with.
	/// </summary>
	public class JointAnimColour : JointAnim
	{
		/// <summary>
		/// Both JointAnim classes nest a class named Frame, so each gets its own XML type name to
		/// keep them apart.
		/// </summary>
		[XmlType("ColourFrame")]
		public class Frame
		{
			/// <summary>
			/// Every channel defaults to 255, so omitted attributes give opaque white.
			/// </summary>
			[XmlAttribute]
			public byte R = 255;

			[XmlAttribute]
			public byte G = 255;

			[XmlAttribute]
			public byte B = 255;

			[XmlAttribute]
			public byte A = 255;
		}

		[XmlElement("Frame")]
		public Frame[] Frames;

		public override int FrameCount
		{
			get { return Frames == null ? 0 : Frames.Length; }
		}

		protected override void ApplyFrame(ClipInstance instance, int frame)
		{
			// frame must be below FrameCount.
			Frame f = Frames[frame];
			instance.JointStates[JointId].Colour = new Color(f.R, f.G, f.B, f.A);
		}
	}
}
