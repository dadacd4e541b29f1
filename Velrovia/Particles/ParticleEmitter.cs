using Microsoft.Xna.Framework;

namespace Velrovia.Particles
{
	/// <summary>
	/// Feeds a ParticleSystem EmitRate particles a second, spread along the path the emitter
	/// moved since the last update and over its region (a box of RegionSize centred on it), each
	/// given AdditionalVelocity on top of its own.
	/// </summary>
	public class ParticleEmitter
	{
		readonly ParticleSystem system;

		public float EmitRate;

		public Vector3 AdditionalVelocity;

		public Vector3 RegionSize;

		Vector3 previousPosition;

		float toEmit;

		public ParticleEmitter(ParticleSystem system)
		{
			this.system = system;
			EmitRate = system.Settings.EmitRate;
		}

		/// <summary>
		/// Puts the emitter at the position without emitting along the way there.
		/// </summary>
		public void ResetPosition(Vector3 position)
		{
			previousPosition = position;
			toEmit = 0;
		}

		public void Update(float dt, Vector3 position)
		{
			toEmit += EmitRate * dt;
			int emitCount = (int)toEmit;
			toEmit -= emitCount;

			for (int i = 0; i < emitCount; i++)
			{
				Vector3 along = Vector3.Lerp(previousPosition, position, (i + 1f) / emitCount);
				Vector3 offset = new Vector3(ParticleSystem.NextFloat() - 0.5f, ParticleSystem.NextFloat() - 0.5f, ParticleSystem.NextFloat() - 0.5f) * RegionSize;
				system.AddParticle(along + offset, AdditionalVelocity);
			}

			previousPosition = position;
		}
	}
}
