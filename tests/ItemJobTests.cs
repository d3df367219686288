/*
 * Places items with the host's chest, put and give commands, presses the plugin's buttons, and
 * reads the grid back as "x,y name xcount" text ordered by row, then column. It covers chest and
 * player sorts with the direction flip on a repeated click, and the abort when the grid has too
 * few cells. It also covers stack all and take all with their merging of partial stacks, the item
 * category table and the type order, and which vanilla buttons stay visible.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Sorting, stack all, take all and the vanilla buttons, on items placed with the host's commands.</summary>
    public class ItemJobTests
    {
        /// <summary>
        /// Four stacks at scattered cells of chest 1. The first weight sort puts the wood (10 at
        /// weight 2, 20 in all) ahead of the sword (1 at weight 3), which fits ranking by the
        /// weight of the whole stack, heaviest first.
        /// </summary>
        private const string Chest = "chest 1 2 0 0\nput 1 $item_wood 10 weight=2\nput 1 $item_stone 5 at=3,1\n"
            + "put 1 $item_coal 4 weight=0.5 at=5,2\nput 1 Sword 1 type=OneHandedWeapon stack=1 weight=3 at=7,3";

        // The sort directions are the plug-in's statics; each test starts from no sort made yet.
        public ItemJobTests()
        {
            SortState.Clear();
            PlayerSortState.Clear();
        }

        private static Inventory ChestInventory(string id = "1") => Host.Find("Chest " + id).GetComponent<Container>().GetInventory();

        private static string Items(Inventory inventory) => string.Join("; ", inventory.GetAllItems()
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_gridPos.x},{i.m_gridPos.y} {i.m_shared.m_name} x{i.m_stack}"));

        [Theory]
        [InlineData("VIT_SortName", "$item_coal x4; $item_stone x5; Sword x1; $item_wood x10", "$item_wood x10; Sword x1; $item_stone x5; $item_coal x4")]
        [InlineData("VIT_SortWeight", "$item_wood x10; $item_stone x5; Sword x1; $item_coal x4", "$item_coal x4; Sword x1; $item_stone x5; $item_wood x10")]
        [InlineData("VIT_SortType", "$item_wood x10; $item_stone x5; $item_coal x4; Sword x1", "Sword x1; $item_coal x4; $item_stone x5; $item_wood x10")]
        public void J5_a_chest_sort_lays_items_from_the_origin_and_the_same_button_flips_it(string button, string first, string second)
        {
            using var host = Host.Start();
            host.RunAll(Chest + "\nopen 1\nclick " + button);
            // Builds the expected text for items packed along row 0 from x=0 in the listed order;
            // for the first name sort that is 0,0 $item_coal x4; 1,0 $item_stone x5 and so on.
            string Laid(string order) => string.Join("; ", order.Split("; ").Select((item, i) => $"{i},0 {item}"));
            Assert.Equal(Laid(first), Items(ChestInventory()));
            // A second click on the same button reverses the order it made.
            host.Run("click " + button);
            Assert.Equal(Laid(second), Items(ChestInventory()));
        }

        [Fact]
        public void J5_sorting_with_no_chest_open_is_logged_and_an_empty_chest_sorts_to_nothing()
        {
            using var host = Host.Start();
            host.RunAll(Chest + "\nopen");
            string before = Items(ChestInventory());
            Assert.StartsWith("nothing to click on", host.Run("click VIT_SortName"));
            // The storage panel is hidden without a chest; the button's own handler is run anyway.
            Host.Find("VIT_SortName").GetComponent<Button>().onClick.Invoke();
            // The handler only logs, and the chest keeps the items the setup placed.
            Assert.Contains(Logger.Lines, l => l.EndsWith("Cannot sort: no container is open."));
            Assert.Equal(before, Items(ChestInventory()));
            // An empty chest must sort without any error line in the log.
            host.RunAll("close\nchest 2 4 0 0\nopen 2\nclick VIT_SortType");
            Assert.Empty(ChestInventory("2").GetAllItems());
            Assert.DoesNotContain(Logger.Lines, l => l.StartsWith("[Error"));
        }

        [Theory]
        [InlineData("VIT_PlayerSortName", "$item_stone x50; $item_stone x10; Sword x1; $item_wood x35", "$item_wood x35; Sword x1; $item_stone x50; $item_stone x10")]
        [InlineData("VIT_PlayerSortWeight", "$item_stone x50; $item_wood x35; $item_stone x10; Sword x1", "Sword x1; $item_stone x10; $item_wood x35; $item_stone x50")]
        [InlineData("VIT_PlayerSortType", "$item_wood x35; $item_stone x50; $item_stone x10; Sword x1", "Sword x1; $item_stone x50; $item_stone x10; $item_wood x35")]
        public void J6_a_player_sort_merges_and_orders_rows_1_on_leaving_row_0_and_flips(string button, string first, string second)
        {
            using var host = Host.Start();
            // Row 0 holds a torch and 20 wood, which the sort leaves in place. The other stacks
            // merge before ordering: wood 20 + 15 = 35, and stone 30 + 30 = 60, split as 50 and
            // 10.
            host.RunAll("give Torch 1 type=Torch stack=1 at=0,0\ngive $item_wood 20 weight=2 at=5,0\ngive $item_stone 30 weight=3 at=1,3\n"
                + "give $item_wood 20 at=3,2\ngive $item_stone 30 at=2,1\ngive $item_wood 15 at=6,3\n"
                + "give Sword 1 type=OneHandedWeapon stack=1 weight=4 at=7,2\nopen\nclick " + button);
            // Row 0 keeps its two items where they were, and the sorted stacks are packed into row
            // 1 from x=0.
            string Laid(string order) => "0,0 Torch x1; 5,0 $item_wood x20; " + string.Join("; ", order.Split("; ").Select((item, i) => $"{i},1 {item}"));
            Assert.Equal(Laid(first), Items(host.Player.GetInventory()));
            host.Run("click " + button);
            Assert.Equal(Laid(second), Items(host.Player.GetInventory()));
        }

        [Fact]
        public void J6_too_few_cells_leaves_the_inventory_as_it_was()
        {
            using var host = Host.Start();
            host.RunAll("give Wood 10 at=0,1\ngive Wood 10 at=1,1");
            // Together with the two wood stacks, these thirty fill all 32 cells.
            for (int i = 0; i < 30; i++) host.Run($"give Thing{i} 1 stack=1");
            Inventory inventory = host.Player.GetInventory();
            inventory.GetItemAt(7, 0).m_gridPos = new Vector2i(7, 3); // two stacks on one cell: 25 stacks for 24 cells
            string before = Items(inventory);
            host.RunAll("open\nclick VIT_PlayerSortName");
            Assert.Contains(Logger.Lines, l => l.EndsWith("Player inventory sorting aborted: not enough regular inventory cells."));
            // The abort leaves every stack where it was, including the two that share a cell.
            Assert.Equal(before, Items(inventory));
        }

        [Fact]
        public void J7_stack_all_stacks_into_the_chest_then_merges_its_partial_stacks()
        {
            using var host = Host.Start();
            // Wood: the chest's 85 plus the player's 20 make 105, left as 50, 50 and 5. Stone: 40
            // + 30 = 70, which tops 0,2 up to 50 and puts 20 in the first free cell, 1,0. Flint 12
            // + 13 merge into the stack at 5,2. The resin has no match in the chest, and it stays
            // with the player along with the helmet.
            host.RunAll("give Wood 20 weight=2\ngive Stone 30\ngive Helmet 1 type=Helmet stack=1\ngive Resin 4\nchest 1 2 0 0\n"
                + "put 1 Wood 10 at=0,0\nput 1 Wood 30 at=4,0\nput 1 Wood 45 at=2,1\nput 1 Stone 40 at=0,2\nput 1 Flint 12 at=5,2\n"
                + "put 1 Flint 13 at=6,2\nput 1 Helmet 1 at=7,3\nopen 1\nclick VIT_StackAll");
            const string stacked = "0,0 Wood x50; 1,0 Stone x20; 4,0 Wood x50; 2,1 Wood x5; 0,2 Stone x50; 5,2 Flint x25; 7,3 Helmet x1";
            Assert.Equal(stacked, Items(ChestInventory()));
            Assert.Equal("2,0 Helmet x1; 3,0 Resin x4", Items(host.Player.GetInventory()));
            host.Run("click VIT_StackAll"); // nothing left to stack
            Assert.Equal(stacked, Items(ChestInventory()));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Partial_stacks_merge_only_with_the_same_item_at_the_same_quality(bool storage)
        {
            using var host = Host.Start();
            string put = storage ? "put 1" : "give";
            // The two wood 30s merge into 50 and 10, the third wood (raised to quality 2 below)
            // keeps its 15, and the two axes stay single.
            host.RunAll($"chest 1 2 0 0\n{put} Wood 30 at=1,1\n{put} Wood 30 at=2,1\n{put} Wood 15 at=3,1\n{put} Axe 1 stack=1 at=4,1\n{put} Axe 1 at=5,1");
            Inventory inventory = storage ? ChestInventory() : host.Player.GetInventory();
            inventory.GetItemAt(3, 1).m_quality = 2;
            // The same merge rule is checked through both paths: stack all in the chest and a
            // player sort.
            host.RunAll(storage ? "open 1\nclick VIT_StackAll" : "open\nclick VIT_PlayerSortName");
            Assert.Equal(new[] { "Axe q1 x1", "Axe q1 x1", "Wood q1 x10", "Wood q1 x50", "Wood q2 x15" },
                inventory.GetAllItems().Select(i => $"{i.m_shared.m_name} q{i.m_quality} x{i.m_stack}").OrderBy(s => s));
        }

        [Fact]
        public void Sort_direction_flips_per_button_is_kept_apart_for_the_player_and_resets_after_stack_all()
        {
            using var host = Host.Start();
            host.RunAll(Chest + "\nopen 1");
            // Clicks a button and returns the name in the chest's first cell, which shows the
            // direction that button sorted in.
            string First(string click) { host.Run("click " + click); return ChestInventory().GetItemAt(0, 0).m_shared.m_name; }
            // Trace: the first name sort puts coal first. The player's name button keeps a
            // direction of its own, so the next chest name click flips to wood. The weight button
            // also has its own direction and first gives wood. Stack all resets the directions, so
            // the weight sort starts with wood again, then flips to coal.
            Assert.Equal("$item_coal", First("VIT_SortName"));
            host.Run("click VIT_PlayerSortName");
            Assert.Equal("$item_wood", First("VIT_SortName"));
            Assert.Equal("$item_wood", First("VIT_SortWeight"));
            host.Run("click VIT_StackAll");
            Assert.Equal("$item_wood", First("VIT_SortWeight"));
            Assert.Equal("$item_coal", First("VIT_SortWeight"));
        }

        [Theory]
        [InlineData("$ITEM_Stone", Type.Misc, 0f, 1)]
        [InlineData("Trout", Type.Fish, 0f, 8)]
        [InlineData("Nails", Type.Material, 0f, 9)]
        [InlineData("Bread", Type.Consumable, 25f, 10)]
        [InlineData("Potion", Type.Consumable, 0f, 11)]
        [InlineData("Cape", Type.Shoulder, 0f, 17)]
        [InlineData("Hair", Type.Customization, 0f, 19)]
        public void Item_category_comes_from_the_name_table_first_then_the_type(string name, Type type, float food, int category)
        {
            // The name table is read before the type: $ITEM_Stone is typed Misc yet gets 1. Among
            // Consumables, Bread with food 25 gets 10 and Potion with no food gets 11.
            var item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_food = food } };
            Assert.Equal(category, ItemCategorySort.GetCategory(item));
        }

        [Fact]
        public void Type_order_flips_only_the_category_names_stay_ascending_and_bigger_stacks_lead()
        {
            ItemDrop.ItemData Item(string name, int stack, Type type = Type.Material) =>
                new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type } };
            var items = new List<ItemDrop.ItemData> { Item("$item_wood", 3), Item("$item_stone", 5), Item("Sword", 1, Type.OneHandedWeapon),
                Item("$item_stone", 9), Item("$item_flint", 2) };
            // With the flag false, the weapon comes first, the stone of 9 leads the stone of 5,
            // and the other names run in ascending order.
            var ordered = ItemCategorySort.Order(items, false, i => Localization.instance.Localize(i.m_shared.m_name));
            Assert.Equal(new[] { "Sword x1", "$item_flint x2", "$item_stone x9", "$item_stone x5", "$item_wood x3" },
                ordered.Select(i => $"{i.m_shared.m_name} x{i.m_stack}"));
        }

        [Theory]
        [InlineData("Text")]
        [InlineData("Icon")]
        public void J8_take_all_moves_the_chest_to_the_player_but_not_on_the_click_that_ends_a_drag(string mode)
        {
            using var host = Host.Start();
            host.RunAll($"set Storage.TakeAllMode {mode}\ngive Wood 45 weight=2\nchest 1 2 0 0\nput 1 Wood 20\nput 1 Stone 30 at=3,1\nopen 1");
            Transform button = Host.Find("VIT_TakeAll").transform;
            // Text mode keeps the Text child showing, while Icon mode adds an Icon child.
            Assert.Equal(mode == "Text", button.Find("Text").gameObject.activeSelf);
            Assert.Equal(mode != "Text", button.Find("Icon") != null);
            // The click that ends this drag must not take anything.
            host.Run("drag VIT_TakeAll 0 -20 3");
            Assert.Equal("0,0 Wood x20; 3,1 Stone x30", Items(ChestInventory()));
            // The player's 45 wood plus the chest's 20 make 65: 50 fill the first cell and 15 the
            // next, and the stone goes to the third cell.
            host.Run("click VIT_TakeAll");
            Assert.Empty(ChestInventory().GetAllItems());
            Assert.Equal("0,0 Wood x50; 1,0 Wood x15; 2,0 Stone x30", Items(host.Player.GetInventory()));
        }

        [Theory]
        [InlineData(true, false, true, false, false, false)]
        [InlineData(false, false, false, false, true, true)]
        [InlineData(false, true, false, true, false, false)]
        public void J11_vanilla_buttons_hidden_when_replaced_or_hidden_by_config(bool showStack, bool hideStack, bool showTake, bool hideTake,
            bool stackShown, bool takeShown)
        {
            // The cases are: both buttons replaced by the plugin's own, neither replaced nor
            // hidden, and both hidden by config; a vanilla button shows only in the second case.
            using var host = Host.Start();
            // Two frames let the rebuild from the settings run before the chest opens.
            host.RunAll($"set Storage.ShowStackAllButton {showStack}\nset Storage.HideVanillaStackAllButton {hideStack}\n"
                + $"set Storage.ShowTakeAllButton {showTake}\nset Storage.HideVanillaTakeAllButton {hideTake}\nframes 2\nchest 1 2 0 0\nopen 1");
            Assert.Equal(stackShown, host.Gui.m_stackAllButton.gameObject.activeSelf);
            Assert.Equal(takeShown, host.Gui.m_takeAllButton.gameObject.activeSelf);
            Assert.Equal(showStack, Host.Find("VIT_StackAll") != null);
            Assert.Equal(showTake, Host.Find("VIT_TakeAll") != null);
        }
    }
}
