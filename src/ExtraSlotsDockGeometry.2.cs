using System.Collections.Generic;
using UnityEngine;

namespace VanillaInventoryPlus
{
    // This shared layout keeps the extra player panel attached without nesting it in the base window
    internal static class ExtraSlotsDockGeometry
    {
        /// <summary>
        /// Non-joined gaps shrink by this amount each step, but never below Gap and never above
        /// MaximumGap.
        /// </summary>
        internal const float GapReduction = 10f;
        internal const float Gap = 30f;
        internal const float MaximumGap = 246f;
        internal const float JoinedTolerance = 2f;
        internal const float Padding = 10f;
        internal const float MirrorHeight = 52f;
        internal const float MirrorSpacing = 8f;

        /// <summary>
        /// Any non-finite previous gap resets to Gap. Otherwise 60 becomes 50, and 35 clamps up to
        /// 30.
        /// </summary>
        internal static float NarrowGap(float previous)
        {
            if (float.IsNaN(previous) || float.IsInfinity(previous)) return Gap;
            return Mathf.Clamp(previous - GapReduction, Gap, MaximumGap);
        }

        /// <summary>
        /// The gap fits the label text plus 12 units of margin, less the narrowing step. A width of
        /// 100.4 gives ceil(112.4) - 10 = 103.
        /// </summary>
        internal static float RequiredGap(float textWidth)
        {
            return Mathf.Clamp(Mathf.Ceil(textWidth + 12f) - GapReduction, Gap, MaximumGap);
        }

        // Snap the equipment panel beside the vanilla inventory panel with the given gap
        internal static bool TrySnap(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth = Gap)
        {
            return TrySnapRange(inventory, equipment, out delta, gapWidth, false);
        }

        internal static bool TryKeepJoined(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth = Gap)
        {
            return TrySnapRange(inventory, equipment, out delta, gapWidth, true);
        }

        /// <summary>
        /// A free panel snaps when it sits within gapWidth of touching the inventory. A joined
        /// panel stays joined only while it is within half the gap of its gap position. The
        /// returned delta moves it to exactly gapWidth right of the inventory with bottoms... tops
        /// aligned on yMax.
        /// </summary>
        private static bool TrySnapRange(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth, bool joined)
        {
            delta = Vector2.zero;
            float gap = equipment.xMin - inventory.xMax;
            float tolerance = joined ? gapWidth * 0.5f : gapWidth;
            float target = joined ? gapWidth : 0f;
            // Empty rects and a non-finite or non-positive gap never snap, so delta stays zero.
            if (inventory.width <= 0f || inventory.height <= 0f
                || equipment.width <= 0f || equipment.height <= 0f || gapWidth <= 0f || float.IsNaN(gapWidth) || float.IsInfinity(gapWidth)
                || Mathf.Abs(gap - target) > tolerance || Mathf.Abs(equipment.yMax - inventory.yMax) > tolerance)
                return false;
            delta = new Vector2(inventory.xMax + gapWidth - equipment.xMin, inventory.yMax - equipment.yMax);
            return true;
        }

        // Check whether a rect already uses the narrow gap
        internal static bool IsJoined(Rect inventory, Rect equipment, float gapWidth = Gap)
        {
            // Uses the fixed JoinedTolerance of 2 rather than the scaled snap tolerance.
            return Mathf.Abs(equipment.xMin - inventory.xMax - gapWidth) <= JoinedTolerance
                && Mathf.Abs(equipment.yMax - inventory.yMax) <= JoinedTolerance;
        }

        /// <summary>
        /// The union takes its vertical extent from the inventory only, so a taller equipment panel
        /// is cut off at the inventory's edges.
        /// </summary>
        internal static Rect Combined(Rect inventory, Rect equipment)
        {
            return Rect.MinMaxRect(
                inventory.xMin,
                inventory.yMin,
                equipment.xMax,
                inventory.yMax);
        }

        internal static bool AllowsSideFlag(
            Rect joined,
            Rect flag,
            float overlap)
        {
            if (joined.width <= 0f || joined.height <= 0f || flag.width <= 0f
                || flag.height <= 0f)
                return false;
            // Overlap is limited to just under half the flag's shorter side. A 20x40 flag allows
            // at most 9.
            overlap = Mathf.Clamp(
                overlap,
                0f,
                Mathf.Max(0f, Mathf.Min(flag.width, flag.height) * 0.5f - 1f));
            // Half a unit of slack absorbs float rounding at the panel edges.
            const float join = 0.5f;
            // The flag must remain on the outside of the joined panel.
            return flag.center.x > joined.xMax
                && flag.xMin >= joined.xMax - overlap - join
                && flag.xMin <= joined.xMax + join
                && flag.yMin >= joined.yMin - join
                && flag.yMax <= joined.yMax + join;
        }

        /// <summary>
        /// The strip spans the gap between the two panels, inset by Padding at top and bottom.
        /// </summary>
        internal static Rect Bridge(Rect inventory, Rect equipment)
        {
            return Rect.MinMaxRect(
                inventory.xMax,
                inventory.yMin + Padding,
                equipment.xMin,
                inventory.yMax - Padding);
        }

        internal static Rect Separate(Rect inventory, Rect equipment, bool extended)
        {
            // The equipment panel keeps its top edge and takes the inventory's height, plus Gap
            // more when not extended.
            equipment.yMin = equipment.yMax - inventory.height - (extended ? 0f : Gap);
            return equipment;
        }

        /// <summary>
        /// Fills the lane with MirrorHeight slots from the top down. A slot that touches an
        /// obstacle (with a 3-unit margin) is skipped by moving the cursor to 3 units below that
        /// obstacle. Each pass either adds a slot or lowers the cursor, so the loop ends at the
        /// lane bottom.
        /// </summary>
        internal static void BridgeSlots(Rect lane, List<Rect> obstacles, List<Rect> result)
        {
            result.Clear();
            float cursor = lane.yMax;
            while (cursor - MirrorHeight >= lane.yMin)
            {
                Rect candidate = new Rect(
                    lane.xMin,
                    cursor - MirrorHeight,
                    lane.width,
                    MirrorHeight);
                float limit = cursor;
                foreach (Rect obstacle in obstacles)
                    if (StatModuleDockLayout.Intersects(
                        candidate,
                        obstacle,
                        3f))
                        limit = Mathf.Min(
                            limit,
                            obstacle.yMin - 3f);
                // Limit drops below the cursor only when some obstacle overlapped, so retry from
                // there without adding the slot.
                if (limit < cursor)
                {
                    cursor = limit;
                    continue;
                }
                result.Add(candidate);
                cursor -= MirrorHeight + MirrorSpacing;
            }
        }
    }
}
