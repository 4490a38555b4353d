/*
 * Stands in for Jotunn's SynchronizationManager: PlayerIsAdmin holds what the server answered for
 * this player (false until then), and SynchronizeChangedConfig sends the server, through the routed
 * RPC "JotunnConfigSync", every admin-only setting of the loaded plug-ins whose value changed since
 * the last sync: one "<GUID>\t<section>\t<key>\t<value>" line each.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Utils;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        // Serialized value of each admin-only entry as last sent (or at the start).
        private readonly Dictionary<ConfigEntryBase, string> _sent = new Dictionary<ConfigEntryBase, string>();

        public bool PlayerIsAdmin { get; private set; }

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

        private static IEnumerable<(string guid, ConfigEntryBase entry)> AdminOnlyEntries() =>
            from info in Chainloader.PluginInfos.Values
            let cfg = info.Instance.Config
            from def in cfg.Keys
            let entry = cfg[def]
            where entry.Description.Tags.Any(t => t is ConfigurationManagerAttributes { IsAdminOnly: true })
            select (info.Metadata.GUID, entry);
    }
}
