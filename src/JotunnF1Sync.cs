/*
 * Makes SeneaL UI's mods view push changed synced settings when it closes, by calling Jötunn's
 * SynchronizationManager.SynchronizeChangedConfig through reflection. Prepare patches only when
 * SeneaL UI is loaded and both the sync method and SetOpen(bool) resolve. The prefix passes
 * whether the call is a close to the postfix through __state.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;

namespace SecondServer
{
    // Closing SeneaL UI's mod settings view sends changed synced settings to the server when the
    // player is an admin, so changes made there reach everybody.
    internal static class JotunnF1Sync
    {
        /// <summary>
        /// Looked up once. If it isn't found, Prepare skips the patch.
        /// </summary>
        private static readonly MethodInfo Synchronize = AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");

        [HarmonyPatch]
        private static class ModsViewClosePatch
        {
            private static bool Prepare()
            {
                return Chainloader.PluginInfos.ContainsKey(SeneaL.Guid) && Synchronize != null && TargetMethod() != null;
            }

            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Hud.ModsView"), "SetOpen", new[] { typeof(bool) });
            }

            // only a close counts
            private static void Prefix(bool on, out bool __state)
            {
                __state = !on;
            }

            private static void Postfix(bool __state)
            {
                // Needs a running ZNet (Unity's implicit bool check) and admin status.
                if (!__state || !ZNet.instance || !SynchronizationManager.Instance.PlayerIsAdmin) return;
                try
                {
                    Synchronize.Invoke(SynchronizationManager.Instance, null);
                }
                catch (Exception e)
                {
                    // Reflection wraps thrown exceptions in TargetInvocationException, so the
                    // inner message is logged when there is one.
                    Plugin.Log.LogWarning("F1 settings: couldn't send admin settings to the server (" + (e.InnerException ?? e).Message + ")");
                }
            }
        }
    }
}
