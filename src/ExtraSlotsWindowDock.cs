/*
 * Joins the player inventory background with the equipment panel of another loaded plugin into one
 * shared backdrop when the two sit side by side, and draws a separate backdrop for the panel when
 * they do not. InstallHooks looks up that plugin's panel API by reflection and adds a postfix to
 * its snap method, so a dragged panel snaps into or stays in the joined position. Install attaches
 * the dock to the player window and makes it the static current instance that every static query
 * reads. Each LateUpdate finds both rects again, waits for two consecutive frames with stable
 * bounds, then renders either the joined background or the separate one. The original images are
 * hidden through mask components, and Detach restores them. A transparent drag proxy passes
 * left-button drags on to the panel's background image so the panel can still be moved.
 */
using System.Collections.Generic;
using BepInEx;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus;

/// <summary>
/// Runs after default-order scripts, so LateUpdate reads layouts already updated this frame.
/// </summary>
[DefaultExecutionOrder(950)]
internal sealed class ExtraSlotsWindowDock : MonoBehaviour
{
    /// <summary>
    /// The last dock passed to Install; all static queries and the snap postfix act only on this
    /// instance.
    /// </summary>
    private static ExtraSlotsWindowDock _current;
    /// <summary>
    /// Reflected static panel methods; _predict also doubles as the availability flag and is nulled
    /// when any part of the API is missing.
    /// </summary>
    private static MethodInfo _predict;
    private static MethodInfo _preview;
    private static MethodInfo _commit;
    /// <summary>
    /// The other plugin's own config entries for panel offset and sticky snapping, read as static
    /// fields.
    /// </summary>
    private static ConfigEntry<Vector2> _offset;
    private static ConfigEntry<bool> _sticky;
    /// <summary>
    /// Every mask this dock has switched on, so Detach can switch each one off again.
    /// </summary>
    private readonly List<StatModuleBackgroundMask> _masks = new List<StatModuleBackgroundMask>();
    /// <summary>
    /// Reused buffers for GetComponentsInChildren, to avoid allocating on every check.
    /// </summary>
    private readonly List<InventoryElement> _cells = new List<InventoryElement>();
    private readonly List<Selectable> _flagControls = new List<Selectable>();
    private RectTransform _window;
    private RectTransform _inventory;
    private RectTransform _equipment;
    /// <summary>
    /// The panel's "Bkg" child image; its bounds, not the panel root's, are treated as the
    /// equipment rect.
    /// </summary>
    private RectTransform _equipmentImageRect;
    private Image _shared;
    private Image _shadow;
    private Image _separate;
    private Image _separateShadow;
    private ExtraSlotsDockDragProxy _dragProxy;
    /// <summary>
    /// Bounds from the previous sampled frame, compared against the current ones to decide
    /// stability.
    /// </summary>
    private Rect _previousInventory;
    private Rect _previousEquipment;
    /// <summary>
    /// Window-local union of both backgrounds, and the strip between them, recomputed each joined
    /// frame.
    /// </summary>
    private Rect _combined;
    private Rect _bridge;
    private bool _joined;
    /// <summary>
    /// Frame of the last sample; -1 means no previous frame, so the first sample is never counted
    /// as stable.
    /// </summary>
    private int _sampleFrame = -1;

    internal static bool Available => _predict != null;
    /// <summary>
    /// Falls back to the geometry default when the config entry was never created.
    /// </summary>
    private static float GapWidth => ModConfig.ExtraSlotsJoinedGap?.Value ?? ExtraSlotsDockGeometry.Gap;
    /// <summary>
    /// True only while joined, enabled and with the inventory open, so callers never get stale
    /// joined bounds after the UI closes.
    /// </summary>
    internal static bool IsAttached => _current != null && _current._joined && _current.isActiveAndEnabled && UniversalSideModuleMirror.IsInventoryOpen;

    internal static void InstallHooks(Harmony harmony)
    {
        // Does nothing unless the plugin with that GUID is loaded and has an instance.
        if (!Chainloader.PluginInfos.TryGetValue("shudnal.ExtraSlots", out PluginInfo info) || info.Instance == null) return;
        System.Type panel = info.Instance.GetType().Assembly.GetType("ExtraSlots.EquipmentPanel");
        MethodInfo snap = panel != null ? AccessTools.Method(panel, "SnapPanelOffset", new[] { typeof(Vector2) }) : null;
        _predict = panel != null ? AccessTools.Method(panel, "GetPredictedPanelRect", new[] { typeof(Vector2) }) : null;
        _preview = panel != null ? AccessTools.Method(panel, "PreviewPanelOffset", new[] { typeof(Vector2) }) : null;
        _commit = panel != null ? AccessTools.Method(panel, "CommitPanelOffset", new[] { typeof(Vector2) }) : null;
        // Missing fields or a different type yield null through the ?. and as chains instead of
        // throwing.
        _offset = AccessTools.Field(info.Instance.GetType(), "equipmentPanelOffset")?.GetValue(null) as ConfigEntry<Vector2>;
        _sticky = AccessTools.Field(info.Instance.GetType(), "equipmentPanelSticky")?.GetValue(null) as ConfigEntry<bool>;
        // Every member is required; one missing member disables the whole feature, because
        // Available reads _predict.
        if (snap == null || _predict == null || _sticky == null || _preview == null || _commit == null || _offset == null)
        { _predict = null; Plugin.Log.LogWarning("Extra Slots joined background is unavailable: native panel snapping API was not found."); return; }
        harmony.Patch(snap, postfix: new HarmonyMethod(typeof(ExtraSlotsWindowDock), nameof(SnapOffset)));
    }

    /// <summary>
    /// Adds the component only once per player window and reuses an existing one.
    /// </summary>
    internal static void Install(Transform player)
    {
        if (!Available || player == null) return;
        ExtraSlotsWindowDock dock = player.GetComponent<ExtraSlotsWindowDock>();
        if (dock == null) dock = player.gameObject.AddComponent<ExtraSlotsWindowDock>();
        dock._window = player as RectTransform;
        _current = dock;
    }

    /// <summary>
    /// Harmony postfix on the snap method: it may replace the snapped offset with one that joins
    /// the panel to the inventory.
    /// </summary>
    private static void SnapOffset(Vector2 offset, ref Vector2 __result)
    {
        // Any failed precondition leaves the plugin's own snap result unchanged.
        if (_current == null || _sticky?.Value != true || !UniversalSideModuleMirror.IsInventoryOpen || !_current.Resolve() || !_current.ReadBounds(out Rect inventory, out Rect equipment)) return;
        // The predicted rect is relative to the window's top-left corner; adding (xMin, yMax)
        // turns it into window-local coordinates.
        Rect predicted = (Rect)_predict.Invoke(null, new object[] { offset });
        predicted.position = predicted.position + new Vector2(_current._window.rect.xMin, _current._window.rect.yMax);
        if (!StatModuleDockLayout.TryBounds(_current._equipment, _current._window, out Rect panel)) return;
        // The image rect is moved by the same delta the panel root would move, because the image
        // may sit inset from the root.
        Rect simulated = equipment;
        simulated.position += predicted.position - panel.position;
        // While already joined, only keeping the join is tried; otherwise a fresh snap is
        // attempted. The snap is accepted only if the inventory cells under the moved panel stay
        // inside the inventory's height. The y part of the shift is negated when added to the
        // offset.
        if ((_current._joined ? ExtraSlotsDockGeometry.TryKeepJoined(inventory, simulated, out Vector2 shift, GapWidth) : ExtraSlotsDockGeometry.TrySnap(inventory, simulated, out shift, GapWidth))
            && _current.ContentFits(inventory, simulated.position - equipment.position + shift, equipment))
            __result = offset + new Vector2(shift.x, -shift.y);
    }

    internal static bool TryGetCombined(RectTransform window, out Rect bounds)
    { bounds = default; if (!IsAttached || _current._window != window) return false; bounds = _current._combined; return true; }
    /// <summary>
    /// A side flag may dock only if the combined rect allows it and the flag, with its separation
    /// margin, clears every player grid cell and every active control inside the equipment panel.
    /// </summary>
    internal static bool CanDockSideFlag(RectTransform window, Rect flag, float overlap)
    {
        if (!TryGetCombined(window, out Rect combined) || !ExtraSlotsDockGeometry.AllowsSideFlag(combined, flag, overlap)) return false;
        InventoryGui gui = InventoryGui.instance;
        InventoryGrid playerGrid = gui != null ? Traverse.Create(gui).Field<InventoryGrid>("m_playerGrid").Value : null;
        if (playerGrid == null || _current._equipment == null) return false;
        playerGrid.GetComponentsInChildren(false, _current._cells);
        foreach (InventoryElement cell in _current._cells)
            if (StatModuleDockLayout.TryBounds(cell.transform as RectTransform, window, out Rect cellBounds) && StatModuleDockLayout.Intersects(flag, cellBounds, StatModuleDockStyle.Separation)) return false;
        _current._equipment.GetComponentsInChildren(false, _current._flagControls);
        foreach (Selectable control in _current._flagControls)
            if (control.isActiveAndEnabled && control.targetGraphic != null && StatModuleDockLayout.TryBounds(control.targetGraphic.rectTransform, window, out Rect controlBounds) && StatModuleDockLayout.Intersects(flag, controlBounds, StatModuleDockStyle.Separation)) return false;
        return true;
    }

    /// <summary>
    /// Widens the joined gap so a mirrored label of textWidth fits, by moving the panel right
    /// through the plugin's own offset API.
    /// </summary>
    internal static void EnsureMirrorWidth(RectTransform window, float textWidth)
    {
        if (!IsAttached || _current._window != window || ModConfig.ExtraSlotsJoinedGap == null) return;
        // Differences of half a unit or less are ignored, so rounding cannot trigger repeated
        // moves.
        float required = ExtraSlotsDockGeometry.RequiredGap(textWidth);
        if (required <= GapWidth + 0.5f || !_current.ReadBounds(out Rect inventory, out Rect equipment)) return;
        // Adds only the missing width: with a measured gap of 10 and a required gap of 24,
        // offset.x grows by 14.
        Vector2 offset = _offset.Value + new Vector2(required - (equipment.xMin - inventory.xMax), 0);
        ModConfig.ExtraSlotsJoinedGap.Value = required;
        // Preview and then commit, so the plugin both shows the new offset and keeps it.
        _preview.Invoke(null, new object[] { offset });
        _commit.Invoke(null, new object[] { offset });
        // Rebuilds the joined geometry at once instead of waiting for LateUpdate, so the caller
        // sees the new layout this frame.
        if (_current.ReadBounds(out inventory, out equipment))
        { _current._combined = ExtraSlotsDockGeometry.Combined(inventory, equipment); _current._bridge = ExtraSlotsDockGeometry.Bridge(inventory, equipment); _current.RenderBackground(inventory); }
    }

    internal static RectTransform BackgroundSurface(RectTransform window) => IsAttached && _current._window == window && _current._shared != null ? _current._shared.rectTransform : null;
    internal static bool TryGetBridge(RectTransform window, out Rect bounds)
    { bounds = default; if (!IsAttached || _current._window != window) return false; bounds = _current._bridge; return true; }

    /// <summary>
    /// Finds the inventory background, panel and panel image again. The panel is searched for only
    /// when missing or no longer a child of the window.
    /// </summary>
    private bool Resolve()
    {
        if (_window == null) return false;
        _inventory = InventoryUiBuilder.FindPlayerBackground(_window);
        if (_equipment == null || _equipment.parent != _window) _equipment = _window.Find("ExtraSlotsEquipmentPanel") as RectTransform;
        _equipmentImageRect = _equipment != null ? _equipment.Find("Bkg") as RectTransform : null;
        // Counts as resolved only when the panel is active in the hierarchy and its Bkg child has
        // an Image to copy.
        return _inventory != null && _equipment != null && _equipmentImageRect != null && _equipment.gameObject.activeInHierarchy && _equipmentImageRect.GetComponent<Image>() != null;
    }

    private bool ReadBounds(out Rect inventory, out Rect equipment)
    { equipment = default; return StatModuleDockLayout.TryBounds(_inventory, _window, out inventory) && StatModuleDockLayout.TryBounds(_equipmentImageRect, _window, out equipment); }

    /// <summary>
    /// Checks that every player grid cell whose centre lies in the equipment's horizontal span
    /// stays within the inventory's vertical range after moving by shift.y, with 2 units of slack.
    /// For example, with yMin 0 a cell at -1 passes and a cell at -3 fails. Returns false when
    /// there is no grid.
    /// </summary>
    private bool ContentFits(Rect inventory, Vector2 shift, Rect equipment)
    {
        InventoryGui gui = InventoryGui.instance;
        InventoryGrid playerGrid = gui != null ? Traverse.Create(gui).Field<InventoryGrid>("m_playerGrid").Value : null;
        if (playerGrid == null) return false;
        playerGrid.GetComponentsInChildren(false, _cells);
        foreach (InventoryElement cell in _cells)
        {
            // Cells outside the panel's column, or with unreadable bounds, do not limit the fit.
            if (!StatModuleDockLayout.TryBounds(cell.transform as RectTransform, _window, out Rect cellBounds) || cellBounds.center.x < equipment.xMin || cellBounds.center.x > equipment.xMax) continue;
            if (cellBounds.yMin + shift.y < inventory.yMin - 2 || cellBounds.yMax + shift.y > inventory.yMax + 2) return false;
        }
        return true;
    }

    /// <summary>
    /// Per-frame state machine: detach, show the separate backdrop, wait for stable bounds, or
    /// render the joined backdrop.
    /// </summary>
    private void LateUpdate()
    {
        // Skips frames while the inventory UI is being rebuilt, so half-built rects are not
        // sampled.
        if (InventoryUiBuilder.IsRefreshing) return;
        if (!UniversalSideModuleMirror.IsInventoryOpen || !Resolve() || !ReadBounds(out Rect inventory, out Rect equipment)) { Detach(); return; }
        // Stable only if the last sample was exactly the previous frame and neither rect has moved
        // beyond the layout's tolerance.
        bool stable = _sampleFrame == Time.frameCount - 1 && StatModuleDockLayout.Stable(inventory, _previousInventory) && StatModuleDockLayout.Stable(equipment, _previousEquipment);
        _sampleFrame = Time.frameCount;
        _previousInventory = inventory; _previousEquipment = equipment;
        // Not sticky, not adjacent within the gap, or cells spilling over: the separate backdrop
        // is shown. keepProxy keeps the drag proxy docked so a drag can continue.
        if (_sticky?.Value != true || !ExtraSlotsDockGeometry.IsJoined(inventory, equipment, GapWidth) || !ContentFits(inventory, Vector2.zero, equipment)) { Detach(keepProxy: true); RenderSeparate(inventory, equipment); return; }
        // A new join waits until bounds settle, while an existing join follows moving bounds every
        // frame.
        if (!stable && !_joined) return;
        _combined = ExtraSlotsDockGeometry.Combined(inventory, equipment);
        _bridge = ExtraSlotsDockGeometry.Bridge(inventory, equipment);
        bool wasJoined = _joined; _joined = true;
        if (_separate != null) _separate.gameObject.SetActive(false);
        if (_separateShadow != null) _separateShadow.gameObject.SetActive(false);
        RenderBackground(inventory);
        // Display modes are refreshed only on the transition into the joined state.
        if (!wasJoined) UniversalSideModuleMirror.RefreshDisplayModes();
    }

    /// <summary>
    /// Draws the inventory's image over the combined rect and hides both original backgrounds.
    /// </summary>
    private void RenderBackground(Rect inventory)
    {
        Image source = _inventory.GetComponent<Image>();
        if (source == null) { Detach(); return; }
        if (_shared == null) _shared = CreateImage("VIT_JoinedInventoryBackground");
        CopyImage(source, _shared); Place(_shared.rectTransform, _combined);
        // Keeps the shared image at or before the inventory background in sibling order, so it
        // draws behind that background's content.
        if (_shared.transform.GetSiblingIndex() >= _inventory.GetSiblingIndex()) _shared.transform.SetSiblingIndex(_inventory.GetSiblingIndex());
        Mask(source);
        Mask(_equipmentImageRect.GetComponent<Image>());
        // The drag proxy is created lazily and shared with the separate mode.
        if (_dragProxy == null)
        {
            Image proxyImage = CreateImage("VIT_JoinedExtraSlotsDragSurface");
            proxyImage.color = Color.clear;
            proxyImage.raycastTarget = true;
            _dragProxy = proxyImage.gameObject.AddComponent<ExtraSlotsDockDragProxy>();
        }
        _dragProxy.Setup(_equipmentImageRect.gameObject);
        _dragProxy.SetDocked(true);
        // The proxy spans the panel's column over the full combined height.
        if (StatModuleDockLayout.TryBounds(_equipmentImageRect, _window, out Rect equipmentBounds))
            Place(_dragProxy.transform as RectTransform, Rect.MinMaxRect(equipmentBounds.xMin, _combined.yMin, equipmentBounds.xMax, _combined.yMax));
        // Placed after the panel so it is drawn above it and receives raycasts first.
        OrderAfter(_dragProxy.transform, _equipment);
        Transform equipmentDarken = _equipment.Find("Darken");
        if (equipmentDarken != null) Mask(equipmentDarken.GetComponent<Image>());
        Transform windowDarken = _window.Find("Darken");
        Image shadowSource = windowDarken != null ? windowDarken.GetComponent<Image>() : null;
        if (shadowSource != null && StatModuleDockLayout.TryBounds(shadowSource.rectTransform, _window, out Rect shadow)) {
            // The window's shadow is copied and widened by how much the combined rect exceeds the
            // inventory: an inventory 500 wide with a combined rect 700 wide adds 200.
            if (_shadow == null) _shadow = CreateImage("VIT_JoinedInventoryShadow"); CopyImage(shadowSource, _shadow); shadow.xMax += _combined.width - inventory.width; Place(_shadow.rectTransform, shadow);
            if (_shadow.transform.GetSiblingIndex() >= windowDarken.GetSiblingIndex()) _shadow.transform.SetSiblingIndex(windowDarken.GetSiblingIndex());
            Mask(shadowSource); }
    }

    /// <summary>
    /// Draws the panel's own image over a backdrop rect worked out from both rects; if the cells do
    /// not fit it, everything is detached.
    /// </summary>
    private void RenderSeparate(Rect inventory, Rect equipment)
    {
        Rect separate = ExtraSlotsDockGeometry.Separate(inventory, equipment, UniversalSideModuleMirror.IsExtended(false));
        if (!ContentFits(separate, Vector2.zero, equipment)) { Detach(); return; }
        Image source = _equipmentImageRect.GetComponent<Image>();
        if (_separate == null) _separate = CreateImage("VIT_SeparateExtraSlotsBackground");
        CopyImage(source, _separate); Place(_separate.rectTransform, separate);
        // The backdrop is kept behind the panel so the panel's slots draw on top of it.
        OrderBefore(_separate.transform, _equipment);
        Mask(source);
        Transform darken = _equipment.Find("Darken");
        Image shadowSource = darken != null ? darken.GetComponent<Image>() : null;
        if (shadowSource != null && StatModuleDockLayout.TryBounds(shadowSource.rectTransform, _window, out Rect shadow))
        {
            if (_separateShadow == null) _separateShadow = CreateImage("VIT_SeparateExtraSlotsShadow"); CopyImage(shadowSource, _separateShadow);
            // Keeps the shadow's overhang below the backdrop: equipment.yMin 100 and shadow.yMin
            // 90 give an offset of 10, so a separate rect with yMin 40 gets a shadow yMin of 30.
            float offset = equipment.yMin - shadow.yMin; shadow.yMin = separate.yMin - offset; Place(_separateShadow.rectTransform, shadow);
            OrderBefore(_separateShadow.transform, _separate.transform);
            Mask(shadowSource); }
        if (_dragProxy == null)
        {
            Image proxyImage = CreateImage("VIT_JoinedExtraSlotsDragSurface");
            proxyImage.color = Color.clear;
            proxyImage.raycastTarget = true;
            _dragProxy = proxyImage.gameObject.AddComponent<ExtraSlotsDockDragProxy>();
        }
        _dragProxy.Setup(_equipmentImageRect.gameObject);
        _dragProxy.SetDocked(true);
        // Here the proxy covers the whole separate backdrop.
        Place(_dragProxy.transform as RectTransform, separate);
        OrderAfter(_dragProxy.transform, _equipment);
    }

    /// <summary>
    /// Target sibling index for placing a layer before its anchor. A layer already below the anchor
    /// stays put; one above it takes the anchor's index, pushing the anchor up by one.
    /// </summary>
    internal static int IndexBefore(int moving, int anchor) => moving < anchor ? moving : anchor;
    /// <summary>
    /// SetSiblingIndex removes the layer first, so a layer below the anchor goes to the anchor's
    /// own index. For example, layer 2 and anchor 5 give 5, and the anchor drops to 4.
    /// </summary>
    internal static int IndexAfter(int moving, int anchor) => moving < anchor ? anchor : anchor + 1;
    /// <summary>
    /// Reorders only siblings under the same parent, and only when the index actually changes.
    /// </summary>
    private static void OrderBefore(Transform layer,Transform anchor){if(layer==anchor||layer.parent!=anchor.parent)return;int i=layer.GetSiblingIndex(),t=IndexBefore(i,anchor.GetSiblingIndex());if(i!=t)layer.SetSiblingIndex(t);}
    private static void OrderAfter(Transform layer,Transform anchor){if(layer==anchor||layer.parent!=anchor.parent)return;int i=layer.GetSiblingIndex(),t=IndexAfter(i,anchor.GetSiblingIndex());if(i!=t)layer.SetSiblingIndex(t);}
    /// <summary>
    /// New images are children of the window, so Place's window-local rects map straight onto them;
    /// they ignore raycasts unless changed later.
    /// </summary>
    private Image CreateImage(string name)
    { GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(_window, false); go.layer = _inventory.gameObject.layer; Image image = go.GetComponent<Image>(); image.raycastTarget = false; return image; }
    /// <summary>
    /// Turns the destination on and copies the look of the source; aspect is not kept, so the copy
    /// stretches to whatever rect Place gives it.
    /// </summary>
    private static void CopyImage(Image source, Image destination)
    { destination.gameObject.SetActive(true); destination.sprite = source.sprite; destination.overrideSprite = source.overrideSprite; destination.material = source.material; destination.color = source.color; destination.type = source.type; destination.preserveAspect = false; destination.fillCenter = source.fillCenter; destination.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier; }
    /// <summary>
    /// Centred anchors and pivot make localPosition the rect's centre in the parent's space.
    /// </summary>
    private static void Place(RectTransform rect, Rect bounds)
    { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f); rect.sizeDelta = bounds.size; rect.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0); }
    /// <summary>
    /// Reuses an existing mask on the image and records it only once.
    /// </summary>
    private void Mask(Image image) { if (image == null) return; StatModuleBackgroundMask mask = image.GetComponent<StatModuleBackgroundMask>(); if (mask == null) mask = image.gameObject.AddComponent<StatModuleBackgroundMask>(); if (!_masks.Contains(mask)) _masks.Add(mask); mask.Suppress(true); }
    /// <summary>
    /// Hides the joined or separate layers and lifts every suppression.
    /// </summary>
    private void Detach(bool keepProxy = false)
    {
        bool wasJoined = _joined;
        _joined = false;
        // With keepProxy and no join to undo, nothing is torn down, so the separate backdrop and
        // its masks persist from frame to frame.
        if (keepProxy && !wasJoined)
            return;
        foreach (StatModuleBackgroundMask mask in _masks) if (mask != null) mask.Suppress(false);
        _masks.Clear();
        if (_shared != null) _shared.gameObject.SetActive(false);
        if (_shadow != null) _shadow.gameObject.SetActive(false);
        if (_separate != null) _separate.gameObject.SetActive(false);
        if (_separateShadow != null) _separateShadow.gameObject.SetActive(false);
        // keepProxy leaves the proxy active so a drag started while joined keeps reaching the
        // panel.
        if (_dragProxy != null && !keepProxy) _dragProxy.SetDocked(false);
        if (wasJoined) UniversalSideModuleMirror.RefreshDisplayModes();
    }
    /// <summary>
    /// Resetting the sample frame forces a fresh stability wait after re-enabling.
    /// </summary>
    private void OnDisable() { Detach(); _sampleFrame = -1; }
    /// <summary>
    /// Destroys every layer this dock created and clears _current only if it still points here.
    /// </summary>
    private void OnDestroy() { Detach(); if (_shared != null) Destroy(_shared.gameObject); if (_shadow != null) Destroy(_shadow.gameObject); if (_separate != null) Destroy(_separate.gameObject); if (_separateShadow != null) Destroy(_separateShadow.gameObject); if (_dragProxy != null) Destroy(_dragProxy.gameObject); if (_current == this) _current = null; }
}

/// <summary>
/// Transparent hit area that passes left-button drag events on to the panel's background image.
/// </summary>
internal sealed class ExtraSlotsDockDragProxy : MonoBehaviour,
    UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler,
    UnityEngine.EventSystems.IEndDragHandler
{
    private GameObject _target;
    private bool _docked;
    private bool _forwarding;
    private UnityEngine.EventSystems.PointerEventData _event;

    internal void Setup(GameObject target)
    {
        _target = target;
    }

    /// <summary>
    /// Stays active during a forwarded drag even when undocked; Finish then applies the stored
    /// docked state.
    /// </summary>
    internal void SetDocked(bool value)
    {
        _docked = value;
        gameObject.SetActive(value || _forwarding);
    }

    /// <summary>
    /// Only left-button drags with a target are forwarded; the event is kept so a drag cut short by
    /// disabling can still be ended.
    /// </summary>
    public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData data)
    {
        if (data.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left || _target == null) return;
        _event = data;
        _forwarding = true;
        UnityEngine.EventSystems.ExecuteEvents.Execute(_target, data, UnityEngine.EventSystems.ExecuteEvents.beginDragHandler);
    }

    public void OnDrag(UnityEngine.EventSystems.PointerEventData data)
    {
        if (_forwarding && _target != null) UnityEngine.EventSystems.ExecuteEvents.Execute(_target, data, UnityEngine.EventSystems.ExecuteEvents.dragHandler);
    }

    public void OnEndDrag(UnityEngine.EventSystems.PointerEventData data)
    {
        Finish(data);
    }

    /// <summary>
    /// Sends end-drag at most once per forwarded drag, then shows or hides the proxy according to
    /// the docked state.
    /// </summary>
    private void Finish(UnityEngine.EventSystems.PointerEventData data)
    {
        if (!_forwarding) return;
        _forwarding = false;
        if (_target != null) UnityEngine.EventSystems.ExecuteEvents.Execute(_target, data, UnityEngine.EventSystems.ExecuteEvents.endDragHandler);
        _event = null;
        gameObject.SetActive(_docked);
    }

    /// <summary>
    /// Ends an unfinished drag if the proxy is disabled mid-gesture, so the target still gets its
    /// end-drag event.
    /// </summary>
    private void OnDisable()
    {
        if (_event != null) Finish(_event);
    }
}
