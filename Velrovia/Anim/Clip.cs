using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Velrovia.ContentPipeline.Models;

namespace Velrovia.Anim
{
	/// <summary>
	/// An animated figure made of joints, read from XML data (ContentTracker.LoadFromData, or
	/// Load, which shares one copy). Init binds it to its images and its anims to its joints
	/// before ClipInstances play it. The data reads:
	/// <code>
	/// &lt;Clip&gt;
	///   &lt;Joints&gt;
	///     &lt;Joint Name="body" X="0" Y="0"&gt;&lt;Image Texture="hero" Width="64" Height="64" OriginX="32" OriginY="32"/&gt;&lt;/Joint&gt;
	///     &lt;Joint Name="arm" Parent="body" X="20" Y="0" Rot="0.5" ScaleX="1" ScaleY="1"/&gt;
	///   &lt;/Joints&gt;
	///   &lt;AnimSet&gt;
	///     &lt;Anim Name="wave" FrameRate="10" IsLooping="true" MustComplete="false"&gt;
	///       &lt;Transform Joint="arm" IsLooping="false"&gt;&lt;Frame X="20" Rot="0"/&gt;&lt;Frame X="20" Rot="1"/&gt;&lt;/Transform&gt;
	///       &lt;Image Joint="arm"&gt;&lt;Frame Texture="hero" X="64" Width="16" Height="8"/&gt;&lt;Frame/&gt;&lt;/Image&gt;
	///       &lt;Colour Joint="body"&gt;&lt;Frame R="255" G="0" B="0" A="255"/&gt;&lt;/Colour&gt;
	///       &lt;Collision Joint="body"&gt;&lt;Frame CollisionId="0"/&gt;&lt;/Collision&gt;
	///     &lt;/Anim&gt;
	///   &lt;/AnimSet&gt;
	///   &lt;Physics&gt;&lt;JointCollisions&gt;&lt;JointId&gt;0&lt;/JointId&gt;&lt;BodyShapes&gt;...&lt;/BodyShapes&gt;&lt;/JointCollisions&gt;&lt;/Physics&gt;
	/// &lt;/Clip&gt;
	/// </code>
	/// Positions are pixels with Y down, rotations radians; textures are image files beside the
	/// data file. Physics is optional.
	/// </summary>
	public class Clip
	{
		[XmlArrayItem("Joint")]
		public List<ClipJoint> Joints = new List<ClipJoint>();

		public ClipAnimSet AnimSet = new ClipAnimSet();

		public List<JointCollisions> Physics;

		public void Init(ContentManager content, string directory)
		{
			foreach (ClipJoint joint in Joints)
			{
				joint.ParentId = string.IsNullOrEmpty(joint.Parent) ? -1 : FindJointId(joint.Parent);

				if (joint.Image != null)
				{
					joint.Image.Load(content, directory);
				}
			}

			foreach (ClipAnim anim in AnimSet.Anims)
			{
				anim.Init(content, this, directory);
			}
		}

		/// <summary>
		/// Index of the joint of that name, or -1.
		/// </summary>
		public int FindJointId(string name)
		{
			return Joints.FindIndex(j => j.Name == name);
		}

		/// <summary>
		/// Takes every joint anim of that kind out of every anim.
		/// </summary>
		public void RemoveJointAnims<T>() where T : JointAnim
		{
			foreach (ClipAnim anim in AnimSet.Anims)
			{
				anim.JointAnims.RemoveAll(j => j is T);
			}
		}

		/// <summary>
		/// Sets every frame of the anim's colour joint anims for that joint (for all joints when
		/// jointName is null) to the colour; it shows when the anim is next played.
		/// </summary>
		public static void SetJointAnimColours(ClipAnim anim, Color colour, string jointName)
		{
			foreach (JointAnim jointAnim in anim.JointAnims)
			{
				JointAnimColour colourAnim = jointAnim as JointAnimColour;
				if (colourAnim == null || (jointName != null && colourAnim.JointName != jointName))
				{
					continue;
				}

				foreach (JointAnimColour.Frame frame in colourAnim.Frames)
				{
					frame.R = colour.R;
					frame.G = colour.G;
					frame.B = colour.B;
					frame.A = colour.A;
				}
			}
		}
	}
}
