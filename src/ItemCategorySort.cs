/*
 * Assigns each item a numeric group used as the primary sort key, with lower numbers first when
 * ascending. A fixed table keyed by shared name tokens places known raw materials into groups 0 to
 * 8. Anything not in the table is grouped by its item type from 8 upward, and items without shared
 * data get 99. Order then applies the group, followed by fixed tie-breakers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VanillaInventoryPlus;

/// <summary>
/// Prefab-token categories derived from shared item names plus purpose fallbacks.
/// </summary>
internal static class ItemCategorySort
{
    /// <summary>
    /// Builds the token table once, and keys are compared case-insensitively. A token listed under
    /// two groups would keep the later group, because the indexer overwrites.
    /// </summary>
    private static Dictionary<string, int> BuildResources()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Splits a space-separated token list, ignoring repeated spaces, and prefixes each token
        // with "$item_" so keys take the form the lookup compares against shared names.
        void Add(int category, string tokens)
        {
            foreach (var token in tokens.Split(
                new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                map["$item_" + token] = category;
            }
        }

        Add(0, "wood finewood roundlog elderbark yggdrasilwood blackwood");
        Add(1, "stone flint obsidian crystal blackmarble grausten");

        Add(2,
            "copperore tinore ironore ironscrap silverore " +
            "blackmetalscrap flametalore flametalorenew chitin");

        Add(3,
            "copper tin bronze iron silver blackmetal " +
            "flametal flametalnew");

        Add(4,
            "coal resin tar greydwarfeye surtlingcore ancientseed " +
            "witheredbone dragontear thunderstone ymirremains hardantler " +
            "eitr softtissue celestialfeather charredbone rottenentrails");

        Add(5,
            "leatherscraps deerhide trollhide wolfpelt loxpelt " +
            "scalehide harepelt asksvinhide bonefragments feather " +
            "bloodbag ooze entrails glandfreeze wolfhairbundle " +
            "wolfclaw wolffang serpentscale carapace mandible");

        Add(6,
            "dandelion thistle barley flax linenthread barleyflour " +
            "beechseeds birchseeds fircone pinecone acorn carrotseeds " +
            "onionseeds turnipseeds sap vineberryseed");

        Add(7,
            "raspberry blueberry cloudberry mushroom mushroomyellow " +
            "mushroomblue honey carrot turnip onion jotunpuffs magecap " +
            "vineberry fiddlehead");

        Add(8,
            "rawmeat necktail deermeat wolfmeat loxmeat serpentmeat " +
            "haremeat chickenmeat asksvinmeat bugmeat egg royaljelly");

        return map;
    }

    private static readonly Dictionary<string, int> Resources =
        BuildResources();

    /// <summary>
    /// An item whose shared name is "$item_wood" returns 0 from the table, and an unlisted Fish
    /// returns 8, the same group as the listed meats. An item with null shared data returns 99 and
    /// sorts after all others when ascending.
    /// </summary>
    internal static int GetCategory(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null)
            return 99;

        var shared = item.m_shared;

        if (shared.m_name !=
            null &&
            Resources.TryGetValue(shared.m_name, out var resource))
            return resource;

        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Material:
                return 9;

            case ItemDrop.ItemData.ItemType.Fish:
                return 8;

            // Consumables with any health, stamina or eitr food value count as food and get group
            // 10; the rest get 11.
            case ItemDrop.ItemData.ItemType.Consumable:
                return shared.m_food > 0f ||
                       shared.m_foodStamina > 0f ||
                       shared.m_foodEitr > 0f
                    ? 10
                    : 11;

            case ItemDrop.ItemData.ItemType.Trophy:
                return 12;

            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return 13;

            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return 14;

            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                return 15;

            case ItemDrop.ItemData.ItemType.Shield:
                return 16;

            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
                return 17;

            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return 18;

            // Item types not listed above all share group 19.
            default:
                return 19;
        }
    }

    /// <summary>
    /// Descending reverses only the group order. Within a group, items go by localized name, then
    /// by raw name token compared ordinally so items that localize alike stay together, then
    /// quality, then variant, with larger stacks first.
    /// </summary>
    internal static IEnumerable<ItemDrop.ItemData> Order(
        IEnumerable<ItemDrop.ItemData> items,
        bool ascending,
        Func<ItemDrop.ItemData, string> name)
    {
        var sorted = ascending
            ? items.OrderBy(GetCategory)
            : items.OrderByDescending(GetCategory);
        return sorted
            .ThenBy(name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.m_shared.m_name, StringComparer.Ordinal)
            .ThenBy(item => item.m_quality)
            .ThenBy(item => item.m_variant)
            .ThenByDescending(item => item.m_stack);
    }
}
