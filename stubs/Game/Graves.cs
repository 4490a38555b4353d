/*
 * Stands in for the game's containers and graves (the game can't be had here). A Container holds an
 * inventory of m_width x m_height; interacting with a grave owned by the interacting player asks it
 * for Take All, which with one peer is granted at once, and a granted Take All moves the grave's
 * items into the local player's bag, each into its own cell when free. A TombStone knows whether the
 * local player owns it (the owner id in its ZDO).
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
    private Inventory m_inventory;

    // made on first use, so a grave can size it after AddComponent
    public Inventory GetInventory() => m_inventory ??= new Inventory("Container", null, m_width, m_height);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        var grave = GetComponent<TombStone>();
        if (grave != null && character is Player player && grave.OwnedBy(player.GetPlayerID()))
            RPC_TakeAllResponse(player.GetPlayerID(), true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().MoveAll(GetInventory());
    }
}

public class TombStone : MonoBehaviour
{
    internal bool OwnedBy(long id) => GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner, 0L) == id;

    private bool IsOwner() => Player.m_localPlayer != null && OwnedBy(Player.m_localPlayer.GetPlayerID());
}
