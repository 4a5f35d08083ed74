using System;
using System.IO;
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
        }
    }
}
