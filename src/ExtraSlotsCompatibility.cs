/*
 * Works out how many rows of a player inventory form the regular grid, so that callers can leave
 * out rows added by the Extra Slots plugin. If that plugin is not loaded, the full grid height is
 * used. If it is loaded, its API method GetInventoryHeightPlayer is found and called through
 * reflection, and the result is checked against the full height. Every failure returns false and
 * can log a warning, so the caller skips its inventory operation.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace VanillaInventoryPlus {
#pragma warning disable CS0618
    internal static class ExtraSlotsCompatibility {
        private const string ExtraSlotsGuid = "shudnal.ExtraSlots";
        private const string ExtraSlotsApiTypeName = "ExtraSlots.API";

        /// <summary>
        /// Returns false with height 0 for a null inventory or a non-positive grid height;
        /// logFailure only controls the warning, not the result.
        /// </summary>
        internal static bool TryGetRegularInventoryHeight(Inventory inventory, out int height, bool logFailure = true) {
            height = 0;
            if (inventory == null) return false;

            int fullHeight = inventory.GetHeight();
            if (fullHeight <= 0) return false;
            // Without the plugin registered in the chainloader, every row counts as regular.
            if (!Chainloader.PluginInfos.TryGetValue(ExtraSlotsGuid, out PluginInfo pluginInfo)) {
                height = fullHeight;
                return true;
            }
            if (pluginInfo == null || pluginInfo.Instance == null) {
                if (logFailure) LogCompatibilityFailure("plugin instance is unavailable");
                return false;
            }

            // Any exception from the type lookup, method lookup or invocation is caught below and
            // reported as false.
            try {
                Assembly assembly = pluginInfo.Instance.GetType().Assembly;
                Type apiType = assembly.GetType(ExtraSlotsApiTypeName, throwOnError: false);
                if (apiType == null) {
                    if (logFailure) LogCompatibilityFailure("ExtraSlots.API was not found");
                    return false;
                }

                MethodInfo method = apiType.GetMethod("GetInventoryHeightPlayer", BindingFlags.Public | BindingFlags.Static);
                if (method == null) {
                    if (logFailure) LogCompatibilityFailure("GetInventoryHeightPlayer() was not found");
                    return false;
                }
                // The API method is static and takes no arguments, so both the target and the
                // parameters are null.
                object result = method.Invoke(obj: null, parameters: null);
                if (!(result is int playerHeight)) {
                    if (logFailure) LogCompatibilityFailure("GetInventoryHeightPlayer() returned an unexpected value");
                    return false;
                }
                // Example: full height 6 and API result 4 gives height 4; a result of 0 or 7 is
                // rejected.
                if (playerHeight <= 0 || playerHeight > fullHeight) {
                    if (logFailure) LogCompatibilityFailure(
                        "invalid player inventory height: " + playerHeight + " / full height: " + fullHeight);
                    return false;
                }

                height = playerHeight;
                return true;
            } catch (Exception e) {
                if (logFailure) LogCompatibilityFailure(e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private static void LogCompatibilityFailure(string reason) {
            Plugin.Log.LogWarning(
                "Extra Slots compatibility: " + reason + ". Player inventory operation was skipped to protect extra-slot items.");
        }
    }
#pragma warning restore CS0618
}
