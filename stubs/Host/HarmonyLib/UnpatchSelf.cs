// Stand-in for HarmonyX's Harmony.UnpatchSelf() (BepInEx ships HarmonyX; Lib.Harmony lacks it): removes only the
// patches made under this instance's id, through Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
