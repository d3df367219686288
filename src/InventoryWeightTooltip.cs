/*
 * Produces the weight tooltip text, either for the open container or for the local player. Weights
 * are rounded up to whole numbers before display. Storage shows only the carried total, while the
 * player view shows "carried / max" and a localized remaining-capacity line.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace VanillaInventoryPlus;

internal static class InventoryWeightTooltip
{
    internal static string BuildDescription(bool storage)
    {
        var inventory = storage ? GetContainerInventory() : GetPlayerInventory();
        if (inventory == null)
            return string.Empty;

        // Rounding up keeps fractional loads from reading as lighter: 120.2 shows as 121.
        var carriedWeight = Mathf.CeilToInt(inventory.GetTotalWeight());
        if (storage)
            return FormatWeight(carriedWeight);

        // Player weight: show "current / max" with remaining capacity below
        var player = Player.m_localPlayer;
        if (player == null)
            return FormatWeight(carriedWeight);

        var maxWeight = Mathf.CeilToInt(player.GetMaxCarryWeight());
        // Goes negative when overloaded; with max 300 and carried 310 the remaining text gets -10.
        var remaining = maxWeight - carriedWeight;
        var format = LocalizationManager.Translate("$vit_weight_remaining");
        var remainingText = string.Format(CultureInfo.CurrentCulture, format, FormatWeight(remaining));
        return FormatWeight(carriedWeight) + " / " + FormatWeight(maxWeight) + "\n" + remainingText;
    }

    private static Inventory GetPlayerInventory()
    {
        var player = Player.m_localPlayer;
        return player != null ? player.GetInventory() : null;
    }

    private static Inventory GetContainerInventory()
    {
        var gui = InventoryGui.instance;
        if (gui == null)
            return null;

        // Same reflective lookup of the open container as the value tooltip uses.
        var container = Traverse.Create(gui).Field<Container>("m_currentContainer").Value;
        return container != null ? container.GetInventory() : null;
    }

    private static string FormatWeight(int value)
    {
        return value.ToString(CultureInfo.CurrentCulture);
    }
}
