using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// Finds the side UI modules of the player and storage windows: the small icon-and-value panels
    /// (Armor, Weight, other plug-ins' readouts) beside the inventory. Backs the vip_statscan
    /// console commands.
    /// </summary>
    internal static class SideModuleScanner
    {
        /// <summary>
        /// Prints each window's modules to the console; the full scan adds the id, place and size
        /// in the window, the shown text, the display mode and what the module supports.
        /// </summary>
        internal static void Run(Terminal context, bool full)
        {
            if (InventoryGui.instance == null)
            {
                context.AddString("[VIP] No inventory screen to scan.");
                return;
            }
            Scan(context, false, full);
            Scan(context, true, full);
        }

        private static void Scan(Terminal context, bool storage, bool full)
        {
            string title = storage ? "Storage" : "Player Inventory";
            RectTransform window = FindWindow(storage);
            if (window == null || !window.gameObject.activeInHierarchy)
            {
                context.AddString($"[VIP] {title}: window not shown.");
                return;
            }
            List<Transform> modules = DiscoverCompactStatModules(storage, true);
            context.AddString($"[VIP] {title}: {modules.Count} side module(s)");
            foreach (Transform module in modules)
            {
                StatModuleRegistry.Entry entry = StatModuleRegistry.Find(module);
                // The dock takes registered modules and always the game's own Armor and Weight;
                // the mirror only registered modules that allow it.
                bool docking = entry != null || IsNative(module, window, storage);
                bool mirroring = entry != null && entry.MirrorSupported;
                if (!full)
                {
                    context.AddString($"  {module.name}{(docking ? string.Empty : " (not supported)")}");
                    continue;
                }
                string place = StatModuleDockLayout.TryModuleBounds(module as RectTransform, window, out Rect bounds)
                    ? $"at ({bounds.xMin:0.#}, {bounds.yMin:0.#}) size {bounds.width:0.#}x{bounds.height:0.#}"
                    : "not measurable";
                TMP_Text text = UniversalSideModuleFollower.FindText(module);
                context.AddString($"  {module.name} id={(entry != null ? entry.Id : "-")} {place} " +
                    $"text=\"{(text != null ? text.text : string.Empty)}\" " +
                    $"mode={UniversalSideModuleMirror.GetDisplayMode(module, storage)} " +
                    $"docking={(docking ? "yes" : "no")} mirroring={(mirroring ? "yes" : "no")}");
            }
        }

        /// <summary>
        /// One window's active module roots: those the registry discovers plus the game's own
        /// Armor (player) and Weight. With includeUnsupported, any other child that looks like a
        /// module (a text and an icon, no inventory grid) is added too.
        /// </summary>
        internal static List<Transform> DiscoverCompactStatModules(bool storage, bool includeUnsupported)
        {
            RectTransform window = FindWindow(storage);
            List<Transform> result = StatModuleRegistry.Discover(window, storage);
            if (window == null) return result;
            foreach (Transform child in window)
            {
                if (result.Contains(child) || !child.gameObject.activeInHierarchy) continue;
                if (IsNative(child, window, storage) || (includeUnsupported && LooksLikeModule(child)))
                    result.Add(child);
            }
            return result;
        }

        private static RectTransform FindWindow(bool storage)
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null
                ? gui.transform.Find(storage ? "root/Player/Container" : "root/Player") as RectTransform
                : null;
        }

        private static bool IsNative(Transform source, Transform window, bool storage) =>
            (!storage && source == window.Find("Armor")) || source == window.Find("Weight");

        // The plug-in's own objects (VIT_ names and the placement popup) are left out.
        private static bool LooksLikeModule(Transform child) =>
            !child.name.StartsWith("VIT_", System.StringComparison.Ordinal) && child.name != "PlacementPopup"
            && child.GetComponentInChildren<InventoryGrid>(true) == null
            && UniversalSideModuleFollower.FindText(child) != null
            && UniversalSideModuleFollower.FindIcon(child) != null;
    }
}
