using Microsoft.Xna.Framework;

namespace Velrovia.UI
{
	/// <summary>
	/// A Slider: the image is its track; the handle (HandleTextureName, HandleSize in screen units)
	/// sits on the track at the slider's proportion. Left and right on its menu item move it by Step;
	/// SliderValue runs from MinValue to MaxValue.
	/// </summary>
	public class SliderSettings : ImageSettings
	{
		public string HandleTextureName;

		public Vector2 HandleSize;

		public float Step = 0.05f;

		public float MinValue;

		public float MaxValue = 1f;

		public SliderSettings()
		{
			EntityClass = typeof(Slider).AssemblyQualifiedName;
		}
	}
}
