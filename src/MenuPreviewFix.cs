/*
 * Priority.Last makes this prefix run after other GetDamage prefixes, Fists' included, so its zero
 * has the final say whenever no Game instance exists.
 */
using HarmonyLib;

namespace SecondServer
{
    // Outside a running game (menu previews) no world level applies, so damage is shown at
    // world level 0.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) })]
    internal static class MenuPreviewFix
    {
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(ref float worldLevel)
        {
            if (worldLevel > 0f && Game.instance == null) worldLevel = 0f;
        }
    }
}
