using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Calsafen.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calsafen.Tests
{
    /// <summary>
    /// Each test gets a game folder of its own and loads Plugin into it as the example does. The plug-in and the
    /// stand-ins keep static state, so tests run one at a time.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly string Game = Path.Combine(Path.GetTempPath(), "syriren-" + Guid.NewGuid().ToString("N"));
        protected GameObject Loader;

        protected PluginTest() { PlatformPrefs.SetFloat("MusicVolume", 1f); }

        protected string Music { get { return Path.Combine(Game, "BepInEx", "config", "SyriRen"); } }
        protected string ConfigPath { get { return Path.Combine(Music, "com.evtavel.syriren.cfg"); } }
        protected string Log { get { return File.ReadAllText(Path.Combine(Game, "BepInEx", "LogOutput.log")); } }
        protected int LogCount(string text) { return Regex.Matches(Log, Regex.Escape(text)).Count; }
        protected AudioSource Player { get { return Loader.GetComponent<AudioSource>(); } }
        protected AudioSource GameMusic { get { return MusicMan.instance.m_musicSource; } }

        /// <summary>Copies a file from tests/data to a path under the game folder.</summary>
        protected void AddTrack(string path, string dataFile) { AddFile(path, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", dataFile))); }

        protected void AddFile(string path, byte[] bytes)
        {
            path = Path.Combine(Game, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        protected void WriteConfig(string text) { AddFile(ConfigPath, System.Text.Encoding.UTF8.GetBytes(text)); }

        /// <summary>Loads as the example does, and runs the first frame.</summary>
        protected void Load()
        {
            Loader = Program.Load(Game);
            Engine.Frame();
        }

        protected bool Shows(string text) { return Engine.Labels.Any(label => label.Key == text); }

        /// <summary>The screen rect of the text drawn last in the latest repaint.</summary>
        protected Rect Label(string text)
        {
            Assert.True(Shows(text), "Not on screen: " + text);
            return Engine.Labels.Last(label => label.Key == text).Value;
        }

        protected static Event Mouse(EventType type, float x, float y) { return new Event { type = type, mousePosition = new Vector2(x, y) }; }

        /// <summary>A left click at the middle of the text, then a frame for what it started.</summary>
        protected void Click(string text)
        {
            var rect = Label(text);
            Engine.Frame(Mouse(EventType.MouseDown, rect.x + rect.width / 2, rect.y + rect.height / 2));
            Engine.Frame();
        }

        protected void Unload()
        {
            UnityEngine.Object.Destroy(Loader);
            UnityEngine.Object.Destroy(MusicMan.instance.gameObject);
            UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
        }

        public void Dispose()
        {
            Unload();
            Directory.Delete(Game, true);
            Screen.width = 1920;
            Screen.height = 1080;
            Input.HeldKeys.Clear();
        }
    }
}
