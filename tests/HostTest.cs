using EvreVan.REPO.SaveMaster.Example;
using UnityEngine;
using Xunit;

// Harmony patches and the stand-in engine are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreVan.REPO.SaveMaster.Tests;

/// <summary>Runs the example host on a fresh data folder, as a user runs it, and keeps what it logs.</summary>
public abstract class HostTest : IDisposable
{
    protected const string S1First = "save S1 Alpha 3 1500 2340000 3725 Ann Bob";
    protected const string S1Second = "save S1 Alpha 4 2500 2400000 4000 Ann Bob";

    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();
    private Host? _host;

    protected string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    protected Host Host => _host ?? Start();
    protected string Log => _log.ToString();
    protected string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
    protected string Saves => Path.Combine(Folder, "saves");

    /// <summary>Starts the host anew, with this config file text when given.</summary>
    protected Host Start(string? config = null)
    {
        _host?.Dispose();
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, config);
        }

        Engine.Errors.Clear();
        Console.SetOut(_log);
        return _host = new Host(Folder);
    }

    protected string Do(params string[] lines) => lines.Select(Host.Do).ToArray()[^1];

    protected string TeamName(string path) => ES3.Load("teamName", string.Empty, new ES3Settings(path, ES3.EncryptionType.AES, Host.Stats.totallyNormalString));

    /// <summary>The one copy made in the saves folder must hold every file of S1, renamed, and show under its display name.</summary>
    protected void AssertCopyOfS1(string screen, string displayName)
    {
        string copy = Path.GetFileName(Directory.GetDirectories(Saves, "REPO_SAVE_*").Single());
        string[] files = Directory.GetFiles(Path.Combine(Saves, copy));
        Assert.Equal([copy + ".es3", copy + "_BACKUP1.es3"], files.Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.All(files, file => Assert.Equal(displayName, TeamName(file)));
        Assert.Contains($"{displayName}\n{copy}  |", screen);
    }

    public void Dispose()
    {
        _host?.Dispose();
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
        Assert.Empty(Engine.Errors);
    }
}
