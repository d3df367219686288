/*
 * Bridges optionally to VanillaChestItemCategory's storage filter API. Resolve runs once, looks up
 * two types by assembly-qualified name and binds three static methods to delegates. When the types
 * are missing or binding fails, the delegates stay null and every wrapper falls back: all items
 * are accepted, nothing is explicit, routing uses one pass, and previews match by item name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VanillaInventoryPlus
{
    static class StorageFilterIntegration
    {
        static Func<Container, ItemDrop.ItemData, bool> accepts, explicitDestination;
        static Func<Container, ItemDrop.ItemData, int> priority;
        static bool resolved;

        static void Resolve()
        {
            if (resolved) return;
            // Marked resolved before the lookup, so a missing or incompatible API is not searched
            // for again on later calls.
            resolved = true;
            var core = Type.GetType("VanillaChestItemCategory.StorageFilterCore, VanillaChestItemCategory");
            var routing = Type.GetType("VanillaChestItemCategory.StorageFilterRouting, VanillaChestItemCategory");
            if (core == null || routing == null) return;
            try {
                // All three delegates are built into locals before any field is assigned. An
                // ArgumentException, including the ArgumentNullException from a method GetMethod
                // did not find, therefore leaves all three null and never a partial API.
                var canAccept = (Func<Container, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(
                    Func<Container, ItemDrop.ItemData, bool>), core.GetMethod("CanAcceptItem"));
                var isExplicit = (Func<Container, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(
                    Func<Container, ItemDrop.ItemData, bool>), routing.GetMethod("IsExplicitDestination"));
                var getPriority = (Func<Container, ItemDrop.ItemData, int>)Delegate.CreateDelegate(typeof(
                    Func<Container, ItemDrop.ItemData, int>), routing.GetMethod("Priority"));
                accepts = canAccept;
                explicitDestination = isExplicit;
                priority = getPriority;
            } catch (ArgumentException e) {
                Plugin.Log.LogError("Storage filter API is incompatible: " + e);
            }
        }
        internal static bool CanAccept(Container container, ItemDrop.ItemData item)
        { Resolve(); return accepts == null || accepts(container, item); }
        internal static bool IsExplicit(Container container, ItemDrop.ItemData item)
        { Resolve(); return explicitDestination != null && explicitDestination(container, item); }
        /// <summary>
        /// A container is a destination when its filter accepts the item and either routing marks
        /// it as explicit or the container already holds an item of the same name.
        /// </summary>
        internal static bool IsDestination(Container container, ItemDrop.ItemData item)
        { return CanAccept(container, item) && (IsExplicit(container, item) || container.GetInventory().ContainsItemByName(item.m_shared.m_name)); }
        /// <summary>
        /// With the API, the list repeats three times, so [A, B] becomes [A, B, A, B, A, B], one
        /// copy for each priority value from 0 to 2. InPass keeps an item only where the pass
        /// equals its priority.
        /// </summary>
        internal static List<Container> RoutingPasses(List<Container> containers)
        { Resolve(); if (priority == null) return containers; var result = new List<Container>(); for (int i = 0; i <= 2; i++) result.AddRange(containers); return result; }
        internal static bool InPass(Container container, ItemDrop.ItemData item, int pass)
        { Resolve(); return priority == null || priority(container, item) == pass; }
        internal static bool HasApi { get { Resolve(); return priority != null; } }
        /// <summary>
        /// Maps each wanted inventory to a loaded, active Container that owns it. If two containers
        /// share an inventory, the last one found wins. The map is empty when the filter API did
        /// not resolve.
        /// </summary>
        internal static Dictionary<Inventory, Container> PreviewTargets(IEnumerable<Inventory> inventories)
        {
            Resolve(); var wanted = new HashSet<Inventory>(inventories);
            var result = new Dictionary<Inventory, Container>();
            if (accepts != null) foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c.GetInventory() != null && wanted.Contains(c.GetInventory())) result[c.GetInventory()] = c;
            return result;
        }
        internal static bool PreviewDestination(Inventory inventory, ItemDrop.ItemData item,
            Dictionary<Inventory, Container> containers)
        { return containers.TryGetValue(inventory, out var c) ?
            IsDestination(c, item) : inventory.ContainsItemByName(item.m_shared.m_name); }
        /// <summary>
        /// An inventory with no container gets priority 2. The map is filled only when the API
        /// resolved, and all three delegates are set together, so priority is non-null whenever a
        /// container is found.
        /// </summary>
        internal static int PreviewPriority(Inventory inventory, ItemDrop.ItemData item,
            Dictionary<Inventory, Container> containers)
        { return containers.TryGetValue(inventory, out var c) ? priority(c, item) : 2; }
    }
}
