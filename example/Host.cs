/*
 * Drives the plug-in without a screen. The constructor sets the game state the plug-in reads, then
 * adds the game's managers, then the plug-in. Do turns one text command into input or a game call.
 * After each command it runs one frame, cancels any click that no button took, calls Engine.Settle
 * and runs one more frame before the screen is read. The screen is every line the GUI drew, with
 * the cursor state as its last line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvreVan.REPO.SaveMaster.Example;

/// <summary>
/// Plays the host's part: the game's managers are made, the plug-in is loaded as BepInEx loads it,
/// and each command becomes a key press, a click, typing or a game event, followed by the frames
/// that its awaited work needs.
/// </summary>
public sealed class Host : IDisposable
{
    private readonly GameObject _game = new("Game");
    private readonly GameObject _loader = new("BepInEx_Manager");
    private MenuPageSaves? _saveMenu;

    public Host(string dataFolder)
    {
        Application.persistentDataPath = Path.GetFullPath(dataFolder);
        // Single player in a normal level is the case in which the tests expect every save
        // operation and the death checkpoint to be allowed.
        SemiFunc.role = "single";
        SemiFunc.levelType = "level";
        SemiFunc.textInputActive = false;
        // A game in play keeps the cursor hidden and locked.
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        Stats = _game.AddComponent<StatsManager>();
        Run = _game.AddComponent<RunManager>();
        _loader.AddComponent<Plugin>();
        Engine.RunFrame();
    }

    public StatsManager Stats { get; }
    public RunManager Run { get; }

    public string Screen => string.Join('\n', GUI.Drawn.Append($"cursor: {(Cursor.visible ? "visible" : "hidden")}, {Cursor.lockState}"));

    public string Do(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(' ', words.Skip(1));
        string note = string.Empty;
        switch (words[0])
        {
            case "key":
                Input.Press(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "click":
                // A trailing number picks among buttons with the same label, so "click Load 2" is
                // the second Load. "click Delete Forever" and "click X -1" instead take the whole
                // rest as the label and click the first match.
                int index = words.Length > 2 && int.TryParse(words[^1], out int number) ? number : 0;
                GUI.Click(index > 0 ? string.Join(' ', words[1..^1]) : rest, Math.Max(index, 1));
                break;
            case "type":
                // Taken from the raw line so that inner spaces survive; "type    " (a name of
                // three spaces) gives empty text.
                GUI.Type(line.TrimStart()[4..].TrimStart());
                break;
            case "wait":
                // Counts 1/60 per frame, so "wait 1.2" runs about 72 frames.
                for (float left = float.Parse(words[1], CultureInfo.InvariantCulture); left > 0f; left -= 1f / 60f)
                {
                    Engine.RunFrame();
                }
                break;
            case "save":
                // The arguments are file, a one-word team name, level, currency, haul, time played
                // and the player names, as in "save S2 Beta 1 0 0 60 Cid".
                Stats.teamName = words[2];
                Stats.runLevel = int.Parse(words[3]);
                Stats.runCurrency = int.Parse(words[4]);
                Stats.totalHaul = int.Parse(words[5]);
                Stats.timePlayed = float.Parse(words[6], CultureInfo.InvariantCulture);
                Stats.playerNames = [.. words[7..]];
                Stats.saveFileCurrent = words[1];
                Stats.SaveGame(words[1]);
                break;
            case "role":
                SemiFunc.role = words[1];
                break;
            case "die":
                Run.allPlayersDead = true;
                Run.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal);
                break;
            case "gamedelete":
                Stats.SaveFileDelete(words[1]);
                break;
            case "savemenu":
                _saveMenu = new GameObject("MenuPageSaves").AddComponent<MenuPageSaves>();
                break;
            default:
                return "unknown command: " + words[0];
        }

        Engine.RunFrame();
        // A click still pending after this frame matched no drawn button; clearing it keeps it
        // from firing on a button drawn later.
        if (GUI.ClickPending)
        {
            GUI.Click(null!);
            note = $"\nnothing to click: {rest}";
        }

        Engine.Settle();
        Engine.RunFrame();
        return Screen + note + (words[0] == "savemenu" ? $"\nmaxSaveFiles: {_saveMenu!.maxSaveFiles}" : string.Empty);
    }

    /// <summary>The plug-in goes first, as when the game quits with the loader's object.</summary>
    public void Dispose()
    {
        Object.Destroy(_loader);
        Object.Destroy(_game);
        Object.Destroy(_saveMenu?.gameObject!);
    }
}
