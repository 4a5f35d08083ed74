// The example host: does the loader's and the game's part, on the stand-ins in stubs/, and no more.
// Its argument is the game folder (default: the working folder); what it prints is the plug-in's log.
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
            Object.Destroy(loader);
        }
    }
}
