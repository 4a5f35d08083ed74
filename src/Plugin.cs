/*
 * Sets up a Valheim plugin that creates its config folder, attaches a SoundtrackController and
 * applies Harmony patches, one of which skips MusicMan's StartMusic while the controller owns
 * playback. Awake sets Instance and Controller before patching because the prefix reads both, and
 * OnDestroy undoes all three steps.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Calsafen
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.evtavel.syriren";
        public const string PluginName = "SyriRen";
        public const string PluginVersion = "420.101.10";
        private Harmony _harmony;

        internal static Plugin Instance { get; private set; }
        internal static string DataRoot => Path.Combine(Paths.ConfigPath, PluginName);
        internal ConfigFile RuntimeConfig { get; private set; }
        internal SoundtrackController Controller { get; private set; }

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Directory.CreateDirectory(DataRoot);
            RuntimeConfig = new ConfigFile(Path.Combine(DataRoot, PluginGuid + ".cfg"), true);
            // Reuses a controller already on this GameObject before adding one.
            Controller = GetComponent<SoundtrackController>() ?? gameObject.AddComponent<SoundtrackController>();
            Controller.Initialize(RuntimeConfig, Logger);
            _harmony = new Harmony(PluginGuid);
            // Patching comes after Initialize, so the prefix only ever sees a prepared controller.
            _harmony.PatchAll();
            Logger.LogInfo("[SyriRen] " + PluginVersion + " ready");
        }

        private void OnDestroy()
        {
            Controller?.Shutdown();
            // Removes only patches registered under this plugin's id.
            _harmony?.UnpatchAll(PluginGuid);
            Instance = null;
        }
    }

    [HarmonyPatch]
    internal static class MusicManStartPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Patches every declared overload named StartMusic.
            return AccessTools.GetDeclaredMethods(typeof(MusicMan)).Where(method => method.Name == "StartMusic");
        }

        private static bool Prefix()
        {
            // Returning false skips the original; without plugin or controller, vanilla music
            // runs.
            return Plugin.Instance == null || Plugin.Instance.Controller == null || !Plugin.Instance.Controller.OwnsPlayback;
        }
    }

    internal sealed class TrackInfo
    {
        internal string Path;
        internal string Group;
        internal string Title;
    }
}
