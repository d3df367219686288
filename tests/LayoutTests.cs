/*
 * Checks the plugin's layout on the inventory screen through host drags, clicks and settings:
 * background extension and its saved flag, and the storage window kept below the player panel. It
 * also checks toolbar placement, modifier drags that dock where dropped, the placement popup, and
 * the take-all button docking in the storage footer. The last tests call the layout helpers
 * directly: the median grid step, the synthetic axis, the player grid reader, dock target picking,
 * and the flag rail's projection onto a window rim.
 */
using System.Collections.Generic;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Backgrounds, window gap, toolbar drags, the placement popup and the take-all dock (J12-J16, J23), and
    /// the grid, dock-target and flag-rail rules they rest on.</summary>
    public class LayoutTests
    {
        /// <summary>
        /// Finds the object by its path under the screen, because names such as Bkg occur in both
        /// the player panel and the storage panel.
        /// </summary>
        private static Rect Rect(HostSession host, string path) => Host.Rect(host.Gui.transform.Find(path));

        [Theory]
        [InlineData("VIT_PlayerBackgroundToggle", "root/Player/Bkg", "ExtendPlayerBackground")]
        [InlineData("VIT_StorageBackgroundToggle", "root/Player/Container/Bkg", "ExtendStorageBackground")]
        public void J12_the_background_toggle_extends_the_background_and_saves(string toggle, string bkg, string key)
        {
            using var host = Host.Start();
            host.RunAll("chest 1 2 0 0\nopen 1");
            float height = Rect(host, bkg).height;
            host.RunAll($"click {toggle}\nframes 2");
            Assert.Contains(key + " = true", Host.Cfg(host));
            // Extending adds 30 pixels of height, compared to one decimal place, and turns the
            // chevron by 180 degrees; a second click restores the height.
            Assert.Equal(height + 30f, Rect(host, bkg).height, 1);
            Assert.Equal(Quaternion.Euler(0f, 0f, 180f), Host.Find(toggle).transform.Find("ArrowVisual/Chevron").localRotation);
            host.RunAll($"click {toggle}\nframes 2");
            Assert.Contains(key + " = false", Host.Cfg(host));
            Assert.Equal(height, Rect(host, bkg).height, 1);
        }

        [Theory]
        [InlineData("set Stats.PlayerArmorDock Bottom1")]
        [InlineData("set Player.ExtendPlayerBackground true\nset Player.PlayerToolbarPlacement Outside")]
        public void J13_the_storage_window_sits_clear_below_the_player_panel_its_toolbar_and_bottom_modules(string setup)
        {
            using var host = Host.Start();
            host.RunAll($"chest 1 2 0 0\n{setup}\nopen 1");
            float top = Rect(host, "root/Player/Container/Bkg").yMax;
            Rect armor = Rect(host, "root/Player/Armor"), bkg = Rect(host, "root/Player/Bkg");
            foreach (Rect above in new[] { bkg, armor, Host.Rect("VIT_PlayerSortToolbar") })
                Assert.True(top < above.yMin, $"storage top {top} below {above}");
        }

        [Fact]
        public void J14_inside_without_the_extended_background_sits_on_the_border()
        {
            using var host = Host.Start();
            host.RunAll("chest 1 2 0 0\nset Storage.StorageToolbarPlacement OnBorder\nopen 1");
            Rect onBorder = Host.Rect("VIT_ContainerToolbar");
            host.RunAll("set Storage.StorageToolbarPlacement Inside\nframes 3");
            // Without the extended background, Inside must give the exact rect that OnBorder did.
            Assert.Equal(onBorder, Host.Rect("VIT_ContainerToolbar"));
        }

        /// <summary>
        /// The player toolbar dragged 400 left is saved as DownLeft; the storage toolbar dragged
        /// 100 right and 300 up is saved as RightTop.
        /// </summary>
        [Theory]
        [InlineData("Player/VIT_ToolbarDragSurface", -400, 0, "PlayerInventoryToolbarSide = DownLeft", "VIT_PlayerSortToolbar")]
        [InlineData("Container/VIT_ToolbarDragSurface", 100, 300, "ContainerToolbarSide = RightTop", "VIT_ContainerToolbar")]
        public void J15_a_toolbar_dragged_with_the_modifier_docks_where_dropped(string surface, int dx, int dy, string saved, string bar)
        {
            using var host = Host.Start();
            host.RunAll("chest 1 2 0 0\nset Player.ExtendPlayerBackground true\nopen 1");
            Rect before = Host.Rect(bar);
            host.Run($"drag {surface} {dx} {dy}");
            Assert.Contains(saved, Host.Cfg(host));
            Rect after = Host.Rect(bar);
            // Docking snaps to a target rather than to the exact drop point, so the check is only
            // that the new centre is nearer the drop point than the old centre.
            Assert.True(Vector2.Distance(after.center, before.center + new Vector2(dx, dy)) < Vector2.Distance(before.center, after.center),
                $"{bar} moved toward the drop: {before} -> {after}");
        }

        [Theory]
        [InlineData("", "Player/VIT_ToolbarDragSurface", 0, 300, "VIT_PlayerSortToolbar")] // dropped on no target
        [InlineData("set Stats.ModuleDragModifier None", "Player/VIT_ToolbarDragSurface", -400, 0, "VIT_PlayerSortToolbar")]
        [InlineData("drag-item Wood", "Player/VIT_ToolbarDragSurface", -400, 0, "VIT_PlayerSortToolbar")]
        [InlineData("set Stats.ModuleDragModifier None", "VIT_TakeAll", 0, 53, "VIT_TakeAll")]
        [InlineData("", "VIT_TakeAll", 0, 150, "VIT_TakeAll")] // dropped on the grid
        public void J15_J23_drags_without_the_modifier_with_an_item_held_or_onto_no_target_change_nothing(string setup, string name, int dx, int dy, string moved)
        {
            using var host = Host.Start();
            // The given wood lets drag-item hold an item, and the extended storage background
            // gives the take-all button a footer to land in; setup runs after open, just before
            // the drag.
            host.RunAll($"give Wood 5\nchest 1 2 0 0\nset Storage.ExtendStorageBackground true\nopen 1\n{setup}");
            string cfg = Host.Cfg(host);
            Rect before = Host.Rect(moved);
            host.Run($"drag {name} {dx} {dy}");
            Assert.Equal(cfg, Host.Cfg(host));
            Assert.Equal(before, Host.Rect(moved));
        }

        [Fact]
        public void J15_escape_mid_drag_puts_the_toolbar_back()
        {
            using var host = Host.Start();
            host.RunAll("chest 1 2 0 0\nopen 1");
            Rect before = Host.Rect("VIT_PlayerSortToolbar");
            string cfg = Host.Cfg(host);
            // Escape pressed mid-drag cancels it and leaves the rect and the file as they were;
            // the same drag without Escape does write the file, so the first result is not just a
            // drag that did nothing.
            host.Run("drag Player/VIT_ToolbarDragSurface -400 0 press=Escape");
            Assert.Equal(before, Host.Rect("VIT_PlayerSortToolbar"));
            Assert.Equal(cfg, Host.Cfg(host));
            host.Run("drag Player/VIT_ToolbarDragSurface -400 0");
            Assert.NotEqual(cfg, Host.Cfg(host));
        }

        [Theory]
        [InlineData("VIT_PlayerToolbarPlacementOptions", "root/Player/PlacementPopup")]
        [InlineData("VIT_StorageToolbarPlacementOptions", "root/Player/Container/PlacementPopup")]
        public void J16_the_placement_popup_opens_at_the_mouse_moves_by_its_handle_and_closes(string control, string popup)
        {
            using var host = Host.Start();
            host.RunAll("chest 1 2 0 0\nopen 1");
            Vector2 at = Host.Rect(control).center;
            host.Run($"click {control}");
            Rect opened = Rect(host, popup);
            Assert.True(host.Gui.transform.Find(popup).gameObject.activeSelf);
            // The popup opens 12 pixels right of the control's centre, with its top 52 below it.
            // With the control's centre at y 30 and a popup 100 high, 30 - 52 would push the popup
            // off screen, so its top is held at 100.
            Assert.Equal(at.x + 12f, opened.xMin, 1);
            Assert.Equal(Mathf.Max(at.y - 52f, opened.height), opened.yMax, 1); // kept on screen
            // Dropping the leading root/ gives the drag path, for example
            // Player/PlacementPopup/DragHandle.
            host.Run($"drag {popup.Substring(popup.IndexOf('/') + 1)}/DragHandle 150 40");
            Rect moved = Rect(host, popup);
            Assert.Equal(opened.position + new Vector2(150f, 40f), moved.position);
            // A rebuild from a setting change must keep the popup open and at the place it was
            // dragged to.
            host.RunAll("set Storage.ShowSortNameButton false\nframes 2");
            Assert.True(host.Gui.transform.Find(popup).gameObject.activeSelf);
            Assert.Equal(moved, Rect(host, popup));
            host.Run($"click {popup.Substring(popup.IndexOf('/') + 1)}/Close");
            Assert.False(host.Gui.transform.Find(popup).gameObject.activeSelf);
            // Escape closes a freshly opened popup, just as the Close button does.
            host.RunAll($"click {control}\nkey Escape");
            Assert.False(host.Gui.transform.Find(popup).gameObject.activeSelf);
        }

        [Fact]
        public void J23_take_all_dragged_into_the_storage_footer_docks_there_and_back_out()
        {
            using var host = Host.Start();
            host.RunAll("chest 1 2 0 0\nset Storage.ExtendStorageBackground true\nopen 1");
            Rect outside = Host.Rect("VIT_TakeAll");
            float bottom = Rect(host, "root/Player/Container/Bkg").yMin, gridBottom = Rect(host, "root/Player/Container/ContainerGrid").yMin;
            // The footer is the band between the bottom of the storage background and the bottom
            // of its grid; the drag aims the button's centre at the middle of that band and keeps
            // its x.
            float footer = (bottom + gridBottom) / 2f;
            host.Run($"drag VIT_TakeAll 0 {footer - outside.center.y}");
            Assert.Contains("TakeAllInside = true", Host.Cfg(host));
            Rect inside = Host.Rect("VIT_TakeAll");
            Assert.Equal(outside.center.x, inside.center.x, 1);
            Assert.True(inside.yMin >= bottom && inside.yMax <= gridBottom, $"{inside} in the footer {bottom}..{gridBottom}");
            // The opposite drag takes the button out again, back to the exact rect it had outside.
            host.Run($"drag VIT_TakeAll 0 {outside.center.y - footer}");
            Assert.Contains("TakeAllInside = false", Host.Cfg(host));
            Assert.Equal(outside, Host.Rect("VIT_TakeAll"));
        }

        [Theory]
        [InlineData(new float[] { 0f, 10f, 20f, 45f }, 10f)] // median gap, not the mean
        [InlineData(new float[] { 0f, 10f, 30f }, 15f)] // even count: mean of the middle two
        [InlineData(new float[] { 5f, 5f }, 70f)] // duplicates only: the fallback
        [InlineData(new float[0], 70f)]
        public void WindowDockGrid_axis_step_is_the_median_neighbour_gap(float[] axis, float expected)
        {
            // Neighbour gaps: 0,10,20,45 gives 10, 10 and 25, with median 10 (the mean would be
            // 15); 0,10,30 gives 10 and 20, so 15. 5,5 gives only a zero gap, so the fallback 70
            // comes back, as it does for an empty axis.
            Assert.Equal(expected, WindowDockGrid.AxisStep(new List<float>(axis), 70f));
        }

        [Fact]
        public void WindowDockGrid_synthetic_axis_centres_whole_steps_in_the_length()
        {
            var axis = new List<float>();
            // A length of 100 holds three whole steps of 30, and the spare 10 is split 5 on each
            // side, so the centres fall at 20, 50 and 80.
            WindowDockGrid.FillSyntheticAxis(0f, 100f, 30f, axis);
            Assert.Equal(new[] { 20f, 50f, 80f }, axis);
            // A length of 20 holds no whole step, and the list filled by the previous call comes
            // back empty, so the method clears the list first.
            WindowDockGrid.FillSyntheticAxis(0f, 20f, 30f, axis);
            Assert.Empty(axis);
        }

        [Fact]
        public void WindowDockGrid_reads_the_player_grid_and_a_misplaced_slot_moves_no_line()
        {
            using var host = Host.Start();
            host.Run("open");
            var window = (RectTransform)host.Gui.transform.Find("root/Player");
            var grid = new WindowDockGrid();
            Assert.True(grid.ReadPlayer(window));
            Assert.Equal(new Vector2(70f, 70f), grid.Step);
            Assert.Equal(8, grid.Columns.Count);
            Assert.Equal(4, grid.Rows.Count);
            float column = grid.Columns[3];
            // The column line read before the move must stay the same after one slot is shifted 20
            // pixels.
            host.Gui.transform.Find("root/Player/PlayerGrid/Element (3,1)").localPosition += new Vector3(20f, 0f, 0f);
            Assert.True(grid.ReadPlayer(window));
            Assert.Equal(column, grid.Columns[3]);
        }

        [Theory]
        [InlineData(50f, 50f, 40f, 0)] // inside the first
        [InlineData(120f, 50f, 40f, 0)] // half a step (20) right of its edge: on the limit
        [InlineData(121f, 50f, 40f, -1)] // just past it
        [InlineData(50f, 50f, 0f, -1)] // no valid step
        [InlineData(260f, 50f, 40f, 2)] // inside two: the nearer centre, though listed later
        [InlineData(290f, 50f, 40f, 2)] // nearest the unavailable one: the available one
        public void ToolbarDockTargets_pick_takes_the_nearest_available_target_within_half_a_step(float x, float y, float stepX, int expected)
        {
            // Each target is 100 high from y 0, so a point at y 50 is always within it; only x and
            // the step decide the pick.
            ToolbarDockTarget Target(float xMin, float width, bool available) =>
                new ToolbarDockTarget { Bounds = new UnityEngine.Rect(xMin, 0f, width, 100f), Available = available };
            var targets = new List<ToolbarDockTarget> { Target(0f, 100f, true), Target(180f, 100f, true), Target(200f, 100f, true), Target(280f, 20f, false) };
            // The targets span 0-100, 180-280, 200-300, and an unavailable 280-300, and half the
            // step (20) is the reach beyond an edge. At x 260 both middle targets hold the point,
            // and the centre at 250 is 10 away against 30 for the centre at 230.
            Assert.Equal(expected, ToolbarDockTargets.Pick(targets, new Vector2(x, y), new Vector2(stepX, 20f)));
        }

        [Fact]
        public void FlagRailLayout_projects_onto_the_rim_and_keeps_the_nearer_edge()
        {
            // Worked numbers for a 600 by 300 window and a 40 by 100 panel. On the bottom rim the
            // centre lies 100/2 - overlap below the window, so overlap 10 gives -40, and x -50
            // clamps to 20, half the panel width. Overlap 50 is capped to 19, giving -(50 - 19) =
            // -31. On the right rim x is 600 + 20 = 620, and the 80-high edge centres the panel at
            // 40.
            var window = new UnityEngine.Rect(0f, 0f, 600f, 300f);
            var size = new Vector2(40f, 100f);
            // Bottom rim: below the window by half the height less the overlap; along it, clamped inside the edge.
            Assert.Equal(new Vector2(20f, -40f), FlagRailLayout.Project(window, size, 10f, new Vector2(-50f, 0f), true));
            // Overlap is capped at half the smaller side less one (19).
            Assert.Equal(new Vector2(150f, -31f), FlagRailLayout.Project(window, size, 50f, new Vector2(150f, 0f), true));
            // Right rim; an edge shorter than the panel centres it.
            Assert.Equal(new Vector2(620f, 40f), FlagRailLayout.Project(new UnityEngine.Rect(0f, 0f, 600f, 80f), size, 0f, new Vector2(0f, 70f), false));
            // A point just below the middle of the bottom edge picks the bottom even when the side
            // was held before, and a point right of the window at mid height picks the side over a
            // previous bottom.
            Assert.True(FlagRailLayout.ChooseBottom(window, size, 0f, new Vector2(300f, -30f), false));
            Assert.False(FlagRailLayout.ChooseBottom(window, size, 0f, new Vector2(630f, 150f), true));
            // As near to both (the corner): the previous edge stays.
            Assert.True(FlagRailLayout.ChooseBottom(window, size, 0f, new Vector2(600f, 0f), true));
            Assert.False(FlagRailLayout.ChooseBottom(window, size, 0f, new Vector2(600f, 0f), false));
        }
    }
}
