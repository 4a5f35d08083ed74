/*
 * Drives the on-screen bar through clicks, scrolls and drags, and checks what it draws and plays.
 * Each test stocks the music folder, calls Load, then feeds mouse events frame by frame and reads
 * back the drawn labels, the player's AudioSource and the game's music source. The assertions
 * cover track stepping, pausing and handing music back to the game, repeat, the volume slider, the
 * grouped library list, layout scaling, when the bar is visible, and saved drag offsets.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Calsafen.Tests
{
    public sealed class BarTests : PluginTest
    {
        private void AddTracks(params string[] titles)
        {
            foreach (var title in titles) { AddTrack(Path.Combine(Music, title + ".ogg"), "tone.ogg"); }
        }

        [Fact]
        public void StepButtonsWrapAtBothEnds()
        {
            var titles = new[] { "a", "b", "c" };
            AddTracks(titles);
            Load();
            // The start track is whichever title the bar shows after Load, so the wrap check does
            // not depend on which track plays first.
            int current = Array.FindIndex(titles, Shows);
            foreach (var step in new[] { 1, 1, 1, -1, -1, -1 })
            {
                Click(step > 0 ? ">|" : "|<");
                // Adding titles.Length keeps the index non-negative, because C# % of a negative
                // number is negative: from 0 with step -1, (0 - 1 + 3) % 3 = 2. From 2 with step
                // 1, (2 + 1 + 3) % 3 = 0.
                current = (current + step + titles.Length) % titles.Length;
                Assert.True(Shows(titles[current]));
            }
        }

        [Fact]
        public void PlayButtonPausesAndResumesAndXHandsTheMusicBack()
        {
            AddTracks("a");
            Load();
            // Pausing flips the button to ">" and the game's own music plays again.
            Click("II");
            Assert.True(Shows(">"));
            Assert.True(GameMusic.isPlaying);
            Click(">");
            Assert.True(Player.isPlaying);
            Assert.False(GameMusic.isPlaying);

            // The source is kept before X is clicked so it can still be checked after the bar has
            // gone.
            var player = Player;
            Click("X");
            Assert.False(player.isPlaying);
            Assert.True(GameMusic.isPlaying);
            Assert.Empty(Engine.Labels);
        }

        [Fact]
        public void RepeatButtonStartsTheNextTrackWhenOneEnds()
        {
            AddTracks("a", "b");
            Load();
            var next = Shows("a") ? "b" : "a";
            Click("R");
            // The loop stops as soon as the other track appears, with 20 frames as the upper
            // limit.
            for (int frame = 0; frame < 20 && !Shows(next); frame++) { Engine.Frame(); }
            Assert.True(Shows(next));
            Assert.True(Player.isPlaying);

            // A second R turns repeat off: after 20 more frames the same track is still shown and
            // the button reads ">".
            Click("R");
            for (int frame = 0; frame < 20; frame++) { Engine.Frame(); }
            Assert.True(Shows(next));
            Assert.True(Shows(">"));
        }

        [Fact]
        public void RepeatSkipsTracksThatAreNotMusicOrAreGone()
        {
            AddTracks("a", "c", "d");
            AddFile(Path.Combine(Music, "b.mp3"), System.Text.Encoding.ASCII.GetBytes("RIFF0000 not an audio frame"));
            Load();
            // c is deleted after discovery, so the library still lists it but its file is gone.
            File.Delete(Path.Combine(Music, "c.ogg"));
            Click("LIB");
            Click("a");
            // The count is taken first so that any rejection logged earlier does not affect the
            // check; after the click it must rise by exactly one as repeat passes b and c on its
            // way to d.
            int rejected = LogCount("Load rejected; track='b'");
            Click("R");
            for (int frame = 0; frame < 20 && !Shows("d"); frame++) { Engine.Frame(); }
            Assert.True(Shows("d"));
            Assert.True(Player.isPlaying);
            Assert.Equal(rejected + 1, LogCount("Load rejected; track='b'"));
        }

        [Fact]
        public void SliderSetsTheVolumeAndMinimiseKeepsOnlyTheLabel()
        {
            AddTracks("a");
            PlatformPrefs.SetFloat("MusicVolume", 0.5f);
            Load();
            var repeat = Label("R");
            // The press lands a quarter of the way along a 62-unit slider that starts 30 units
            // right of R. With the game MusicVolume at 0.5, the expected volume is 0.25 × 0.5 =
            // 0.125.
            Engine.Frame(Mouse(EventType.MouseDown, repeat.x + 30f + 62f * 0.25f, repeat.y + 12f));
            Engine.Frame();
            Assert.Equal(0.125f, Player.volume, 3);

            // Minimised, the bar keeps only the track label and "+".
            Click("-");
            Assert.True(Shows("a") && Shows("+"));
            Assert.False(Shows("LIB"));
            Click("+");
            Assert.True(Shows("LIB"));
        }

        [Fact]
        public void LibraryListsTracksUnderTheirGroupsAndPlaysTheOneClicked()
        {
            AddTrack(Path.Combine(Music, "Rock", "Live", "Song.ogg"), "tone.ogg");
            AddTracks("t0", "t1", "t2", "t3", "t4", "t5", "t6", "[Boss] Eikthyr");
            Load();
            Click("LIB");
            // The subfolder track sits under a "Rock/Live" heading and root tracks under "OTHER".
            // The "[Boss]" title goes under "BOSS", which is below the visible list until the
            // wheel scroll.
            Assert.True(Shows("Rock/Live") && Shows("Song") && Shows("OTHER") && Shows("t0"));
            Assert.False(Shows("BOSS"));
            var lib = Label("LIB");
            Engine.Frame(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, 400f), mousePosition = new Vector2(lib.x, lib.yMax + 100f) });
            Assert.True(Shows("BOSS"));

            int loads = LogCount("Load succeeded; track='[Boss] Eikthyr'");
            Click("[Boss] Eikthyr");
            Assert.Equal(loads + 1, LogCount("Load succeeded; track='[Boss] Eikthyr'"));
            // After the pick, BOSS is gone and OTHER stays hidden after two LIB clicks, so the
            // pick closed the list.
            Assert.False(Shows("BOSS"));
            Click("LIB");
            Click("LIB");
            Assert.False(Shows("OTHER"));
        }

        [Fact]
        public void LibraryScrollsToTheLastTrackWhenAGroupComesBack()
        {
            AddTracks("a", "c", "e");
            AddTrack(Path.Combine(Music, "b", "x.ogg"), "tone.ogg");
            AddTrack(Path.Combine(Music, "d", "y.ogg"), "tone.ogg");
            Load();
            Click("LIB");
            var lib = Label("LIB");
            // The scroll of 400 goes past the end of the list. e, the last root track, must still
            // be reachable and load when clicked.
            Engine.Frame(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, 400f), mousePosition = new Vector2(lib.x, lib.yMax + 100f) });
            int loads = LogCount("Load succeeded; track='e'");
            Click("e");
            Assert.Equal(loads + 1, LogCount("Load succeeded; track='e'"));
        }

        [Fact]
        public void BarSitsCentredAtTheTopOfTheScaledLayout()
        {
            AddTracks("a");
            Load();
            // At 1920×1080 the X button is at x 1150, y 8. At 3840×2160 every value doubles.
            Assert.Equal(new Rect(1150f, 8f, 25f, 24f), Label("X"));
            Screen.width = 3840;
            Screen.height = 2160;
            Engine.Frame();
            Assert.Equal(new Rect(2300f, 16f, 50f, 48f), Label("X"));
        }

        [Theory]
        [InlineData("start", true, false, false, true)]
        [InlineData("start", true, true, true, false)]
        [InlineData("main", false, true, false, true)]
        [InlineData("main", true, false, false, false)]
        public void BarShowsInTheMenuOrTheWorldAsSet(string scene, bool showInMainMenu, bool showInGame, bool panelOpen, bool shown)
        {
            // The bool values are written as "True" or "False" into the config. Rows: in the menu
            // scene the bar shows unless the settings popup is open; in the world scene it follows
            // ShowInGame.
            WriteConfig("[General]\nShowInMainMenu = " + showInMainMenu + "\nShowInGame = " + showInGame + "\n");
            Load();
            SceneManager.LoadScene(scene);
            FejdStartup.instance.m_settingsPopup.SetActive(panelOpen);
            Engine.Frame();
            Assert.Equal(shown, Shows("X"));
        }

        [Theory]
        [InlineData("Calsafen Soundtrack - Dawn over the long fjord", true, "Dawn over the long …")]
        [InlineData(null, true, "Stopped")]
        [InlineData("a", false, "")]
        public void LabelShowsTheTrackTitle(string title, bool showTrackName, string label)
        {
            if (title != null) { AddTracks(title); }
            WriteConfig("[Player]\nShowTrackName = " + showTrackName + "\n");
            Load();
            // Labels[0] is the first thing drawn, the track label. The expected text keeps only
            // the part after " - " and cuts it with an ellipsis; with no track it reads "Stopped",
            // and with ShowTrackName off it is empty.
            Assert.Equal(label, Engine.Labels[0].Key);
        }

        [Fact]
        public void CtrlDragMovesTheBarOnScreenAndSavesItsOffset()
        {
            AddTracks("a");
            Load();
            Input.HeldKeys.Add(KeyCode.LeftControl);
            // A Ctrl-held drag from (800, 20) to (900, 70) saves the change, 100 by 50, as the
            // offset.
            Engine.Frame(Mouse(EventType.MouseDown, 800f, 20f), Mouse(EventType.MouseDrag, 900f, 70f), Mouse(EventType.MouseUp, 900f, 70f));
            Assert.Contains("PanelOffsetX = 100\n", File.ReadAllText(ConfigPath));
            Assert.Contains("PanelOffsetY = 50\n", File.ReadAllText(ConfigPath));
            // A drag far off screen leaves X at y 1054. With its height of 24 it ends at 1078,
            // inside the 1080-high screen.
            Engine.Frame(Mouse(EventType.MouseDown, 900f, 70f), Mouse(EventType.MouseDrag, -5000f, 5000f), Mouse(EventType.MouseUp, -5000f, 5000f));
            Assert.Equal(new Rect(410f, 1054f, 25f, 24f), Label("X"));

            Input.HeldKeys.Clear();
            // The second Load reads the saved offset, so the clamped position survives a reload.
            Unload();
            Load();
            Assert.Equal(new Rect(410f, 1054f, 25f, 24f), Label("X"));
        }
    }
}
