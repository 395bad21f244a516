// The tests' start: the same host part as the example. The engine is reset, the Chainloader
// loads the built plug-in, the world starts and frames are stepped; reflection reaches the
// plug-in's own members.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalbeVel.Tests
{
    internal static class Host
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static string PluginDll => Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "DalbeVel.dll");

        /// <summary>Loads the plug-in alone, on a fresh engine, with no world.</summary>
        public static BaseUnityPlugin LoadPlugin()
        {
            EngineLoop.Reset();
            lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
            return Chainloader.LoadPlugins(PluginDll).Single();
        }

        /// <summary>Loads the plug-in, starts the world and steps frames until its coroutines have run.</summary>
        public static BaseUnityPlugin Start(int frames = 600)
        {
            BaseUnityPlugin plugin = LoadPlugin();
            StandInWorld.Start();
            EngineLoop.Step(frames);
            return plugin;
        }

        public static string[] Log()
        {
            lock (ManualLogSource.Lines) return ManualLogSource.Lines.ToArray();
        }

        /// <summary>What the action writes to the console (where the stand-in engine's Debug writes).</summary>
        public static string ConsoleOf(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return captured.ToString();
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(All).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public static object Field(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetField(name, All).GetValue(target is Type ? null : target);
        }

        public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
    }
}
