/*
 * Tests drive a host session through text commands such as open, click, drag, set, frames and
 * wait. They then check the saved config text, on-screen rectangles, CanvasGroup alpha and radio
 * rings. Each test starts its own session and disposes it with `using`, and static Host helpers
 * read that session's state. The later tests call the registry, the dock codec and the lane layout
 * directly with fixed rectangles, so the arithmetic behind docking and compact placement can be
 * checked number by number.
 */
using System.Collections.Generic;
using System.IO;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Settings popup rows (J17-J19), stat module drags and the compact bar (J20-J22), stat tooltips (J24,
    /// J25), other plug-ins' modules (J28), and the dock, lane and registry rules they rest on.</summary>
    public class ModuleTests
    {
        /// <summary>
        /// Returns the player window under the session's GUI root; modules such as Armor, Fish,
        /// Coins and Bkg are looked up as its children.
        /// </summary>
        private static Transform Window(HostSession host) => host.Gui.transform.Find("root/Player");
        /// <summary>
        /// A transform without a CanvasGroup counts as fully visible (1), so shown modules pass the
        /// check whether or not a group was ever added.
        /// </summary>
        private static float Alpha(Transform t) => t.GetComponent<CanvasGroup>()?.alpha ?? 1f;
        /// <summary>
        /// A radio counts as selected only when its Ring/Selected child is active; Host.Find is
        /// static and reads the current session's UI.
        /// </summary>
        private static bool Marked(string radio) => Host.Find(radio).transform.Find("Ring/Selected").gameObject.activeSelf;

        /// <summary>
        /// Drag commands take a relative offset, so an absolute target is turned into the offset
        /// from the current rect center; a center at (100,50) dragged to (140,20) yields "drag name
        /// 40 -30".
        /// </summary>
        private static string DragTo(string name, Vector2 to)
        {
            Vector2 by = to - Host.Rect(name).center;
            return $"drag {name} {by.x} {by.y}";
        }

        [Theory]
        [InlineData("VIT_PlayerToolbarPlacementOptions", "PlayerInventoryToolbarSide", "PlayerToolbarPlacement")]
        [InlineData("VIT_StorageToolbarPlacementOptions", "ContainerToolbarSide", "StorageToolbarPlacement")]
        public void J17_popup_radios_write_and_save_side_and_placement(string options, string side, string placement)
        {
            // "open 1" opens a chest so that both the player and the storage toolbar popups can be
            // reached; the side radio stores the side and moves the selection ring.
            using var host = Host.Start();
            host.RunAll($"chest 1 2 0 0\nopen 1\nclick {options}\nclick Position_LeftTop");
            Assert.Contains($"{side} = LeftTop", Host.Cfg(host));
            Assert.True(Marked("Position_LeftTop"));
            Assert.False(Marked("Position_DownRight"));
            // With LeftTop chosen, the first placement radio must not store Inside; after
            // switching to DownLeft the same click does, so the placement that is kept depends on
            // the chosen side.
            host.Run("click Additional_0");
            Assert.DoesNotContain($"{placement} = Inside", Host.Cfg(host));
            host.RunAll("click Position_DownLeft\nclick Additional_0");
            Assert.Contains($"{side} = DownLeft", Host.Cfg(host));
            Assert.Contains($"{placement} = Inside", Host.Cfg(host));
            Assert.True(Marked("Additional_0"));
            Assert.False(Marked("Additional_1"));
        }

        [Fact]
        public void J18_a_visibility_toggle_removes_and_returns_its_button_and_dims()
        {
            using var host = Host.Start();
            // Visibility index 3 belongs to the nearby-stash button; "frames 2" lets the toolbar
            // rebuild before the button is looked up.
            host.RunAll("open\nclick VIT_PlayerToolbarPlacementOptions\nclick ToolbarButtonVisibility_3\nframes 2");
            Assert.Contains("ShowNearbyStashButton = false", Host.Cfg(host));
            Assert.Null(Host.Find("VIT_StashNearby"));
            // The switched-off toggle stays in the popup at half alpha, so it can be clicked again
            // to bring the button back.
            Assert.Equal(0.5f, Alpha(Host.Find("ToolbarButtonVisibility_3").transform));
            host.RunAll("click ToolbarButtonVisibility_3\nframes 2");
            Assert.Contains("ShowNearbyStashButton = true", Host.Cfg(host));
            Assert.NotNull(Host.Find("VIT_StashNearby"));
            Assert.Equal(1f, Alpha(Host.Find("ToolbarButtonVisibility_3").transform));
        }

        [Fact]
        public void J19_a_stat_row_hides_and_shows_its_module_and_resets_its_dock()
        {
            using var host = Host.Start();
            // The Armor transform is taken before the window opens and is reused for every rect
            // comparison that follows.
            Transform armor = Window(host).Find("Armor");
            host.RunAll("open\nclick VIT_PlayerToolbarPlacementOptions\nclick ArmorStatVisibility\nframes 2");
            Assert.Contains("PlayerArmorDisplay = Hidden", Host.Cfg(host));
            Assert.StartsWith("Armor hidden", host.Run("print ui Armor"));
            // A hidden module no longer answers hover, so hovering its icon reports an error.
            Assert.StartsWith("error:", host.Run("hover armor_icon"));
            host.RunAll("click ArmorStatVisibility\nframes 2");
            Assert.StartsWith("Armor on", host.Run("print ui Armor"));
            // The reference rect is taken after the module is shown again, so the reset check
            // compares against the default layout.
            Rect own = Host.Rect(armor);
            host.RunAll("set Stats.PlayerArmorDock Bottom1\nframes 2");
            Assert.NotEqual(own, Host.Rect(armor));
            host.RunAll("click ArmorStatReset\nframes 2");
            Assert.Contains("PlayerArmorDock = Default", Host.Cfg(host));
            Assert.Equal(own, Host.Rect(armor));
        }

        [Fact]
        public void J20_a_module_dragged_along_the_rim_docks_there_as_a_free_position()
        {
            using var host = Host.Start();
            host.Run("open");
            Rect own = Host.Rect("Armor");
            host.Run("drag VIT_ModuleHandle_Armor 0 -100");
            // A drop on the rim stores a Free dock holding two signed numbers, the TR corner and
            // Side, and the module center moves exactly 100 down, to one decimal place.
            Assert.Matches(@"PlayerArmorDock = Free\(-?[\d.]+;-?[\d.]+;TR;Side\)", Host.Cfg(host));
            Assert.Equal(own.center.y - 100f, Host.Rect("Armor").center.y, 1);
        }

        /// <summary>Onto Weight; onto the bottom rim of a window low on the screen; with dragging switched off.</summary>
        [Theory]
        [InlineData("", 0f, 0, -246)]
        [InlineData("", -560f, -300, -400)]
        [InlineData("set Stats.ModuleDragModifier None", 0f, 0, -100)]
        public void J20_an_occupied_or_off_screen_drop_or_no_modifier_changes_nothing(string setup, float windowY, float dx, float dy)
        {
            // Case one drops 246 down onto Weight; case two moves the window 560 lower and drags
            // 300 left and 400 down; case three switches the modifier off. In every case the dock
            // stays Default and the rect is unchanged.
            using var host = Host.Start();
            ((RectTransform)Window(host)).anchoredPosition += new Vector2(0f, windowY);
            // In the first two cases setup is empty, leaving only a blank line before "open".
            host.RunAll(setup + "\nopen");
            Rect own = Host.Rect("Armor");
            host.Run($"drag VIT_ModuleHandle_Armor {dx} {dy}");
            Assert.Contains("PlayerArmorDock = Default", Host.Cfg(host));
            Assert.Equal(own, Host.Rect("Armor"));
        }

        [Fact]
        public void J21_a_module_dropped_on_the_footer_lane_is_mirrored_and_dragged_back_out()
        {
            using var host = Host.Start();
            Transform armor = Window(host).Find("Armor");
            // The extended background creates a footer lane between the grid bottom and the
            // background bottom, which is where the drop below lands.
            host.RunAll("set Player.ExtendPlayerBackground true\nopen");
            Rect bkg = Host.Rect(Window(host).Find("Bkg")), grid = Host.Rect(Window(host).Find("PlayerGrid"));
            // The target is 100 in from the background's left edge and halfway between the
            // background and grid bottoms, which is the middle of the footer lane.
            host.Run(DragTo("VIT_ModuleHandle_Armor", new Vector2(bkg.xMin + 100f, (bkg.yMin + grid.yMin) / 2f)));
            Assert.True(Host.Find("Module_Armor").activeInHierarchy);
            Assert.Equal(0f, Alpha(armor));
            string cfg = Host.Cfg(host);
            // As the only compact module, the mirrored Armor gets Order 0 and CompactPosition 0,
            // while the original is faded to alpha 0.
            Assert.Contains("PlayerArmorDisplay = MirrorInside", cfg);
            Assert.Contains("root/Player/Armor.Order = 0", cfg);
            Assert.Contains("root/Player/Armor.CompactPosition = 0", cfg);
            // Dragging the mirror row 40 past the background's right edge takes it out of the
            // lane: the display returns to Original, the dock becomes Free and the mirror row goes
            // inactive.
            host.Run(DragTo("Module_Armor", new Vector2(bkg.xMax + 40f, bkg.center.y)));
            Assert.Contains("PlayerArmorDisplay = Original", Host.Cfg(host));
            Assert.True(ModConfig.PlayerArmorDock.Value.IsFree);
            Assert.Equal(1f, Alpha(armor));
            Assert.False(Host.Find("Module_Armor")?.activeInHierarchy ?? false);
        }

        [Fact]
        public void J22_clicking_a_mirror_row_runs_the_hidden_originals_click_handler()
        {
            using var host = Host.Start();
            // "module Fish" registers a module through the API, and its mode is then set through
            // the PlayerModules.API/Fish key.
            host.RunAll("open\nmodule Fish\nset Player.ExtendPlayerBackground true\nset PlayerModules.API/Fish.Mode MirrorInside\nwait 1");
            Assert.Equal(0f, Alpha(Window(host).Find("Fish")));
            Assert.Contains("Fish clicked", host.Run("click Module_Fish"));
            // With LeftAlt held, the same click on the mirror row does not reach the original's
            // handler.
            Assert.DoesNotContain("Fish clicked", host.RunAll("hold LeftAlt\nclick Module_Fish"));
        }

        [Fact]
        public void J24_the_armor_tooltip_lists_the_total_and_each_piece_or_none()
        {
            using var host = Host.Start();
            host.Run("open");
            // With nothing equipped, the tooltip shows a total of 0 and a no-armor line.
            Assert.Contains("tooltip: Armor: 0\nNo armor equipped", host.Run("hover armor_icon"));
            host.RunAll("give Chest 1 type=Chest stack=1 armor=12\ngive Helmet 1 type=Helmet stack=1 armor=4\n" +
                "give Sword 1 type=OneHandedWeapon stack=1 armor=3\nequip Chest\nequip Helmet\nequip Sword");
            string tip = host.Run("hover armor_icon");
            // Only armor pieces count: Chest 12 plus Helmet 4 gives 16. The sword's 3 is left out,
            // and Helmet is listed before Chest.
            Assert.Contains("tooltip: Armor: 16\nHelmet (level 1) +4\nChest (level 1) +12\n", tip);
            Assert.DoesNotContain("Sword", tip);
            host.RunAll("set Player.ExtendPlayerBackground true\nset Stats.PlayerArmorDisplay MirrorInside\nwait 1");
            // The mirror row must produce exactly the same tooltip text as the original icon.
            Assert.Equal(tip, host.Run("hover Module_Armor"));
        }

        [Fact]
        public void J25_the_weight_tooltip_shows_carried_max_and_remaining_or_the_chest_total()
        {
            using var host = Host.Start();
            host.RunAll("give Wood 30 weight=2\nchest 1 2 0 0\nput 1 Stone 20 weight=1.5\nopen 1");
            // The player carries 30 Wood at 2 each, which is 60 of a maximum of 300, leaving 240.
            Assert.Contains("tooltip: Weight\n60 / 300\nRemaining: 240", host.Run("hover Player/Weight/weight_icon"));
            // The chest holds 20 Stone at 1.5, which is 30, and its tooltip shows that total with
            // no maximum or remaining line.
            Assert.Contains("tooltip: Weight\n30\n", host.Run("hover Container/Weight/weight_icon"));
            host.RunAll("set Storage.ExtendStorageBackground true\nset Stats.StorageWeightDisplay MirrorInside\nwait 1");
            // The storage mirror row lives under VIT_UniversalSideBar in the container window and
            // repeats the chest total.
            Assert.Contains("tooltip: Weight\n30\n", host.Run("hover Container/VIT_UniversalSideBar/Module_Weight"));
        }

        [Fact]
        public void J28_a_registered_module_gets_its_own_settings_and_can_be_hidden_docked_and_mirrored()
        {
            using var host = Host.Start();
            host.Run("open");
            // A module registered through the API gets settings under PlayerModules.API/Coins:
            // Hidden fades it to 0, Original restores it, and a handle drag stores a Free
            // position.
            Assert.StartsWith("registered Coins", host.Run("module Coins"));
            Transform coins = Window(host).Find("Coins");
            host.RunAll("wait 1\nset PlayerModules.API/Coins.Mode Hidden\nframes 2");
            Assert.Equal(0f, Alpha(coins));
            host.RunAll("set PlayerModules.API/Coins.Mode Original\nframes 2\ndrag VIT_ModuleHandle_Coins 0 -40");
            Assert.Equal(1f, Alpha(coins));
            Assert.Contains("API/Coins.Position = Free(", Host.Cfg(host));
            host.RunAll("set Player.ExtendPlayerBackground true\nset PlayerModules.API/Coins.Mode MirrorInside\nwait 1");
            Assert.True(Host.Find("Module_Coins").activeInHierarchy);
            Assert.Equal(0f, Alpha(coins));
        }

        [Fact]
        public void J28_a_panel_another_plugin_adds_beside_the_window_is_picked_up()
        {
            using var host = Host.Start();
            // The panel is added as a child of the window at x 340 and is never registered; on
            // open it is still found, given Order 20 and settings keyed by its path.
            RectTransform fish = HostSession.MakePanel(Window(host), "Fish", new Vector2(340f, 0f));
            host.RunAll("open\nwait 1");
            Assert.Contains("root/Player/Fish.Order = 20", Host.Cfg(host));
            host.RunAll("set PlayerModules.root/Player/Fish.Mode Hidden\nframes 2");
            Assert.Equal(0f, Alpha(fish));
        }

        [Fact]
        public void J28_register_refuses_panels_it_cannot_take()
        {
            using var host = Host.Start();
            host.Run("open");
            Transform window = Window(host);
            RectTransform outside = HostSession.MakePanel(host.Gui.transform.Find("root"), "Outside", new Vector2(700f, 0f));
            // A panel parented to root, outside the window, is refused.
            Assert.False(InventoryStatModules.Register(outside.gameObject, false, "outside"));
            RectTransform first = HostSession.MakePanel(window, "First", new Vector2(340f, 0f));
            // A whitespace-only id is refused. The same panel with true is also refused, while
            // false succeeds.
            Assert.False(InventoryStatModules.Register(first.gameObject, false, " "));
            Assert.False(InventoryStatModules.Register(first.gameObject, true, "first"));
            Assert.True(InventoryStatModules.Register(first.gameObject, false, "first"));
            RectTransform second = HostSession.MakePanel(window, "Second", new Vector2(340f, 90f));
            // An id already taken by "first" is refused for a second panel.
            Assert.False(InventoryStatModules.Register(second.gameObject, false, "first"));
            RectTransform grid = HostSession.MakePanel(window, "Grid", new Vector2(340f, -90f));
            grid.gameObject.AddComponent<InventoryGrid>();
            // A panel carrying an InventoryGrid is refused, and no refused call leaves an API
            // entry in the config.
            Assert.False(InventoryStatModules.Register(grid.gameObject, false, "grid"));
            Assert.DoesNotContain("API/outside", Host.Cfg(host));
        }

        [Fact]
        public void Registry_ids_follow_the_path_without_clone_and_number_same_named_siblings()
        {
            using var host = Host.Start();
            host.Run("open");
            var window = (RectTransform)Window(host);
            RectTransform a = HostSession.MakePanel(window, "Slot(Clone)", new Vector2(340f, 0f)), b = HostSession.MakePanel(window, "Slot(Clone)", new Vector2(340f, 90f));
            // The "(Clone)" suffix is dropped from the path id, and a second sibling with the same
            // name gets "#1".
            Assert.Equal("root/Player/Slot", StatModuleRegistry.Register(a, window, false).Id);
            Assert.Equal("root/Player/Slot#1", StatModuleRegistry.Register(b, window, false).Id);
            // Registering the already-registered panel against the Container child with true
            // returns null.
            Assert.Null(StatModuleRegistry.Register(a, (RectTransform)window.Find("Container"), true));
        }

        [Fact]
        public void Registry_insert_rewrites_the_compact_order_as_0_to_n()
        {
            using var host = Host.Start();
            host.Run("open");
            var entries = new List<StatModuleRegistry.Entry>();
            foreach (string id in new[] { "a", "b", "c" })
            {
                // Three panels are stacked at y -90, 0 and 90, all set to MirrorInside with an
                // order of 7.
                RectTransform panel = HostSession.MakePanel(Window(host), id, new Vector2(340f, 90f * entries.Count - 90f));
                InventoryStatModules.Register(panel.gameObject, false, id);
                entries.Add(StatModuleRegistry.Find(panel));
                entries[^1].Mode.Value = StatDisplayMode.MirrorInside;
                entries[^1].Order.Value = 7;
            }
            StatModuleRegistry.Insert(entries[2], 0);
            // Inserting c at 0 puts it first and renumbers the others in their existing order: a
            // 1, b 2, c 0.
            Assert.Equal(new[] { 1, 2, 0 }, entries.ConvertAll(e => e.Order.Value));
            StatModuleRegistry.Insert(entries[0], 99);
            // Index 99 lands at the end, giving c 0, b 1, a 2; orders are always rewritten as 0 to
            // n-1.
            Assert.Equal(new[] { 2, 1, 0 }, entries.ConvertAll(e => e.Order.Value));
        }

        [Theory]
        [InlineData(true, 6, "Bottom7")]
        [InlineData(true, 7, "Bottom8")]
        [InlineData(false, 2, "Right3")]
        [InlineData(false, 3, "Right4")]
        [InlineData(false, 99999, "Right100000")]
        public void Dock_codec_keeps_edge_and_slot_across_the_short_and_long_codes(bool bottom, int slot, string text)
        {
            // Slots print one-based, so Bottom slot 6 prints "Bottom7". The cases sit on either
            // side of 7 for Bottom and of 3 for Right, plus 99999.
            var edge = bottom ? StatDockEdge.Bottom : StatDockEdge.Right;
            StatDockPosition position = StatDockPositionCodec.Encode(edge, slot);
            Assert.Equal(text, StatDockPositionCodec.Format(position));
            Assert.Equal(position, StatDockPositionCodec.Parse(text));
            Assert.True(StatDockPositionCodec.Decode(position, out StatDockEdge decoded, out int index));
            Assert.Equal((edge, slot), (decoded, index));
            Assert.Equal(bottom, StatDockPositionCodec.IsBottom(position));
            // Out-of-range slots, -1 for Bottom and 100000 for Right, encode to Default instead of
            // a position.
            Assert.Equal(StatDockPosition.Default, StatDockPositionCodec.Encode(edge, bottom ? -1 : 100000));
        }

        [Fact]
        public void Lane_places_modules_at_an_end_or_flush_past_what_is_there_or_refuses()
        {
            // The lane is 200 by 24 and the module 40 by 24. Anchor 0 places it at the left end
            // and anchor 1 at the right, and an occupied span of 0 to 50 pushes it flush to 50.
            var lane = new Rect(0f, 0f, 200f, 24f);
            var size = new Vector2(40f, 24f);
            var none = new List<Rect>();
            Assert.True(CompactModuleLayout.TryPlace(lane, size, 0f, false, none, out Rect left));
            Assert.Equal(0f, left.xMin);
            Assert.True(CompactModuleLayout.TryPlace(lane, size, 1f, false, none, out Rect right));
            Assert.Equal(200f, right.xMax);
            Assert.True(CompactModuleLayout.TryPlace(lane, size, 0f, false, new List<Rect> { new Rect(0f, 0f, 50f, 24f) }, out Rect past));
            Assert.Equal(50f, past.xMin);
            // With the vertical flag set, anchor 0 puts the module at the top of a 24 by 200 lane,
            // so yMax is 200.
            Assert.True(CompactModuleLayout.TryPlace(new Rect(0f, 0f, 24f, 200f), new Vector2(24f, 40f), 0f, true, none, out Rect top));
            Assert.Equal(200f, top.yMax);
            // A module taller than the lane (30 against 24) is refused, and so is a lane that is
            // fully occupied.
            Assert.False(CompactModuleLayout.TryPlace(lane, new Vector2(40f, 30f), 0f, false, none, out _));
            Assert.False(CompactModuleLayout.TryPlace(lane, size, 0f, false, new List<Rect> { lane }, out _));
            // A pointer at x 300 is off the lane, so the held bounds fail; the rect is still
            // reported, at 300 minus half of 40, which is 280.
            Assert.False(CompactModuleLayout.TryGetHeldBounds(lane, new Vector2(300f, 12f), Vector2.zero, size, out Rect held));
            Assert.Equal(280f, held.xMin);
            var result = new List<Rect>();
            Assert.True(CompactModuleLayout.TryLayout(lane, new List<Vector2> { size, new Vector2(30f, 24f) },
                new List<float> { 0f, 0f }, false, 12f, none, result));
            // With a 12 gap, the 40-wide module sits at 0 and the 30-wide one at 40 + 12 = 52.
            Assert.Equal(new[] { 0f, 52f }, result.ConvertAll(r => r.xMin));
            // Modules 120 and 90 wide need 210 of the 200 available even before the gap, so the
            // layout fails.
            Assert.False(CompactModuleLayout.TryLayout(lane, new List<Vector2> { new Vector2(120f, 24f), new Vector2(90f, 24f) },
                new List<float> { 0f, 1f }, false, 12f, none, result));
        }

        [Theory]
        [InlineData(10f, 0, 0f, 0f)]
        [InlineData(100f, 1, 0f, 52f)]
        [InlineData(190f, 0, 1f, 170f)]
        public void Lane_insertion_takes_the_slot_nearest_the_pointer(float pointer, int index, float anchor, float targetX)
        {
            // A 40-wide module already sits at the left, and a 30-wide one is inserted. A pointer
            // at 10 takes index 0 at x 0, a pointer at 100 goes after the existing module at 52,
            // and a pointer at 190 picks anchor 1, landing at 200 - 30 = 170.
            var lane = new Rect(0f, 0f, 200f, 24f);
            var result = new List<Rect>();
            Assert.True(CompactModuleLayout.TryInsertion(lane, new List<Vector2> { new Vector2(40f, 24f) }, new List<float> { 0f },
                new Vector2(30f, 24f), CompactModuleLayout.Edge(pointer / 200f), new Vector2(pointer, 12f), false, 12f,
                new List<Rect>(), out int at, result, out Rect target, out float edge));
            Assert.Equal((index, anchor, targetX), (at, edge, target.xMin));
        }
    }
}
