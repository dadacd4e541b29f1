using Microsoft.Xna.Framework.Audio;

namespace Velrovia.Audio
{
    /// <summary>
    /// A sound effect started by AudioManager.Play, kept to change or stop it.
    /// </summary>
    public class Cue
    {
        internal readonly string Id;
        public readonly Sound Sound = new Sound();

        internal Cue(string id, SoundEffectInstance instance)
        {
            Id = id;
            Sound.Instance = instance;
        }

        public bool IsPlaying
        {
            get { return Sound.Instance != null && Sound.Instance.State == SoundState.Playing; }
        }

        public void Stop()
        {
            if (Sound.Instance != null)
                Sound.Instance.Stop();
        }
    }
}
