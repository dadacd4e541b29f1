using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Velrovia.Audio
{
    /// <summary>
    /// Volume (0 to 1) and pitch (-1 to 1, 0 unchanged) of a playing cue. Without an audio
    /// device it only keeps the values.
    /// </summary>
    public class Sound
    {
        internal SoundEffectInstance Instance;
        private float volume;
        private float pitch;

        public float Volume
        {
            get { return volume; }
            set
            {
                volume = value;
                if (Instance != null)
                    Instance.Volume = MathHelper.Clamp(value, 0f, 1f);
            }
        }

        public float Pitch
        {
            get { return pitch; }
            set
            {
                pitch = value;
                if (Instance != null)
                    Instance.Pitch = MathHelper.Clamp(value, -1f, 1f);
            }
        }
    }
}
