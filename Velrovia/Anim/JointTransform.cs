using System;
using Microsoft.Xna.Framework;

namespace Velrovia.Anim
{
	/// <summary>
	/// A 2D transform: a point p maps to Pos + rotate(Rot, Scale * p). Rot is in radians; in a
	/// clip's pixel space Y points down and positive angles turn clockwise on screen.
	/// </summary>
	public struct JointTransform
	{
		public Vector2 Pos;
		public float Rot;
		public Vector2 Scale;

		public JointTransform(Vector2 pos, float rot, Vector2 scale)
		{
			Pos = pos;
			Rot = rot;
			Scale = scale;
		}

		/// <summary>
		/// Maps a point of the joint's own space (pixels); flip is (-1,1) and/or (1,-1) to mirror
		/// the point as a flipped clip draws the joint's image.
		/// </summary>
		public Vector2 TransformPoint(Vector2 point, Vector2 flip)
		{
			return Pos + Rotate(point * flip * Scale, Rot);
		}

		internal static Vector2 Rotate(Vector2 v, float angle)
		{
			float c = (float)Math.Cos(angle);
			float s = (float)Math.Sin(angle);
			return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
		}

		/// <summary>
		/// The transform of a child given in its parent's space. A parent mirrored on one axis
		/// (negative X or Y scale) turns its children's rotations the other way.
		/// </summary>
		internal static JointTransform Compose(ref JointTransform parent, ref JointTransform child)
		{
			JointTransform result;
			result.Pos = parent.Pos + Rotate(child.Pos * parent.Scale, parent.Rot);
			result.Rot = parent.Scale.X * parent.Scale.Y < 0 ? parent.Rot - child.Rot : parent.Rot + child.Rot;
			result.Scale = parent.Scale * child.Scale;
			return result;
		}
	}
}
