/*
 * Starts the add-on: it binds every feature's settings to one config, moves saved values out of
 * retired sections, applies the Harmony patches and drives the per-frame work. Binding comes first
 * because migration copies only into keys that are already bound. Both happen before patching, so
 * patched code reads entries that already exist. Each frame, Update writes the server status file
 * and refreshes beacon markers. Settings made with Synced are admin-only, so a connected client
 * uses the server's values.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;

namespace SecondServer
{
    [BepInPlugin(PluginGuid, "2ndServer", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(SeneaL.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("prilelin.2ndLocalRules", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("xaivous.buildbeacon", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("NorseSense", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    // Server and client need the same rules, so both use one config: the server's.
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "prilelin.2ndServer";
        public const string Version = "1.8.0";

        /// <summary>
        /// Assigned at the start of Awake, so code that logs later, such as the SeneaL resolver or
        /// ServerStatus, finds a logger.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>Settings that moved to a new place: (old section, old key, new section, new key, or null to drop).</summary>
        private static readonly (string, string, string, string)[] Moved =
        {
            ("Beacon pieces", "Own radius", "Beacons", "Trophy pieces own radius"),
            ("Beacon pieces", "Radius modifier", "Beacons", "Trophy piece radius modifier"),
            ("Beacon pieces", "Ring height", "Beacons", "Ring height"),
            ("Beacon pieces", "Ring posts", "Beacons", "Ring posts"),
            ("Beacon spawns", "No monsters inside beacons", "Beacons", "No monsters inside beacons"),
            ("Beacon spawns", "Radius scale", "Beacons", "Spawn-free radius scale"),
            ("Beacon spawns", "Block raid spawns", "Beacons", "Block raid spawns"),
            ("Shields", "World-level block bonus", null, null),     // the live setting is on Combat
            ("Combat", "Shield world-level block bonus", null, null), // renamed Tower shield
            ("Fists", "World-level fists", "Combat", "World-level fists"),
            ("Fists", "World-level bonus multiplier", "Combat", "Fists bonus multiplier"),
            ("Grave", "Restore grave slots", "Death", "Restore grave slots"),
            ("Grave", "Swap into grave when full", "Death", "Swap into grave when full"),
            ("Food", "No food decay", "Food and rest", "No food decay"),
            ("Food", "Health modifier", "Food and rest", "Food health modifier"),
            ("Food", "Stamina modifier", "Food and rest", "Food stamina modifier"),
            ("Food", "Eitr modifier", "Food and rest", "Food eitr modifier"),
            ("Rested", "Duration modifier", "Food and rest", "Rested duration modifier"),
            ("Rested", "Health regen modifier", "Food and rest", "Rested health regen modifier"),
            ("Starting gear", "Starting gear at world level", "Gear and rewards", "Starting gear at world level"),
            ("Boss rewards", "Eikthyr Surtling Core", "Gear and rewards", "Eikthyr Surtling Core"),
        };

        private void Awake()
        {
            Log = Logger;

            Fists.Bind(Config);
            StarterGear.Bind(Config);
            DeathKeep.Bind(Config);
            GraveSlots.Bind(Config);
            BeaconSpawns.Bind(Config);
            BeaconPieces.Bind(Config);
            BossCores.Bind(Config);
            SignLimit.Bind(Config);
            SignButtons.Bind(Config, Logger);
            SignWidth.Bind(Config);
            Rested.Bind(Config);
            FoodValues.Bind(Config);
            ShieldBlock.Bind(Config);
            WorldLevelDamage.Bind(Config);
            Threat.Bind(Config);

            // This runs after every Bind call. By then, saved keys that no bound entry claimed sit
            // in the file's orphan list, and that list is what migration reads.
            MigrateSettings();

            var harmony = new Harmony(PluginGuid);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
            // patch classes of PieceHealthFix, Rested and ShieldBlock.
            harmony.PatchAll();

            // These two receive the same Harmony instance, so their patches share this plugin's
            // id.
            NorseSpawnView.Apply(harmony);
            BeaconPieces.Apply(harmony);
        }

        private void Update()
        {
            // Runs every frame on every peer, and ServerStatus.Tick returns at once unless this is
            // a dedicated server and its interval has passed.
            ServerStatus.Tick();
            BeaconPieces.UpdateMarkers();
        }

        /// <summary>Moves values stranded under sections that no longer exist into the sections that do.</summary>
        private void MigrateSettings()
        {
            // BepInEx keeps values that were read from disk but not bound in a non-public
            // OrphanedEntries property. It is read by reflection, and a null result skips
            // migration entirely.
            Dictionary<ConfigDefinition, string> orphans =
                AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
            if (orphans == null) return;

            int moved = 0, dropped = 0;
            foreach ((string oldSection, string oldKey, string newSection, string newKey) in Moved)
            {
                var oldDef = new ConfigDefinition(oldSection, oldKey);
                // Only old keys that are present in the saved file are handled. An absent key
                // means there is nothing to move.
                if (!orphans.TryGetValue(oldDef, out string raw)) continue;

                // A null new key retires the setting: its saved value is counted as dropped and
                // not copied anywhere.
                if (newKey == null)
                {
                    dropped++;
                }
                else if (Config.ContainsKey(new ConfigDefinition(newSection, newKey)))
                {
                    // The new entry parses the raw text as if it had been read from the file. For
                    // example, Rested/Duration modifier = 3 becomes Food and rest/Rested duration
                    // modifier = 3.
                    Config[new ConfigDefinition(newSection, newKey)].SetSerializedValue(raw);
                    moved++;
                }
                // The old key is removed in every case. When its new key is not bound, the value
                // is neither copied nor counted.
                orphans.Remove(oldDef);
            }

            // The file is saved only when something was moved or dropped, so a file that is
            // already migrated is not rewritten on every start.
            if (moved + dropped > 0)
            {
                Config.Save();
                Log.LogInfo($"Settings: moved {moved} saved value(s) to the new sections, dropped {dropped} retired one(s)");
            }
        }

        /// <summary>
        /// An admin-only setting the client receives with every other synced value while
        /// connected, and reverts when it disconnects.
        /// </summary>
        internal static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T value,
            string description, AcceptableValueBase range = null) =>
            cfg.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
