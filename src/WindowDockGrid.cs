/*
 * Produces sorted column and row center coordinates, plus a cell step, in the local space of a
 * given RectTransform. ReadPlayer samples the visible regular player inventory slots, takes the
 * median position per column and row index, and derives the step from the median gap. When there
 * are too few gaps, it falls back to the vanilla element spacing. ReadStorage instead lays evenly
 * spaced synthetic axes centered inside a background rect. Scratch lists are reused across calls,
 * and each read overwrites Columns, Rows and Step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VanillaInventoryPlus
{
    // Steps must come from the vanilla layout that owns the sampled cells.
    internal sealed class WindowDockGrid
    {
        /// <summary>
        /// GetField returns null if the field is absent, and every reader checks for that before
        /// use.
        /// </summary>
        private static readonly FieldInfo PlayerGridField =
            typeof(InventoryGui).GetField("m_playerGrid", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo GridRootField =
            typeof(InventoryGrid).GetField("m_gridRoot", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private readonly List<InventoryElement> _elements = new List<InventoryElement>();
        private readonly List<DockCellCenter> _cells = new List<DockCellCenter>();
        private readonly List<CanvasGroup> _groups = new List<CanvasGroup>();
        private readonly List<float> _distances = new List<float>();
        private readonly Dictionary<int, List<float>> _columns = new Dictionary<int, List<float>>();
        private readonly Dictionary<int, List<float>> _rows = new Dictionary<int, List<float>>();
        internal readonly List<float> Columns = new List<float>();
        internal readonly List<float> Rows = new List<float>();
        internal Vector2 Step;

        private static InventoryGrid PlayerGrid()
        {
            var inventoryGui = InventoryGui.instance;
            return inventoryGui != null && PlayerGridField != null
                ? PlayerGridField.GetValue(inventoryGui) as InventoryGrid
                : null;
        }

        /// <summary>
        /// Maps a vector of m_elementSpace length along the grid root's right and up axes into
        /// space's local units, so scale differences are absorbed. For example, a spacing of 70
        /// under a parent with world scale 0.5 gives 140. Absolute values keep flipped axes
        /// positive.
        /// </summary>
        internal static bool TryGetStandardStep(RectTransform space, out Vector2 step)
        {
            step = new Vector2();
            var grid = PlayerGrid();
            var root = grid != null && GridRootField != null
                ? GridRootField.GetValue(grid) as Transform
                : null;
            if (root == null || space == null || grid.m_elementSpace <= 0f) return false;

            var right = space.InverseTransformVector(root.TransformVector(Vector3.right * grid.m_elementSpace));
            var up = space.InverseTransformVector(root.TransformVector(Vector3.up * grid.m_elementSpace));
            step = new Vector2(Mathf.Abs(right.x), Mathf.Abs(up.y));
            return ValidStep(step);
        }

        internal bool ReadPlayer(RectTransform space)
        {
            Columns.Clear();
            Rows.Clear();
            var grid = PlayerGrid();
            // The standard step written to Step here is later used as the fallback for each axis.
            if (grid == null || !grid.gameObject.activeInHierarchy || !TryGetStandardStep(space, out Step)) return false;
            var inventory = grid.GetInventory();
            // Only the regular rows count, so any extra slot rows never shape the dock axes.
            if (inventory == null || !ExtraSlotsCompatibility.TryGetRegularInventoryHeight(inventory, out var regularHeight, false)) return false;

            _elements.Clear();
            _cells.Clear();
            grid.GetComponentsInChildren(false, _elements);
            foreach (var element in _elements)
            {
                var position = element.Position;
                if (position.x < 0 || position.x >= inventory.GetWidth() || position.y < 0 || position.y >= regularHeight) continue;
                var slot = element.transform as RectTransform;
                if (slot == null || slot.parent == null || slot.rect.width <= 0f || slot.rect.height <= 0f) continue;
                // A slot is dropped when any ancestor CanvasGroup is nearly transparent, so
                // faded-out grids contribute no cells.
                var visible = true;
                _groups.Clear();
                slot.GetComponentsInParent(false, _groups);
                foreach (var group in _groups)
                {
                    if (group.alpha <= 0.01f)
                    {
                        visible = false;
                        break;
                    }
                }
                if (!visible) continue;
                // Converts the rect's center from the parent's local space to world space and then
                // into space.
                var center = slot.parent.TransformPoint(slot.localPosition + (Vector3)slot.rect.center);
                _cells.Add(new DockCellCenter { Column = position.x, Row = position.y, Center = space.InverseTransformPoint(center) });
            }

            BuildAxes(_cells);
            Step = new Vector2(AxisStep(Columns, Step.x, _distances), AxisStep(Rows, Step.y, _distances));
            // Success needs at least one sampled cell; one column or row alone leaves Step at the
            // standard fallback.
            return Columns.Count > 0 && Rows.Count > 0;
        }

        internal void BuildAxes(List<DockCellCenter> cells)
        {
            // Groups are cleared rather than removed, so indexes from earlier reads stay as empty
            // lists, which Medians skips.
            foreach (var group in _columns.Values) group.Clear();
            foreach (var group in _rows.Values) group.Clear();
            foreach (var cell in cells)
            {
                Add(_columns, cell.Column, cell.Center.x);
                Add(_rows, cell.Row, cell.Center.y);
            }
            Medians(_columns, Columns);
            Medians(_rows, Rows);
        }

        private static void Add(Dictionary<int, List<float>> groups, int index, float value)
        {
            if (!groups.TryGetValue(index, out var values)) groups[index] = values = new List<float>();
            values.Add(value);
        }

        private static void Medians(Dictionary<int, List<float>> groups, List<float> axis)
        {
            axis.Clear();
            foreach (var values in groups.Values)
            {
                if (values.Count == 0) continue;
                values.Sort();
                var middle = values.Count / 2;
                // Values 10, 12 and 30 give 12, and 10, 12, 14 and 40 give 13, so one stray slot
                // cannot drag the axis. The final sort orders the axis by coordinate rather than
                // by index.
                axis.Add(values.Count % 2 == 0 ? (values[middle - 1] + values[middle]) * 0.5f : values[middle]);
            }
            axis.Sort();
        }

        internal bool ReadStorage(RectTransform space, Rect background)
        {
            Columns.Clear();
            Rows.Clear();
            // No storage slots are sampled; the axes come only from the background rect and the
            // standard step.
            if (!TryGetStandardStep(space, out Step)) return false;
            FillSyntheticAxis(background.xMin, background.width, Step.x, Columns);
            FillSyntheticAxis(background.yMin, background.height, Step.y, Rows);
            return Columns.Count > 0 && Rows.Count > 0;
        }

        internal static void FillSyntheticAxis(float start, float length, float step, List<float> result)
        {
            result.Clear();
            if (!Finite(start) || !Finite(length) || !Finite(step) || length <= 0f || step <= 0f) return;
            var count = Mathf.FloorToInt(length / step);
            // Centers the cells within the length. Start 0, length 350 and step 70 give five cells
            // at 35, 105, 175, 245 and 315; length 100 gives one cell at 50; a length below one
            // step gives none.
            var first = start + (length - (count - 1) * step) * 0.5f;
            for (var i = 0; i < count; i++) result.Add(first + i * step);
        }

        /// <summary>
        /// Returns the median of the positive gaps between neighbouring entries. An axis of 0, 70,
        /// 140 and 300 has gaps 70, 70 and 160, giving 70. Near-zero gaps from duplicate positions
        /// are ignored, and the fallback is returned when no gap remains.
        /// </summary>
        internal static float AxisStep(List<float> axis, float fallback, List<float> distances = null)
        {
            if (distances == null) distances = new List<float>(); else distances.Clear();
            for (var i = 1; i < axis.Count; i++)
            {
                var distance = axis[i] - axis[i - 1];
                if (Finite(distance) && distance > 0.001f) distances.Add(distance);
            }
            if (distances.Count == 0) return fallback;
            distances.Sort();
            var middle = distances.Count / 2;
            return distances.Count % 2 == 0 ? (distances[middle - 1] + distances[middle]) * 0.5f : distances[middle];
        }

        internal static bool ValidStep(Vector2 step) => Finite(step.x) && Finite(step.y) && step.x > 0f && step.y > 0f;

        private static bool Finite(float number) => !float.IsNaN(number) && !float.IsInfinity(number);
    }
}
