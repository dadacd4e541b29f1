using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Anim
{
	/// <summary>
	/// One playing copy of a Clip: the pose of each joint (JointStates), the anim playing
	/// (CurrentAnim) and where the clip is put. Playing an anim and updating writes the joints that
	/// anim animates; the others keep their pose, so anims played one after another (each followed
	/// by Update(0)) build up a pose. The clip's point Origin is put at Position, turned by Rotation
	/// (radians) and scaled by Scale; FlipX and FlipY mirror the clip about that point.
	/// </summary>
	public class ClipInstance
	{
		public Clip Clip { get; private set; }

		public JointState[] JointStates;

		/// <summary>
		/// Each joint's transform from its own space to the space the instance is put in, as of the
		/// last ComputeAbsoluteTransforms. They include the flips for positions and rotations; a
		/// point of the joint's image is mirrored by TransformPoint's flip.
		/// </summary>
		public JointTransform[] AbsoluteTransforms;

		public ClipAnimState CurrentAnim { get; private set; }

		public Vector2 Position;

		public Vector2 Origin;

		public float Rotation;

		public Vector2 Scale = Vector2.One;

		public bool FlipX;

		public bool FlipY;

		/// <summary>
		/// Called with (joint id, collision id, enabled) when an anim switches a joint's physics
		/// body on or off.
		/// </summary>
		public Action<int, int, bool> OnPhysicsStateChanged;

		readonly Vector2[] corners = new Vector2[4];

		public ClipInstance(Clip clip)
		{
			Clip = clip;
			CurrentAnim = new ClipAnimState(this);

			JointStates = new JointState[clip.Joints.Count];
			AbsoluteTransforms = new JointTransform[clip.Joints.Count];

			for (int i = 0; i < JointStates.Length; i++)
			{
				ClipJoint joint = clip.Joints[i];
				JointStates[i].Transform = new JointTransform(new Vector2(joint.X, joint.Y), joint.Rot, new Vector2(joint.ScaleX, joint.ScaleY));
				JointStates[i].Colour = Color.White;
				JointStates[i].Image = joint.Image != null && joint.Image.LoadedTexture != null ? joint.Image : null;
				JointStates[i].CollisionId = -1;
			}
		}

		public void Play(string animName)
		{
			Play(Clip.AnimSet[animName]);
		}

		public void Play(string animName, bool looping)
		{
			Play(Clip.AnimSet[animName], looping, 1f);
		}

		public void Play(string animName, bool looping, float speed)
		{
			Play(Clip.AnimSet[animName], looping, speed);
		}

		/// <summary>
		/// Plays the anim as its data says it loops, at normal speed.
		/// </summary>
		public void Play(ClipAnim anim)
		{
			Play(anim, anim.IsLooping, 1f);
		}

		public void Play(ClipAnim anim, bool looping)
		{
			Play(anim, looping, 1f);
		}

		/// <summary>
		/// Starts the anim from its first frame, shown at the next Update; speed scales its rate.
		/// A MustComplete anim still playing is first shown at its last frame.
		/// </summary>
		public void Play(ClipAnim anim, bool looping, float speed)
		{
			if (CurrentAnim.Anim != null && CurrentAnim.Anim.MustComplete && CurrentAnim.PlayingState != AnimPlayingState.Ended)
			{
				CurrentAnim.SkipToEnd();
			}

			CurrentAnim.Start(anim, looping, speed);
		}

		public void Update(float dt)
		{
			CurrentAnim.Update(dt);
		}

		/// <summary>
		/// Shows that frame of the anim at once and holds it there.
		/// </summary>
		public void SetCurrentFrame(ClipAnim anim, int frame)
		{
			CurrentAnim.SetCurrentFrame(anim, frame);
		}

		/// <summary>
		/// Shows the current anim at that proportion (0 to 1) of its length.
		/// </summary>
		public void SetRelativeTimePosition(float proportion)
		{
			CurrentAnim.SetRelativeTime(proportion);
		}

		public int FindJointId(string name)
		{
			return Clip.FindJointId(name);
		}

		public void ComputeAbsoluteTransforms()
		{
			Vector2 flip = new Vector2(FlipX ? -1f : 1f, FlipY ? -1f : 1f);
			float flipRot = flip.X * flip.Y;

			// The clip's Origin (mirrored with the clip) lands on Position.
			JointTransform root = new JointTransform(Position, Rotation, Scale);
			root.Pos -= JointTransform.Rotate(Origin * flip * Scale, Rotation);

			for (int i = 0; i < JointStates.Length; i++)
			{
				// Mirroring the whole clip mirrors each joint's place and turn in its parent.
				JointTransform local = JointStates[i].Transform;
				local.Pos *= flip;
				local.Rot *= flipRot;

				int parent = Clip.Joints[i].ParentId;
				if (parent >= 0)
				{
					AbsoluteTransforms[i] = JointTransform.Compose(ref AbsoluteTransforms[parent], ref local);
				}
				else
				{
					AbsoluteTransforms[i] = JointTransform.Compose(ref root, ref local);
				}
			}
		}

		/// <summary>
		/// The corners of the joint's image as placed by AbsoluteTransforms (top-left, top-right,
		/// bottom-right, bottom-left of the image); false when the joint shows no image.
		/// </summary>
		internal bool GetJointCorners(int joint, Vector2[] result)
		{
			ClipImage image = JointStates[joint].Image;
			if (image == null)
			{
				return false;
			}

			Vector2 flip = new Vector2(FlipX ? -1f : 1f, FlipY ? -1f : 1f);
			Vector2 topLeft = new Vector2(-image.OriginX, -image.OriginY);
			JointTransform transform = AbsoluteTransforms[joint];

			result[0] = transform.TransformPoint(topLeft, flip);
			result[1] = transform.TransformPoint(topLeft + new Vector2(image.Width, 0), flip);
			result[2] = transform.TransformPoint(topLeft + new Vector2(image.Width, image.Height), flip);
			result[3] = transform.TransformPoint(topLeft + new Vector2(0, image.Height), flip);
			return true;
		}

		/// <summary>
		/// The box around the images of the current pose.
		/// </summary>
		public void ComputeBounds(out Vector2 topLeft, out Vector2 bottomRight)
		{
			ComputeAbsoluteTransforms();

			topLeft = new Vector2(float.MaxValue);
			bottomRight = new Vector2(float.MinValue);

			for (int i = 0; i < JointStates.Length; i++)
			{
				if (GetJointCorners(i, corners))
				{
					foreach (Vector2 corner in corners)
					{
						topLeft = Vector2.Min(topLeft, corner);
						bottomRight = Vector2.Max(bottomRight, corner);
					}
				}
			}

			if (topLeft.X > bottomRight.X)
			{
				topLeft = bottomRight = Position;
			}
		}

		/// <summary>
		/// Draws the joints' images in joint order, in screen pixels, into a begun SpriteBatch.
		/// </summary>
		public void Draw(SpriteBatch spriteBatch)
		{
			ComputeAbsoluteTransforms();

			for (int i = 0; i < JointStates.Length; i++)
			{
				ClipImage image = JointStates[i].Image;
				if (image == null)
				{
					continue;
				}

				JointTransform transform = AbsoluteTransforms[i];
				Vector2 origin = new Vector2(image.OriginX, image.OriginY);
				SpriteEffects effects = SpriteEffects.None;

				// The image is mirrored about its origin.
				if (FlipX != transform.Scale.X < 0)
				{
					effects |= SpriteEffects.FlipHorizontally;
					origin.X = image.Width - origin.X;
				}
				if (FlipY != transform.Scale.Y < 0)
				{
					effects |= SpriteEffects.FlipVertically;
					origin.Y = image.Height - origin.Y;
				}

				Rectangle source = new Rectangle(image.X, image.Y, image.Width, image.Height);
				Vector2 scale = new Vector2(Math.Abs(transform.Scale.X), Math.Abs(transform.Scale.Y));
				spriteBatch.Draw(image.LoadedTexture, transform.Pos, source, JointStates[i].Colour, transform.Rot, origin, scale, effects, 0f);
			}
		}
	}
}
