using System;
using UnityEngine;

namespace EvreVan.REPO.SaveMaster;

/// <summary>
/// Unity's legacy input throws when a game has switched it off, and the game's own checks may throw
/// outside a run, so a hotkey read never takes Update down with it.
/// </summary>
internal static class HotkeyInput
{
    internal static bool GetKeyDown(KeyCode key)
    {
        try
        {
            return key != KeyCode.None && Input.GetKeyDown(key);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A check that throws counts as no text input, so the hotkey still works.</summary>
    internal static bool NoTextInputActive(Func<bool> check)
    {
        try
        {
            return check();
        }
        catch
        {
            return true;
        }
    }
}
