// Stand-in for the rest of the game that the plug-in reaches: its checks of network role, text input
// and kind of level (set by the host), the menu's start of a run, the run manager's level change and
// the save menu page.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    /// <summary>single, host or client.</summary>
    public static string role = "single";

    /// <summary>level, arena, tutorial or menu.</summary>
    public static string levelType = "level";

    public static bool textInputActive;

    public static bool IsMultiplayer() => role != "single";
    public static bool IsMasterClientOrSingleplayer() => role != "client";
    public static bool NoTextInputsActive() => !textInputActive;
    public static bool RunIsTutorial() => levelType == "tutorial";
    public static bool RunIsArena() => levelType == "arena";
    public static bool MenuLevel() => levelType == "menu";

    public static void MenuActionSingleplayerGame(string saveFileName, List<string> backups) => StartRun("single", saveFileName);

    public static void MenuActionHostGame(string saveFileName, List<string> backups) => StartRun("host", saveFileName);

    private static void StartRun(string newRole, string saveFileName)
    {
        role = newRole;
        levelType = "level";
        StatsManager.instance.LoadGame(saveFileName);
        Console.WriteLine($"[Game] Started a {(newRole == "host" ? "hosted" : "singleplayer")} run from {saveFileName}.");
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public enum ChangeLevelType
    {
        Normal, MainMenu
    }

    public bool allPlayersDead;
    public bool levelFailed;
    public bool gameOver;

    private void Awake() => instance = this;

    /// <summary>A failed level ends the run, and the game deletes the run's save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_levelFailed)
        {
            levelFailed = true;
            gameOver = true;
            StatsManager.instance.SaveFileDelete(StatsManager.instance.saveFileCurrent);
        }
    }
}

public class MenuPageSaves : MonoBehaviour
{
    public int maxSaveFiles = 7;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}
