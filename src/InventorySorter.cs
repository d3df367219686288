/*
 * Reorders the contents of whatever container the inventory screen has open. It reads the GUI's
 * private current-container field and orders the usable items by weight, category or name. It lays
 * them out in reading order from the top-left cell, then signals the change, saves the container
 * and redraws the container panel. Any exception is logged instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace VanillaInventoryPlus;

internal static class InventorySorter
{
    /// <summary>
    /// Sorts the items currently stored in the open container.
    /// </summary>
    internal static void SortOpenContainer(
        InventoryGui gui,
        ContainerSortMode mode,
        bool ascending)
    {
        try
        {
            if (gui == null)
            {
                Plugin.Log.LogWarning(
                    "Cannot sort: InventoryGui is null.");
                return;
            }

            // m_currentContainer is private, so it is read through Harmony's Traverse; null here
            // means no container panel is open.
            var container = Traverse.Create(gui)
                .Field<Container>("m_currentContainer")
                .Value;

            if (container == null)
            {
                Plugin.Log.LogWarning(
                    "Cannot sort: no container is open.");
                return;
            }

            var inventory = container.GetInventory();

            if (inventory == null)
            {
                Plugin.Log.LogWarning(
                    "Cannot sort: container inventory is null.");
                return;
            }

            // Items with no shared data are left out and keep their old grid position. The query
            // is deferred and runs once, inside whichever branch calls ToList.
            var items = inventory.GetAllItems()
                .Where(item => item != null && item.m_shared != null);

            List<ItemDrop.ItemData> sorted;

            switch (mode)
            {
                case ContainerSortMode.Weight:
                    sorted = ascending
                        ? items
                            .OrderBy(item => item.GetWeight())
                            .ThenBy(GetLocalizedName,
                                StringComparer.CurrentCultureIgnoreCase)
                            .ToList()
                        : items
                            .OrderByDescending(item => item.GetWeight())
                            .ThenBy(GetLocalizedName,
                                StringComparer.CurrentCultureIgnoreCase)
                            .ToList();

                    break;

                case ContainerSortMode.Type:
                    sorted = ItemCategorySort
                        .Order(items, ascending, GetLocalizedName)
                        .ToList();
                    break;

                // Unknown modes fall back to name order. Descending flips only the name, while
                // quality and variant still break ties in ascending order.
                case ContainerSortMode.Name:
                default:
                    sorted = ascending
                        ? items
                            .OrderBy(GetLocalizedName,
                                StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(item => item.m_quality)
                            .ThenBy(item => item.m_variant)
                            .ToList()
                        : items
                            .OrderByDescending(GetLocalizedName,
                                StringComparer.CurrentCultureIgnoreCase)
                            .ThenBy(item => item.m_quality)
                            .ThenBy(item => item.m_variant)
                            .ToList();

                    break;
            }

            var width = inventory.GetWidth();

            if (width <= 0)
            {
                Plugin.Log.LogWarning(
                    "Cannot sort: invalid inventory width.");
                return;
            }

            // Positions are packed row by row; with width 8, the item at index 10 gets x = 10 % 8
            // = 2 and y = 10 / 8 = 1.
            for (var i = 0; i < sorted.Count; i++)
            {
                var x = i % width;
                var y = i / width;

                sorted[i].m_gridPos = new Vector2i(x, y);
            }

            // Grid positions were written directly, so the inventory's Changed, the container's
            // Save and the GUI's UpdateContainer are invoked through reflection, in that order, to
            // propagate and show the new layout.
            Traverse.Create(inventory)
                .Method("Changed", true, false)
                .GetValue();

            Traverse.Create(container)
                .Method("Save")
                .GetValue();

            Traverse.Create(gui)
                .Method("UpdateContainer", Player.m_localPlayer)
                .GetValue();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(
                "Error while sorting container:");

            Plugin.Log.LogError(ex);
        }
    }

    /// <summary>
    /// Returns an empty string for missing data and the raw name token when localization is not yet
    /// available, so the comparer always has a key to work with.
    /// </summary>
    private static string GetLocalizedName(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            return "";
        }

        if (Localization.instance == null)
        {
            return item.m_shared.m_name ?? "";
        }

        return Localization.instance.Localize(item.m_shared.m_name);
    }
}
