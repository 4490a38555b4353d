/*
 * Rewrites the worldLevel argument of ItemData.GetDamage in a prefix, but only for the local
 * player's unarmed weapon. GetDamage then works out the fists' bonus from that level.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SecondServer
{
    // Bare fists get the world-level damage bonus crafted weapons get, scaled by a multiplier.
    // Only the local player's unarmed weapon is touched, and nothing changes at world level 0.
    internal static class Fists
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Multiplier;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = Plugin.Synced(cfg, "Combat", "World-level fists", true,
                "Fists get the same world-level damage bonus as crafted weapons (+120 per world level), so they stay useful in New Game+. No effect at world level 0.");
            Multiplier = Plugin.Synced(cfg, "Combat", "Fists bonus multiplier", 1f,
                "Scales the fists' world-level bonus: 1 = the same as crafted weapons, 0.5 = half, 2 = double.", new AcceptableValueRange<float>(0f, 5f));
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) })]
        private static class GetDamagePatch
        {
            // The argument is replaced, not added to. Example: world level 2 with multiplier 0.5
            // makes GetDamage run as at level 1, and multiplier 0 gives level 0, so no bonus.
            private static void Prefix(ItemDrop.ItemData __instance, ref float worldLevel)
            {
                if (!Enabled.Value || Game.m_worldLevel <= 0 || !IsLocalUnarmed(__instance)) return;
                worldLevel = Game.m_worldLevel * Multiplier.Value;
            }
        }

        private static bool IsLocalUnarmed(ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            // Compared by reference with the local player's unarmed item data, so every other
            // item, and other players' fists, keep the world level they were called with.
            return player != null && player.m_unarmedWeapon != null && item == player.m_unarmedWeapon.m_itemData;
        }
    }
}
