/*
 * Adds beacon rings to Norse Sense's spawn views, found through reflection. The static constructor
 * locates SpawnRules.Classify, SpawnView.RefreshSpawners, the marker dictionary and the blocked
 * colour, and nulls whatever doesn't fit. Apply patches what is left: a transpiler on Classify
 * routes every return through Adjust, and a postfix on RefreshSpawners recolours markers. Each
 * part fails on its own with a warning and leaves the other working.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SecondServer
{
    // Norse Sense's spawn overlay and spawner markers show ground inside a beacon ring the way
    // beacons treat it: protected, or raid-only when beacons don't block raids.
    internal static class NorseSpawnView
    {
        // Norse Sense's ground classes, as the bytes of its enum
        private const byte Protected = 2;
        private const byte Steep = 3;
        private const byte Exposed = 4;
        private const byte Water = 5;
        private const byte RaidOnly = 6;

        /// <summary>
        /// Set only when Classify returns a byte-backed enum, because Adjust compares and returns
        /// raw byte values.
        /// </summary>
        private static readonly MethodInfo Classify;
        private static readonly MethodInfo RefreshSpawners;
        private static readonly FieldInfo SpawnerMarkers;
        private static readonly Color BlockedColor;

        static NorseSpawnView()
        {
            // Without BeaconSpawns or Norse Sense, every member stays null, and Apply patches
            // nothing.
            if (!BeaconSpawns.Available || !Chainloader.PluginInfos.TryGetValue("NorseSense", out PluginInfo info)) return;
            Assembly assembly = info.Instance.GetType().Assembly;
            Type rules = assembly.GetType("NorseSense.SpawnRules");
            Type view = assembly.GetType("NorseSense.SpawnView");
            MethodInfo classify = rules == null ? null : AccessTools.Method(rules, "Classify");
            if (classify != null && classify.ReturnType.IsEnum && Enum.GetUnderlyingType(classify.ReturnType) == typeof(byte))
                Classify = classify;
            else
                Plugin.Log.LogWarning("Norse Sense: SpawnRules.Classify changed; its spawn overlay won't show beacons");
            RefreshSpawners = view == null ? null : AccessTools.Method(view, "RefreshSpawners", new[] { typeof(Vector3) });
            SpawnerMarkers = view == null ? null : AccessTools.Field(view, "_spawnerMarkers");
            FieldInfo blocked = view == null ? null : AccessTools.Field(view, "SpawnerBlockedColor");
            // RefreshSpawners is nulled if any of the three is missing, because the postfix needs
            // both the marker field and the colour.
            if (RefreshSpawners == null || SpawnerMarkers == null || blocked == null)
            {
                RefreshSpawners = null;
                Plugin.Log.LogWarning("Norse Sense: SpawnView changed; its spawner markers won't show beacons");
                return;
            }
            // Read once from the static field, which is why GetValue gets null as its instance.
            BlockedColor = (Color)blocked.GetValue(null);
        }

        internal static void Apply(Harmony harmony)
        {
            bool overlay = TryPatch(harmony, Classify, nameof(ClassifyTranspiler), "its spawn overlay won't show beacons", true);
            bool markers = TryPatch(harmony, RefreshSpawners, nameof(RefreshSpawnersPostfix), "its spawner markers won't show beacons", false);
            if (overlay | markers)
                Plugin.Log.LogInfo("Norse Sense: beacon rings shown as protected (overlay " + (overlay ? "on" : "off") + ", spawner markers " + (markers ? "on" : "off") + ")");
        }

        /// <summary>
        /// With transpiler true the method goes into Patch's transpiler slot, otherwise into the
        /// postfix slot. A failed patch is logged and reported as false.
        /// </summary>
        private static bool TryPatch(Harmony harmony, MethodInfo target, string patch, string effect, bool transpiler)
        {
            if (target == null) return false;
            try
            {
                var method = new HarmonyMethod(AccessTools.Method(typeof(NorseSpawnView), patch));
                if (transpiler) harmony.Patch(target, null, null, method);
                else harmony.Patch(target, null, method);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Norse Sense: could not patch " + target.DeclaringType?.Name + "." + target.Name + " (" + e.Message + "); " + effect);
                return false;
            }
        }

        // Before each return, the class and the position go through Adjust.
        private static IEnumerable<CodeInstruction> ClassifyTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo adjust = AccessTools.Method(typeof(NorseSpawnView), nameof(Adjust));
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Ret)
                {
                    // Pushes Classify's first argument after the class already on the stack.
                    // Moving labels and exception blocks onto this new first instruction makes
                    // every branch that jumped to the ret also pass through Adjust.
                    yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code).MoveBlocksFrom(code);
                    // Adjust's result replaces the original return value, and the ret that follows
                    // returns it.
                    yield return new CodeInstruction(OpCodes.Call, adjust);
                }
                yield return code;
            }
        }

        private static int Adjust(int cell, ref Vector3 p)
        {
            // Example: Exposed (4) inside a ring becomes Protected (2) when beacons block raids,
            // otherwise RaidOnly (6). Protected and any other value pass through unchanged.
            if ((cell == Steep || cell == Exposed || cell == Water || cell == RaidOnly) && BeaconSpawns.InsideBeacon(p))
                return BeaconSpawns.BlockRaids.Value ? Protected : RaidOnly;
            return cell;
        }

        // Shown spawners of hostile creatures inside a beacon ring get Norse Sense's blocked colour.
        private static void RefreshSpawnersPostfix(object __instance)
        {
            // Stops when the field is null or not an IDictionary.
            if (!(SpawnerMarkers.GetValue(__instance) is IDictionary markers)) return;
            foreach (DictionaryEntry entry in markers)
            {
                var spawner = entry.Key as CreatureSpawner;
                if (spawner == null) continue;
                var line = entry.Value as LineRenderer;
                // Only visible markers are recoloured.
                if (line == null || !line.gameObject.activeSelf) continue;
                // Spawners flagged to spawn in player bases are left with their own colour.
                if (!spawner.m_spawnInPlayerBase && BeaconSpawns.Hostile(spawner.m_creaturePrefab) && BeaconSpawns.InsideBeacon(spawner.transform.position))
                {
                    line.startColor = BlockedColor;
                    line.endColor = BlockedColor;
                }
            }
        }
    }
}
