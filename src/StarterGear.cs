/*
 * Binds nothing yet. Plugin.Awake calls StarterGear.Bind, and the only other trace of this feature
 * is the migration target "Gear and rewards" / "Starting gear at world level", whose type and
 * effect nothing shows, so no entry is bound for it and MigrateSettings drops its saved value.
 */
using BepInEx.Configuration;

namespace SecondServer
{
    internal static class StarterGear
    {
        internal static void Bind(ConfigFile cfg)
        {
        }
    }
}
