/*
 * Changes the totals Player.GetTotalFoodValue returns. A prefix can reset each running food's
 * current health, stamina and eitr to its item's full values before the total is summed. A postfix
 * then adds the scaled extra from the same food entries. The prefix writes into the food entries
 * themselves, so the pin stays on them and not only in the total.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace SecondServer
{
    // Each value is a straight multiplier on the health, stamina and eitr that food gives on top
    // of the base values. Item tooltips keep showing the vanilla value.
    // Food can also be kept at full value for its whole duration instead of fading as its timer
    // runs out. The duration itself is unchanged.
    internal static class FoodValues
    {
        internal static ConfigEntry<float> Health, Stamina, Eitr;
        internal static ConfigEntry<bool> NoDecay;

        internal static void Bind(ConfigFile cfg)
        {
            NoDecay = Plugin.Synced(cfg, "Food and rest", "No food decay", true,
                "Food gives its full health, stamina and eitr until it runs out (vanilla fades it over its duration). The duration itself is unchanged.");

            // One inclusive range shared by all three modifiers.
            var range = new AcceptableValueRange<float>(0.25f, 5f);
            Health = Plugin.Synced(cfg, "Food and rest", "Food health modifier", 1f,
                "Multiplies the health your food gives (not the base 25). 1 = vanilla. Item tooltips still show the vanilla value.", range);
            Stamina = Plugin.Synced(cfg, "Food and rest", "Food stamina modifier", 1f,
                "Multiplies the stamina your food gives (not the base 50). 1 = vanilla. Item tooltips still show the vanilla value.", range);
            Eitr = Plugin.Synced(cfg, "Food and rest", "Food eitr modifier", 1f,
                "Multiplies the eitr your food gives. 1 = vanilla. Item tooltips still show the vanilla value.", range);
        }

        // Decay is pinned before the total is computed, and the modifiers scale only what the
        // foods add, so the modifiers and the pin compose however both are set. Modifiers of
        // exactly 1, the defaults, leave the vanilla number untouched.
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        private static class TotalPatch
        {
            private static void Prefix(Player __instance)
            {
                if (!NoDecay.Value) return;
                foreach (var food in __instance.GetFoods())
                    if (food.m_time > 0f && food.m_item != null)
                    {
                        food.m_health = food.m_item.m_shared.m_food;
                        food.m_stamina = food.m_item.m_shared.m_foodStamina;
                        food.m_eitr = food.m_item.m_shared.m_foodEitr;
                    }
            }

            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                float healthMul = Health.Value, staminaMul = Stamina.Value, eitrMul = Eitr.Value;
                // The exact default of 1 on all three skips the extra loop.
                if (healthMul == 1 && staminaMul == 1 && eitrMul == 1) return;
                float foodHealth = 0, foodStamina = 0, foodEitr = 0;
                // Sums what the foods give now, which already includes the prefix's pin when No
                // food decay is on.
                foreach (var food in __instance.GetFoods()) { foodHealth += food.m_health; foodStamina += food.m_stamina; foodEitr += food.m_eitr; }
                // Adding sum × (mul − 1) turns the food part into sum × mul and leaves the base
                // untouched. Example: foods give 60, the total is 85, modifier 1.5 gives 85 + 30 =
                // 115, and modifier 0.25 gives 85 − 45 = 40.
                hp += foodHealth * (healthMul - 1);
                stamina += foodStamina * (staminaMul - 1);
                eitr += foodEitr * (eitrMul - 1);
            }
        }
    }
}
