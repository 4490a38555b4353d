/*
 * Stands in for the Jotunn library, a plug-in DLL: its Main plug-in (which takes the sync baseline
 * once all plug-ins are loaded, and registers the server's end of the sync when the network starts)
 * and the Jotunn.Utils attributes for plug-ins and their settings; IsAdminOnly marks a setting that
 * only an admin changes and the server sends to everybody.
 */
using System;
using BepInEx;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private ZRoutedRpc _network;

        // The first frame comes after the Chainloader has created every plug-in.
        private void Start() => SynchronizationManager.Instance.TakeBaseline();

        // When the network starts (again), the server's end of the config sync is registered on it.
        private void Update()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _network) return;
            _network = ZRoutedRpc.instance;
            _network.Register<string>("JotunnConfigSync", SynchronizationManager.Instance.ReceiveConfig);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 2 }

    public enum VersionStrictness { Minor = 3 }

    public enum AdminOnlyStrictness { Always = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { }
    }

    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
