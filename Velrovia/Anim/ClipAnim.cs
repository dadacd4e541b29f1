using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Anim
{
	/// <summary>
	/// A named anim of a clip: FrameRate frames a second, as many frames as its longest joint
	/// anim. IsLooping is how Play(anim) plays it. A MustComplete anim interrupted by another is
	/// first shown at its last frame, so the joints it moves are left where it ends.
	/// </summary>
	public class ClipAnim
	{
		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public float FrameRate = 30;

		[XmlAttribute]
		public bool IsLooping;

		[XmlAttribute]
		public bool MustComplete;

		[XmlElement("Transform", typeof(JointAnimTransform))]
		[XmlElement("Image", typeof(JointAnimImage))]
		[XmlElement("Colour", typeof(JointAnimColour))]
		[XmlElement("Collision", typeof(JointAnimCollision))]
		public List<JointAnim> JointAnims = new List<JointAnim>();

		/// <summary>
		/// The clip the anim belongs to, set by Clip.Init.
		/// </summary>
		[XmlIgnore]
		public Clip Clip;

		public int FrameCount
		{
			get
			{
				int count = 1;
				foreach (JointAnim jointAnim in JointAnims)
				{
					count = Math.Max(count, jointAnim.FrameCount);
				}
				return count;
			}
		}

		public float DurationInSeconds
		{
			get { return FrameCount / FrameRate; }
		}

		internal void Init(ContentManager content, Clip clip, string directory)
		{
			Clip = clip;

			foreach (JointAnim jointAnim in JointAnims)
			{
				jointAnim.Init(content, this, directory);
			}
		}

		/// <summary>
		/// Writes the given frame of each joint anim into the instance's joint states.
		/// </summary>
		internal void Apply(ClipInstance instance, int frame)
		{
			foreach (JointAnim jointAnim in JointAnims)
			{
				jointAnim.Apply(instance, frame);
			}
		}
	}
}
