using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Velrovia.Entities;

namespace Velrovia.Audio
{
    /// <summary>
    /// Sound effects and songs by id. Assets are read through the loaders the game gives; an
    /// effect that can't be read plays a short silence and a song that can't be read plays
    /// nothing. Without an audio device everything plays silently. Update runs the song fades
    /// and must be called once a frame.
    /// </summary>
    public class AudioManager
    {
        private class SoundEffectSettings
        {
            public SoundEffect Effect;
            public bool Loop;
            public float Volume;
            public float Pitch;
        }

        private readonly Func<string, SoundEffect> loadSoundEffect;
        private readonly Func<string, Song> loadSong;
        private readonly bool hasAudioDevice;
        private readonly SoundEffect silence;

        private readonly Dictionary<string, SoundEffect> loadedAssets = new Dictionary<string, SoundEffect>();
        private readonly Dictionary<string, SoundEffectSettings> soundEffects = new Dictionary<string, SoundEffectSettings>();
        private readonly Dictionary<string, string> songAssets = new Dictionary<string, string>();
        private readonly Dictionary<string, Song> songs = new Dictionary<string, Song>();
        private readonly List<Cue> cues = new List<Cue>();

        private float volumeSongs = 1f;
        private float songFade = 1f;
        private float songFadePerSecond;

        public AudioManager(Func<string, SoundEffect> loadSoundEffect, Func<string, Song> loadSong)
        {
            this.loadSoundEffect = loadSoundEffect;
            this.loadSong = loadSong;
            try
            {
                // A tenth of a second of 16-bit silence.
                silence = new SoundEffect(new byte[4410], 22050, AudioChannels.Mono);
                hasAudioDevice = true;
            }
            catch (NoAudioHardwareException)
            {
                Console.WriteLine("AudioManager: no audio device, the game plays without sound");
            }
        }

        /// <summary>
        /// Loads the asset (once, however many ids use it) and registers it under the id. A
        /// looping effect plays until stopped; volume and pitch are the effect's own.
        /// </summary>
        public void PreloadSoundEffect(string id, string asset, bool loop, float volume = 1f, float pitch = 0f)
        {
            SoundEffect effect;
            if (!loadedAssets.TryGetValue(asset, out effect))
            {
                effect = LoadSoundEffect(asset);
                loadedAssets[asset] = effect;
            }
            soundEffects[id] = new SoundEffectSettings { Effect = effect, Loop = loop, Volume = volume, Pitch = pitch };
        }

        private SoundEffect LoadSoundEffect(string asset)
        {
            if (!hasAudioDevice)
                return null;
            try
            {
                return loadSoundEffect(asset) ?? silence;
            }
            catch (Exception)
            {
                return silence;
            }
        }

        /// <summary>
        /// Plays the effect registered under the id. The cue is returned only when asked for.
        /// </summary>
        public Cue Play(string id, bool returnCue = false)
        {
            return Play(id, returnCue, 0f);
        }

        /// <summary>
        /// Plays the effect panned to where the source is on the screen.
        /// </summary>
        public Cue PlayPseudo3D(string id, ClipEntity3D source)
        {
            return PlayPseudo3D(id, false, source);
        }

        /// <summary>
        /// Plays the effect panned from the left edge of the screen (-1) to the right (1) as the
        /// source stands seen through its screen's camera. The cue is returned only when asked for.
        /// </summary>
        public Cue PlayPseudo3D(string id, bool returnCue, ClipEntity3D source)
        {
            GameScreen screen = source.ParentScreen;
            float screenX = screen.Camera3D.Project(source.Position).X;
            return Play(id, returnCue, screenX / screen.ParentGame.ScreenWidth * 2f - 1f);
        }

        /// <summary>
        /// Pan runs from -1 (left) to 1 (right). Unlooped effects nobody keeps go to MonoGame's
        /// own pool; the others are kept until they stop, so StopSoundEffect can find them.
        /// </summary>
        internal Cue Play(string id, bool returnCue, float pan)
        {
            SoundEffectSettings settings = soundEffects[id];
            pan = MathHelper.Clamp(pan, -1f, 1f);
            if (!returnCue && !settings.Loop)
            {
                if (settings.Effect != null)
                    settings.Effect.Play(MathHelper.Clamp(settings.Volume, 0f, 1f), settings.Pitch, pan);
                return null;
            }

            SoundEffectInstance instance = settings.Effect != null ? settings.Effect.CreateInstance() : null;
            Cue cue = new Cue(id, instance);
            cue.Sound.Volume = settings.Volume;
            cue.Sound.Pitch = settings.Pitch;
            if (instance != null)
            {
                instance.IsLooped = settings.Loop;
                instance.Pan = pan;
                instance.Play();
                cues.Add(cue);
            }
            return returnCue ? cue : null;
        }

        /// <summary>
        /// Stops every kept cue of the id, such as a looping effect played without keeping it.
        /// </summary>
        public void StopSoundEffect(string id)
        {
            foreach (Cue cue in cues)
                if (cue.Id == id)
                    cue.Stop();
        }

        public void SetVolumeFX(float volume)
        {
            if (hasAudioDevice)
                SoundEffect.MasterVolume = volume;
        }

        public void AddMediaPlayerSong(string id, string asset)
        {
            songAssets[id] = asset;
        }

        /// <summary>
        /// Plays the song from its start, repeating, fading in over fadeTime seconds up to the
        /// volume. False when the media player fails to play it; a song that can't be read, or no
        /// audio device, plays nothing and is not a failure.
        /// </summary>
        public bool PlaySong(string id, float fadeTime, float volume)
        {
            volumeSongs = volume;
            Song song = GetSong(id);
            if (song == null)
                return true;
            try
            {
                MediaPlayer.IsRepeating = true;
                MediaPlayer.Play(song);
            }
            catch (Exception e)
            {
                Console.WriteLine("AudioManager: song " + id + " failed to play: " + e.Message);
                return false;
            }
            songFade = fadeTime > 0f ? 0f : 1f;
            songFadePerSecond = fadeTime > 0f ? 1f / fadeTime : 0f;
            ApplySongVolume();
            return true;
        }

        /// <summary>
        /// Read once; a song that can't be read is logged once and stays silent (null).
        /// </summary>
        private Song GetSong(string id)
        {
            Song song;
            if (songs.TryGetValue(id, out song))
                return song;
            string asset = songAssets[id];
            try
            {
                if (hasAudioDevice)
                    song = loadSong(asset);
            }
            catch (Exception e)
            {
                Console.WriteLine("AudioManager: song " + id + " (" + asset + ") can't be read, it plays silently: " + e.Message);
            }
            songs[id] = song;
            return song;
        }

        /// <summary>
        /// Fades the song out over fadeTime seconds, then stops it.
        /// </summary>
        public void StopCurrentSong(float fadeTime)
        {
            if (!hasAudioDevice)
                return;
            if (fadeTime > 0f)
            {
                songFadePerSecond = -1f / fadeTime;
            }
            else
            {
                songFadePerSecond = 0f;
                MediaPlayer.Stop();
            }
        }

        public void SetVolumeSongs(float volume)
        {
            volumeSongs = volume;
            ApplySongVolume();
        }

        private void ApplySongVolume()
        {
            if (hasAudioDevice)
                MediaPlayer.Volume = MathHelper.Clamp(volumeSongs * songFade, 0f, 1f);
        }

        public void Update(float dt)
        {
            if (songFadePerSecond != 0f)
            {
                songFade = MathHelper.Clamp(songFade + songFadePerSecond * dt, 0f, 1f);
                if (songFadePerSecond < 0f && songFade == 0f)
                {
                    MediaPlayer.Stop();
                    songFadePerSecond = 0f;
                }
                else if (songFadePerSecond > 0f && songFade == 1f)
                {
                    songFadePerSecond = 0f;
                }
                ApplySongVolume();
            }

            // Cues that have stopped let go of their instance; a caller still holding one sees
            // it as not playing.
            for (int i = cues.Count - 1; i >= 0; i--)
            {
                SoundEffectInstance instance = cues[i].Sound.Instance;
                if (instance.State == SoundState.Stopped)
                {
                    instance.Dispose();
                    cues[i].Sound.Instance = null;
                    cues.RemoveAt(i);
                }
            }
        }
    }
}
