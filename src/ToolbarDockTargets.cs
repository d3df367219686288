/*
 * Geometry helpers for toolbar docking. They test whether a candidate dock rectangle stays on
 * screen, clip a rectangle to the screen in window-local space for highlighting, and pick the
 * available target nearest the pointer within half a snap step. ToolbarRectSnapshot copies a
 * RectTransform's anchors, pivot, size and local position so they can be written back later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VanillaInventoryPlus
{
    internal static class ToolbarDockTargets
    {
        /// <summary>
        /// Zero keeps the surface image transparent even while its CanvasGroup is shown, so the
        /// surface only catches pointer events.
        /// </summary>
        internal const float SurfaceAlpha = 0f;

        /// <summary>
        /// The rectangle needs a positive size, must fit fully inside the screen vertically, and
        /// needs at least half its width on screen. For example, on a 1920-wide screen a rect from
        /// 1800 to 2000 has 120 of its 200 visible, which passes.
        /// </summary>
        internal static bool VisibleSide(Rect screenRect, Vector2 screenSize)
        {
            float visibleWidth = Mathf.Min(screenRect.xMax, screenSize.x)
                - Mathf.Max(screenRect.xMin, 0f);
            return screenRect.width > 0f && screenRect.height > 0f
                && screenRect.yMin >= 0f && screenRect.yMax <= screenSize.y
                && visibleWidth >= screenRect.width * 0.5f;
        }

        // A side must truly remain on the display.
        internal static bool IsReachable(
            Rect bounds,
            RectTransform window,
            Camera camera,
            bool vertical)
        {
            // Horizontal sides use the module layout's on-screen test; vertical sides are
            // converted to screen corners and checked with VisibleSide.
            if (!vertical)
                return StatModuleDockLayout.OnScreen(bounds, window, camera);
            Vector2 min = RectTransformUtility.WorldToScreenPoint(
                camera,
                window.TransformPoint(bounds.min));
            Vector2 max = RectTransformUtility.WorldToScreenPoint(
                camera,
                window.TransformPoint(bounds.max));
            return VisibleSide(Rect.MinMaxRect(
                min.x,
                min.y,
                max.x,
                max.y), new Vector2(Screen.width, Screen.height));
        }

        /// <summary>
        /// Converts the local bounds to screen points and clamps each corner to the screen. It then
        /// maps them back into window-local space, and returns the original bounds if either
        /// conversion fails.
        /// </summary>
        internal static Rect VisibleBounds(
            Rect bounds,
            RectTransform window,
            Camera camera)
        {
            Vector2 minScreen = RectTransformUtility.WorldToScreenPoint(
                camera,
                window.TransformPoint(bounds.min));
            Vector2 maxScreen = RectTransformUtility.WorldToScreenPoint(
                camera,
                window.TransformPoint(bounds.max));
            Vector2 min = new Vector2(
                Mathf.Clamp(minScreen.x, 0f, Screen.width),
                Mathf.Clamp(minScreen.y, 0f, Screen.height));
            Vector2 max = new Vector2(
                Mathf.Clamp(maxScreen.x, 0f, Screen.width),
                Mathf.Clamp(maxScreen.y, 0f, Screen.height));
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                window, min, camera, out Vector2 localMin)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                window, max, camera, out Vector2 localMax))
                return bounds;
            return Rect.MinMaxRect(localMin.x, localMin.y, localMax.x, localMax.y);
        }

        /// <summary>
        /// Returns the index of the closest available target or -1. Distance is measured from the
        /// pointer to the nearest point of each rectangle, scaled so that half a step counts as 1.
        /// With a step of (40,40), a pointer 10 units right of a rect scores 0.25 and is accepted,
        /// while 25 units scores 1.56 and is rejected.
        /// </summary>
        internal static int Pick(
            List<ToolbarDockTarget> targets,
            Vector2 pointer,
            Vector2 step)
        {
            // An invalid step returns before it would be used as a divisor.
            if (!WindowDockGrid.ValidStep(step)) return -1;
            int result = -1;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < targets.Count; i++)
            {
                ToolbarDockTarget target = targets[i];
                if (!target.Available) continue;
                Rect bounds = target.Bounds;
                Vector2 offset = pointer - new Vector2(
                    Mathf.Clamp(pointer.x, bounds.xMin, bounds.xMax),
                    Mathf.Clamp(pointer.y, bounds.yMin, bounds.yMax));
                float distance = offset.x * offset.x
                    / (step.x * step.x * 0.25f)
                    + offset.y * offset.y / (step.y * step.y * 0.25f);
                if (distance > 1f) continue;
                // A tiny centre-distance term breaks ties, for example when the pointer lies
                // inside two overlapping rects that both score 0, in favour of the nearer centre.
                distance += (bounds.center - pointer).sqrMagnitude * 0.000001f;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                result = i;
            }
            return result;
        }
    }

    internal struct ToolbarRectSnapshot
    {
        private Vector2 _min;
        private Vector2 _max;
        private Vector2 _pivot;
        private Vector2 _size;
        private Vector3 _position;

        internal ToolbarRectSnapshot(RectTransform rect)
        {
            _min = rect.anchorMin;
            _max = rect.anchorMax;
            _pivot = rect.pivot;
            _size = rect.sizeDelta;
            _position = rect.localPosition;
        }

        internal void Restore(RectTransform rect)
        {
            rect.anchorMin = _min;
            rect.anchorMax = _max;
            rect.pivot = _pivot;
            rect.sizeDelta = _size;
            rect.localPosition = _position;
        }
    }
}
