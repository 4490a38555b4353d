/*
 * Items kept at death, grave slots on the game's Take All and with SeneaL UI's smart grab and
 * Take All button, Eikthyr's Surtling Core: deaths, grave looting and a boss kill driven
 * through the game stand-in (SetHealth(0), Container.Interact, the Take All answer, CharacterDrop).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using SeneaLUI;
using SeneaLUI.Inv;
using UnityEngine;
using Xunit;
using Item = ItemDrop.ItemData;

namespace SecondServer.Tests
{
    public class DeathTests : HostTest
    {
        /// <summary>
        /// Makes the local player with an 8-wide bag of the given number of rows; Fill assumes this
        /// width.
        /// </summary>
        private Player Me(int rows = 4)
        {
            var p = Player.m_localPlayer = Make<Player>();
            p.m_inventory = new Inventory("Inventory", null, 8, rows);
            return p;
        }

        private static Item Put(Inventory inv, int x, int y, int stack = 1)
        {
            var i = new Item { m_stack = stack };
            inv.AddItem(i, new Vector2i(x, y));
            return i;
        }

        /// <summary>
        /// Writes each item's cell as x then y, so an item at (0, 2) reads "02".
        /// </summary>
        private static string Cells(params Item[] items) => string.Join(" ", items.Select(i => $"{i.m_gridPos.x}{i.m_gridPos.y}"));

        /// <summary>
        /// Fills every empty cell with a single item and returns those items, so a test can free
        /// exactly them again.
        /// </summary>
        private static List<Item> Fill(Inventory inv)
        {
            var all = new List<Item>();
            for (int y = 0; y < inv.GetHeight(); y++)
                for (int x = 0; x < 8; x++)
                    if (inv.GetItemAt(x, y) == null) all.Add(Put(inv, x, y));
            return all;
        }

        // the game's death: health 0 makes the grave
        private Container Die(Player p)
        {
            p.SetHealth(0f);
            // The newest tombstone is taken as this death's grave and destroyed when the test
            // ends.
            var g = UnityEngine.Object.FindObjectsOfType<TombStone>().Last();
            Later(() => UnityEngine.Object.Destroy(g.gameObject));
            return g.GetComponent<Container>();
        }

        /// <summary>
        /// This setting lives in the UI plugin's own config, so that config is passed instead of
        /// this plugin's.
        /// </summary>
        private void SmartGrabOnOpen(bool on) => Set("Graves", "Smart grab on open", on, Chainloader.PluginInfos["seneaL.valheim.ui"].Instance.Config);

        // the cells still in the bag after a death with items on the hotbar (one equipped, one a
        // quest item), rows 1 and 2 and, in a SeneaL bag, its action (2,4) and food (3,4) cells
        private string Kept(int rows = 4, bool local = true)
        {
            var p = Me(rows);
            // The dying player stops being the local one, so nothing is expected to be kept.
            if (!local) Player.m_localPlayer = Make<Player>();
            var inv = p.GetInventory();
            Put(inv, 1, 0).m_equipped = true;
            Put(inv, 2, 0).m_shared.m_questItem = true;
            foreach (var (x, y) in new[] { (0, 0), (0, 1), (0, 2), (2, 4), (3, 4) }) Put(inv, x, y);
            Die(p);
            // Sorting by x × 10 + y lists cells column by column, e.g. "00 01" before "24".
            return Cells(inv.GetAllItems().OrderBy(i => i.m_gridPos.x * 10 + i.m_gridPos.y).ToArray());
        }

        [Fact]
        public void DeathKeepsHotbarAndSecondRowButNotEquippedOrQuestItems() => Assert.Equal("00 01", Kept());

        [Fact]
        public void SeneaLLayoutKeepsItsActionAndFoodCellsNotRowOne()
        {
            // In a five-row bag, row one's (0, 1) is not kept but the action cell (2, 4) and food
            // cell (3, 4) are, each until its own switch is turned off.
            Assert.Equal("00 24 34", Kept(5));
            Set("Death", "Keep SeneaL action slots", false);
            Assert.Equal("00 34", Kept(5));
            Set("Death", "Keep SeneaL food slots", false);
            Assert.Equal("00", Kept(5));
        }

        [Fact]
        public void SwitchesOffOrAnotherPlayersDeathKeepNothing()
        {
            Assert.Equal("", Kept(4, false));
            Set("Death", "Keep second row without SeneaL", false);
            Assert.Equal("00", Kept());
            Set("Death", "Keep hotbar", false);
            Assert.Equal("", Kept());
            foreach (var key in new[] { "Keep SeneaL action slots", "Keep SeneaL food slots" }) Set("Death", key, false);
            // The hotbar was switched off above, so with both layout switches off nothing is kept.
            Assert.Equal("", Kept(5));
        }

        [Fact]
        public void TakeAllOnOwnGraveMovesPickedUpItemsOutOfOldCells()
        {
            SmartGrabOnOpen(false);
            var me = Me();
            var inv = me.GetInventory();
            Item a = Put(inv, 0, 2), b = Put(inv, 0, 3);
            var grave = Die(me);
            var p = Put(inv, 0, 2);
            grave.Interact(me, false, false);
            // The dead items return to their old cells 02 and 03, and p, picked up into 02
            // meanwhile, moves on to 13.
            Assert.Equal("02 03 13", Cells(a, b, p));
            Assert.Equal(0, grave.GetInventory().NrOfItems());
        }

        [Fact]
        public void FullBagSwapsIntoGraveOnlyWhenOnAndItemsOutOfThisGraveStayPut()
        {
            SmartGrabOnOpen(false);
            // With swapping off, an item already in a dead item's cell stays, and the dead item
            // takes a free cell instead.
            Set("Death", "Swap into grave when full", false);
            var me = Me();
            var inv = me.GetInventory();
            Item a = Put(inv, 0, 2), b = Put(inv, 1, 2);
            var grave = Die(me);
            var ginv = grave.GetInventory();
            var p = Put(inv, 0, 2);
            Fill(inv);
            // Freeing b's old cell leaves just one empty place in an otherwise full bag.
            inv.RemoveItem(inv.GetItemAt(1, 2));
            grave.Interact(me, false, false);
            Assert.Equal("02 12", Cells(p, a)); // p stays, a takes the one free cell, b's
            Set("Death", "Swap into grave when full", true);
            grave.Interact(me, false, false);
            Assert.Equal(new[] { b }, ginv.GetAllItems()); // a came out of this grave: not swapped
            // the player swaps a and p: now p (worn) blocks b's cell
            (a.m_gridPos, p.m_gridPos) = (p.m_gridPos, a.m_gridPos);
            p.m_equipped = true;
            // The worn p in b's cell is swapped into the grave and unworn, so b gets its cell
            // back.
            grave.Interact(me, false, false);
            Assert.Equal(new[] { p }, ginv.GetAllItems());
            Assert.False(p.m_equipped);
            Assert.Equal("12", Cells(b));
        }

        [Fact]
        public void SomeoneElsesGraveOrSwitchOffLeavesTheBag()
        {
            SmartGrabOnOpen(false);
            var me = Me();
            var inv = me.GetInventory();
            var a = Put(inv, 0, 2);
            var mine = Die(me);
            var other = Make<Player>();
            var b = Put(other.GetInventory(), 1, 2);
            var theirs = Die(other);
            Item p = Put(inv, 0, 2), q = Put(inv, 1, 2);
            theirs.RPC_TakeAllResponse(0L, true); // the game's Take All in the grave's window
            Set("Death", "Restore grave slots", false);
            mine.Interact(me, false, false);
            // Neither grave restores cells here: p and q stay, and the dead items fill the first
            // free cells, b at 00 and a at 10.
            Assert.Equal("02 12 00 10", Cells(p, q, b, a));
        }

        [Fact]
        public void OpeningOwnGraveWithSeneaLSmartGrabsIntoOldCells()
        {
            SmartGrabOnOpen(true);
            var me = Me(5);
            var inv = me.GetInventory();
            Item a = Put(inv, 0, 2), b = Put(inv, 0, 3);
            var grave = Die(me);
            var p = Put(inv, 0, 2);
            // A locked cell (1, 3) is skipped, so p is pushed past it from 02 to 23.
            Slots.LockedCells.Add((1, 3));
            Later(() => Slots.LockedCells.Remove((1, 3)));
            grave.Interact(me, false, false);
            Assert.Equal("02 03 23", Cells(a, b, p));
            // the open gives the grave's time: an item grabbed out of it into another's cell stays
            Set("Death", "Swap into grave when full", false);
            me = Me(5);
            inv = me.GetInventory();
            (a, b) = (Put(inv, 0, 2), Put(inv, 1, 2));
            grave = Die(me);
            Put(inv, 0, 2);
            Fill(inv);
            inv.RemoveItem(inv.GetItemAt(1, 2));
            grave.Interact(me, false, false);
            Assert.Equal("12", Cells(a));
            Set("Death", "Swap into grave when full", true);
            grave.Interact(me, false, false);
            Assert.Equal(new[] { b }, grave.GetInventory().GetAllItems());
        }

        [Fact]
        public void SeneaLTakeAllButtonRestoresOwnGraveOnly()
        {
            SmartGrabOnOpen(true);
            Set("Death", "Swap into grave when full", false);
            var me = Me(5);
            var inv = me.GetInventory();
            Item a = Put(inv, 0, 2), b = Put(inv, 1, 2), wood = Put(inv, 2, 2, 10);
            var grave = Die(me);
            var ginv = grave.GetInventory();
            Item p = Put(inv, 0, 2), more = Put(inv, 5, 3, 5);
            foreach (var i in new[] { wood, more }) { i.m_shared.m_name = "Wood"; i.m_shared.m_maxStackSize = 50; }
            var fill = Fill(inv);
            // The bag is full, so opening the grave moves nothing and all three dead items stay in
            // it.
            grave.Interact(me, false, false); // full bag: everything stays in the grave
            Assert.Equal(3, ginv.NrOfItems());
            fill.ForEach(i => inv.RemoveItem(i));
            // The Take All button restores a and b to their cells, moves p to 03, and the 10 wood
            // joins the 5 already held into one stack of 15.
            UiPlugin.TakeAllButton.onClick.Invoke();
            Assert.Equal(0, ginv.NrOfItems());
            Assert.Equal("02 12 03", Cells(a, b, p));
            Assert.Equal(15, Assert.Single(inv.GetAllItems(), i => i.m_shared.m_name == "Wood").m_stack);
            // The button leaves manual slot mode off.
            Assert.False(Slots.Manual);
            // another player's grave: SeneaL's own Take All, into the first free cell
            var other = Make<Player>();
            var c = Put(other.GetInventory(), 0, 3);
            var theirs = Die(other);
            theirs.Interact(me, false, false);
            UiPlugin.TakeAllButton.onClick.Invoke();
            // The other player's item lands in the first free cell 00, and p stays at 03.
            Assert.Equal("00 03", Cells(c, p));
        }

        /// <summary>
        /// Registers the core prefab so a boss kill can drop one; it is removed when the test ends.
        /// </summary>
        private void SurtlingCore()
        {
            var core = Make("SurtlingCore", typeof(ItemDrop), typeof(Rigidbody));
            ZNetScene.instance.m_prefabs.Add(core);
            Later(() => ZNetScene.instance.m_prefabs.Remove(core));
        }

        // Eikthyr (or another) dies at the origin, centre 0.9 m up; the cores dropped, cleared away
        private ItemDrop[] KillEikthyr(string name = "Eikthyr(Clone)")
        {
            // A character with this name and a drop table is killed through the game's own health
            // call.
            Make(name, typeof(Character), typeof(CharacterDrop)).GetComponent<Character>().SetHealth(0f);
            var cores = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "SurtlingCore(Clone)").ToArray();
            // Dropped cores are found by their clone name and destroyed, so the next kill counts
            // only its own drops.
            foreach (var d in cores) UnityEngine.Object.Destroy(d.gameObject);
            return cores;
        }

        [Fact]
        public void EikthyrDropsOneCoreAtWorldLevelOncePerCharacter()
        {
            SurtlingCore();
            int level = Game.m_worldLevel;
            Game.m_worldLevel = 3;
            Later(() => Game.m_worldLevel = level);
            var console = Console.Out;
            var text = new StringWriter();
            // The console is captured to check that a message-center line is written for the drop.
            Console.SetOut(text);
            Later(() => Console.SetOut(console));
            // The local player stands 40 m from the kill, close enough for a core.
            Me().transform.position = new Vector3(40f, 0f, 0f);
            // One core drops within 0.5 m of the centre, at world level 3; a second kill by the
            // same character drops none.
            var core = Assert.Single(KillEikthyr());
            Assert.True(Vector3.Distance(core.transform.position, new Vector3(0f, 0.9f, 0f)) <= 0.5f);
            Assert.Equal(3, core.m_itemData.m_worldLevel);
            Assert.Contains("[Message Center]", text.ToString());
            Assert.Empty(KillEikthyr());
        }

        [Fact]
        public void NoCoreWithoutPrefabFarAwayOrDeadAndTheCharacterStaysEligible()
        {
            var me = Me();
            // No core drops without a registered prefab, and none for a character with another
            // name.
            Assert.Empty(KillEikthyr());
            SurtlingCore();
            Assert.Empty(KillEikthyr("Troll(Clone)"));
            // At 50 m no core drops and at 49 m one does; since none dropped before, the character
            // is still eligible.
            me.transform.position = new Vector3(50f, 0f, 0f);
            Assert.Empty(KillEikthyr());
            me.transform.position = new Vector3(49f, 0f, 0f);
            Assert.Single(KillEikthyr());
            // A fresh local player who has died gets no core.
            Me().SetHealth(0f);
            Assert.Empty(KillEikthyr());
        }
    }
}
