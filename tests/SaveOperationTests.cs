/*
 * Drives each save operation through the manager window and checks both the files under the saves
 * folder and the running game's state, including the refusals for a client.
 */
using Xunit;

namespace EvreVan.REPO.SaveMaster.Tests;

public sealed class SaveOperationTests : HostTest
{
    [Fact]
    public void NewCheckpointSaveCopiesTheCurrentSaveUnderTheTypedName()
    {
        // The name field starts as the current team name followed by the time as HH:mm.
        Assert.Matches(@"\n<Alpha \d\d:\d\d>\n", Do(S1First, S1Second, "key F6", "click New Checkpoint Save"));
        AssertCopyOfS1(Do("type Bravo", "click Create"), "Bravo");
        // Creating the copy leaves S1 as the current save, and its file keeps its team name.
        Assert.Equal("S1", Host.Stats.saveFileCurrent);
        Assert.Equal("Alpha", TeamName(Path.Combine(Saves, "S1", "S1.es3")));
    }

    /// <summary>Without a current save the game writes the new save itself.</summary>
    [Theory]
    [InlineData("   ", "R.E.P.O.")]
    [InlineData("A name that is much longer than forty characters", "A name that is much longer than forty ch")]
    public void NewSaveNamesAreTrimmedDefaultedAndCut(string typed, string expected)
    {
        // "type " plus three spaces reaches the field as empty text, which becomes the default
        // team name; the long name is cut to its first 40 characters.
        Do("key F6", "click New Checkpoint Save", "type " + typed, "click Create");
        Assert.Equal(expected, TeamName(Directory.GetFiles(Saves, "*.es3", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void LoadStartsARunFromTheSaveThenClosesTheWindow()
    {
        Do(S1First, S1Second, "role host");
        Host.Stats.runLevel = 9;
        // The first Load opens a confirmation whose own Load is the second button with that label.
        // The run starts at once and keeps the role, while the window stays up.
        Assert.Contains("== SaveMaster ==", Do("key F6", "click Load", "click Load 2"));
        Assert.Equal((4, "host"), (Host.Stats.runLevel, SemiFunc.role));
        // After 1.2 s of frames the window has closed and the status line reports the load.
        string screen = Do("wait 1.2");
        Assert.DoesNotContain("== SaveMaster ==", screen);
        Assert.StartsWith("Loaded S1.", screen);
    }

    [Theory]
    [InlineData("Prev", 2)]
    [InlineData("Start", 1)]
    public void PrevAndStartRestoreABackupOverTheMainFileFirst(string button, int level)
    {
        // Three saves leave the main file at level 3, S1_BACKUP1 at 1 and S1_BACKUP2 at 2, since
        // each old main file moves to the next number. Prev therefore restores level 2 and Start
        // level 1, into both the game and the main file.
        Do("save S1 Alpha 1 0 0 60 Ann", "save S1 Alpha 2 0 0 60 Ann", "save S1 Alpha 3 0 0 60 Ann", "key F6", "click " + button, "click Load 2");
        Assert.Equal(level, Host.Stats.runLevel);
        Assert.Equal(level, ES3.Load("runLevel", 0, new ES3Settings(Path.Combine(Saves, "S1", "S1.es3"), ES3.EncryptionType.AES, Host.Stats.totallyNormalString)));
        Assert.Single(Directory.GetFiles(Path.Combine(Saves, "S1"), "S1_SAVEMASTER_*.es3"));
    }

    [Fact]
    public void CloneCopiesEveryFileUnderANewName()
    {
        AssertCopyOfS1(Do(S1First, S1Second, "key F6", "click Clone"), "Alpha Copy");
    }

    [Fact]
    public void RenameWritesEveryFileAndTheRunningGame()
    {
        Do(S1First, S1Second, "key F6", "click Rename", "type Zulu", "click Rename 2");
        Assert.All(Directory.GetFiles(Path.Combine(Saves, "S1")), file => Assert.Equal("Zulu", TeamName(file)));
        Assert.Equal("Zulu", Host.Stats.teamName);
    }

    [Theory]
    [InlineData("", "Deleted S1.")]
    [InlineData("[Safety]\nAllowManagerDeletes = false", "Manager deletes are disabled in config.")]
    public void DeleteForeverRemovesTheFolderUnlessConfigForbids(string config, string status)
    {
        Start(config);
        Assert.Contains(status, Do(S1First, S1Second, "key F6", "click Delete", "click Delete Forever"));
        Assert.Equal(status != "Deleted S1.", Directory.Exists(Path.Combine(Saves, "S1")));
    }

    [Fact]
    public void QuickLoadKeyLoadsTheCurrentSave()
    {
        Do(S1First);
        Host.Stats.runLevel = 9;
        // F8 reloads S1 from disk, replacing the 9 set in memory.
        Assert.StartsWith("Loaded S1.", Do("key F8", "wait 1.2"));
        Assert.Equal(3, Host.Stats.runLevel);
    }

    [Fact]
    public void QuickLoadIsRefusedWithoutSaveAndIgnoredWhenOffOrTyping()
    {
        Assert.StartsWith("No current save to load.", Do("key F8"));
        Do(S1First);
        SemiFunc.textInputActive = true;
        // Ignored while the game reports text input as active, and again with quick load turned
        // off in config.
        Assert.DoesNotContain("Loading", Do("key F8"));
        SemiFunc.textInputActive = false;
        Start("[Controls]\nEnableQuickLoad = false");
        Assert.DoesNotContain("Loading", Do("key F8"));
    }

    [Fact]
    public void ClientIsRefusedEverySaveOperation()
    {
        Do(S1First, S1Second, "role client");
        // Every file's path and full content in a fixed order, so any write, move or delete shows
        // up as a difference.
        string Files() => string.Join('|', Directory.GetFiles(Saves, "*", SearchOption.AllDirectories).Order().Select(file => file + Convert.ToHexString(File.ReadAllBytes(file))));
        string before = Files();
        Assert.Contains("Save operations are host/singleplayer only.", Do("key F6"));
        Assert.StartsWith("Save creation is host/singleplayer only.", Do("click New Checkpoint Save", "click Create"));
        Assert.StartsWith("Save cloning is host/singleplayer only.", Do("click Clone"));
        Assert.StartsWith("Save renaming is host/singleplayer only.", Do("click Rename", "click Rename 2"));
        Assert.StartsWith("Save deletion is host/singleplayer only.", Do("click Delete", "click Delete Forever"));
        Assert.StartsWith("Save loading is host/singleplayer only.", Do("click Load", "click Load 2"));
        Assert.Equal(before, Files());
    }
}
