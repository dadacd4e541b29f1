using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Anim
{
	/// <summary>
	/// Changes the image a joint draws; a frame without a Texture hides the joint.
	/// </summary>
	public class JointAnimImage : JointAnim
	{
		[XmlElement("Frame")]
		public ClipImage[] Frames;

		public override int FrameCount
		{
			get { return Frames == null ? 0 : Frames.Length; }
		}

		public override void Init(ContentManager content, ClipAnim anim, string directory)
		{
			base.Init(content, anim, directory);

			foreach (ClipImage image in Frames)
			{
				image.Load(content, directory);
			}
		}

		protected override void ApplyFrame(ClipInstance instance, int frame)
		{
			ClipImage image = Frames[frame];
			instance.JointStates[JointId].Image = image.LoadedTexture != null ? image : null;
		}
	}
}
