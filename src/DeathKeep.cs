/*
 * Keeps chosen slots through death with a prefix and finalizer pair around Player.CreateTombStone.
 * The prefix moves matching items out of the local player's item list into a static buffer and
 * remembers their inventory. The grave is then built from what is left. The finalizer appends the
 * buffer back and raises the inventory's change notification, even if the grave code threw. The
 * buffer and its source are shared static state, so the two halves only work together within one
 * call.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SecondServer
{
    // On death, items in the hotbar (and optionally in SeneaL's own bars) stay with the player
    // instead of going into the grave. They are pulled out just before the grave is built and put
    // back right after, so what lands in the grave is exactly what would have dropped. Equipped
    // gear is kept separately by the DeathKeepEquip world key; quest items always drop.
    //
    // Without SeneaL UI the row under the hotbar can be kept as well.
    internal static class DeathKeep
    {
        internal static ConfigEntry<bool> KeepHotbar;
        internal static ConfigEntry<bool> KeepActionSlots;
        internal static ConfigEntry<bool> KeepFoodSlots;
        internal static ConfigEntry<bool> KeepSecondRow;
        /// <summary>
        /// Bound once through reflection to Inventory.Changed(bool, bool). Restore calls it with
        /// the inventory as the first argument.
        /// </summary>
        private static readonly System.Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

        /// <summary>
        /// Items taken out by the prefix and waiting to go back. _heldFrom is null whenever nothing
        /// is waiting.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Held = new List<ItemDrop.ItemData>();
        private static Inventory _heldFrom;

        internal static void Bind(ConfigFile cfg)
        {
            KeepHotbar = Plugin.Synced(cfg, "Death", "Keep hotbar", true,
                "Items on the hotbar (slots 1-8) stay with you when you die instead of going into the grave. Equipped gear is kept by the DeathKeepEquip world key.");
            KeepActionSlots = Plugin.Synced(cfg, "Death", "Keep SeneaL action slots", true,
                "With SeneaL UI: items in its action slots stay with you when you die. No effect without SeneaL UI.");
            KeepFoodSlots = Plugin.Synced(cfg, "Death", "Keep SeneaL food slots", true,
                "With SeneaL UI: items in its food quick slots stay with you when you die. No effect without SeneaL UI.");
            // The second row only applies without SeneaL UI; with it, its action and food slots
            // have their own switches above.
            KeepSecondRow = Plugin.Synced(cfg, "Death", "Keep second row without SeneaL", true,
                "Without SeneaL UI: the inventory row under the hotbar (8 more slots) also stays with you when you die, so 16 slots are kept. With SeneaL UI its action and food slots are kept instead.");
        }

        /// <summary>
        /// Row 0, columns 0-7 is the hotbar. Example: an item at (3,0) is kept while KeepHotbar is
        /// on. At (3,1) it is kept only without SeneaL and only with KeepSecondRow. With SeneaL,
        /// its action and food cells decide instead, and &amp;&amp; binds before ||.
        /// </summary>
        private static bool Keep(Inventory inv, ItemDrop.ItemData item, bool seneaL)
        {
            if (item.m_shared.m_questItem || item.m_equipped) return false;
            int x = item.m_gridPos.x, y = item.m_gridPos.y;
            if (KeepHotbar.Value && y == 0 && x >= 0 && x < 8) return true;
            if (!seneaL)
                return KeepSecondRow.Value && y == 1 && x >= 0 && x < 8;
            return KeepActionSlots.Value && SeneaL.IsActionCell.Invoke(inv, x, y)
                || KeepFoodSlots.Value && SeneaL.IsQuickCell.Invoke(inv, x, y);
        }

        private static void Restore()
        {
            // Clearing _heldFrom before appending means a second Restore call finds nothing and
            // cannot add the items twice.
            if (_heldFrom == null) return;
            var inv = _heldFrom;
            _heldFrom = null;
            // Appends to the same list the prefix removed from, so the items come back with their
            // grid positions unchanged.
            inv.GetAllItems().AddRange(Held);
            Held.Clear();
            Changed(inv, false, false);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        private static class CreateTombStonePatch
        {
            /// <summary>
            /// Runs ahead of other prefixes on CreateTombStone, so the kept items are already gone
            /// when those look at the inventory.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance)
            {
                // Leftovers from an earlier call are dropped so they can't leak into this death.
                Held.Clear();
                _heldFrom = null;
                if (__instance != Player.m_localPlayer) return;
                if (!KeepHotbar.Value && !KeepActionSlots.Value && !KeepFoodSlots.Value && !KeepSecondRow.Value) return;
                var inv = __instance.GetInventory();
                bool seneaL = SeneaL.Loaded && SeneaL.Ready.Invoke(inv);
                var all = inv.GetAllItems();
                // Walks backwards so RemoveAt doesn't shift items still to be visited.
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    if (!Keep(inv, all[i], seneaL)) continue;
                    Held.Add(all[i]);
                    all.RemoveAt(i);
                }
                if (Held.Count > 0)
                {
                    _heldFrom = inv;
                    Plugin.Log.LogInfo($"Death: keeping {Held.Count} item(s) ({(seneaL ? "hotbar, SeneaL action and food slots" : "hotbar and second row")})");
                }
            }

            /// <summary>
            /// Harmony runs a finalizer whether or not the original threw. Returning __exception
            /// unchanged lets any error carry on once the items are back.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception)
            {
                Restore();
                return __exception;
            }
        }
    }
}
