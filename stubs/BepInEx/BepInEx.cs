// Stand-in of BepInEx, the game's plug-in loader: the plug-in base class, its attribute, its log,
// and the Chainloader that loads a plug-in DLL into the stand-in engine. Written from the
// plug-in's calls; only what it and the example's host part use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PendingInfo ?? new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    // The plug-in names this namespace in its using lines and takes nothing from it.
    internal static class NamespaceMarker { }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public class ManualLogSource
    {
        /// <summary>Every line written by any source, in order, for the host to read back.</summary>
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static PluginInfo PendingInfo;

        /// <summary>Every plug-in loaded, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The one host object that every plug-in component lives on.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads a plug-in DLL and adds each [BepInPlugin] class in it as a component of the host
        /// object, so that the engine calls its Awake.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) continue;
                PendingInfo = new PluginInfo { Location = assembly.Location };
                try
                {
                    BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    PluginInfos[metadata.GUID] = plugin.Info;
                    loaded.Add(plugin);
                }
                finally
                {
                    PendingInfo = null;
                }
            }
            return loaded;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>BepInEx ships HarmonyX, whose UnpatchSelf the plug-in calls; Lib.Harmony names it UnpatchAll(Id).</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
