/*
 * Lets the player drag the player or storage toolbar to one of several dock positions around the
 * inventory window while a configured modifier key is held. Install attaches the controller to the
 * toolbar and creates a transparent surface over it, and ToolbarDragSurface forwards drag events
 * from that surface here. The static _active field lets only one controller drag at a time. While
 * dragging, the toolbar follows the pointer, dock targets are rebuilt from the followers on each
 * move, and the nearest target is outlined. On release the chosen side and placement are saved to
 * config, and every abort path restores the start position through CancelDrag.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// The order value makes LateUpdate run after scripts with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(1300)]
    internal sealed class ToolbarDragController : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// These private InventoryGui fields are read by reflection and may come back null, so each
        /// use checks them first.
        /// </summary>
        private static readonly FieldInfo DraggedItemField =
            AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo ContainerField =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        private readonly WindowDockGrid _snapGrid = new WindowDockGrid();
        private readonly System.Collections.Generic.List<ToolbarDockTarget> _targets =
            new System.Collections.Generic.List<ToolbarDockTarget>();
        private RectTransform _toolbar;
        private RectTransform _window;
        private RectTransform _surface;
        private CanvasGroup _surfaceVisibility;
        private PlayerToolbarFollower _playerFollower;
        private StorageToolbarFollower _storageFollower;
        private bool _storage;
        /// <summary>
        /// The toolbar's local position at drag start, written back by CancelDrag.
        /// </summary>
        private Vector3 _startPosition;
        /// <summary>
        /// The offset from the pointer to the toolbar centre at grab time, so the toolbar does not
        /// jump under the cursor.
        /// </summary>
        private Vector2 _grabOffset;
        /// <summary>
        /// The open container at drag start; if the container changes, a storage drag is cancelled.
        /// </summary>
        private int _containerId;
        private ToolbarTargetCorners _corners;
        private Vector2 _snapStep;
        /// <summary>
        /// Static, so the controllers on both toolbars share a single active drag.
        /// </summary>
        private static ToolbarDragController _active;
        internal static bool IsDragging => _active != null;

        internal static bool IsDraggingToolbar(RectTransform toolbar)
        {
            return _active != null && _active._toolbar == toolbar;
        }

        internal static bool IsDraggingWindow(RectTransform window)
        {
            return _active != null && _active._window == window;
        }

        /// <summary>
        /// Finds the toolbar child by name and returns without changes when it is missing or
        /// already has a controller, so repeated calls add no second controller.
        /// </summary>
        internal static void Install(Transform window, bool storage)
        {
            Transform toolbar = window != null
                ? window.Find(storage ? "VIT_ContainerToolbar" : "VIT_PlayerSortToolbar")
                : null;
            if (toolbar == null) return;
            ToolbarDragController controller =
                toolbar.GetComponent<ToolbarDragController>();
            if (controller != null) return;
            controller = toolbar.gameObject.AddComponent<ToolbarDragController>();
            controller._toolbar = toolbar as RectTransform;
            controller._window = window as RectTransform;
            controller._storage = storage;
            controller._playerFollower =
                toolbar.GetComponent<PlayerToolbarFollower>();
            controller._storageFollower =
                toolbar.GetComponent<StorageToolbarFollower>();
            controller.CreateSurface();
        }

        /// <summary>
        /// Returns null for overlay canvases, which is the camera that RectTransformUtility expects
        /// for screen-space overlay.
        /// </summary>
        private Camera EventCamera
        {
            get
            {
                Canvas canvas = _window != null
                    ? _window.GetComponentInParent<Canvas>() : null;
                return canvas != null
                    && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
            }
        }

        /// <summary>
        /// False when the config entry is absent or set to None.
        /// </summary>
        private static bool ModifierHeld =>
            ModConfig.ModuleDragModifier != null
            && ModConfig.ModuleDragModifier.Value != KeyCode.None
            && Input.GetKey(ModConfig.ModuleDragModifier.Value);

        private bool WindowOpen
        {
            get
            {
                return _toolbar != null
                    && _window != null
                    && _toolbar.gameObject.activeInHierarchy
                    && _window.gameObject.activeInHierarchy
                    && UniversalSideModuleMirror.IsInventoryOpen
                    && !InventoryUiBuilder.IsRefreshing
                    && (!_storage
                        || UniversalSideModuleMirror.IsStorageWindowOpen());
            }
        }

        private static int CurrentContainerId()
        {
            InventoryGui gui = InventoryGui.instance;
            Container container = gui != null && ContainerField != null
                ? ContainerField.GetValue(gui) as Container : null;
            // Returns 0 when the field is not found or no container is open.
            return container != null ? container.GetInstanceID() : 0;
        }

        /// <summary>
        /// The surface is parented to the window, not to the toolbar. It starts hidden and does not
        /// block raycasts, but its image is a raycast target, so once the group is shown it catches
        /// the pointer across the whole toolbar rectangle.
        /// </summary>
        private void CreateSurface()
        {
            GameObject surfaceObject = new GameObject(
                "VIT_ToolbarDragSurface",
                typeof(RectTransform),
                typeof(Image),
                typeof(CanvasGroup));
            surfaceObject.transform.SetParent(_window, false);
            _surface = surfaceObject.GetComponent<RectTransform>();
            _surfaceVisibility = surfaceObject.GetComponent<CanvasGroup>();
            _surfaceVisibility.alpha = ToolbarDockTargets.SurfaceAlpha;
            _surfaceVisibility.blocksRaycasts = false;
            _surfaceVisibility.interactable = false;
            Image image = surfaceObject.GetComponent<Image>();
            image.color = new Color(1f, 1f, 1f, ToolbarDockTargets.SurfaceAlpha);
            image.raycastTarget = true;
            ToolbarDragSurface proxy = surfaceObject.AddComponent<ToolbarDragSurface>();
            proxy.Owner = this;
        }

        private void LateUpdate()
        {
            // Checked every frame: a closed window, a changed container, Escape or a released left
            // button cancels the active drag without docking.
            if (_active == this)
            {
                if (!WindowOpen || (_storage && CurrentContainerId() != _containerId)
                    || Input.GetKeyDown(KeyCode.Escape) || !Input.GetMouseButton(0))
                    CancelDrag();
                else
                    UpdateDrag(Input.mousePosition);
            }

            if (_surface == null || _surfaceVisibility == null) return;
            // The surface is shown during this controller's own drag, or when the modifier is held
            // and no toolbar or module drag is running.
            bool otherDragActive = _active != null
                || StatModuleDisplayController.IsDragging;
            bool show = WindowOpen && (_active == this
                || (!otherDragActive && ModifierHeld));
            _surfaceVisibility.alpha = show
                ? 1f : 0f;
            _surfaceVisibility.blocksRaycasts = show;
            _surfaceVisibility.interactable = show;

            // Cover the toolbar with the drag surface while it is shown.
            if (show && StatModuleDockLayout.TryBounds(_toolbar, _window,
                    out Rect toolbarBounds))
            {
                // The surface is moved onto the toolbar and made the last sibling so it draws, and
                // receives raycasts, above the window's other children.
                Place(_surface, toolbarBounds, false);
                _surface.SetAsLastSibling();
            }
        }

        public void OnBeginDrag(PointerEventData data)
        {
            // A drag starts only with the left button, the modifier held, the window open, and no
            // other drag active.
            if (data.button != PointerEventData.InputButton.Left || !ModifierHeld
                || !WindowOpen || _active != null
                || StatModuleDisplayController.IsDragging
                || TakeAllButtonDock.IsDragging)
                return;
            // Ignore toolbar drags while an inventory item is being dragged.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || DraggedItemField == null
                || DraggedItemField.GetValue(gui) != null)
                return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _window, data.position, EventCamera, out Vector2 pointer)
                || !StatModuleDockLayout.TryBounds(
                    _toolbar, _window, out Rect bounds))
                return;
            _startPosition = _toolbar.localPosition;
            // For example, with the toolbar centre at (100,50) and the pointer at (90,40) the
            // offset is (10,10), so a later pointer at (200,40) puts the centre at (210,50).
            _grabOffset = bounds.center - pointer;
            _containerId = CurrentContainerId();
            _active = this;
            // Applied at once so the toolbar and target corners respond on the first frame.
            UpdateDrag(data.position);
        }

        public void OnDrag(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left)
                UpdateDrag(data.position);
        }

        public void OnEndDrag(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || _active != this)
                return;
            if (!WindowOpen || (_storage && CurrentContainerId() != _containerId))
            {
                CancelDrag();
                return;
            }
            RefreshTargets();
            // The pointer is converted from the release position; if conversion fails no target is
            // chosen.
            int target = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _window, data.position, EventCamera, out Vector2 pointer)
                ? ToolbarDockTargets.Pick(_targets, pointer, _snapStep)
                : -1;
            ToolbarDockTarget selected = target >= 0
                ? _targets[target] : new ToolbarDockTarget();
            bool accepted = target >= 0 && selected.Available;
            // The toolbar goes back to its start position before the new dock is saved, including
            // when no target was accepted.
            CancelDrag();
            if (accepted)
                ModConfig.SetToolbarDock(_storage, selected.Side,
                    selected.Placement);
        }

        private void UpdateDrag(Vector2 screen)
        {
            if (_active != this) return;
            if (!WindowOpen || (_storage && CurrentContainerId() != _containerId))
            {
                CancelDrag();
                return;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _window, screen, EventCamera, out Vector2 pointer)
                || !StatModuleDockLayout.TryBounds(
                    _toolbar, _window, out Rect bounds))
                return;
            // Moves the toolbar by the gap between its current centre and pointer plus grab
            // offset.
            Vector2 delta = pointer + _grabOffset - bounds.center;
            _toolbar.localPosition += new Vector3(delta.x, delta.y, 0f);
            RefreshTargets();
            ShowTargets(pointer);
        }

        private void RefreshTargets()
        {
            _targets.Clear();
            // Storage windows use the standard step and the player window reads its grid; without
            // a step no targets are listed.
            if (_storage)
            {
                if (!WindowDockGrid.TryGetStandardStep(_window, out _snapStep))
                    return;
            }
            else
            {
                if (!_snapGrid.ReadPlayer(_window)) return;
                _snapStep = _snapGrid.Step;
            }
            if (!TryGetSizes(out Vector2 horizontal, out Vector2 vertical)) return;
            ToolbarPlacement axisPlacement = (_storage
                ? ModConfig.StorageToolbarPlacement
                : ModConfig.PlayerToolbarPlacement).Value;
            foreach (ToolbarSide side in Enum.GetValues(typeof(ToolbarSide)))
            {
                bool verticalSide = ToolbarLayout.IsVertical(side);
                // Vertical sides get one target at the configured axis placement, and horizontal
                // sides get three, one for each placement value 0 to 2.
                int placementCount = verticalSide ? 1 : 3;
                for (int p = 0; p < placementCount; p++)
                {
                    ToolbarPlacement placement = verticalSide
                        ? axisPlacement : (ToolbarPlacement)p;
                    Rect bounds = default;
                    bool found = _storage
                        ? _storageFollower != null
                            && _storageFollower.TryGetDockBounds(
                                side,
                                placement,
                                verticalSide ? vertical : horizontal,
                                out bounds)
                        : _playerFollower != null
                            && _playerFollower.TryGetDockBounds(
                                side,
                                placement,
                                verticalSide ? vertical : horizontal,
                                out bounds);
                    if (!found) continue;
                    var moduleDock = _window.GetComponent<StatModuleDisplayController>();
                    // A target is listed even when unavailable, but Pick skips it unless it stays
                    // reachable on screen and the window's module controller accepts the bounds.
                    bool available = ToolbarDockTargets.IsReachable(
                            bounds, _window, EventCamera, verticalSide)
                        && moduleDock != null
                        && moduleDock.CanPlaceToolbar(bounds);
                    _targets.Add(new ToolbarDockTarget
                    {
                        Side = side,
                        Placement = placement,
                        Bounds = bounds,
                        Available = available
                    });
                }
            }
        }

        /// <summary>
        /// Measures the active buttons for both layouts. For buttons of 30x20 and 40x20 with
        /// spacing 4, the horizontal size is (74,20) and the vertical size is (40,44).
        /// </summary>
        private bool TryGetSizes(out Vector2 horizontal, out Vector2 vertical)
        {
            float horizontalWidth = 0f;
            float horizontalHeight = 0f;
            float verticalWidth = 0f;
            float verticalHeight = 0f;
            int buttonCount = 0;
            foreach (Transform child in _toolbar)
            {
                Button button = child.GetComponent<Button>();
                if (button == null || !child.gameObject.activeInHierarchy) continue;
                RectTransform rect = child as RectTransform;
                LayoutElement layout = child.GetComponent<LayoutElement>();
                // A positive preferred size from a LayoutElement takes priority over the rect's
                // current size.
                float width = layout != null && layout.preferredWidth > 0f
                    ? layout.preferredWidth : rect.rect.width;
                float height = layout != null && layout.preferredHeight > 0f
                    ? layout.preferredHeight : rect.rect.height;
                horizontalWidth += width;
                verticalHeight += height;
                verticalWidth = Mathf.Max(verticalWidth, width);
                horizontalHeight = Mathf.Max(horizontalHeight, height);
                buttonCount++;
            }
            float spacing = (_storage
                ? ModConfig.ContainerToolbarSpacing
                : ModConfig.PlayerToolbarSpacing).Value;
            float totalSpacing = spacing * Mathf.Max(0, buttonCount - 1);
            horizontal = new Vector2(
                horizontalWidth + totalSpacing, horizontalHeight);
            vertical = new Vector2(
                verticalWidth, verticalHeight + totalSpacing);
            // Fails when there are no active buttons or the measured sizes are zero.
            return buttonCount > 0 && verticalWidth > 0f && horizontalHeight > 0f;
        }

        private void ShowTargets(Vector2 pointer)
        {
            int target = ToolbarDockTargets.Pick(_targets, pointer, _snapStep);
            if (target < 0)
                _corners?.Hide();
            else
            {
                // The corner markers are created the first time a target is shown and reused
                // afterwards.
                if (_corners == null)
                    _corners = new ToolbarTargetCorners(
                        _window, "VIT_ToolbarTargetCorners");
                _corners.Show(ToolbarDockTargets.VisibleBounds(
                    _targets[target].Bounds,
                    _window,
                    EventCamera));
            }
        }

        private static void Place(RectTransform rect, Rect bounds, bool flip)
        {
            // Centred anchors and pivot make localPosition the rectangle's centre.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = bounds.size;
            rect.localScale = new Vector3(flip ? -1f : 1f, 1f, 1f);
            rect.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0f);
        }

        private void CancelDrag()
        {
            // Does nothing unless this controller owns the drag, so OnDisable and OnDestroy can
            // call it at any time.
            if (_active != this) return;
            if (_toolbar != null) _toolbar.localPosition = _startPosition;
            _corners?.Hide();
            _active = null;
        }

        private void OnDisable()
        {
            CancelDrag();
            if (_surfaceVisibility != null)
            {
                _surfaceVisibility.alpha = 0f;
                _surfaceVisibility.blocksRaycasts = false;
                _surfaceVisibility.interactable = false;
            }
        }

        private void OnDestroy()
        {
            CancelDrag();
            // The surface hangs under the window rather than the toolbar, so it must be destroyed
            // explicitly.
            if (_surface != null) Destroy(_surface.gameObject);
            _corners?.Destroy();
        }
    }
}
