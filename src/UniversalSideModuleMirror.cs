/*
 * Coordinates the side stat bars that mirror vanilla inventory stat modules, linking InventoryGui
 * events to the UniversalSideModuleFollower components under it. Open, close and rebuild
 * notifications update the shared open flag and sequence, show or hide the background toggle, and
 * forward the state to every follower, inactive ones included. Two SourcePanelVisibility
 * instances, one per side, keep source panels hidden across a rebuild until close, or until a
 * rebuild finds that side has no mirror area. It also adds hover tooltips to vanilla Armor and
 * Weight modules that are not mirrored, and supplies the config checks and centering math used to
 * place mirrored rows.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class UniversalSideModuleMirror
    {
        /// <summary>
        /// Index 0 serves the player side and 1 the storage side, matching the storage ? 1 : 0
        /// lookups below.
        /// </summary>
        private static readonly SourcePanelVisibility[] RebuildVisibility =
        {
            new SourcePanelVisibility(), new SourcePanelVisibility()
        };
        /// <summary>
        /// Incremented on each open and passed to followers; a rebuild while open reuses the
        /// current value rather than starting a new one.
        /// </summary>
        private static int _openSequence;
        private static bool _inventoryOpen;
        /// <summary>
        /// Set by the first tooltip failure so the warning is logged only once.
        /// </summary>
        private static bool _baseTooltipScanWarningLogged;

        /// <summary>
        /// Gives each follower, active or not, the visibility holder for its side; anything hidden
        /// through it stays hidden until CompleteVisibilityHandoff restores that side.
        /// </summary>
        internal static void PreserveSourcesForRebuild(InventoryGui gui)
        {
            foreach (UniversalSideModuleFollower follower in gui.GetComponentsInChildren<UniversalSideModuleFollower>(true))
                follower.PreserveSourceVisibility(RebuildVisibility[follower.IsStorage ? 1 : 0]);
        }

        internal static void CompleteVisibilityHandoff(bool storage)
        {
            RebuildVisibility[storage ? 1 : 0].RestoreAll();
        }

        internal static bool IsInventoryOpen
        {
            get { return _inventoryOpen; }
        }

        internal static int OpenSequence
        {
            get { return _openSequence; }
        }

        internal static void NotifyInventoryOpened(InventoryGui gui)
        {
            if (gui == null) return;
            _inventoryOpen = true;
            SetBackgroundToggleVisible(gui, true);
            int sequence = ++_openSequence;
            UniversalSideModuleFollower[] followers = gui.GetComponentsInChildren<UniversalSideModuleFollower>(true);
            foreach (UniversalSideModuleFollower follower in followers)
                if (follower != null) follower.OnInventoryOpened(sequence);
            TryAttachBaseStatTooltips();
        }

        /// <summary>
        /// The held panels of both sides are restored before the followers hear of the close.
        /// </summary>
        internal static void NotifyInventoryClosed(InventoryGui gui)
        {
            if (gui == null) return;
            _inventoryOpen = false;
            CompleteVisibilityHandoff(false);
            CompleteVisibilityHandoff(true);
            SetBackgroundToggleVisible(gui, false);
            UniversalSideModuleFollower[] followers = gui.GetComponentsInChildren<UniversalSideModuleFollower>(true);
            foreach (UniversalSideModuleFollower follower in followers)
                if (follower != null) follower.OnInventoryClosed();
        }

        /// <summary>
        /// A side's held panels are released only when that side no longer has a mirror area.
        /// Followers are then re-synced to the current open state with the existing open sequence.
        /// </summary>
        internal static void NotifyInventoryRebuilt(InventoryGui gui)
        {
            if (gui == null) return;
            if (!HasMirrorArea(false)) CompleteVisibilityHandoff(false);
            if (!HasMirrorArea(true)) CompleteVisibilityHandoff(true);
            SetBackgroundToggleVisible(gui, _inventoryOpen);
            UniversalSideModuleFollower[] followers = gui.GetComponentsInChildren<UniversalSideModuleFollower>(true);
            foreach (UniversalSideModuleFollower follower in followers)
            {
                if (follower == null) continue;
                if (_inventoryOpen) follower.OnInventoryOpened(_openSequence);
                else follower.OnInventoryClosed();
            }
            TryAttachBaseStatTooltips();
        }

        private static void SetBackgroundToggleVisible(InventoryGui gui, bool visible)
        {
            PlayerBackgroundToggleControl[] controls = gui.GetComponentsInChildren<PlayerBackgroundToggleControl>(true);
            foreach (PlayerBackgroundToggleControl control in controls)
                if (control != null) control.SetWindowVisible(visible);
        }

        private static void AttachBaseStatTooltips()
        {
            AttachBaseStatTooltips(false);
            AttachBaseStatTooltips(true);
        }

        /// <summary>
        /// Tooltip setup catches every exception, so open, rebuild and display-mode refresh carry
        /// on, and only the first failure is logged.
        /// </summary>
        private static void TryAttachBaseStatTooltips()
        {
            try
            {
                using InventoryUiPreparation.Measurement _ = InventoryUiPreparation.Measure("BaseTooltips");
                AttachBaseStatTooltips();
            }
            catch (Exception ex)
            {
                if (_baseTooltipScanWarningLogged) return;
                _baseTooltipScanWarningLogged = true;
                Plugin.Log.LogWarning("[VIT Tooltip] Could not attach tooltips to the visible source stats; " +
                                      "mirror startup will continue. " + ex);
            }
        }

        /// <summary>
        /// Only modules named Armor or Weight, ignoring case, and not mirrored inside get a
        /// tooltip. The icon becomes a raycast target so it can receive the pointer. Armor gets
        /// title and description builders. Weight gets a description builder bound to this side and
        /// no title builder.
        /// </summary>
        private static void AttachBaseStatTooltips(bool storage)
        {
            List<Transform> bars = SideModuleScanner.DiscoverCompactStatModules(storage, false);
            foreach (Transform bar in bars)
            {
                if (bar == null
                    || (!string.Equals(bar.name, "Armor", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(bar.name, "Weight", StringComparison.OrdinalIgnoreCase)))
                    continue;

                if (IsModuleEnabled(bar, storage)) continue;
                Image icon = UniversalSideModuleFollower.FindIcon(bar);
                TMP_Text label = UniversalSideModuleFollower.FindText(bar);
                if (icon == null || label == null || label.font == null) continue;
                icon.raycastTarget = true;
                bool armorTooltip = string.Equals(bar.name, "Armor", StringComparison.OrdinalIgnoreCase);
                TooltipUtility.AddDynamic(icon.gameObject,
                    armorTooltip ? "$vit_settings_armor" : "$vit_settings_weight",
                    armorTooltip
                        ? new Func<string>(ArmorBreakdownTooltip.BuildDescription)
                        : () => InventoryWeightTooltip.BuildDescription(storage),
                    label,
                    null,
                    armorTooltip
                        ? new Func<string>(ArmorBreakdownTooltip.BuildTitle)
                        : null);
            }
        }

        /// <summary>
        /// The bar is added only when the side's background is extended or, on the player side,
        /// when the extra-slots dock is available. TryGetMirrorSurface and TryGetInsideRowCenter
        /// find it by the name VIT_UniversalSideBar, so the name must stay.
        /// </summary>
        internal static void Build(Transform parent, bool storage,
            GameObject playerTextTemplate = null)
        {
            if (parent == null) return;
            if (!IsExtended(storage) && (storage || !ExtraSlotsWindowDock.Available)) return;

            var module = new GameObject("VIT_UniversalSideBar",
                typeof(RectTransform), typeof(CanvasGroup), typeof(UniversalSideModuleFollower));
            module.transform.SetParent(parent, false);
            RectTransform rect = module.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(1f, 24f);
            UniversalSideModuleFollower follower = module.GetComponent<UniversalSideModuleFollower>();
            follower.Setup(rect, parent.GetComponent<RectTransform>(), storage);
            // As the last sibling it renders after, and so above, the parent's other children.
            module.transform.SetAsLastSibling();
        }

        internal static void RefreshDisplayModes()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            foreach (UniversalSideModuleFollower follower in gui.GetComponentsInChildren<UniversalSideModuleFollower>(true))
                follower.RefreshDisplayModes();
            TryAttachBaseStatTooltips();
        }

        internal static bool IsExtended(bool storage)
        {
            var setting = storage ? ModConfig.ExtendStorageBackground : ModConfig.ExtendPlayerBackground;
            return setting != null && setting.Value;
        }

        /// <summary>
        /// The player side also has a mirror area when the extra-slots dock is attached; storage
        /// depends only on its own setting.
        /// </summary>
        internal static bool HasMirrorArea(bool storage)
            => IsExtended(storage) || (!storage && ExtraSlotsWindowDock.IsAttached);

        /// <summary>
        /// Resolves source through the registry to its window, then asks that window's side bar for
        /// the surface; false when any link is missing.
        /// </summary>
        internal static bool TryGetMirrorSurface(Transform source, out RectTransform surface)
        {
            surface = null;
            StatModuleRegistry.Entry entry = StatModuleRegistry.Find(source);
            Transform module = entry?.Window != null ? entry.Window.Find("VIT_UniversalSideBar") : null;
            UniversalSideModuleFollower follower = module != null
                ? module.GetComponent<UniversalSideModuleFollower>()
                : null;
            return follower != null && follower.TryGetVisibleSurface(source, out surface);
        }

        internal static bool TryGetInsideRowCenter(Transform parent, bool storage, out float centerY)
        {
            centerY = 0f;
            Transform module = parent != null ? parent.Find("VIT_UniversalSideBar") : null;
            UniversalSideModuleFollower follower = module != null
                ? module.GetComponent<UniversalSideModuleFollower>()
                : null;
            return follower != null && follower.IsStorage == storage
                && follower.TryGetInsideRowCenter(out centerY);
        }

        /// <summary>
        /// Reads InventoryGui's private m_currentContainer through Traverse. A non-null container
        /// means a storage window is open, and any failure counts as closed.
        /// </summary>
        internal static bool IsStorageWindowOpen()
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) return false;
                Container current = Traverse.Create(gui).Field<Container>("m_currentContainer").Value;
                return current != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// A registry entry's mode wins. Otherwise Weight uses the side's weight setting, Armor
        /// uses the player armor setting only on the player side, and everything else is Original.
        /// </summary>
        internal static StatDisplayMode GetDisplayMode(Transform source, bool storage)
        {
            if (source == null) return StatDisplayMode.Original;
            StatModuleRegistry.Entry entry = StatModuleRegistry.Find(source);
            if (entry != null) return entry.Mode.Value;
            ConfigEntry<StatDisplayMode> setting = null;
            if (string.Equals(source.name, "Weight", StringComparison.OrdinalIgnoreCase))
                setting = storage ? ModConfig.StorageWeightDisplay : ModConfig.PlayerWeightDisplay;
            else if (string.Equals(source.name, "Armor", StringComparison.OrdinalIgnoreCase) && !storage)
                setting = ModConfig.PlayerArmorDisplay;
            return setting != null ? setting.Value : StatDisplayMode.Original;
        }

        /// <summary>
        /// True only when the registry does not forbid mirroring, the side is extended (or a player
        /// module uses the bridge), and the mode is MirrorInside.
        /// </summary>
        internal static bool IsModuleEnabled(Transform source, bool storage)
        {
            StatModuleRegistry.Entry entry = StatModuleRegistry.Find(source);
            if (entry != null && !entry.MirrorSupported) return false;
            return source != null
                && (IsExtended(storage) || (!storage && StatModuleRegistry.UsesBridge(source)))
                && GetDisplayMode(source, storage) == StatDisplayMode.MirrorInside;
        }

        /// <summary>
        /// Midpoint of bottom and gridBottom shifted by bias; bottom 10, gridBottom 50 and bias 2
        /// give 32.
        /// </summary>
        internal static float GetPlayerInsideCenterY(float bottom, float gridBottom, float bias)
        {
            return bottom + (gridBottom - bottom) * 0.5f + bias;
        }

        /// <summary>
        /// Clamps preferredCenter so a row of the given height, with edgePadding on each side, fits
        /// between bottom and the lower of top and gridBottom. Non-finite input, non-positive
        /// height or negative padding fails.
        /// </summary>
        internal static bool TryGetInsideCenterY(float bottom, float top, float gridBottom,
            float height, float preferredCenter, float edgePadding, out float center)
        {
            center = 0f;
            if (float.IsNaN(bottom) || float.IsInfinity(bottom) || float.IsNaN(top)
                || float.IsInfinity(top) || float.IsNaN(gridBottom) || float.IsInfinity(gridBottom)
                || float.IsNaN(height) || float.IsInfinity(height) || height <= 0f
                || float.IsNaN(preferredCenter) || float.IsInfinity(preferredCenter)
                || float.IsNaN(edgePadding) || float.IsInfinity(edgePadding)
                || edgePadding < 0f) return false;
            // Bottom 0, top 100, gridBottom 80, height 24 and padding 4 give a range of 16 to 64,
            // so a preferred 70 becomes 64. With gridBottom 30 the maximum is 14, below 16, so the
            // method returns false.
            float minimum = bottom + height * 0.5f + edgePadding;
            float maximum = Math.Min(top, gridBottom) - height * 0.5f - edgePadding;
            if (minimum > maximum) return false;
            center = Math.Max(minimum, Math.Min(maximum, preferredCenter));
            return true;
        }
    }
}
