/*
 * Blocks hostile spawns inside beacon rings by patching three spawn paths: SpawnSystem's point
 * check, CreatureSpawner's update and SpawnArea's point search. Each asks InsideBeacon, which
 * walks BeaconRegistry.All by reflection and scales each valid beacon's radius by RadiusScale. It
 * then checks the trophy rings through BeaconPieces.Inside. Every patch's Prepare tests All, so
 * none apply when the constructor left it null. BeaconPieces relies on Available and BeaconRadius
 * for its own rings.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SecondServer;

// Keeps monsters out of beacon ranges like a workbench's base area: hostile
// creatures (anything with monster AI) don't spawn inside a beacon's ring, and
// raid monsters don't either unless raid blocking is off. Reflection against
// BuildBeacon's registry: off when it isn't loaded, kept off if its shape is
// gone.
internal static class BeaconSpawns
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> RadiusScale;
    internal static ConfigEntry<bool> BlockRaids;

    private static readonly PropertyInfo All; // BeaconRegistry.All
    private static readonly PropertyInfo IsValid; // BeaconController.IsValid
    private static readonly PropertyInfo Radius; // BeaconController.Radius
    /// <summary>
    /// Whether a prefab has MonsterAI, looked up once per prefab; entries are never removed.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> HostileCache = [];

    internal static bool Available => All != null;

    static BeaconSpawns()
    {
        if (!Chainloader.PluginInfos.TryGetValue("xaivous.buildbeacon", out var info)) return;
        var buildBeacon = info.Instance.GetType().Assembly;
        All = AccessTools.Property(buildBeacon.GetType("BuildBeacon.BeaconRegistry"), "All");
        var controller = buildBeacon.GetType("BuildBeacon.BeaconController");
        IsValid = AccessTools.Property(controller, "IsValid");
        Radius = AccessTools.Property(controller, "Radius");
        if (All == null || IsValid == null || Radius == null)
        {
            // Clearing All is enough to turn everything off, because Available, each Prepare,
            // InsideBeacon and BeaconRadius test All alone.
            All = null;
            Plugin.Log.LogWarning("Beacon spawns: BuildBeacon changed (BeaconRegistry.All / IsValid / Radius not found); spawns are not blocked");
        }
    }

    internal static void Bind(ConfigFile cfg)
    {
        Enabled = Plugin.Synced(cfg, "Beacons", "No monsters inside beacons", true,
            "Hostile creatures (anything with monster AI, boar included) don't spawn inside a Build Beacon's " +
            "radius, like a workbench's base area but as wide as the beacon's ring. Raid monsters spawn outside " +
            "it. Deer, hares, birds and fish still spawn.");
        RadiusScale = Plugin.Synced(cfg, "Beacons", "Spawn-free radius scale", 1f,
            "The spawn-free area as a share of the beacon's radius: 1 = the blue ring, 0.5 = half of it, 1.5 = half as wide again.",
            new AcceptableValueRange<float>(0.25f, 3f));
        BlockRaids = Plugin.Synced(cfg, "Beacons", "Block raid spawns", true,
            "Raid monsters don't spawn inside a beacon's ring either (any creature a raid brings, even ones a " +
            "raid may place inside bases). Off: raids spawn as the game decides.");
    }

    private static bool IsRaidSpawn(SpawnSystem.SpawnData spawn)
    {
        // A spawn counts as a raid spawn only when it is among the current event's spawners; with
        // no event system or no spawners it never does.
        var raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentSpawners() : null;
        return raid != null && raid.Contains(spawn);
    }

    internal static bool Hostile(GameObject prefab)
    {
        if (prefab == null) return false;
        if (!HostileCache.TryGetValue(prefab, out var hostile))
        {
            hostile = prefab.GetComponent<MonsterAI>() != null;
            HostileCache[prefab] = hostile;
        }
        return hostile;
    }

    internal static bool InsideBeacon(Vector3 pos)
    {
        // A disabled setting returns here, before the trophy-ring check at the end, so it turns
        // off both.
        if (All == null || !Enabled.Value || All.GetValue(null) is not IEnumerable beacons) return false;
        var scale = RadiusScale.Value;
        foreach (var obj in beacons)
        {
            if (obj is not Component beacon || !BeaconRadius(beacon, out var radius)) continue;
            radius *= scale;
            // Inclusive and squared: radius 30 at scale 0.5 blocks points with sqrMagnitude up to
            // 225, i.e. within 15.
            if ((beacon.transform.position - pos).sqrMagnitude <= radius * radius) return true;
        }
        return BeaconPieces.Inside(pos, scale);
    }

    // only valid beacons have a radius
    internal static bool BeaconRadius(Component beacon, out float radius)
    {
        radius = 0f;
        // Destroyed or invalid beacons give radius 0 and false, so callers skip them.
        if (All == null || beacon == null || !(bool)IsValid.GetValue(beacon)) return false;
        radius = (float)Radius.GetValue(beacon);
        return true;
    }

    private static bool Blocked(GameObject prefab, Vector3 pos) => Hostile(prefab) && InsideBeacon(pos);

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    private static class SpawnSystemPatch
    {
        private static bool Prepare() => All != null;

        /// <summary>
        /// Only turns an accepted point into a rejected one. Raid spawns skip the hostile test and
        /// m_insidePlayerBase, so with BlockRaids on every raid creature is kept out. Other spawns
        /// are blocked only when hostile and not allowed in player bases.
        /// </summary>
        private static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            if (!__result) return;
            if (IsRaidSpawn(spawn))
            {
                if (BlockRaids.Value && InsideBeacon(spawnPoint)) __result = false;
            }
            else if (!spawn.m_insidePlayerBase && Blocked(spawn.m_prefab, spawnPoint)) __result = false;
        }
    }

    // ambient spawners
    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    private static class CreatureSpawnerPatch
    {
        /// <summary>
        /// Spawners with m_spawnInPlayerBase are left alone; otherwise a hostile creature prefab
        /// inside a ring makes the prefix return false, skipping that UpdateSpawner call.
        /// </summary>
        private static bool Prepare() => All != null;
        // false skips the vanilla body
        private static bool Prefix(CreatureSpawner __instance)
            => __instance.m_spawnInPlayerBase || !Blocked(__instance.m_creaturePrefab, __instance.transform.position);
    }

    [HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
    private static class SpawnAreaPatch
    {
        private static bool Prepare() => All != null;

        private static void Postfix(GameObject prefab, ref Vector3 point, ref bool __result)
        {
            // Rejecting the found point makes FindSpawnPoint report failure for a hostile prefab
            // inside a ring.
            if (__result && Blocked(prefab, point)) __result = false;
        }
    }
}
