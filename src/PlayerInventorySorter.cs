/*
 * Sorts the local player's own inventory, leaving row 0 and every row at or beyond the regular
 * height untouched. It selects the items in rows 1 to regularHeight - 1 and lists the free cells
 * there in reading order. It then merges partial stacks, orders the remaining items by weight,
 * category or name, and assigns them the free cells one by one. Finally it marks the inventory
 * changed and redraws the player panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace VanillaInventoryPlus;

internal static class PlayerInventorySorter
{
    internal static void Sort(
        InventoryGui gui,
        ContainerSortMode mode,
        bool ascending)
    {
        if (gui == null)
        {
            return;
        }

        var player = Player.m_localPlayer;

        if (player == null)
        {
            return;
        }

        var inventory = player.GetInventory();

        if (inventory == null)
        {
            return;
        }

        var width = inventory.GetWidth();

        if (width <= 0)
        {
            return;
        }

        // The helper decides how many rows count as regular, and sorting is abandoned when it
        // reports failure.
        if (!ExtraSlotsCompatibility.TryGetRegularInventoryHeight(
                inventory,
                out var regularHeight,
                true))
        {
            return;
        }

        // At least one regular row must exist outside the equipment and
        // hotbar rows. Otherwise there is no movable area to sort.
        if (regularHeight <= 1)
        {
            return;
        }

        var allItems = new List<ItemDrop.ItemData>(
            inventory.GetAllItems());

        // Sort only the regular movable area. Equipment and hotbar remain
        // completely untouched so the player's layout is preserved.
        var sortableItems = allItems
            .Where(item => IsInsideSortableArea(item, width, regularHeight))
            .ToList();

        if (sortableItems.Count == 0)
        {
            return;
        }

        // Free cells are counted before any item is changed, so an abort here leaves the inventory
        // exactly as it was. The compaction below only removes items, so the count stays
        // sufficient.
        var availableSlots = BuildAvailableSlots(
            allItems,
            sortableItems,
            width,
            regularHeight);

        if (availableSlots.Count < sortableItems.Count)
        {
            Plugin.Log.LogWarning(
                "Player inventory sorting aborted: not enough regular " +
                "inventory cells.");
            return;
        }

        // Compact duplicated stackable items before sorting, so the same
        // items do not stay separated by item name.
        CompactStacks(inventory, sortableItems);

        // CompactStacks removes emptied items from sortableItems itself, so the ordering below
        // sees only the stacks that remain.
        IEnumerable<ItemDrop.ItemData> ordered;

        switch (mode)
        {
            // Unlike the container sorter, name tie-breaks here use the default string comparer,
            // not a case-insensitive one.
            case ContainerSortMode.Weight:
                ordered = ascending
                    ? sortableItems
                        .OrderBy(item => item.GetWeight())
                        .ThenBy(GetLocalizedName)
                    : sortableItems
                        .OrderByDescending(item => item.GetWeight())
                        .ThenBy(GetLocalizedName);
                break;

            case ContainerSortMode.Type:
                ordered = ItemCategorySort.Order(
                    sortableItems,
                    ascending,
                    GetLocalizedName);
                break;

            case ContainerSortMode.Name:
            default:
                ordered = ascending
                    ? sortableItems
                        .OrderBy(GetLocalizedName)
                        .ThenBy(item => item.m_quality)
                        .ThenBy(item => item.m_variant)
                    : sortableItems
                        .OrderByDescending(GetLocalizedName)
                        .ThenBy(item => item.m_quality)
                        .ThenBy(item => item.m_variant);
                break;
        }

        var orderedItems = ordered.ToList();

        // Item i takes the i-th free cell. With width 8, regular height 4 and one unsortable entry
        // at (2,1), the first items land on (0,1), (1,1) and (3,1).
        for (var i = 0; i < orderedItems.Count; i++)
        {
            orderedItems[i].m_gridPos = availableSlots[i];
        }

        // Positions were written directly, so Changed and UpdateInventory are invoked through
        // reflection; unlike the container path, no Save call is made.
        Traverse.Create(inventory)
            .Method("Changed", true, false)
            .GetValue();

        Traverse.Create(gui)
            .Method("UpdateInventory", player)
            .GetValue();
    }

    /// <summary>
    /// Accepts only items that have shared data and whose cell lies within the width and within
    /// rows 1 to regularHeight - 1.
    /// </summary>
    private static bool IsInsideSortableArea(
        ItemDrop.ItemData item,
        int width,
        int regularHeight)
    {
        if (item == null || item.m_shared == null)
        {
            return false;
        }

        var x = item.m_gridPos.x;
        var y = item.m_gridPos.y;

        // Row 0 is the hotbar.
        if (x < 0 || x >= width)
        {
            return false;
        }

        if (y <= 0)
        {
            return false;
        }

        // With regularHeight 4, only rows 1, 2 and 3 qualify.
        if (y >= regularHeight)
        {
            return false;
        }

        return true;
    }

    private static List<Vector2i> BuildAvailableSlots(
        List<ItemDrop.ItemData> allItems,
        List<ItemDrop.ItemData> sortableItems,
        int width,
        int regularHeight)
    {
        // Cells held by anything not being sorted, such as items without shared data, are recorded
        // as occupied so no sorted item is placed on them.
        var sortable = new HashSet<ItemDrop.ItemData>(sortableItems);
        var occupiedIndices = new HashSet<int>();

        foreach (var item in allItems)
        {
            if (item == null)
            {
                continue;
            }

            // The items being sorted are intentionally excluded. Their target
            // slots are selected unconditionally by the caller below.
            if (sortable.Contains(item))
            {
                continue;
            }

            var x = item.m_gridPos.x;
            var y = item.m_gridPos.y;

            if (x < 0 || x >= width || y <= 0 || y >= regularHeight)
            {
                continue;
            }

            // Each cell is flattened to one index, so (3,2) with width 8 becomes 19.
            var index = y * width + x;
            occupiedIndices.Add(index);
        }

        var result = new List<Vector2i>();

        // Build reading-order slots by row, beginning at row 1, so the
        // hotbar row is never targeted.
        for (var y = 1; y < regularHeight; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;

                if (occupiedIndices.Contains(index))
                {
                    continue;
                }

                result.Add(new Vector2i(x, y));
            }
        }

        return result;
    }

    /// <summary>
    /// Greedy merge in which each earlier stack pulls from later matching stacks until it is full.
    /// With max 20 and stacks of 15, 10 and 8, the first becomes 20 and the second 5. The second
    /// then takes all 8 to reach 13, and the third is removed.
    /// </summary>
    private static void CompactStacks(
        Inventory inventory,
        List<ItemDrop.ItemData> items)
    {
        if (inventory == null || items == null || items.Count == 0)
        {
            return;
        }

        for (var i = 0; i < items.Count; i++)
        {
            var target = items[i];

            if (target == null || target.m_shared == null)
            {
                continue;
            }

            var maxStack = target.m_shared.m_maxStackSize;

            // Non-stackable items and full stacks cannot absorb anything.
            if (maxStack <= 1 || target.m_stack >= maxStack)
            {
                continue;
            }

            for (var j = i + 1; j < items.Count; j++)
            {
                var source = items[j];

                if (!CanStackTogether(target, source))
                {
                    continue;
                }

                var freeSpace = maxStack - target.m_stack;

                if (freeSpace <= 0)
                {
                    break;
                }

                var moved = Math.Min(freeSpace, source.m_stack);

                if (moved <= 0)
                {
                    continue;
                }

                target.m_stack += moved;
                source.m_stack -= moved;

                if (source.m_stack <= 0)
                {
                    // An emptied stack leaves both the inventory and the working list. j is
                    // stepped back so the item that shifts into this index is not skipped.
                    inventory.RemoveItem(source);
                    items.RemoveAt(j);
                    j--;
                }
            }
        }
    }

    /// <summary>
    /// Items merge only when name token, quality, variant and max stack size all match and both
    /// allow more than one per stack.
    /// </summary>
    private static bool CanStackTogether(
        ItemDrop.ItemData first,
        ItemDrop.ItemData second)
    {
        if (first == null ||
            second == null ||
            first.m_shared == null ||
            second.m_shared == null)
        {
            return false;
        }

        if (first.m_shared.m_maxStackSize <= 1 ||
            second.m_shared.m_maxStackSize <= 1)
        {
            return false;
        }

        return first.m_shared.m_name == second.m_shared.m_name &&
               first.m_quality == second.m_quality &&
               first.m_variant == second.m_variant &&
               first.m_shared.m_maxStackSize == second.m_shared.m_maxStackSize;
    }

    /// <summary>
    /// Same fallback as the container sorter: an empty string for missing data, and the raw token
    /// before localization is available.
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
