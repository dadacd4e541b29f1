using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Particles.TwoD
{
	/// <summary>
	/// Screen-space particles for menus: they appear at random in a box of EmitRegionSize
	/// centred on Position, drift upward, fade in and out over ParticleLife seconds and are
	/// replaced, so about maxParticles show at once. Position and EmitRegionSize are in units of
	/// screen height from the screen centre; ScreenSize is the screen in pixels.
	/// </summary>
	public class ParticleSystem2D
	{
		/// <summary>
		/// Upward drift in screen heights a second.
		/// </summary>
		const float DriftSpeed = 0.05f;

		struct Particle
		{
			public Vector2 Position;
			public float Age;
		}

		static readonly Random random = new Random();

		readonly Texture2D texture;

		readonly Particle[] particles;

		int count;

		float toEmit;

		public Vector2 Position;

		public Vector2 EmitRegionSize;

		public Vector2 ScreenSize;

		public ParticleSystem2D(Texture2D texture, int maxParticles)
		{
			this.texture = texture;
			particles = new Particle[maxParticles];
		}

		public float ParticleLife
		{
			get { return 2f; }
		}

		public void Update(float dt)
		{
			for (int i = 0; i < count; i++)
			{
				particles[i].Age += dt;
				if (particles[i].Age >= ParticleLife)
				{
					particles[i] = particles[--count];
					i--;
					continue;
				}
				particles[i].Position.Y -= DriftSpeed * dt;
			}

			toEmit += particles.Length / ParticleLife * dt;
			while (toEmit >= 1)
			{
				toEmit -= 1;
				if (count < particles.Length)
				{
					Vector2 offset = new Vector2((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f) * EmitRegionSize;
					particles[count].Position = Position + offset;
					particles[count].Age = 0;
					count++;
				}
			}
		}

		/// <summary>
		/// Draws the particles additively with the given (not yet begun) SpriteBatch.
		/// </summary>
		public void Draw(SpriteBatch spriteBatch)
		{
			Vector2 origin = new Vector2(texture.Width, texture.Height) * 0.5f;
			Vector2 centre = ScreenSize * 0.5f;

			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
			for (int i = 0; i < count; i++)
			{
				float alpha = (float)Math.Sin(MathHelper.Pi * particles[i].Age / ParticleLife);
				Vector2 screenPos = centre + particles[i].Position * ScreenSize.Y;
				spriteBatch.Draw(texture, screenPos, null, Color.White * alpha, 0f, origin, 1f, SpriteEffects.None, 0f);
			}
			spriteBatch.End();
		}
	}
}
