/*
 * Adds an inventory-value tooltip to the money panel that another plugin places on the inventory
 * screen. IsSource decides whether a panel belongs to that plugin, and AddTooltip attaches a
 * dynamic tooltip whose text is rebuilt through BuildDescription. The value is summed from the
 * player's inventory, or from the open container when storage is true.
 */
using System.Globalization;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace VanillaInventoryPlus;

internal static class EconomyInfoPresentation
{
    /// <summary>
    /// Lazy cache for MirrorIcon; while loading yields null, every access tries the load again.
    /// </summary>
    private static Sprite _mirrorIcon;

    internal static bool IsSource(Transform source)
    {
        // Needs both the "MoneyPanel" name and a loaded BepInEx plugin whose GUID contains
        // "economyinfo" in any case, so a same-named panel without that plugin is rejected.
        if (source == null || source.name != "MoneyPanel") return false;
        foreach (var plugin in Chainloader.PluginInfos.Values)
        {
            if (plugin?.Metadata != null &&
                plugin.Metadata.GUID.IndexOf("economyinfo", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    internal static Sprite MirrorIcon => _mirrorIcon != null
        ? _mirrorIcon
        : _mirrorIcon = SpriteLoader.Load("coins_stat.png");

    internal static void AddTooltip(GameObject target, Transform source, bool storage)
    {
        var sourceValue = UniversalSideModuleFollower.FindText(source);
        // The description delegate is called when the tooltip needs its text, so the total follows
        // inventory changes without reattaching.
        TooltipUtility.AddDynamic(target, "$vit_inventory_value", () => BuildDescription(storage), sourceValue,
            null, () => LocalizationManager.Translate("$vit_inventory_value_title"));
    }

    internal static string BuildDescription(bool storage)
    {
        var inventory = storage
            ? GetContainerInventory()
            : Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
        if (inventory == null)
            return LocalizationManager.Translate("$vit_inventory_value_empty");
        long total = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
            // Negative item values are clamped to 0, and the sum is done in long to avoid int
            // overflow; an item worth 10 in a stack of 50 adds 500.
            total += (long)System.Math.Max(0, item.m_shared.m_value) * item.m_stack;
        }

        return string.Format(CultureInfo.CurrentCulture,
            LocalizationManager.Translate("$vit_inventory_value"), total);
    }

    private static Inventory GetContainerInventory()
    {
        var gui = InventoryGui.instance;
        if (gui == null)
            return null;

        // Reads the inventory screen's private current-container field through Harmony reflection;
        // it is null when no container is open.
        var container = Traverse.Create(gui).Field<Container>("m_currentContainer").Value;
        return container != null ? container.GetInventory() : null;
    }
}
