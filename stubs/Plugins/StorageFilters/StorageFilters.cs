// Stand-in for the storage-filter plug-in (assembly VanillaChestItemCategory): each chest may have a list of the items
// it accepts, with a priority (0 is served first, 2 last). A chest without a list accepts anything at priority 2.
// SetFilter is stand-in only: the example host's filter command sets a chest's list with it.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace VanillaChestItemCategory
{
    [BepInPlugin("standin.vanillachestitemcategory", "Storage Filters", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void OnDestroy() => StorageFilterCore.Filters.Clear();
    }

    public static class StorageFilterCore
    {
        internal static readonly Dictionary<Container, (HashSet<string> Names, int Priority)> Filters = new Dictionary<Container, (HashSet<string>, int)>();

        /// <summary>Stand-in only: the chest accepts only the named items (none named: anything again).</summary>
        public static void SetFilter(Container container, string[] names, int priority)
        {
            if (names.Length == 0) Filters.Remove(container);
            else Filters[container] = (new HashSet<string>(names), Mathf.Clamp(priority, 0, 2));
        }

        public static bool CanAcceptItem(Container container, ItemDrop.ItemData item) =>
            !Filters.TryGetValue(container, out var filter) || filter.Names.Contains(item.m_shared.m_name);
    }

    public static class StorageFilterRouting
    {
        /// <summary>The chest names the item in its list.</summary>
        public static bool IsExplicitDestination(Container container, ItemDrop.ItemData item) =>
            StorageFilterCore.Filters.TryGetValue(container, out var filter) && filter.Names.Contains(item.m_shared.m_name);

        public static int Priority(Container container, ItemDrop.ItemData item) =>
            IsExplicitDestination(container, item) ? StorageFilterCore.Filters[container].Priority : 2;
    }
}
