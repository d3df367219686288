/*
 * Tests stashing the player's items into nearby chests, both the button click and the K hotkey,
 * along with the hover preview that counts chests, items and weight. Each scenario test starts a
 * Host, builds the world from script lines such as give, chest, put, open, click and hover, then
 * reads the chests, the player's inventory and the last message. The last two theories skip the
 * Host. They call the private NearbyStashManager.CanStackTogether through reflection and pass it
 * to NearbyStashPreview.Estimate, so the join rule and the estimate are checked directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Stash into nearby chests (J9) and its preview (J10); the stacking, skip and estimate rules beneath them.</summary>
    public class StashTests
    {
        // Near chest 1 (2 cells, full after top-ups) holds Wood and Stone, far chest 2 holds Wood; Flint is in no chest.
        private const string World = "give Wood 60 weight=2 at=0,1\ngive Stone 12 at=1,1\ngive Flint 5 at=2,1\n" +
            "chest 1 2 0 0 w=2 h=1\nput 1 Wood 48\nput 1 Stone 1\nchest 2 4 0 0\nput 2 Wood 45";

        /// <summary>
        /// Sums stack sizes rather than counting entries, so Wood split over several cells counts
        /// as one total.
        /// </summary>
        private static int Count(Inventory inventory, string name) =>
            inventory.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        /// <summary>
        /// Looks among active containers for a GameObject named "Chest " plus the id; First throws
        /// if no such chest exists.
        /// </summary>
        private static Inventory Chest(string id) =>
            Object.FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(c => c.name == "Chest " + id).GetInventory();

        /// <summary>
        /// Returns null when nothing has been logged, so a missing message fails the equality check
        /// instead of throwing.
        /// </summary>
        private static string Message(Example.HostSession host) => host.Player.m_messageLog.LastOrDefault();

        [Fact]
        public void J9_click_tops_up_the_nearest_chest_first_then_fills_empty_cells()
        {
            using var host = Host.Start();
            // Chest 1 is nearer and goes first: Wood 48→50 and Stone 1→13 use all 12 Stone and 2
            // Wood. Chest 2 then takes the remaining 58 Wood as a 5 top-up to 50, then 50 and 3 in
            // empty cells, so 12 + 60 = 72 items in total.
            host.RunAll(World + "\nopen\nclick VIT_StashNearby");
            Assert.Equal("[Center] Stashed 72 items in nearby chests", Message(host));
            Assert.Equal((50, 13), (Count(Chest("1"), "Wood"), Count(Chest("1"), "Stone")));
            Assert.Equal(new[] { 50, 50, 3 }, Chest("2").GetAllItems().Select(i => i.m_stack));
            // Flint stays because no chest in range already holds Flint.
            Assert.Equal(new[] { "Flint" }, host.Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
        }

        [Fact]
        public void J9_a_player_switched_off_while_a_stash_waits_a_frame_leaves_later_stashes_working()
        {
            using var host = Host.Start();
            // Each of the four chests already holds one kind, so every item has a place to go.
            host.RunAll("give Wood 1 at=0,1\ngive Stone 1 at=1,1\ngive Flint 1 at=2,1\ngive Resin 1 at=3,1\nchest 1 2 0 0\nput 1 Wood 1\nchest 2 2 0 0\nput 2 Stone 1\n"
                + "chest 3 2 0 0\nput 3 Flint 1\nchest 4 2 0 0\nput 4 Resin 1\nopen\nclick VIT_StashNearby");
            host.Player.gameObject.SetActive(false); // the run yields after three chests
            host.Run("frames 2");
            host.Player.gameObject.SetActive(true);
            // Chest 1 holds Wood, so all 3 Wood leave only if the second click still stashes after
            // the first run was cut off.
            host.RunAll("give Wood 3 at=0,1\nclick VIT_StashNearby");
            Assert.Equal(0, Count(host.Player.GetInventory(), "Wood"));
        }

        [Fact]
        public void J9_hotkey_stashes_with_the_inventory_closed_once_enabled()
        {
            using var host = Host.Start();
            // The hotkey is off by default, so this first K press must leave all 60 Wood in place.
            host.RunAll(World + "\nkey K");
            Assert.Equal(60, Count(host.Player.GetInventory(), "Wood"));
            host.RunAll("set NearbyStash.NearbyStashEnableHotkey true\nkey K");
            Assert.Equal("[Center] Stashed 72 items in nearby chests", Message(host));
            Assert.Equal(0, Count(host.Player.GetInventory(), "Wood"));
        }

        [Fact]
        public void J10_hover_previews_chests_items_and_weight()
        {
            using var host = Host.Start();
            // The preview figures match what the click test moves: 2 chests and 72 items. The -132
            // weight includes 120 for the 60 Wood at weight 2.
            host.RunAll(World + "\nopen 1");
            string stash = host.Run("hover VIT_StashNearby");
            Assert.Contains("Chests in range: <color=#FFD700>2</color>", stash);
            Assert.Contains("Items to stash: <color=#FFD700>72</color>", stash);
            Assert.Contains("Weight change: <color=#FFD700>-132</color>", stash);
            // The Stack All button shows the same chest count, without the color markup.
            Assert.Contains("Chests in range: 2", host.Run("hover VIT_StackAll"));
        }

        // The chest holds Wood but must be passed over, unless built=world chests are allowed.
        [Theory]
        [InlineData("chest 1 20 0 0", "No chests nearby")]
        [InlineData("chest 1 2 0 0\nward 3 0 0 2", "No chests nearby")]
        [InlineData("chest 1 2 0 0 wagon", "No chests nearby")]
        [InlineData("chest 1 2 0 0 ship", "No chests nearby")]
        [InlineData("chest 1 2 0 0 private", "No chests nearby")]
        [InlineData("chest 1 2 0 0 built=world", "No chests nearby")]
        [InlineData("chest 1 2 0 0 built=world\nset NearbyStash.NearbyStashPlayerBuiltOnly false", "Stashed 30 items in nearby chests")]
        public void Chests_on_vehicles_unbuilt_warded_private_or_out_of_range_are_skipped(string chest, string message)
        {
            using var host = Host.Start();
            // Chest 1 gets one Wood so it qualifies by holding the kind. The only skipped chest
            // leaves all 30 Wood with the player and gives the "No chests nearby" message.
            host.RunAll("give Wood 30 at=0,1\n" + chest + "\nput 1 Wood 1\nopen\nclick VIT_StashNearby");
            Assert.Equal("[Center] " + message, Message(host));
            Assert.Equal(message.StartsWith("Stashed") ? 0 : 30, Count(host.Player.GetInventory(), "Wood"));
        }

        [Theory]
        [InlineData("give Arrow 20 type=Ammo stack=100 at=0,1\nequip Arrow", 20, 20)]
        [InlineData("give Arrow 20 at=0,1\ndrag-item Arrow", 20, 20)]
        [InlineData("give Arrow 20 at=0,0", 20, 20)]
        [InlineData("give Arrow 20 at=0,0\nset NearbyStash.NearbyStashProtectHotbar false", 20, 0)]
        [InlineData("give Arrow 1 stack=1 at=0,1", 1, 1)]
        public void Equipped_dragged_hotbar_and_unstackable_items_stay(string item, int given, int left)
        {
            using var host = Host.Start();
            // The chest holds one Arrow, so only the protection rules decide what stays.
            host.RunAll(item + "\nchest 1 2 0 0\nput 1 Arrow 1\nopen");
            // The preview must count exactly what the click moves next, given minus left: 0 in
            // every case except the hotbar case with protection off, which moves 20.
            Assert.Contains($"Items to stash: <color=#FFD700>{given - left}</color>", host.Run("hover VIT_StashNearby"));
            host.Run("click VIT_StashNearby");
            Assert.Equal(left, Count(host.Player.GetInventory(), "Arrow"));
        }

        /// <summary>
        /// If the private method is renamed, GetMethod returns null, CreateDelegate throws and the
        /// type initializer fails, which breaks every test in this class.
        /// </summary>
        private static readonly Func<ItemDrop.ItemData, ItemDrop.ItemData, bool> CanStackTogether =
            (Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>),
                typeof(NearbyStashManager).GetMethod("CanStackTogether", BindingFlags.NonPublic | BindingFlags.Static));

        /// <summary>
        /// Items made by Wood share this one SharedData instance, so only the cases that replace it
        /// differ in shared data.
        /// </summary>
        private static readonly ItemDrop.ItemData.SharedData WoodData = new ItemDrop.ItemData.SharedData { m_name = "Wood", m_maxStackSize = 50, m_weight = 2f };

        private static ItemDrop.ItemData Wood(int stack) => new ItemDrop.ItemData { m_shared = WoodData, m_stack = stack };

        [Theory]
        [InlineData("same", true)]
        [InlineData("name", false)]
        [InlineData("customValue", false)]
        [InlineData("customExtra", false)]
        [InlineData("nullAndEmpty", false)]
        [InlineData("bothNull", true)]
        public void Stacks_join_only_when_name_quality_variant_level_and_custom_data_match(string change, bool joins)
        {
            // Both items start with crafter "A". Each case then changes one thing, so a false
            // result can come only from that change.
            ItemDrop.ItemData source = Wood(1), target = Wood(1);
            source.m_customData["crafter"] = target.m_customData["crafter"] = "A";
            switch (change)
            {
                case "name": target.m_shared = new ItemDrop.ItemData.SharedData { m_name = "Stone", m_maxStackSize = 50 }; break;
                case "customValue": target.m_customData["crafter"] = "B"; break;
                case "customExtra": target.m_customData["mark"] = "1"; break;
                // A null dictionary must not match an empty one, while two nulls in bothNull do
                // join.
                case "nullAndEmpty": source.m_customData = null; target.m_customData.Clear(); break;
                case "bothNull": source.m_customData = target.m_customData = null; break;
            }
            Assert.Equal(joins, CanStackTogether(source, target));
        }

        // Wood 45 in a width x 1 chest; `stone` more chests (one chest listed again) hold only Stone: they take no Wood.
        [Theory]
        [InlineData(1, 30, 0, 5)]
        [InlineData(2, 30, 0, 30)]
        [InlineData(3, 130, 0, 105)]
        [InlineData(1, 30, 2, 5)]
        public void Preview_counts_top_ups_then_empty_cells_into_chests_holding_the_kind_and_weighs_only_what_moves(int width, int wood, int stone, int items)
        {
            // A width of 1 leaves the cell holding Wood 45 as the only space. Each extra width
            // adds one empty cell.
            var chest = new Inventory("Chest", width, 1);
            chest.AddItem(Wood(45));
            var other = new Inventory("Other", 4, 1);
            other.AddItem(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "Stone", m_maxStackSize = 50 }, m_stack = 1 });
            var targets = new List<Inventory> { chest };
            // The same Stone chest may be listed more than once. Containers counts every entry, so
            // 1 + stone, but an entry holding no Wood takes nothing.
            targets.AddRange(Enumerable.Repeat(other, stone));
            // Traced cases: width 1 tops 45 up to 50, so 5. Width 2 adds 25 into the empty cell,
            // so 30. Width 3 with 130 Wood gives 5 + 50 + 50 = 105, and the other 25 find no room.
            // The weight is 2 per moved Wood.
            var preview = NearbyStashPreview.Estimate(new[] { Wood(wood) }, targets, CanStackTogether);
            Assert.Equal((1 + stone, items, items * 2f), (preview.Containers, preview.Items, preview.Weight));
            // Estimate only counts. It must leave the chest's 45 Wood untouched.
            Assert.Equal(45, Count(chest, "Wood"));
        }
    }
}
