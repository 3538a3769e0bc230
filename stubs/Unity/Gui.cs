// Stand-in for UnityEngine's IMGUI and screen: GUI.Label and DrawTexture record what each OnGUI pass draws (stand-in GUI.Drawn), on a 1920x1080 screen.
using System.Collections.Generic;

namespace UnityEngine;

public enum TextAnchor { MiddleCenter = 4 }
public enum FontStyle { Bold = 1 }
public enum EventType { Repaint = 7, Layout = 8 }

public sealed class Event
{
    public EventType type { get; set; }
    public static Event current { get; set; } = new() { type = EventType.Layout };
}

public static class Screen
{
    /// <summary>
    /// The screen size is fixed in this stub; Unity reports the real window or display size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public class GUIStyleState
{
    public Color textColor = Color.white;
    public Texture2D background;
}

public class GUIStyle
{
    public string name = "";
    public int fontSize;
    public TextAnchor alignment;
    public FontStyle fontStyle;
    public bool wordWrap, richText = true;
    public GUIStyleState normal = new();
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        name = other.name; fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
        wordWrap = other.wordWrap; richText = other.richText;
        normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
    }
}

public sealed class GUISkin : ScriptableObject
{
    public GUIStyle label = new() { name = "label", wordWrap = true };
}

public static class GUI
{
    public static readonly List<string> Drawn = new();
    static GUISkin s;
    public static GUISkin skin { get => s ??= ScriptableObject.CreateInstance<GUISkin>(); set => s = value; }
    public static Color color { get; set; } = Color.white;
    /// <summary>
    /// Position and style are ignored here, and only the text is recorded.
    /// </summary>
    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    // A texture is recorded by the size it is drawn at.
    public static void DrawTexture(Rect position, Texture image) => Drawn.Add($"[texture {Mathf.RoundToInt(position.width)}x{Mathf.RoundToInt(position.height)}]");
}
