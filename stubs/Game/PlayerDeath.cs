/*
 * Stands in for the game's player (the game can't be had here), the part about its bag and death:
 * the 8x4 inventory, custom data, the player id, and the grave made when the player dies. The grave
 * is a GameObject with a ZNetView (time of death and owner in its ZDO), a Container as large as the
 * bag and a TombStone; every item goes into it at its own cell, equipped ones unequipped first.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    private static long s_lastID;
    public Inventory m_inventory;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID = ++s_lastID;

    public Inventory GetInventory() => m_inventory ??= new Inventory("Inventory", null, 8, 4);

    public long GetPlayerID() => m_playerID;

    protected override void OnDeath()
    {
        CreateTombStone();
        base.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        var inv = GetInventory();
        if (inv.NrOfItems() == 0) return;
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        var zdo = go.AddComponent<ZNetView>().GetZDO();
        if (ZNet.instance != null) zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
        zdo.Set(ZDOVars.s_owner, GetPlayerID());
        var grave = go.AddComponent<Container>();
        grave.m_width = inv.GetWidth();
        grave.m_height = inv.GetHeight();
        go.AddComponent<TombStone>();
        foreach (var item in inv.GetAllItems())
            if (item.m_equipped) UnequipItem(item, false);
        grave.GetInventory().MoveAll(inv);
    }
}
