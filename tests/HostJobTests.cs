/*
 * Runs the plugin inside the host through its text commands and checks what it leaves behind. The
 * checks cover the load message and the defaults in the saved .cfg, and the Harmony patches
 * present while the plugin is loaded and gone once it is destroyed. They also cover the toolbars
 * and controls added to the inventory screen, and a rebuild on the frame after a setting changes.
 * Finally they cover stat modules that move while the screen is open and return on close, the stat
 * scan console commands, and the open-timing log.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaInventoryPlus.Tests
{
    /// <summary>Load, controls, rebuild, open/close, console scan and timing log, started where the host starts them.</summary>
    public class HostJobTests
    {
        [Fact]
        public void J1_load_writes_config_patches_and_unpatches_on_destroy()
        {
            using var host = Host.Start();
            Assert.Contains(Logger.Lines, l => l.EndsWith("Vanilla Inventory Plus 1.3.2 loaded!"));
            string cfg = Host.Cfg(host);
            Assert.Contains("ShowSortNameButton = true", cfg);
            Assert.Contains("PlayerArmorDock = Default", cfg);
            var awake = AccessTools.Method(typeof(InventoryGui), "Awake");
            // Harmony records patch owners by id, so the plugin's id among the owners of
            // InventoryGui.Awake shows the patch is in place.
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(awake).Owners);
            Object.Destroy(host.Plugin);
            // Destroy only takes effect at the end of a frame, hence the step before checking;
            // GetPatchInfo can give null once no patch is left, hence the empty fallback.
            Engine.Step();
            Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetPatchInfo(awake)?.Owners ?? Enumerable.Empty<string>());
        }

        [Fact]
        public void J2_build_adds_the_controls()
        {
            using var host = Host.Start();
            host.Run("open");
            // Children come back in hierarchy order, so the assertions also fix the order in which
            // the buttons are built.
            string[] Children(string name) => Host.Find(name).transform.Cast<Transform>().Select(t => t.name).ToArray();
            Assert.Equal(new[] { "VIT_SortName", "VIT_SortWeight", "VIT_SortType", "VIT_StackAll" }, Children("VIT_ContainerToolbar"));
            Assert.Equal(new[] { "VIT_PlayerSortName", "VIT_PlayerSortWeight", "VIT_PlayerSortType", "VIT_StashNearby" }, Children("VIT_PlayerSortToolbar"));
            foreach (string name in new[] { "VIT_TakeAll", "VIT_PlayerToolbarPlacementOptions", "VIT_StorageToolbarPlacementOptions",
                         "VIT_PlayerBackgroundToggle", "VIT_StorageBackgroundToggle", "VIT_ToolbarDragSurface" })
                Assert.NotNull(Host.Find(name));
        }

        [Fact]
        public void J2_build_warns_when_the_vanilla_objects_are_missing()
        {
            using var host = Host.Start();
            Object.DestroyImmediate(host.Gui.transform.Find("root/Player/Container/StackAll").gameObject);
            // The builder runs again on a screen whose vanilla StackAll is gone, and must log a
            // warning instead of throwing.
            InventoryUiBuilder.Build(host.Gui);
            Assert.Contains(Logger.Lines, l => l.EndsWith("Vanilla StackAll was not found."));
        }

        [Fact]
        public void J3_a_changed_setting_rebuilds_the_controls_the_next_frame()
        {
            using var host = Host.Start();
            host.Run("open");
            host.Run("set Storage.ShowSortNameButton false");
            // The rebuild waits a frame, so two frames run before the toolbar is checked.
            host.Run("frames 2");
            Assert.Null(Host.Find("VIT_SortName"));
            Assert.NotNull(Host.Find("VIT_SortWeight"));
            Assert.Contains("ShowSortNameButton = false", Host.Cfg(host));
            // The screen's object switched off while the rebuild waits its frame: later changes still rebuild.
            host.Run("set Storage.ShowSortNameButton true");
            host.Gui.gameObject.SetActive(false);
            host.Run("frames 2");
            host.Gui.gameObject.SetActive(true);
            // Both pending changes take effect once the screen is back: SortName returns and
            // SortWeight goes.
            host.RunAll("set Storage.ShowSortWeightButton false\nframes 2");
            Assert.NotNull(Host.Find("VIT_SortName"));
            Assert.Null(Host.Find("VIT_SortWeight"));
        }

        [Fact]
        public void J4_modules_are_laid_out_while_open_and_restored_on_close()
        {
            using var host = Host.Start();
            host.Run("set Stats.PlayerArmorDock Bottom1");
            Rect own = Host.Rect("Armor");
            host.Run("open");
            // Bottom1 docks the armor module elsewhere while the screen is open; closing must give
            // back the exact rect it had before.
            Assert.NotEqual(own, Host.Rect("Armor"));
            host.Run("close");
            Assert.Equal(own, Host.Rect("Armor"));
        }

        [Fact]
        public void J32_console_scan_lists_the_side_modules()
        {
            using var host = Host.Start();
            host.Run("open");
            string scan = host.Run("console vip_statscan");
            Assert.Contains("Armor", scan);
            Assert.Contains("Weight", scan);
            // Opening the placement popup adds an object that the full scan must still leave out.
            host.Run("click VIT_PlayerToolbarPlacementOptions");
            string full = host.Run("console vip_statscan_full");
            Assert.True(full.Length > scan.Length);
            Assert.DoesNotContain("PlacementPopup", full);
        }

        [Fact]
        public void J34_open_timing_is_logged_when_switched_on()
        {
            using var host = Host.Start();
            host.Run("set Diagnostics.LogInventoryOpenTiming true");
            host.Run("open");
            host.Run("close");
            Assert.Contains(Logger.Lines, l => l.Contains("[VIT UI] open=1") && l.Contains("workMs={") && l.Contains("BaseTooltips="));
        }
    }
}
