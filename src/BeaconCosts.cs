/*
 * Makes SeneaL's build panel price pieces the way BuildBeacon charges them by running each panel
 * Tick between RequirementSwap.Begin and End. The static constructor resolves the three swap
 * methods and Tick by reflection, and leaves every member null if either plugin or any method is
 * missing. TickPatch applies only when Tick resolved. Its prefix begins a swap for the selected
 * piece and for a different hovered piece, both at the ghost position, and its finalizer ends
 * exactly those.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace SecondServer;

// The build menu shows SeneaL's price as the full one, while BuildBeacon actually charges
// a discounted one while you're inside a beacon's ring. Wrap SeneaL's build panel tick in
// BuildBeacon's own swaps (BuildBeacon.Patches.RequirementSwap.Begin/End), at the position
// BuildBeacon itself uses (RequirementSwap.GhostPos), so the panel shows the discounted price.
internal static class BeaconCosts
{
    private const string BuildBeaconGuid = "xaivous.buildbeacon";

    private static readonly Action<Piece, Vector3> Begin;
    private static readonly Action<Piece> End;
    private static readonly Func<Player, Vector3> GhostPos;
    private static readonly MethodInfo Tick;
    private static readonly AccessTools.FieldRef<Hud, Piece> Hovered =
        AccessTools.FieldRefAccess<Hud, Piece>("m_hoveredPiece");

    static BeaconCosts()
    {
        if (!SeneaL.Loaded || !Chainloader.PluginInfos.TryGetValue(BuildBeaconGuid, out var info))
            return;
        try
        {
            var swap = info.Instance.GetType().Assembly.GetType("BuildBeacon.Patches.RequirementSwap");
            var view = SeneaL.Assembly.GetType("SeneaLUI.Hud.BuildInfoView");
            var begin = AccessTools.Method(swap, "Begin", new[] { typeof(Piece), typeof(Vector3) });
            var end = AccessTools.Method(swap, "End", new[] { typeof(Piece) });
            var ghost = AccessTools.Method(swap, "GhostPos", new[] { typeof(Player) });
            var tick = AccessTools.Method(view, "Tick", new[] { typeof(Player) });
            if (begin == null || end == null || ghost == null || tick == null)
            {
                Plugin.Log.LogWarning("BuildBeacon costs: BuildBeacon or SeneaL UI changed; SeneaL's build panel shows full prices");
                return;
            }
            Begin = AccessTools.MethodDelegate<Action<Piece, Vector3>>(begin);
            End = AccessTools.MethodDelegate<Action<Piece>>(end);
            GhostPos = AccessTools.MethodDelegate<Func<Player, Vector3>>(ghost);
            // Tick is assigned last, so a non-null Tick means all three delegates exist; a throw
            // while building them leaves Tick null and the patch unapplied.
            Tick = tick;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("BuildBeacon costs: " + ex.Message + "; SeneaL's build panel shows full prices");
        }
    }

    [HarmonyPatch]
    private static class TickPatch
    {
        private static bool Prepare() => Tick != null;
        private static MethodBase TargetMethod() => Tick;

        private static void Prefix(Player player, out (Piece selected, Piece hovered) __state)
        {
            // An empty state makes the finalizer end nothing when there is no player or the player
            // isn't placing.
            __state = default;
            if (player == null || !player.InPlaceMode()) return;
            var pos = GhostPos(player);
            var selected = player.GetSelectedPiece();
            var hovered = Hud.instance != null ? Hovered(Hud.instance) : null;
            // A hovered piece equal to the selected one is dropped, so that piece is swapped and
            // restored once, not twice.
            if (hovered == selected) hovered = null;
            if (selected != null) Begin(selected, pos);
            if (hovered != null) Begin(hovered, pos);
            __state = (selected, hovered);
        }

        /// <summary>
        /// Runs even when Tick throws, so each piece begun in the prefix is ended; returning
        /// __exception passes any exception on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, (Piece selected, Piece hovered) __state)
        {
            if (__state.selected != null) End(__state.selected);
            if (__state.hovered != null) End(__state.hovered);
            return __exception;
        }
    }
}
