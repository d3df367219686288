/*
 * Tracks small icon-and-text readouts inside the player and storage inventory windows, keyed by
 * transform and tied to config entries for display mode, dock side, order and compact positions.
 * Discover scans a window's direct children, Register vets a candidate with IsCompactModule and
 * gives it a stable id, and ForWindow lists a window's entries while pruning those whose objects
 * were destroyed. InventoryStatModules lets outside code register a module under its own id.
 * CompactModuleLayout is rectangle math that places module sizes along a lane around obstacles and
 * picks where a dragged module would be inserted. ToolbarTargetCorners and MirrorDropMarker draw
 * corner brackets around a target rect.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class StatModuleRegistry
    {
        /// <summary>
        /// Entries stay here after their objects are destroyed, and are removed only by the next
        /// ForWindow call.
        /// </summary>
        private static readonly Dictionary<Transform, Entry> Entries = new Dictionary<Transform, Entry>();

        internal sealed class Entry
        {
            /// <summary>
            /// Bridge and BridgePosition are null for storage entries. MirrorSupported is false
            /// only for a native trash source when RecyclePlusCompatibility reports no mirror
            /// support.
            /// </summary>
            internal string Id; internal RectTransform Source, Window;
            internal bool Storage, MirrorSupported; internal ConfigEntry<StatDisplayMode> Mode;
            internal ConfigEntry<StatDockPosition> Position; internal ConfigEntry<int> Order;
            internal ConfigEntry<bool> Bridge;
            internal ConfigEntry<float> CompactPosition, BridgePosition;
        }

        /// <summary>
        /// Returns null for a null or unregistered source.
        /// </summary>
        internal static Entry Find(Transform source) =>
            source != null && Entries.TryGetValue(source, out var entry) ? entry : null;

        /// <summary>
        /// Only strict descendants of the window qualify, and never objects named with the VIT_
        /// prefix used by the marker objects this code creates.
        /// </summary>
        internal static bool IsCompactModule(RectTransform source, RectTransform window)
        {
            if (source == null || window == null || source == window ||
                !source.IsChildOf(window) || source.name.StartsWith("VIT_", StringComparison.Ordinal))
            {
                return false;
            }
            // Trash sources are judged on their own rect size, up to 180 by 150, and need only a
            // text and an icon.
            if (RecyclePlusCompatibility.IsSource(source))
            {
                return source.rect.width > 0f && source.rect.width <= 180f &&
                    source.rect.height > 0f && source.rect.height <= 150f &&
                    UniversalSideModuleFollower.FindText(source) != null &&
                    UniversalSideModuleFollower.FindIcon(source) != null;
            }
            if (source.GetComponentInChildren<InventoryGrid>(true) != null ||
                source.GetComponentInChildren<InventoryElement>(true) != null)
            {
                return false;
            }
            // Any Selectable that is not a Button, such as a Toggle or Slider, disqualifies the
            // candidate.
            foreach (Selectable selectable in source.GetComponentsInChildren<Selectable>(true))
            {
                if (!(selectable is Button)) return false;
            }
            // Other candidates must fit 180 by 100 in window space and show non-blank text with a
            // font, plus an icon with a sprite.
            return StatModuleDockLayout.TryModuleBounds(source, window, out Rect bounds) &&
                bounds.width <= 180f && bounds.height <= 100f &&
                UniversalSideModuleFollower.FindText(source) is TMP_Text text &&
                text.font != null && !string.IsNullOrWhiteSpace(text.text) &&
                UniversalSideModuleFollower.FindIcon(source) is Image icon &&
                icon.sprite != null;
        }

        internal static bool IsNativeTrash(Transform source) =>
            RecyclePlusCompatibility.IsSource(source);

        /// <summary>
        /// Uses the background reported by StatModuleBackgroundRotation if there is one. Otherwise
        /// it picks the largest enabled, visible, sprite-backed image other than the icon whose
        /// window-space rect covers the text's center but not the icon's center. It returns null
        /// when the text or icon is missing or no image qualifies.
        /// </summary>
        internal static Image FindFlagBackground(RectTransform source, RectTransform window)
        {
            if (StatModuleBackgroundRotation.FindBackground(source) is Image shared) return shared;
            TMP_Text text = UniversalSideModuleFollower.FindText(source);
            Image icon = UniversalSideModuleFollower.FindIcon(source);
            if (text == null || icon == null) return null;
            // Both centers are converted into the window's local space so they can be tested
            // against image bounds computed relative to the same window.
            Vector2 textCenter = window.InverseTransformPoint(
                text.rectTransform.TransformPoint(text.rectTransform.rect.center));
            Vector2 iconCenter = window.InverseTransformPoint(
                icon.rectTransform.TransformPoint(icon.rectTransform.rect.center));
            Image best = null;
            float bestArea = 0f;
            foreach (Image image in source.GetComponentsInChildren<Image>(true))
            {
                if (image == icon || image.sprite == null || !image.enabled ||
                    image.color.a <= 0f ||
                    !StatModuleDockLayout.TryImageBounds(image, window, out Rect rect) ||
                    !(rect.Contains(textCenter) && !rect.Contains(iconCenter))) continue;
                float area = rect.width * rect.height;
                if (area <= bestArea) continue;
                best = image;
                bestArea = area;
            }
            return best;
        }

        /// <summary>
        /// Returns the existing entry only when it belongs to the same window; a source already
        /// claimed by another window yields null. Armor (player only) and Weight map to fixed
        /// config entries and everything else gets per-id entries. Default orders are 0 for weight,
        /// 10 for armor and 20 otherwise.
        /// </summary>
        internal static Entry Register(RectTransform source, RectTransform window, bool storage,
            string explicitId = null)
        {
            Entry existing = Find(source);
            if (existing != null) return existing.Window == window ? existing : null;
            if (!IsCompactModule(source, window)) return null;
            bool armor = !storage && source == window.Find("Armor"),
                weight = source == window.Find("Weight");
            StatModuleIdentity identity = source.GetComponent<StatModuleIdentity>();
            string id = explicitId ?? (identity != null ? identity.Id : null);
            // Without an explicit or stored id, builds a path from the source up to, but
            // excluding, the InventoryGui transform. Each name has (Clone) removed and gets a #n
            // suffix, where n counts earlier siblings with the same raw name. Example: the second
            // child named Stat under root/Player gives root/Player/Stat#1.
            if (string.IsNullOrWhiteSpace(id))
            {
                var path = new List<string>();
                Transform stop = InventoryGui.instance != null ? InventoryGui.instance.transform : null;
                for (Transform node = source; node != null && node != stop; node = node.parent)
                {
                    string name = node.name.Replace("(Clone)", string.Empty);
                    int duplicate = 0;
                    if (node.parent != null)
                    {
                        foreach (Transform child in node.parent)
                        {
                            if (child == node) break;
                            if (child.name == node.name) duplicate++;
                        }
                    }
                    path.Add(name + (duplicate > 0 ? "#" + duplicate : string.Empty));
                }
                // Names were gathered leaf first, so reversing puts them in root-to-leaf order.
                path.Reverse();
                id = string.Join("/", path);
            }
            // If a different source in this window already holds the id, the newcomer is refused
            // so that two objects never share one set of config entries.
            foreach (Entry other in ForWindow(window))
                if (other.Id == id && other.Source != source) return null;
            // Storing the id on the object lets a later registration of the same object reuse it
            // instead of rebuilding the path.
            if (identity == null) identity = source.gameObject.AddComponent<StatModuleIdentity>();
            identity.Id = id;
            ConfigEntry<StatDisplayMode> mode = armor ? ModConfig.PlayerArmorDisplay
                : weight ? (storage ? ModConfig.StorageWeightDisplay : ModConfig.PlayerWeightDisplay)
                : ModConfig.GetExternalModuleMode(storage, id);
            ConfigEntry<StatDockPosition> side = armor ? ModConfig.PlayerArmorDock
                : weight ? (storage ? ModConfig.StorageWeightDock : ModConfig.PlayerWeightDock)
                : ModConfig.GetExternalModulePosition(storage, id);
            ConfigEntry<int> order = ModConfig.GetModuleOrder(storage, id, weight ? 0 : armor ? 10 : 20);
            // A missing config entry aborts registration before anything is added to the registry.
            if (mode == null || side == null || order == null) return null;
            var entry = new Entry
            {
                Id = id, Source = source, Window = window, Storage = storage,
                Mode = mode, Position = side, Order = order,
                Bridge = storage ? null : ModConfig.GetModuleBridge(id),
                CompactPosition = ModConfig.GetCompactPosition(storage, id),
                BridgePosition = storage ? null : ModConfig.GetCompactPosition(false, id, true),
                MirrorSupported = !IsNativeTrash(source) || RecyclePlusCompatibility.MirrorSupported
            };
            Entries[source] = entry;
            return entry;
        }

        /// <summary>
        /// Returns a new list and, as a side effect, drops entries whose Source or Window is
        /// destroyed. Removal waits until after the loop because the dictionary cannot change while
        /// it is being enumerated.
        /// </summary>
        internal static List<Entry> ForWindow(RectTransform window)
        {
            var result = new List<Entry>();
            var stale = new List<Transform>();
            foreach (var pair in Entries)
            {
                if (pair.Value.Source == null || pair.Value.Window == null)
                    stale.Add(pair.Key);
                else if (pair.Value.Window == window)
                    result.Add(pair.Value);
            }
            foreach (Transform source in stale) Entries.Remove(source);
            return result;
        }

        /// <summary>
        /// Player windows register the RecyclePlus trash source first. Direct active children are
        /// then vetted, and already-registered active entries are appended at the end, which covers
        /// modules registered through the API that are not direct children.
        /// </summary>
        internal static List<Transform> Discover(RectTransform window, bool storage)
        {
            var result = new List<Transform>();
            if (window == null) return result;
            RectTransform source = storage ? null : RecyclePlusCompatibility.GetSource(window);
            if (source != null && Register(source, window, false) != null) result.Add(source);
            foreach (Transform child in window)
            {
                RectTransform rect = child as RectTransform;
                // A child without a RectTransform becomes null here, and IsCompactModule rejects
                // it.
                if (!child.gameObject.activeInHierarchy || !IsCompactModule(rect, window)) continue;
                if (Find(child) == null && child != window.Find("Armor") && child != window.Find("Weight"))
                {
                    // Unregistered children other than Armor and Weight must also have a flag
                    // background just right of or just below the window's background panel.
                    Image flag = FindFlagBackground(rect, window);
                    RectTransform background = storage ? InventoryUiBuilder.FindStorageBackground(window)
                        : InventoryUiBuilder.FindPlayerBackground(window);
                    if (flag == null || !StatModuleDockLayout.TryImageBounds(flag, window, out Rect flagBounds) ||
                        !StatModuleDockLayout.TryBounds(background, window, out Rect backgroundBounds)) continue;
                    // The right test takes a flag that passes the background's right edge, starts
                    // within 120 units of it, and overlaps it vertically. Example: background xMax
                    // 400 and flag spanning 410 to 480 counts as right.
                    bool right = flagBounds.xMax > backgroundBounds.xMax &&
                        flagBounds.xMin < backgroundBounds.xMax + 120f &&
                        flagBounds.yMax >= backgroundBounds.yMin && flagBounds.yMin <= backgroundBounds.yMax;
                    bool below = flagBounds.yMin < backgroundBounds.yMin &&
                        flagBounds.yMax > backgroundBounds.yMin - 120f &&
                        flagBounds.xMax >= backgroundBounds.xMin && flagBounds.xMin <= backgroundBounds.xMax;
                    if (!right && !below) continue;
                }
                // FindText is non-null here because IsCompactModule required it. Rich-text tags
                // are stripped before the digit check.
                string text = System.Text.RegularExpressions.Regex.Replace(
                    UniversalSideModuleFollower.FindText(child).text, "<[^>]*>", string.Empty);
                bool containsNumber = false;
                foreach (char c in text) if (char.IsDigit(c)) { containsNumber = true; break; }
                // Text without a digit is skipped, except for a native trash source.
                if (!containsNumber && !IsNativeTrash(child)) continue;
                if (Register(rect, window, storage) != null && !result.Contains(child))
                    result.Add(child);
            }
            foreach (Entry entry in ForWindow(window))
                if (entry.Source.gameObject.activeInHierarchy && !result.Contains(entry.Source))
                    result.Add(entry.Source);
            return result;
        }

        /// <summary>
        /// True only for player entries whose bridge setting is on while ExtraSlotsWindowDock is
        /// attached.
        /// </summary>
        internal static bool UsesBridge(Transform source)
        {
            Entry entry = Find(source);
            return entry != null && !entry.Storage && entry.Bridge?.Value == true &&
                ExtraSlotsWindowDock.IsAttached;
        }

        /// <summary>
        /// Takes the ordered lane without moved, inserts moved at the clamped index, then renumbers
        /// every Order from 0 so orders stay dense. Example: A(0) and B(5) with C inserted at 1
        /// become A=0, C=1, B=2.
        /// </summary>
        internal static void Insert(Entry moved, int index, bool bridge = false)
        {
            List<Entry> modules = OrderedCompact(moved, bridge);
            modules.Insert(Mathf.Clamp(index, 0, modules.Count), moved);
            // The bridge flag is set after the lane list is built; the list already excludes
            // moved, so this cannot affect which lane was used.
            if (moved.Bridge != null) moved.Bridge.Value = bridge;
            for (int i = 0; i < modules.Count; i++) modules[i].Order.Value = i;
        }

        /// <summary>
        /// Gives the index of before in the same ordered list that Insert uses, or the end of the
        /// list when before is null or absent. Passing the result to Insert puts moved directly
        /// ahead of before.
        /// </summary>
        internal static int GetInsertionIndex(Entry moved, Transform before, bool bridge)
        {
            if (moved == null) return 0;
            List<Entry> modules = OrderedCompact(moved, bridge);
            int index = before != null
                ? modules.FindIndex(entry => entry.Source == before) : -1;
            return index >= 0 ? index : modules.Count;
        }

        /// <summary>
        /// Keeps the MirrorInside entries of moved's window, except moved, whose bridge use matches
        /// bridge. They are sorted by Order with an ordinal Id tiebreak, so equal orders still give
        /// a fixed sequence.
        /// </summary>
        private static List<Entry> OrderedCompact(Entry moved, bool bridge)
        {
            List<Entry> modules = ForWindow(moved.Window);
            modules.RemoveAll(entry => !(entry != moved && entry.Mode.Value == StatDisplayMode.MirrorInside)
                || UsesBridge(entry.Source) != bridge);
            modules.Sort((a, b) => a.Order.Value != b.Order.Value
                ? a.Order.Value.CompareTo(b.Order.Value) : string.CompareOrdinal(a.Id, b.Id));
            return modules;
        }
    }

    public static class InventoryStatModules
    {
        /// <summary>Registers a compact stat module with the player or storage inventory window.</summary>
        public static bool Register(GameObject source, bool storage, string stableId)
        {
            // Storage modules go to root/Player/Container and player modules to root/Player, with
            // the caller's id stored under an API/ prefix. A missing window or a failed check
            // returns false.
            InventoryGui gui = InventoryGui.instance;
            if (source == null || gui == null || string.IsNullOrWhiteSpace(stableId)) return false;
            var window = gui.transform.Find(storage ? "root/Player/Container" : "root/Player") as RectTransform;
            return StatModuleRegistry.Register(source.transform as RectTransform, window, storage, "API/" + stableId) != null;
        }
    }

    internal static class CompactModuleLayout
    {
        internal static bool ToolbarBlocksFooter(bool vertical, ToolbarPlacement placement) =>
            !vertical && placement == ToolbarPlacement.Inside;

        /// <summary>
        /// Snaps a 0 to 1 position to the nearer end; exactly 0.5 snaps to 0.
        /// </summary>
        internal static float Edge(float position) => position > 0.5f ? 1f : 0f;

        /// <summary>
        /// On valid input, bounds is always the size-sized rect centered at pointer plus
        /// grabOffset. The return value only says whether the pointer lies inside the window, edges
        /// included. Non-finite values or non-positive sizes return false with default bounds.
        /// </summary>
        internal static bool TryGetHeldBounds(Rect window, Vector2 pointer, Vector2 grabOffset,
            Vector2 size, out Rect bounds)
        {
            bounds = default;
            if (!Finite(window.x) || !Finite(window.y) || !Finite(window.width) || !Finite(window.height) ||
                !Finite(pointer.x) || !Finite(pointer.y) || !Finite(grabOffset.x) || !Finite(grabOffset.y) ||
                !Finite(size.x) || !Finite(size.y) || window.width <= 0f || window.height <= 0f ||
                size.x <= 0f || size.y <= 0f) return false;
            Vector2 center = pointer + grabOffset;
            bounds = new Rect(center.x - size.x * 0.5f, center.y - size.y * 0.5f, size.x, size.y);
            return pointer.x >= window.xMin && pointer.x <= window.xMax &&
                   pointer.y >= window.yMin && pointer.y <= window.yMax;
        }

        /// <summary>
        /// Inverts the start mapping in TryPlace: horizontal 0 is the left end and vertical 0 is
        /// the top. Example: lane x 0 to 200, size 40 and point.x 100 give (100 - 0 - 20) / 160 =
        /// 0.5.
        /// </summary>
        internal static float Position(Rect lane, Vector2 size, Vector2 point, bool vertical)
        {
            float range = vertical ? lane.height - size.y : lane.width - size.x;
            if (range <= 0f) return 0f;
            return Mathf.Clamp01(vertical
                ? (lane.yMax - size.y * 0.5f - point.y) / range
                : (point.x - lane.xMin - size.x * 0.5f) / range);
        }

        internal static Rect Inflate(Rect rect, float gap) =>
            Rect.MinMaxRect(rect.xMin - gap, rect.yMin - gap, rect.xMax + gap, rect.yMax + gap);

        /// <summary>
        /// Besides the preferred start, tries both lane ends and spots flush against each
        /// obstacle's near and far side. It keeps the free, in-lane candidate closest to the
        /// preferred start. Example: lane 0 to 200, size 40 and position 0.5 give start 80; with an
        /// obstacle from 70 to 110 the options are 30 and 110, and 110 wins at distance 30.
        /// </summary>
        internal static bool TryPlace(Rect lane, Vector2 size, float position, bool vertical,
            List<Rect> obstacles, out Rect result)
        {
            result = default;
            if (!Finite(lane.x) || !Finite(lane.y) || !Finite(lane.width) || !Finite(lane.height) ||
                !Finite(size.x) || !Finite(size.y) || !Finite(position) ||
                size.x <= 0f || size.y <= 0f ||
                size.x > lane.width || size.y > lane.height) return false;
            float min = vertical ? lane.yMin : lane.xMin;
            float max = vertical ? lane.yMax - size.y : lane.xMax - size.x;
            // Vertical lanes run top-down, so position 0 gives the highest start.
            float start = vertical
                ? Mathf.Lerp(max, min, Mathf.Clamp01(position))
                : Mathf.Lerp(min, max, Mathf.Clamp01(position));
            var starts = new List<float> { start, min, max };
            foreach (Rect obstacle in obstacles)
            {
                starts.Add(vertical ? obstacle.yMin - size.y : obstacle.xMin - size.x);
                starts.Add(vertical ? obstacle.yMax : obstacle.xMax);
            }
            bool found = false;
            float best = float.PositiveInfinity, chosen = start;
            foreach (float candidateStart in starts)
            {
                if (!Finite(candidateStart) || candidateStart < min || candidateStart > max) continue;
                // The cross axis is always centered on the lane.
                Rect candidate = vertical
                    ? new Rect(lane.center.x - size.x * 0.5f, candidateStart, size.x, size.y)
                    : new Rect(candidateStart, lane.center.y - size.y * 0.5f, size.x, size.y);
                bool blocked = false;
                foreach (Rect obstacle in obstacles)
                    if (candidate.Overlaps(obstacle)) { blocked = true; break; }
                if (blocked) continue;
                float distance = Mathf.Abs(candidateStart - start);
                // On equal distance, horizontal lanes keep the lower start and vertical lanes keep
                // the higher one.
                if (found && (distance > best || (distance == best &&
                    (vertical ? candidateStart <= chosen : candidateStart >= chosen)))) continue;
                found = true; chosen = candidateStart; best = distance; result = candidate;
            }
            return found;
        }

        /// <summary>
        /// Places modules in list order, adding each placed rect, inflated by gap, as an obstacle
        /// for later ones, so earlier modules get priority. A failed placement still appends a
        /// default rect, keeping result indices aligned with sizes, and makes the method return
        /// false. The caller's obstacles list is copied, not changed.
        /// </summary>
        internal static bool TryLayout(Rect lane, List<Vector2> sizes, List<float> positions,
            bool vertical, float gap, List<Rect> obstacles, List<Rect> result)
        {
            result.Clear();
            if (sizes.Count != positions.Count || !Finite(gap) || gap < 0f) return false;
            var placed = new List<Rect>(obstacles);
            bool ok = true;
            for (int i = 0; i < sizes.Count; i++)
            {
                if (TryPlace(lane, sizes[i], positions[i], vertical, placed, out Rect rect)) placed.Add(Inflate(rect, gap));
                else ok = false;
                result.Add(rect);
            }
            return ok;
        }

        /// <summary>
        /// Tries every insertion index, first with the dragged module anchored to its nearer edge
        /// and then to the opposite edge, laying out the whole lane each time. It keeps the layout
        /// whose inserted rect center is closest to the pointer along the lane axis. The strict
        /// comparison makes earlier passes and indices win ties, and it returns false if no layout
        /// succeeded.
        /// </summary>
        internal static bool TryInsertion(Rect lane, List<Vector2> sizes, List<float> positions,
            Vector2 size, float position, Vector2 pointer, bool vertical, float gap,
            List<Rect> obstacles, out int index, List<Rect> result, out Rect target, out float anchor)
        {
            index = -1; target = default; anchor = Edge(position); result.Clear();
            if (sizes.Count != positions.Count || !Finite(pointer.x) || !Finite(pointer.y)) return false;
            float best = float.PositiveInfinity, preferred = Edge(position);
            for (int pass = 0; pass < 2; pass++)
            {
                float candidate = pass == 0 ? preferred : 1f - preferred;
                for (int i = 0; i <= sizes.Count; i++)
                {
                    var candidateSizes = new List<Vector2>(sizes); candidateSizes.Insert(i, size);
                    var candidatePositions = new List<float>(positions); candidatePositions.Insert(i, candidate);
                    var layoutRects = new List<Rect>();
                    if (!TryLayout(lane, candidateSizes, candidatePositions, vertical, gap, obstacles, layoutRects)) continue;
                    Rect rect = layoutRects[i];
                    float distance = Mathf.Abs(vertical ? pointer.y - rect.center.y : pointer.x - rect.center.x);
                    if (distance >= best) continue;
                    best = distance; index = i; target = rect; anchor = candidate;
                    result.Clear(); result.AddRange(layoutRects);
                }
            }
            return index >= 0;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static class DockVisualStyle
    {
        internal const float CornerAlpha = .65f, CornerLength = 10f, CornerThickness = 2f;
        internal static readonly Color Gold = new Color(.894117647f,.658823529f,.227450980f,1f);
    }

    /// <summary>
    /// Eight line images form two segments per corner of a bracket outline.
    /// </summary>
    internal sealed class ToolbarTargetCorners
    {
        private readonly RectTransform _root;
        private readonly RectTransform[] _lines = new RectTransform[8];

        internal ToolbarTargetCorners(RectTransform parent, string objectName = "VIT_ToolbarTargetCorners")
        {
            var root = new GameObject(objectName, typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(parent, false);
            _root = root.GetComponent<RectTransform>();
            _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(.5f, .5f);
            var canvasGroup = root.GetComponent<CanvasGroup>();
            // The outline never takes pointer events, so input reaches the objects under it.
            canvasGroup.blocksRaycasts = canvasGroup.interactable = false;
            for (int i = 0; i < 8; i++)
            {
                var line = new GameObject("CornerSegment", typeof(RectTransform), typeof(Image));
                line.transform.SetParent(_root, false);
                _lines[i] = line.GetComponent<RectTransform>();
                _lines[i].pivot = _lines[i].anchorMin = _lines[i].anchorMax = new Vector2(.5f, .5f);
                var image = line.GetComponent<Image>();
                Color color = DockVisualStyle.Gold; color.a = DockVisualStyle.CornerAlpha;
                image.color = color; image.raycastTarget = false;
            }
            // Starts hidden until Show is called.
            Hide();
        }

        internal void Show(Rect bounds)
        {
            _root.gameObject.SetActive(true);
            // Bounds are read in the parent's local space, since the root is centered on its
            // anchor and pivot.
            _root.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0f);
            _root.sizeDelta = bounds.size;
            // Segment length is capped at a quarter of the shorter side. Example: 30 by 20 bounds
            // give min(10, 5) = 5.
            float length = Mathf.Min(DockVisualStyle.CornerLength, Mathf.Min(bounds.width, bounds.height) * .25f),
                thickness = DockVisualStyle.CornerThickness;
            for (int corner = 0; corner < 4; corner++)
            {
                // Corners 0 to 3 are bottom-left, bottom-right, top-left and top-right. Each
                // segment is offset so its outer edge sits on the bounds' edge.
                float xSign = corner % 2 == 0 ? -1f : 1f, ySign = corner < 2 ? -1f : 1f;
                RectTransform horizontal = _lines[corner * 2], vertical = _lines[corner * 2 + 1];
                horizontal.sizeDelta = new Vector2(length, thickness);
                vertical.sizeDelta = new Vector2(thickness, length);
                horizontal.localPosition = new Vector3(xSign * (bounds.width - length) * .5f,
                    ySign * (bounds.height - thickness) * .5f, 0f);
                vertical.localPosition = new Vector3(xSign * (bounds.width - thickness) * .5f,
                    ySign * (bounds.height - length) * .5f, 0f);
            }
            // Moving to the last sibling draws the outline over the other children.
            _root.SetAsLastSibling();
        }

        internal void Hide()
        {
            // The null check covers a root that has already been destroyed.
            if (_root != null) _root.gameObject.SetActive(false);
        }

        internal void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }
    }

    /// <summary>
    /// Shows the same corner outline under its own object name.
    /// </summary>
    internal sealed class MirrorDropMarker
    {
        private readonly ToolbarTargetCorners _corners;

        internal MirrorDropMarker(RectTransform parent)
        {
            _corners = new ToolbarTargetCorners(parent, "VIT_MirrorDropMarker");
        }

        internal void Show(Rect bounds) => _corners.Show(bounds);
        internal void Hide() => _corners.Hide();
        internal void Destroy() => _corners.Destroy();
    }
}
