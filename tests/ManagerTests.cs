/*
 * Checks the manager window end to end: the config written on load, the keys and buttons that open
 * and close it, what it lists for each save, how a refresh changes that, and what unloading leaves
 * behind.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EvreVan.REPO.SaveMaster.Tests;

public sealed class ManagerTests : HostTest
{
    [Fact]
    public void LoadWritesTheSixSettingsAndHonoursAnEditedKey()
    {
        Start();
        string config = File.ReadAllText(ConfigPath);
        Assert.Contains("SaveMaster 1.1.3 loaded.", Log);
        foreach (string line in new[] { "ManagerKey = F6", "QuickLoadKey = F8", "EnableQuickLoad = True", "AutoLoadCheckpointOnDeath = True", "PreventGameDeletes = True", "AllowManagerDeletes = True" })
        {
            Assert.Contains(line, config);
        }

        // Restarting with an edited config must move the window from F6 to F5.
        Start(config.Replace("ManagerKey = F6", "ManagerKey = F5"));
        Assert.DoesNotContain("== SaveMaster ==", Do("key F6"));
        Assert.Contains("== SaveMaster ==", Do("key F5"));
    }

    [Fact]
    public void ManagerKeyEscapeAndCloseToggleTheWindowAndTheCursor()
    {
        string screen = Do("key F6");
        Assert.Contains("Current Save: none", screen);
        Assert.Contains("No save files found.", screen);
        // While the window is open the cursor is shown and unlocked.
        Assert.EndsWith("cursor: visible, None", screen);

        screen = Do("click New Checkpoint Save", "key Escape");
        // Escape with the New Save dialog open closes only the dialog.
        Assert.DoesNotContain("== New Save ==", screen);
        Assert.Contains("== SaveMaster ==", screen);
        Assert.Equal("cursor: hidden, Locked", Do("key Escape"));
        Assert.Equal("cursor: hidden, Locked", Do("key F6", "click Close [F6 / ESC]"));
    }

    [Fact]
    public void WindowListsEachSaveWithItsDetailsAndRefreshes()
    {
        string screen = Do(S1First, S1Second, "key F6");
        Assert.Contains("Current Save: Alpha\n", screen);
        Assert.Contains("Available Saves (1)\nAlpha\nS1  |  ", screen);
        Assert.Contains("\nLevel: 4     Money: 2.5k     Time: 1h 7m\nTotal Haul: 2.4m     Backups: 1\nPlayers: Ann, Bob\n[Load]\n[Prev]\n[Start]\n[Clone]\n[Rename]\n[Delete]", screen);

        // A save made outside the window is not listed until Refresh is clicked.
        Assert.Contains("Available Saves (1)", Do("save S2 Beta 1 0 0 60 Cid"));
        File.WriteAllText(Path.Combine(Saves, "S1", "S1.es3"), "unreadable");
        screen = Do("click Refresh");
        Assert.Contains("Available Saves (2)", screen);
        // S2 has no backups, so Prev and Start are disabled; the corrupted S1 keeps its backups
        // but cannot Load.
        Assert.Contains("Players: Cid\n[Load]\n[Prev] (disabled)\n[Start] (disabled)", screen);
        Assert.Contains("Main save file is missing or unreadable; backups may still exist.\n[Load] (disabled)\n[Prev]\n[Start]", screen);
    }

    [Fact]
    public void UnloadRestoresTheCursorAndRemovesThePatches()
    {
        Do(S1First, "key F6");
        Host.Dispose();
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // With the patches gone, the game's own delete is no longer blocked and removes the
        // folder.
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        Host.Stats.SaveFileDelete("S1");
        Assert.False(Directory.Exists(Path.Combine(Saves, "S1")));
    }
}
