/*
 * Widens the character limit of the sign text box: a prefix on TextInput.RequestText rewrites
 * charLimit for signs only, under the same plugin condition as SignButtons.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace SecondServer
{
    // The sign text box takes 50 characters, vanilla, which colour and size tags
    // use up quickly. Prefix on RequestText widens the limit before the box opens:
    // 0 removes it, a larger Limit replaces a smaller one.
    internal static class SignLimit
    {
        internal static ConfigEntry<int> Limit;

        internal static void Bind(ConfigFile cfg)
        {
            // Allowed range 0 to 5000; the default of 0 leaves the box unlimited unless the value
            // is changed.
            Limit = cfg.Bind("Signs", "Character limit", 0, new ConfigDescription("How many characters the sign text box takes (vanilla 50, which colour and size tags use up quickly). 0 = no limit. Only the box is limited: the game stores and shows whatever you enter, also for players without this mod.", new AcceptableValueRange<int>(0, 5000)));
        }

        [HarmonyPatch(typeof(TextInput), "RequestText")]
        static class RequestText
        {
            static bool Prepare() => SignButtons.Active;
            /// <summary>
            /// Examples: the vanilla 50 with Limit 200 gives 200, Limit 30 keeps 50, and Limit 0
            /// always gives 0. A charLimit of 0 that is already unlimited stays 0.
            /// </summary>
            static void Prefix(TextReceiver sign, ref int charLimit)
            {
                if (!(sign is Sign)) return;
                int limit = Limit.Value;
                if (limit == 0) charLimit = 0;
                else if (charLimit > 0 && limit > charLimit) charLimit = limit;
            }
        }
    }
}
