/*
 * Each test starts the host with named plug-ins loaded alongside it and checks how features work
 * with them: inventory value display, extra slot rows and the equipment panel, the trash, and
 * stash routing through storage filters. The plug-in caches what it finds about those plug-ins in
 * private static fields, so the constructor and Dispose clear them by reflection and each session
 * searches again. The helpers print inventories in a stable row-major form and read config files
 * next to the plug-in's own.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>The other plug-ins the plug-in looks for, as their stand-ins (stubs/Plugins) loaded with the host: economy
    /// info (J26), extra slots (J29, J30), the trash (J31) and storage filters (J9, J10).</summary>
    public class PluginTests : IDisposable
    {
        /// <summary>The plug-in looks the other plug-ins up once (the game loads it once a process); every session here is a
        /// new game start, so those lookups are forgotten before and after each of these tests.</summary>
        public PluginTests() => Forget();

        public void Dispose() => Forget();

        /// <summary>
        /// Sets each listed private static field to its default, 0 or false for value types and
        /// null otherwise. The names must match the fields exactly, or GetField returns null and
        /// SetValue throws.
        /// </summary>
        private static void Forget()
        {
            foreach (var (type, names) in new[] {
                         (typeof(StorageFilterIntegration), new[] { "resolved", "accepts", "explicitDestination", "priority" }),
                         (typeof(ExtraSlotsWindowDock), new[] { "_predict", "_preview", "_commit", "_offset", "_sticky" }),
                         (typeof(RecyclePlusCompatibility), new[] { "_installed", "_trash", "_clicked", "_loggedSource" }) })
                foreach (string name in names)
                {
                    FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
        }

        /// <summary>
        /// Finds the active container named "Chest " plus the id; First throws if no such chest
        /// exists.
        /// </summary>
        private static Inventory Chest(string id) =>
            Object.FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(c => c.name == "Chest " + id).GetInventory();

        private static string Items(Inventory inventory) =>
            string.Join(" ", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_shared.m_name}{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}"));

        private static Rect Player(HostSession host, string path) => Host.Rect(host.Gui.transform.Find("root/Player/" + path));

        private static bool Active(string name) => Host.Find(name)?.activeInHierarchy == true;

        /// <summary>
        /// Reads a config file from the same directory as the plug-in's own config.
        /// </summary>
        private static string Config(HostSession host, string file) =>
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(host.Plugin.Config.ConfigFilePath), file));

        [Fact]
        public void J26_money_panel_and_its_mirror_row_show_the_inventory_value_with_the_coin_icon()
        {
            using var host = Host.Start("EconomyInfo");
            // 120 Coins at 1 plus 10 Stone at 3 gives a total value of 150, while the label shows
            // only the 120 coins.
            host.RunAll("give Coins 120 value=1\ngive Stone 10 value=3 at=1,1\nopen");
            Assert.Equal("120", Host.Find("coins_value").GetComponent<TMPro.TMP_Text>().text);
            Assert.Contains("Total value: 150", host.Run("hover coins_icon"));
            // "unhover" closes the open tooltip before the layout changes.
            host.RunAll("unhover\nset Player.ExtendPlayerBackground true\nframes 2\nset PlayerModules.root/Player/MoneyPanel.Mode MirrorInside\nframes 2");
            Assert.Same(EconomyInfoPresentation.MirrorIcon, Host.Find("Module_MoneyPanel").transform.Find("Icon").GetComponent<Image>().sprite);
            Assert.Contains("Total value: 150", host.Run("hover Module_MoneyPanel"));
            // The chest holds 4 Ruby at 20 and 7 Coins, so 80 + 7 = 87.
            host.RunAll("close\nchest 1 2 0 0\nput 1 Ruby 4 value=20\nput 1 Coins 7\nopen 1");
            Assert.Contains("Total value: 87", host.Run("hover Container/MoneyPanel/coins_icon"));
        }

        /// <summary>The last row is an extra-slot row with the stand-in, a regular one without it.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void J29_sort_and_stash_leave_extra_slot_rows_alone(bool extraSlots)
        {
            using var host = extraSlots ? Host.Start("ExtraSlots") : Host.Start();
            int last = host.Player.GetInventory().GetHeight() - 1;
            // With extra slots the last row index is 5, otherwise 3.
            Assert.Equal(extraSlots ? 5 : 3, last);
            host.RunAll($"give Stone 12 at=5,2\ngive Wood 20 at=3,{last}\nchest 1 2 0 0\nput 1 Wood 1\nopen\nclick VIT_PlayerSortName");
            ItemDrop.ItemData wood = host.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "Wood");
            // With extra slots, Wood on the last row keeps (3, last) after a name sort; without
            // them it moves to row 1, and its x is not checked.
            Assert.Equal(extraSlots ? (3, last) : (wood.m_gridPos.x, 1), (wood.m_gridPos.x, wood.m_gridPos.y));
            host.RunAll("click VIT_StashNearby\nwait 1");
            // The chest already holds Wood, so stashing takes all 20 from a regular row but leaves
            // an extra-slot row untouched.
            Assert.Equal(extraSlots ? 20 : 0, host.Player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "Wood").Sum(i => i.m_stack));
        }

        [Fact]
        public void J29_a_regular_height_it_cannot_trust_skips_the_sort()
        {
            using var host = Host.Start("ExtraSlots");
            host.RunAll("give Stone 12 at=5,2\ngive Wood 20 at=3,3\nopen");
            // The height is forced to 3 while extra slots are loaded; the sort then refuses to
            // run, leaves every item in place and logs the mismatch.
            host.Player.GetInventory().m_height = 3;
            host.Run("click VIT_PlayerSortName");
            Assert.Equal("Stone12@5,2 Wood20@3,3", Items(host.Player.GetInventory()));
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("invalid player inventory height: 4 / full height: 3"));
        }

        [Fact]
        public void J30_the_equipment_panel_joins_the_inventory_with_a_shared_background_and_a_bridge_lane()
        {
            using var host = Host.Start("ExtraSlots");
            host.Run("open");
            Assert.True(Active("VIT_SeparateExtraSlotsBackground"));
            Assert.False(Active("VIT_JoinedInventoryBackground"));
            // A 70-left drag brings the panel 30 past the inventory's right edge, stores offset
            // 630 in the other plug-in's config and switches to the joined background spanning
            // both.
            host.RunAll("drag ExtraSlotsEquipmentPanel/Bkg -70 0\nframes 2");
            Rect inventory = Player(host, "Bkg"), panel = Player(host, "ExtraSlotsEquipmentPanel");
            Assert.Equal(inventory.xMax + 30f, panel.xMin);
            Assert.Contains("Offset = {\"x\":630,\"y\":0}", Config(host, "shudnal.ExtraSlots.cfg"));
            Assert.Equal(Rect.MinMaxRect(inventory.xMin, inventory.yMin, panel.xMax, inventory.yMax), Host.Rect("VIT_JoinedInventoryBackground"));
            Assert.False(Active("VIT_SeparateExtraSlotsBackground"));
            // The target is the middle of the 30-wide gap; dropping Weight there marks it as
            // Bridge and centers its row inside the gap.
            Vector2 lane = new Vector2(inventory.xMax + 15f, inventory.center.y);
            Vector2 by = lane - Host.Rect("VIT_ModuleHandle_Weight").center;
            host.RunAll($"drag VIT_ModuleHandle_Weight {by.x} {by.y}\nframes 2");
            Assert.Contains("root/Player/Weight.Bridge = true", Config(host, Plugin.PluginGuid + ".cfg"));
            Rect row = Host.Rect("Module_Weight");
            Assert.InRange(row.center.x, inventory.xMax, Player(host, "ExtraSlotsEquipmentPanel").xMin);
            Assert.True(Active("VIT_JoinedInventoryBackground"));
        }

        /// <summary>Let go near the inventory: snapped to the joined gap; not while sticky is off; not with the tops apart.</summary>
        [Theory]
        [InlineData(-85f, 0f, true, "{\"x\":630,\"y\":0}", true)]
        [InlineData(-85f, 0f, false, "{\"x\":615,\"y\":0}", false)]
        [InlineData(-85f, -100f, true, "{\"x\":615,\"y\":100}", false)]
        public void J30_the_panel_snaps_joined_only_when_sticky_and_level(float dx, float dy, bool sticky, string offset, bool joined)
        {
            using var host = Host.Start("ExtraSlots");
            // Sticky is set through the other plug-in's own config entry before the window opens.
            BepInEx.Bootstrap.Chainloader.PluginInfos["shudnal.ExtraSlots"].Instance.Config["Equipment panel", "Sticky"].BoxedValue = sticky;
            host.RunAll($"open\ndrag ExtraSlotsEquipmentPanel/Bkg {dx} {dy}\nframes 2");
            // An 85-left drag leaves 615; with Sticky on and the tops level it snaps to 630 and
            // joins. Dragging 100 down stores y 100, and the panel stays separate.
            Assert.Contains("Offset = " + offset, Config(host, "shudnal.ExtraSlots.cfg"));
            Assert.Equal(joined, Active("VIT_JoinedInventoryBackground"));
            Assert.Equal(!joined, Active("VIT_SeparateExtraSlotsBackground"));
        }

        [Fact]
        public void J31_the_trash_docks_mirrors_sees_its_hover_and_waits_out_a_layout_drag()
        {
            using var host = Host.Start("RecyclePlus");
            // The trash handle dragged 40 down stores a Free position in this plug-in's config.
            host.RunAll("give Stone 10 at=1,1\ngive Wood 5 at=2,1\nopen\ndrag VIT_ModuleHandle_Trash 0 -40");
            Assert.Matches(@"root/Player/Trash.Position = Free\(", Config(host, Plugin.PluginGuid + ".cfg"));
            // With LeftAlt held, clicking the trash while holding Stone trashes nothing; a plain
            // click then removes it.
            host.RunAll("drag-item Stone\nhold LeftAlt\nclick Trash\nrelease LeftAlt");
            Assert.Equal("Stone10@1,1 Wood5@2,1", Items(host.Player.GetInventory()));
            host.Run("click Trash");
            Assert.Equal("Wood5@2,1", Items(host.Player.GetInventory()));
            host.RunAll("set Player.ExtendPlayerBackground true\nframes 2\nset PlayerModules.root/Player/Trash.Mode MirrorInside\nframes 2");
            Assert.True(Active("Module_Trash"));
            // The mirror row trashes the dragged Wood as well and posts a center message.
            host.RunAll("drag-item Wood\nclick Module_Trash");
            Assert.Equal("", Items(host.Player.GetInventory()));
            Assert.Equal("[Center] Trashed 5 Wood", host.Player.m_messageLog.Last());
        }

        /// <summary>Chest 2 takes Wood first (priority 0) though chest 1 holds it; chest 3 takes only Resin. Without the
        /// filters, Wood tops up chest 1 and Stone joins chest 3.</summary>
        [Theory]
        [InlineData(true, "Items to stash: <color=#FFD700>30</color>", "Wood10@0,0", "Wood30@0,0", "Stone1@0,0", "Stone5@1,1")]
        [InlineData(false, "Items to stash: <color=#FFD700>35</color>", "Wood40@0,0", "", "Stone6@0,0", "")]
        public void J9_J10_with_storage_filters_only_accepting_chests_receive_by_priority(bool filters, string preview, string one, string two, string three, string left)
        {
            using var host = filters ? Host.Start("VanillaChestItemCategory") : Host.Start();
            // Chests 1 and 2 are one slot each (w=1 h=1) and chest 1 already holds 10 Wood.
            host.RunAll("give Wood 30 at=0,1\ngive Stone 5 at=1,1\nchest 1 2 0 0 w=1 h=1\nput 1 Wood 10\nchest 2 4 0 0 w=1 h=1\n" +
                        "chest 3 6 0 0\nput 3 Stone 1\nfilter 1 Wood\nfilter 2 Wood priority=0\nfilter 3 Resin\nopen");
            Assert.Contains(preview, host.Run("hover VIT_StashNearby"));
            host.RunAll("unhover\nclick VIT_StashNearby\nwait 1");
            // With filters, chest 2 (priority 0) takes all 30 Wood, and Stone stays with the
            // player because chest 3 accepts only Resin, so 30 items are stashed. Without filters,
            // Wood tops up chest 1 to 40 and Stone joins chest 3 to make 6, so 35 are stashed.
            Assert.Equal(new[] { one, two, three, left }, new[] { Items(Chest("1")), Items(Chest("2")), Items(Chest("3")), Items(host.Player.GetInventory()) });
        }
    }
}
