/*
 * Predicts how many source items a stash operation would move into the given target inventories,
 * without changing any of them. Each target's current items are copied into Stack records with a
 * simulated amount, and its empty cells are counted. Then, for priorities 0 to 2 in turn, each
 * target takes matching sources by topping up stackable records and then filling empty cells. The
 * moved counts and their weight are summed into a StashPreview.
 */
using System.Linq;

namespace VanillaInventoryPlus;

/// <summary>
/// Estimates the same staged simulation performed by <see cref="NearbyStashManager"/>.
/// </summary>
internal static class NearbyStashPreview
{
    /// <summary>
    /// A simulated stack: Amount changes during the estimate, while the referenced item's own
    /// m_stack is left untouched.
    /// </summary>
    private sealed class Stack
    {
        internal ItemDrop.ItemData Item;
        internal int Amount;

        internal Stack(ItemDrop.ItemData item, int amount)
        {
            Item = item;
            Amount = amount;
        }
    }

    internal static StashPreview Estimate(
        System.Collections.Generic.IReadOnlyList<ItemDrop.ItemData> sources,
        System.Collections.Generic.IReadOnlyList<Inventory> targets,
        System.Func<ItemDrop.ItemData, ItemDrop.ItemData, bool> canStack)
    {
        // Negative stack counts are clamped to 0, so such sources never count as moved.
        var remaining = new int[sources.Count];
        for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            remaining[sourceIndex] = System.Math.Max(0, sources[sourceIndex].m_stack);
        }

        var seen = new System.Collections.Generic.HashSet<Inventory>();
        var uniqueTargets = targets.Where(target => target != null).Distinct().ToArray();
        // The filter lookup is computed once for the deduplicated targets and reused by every
        // priority and destination check.
        var containers = StorageFilterIntegration.PreviewTargets(uniqueTargets);
        var projectedItems = new System.Collections.Generic.Dictionary<Inventory,
            System.Collections.Generic.List<Stack>>();
        var remainingEmptySlots = new System.Collections.Generic.Dictionary<Inventory, int>();
        foreach (var target in uniqueTargets)
        {
            if (target == null || !seen.Add(target))
            {
                continue;
            }

            var stacks = new System.Collections.Generic.List<Stack>();
            foreach (var item in target.GetAllItems())
            {
                if (item?.m_shared == null)
                {
                    continue;
                }

                stacks.Add(new Stack(item, item.m_stack));
            }

            var emptySlots = 0;
            // Counts cells that hold no item; an 8 by 4 grid with 5 occupied cells has 27 free.
            for (var row = 0; row < target.GetHeight(); row++)
            {
                for (var column = 0; column < target.GetWidth(); column++)
                {
                    if (target.GetItemAt(column, row) == null)
                    {
                        emptySlots++;
                    }
                }
            }

            projectedItems[target] = stacks;
            remainingEmptySlots[target] = emptySlots;
        }

        // Walk the filter priorities in order. For each target, every source
        // first tops up compatible stacks and then fills free slots.
        for (var priority = 0; priority <= 2; priority++)
        {
            foreach (var target in uniqueTargets)
            {
                var stacks = projectedItems[target];
                var emptySlots = remainingEmptySlots[target];
                for (var index = 0; index < sources.Count; index++)
                {
                    var item = sources[index];
                    if (remaining[index] <=
                        0 || StorageFilterIntegration.PreviewPriority(
                        target, item, containers) != priority ||
                        !StorageFilterIntegration.PreviewDestination(
                        target, item, containers))
                    {
                        continue;
                    }

                    // Top-up pass: with a max stack of 50, a record at 30 and 45 remaining, 20
                    // move and 25 remain. Records added for earlier sources in this list can also
                    // be topped up by later sources.
                    foreach (var stack in stacks)
                    {
                        if (remaining[index] <= 0)
                        {
                            break;
                        }

                        if (!canStack(item, stack.Item))
                        {
                            continue;
                        }

                        var space = System.Math.Max(
                            0,
                            stack.Item.m_shared.m_maxStackSize - stack.Amount);
                        var transfer = System.Math.Min(remaining[index], space);
                        remaining[index] -= transfer;
                        stack.Amount += transfer;
                    }

                    // Each empty slot takes at most one full stack, so 120 remaining with a max
                    // stack of 50 and 3 slots yields 50, 50 and 20. A max stack of 0 or less stops
                    // the loop, which would otherwise never finish.
                    while (remaining[index] > 0 &&
                           emptySlots > 0)
                    {
                        var maxStack = item.m_shared.m_maxStackSize;
                        if (maxStack <= 0)
                        {
                            break;
                        }

                        var transfer = System.Math.Min(
                            remaining[index],
                            maxStack);
                        stacks.Add(new Stack(item, transfer));
                        remaining[index] -= transfer;
                        emptySlots--;
                    }
                }

                // emptySlots is a local copy, so it is written back for the later priority passes.
                remainingEmptySlots[target] = emptySlots;
            }
        }

        var total = 0;
        var weight = 0f;
        for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            // The amount moved is the clamped starting count minus what is left, and weight is
            // added only for that moved amount.
            var moved = System.Math.Max(0, sources[sourceIndex].m_stack) -
                        remaining[sourceIndex];
            total += moved;
            if (moved > 0)
            {
                weight += sources[sourceIndex].GetWeight(moved);
            }
        }

        // The target count reported is the list length as passed in, including any null or
        // repeated entries.
        return new StashPreview(targets.Count, total, weight);
    }
}
