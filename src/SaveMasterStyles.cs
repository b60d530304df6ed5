/*
 * Holds the plug-in's shared GUI styles as static properties, all built together by Ensure, which
 * returns at once after the first complete build.
 */
using UnityEngine;

namespace EvreVan.REPO.SaveMaster;

/// <summary>
/// Unity only builds GUI styles inside OnGUI, so they are made on first use there and kept for
/// every later frame.
/// </summary>
internal static class SaveMasterStyles
{
    /// <summary>
    /// Assigned last in Ensure, so a non-null value means every style has been built; if building
    /// throws partway, the next call starts over.
    /// </summary>
    private static GUIStyle? _toastLabel;

    /// <summary>
    /// Null until Ensure has run inside OnGUI, so anything reading these must call Ensure first, as
    /// ToastLabel does.
    /// </summary>
    internal static GUIStyle CenterLabel { get; private set; } = null!;
    internal static GUIStyle Subtitle { get; private set; } = null!;
    internal static GUIStyle StatusLabel { get; private set; } = null!;
    internal static GUIStyle HeaderLabel { get; private set; } = null!;
    internal static GUIStyle CurrentSaveBox { get; private set; } = null!;
    internal static GUIStyle SaveTitle { get; private set; } = null!;
    internal static GUIStyle SmallLabel { get; private set; } = null!;
    internal static GUIStyle RowLabel { get; private set; } = null!;
    internal static GUIStyle WarningLabel { get; private set; } = null!;
    internal static GUIStyle DeleteButton { get; private set; } = null!;

    /// <summary>A toast is drawn before any window, also when none has called Ensure yet.</summary>
    internal static GUIStyle ToastLabel
    {
        get
        {
            Ensure();
            return _toastLabel!;
        }
    }

    internal static void Ensure()
    {
        if (_toastLabel != null)
        {
            return;
        }

        Color grey = new(0.75f, 0.75f, 0.75f, 1f);
        CenterLabel = Make(GUI.skin.label, 14, grey, alignment: TextAnchor.MiddleCenter);
        Subtitle = Make(GUI.skin.label, 15, Color.white, FontStyle.Bold);
        StatusLabel = Make(GUI.skin.label, 13, new Color(1f, 0.9f, 0.45f, 1f));
        HeaderLabel = Make(GUI.skin.label, 15, Color.white, FontStyle.Bold);
        CurrentSaveBox = Make(GUI.skin.box, 13, new Color(0.55f, 1f, 0.55f, 1f));
        SaveTitle = Make(GUI.skin.label, 16, Color.white, FontStyle.Bold);
        SmallLabel = Make(GUI.skin.label, 11, grey);
        RowLabel = Make(GUI.skin.label, 13, Color.white);
        WarningLabel = Make(GUI.skin.label, 12, new Color(1f, 0.6f, 0.25f, 1f));
        DeleteButton = Make(GUI.skin.button, 13, new Color(1f, 0.4f, 0.4f, 1f), FontStyle.Bold);
        _toastLabel = Make(GUI.skin.label, 15, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Copies the base skin style so the shared skin is never changed, then sets size, font style,
    /// alignment (MiddleLeft unless given) and normal text colour; SmallLabel, for example, is a
    /// label at size 11 in the same grey as CenterLabel.
    /// </summary>
    private static GUIStyle Make(GUIStyle baseStyle, int fontSize, Color textColor, FontStyle fontStyle = FontStyle.Normal, TextAnchor alignment = TextAnchor.MiddleLeft)
    {
        GUIStyle style = new(baseStyle) { fontSize = fontSize, fontStyle = fontStyle, alignment = alignment };
        style.normal.textColor = textColor;
        return style;
    }
}
