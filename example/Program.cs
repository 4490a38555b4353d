/*
 * The host's part, and no more: it does what the game with BepInEx does when it starts. It sets
 * BepInEx's folders under the current folder, installs the built plug-ins into the plug-ins
 * folder, creates the game's network and game objects as a dedicated server, loads every plug-in
 * through the Chainloader stand-in, then steps frames (for N frames when given a number, else until
 * stopped), so Plugin.Awake and Plugin.Update run as in the game.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Paths.SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string dll in new[] { "Jotunn.dll", "StandInPlugins.dll", "2ndServer.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(Paths.PluginPath, dll), true);

            var network = new GameObject("_NetworkRoot");
            ZNet net = network.AddComponent<ZNet>();
            net.m_dedicated = true;
            ZNet.World = new World { m_name = "Dedicated" };
            network.AddComponent<ZNetScene>();
            var main = new GameObject("_GameMain");
            main.AddComponent<ObjectDB>();
            main.AddComponent<Game>();

            Chainloader.Start();

            int frames = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue;
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.Step(0.02f);
                // a server runs in real time only when left running
                if (args.Length == 0) Thread.Sleep(20);
            }
            Console.WriteLine("Stopped after " + frames + " frames; settings in " + Path.Combine(Paths.ConfigPath, "prilelin.2ndServer.cfg"));
        }
    }
}
