/*
 * Builds copies of stat modules (a text value plus an optional icon) found under an inventory
 * panel and lays them out inside the panel: either in a footer lane on the background or, for the
 * player side, in a bridge area. While a copy is shown, the original module is hidden. Setup comes
 * first. OnInventoryOpened then waits for the end of the frame and forces a layout pass. After
 * that, LateUpdate samples geometry until two consecutive frames agree. Only then does it rescan
 * modules every 0.75 seconds and lay them out every frame. Drag and insertion-preview calls share
 * _visibleSources, _exposedSources and _hidden with that loop, and these decide which originals
 * stay hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// Order 1050 makes Unity call this component's LateUpdate after those of components with a
    /// lower execution order value.
    /// </summary>
    [DefaultExecutionOrder(1050)]
    internal sealed class UniversalSideModuleFollower : MonoBehaviour
    {
        /// <summary>
        /// Height of a horizontal mirror row. The footer lane is also 2 × ModuleGap = 24 units
        /// tall, so one row fills it.
        /// </summary>
        private const float RowHeight = 24f;
        private const float IconSize = 23f;
        private const float IconTextGap = 4f;
        /// <summary>
        /// Horizontal gap between footer entries. It is also the half-height of the footer lane and
        /// the padding added around an inside take-all button.
        /// </summary>
        private const float ModuleGap = 12f;
        /// <summary>
        /// Used both as the base inset of the footer lane from the background edges and as the
        /// minimum text width in SyncItem.
        /// </summary>
        private const float EdgeMargin = 10f;
        private const float ScanInterval = 0.75f;
        /// <summary>
        /// Besides the value refresh period, 0.1 serves as the minimum usable rect size and as the
        /// per-corner tolerance when comparing geometry snapshots.
        /// </summary>
        private const float SyncInterval = 0.1f;

        /// <summary>
        /// Mirrors keyed by the source transform's instance ID, so a destroyed-and-recreated source
        /// gets a new entry.
        /// </summary>
        private readonly Dictionary<int, MirrorItem> _items = new Dictionary<int, MirrorItem>();
        /// <summary>
        /// Scratch list filled during Rescan so entries can be removed after enumerating _items
        /// rather than during it.
        /// </summary>
        private readonly List<int> _removals = new List<int>();
        /// <summary>
        /// Mirrors in display order: sorted in Rescan, while BeginHeldModule appends on-demand
        /// mirrors unsorted until the next scan.
        /// </summary>
        private readonly List<MirrorItem> _ordered = new List<MirrorItem>();
        /// <summary>
        /// Placement plan stored by TryGetInsertion and replayed by LayoutFooter or LayoutBridge
        /// while a preview is active, instead of replanning.
        /// </summary>
        private readonly List<CompactPlacement> _insertionPreview = new List<CompactPlacement>();
        private Transform _previewSource, _heldSource;
        /// <summary>
        /// Held bounds are in the same space as the lane; the grab offset is the bounds center
        /// minus the pointer at grab time, so the module keeps its relative position under the
        /// pointer.
        /// </summary>
        private Rect _heldBounds;
        private Vector2 _heldGrabOffset, _heldSize;
        /// <summary>
        /// _heldVertical is only set when a laid-out mirror taller than a single row is grabbed;
        /// _previewBridge records whether the active preview targets the bridge instead of the
        /// footer.
        /// </summary>
        private bool _heldInside, _heldVertical, _previewBridge;
        /// <summary>
        /// Unscaled time until which ApplyCompactPlan keeps animating placements; set 0.4 seconds
        /// ahead when a preview ends.
        /// </summary>
        private float _compactReflowUntil;
        private Rect _previewTakeAll;
        /// <summary>
        /// Each frame blends by 1 - exp(-18 × dt); at 60 fps that is about 0.26 of the remaining
        /// distance.
        /// </summary>
        private const float CompactReflowSpeed = 18f, CompactReflowDuration = .4f;
        private readonly SourcePanelVisibility _hidden = new SourcePanelVisibility();
        /// <summary>
        /// Reused four-element buffers for GetWorldCorners, which fills bottom-left, top-left,
        /// top-right, bottom-right.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        private readonly Vector3[] _backgroundCorners = new Vector3[4];
        /// <summary>
        /// Sources whose mirror was placed in the latest layout pass; SyncAndLayout rebuilds it
        /// from scratch each call.
        /// </summary>
        private readonly HashSet<Transform> _visibleSources = new HashSet<Transform>();
        /// <summary>
        /// Held sources dragged outside the window; ApplySourceVisibility leaves their originals
        /// shown.
        /// </summary>
        private readonly HashSet<Transform> _exposedSources = new HashSet<Transform>();
        private readonly HashSet<Transform> _sourcesToHide = new HashSet<Transform>();

        private RectTransform _root;
        private RectTransform _parent;
        private RectTransform _background;
        private Transform _gridRoot;
        private InventoryGrid _grid;
        private CanvasGroup _group;
        private bool _storage;
        private float _nextScan, _nextSync;
        private Coroutine _layoutPreparation;
        /// <summary>
        /// _layoutPrepared is set by the end-of-frame coroutine, _geometryStable by
        /// TryStabilizeGeometry; LateUpdate does no layout until both are true.
        /// </summary>
        private bool _opened, _layoutPrepared, _geometryStable, _backgroundFallbackLogged, _usingBackgroundFallback;
        /// <summary>
        /// _sampleFrame is the frame of the last geometry sample and _stableSamples the count of
        /// consecutive frames with matching snapshots.
        /// </summary>
        private int _openSequence, _openFrame = -1, _sampleFrame = -1, _stableSamples;
        private float _openTime;
        private GeometrySnapshot? _previousGeometry;

        /// <summary>
        /// Probe, background and grid identity, size and corner positions in _parent local space,
        /// plus the lowest grid row's Y. Two snapshots from consecutive frames are compared to
        /// decide that layout has settled.
        /// </summary>
        private struct GeometrySnapshot
        {
            internal int ObjectId, ParentId, BackgroundId, BackgroundParentId, GridId, GridParentId;
            internal bool Active;
            internal Vector2 Size, BackgroundSize, GridSize;
            internal Vector3 BottomLeft, TopLeft, TopRight, BottomRight;
            internal Vector3 BackgroundBottomLeft, BackgroundTopLeft, BackgroundTopRight, BackgroundBottomRight;
            internal float GridBottomY;
        }

        internal bool IsStorage { get { return _storage; } }

        /// <summary>
        /// Hands out the mirror root only when the panel is open and visibly shown (alpha above
        /// 0.001 and blocking raycasts), the component is active, the source was placed in the last
        /// layout, it still passes IsModuleEnabled, and its mirror root is active; otherwise
        /// surface is null.
        /// </summary>
        internal bool TryGetVisibleSurface(Transform source, out RectTransform surface)
        {
            surface = null;
            MirrorItem item;
            if (!_opened || _group.alpha <= 0.001f || !_group.blocksRaycasts || !isActiveAndEnabled ||
                !_visibleSources.Contains(source) || !UniversalSideModuleMirror.IsModuleEnabled(source, _storage) ||
                !_items.TryGetValue(source.GetInstanceID(), out item) || item.Root == null || !item.Root.gameObject.activeInHierarchy) return false;
            surface = item.Root; return true;
        }

        /// <summary>
        /// Passes each visible source that still passes IsModuleEnabled to the successor's Hide, so
        /// a replacement follower takes over hiding those originals.
        /// </summary>
        internal void PreserveSourceVisibility(SourcePanelVisibility successor)
        {
            foreach (Transform source in _visibleSources)
                if (UniversalSideModuleMirror.IsModuleEnabled(source, _storage)) successor.Hide(source);
        }

        /// <summary>
        /// The root must carry a CanvasGroup. The mirror starts invisible and non-interactive until
        /// an open has settled.
        /// </summary>
        internal void Setup(RectTransform root, RectTransform parent, bool storage)
        {
            _root = root; _parent = parent; _storage = storage;
            _group = root.GetComponent<CanvasGroup>();
            _group.alpha = 0f; _group.blocksRaycasts = false; _group.interactable = false;
            _nextScan = 0f; _nextSync = 0f; _opened = false; _layoutPrepared = false; _geometryStable = false;
            _previousGeometry = null;
        }

        /// <summary>
        /// Keeps the hidden originals and _visibleSources from the previous open
        /// (ResetSourceCache(true)) while destroying the old mirrors. Every stability counter is
        /// then reset, so the layout has to settle again.
        /// </summary>
        internal void OnInventoryOpened(int openSequence)
        {
            StopLayoutPreparation();
            ResetSourceCache(true);
            _opened = true; _layoutPrepared = false; _geometryStable = false;
            _backgroundFallbackLogged = false; _usingBackgroundFallback = false;
            _openSequence = openSequence; _openFrame = Time.frameCount;
            _openTime = Time.unscaledTime; _sampleFrame = -1; _stableSamples = 0;
            _previousGeometry = null; _nextScan = 0f; _nextSync = 0f;
            _group.alpha = 0f; _group.blocksRaycasts = false;
            // StartCoroutine cannot run on an inactive object; OnEnable calls this method again if
            // the inventory is still open.
            if (!isActiveAndEnabled) return;
            _layoutPreparation = StartCoroutine(PrepareLayoutAfterOpen());
        }

        /// <summary>
        /// Unlike opening, closing restores every hidden original through ResetSourceCache(false),
        /// then collapses the mirror.
        /// </summary>
        internal void OnInventoryClosed()
        {
            StopLayoutPreparation();
            _opened = false; _layoutPrepared = false; _geometryStable = false; _previousGeometry = null;
            ResetSourceCache(false);
            HideMirror();
            PlayerToolbarPlacementQuickControl.CancelPendingPopupRestore(_storage);
        }

        /// <summary>
        /// Waits until the end of the opening frame so that frame's UI layout has run before the
        /// forced rebuild. The handle is cleared before the state check, so StopLayoutPreparation
        /// does not try to stop a finished coroutine.
        /// </summary>
        private IEnumerator PrepareLayoutAfterOpen()
        {
            yield return new WaitForEndOfFrame();
            _layoutPreparation = null;
            if (!_opened || _parent == null) yield break;
            RefreshCanvasLayout();
            _layoutPrepared = true;
        }

        /// <summary>
        /// The first ForceUpdateCanvases flushes pending canvas updates, the immediate rebuild
        /// resizes _parent's layout tree, and the second pass pushes the rebuilt sizes out before
        /// geometry is read.
        /// </summary>
        private void RefreshCanvasLayout()
        {
            Canvas.ForceUpdateCanvases();
            if (_parent != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_parent);
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Ends any drag and preview without a refresh, because the objects a relayout would use
        /// are about to be destroyed. Geometry references are nulled so ResolveGeometry looks them
        /// up again.
        /// </summary>
        private void ResetSourceCache(bool preserveHiddenSources)
        {
            EndHeldModule(false); ClearInsertionPreview(false); _compactReflowUntil = 0f;
            foreach (MirrorItem item in _items.Values)
                if (item.Root != null) Destroy(item.Root.gameObject);
            _items.Clear(); _exposedSources.Clear(); _ordered.Clear(); _removals.Clear();
            _gridRoot = null; _grid = null; _background = null;
            if (!preserveHiddenSources) { _visibleSources.Clear(); _hidden.RestoreAll(); }
        }

        /// <summary>
        /// Runs only after Setup, after an open, and after the end-of-frame preparation. Until
        /// geometry is stable, each frame forces a layout pass and takes one sample, keeping the
        /// mirror invisible meanwhile.
        /// </summary>
        private void LateUpdate()
        {
            if (_root == null || _parent == null) return;
            if (!_opened || !_layoutPrepared) return;
            // A held module keeps the loop running even when there is no mirror area, so a drag in
            // progress is still tracked.
            if (!UniversalSideModuleMirror.HasMirrorArea(_storage) && _heldSource == null) { HideMirror(); PlayerToolbarPlacementQuickControl.CancelPendingPopupRestore(_storage); return; }
            if (!_geometryStable)
            {
                RefreshCanvasLayout();
                if (!TryStabilizeGeometry()) { _group.alpha = 0f; return; }
            }
            // Rescans on a 0.75 s unscaled timer but lays out every frame. Values are copied from
            // the originals only every 0.1 s.
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + ScanInterval; Rescan(); }
            bool syncValues = Time.unscaledTime >= _nextSync;
            if (syncValues) _nextSync = Time.unscaledTime + SyncInterval;
            SyncAndLayout(syncValues);
        }

        /// <summary>
        /// Re-enabling while the inventory is open restarts the open sequence, because OnDisable
        /// dropped the prepared and stable flags.
        /// </summary>
        private void OnEnable()
        {
            _nextScan = _nextSync = 0f;
            if (_root != null && UniversalSideModuleMirror.IsInventoryOpen)
                OnInventoryOpened(UniversalSideModuleMirror.OpenSequence);
        }

        /// <summary>
        /// Drops readiness so geometry is resampled after re-enabling. Hidden originals are left as
        /// they are.
        /// </summary>
        private void OnDisable()
        {
            StopLayoutPreparation();
            _layoutPrepared = false; _geometryStable = false; _previousGeometry = null;
            ClearInsertionPreview(false); EndHeldModule(false);
        }

        private void StopLayoutPreparation()
        {
            if (_layoutPreparation == null) return;
            StopCoroutine(_layoutPreparation); _layoutPreparation = null;
        }

        /// <summary>
        /// Skips the opening frame, then requires two samples on consecutive frames with
        /// approximately equal snapshots. Example: open on frame 10; frame 11 gives 1 sample, an
        /// equal frame 12 gives 2 and geometry is stable. If frame 12 is missed and frame 13 is
        /// sampled, the count restarts at 1.
        /// </summary>
        private bool TryStabilizeGeometry()
        {
            if (Time.frameCount <= _openFrame) return false;
            ResolveGeometry();
            RectTransform probe = GetGeometryProbe();
            // On the player side only, if the Armor probe is still missing or unsettled 2 unscaled
            // seconds after opening, the background becomes the probe. This switch happens at most
            // once per open.
            if (!_storage && !_usingBackgroundFallback && (probe == null || _stableSamples < 2) &&
                Time.unscaledTime - _openTime >= 2f)
            {
                _usingBackgroundFallback = true; probe = _background;
                // The warning is logged once per open, and only for open sequence numbers 1 and 2.
                if (!_backgroundFallbackLogged && _openSequence > 0 && _openSequence <= 2)
                {
                    Plugin.Log.LogWarning("[VIT Mirror] Open #" + _openSequence +
                                          " Armor geometry stayed unavailable or unstable for 2 seconds; using the inventory background and grid geometry.");
                    _backgroundFallbackLogged = true;
                }
            }
            // Any failed sample resets the counter but records the frame, so the next success
            // starts a fresh run of consecutive samples.
            if (!IsUsableRect(probe) || probe.parent == null || !probe.IsChildOf(_parent))
            { _previousGeometry = null; _sampleFrame = Time.frameCount; _stableSamples = 0; return false; }
            GeometrySnapshot snapshot;
            if (!TryCaptureGeometry(probe, out snapshot))
            { _previousGeometry = null; _sampleFrame = Time.frameCount; _stableSamples = 0; return false; }

            // Samples only chain when taken on directly adjacent frames.
            bool consecutive = _sampleFrame == Time.frameCount - 1;
            _stableSamples = consecutive && _previousGeometry.HasValue && GeometryApproximatelyEqual(_previousGeometry.Value, snapshot)
                ? _stableSamples + 1 : 1;
            _previousGeometry = snapshot;
            _sampleFrame = Time.frameCount;
            if (_stableSamples < 2) return false;
            _geometryStable = true;
            return true;
        }

        /// <summary>
        /// Storage panels, and player panels whose armor display mode is not MirrorInside, use the
        /// background. Otherwise the result is the first RectTransform named Armor (any case) among
        /// _parent and all its descendants, inactive ones included, or null. A null result makes
        /// the probe unusable until the fallback applies.
        /// </summary>
        private RectTransform FindArmorModuleRect()
        {
            if (_storage || ModConfig.PlayerArmorDisplay == null ||
                ModConfig.PlayerArmorDisplay.Value != StatDisplayMode.MirrorInside) return _background;
            Transform[] transforms = _parent.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform transform = transforms[i];
                if (transform == null || !string.Equals(transform.name, "Armor", StringComparison.OrdinalIgnoreCase)) continue;
                RectTransform rect = transform as RectTransform;
                if (rect != null) return rect;
            }
            return null;
        }

        /// <summary>
        /// Returns the background for storage or once the fallback is active, and the Armor rect
        /// otherwise.
        /// </summary>
        private RectTransform GetGeometryProbe()
        {
            return !(!_storage && !_usingBackgroundFallback) ? _background : FindArmorModuleRect();
        }

        /// <summary>
        /// Probe, background and grid root must all be active and under _parent; IsChildOf also
        /// accepts _parent itself. Corners are converted to _parent local space, so the comparison
        /// only reacts to movement relative to the panel. A grid Y of infinity, as GetLowestGridY
        /// returns when the grid is missing, rejects the sample.
        /// </summary>
        private bool TryCaptureGeometry(RectTransform source, out GeometrySnapshot snapshot)
        {
            snapshot = new GeometrySnapshot(); if (!IsUsableRect(source) || source.parent == null || !source.IsChildOf(_parent) ||
                !IsUsableRect(_background) || _background.parent == null || !_background.IsChildOf(_parent) ||
                _gridRoot == null || !_gridRoot.gameObject.activeInHierarchy || !_gridRoot.IsChildOf(_parent)) return false;
            float gridY = GetLowestGridY();
            if (float.IsNaN(gridY) || float.IsInfinity(gridY)) return false;
            _background.GetWorldCorners(_backgroundCorners);
            source.GetWorldCorners(_corners);
            RectTransform grid = _gridRoot as RectTransform;
            snapshot = new GeometrySnapshot
            {
                ObjectId = source.GetInstanceID(), ParentId = source.parent.GetInstanceID(), Active = source.gameObject.activeInHierarchy,
                Size = source.rect.size, BottomLeft = _parent.InverseTransformPoint(_corners[0]),
                TopLeft = _parent.InverseTransformPoint(_corners[1]), TopRight = _parent.InverseTransformPoint(_corners[2]),
                BottomRight = _parent.InverseTransformPoint(_corners[3]), BackgroundId = _background.GetInstanceID(),
                BackgroundParentId = _background.parent.GetInstanceID(), BackgroundSize = _background.rect.size,
                BackgroundBottomLeft = _parent.InverseTransformPoint(_backgroundCorners[0]),
                BackgroundTopLeft = _parent.InverseTransformPoint(_backgroundCorners[1]),
                BackgroundTopRight = _parent.InverseTransformPoint(_backgroundCorners[2]),
                BackgroundBottomRight = _parent.InverseTransformPoint(_backgroundCorners[3]),
                GridId = _gridRoot.GetInstanceID(), GridParentId = _gridRoot.parent != null ? _gridRoot.parent.GetInstanceID() : 0,
                GridSize = grid != null ? grid.rect.size : Vector2.zero, GridBottomY = gridY
            };
            return true;
        }

        /// <summary>
        /// A rect counts as usable only if it is active and both sides are finite and larger than
        /// 0.1 local units.
        /// </summary>
        private static bool IsUsableRect(RectTransform rect)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return false;
            Vector2 size = rect.rect.size;
            return size.x > SyncInterval && size.y > SyncInterval && !float.IsNaN(size.x) && !float.IsNaN(size.y) && !float.IsInfinity(size.x) && !float.IsInfinity(size.y);
        }

        /// <summary>
        /// Object and parent IDs must match exactly, so a swapped object restarts stabilization.
        /// Sizes, corners and grid bottom may drift up to 0.1 units between samples.
        /// </summary>
        private static bool GeometryApproximatelyEqual(GeometrySnapshot a, GeometrySnapshot b)
        {
            return a.ObjectId == b.ObjectId && a.ParentId == b.ParentId && a.Active == b.Active &&
                   Vector2.Distance(a.Size, b.Size) <= SyncInterval && Vector3.Distance(a.BottomLeft, b.BottomLeft) <= SyncInterval &&
                   Vector3.Distance(a.TopLeft, b.TopLeft) <= SyncInterval && Vector3.Distance(a.TopRight, b.TopRight) <= SyncInterval &&
                   Vector3.Distance(a.BottomRight, b.BottomRight) <= SyncInterval && a.BackgroundId == b.BackgroundId &&
                   a.BackgroundParentId == b.BackgroundParentId && Vector2.Distance(a.BackgroundSize, b.BackgroundSize) <= SyncInterval &&
                   Vector3.Distance(a.BackgroundBottomLeft, b.BackgroundBottomLeft) <= SyncInterval &&
                   Vector3.Distance(a.BackgroundTopLeft, b.BackgroundTopLeft) <= SyncInterval &&
                   Vector3.Distance(a.BackgroundTopRight, b.BackgroundTopRight) <= SyncInterval &&
                   Vector3.Distance(a.BackgroundBottomRight, b.BackgroundBottomRight) <= SyncInterval &&
                   a.GridId == b.GridId && a.GridParentId == b.GridParentId && Vector2.Distance(a.GridSize, b.GridSize) <= SyncInterval &&
                   Mathf.Abs(a.GridBottomY - b.GridBottomY) <= SyncInterval;
        }
        /// <summary>
        /// Collapses the take-all dock by giving it an empty rect, clears the visible set and
        /// restores every original before notifying UniversalSideModuleMirror of the handoff.
        /// </summary>
        private void HideMirror()
        {
            EndHeldModule(false); ClearInsertionPreview(false);
            if (TakeAllDock != null) TakeAllDock.ApplyCompact(new Rect());
            _group.alpha = 0f; _group.blocksRaycasts = false;
            _visibleSources.Clear(); _hidden.RestoreAll();
            UniversalSideModuleMirror.CompleteVisibilityHandoff(_storage);
        }

        /// <summary>
        /// Drops sources that no longer pass IsModuleEnabled, restores every original except those
        /// still visible, and zeroes both timers so the next LateUpdate rescans and syncs.
        /// </summary>
        internal void RefreshDisplayModes()
        {
            _visibleSources.RemoveWhere(source => !UniversalSideModuleMirror.IsModuleEnabled(source, _storage));
            _hidden.RestoreExcept(_visibleSources);
            _nextScan = _nextSync = 0f;
        }

        /// <summary>
        /// A held source is kept even when it fails IsModuleEnabled, so its mirror survives the
        /// drag. A source whose MakeItem returns null gets no entry but is retried on the next
        /// scan. Entries whose ID was not discovered or whose source has been destroyed are removed
        /// and their mirror objects destroyed.
        /// </summary>
        private void Rescan()
        {
            List<Transform> discovered = StatModuleRegistry.Discover(_parent, _storage);
            HashSet<int> ids = new HashSet<int>();
            for (int i = 0; i < discovered.Count; i++)
            {
                Transform source = discovered[i];
                if (!UniversalSideModuleMirror.IsModuleEnabled(source, _storage) && source != _heldSource) continue;
                int id = source.GetInstanceID(); ids.Add(id); MirrorItem item;
                if (_items.ContainsKey(id)) continue;
                item = MakeItem(source); if (item != null) _items.Add(id, item);
            }

            _removals.Clear();
            foreach (KeyValuePair<int, MirrorItem> pair in _items)
                if (!ids.Contains(pair.Key) || pair.Value.Source == null) _removals.Add(pair.Key);
            for (int i = 0; i < _removals.Count; i++)
            {
                MirrorItem item = _items[_removals[i]];
                if (item.Root != null) Destroy(item.Root.gameObject);
                _items.Remove(_removals[i]);
            }

            _ordered.Clear(); _ordered.AddRange(_items.Values);
            // Sorts by the registry Order value (100 for unregistered sources), then by registry
            // Id ordinally, with "" when there is no entry.
            _ordered.Sort((a, b) =>
            {
                int order = GetOrder(a.Source).CompareTo(GetOrder(b.Source));
                if (order != 0) return order;
                return string.CompareOrdinal(StatModuleRegistry.Find(a.Source)?.Id ?? "",
                                             StatModuleRegistry.Find(b.Source)?.Id ?? "");
            });
        }

        /// <summary>
        /// Creates the mirror under _root: a container at 1 × 24 units (SyncItem sets the real
        /// width later), an optional icon copy and a value text. Returns null when no usable text
        /// with a font is found. The container's CanvasGroup becomes DragVisibility.
        /// </summary>
        private MirrorItem MakeItem(Transform source)
        {
            TMP_Text original = FindText(source); if (original == null || original.font == null) return null;
            Image originalImage = FindIcon(source);
            GameObject container = new GameObject("Module_" + source.name, typeof(RectTransform), typeof(CanvasGroup));
            container.transform.SetParent(_root, false);
            RectTransform root = container.GetComponent<RectTransform>();
            // Mid-left anchor and pivot, so the row grows to the right from its position.
            root.anchorMin = root.anchorMax = new Vector2(0f, 0.5f); root.pivot = new Vector2(0f, 0.5f); root.sizeDelta = new Vector2(1f, RowHeight);
            // Armor matching is case-sensitive and player-only; Weight matching ignores case and
            // applies to both sides.
            bool armor = !_storage && string.Equals(source.name, "Armor", StringComparison.Ordinal);
            bool weight = string.Equals(source.name, "Weight", StringComparison.OrdinalIgnoreCase);
            // A fully transparent image that still takes raycasts gives the drag proxy an area
            // covering the whole row.
            Image hitTarget = container.AddComponent<Image>();
            hitTarget.color = new Color(1f, 1f, 1f, 0f);
            hitTarget.raycastTarget = true;
            container.AddComponent<MirrorModuleDragProxy>().Setup(source, _parent);
            if (RecyclePlusCompatibility.IsSource(source))
                RecyclePlusCompatibility.StyleMirror(container, hitTarget, source);

            Image icon = null;
            if (originalImage != null)
            {
                GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconObject.transform.SetParent(root, false);
                RectTransform iconRect = iconObject.GetComponent<RectTransform>();
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f); iconRect.pivot = new Vector2(0f, 0.5f);
                iconRect.anchoredPosition = Vector2.zero; iconRect.sizeDelta = new Vector2(IconSize, IconSize);
                icon = iconObject.GetComponent<Image>(); icon.raycastTarget = false; icon.preserveAspect = true;
                icon.sprite = originalImage.sprite; icon.color = originalImage.color;
            }

            // The text object is configured while inactive and activated only once font, size and
            // text are set.
            GameObject valueObject = new GameObject("Value", typeof(RectTransform)); valueObject.SetActive(false);
            valueObject.transform.SetParent(root, false);
            RectTransform valueRect = valueObject.GetComponent<RectTransform>();
            valueRect.anchorMin = valueRect.anchorMax = new Vector2(0f, 0.5f); valueRect.pivot = new Vector2(0f, 0.5f);
            TextMeshProUGUI text = valueObject.AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false; text.enableAutoSizing = false; text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.overflowMode = TMPro.TextOverflowModes.Overflow;
            // Font size is clamped to 12–20, as everywhere else the mirror text size is set.
            text.font = original.font; text.fontSize = Mathf.Clamp(original.fontSize, 12f, 20f);
            text.fontStyle = original.fontStyle; text.color = original.color;
            text.alignment = TMPro.TextAlignmentOptions.MidlineLeft; text.text = original.text;
            valueObject.SetActive(true);
            if (armor) TooltipUtility.AddDynamic(container, "$vit_settings_armor", ArmorBreakdownTooltip.BuildDescription, null, null, ArmorBreakdownTooltip.BuildTitle);
            else if (weight) TooltipUtility.AddDynamic(container, "$vit_settings_weight", () => InventoryWeightTooltip.BuildDescription(_storage), null, null, null);
            bool economy = EconomyInfoPresentation.IsSource(source);
            if (economy) EconomyInfoPresentation.AddTooltip(container, source, _storage);
            return new MirrorItem { Source = source, Root = root, Icon = icon, DragVisibility = container.GetComponent<CanvasGroup>(), Text = text, OriginalText = original,
                OriginalImage = originalImage, HasArmorTooltip = armor, HasWeightTooltip = weight, HasEconomyInfoPresentation = economy };
        }

        /// <summary>
        /// RecyclePlus sources and Armor only accept an active child named ac_text with a font and
        /// non-blank text. Other sources score candidates: +20 for value, weight or amount in the
        /// name, −10 for title or label, plus the text length capped at 12. Example: WeightValue
        /// showing "45/300" scores 26, a Label showing "Weight" scores −4. Ties keep the first
        /// candidate found.
        /// </summary>
        internal static TMP_Text FindText(Transform source)
        {
            if (source != null && (RecyclePlusCompatibility.IsSource(source) || string.Equals(source.name, "Armor", StringComparison.Ordinal)))
            {
                TMP_Text[] preferred = source.GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < preferred.Length; i++)
                {
                    TMP_Text text = preferred[i];
                    if (text != null && string.Equals(text.name, "ac_text", StringComparison.Ordinal) && text.gameObject.activeInHierarchy &&
                        text.font != null && !string.IsNullOrWhiteSpace(text.text)) return text;
                }
                return null;
            }

            TMP_Text best = null; int bestScore = int.MinValue;
            TMP_Text[] texts = source.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text == null || !text.gameObject.activeInHierarchy || text.font == null || string.IsNullOrWhiteSpace(text.text)) continue;
                int score = 0; string name = text.name.ToLowerInvariant();
                if (name.Contains("value") || name.Contains("weight") || name.Contains("amount")) score += 20;
                if (name.Contains("title") || name.Contains("label")) score -= 10;
                score += Mathf.Min(text.text.Length, 12);
                if (score > bestScore) { best = text; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// RecyclePlus and Armor need an active armor_icon, Weight needs an active weight_icon, and
        /// both return null otherwise. Other sources skip backgrounds and anything over 85 units on
        /// either side. The score is +100 for icon in the name, +25 for icon or coin in the sprite
        /// name, −50 for frame or border, plus 40 minus the larger side clamped to ±20 and
        /// truncated. A 32 × 32 image named Icon scores 108. A best score below zero yields null.
        /// </summary>
        internal static Image FindIcon(Transform source)
        {
            if (source != null && (RecyclePlusCompatibility.IsSource(source) || string.Equals(source.name, "Armor", StringComparison.Ordinal)))
            {
                Image[] preferred = source.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < preferred.Length; i++)
                {
                    Image image = preferred[i];
                    if (image != null && string.Equals(image.name, "armor_icon", StringComparison.Ordinal) && image.gameObject.activeInHierarchy && image.sprite != null) return image;
                }
                return null;
            }
            if (source != null && string.Equals(source.name, "Weight", StringComparison.OrdinalIgnoreCase))
            {
                Image[] preferred = source.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < preferred.Length; i++)
                {
                    Image image = preferred[i];
                    if (image != null && string.Equals(image.name, "weight_icon", StringComparison.Ordinal) && image.gameObject.activeInHierarchy && image.sprite != null) return image;
                }
                return null;
            }
            Image best = null; int bestScore = int.MinValue;
            Image[] images = source.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null || !image.gameObject.activeInHierarchy || image.sprite == null) continue;
                RectTransform rect = image.GetComponent<RectTransform>(); if (rect == null) continue;
                string name = image.name.ToLowerInvariant(), spriteName = image.sprite.name.ToLowerInvariant();
                if (name.Contains("bkg") || name.Contains("background") || name.Contains("darken") ||
                    spriteName.Contains("background")) continue;
                float width = Mathf.Abs(rect.rect.width), height = Mathf.Abs(rect.rect.height);
                if (width > 85f || height > 85f) continue;
                int score = name.Contains("icon") ? 100 : 0;
                if (spriteName.Contains("icon") || spriteName.Contains("coin")) score += 25;
                if (name.Contains("frame") || name.Contains("border")) score -= 50;
                score += (int)Mathf.Clamp(40f - Mathf.Max(width, height), -20f, 20f);
                if (score <= bestScore) continue; best = image; bestScore = score;
            }
            return bestScore >= 0 ? best : null;
        }

        /// <summary>
        /// Bkg is looked up among _parent's direct children; without it the background falls back
        /// to _parent. The grid root is read once per cache reset through Harmony Traverse from
        /// InventoryGui's private grid field, whose m_gridRoot may hold a GameObject, Transform or
        /// other Component. Any reflection exception leaves the root null, so geometry capture
        /// keeps failing and the next call retries.
        /// </summary>
        private void ResolveGeometry()
        {
            Transform background = _parent.Find("Bkg");
            _background = background != null ? background.GetComponent<RectTransform>() : null;
            if (_background == null) _background = _parent;
            if (_gridRoot != null) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            try
            {
                InventoryGrid grid = Traverse.Create(gui).Field<InventoryGrid>(_storage ? "m_containerGrid" : "m_playerGrid").Value;
                if (grid == null) return; _grid = grid;
                object root = Traverse.Create(grid).Field("m_gridRoot").GetValue();
                GameObject rootObject = root as GameObject; if (rootObject != null) _gridRoot = rootObject.transform;
                else { Transform rootTransform = root as Transform; if (rootTransform != null) _gridRoot = rootTransform; else { Component rootComponent = root as Component; if (rootComponent != null) _gridRoot = rootComponent.transform; } }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the bottom edge of the lowest grid row in _parent local space, or +infinity when
        /// the grid is unknown. Example: grid rect yMin −200 and height 400, element anchored at
        /// the top (anchor 1), 4 rows at spacing 70, element yMin −32: −200 + 400 − 210 − 32 = −42.
        /// Without rows, spacing or prefab, the grid rect's own bottom is used.
        /// </summary>
        private float GetLowestGridY()
        {
            RectTransform rect = _gridRoot as RectTransform;
            if (rect == null || _grid == null) return float.PositiveInfinity;
            Inventory inventory = _grid.GetInventory();
            int height = inventory != null ? inventory.GetHeight() : 0;
            int regularHeight;
            // On the player side, the regular height reported by ExtraSlotsCompatibility replaces
            // the full inventory height, so any extra rows it accounts for are left out.
            if (!_storage && inventory != null && ExtraSlotsCompatibility.TryGetRegularInventoryHeight(inventory, out regularHeight, true) && regularHeight > 0)
                height = regularHeight;
            RectTransform element = _grid.m_elementPrefab != null ? _grid.m_elementPrefab.GetComponent<RectTransform>() : null;
            float y = rect.rect.yMin;
            if (height > 0 && _grid.m_elementSpace > 0f && element != null)
            {
                // The element anchor's position within the grid rect, found by blending anchorMin
                // and anchorMax at the pivot.
                float anchor = Mathf.Lerp(element.anchorMin.y, element.anchorMax.y, element.pivot.y);
                y = rect.rect.yMin + rect.rect.height * anchor - (height - 1) * _grid.m_elementSpace + element.rect.yMin;
            }
            return _parent.InverseTransformPoint(rect.TransformPoint(new Vector3(0f, y, 0f))).y;
        }

        /// <summary>
        /// Storage rows sit ModuleGap plus a margin (6 units plus 7 screen pixels in local units)
        /// above the background bottom and may reach its top. Player rows take a center from
        /// UniversalSideModuleMirror with the toolbar's vertical bias, capped at the lowest grid
        /// row with a 2-unit margin.
        /// </summary>
        private bool TryGetStatRowCenterY(float backgroundBottomY, float backgroundTopY, float gridBottomY, out float centerY)
        {
            float toolbarMargin = _storage ? 6f + ToolbarLayout.ScreenPixelsToLocalUnits(_parent, 7f, true) : 2f;
            float preferredCenter = _storage ? backgroundBottomY + ModuleGap + toolbarMargin :
                UniversalSideModuleMirror.GetPlayerInsideCenterY(backgroundBottomY, gridBottomY, PlayerSortToolbarLayout.GetInsideVerticalBias());
            float maximum = _storage ? backgroundTopY : gridBottomY;
            return UniversalSideModuleMirror.TryGetInsideCenterY(backgroundBottomY, backgroundTopY, maximum, RowHeight, preferredCenter, toolbarMargin, out centerY);
        }

        /// <summary>
        /// Refreshes geometry, then measures the background edges in _parent local space. Storage
        /// results are raised by one more unit.
        /// </summary>
        internal bool TryGetInsideRowCenter(out float centerY)
        {
            centerY = 0f; ResolveGeometry();
            if (_background == null || _gridRoot == null) return false;
            _background.GetWorldCorners(_corners);
            float backgroundBottomY = _parent.InverseTransformPoint(_corners[0]).y;
            float backgroundTopY = _parent.InverseTransformPoint(_corners[1]).y;
            if (!TryGetStatRowCenterY(backgroundBottomY, backgroundTopY, GetLowestGridY(), out centerY)) return false;
            if (_storage) centerY += 1f;
            return true;
        }

        /// <summary>
        /// Only registered modules marked MirrorSupported can be held. A module without a mirror
        /// gets one on demand, appended to _ordered. The grab offset and real size are kept only
        /// when dragging an already placed mirror; otherwise the module centers on the pointer as a
        /// single row. The mirror is synced, brought to front and made invisible until
        /// UpdateHeldModule finds it inside the window.
        /// </summary>
        internal bool BeginHeldModule(Transform source, Vector2 point, bool fromMirror)
        {
            StatModuleRegistry.Entry entry = StatModuleRegistry.Find(source);
            if (source == null || entry == null || !entry.MirrorSupported || _root == null) return false;
            MirrorItem item; if (!_items.TryGetValue(source.GetInstanceID(), out item))
            {
                item = MakeItem(source);
                if (item == null) return false;
                _items.Add(source.GetInstanceID(), item); _ordered.Add(item);
            }
            Rect bounds = new Rect();
            bool usable = fromMirror && item.HasLayout && item.Root.gameObject.activeInHierarchy &&
                          StatModuleDockLayout.TryBounds(item.Root, _parent, out bounds);
            _heldSource = source; _heldGrabOffset = usable ? bounds.center - point : Vector2.zero;
            _heldVertical = usable && bounds.height > RowHeight + 1f; _heldSize = usable ? bounds.size : new Vector2(item.Width, RowHeight);
            SyncItem(item); item.Root.gameObject.SetActive(true); item.Root.SetAsLastSibling();
            item.DragVisibility.alpha = 0f; item.DragVisibility.blocksRaycasts = item.DragVisibility.interactable = false;
            return true;
        }

        /// <summary>
        /// Works only for the currently held source. Horizontal modules use the live mirror width,
        /// vertical ones the size captured at grab. Inside the window the mirror is drawn at the
        /// held bounds and the original stays hidden; outside, the source is added to
        /// _exposedSources so ApplySourceVisibility restores its original. Returns whether the
        /// module is inside.
        /// </summary>
        internal bool UpdateHeldModule(Transform source, Vector2 point, Rect window)
        {
            MirrorItem item; if (_heldSource != source || !_items.TryGetValue(source.GetInstanceID(), out item)) return false;
            Vector2 heldSize = _heldVertical ? _heldSize : new Vector2(item.Width, RowHeight);
            _heldInside = CompactModuleLayout.TryGetHeldBounds(window, point, _heldGrabOffset, heldSize, out _heldBounds);
            if (_heldInside) _exposedSources.Remove(source); else _exposedSources.Add(source);
            _visibleSources.Remove(source); ApplyHeldModule();
            _group.alpha = _visibleSources.Count > 0 ? 1f : 0f; _group.blocksRaycasts = _group.interactable = _visibleSources.Count > 0; ApplySourceVisibility();
            return _heldInside;
        }

        /// <summary>
        /// The held mirror is placed without animation, so it tracks the pointer exactly. Outside
        /// the window it stays active but fully transparent.
        /// </summary>
        private void ApplyHeldModule()
        {
            MirrorItem item; if (_heldSource == null || !_items.TryGetValue(_heldSource.GetInstanceID(), out item)) return;
            item.Root.gameObject.SetActive(true); item.DragVisibility.alpha = _heldInside ? 1f : 0f;
            item.DragVisibility.blocksRaycasts = item.DragVisibility.interactable = false;
            if (!_heldInside) return;
            PlaceMirror(item, _heldBounds, _heldVertical, false);
            _visibleSources.Add(_heldSource);
        }

        /// <summary>
        /// Held state is cleared before the optional relayout, so SyncAndLayout treats the module
        /// as a normal entry again. The relayout is skipped during InventoryUiBuilder refreshes or
        /// before the layout is ready.
        /// </summary>
        internal void EndHeldModule(bool refresh = true)
        {
            Transform source = _heldSource; _heldSource = null; _heldInside = false;
            if (source != null)
            {
                _exposedSources.Remove(source);
                MirrorItem item;
                if (_items.TryGetValue(source.GetInstanceID(), out item) && item.DragVisibility != null)
                {
                    item.DragVisibility.alpha = 1f;
                    item.DragVisibility.blocksRaycasts = item.DragVisibility.interactable = true;
                }
            }
            if (refresh && source != null && isActiveAndEnabled && _parent != null && _parent.gameObject.activeInHierarchy &&
                _opened && _layoutPrepared && _geometryStable && !InventoryUiBuilder.IsRefreshing) SyncAndLayout(false);
        }

        /// <summary>
        /// Hidden set = visible sources minus exposed ones. Everything else is restored first, then
        /// each remaining source is hidden.
        /// </summary>
        private void ApplySourceVisibility()
        {
            _sourcesToHide.Clear();
            foreach (Transform source in _visibleSources)
                if (!_exposedSources.Contains(source)) _sourcesToHide.Add(source);
            _hidden.RestoreExcept(_sourcesToHide);
            foreach (Transform source in _sourcesToHide) _hidden.Hide(source);
        }

        /// <summary>
        /// Timers are zeroed even when nothing can be laid out yet, so the first ready LateUpdate
        /// rescans and syncs immediately.
        /// </summary>
        internal void ForceModuleRefresh()
        {
            _nextScan = _nextSync = 0f;
            if (!_opened || !_layoutPrepared || !_geometryStable || !UniversalSideModuleMirror.HasMirrorArea(_storage)) return;
            Rescan();
            SyncAndLayout(true);
        }

        /// <summary>
        /// rightAlign follows the toolbar side even when the method fails. The lane spans the
        /// background width, inset on each side by 10 units plus 9 screen pixels in local units,
        /// and is 24 units tall around the row center. Example: background −300..300 with a 19-unit
        /// inset gives a lane from −281 to 281. Fails when the insets leave no width.
        /// </summary>
        private bool TryGetMirrorLane(out Rect lane, out bool rightAlign)
        {
            lane = new Rect(); rightAlign = _storage ? ModConfig.ContainerToolbarSide != null && ModConfig.ContainerToolbarSide.Value == ToolbarSide.DownLeft :
                ModConfig.PlayerInventoryToolbarSide != null && ModConfig.PlayerInventoryToolbarSide.Value == PlayerToolbarSide.DownLeft;
            float centerY;
            if (!_opened || !_layoutPrepared || !_geometryStable || !UniversalSideModuleMirror.IsExtended(_storage) ||
                !TryGetInsideRowCenter(out centerY)) return false;
            Rect bounds;
            if (!StatModuleDockLayout.TryBounds(_background, _parent, out bounds)) return false;
            float margin = EdgeMargin + ToolbarLayout.ScreenPixelsToLocalUnits(_parent, 9f, false);
            float left = bounds.xMin + margin, right = bounds.xMax - margin;
            // Storage with the DownRight toolbar widens the lane 4 units to the left.
            if (_storage && !rightAlign && ModConfig.ContainerToolbarSide != null && ModConfig.ContainerToolbarSide.Value == ToolbarSide.DownRight)
                left -= 4f;
            lane = Rect.MinMaxRect(left, centerY - ModuleGap, right, centerY + ModuleGap);
            return right > left;
        }

        /// <summary>
        /// A mirror is laid out only while its source is active and the original text still has a
        /// font and non-blank text.
        /// </summary>
        private static bool Usable(MirrorItem item)
        {
            return item.Source != null && item.Source.gameObject.activeInHierarchy && item.Root != null && item.Text != null &&
                   item.OriginalText != null && item.OriginalText.font != null && !string.IsNullOrWhiteSpace(item.OriginalText.text);
        }

        /// <summary>
        /// Copies font, style, clamped size, color and text every sync. Economy sources show
        /// EconomyInfoPresentation.MirrorIcon when set, drawn in white. Width is the icon width (27
        /// if an icon is shown) plus the text width, which is the preferred width rounded up plus 3
        /// and at least 10. Example: preferred width 41.2 gives text 45 and a total of 72 with an
        /// icon.
        /// </summary>
        private static void SyncItem(MirrorItem item)
        {
            item.Text.enableAutoSizing = false;
            if (item.Text.font != item.OriginalText.font) item.Text.font = item.OriginalText.font;
            item.Text.fontStyle = item.OriginalText.fontStyle;
            item.Text.fontSize = Mathf.Clamp(item.OriginalText.fontSize, 12f, 20f);
            item.Text.color = item.OriginalText.color;
            item.Text.text = item.OriginalText.text;
            bool hasOriginalIcon = item.Icon != null && item.OriginalImage != null && item.OriginalImage.sprite != null;
            if (item.Icon != null)
            {
                item.Icon.gameObject.SetActive(hasOriginalIcon);
                if (hasOriginalIcon)
                {
                    item.Icon.sprite = item.HasEconomyInfoPresentation ? EconomyInfoPresentation.MirrorIcon ?? item.OriginalImage.sprite : item.OriginalImage.sprite;
                    item.Icon.color = item.HasEconomyInfoPresentation ? Color.white : item.OriginalImage.color;
                }
            }
            float textWidth = Mathf.Max(EdgeMargin, Mathf.Ceil(item.Text.GetPreferredValues(item.Text.text).x) + 3f);
            float iconWidth = hasOriginalIcon ? IconSize + IconTextGap : 0f;
            item.Text.rectTransform.anchoredPosition = new Vector2(iconWidth, 0f);
            item.Text.rectTransform.sizeDelta = new Vector2(textWidth, RowHeight);
            item.Width = iconWidth + textWidth; item.Root.sizeDelta = new Vector2(item.Width, RowHeight);
        }

        /// <summary>
        /// The root is pinned at its parent's center with a 1 × 1 size, so mirror local positions
        /// are measured from that point. Mirrors never measured (Width 0) are synced even between
        /// value syncs.
        /// </summary>
        private void SyncAndLayout(bool syncValues)
        {
            _visibleSources.Clear();
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = Vector2.one; _root.localPosition = Vector3.zero;
            foreach (MirrorItem item in _ordered) if (Usable(item) && (syncValues || item.Width <= 0f)) SyncItem(item);

            Rect lane; bool alignRight;
            // Without a footer lane the take-all dock gets an empty rect and the footer is not
            // laid out.
            if (TryGetMirrorLane(out lane, out alignRight)) LayoutFooter(lane, alignRight);
            else if (TakeAllDock != null) TakeAllDock.ApplyCompact(new Rect());

            Rect bridge;
            // Only the player side has a bridge area.
            if (!_storage && ExtraSlotsWindowDock.TryGetBridge(_parent, out bridge)) LayoutBridge(bridge);
            // The held mirror is applied after the lanes, so it lands in _visibleSources before
            // inactive mirrors are switched off.
            ApplyHeldModule();
            // Mirrors not placed this pass are deactivated; the held one is spared so it can
            // reappear once dragged back inside.
            foreach (MirrorItem item in _ordered)
                if (item.Source != _heldSource && item.Root != null && !_visibleSources.Contains(item.Source)) item.Root.gameObject.SetActive(false);
            _group.alpha = _visibleSources.Count > 0 ? 1f : 0f; _group.blocksRaycasts = _group.interactable = _visibleSources.Count > 0;
            ApplySourceVisibility();
            UniversalSideModuleMirror.CompleteVisibilityHandoff(_storage);
        }

        /// <summary>
        /// While a footer preview is active, the stored plan and take-all rect are replayed rather
        /// than recomputed, so entries keep the gap opened for the dragged module.
        /// </summary>
        private void LayoutFooter(Rect lane, bool rightAlign)
        {
            if (_previewSource != null && !_previewBridge)
            {
                ApplyCompactPlan(_insertionPreview, false);
                if (TakeAllDock != null) TakeAllDock.ApplyCompact(_previewTakeAll);
                return;
            }
            List<CompactPlacement> entries = new List<CompactPlacement>(); Rect bounds, takeAllBounds;
            int ignoredIndex; float ignoredPosition;
            PlanCompactArea(lane, false, rightAlign, null, 0f, Vector2.zero, entries, out bounds, out takeAllBounds,
                            out ignoredIndex, out ignoredPosition);
            ApplyCompactPlan(entries, false);
            if (TakeAllDock != null) TakeAllDock.ApplyCompact(takeAllBounds);
        }

        /// <summary>
        /// Toolbar buttons become obstacles for the vertical bridge always, and for the footer only
        /// when CompactModuleLayout.ToolbarBlocksFooter reports that the toolbar's orientation and
        /// placement block it. Inactive buttons are ignored. Bounds are padded by 3 units
        /// vertically or 5 horizontally.
        /// </summary>
        private void CollectCompactObstacles(bool vertical, List<Rect> obstacles)
        {
            ToolbarSide side = _storage ? ModConfig.ContainerToolbarSide.Value :
                ToolbarLayout.ToToolbarSide(ModConfig.PlayerInventoryToolbarSide.Value);
            ToolbarPlacement placement = (_storage ? ModConfig.StorageToolbarPlacement : ModConfig.PlayerToolbarPlacement).Value;
            if (!vertical && !CompactModuleLayout.ToolbarBlocksFooter(ToolbarLayout.IsVertical(side), placement)) return;
            Transform toolbar = _parent.Find(_storage ? "VIT_ContainerToolbar" : "VIT_PlayerSortToolbar");
            if (toolbar == null || !toolbar.gameObject.activeInHierarchy) return;
            Button[] buttons = toolbar.GetComponentsInChildren<Button>(false);
            for (int i = 0; i < buttons.Length; i++)
            {
                RectTransform child = buttons[i].transform as RectTransform;
                Rect bounds;
                if (!StatModuleDockLayout.TryBounds(child, _parent, out bounds)) continue;
                obstacles.Add(CompactModuleLayout.Inflate(bounds, vertical ? ModuleGap * 0.25f : 5f));
            }
        }

        /// <summary>
        /// The bridge must fit the widest bridge module text, measured as mirror width minus icon
        /// width. The dock is asked to widen to that, and the lane is read again because its width
        /// may have changed.
        /// </summary>
        private void LayoutBridge(Rect lane)
        {
            float requiredWidth = 0f;
            for (int i = 0; i < _ordered.Count; i++)
            {
                MirrorItem item = _ordered[i];
                if (!Usable(item) || !StatModuleRegistry.UsesBridge(item.Source) || !UniversalSideModuleMirror.IsModuleEnabled(item.Source, _storage)) continue;
                requiredWidth = Mathf.Max(requiredWidth, item.Width - (item.Icon != null && item.Icon.gameObject.activeSelf ? IconSize + IconTextGap : 0f));
            }
            ExtraSlotsWindowDock.EnsureMirrorWidth(_parent, requiredWidth); ExtraSlotsWindowDock.TryGetBridge(_parent, out lane);
            if (_previewSource != null && _previewBridge) { ApplyCompactPlan(_insertionPreview, true); return; }
            List<CompactPlacement> entries = new List<CompactPlacement>(); Rect ignored, takeAll; int ignoredIndex; float ignoredPosition;
            PlanCompactArea(lane, true, false, null, 0f, Vector2.zero, entries, out ignored, out takeAll, out ignoredIndex, out ignoredPosition);
            ApplyCompactPlan(entries, true);
        }

        /// <summary>
        /// Looked up by name on every access; always null for the player side.
        /// </summary>
        private TakeAllButtonDock TakeAllDock { get { return _storage && _parent != null ? _parent.Find("VIT_TakeAll")?.GetComponent<TakeAllButtonDock>() : null; } }

        /// <summary>
        /// Returns −1 when there is no registry entry or config, or the stored value is negative,
        /// so the planner uses its default edge; otherwise the value is passed through
        /// CompactModuleLayout.Edge.
        /// </summary>
        private static float SavedCompactPosition(MirrorItem item, bool vertical)
        {
            StatModuleRegistry.Entry entry = StatModuleRegistry.Find(item.Source);
            ConfigEntry<float> configured = vertical ? entry != null ? entry.BridgePosition : null :
                entry != null ? entry.CompactPosition : null;
            float value = configured == null ? -1f : configured.Value;
            return value >= 0f ? CompactModuleLayout.Edge(value) : -1f;
        }

        /// <summary>
        /// Plans entry bounds for one lane and adds the placed entries to result. The take-all dock
        /// is placed first when it wants the inside or is the previewed object, which lets its
        /// padded rect block modules. With a preview, CompactModuleLayout.TryInsertion opens a slot
        /// at the pointer and reports the target and insertion index; otherwise TryLayout places
        /// the entries. Returns whether planning succeeded.
        /// </summary>
        private bool PlanCompactArea(
            Rect lane, bool vertical, bool rightAlign, Transform preview, float position,
            Vector2 previewSize, List<CompactPlacement> result, out Rect target, out Rect takeAllBounds,
            out int insertionIndex, out float insertionPosition, Vector2? pointer = null)
        {
            target = takeAllBounds = new Rect(); insertionIndex = 0; insertionPosition = position;
            List<Rect> obstacles = new List<Rect>(); CollectCompactObstacles(vertical, obstacles);
            TakeAllButtonDock dock = vertical ? null : TakeAllDock;
            bool previewTakeAll = preview != null && dock != null && preview == dock.transform;
            if (dock != null && (previewTakeAll || dock.WantsInside))
            {
                Rect insideTakeAll;
                // The inside take-all is valid only if its top is at or below the lowest grid row
                // and it overlaps no toolbar button; previewing an invalid take-all fails the
                // whole plan.
                bool valid = dock.TryGetInsideBounds(out insideTakeAll) && insideTakeAll.yMax <= GetLowestGridY();
                for (int i = 0; i < obstacles.Count; i++) if (valid && insideTakeAll.Overlaps(obstacles[i])) valid = false;
                if (valid)
                {
                    takeAllBounds = insideTakeAll;
                    obstacles.Add(CompactModuleLayout.Inflate(insideTakeAll, ModuleGap));
                    if (previewTakeAll) target = insideTakeAll;
                }
                else if (previewTakeAll) return false;
            }

            List<MirrorItem> visible = new List<MirrorItem>();
            for (int i = 0; i < _ordered.Count; i++)
            {
                MirrorItem other = _ordered[i];
                // The previewed, currently previewing and held modules are left out, along with
                // modules of the other lane type and those failing IsModuleEnabled.
                if (other.Source != preview && other.Source != _previewSource && other.Source != _heldSource &&
                    Usable(other) && StatModuleRegistry.UsesBridge(other.Source) == vertical && UniversalSideModuleMirror.IsModuleEnabled(other.Source, _storage))
                    visible.Add(other);
            }
            List<Vector2> sizes = new List<Vector2>();
            List<float> savedPositions = new List<float>();
            for (int i = 0; i < visible.Count; i++)
            {
                MirrorItem item = visible[i];
                // Bridge entries span the lane width and are 52 units tall; footer entries use
                // their synced width and row height.
                sizes.Add(vertical ? new Vector2(lane.width, 52f) : new Vector2(item.Width, RowHeight));
                float saved = SavedCompactPosition(item, vertical);
                // Without a saved position, entries default to the right edge (1) when
                // right-aligned and to the left edge (0) otherwise.
                savedPositions.Add(saved >= 0f ? saved : !vertical && rightAlign ? 1f : 0f);
            }
            float gap = vertical ? 8f : ModuleGap;
            bool previewFlow = preview != null && !previewTakeAll;
            List<Rect> entryBounds = new List<Rect>();
            int previewIndex = -1; bool placed;
            if (previewFlow)
            {
                if (!pointer.HasValue || !CompactModuleLayout.TryInsertion(lane, sizes, savedPositions, previewSize, position,
                                                                          pointer.Value, vertical, gap, obstacles, out previewIndex,
                                                                          entryBounds, out target, out insertionPosition)) return false;
                Transform next = previewIndex < visible.Count ? visible[previewIndex].Source : null;
                insertionIndex = StatModuleRegistry.GetInsertionIndex(StatModuleRegistry.Find(preview), next, vertical);
                placed = true;
            }
            else placed = CompactModuleLayout.TryLayout(lane, sizes, savedPositions, vertical, gap, obstacles, entryBounds);
            // With a preview, entryBounds holds one extra slot at previewIndex. Later indices map
            // back by one: with A, B, C and previewIndex 1, bounds 0→A, 1 skipped, 2→B, 3→C.
            // Entries given zero width or height are left out, so SyncAndLayout deactivates them.
            for (int i = 0; i < entryBounds.Count; i++)
            {
                if (previewFlow && i == previewIndex) continue;
                MirrorItem item = visible[previewFlow && i > previewIndex ? i - 1 : i];
                if (entryBounds[i].width > 0f && entryBounds[i].height > 0f)
                    result.Add(new CompactPlacement { Item = item, Bounds = entryBounds[i] });
            }
            return placed;
        }

        /// <summary>
        /// Moves animate while a preview is active or during the 0.4 s after it ends. The previewed
        /// module itself never animates.
        /// </summary>
        private void ApplyCompactPlan(List<CompactPlacement> plan, bool vertical)
        {
            for (int i = 0; i < plan.Count; i++)
            {
                CompactPlacement entry = plan[i];
                PlaceMirror(entry.Item, entry.Bounds, vertical, (_previewSource != null || Time.unscaledTime < _compactReflowUntil) && entry.Item.Source != _previewSource);
                _visibleSources.Add(entry.Item.Source);
            }
        }

        /// <summary>
        /// Sets size and center position in one step. Animation blends from the position recorded
        /// at the first placement this frame, so repeated calls in one frame do not compound. It
        /// snaps when within 0.1 units. A first placement or an inactive mirror always snaps.
        /// </summary>
        private static void PlaceMirror(MirrorItem item, Rect bounds, bool vertical, bool animate)
        {
            item.Root.pivot = item.Root.anchorMax = item.Root.anchorMin = new Vector2(0.5f, 0.5f); item.Root.sizeDelta = bounds.size;
            Vector3 target = new Vector3(bounds.center.x, bounds.center.y, 0f);
            if (animate && item.HasLayout && item.Root.gameObject.activeInHierarchy)
            {
                if (item.MotionFrame != Time.frameCount) { item.MotionFrame = Time.frameCount; item.FrameStartPosition = item.Root.localPosition; }
                float blend = 1f - Mathf.Exp(-CompactReflowSpeed * Time.unscaledDeltaTime);
                Vector3 position = Vector3.Lerp(item.FrameStartPosition, target, blend);
                item.Root.localPosition = (position - target).sqrMagnitude < .01f ? target : position;
            }
            else item.Root.localPosition = target;
            item.HasLayout = true; item.Root.gameObject.SetActive(true);

            RectTransform textRect = item.Text.rectTransform;
            textRect.pivot = textRect.anchorMax = textRect.anchorMin = new Vector2(vertical ? 0.5f : 0f, 0.5f);
            item.Text.enableAutoSizing = false;
            item.Text.fontSize = Mathf.Clamp(item.OriginalText.fontSize, 12f, 20f);
            item.Text.alignment = vertical ? TMPro.TextAlignmentOptions.Center : TMPro.TextAlignmentOptions.MidlineLeft;
            // Vertical bridge layout centers the text 15 units below the middle, with the icon 8
            // units above.
            if (vertical)
            {
                textRect.sizeDelta = new Vector2(bounds.width, 22f);
                textRect.anchoredPosition = new Vector2(0f, -15f);
            }
            else
            {
                item.Text.fontSize = Mathf.Clamp(item.OriginalText.fontSize, 12f, 20f);
                float iconWidth = item.Icon != null && item.Icon.gameObject.activeSelf ? IconSize + IconTextGap : 0f;
                textRect.sizeDelta = new Vector2(item.Width - iconWidth, RowHeight);
                textRect.anchoredPosition = new Vector2(iconWidth, 0f);
            }
            if (item.Icon != null)
            {
                RectTransform iconRect = item.Icon.rectTransform;
                iconRect.pivot = iconRect.anchorMax = iconRect.anchorMin = new Vector2(vertical ? 0.5f : 0f, 0.5f);
                iconRect.anchoredPosition = new Vector2(0f, vertical ? 8f : 0f);
            }
        }

        /// <summary>
        /// Succeeds only for storage with a footer lane that contains the point; bounds receives
        /// the inside rect the take-all dock would occupy.
        /// </summary>
        internal bool TryGetTakeAllInsertion(Vector2 point, out Rect bounds)
        {
            bounds = new Rect(); TakeAllButtonDock dock = TakeAllDock; Rect lane; bool rightAlign;
            if (dock == null || !TryGetMirrorLane(out lane, out rightAlign) || !lane.Contains(point)) return false;
            List<CompactPlacement> ignored = new List<CompactPlacement>(); Rect takeAll; int index; float position;
            return PlanCompactArea(lane, false, rightAlign, dock.transform, 0f, Vector2.zero, ignored, out bounds, out takeAll, out index, out position);
        }

        /// <summary>
        /// Ending a preview opens the 0.4 s reflow window, so entries glide back instead of
        /// jumping.
        /// </summary>
        internal void ClearInsertionPreview(bool refresh = true)
        {
            bool wasPreviewing = _previewSource != null || _insertionPreview.Count > 0;
            _previewSource = null; _insertionPreview.Clear();
            if (wasPreviewing) _compactReflowUntil = Time.unscaledTime + CompactReflowDuration;
            if (refresh && wasPreviewing && isActiveAndEnabled && _parent != null && _parent.gameObject.activeInHierarchy &&
                _opened && _layoutPrepared && _geometryStable && !InventoryUiBuilder.IsRefreshing) SyncAndLayout(false);
        }

        /// <summary>
        /// On success the plan is stored as the active preview and the layout is redone at once; on
        /// failure any existing preview is cleared with a refresh.
        /// </summary>
        internal bool TryGetInsertion(Transform source, Vector2 point, out int index, out Rect slot, out bool bridgeTarget, out float position)
        {
            List<CompactPlacement> plan = new List<CompactPlacement>();
            Rect takeAll;
            if (!BuildInsertion(source, point, out index, out slot, out bridgeTarget, out position, plan, out takeAll))
            {
                ClearInsertionPreview(); return false;
            }
            _previewSource = source; _previewBridge = bridgeTarget; _previewTakeAll = takeAll;
            _insertionPreview.Clear(); _insertionPreview.AddRange(plan); SyncAndLayout(false);
            return true;
        }

        /// <summary>
        /// On the player side the bridge is tried first and takes precedence whenever it contains
        /// the point; otherwise the footer lane must. Width comes from the synced mirror when one
        /// exists, else from an estimate based on the original text.
        /// </summary>
        private bool BuildInsertion(Transform source, Vector2 point, out int index, out Rect slot, out bool bridgeTarget, out float position,
                                    List<CompactPlacement> plan, out Rect takeAll)
        {
            index = 0; slot = new Rect(); bridgeTarget = false; position = 0f; takeAll = new Rect();
            if (source == null) return false; StatModuleRegistry.Entry entry = StatModuleRegistry.Find(source);
            if (entry != null && !entry.MirrorSupported) return false;
            if (!_opened || !_layoutPrepared || !_geometryStable) return false;
            bool rightAlign = false;
            Rect lane;
            if (!_storage && ExtraSlotsWindowDock.TryGetBridge(_parent, out lane) && lane.Contains(point)) bridgeTarget = true;
            else if (!TryGetMirrorLane(out lane, out rightAlign) || !lane.Contains(point)) return false;

            MirrorItem item;
            float width;
            if (_items.TryGetValue(source.GetInstanceID(), out item) && Usable(item)) { SyncItem(item); width = item.Width; }
            else
            {
                TMP_Text original = FindText(source);
                if (original == null || original.font == null || string.IsNullOrWhiteSpace(original.text)) return false;
                float fontSize = Mathf.Clamp(original.fontSize, 12f, 20f);
                Vector2 preferred = original.GetPreferredValues(original.text, float.PositiveInfinity, RowHeight);
                // The preferred width is scaled to the clamped mirror font size. Example: font
                // size 24 with preferred width 60 gives 60 × 20/24 = 50, then 53 after rounding
                // and padding, and 80 with an icon.
                width = Mathf.Max(EdgeMargin, Mathf.Ceil(preferred.x * fontSize / Mathf.Max(1f, original.fontSize)) + 3f);
                if (FindIcon(source) != null) width += IconSize + IconTextGap;
            }
            Vector2 size = bridgeTarget ? new Vector2(lane.width, 52f) : new Vector2(width, RowHeight);
            // The pointer is turned into a lane position through CompactModuleLayout.Position and
            // Edge; the planner may adjust it through the same out parameter.
            position = CompactModuleLayout.Edge(CompactModuleLayout.Position(lane, size, point, bridgeTarget));
            return PlanCompactArea(lane, bridgeTarget, rightAlign, source, position, size, plan, out slot, out takeAll, out index, out position, point);
        }

        /// <summary>
        /// Unregistered sources get order 100.
        /// </summary>
        private static int GetOrder(Transform source) { StatModuleRegistry.Entry entry = StatModuleRegistry.Find(source); return entry != null ? entry.Order.Value : 100; }

        /// <summary>
        /// Restores originals for sources that no longer pass IsModuleEnabled, then calls
        /// ReleaseOnDestroy for the rest.
        /// </summary>
        private void OnDestroy()
        {
            _visibleSources.RemoveWhere(source => !UniversalSideModuleMirror.IsModuleEnabled(source, _storage));
            _hidden.RestoreExcept(_visibleSources); _hidden.ReleaseOnDestroy();
        }

        /// <summary>
        /// Width stays 0 until the first SyncItem. HasLayout stays false until the first
        /// PlaceMirror, so that first placement snaps. MotionFrame starts at −1 so the first
        /// animated frame records its start position.
        /// </summary>
        private sealed class MirrorItem
        {
            internal Transform Source;
            internal RectTransform Root;
            internal Image Icon;
            internal TextMeshProUGUI Text;
            internal TMP_Text OriginalText;
            internal Image OriginalImage;
            internal float Width;
            internal bool HasArmorTooltip, HasWeightTooltip, HasEconomyInfoPresentation, HasLayout;
            internal Vector3 FrameStartPosition;
            internal int MotionFrame = -1;
            internal CanvasGroup DragVisibility;
        }

        /// <summary>
        /// One planned entry: the mirror and its bounds in the lane's coordinate space.
        /// </summary>
        private struct CompactPlacement
        {
            internal MirrorItem Item;
            internal Rect Bounds;
        }
    }
}
