using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Graphics
{
	/// <summary>
	/// A perspective camera looking straight down -Z at the world's XY plane (Y up), from
	/// Position; Position.Z is the distance, so it is the zoom. Update eases Position toward
	/// TargetPos and plays any shake.
	/// </summary>
	public class Camera3D
	{
		/// <summary>
		/// Proportion of the way to the target covered in a second.
		/// </summary>
		const float FollowRate = 0.99f;

		const float NearPlane = 0.1f;

		const float FarPlane = 1000f;

		readonly IGraphicsDeviceService graphics;

		readonly Random random = new Random();

		public Vector3 Position = new Vector3(0, 0, 50);

		public Vector3 TargetPos = new Vector3(0, 0, 50);

		/// <summary>
		/// Vertical field of view in radians.
		/// </summary>
		public float FieldOfView = MathHelper.PiOver4;

		float shakeAmount;
		float shakeDuration;
		float shakeTimeLeft;
		Vector3 shakeOffset;

		public Matrix View { get; private set; }

		public Matrix Projection { get; private set; }

		public Matrix MatrixViewProj { get; private set; }

		public Camera3D(IServiceProvider services)
		{
			graphics = (IGraphicsDeviceService)services.GetService(typeof(IGraphicsDeviceService));
			UpdateMatrices();
		}

		Viewport Viewport
		{
			get { return graphics.GraphicsDevice.Viewport; }
		}

		public float AspectRatio
		{
			get { return Viewport.AspectRatio; }
		}

		/// <summary>
		/// Shakes the view by up to amount world units, dying away over duration seconds.
		/// </summary>
		public void DoShake(float amount, float duration)
		{
			shakeAmount = amount;
			shakeDuration = duration;
			shakeTimeLeft = duration;
		}

		public void Update(float dt)
		{
			float t = 1f - (float)Math.Pow(1f - FollowRate, dt);
			Position = Vector3.Lerp(Position, TargetPos, t);

			shakeOffset = Vector3.Zero;
			if (shakeTimeLeft > 0)
			{
				shakeTimeLeft -= dt;
				float strength = shakeAmount * Math.Max(shakeTimeLeft, 0) / shakeDuration;
				shakeOffset = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, 0) * strength;
			}

			UpdateMatrices();
		}

		void UpdateMatrices()
		{
			Vector3 eye = Position + shakeOffset;
			View = Matrix.CreateLookAt(eye, new Vector3(eye.X, eye.Y, 0), Vector3.Up);
			Projection = Matrix.CreatePerspectiveFieldOfView(FieldOfView, AspectRatio, NearPlane, FarPlane);
			MatrixViewProj = View * Projection;
		}

		/// <summary>
		/// Screen pixels (X, Y) and depth (Z, 0 near to 1 far) of a world point.
		/// </summary>
		public Vector3 Project(Vector3 worldPos)
		{
			return Project(worldPos, Matrix.Identity);
		}

		public Vector3 Project(Vector3 position, Matrix world)
		{
			return Viewport.Project(position, Projection, View, world);
		}

		/// <summary>
		/// Screen pixels of a point of the world's Z = 0 plane.
		/// </summary>
		public Vector2 Project(Vector2 worldPos)
		{
			Vector3 screen = Project(new Vector3(worldPos, 0));
			return new Vector2(screen.X, screen.Y);
		}
	}
}
