/*
 * Stands in for Jotunn's SynchronizationManager: PlayerIsAdmin is the server's answer for this
 * peer, whose player is an admin when its id is on the server's admin list. SynchronizeChangedConfig
 * sends the server, through the routed RPC "JotunnConfigSync", every admin-only setting of the
 * loaded plug-ins whose value changed since the last sync: one "<GUID>\t<section>\t<key>\t<value>"
 * line each. The server's end, ReceiveConfig, sets each line on that plug-in's config entry.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        // Serialized value of each admin-only entry as last sent (or at the start).
        private readonly Dictionary<ConfigEntryBase, string> _sent = new Dictionary<ConfigEntryBase, string>();

        public bool PlayerIsAdmin => ZNet.instance != null && Player.m_localPlayer != null
            && ZNet.instance.m_adminList.Contains(Player.m_localPlayer.GetPlayerID());

        private static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        internal void TakeBaseline()
        {
            foreach (var (_, entry) in AdminOnlyEntries()) _sent[entry] = entry.GetSerializedValue();
        }

        private void SynchronizeChangedConfig()
        {
            var changed = AdminOnlyEntries()
                .Where(p => !_sent.TryGetValue(p.entry, out string old) || old != p.entry.GetSerializedValue()).ToList();
            if (changed.Count == 0 || ZRoutedRpc.instance == null) return;
            foreach (var (_, entry) in changed) _sent[entry] = entry.GetSerializedValue();
            string text = string.Join("\n", changed.Select(p =>
                $"{p.guid}\t{p.entry.Definition.Section}\t{p.entry.Definition.Key}\t{p.entry.GetSerializedValue()}"));
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "JotunnConfigSync", text);
        }

        internal void ReceiveConfig(long sender, string text)
        {
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                string[] f = line.Split('\t', 4);
                Chainloader.PluginInfos[f[0]].Instance.Config[new ConfigDefinition(f[1], f[2])].SetSerializedValue(f[3]);
            }
            Log.LogInfo($"Config sync: received {lines.Length} setting(s) from peer {sender}");
        }

        private static IEnumerable<(string guid, ConfigEntryBase entry)> AdminOnlyEntries() =>
            from info in Chainloader.PluginInfos.Values
            let cfg = info.Instance.Config
            from def in cfg.Keys
            let entry = cfg[def]
            where entry.Description.Tags.Any(t => t is ConfigurationManagerAttributes { IsAdminOnly: true })
            select (info.Metadata.GUID, entry);
    }
}
