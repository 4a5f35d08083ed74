// Small working replacement for the BepInEx loader's API that the plug-in calls: the plug-in base class and
// its attributes, the loader's folders, a logger that writes to the console and BepInEx/LogOutput.log, and
// the .cfg settings file.
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }

        public string ProcessName { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info == null ? GetType().Name : info.Name);
        }

        protected ManualLogSource Logger { get; private set; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the host sets it.</summary>
        public static string GameRootPath { get; set; }

        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }

        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; private set; }

        public void LogInfo(object data) { Log("Info", data); }

        public void LogWarning(object data) { Log("Warning", data); }

        /// <summary>Each line goes to the console and to BepInEx/LogOutput.log, so a run can be read afterwards.</summary>
        private void Log(string level, object data)
        {
            var line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}
