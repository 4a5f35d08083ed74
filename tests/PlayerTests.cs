/*
 * Loads the plug-in into a fresh game folder and checks its settings file, track discovery, format
 * detection by the file's leading bytes, and its hold on the game's music. Each test writes files
 * or config under the game folder, calls Load, and then checks the log text, the player's
 * AudioSource and the game's music source.
 */
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

namespace Calsafen.Tests
{
    public sealed class PlayerTests : PluginTest
    {
        [Fact]
        public void LoadWritesEverySettingAndALaterLoadUsesEditedValues()
        {
            // The track goes in the default music folder, which is also where the config file is
            // written.
            AddTrack("BepInEx/config/SyriRen/a.ogg", "tone.ogg");
            Load();
            var settings = File.ReadAllText(ConfigPath);
            foreach (var line in new[] { "Enabled = true", "ShowInMainMenu = true", "ShowInGame = true", "MusicRoot = " + Music, "RecursiveSearch = true",
                "SupportedExtensions = .mp3,.ogg", "ShowTrackName = true", "DefaultVolume = 0.8", "AutoPlay = false", "PanelOffsetX = 0", "PanelOffsetY = 0" })
            {
                // Carriage returns are removed so the check passes with either line ending.
                Assert.Contains(line + "\n", settings.Replace("\r", ""));
            }
            Assert.Contains("[SyriRen] 420.101.10 ready", Log);
            // The base constructor sets the game MusicVolume to 1, so the volume is the
            // DefaultVolume of 0.8 unchanged.
            Assert.Equal(0.8f, Player.volume);

            Unload();
            // The file is edited while unloaded, so the next Load must read 0.3 rather than
            // overwrite it.
            File.WriteAllText(ConfigPath, settings.Replace("DefaultVolume = 0.8", "DefaultVolume = 0.3"));
            Load();
            Assert.Equal(0.3f, Player.volume);
        }

        [Fact]
        public void LibraryListsSupportedFilesUnderMusicRoot()
        {
            AddTrack("BepInEx/config/SyriRen/Rock/Live/a.mp3", "tone.mp3");
            AddTrack("BepInEx/config/SyriRen/b.OGG", "tone.ogg");
            AddFile("BepInEx/config/SyriRen/notes.txt", Encoding.UTF8.GetBytes("not music"));
            Load();
            // The nested mp3 and the upper-case ".OGG" both count; the .txt file does not, giving
            // 2.
            Assert.Contains("Discovered 2 track(s) under " + Music, Log);
        }

        [Theory]
        [InlineData("music", "true", "music", 2)]
        [InlineData("{game}/music", "false", "music", 1)]
        [InlineData("BepInEx/music", "true", "BepInEx/music", 1)]
        public void MusicRootResolvesAgainstTheGameOrBepInExFolder(string musicRoot, string recursive, string expectedRoot, int expectedTracks)
        {
            AddTrack("music/a.ogg", "tone.ogg");
            AddTrack("music/sub/b.ogg", "tone.ogg");
            AddTrack("BepInEx/music/c.ogg", "tone.ogg");
            WriteConfig("[Library]\nMusicRoot = " + musicRoot.Replace("{game}", Game) + "\nRecursiveSearch = " + recursive + "\n");
            Load();
            // Relative roots resolve under the game folder. "music" searched recursively finds a
            // and sub/b, 2 tracks; the absolute path without recursion finds only a;
            // "BepInEx/music" finds only c.
            Assert.Contains("Discovered " + expectedTracks + " track(s) under " + Path.Combine(Game, expectedRoot) + "\n", Log);
        }

        [Fact]
        public void MissingMusicRootLeavesTheLibraryEmpty()
        {
            WriteConfig("[Library]\nMusicRoot = nowhere\n");
            Load();
            Assert.Contains("Music root does not exist: " + Path.Combine(Game, "nowhere"), Log);
            Assert.DoesNotContain("Loading track", Log);
            // When nothing is found, no track loads and the game's music keeps playing.
            Assert.True(GameMusic.isPlaying);
        }

        [Fact]
        public void LoadPlaysATrackRoutedToTheGameMusicAtSliderTimesMusicVolume()
        {
            AddTrack("BepInEx/config/SyriRen/a.ogg", "tone.ogg");
            AddTrack("BepInEx/config/SyriRen/b.mp3", "tone.mp3");
            PlatformPrefs.SetFloat("MusicVolume", 0.5f);
            Load();
            Assert.Contains("Load succeeded", Log);
            Assert.True(Player.isPlaying);
            // DefaultVolume 0.8 × MusicVolume 0.5 = 0.4.
            Assert.Equal(0.4f, Player.volume, 5);
            Assert.Same(GameMusic.outputAudioMixerGroup, Player.outputAudioMixerGroup);
        }

        [Theory]
        [InlineData("OggS", "Extension mismatch", "Load succeeded; track='x'; path='{path}'; extension='.mp3'; detected='Ogg Vorbis'")]
        [InlineData("ID3", "Loading track='x'", "Load failed; track='x'; path='{path}'; extension='.mp3'; detected='MP3'; error='Decoder returned no AudioClip'")]
        [InlineData("\0\0\0\u0018ftypM4A ", "Discovered 1 track(s)", "Load rejected; track='x'; path='{path}'; extension='.mp3'; detected='ISO-BMFF/MP4/M4A'")]
        [InlineData("RIFF", "Discovered 1 track(s)", "Load rejected; track='x'; path='{path}'; extension='.mp3'; detected='unknown'")]
        public void TheFilesFirstBytesDecideItsFormat(string start, string logged, string outcome)
        {
            var path = Path.Combine(Music, "x.mp3");
            // Only the OggS case gets a real audio file. The other cases get the marker bytes
            // followed by text that is not an audio frame.
            if (start == "OggS") { AddTrack(path, "tone.ogg"); } else { AddFile(path, Encoding.ASCII.GetBytes(start + "0000 not an audio frame")); }
            Load();
            Assert.Contains(logged, Log);
            Assert.Contains(outcome.Replace("{path}", path), Log);
            // Playback starts only when the Ogg data decodes, even though its ".mp3" extension
            // does not match.
            Assert.Equal(start == "OggS", Player.isPlaying);
        }

        [Fact]
        public void PlayerTakesOverTheGameMusicUntilItLetsGo()
        {
            AddTrack("BepInEx/config/SyriRen/a.ogg", "tone.ogg");
            Load();
            var player = Player;
            Assert.False(GameMusic.isPlaying);
            MusicMan.instance.StartMusic("battle");
            Engine.Frame();
            // While the plug-in holds the music, the game's switch to "battle" does not happen and
            // its source stays stopped.
            Assert.Equal("menu", GameMusic.clip.name);
            Assert.False(GameMusic.isPlaying);

            // Destroying the loader stops the player, starts the game's music again, and lets the
            // next switch go through.
            UnityEngine.Object.Destroy(Loader);
            Assert.False(player.isPlaying);
            Assert.True(GameMusic.isPlaying);
            MusicMan.instance.StartMusic("battle");
            Assert.Equal("battle", GameMusic.clip.name);
        }
    }
}
