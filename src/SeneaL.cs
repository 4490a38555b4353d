/*
 * Binds by reflection to inventory and death-handling members of an optional interface add-on, and
 * exposes them as typed delegates, method infos and field infos. The static constructor looks the
 * add-on up among the loaded plugins and resolves everything inside one try block. TakeAll,
 * Current and Manual are only checked for null, but Loaded requires them too. When Loaded is
 * false, some members may be set and others null, so Loaded is the flag to test before using any
 * of them.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;

namespace SecondServer
{
    /// <summary>
    /// Optional soft dependency on SeneaL UI (seneaL.valheim.ui).
    ///
    /// It is read by reflection: without it every delegate here is null and
    /// <see cref="Loaded"/> is false.
    ///
    /// Resolved when this class is first touched.
    /// </summary>
    internal static class SeneaL
    {
        /// <summary>
        /// Also used in the plugin's soft-dependency attribute, so BepInEx loads the other add-on
        /// first when it is present.
        /// </summary>
        internal const string Guid = "seneaL.valheim.ui";

        /// <summary>SeneaL UI is loaded and its entry points resolved.</summary>
        internal static readonly bool Loaded;

        /// <summary>The other assembly; null when it is not loaded.</summary>
        internal static readonly Assembly Assembly;

        // SeneaLUI.Inv.Slots
        internal static readonly Func<Inventory, int, int, bool> IsActionCell;
        internal static readonly Func<Inventory, int, int, bool> IsQuickCell;
        internal static readonly Func<Inventory, bool> Ready;
        internal static readonly Func<Inventory, int> MainRows;
        internal static readonly Func<Inventory, int, int, bool> Dead;
        internal static readonly Func<int, int, bool> Locked;
        internal static readonly Func<Inventory, int> GraveBase;

        // SeneaLUI.Inv.Pouch
        internal static readonly Action<Inventory> Collect;

        // SeneaLUI.Patches.DeathPatches
        internal static readonly Action<Player, Inventory, Inventory> SmartGrab;
        internal static readonly MethodInfo SmartGrabMethod;

        // SeneaLUI.Inv.Transfer
        internal static readonly MethodInfo TakeAllMethod;

        internal static readonly FieldInfo Current;
        internal static readonly FieldInfo Manual;

        static SeneaL()
        {
            // When the add-on is absent, this returns before any assignment, so every field keeps
            // its default: null, or false for Loaded.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) return;

            // The add-on's types are looked up in the assembly that holds its plugin instance.
            Assembly a = info.Instance.GetType().Assembly;
            Assembly = a;

            // A missing type yields null here. Delegate then throws, and the catch below sets
            // Loaded to false.
            Type slots = a.GetType("SeneaLUI.Inv.Slots");
            Type pouch = a.GetType("SeneaLUI.Inv.Pouch");
            Type transfer = a.GetType("SeneaLUI.Inv.Transfer");
            Type deaths = a.GetType("SeneaLUI.Patches.DeathPatches");

            try
            {
                Ready = Delegate<Func<Inventory, bool>>(slots, "Ready", typeof(Inventory));
                MainRows = Delegate<Func<Inventory, int>>(slots, "MainRows", typeof(Inventory));
                Dead = Delegate<Func<Inventory, int, int, bool>>(slots, "Dead",
                    typeof(Inventory), typeof(int), typeof(int));
                IsActionCell = Delegate<Func<Inventory, int, int, bool>>(slots, "IsActionCell",
                    typeof(Inventory), typeof(int), typeof(int));
                IsQuickCell = Delegate<Func<Inventory, int, int, bool>>(slots, "IsQuickCell",
                    typeof(Inventory), typeof(int), typeof(int));
                Locked = Delegate<Func<int, int, bool>>(slots, "Locked", typeof(int), typeof(int));

                GraveBase = Delegate<Func<Inventory, int>>(pouch, "GraveBase", typeof(Inventory));
                Collect = Delegate<Action<Inventory>>(pouch, "Collect", typeof(Inventory));

                SmartGrabMethod = AccessTools.Method(deaths, "SmartGrab",
                    new[] { typeof(Player), typeof(Inventory), typeof(Inventory) });
                SmartGrab = AccessTools.MethodDelegate<Action<Player, Inventory, Inventory>>(SmartGrabMethod);

                // Only the MethodInfo is kept. A null result does not throw here, but it keeps
                // Loaded false.
                TakeAllMethod = AccessTools.Method(transfer, "TakeAll",
                    new[] { typeof(Inventory), typeof(Inventory), typeof(Container) });

                // Fields are looked up by name only. A null result is caught by the Loaded check
                // rather than by an exception.
                Current = AccessTools.Field(slots, "Current");
                Manual = AccessTools.Field(slots, "Manual");

                // Reached only when every Delegate call succeeded, because each of those throws on
                // a missing member.
                Loaded = TakeAllMethod != null && Current != null && Manual != null;
            }
            catch (Exception e)
            {
                Loaded = false;
                // Plugin.Log is assigned in the plugin's Awake, so this warning needs the class to
                // be first touched after that.
                Plugin.Log.LogWarning($"SeneaL UI is loaded but its members were not found ({e.Message}); 2ndServer works as without it");
            }
        }

        /// <summary>
        /// A delegate to a static method of the other assembly; throws when it is missing.
        /// </summary>
        private static T Delegate<T>(Type type, string name, params Type[] args) where T : Delegate
        {
            // A missing class and a missing method end in the same exception. When the type is
            // null, the class name falls back to the add-on's namespace name.
            MethodInfo m = type == null ? null : AccessTools.Method(type, name, args);
            if (m == null) throw new MissingMethodException(type?.FullName ?? "SeneaLUI", name);
            return AccessTools.MethodDelegate<T>(m);
        }
    }
}
