namespace Velrovia.UI
{
	/// <summary>
	/// A UIParticleEmitter: up to MaxParticles particles of the texture, emitted over Size around
	/// Position.
	/// </summary>
	public class UIParticleEmitterSettings : UIEntitySettings
	{
		public string TextureName;

		public int MaxParticles = 100;

		public UIParticleEmitterSettings()
		{
			EntityClass = "Velrovia.UI.UIParticleEmitter, SquareHeroesTypes";
		}
	}
}
