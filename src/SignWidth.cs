/*
 * Binds nothing yet. Plugin.Awake calls SignWidth.Bind, and nothing else of this feature is in the
 * plug-in: no setting, type or effect of it is shown anywhere, so none is bound.
 */
using BepInEx.Configuration;

namespace SecondServer
{
    internal static class SignWidth
    {
        internal static void Bind(ConfigFile cfg)
        {
        }
    }
}
