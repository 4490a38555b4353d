/*
 * The set-up every test shares: the plug-in is loaded once, by the Chainloader stand-in, from a
 * fresh temporary BepInEx folder with every stand-in plug-in beside it, after an old-style config
 * was written there (the settings migration's input), with the game's network and game objects up.
 * Tests run one at a time; a HostTest makes its own game objects and settings and puts them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecondServer.Tests
{
    internal static class Host
    {
        internal static readonly BaseUnityPlugin Plugin;

        static Host()
        {
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "2ndServer-" + Guid.NewGuid().ToString("N"), "BepInEx"));
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "prilelin.2ndServer.cfg"),
                "[Rested]\nDuration modifier = 3\n\n[Shields]\nWorld-level block bonus = 10\n\n" +
                "[Starting gear]\nStarting gear at world level = true\n");
            foreach (string dll in new[] { "Jotunn.dll", "StandInPlugins.dll", "2ndServer.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(Paths.PluginPath, dll));
            var network = new GameObject("_NetworkRoot");
            network.AddComponent<ZNet>();
            network.AddComponent<ZNetScene>();
            var main = new GameObject("_GameMain");
            main.AddComponent<ObjectDB>();
            main.AddComponent<Game>();
            Chainloader.Start();
            Plugin = Chainloader.PluginInfos["prilelin.2ndServer"].Instance;
            EngineLoop.Step();
        }

        internal static ConfigEntryBase Entry(string section, string key) =>
            Plugin.Config[new ConfigDefinition(section, key)];

        internal static void Frames(int n, float dt = 0.02f)
        {
            for (int i = 0; i < n; i++) EngineLoop.Step(dt);
        }
    }

    public abstract class HostTest : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<Action> _undo = new List<Action>();

        protected HostTest() => _ = Host.Plugin;

        protected static ConfigFile Config => Host.Plugin.Config;

        /// <summary>A game object of the test's, destroyed after it.</summary>
        protected GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            _made.Add(go);
            return go;
        }

        protected T Make<T>(string name = null) where T : Component => Make(name ?? typeof(T).Name, typeof(T)).GetComponent<T>();

        /// <summary>A setting of the plug-in (or of another plug-in's config) for the test's length.</summary>
        protected void Set(string section, string key, object value, ConfigFile cfg = null)
        {
            ConfigEntryBase entry = (cfg ?? Config)[new ConfigDefinition(section, key)];
            object old = entry.BoxedValue;
            entry.BoxedValue = value;
            _undo.Add(() => entry.BoxedValue = old);
        }

        /// <summary>Runs undo after the test, in reverse order.</summary>
        protected void Later(Action undo) => _undo.Add(undo);

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            foreach (var go in _made) UnityEngine.Object.Destroy(go);
            Player.m_localPlayer = null;
        }
    }
}
