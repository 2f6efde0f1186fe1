// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): plug-in base, attributes, loader, logging.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(string location) { Location = location; }
        public string Location { get; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Everything is ready before Awake, as the loader gives it: the info the chainloader recorded, else one read from the attribute.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) && info.Instance == null ? info : new PluginInfo(GetType().Assembly.Location);
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, meta.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        static GameObject manager;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config"); // host: folder of the .cfg files

        static Chainloader() { AddLibraries(); StandInLoop.Resetting += () => { PluginInfos.Clear(); AddLibraries(); }; }

        // The mod libraries are stand-ins inside this assembly, so they count as loaded plug-ins.
        static void AddLibraries()
        {
            // These GUIDs count as loaded with no DLL behind them, so dependencies on them always
            // pass; BepInEx lists only plug-ins it has found and loaded.
            string stubs = typeof(Chainloader).Assembly.Location;
            PluginInfos["com.rune580.riskofoptions"] = new PluginInfo(stubs);
            PluginInfos["com.bepis.r2api"] = new PluginInfo(stubs);
        }

        // host: loads the [BepInPlugin] class of the DLL at path as the loader does; null when it cannot load.
        public static PluginInfo LoadPlugin(string path)
        {
            path = Path.GetFullPath(path);
            string name = AssemblyName.GetAssemblyName(path).Name;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            if (type == null) { Log.LogError("No plug-in class in " + path); return null; }
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Where(g => !PluginInfos.ContainsKey(g)).ToArray();
            if (missing.Length > 0) { Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}"); return null; }
            if (!manager) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            var info = PluginInfos[meta.GUID] = new PluginInfo(path);
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            manager.AddComponent(type);
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Messages go straight to standard output; in BepInEx a log source raises an event, and
        /// the registered listeners, such as the console and the disk log, write it out.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level}] {SourceName}: {data}");
    }
}
