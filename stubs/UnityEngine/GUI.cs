// Stand-in for Unity's immediate-mode GUI, headless: every window title, label, button and text field
// drawn in a frame is kept as one text line, the screen that the host prints, and the host's clicks
// and typing are answered by the controls drawn in the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class GUI
{
    public delegate void WindowFunction(int id);

    private static readonly List<string> _drawn = [];
    private static readonly Dictionary<string, int> _buttons = [];
    private static string _clickLabel;
    private static int _clickIndex;
    private static string _typed;

    public static bool enabled { get; set; } = true;
    public static Color color { get; set; } = Color.white;
    public static GUISkin skin { get; } = new();
    public static IReadOnlyList<string> Drawn => _drawn;
    public static bool ClickPending => _clickLabel != null;

    /// <summary>The host clicks the index-th button so labelled in the next frame; null cancels.</summary>
    public static void Click(string label, int index = 1)
    {
        _clickLabel = label;
        _clickIndex = index;
    }

    /// <summary>The next text field drawn gets this text.</summary>
    public static void Type(string text) => _typed = text;

    internal static void BeginFrame()
    {
        _drawn.Clear();
        _buttons.Clear();
        enabled = true;
    }

    /// <summary>
    /// Returns clientRect unchanged, and DragWindow does nothing here, whereas in Unity the
    /// returned rect follows the user dragging the window.
    /// </summary>
    public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
    {
        _drawn.Add($"== {text} ==");
        func(id);
        return clientRect;
    }

    public static void Box(Rect position, GUIContent content)
    {
    }

    public static void Label(Rect position, string text, GUIStyle style) => GUILayout.Label(text, style);

    public static void DragWindow(Rect position)
    {
    }

    /// <summary>
    /// Empty in this stub: no control gets a name and FocusControl moves no keyboard focus, unlike
    /// Unity.
    /// </summary>
    public static void SetNextControlName(string name)
    {
    }

    public static void FocusControl(string name)
    {
    }

    internal static void Draw(string line, GUIStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        _drawn.Add(line);
    }

    internal static bool Press(string text)
    {
        int index = _buttons[text] = _buttons.GetValueOrDefault(text) + 1;
        if (!enabled || text != _clickLabel || index != _clickIndex)
        {
            return false;
        }

        _clickLabel = null;
        return true;
    }

    internal static string TakeTyped(string text)
    {
        string typed = _typed ?? text;
        _typed = null;
        return typed;
    }
}

public static class GUILayout
{
    public static GUILayoutOption Width(float width) => new();
    public static GUILayoutOption Height(float height) => new();

    public static void Space(float pixels)
    {
    }

    public static void FlexibleSpace()
    {
    }

    public static void BeginHorizontal(params GUILayoutOption[] options)
    {
    }

    public static void EndHorizontal()
    {
    }

    public static void BeginVertical(params GUILayoutOption[] options)
    {
    }

    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => ArgumentNullException.ThrowIfNull(style);

    public static void EndVertical()
    {
    }

    /// <summary>
    /// Returns the position unchanged, unlike Unity, which returns it as moved by the user's
    /// scrolling.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

    public static void EndScrollView()
    {
    }

    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text, style);

    public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);

    /// <summary>
    /// True only when the host's queued click names this label and occurrence; Unity instead
    /// returns true when the user clicks the button.
    /// </summary>
    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        GUI.Draw(GUI.enabled ? $"[{text}]" : $"[{text}] (disabled)", style);
        return GUI.Press(text);
    }

    public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
    {
        string typed = GUI.TakeTyped(text);
        typed = typed.Length > maxLength ? typed[..maxLength] : typed;
        GUI.Draw($"<{typed}>", GUI.skin.textField);
        return typed;
    }
}

public static class GUILayoutUtility
{
    public static Rect GetRect(float width, float height) => new(0f, 0f, width, height);
}

public sealed class GUILayoutOption;

public sealed class GUIContent
{
    public static GUIContent none { get; } = new();
}

public sealed class GUISkin
{
    public GUIStyle box = new(), button = new(), label = new(), textField = new();
}

public enum FontStyle
{
    Normal, Bold
}

public enum TextAnchor
{
    MiddleLeft, MiddleCenter
}

public sealed class GUIStyleState
{
    public Color textColor = Color.white;
}

public sealed class GUIStyle
{
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public GUIStyleState normal = new();

    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        normal.textColor = other.normal.textColor;
    }
}
