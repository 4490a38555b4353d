/*
 * Stands in for the game's inventory (the game can't be had here): a grid of width x height cells
 * holding items at their m_gridPos. GetAllItems is the live list; every change raises m_onChanged
 * through the private Changed. MoveAll is the game's taking of a grave's items: each item goes back
 * into its own cell when that is free, else into the first free cell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (!Free(pos)) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!FirstFree(out var pos)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item, pos);
    }

    // what does not fit stays in fromInventory
    internal void MoveAll(Inventory fromInventory)
    {
        foreach (var item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            var pos = item.m_gridPos;
            if (!Free(pos) && !FirstFree(out pos)) continue;
            fromInventory.RemoveItem(item);
            AddItem(item, pos);
        }
    }

    private bool Free(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height && GetItemAt(p.x, p.y) == null;

    private bool FirstFree(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                pos = new Vector2i(x, y);
                if (GetItemAt(x, y) == null) return true;
            }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private void Changed(bool save, bool weight) => m_onChanged?.Invoke();
}
