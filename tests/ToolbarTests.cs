/*
 * Tests where the player and container toolbars sit relative to their window backgrounds for each
 * configured side and placement, that the offsets shift them, and that button tooltips show and
 * hide. Each test starts a Host, opens a chest and changes config through script lines. It waits a
 * few frames so the layout updates, then compares rectangles read through Host.Rect. AssertPlaced
 * holds the geometric rule that each side and placement must meet.
 */
using UnityEngine;
using Xunit;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Toolbars placed by config (J14) and button tooltips (J27).</summary>
    public class ToolbarTests
    {
        /// <summary>
        /// Larger y counts as higher. Left and Right sides must clear the background's edge
        /// entirely. Top and Down suffixes are checked against the vertical middle.
        /// </summary>
        private static void AssertPlaced(Rect bar, Rect bkg, string side, string placement)
        {
            float midY = (bkg.yMin + bkg.yMax) / 2f, midX = (bkg.xMin + bkg.xMax) / 2f;
            if (side.StartsWith("Left")) Assert.True(bar.xMax <= bkg.xMin, $"{side}: {bar} left of {bkg}");
            if (side.StartsWith("Right")) Assert.True(bar.xMin >= bkg.xMax, $"{side}: {bar} right of {bkg}");
            if (side.EndsWith("Top")) Assert.True(bar.center.y > midY, $"{side}: {bar} in the top half of {bkg}");
            if (side.EndsWith("LeftDown") || side.EndsWith("RightDown")) Assert.True(bar.center.y < midY, $"{side}: {bar} low on {bkg}");
            // Placement is checked only for the Down sides. Left and Right sides return here after
            // their side checks.
            if (!side.StartsWith("Down")) return;
            // DownLeft must sit left of the middle, and any other Down side right of it. Outside
            // must be wholly below the bottom edge, OnBorder must straddle it, and Inside must not
            // go below it.
            Assert.True(side == "DownLeft" ? bar.center.x < midX : bar.center.x > midX, $"{side}: {bar} on its half of {bkg}");
            if (placement == "Outside") Assert.True(bar.yMax <= bkg.yMin, $"{placement}: {bar} below {bkg}");
            if (placement == "OnBorder") Assert.True(bar.yMin < bkg.yMin && bar.yMax > bkg.yMin, $"{placement}: {bar} across the bottom of {bkg}");
            if (placement == "Inside") Assert.True(bar.yMin >= bkg.yMin, $"{placement}: {bar} inside {bkg}");
        }

        [Fact]
        public void J14_each_toolbar_sits_on_its_configured_side_and_placement()
        {
            using var host = Host.Start();
            // Both backgrounds are extended once, before all 18 side and placement pairs run
            // against the same open window.
            host.RunAll("chest 1 2 0 0\nset Storage.ExtendStorageBackground true\nset Player.ExtendPlayerBackground true\nopen 1");
            foreach (string side in new[] { "LeftTop", "LeftDown", "RightTop", "RightDown", "DownLeft", "DownRight" })
                foreach (string placement in new[] { "Inside", "OnBorder", "Outside" })
                {
                    // The three frames give the layout time to apply the new config before the
                    // rectangles are read.
                    host.RunAll($"set Storage.ContainerToolbarSide {side}\nset Storage.StorageToolbarPlacement {placement}\n" +
                        $"set Player.PlayerInventoryToolbarSide {side}\nset Player.PlayerToolbarPlacement {placement}\nframes 3");
                    var gui = host.Gui.transform;
                    AssertPlaced(Host.Rect("VIT_ContainerToolbar"), Host.Rect(gui.Find("root/Player/Container/Bkg")), side, placement);
                    AssertPlaced(Host.Rect("VIT_PlayerSortToolbar"), Host.Rect(gui.Find("root/Player/Bkg")), side, placement);
                }
            // A side that isn't listed falls back to a row below the window.
            host.RunAll("set Storage.ContainerToolbarSide 9\nset Player.PlayerInventoryToolbarSide 9\nframes 3");
            foreach ((string bar, string bkg) in new[] { ("VIT_ContainerToolbar", "root/Player/Container/Bkg"), ("VIT_PlayerSortToolbar", "root/Player/Bkg") })
            {
                Rect rect = Host.Rect(bar);
                Assert.True(rect.width > rect.height && rect.yMax <= Host.Rect(host.Gui.transform.Find(bkg)).yMin, $"{bar}: {rect}");
            }
        }

        [Theory]
        [InlineData("DownRight")]
        [InlineData("LeftTop")]
        public void J14_offsets_move_the_toolbar(string side)
        {
            using var host = Host.Start();
            host.RunAll($"chest 1 2 0 0\nset Storage.ContainerToolbarSide {side}\nset Player.PlayerInventoryToolbarSide {side}\nopen 1");
            // Reads the positions before the offsets change, so each toolbar must move by exactly
            // (25, -10).
            Rect player = Host.Rect("VIT_PlayerSortToolbar"), storage = Host.Rect("VIT_ContainerToolbar");
            host.RunAll("set Player.PlayerToolbarOffsetX 25\nset Player.PlayerToolbarOffsetY -10\n" +
                "set Storage.ContainerToolbarOffsetX 25\nset Storage.ContainerToolbarOffsetY -10\nframes 2");
            Assert.Equal(player.position + new Vector2(25f, -10f), Host.Rect("VIT_PlayerSortToolbar").position);
            Assert.Equal(storage.position + new Vector2(25f, -10f), Host.Rect("VIT_ContainerToolbar").position);
        }

        [Fact]
        public void J27_button_tooltips_show_title_description_and_hotkey()
        {
            using var host = Host.Start();
            host.RunAll("chest 1 2 0 0\nopen 1");
            string sort = host.Run("hover VIT_PlayerSortWeight");
            Assert.Contains("tooltip: Sort by weight", sort);
            Assert.Contains("Sorts the items by weight", sort);
            // The Hotkey line is checked only after the hotkey is turned on.
            host.Run("set NearbyStash.NearbyStashEnableHotkey true");
            Assert.Contains("Hotkey: K", host.Run("hover VIT_StashNearby"));
            host.Run("unhover");
            // Unhover must deactivate the shared tooltip object, not just clear its text.
            Assert.False(Host.Find("VIT_Tooltip").activeSelf);
        }
    }
}
