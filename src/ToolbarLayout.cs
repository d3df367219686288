using System;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// Builds the storage toolbar and holds the sizes and spacing both toolbars share. Values are in
    /// the window's local units unless a name says screen pixels.
    /// </summary>
    internal static class ToolbarLayout
    {
        /// <summary>
        /// Gap between the storage panel's bottom edge and the top of an outside toolbar; the same
        /// 12 as TakeAllButton.BottomMargin, so both rows hang at the same height.
        /// </summary>
        private const float OutsideGap = 12f;
        private const float OnBorderLift = 2f;
        private const float HorizontalEdgeMargin = 6f;
        private const float VerticalEdgeMargin = 6f;
        private const float VerticalOutsideGap = 4f;

        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// The buttons become direct children of the toolbar, laid in a row or, on a vertical side,
        /// in a column. The follower places the toolbar once right away and then every frame.
        /// </summary>
        internal static GameObject Create(Transform container, int count, float width, float height)
        {
            ToolbarSide side = ModConfig.ContainerToolbarSide.Value;
            RectTransform rect = CreateBar("VIT_ContainerToolbar", container, count, width, height,
                ModConfig.ContainerToolbarSpacing.Value, IsVertical(side));
            if (IsVertical(side)) PositionVertical(rect, side);
            rect.gameObject.AddComponent<StorageToolbarFollower>().Setup(rect, container as RectTransform, side);
            return rect.gameObject;
        }

        /// <summary>
        /// A toolbar object sized for its buttons and laying them out in a row or, on a vertical
        /// side, in a column; shared by both toolbars.
        /// </summary>
        internal static RectTransform CreateBar(string name, Transform parent, int count, float width, float height,
            float spacing, bool vertical)
        {
            GameObject toolbar = new GameObject(name, typeof(RectTransform));
            toolbar.transform.SetParent(parent, false);
            RectTransform rect = toolbar.GetComponent<RectTransform>();
            // Spacing only between buttons: three 30-wide buttons with spacing 4 give 98.
            float span = (vertical ? height : width) * count + spacing * Mathf.Max(0, count - 1);
            rect.sizeDelta = vertical ? new Vector2(width, span) : new Vector2(span, height);

            HorizontalOrVerticalLayoutGroup layout = vertical
                ? toolbar.AddComponent<VerticalLayoutGroup>()
                : (HorizontalOrVerticalLayoutGroup)toolbar.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            return rect;
        }

        internal static float GetCustomButtonScale(bool storage) => 1f;

        internal static float GetCustomButtonHeightScale(bool storage) => 1f;

        /// <summary>
        /// The storage buttons use the player toolbar's compact form (three-quarter height, thin
        /// icons), so both toolbars look the same.
        /// </summary>
        internal static bool UseCompactStorageButtons() => true;

        internal static bool IsVertical(ToolbarSide side) =>
            side == ToolbarSide.LeftTop || side == ToolbarSide.LeftDown || side == ToolbarSide.RightTop || side == ToolbarSide.RightDown;

        internal static bool IsVertical(PlayerToolbarSide side) => IsVertical(ToToolbarSide(side));

        // Both enums carry the same six names, so a side is carried over by its name.
        internal static ToolbarSide ToToolbarSide(PlayerToolbarSide side) =>
            (ToolbarSide)Enum.Parse(typeof(ToolbarSide), side.ToString());

        internal static PlayerToolbarSide ToPlayerToolbarSide(ToolbarSide side) =>
            (PlayerToolbarSide)Enum.Parse(typeof(PlayerToolbarSide), side.ToString());

        /// <summary>
        /// Hangs a storage toolbar outside the left or right edge of the storage background, its
        /// top on the top corner or its bottom on the bottom corner. Only anchors, pivot and local
        /// position change, which ToolbarRectSnapshot puts back.
        /// </summary>
        internal static void PositionVertical(RectTransform rect, ToolbarSide side)
        {
            bool left = side == ToolbarSide.LeftTop || side == ToolbarSide.LeftDown;
            bool down = side == ToolbarSide.LeftDown || side == ToolbarSide.RightDown;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(left ? 1f : 0f, down ? 0f : 1f);

            RectTransform background = InventoryUiBuilder.FindStorageBackground(rect.parent);
            if (background == null) return;
            // Corners run bottom-left, top-left, top-right, bottom-right.
            background.GetWorldCorners(Corners);
            Vector3 corner = rect.parent.InverseTransformPoint(Corners[left ? (down ? 0 : 1) : (down ? 3 : 2)]);
            float extraX = ModConfig.ContainerToolbarOffsetX != null ? ModConfig.ContainerToolbarOffsetX.Value : 0f;
            float extraY = ModConfig.ContainerToolbarOffsetY != null ? ModConfig.ContainerToolbarOffsetY.Value : 0f;
            rect.localPosition = new Vector3(
                corner.x + (left ? -1f : 1f) * VerticalOutsideGap + extraX,
                corner.y + extraY + 1f,
                0f);
        }

        /// <summary>
        /// Converts a length in screen pixels into the rect's local units through its world scale,
        /// e.g. 7 pixels under a canvas scale of 0.5 give 14.
        /// </summary>
        internal static float ScreenPixelsToLocalUnits(RectTransform rect, float pixels, bool vertical = true)
        {
            if (rect == null) return pixels;
            float scale = Mathf.Abs(vertical ? rect.lossyScale.y : rect.lossyScale.x);
            return scale > 0.0001f ? pixels / scale : pixels;
        }

        /// <summary>
        /// The footer row of the extended storage background: its bottom sits padding above the
        /// bottom edge. It fits when the row and padding on both sides stay below the top. Bottom
        /// 0, height 20 and padding 13 give a centre of 23.
        /// </summary>
        internal static bool TryGetStorageFooterCenterY(float bottom, float top, float height, float padding, out float centerY)
        {
            centerY = bottom + padding + height * 0.5f;
            return height > 0f && centerY + height * 0.5f + padding <= top;
        }

        internal static float GetOutsideGap() => OutsideGap;

        internal static float GetOnBorderLift() => OnBorderLift;

        /// <summary>
        /// Inset of a bottom toolbar from the background corner; the follower adds 9 screen pixels.
        /// </summary>
        internal static float GetHorizontalEdgeMargin() => HorizontalEdgeMargin;

        /// <summary>
        /// Distance of a vertical toolbar's end from the top (RightTop) or bottom (LeftDown) corner.
        /// </summary>
        internal static float GetVerticalEdgeMargin() => VerticalEdgeMargin;

        /// <summary>
        /// Gap between a left or right edge and a vertical toolbar hanging outside it.
        /// </summary>
        internal static float GetVerticalOutsideGap() => VerticalOutsideGap;
    }
}
