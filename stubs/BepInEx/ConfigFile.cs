// Stand-in for BepInEx's config file: [Section] and Key = Value lines, read at start; an entry that is
// missing is written with its default and description, so a user's edit holds at the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string Section, string Key), string> _values = [];
    private readonly Dictionary<(string Section, string Key), string> _descriptions = [];

    public ConfigFile(string configPath)
    {
        _path = configPath;
        string section = string.Empty;
        foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path).Select(l => l.Trim()) : [])
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
            }
            else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
            {
                _values[(section, key.Trim())] = value.Trim();
            }
        }
    }

    /// <summary>A value that does not parse gives the default, as in BepInEx.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        _descriptions[(section, key)] = description;
        if (!_values.TryGetValue((section, key), out string text))
        {
            _values[(section, key)] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        try
        {
            return new ConfigEntry<T>(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return new ConfigEntry<T>(defaultValue);
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        IEnumerable<string> lines = _values.GroupBy(entry => entry.Key.Section).SelectMany(group =>
            group.SelectMany(entry => new[] { "## " + _descriptions.GetValueOrDefault(entry.Key), $"{entry.Key.Key} = {entry.Value}", string.Empty })
                .Prepend($"[{group.Key}]"));
        File.WriteAllLines(_path, lines);
    }
}

public sealed class ConfigEntry<T>(T value)
{
    public T Value { get; } = value;
}
