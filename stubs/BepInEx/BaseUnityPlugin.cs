// Stand-in for the BepInEx 5 mod loader as a loaded plug-in sees it: the plug-in attribute and the
// base class with its config file and logger.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public string Version { get; } = Version;
}

public static class Paths
{
    public static string ConfigPath => Path.Combine(Application.persistentDataPath, "BepInEx", "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        Logger = new ManualLogSource(info.Name);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}

/// <summary>Debug lines are left out, as BepInEx's console does by default.</summary>
public sealed class ManualLogSource(string sourceName)
{
    public void LogDebug(object data)
    {
    }

    public void LogInfo(object data) => Console.WriteLine($"[Info:{sourceName}] {data}");
    public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
}
