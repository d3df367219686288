/*
 * Builds the player sort toolbar by reading four config toggles, where a missing entry counts as
 * off, and creating only the enabled buttons. It counts the enabled buttons first, returning early
 * if there are none or if the template or player transform is null. It then derives button, icon
 * and spacing sizes and asks PlayerSortToolbarLayout for a container sized for that count. Finally
 * it creates the enabled buttons inside that container in a fixed order: name, weight, type,
 * stash.
 */
using UnityEngine;

namespace VanillaInventoryPlus;

internal static class PlayerSortToolbarBuilder
{
    internal static void Build(GameObject buttonTemplate, Transform playerTransform, float standardButtonSize)
    {
        if (buttonTemplate == null || playerTransform == null) return;

        bool showName = ModConfig.ShowPlayerSortNameButton != null && ModConfig.ShowPlayerSortNameButton.Value;
        bool showWeight = ModConfig.ShowPlayerSortWeightButton != null && ModConfig.ShowPlayerSortWeightButton.Value;
        bool showType = ModConfig.ShowPlayerSortTypeButton != null && ModConfig.ShowPlayerSortTypeButton.Value;
        bool showStash = ModConfig.ShowNearbyStashButton != null && ModConfig.ShowNearbyStashButton.Value;
        int buttonCount = 0;
        if (showName) buttonCount++;
        if (showWeight) buttonCount++;
        if (showType) buttonCount++;
        if (showStash) buttonCount++;
        // The count is taken before anything is created so the layout container can be sized for
        // exactly these buttons; with none enabled, no empty toolbar object is made.
        if (buttonCount == 0) return;

        float buttonWidth = standardButtonSize * ToolbarLayout.GetCustomButtonScale(false);
        // Height starts at three quarters of the standard size before its own scale, e.g. standard
        // 32 with both scales at 1 gives 32 wide by 24 high and a 22 icon.
        float buttonHeight = standardButtonSize * 0.75f * ToolbarLayout.GetCustomButtonHeightScale(false);
        // Icon follows the button height with a floor of 9, e.g. height 24 gives 22 and height 8
        // still gives 9.
        float iconSize = Mathf.Max(9f, buttonHeight - 2f);
        // Spacing falls back to 2 when the config entry is absent.
        float spacing = ModConfig.PlayerToolbarSpacing != null ? ModConfig.PlayerToolbarSpacing.Value : 2f;

        GameObject toolbar = PlayerSortToolbarLayout.Create(playerTransform, buttonCount, buttonWidth, buttonHeight, spacing);
        Transform toolbarTransform = toolbar.transform;

        if (showName)
        {
            PlayerSortNameButton.Create(buttonTemplate, toolbarTransform, buttonWidth, buttonHeight, iconSize);
        }

        if (showWeight)
        {
            PlayerSortWeightButton.Create(buttonTemplate, toolbarTransform, buttonWidth, buttonHeight, iconSize);
        }

        if (showType)
        {
            PlayerSortTypeButton.Create(buttonTemplate, toolbarTransform, buttonWidth, buttonHeight, iconSize);
        }

        if (showStash)
        {
            NearbyStashButton.Create(buttonTemplate, toolbarTransform, buttonWidth, buttonHeight, iconSize);
        }
    }
}
