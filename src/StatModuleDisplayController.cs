/*
 * Attaches to a player or storage inventory window and takes over its stat modules: the weight and
 * armor elements and the registry's entries. It places them around the window background along a
 * flag rail and lets the user drag them while a modifier key is held. Install attaches the
 * component, NotifyOpened and NotifyClosed call Open and Close, and the Prepare coroutine forces
 * one layout pass before LateUpdate does any work. Each LateUpdate discovers sources, which must
 * report unchanged bounds on two consecutive frames, then applies hidden modes and lays modules
 * out around toolbar buttons, reserved panels and already placed flags. It then syncs flag layers
 * and drag handles. A drag runs from BeginModuleDrag through UpdateDrag to EndDrag, which saves a
 * free dock or a side-bar insertion, or to CancelDrag, which puts the module back. One static
 * owner field lets only one window drag at a time.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus;

/// <summary>
/// Unity runs components in ascending execution order, so this LateUpdate runs after components
/// with a lower order have updated the window's layout.
/// </summary>
[DefaultExecutionOrder(1200)]
internal sealed class StatModuleDisplayController : MonoBehaviour
{
    /// <summary>
    /// Modules adopted by Discover, in adoption order. LayoutModules walks this order and adds each
    /// result to _placed, so earlier modules claim space before later ones.
    /// </summary>
    private readonly List<Module> _modules = new List<Module>();
    /// <summary>
    /// Sibling-index restorations applied at the start of the next LateUpdate. Close leaves this
    /// list alone, so restores queued while closing still run.
    /// </summary>
    private readonly List<SiblingRestore> _siblingRestores = new List<SiblingRestore>();
    /// <summary>
    /// Candidates keyed by source instance ID. Each holds the bounds and background bounds seen on
    /// the frame it was recorded, and Discover compares them against the next frame's values.
    /// </summary>
    private readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();
    /// <summary>
    /// Flag bounds accepted so far in the current layout or drop check. Available rejects a target
    /// that overlaps any of them by more than FlagBorderOverlap on both axes.
    /// </summary>
    private readonly List<Rect> _placed = new List<Rect>();
    /// <summary>
    /// Flags whose bottom edge is below the background, reported to InventoryUiBuilder as
    /// footprints for the player window.
    /// </summary>
    private readonly List<Rect> _bottomModules = new List<Rect>();
    private readonly WindowDockGrid _dockGrid = new WindowDockGrid();
    /// <summary>
    /// Frame on which _dockGrid was last read. -1 forces CreateTargets to read it again.
    /// </summary>
    private int _dockFrame = -1;
    /// <summary>
    /// _obstacles holds everything a module must keep clear of. _fixedObstacles holds only the
    /// reserved panels that are neither this mod's own controls nor a compact take-all button;
    /// CanPlaceToolbar tests these directly against a proposed toolbar.
    /// </summary>
    private readonly List<Rect> _obstacles = new List<Rect>();
    private readonly List<Rect> _fixedObstacles = new List<Rect>();
    private readonly List<Button> _toolbarButtons = new List<Button>();
    private readonly List<StatDockTarget> _targets = new List<StatDockTarget>();
    private readonly SourcePanelVisibility _hidden = new SourcePanelVisibility();
    private readonly HashSet<Transform> _hiddenSources = new HashSet<Transform>();
    private RectTransform _window;
    private RectTransform _background;
    private bool _storage;
    private bool _opened;
    private bool _prepared;
    private Coroutine _preparation;
    private float _nextScan;
    /// <summary>
    /// Horizontal overlap between a side flag and the frame. It starts at 12 and Discover can
    /// replace it with a value measured from the native trash flag.
    /// </summary>
    private float _referenceOverlap = FlagBorderOverlap;
    private Rect _dockBackground;
    /// <summary>
    /// Bounds of the extra-slots equipment panel when it is joined to the player frame. Available
    /// lets a side flag dock against this one obstacle.
    /// </summary>
    private Rect? _joinedEquipmentObstacle;
    /// <summary>
    /// Drag state. The _dragStart fields snapshot the module at drag start so that CancelDrag can
    /// return it to exactly that state.
    /// </summary>
    private Module _dragged;
    private bool _dropInMirror;
    private bool _dropInBridge;
    private bool _dragHasCompactVisual;
    private bool _dragShowsCompact;
    private int _mirrorInsertIndex;
    private float _compactDropPosition;
    private UniversalSideModuleFollower _mirrorFollower;
    private MirrorDropMarker _mirrorMarker;
    private Vector2 _dragStartPosition;
    private Vector2 _dragOffset;
    private Vector2 _dragStartAppliedPosition;
    private bool _dragStartWasMoved;
    private bool _dragStartBottom;
    private Rect _dragStartBounds;
    private int _containerId;
    /// <summary>
    /// Side flags may overlap the frame and each other by this many units. Available and the
    /// clearance candidates use the same figure.
    /// </summary>
    private const float FlagBorderOverlap = 12f;
    private const float BottomFlagOverlap = 5f;
    /// <summary>
    /// Static across all controllers, so a drag in one window blocks drags in every other window
    /// until the drag finishes or is cancelled.
    /// </summary>
    private static StatModuleDisplayController _dragOwner;
    /// <summary>
    /// Reflected private fields of InventoryGui. Each may be null; BeginModuleDrag and LateUpdate
    /// check for null before reading.
    /// </summary>
    private static readonly FieldInfo DraggedItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo ContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    internal static bool IsDragging => _dragOwner != null;

    /// <summary>
    /// Per-source record. OriginalPosition is the anchoredPosition to return to. AppliedPosition is
    /// the anchoredPosition this controller last wrote. If the source's current position differs
    /// from AppliedPosition by more than 0.1 units, something else moved it, and that new position
    /// is taken as the original.
    /// </summary>
    internal sealed class Module
    {
        internal StatModuleRegistry.Entry Entry;
        internal RectTransform Source;
        internal Transform Parent;
        internal int OriginalSibling;
        internal StatModuleFlagLayers BackgroundLayer;
        internal StatModuleFlagLayers RootBackgroundLayer;
        internal Vector2 OriginalPosition;
        internal Vector2 AppliedPosition;
        internal bool Moved;
        internal bool Bottom;
        internal ConfigEntry<StatDisplayMode> Mode;
        internal ConfigEntry<StatDockPosition> Dock;
        internal StatModuleDragHandle Handle;
        internal Image Background;
        internal StatModuleBackgroundRotation BackgroundRotation;
        internal StatModuleBackgroundRotation RootBackgroundRotation;
        internal readonly StatModuleContentOffset IconOffset = new StatModuleContentOffset();
        internal readonly StatModuleContentOffset TextOffset = new StatModuleContentOffset();
    }

    /// <summary>
    /// One discovery sample: source bounds, background bounds and the frame they were taken on.
    /// </summary>
    private sealed class Pending
    {
        internal Rect Bounds;
        internal Rect Background;
        internal int Frame;
    }

    /// <summary>
    /// A sibling index to put back once Parent is active again.
    /// </summary>
    private sealed class SiblingRestore
    {
        internal Transform Source;
        internal Transform Parent;
        internal int Index;
    }

    /// <summary>
    /// Reuses an existing controller on the window. If the inventory is open and this controller is
    /// not, it opens. If it is already open and active, its modules stay adopted, their handles are
    /// hidden and Prepare restarts so the next layout waits for a fresh rebuild.
    /// </summary>
    internal static void Install(Transform window, bool storage)
    {
        if (window == null) return;
        StatModuleDisplayController controller =
            window.GetComponent<StatModuleDisplayController>() ??
            window.gameObject.AddComponent<StatModuleDisplayController>();
        controller._window = window as RectTransform;
        controller._storage = storage;
        if (UniversalSideModuleMirror.IsInventoryOpen && !controller._opened) controller.Open();
        else if (controller._opened && controller.isActiveAndEnabled)
        {
            controller._prepared = false;
            if (controller._preparation != null) controller.StopCoroutine(controller._preparation);
            foreach (Module existing in controller._modules)
                if (existing.Handle != null) existing.Handle.SetVisible(false);
            controller._preparation = controller.StartCoroutine(controller.Prepare());
        }
    }

    /// <summary>
    /// Opens every controller under the GUI, including inactive ones. An inactive controller is
    /// only marked open and starts preparing in OnEnable.
    /// </summary>
    internal static void NotifyOpened(InventoryGui gui)
    {
        if (gui == null) return;
        foreach (StatModuleDisplayController window in gui.GetComponentsInChildren<StatModuleDisplayController>(true))
            window.Open();
    }

    internal static void NotifyClosed(InventoryGui gui)
    {
        if (gui == null) return;
        foreach (StatModuleDisplayController window in gui.GetComponentsInChildren<StatModuleDisplayController>(true))
            window.Close();
    }

    /// <summary>
    /// Calls Close first so every module is released and then rediscovered, which means a reopen
    /// also resets positions and pending samples.
    /// </summary>
    private void Open()
    {
        Close();
        _opened = true;
        if (isActiveAndEnabled) _preparation = StartCoroutine(Prepare());
    }

    /// <summary>
    /// Waits for the end of the frame, forces canvas and layout updates twice, then marks the
    /// controller prepared. If Close ran during the wait, it stops without setting _prepared.
    /// </summary>
    private IEnumerator Prepare()
    {
        yield return new WaitForEndOfFrame();
        if (!_opened) yield break;
        Canvas.ForceUpdateCanvases();
        if (_window != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_window);
        Canvas.ForceUpdateCanvases();
        _prepared = true;
        _preparation = null;
    }

    private void OnEnable()
    {
        if (_window != null && UniversalSideModuleMirror.IsInventoryOpen) Open();
    }

    private void OnDisable() => Close();

    /// <summary>
    /// Cancels any drag before Restore so the module first returns to its drag-start position and
    /// is then put back to its original. Sibling order is queued rather than set because the parent
    /// may be inactive while closing.
    /// </summary>
    private void Close()
    {
        CancelDrag();
        SetOptionsVisible(false);
        _opened = _prepared = false;
        if (_preparation != null) StopCoroutine(_preparation);
        _preparation = null;
        ApplyVisibility();
        foreach (Module module in _modules)
        {
            Restore(module);
            SetBottomBackground(module, false);
            module.BackgroundLayer?.Dispose();
            module.RootBackgroundLayer?.Dispose();
            module.IconOffset.Restore();
            module.TextOffset.Restore();
            QueueSiblingRestore(module.Source, module.Parent, module.OriginalSibling);
            if (module.Handle != null) Destroy(module.Handle.gameObject);
        }
        _modules.Clear();
        _pending.Clear();
        _background = null;
        _nextScan = 0f;
        _referenceOverlap = FlagBorderOverlap;
        _dockFrame = -1;
        // Passing null clears the player window's bottom footprints.
        if (!_storage) InventoryUiBuilder.SetModuleFootprints(_window, null);
    }

    /// <summary>
    /// Per-frame driver. It waits until the controller is open, prepared and has a window, then
    /// handles container changes, closed storage, a UI refresh and a missing background. After that
    /// it runs discovery, layout or drag, and the per-module sync, in that order.
    /// </summary>
    private void LateUpdate()
    {
        // Runs before the open check so that restores queued by Close still apply.
        RestoreSiblingOrder();
        if (!_opened || !_prepared || _window == null) return;
        // A new container in the storage window reopens the controller so modules are rediscovered
        // for it. A missing container is tracked as ID 0.
        if (_storage)
        {
            InventoryGui gui = InventoryGui.instance;
            Container current = gui != null && ContainerField != null
                ? ContainerField.GetValue(gui) as Container
                : null;
            int containerId = current != null ? current.GetInstanceID() : 0;
            if (containerId != _containerId)
            {
                _containerId = containerId;
                Open();
                return;
            }
        }
        // While the storage window is closed, modules return to their original spots and their
        // layers and handles are hidden, but they stay adopted.
        if (_storage && !UniversalSideModuleMirror.IsStorageWindowOpen())
        {
            CancelDrag();
            ApplyVisibility();
            foreach (Module module in _modules)
            {
                Restore(module);
                SetBottomBackground(module, false);
                module.BackgroundLayer?.Hide();
                module.RootBackgroundLayer?.Hide();
                if (module.Handle != null) module.Handle.SetVisible(false);
            }
            SetOptionsVisible(false);
            return;
        }
        if (InventoryUiBuilder.IsRefreshing)
        {
            CancelDrag();
            return;
        }
        _background = _storage ? InventoryUiBuilder.FindStorageBackground(_window)
            : InventoryUiBuilder.FindPlayerBackground(_window);
        if (_background == null || !_background.gameObject.activeInHierarchy ||
            !StatModuleDockLayout.TryBounds(_background, _window, out Rect background)) return;
        // Rescans at most every 0.5 seconds, but every frame while any candidate is pending, so a
        // sample taken this frame can be confirmed on the next. No scan runs during a module or
        // toolbar drag.
        if (_dragged == null && !ToolbarDragController.IsDragging &&
            (Time.unscaledTime >= _nextScan || _pending.Count != 0))
        {
            _nextScan = Time.unscaledTime + 0.5f;
            Discover(background);
        }
        ApplyVisibility();
        PositionOptions(background);
        if (_dragged != null && !CanDragSource(_dragged)) CancelDrag();
        if (!TryDockBackground(out Rect dockBackground)) dockBackground = background;
        // Layout is skipped while the toolbar controller is dragging this window, so modules keep
        // their positions until the drag ends.
        if (_dragged == null && !ToolbarDragController.IsDraggingWindow(_window)) LayoutModules(dockBackground);
        else if (_dragged != null)
        {
            // Releasing the left button or pressing Escape here cancels the drag; only EndDrag
            // commits a drop.
            if (Input.GetKeyDown(KeyCode.Escape) || !Input.GetMouseButton(0)) CancelDrag();
            else UpdateDrag(Input.mousePosition);
        }
        // Starts a chain at the background. Each module drawn in original form is moved just after
        // the previous one in sibling order, so flags stack above the frame.
        Transform foreground = _background;
        foreach (Module module in _modules)
        {
            UpdateContentLayout(module);
            UpdateFlagLayers(module, ref foreground);
        }
        UpdateHandles();
    }

    /// <summary>
    /// Keeps one entry per source; a later call replaces the target parent and index. Calls for a
    /// source not currently under the given parent are ignored.
    /// </summary>
    internal void QueueSiblingRestore(Transform source, Transform parent, int index)
    {
        if (source == null || parent == null || source.parent != parent || index < 0) return;
        SiblingRestore restore = _siblingRestores.Find(item => item.Source == source);
        if (restore == null) { restore = new SiblingRestore { Source = source }; _siblingRestores.Add(restore); }
        restore.Parent = parent;
        restore.Index = index;
    }

    /// <summary>
    /// Works from a copy and clears the list first so that entries under an inactive parent can
    /// queue themselves again for a later frame. The index is clamped to the parent's current child
    /// count.
    /// </summary>
    private void RestoreSiblingOrder()
    {
        if (_siblingRestores.Count == 0) return;
        SiblingRestore[] restores = _siblingRestores.ToArray();
        _siblingRestores.Clear();
        foreach (SiblingRestore restore in restores)
        {
            if (restore.Source == null || restore.Parent == null || restore.Source.parent != restore.Parent) continue;
            if (!restore.Parent.gameObject.activeInHierarchy) QueueSiblingRestore(restore.Source, restore.Parent, restore.Index);
            else
            {
                int index = Mathf.Clamp(restore.Index, 0, restore.Parent.childCount - 1);
                if (restore.Source.GetSiblingIndex() != index) restore.Source.SetSiblingIndex(index);
            }
        }
    }

    /// <summary>
    /// Adds Armor (player window only) and Weight to the registry's list. It then drops pending
    /// samples and modules whose sources are gone, and adopts new sources once they prove stable.
    /// </summary>
    private void Discover(Rect background)
    {
        List<Transform> discovered = StatModuleRegistry.Discover(_window, _storage);
        Transform armor = !_storage ? _window.Find("Armor") : null;
        Transform weight = _window.Find("Weight");
        if (armor != null && !discovered.Contains(armor)) discovered.Add(armor);
        if (weight != null && !discovered.Contains(weight)) discovered.Add(weight);
        HashSet<int> ids = new HashSet<int>();
        foreach (Transform source in discovered)
            if (source != null && source.gameObject.activeInHierarchy) ids.Add(source.GetInstanceID());
        // Removes candidates that disappeared or became inactive, so a source that returns starts
        // its two-frame check over.
        foreach (int id in new List<int>(_pending.Keys))
            if (!ids.Contains(id)) _pending.Remove(id);
        // Walks backwards so RemoveAt does not skip entries. A module is released when its source
        // was destroyed, reparented or no longer passes SafeSource.
        for (int i = _modules.Count - 1; i >= 0; i--)
        {
            Module module = _modules[i];
            if (module.Source != null && module.Source.parent == module.Parent && SafeSource(module.Source)) continue;
            if (_dragged == module) CancelDrag();
            SetBottomBackground(module, false);
            module.BackgroundLayer?.Dispose();
            module.RootBackgroundLayer?.Dispose();
            module.IconOffset.Restore();
            module.TextOffset.Restore();
            QueueSiblingRestore(module.Source, module.Parent, module.OriginalSibling);
            if (module.Handle != null) Destroy(module.Handle.gameObject);
            _modules.RemoveAt(i);
        }
        foreach (Transform discoveredSource in discovered)
        {
            RectTransform source = discoveredSource as RectTransform;
            // Skips a source that is already adopted, or that contains or lies inside an adopted
            // source, so no element is moved twice.
            if (source == null || !source.gameObject.activeInHierarchy || source.parent == null ||
                _modules.Exists(module => module.Source == source || source.IsChildOf(module.Source) ||
                    module.Source.IsChildOf(source))) continue;
            StatModuleRegistry.Entry entry = StatModuleRegistry.Find(source) ??
                StatModuleRegistry.Register(source, _window, _storage);
            if (entry == null) continue;
            if (!SafeSource(source)) continue;
            if (!StatModuleDockLayout.TryBounds(source, _window, out Rect bounds)) continue;
            int id = source.GetInstanceID();
            // A source is adopted only when it was sampled on the previous frame with the same
            // bounds and background. For example, a sample on frame 10 followed by matching bounds
            // on frame 11 adopts it. A gap, or any change, stores a new sample and waits again.
            if (!_pending.TryGetValue(id, out Pending pending) || pending.Frame != Time.frameCount - 1 ||
                !StatModuleDockLayout.Stable(pending.Bounds, bounds) ||
                !StatModuleDockLayout.Stable(pending.Background, background))
            {
                _pending[id] = new Pending { Bounds = bounds, Background = background, Frame = Time.frameCount };
                continue;
            }
            _pending.Remove(id);
            Module module = new Module
            {
                Entry = entry,
                Source = source,
                Parent = source.parent,
                OriginalPosition = source.anchoredPosition,
                OriginalSibling = source.GetSiblingIndex(),
                Mode = entry.Mode,
                Dock = entry.Position
            };
            RefreshBackground(module);
            // Measures how far the native trash flag reaches into the frame and uses that as the
            // side-flag overlap. For example, frame xMax 400 and trash flag xMin 390 give 10,
            // clamped to the range 0 to 28.
            if (!_storage && StatModuleRegistry.IsNativeTrash(source) && module.Background != null &&
                StatModuleDockLayout.TryImageBounds(module.Background, _window, out Rect trashBounds) &&
                StatModuleDockLayout.TryImageBounds(_background.GetComponent<Image>(), _window, out Rect frameBounds))
                _referenceOverlap = Mathf.Clamp(frameBounds.xMax - trashBounds.xMin, 0f, 28f);
            // The economy source's icon becomes a raycast target so that the attached tooltip can
            // receive pointer events.
            if (EconomyInfoPresentation.IsSource(source))
            {
                Image originalIcon = UniversalSideModuleFollower.FindIcon(source);
                if (originalIcon != null)
                {
                    originalIcon.raycastTarget = true;
                    EconomyInfoPresentation.AddTooltip(originalIcon.gameObject, source, _storage);
                }
            }
            module.Handle = StatModuleDragHandle.Create(this, module, _window);
            RecyclePlusCompatibility.AttachDragRelay(source, this);
            _modules.Add(module);
        }
    }

    /// <summary>
    /// Rebuilds the hidden set on every call from the weight and armor config and from registry
    /// entries set to Hidden. It hides those sources and shows every other source it had hidden.
    /// </summary>
    private void ApplyVisibility()
    {
        _hiddenSources.Clear();
        if (_window != null)
        {
            RectTransform weight = _window.Find("Weight") as RectTransform;
            ConfigEntry<StatDisplayMode> weightMode = _storage ? ModConfig.StorageWeightDisplay : ModConfig.PlayerWeightDisplay;
            if (weight != null && weightMode != null && weightMode.Value == StatDisplayMode.Hidden && SafeSource(weight))
                _hiddenSources.Add(weight);
            RectTransform armor = !_storage ? _window.Find("Armor") as RectTransform : null;
            if (armor != null && ModConfig.PlayerArmorDisplay != null && ModConfig.PlayerArmorDisplay.Value == StatDisplayMode.Hidden && SafeSource(armor))
                _hiddenSources.Add(armor);
        }
        foreach (StatModuleRegistry.Entry entry in StatModuleRegistry.ForWindow(_window))
            if (entry.Mode.Value == StatDisplayMode.Hidden && SafeSource(entry.Source)) _hiddenSources.Add(entry.Source);
        foreach (Transform source in _hiddenSources) _hidden.Hide(source);
        _hidden.RestoreExcept(_hiddenSources);
    }

    /// <summary>
    /// Refuses sources that hold inventory grids or elements, or any selectable other than a
    /// Button. An Armor source is also refused when it has a child named amount, binding or
    /// quality. Sources known to the RecyclePlus compatibility layer pass before any of these
    /// checks.
    /// </summary>
    private static bool SafeSource(RectTransform source)
    {
        if (RecyclePlusCompatibility.IsSource(source)) return true;
        if (source.GetComponentInChildren<InventoryGrid>(true) != null ||
            source.GetComponentInChildren<InventoryElement>(true) != null) return false;
        foreach (Selectable selectable in source.GetComponentsInChildren<Selectable>(true))
            if (!(selectable is Button)) return false;
        if (source.name == "Armor")
            foreach (Transform child in source.GetComponentsInChildren<Transform>(true))
                if (child.name == "amount" || child.name == "binding" || child.name == "quality") return false;
        return true;
    }

    /// <summary>
    /// A module can be dragged only while its source is active, under its original parent, passes
    /// SafeSource and is not set to Hidden.
    /// </summary>
    private bool CanDragSource(Module module)
    {
        return module != null && module.Source != null && module.Source.gameObject.activeInHierarchy &&
            module.Source.parent == module.Parent && SafeSource(module.Source) &&
            module.Mode.Value != StatDisplayMode.Hidden;
    }

    /// <summary>
    /// True when the module is shown as its own element. During a drag with a compact visual, this
    /// is false while the compact form is showing.
    /// </summary>
    private bool UsesOriginal(Module module)
    {
        if (!CanDragSource(module) || !Visible(module.Source)) return false;
        if (_dragged == module && _dragHasCompactVisual) return !_dragShowsCompact;
        return true;
    }

    /// <summary>
    /// A module still at the position this controller applied goes back to OriginalPosition. A
    /// module moved elsewhere keeps its current position, which is taken as the new original.
    /// </summary>
    private static void Restore(Module module)
    {
        if (module.Source != null && module.Source.parent == module.Parent && SafeSource(module.Source))
        {
            if (module.Moved)
            {
                if ((module.Source.anchoredPosition - module.AppliedPosition).sqrMagnitude <= 0.01f)
                    module.Source.anchoredPosition = module.OriginalPosition;
                else module.OriginalPosition = module.Source.anchoredPosition;
            }
            else module.OriginalPosition = module.Source.anchoredPosition;
            module.Moved = false;
        }
    }

    /// <summary>
    /// Swapping the flag image first unrotates the old one and drops its layer. A root Image counts
    /// as a second background only if it differs from the flag and its sprite name contains bkg or
    /// background, ignoring case.
    /// </summary>
    private static void RefreshBackground(Module module)
    {
        Image background = StatModuleRegistry.FindFlagBackground(module.Source, module.Entry.Window);
        if (background != module.Background)
        {
            if (module.BackgroundRotation != null) module.BackgroundRotation.SetQuarterTurn(false);
            module.BackgroundLayer?.Dispose();
            module.BackgroundLayer = null;
            module.Background = background;
            module.BackgroundRotation = StatModuleBackgroundRotation.Attach(background);
        }
        Image rootBackground = module.Source != null ? module.Source.GetComponent<Image>() : null;
        Sprite rootSprite = rootBackground != null ? rootBackground.sprite : null;
        string rootSpriteName = rootSprite != null ? rootSprite.name.ToLowerInvariant() : string.Empty;
        bool hasRootBackground = rootBackground != null && rootBackground != background &&
            (rootSpriteName.Contains("bkg") || rootSpriteName.Contains("background"));
        if (!hasRootBackground)
        {
            if (module.RootBackgroundRotation != null) module.RootBackgroundRotation.SetQuarterTurn(false);
            module.RootBackgroundRotation = null;
            module.RootBackgroundLayer?.Dispose();
            module.RootBackgroundLayer = null;
            return;
        }
        module.RootBackgroundRotation = StatModuleBackgroundRotation.Attach(rootBackground);
    }

    private static void SetBottomBackground(Module module, bool bottom)
    {
        if (module.BackgroundRotation != null) module.BackgroundRotation.SetQuarterTurn(bottom);
        if (module.RootBackgroundRotation != null) module.RootBackgroundRotation.SetQuarterTurn(bottom);
    }

    /// <summary>
    /// Hides the layers of modules not shown in original form. Otherwise it orders the source after
    /// the foreground chain and syncs the flag and root-background layers to the frame, creating
    /// them on first use.
    /// </summary>
    private void UpdateFlagLayers(Module module, ref Transform foreground)
    {
        RectTransform frame = ExtraSlotsWindowDock.BackgroundSurface(_window) ?? _background;
        if (!UsesOriginal(module))
        {
            module.BackgroundLayer?.Hide();
            module.RootBackgroundLayer?.Hide();
            return;
        }
        if (module.Source.parent == _window && foreground != null && foreground.parent == _window)
        {
            int sourceIndex = module.Source.GetSiblingIndex();
            int after = ExtraSlotsWindowDock.IndexAfter(sourceIndex, foreground.GetSiblingIndex());
            if (sourceIndex != after) module.Source.SetSiblingIndex(after);
            foreground = module.Source;
        }
        if (module.Background != null)
        {
            if (module.BackgroundLayer == null)
                module.BackgroundLayer = new StatModuleFlagLayers(module.Background, _window);
            module.BackgroundLayer.Sync(frame, module.Bottom);
        }
        if (module.RootBackgroundRotation != null)
        {
            if (module.RootBackgroundLayer == null)
                module.RootBackgroundLayer = new StatModuleFlagLayers(
                    module.RootBackgroundRotation.GetComponent<Image>(), _window);
            module.RootBackgroundLayer.Sync(frame, module.Bottom);
        }
    }

    /// <summary>
    /// Applies the bottom-rail icon and text offsets only while the module is shown in original
    /// form and docked at the bottom; otherwise both offsets get false.
    /// </summary>
    private void UpdateContentLayout(Module module)
    {
        bool bottom = UsesOriginal(module) && module.Bottom;
        Image icon = UniversalSideModuleFollower.FindIcon(module.Source);
        TMP_Text amount = UniversalSideModuleFollower.FindText(module.Source);
        module.IconOffset.Update(icon != null ? icon.rectTransform : null, bottom);
        module.TextOffset.Update(amount != null ? amount.rectTransform : null, bottom);
    }

    /// <summary>
    /// Tries three sources in turn: the combined extra-slots area (player window only), then the
    /// background Image bounds, then the background RectTransform bounds.
    /// </summary>
    private bool TryDockBackground(out Rect background)
    {
        if (!_storage && ExtraSlotsWindowDock.TryGetCombined(_window, out background)) return true;
        Image image = _background != null ? _background.GetComponent<Image>() : null;
        if (image != null && StatModuleDockLayout.TryImageBounds(image, _window, out background)) return true;
        return StatModuleDockLayout.TryBounds(_background, _window, out background);
    }

    /// <summary>
    /// Builds dock targets from the module's top and bottom geometry. The dock grid is re-read only
    /// when the frame or background changes, so several calls in one frame share one read.
    /// </summary>
    private bool CreateTargets(Module module, Rect background)
    {
        _targets.Clear();
        if (!StatModuleDockLayout.TryGeometry(module.Source, module.Background, _window, true, out StatDockGeometry top) ||
            !StatModuleDockLayout.TryGeometry(module.Source, module.Background, _window, false, out StatDockGeometry bottom)) return false;
        if (_dockFrame != Time.frameCount || _dockBackground != background)
        {
            _dockFrame = Time.frameCount;
            _dockBackground = background;
            if (_storage) _dockGrid.ReadStorage(_window, background);
            else _dockGrid.ReadPlayer(_window);
        }
        if (module.Background != null &&
            StatModuleDockLayout.TryImageBounds(module.Background, _window, out Rect sourceFlag, false))
        {
            // Moves the flag bounds back to where the flag sits at OriginalPosition, converted
            // from parent space into window space.
            Vector2 offset = module.OriginalPosition - module.Source.anchoredPosition;
            Vector3 movement = _window.InverseTransformVector(
                module.Parent.TransformVector(new Vector3(offset.x, offset.y, 0f)));
            // Coverage is never positive; it is negative when the original flag starts inside the
            // background's right edge. For example, flag xMin 380 and background xMax 400 give
            // -20, so AttachmentLeft rises by 20 and AttachmentTop falls by 20.
            float coverage = Mathf.Min(0f, sourceFlag.xMin + movement.x - background.xMax);
            bottom.AttachmentLeft -= coverage;
            top.AttachmentTop += coverage;
            // Picks the midpoint between adjacent grid rows that lies closest to the original
            // flag's height. For example, rows 0, 40 and 80 have midpoints 20 and 60. A flag at y
            // 55 picks 60, and CenterOffset.y rises by 5.
            if (_dockGrid.Rows.Count > 1)
            {
                float originalFlagY = sourceFlag.center.y + movement.y;
                float current = (_dockGrid.Rows[0] + _dockGrid.Rows[1]) * .5f;
                for (int row = 1; row + 1 < _dockGrid.Rows.Count; row++)
                {
                    float candidate = (_dockGrid.Rows[row] + _dockGrid.Rows[row + 1]) * .5f;
                    if (Mathf.Abs(candidate - originalFlagY) < Mathf.Abs(current - originalFlagY)) current = candidate;
                }
                bottom.CenterOffset.y -= originalFlagY - current;
            }
        }
        StatModuleDockLayout.CreateTargets(background, top, bottom, _dockGrid, _targets);
        return true;
    }

    /// <summary>
    /// Uses the flag image bounds when available, otherwise the module bounds.
    /// </summary>
    private bool TryFlagBounds(Module module, out Rect bounds)
    {
        if (module.Background != null &&
            StatModuleDockLayout.TryImageBounds(module.Background, _window, out bounds)) return true;
        return StatModuleDockLayout.TryModuleBounds(module.Source, _window, out bounds);
    }

    /// <summary>
    /// Center of the flag image, or of the source rect when the flag image cannot be measured, in
    /// window space.
    /// </summary>
    private Vector2 ModuleCenter(Module module)
    {
        if (module.Background != null &&
            StatModuleDockLayout.TryImageBounds(module.Background, _window, out Rect flag)) return flag.center;
        return _window.InverseTransformPoint(module.Source.TransformPoint(module.Source.rect.center));
    }

    /// <summary>
    /// The bottom rail always uses BottomFlagOverlap. A storage window whose parent has a
    /// controller borrows the parent's measured overlap, converted into this window's local units,
    /// so side flags of both windows line up.
    /// </summary>
    private float RailOverlap(Module module, Rect background, bool bottom = false)
    {
        if (bottom) return BottomFlagOverlap;
        RectTransform parent = _storage ? _window.parent as RectTransform : null;
        StatModuleDisplayController parentController = parent != null
            ? parent.GetComponent<StatModuleDisplayController>() : null;
        return parentController != null
            ? Mathf.Abs(_window.InverseTransformVector(parent.TransformVector(Vector3.right * parentController._referenceOverlap)).x)
            : _referenceOverlap;
    }

    /// <summary>
    /// Projects the flag rather than the module. The offset between the flag center and the module
    /// center is added before projecting and removed afterwards.
    /// </summary>
    private Vector2 ProjectToRail(Module module, Rect background, Vector2 wanted, bool bottom)
    {
        if (!TryFlagBounds(module, out Rect current)) return wanted;
        Vector2 delta = current.center - ModuleCenter(module);
        return FlagRailLayout.Project(background, current.size, RailOverlap(module, background, bottom), wanted + delta, bottom) - delta;
    }

    /// <summary>
    /// Maps a normalized anchor to a point on the rect. For example, (1, 0) gives the bottom-right
    /// corner.
    /// </summary>
    private static Vector2 Anchor(Rect background, Vector2 anchor)
    {
        return new Vector2(Mathf.Lerp(background.xMin, background.xMax, anchor.x),
            Mathf.Lerp(background.yMin, background.yMax, anchor.y));
    }

    /// <summary>
    /// Anchors to the corner in the module's quadrant and stores the offset from that corner. For
    /// example, with background x from 0 to 400, a center at x 390 picks anchor x 1 and offset x
    /// -10.
    /// </summary>
    private StatDockPosition FreePosition(Module module, Rect background, bool bottom)
    {
        Vector2 center = ModuleCenter(module);
        Vector2 anchor = new Vector2(center.x >= background.center.x ? 1f : 0f, center.y >= background.center.y ? 1f : 0f);
        return new StatDockPosition(center - Anchor(background, anchor), anchor, bottom);
    }

    /// <summary>
    /// Unlike MoveTo, this always records the applied position and sets Moved, even when no shift
    /// is needed, so Restore can later recognise the position.
    /// </summary>
    private void MoveRootTo(Module module, Vector2 center)
    {
        Vector2 difference = center - ModuleCenter(module);
        if (difference.sqrMagnitude > .0001f)
        {
            module.Source.position += _window.TransformVector(new Vector3(difference.x, difference.y, 0f));
        }
        module.AppliedPosition = module.Source.anchoredPosition;
        module.Moved = true;
    }

    /// <summary>
    /// First takes an outside move as the new original. A free dock then centers on its anchored
    /// offset; any other dock centers where the flag sits at OriginalPosition.
    /// </summary>
    private Rect DesiredBounds(Module module, Rect background, out Vector2 center)
    {
        Vector2 original = ModuleCenter(module);
        if (module.Moved && (module.Source.anchoredPosition - module.AppliedPosition).sqrMagnitude > .01f)
            module.OriginalPosition = module.Source.anchoredPosition;
        if (!module.Moved) module.OriginalPosition = module.Source.anchoredPosition;
        StatDockPosition dock = module.Dock.Value;
        if (dock.IsFree)
            center = Anchor(background, dock.FreeAnchor) + dock.FreeOffset;
        else
        {
            Vector2 movement = module.OriginalPosition - module.Source.anchoredPosition;
            center = original + (Vector2)_window.InverseTransformVector(module.Parent.TransformVector(movement));
        }
        // The default dock is not projected. In the player window it only shifts right by the
        // amount the combined extra-slots area extends past the player frame.
        if (dock == StatDockPosition.Default)
        {
            if (!_storage && ExtraSlotsWindowDock.TryGetCombined(_window, out Rect combined) &&
                StatModuleDockLayout.TryBounds(_background, _window, out Rect player))
                center.x += background.xMax - player.xMax;
        }
        else center = ProjectToRail(module, background, center, dock.IsFree && dock.FreeBottom);
        TryFlagBounds(module, out Rect bounds);
        bounds.position += center - original;
        return bounds;
    }

    /// <summary>
    /// Collects obstacles, then places each module in list order, adding every final flag to
    /// _placed so later modules avoid it.
    /// </summary>
    private void LayoutModules(Rect background)
    {
        CollectObstacles();
        _placed.Clear();
        _bottomModules.Clear();
        foreach (Module module in _modules)
        {
            RefreshBackground(module);
            if (!UsesOriginal(module))
            {
                Restore(module);
                SetBottomBackground(module, false);
                continue;
            }
            // A preset dock that is neither Default nor free is turned once into a free position
            // at the chosen target and saved. From then on it follows the free-dock path.
            if (module.Dock.Value != StatDockPosition.Default && !module.Dock.Value.IsFree)
            {
                if (!TryChoosePlacement(module, background, out Rect chosen, out StatDockPosition effective))
                {
                    Restore(module);
                    SetBottomBackground(module, false);
                    continue;
                }
                SetBottomBackground(module, StatDockPositionCodec.IsBottom(effective));
                MoveTo(module, chosen.center);
                module.Dock.Value = FreePosition(module, background, StatDockPositionCodec.IsBottom(effective));
                ModConfig.Save();
            }
            SetBottomBackground(module, module.Dock.Value.IsFree && module.Dock.Value.FreeBottom);
            Rect wanted = DesiredBounds(module, background, out Vector2 wantedCenter);
            bool found = ResolveFreeBounds(module, wanted, out Rect resolved);
            if (!found) resolved = wanted;
            // A Default module that fits where it wants to be stays exactly there and off the
            // bottom rail; any other module is projected onto the rail it resolved to.
            bool preferDefault = module.Dock.Value == StatDockPosition.Default && found && resolved == wanted;
            module.Bottom = !preferDefault && resolved.center.y < background.yMin;
            SetBottomBackground(module, module.Bottom);
            Vector2 center = preferDefault ? wantedCenter :
                ProjectToRail(module, background, wantedCenter + resolved.center - wanted.center, module.Bottom);
            MoveRootTo(module, center);
            if (TryFlagBounds(module, out Rect final))
            {
                _placed.Add(final);
                if (final.yMin < background.yMin) _bottomModules.Add(final);
            }
        }
        if (!_storage) InventoryUiBuilder.SetModuleFootprints(_window, _bottomModules);
    }

    /// <summary>
    /// Returns wanted if it is free. Otherwise it builds candidates: wanted, plus four clearance
    /// positions around each obstacle (padded by Separation) and each placed flag (padding -12,
    /// allowing the normal overlap). It projects each candidate onto the preferred rail, then onto
    /// the other, and picks the available result nearest to wanted.
    /// </summary>
    private bool ResolveFreeBounds(Module module, Rect wanted, out Rect chosen)
    {
        chosen = wanted;
        if (Available(module, wanted)) return true;
        if (!TryDockBackground(out Rect background)) return false;
        List<Rect> candidates = new List<Rect> { wanted };
        foreach (Rect obstacle in _obstacles) AddClearances(candidates, wanted, obstacle, StatModuleDockStyle.Separation);
        foreach (Rect placed in _placed) AddClearances(candidates, wanted, placed, -FlagBorderOverlap);
        bool prefersBottom = wanted.center.y < background.yMin;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            bool bottom = attempt == 0 ? prefersBottom : !prefersBottom;
            float overlap = RailOverlap(module, background, bottom);
            float bestDistance = float.PositiveInfinity;
            bool found = false;
            foreach (Rect candidate in candidates)
            {
                Vector2 projectedCenter = FlagRailLayout.Project(background, wanted.size, overlap, candidate.center, bottom);
                Rect projected = new Rect(projectedCenter - wanted.size * .5f, wanted.size);
                float distance = (projected.center - wanted.center).sqrMagnitude;
                if (distance >= bestDistance || !Available(module, projected)) continue;
                chosen = projected;
                bestDistance = distance;
                found = true;
            }
            if (found) return true;
        }
        return false;
    }

    /// <summary>
    /// Adds one candidate on each side of the obstacle. For example, width 30, obstacle xMin 100
    /// and padding 4 give a left candidate at x 66.
    /// </summary>
    private static void AddClearances(List<Rect> candidates, Rect wanted, Rect obstacle, float padding)
    {
        Rect result = wanted;
        result.x = obstacle.xMin - padding - wanted.width;
        candidates.Add(result);
        result = wanted; result.x = obstacle.xMax + padding; candidates.Add(result);
        result = wanted; result.y = obstacle.yMin - padding - wanted.height; candidates.Add(result);
        result = wanted; result.y = obstacle.yMax + padding; candidates.Add(result);
    }

    /// <summary>
    /// Uses the module's spot at OriginalPosition when the dock is Default and that spot is free.
    /// Otherwise it marks unavailable targets and picks the target closest to the wished dock and
    /// the current center, failing if none remain.
    /// </summary>
    private bool TryChoosePlacement(Module module, Rect background, out Rect chosen, out StatDockPosition effective)
    {
        chosen = default;
        effective = StatDockPosition.Default;
        if (!StatModuleDockLayout.TryModuleBounds(module.Source, _window, out Rect wanted, false) ||
            !CreateTargets(module, background)) return false;
        // If the source is still where this controller put it, wanted is moved back to the
        // module's original spot.
        if (module.Moved && (module.Source.anchoredPosition - module.AppliedPosition).sqrMagnitude <= .01f)
        {
            Vector2 movement = module.OriginalPosition - module.Source.anchoredPosition;
            wanted.position += (Vector2)_window.InverseTransformVector(module.Parent.TransformVector(new Vector3(movement.x, movement.y, 0f)));
        }
        chosen = wanted;
        StatDockPosition wishedPosition = module.Dock.Value;
        if (wishedPosition == StatDockPosition.Default && Available(module, wanted)) return true;
        for (int i = 0; i < _targets.Count; i++)
        {
            StatDockTarget target = _targets[i];
            target.Available = target.Available && Available(module, target.Module);
            _targets[i] = target;
        }
        int index = StatModuleDockLayout.Closest(_targets, wishedPosition, wanted.center);
        if (index < 0) return false;
        chosen = _targets[index].Module;
        effective = _targets[index].Position;
        return true;
    }

    /// <summary>
    /// Simulates a layout with the proposed toolbar bounds in place of the toolbar buttons, and
    /// fails if any fixed obstacle or any module cannot fit. It leaves _obstacles and _placed in
    /// the simulated state until the next CollectObstacles.
    /// </summary>
    internal bool CanPlaceToolbar(Rect bounds)
    {
        if (!(_opened && _prepared) || _dragged != null || !TryDockBackground(out Rect background)) return false;
        CollectObstacles(bounds);
        _placed.Clear();
        foreach (Rect obstacle in _fixedObstacles)
            if (StatModuleDockLayout.Intersects(bounds, obstacle, StatModuleDockStyle.Separation)) return false;
        foreach (Module module in _modules)
        {
            if (!UsesOriginal(module)) continue;
            Rect wanted = DesiredBounds(module, background, out _);
            if (!ResolveFreeBounds(module, wanted, out Rect resolved)) return false;
            _placed.Add(resolved);
        }
        return true;
    }

    /// <summary>
    /// Rejects targets off screen, and targets overlapping a placed flag by more than 12 units on
    /// both axes. For example, an overlap of 10 by 20 is allowed. Touching an obstacle within
    /// Separation also rejects, except where a side flag can dock against the joined equipment
    /// panel.
    /// </summary>
    private bool Available(Module module, Rect target)
    {
        if (!StatModuleDockLayout.OnScreen(target, _window, EventCamera)) return false;
        foreach (Rect placed in _placed)
            if (Mathf.Min(target.xMax, placed.xMax) - Mathf.Max(target.xMin, placed.xMin) > FlagBorderOverlap &&
                Mathf.Min(target.yMax, placed.yMax) - Mathf.Max(target.yMin, placed.yMin) > FlagBorderOverlap) return false;
        foreach (Rect obstacle in _obstacles)
            if (StatModuleDockLayout.Intersects(target, obstacle, StatModuleDockStyle.Separation))
            {
                if (_joinedEquipmentObstacle.HasValue && obstacle == _joinedEquipmentObstacle.Value &&
                    ExtraSlotsWindowDock.CanDockSideFlag(_window, target, RailOverlap(module, obstacle)))
                    continue;
                return false;
            }
        return true;
    }

    /// <summary>
    /// When toolbarOverride is given, that single rect stands in for all toolbar buttons. Reserved
    /// panels that are themselves adopted modules are skipped.
    /// </summary>
    private void CollectObstacles(Rect? toolbarOverride = null)
    {
        _obstacles.Clear();
        _fixedObstacles.Clear();
        _joinedEquipmentObstacle = null;
        _toolbarButtons.Clear();
        Transform toolbar = _window.Find(_storage ? "VIT_ContainerToolbar" : "VIT_PlayerSortToolbar");
        if (toolbarOverride.HasValue) _obstacles.Add(toolbarOverride.Value);
        else if (toolbar != null)
        {
            toolbar.GetComponentsInChildren(false, _toolbarButtons);
            foreach (Button button in _toolbarButtons)
                if (button.gameObject.activeInHierarchy && Visible(button.transform) &&
                    StatModuleDockLayout.TryBounds(button.transform as RectTransform, _window, out Rect bounds))
                    _obstacles.Add(bounds);
        }
        foreach (string name in new[] { "MoneyPanel", "ExtraSlotsEquipmentPanel", "VIT_TakeAll",
            "TakeAll", "StackAll", _storage ? "VIT_StorageBackgroundToggle" : "VIT_PlayerBackgroundToggle",
            _storage ? "VIT_StorageToolbarPlacementOptions" : "VIT_PlayerToolbarPlacementOptions" })
        {
            Transform reserved = _window.Find(name);
            if (reserved == null || !reserved.gameObject.activeInHierarchy || !Visible(reserved) ||
                _modules.Exists(module => module.Source == reserved)) continue;
            if (StatModuleDockLayout.TryBounds(reserved as RectTransform, _window, out Rect bounds))
            {
                _obstacles.Add(bounds);
                if (!_storage && name == "ExtraSlotsEquipmentPanel" &&
                    ExtraSlotsWindowDock.TryGetCombined(_window, out Rect _))
                    _joinedEquipmentObstacle = bounds;
                bool ownControl = reserved.GetComponent<PlayerToolbarPlacementQuickControl>() != null ||
                    reserved.GetComponent<PlayerBackgroundToggleControl>() != null;
                TakeAllButtonDock takeAll = reserved.GetComponent<TakeAllButtonDock>();
                // Panels that can themselves move out of the way (this mod's own controls and a
                // compact take-all button) are not fixed obstacles for toolbar placement.
                if (!ownControl && (takeAll == null || !takeAll.IsCompact)) _fixedObstacles.Add(bounds);
            }
        }
    }

    /// <summary>
    /// Invisible when the target or any ancestor has a CanvasGroup with alpha at or below 0.01.
    /// </summary>
    private static bool Visible(Transform target)
    {
        foreach (CanvasGroup group in target.GetComponentsInParent<CanvasGroup>(true))
            if (group.alpha <= .01f) return false;
        return true;
    }

    /// <summary>
    /// Shifts the source so its module bounds center on the target point, doing nothing for shifts
    /// under 0.01 units.
    /// </summary>
    private void MoveTo(Module module, Vector2 center)
    {
        if (!StatModuleDockLayout.TryModuleBounds(module.Source, _window, out Rect bounds)) return;
        Vector2 delta = center - bounds.center;
        if (delta.sqrMagnitude <= .0001f) return;
        module.Source.position += _window.TransformVector(new Vector3(delta.x, delta.y, 0f));
        module.AppliedPosition = module.Source.anchoredPosition;
        module.Moved = true;
    }

    /// <summary>
    /// Places the options control 7 screen pixels inside the background's left edge, 34 units above
    /// its bottom. When the side bar is extended, it uses the inside row center instead, or hides
    /// the control if there is no such row.
    /// </summary>
    private void PositionOptions(Rect background)
    {
        Transform optionsSource = _window.Find(_storage ? "VIT_StorageToolbarPlacementOptions" : "VIT_PlayerToolbarPlacementOptions");
        PlayerToolbarPlacementQuickControl options = optionsSource != null
            ? optionsSource.GetComponent<PlayerToolbarPlacementQuickControl>() : null;
        if (options == null) return;
        float bottom = background.yMin + 34f;
        if (UniversalSideModuleMirror.IsExtended(_storage) &&
            !UniversalSideModuleMirror.TryGetInsideRowCenter(_window, _storage, out bottom))
        {
            options.SetVisible(false);
            return;
        }
        options.SetLayout(background.xMin + ToolbarLayout.ScreenPixelsToLocalUnits(_window, 7f, false), bottom);
        options.SetVisible(true);
    }

    private void SetOptionsVisible(bool value)
    {
        Transform options = _window != null ? _window.Find(_storage ? "VIT_StorageToolbarPlacementOptions" :
            "VIT_PlayerToolbarPlacementOptions") : null;
        if (options != null) options.GetComponent<PlayerToolbarPlacementQuickControl>()?.SetVisible(value);
    }

    /// <summary>
    /// Null for overlay canvases, where screen points map without a camera.
    /// </summary>
    internal Camera EventCamera
    {
        get
        {
            Canvas canvas = _window != null ? _window.GetComponentInParent<Canvas>() : null;
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }
    }

    /// <summary>
    /// False when no modifier is configured or it is set to None, so dragging is then impossible.
    /// </summary>
    internal bool ModifierHeld => ModConfig.ModuleDragModifier != null &&
        ModConfig.ModuleDragModifier.Value != KeyCode.None && Input.GetKey(ModConfig.ModuleDragModifier.Value);

    /// <summary>
    /// A handle shows only for a visible original-form module while no toolbar drag is active. It
    /// shows either when no drag is active and the modifier is held, or when it belongs to the
    /// module being dragged.
    /// </summary>
    private void UpdateHandles()
    {
        foreach (Module module in _modules)
        {
            if (module.Handle == null) continue;
            Rect bounds = default;
            bool visible = UsesOriginal(module) && Visible(module.Source) &&
                StatModuleDockLayout.TryModuleBounds(module.Source, _window, out bounds, false);
            module.Handle.SetVisible(visible && !ToolbarDragController.IsDragging &&
                (_dragOwner == null && ModifierHeld || _dragged == module));
            if (visible) module.Handle.FollowSource();
        }
    }

    internal bool BeginDrag(Module module, Vector2 screen) => BeginModuleDrag(module, screen, false);

    internal bool BeginSourceDrag(Transform source, Vector2 screen)
    {
        Module module = _modules.Find(candidate => candidate.Source == source);
        return module != null && BeginDrag(module, screen);
    }

    /// <summary>
    /// A drag from the side bar is allowed only for a module in MirrorInside mode that the side bar
    /// has enabled.
    /// </summary>
    internal bool BeginMirrorDrag(Transform source, Vector2 screen)
    {
        Module module = _modules.Find(candidate => candidate.Source == source);
        return module != null && module.Mode.Value == StatDisplayMode.MirrorInside &&
            UniversalSideModuleMirror.IsModuleEnabled(source, _storage) &&
            BeginModuleDrag(module, screen, true);
    }

    /// <summary>
    /// Refuses unless the controller is open and prepared, no refresh is running, the modifier is
    /// held and the module can be dragged. It also needs no other module, toolbar or take-all drag,
    /// and no inventory item held on the cursor. It then snapshots the module for CancelDrag and
    /// starts the compact visual when a side bar exists.
    /// </summary>
    private bool BeginModuleDrag(Module module, Vector2 screen, bool fromMirror)
    {
        if (!(_opened && _prepared && !InventoryUiBuilder.IsRefreshing && ModifierHeld && CanDragSource(module) &&
            (fromMirror || UsesOriginal(module)) && _dragOwner == null && !ToolbarDragController.IsDragging) || TakeAllButtonDock.IsDragging) return false;
        InventoryGui inventory = InventoryGui.instance;
        if (inventory == null || DraggedItemField == null || DraggedItemField.GetValue(inventory) != null) return false;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_window, screen, EventCamera, out Vector2 pointer) ||
            !StatModuleDockLayout.TryModuleBounds(module.Source, _window, out _dragStartBounds)) return false;
        Transform sideBar = _window.Find("VIT_UniversalSideBar");
        _mirrorFollower = sideBar != null ? sideBar.GetComponent<UniversalSideModuleFollower>() : null;
        _dragged = module;
        _dragOwner = this;
        _dropInMirror = false;
        _dragStartPosition = module.Source.anchoredPosition;
        _dragStartAppliedPosition = module.AppliedPosition;
        _dragStartWasMoved = module.Moved;
        _dragStartBottom = module.Bottom;
        // A drag from the side bar uses no offset, so the module centers on the pointer.
        _dragOffset = fromMirror ? Vector2.zero : ModuleCenter(module) - pointer;
        _dragHasCompactVisual = _mirrorFollower != null && _mirrorFollower.BeginHeldModule(module.Source, pointer, fromMirror);
        // A side-bar drag has no original-form position to fall back to, so it fails without the
        // compact visual.
        if (fromMirror && !_dragHasCompactVisual)
        {
            CancelDrag();
            return false;
        }
        module.Handle.LiftSource();
        UpdateDrag(screen);
        return true;
    }

    /// <summary>
    /// While the compact visual shows, only the side-bar insertion marker updates. Otherwise the
    /// module follows the pointer, chooses the top or bottom rail for its flag and is projected
    /// onto that rail.
    /// </summary>
    internal void UpdateDrag(Vector2 screen)
    {
        if (_dragged == null) return;
        if (!(_prepared && !InventoryUiBuilder.IsRefreshing && CanDragSource(_dragged)) || _dragged.Handle == null)
        {
            CancelDrag();
            return;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_window, screen, EventCamera, out Vector2 pointer)) return;
        if (!TryDockBackground(out Rect background)) return;
        _dragShowsCompact = _dragHasCompactVisual && _mirrorFollower != null &&
            _mirrorFollower.UpdateHeldModule(_dragged.Source, pointer, background);
        Rect markerBounds = default;
        _dropInMirror = _dragShowsCompact && _mirrorFollower != null && _mirrorFollower.TryGetInsertion(
            _dragged.Source, pointer, out _mirrorInsertIndex, out markerBounds, out _dropInBridge, out _compactDropPosition);
        if (_dragShowsCompact)
        {
            if (_dropInMirror)
            {
                if (_mirrorMarker == null) _mirrorMarker = new MirrorDropMarker(_window);
                _mirrorMarker.Show(markerBounds);
            }
            else _mirrorMarker?.Hide();
            RefreshBottomFootprints();
            return;
        }
        _mirrorMarker?.Hide();
        _mirrorFollower?.ClearInsertionPreview(true);
        Vector2 wanted = pointer + _dragOffset;
        if (!TryFlagBounds(_dragged, out Rect current)) return;
        Vector2 flagOffset = current.center - ModuleCenter(_dragged);
        bool bottom = FlagRailLayout.ChooseBottom(background, current.size, RailOverlap(_dragged, background), wanted + flagOffset, _dragged.Bottom, BottomFlagOverlap);
        _dragged.Bottom = bottom;
        SetBottomBackground(_dragged, bottom);
        MoveRootTo(_dragged, ProjectToRail(_dragged, background, wanted, bottom));
        RefreshBottomFootprints();
    }

    /// <summary>
    /// Recomputes bottom footprints from current flag bounds so the player window can react during
    /// a drag; storage windows skip this.
    /// </summary>
    private void RefreshBottomFootprints()
    {
        if (_storage) return;
        _bottomModules.Clear();
        if (TryDockBackground(out Rect background))
            foreach (Module module in _modules)
                if (UsesOriginal(module) && TryFlagBounds(module, out Rect bounds) && bounds.yMin < background.yMin)
                    _bottomModules.Add(bounds);
        InventoryUiBuilder.SetModuleFootprints(_window, _bottomModules);
    }

    /// <summary>
    /// Runs UpdateDrag once more at the release point, which may cancel the drag, so _dragged is
    /// checked again afterwards.
    /// </summary>
    internal void EndDrag(Vector2 screen)
    {
        if (_dragged == null) return;
        if (!(_prepared && !InventoryUiBuilder.IsRefreshing) || !CanDragSource(_dragged))
        {
            CancelDrag();
            return;
        }
        UpdateDrag(screen);
        if (_dragged == null) return;
        Module module = _dragged;
        // Dropping on the side bar inserts the entry, stores the slot position in the bridge or
        // compact setting, and sets the mode to mirrored in one batch. The source then goes back
        // to its original spot.
        if (_dropInMirror)
        {
            ModConfig.BatchModuleSettings(() =>
            {
                StatModuleRegistry.Insert(module.Entry, _mirrorInsertIndex, _dropInBridge);
                ConfigEntry<float> slotPosition = _dropInBridge ? module.Entry.BridgePosition : module.Entry.CompactPosition;
                if (slotPosition != null) slotPosition.Value = _compactDropPosition;
                module.Mode.Value = StatDisplayMode.MirrorInside;
            });
            Restore(module);
            SetBottomBackground(module, false);
            FinishDrag(module);
            _mirrorFollower?.ForceModuleRefresh();
            RefreshBottomFootprints();
            return;
        }
        // Released over the compact area but not on an insertion point, so nothing is saved.
        if (_dragShowsCompact)
        {
            CancelDrag();
            return;
        }
        if (!TryDockBackground(out Rect background) || !TryFlagBounds(module, out Rect bounds))
        {
            CancelDrag();
            return;
        }
        // Rebuilds _placed from every other visible module and cancels if the drop spot collides
        // with them or with an obstacle.
        CollectObstacles();
        _placed.Clear();
        foreach (Module other in _modules)
        {
            if (other != module && UsesOriginal(other) && TryFlagBounds(other, out Rect placed)) _placed.Add(placed);
        }
        if (!Available(module, bounds))
        {
            CancelDrag();
            return;
        }
        // Saves the drop as a free position relative to the nearest background corner and switches
        // the module back to Original mode.
        StatDockPosition dockPosition = FreePosition(module, background, module.Bottom);
        ModConfig.BatchModuleSettings(() =>
        {
            module.Dock.Value = dockPosition;
            module.Mode.Value = StatDisplayMode.Original;
        });
        FinishDrag(module);
        _mirrorFollower?.ForceModuleRefresh();
        RefreshBottomFootprints();
    }

    /// <summary>
    /// Ends the side-bar preview and handle lift and releases ownership, without touching the
    /// module's position.
    /// </summary>
    private void FinishDrag(Module module)
    {
        _mirrorMarker?.Hide();
        _mirrorFollower?.ClearInsertionPreview(true);
        _mirrorFollower?.EndHeldModule(true);
        module.Handle?.RestoreSource();
        _dragged = null;
        _dropInMirror = false;
        _dragHasCompactVisual = _dragShowsCompact = false;
        if (_dragOwner == this) _dragOwner = null;
    }

    /// <summary>
    /// Puts the source back at its drag-start position only while it still sits under its original
    /// parent and passes SafeSource. The Moved, Applied and Bottom fields are restored either way.
    /// </summary>
    private void CancelDrag()
    {
        if (_dragged != null)
        {
            Module module = _dragged;
            if (module.Source != null && module.Source.parent == module.Parent && SafeSource(module.Source))
                module.Source.anchoredPosition = _dragStartPosition;
            module.AppliedPosition = _dragStartAppliedPosition;
            module.Moved = _dragStartWasMoved;
            module.Bottom = _dragStartBottom;
            SetBottomBackground(module, _dragStartBottom);
            FinishDrag(module);
        }
        _mirrorMarker?.Hide();
        _dragged = null;
        if (_dragOwner == this) _dragOwner = null;
        if (_opened && _window != null)
            RefreshBottomFootprints();
    }

    /// <summary>
    /// Besides closing, drops queued sibling restores, destroys the drop marker and shows every
    /// source this controller hid.
    /// </summary>
    private void OnDestroy()
    {
        Close();
        _siblingRestores.Clear();
        _mirrorMarker?.Destroy();
        _hidden.RestoreAll();
    }
}
