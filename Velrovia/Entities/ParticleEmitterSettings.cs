using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Entities
{
	/// <summary>
	/// A particle emitter: ParticleFile names its particle settings (Velrovia.Particles
	/// ParticleSettings data). With UseScaleAsRegion, Scale is the size of the box the particles
	/// start in; otherwise Scale.X scales the particles. DrawGroup is the screen's draw group.
	/// </summary>
	public class ParticleEmitterSettings : EntitySettings
	{
		public string ParticleFile;

		[ContentSerializer(Optional = true)]
		public Vector3 Scale = Vector3.One;

		[ContentSerializer(Optional = true)]
		public bool UseScaleAsRegion;

		[ContentSerializer(Optional = true)]
		public int DrawGroup;

		public ParticleEmitterSettings()
		{
			EntityClass = "Velrovia.Entities.ParticleEmitterEntity, SquareHeroesTypes";
		}

		public ParticleEmitterSettings(string particleFile)
			: this()
		{
			ParticleFile = particleFile;
		}
	}
}
