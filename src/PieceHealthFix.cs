/*
 * Building pieces on a world with a world level above zero can wake with no replicated health.
 * When that happens, the owner writes the prefab's full health into the ZDO, and every peer draws
 * the piece at full health right away. The private health percentage is set through a field
 * reference, and the redraw goes through a delegate to the private visual update.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SecondServer
{
    /// <summary>
    /// Pieces that were not placed by a player can reach a client before any health has
    /// been written for them. The client then reads no health and the piece is drawn as
    /// damaged.
    ///
    /// On a world with a world level, when the replicated health is absent the owner
    /// writes the prefab's health, and the piece is drawn at 100%.
    /// </summary>
    internal static class PieceHealthFix
    {
        private static readonly AccessTools.FieldRef<WearNTear, float> HealthPercentage =
            AccessTools.FieldRefAccess<WearNTear, float>("m_healthPercentage");

        private static readonly Action<WearNTear, bool> UpdateVisual =
            AccessTools.MethodDelegate<Action<WearNTear, bool>>(
                AccessTools.Method(typeof(WearNTear), "UpdateVisual", new[] { typeof(bool) }));

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix(WearNTear __instance)
            {
                if (Game.m_worldLevel <= 0) return;

                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // The default of -1 means no health has ever been written. Any stored value, even
                // 0, leaves the piece untouched.
                if (zdo == null || zdo.GetFloat(ZDOVars.s_health, -1f) >= 0f) return;

                // Only the owner writes the ZDO. Non-owners still set the local percentage and
                // redraw, so they also show the piece at full health.
                if (nview.IsOwner()) zdo.Set(ZDOVars.s_health, __instance.m_health);

                HealthPercentage(__instance) = 1f;
                UpdateVisual(__instance, false);
            }
        }
    }
}
