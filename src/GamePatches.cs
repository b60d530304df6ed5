using HarmonyLib;

namespace EvreVan.REPO.SaveMaster;

/// <summary>The game deletes saves by itself, after a failed run among others; the plug-in decides whether that goes through.</summary>
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileDelete))]
internal static class SaveFileDeletePatch
{
    private static bool Prefix(string saveFileName) => Plugin.Instance?.ShouldBlockVanillaDelete(saveFileName) != true;
}

/// <summary>When all players die, a started checkpoint load takes the place of the game's failure flow.</summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
internal static class ChangeLevelPatch
{
    private static bool Prefix(bool _levelFailed, RunManager.ChangeLevelType _changeLevelType)
    {
        if (!_levelFailed || Plugin.Instance?.TryAutoLoadCheckpointOnLevelFailure(_changeLevelType) != true)
        {
            return true;
        }

        Plugin.Instance.LogInfo("Skipped the game's level-failure flow.");
        return false;
    }
}

/// <summary>The save menu refuses a new save once its slot cap is reached; the manager keeps many saves.</summary>
[HarmonyPatch(typeof(MenuPageSaves), "Start")]
internal static class MenuPageSavesStartPatch
{
    private static void Postfix(MenuPageSaves __instance) => Plugin.EnsureVanillaSaveMenuCanCreateSaves(__instance);
}
