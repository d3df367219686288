/*
 * Measures the visible area of stat-module UI in a window's local space, lays out dock slots along
 * the bottom and right edges of a window background, and picks a slot for a dragged module.
 * StatModuleDockLayout measures graphics and builds the StatDockTarget lists. StatModuleDragHandle
 * sits as an invisible box over each module and passes left-button drag events to its
 * StatModuleDisplayController. StatModuleFlagLayers copies a module's flag image into the window
 * as a backdrop and blanks the original through StatModuleBackgroundMask. The layout helpers share
 * static Corners and Graphics buffers that each call overwrites.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace VanillaInventoryPlus {
    /// <summary>
    /// Every Rect these helpers take or return is in the local coordinates of the `space` transform
    /// passed in.
    /// </summary>
    internal static class StatModuleDockLayout {
        /// <summary>
        /// Builds the union of the boxes of every enabled, non-transparent Graphic on the active
        /// hierarchy, the source included. Images are measured by their sprite and other graphics
        /// by their rect. A non-null backgroundQuarterTurn replaces each image's own rotation flag.
        /// </summary>
        internal static bool TryModuleBounds(RectTransform source, RectTransform space, out Rect bounds, bool? backgroundQuarterTurn = null) {
            bounds = default;
            if (source == null || space == null) return false;
            bool found = false;
            Graphics.Clear();
            source.GetComponentsInChildren(false, Graphics);
            foreach (Graphic graphic in Graphics) {
                if (!graphic.enabled || graphic.color.a <= 0f) continue;
                TMP_Text text = graphic as TMP_Text;
                // Blank TMP labels still own a rect, so they are skipped to keep empty text boxes
                // out of the union.
                if (text != null && string.IsNullOrWhiteSpace(text.text)) continue;
                Rect graphicBounds;
                bool measured = graphic is Image image
                    ? TryImageBounds(image, space, out graphicBounds, backgroundQuarterTurn)
                    : TryBounds(graphic.rectTransform, space, out graphicBounds);
                if (!measured) continue;
                // The first measured graphic seeds the box and later ones widen it; (0,0,10,10)
                // joined with Rect(5,-2,20,4) gives min (0,-2) and max (25,10).
                bounds = found
                    ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, graphicBounds.xMin), Mathf.Min(bounds.yMin, graphicBounds.yMin), Mathf.Max(bounds.xMax, graphicBounds.xMax), Mathf.Max(bounds.yMax, graphicBounds.yMax))
                    : graphicBounds;
                found = true;
            }
            // If no child graphic could be measured, the source's own rect is the fallback.
            return found || TryBounds(source, space, out bounds);
        }

        /// <summary>
        /// Finds the area the image actually draws: it trims the sprite's transparent padding,
        /// applies preserveAspect and an optional quarter turn, then returns the axis-aligned box
        /// of the four corners in `space`.
        /// </summary>
        internal static bool TryImageBounds(Image image, RectTransform space, out Rect bounds, bool? backgroundQuarterTurn = null) {
            bounds = default;
            if (image == null || space == null) return false;
            RectTransform rectTransform = image.rectTransform;
            // This rect is in the image's own local units, before any trimming.
            Rect rect = image.GetPixelAdjustedRect();
            Sprite sprite = image.overrideSprite != null ? image.overrideSprite : image.sprite;
            if (sprite != null) {
                Vector4 padding = DataUtility.GetPadding(sprite);
                // For sliced or tiled images, the padding in sprite pixels is turned into local
                // units. With 4 px of padding and pixelsPerUnit times the multiplier equal to 2,
                // each side loses 2 units. The 0.001 floor stops division by zero.
                if ((image.type == Image.Type.Sliced || image.type == Image.Type.Tiled) && sprite.border.sqrMagnitude > 0f) {
                    padding /= Mathf.Max(0.001f, image.pixelsPerUnit * image.pixelsPerUnitMultiplier);
                    rect = Rect.MinMaxRect(rect.xMin + padding.x, rect.yMin + padding.y, rect.xMax - padding.z, rect.yMax - padding.w);
                } else {
                    // preserveAspect shrinks one axis to the sprite's aspect and moves it by the
                    // pivot. A 200x100 rect with a 100x100 sprite becomes 100 wide, and with pivot
                    // x 0.5 it is shifted right by 50.
                    if (image.preserveAspect && sprite.rect.width > 0f && sprite.rect.height > 0f && rect.width > 0f && rect.height > 0f) {
                        float spriteAspect = sprite.rect.width / sprite.rect.height;
                        if (spriteAspect > rect.width / rect.height) {
                            float fitted = rect.width / spriteAspect;
                            rect.y += (rect.height - fitted) * rectTransform.pivot.y;
                            rect.height = fitted;
                        } else {
                            float fitted = rect.height * spriteAspect;
                            rect.x += (rect.width - fitted) * rectTransform.pivot.x;
                            rect.width = fitted;
                        }
                    }
                    // Padding is scaled in proportion to the stretched rect. A 50-unit-wide rect,
                    // a 100 px sprite and 10 px of left padding trim 5 units. The 1 px floor
                    // guards against division by zero.
                    float spriteWidth = Mathf.Max(1f, Mathf.Round(sprite.rect.width));
                    float spriteHeight = Mathf.Max(1f, Mathf.Round(sprite.rect.height));
                    rect = Rect.MinMaxRect(
                        rect.xMin + rect.width * padding.x / spriteWidth,
                        rect.yMin + rect.height * padding.y / spriteHeight,
                        rect.xMax - rect.width * padding.z / spriteWidth,
                        rect.yMax - rect.height * padding.w / spriteHeight);
                }
            }
            // Padding that uses up the whole rect makes the measurement fail.
            if (rect.width <= 0f || rect.height <= 0f) return false;
            StatModuleBackgroundRotation rotation = image.GetComponent<StatModuleBackgroundRotation>();
            // Rotation applies only while a StatModuleBackgroundRotation component is active and
            // enabled. The nullable argument, when given, overrides that component's QuarterTurn.
            bool rotated = rotation != null && rotation.isActiveAndEnabled && (backgroundQuarterTurn ?? rotation.QuarterTurn);
            Corners[0] = new Vector3(rect.xMin, rect.yMin, 0f);
            Corners[1] = new Vector3(rect.xMin, rect.yMax, 0f);
            Corners[2] = new Vector3(rect.xMax, rect.yMax, 0f);
            Corners[3] = new Vector3(rect.xMax, rect.yMin, 0f);
            float left = float.PositiveInfinity, bottom = float.PositiveInfinity, right = float.NegativeInfinity, top = float.NegativeInfinity;
            foreach (Vector3 rawCorner in Corners) {
                // Rotated corners are computed against the untrimmed pixel-adjusted rect, which is
                // fetched again here.
                Vector3 corner = rotated ? StatModuleBackgroundRotation.RotateToRect(rawCorner, image.GetPixelAdjustedRect()) : rawCorner;
                // Each corner goes from image local space to world space to `space`, and the
                // min/max box encloses all four corners even under rotation or scale.
                Vector3 local = space.InverseTransformPoint(rectTransform.TransformPoint(corner));
                // A degenerate transform can produce NaN or infinity; any such corner rejects the
                // whole measurement.
                if (!Finite(local.x) || !Finite(local.y)) return false;
                left = Mathf.Min(left, local.x);
                right = Mathf.Max(right, local.x);
                bottom = Mathf.Min(bottom, local.y);
                top = Mathf.Max(top, local.y);
            }
            bounds = Rect.MinMaxRect(left, bottom, right, top);
            return bounds.width > 0f && bounds.height > 0f;
        }

        /// <summary>
        /// Produces the module size and the flag offsets that CreateTargets uses. Both are measured
        /// with `bottom` as the quarter-turn flag. Without a measurable flag background the module
        /// box stands in for it, so CenterOffset is zero, AttachmentTop is half the height and
        /// AttachmentLeft is minus half the width.
        /// </summary>
        internal static bool TryGeometry(RectTransform source, Image flagBackground, RectTransform space, bool bottom, out StatDockGeometry geometry) {
            geometry = default;
            if (!TryModuleBounds(source, space, out Rect bounds, bottom)) return false;
            Rect flag = flagBackground != null && TryImageBounds(flagBackground, space, out Rect backgroundBounds, bottom)
                ? backgroundBounds : bounds;
            geometry = new StatDockGeometry {
                Size = bounds.size, CenterOffset = flag.center - bounds.center,
                AttachmentTop = flag.yMax - bounds.center.y, AttachmentLeft = flag.xMin - bounds.center.x
            };
            return true;
        }

        /// <summary>
        /// Plain rect measurement from the four world corners, with no sprite or child handling; a
        /// zero-sized rect fails early.
        /// </summary>
        internal static bool TryBounds(RectTransform rect, RectTransform space, out Rect bounds) {
            bounds = default;
            if (rect == null || space == null || rect.rect.width <= 0f || rect.rect.height <= 0f) return false;
            rect.GetWorldCorners(Corners);
            float left = float.PositiveInfinity, bottom = float.PositiveInfinity, right = float.NegativeInfinity, top = float.NegativeInfinity;
            foreach (Vector3 corner in Corners) {
                Vector3 local = space.InverseTransformPoint(corner);
                if (!Finite(local.x) || !Finite(local.y)) return false;
                left = Mathf.Min(left, local.x);
                right = Mathf.Max(right, local.x);
                bottom = Mathf.Min(bottom, local.y);
                top = Mathf.Max(top, local.y);
            }
            bounds = Rect.MinMaxRect(left, bottom, right, top);
            return bounds.width > 0f && bounds.height > 0f;
        }

        /// <summary>
        /// Padding widens b on every side, and the strict comparisons mean boxes exactly `padding`
        /// apart do not count as intersecting.
        /// </summary>
        internal static bool Intersects(Rect a, Rect b, float padding = StatModuleDockStyle.Separation) {
            return a.xMin < b.xMax + padding && a.xMax > b.xMin - padding && a.yMin < b.yMax + padding && a.yMax > b.yMin - padding;
        }

        /// <summary>
        /// Rect.position is the min corner, so both that corner and the size must stay within the
        /// tolerance.
        /// </summary>
        internal static bool Stable(Rect a, Rect b) {
            return Vector2.Distance(a.position, b.position) <= StatModuleDockStyle.StableTolerance && Vector2.Distance(a.size, b.size) <= StatModuleDockStyle.StableTolerance;
        }

        /// <summary>
        /// True only when the projected lower-left corner and upper-right corner both fall inside
        /// the screen's pixel bounds.
        /// </summary>
        internal static bool OnScreen(Rect bounds, RectTransform space, Camera camera) {
            Vector2 lower = RectTransformUtility.WorldToScreenPoint(camera, space.TransformPoint(new Vector3(bounds.xMin, bounds.yMin, 0f)));
            Vector2 upper = RectTransformUtility.WorldToScreenPoint(camera, space.TransformPoint(new Vector3(bounds.xMax, bounds.yMax, 0f)));
            return lower.x >= 0f && lower.y >= 0f && upper.x <= Screen.width && upper.y <= Screen.height;
        }

        /// <summary>
        /// Gives N column axes N-1 bottom slots, one between each adjacent pair, and does the same
        /// for row axes on the right edge. Bottom targets are added first.
        /// </summary>
        internal static void CreateTargets(Rect background, StatDockGeometry bottomGeometry, StatDockGeometry sideGeometry, WindowDockGrid axes, List<StatDockTarget> targets) {
            targets.Clear();
            Vector2 bottomSize = bottomGeometry.Size;
            for (int slot = 0; slot + 1 < axes.Columns.Count; slot++) {
                // The flag, not the module, is centred on the slot: columns 0 and 100 with
                // CenterOffset.x 10 give a module centre of 40, which puts the flag centre at 50.
                float centerX = (axes.Columns[slot] + axes.Columns[slot + 1]) * 0.5f - bottomGeometry.CenterOffset.x;
                // This is the module's centre y, chosen so the flag's top edge meets the
                // background's bottom edge: with yMin -200 and AttachmentTop 30, the centre is
                // -230 and the flag top is -200.
                float flagCenterY = background.yMin - bottomGeometry.AttachmentTop;
                Rect module = new Rect(centerX - bottomSize.x * 0.5f, flagCenterY - bottomSize.y * 0.5f, bottomSize.x, bottomSize.y);
                // Inner cell borders lie halfway between neighbouring slot centres: columns 0, 100
                // and 300 give slot 1 a left border of (0+200+300)/4 = 125, between the centres 50
                // and 200. The first slot reaches the background's left edge.
                float cellLeft = slot == 0 ? background.xMin : (axes.Columns[slot - 1] + 2f * axes.Columns[slot] + axes.Columns[slot + 1]) * 0.25f;
                float cellRight = slot + 2 == axes.Columns.Count ? background.xMax : (axes.Columns[slot] + 2f * axes.Columns[slot + 1] + axes.Columns[slot + 2]) * 0.25f;
                targets.Add(new StatDockTarget {
                    Position = StatDockPositionCodec.Encode(StatDockEdge.Bottom, slot),
                    Module = module,
                    Cell = Rect.MinMaxRect(cellLeft, module.yMin, cellRight, background.yMin),
                    Available = module.xMin >= background.xMin && module.xMax <= background.xMax
                });
            }

            Vector2 sideSize = sideGeometry.Size;
            for (int slot = 0; slot + 1 < axes.Rows.Count; slot++) {
                float centerY = (axes.Rows[slot] + axes.Rows[slot + 1]) * 0.5f - sideGeometry.CenterOffset.y;
                // Module centre x is chosen so that flag.xMin equals background.xMax, which
                // attaches the flag's left edge to the window's right edge.
                float flagCenterX = background.xMax - sideGeometry.AttachmentLeft;
                Rect module = new Rect(flagCenterX - sideSize.x * 0.5f, centerY - sideSize.y * 0.5f, sideSize.x, sideSize.y);
                float cellBottom = slot == 0 ? background.yMin : (axes.Rows[slot - 1] + 2f * axes.Rows[slot] + axes.Rows[slot + 1]) * 0.25f;
                float cellTop = slot + 2 == axes.Rows.Count ? background.yMax : (axes.Rows[slot] + 2f * axes.Rows[slot + 1] + axes.Rows[slot + 2]) * 0.25f;
                targets.Add(new StatDockTarget {
                    Position = StatDockPositionCodec.Encode(StatDockEdge.Right, slot),
                    Module = module,
                    Cell = Rect.MinMaxRect(background.xMax, cellBottom, module.xMax, cellTop),
                    RightSide = true,
                    Available = module.yMin >= background.yMin && module.yMax <= background.yMax
                });
            }
        }

        /// <summary>
        /// Returns the index of an available target, or -1. For a custom wanted position, the first
        /// pass looks only at the same edge and picks the nearest slot number: wanting Bottom 5
        /// with slots 2 and 4 free gives 4. The other pass picks the module centre nearest
        /// `origin`. Ties keep the earliest index.
        /// </summary>
        internal static int Closest(List<StatDockTarget> targets, StatDockPosition wanted, Vector2 origin) {
            bool custom = StatDockPositionCodec.Decode(wanted, out StatDockEdge wantedEdge, out int wantedSlot);
            for (int pass = 0; pass < 2; pass++) {
                int found = -1;
                float best = float.PositiveInfinity;
                for (int i = 0; i < targets.Count; i++) {
                    StatDockTarget target = targets[i];
                    // Targets whose Position does not decode are ignored, as are unavailable ones.
                    if (!target.Available || !StatDockPositionCodec.Decode(target.Position, out StatDockEdge edge, out int slot)) continue;
                    if (custom && pass == 0 && edge != wantedEdge) continue;
                    float score = custom && pass == 0 ? Mathf.Abs(slot - wantedSlot) : (target.Module.center - origin).sqrMagnitude;
                    if (score < best) {
                        best = score;
                        found = i;
                    }
                }
                if (found >= 0) return found;
            }
            return -1;
        }

        /// <summary>
        /// Returns how far the container must move down so its top sits `gap` below every module it
        /// overlaps. Container yMax 100, module yMin 80 and gap 10 give 30. It returns 0 when
        /// nothing overlaps.
        /// </summary>
        internal static float RequiredContainerDrop(Rect container, List<Rect> modules, float gap) {
            float required = 0f;
            foreach (Rect module in modules) {
                if (!Intersects(container, module, gap)) continue;
                required = Mathf.Max(required, container.yMax - module.yMin + gap);
            }
            return required;
        }

        internal static int TargetAt(List<StatDockTarget> targets, Vector2 pointer) {
            // The first cell that contains the pointer wins, so bottom cells take priority over
            // right cells. `pointer` must already be in `space` coordinates.
            for (int i = 0; i < targets.Count; i++) if (targets[i].Cell.Contains(pointer)) return i;
            return -1;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Shared scratch buffers: every measurement overwrites Corners, and TryModuleBounds
        /// refills Graphics.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<Graphic> Graphics = new List<Graphic>();
    }

    /// <summary>
    /// An invisible raycast box laid over one module. It passes left-button drag events to the
    /// owning controller and can lift the module's source to the top of its siblings for the
    /// duration of a drag.
    /// </summary>
    internal sealed class StatModuleDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler {
        private StatModuleDisplayController _owner;
        private StatModuleDisplayController.Module _module;
        private RectTransform _space, _rect;
        private CanvasGroup _visibility;
        private Canvas _inputCanvas;
        private readonly List<Canvas> _sourceCanvases = new List<Canvas>();
        private int _sourceSibling = -1;

        internal static StatModuleDragHandle Create(StatModuleDisplayController owner, StatModuleDisplayController.Module module, RectTransform parent) {
            // Equal anchors make sizeDelta the handle's real size, which FollowSource relies on.
            GameObject gameObject = new GameObject("VIT_ModuleHandle_" + module.Source.name, typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            gameObject.transform.SetParent(parent, false);
            StatModuleDragHandle handle = gameObject.AddComponent<StatModuleDragHandle>();
            handle._owner = owner;
            handle._module = module;
            handle._space = parent;
            handle._rect = gameObject.GetComponent<RectTransform>();
            handle._rect.pivot = new Vector2(0.5f, 0.5f);
            handle._rect.anchorMin = handle._rect.anchorMax = new Vector2(0.5f, 0.5f);
            Image image = gameObject.GetComponent<Image>();
            // Zero alpha hides the image, but as a raycast target it still catches the pointer.
            image.color = new Color(1f, 1f, 1f, 0f);
            image.raycastTarget = true;
            handle._visibility = gameObject.GetComponent<CanvasGroup>();
            handle.SetVisible(false);
            return handle;
        }

        internal void SetVisible(bool visible) {
            _visibility.alpha = visible ? 1f : 0f;
            _visibility.blocksRaycasts = _visibility.interactable = visible;
            // When shown, the handle matches any sorting canvas inside the module and moves to the
            // end of its siblings, so it sits above them.
            if (visible) { FollowCanvasOrder(); transform.SetAsLastSibling(); }
        }

        /// <summary>
        /// A module's override-sorting canvases, inactive ones included, would draw and raycast
        /// above the handle. The handle therefore gets its own canvas one order above the highest
        /// of them, clamped to the 16-bit sorting range. If no override is found, nothing changes.
        /// </summary>
        private void FollowCanvasOrder() {
            _module.Source.GetComponentsInChildren(true, _sourceCanvases);
            Canvas front = null;
            foreach (Canvas canvas in _sourceCanvases)
                if (canvas.overrideSorting && (front == null || canvas.sortingOrder > front.sortingOrder)) front = canvas;
            if (front == null) return;
            // The Canvas and GraphicRaycaster are added once and reused; without the raycaster the
            // nested canvas would receive no pointer events.
            if (_inputCanvas == null) { _inputCanvas = gameObject.AddComponent<Canvas>(); gameObject.AddComponent<GraphicRaycaster>(); }
            _inputCanvas.overrideSorting = true;
            _inputCanvas.sortingLayerID = front.sortingLayerID;
            _inputCanvas.sortingOrder = Mathf.Min(short.MaxValue, front.sortingOrder + 1);
        }

        /// <summary>
        /// Fits the handle over the module's measured box in parent space. Sources that
        /// RecyclePlusCompatibility recognises use their plain rect instead of the graphic union. A
        /// failed measurement keeps the last placement.
        /// </summary>
        internal void FollowSource() {
            bool measured = RecyclePlusCompatibility.IsSource(_module.Source)
                ? StatModuleDockLayout.TryBounds(_module.Source, _space, out Rect bounds)
                : StatModuleDockLayout.TryModuleBounds(_module.Source, _space, out bounds);
            if (!measured) return;
            _rect.sizeDelta = bounds.size;
            _rect.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0f);
        }

        /// <summary>
        /// Having a pointer-down handler makes the handle take the press, so ancestors'
        /// pointer-down handlers do not get it.
        /// </summary>
        public void OnPointerDown(PointerEventData data) { }
        public void OnBeginDrag(PointerEventData data) {
            if (data.button == PointerEventData.InputButton.Left && _owner != null) _owner.BeginDrag(_module, data.position);
        }
        public void OnDrag(PointerEventData data) {
            if (data.button == PointerEventData.InputButton.Left && _owner != null) _owner.UpdateDrag(data.position);
        }
        public void OnEndDrag(PointerEventData data) {
            if (data.button == PointerEventData.InputButton.Left && _owner != null) _owner.EndDrag(data.position);
        }
        /// <summary>
        /// The original sibling index is stored once, since -1 means "not lifted", so repeated
        /// calls cannot overwrite it.
        /// </summary>
        internal void LiftSource() { if (_sourceSibling < 0 && _module.Source != null) { _sourceSibling = _module.Source.GetSiblingIndex(); _module.Source.SetAsLastSibling(); } }
        /// <summary>
        /// The restore is queued with the owner, together with the original parent, instead of
        /// happening at once. The stored index is cleared either way.
        /// </summary>
        internal void RestoreSource() { if (_sourceSibling >= 0 && _owner != null) _owner.QueueSiblingRestore(_module.Source, _module.Parent, _sourceSibling); _sourceSibling = -1; }
        /// <summary>
        /// A handle destroyed while its module is still lifted queues the restore anyway.
        /// </summary>
        private void OnDestroy() { RestoreSource(); }
    }

    /// <summary>
    /// While suppressed, the host graphic's mesh is emptied so it draws nothing. Changing the flag
    /// marks the vertices dirty so the mesh is rebuilt, and an unchanged value skips that rebuild.
    /// </summary>
    internal sealed class StatModuleBackgroundMask : BaseMeshEffect {
        private bool _suppressed;
        internal void Suppress(bool value) { if (_suppressed == value) return; _suppressed = value; if (graphic != null) graphic.SetVerticesDirty(); }
        public override void ModifyMesh(VertexHelper vertices) { if (IsActive() && _suppressed) vertices.Clear(); }
    }

    /// <summary>
    /// Draws a copy of a module's flag image directly under the window, behind the window's
    /// background branch, and blanks the original while the copy is shown.
    /// </summary>
    internal sealed class StatModuleFlagLayers {
        private readonly Image _source, _backdrop;
        private readonly RectTransform _window, _rect;
        private readonly StatModuleBackgroundMask _mask;
        private readonly StatModuleBackgroundRotation _rotation;

        /// <summary>
        /// An existing mask on the source is reused. The backdrop starts inactive, ignores raycasts
        /// and gets its own rotation component.
        /// </summary>
        internal StatModuleFlagLayers(Image source, RectTransform window) {
            _source = source; _window = window;
            _mask = source.GetComponent<StatModuleBackgroundMask>();
            if (_mask == null) _mask = source.gameObject.AddComponent<StatModuleBackgroundMask>();
            GameObject gameObject = new GameObject("VIT_FlagBackdrop", typeof(RectTransform), typeof(Image));
            gameObject.transform.SetParent(window, false);
            _rect = gameObject.GetComponent<RectTransform>();
            _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
            _backdrop = gameObject.GetComponent<Image>();
            _backdrop.raycastTarget = false;
            _rotation = StatModuleBackgroundRotation.Attach(_backdrop);
            gameObject.SetActive(false);
        }

        internal void Sync(RectTransform windowBackground, bool bottom) {
            // The backdrop is shown only while the source is enabled and active and the background
            // is a real descendant of the window.
            if (_source == null || windowBackground == null || windowBackground == _window || !_source.enabled || !_source.gameObject.activeInHierarchy) {
                Hide();
                return;
            }
            // Climbs to the window's direct child that contains the background; a background
            // outside the window hides the backdrop.
            Transform windowChild = windowBackground;
            while (windowChild.parent != null && windowChild.parent != _window) windowChild = windowChild.parent;
            if (windowChild.parent != _window) { Hide(); return; }

            _backdrop.gameObject.SetActive(true);
            // The backdrop moves to that child's index only when it is at or after it, so it
            // always renders just behind the background branch.
            if (_rect.GetSiblingIndex() >= windowChild.GetSiblingIndex()) _rect.SetSiblingIndex(windowChild.GetSiblingIndex());
            RectTransform sourceRect = _source.rectTransform;
            _rect.pivot = sourceRect.pivot;
            _rect.sizeDelta = sourceRect.rect.size;
            _rect.position = sourceRect.position;
            _rect.rotation = sourceRect.rotation;
            // World scale is kept by dividing by the window's scale: a source lossy scale of 2
            // under a window at 0.5 gives a local scale of 4. The 0.001 floor avoids division by
            // zero.
            Vector3 sourceScale = sourceRect.lossyScale, parentScale = _window.lossyScale;
            _rect.localScale = new Vector3(sourceScale.x / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)),
                sourceScale.y / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)), 1f);

            // Image settings are copied so the backdrop draws the same shape, fill and material as
            // the source.
            _backdrop.sprite = _source.sprite;
            _backdrop.overrideSprite = _source.overrideSprite;
            _backdrop.material = _source.material;
            _backdrop.type = _source.type;
            _backdrop.preserveAspect = _source.preserveAspect;
            _backdrop.fillCenter = _source.fillCenter;
            _backdrop.fillMethod = _source.fillMethod;
            _backdrop.fillOrigin = _source.fillOrigin;
            _backdrop.fillAmount = _source.fillAmount;
            _backdrop.fillClockwise = _source.fillClockwise;
            _backdrop.pixelsPerUnitMultiplier = _source.pixelsPerUnitMultiplier;
            // The backdrop no longer sits under the source's CanvasGroups, so their alphas are
            // multiplied in by hand up to the window. Groups of 0.5 and 0.8 turn alpha 1 into 0.4.
            // A level with ignoreParentGroups ends the climb.
            Color color = _source.color;
            for (Transform current = _source.transform; current != null && current != _window; current = current.parent) {
                bool blocked = false;
                CanvasGroup[] groups = current.GetComponents<CanvasGroup>();
                for (int i = 0; i < groups.Length; i++) {
                    CanvasGroup group = groups[i];
                    if (!group.enabled) continue;
                    color.a *= group.alpha;
                    blocked |= group.ignoreParentGroups;
                }
                if (blocked) break;
            }
            _backdrop.color = color;
            _rotation.SetQuarterTurn(bottom);
            // The original is blanked only after the copy is fully set up.
            _mask.Suppress(true);
        }

        /// <summary>
        /// Undoes Sync: the original mesh comes back and the backdrop is deactivated. The null
        /// checks cover components that have already been destroyed.
        /// </summary>
        internal void Hide() {
            if (_mask != null) _mask.Suppress(false);
            if (_backdrop != null) _backdrop.gameObject.SetActive(false);
        }

        /// <summary>
        /// Destroys the backdrop object after restoring the original's mesh.
        /// </summary>
        internal void Dispose() { Hide(); if (_backdrop != null) Object.Destroy(_backdrop.gameObject); }
    }

    /// <summary>
    /// Marks a module's GameObject with a string Id.
    /// </summary>
    internal sealed class StatModuleIdentity : MonoBehaviour {
        internal string Id;
    }
}
