using UnityEngine;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// Builds the player toolbar and holds the spacing PlayerToolbarFollower places it with, in the
    /// player window's local units.
    /// </summary>
    internal static class PlayerSortToolbarLayout
    {
        /// <summary>
        /// Room Inside needs beyond the toolbar's height between the background bottom and the
        /// last row: 2 above and 2 below.
        /// </summary>
        private const float InsideRequiredPadding = 4f;
        private const float InsideVerticalBias = 2f;
        /// <summary>
        /// Kept small: the storage window below is dropped by only 15 more units when this toolbar
        /// hangs outside (InventoryUiBuilder.ApplyContainerWindowGap).
        /// </summary>
        private const float OutsideGap = 2f;
        private const float OnBorderLift = 2f;
        /// <summary>
        /// Without a background the toolbar's top sits this far from the last row's bottom, so it
        /// hangs just under the grid.
        /// </summary>
        private const float LegacyGridOffset = -4f;

        /// <summary>
        /// The buttons become direct children of the toolbar, in a row or, on a vertical side, in
        /// a column.
        /// </summary>
        internal static GameObject Create(Transform player, int count, float width, float height, float spacing)
        {
            PlayerToolbarSide side = ModConfig.PlayerInventoryToolbarSide.Value;
            RectTransform rect = ToolbarLayout.CreateBar("VIT_PlayerSortToolbar", player, count, width, height, spacing,
                ToolbarLayout.IsVertical(side));
            rect.gameObject.AddComponent<PlayerToolbarFollower>().Setup(rect, player as RectTransform, side);
            return rect.gameObject;
        }

        internal static float GetInsideRequiredPadding() => InsideRequiredPadding;

        internal static float GetInsideVerticalBias() => InsideVerticalBias;

        internal static float GetOutsideGap() => OutsideGap;

        internal static float GetOnBorderLift() => OnBorderLift;

        internal static float GetLegacyGridOffset() => LegacyGridOffset;
    }
}
