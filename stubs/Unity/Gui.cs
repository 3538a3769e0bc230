// Stand-in for UnityEngine's IMGUI and screen: GUI.Label and DrawTexture record what each OnGUI pass draws (stand-in GUI.Drawn), on a 1920x1080 screen.
using System.Collections.Generic;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

public sealed class Event
{
    public EventType type { get; set; }
    public static Event current { get; set; } = new() { type = EventType.Layout };
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
    public static float dpi => 96f;
    public static bool fullScreen { get; set; } = true;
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
    public GUIStyle box = new() { name = "box", alignment = TextAnchor.UpperCenter };
    public GUIStyle button = new() { name = "button", alignment = TextAnchor.MiddleCenter };
}

public class GUIContent
{
    public string text, tooltip;
    public Texture image;
    public GUIContent() { }
    public GUIContent(string text) => this.text = text;
}

public static class GUI
{
    public static readonly List<string> Drawn = new();
    static GUISkin s;
    public static GUISkin skin { get => s ??= ScriptableObject.CreateInstance<GUISkin>(); set => s = value; }
    public static Color color { get; set; } = Color.white;
    public static void Label(Rect position, string text) => Drawn.Add(text);
    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    public static void Label(Rect position, GUIContent content) => Drawn.Add(content?.text);
    public static void Label(Rect position, GUIContent content, GUIStyle style) => Drawn.Add(content?.text);
    // A texture is recorded by the size it is drawn at.
    public static void DrawTexture(Rect position, Texture image) => Drawn.Add($"[texture {Mathf.RoundToInt(position.width)}x{Mathf.RoundToInt(position.height)}]");
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
}
