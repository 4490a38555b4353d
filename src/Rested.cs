/*
 * Scales the Rested status effect in two ways through synced settings. For duration, a prefix on
 * UpdateTTL saves the base time and the per-comfort time, multiplies both, and a finalizer
 * restores them, so the multiplier never builds up across calls. For regen, after every
 * UpdateStatusEffect the active effect's health regen multiplier is recomputed from the registered
 * effect's value, so it stays a fixed product instead of growing each update.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SecondServer
{
    /// <summary>
    /// Two multipliers for Rested: how long it lasts, and how much health regen it gives.
    /// </summary>
    internal static class Rested
    {
        /// <summary>Multiplies how long Rested lasts. 1 = vanilla.</summary>
        internal static ConfigEntry<float> Duration;
        /// <summary>Multiplies Rested's health regen. 1 = vanilla x1.5 of your food regen.</summary>
        internal static ConfigEntry<float> HealthRegen;

        internal static void Bind(ConfigFile cfg)
        {
            // With the default of 2 and comfort 3, Rested lasts (8 + 2) × 2 = 20 minutes instead
            // of 10.
            Duration = Plugin.Synced(cfg, "Food and rest", "Rested duration modifier", 2f,
                "Multiplies how long Rested lasts (vanilla 8 min + 1 min per comfort level above 1). " +
                "1 = vanilla. Applies the next time Rested starts or is refreshed.",
                new AcceptableValueRange<float>(0.25f, 5f));

            HealthRegen = Plugin.Synced(cfg, "Food and rest", "Rested health regen modifier", 2f,
                "Multiplies Rested's health regen (vanilla x1.5 of your food regen; 2 makes it x3, " +
                "so food heals three times as much every 10 s, also in a fight). 1 = vanilla.",
                new AcceptableValueRange<float>(0.25f, 5f));
        }

        /// <summary>
        /// Scales the base TTL and the TTL per comfort level while the TTL is computed.
        ///
        /// Restored in a finalizer, not a postfix, so the values are put back even if
        /// anything throws underneath.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
        private static class DurationPatch
        {
            private static void Prefix(SE_Rested __instance, out Vector2 __state)
            {
                // The originals are kept in the state for the finalizer. Multiplying in place
                // without restoring would compound on every refresh, giving 2, 4, 8 times the
                // base.
                __state = new Vector2(__instance.m_baseTTL, __instance.m_TTLPerComfortLevel);

                float modifier = Duration.Value;
                __instance.m_baseTTL *= modifier;
                __instance.m_TTLPerComfortLevel *= modifier;
            }

            private static void Finalizer(SE_Rested __instance, Vector2 __state)
            {
                __instance.m_baseTTL = __state.x;
                __instance.m_TTLPerComfortLevel = __state.y;
            }
        }

        /// <summary>
        /// Sets the active Rested effect's health regen multiplier to the registered
        /// Rested effect's multiplier times the configured modifier.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateStatusEffect))]
        private static class RegenPatch
        {
            private static void Postfix(SE_Rested __instance)
            {
                // ObjectDB holds the registered Rested effect. When there is no database yet, the
                // result is null and the multiplier is left as it is.
                StatusEffect registered = ObjectDB.instance
                    ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested)
                    : null;
                // The reference check skips the case where the registered effect is itself being
                // updated. Multiplying it would feed the product back into its own base and grow
                // it on every update.
                if (registered is SE_Stats registeredStats && !ReferenceEquals(registered, __instance))
                    __instance.m_healthRegenMultiplier
                        = registeredStats.m_healthRegenMultiplier * HealthRegen.Value;
            }
        }
    }
}
