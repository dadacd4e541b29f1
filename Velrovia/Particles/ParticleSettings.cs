using Microsoft.Xna.Framework;

namespace Velrovia.Particles
{
	/// <summary>
	/// How a particle system looks and moves, read from its XML data file (a ParticleFile):
	/// <code>
	/// &lt;ParticleSettings&gt;
	///   &lt;TextureName&gt;Particles\spark&lt;/TextureName&gt;
	///   &lt;MaxParticles&gt;200&lt;/MaxParticles&gt;
	///   &lt;EmitRate&gt;60&lt;/EmitRate&gt;
	///   &lt;Duration&gt;1.5&lt;/Duration&gt;
	///   &lt;MinVelocity&gt;&lt;X&gt;-1&lt;/X&gt;&lt;Y&gt;1&lt;/Y&gt;&lt;Z&gt;0&lt;/Z&gt;&lt;/MinVelocity&gt;
	///   &lt;MaxVelocity&gt;&lt;X&gt;1&lt;/X&gt;&lt;Y&gt;3&lt;/Y&gt;&lt;Z&gt;0&lt;/Z&gt;&lt;/MaxVelocity&gt;
	///   &lt;Gravity&gt;&lt;X&gt;0&lt;/X&gt;&lt;Y&gt;-10&lt;/Y&gt;&lt;Z&gt;0&lt;/Z&gt;&lt;/Gravity&gt;
	///   &lt;StartSize&gt;0.5&lt;/StartSize&gt;
	///   &lt;EndSize&gt;1&lt;/EndSize&gt;
	///   &lt;MinColor&gt;&lt;R&gt;255&lt;/R&gt;&lt;G&gt;128&lt;/G&gt;&lt;B&gt;0&lt;/B&gt;&lt;A&gt;255&lt;/A&gt;&lt;/MinColor&gt;
	///   &lt;MaxColor&gt;&lt;R&gt;255&lt;/R&gt;&lt;G&gt;255&lt;/G&gt;&lt;B&gt;0&lt;/B&gt;&lt;A&gt;255&lt;/A&gt;&lt;/MaxColor&gt;
	///   &lt;FadeOut&gt;true&lt;/FadeOut&gt;
	/// &lt;/ParticleSettings&gt;
	/// </code>
	/// EmitRate is particles a second, Duration each particle's life in seconds, velocities and
	/// sizes in world units; each particle takes a velocity and a colour between the Min and Max
	/// ones, grows from StartSize to EndSize and, with FadeOut, fades to nothing by its end.
	/// </summary>
	public class ParticleSettings
	{
		public string TextureName;

		public int MaxParticles = 100;

		public float EmitRate = 10;

		public float Duration = 1;

		public Vector3 MinVelocity;

		public Vector3 MaxVelocity;

		public Vector3 Gravity;

		public float StartSize = 1;

		public float EndSize = 1;

		public Color MinColor = Color.White;

		public Color MaxColor = Color.White;

		public bool FadeOut = true;

		public ParticleSettings Clone()
		{
			return (ParticleSettings)MemberwiseClone();
		}
	}
}
