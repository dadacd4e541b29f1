using System.Xml.Serialization;

namespace Velrovia.Anim
{
	/// <summary>
	/// A joint of a clip: its unique Name, the Name of its Parent (none for a root), its rest
	/// transform relative to the parent (pixels, radians) and its rest Image. Joints are drawn in
	/// the order they are listed; a parent must come before its children.
	/// </summary>
	public class ClipJoint
	{
		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public string Parent;

		[XmlAttribute]
		public float X;

		[XmlAttribute]
		public float Y;

		[XmlAttribute]
		public float Rot;

		[XmlAttribute]
		public float ScaleX = 1;

		[XmlAttribute]
		public float ScaleY = 1;

		public ClipImage Image;

		[XmlIgnore]
		public int ParentId = -1;
	}
}
