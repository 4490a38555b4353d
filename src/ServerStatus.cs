/*
 * Tick is called every frame from the plugin's Update and does nothing unless this is a dedicated
 * server and the next write time has passed. It builds key=value lines with one tab-separated line
 * per connected peer. The text goes to a temporary file that then replaces the old one, so a
 * reader never sees a half-written file. A failed write is logged and the next attempt is pushed
 * back by a minute.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace SecondServer
{
    /// <summary>
    /// On a dedicated server, writes a status file every five seconds: the time, the
    /// world, the player count, and per player the seconds since the last ping and the
    /// connection timeout.
    /// </summary>
    internal static class ServerStatus
    {
        /// <summary>Seconds between writes.</summary>
        private const float Interval = 5f;

        /// <summary>ZRpc.m_timeout.</summary>
        private static readonly FieldInfo Timeout = AccessTools.Field(typeof(ZRpc), "m_timeout");

        /// <summary>
        /// This is a real-time deadline. It starts at 0, so the first eligible call writes at once.
        /// </summary>
        private static float _next;
        private static string _path;

        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsDedicated() || Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + Interval;

            try
            {
                // The path is built and its folder created only once, under the BepInEx config
                // folder.
                if (_path == null)
                {
                    string dir = Path.Combine(BepInEx.Paths.ConfigPath, "2ndServer");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, "status.txt");
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("time=").Append(DateTimeOffset.UtcNow.ToUnixTimeSeconds()).Append('\n');
                sb.Append("world=").Append(ZNet.World?.m_name ?? "").Append('\n');

                System.Collections.Generic.List<ZNetPeer> peers = net.GetConnectedPeers();
                sb.Append("players=").Append(peers.Count).Append('\n');

                // m_timeout is read as a static field, so GetValue is given null. If the field is
                // missing, the timeout is written as 0.
                float timeout = Timeout != null ? (float)Timeout.GetValue(null) : 0f;
                foreach (ZNetPeer p in peers)
                {
                    float sinceLastPing = p.m_rpc != null ? p.m_rpc.GetTimeSinceLastPing() : 0f;
                    // Tabs in names become spaces because tabs separate the columns. For example,
                    // a player with 3 seconds since the last ping and a timeout of 30 gives the
                    // name, 3 and 30 split by tabs.
                    sb.Append("player=").Append((p.m_playerName ?? "?").Replace('\t', ' ')).Append('\t')
                      .Append(sinceLastPing.ToString("0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(timeout.ToString("0", CultureInfo.InvariantCulture)).Append('\n');
                }

                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                // Replace swaps the new file over the existing one. On the first write there is
                // nothing to replace, so the file is moved into place instead.
                if (File.Exists(_path)) File.Replace(tmp, _path, null);
                else File.Move(tmp, _path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Server status: could not write {_path}: {e.Message}");
                // After a failure, the next attempt waits 60 seconds, so a persistent error is
                // logged once a minute rather than every five seconds.
                _next = Time.realtimeSinceStartup + 60f;
            }
        }
    }
}
