/*
 * Adds features to the game's inventory screen and runs a nearby-chest stash. Awake binds
 * configuration and installs Harmony patches and hooks, and Update polls a hotkey that starts a
 * stash run. InventoryUiBuilder adds the extra toolbars, side modules and background extensions to
 * the inventory window and records every offset it applies in static fields, so Cleanup can undo
 * exactly those amounts before the next Build. RequestRefresh folds repeated rebuild requests into
 * one pass on the next frame. LocalizationManager loads an embedded tab-separated table on first
 * use and resolves keys for the selected language, falling back to English. NearbyStashManager
 * collects qualifying chests, sends each one the game's stack request in turn inside a coroutine,
 * and moves matching stackable items when TryHandleStackResponse reports the request was granted.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using UnityEngine.Sprites;
using System.Collections;
using System.IO;
using System.Reflection;
using Object = UnityEngine.Object;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// Soft dependencies let the plugin load whether or not the two named plugins are installed,
    /// and make BepInEx load it after them when they are present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TastyChickenLegs.RecyclePlus", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance id, so UnpatchSelf in OnDestroy removes only
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "mironia.valheim.vanillainventoryplus";
        public const string PluginName = "Vanilla Inventory Plus";
        public const string PluginVersion = "1.3.2";

        /// <summary>
        /// Set in Awake and used by the classes below for all logging; nothing may log through it
        /// before Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Serves as the host for coroutines that must outlive the inventory GUI or the player
        /// object, such as the refresh and the stash run.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Kept so OnDestroy can remove the patches applied in Awake.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Config is bound before patching, so patched code and the hook installers read ModConfig
        /// entries that already exist.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            ModConfig.Bind(Config);

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            ExtraSlotsWindowDock.InstallHooks(_harmony);
            RecyclePlusCompatibility.InstallHooks(_harmony);

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded!");
        }

        /// <summary>
        /// Runs each frame; the guards go from drag state to config to key state to player, and
        /// only when all pass does a stash run start.
        /// </summary>
        private void Update()
        {
            // Ignore the hotkey while any toolbar drag session is active.
            if (StatModuleDisplayController.IsDragging
                || ToolbarDragController.IsDragging
                || TakeAllButtonDock.IsDragging)
            {
                return;
            }

            if (ModConfig.NearbyStashEnableHotkey == null
                || ModConfig.NearbyStashHotkey == null)
            {
                // Config not bound yet — skip.
                return;
            }

            if (!ModConfig.NearbyStashEnableHotkey.Value)
            {
                return;
            }

            // IsDown is true only on the frame the shortcut is pressed, so holding the keys starts
            // at most one run.
            if (!ModConfig.NearbyStashHotkey.Value.IsDown())
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            // Run ignores the call while a previous run is still in progress, so a second press
            // during a run has no effect.
            NearbyStashManager.Run(localPlayer);
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may have stopped before the Harmony instance was
            // created, for example if binding the config threw.
            _harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Builds and removes the mod's additions to the inventory window. All state is static: each
    /// Apply method stores which rect it changed and by how much, and the matching Restore method
    /// reverses exactly that recorded amount, so the window returns to its vanilla layout no matter
    /// how the config changed in between.
    /// </summary>
    internal static class InventoryUiBuilder
    {
        /// <summary>
        /// True from the moment RequestRefresh schedules a rebuild until the deferred routine
        /// clears the flag on the next frame.
        /// </summary>
        internal static bool IsRefreshing { get { return _refreshPending; } }

        /// <summary>
        /// Stores the rects of docked modules, expressed in the space of window, which
        /// ApplyContainerWindowGap uses to push the storage window below them.
        /// </summary>
        internal static void SetModuleFootprints(RectTransform window, List<Rect> modules)
        {
            _moduleWindow = window;
            _moduleFootprints.Clear();
            // A null list counts as no modules; the rects are copied in, so the caller may reuse
            // or change its own list afterwards.
            if (modules != null) _moduleFootprints.AddRange(modules);
            var gui = InventoryGui.instance;
            // Applies the new footprints at once, unless a refresh is pending, in which case the
            // Build on the next frame applies them.
            if (gui != null && !_refreshPending) ApplyContainerWindowGap(gui.transform.Find("root/Player/Container"));
        }

        /// <summary>
        /// Measures the vanilla StackAll button, adjusts the backgrounds and the container
        /// position, then creates the storage toolbar and its controls and, when the player panel
        /// exists, the player-side controls. Both vanilla buttons are passed as templates and their
        /// final visibility is decided last.
        /// </summary>
        internal static void Build(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }

            Transform container = gui.transform.Find("root/Player/Container");
            Transform player = gui.transform.Find("root/Player");
            if (container == null)
            {
                Plugin.Log.LogWarning("Container UI was not found.");
                return;
            }

            Transform stackAll = container.Find("StackAll");
            Transform takeAll = container.Find("TakeAll");
            if (stackAll == null)
            {
                Plugin.Log.LogWarning("Vanilla StackAll was not found.");
                return;
            }

            // The vanilla buttons are switched on before they are passed to the Create calls
            // below; ApplyVanillaButtonVisibility at the end decides whether they stay visible.
            stackAll.gameObject.SetActive(true);

            if (takeAll != null)
            {
                takeAll.gameObject.SetActive(true);
            }

            RectTransform stackAllRect = stackAll.GetComponent<RectTransform>();
            // Falls back to 30 when the vanilla button has not been laid out yet and reports no
            // usable height.
            float baseButtonHeight = GetButtonHeight(stackAllRect, 30f);
            float squareSize = baseButtonHeight;
            // Worked example with a base height of 30 and both scales at 1: width 30 and
            // customButtonHeight max(22, 26) = 26; in compact mode the height is 30 × 0.75 = 22.5
            // and the icon max(9, 20.5) = 20.5, otherwise the height is 30 and the icon 26.
            float customButtonWidth = squareSize * ToolbarLayout.GetCustomButtonScale(true);
            float customButtonHeight = Mathf.Max(22f, squareSize - 4f);
            bool compactPlayerButtons = ToolbarLayout.UseCompactStorageButtons();
            float buttonWidth = customButtonWidth;
            float buttonHeight = compactPlayerButtons
                ? squareSize * 0.75f * ToolbarLayout.GetCustomButtonHeightScale(true)
                : squareSize * ToolbarLayout.GetCustomButtonHeightScale(true);
            float buttonIconSize = compactPlayerButtons
                ? Mathf.Max(9f, buttonHeight - 2f)
                : customButtonHeight;

            // Counts the enabled storage buttons; the toolbar is created only when at least one is
            // enabled and is sized for exactly this count.
            int customButtonCount =
                (ModConfig.ShowSortNameButton.Value ? 1 : 0) +
                (ModConfig.ShowSortWeightButton.Value ? 1 : 0) +
                (ModConfig.ShowSortTypeButton.Value ? 1 : 0) +
                (ModConfig.ShowStackAllButton.Value ? 1 : 0);

            // Order matters: the backgrounds are expanded first because the follower is installed
            // only when a storage extension was recorded, and the container gap reads the player
            // background's recorded downward shift.
            ApplyPlayerBackgroundExpansion(player);
            ApplyStorageBackgroundExpansion(container);
            InstallStorageBackgroundFollower(container);
            ApplyContainerWindowGap(container);

            if (customButtonCount > 0)
            {
                // The toolbar is created with the count and size computed above, then the enabled
                // buttons are added to it in the fixed order name, weight, type, stack.
                GameObject toolbarObject = ToolbarLayout.Create(
                    container,
                    customButtonCount,
                    buttonWidth,
                    buttonHeight);

                Transform toolbar = toolbarObject.transform;

                if (ModConfig.ShowSortNameButton.Value)
                {
                    SortNameButton.Create(
                        stackAll.gameObject,
                        toolbar,
                        buttonWidth,
                        buttonHeight,
                        buttonIconSize);
                }

                if (ModConfig.ShowSortWeightButton.Value)
                {
                    SortWeightButton.Create(
                        stackAll.gameObject,
                        toolbar,
                        buttonWidth,
                        buttonHeight,
                        buttonIconSize);
                }

                if (ModConfig.ShowSortTypeButton.Value)
                {
                    SortTypeButton.Create(
                        stackAll.gameObject,
                        toolbar,
                        buttonWidth,
                        buttonHeight,
                        buttonIconSize,
                        compactPlayerButtons);
                }

                if (ModConfig.ShowStackAllButton.Value)
                {
                    StackAllButton.Create(stackAll, toolbar, buttonWidth, buttonHeight, buttonIconSize, compactPlayerButtons);
                }
            }

            // The custom TakeAll button is built from the vanilla one, so it is skipped when the
            // vanilla button is absent.
            if (ModConfig.ShowTakeAllButton.Value && takeAll != null)
            {
                TakeAllButton.Create(takeAll);
            }

            // Runs after TakeAllButton.Create because it looks up the VIT_TakeAll object that call
            // adds; it lowers that button by the storage background extension.
            ApplyTakeAllStorageOffset(takeAll, container);
            VanillaTakeAllBackgroundFollower.Install(takeAll, container, stackAll);
            TakeAllButtonDock.Install(container);

            // The storage side (true) is set up first, then the player side below with false,
            // using the same vanilla StackAll as template for both.
            PlayerToolbarPlacementQuickControl.Build(
                container,
                stackAll.gameObject,
                true);
            StatModuleDisplayController.Install(container, storage: true);
            UniversalSideModuleMirror.Build(container, true, stackAll.gameObject);
            PlayerBackgroundToggleControl.Build(
                container,
                stackAll.gameObject,
                true);
            ToolbarDragController.Install(container, storage: true);

            // Player-side controls are skipped entirely when the player panel is not found, while
            // the storage side above is still built.
            if (player != null)
            {
                ExtraSlotsWindowDock.Install(player);
                PlayerSortToolbarBuilder.Build(
                    stackAll.gameObject,
                    player,
                    baseButtonHeight);
                PlayerToolbarPlacementQuickControl.Build(
                    player,
                    stackAll.gameObject,
                    false);
                StatModuleDisplayController.Install(player, storage: false);
                UniversalSideModuleMirror.Build(player, false, stackAll.gameObject);
                PlayerBackgroundToggleControl.Build(
                    player,
                    stackAll.gameObject,
                    false);
                ToolbarDragController.Install(player, storage: false);
            }

            // Applied last so the vanilla buttons are hidden only after every clone has been made
            // from them.
            ApplyVanillaButtonVisibility(stackAll, takeAll);
        }

        /// <summary>
        /// Coalesces requests: any number of calls before the next frame lead to a single Cleanup
        /// and a single Build.
        /// </summary>
        internal static void RequestRefresh()
        {
            InventoryGui gui = InventoryGui.instance;

            if (gui == null)
            {
                return;
            }

            // A rebuild is already scheduled for the next frame and will pick up the current
            // config.
            if (_refreshPending)
            {
                return;
            }

            _refreshPending = true;

            // Run by the plug-in, not the GUI, so the routine outlives a GUI destroyed or switched off
            // before the next frame and always clears the flag.
            Plugin.Instance.StartCoroutine(RefreshNextFrame(gui));
        }

        /// <summary>
        /// Cleans up now and rebuilds one frame later. Object.Destroy only takes effect at the end
        /// of the frame, so a Build in the same frame would still find the VIT_ objects being
        /// destroyed by Find.
        /// </summary>
        private static System.Collections.IEnumerator RefreshNextFrame(InventoryGui gui)
        {
            // Lets the side-module mirror keep its sources before Cleanup destroys the side bars
            // that hold them.
            if (gui != null) UniversalSideModuleMirror.PreserveSourcesForRebuild(gui);
            Cleanup(gui);

            yield return null;

            // Cleared before the null check so that a GUI destroyed during the wait does not block
            // every later refresh.
            _refreshPending = false;

            // Unity's overloaded equality makes a destroyed GUI compare equal to null here, so no
            // rebuild runs on a dead object.
            if (gui == null)
            {
                yield break;
            }

            Build(gui);
            // Called after Build so the mirror sees the newly created objects.
            UniversalSideModuleMirror.NotifyInventoryRebuilt(gui);
        }

        /// <summary>
        /// Undoes Build: positional offsets and background sizes are restored from the recorded
        /// amounts, then the VIT_ objects are destroyed by name. The TakeAll follower is removed
        /// before its offset is reverted, and the storage follower before the storage background is
        /// shrunk back.
        /// </summary>
        private static void Cleanup(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }

            Transform container =
                gui.transform.Find("root/Player/Container");

            Transform player =
                gui.transform.Find("root/Player");

            // Restored first, while the recorded container rect and its baseline are still in
            // place.
            RestoreContainerWindowGap(container);
            VanillaTakeAllBackgroundFollower.Remove(
                container != null ? container.Find("TakeAll") : null);
            RestoreTakeAllStorageOffset();
            RemoveStorageBackgroundFollower(container);
            RestoreStorageBackgroundExpansion(container);
            RestorePlayerBackgroundExpansion(player);

            if (container != null)
            {
                Transform stackAll = container.Find("StackAll");
                Transform takeAll = container.Find("TakeAll");
                // Sets the vanilla buttons to the visibility the current config calls for.
                ApplyVanillaButtonVisibility(stackAll, takeAll);

                Transform toolbar =
                    container.Find("VIT_ContainerToolbar");

                if (toolbar != null)
                {
                    // Destroy is deferred to the end of the frame, which is why RefreshNextFrame
                    // waits a frame before building again.
                    Object.Destroy(toolbar.gameObject);
                }

                Transform customTakeAll =
                    container.Find("VIT_TakeAll");

                if (customTakeAll != null)
                {
                    Object.Destroy(customTakeAll.gameObject);
                }

                Transform storageSideBar =
                    container.Find("VIT_UniversalSideBar");

                if (storageSideBar != null) Object.Destroy(storageSideBar.gameObject);

                Transform storageBackgroundToggle =
                    container.Find("VIT_StorageBackgroundToggle");

                if (storageBackgroundToggle != null) Object.Destroy(storageBackgroundToggle.gameObject);

                Transform storagePlacementOptions =
                    container.Find("VIT_StorageToolbarPlacementOptions");

                // Let the placement popup snapshot its state before it is
                // destroyed; while the inventory is closed, any pending
                // popup restore is cancelled instead.
                bool inventoryStillOpen = UniversalSideModuleMirror.IsInventoryOpen;

                // The popup is told whether the inventory is still open before its object is
                // destroyed, so its state can be snapshotted or its restore dropped.
                if (storagePlacementOptions != null)
                {
                    PlayerToolbarPlacementQuickControl storageOpts =
                        storagePlacementOptions.GetComponent<PlayerToolbarPlacementQuickControl>();

                    if (storageOpts != null)
                    {
                        storageOpts.PrepareForUiRefresh(inventoryStillOpen);
                    }

                    Object.Destroy(storagePlacementOptions.gameObject);
                }
                else if (!inventoryStillOpen)
                {
                    PlayerToolbarPlacementQuickControl.CancelPendingPopupRestore(true);
                }
            }

            if (player != null)
            {
                Transform playerToolbar =
                    player.Find("VIT_PlayerSortToolbar");

                if (playerToolbar != null)
                {
                    Object.Destroy(playerToolbar.gameObject);
                }

                Transform playerSideBar =
                    player.Find("VIT_UniversalSideBar");

                if (playerSideBar != null) Object.Destroy(playerSideBar.gameObject);

                Transform playerBackgroundToggle =
                    player.Find("VIT_PlayerBackgroundToggle");

                if (playerBackgroundToggle != null) Object.Destroy(playerBackgroundToggle.gameObject);

                Transform playerPlacementOptions =
                    player.Find("VIT_PlayerToolbarPlacementOptions");

                // Same rule as on the storage side, applied to the player's placement popup.
                bool inventoryStillOpen = UniversalSideModuleMirror.IsInventoryOpen;

                if (playerPlacementOptions != null)
                {
                    PlayerToolbarPlacementQuickControl playerOpts =
                        playerPlacementOptions.GetComponent<PlayerToolbarPlacementQuickControl>();

                    if (playerOpts != null)
                    {
                        playerOpts.PrepareForUiRefresh(inventoryStillOpen);
                    }

                    Object.Destroy(playerPlacementOptions.gameObject);
                }
                else if (!inventoryStillOpen)
                {
                    PlayerToolbarPlacementQuickControl.CancelPendingPopupRestore(false);
                }
            }

            // Any tooltip is hidden, since the controls it could belong to have just been
            // destroyed.
            TooltipManager.Hide();
        }

        /// <summary>
        /// Extends the player inventory background downward while keeping
        /// its top edge fixed, and records how far its bottom moved down.
        /// </summary>
        private static void ApplyPlayerBackgroundExpansion(Transform player)
        {
            RectTransform background = FindPlayerBackground(player);

            // Undoes any expansion still recorded first, so calling Build twice without Cleanup
            // leaves the background 30 units taller, not 60.
            if (_playerBackgroundRect != null
                && Mathf.Abs(_appliedPlayerBackgroundExtraHeight) > 0.001f)
            {
                ResizeBackgroundDownward(
                    _playerBackgroundRect,
                    -_appliedPlayerBackgroundExtraHeight,
                    null,
                    out _);
            }

            _playerBackgroundRect = background;
            _appliedPlayerBackgroundExtraHeight = 0f;
            _appliedPlayerBackgroundDownwardShift = 0f;

            // A missing background or a disabled or unbound setting leaves the recorded state at
            // zero, so Restore does nothing later.
            if (background == null
                || ModConfig.ExtendPlayerBackground == null
                || !ModConfig.ExtendPlayerBackground.Value)
            {
                return;
            }

            // The extension is a fixed 30 units; the check below only guards against a zero or
            // negative constant.
            const float PlayerInventorySectionHeight = 30f;
            float extraHeight = PlayerInventorySectionHeight;

            if (extraHeight <= 0.001f)
            {
                return;
            }

            // Measured against the player panel's rect, so the downward shift is in the units the
            // container gap uses; the stored height is what was actually applied, which is zero
            // when the background has no height yet.
            _appliedPlayerBackgroundExtraHeight =
                ResizeBackgroundDownward(
                    background,
                    extraHeight,
                    player != null ? player.GetComponent<RectTransform>() : null,
                    out float downwardShift);
            // Clamped at zero so a shrinking background never pulls the storage window upward.
            _appliedPlayerBackgroundDownwardShift = Mathf.Max(0f, downwardShift);
        }

        /// <summary>
        /// Shrinks the background by exactly the recorded amount and clears the record, so a second
        /// call does nothing.
        /// </summary>
        private static void RestorePlayerBackgroundExpansion(
            Transform player)
        {
            if (_playerBackgroundRect != null
                && Mathf.Abs(_appliedPlayerBackgroundExtraHeight) > 0.001f)
            {
                ResizeBackgroundDownward(
                    _playerBackgroundRect,
                    -_appliedPlayerBackgroundExtraHeight,
                    null,
                    out _);
            }

            _playerBackgroundRect = null;
            _appliedPlayerBackgroundExtraHeight = 0f;
            _appliedPlayerBackgroundDownwardShift = 0f;
        }

        /// <summary>
        /// Only installed when the storage background was actually extended; an existing follower
        /// on the container is reused and set up again instead of a second one being added.
        /// </summary>
        private static void InstallStorageBackgroundFollower(Transform container)
        {
            if (container == null || _storageBackgroundRect == null || _appliedStorageBackgroundExtraHeight <= 0f) return;
            StorageBackgroundFollower follower = container.GetComponent<StorageBackgroundFollower>();
            if (follower == null) follower = container.gameObject.AddComponent<StorageBackgroundFollower>();
            follower.Setup(_storageBackgroundRect, _appliedStorageBackgroundExtraHeight);
        }

        /// <summary>
        /// The follower is disabled before Destroy because Destroy only takes effect at the end of
        /// the frame, and an enabled component would keep running its update methods until then.
        /// </summary>
        private static void RemoveStorageBackgroundFollower(Transform container)
        {
            if (container == null) return;
            StorageBackgroundFollower follower = container.GetComponent<StorageBackgroundFollower>();
            if (follower == null) return;
            follower.enabled = false;
            Object.Destroy(follower);
        }

        /// <summary>
        /// Works like the player version but measures no downward shift, since nothing reads one
        /// for the storage side.
        /// </summary>
        private static void ApplyStorageBackgroundExpansion(Transform container)
        {
            RectTransform background = FindStorageBackground(container);

            if (_storageBackgroundRect != null
                && Mathf.Abs(_appliedStorageBackgroundExtraHeight) > 0.001f)
            {
                ResizeBackgroundDownward(
                    _storageBackgroundRect,
                    -_appliedStorageBackgroundExtraHeight,
                    null,
                    out _);
            }

            _storageBackgroundRect = background;
            _appliedStorageBackgroundExtraHeight = 0f;

            if (background == null
                || ModConfig.ExtendStorageBackground == null
                || !ModConfig.ExtendStorageBackground.Value)
            {
                return;
            }

            const float StorageInventorySectionHeight = 30f;
            float extraHeight = StorageInventorySectionHeight;

            if (extraHeight <= 0.001f)
            {
                return;
            }

            _appliedStorageBackgroundExtraHeight =
                ResizeBackgroundDownward(background, extraHeight, null, out _);
        }

        /// <summary>
        /// Shrinks the storage background by the recorded amount and clears the record.
        /// </summary>
        private static void RestoreStorageBackgroundExpansion(Transform container)
        {
            if (_storageBackgroundRect != null
                && Mathf.Abs(_appliedStorageBackgroundExtraHeight) > 0.001f)
            {
                ResizeBackgroundDownward(
                    _storageBackgroundRect,
                    -_appliedStorageBackgroundExtraHeight,
                    null,
                    out _);
            }

            _storageBackgroundRect = null;
            _appliedStorageBackgroundExtraHeight = 0f;
        }

        /// <summary>
        /// Returns the player panel's Bkg child, or null when the panel or that child is missing.
        /// </summary>
        internal static RectTransform FindPlayerBackground(Transform player)
        {
            if (player == null)
            {
                return null;
            }

            Transform background = player.Find("Bkg");
            return background != null
                ? background.GetComponent<RectTransform>()
                : null;
        }

        /// <summary>
        /// Looks for a Bkg child, then a Background child; if neither has a RectTransform, the
        /// container's own rect is returned, so in that case the container itself is resized.
        /// </summary>
        internal static RectTransform FindStorageBackground(Transform container)
        {
            if (container == null)
            {
                return null;
            }

            Transform background = container.Find("Bkg");

            if (background == null)
            {
                background = container.Find("Background");
            }

            if (background != null)
            {
                RectTransform rect =
                    background.GetComponent<RectTransform>();

                if (rect != null)
                {
                    return rect;
                }
            }

            // Fallback only: prefer the background child whenever it exists.
            return container.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Shared buffer for GetWorldCorners to avoid allocating on every call; Unity fills it as
        /// bottom-left, top-left, top-right, bottom-right, so index 0 is the bottom and index 1 the
        /// top.
        /// </summary>
        private static readonly Vector3[] _backgroundCorners = new Vector3[4];

        /// <summary>
        /// Changes the height while pinning the world-space top edge, so only the bottom edge
        /// moves. Returns the height change actually applied. Example: height 200 and delta 30 give
        /// 230 and return 30; height 20 and delta -30 clamp to 1 and return -19. When
        /// measurementParent is given and the rect grew, downwardShift is how far the bottom edge
        /// moved down in that parent's local space.
        /// </summary>
        private static float ResizeBackgroundDownward(
            RectTransform rect,
            float heightDelta,
            RectTransform measurementParent,
            out float downwardShift)
        {
            downwardShift = 0f;

            if (rect == null)
            {
                return 0f;
            }

            float currentHeight = rect.rect.height;
            // An unlaid-out rect reports zero height; returning 0 records nothing, so no later
            // Restore shrinks it.
            if (currentHeight <= 0.001f)
            {
                return 0f;
            }

            float targetHeight = Mathf.Max(1f, currentHeight + heightDelta);
            float appliedHeightDelta = targetHeight - currentHeight;
            if (Mathf.Abs(appliedHeightDelta) <= 0.001f)
            {
                return 0f;
            }

            rect.GetWorldCorners(_backgroundCorners);
            Vector3 topBefore = _backgroundCorners[1];
            Vector3 bottomBefore = _backgroundCorners[0];

            // SetSizeWithCurrentAnchors grows the rect around its pivot, which can move the top
            // edge; the next steps measure that movement and cancel it.
            rect.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                targetHeight);

            rect.GetWorldCorners(_backgroundCorners);
            Vector3 topAfter = _backgroundCorners[1];

            // Preserve the exact world-space top edge regardless of parent
            // scale, anchors, or inherited UI transforms.
            rect.position += topBefore - topAfter;

            // The shift is measured only when growing and when a parent is given for the
            // measurement; shrinking always reports 0.
            if (measurementParent != null && appliedHeightDelta > 0f)
            {
                rect.GetWorldCorners(_backgroundCorners);
                Vector3 bottomAfter = _backgroundCorners[0];

                float bottomBeforeLocalY =
                    measurementParent
                        .InverseTransformPoint(bottomBefore).y;
                float bottomAfterLocalY =
                    measurementParent
                        .InverseTransformPoint(bottomAfter).y;

                downwardShift = Mathf.Max(
                    0f,
                    bottomBeforeLocalY - bottomAfterLocalY);
            }

            return appliedHeightDelta;
        }

        /// <summary>
        /// Lowers the custom TakeAll clone by the storage background's extension, so it stays at
        /// the same place relative to the new bottom edge. Example: an extension of 30 lowers its
        /// anchoredPosition.y by 30. Any earlier offset is reverted first so offsets never add up.
        /// </summary>
        private static void ApplyTakeAllStorageOffset(
            Transform vanillaTakeAll,
            Transform container)
        {
            RestoreTakeAllStorageOffset();

            // No storage extension means no offset and nothing recorded.
            float offset = Mathf.Max(0f, _appliedStorageBackgroundExtraHeight);
            if (offset <= 0.001f)
            {
                return;
            }

            // Only the custom clone is moved; the vanilla button stays put.
            Transform customTake = container != null ? container.Find("VIT_TakeAll") : null;
            _customTakeAllRect = customTake != null ? customTake.GetComponent<RectTransform>() : null;
            ShiftVertically(_customTakeAllRect, -offset);
            // The offset is recorded even when the clone was not found; ShiftVertically ignores a
            // null rect on both the apply and restore side.
            _appliedTakeAllOffset = offset;
        }

        /// <summary>
        /// Moves the clone back up by the recorded offset and clears the record.
        /// </summary>
        private static void RestoreTakeAllStorageOffset()
        {
            if (Mathf.Abs(_appliedTakeAllOffset) > 0.001f)
            {
                ShiftVertically(_customTakeAllRect, _appliedTakeAllOffset);
            }

            _customTakeAllRect = null;
            _appliedTakeAllOffset = 0f;
        }

        private static void ShiftVertically(
            RectTransform rect,
            float offset)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchoredPosition += new Vector2(0f, offset);
        }

        /// <summary>
        /// Places the storage window below the player panel. The baseline position is resolved
        /// first, then the window drops by the player background's downward shift plus a clearance
        /// of 10, or 25 when the player toolbar sits Outside on a non-vertical side with at least
        /// one player button shown. Example: shift 30 gives a drop of 40, or 55 with that toolbar.
        /// Docked module footprints can push it further down.
        /// </summary>
        private static void ApplyContainerWindowGap(Transform container)
        {
            RectTransform rect = container as RectTransform;
            if (rect == null) return;
            // A different rect than last time starts a fresh baseline, so an old rect's position
            // is never applied to a new one.
            if (_containerGapRect != rect) _containerOffset.Reset();
            _containerGapRect = rect;
            // ResolveBase returns the position without the mod's drop, so repeated calls recompute
            // from the same base instead of compounding.
            rect.anchoredPosition = _containerOffset.ResolveBase(rect.anchoredPosition);
            float clearance = 10f;
            bool toolbarOutsideBelow = ModConfig.PlayerToolbarPlacement != null && ModConfig.PlayerToolbarPlacement.Value == ToolbarPlacement.Outside
                && ModConfig.PlayerInventoryToolbarSide != null
                && !ToolbarLayout.IsVertical(ModConfig.PlayerInventoryToolbarSide.Value);
            // Null entries count as off, so an unbound setting never adds the extra clearance.
            bool playerButtons =
                (ModConfig.ShowPlayerSortNameButton != null && ModConfig.ShowPlayerSortNameButton.Value)
                || (ModConfig.ShowPlayerSortWeightButton != null && ModConfig.ShowPlayerSortWeightButton.Value)
                || (ModConfig.ShowPlayerSortTypeButton != null && ModConfig.ShowPlayerSortTypeButton.Value)
                || (ModConfig.ShowNearbyStashButton != null && ModConfig.ShowNearbyStashButton.Value);
            if (toolbarOutsideBelow && playerButtons) clearance += 15f;
            float drop = Mathf.Max(0f, _appliedPlayerBackgroundDownwardShift) + clearance;
            rect.anchoredPosition -= new Vector2(0f, drop);
            if (_moduleWindow != null && _moduleFootprints.Count > 0)
            {
                RectTransform background = FindStorageBackground(container);
                Image backgroundImage = background != null
                    ? background.GetComponent<Image>() : null;
                Rect bounds;
                // Measures the storage background's bounds in the module window's space, using the
                // image bounds when an Image is present and the rect otherwise.
                bool measured = backgroundImage != null
                    ? StatModuleDockLayout.TryImageBounds(backgroundImage, _moduleWindow, out bounds)
                    : StatModuleDockLayout.TryBounds(background, _moduleWindow, out bounds);
                if (measured)
                {
                    // The overlap comes out in the module window's space; it is turned into a
                    // world vector and then into the container parent's local space, so
                    // anchoredPosition moves by the right amount even when the two spaces are
                    // scaled differently.
                    float overlap = StatModuleDockLayout.RequiredContainerDrop(bounds, _moduleFootprints, StatModuleDockStyle.Separation);
                    Vector3 worldShift = _moduleWindow.TransformVector(Vector3.down * overlap);
                    rect.anchoredPosition += (Vector2)rect.parent.InverseTransformVector(worldShift);
                }
            }
            // The final position is recorded so the next ResolveBase can tell the mod's offset
            // apart from moves made by other code.
            _containerOffset.Record(rect.anchoredPosition);
        }

        /// <summary>
        /// Puts the container back at its resolved baseline, but only when it is the rect the gap
        /// was applied to; the tracking is reset in every case.
        /// </summary>
        private static void RestoreContainerWindowGap(Transform container)
        {
            RectTransform rect = container as RectTransform;
            if (rect != null && rect == _containerGapRect)
            {
                rect.anchoredPosition = _containerOffset.ResolveBase(rect.anchoredPosition);
            }
            _containerGapRect = null;
            _containerOffset.Reset();
        }

        /// <summary>
        /// A vanilla button stays visible only when the config does not hide it and no custom
        /// replacement is enabled; null config entries count as false, so unbound settings leave
        /// both vanilla buttons visible.
        /// </summary>
        private static void ApplyVanillaButtonVisibility(
            Transform stackAll,
            Transform takeAll)
        {
            bool hideVanillaStack =
                ModConfig.HideVanillaStackAllButton != null
                && ModConfig.HideVanillaStackAllButton.Value;

            bool hideVanillaTake =
                ModConfig.HideVanillaTakeAllButton != null
                && ModConfig.HideVanillaTakeAllButton.Value;

            if (stackAll != null)
            {
                bool customStackAllVisible =
                    ModConfig.ShowStackAllButton != null
                    && ModConfig.ShowStackAllButton.Value;

                bool stackVisible =
                    !hideVanillaStack
                    && !customStackAllVisible;

                stackAll.gameObject.SetActive(stackVisible);
            }

            if (takeAll != null)
            {
                bool customTakeAllVisible =
                    ModConfig.ShowTakeAllButton != null
                    && ModConfig.ShowTakeAllButton.Value;

                bool takeVisible =
                    !hideVanillaTake
                    && !customTakeAllVisible;

                takeAll.gameObject.SetActive(takeVisible);
            }
        }
        /// <summary>
        /// Prefers the laid-out height, then sizeDelta, then the fallback. Under stretched anchors
        /// sizeDelta can be zero or negative, hence the threshold of 1 on both checks.
        /// </summary>
        private static float GetButtonHeight(RectTransform rect, float fallback)
        {
            if (rect != null && rect.rect.height > 1f)
            {
                return rect.rect.height;
            }

            if (rect != null && rect.sizeDelta.y > 1f)
            {
                return rect.sizeDelta.y;
            }

            return fallback;
        }
        /// <summary>
        /// Set by RequestRefresh and cleared by RefreshNextFrame one frame later.
        /// </summary>
        private static bool _refreshPending;

        /// <summary>
        /// The rect in whose space the module footprints are given; ApplyContainerWindowGap
        /// measures in it.
        /// </summary>
        private static RectTransform _moduleWindow;

        private static readonly List<Rect> _moduleFootprints = new List<Rect>();

        /// <summary>
        /// The player background that was extended, and the applied extra height and resulting
        /// downward shift; Restore uses them to undo the change.
        /// </summary>
        private static RectTransform _playerBackgroundRect;
        private static float _appliedPlayerBackgroundExtraHeight;
        private static float _appliedPlayerBackgroundDownwardShift;

        /// <summary>
        /// The storage background that was extended and by how much; the storage follower and the
        /// TakeAll offset also read this height.
        /// </summary>
        private static RectTransform _storageBackgroundRect;
        private static float _appliedStorageBackgroundExtraHeight;

        /// <summary>
        /// The container rect the gap was last applied to; RestoreContainerWindowGap acts only on
        /// this rect.
        /// </summary>
        private static RectTransform _containerGapRect;
        // Remembers the container's base position and the last position applied.
        private static ContainerWindowOffset _containerOffset;

        /// <summary>
        /// The custom TakeAll rect that was moved and the offset applied to it, kept for
        /// RestoreTakeAllStorageOffset.
        /// </summary>
        private static RectTransform _customTakeAllRect;
        private static float _appliedTakeAllOffset;
    }

    /// <summary>
    /// Keeps the container's position apart from the mod's own drop. Because it is a mutable struct
    /// held in a non-readonly static field, method calls on that field change it in place; copying
    /// it to a local or marking the field readonly would lose every update.
    /// </summary>
    internal struct ContainerWindowOffset
    {
        private Vector2 _baseline;
        private Vector2 _lastApplied;
        private bool _initialized;

        internal Vector2 ResolveBase(Vector2 current)
        {
            // The first call takes the current position as the baseline.
            if (!_initialized) { _baseline = current; _initialized = true; }
            else
            {
                // Movement by other code since the last Record is carried into the baseline.
                // Example: baseline y 0, recorded -40, current -50 gives a baseline of -10, and
                // after the drop of 40 the window ends at -50, keeping the outside move. When
                // current equals the recorded position the baseline is unchanged.
                if (Mathf.Abs(current.x - _baseline.x) > 0.001f) _baseline.x += current.x - _lastApplied.x;
                if (Mathf.Abs(current.y - _baseline.y) > 0.001f) _baseline.y += current.y - _lastApplied.y;
            }
            return _baseline;
        }

        internal void Record(Vector2 applied) { _lastApplied = applied; }
        /// <summary>
        /// Clears the baseline so the next ResolveBase captures a new one.
        /// </summary>
        internal void Reset() { _initialized = false; _baseline = _lastApplied = Vector2.zero; }
    }
    /// <summary>
    /// Translates the mod's own keys from an embedded tab-separated table, loaded once on first
    /// use.
    /// </summary>
    internal static class LocalizationManager
    {
        private static bool _loaded;
        /// <summary>
        /// Maps key to a map of language to text; both levels ignore case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _translations =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Used only to log a warning for each language column missing from the table's header.
        /// </summary>
        private static readonly string[] RequiredLanguages = new[]
        {
            "English",
            "Russian",
            "Serbian",
            "Ukrainian",
            "German",
            "French",
            "Chinese",
            "Swedish",
            "Spanish",
            "Italian",
            "Turkish",
            "Japanese",
            "Portuguese_Brazilian",
            "Polish",
            "Chinese_Trad",
            "Korean",
            "Dutch",
            "Romanian",
            "Bulgarian",
            "Macedonian",
            "Finnish",
            "Danish",
            "Norwegian",
            "Czech"
        };

        /// <summary>
        /// Used only to log a warning for each of these keys missing after loading.
        /// </summary>
        private static readonly string[] RequiredKeys = new[]
        {
            "vit_stash_nearby",
            "vit_stash_no_chests",
            "vit_stash_nothing",
            "vit_stash_moved",
            "vit_sort_name",
            "vit_sort_name_desc",
            "vit_sort_weight",
            "vit_sort_weight_desc",
            "vit_sort_type",
            "vit_sort_type_desc",
            "vit_stack_all",
            "vit_stack_all_desc",
            "vit_take_all",
            "vit_take_all_desc",
            "vit_stash_nearby_desc",
            "vit_hotkey",
            "vit_toolbar_placement_title",
            "vit_toolbar_placement_subtitle",
            "vit_toolbar_placement_left",
            "vit_toolbar_placement_right",
            "vit_toolbar_placement_inside",
            "vit_toolbar_placement_border",
            "vit_toolbar_placement_outside",
            "vit_settings_more",
            "vit_settings_section_button_position",
            "vit_settings_inventory",
            "vit_settings_storage",
            "vit_settings_section_additional",
            "vit_settings_section_stats",
            "vit_settings_armor",
            "vit_settings_weight",
            "vit_armor_none",
            "vit_weight_remaining",
            "vit_containers_in_range",
            "vit_armor_total",
            "vit_armor_item_level",
            "vit_stash_preview_items",
            "vit_stash_preview_weight",
            "vit_inventory_value_title",
            "vit_inventory_value",
            "vit_inventory_value_empty"
        };

        /// <summary>
        /// Maps other spellings of a language name to the column header used in the table;
        /// GetCurrentLanguage applies it to the selected language.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Portuguese", "Portuguese_Brazilian" },
            { "PortugueseBrazilian", "Portuguese_Brazilian" },
            { "Portuguese (Brazil)", "Portuguese_Brazilian" },
            { "Portuguese (Brazilian)", "Portuguese_Brazilian" },
            { "ChineseTrad", "Chinese_Trad" },
            { "Chinese_Traditional", "Chinese_Trad" },
            { "ChineseTraditional", "Chinese_Trad" },
            { "Traditional Chinese", "Chinese_Trad" },
            { "Chinese (Traditional)", "Chinese_Trad" }
        };

        /// <summary>
        /// Strips whitespace and a leading $, then returns the current language's text, or the
        /// English text, or the unchanged input. Example: "$vit_sort_name" looks up vit_sort_name;
        /// if that key is missing, "$vit_sort_name" comes back as given. Null or blank input
        /// returns an empty string.
        /// </summary>
        internal static string Translate(string localizationKey)
        {
            EnsureLoaded();

            if (string.IsNullOrWhiteSpace(localizationKey))
            {
                return "";
            }

            string key = localizationKey.Trim();
            if (key.StartsWith("$"))
            {
                key = key.Substring(1);
            }

            if (!_translations.TryGetValue(key, out Dictionary<string, string> translations))
            {
                return localizationKey;
            }

            string currentLanguage = GetCurrentLanguage();

            // A blank cell counts as untranslated, so the English text is used instead.
            if (translations.TryGetValue(currentLanguage, out string currentText) && !string.IsNullOrWhiteSpace(currentText))
            {
                return currentText;
            }

            if (translations.TryGetValue("English", out string englishText) && !string.IsNullOrWhiteSpace(englishText))
            {
                return englishText;
            }

            return localizationKey;
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            // Set before reading, so a missing or broken resource is reported once and not read
            // again on every call.
            _loaded = true;

            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "VanillaInventoryPlus.Resources.localization.tsv";

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogError("Localization resource not found: " + resourceName);
                    return;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    string headerLine = reader.ReadLine();

                    if (string.IsNullOrWhiteSpace(headerLine))
                    {
                        Plugin.Log.LogError("Localization file is empty.");
                        return;
                    }

                    string[] header = headerLine.Split('\t');

                    if (header.Length < 2)
                    {
                        Plugin.Log.LogError("Localization TSV has invalid header.");
                        return;
                    }

                    // The first header cell is the key column; a byte-order mark at the start of
                    // the file would otherwise stick to it.
                    header[0] = header[0].Trim().Trim('\uFEFF');

                    // The set also holds the key column's header; it is only checked against the
                    // required languages.
                    HashSet<string> languages = new HashSet<string>(header, StringComparer.OrdinalIgnoreCase);

                    foreach (string requiredLanguage in RequiredLanguages)
                    {
                        if (!languages.Contains(requiredLanguage))
                        {
                            Plugin.Log.LogWarning("Localization TSV is missing language column: " + requiredLanguage);
                        }
                    }

                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        if (line.TrimStart().StartsWith("#"))
                        {
                            continue;
                        }

                        string[] parts = line.Split('\t');

                        // A row with the wrong number of columns is still loaded after the
                        // warning: missing cells become empty strings and extra cells are ignored.
                        if (parts.Length != header.Length)
                        {
                            Plugin.Log.LogWarning(
                                "Localization TSV row has " +
                                parts.Length +
                                " columns; expected " +
                                header.Length +
                                "."
                            );
                        }

                        if (parts.Length == 0)
                        {
                            continue;
                        }

                        string key = parts[0].Trim();

                        if (string.IsNullOrWhiteSpace(key))
                        {
                            continue;
                        }

                        // The $ is stripped here as in Translate, so keys match whether or not
                        // either side uses it.
                        if (key.StartsWith("$"))
                        {
                            key = key.Substring(1);
                        }

                        // The first row for a key wins; later duplicates are skipped.
                        if (_translations.ContainsKey(key))
                        {
                            Plugin.Log.LogWarning("Duplicate localization key ignored: " + key);
                            continue;
                        }

                        Dictionary<string, string> languageMap =
                            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        // Columns start at 1 because column 0 holds the key; blank header cells
                        // are skipped, and a repeated language header overwrites the earlier cell.
                        for (int i = 1; i < header.Length; i++)
                        {
                            string language = header[i].Trim();

                            if (string.IsNullOrWhiteSpace(language))
                            {
                                continue;
                            }

                            string value = i < parts.Length ? parts[i].Trim() : "";

                            languageMap[language] = value;
                        }

                        _translations[key] = languageMap;
                    }
                }
            }

            foreach (string requiredKey in RequiredKeys)
            {
                if (!_translations.ContainsKey(requiredKey))
                {
                    Plugin.Log.LogWarning("Localization TSV is missing key: " + requiredKey);
                }
            }

            Plugin.Log.LogInfo("Localization file loaded. " + _translations.Count + " keys.");
        }

        /// <summary>
        /// Reads the game's selected language by reflection and maps it through LanguageAliases; no
        /// instance, a blank result or any exception gives English.
        /// </summary>
        private static string GetCurrentLanguage()
        {
            try
            {
                if (Localization.instance == null)
                {
                    return "English";
                }

                string language = Traverse
                    .Create(Localization.instance)
                    .Method("GetSelectedLanguage")
                    .GetValue<string>();

                if (string.IsNullOrWhiteSpace(language))
                {
                    return "English";
                }

                if (LanguageAliases.TryGetValue(language.Trim(), out string mappedLanguage))
                {
                    return mappedLanguage;
                }

                return language.Trim();
            }
            catch
            {
                return "English";
            }
        }
    }

    /// <summary>
    /// Runs the nearby-chest stash. Run collects and sorts chests and starts ProcessContainers,
    /// which sends one stack request at a time and waits for TryHandleStackResponse; the static
    /// fields below are the state these two share, so only one run may be active at once.
    /// </summary>
    internal static class NearbyStashManager
    {
        /// <summary>
        /// The container whose response is awaited; null between requests.
        /// </summary>
        private static Container _currentContainer;
        /// <summary>
        /// True for the whole run, including the final message; Run refuses to start while it is
        /// set.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// Ends the wait loop; set by TryHandleStackResponse and by ClearCurrentRequest.
        /// </summary>
        private static bool _receivedResponse;
        /// <summary>
        /// Total items moved in the current run, reported in the final message.
        /// </summary>
        private static int _movedItems;
        /// <summary>
        /// The radius of the current run, so the response handler can revalidate the container with
        /// it.
        /// </summary>
        private static float _activeRadius;
        private static bool _draggedItemFieldWarningLogged;
        /// <summary>
        /// Seconds of unscaled time to wait for a response before moving on to the next container.
        /// </summary>
        private const float ResponseTimeout = 2f;
        private const int ContainersPerYield = 3;
        /// <summary>
        /// The filter tier passed to StorageFilterIntegration.InPass; it is 2 outside routing and
        /// whenever the Storage Filters API is absent.
        /// </summary>
        private static int _filterPass = 2;
        /// <summary>
        /// Looked up once by name; null when the field does not exist, which pauses stashing in
        /// TryGetDraggedItem.
        /// </summary>
        private static readonly FieldInfo DraggedItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        /// <summary>
        /// Counts the containers that would qualify for a stash now, using the same radius clamp
        /// and checks as a run.
        /// </summary>
        internal static int CountNearbyContainers(Player player)
        {
            if (player == null || ModConfig.NearbyStashRadius == null) return 0;
            // A zero or negative configured radius still searches 0.5 units around the player.
            float radius = Mathf.Max(0.5f, ModConfig.NearbyStashRadius.Value);
            Vector3 pos = player.transform.position;
            int count = 0;
            foreach (Container c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (IsValidContainer(c, player, pos, radius)) count++;
            return count;
        }

        /// <summary>
        /// Estimates a run without moving anything. The chest count is always filled in; items and
        /// weight are zero when the player's inventory area or the dragged item cannot be read.
        /// </summary>
        internal static StashPreview GetPreview(Player player)
        {
            if (player == null || ModConfig.NearbyStashRadius == null)
                return default;
            float radius = Mathf.Max(0.5f, ModConfig.NearbyStashRadius.Value);
            // Qualifying chests, regardless of whether any have items to stack.
            List<Container> chests = FindNearbyContainers(player, radius);
            if (!TryGetPlayerInventoryArea(player, out Inventory playerInventory, out int inventoryWidth, out int regularHeight)
                || !TryGetDraggedItem(out ItemDrop.ItemData draggedItem))
                return new StashPreview(chests.Count, 0, 0f);

            // Only CanMoveItem filters the candidate items here; Storage Filters rules are not
            // applied to the preview.
            List<ItemDrop.ItemData> movable = playerInventory.GetAllItems().Where(item => CanMoveItem(item, player, inventoryWidth, regularHeight, draggedItem)).ToList();
            return NearbyStashPreview.Estimate(movable,
                chests.Select(c => c.GetInventory()).ToList(), CanStackTogether);
        }

        internal static void Run(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (_running)
            {
                return;
            }

            // Uses the same minimum radius of 0.5 as CountNearbyContainers.
            float radius = Mathf.Max(0.5f, ModConfig.NearbyStashRadius.Value);

            List<Container> containers = FindNearbyContainers(player, radius);

            // With no qualifying chest no coroutine starts and _running is never set.
            if (containers.Count == 0)
            {
                ShowMessage(player, "$vit_stash_no_chests");
                return;
            }

            // Stored for TryHandleStackResponse, which revalidates the container with the same
            // radius.
            _activeRadius = radius;
            // Run by the plug-in so the routine outlives a player destroyed or switched off mid-run,
            // sees the null player and clears _running.
            Plugin.Instance.StartCoroutine(ProcessContainers(player, containers, radius));
        }

        /// <summary>
        /// Returns the qualifying containers nearest first; ties are broken by the network object
        /// id compared as an ordinal string, so equal distances always give the same order, and a
        /// container without one sorts as an empty string.
        /// </summary>
        private static List<Container> FindNearbyContainers(Player player, float radius)
        {
            Vector3 playerPosition = player.transform.position;
            Container[] allContainers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            List<Container> containers = new List<Container>();

            foreach (Container container in allContainers)
            {
                if (!IsValidContainer(container, player, playerPosition, radius))
                {
                    continue;
                }

                containers.Add(container);
            }

            return containers
                .OrderBy(container => Vector3.SqrMagnitude(container.transform.position - playerPosition))
                .ThenBy(container => GetNView(container)?.GetZDO()?.m_uid.ToString() ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Rejects, cheapest checks first: out of range, no inventory, no valid network view, a
        /// wagon container, anything under a Ship, anything not under a Piece, non-player-built
        /// pieces when that option is on, ward-protected spots the player cannot use, and
        /// containers whose own access check fails or throws.
        /// </summary>
        private static bool IsValidContainer(Container container, Player player, Vector3 playerPosition, float radius)
        {
            if (container == null || container.transform == null)
            {
                return false;
            }

            float disSqr = Vector3.SqrMagnitude(
                container.transform.position - playerPosition
            );

            // Squared distances avoid a square root; a radius of 10 allows a squared distance up
            // to 100.
            if (disSqr > radius * radius)
            {
                return false;
            }

            Inventory inventory = container.GetInventory();

            if (inventory == null)
            {
                return false;
            }

            ZNetView nview = GetNView(container);

            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            if (container.m_wagon != null)
            {
                return false;
            }

            Ship ship = container.GetComponentInParent<Ship>();

            if (ship != null)
            {
                return false;
            }

            Piece piece = container.GetComponentInParent<Piece>();

            if (piece == null)
            {
                return false;
            }

            if (ModConfig.NearbyStashPlayerBuiltOnly.Value && !piece.IsPlacedByPlayer())
            {
                return false;
            }

            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position))
            {
                return false;
            }

            try
            {
                // The container's own access check is called by reflection with the player id; any
                // failure to call it counts as no access.
                bool access = Traverse
                    .Create(container)
                    .Method("CheckAccess", new object[] { player.GetPlayerID() })
                    .GetValue<bool>();

                if (!access)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the containers in the order given by StorageFilterIntegration.RoutingPasses,
        /// revalidates each one, sends its stack request and waits up to ResponseTimeout for
        /// TryHandleStackResponse before going on. The finally block resets the shared state even
        /// when an exception escapes.
        /// </summary>
        private static IEnumerator ProcessContainers(Player player, List<Container> containers, float radius)
        {
            _running = true;
            _movedItems = 0;
            int containersSinceYield = 0;

            try
            {
                // One routing pass per Storage Filters priority tier.
                int filterIndex = 0, containerCount = containers.Count;
                foreach (Container container in StorageFilterIntegration.RoutingPasses(containers))
                {
                    // With the API present the pass number is the index divided by the container
                    // count: with 5 containers, indices 0 to 4 are pass 0 and 5 to 9 are pass 1.
                    // Math.Max guards against dividing by zero.
                    _filterPass = StorageFilterIntegration.HasApi ? filterIndex / Math.Max(1, containerCount) : 2;
                    filterIndex++;

                    // A destroyed player compares equal to null here and ends the run; the final
                    // message is then skipped as well.
                    if (player == null)
                    {
                        break;
                    }

                    // Revalidated from the player's current position because frames pass between
                    // containers; chests with nothing to receive get no request.
                    if (container == null
                        || !IsValidContainer(container, player, player.transform.position, radius)
                        || !HasAnythingToStack(container, player))
                    {
                        continue;
                    }

                    // The current request is set before StackAll so TryHandleStackResponse can
                    // recognise the response that call leads to.
                    _currentContainer = container;
                    _receivedResponse = false;

                    try
                    {
                        container.StackAll();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError("Nearby stash request failed for " + GetContainerName(container) + ": " + ex);
                        ClearCurrentRequest();
                        continue;
                    }

                    // Unscaled time keeps the 2-second timeout the same under any time scale.
                    float timer = 0f;

                    while (!_receivedResponse
                           && timer < ResponseTimeout
                           && player != null
                           && container != null)
                    {
                        timer += Time.unscaledDeltaTime;
                        yield return null;
                    }

                    if (!_receivedResponse)
                    {
                        Plugin.Log.LogWarning("Nearby stash timeout: " + GetContainerName(container));
                    }

                    // Clearing marks the request as answered, so a response that arrives after a
                    // timeout fails IsCurrentRequest and is ignored.
                    ClearCurrentRequest();

                    // Yield periodically so a large nearby-container set cannot freeze the game.
                    if (++containersSinceYield >= ContainersPerYield)
                    {
                        containersSinceYield = 0;
                        yield return null;
                    }
                }

                if (player != null)
                {
                    if (_movedItems > 0)
                    {
                        // The translated text is used as a format string with the moved count as
                        // argument {0}.
                        string message = string.Format(
                            LocalizationManager.Translate("$vit_stash_moved"),
                            _movedItems
                        );
                        ShowRawMessage(player, message);
                    }
                    else
                    {
                        ShowMessage(player, "$vit_stash_nothing");
                    }
                }
            }
            finally
            {
                // Releases the current request and clears _running, so a new run can start even
                // after an error.
                ClearCurrentRequest();
                _activeRadius = 0f;
                _running = false;
            }
        }

        /// <summary>
        /// A cheap check made before sending a request: true when at least one movable player item
        /// passes the Storage Filters rules for this container and pass and can stack into or fit
        /// in it. An unreadable dragged item makes it false.
        /// </summary>
        private static bool HasAnythingToStack(Container container, Player player)
        {
            if (container == null || player == null)
            {
                return false;
            }

            Inventory containerInventory = container.GetInventory();

            if (containerInventory == null)
            {
                return false;
            }

            if (!TryGetPlayerInventoryArea(player, out Inventory playerInventory, out int inventoryWidth, out int regularHeight))
            {
                return false;
            }

            if (!TryGetDraggedItem(out ItemDrop.ItemData draggedItem))
            {
                return false;
            }

            foreach (ItemDrop.ItemData item in playerInventory.GetAllItems())
            {
                if (!CanMoveItem(item, player, inventoryWidth, regularHeight, draggedItem))
                {
                    continue;
                }

                // Storage Filters: never ask a chest about an item it cannot keep.
                if (!StorageFilterIntegration.IsDestination(container, item)
                    || !StorageFilterIntegration.InPass(container, item, _filterPass))
                    continue;

                if (CanReceiveItem(containerInventory, item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts only stackable items (maximum stack above 1) in the regular grid that are
        /// neither equipped nor being dragged. Example: width 8 and regular height 4 accept y from
        /// 0 to 3, so extra-slot rows at y 4 and above are never moved. Row 0 is skipped when
        /// hotbar protection is on.
        /// </summary>
        private static bool CanMoveItem(
            ItemDrop.ItemData item,
            Player player,
            int inventoryWidth,
            int regularHeight,
            ItemDrop.ItemData draggedItem)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            if (item.m_shared.m_maxStackSize <= 1 || item == draggedItem)
            {
                return false;
            }

            int x = item.m_gridPos.x;
            int y = item.m_gridPos.y;

            if (x < 0 || x >= inventoryWidth || y < 0 || y >= regularHeight)
            {
                return false;
            }

            if (player != null && player.IsItemEquiped(item))
            {
                return false;
            }

            if (ModConfig.NearbyStashProtectHotbar.Value && y == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Provides the player's inventory, its width and the height of its regular grid as
        /// reported by the ExtraSlots compatibility layer; any missing or non-positive value makes
        /// the whole stash step bail out.
        /// </summary>
        private static bool TryGetPlayerInventoryArea(Player player, out Inventory inventory, out int width, out int regularHeight)
        {
            inventory = null;
            width = 0;
            regularHeight = 0;

            if (player == null)
            {
                return false;
            }

            inventory = player.GetInventory();

            if (inventory == null)
            {
                return false;
            }

            width = inventory.GetWidth();

            if (width <= 0)
            {
                return false;
            }

            if (!ExtraSlotsCompatibility.TryGetRegularInventoryHeight(inventory, out regularHeight, true))
            {
                return false;
            }

            if (regularHeight <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only while a run awaits a response from exactly this container.
        /// </summary>
        internal static bool IsCurrentRequest(Container container)
        {
            return _running
                && !_receivedResponse
                && _currentContainer != null
                && container == _currentContainer;
        }

        /// <summary>
        /// Returns true when the response belongs to the current request, even if nothing was
        /// moved, and false otherwise. Whatever happens, the finally block marks the response
        /// received so the waiting coroutine continues at once. A denied request moves nothing; a
        /// granted one is revalidated, ownership of the container's network object is claimed if
        /// needed, and then items are moved.
        /// </summary>
        internal static bool TryHandleStackResponse(Container container, bool granted)
        {
            if (!IsCurrentRequest(container))
            {
                return false;
            }

            try
            {
                if (!granted)
                {
                    return true;
                }

                Player player = Player.m_localPlayer;

                if (player == null)
                {
                    return true;
                }

                if (!IsValidContainer(container, player, player.transform.position, _activeRadius))
                {
                    Plugin.Log.LogWarning("Nearby stash: container is no longer valid or accessible: " + GetContainerName(container));
                    return true;
                }

                ZNetView nview = GetNView(container);

                if (nview == null || !nview.IsValid())
                {
                    Plugin.Log.LogWarning("Nearby stash: invalid ZNetView for " + container.name);
                    return true;
                }

                // Ownership is claimed first and checked again afterwards; items are moved only
                // when the local instance owns the container's network object.
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }

                if (!nview.IsOwner())
                {
                    Plugin.Log.LogWarning("Nearby stash: ownership failed for " + container.name);
                    return true;
                }

                int moved = StackMatching(container, player);

                if (moved > 0)
                {
                    _movedItems += moved;
                }

                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Nearby stash response failed for " + GetContainerName(container) + ": " + ex);
                return true;
            }
            finally
            {
                _receivedResponse = true;
            }
        }

        /// <summary>
        /// Moves every movable item that passes the filter rules into the container and returns the
        /// number of items moved. The player's items are copied to a list first because moving
        /// changes the inventory being iterated. Inventories are marked changed and the container
        /// saved only when something moved.
        /// </summary>
        private static int StackMatching(Container container, Player player)
        {
            if (container == null || player == null)
            {
                return 0;
            }

            ZNetView nview = GetNView(container);

            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return 0;
            }

            Inventory containerInventory = container.GetInventory();

            if (containerInventory == null)
            {
                return 0;
            }

            if (!TryGetPlayerInventoryArea(player, out Inventory playerInventory, out int inventoryWidth, out int regularHeight))
            {
                return 0;
            }

            if (!TryGetDraggedItem(out ItemDrop.ItemData draggedItem))
            {
                return 0;
            }

            List<ItemDrop.ItemData> sourceItemsSnapshot = new List<ItemDrop.ItemData>(playerInventory.GetAllItems());
            int moved = 0;

            foreach (ItemDrop.ItemData sourceItem in sourceItemsSnapshot)
            {
                if (!CanMoveItem(sourceItem, player, inventoryWidth, regularHeight, draggedItem))
                {
                    continue;
                }

                // Re-check the rule just before moving.
                if (!StorageFilterIntegration.IsDestination(container, sourceItem)
                    || !StorageFilterIntegration.InPass(container, sourceItem, _filterPass))
                    continue;

                int movedCount = MoveIntoValidSlots(playerInventory, containerInventory, sourceItem);

                if (movedCount > 0)
                {
                    moved += movedCount;
                }
            }

            if (moved <= 0)
            {
                return 0;
            }

            MarkInventoryChanged(containerInventory);
            MarkInventoryChanged(playerInventory);
            SaveContainer(container);

            return moved;
        }

        /// <summary>
        /// True when some existing stack of the same kind has room or any cell of the grid is
        /// empty.
        /// </summary>
        private static bool CanReceiveItem(Inventory targetInventory, ItemDrop.ItemData sourceItem)
        {
            if (targetInventory == null || sourceItem == null || sourceItem.m_shared == null)
            {
                return false;
            }

            foreach (ItemDrop.ItemData target in targetInventory.GetAllItems())
            {
                if (CanStackTogether(sourceItem, target) && target.m_stack < target.m_shared.m_maxStackSize)
                {
                    return true;
                }
            }

            for (int y = 0; y < targetInventory.GetHeight(); y++)
            {
                for (int x = 0; x < targetInventory.GetWidth(); x++)
                {
                    ItemDrop.ItemData current = targetInventory.GetItemAt(x, y);

                    if (current == null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Fills partial stacks of the same kind first, then empty cells in row order, until the
        /// source stack is used up. Example: a target with 80 of a maximum 100 has 20 free, so a
        /// source of 50 sends min(50, 20) = 20 there. The count is taken from how much the source
        /// stack dropped after each call.
        /// </summary>
        private static int MoveIntoValidSlots(
            Inventory sourceInventory,
            Inventory targetInventory,
            ItemDrop.ItemData sourceItem)
        {
            if (sourceInventory == null || targetInventory == null || sourceItem == null || sourceItem.m_shared == null)
            {
                return 0;
            }

            int moved = 0;
            // The target's items are copied to a list because the moves change the inventory while
            // it is being iterated.
            List<ItemDrop.ItemData> targetItemsSnapshot = new List<ItemDrop.ItemData>(targetInventory.GetAllItems());

            foreach (ItemDrop.ItemData target in targetItemsSnapshot)
            {
                if (sourceItem.m_stack <= 0)
                {
                    break;
                }

                if (!CanStackTogether(sourceItem, target))
                {
                    continue;
                }

                int free = target.m_shared.m_maxStackSize - target.m_stack;

                if (free <= 0)
                {
                    continue;
                }

                int amount = Math.Min(sourceItem.m_stack, free);
                int before = sourceItem.m_stack;

                targetInventory.MoveItemToThis(
                    sourceInventory,
                    sourceItem,
                    amount,
                    target.m_gridPos.x,
                    target.m_gridPos.y
                );

                moved += Math.Max(0, before - sourceItem.m_stack);
            }

            for (int y = 0; y < targetInventory.GetHeight() && sourceItem.m_stack > 0; y++)
            {
                for (int x = 0; x < targetInventory.GetWidth() && sourceItem.m_stack > 0; x++)
                {
                    if (targetInventory.GetItemAt(x, y) != null)
                    {
                        continue;
                    }

                    // At most one full stack goes into each empty cell.
                    int amount = Math.Min(sourceItem.m_stack, sourceItem.m_shared.m_maxStackSize);
                    int before = sourceItem.m_stack;

                    targetInventory.MoveItemToThis(
                        sourceInventory,
                        sourceItem,
                        amount,
                        x,
                        y
                    );

                    moved += Math.Max(0, before - sourceItem.m_stack);
                }
            }

            return moved;
        }

        /// <summary>
        /// Items stack only when name, quality, variant, world level and all custom data entries
        /// match; a null custom-data map matches only another null one.
        /// </summary>
        private static bool CanStackTogether(ItemDrop.ItemData source, ItemDrop.ItemData target)
        {
            if (source == null || target == null || source.m_shared == null || target.m_shared == null)
            {
                return false;
            }

            if (source.m_shared.m_name != target.m_shared.m_name ||
                source.m_quality != target.m_quality ||
                source.m_variant != target.m_variant ||
                source.m_worldLevel != target.m_worldLevel)
            {
                return false;
            }

            if (source.m_customData == null || target.m_customData == null)
            {
                return source.m_customData == target.m_customData;
            }

            if (source.m_customData.Count != target.m_customData.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, string> pair in source.m_customData)
            {
                if (!target.m_customData.TryGetValue(pair.Key, out string value) || value != pair.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the item currently dragged in the inventory GUI. With no GUI it returns true with
        /// null, since nothing can be dragged; when the field is missing or cannot be read it
        /// returns false, which pauses stashing, and the warning is logged only once.
        /// </summary>
        private static bool TryGetDraggedItem(out ItemDrop.ItemData draggedItem)
        {
            draggedItem = null;

            InventoryGui gui = InventoryGui.instance;

            if (gui == null)
            {
                return true;
            }

            if (DraggedItemField == null)
            {
                if (!_draggedItemFieldWarningLogged)
                {
                    Plugin.Log.LogWarning("Nearby stash paused: InventoryGui.m_dragItem was not found.");
                    _draggedItemFieldWarningLogged = true;
                }

                return false;
            }

            try
            {
                draggedItem = DraggedItemField.GetValue(gui) as ItemDrop.ItemData;
                return true;
            }
            catch (Exception ex)
            {
                if (!_draggedItemFieldWarningLogged)
                {
                    Plugin.Log.LogWarning("Nearby stash paused: could not read the dragged item: " + ex.Message);
                    _draggedItemFieldWarningLogged = true;
                }

                return false;
            }
        }

        /// <summary>
        /// Marks the request as answered and forgets the container, so the wait loop ends and late
        /// responses are ignored.
        /// </summary>
        private static void ClearCurrentRequest()
        {
            _currentContainer = null;
            _receivedResponse = true;
        }

        /// <summary>
        /// Gives a readable name for log messages even for a destroyed container or one whose name
        /// cannot be read.
        /// </summary>
        private static string GetContainerName(Container container)
        {
            if (container == null)
            {
                return "<destroyed container>";
            }

            try
            {
                return container.name;
            }
            catch
            {
                return "<unavailable container>";
            }
        }

        /// <summary>
        /// Reads the container's m_nview field by reflection and falls back to a ZNetView on the
        /// same object when that fails or is null.
        /// </summary>
        private static ZNetView GetNView(Container container)
        {
            if (container == null)
            {
                return null;
            }

            try
            {
                ZNetView nview = Traverse
                    .Create(container)
                    .Field<ZNetView>("m_nview")
                    .Value;

                if (nview != null)
                {
                    return nview;
                }
            }
            catch
            {
            }

            return container.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Calls the inventory's Changed method by reflection with two false arguments.
        /// </summary>
        private static void MarkInventoryChanged(Inventory inventory)
        {
            if (inventory == null)
            {
                return;
            }

            Traverse
                .Create(inventory)
                .Method("Changed", new object[] { false, false })
                .GetValue();
        }

        /// <summary>
        /// Calls the container's Save method by reflection.
        /// </summary>
        private static void SaveContainer(Container container)
        {
            if (container == null)
            {
                return;
            }

            Traverse.Create(container).Method("Save").GetValue();
        }

        private static void ShowMessage(Player player, string key)
        {
            ShowRawMessage(player, LocalizationManager.Translate(key));
        }

        /// <summary>
        /// Shows the text in the middle of the screen; blank text or a missing player shows
        /// nothing.
        /// </summary>
        private static void ShowRawMessage(Player player, string text)
        {
            if (player == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    /// <summary>
    /// Result of NearbyStashManager.GetPreview: the number of qualifying chests, and the item count
    /// and weight reported by the estimate.
    /// </summary>
    internal readonly struct StashPreview
    {
        internal readonly int Containers;
        internal readonly int Items;
        internal readonly float Weight;
        internal StashPreview(int containers, int items, float weight)
        { Containers = containers; Items = items; Weight = weight; }
    }
}
