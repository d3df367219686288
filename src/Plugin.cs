using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TastyChickenLegs.RecyclePlus", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "mironia.valheim.vanillainventoryplus";
        public const string PluginName = "Vanilla Inventory Plus";
        public const string PluginVersion = "1.3.2";

        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            ExtraSlotsWindowDock.InstallHooks(_harmony);
            RecyclePlusCompatibility.InstallHooks(_harmony);

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded!");
        }

        private void Update()
        {
            // Ignore the hotkey while any toolbar drag session is active.
            if (StatModuleDisplayController.IsDragging
                || ToolbarDragController.IsDragging
                || TakeAllButtonDock.IsDragging)
            {
                return;
            }

            // Update can run before ModConfig has created these entries.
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

            if (!ModConfig.NearbyStashHotkey.Value.IsDown())
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            NearbyStashManager.Run(localPlayer);
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }
    }

    internal static class InventoryUiBuilder
    {
        internal static bool IsRefreshing { get { return _refreshPending; } }

        internal static void SetModuleFootprints(RectTransform window, List<Rect> modules)
        {
            _moduleWindow = window;
            _moduleFootprints.Clear();
            if (modules != null) _moduleFootprints.AddRange(modules);
            var gui = InventoryGui.instance;
            // The gap is applied right away only when no rebuild is pending; otherwise the next
            // Build applies it with the new footprints.
            if (gui != null && !_refreshPending) ApplyContainerWindowGap(gui.transform.Find("root/Player/Container"));
        }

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

            // Both vanilla buttons are forced active here so they can be measured and cloned.
            // Their final visibility is set by ApplyVanillaButtonVisibility at the end of Build.
            stackAll.gameObject.SetActive(true);

            if (takeAll != null)
            {
                takeAll.gameObject.SetActive(true);
            }

            RectTransform stackAllRect = stackAll.GetComponent<RectTransform>();
            // A button that has not been laid out reports a height of 0. In that case the size
            // delta is used, and then 30.
            float baseButtonHeight = GetButtonHeight(stackAllRect, 30f);
            float squareSize = baseButtonHeight;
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

            int customButtonCount =
                (ModConfig.ShowSortNameButton.Value ? 1 : 0) +
                (ModConfig.ShowSortWeightButton.Value ? 1 : 0) +
                (ModConfig.ShowSortTypeButton.Value ? 1 : 0) +
                (ModConfig.ShowStackAllButton.Value ? 1 : 0);

            // Order matters: both expansions must run before the follower and the gap, since those
            // read the heights and shift recorded here.
            ApplyPlayerBackgroundExpansion(player);
            ApplyStorageBackgroundExpansion(container);
            InstallStorageBackgroundFollower(container);
            ApplyContainerWindowGap(container);

            // With every custom sort or stack button disabled, no toolbar object is created at
            // all.
            if (customButtonCount > 0)
            {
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

            if (ModConfig.ShowTakeAllButton.Value && takeAll != null)
            {
                TakeAllButton.Create(takeAll);
            }

            // This must come after TakeAllButton.Create, because the offset looks up the
            // VIT_TakeAll clone by name.
            ApplyTakeAllStorageOffset(takeAll, container);
            VanillaTakeAllBackgroundFollower.Install(takeAll, container, stackAll);
            TakeAllButtonDock.Install(container);

            PlayerToolbarPlacementQuickControl.Build(
                container,
                stackAll.gameObject,
                true);
            StatModuleDisplayController.Install(container, storageSide: true);
            UniversalSideModuleMirror.Build(container, true, stackAll.gameObject);
            PlayerBackgroundToggleControl.Build(
                container,
                stackAll.gameObject,
                true);
            ToolbarDragController.Install(container, storageSide: true);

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
                StatModuleDisplayController.Install(player, storageSide: false);
                UniversalSideModuleMirror.Build(player, false, stackAll.gameObject);
                PlayerBackgroundToggleControl.Build(
                    player,
                    stackAll.gameObject,
                    false);
                ToolbarDragController.Install(player, storageSide: false);
            }

            // Runs last so that the vanilla buttons activated earlier end up hidden again when
            // their custom versions exist.
            ApplyVanillaButtonVisibility(stackAll, takeAll);
        }

        internal static void RequestRefresh()
        {
            InventoryGui gui = InventoryGui.instance;

            if (gui == null)
            {
                return;
            }

            // Requests made while a rebuild is pending are merged into it.
            if (_refreshPending)
            {
                return;
            }

            _refreshPending = true;

            gui.StartCoroutine(RefreshNextFrame(gui));
        }

        /// <summary>
        /// Cleanup runs in the same frame as the request. Building waits one frame because
        /// Object.Destroy is deferred, so Find would still return the old VIT_ objects and the new
        /// build would collide with them.
        /// </summary>
        private static System.Collections.IEnumerator RefreshNextFrame(InventoryGui gui)
        {
            if (gui != null) UniversalSideModuleMirror.PreserveSourcesForRebuild(gui);
            Cleanup(gui);

            yield return null;

            // The pending flag stays set through the yielded frame. This keeps further requests
            // merged into this one and makes SetModuleFootprints skip the gap while the window is
            // half torn down.
            _refreshPending = false;

            // The GUI can be destroyed during the yielded frame. The flag is already cleared, so
            // later requests still work.
            if (gui == null)
            {
                yield break;
            }

            Build(gui);
            UniversalSideModuleMirror.NotifyInventoryRebuilt(gui);
        }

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

            // Restores happen in reverse of the apply order in Build, so each offset is undone
            // against the state it was applied to.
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
                // Visibility is applied again here using the current config, because the custom
                // buttons that replaced the vanilla ones are about to be destroyed.
                ApplyVanillaButtonVisibility(stackAll, takeAll);

                Transform toolbar =
                    container.Find("VIT_ContainerToolbar");

                if (toolbar != null)
                {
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

                if (storagePlacementOptions != null)
                {
                    PlayerToolbarPlacementQuickControl storageOpts =
                        storagePlacementOptions.GetComponent<PlayerToolbarPlacementQuickControl>();

                    if (storageOpts != null)
                    {
                        // The popup receives the open state so it can snapshot itself for the
                        // rebuild. If there is no popup and the inventory is closed, any pending
                        // restore is cancelled instead.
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

            TooltipManager.Hide();
        }

        /// <summary>
        /// Extends the player inventory background downward while keeping
        /// its top edge fixed, and records how far its bottom moved down.
        /// </summary>
        private static void ApplyPlayerBackgroundExpansion(Transform player)
        {
            RectTransform background = FindPlayerBackground(player);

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

            if (background == null
                || ModConfig.ExtendPlayerBackground == null
                || !ModConfig.ExtendPlayerBackground.Value)
            {
                return;
            }

            const float PlayerInventorySectionHeight = 30f;
            float extraHeight = PlayerInventorySectionHeight;

            // Guards against the section height ever being set to zero or less.
            if (extraHeight <= 0.001f)
            {
                return;
            }

            _appliedPlayerBackgroundExtraHeight =
                ResizeBackgroundDownward(
                    background,
                    extraHeight,
                    player != null ? player.GetComponent<RectTransform>() : null,
                    out float downwardShift);
            _appliedPlayerBackgroundDownwardShift = Mathf.Max(0f, downwardShift);
        }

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
        /// Installed only when an expansion was actually applied. This step must run after
        /// ApplyStorageBackgroundExpansion.
        /// </summary>
        private static void InstallStorageBackgroundFollower(Transform container)
        {
            if (container == null || _storageBackgroundRect == null || _appliedStorageBackgroundExtraHeight <= 0f) return;
            StorageBackgroundFollower follower = container.GetComponent<StorageBackgroundFollower>();
            if (follower == null) follower = container.gameObject.AddComponent<StorageBackgroundFollower>();
            follower.Setup(_storageBackgroundRect, _appliedStorageBackgroundExtraHeight);
        }

        private static void RemoveStorageBackgroundFollower(Transform container)
        {
            if (container == null) return;
            StorageBackgroundFollower follower = container.GetComponent<StorageBackgroundFollower>();
            if (follower == null) return;
            // Object.Destroy takes effect only at the end of the frame, so the follower is
            // disabled first to stop it updating the background in the meantime.
            follower.enabled = false;
            Object.Destroy(follower);
        }

        /// <summary>
        /// Undoes the previous expansion before recording the new rect. Without this, rebuilds
        /// would stack the growth, or the old rect would be left enlarged.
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

        private static readonly Vector3[] _backgroundCorners = new Vector3[4];

        /// <summary>
        /// Returns the height change actually applied, which may be smaller than requested. Callers
        /// store this value and later pass its negative, so a restore undoes exactly what was done.
        /// Example: height 20 with delta -30 is clamped to 1, which returns -19.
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
            // A zero-height rect has not been laid out yet; resizing it would record a change that
            // could not be undone consistently.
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

            // GetWorldCorners order is bottom-left, top-left, top-right, bottom-right. Index 1 is
            // the top edge and index 0 is the bottom edge. The static buffer is reused and
            // overwritten on every call.
            rect.GetWorldCorners(_backgroundCorners);
            Vector3 topBefore = _backgroundCorners[1];
            Vector3 bottomBefore = _backgroundCorners[0];

            rect.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                targetHeight);

            rect.GetWorldCorners(_backgroundCorners);
            Vector3 topAfter = _backgroundCorners[1];

            // Preserve the exact world-space top edge regardless of parent
            // scale, anchors, or inherited UI transforms.
            rect.position += topBefore - topAfter;

            // The downward shift is reported only for growth and only when a parent to measure in
            // is given. Shrinking and restores always report 0.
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

        private static void ApplyTakeAllStorageOffset(
            Transform vanillaTakeAll,
            Transform container)
        {
            RestoreTakeAllStorageOffset();

            float offset = Mathf.Max(0f, _appliedStorageBackgroundExtraHeight);
            if (offset <= 0.001f)
            {
                return;
            }

            // Only the custom clone is moved; the vanilla button stays put.
            Transform customTake = container != null ? container.Find("VIT_TakeAll") : null;
            _customTakeAllRect = customTake != null ? customTake.GetComponent<RectTransform>() : null;
            ShiftVertically(_customTakeAllRect, -offset);
            _appliedTakeAllOffset = offset;
        }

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
        /// Each call starts from the resolved base position and then subtracts the whole drop.
        /// Calling it again therefore replaces the previous gap instead of adding to it.
        /// </summary>
        private static void ApplyContainerWindowGap(Transform container)
        {
            RectTransform rect = container as RectTransform;
            if (rect == null) return;
            // A different container rect means the stored baseline belongs to another object, so
            // it is discarded.
            if (_containerGapRect != rect) _containerOffset.Reset();
            _containerGapRect = rect;
            rect.anchoredPosition = _containerOffset.ResolveBase(rect.anchoredPosition);
            float clearance = 10f;
            bool right = ModConfig.PlayerToolbarPlacement != null && ModConfig.PlayerToolbarPlacement.Value == ToolbarPlacement.Outside
                && ModConfig.PlayerInventoryToolbarSide != null
                && !ToolbarLayout.IsVertical(ModConfig.PlayerInventoryToolbarSide.Value);
            bool playerButtons =
                (ModConfig.ShowPlayerSortNameButton != null && ModConfig.ShowPlayerSortNameButton.Value)
                || (ModConfig.ShowPlayerSortWeightButton != null && ModConfig.ShowPlayerSortWeightButton.Value)
                || (ModConfig.ShowPlayerSortTypeButton != null && ModConfig.ShowPlayerSortTypeButton.Value)
                || (ModConfig.ShowNearbyStashButton != null && ModConfig.ShowNearbyStashButton.Value);
            if (right && playerButtons) clearance += 15f;
            // The drop matches how far the player background's bottom moved, plus clearance.
            // Example: a 30 shift with both the outside toolbar and player buttons (10 + 15
            // clearance) drops the window by 55.
            float drop = Mathf.Max(0f, _appliedPlayerBackgroundDownwardShift) + clearance;
            rect.anchoredPosition -= new Vector2(0f, drop);
            if (_moduleWindow != null && _moduleFootprints.Count > 0)
            {
                RectTransform background = FindStorageBackground(container);
                Image backgroundImage = background != null
                    ? background.GetComponent<Image>() : null;
                Rect bounds;
                bool measured = backgroundImage != null
                    ? StatModuleDockLayout.TryImageBounds(backgroundImage, _moduleWindow, out bounds)
                    : StatModuleDockLayout.TryBounds(background, _moduleWindow, out bounds);
                if (measured)
                {
                    // The overlap is measured in the module window's space. It is converted to
                    // world space and then into the container parent's local space, so scaled
                    // canvases still move by the right distance.
                    float overlap = StatModuleDockLayout.RequiredContainerDrop(bounds, _moduleFootprints, 3f);
                    Vector3 worldShift = _moduleWindow.TransformVector(Vector3.down * overlap);
                    rect.anchoredPosition += (Vector2)rect.parent.InverseTransformVector(worldShift);
                }
            }
            // Stores the final position so the next ResolveBase can tell this mod's shift apart
            // from outside moves.
            _containerOffset.Record(rect.anchoredPosition);
        }

        private static void RestoreContainerWindowGap(Transform container)
        {
            RectTransform rect = container as RectTransform;
            // Only the rect that was actually shifted is put back. A different or missing
            // container is left as it is, but the tracking is still cleared.
            if (rect != null && rect == _containerGapRect)
            {
                rect.anchoredPosition = _containerOffset.ResolveBase(rect.anchoredPosition);
            }
            _containerGapRect = null;
            _containerOffset.Reset();
        }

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

                // A vanilla button is shown only when it is not hidden by config and its custom
                // replacement is not enabled. The two are never visible together.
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
        private static bool _refreshPending;

        private static RectTransform _moduleWindow;

        private static readonly List<Rect> _moduleFootprints = new List<Rect>();

        private static RectTransform _playerBackgroundRect;
        private static float _appliedPlayerBackgroundExtraHeight;
        private static float _appliedPlayerBackgroundDownwardShift;

        private static RectTransform _storageBackgroundRect;
        private static float _appliedStorageBackgroundExtraHeight;

        private static RectTransform _containerGapRect;
        // Remembers the container's base position and the last position applied.
        private static ContainerWindowOffset _containerOffset;

        private static RectTransform _customTakeAllRect;
        private static float _appliedTakeAllOffset;
    }

    internal struct ContainerWindowOffset
    {
        private Vector2 _baseline;
        private Vector2 _lastApplied;
        private bool _initialized;

        /// <summary>
        /// Returns the container's position with this mod's own shift removed. If `current` differs
        /// from the baseline, something else moved the window since the last apply, so that outside
        /// movement (current minus last applied) is carried into the baseline. Example: baseline
        /// y=0 and last applied y=-40; the game then sets y=-30, so the baseline becomes 10. When
        /// nothing moved, current equals last applied and the baseline stays the same.
        /// </summary>
        internal Vector2 ResolveBase(Vector2 current)
        {
            // The first call after Reset takes the current position as the unshifted base. This is
            // why Reset must run whenever the tracked rect changes.
            if (!_initialized) { _baseline = current; _initialized = true; }
            else
            {
                if (Mathf.Abs(current.x - _baseline.x) > 0.001f) _baseline.x += current.x - _lastApplied.x;
                if (Mathf.Abs(current.y - _baseline.y) > 0.001f) _baseline.y += current.y - _lastApplied.y;
            }
            return _baseline;
        }

        internal void Record(Vector2 applied) { _lastApplied = applied; }
        /// <summary>
        /// Clears both values, so the next ResolveBase captures a new baseline instead of
        /// correcting a stale one.
        /// </summary>
        internal void Reset() { _initialized = false; _baseline = _lastApplied = Vector2.zero; }
    }
}
