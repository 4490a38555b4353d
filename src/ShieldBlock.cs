/*
 * Raises the base block power of shields whose timed block bonus is at most 1, by a configured
 * amount per world level. The tooltip patch records, per thread, the world level a tooltip is
 * built for and how deeply tooltips are nested. While that depth is positive, the block power
 * patch uses the recorded level instead of the item's, so the shown numbers match the tooltip's
 * level. The finalizer restores the previous level and depth even when building the tooltip
 * throws.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace SecondServer
{
    /// <summary>
    /// Shields that can't parry gain block power for each world level they were made at.
    /// Shields with a parry bonus are left as they are.
    /// </summary>
    internal static class ShieldBlock
    {
        /// <summary>
        /// Block power added per world level, from 0 to 300. At 0, nothing is added.
        /// </summary>
        internal static ConfigEntry<float> Bonus;

        internal static void Bind(ConfigFile cfg)
        {
            Bonus = Plugin.Synced(cfg, "Combat", "Tower shield world-level block bonus", 40f,
                "Block power a shield that can't parry (tower shields, iron square shield) gains " +
                "per world level it was made at; armor gains 38 per piece. Parrying shields get " +
                "nothing. 0 = vanilla. Shown in the item tooltip.",
                new AcceptableValueRange<float>(0f, 300f));
        }

        /// <summary>
        /// Adds the bonus per world level. While a tooltip is being built, the world level
        /// passed to the tooltip is used instead of the item's.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), typeof(int))]
        private static class BlockPowerPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Items that are not shields, items without shared data and shields with a timed
                // block bonus above 1 keep the vanilla result.
                if (__instance?.m_shared == null
                    || __instance.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                    || __instance.m_shared.m_timedBlockBonus > 1f)
                    return;

                // For example, with a bonus of 40, a shield made at world level 2 gains 80. In a
                // tooltip built for level 3, it shows 120 instead.
                float level = _tooltipDepth > 0 ? _tooltipWorldLevel : __instance.m_worldLevel;

                if (level > 0f)
                    __result += level * Bonus.Value;
            }
        }

        /// <summary>
        /// The world level passed to the tooltip being built, and how deep tooltip calls are nested.
        /// </summary>
        [ThreadStatic] private static float _tooltipWorldLevel;
        /// <summary>
        /// ThreadStatic keeps this state per thread, so a tooltip built on one thread does not
        /// change the block power computed on another.
        /// </summary>
        [ThreadStatic] private static int _tooltipDepth;

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class TooltipPatch
        {
            private static void Prefix(float worldLevel, out float __state)
            {
                // The outer level is saved so that a nested tooltip call can restore it when it
                // finishes.
                __state = _tooltipWorldLevel;
                _tooltipWorldLevel = worldLevel;
                _tooltipDepth++;
            }

            private static Exception Finalizer(Exception __exception, float __state)
            {
                // Returning the exception lets it propagate as it would without this patch.
                _tooltipDepth = Math.Max(0, _tooltipDepth - 1);
                // The depth is clamped at 0, so an unmatched finalizer can't leave it negative.
                // The level the outer tooltip had is then put back.
                _tooltipWorldLevel = __state;
                return __exception;
            }
        }
    }
}
