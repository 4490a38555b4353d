/*
 * Fists, menu damage, piece health, food values, Rested and shield block, each
 * driven through the game stand-in's own calls (damage, piece wake-up, food totals, status effects
 * over frames, block power and tooltips) with the plug-in loaded.
 */
using System;
using HarmonyLib;
using Xunit;

namespace SecondServer.Tests
{
    public class CombatFoodTests : HostTest
    {
        /// <summary>
        /// The piece's health fraction as last taken from its stored health: 1 is full, 0 broken or
        /// unset.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> Shown =
            AccessTools.FieldRefAccess<WearNTear, float>("m_healthPercentage");

        /// <summary>
        /// Sets the global world level and restores the old value when the test ends.
        /// </summary>
        private void WorldLevel(int level)
        {
            int old = Game.m_worldLevel;
            Game.m_worldLevel = level;
            Later(() => Game.m_worldLevel = old);
        }

        private static ItemDrop.ItemData Item(float damage)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_damage = damage;
            return item;
        }

        /// <summary>
        /// Returns the same item data set on the player, so the damage read is that of the fists
        /// the plugin sees.
        /// </summary>
        private ItemDrop.ItemData Fists(Player player)
        {
            player.m_unarmedWeapon = Make<ItemDrop>();
            player.m_unarmedWeapon.m_itemData = Item(10f);
            return player.m_unarmedWeapon.m_itemData;
        }

        private void FistsSettings(bool on, float multiplier)
        {
            Set("Combat", "World-level fists", on);
            Set("Combat", "Fists bonus multiplier", multiplier);
        }

        [Fact]
        public void LocalFistsGetTheWorldLevelBonus()
        {
            WorldLevel(2);
            FistsSettings(true, 1f);
            // The expected numbers fit 10 plus 120 per level: at level 2 with multiplier 1, fists
            // deal 10 + 2 × 120 = 250 although the call asks for level 0.
            Assert.Equal(250f, Fists(Player.m_localPlayer = Make<Player>()).GetDamage(1, 0f));
        }

        [Fact]
        public void FistsBonusOnlyForLocalFistsAboveLevelZeroWhenOn()
        {
            WorldLevel(2);
            FistsSettings(true, 0.5f);
            var fists = Fists(Player.m_localPlayer = Make<Player>());
            // Multiplier 0.5 halves the bonus: 10 + 2 × 120 × 0.5 = 130; another player's fists
            // stay at 10, and a plain item asked for level 3 gets 10 + 3 × 120 = 370.
            Assert.Equal(130f, fists.GetDamage(1, 0f));
            Assert.Equal(10f, Fists(Make<Player>()).GetDamage(1, 0f));
            Assert.Equal(370f, Item(10f).GetDamage(1, 3f));
            Game.m_worldLevel = 0;
            // At world level 0 no bonus is added: asked for level 1, the fists give the plain 10 +
            // 120 = 130.
            Assert.Equal(130f, fists.GetDamage(1, 1f));
            Game.m_worldLevel = 2;
            Set("Combat", "World-level fists", false);
            Assert.Equal(10f, fists.GetDamage(1, 0f));
        }

        [Fact]
        public void DamageOutsideAGameIsAtLevelZeroEvenForFists()
        {
            var game = Game.instance;
            // Without a running game, damage asked for level 3 stays at the level-0 value of 10.
            Game.instance = null;
            Later(() => Game.instance = game);
            Assert.Equal(10f, Item(10f).GetDamage(1, 3f));
            // Fists' prefix raises the level first; the menu fix must still have the last word.
            WorldLevel(2);
            FistsSettings(true, 1f);
            Assert.Equal(10f, Fists(Player.m_localPlayer = Make<Player>()).GetDamage(1, 0f));
        }

        /// <summary>
        /// The owner and any stored health are written into the ZDO before WearNTear is added, so
        /// the piece starts with them already in place.
        /// </summary>
        private (WearNTear, ZDO) Piece(long owner, float? health = null)
        {
            var go = Make("piece", typeof(ZNetView));
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.m_owner = owner;
            if (health is float h) zdo.Set(ZDOVars.s_health, h);
            return (go.AddComponent<WearNTear>(), zdo);
        }

        [Fact]
        public void OwnerWritesFullHealthIntoANewPiece()
        {
            WorldLevel(1);
            var (piece, zdo) = Piece(ZNet.GetUID());
            // The owner of a new piece at world level 1 stores 1000 health, and the piece shows
            // full.
            Assert.Equal(1000f, zdo.GetFloat(ZDOVars.s_health, -1f));
            Assert.Equal(1f, Shown(piece));
        }

        [Fact]
        public void PieceHealthNonOwnerStoredValueAndLevelZero()
        {
            WorldLevel(3);
            var (other, otherZdo) = Piece(ZNet.GetUID() + 1);
            // A non-owner stores nothing (the -1 fallback comes back), yet the piece still shows
            // full.
            Assert.Equal(-1f, otherZdo.GetFloat(ZDOVars.s_health, -1f));
            Assert.Equal(1f, Shown(other));
            // A stored 0 is kept as it is and shows broken, not refilled.
            var (broken, brokenZdo) = Piece(ZNet.GetUID(), 0f);
            Assert.Equal(0f, brokenZdo.GetFloat(ZDOVars.s_health, -1f));
            Assert.Equal(0f, Shown(broken));
            Game.m_worldLevel = 0;
            // At world level 0 nothing is written and the piece shows 0.
            var (plain, plainZdo) = Piece(ZNet.GetUID());
            Assert.Equal(-1f, plainZdo.GetFloat(ZDOVars.s_health, -1f));
            Assert.Equal(0f, Shown(plain));
        }

        // A food worth 40/30/10 that has faded to 20/15/5.
        private Player Fed()
        {
            var player = Make<Player>();
            var item = new ItemDrop.ItemData();
            item.m_shared.m_food = 40f;
            item.m_shared.m_foodStamina = 30f;
            item.m_shared.m_foodEitr = 10f;
            player.GetFoods().Add(new Player.Food { m_item = item, m_time = 100f, m_health = 20f, m_stamina = 15f, m_eitr = 5f });
            return player;
        }

        private static float[] Total(Player player)
        {
            player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            return new[] { hp, stamina, eitr };
        }

        /// <summary>
        /// Order matches Food's parameters, which Food sets by index.
        /// </summary>
        private static readonly string[] FoodKeys =
            { "No food decay", "Food health modifier", "Food stamina modifier", "Food eitr modifier" };

        private void Food(bool noDecay, float health, float stamina, float eitr)
        {
            object[] values = { noDecay, health, stamina, eitr };
            for (int i = 0; i < 4; i++) Set("Food and rest", FoodKeys[i], values[i]);
        }

        [Fact]
        public void DefaultsCountAFadedFoodInFull()
        {
            foreach (string key in FoodKeys) Set("Food and rest", key, Host.Entry("Food and rest", key).DefaultValue);
            // Against the totals with decay, a base of 25/50/0 is left once the faded 20/15/5 is
            // taken off; counting the food in full gives 25 + 40, 50 + 30 and 0 + 10.
            Assert.Equal(new[] { 65f, 80f, 10f }, Total(Fed()));
        }

        [Fact]
        public void FoodDecayAndModifiersScaleOnlyWhatFoodsGive()
        {
            Food(false, 1f, 1f, 1f);
            var player = Fed();
            // With decay and modifiers of 1, the faded values count: 25 + 20, 50 + 15, 0 + 5.
            Assert.Equal(new[] { 45f, 65f, 5f }, Total(player));
            Food(false, 1.5f, 1f, 0.5f);
            // Modifiers scale only the food's part: 25 + 20 × 1.5 = 55 health and 5 × 0.5 = 2.5
            // eitr, while the base 25 is untouched.
            Assert.Equal(new[] { 55f, 65f, 2.5f }, Total(player));
            // A food whose time ran out is not pinned back to full.
            var gone = new ItemDrop.ItemData();
            gone.m_shared.m_food = 50f;
            player.GetFoods().Add(new Player.Food { m_item = gone });
            Food(true, 1f, 1f, 1f);
            // If the expired 50-health food were pinned to full, health would read 115; it adds
            // nothing.
            Assert.Equal(new[] { 65f, 80f, 10f }, Total(player));
        }

        /// <summary>
        /// Adds a Rested effect with a 1.5 regen multiplier to the object database for the test,
        /// and removes it afterwards.
        /// </summary>
        private SE_Rested Registered()
        {
            var se = new SE_Rested { m_name = "Rested", m_healthRegenMultiplier = 1.5f };
            ObjectDB.instance.m_StatusEffects.Add(se);
            Later(() => ObjectDB.instance.m_StatusEffects.Remove(se));
            return se;
        }

        [Fact]
        public void RestedDurationIsScaledWithoutCompounding()
        {
            Set("Food and rest", "Rested duration modifier", 2f);
            Registered();
            var player = Make<Player>();
            player.m_comfortLevel = 3;
            var rested = (SE_Rested)player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
            // Adding Rested again with its reset flag keeps 1200 rather than doubling it again,
            // and the base and per-comfort values stay 480 and 60, so the scaling lands on m_ttl
            // alone.
            Assert.Equal(1200f, rested.m_ttl);
            Assert.Equal((480f, 60f), (rested.m_baseTTL, rested.m_TTLPerComfortLevel));
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
            Assert.Equal(1200f, rested.m_ttl);
        }

        [Fact]
        public void RestedRegenIsTheRegisteredTimesTheModifier()
        {
            Set("Food and rest", "Rested health regen modifier", 2f);
            var registered = Registered();
            var rested = (SE_Rested)Make<Player>().GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
            Host.Frames(3);
            // The player's copy ends at the registered 1.5 times the modifier 2; updating the
            // registered effect itself leaves it at 1.5.
            Assert.Equal(3f, rested.m_healthRegenMultiplier);
            registered.UpdateStatusEffect(0.02f);
            Assert.Equal(1.5f, registered.m_healthRegenMultiplier);
        }

        /// <summary>
        /// Every shield is made at world level 2 with 50 block power; a timed bonus of 1 is read as
        /// being unable to parry.
        /// </summary>
        private static ItemDrop.ItemData Shield(ItemDrop.ItemData.ItemType type, float timedBonus)
        {
            var item = new ItemDrop.ItemData { m_worldLevel = 2 };
            item.m_shared.m_itemType = type;
            item.m_shared.m_blockPower = 50f;
            item.m_shared.m_timedBlockBonus = timedBonus;
            return item;
        }

        private const ItemDrop.ItemData.ItemType ShieldType = ItemDrop.ItemData.ItemType.Shield;

        [Fact]
        public void ShieldThatCantParryGainsBlockPerWorldLevel()
        {
            Set("Combat", "Tower shield world-level block bonus", 40f);
            // A shield that can't parry gains 40 per level: 50 + 40 × 2 = 130; a parry bonus of
            // 1.5 or a weapon type keeps 50.
            Assert.Equal(130f, Shield(ShieldType, 1f).GetBaseBlockPower(1));
            Assert.Equal(50f, Shield(ShieldType, 1.5f).GetBaseBlockPower(1));
            Assert.Equal(50f, Shield(ItemDrop.ItemData.ItemType.OneHandedWeapon, 1f).GetBaseBlockPower(1));
        }

        [Fact]
        public void ShieldTooltipShowsItsLevelThenTheItemsOwnCounts()
        {
            Set("Combat", "Tower shield world-level block bonus", 40f);
            var tower = Shield(ShieldType, 1f);
            // The tooltip shows the level it is given: 50 + 40 × 3 = 170, while the item
            // afterwards still reads its own level 2.
            Assert.Contains("Block: 170", ItemDrop.ItemData.GetTooltip(tower, 1, false, 3f));
            Assert.Equal(130f, tower.GetBaseBlockPower(1));
            // A tooltip that throws leaves no level behind either.
            Assert.Throws<NullReferenceException>(() => ItemDrop.ItemData.GetTooltip(null, 1, false, 3f));
            Assert.Equal(130f, tower.GetBaseBlockPower(1));
        }
    }
}
