// Stand-in for the one HarmonyX member that the plug-in calls and Lib.Harmony lacks; BepInEx ships
// HarmonyX, and this hands on to Lib.Harmony's own unpatching.
namespace HarmonyLib;

public static class HarmonyX
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
