/*
 * Stands in for SeneaL UI's inventory part (an outside plug-in that can't be had here). Its layout
 * of the player's bag: the vanilla 8-wide bag with one widget row under the 4 main rows, holding the
 * action cells (x 0-2), the food quick cells (x 3-5) and two dead cells (x 6-7); cells the player
 * locked stay empty when it sorts items in. Also its grave loot: the smart grab run when one's own
 * grave is opened, the Take All its button runs and the stack collecting after a grab.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SeneaLUI.Inv
{
    public static class Slots
    {
        private const int Width = 8, Rows = 4;
        public static readonly HashSet<(int x, int y)> LockedCells = new HashSet<(int x, int y)>();
        public static Container Current;
        public static bool Manual;

        public static bool Ready(Inventory inv) => inv.GetWidth() == Width && inv.GetHeight() == Rows + 1;
        public static int MainRows(Inventory inv) => Ready(inv) ? Rows : inv.GetHeight();
        private static bool Widget(Inventory inv, int y) => Ready(inv) && y == Rows;
        public static bool IsActionCell(Inventory inv, int x, int y) => Widget(inv, y) && x >= 0 && x < 3;
        public static bool IsQuickCell(Inventory inv, int x, int y) => Widget(inv, y) && x >= 3 && x < 6;
        public static bool Dead(Inventory inv, int x, int y) => Widget(inv, y) && x >= 6 && x < Width;
        public static bool Locked(int x, int y) => LockedCells.Contains((x, y));
    }

    public static class Pouch
    {
        // a grave has the shape of the bag it came from
        public static int GraveBase(Inventory grave) => Slots.MainRows(grave);

        // merges split stacks of one item into the first of them, up to the stack size
        public static void Collect(Inventory bag)
        {
            var items = new List<ItemDrop.ItemData>(bag.GetAllItems());
            for (int i = 0; i < items.Count; i++)
                for (int j = i + 1; j < items.Count && items[i].m_stack > 0; j++)
                {
                    ItemDrop.ItemData a = items[i], b = items[j];
                    int n = Math.Min(a.m_shared.m_maxStackSize - a.m_stack, b.m_stack);
                    if (n <= 0 || b.m_shared.m_name != a.m_shared.m_name) continue;
                    a.m_stack += n;
                    b.m_stack -= n;
                    if (b.m_stack == 0) bag.RemoveItem(b);
                }
        }
    }

    public static class Transfer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int TakeAll(Inventory bag, Inventory from, Container container)
        {
            int moved = 0;
            foreach (var item in new List<ItemDrop.ItemData>(from.GetAllItems()))
                if (bag.MoveItemToThis(from, item)) moved++;
            return moved;
        }
    }
}

namespace SeneaLUI.Patches
{
    using SeneaLUI.Inv;

    // Opening a container shows it in SeneaL's view; one's own grave is looted by the smart grab
    // instead of the game's Take All while "Smart grab on open" is on.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class DeathPatches
    {
        private static readonly MethodInfo IsOwner = AccessTools.Method(typeof(TombStone), "IsOwner");

        private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
        {
            Slots.Current = __instance;
            var grave = __instance.GetComponent<TombStone>();
            if (!UiPlugin.SmartGrabOnOpen.Value || grave == null || !(character is Player player)
                || player != Player.m_localPlayer || !(bool)IsOwner.Invoke(grave, null)) return true;
            SmartGrab(player, player.GetInventory(), __instance.GetInventory());
            __result = true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SmartGrab(Player player, Inventory bag, Inventory grave)
        {
            foreach (var item in new List<ItemDrop.ItemData>(grave.GetAllItems()))
                // in both lists for a moment: AddItem fails without touching the item
                if (bag.AddItem(item, item.m_gridPos) || FreeCell(bag, out var cell) && bag.AddItem(item, cell))
                    grave.RemoveItem(item);
        }

        private static bool FreeCell(Inventory bag, out Vector2i cell)
        {
            for (int y = 0; y < bag.GetHeight(); y++)
                for (int x = 0; x < bag.GetWidth(); x++)
                {
                    cell = new Vector2i(x, y);
                    if (bag.GetItemAt(x, y) == null && !Slots.Dead(bag, x, y) && !Slots.Locked(x, y)) return true;
                }
            cell = default;
            return false;
        }
    }
}
