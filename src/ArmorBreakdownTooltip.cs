/*
 * Builds the two text parts of the armor tooltip. BuildTitle formats the local player's total body
 * armor into a localized title. BuildDescription lists equipped armor pieces one per line, ordered
 * helmet, chest, legs, shoulder, with each piece's quality level and armor value. Both methods
 * read the live player every time they are called, so the text reflects the current gear. When
 * there is no player, no inventory or no matching armor, the description falls back to the
 * localized "none" text.
 */
using System.Collections.Generic;
using System.Globalization;
using System;

namespace VanillaInventoryPlus;

internal static class ArmorBreakdownTooltip
{
    /// <summary>
    /// Serves as both the filter and the sort key: an item counts only if its item-type enum name
    /// matches one of these strings, and its index here sets its line position.
    /// </summary>
    private static readonly string[] ArmorSlotOrder = new[] { "Helmet", "Chest", "Legs", "Shoulder" };

    internal static string BuildTitle()
    {
        var player = Player.m_localPlayer;
        // With no local player the title still formats, showing 0.
        var totalArmor = player != null ? player.GetBodyArmor() : 0f;
        return string.Format(CultureInfo.CurrentCulture,
            LocalizationManager.Translate("$vit_armor_total"),
            totalArmor.ToString(CultureInfo.CurrentCulture));
    }

    internal static string BuildDescription()
    {
        var player = Player.m_localPlayer;
        var inventory = player != null ? player.GetInventory() : null;
        if (inventory == null)
            return LocalizationManager.Translate("$vit_armor_none");

        var equippedItems = inventory.GetEquippedItems();
        if (equippedItems == null || equippedItems.Count == 0)
            return LocalizationManager.Translate("$vit_armor_none");

        var armorItems = new List<ItemDrop.ItemData>();
        foreach (var item in equippedItems)
        {
            // Skips entries that are not actually equipped, even though they come from the
            // equipped list.
            if (item == null || item.m_shared == null || !item.m_equipped)
                continue;

            // Compares by enum name, so any item type whose name is not among the four slots is
            // left out, whatever armor it gives.
            var itemType = item.m_shared.m_itemType.ToString();
            if (Array.IndexOf(ArmorSlotOrder, itemType) < 0)
                continue;

            armorItems.Add(item);
        }

        armorItems.Sort((left, right) =>
            Array.IndexOf(ArmorSlotOrder, left.m_shared.m_itemType.ToString())
                .CompareTo(Array.IndexOf(ArmorSlotOrder, right.m_shared.m_itemType.ToString()))
        );

        // Reached when gear is equipped but none of it is in an armor slot, such as only weapons.
        if (armorItems.Count == 0)
            return LocalizationManager.Translate("$vit_armor_none");

        var lines = new List<string>(armorItems.Count);
        foreach (var item in armorItems)
        {
            var itemName = item.m_shared.m_name;
            // Falls back to the raw name token when localization is unavailable or yields only
            // whitespace.
            if (Localization.instance != null)
                itemName = Localization.instance.Localize(itemName);
            if (string.IsNullOrWhiteSpace(itemName))
                itemName = item.m_shared.m_name;

            var levelText = string.Format(CultureInfo.CurrentCulture,
                LocalizationManager.Translate("$vit_armor_item_level"),
                item.m_quality);

            // Produces lines such as "Name (level text) +12.5"; "0.##" keeps at most two decimals
            // and drops trailing zeros, so 24 prints as "+24".
            lines.Add($"{itemName} ({levelText}) +{item.GetArmor().ToString("0.##", CultureInfo.CurrentCulture)}");
        }

        return string.Join("\n", lines);
    }
}
