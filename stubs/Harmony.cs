/*
 * Stand-in for the one Harmony member that the plug-in calls and Lib.Harmony 2.4.3 lacks:
 * UnpatchSelf, which removes only the patches made under this Harmony instance's own id.
 */
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
