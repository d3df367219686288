/*
 * Harmony patches hook the vanilla inventory screen. A low-priority postfix on Awake builds the
 * extra controls. Show is bracketed by BeginOpen before it and EndShow after it, and then the
 * mirror and stat displays are notified. Hide notifies them in reverse order before EndOpen closes
 * the bracket.
 */
using HarmonyLib;

namespace VanillaInventoryPlus;

/// <summary>
/// Injects VIP's controls after the vanilla inventory UI has been created.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class InventoryGuiPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(InventoryGui __instance)
    {
        InventoryUiBuilder.Build(__instance);
    }
}

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class InventoryGuiShowPatch
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        InventoryUiPreparation.BeginOpen();
    }

    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        InventoryUiPreparation.EndShow();
        UniversalSideModuleMirror.NotifyInventoryOpened(__instance);
        StatModuleDisplayController.NotifyOpened(__instance);
    }
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class InventoryGuiHidePatch
{
    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        StatModuleDisplayController.NotifyClosed(__instance);
        UniversalSideModuleMirror.NotifyInventoryClosed(__instance);
        InventoryUiPreparation.EndOpen();
    }
}

[HarmonyPatch(typeof(Container), "RPC_StackResponse")]
internal static class ContainerStackResponsePatch
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so the vanilla stack-response
    /// handler runs only when the stash manager does not claim the response.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(Container __instance, bool granted)
    {
        return !NearbyStashManager.TryHandleStackResponse(__instance, granted);
    }
}
