/*
 * Clears the cells a grave's items came from when the local player loots their own grave, so those
 * items can drop back into their old cells. At CreateTombStone the death time is written on the
 * player and old grave stamps are wiped. All three looting paths (vanilla Take All, SeneaL's smart
 * grab and SeneaL's Take All button) end in MakeRoom, which stamps the grave items and moves
 * blocking bag items to free cells or into the grave. The Interact and button patches hand the
 * grave to the smart-grab patch through the static Looting field. Every patch is skipped at patch
 * time by Prepare while 2ndLocalRules is loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SecondServer
{
    // When you loot your own grave, whatever you picked up since dying is first moved out of the
    // slots the grave items came from, so the hotbar and bag come back in their old order. Items
    // of the grave are stamped with the grave's time of death and the player's last death, so
    // items that already came out of this grave (or an older one of the same death) are left
    // where they are.
    internal static class GraveSlots
    {
        private const string LocalRulesGuid = "prilelin.2ndLocalRules";
        /// <summary>
        /// Item custom-data key holding "graveTime:deathStamp".
        /// </summary>
        private const string GraveKey = "prilelin.grave";
        private const string EquipKey = "seneal.eq";
        /// <summary>
        /// Player custom-data key holding the tick string written at the last CreateTombStone.
        /// </summary>
        private const string DeathKey = "prilelin.lastdeath";

        internal static ConfigEntry<bool> Enabled, GraveOverflow;
        /// <summary>
        /// Static, so only one grave at a time. Each place that sets it clears it again in a
        /// finally or a finalizer.
        /// </summary>
        private static TombStone Looting; // the grave being opened, set around an interact or the Take All button

        internal static void Bind(ConfigFile cfg)
        {
            // Bound with plain cfg.Bind rather than Plugin.Synced like the other settings in these
            // files.
            Enabled = cfg.Bind("Death", "Restore grave slots", true,
                "When you loot your own grave, first move anything you picked up since dying out of the slots your grave items came from, so your hotbar and bag come back in their old order. Off while 2ndLocalRules is installed (it does the same).");
            GraveOverflow = cfg.Bind("Death", "Swap into grave when full", true,
                "With Restore grave slots on, if your bag has no free slot for an item that is in a grave item's slot, put that item into the grave instead. It comes back with the rest if there's room, otherwise it stays in the grave. Equipped items are unequipped first, so the gear you died with is re-equipped instead.");
            Plugin.Log.LogInfo(Active ? "Grave slots: on (" + (SeneaL.Loaded ? "with SeneaL UI" : "vanilla grave loot only, no SeneaL UI") + ")"
                : "Grave slots: off, 2ndLocalRules is loaded and does it");
        }

        // the same check 2ndLocalRules uses: only one of the two does this move at a time
        private static bool Active => !Chainloader.PluginInfos.ContainsKey(LocalRulesGuid);

        /// <summary>
        /// Does nothing unless enabled and given both inventories. A graveTime of 0 (time unknown)
        /// stamps nothing, and FromGrave never yields a time of 0 or less. So with 0, no blocking
        /// item is spared, and every one is moved.
        /// </summary>
        private static void MakeRoom(Inventory pinv, Inventory ginv, long graveTime)
        {
            if (!Enabled.Value || pinv == null || ginv == null) return;
            string mine = LastDeath();
            // the bag already holds items from an earlier grave of this death: the grave items'
            // equip marks no longer apply
            bool older = false;
            // An item stamped for the current death with an earlier grave time marks the bag as
            // already holding older grave loot.
            foreach (var item in pinv.GetAllItems())
                if (FromGrave(item, out long was) && was < graveTime) { older = true; break; }

            foreach (var item in ginv.GetAllItems())
            {
                // everything going home carries this grave's stamp
                if (graveTime > 0 && mine != null) item.m_customData[GraveKey] = graveTime + ":" + mine;
                if (older) item.m_customData.Remove(EquipKey);
            }

            // True only when SeneaL is loaded and ready for this bag. It picks the main-row count
            // and turns on the dead or locked checks in FreeCell.
            bool seneaL = SeneaL.Loaded && SeneaL.Ready.Invoke(pinv);
            int width = pinv.GetWidth(), rows = SeneaL.Loaded ? SeneaL.GraveBase.Invoke(ginv) : ginv.GetHeight(); // grave loot always ran on the vanilla home layout, so it is the widget-free base here
            // Only rows that both layouts share are compared. Example: bag main rows 3 and grave
            // base 4 give 3, so grave items in row 3 or lower down are ignored.
            int main = Mathf.Min(seneaL ? SeneaL.MainRows.Invoke(pinv) : pinv.GetHeight(), rows);

            // Cells, as Key values, that grave items will return to. FreeCell never hands them
            // out.
            var wanted = new HashSet<int>();
            foreach (var g in ginv.GetAllItems())
                if (g.m_gridPos.y < main && g.m_gridPos.x < width) wanted.Add(Key(g.m_gridPos.x, g.m_gridPos.y));
            // Iterates a copy because MoveItemToThis takes items out of pinv during the loop.
            foreach (var item in new List<ItemDrop.ItemData>(pinv.GetAllItems()))
            {
                if (!wanted.Contains(Key(item.m_gridPos.x, item.m_gridPos.y))) continue;
                // an item that already came out of this grave, or an older one, stays where it is
                if (FromGrave(item, out long t) && t <= graveTime) continue;
                // Moving only rewrites m_gridPos. With no free cell and overflow off, the item
                // stays where it is.
                if (FreeCell(pinv, wanted, main, width, seneaL, out var cell)) item.m_gridPos = cell;
                else if (GraveOverflow.Value)
                {
                    // an equipped item has to come off before it can sit in the grave
                    if (item.m_equipped && Player.m_localPlayer != null) Player.m_localPlayer.UnequipItem(item, false);
                    ginv.MoveItemToThis(pinv, item);
                }
            }
        }

        // any free bag cell where a grave item does not want to go, skipping cells SeneaL marks
        // as dead or locked
        private static bool FreeCell(Inventory inv, HashSet<int> wanted, int rows, int width, bool seneaL, out Vector2i cell)
        {
            // rows receives MakeRoom's main. Rows are tried bottom up, for example 3, 2, 1, 0 for
            // four rows, so the hotbar row is filled last.
            for (int y = 0; y < rows; y++)
            {
                int row = y == rows - 1 ? 0 : rows - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    if (wanted.Contains(Key(x, row)) || inv.GetItemAt(x, row) != null) continue;
                    if (seneaL && (SeneaL.Dead.Invoke(inv, x, row) || SeneaL.Locked.Invoke(x, row))) continue;
                    cell = new Vector2i(x, row);
                    return true;
                }
            }
            cell = new Vector2i(-1, -1);
            return false;
        }

        private static int Key(int x, int y)
        {
            // Unique while x < 128. Example: (3,1) gives 131.
            return y * 128 + x;
        }

        // the stamp written on the local player at its last death
        private static string LastDeath()
        {
            if (Player.m_localPlayer == null || !Player.m_localPlayer.m_customData.TryGetValue(DeathKey, out string stamp)) return null;
            return stamp;
        }

        // whether the item came out of a grave of the last death, and that grave's time of death
        private static bool FromGrave(ItemDrop.ItemData item, out long time)
        {
            time = 0L;
            if (!item.m_customData.TryGetValue(GraveKey, out string value)) return false;
            int sep = value.IndexOf(':');
            // Example: "900:850" with last death "850" returns true and time 900. A missing or
            // leading colon, another death's stamp, or a time that is not positive returns false.
            return sep > 0 && value.Substring(sep + 1) == LastDeath() && long.TryParse(value.Substring(0, sep), out time) && time > 0L;
        }

        private static long DeathTime(Component grave)
        {
            var nview = grave.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0L;
            // 0 when the grave has no valid network view, which makes MakeRoom skip the stamping.
            return nview.GetZDO().GetLong(ZDOVars.s_timeOfDeath, 0L);
        }

        /// <summary>
        /// Delegate to TombStone.IsOwner, called with the grave as its instance.
        /// </summary>
        private static readonly Func<TombStone, bool> OwnGrave =
            AccessTools.MethodDelegate<Func<TombStone, bool>>(AccessTools.Method(typeof(TombStone), "IsOwner"));

        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        private static class CreateTombStonePatch
        {
            /// <summary>
            /// A false Prepare makes Harmony skip this patch class entirely.
            /// </summary>
            private static bool Prepare() { return Active; }
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // the time of death tells this death's graves apart from older ones
                __instance.m_customData[DeathKey] = (ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.UtcNow).Ticks.ToString();
                // stamps of older graves no longer apply
                foreach (var item in __instance.GetInventory().GetAllItems()) item.m_customData.Remove(GraveKey);
            }
        }

        // Right before a granted Take All moves the grave's items into the bag: only the local
        // player's own grave gets the bag restored.
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_TakeAllResponse))]
        private static class TakeAllPatch
        {
            private static bool Prepare() { return Active; }
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Container __instance, bool granted)
            {
                var grave = __instance.GetComponent<TombStone>();
                // Only a granted response on a TombStone, with a local player, for a grave that
                // IsOwner accepts.
                if (!granted || grave == null || Player.m_localPlayer == null || !OwnGrave(grave)) return;
                MakeRoom(Player.m_localPlayer.GetInventory(), __instance.GetInventory(), DeathTime(grave));
            }
        }

        // SeneaL's smart grab is another way to loot one's own grave.
        [HarmonyPatch]
        private static class SmartGrabPatch
        {
            private static bool Prepare() { return Active && SeneaL.Loaded && SeneaL.SmartGrabMethod != null; }
            private static MethodBase TargetMethod() { return SeneaL.SmartGrabMethod; }
            /// <summary>
            /// Parameters by position: the grab's second argument is the bag and its third is the
            /// grave, as the button patch passes them. Looting is null for a grab started some
            /// other way, which gives graveTime 0.
            /// </summary>
            private static void Prefix(Inventory __1, Inventory __2)
            { MakeRoom(__1, __2, Looting != null ? DeathTime(Looting) : 0L); }
        }

        // SeneaL's Take All button on one's own grave: run its smart grab with its manual flag
        // set (which makes room through the patch above), then collect, and report how many items
        // left the grave. Skipped when somebody else owns the grave.
        [HarmonyPatch]
        private static class TakeAllButtonPatch
        {
            private static bool Prepare() { return Active && SeneaL.Loaded && SeneaL.SmartGrab != null; }
            private static MethodBase TargetMethod() { return SeneaL.TakeAllMethod; }
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Inventory __0, Inventory __1, Container __2, ref int __result)
            {
                var player = Player.m_localPlayer;
                var open = (Container)SeneaL.Current.GetValue(null);
                if (!Enabled.Value || __2 != null || player == null || open == null) return true;
                var grave = open.GetComponent<TombStone>();
                if (grave == null || __0 != player.GetInventory() || __1 != open.GetInventory() || !OwnGrave(grave)) return true;
                var nview = open.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true; // someone else is (about to be) on it
                int before = __1.NrOfItems();
                Looting = grave;
                // The manual flag and Looting are both reset in finally, so an error in the smart
                // grab leaves neither set.
                SeneaL.Manual.SetValue(null, true);
                try
                {
                    SeneaL.SmartGrab.Invoke(player, __0, __1);
                }
                finally
                {
                    SeneaL.Manual.SetValue(null, false);
                    Looting = null;
                }
                SeneaL.Collect.Invoke(__0);
                // Items that left the grave. Example: 10 before and 2 after gives 8. Returning
                // false skips SeneaL's own Take All.
                __result = before - __1.NrOfItems();
                return false;
            }
        }

        // The grave being opened, for the smart grab's time of death.
        [HarmonyPatch(typeof(Container), "Interact")]
        private static class InteractPatch
        {
            private static bool Prepare() { return Active; }
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Container __instance)
            {
                // Null for a container that isn't a grave.
                Looting = __instance.GetComponent<TombStone>();
            }

            /// <summary>
            /// Clears Looting even when Interact throws.
            /// </summary>
            private static void Finalizer()
            {
                Looting = null;
            }
        }
    }
}
