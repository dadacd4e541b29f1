using System.Collections.Generic;
using System.IO;
using Velrovia.Audio;
using Xunit;

namespace SquareHeroes.Tests
{
    public class AudioTests
    {
        private static AudioManager MissingAssets()
        {
            // Both loaders throw FileNotFoundException for every asset, so each preload and song
            // below meets a missing file.
            return new AudioManager(a => throw new FileNotFoundException(a), a => throw new FileNotFoundException(a));
        }

        [Fact]
        public void MissingAssetsPlayAsSilence()
        {
            AudioManager audio = MissingAssets();
            audio.PreloadSoundEffect("MenuUp", "Audio\\Sfx\\MenuUp", false, 0.4f);
            audio.PreloadSoundEffect("PreGameLoop", "Audio\\Sfx\\PreGame", true);
            audio.AddMediaPlayerSong("menu", "Audio\\Songs\\MenuTrack");

            // Without the second argument no cue comes back. With true a cue is returned even for
            // a missing file, and it carries the volume given at preload (0.4).
            Assert.Null(audio.Play("MenuUp"));
            Cue cue = audio.Play("MenuUp", true);
            Assert.Equal(0.4f, cue.Sound.Volume);
            audio.Play("PreGameLoop");
            audio.StopSoundEffect("PreGameLoop");
            // A song that can't be read is no playing failure (MainMenu reports those).
            Assert.True(audio.PlaySong("menu", 0f, 0.7f));
            audio.Update(0.1f);
        }

        [Fact]
        public void UnregisteredIdsFail()
        {
            AudioManager audio = MissingAssets();
            // Ids that were never registered throw, unlike ids whose files are missing.
            Assert.Throws<KeyNotFoundException>(() => audio.Play("nothing"));
            Assert.Throws<KeyNotFoundException>(() => audio.PlaySong("nothing", 0f, 1f));
        }
    }
}
