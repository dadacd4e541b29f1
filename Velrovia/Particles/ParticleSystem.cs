using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Graphics;

namespace Velrovia.Particles
{
	/// <summary>
	/// The live particles of one emitter: each moves with its velocity under Settings.Gravity,
	/// grows and fades over Settings.Duration, then is gone. Drawn as quads facing the camera.
	/// </summary>
	public class ParticleSystem
	{
		struct Particle
		{
			public Vector3 Position;
			public Vector3 Velocity;
			public Color Colour;
			public float Age;
		}

		static readonly Random random = new Random();

		public ParticleSettings Settings;

		readonly Texture2D texture;

		readonly Particle[] particles;

		int count;

		public ParticleSystem(ParticleSettings settings, Texture2D texture)
		{
			Settings = settings;
			this.texture = texture;
			particles = new Particle[settings.MaxParticles];
		}

		public int ActiveCount
		{
			get { return count; }
		}

		internal static float NextFloat()
		{
			return (float)random.NextDouble();
		}

		/// <summary>
		/// Starts a particle with a velocity drawn from the settings plus extraVelocity; none when
		/// MaxParticles are alive.
		/// </summary>
		public void AddParticle(Vector3 position, Vector3 extraVelocity)
		{
			if (count == particles.Length)
			{
				return;
			}

			Particle p;
			p.Position = position;
			p.Velocity = Vector3.Lerp(Settings.MinVelocity, Settings.MaxVelocity, NextFloat()) + extraVelocity;
			p.Colour = Color.Lerp(Settings.MinColor, Settings.MaxColor, NextFloat());
			p.Age = 0;
			particles[count++] = p;
		}

		public void Clear()
		{
			count = 0;
		}

		public void Update(float dt)
		{
			for (int i = 0; i < count; i++)
			{
				particles[i].Age += dt;

				if (particles[i].Age >= Settings.Duration)
				{
					particles[i] = particles[--count];
					i--;
					continue;
				}

				particles[i].Velocity += Settings.Gravity * dt;
				particles[i].Position += particles[i].Velocity * dt;
			}
		}

		/// <summary>
		/// Adds the particles to the batch's group, their sizes scaled by sizeScale.
		/// </summary>
		public void Draw(RenderBatch batch, int group, float sizeScale)
		{
			for (int i = 0; i < count; i++)
			{
				float life = particles[i].Age / Settings.Duration;
				float half = 0.5f * sizeScale * MathHelper.Lerp(Settings.StartSize, Settings.EndSize, life);
				Color colour = particles[i].Colour;

				if (Settings.FadeOut)
				{
					colour.A = (byte)(colour.A * (1 - life));
				}

				Vector3 p = particles[i].Position;
				batch.AddQuad(group, texture,
					new Vector3(p.X - half, p.Y + half, p.Z), new Vector3(p.X + half, p.Y + half, p.Z),
					new Vector3(p.X + half, p.Y - half, p.Z), new Vector3(p.X - half, p.Y - half, p.Z),
					Vector2.Zero, Vector2.One, colour);
			}
		}
	}
}
