/*
 * Checks the plug-in's hooks on the game's own save delete and death path, each through Host
 * commands, the status line and the log.
 */
using Xunit;

namespace EvreVan.REPO.SaveMaster.Tests;

public sealed class GameHookTests : HostTest
{
    [Theory]
    [InlineData("", true)]
    [InlineData("[Safety]\nPreventGameDeletes = false", false)]
    public void GameDeletesAreBlockedWhileConfigured(string config, bool blocked)
    {
        Start(config);
        // An empty config means defaults, under which the delete is refused, the status line
        // reports it and the S1 folder survives.
        Assert.Equal(blocked, Do(S1First, "gamedelete S1").StartsWith("Blocked game delete: S1"));
        Assert.Equal(blocked, Directory.Exists(Path.Combine(Saves, "S1")));
    }

    [Fact]
    public void DeathLoadsTheCheckpointInsteadOfTheFailureFlow()
    {
        Do(S1First, S1Second);
        // Set only in memory, so reading 4 afterwards shows that the checkpoint was loaded from
        // the file.
        Host.Stats.runLevel = 9;
        Do("die");
        Assert.Contains("Death detected; loading checkpoint S1.", Log);
        Assert.True(Directory.Exists(Path.Combine(Saves, "S1")));
        Assert.Equal(4, Host.Stats.runLevel);
        Assert.False(Host.Run.allPlayersDead || Host.Run.levelFailed || Host.Run.gameOver);
    }

    [Fact]
    public void DeathWithAnUnreadableMainFileLoadsTheNewestBackup()
    {
        Do(S1First, S1Second);
        // With the main file garbage, the newest backup, left by the first save, is what loads;
        // the test expects level 3 from it.
        File.WriteAllText(Path.Combine(Saves, "S1", "S1.es3"), "unreadable");
        Do("die");
        Assert.Equal(3, Host.Stats.runLevel);
        Assert.False(Host.Run.gameOver);
    }

    /// <summary>The game's failure flow then runs, and its delete of the save is blocked.</summary>
    [Theory]
    [InlineData("[Safety]\nAutoLoadCheckpointOnDeath = false", "single", "level")]
    [InlineData("", "client", "level")]
    [InlineData("", "single", "arena")]
    [InlineData("", "single", "tutorial")]
    [InlineData("", "single", "menu")]
    public void NoCheckpointIsLoadedWhenOffAsClientOrOutsideANormalLevel(string config, string role, string levelType)
    {
        // Each case breaks one condition: the feature is off, the role is client, or the level
        // type is not level.
        Start(config);
        Do(S1First);
        (SemiFunc.role, SemiFunc.levelType) = (role, levelType);
        Assert.StartsWith("Blocked game delete: S1", Do("die"));
        Assert.DoesNotContain("Death detected", Log);
        Assert.True(Host.Run.levelFailed && Host.Run.gameOver);
    }

    [Fact]
    public void SaveMenuStartLiftsTheSlotCap()
    {
        Assert.EndsWith("maxSaveFiles: 0", Do("savemenu"));
    }
}
