// Stand-in for the game's Inventory: a grid of item stacks (width x height, one stack a cell). Adding tops up stacks of
// the same item first, then fills empty cells row by row; moves really move counts between inventories; every change
// raises m_onChanged.
using System;
using System.Collections.Generic;

public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    // Public so a host or another plug-in can resize the grid (e.g. extra rows).
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    // The live list: callers that change the inventory while walking it take a copy.
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int GetEmptySlots()
    {
        int empty = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) empty++;
        return empty;
    }

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    // How many of this item the inventory can still take: room on stacks it joins plus empty cells.
    public int FreeRoomFor(ItemDrop.ItemData item)
    {
        int room = 0;
        foreach (ItemDrop.ItemData stack in m_inventory)
            if (stack != item && CanStack(stack, item)) room += Math.Max(0, stack.m_shared.m_maxStackSize - stack.m_stack);
        return room + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
    }

    // Adds the whole stack or nothing: tops up stacks of the same item, then takes empty cells row by row (the item
    // itself goes into the last one).
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || FreeRoomFor(item) < item.m_stack) return false;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!CanStack(stack, item)) continue;
            int n = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (n <= 0) continue;
            stack.m_stack += n;
            item.m_stack -= n;
        }
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > 0 && FindEmptySlot(out Vector2i cell))
        {
            if (item.m_stack <= max)
            {
                item.m_gridPos = cell;
                m_inventory.Add(item);
                break;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = cell;
            m_inventory.Add(part);
            item.m_stack -= max;
        }
        Changed();
        return true;
    }

    // Puts the stack into the cell at x,y: an empty cell, or onto the same item there when it has room for all of it.
    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else if (CanStack(there, item) && there.m_stack + item.m_stack <= there.m_shared.m_maxStackSize)
            there.m_stack += item.m_stack;
        else return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    // Takes amount off the stack; an emptied stack leaves the inventory.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Moves amount of item from `from` into the cell at x,y: into an empty cell (at most one full stack), or onto the
    // same item there up to its stack size. The moved count is taken off the source stack, which leaves `from` when
    // emptied. Returns whether anything moved.
    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (from == null || item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height
            || !from.m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return false;
        if (there == null)
        {
            amount = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            if (from == this && amount == item.m_stack)
            {
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_equipped = false;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        else
        {
            if (!CanStack(there, item)) return false;
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (amount <= 0) return false;
            there.m_stack += amount;
        }
        from.RemoveItem(item, amount);
        Changed();
        return true;
    }

    // Moves every stack of `from` that fits (whole or in part) into this inventory.
    public void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.m_inventory))
        {
            int n = Math.Min(item.m_stack, FreeRoomFor(item));
            if (n <= 0) continue;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = n;
            part.m_equipped = false;
            AddItem(part);
            from.RemoveItem(item, n);
        }
    }

    // The flags are taken as callers pass them; every change is raised.
    public void Changed(bool moved = false, bool loaded = false) => m_onChanged?.Invoke();

    private bool FindEmptySlot(out Vector2i cell)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    cell = new Vector2i(x, y);
                    return true;
                }
        cell = default;
        return false;
    }

    // Stacks join when they are the same item at the same quality, variant and world level with the same custom data.
    private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_variant != b.m_variant
            || a.m_worldLevel != b.m_worldLevel || a.m_shared.m_maxStackSize <= 1) return false;
        if (a.m_customData == null || b.m_customData == null) return a.m_customData == b.m_customData;
        if (a.m_customData.Count != b.m_customData.Count) return false;
        foreach (KeyValuePair<string, string> pair in a.m_customData)
            if (!b.m_customData.TryGetValue(pair.Key, out string value) || value != pair.Value) return false;
        return true;
    }
}
