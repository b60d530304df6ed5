// Stand-in for Unity's time, input, cursor, screen, application paths and value types, set by the
// host where Unity would read the machine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    /// <summary>Every frame lasts a fixed 1/60 s, so runs repeat exactly.</summary>
    public static float unscaledTime => Engine.FrameCount / 60f;
}

public enum KeyCode
{
    None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
}

public static class Input
{
    private static HashSet<KeyCode> _pressed = [];
    private static HashSet<KeyCode> _down = [];

    /// <summary>The host presses a key; it is down during the next frame.</summary>
    public static void Press(KeyCode key) => _pressed.Add(key);

    public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

    internal static void NextFrame()
    {
        _down = _pressed;
        _pressed = [];
    }
}

public enum CursorLockMode
{
    None, Locked, Confined
}

public static class Cursor
{
    public static bool visible { get; set; } = true;
    public static CursorLockMode lockState { get; set; }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class Application
{
    public static string persistentDataPath { get; set; } = ".";
}

public static class Mathf
{
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static int RoundToInt(float f) => (int)Math.Round(f);
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x, y = y, width = width, height = height;
}

public struct Vector2
{
    public float x, y;
}

public struct Color(float r, float g, float b, float a)
{
    public float r = r, g = g, b = b, a = a;

    public static Color white => new(1f, 1f, 1f, 1f);
}
