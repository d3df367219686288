/*
 * Lets the user move a storage window's "VIT_TakeAll" button between its original outside spot and
 * a compact slot inside the extended side bar by dragging it with a modifier key held. Install
 * records the original layout, and ApplyCompact or RestoreOutside switch the button between that
 * layout and given inside bounds. The drag handlers lock the button to its outside centre X,
 * follow the pointer vertically, and show a drop marker wherever the side-bar follower reports an
 * insertion point. On release the TakeAllInside setting is written. A static _active field allows
 * only one such drag at a time, and LateUpdate cancels it when the window or container changes,
 * Escape is pressed or the mouse is released.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VanillaInventoryPlus {
#pragma warning disable CS0618
    /// <summary>
    /// LateUpdate runs after components with a lower execution order value.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    internal sealed class TakeAllButtonDock : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
        /// <summary>
        /// Private InventoryGui fields read by reflection; either may be null if not found, and the
        /// uses below guard against that.
        /// </summary>
        private static readonly FieldInfo ContainerField = HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo DraggedItemField = HarmonyLib.AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        private RectTransform _rect, _window;
        /// <summary>
        /// Snapshot of the outside layout taken in Install and restored by RestoreOutside.
        /// </summary>
        private Vector2 _anchorMin, _anchorMax, _pivot, _outsidePosition, _size;
        private Vector3 _dragStart;
        private float _grabOffsetY;
        /// <summary>
        /// Instance ID of the open container when the drag began; 0 means no container.
        /// </summary>
        private int _containerId;
        private MirrorDropMarker _marker;
        /// <summary>
        /// _suppressClick is reset on each left press to whether the modifier is held, and is
        /// forced true once a drag starts.
        /// </summary>
        private bool _compact, _suppressClick;
        private static TakeAllButtonDock _active;

        internal static bool IsDragging => _active != null;
        internal static bool ModifierHeld => ModConfig.ModuleDragModifier != null
            && ModConfig.ModuleDragModifier.Value != KeyCode.None
            && Input.GetKey(ModConfig.ModuleDragModifier.Value);
        internal bool WantsInside => ModConfig.TakeAllInside?.Value ?? false;
        internal bool IsCompact => _compact;
        internal bool SuppressClick => _suppressClick;
        /// <summary>
        /// Centre X of the outside layout in window-local units, derived from the anchors, pivot
        /// and anchored position. Example: window xMin -200, width 400, anchors 1, pivot 0,
        /// anchored x 10 and width 80 give -200+400+10+40 = 250.
        /// </summary>
        private float OutsideCenterX => _window.rect.xMin + _window.rect.width * Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x)
            + _outsidePosition.x + (0.5f - _pivot.x) * _size.x;

        /// <summary>
        /// Does nothing for a null window, a missing button or a dock already installed. Whatever
        /// layout the button has at this moment becomes the outside layout restored later.
        /// </summary>
        internal static void Install(Transform window) {
            Transform button = window != null ? window.Find("VIT_TakeAll") : null;
            if (button == null || button.GetComponent<TakeAllButtonDock>() != null) return;
            TakeAllButtonDock dock = button.gameObject.AddComponent<TakeAllButtonDock>();
            dock._rect = button as RectTransform;
            dock._window = window as RectTransform;
            dock._anchorMin = dock._rect.anchorMin;
            dock._anchorMax = dock._rect.anchorMax;
            dock._pivot = dock._rect.pivot;
            dock._outsidePosition = dock._rect.anchoredPosition;
            dock._size = dock._rect.rect.size;
        }

        private UniversalSideModuleFollower Follower => _window != null
            ? _window.Find("VIT_UniversalSideBar")?.GetComponent<UniversalSideModuleFollower>() : null;
        private Camera EventCamera {
            get {
                Canvas canvas = _window != null ? _window.GetComponentInParent<Canvas>() : null;
                // Screen-space overlay canvases convert screen points with a null camera.
                return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            }
        }
        private bool WindowOpen => _rect != null && _window != null && isActiveAndEnabled
            && UniversalSideModuleMirror.IsInventoryOpen && UniversalSideModuleMirror.IsStorageWindowOpen()
            && !InventoryUiBuilder.IsRefreshing;

        private static int ContainerId() {
            InventoryGui instance = InventoryGui.instance;
            Container container = instance != null ? ContainerField?.GetValue(instance) as Container : null;
            return container != null ? container.GetInstanceID() : 0;
        }

        /// <summary>
        /// Ignored while this button is being dragged. Passing a zero-size rect, as LateUpdate
        /// does, always falls back to the outside layout. In compact mode a centred pivot makes
        /// localPosition equal the bounds centre.
        /// </summary>
        internal void ApplyCompact(Rect bounds) {
            if (_active == this || _rect == null) return;
            _compact = WantsInside && UniversalSideModuleMirror.IsExtended(true) && bounds.width > 0f && bounds.height > 0f;
            if (_compact) {
                _rect.anchorMin = _rect.anchorMax = _rect.pivot = new Vector2(0.5f, 0.5f);
                _rect.sizeDelta = bounds.size;
                _rect.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0f);
            } else RestoreOutside();
        }

        private void RestoreOutside() {
            if (_rect == null) return;
            _rect.anchorMin = _anchorMin;
            _rect.anchorMax = _anchorMax;
            _rect.pivot = _pivot;
            _rect.anchoredPosition = _outsidePosition;
            _rect.sizeDelta = _size;
            _compact = false;
        }

        internal bool TryGetInsideBounds(out Rect bounds) {
            bounds = default;
            RectTransform background = InventoryUiBuilder.FindStorageBackground(_window);
            if (!UniversalSideModuleMirror.IsExtended(true) || background == null
                || !StatModuleDockLayout.TryBounds(background, _window, out Rect content)) return false;
            // 6 local units plus 7 screen pixels converted to local units.
            float padding = 6f + ToolbarLayout.ScreenPixelsToLocalUnits(_window, 7f);
            return TryGetFixedInsideBounds(content, _size, OutsideCenterX, padding, out bounds);
        }

        /// <summary>
        /// Places the button at its outside centre X, vertically in the storage footer and one unit
        /// higher. It fails for NaN, infinite or non-positive widths. Example: centre X 250, size
        /// 80x30 and footer centre Y 100 give x 210..290 and y 86..116, accepted only if that fits
        /// the background horizontally and the background top is at least 116.
        /// </summary>
        internal static bool TryGetFixedInsideBounds(Rect background, Vector2 size, float outsideCenterX, float padding, out Rect bounds) {
            bounds = default;
            if (float.IsNaN(outsideCenterX) || float.IsInfinity(outsideCenterX) || float.IsNaN(size.x) || float.IsInfinity(size.x)
                || size.x <= 0f || !ToolbarLayout.TryGetStorageFooterCenterY(
                    background.yMin, background.yMax, size.y, padding, out float centerY)) return false;
            bounds = new Rect(outsideCenterX - size.x * .5f, centerY - size.y * .5f + 1f, size.x, size.y);
            return bounds.xMin >= background.xMin && bounds.xMax <= background.xMax && bounds.yMax <= background.yMax;
        }

        public void OnPointerDown(PointerEventData data) {
            if (data.button == PointerEventData.InputButton.Left) _suppressClick = ModifierHeld;
        }

        public void OnBeginDrag(PointerEventData data) {
            // A drag needs the left button, an open storage window and the modifier, and no other
            // dock, stat module or toolbar drag may be active.
            if (data.button != PointerEventData.InputButton.Left || !WindowOpen || !ModifierHeld || IsDragging
                || StatModuleDisplayController.IsDragging || ToolbarDragController.IsDragging) return;
            InventoryGui instance = InventoryGui.instance;
            // A drag is refused while an inventory item is being dragged.
            if (instance == null || DraggedItemField == null || DraggedItemField.GetValue(instance) != null
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_window, data.position, EventCamera, out Vector2 pointer)
                || !StatModuleDockLayout.TryBounds(_rect, _window, out Rect bounds)) return;
            _dragStart = _rect.localPosition;
            // Keeps the button centre at the same vertical offset from the pointer as at the grab.
            _grabOffsetY = bounds.center.y - pointer.y;
            _containerId = ContainerId();
            _suppressClick = true;
            _active = this;
            // Positions the button and marker at once, without waiting for the first OnDrag.
            UpdateDrag(data.position);
        }

        public void OnDrag(PointerEventData data) {
            if (_active == this) UpdateDrag(data.position);
        }

        public void OnEndDrag(PointerEventData data) {
            if (_active != this || data.button != PointerEventData.InputButton.Left) return;
            // If the window closed or a different container is open, the drop is discarded.
            if (!WindowOpen || ContainerId() != _containerId
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_window, data.position, EventCamera, out Vector2 pointer)) { CancelDrag(); return; }
            UniversalSideModuleFollower follower = Follower;
            bool inside = follower != null && follower.TryGetTakeAllInsertion(
                new Vector2(OutsideCenterX, pointer.y + _grabOffsetY), out _);
            RectTransform background = InventoryUiBuilder.FindStorageBackground(_window);
            // Releasing below the storage content chooses the outside layout.
            bool belowStorage = background != null && StatModuleDockLayout.TryBounds(background, _window, out Rect content)
                && pointer.y < content.yMin;
            // The button always returns to its drag start position. A drop that is neither inside
            // nor below storage leaves the setting unchanged.
            CancelDrag();
            if (!inside && !belowStorage) return;
            ModConfig.BatchModuleSettings(() => { if (ModConfig.TakeAllInside != null) ModConfig.TakeAllInside.Value = inside; });
            follower?.ForceModuleRefresh();
        }

        private void UpdateDrag(Vector2 screen) {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_window, screen, EventCamera, out Vector2 pointer)
                || !StatModuleDockLayout.TryBounds(_rect, _window, out Rect bounds)) return;
            // X stays locked to the outside centre and Y follows the pointer. Example: pointer Y
            // 40, offset -5 and current centre Y 50 give a move of -15.
            Vector2 delta = new Vector2(OutsideCenterX - bounds.center.x, pointer.y + _grabOffsetY - bounds.center.y);
            _rect.localPosition += new Vector3(delta.x, delta.y, 0f);
            UniversalSideModuleFollower follower = Follower;
            if (follower != null && follower.TryGetTakeAllInsertion(new Vector2(OutsideCenterX, pointer.y + _grabOffsetY), out Rect highlight)) {
                // The marker is created on first use and reused afterwards.
                if (_marker == null) _marker = new MirrorDropMarker(_window);
                _marker.Show(highlight);
            } else _marker?.Hide();
        }

        private void LateUpdate() {
            if (_active == this) {
                // LateUpdate also ends drags whose release never reached OnEndDrag, such as when
                // the mouse is released or Escape is pressed.
                if (!WindowOpen || ContainerId() != _containerId || Input.GetKeyDown(KeyCode.Escape) || !Input.GetMouseButton(0)) CancelDrag();
                else UpdateDrag(Input.mousePosition);
                return;
            }
            // When not dragging, the button falls back outside if inside placement is unwanted,
            // the bar is not extended or there is no follower. Otherwise the current layout is
            // kept.
            if (!WantsInside || !UniversalSideModuleMirror.IsExtended(true)) { ApplyCompact(default); return; }
            if (Follower == null) ApplyCompact(default);
        }

        private void CancelDrag() {
            // The position is restored and the global drag released only if this dock owns the
            // drag; the marker is hidden in every case.
            if (_active == this) { _rect.localPosition = _dragStart; _active = null; }
            _marker?.Hide();
        }
        /// <summary>
        /// Disabling also drops compact mode so the button reappears in its outside layout.
        /// </summary>
        private void OnDisable() { CancelDrag(); RestoreOutside(); }
        private void OnDestroy() { CancelDrag(); _marker?.Destroy(); }
    }
#pragma warning restore CS0618
}
