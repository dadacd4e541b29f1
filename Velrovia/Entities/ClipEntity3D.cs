using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Anim;
using Velrovia.Core;
using Velrovia.Graphics;
using Velrovia.Util;

namespace Velrovia.Entities
{
	/// <summary>
	/// A clip standing in the 3D world on the Z = PositionZ plane, drawn through the screen's
	/// camera as textured quads, one per joint image (JointOffsetsZ moves single joints toward or
	/// away from the camera). The clip's pixels are PIXELS_PER_METER to a metre; Position is in
	/// metres with Y up, Rotation in radians anticlockwise. Each entity reads its own copy of the
	/// clip data, so it may change its anims. Activating plays the default anim.
	/// </summary>
	public class ClipEntity3D : Entity, IDrawable3D
	{
		public const float PIXELS_PER_METER = 32f;

		public ClipEntity3DSettings Settings;

		public ClipInstance ClipInstance;

		/// <summary>
		/// Z offsets of the joints by joint index, or null.
		/// </summary>
		public float[] JointOffsetsZ;

		public float PositionZ;

		Vector2 position;
		float rotation;
		Vector2 scale = Vector2.One;

		readonly Vector2[] corners = new Vector2[4];

		public Vector2 Position
		{
			get { return position; }
			set
			{
				position = value;
				if (ClipInstance != null)
				{
					ClipInstance.Position = value;
				}
			}
		}

		public Vector3 Position3D
		{
			get { return new Vector3(position, PositionZ); }
		}

		public float Rotation
		{
			get { return rotation; }
			set
			{
				rotation = value;
				if (ClipInstance != null)
				{
					ClipInstance.Rotation = value;
				}
			}
		}

		public Vector2 Scale
		{
			get { return scale; }
			set
			{
				scale = value;
				if (ClipInstance != null)
				{
					// Clip pixels have Y down, the world has Y up; a clip faces the other way to
					// its art unless flipped (a player drawn with its arm along +X aims left
					// unflipped, and FlipX turns it to aim right).
					ClipInstance.Scale = new Vector2(-value.X, -value.Y) / PIXELS_PER_METER;
				}
			}
		}

		public bool FlipX
		{
			get { return ClipInstance.FlipX; }
			set { ClipInstance.FlipX = value; }
		}

		public bool FlipY
		{
			get { return ClipInstance.FlipY; }
			set { ClipInstance.FlipY = value; }
		}

		public virtual int DrawGroup
		{
			get { return (int)RenderGroup.World; }
		}

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<ClipEntity3DSettings>(settings);

			Position = Settings.Position;
			Rotation = MathHelper.ToRadians(Settings.Rotation);
			Scale = Settings.Scale;
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			LoadClipInstance();

			// The instance takes the transform set so far.
			Position = position;
			Rotation = rotation;
			Scale = scale;
		}

		protected virtual void LoadClipInstance()
		{
			Settings.ClipFile = FileUtils.GetCurrentPlatformPath(Settings.ClipFile);
			ContentTracker content = (ContentTracker)parentScreen.ParentGame.Content;
			Clip clip = content.LoadFromData<Clip>(Settings.ClipFile);
			clip.Init(content, Path.GetDirectoryName(Settings.ClipFile));

			ClipInstance = new ClipInstance(clip);
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			if (string.IsNullOrEmpty(Settings.DefaultAnim))
			{
				ClipInstance.Play(ClipInstance.Clip.AnimSet.Anims[0], Settings.DefaultAnimLooping, 1f);
			}
			else
			{
				ClipInstance.Play(Settings.DefaultAnim, Settings.DefaultAnimLooping, 1f);
			}
			ClipInstance.Update(0f);
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			ClipInstance.Update(dt);
		}

		/// <summary>
		/// Adds a quad for each joint image to the screen's render batch.
		/// </summary>
		public virtual void Draw3D()
		{
			ClipInstance.ComputeAbsoluteTransforms();

			for (int i = 0; i < ClipInstance.JointStates.Length; i++)
			{
				if (!ClipInstance.GetJointCorners(i, corners))
				{
					continue;
				}

				float z = PositionZ;
				if (JointOffsetsZ != null && i < JointOffsetsZ.Length)
				{
					z += JointOffsetsZ[i];
				}

				ClipImage image = ClipInstance.JointStates[i].Image;
				Texture2D texture = image.LoadedTexture;
				Vector2 textureSize = new Vector2(texture.Width, texture.Height);
				Vector2 uvTopLeft = new Vector2(image.X, image.Y) / textureSize;
				Vector2 uvBottomRight = new Vector2(image.X + image.Width, image.Y + image.Height) / textureSize;

				parentScreen.RenderBatch.AddQuad(DrawGroup, texture,
					new Vector3(corners[0], z), new Vector3(corners[1], z), new Vector3(corners[2], z), new Vector3(corners[3], z),
					uvTopLeft, uvBottomRight, ClipInstance.JointStates[i].Colour);
			}
		}
	}
}
