// The example host: does the loader's and the game's part, on the stand-ins in stubs/, and no more.
// Its argument is the game folder (default: the working folder); what it prints is the plug-in's log, then the
// labels on screen after the last frame.
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Calsafen.Example
{
    public static class Program
    {
        /// <summary>The game's part: the menu scene with its music and start menu; then the loader's: Plugin on a new object.</summary>
        public static GameObject Load(string gameFolder)
        {
            Paths.GameRootPath = Path.GetFullPath(gameFolder);
            SceneManager.LoadScene("start");
            new GameObject("_GameMain").AddComponent<FejdStartup>();
            new GameObject("_MusicMan").AddComponent<MusicMan>().StartMusic("menu");
            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<Plugin>();
            return loader;
        }

        public static void Main(string[] args)
        {
            var loader = Load(args.Length > 0 ? args[0] : ".");
            for (int frame = 0; frame < 100; frame++) { Engine.Frame(); }
            Console.WriteLine("The screen after the last frame (" + Screen.width + "x" + Screen.height + "):");
            var labels = Engine.Labels;
            for (int i = 0; i < labels.Count; i++)
            {
                var rect = labels[i].Value;
                // Each text is drawn twice, its shadow first and lower right: print it once.
                if (i + 1 < labels.Count && labels[i + 1].Key == labels[i].Key && labels[i + 1].Value.y < rect.y) { continue; }
                Console.WriteLine("  \"" + labels[i].Key + "\" at x=" + rect.x + " y=" + rect.y + " w=" + rect.width + " h=" + rect.height);
            }
            UnityEngine.Object.Destroy(loader);
        }
    }
}
