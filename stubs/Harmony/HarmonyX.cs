/*
 * Stand-in for the HarmonyX member that Lib.Harmony lacks: UnpatchSelf, which removes the patches
 * of this Harmony instance's ID.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); }
}
