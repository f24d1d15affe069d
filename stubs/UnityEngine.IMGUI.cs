// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, RectOffset, Event):
// plain replacement so the plugin runs; not the real UnityEngine. Nothing is drawn: every GUI call
// is recorded as one line in Stubs.Trace.Draws.
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Approximates text measurement with fixed per-character and per-line factors, and writes each
    /// label and texture as an invariant-culture line whose rect, color and size fields the tests
    /// parse.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerCenter = 7, LowerRight = 8,
    }

    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }

    public enum EventType { Repaint = 7 }

    /// <summary>
    /// Unity's Event.current is null outside OnGUI, but here it keeps whatever the host last set at
    /// all times.
    /// </summary>
    public class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        /// <summary>The event being processed; the host sets it (Repaint by default).</summary>
        public static Event? current { get; set; } = new Event();
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string? text) { this.text = text; }
        public string? text { get; set; } = "";
    }

    public class GUIStyle
    {
        /// <summary>Size used when fontSize is 0 (the skin's default font).</summary>
        public const int DefaultFontSize = 13;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            clipping = other.clipping;
            richText = other.richText;
            wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            contentOffset = other.contentOffset;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new();
        public Vector2 contentOffset { get; set; }

        internal int EffectiveFontSize => fontSize > 0 ? fontSize : DefaultFontSize;

        /// <summary>
        /// Width of the longest line: 0.55 em per character plus horizontal padding;
        /// height about 1.2 em per line plus vertical padding. Rich-text tags are not counted when richText is on.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = System.Text.RegularExpressions.Regex.Replace(text, "<[^<>]+>", "");
            string[] lines = text.Split('\n');
            float em = EffectiveFontSize;
            float perChar = em * 0.55f;
            // With fontSize 0 and no padding, "Hello" is 5 × 13 × 0.55 = 35.75 wide, ceiled to 36,
            // and 13 × 1.2 = 15.6 high, ceiled to 16; Unity measures the font's real glyphs
            // instead.
            int longest = lines.Max(l => new StringInfo(l).LengthInTextElements);
            float width = longest * perChar + padding.horizontal;
            float height = lines.Length * em * 1.2f + padding.vertical;
            return new Vector2(MathF.Ceiling(width), MathF.Ceiling(height));
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), wordWrap = true, alignment = TextAnchor.UpperLeft };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, GUIContent? content, GUIStyle style) => Label(position, content?.text, style);

        public static void Label(Rect position, string? text, GUIStyle style)
        {
            style ??= skin.label;
            Stubs.Trace.Draw(FormattableString.Invariant(
                $"label \"{text}\" rect={position} color={color} size={style.EffectiveFontSize} align={style.alignment} style={style.fontStyle}"));
        }

        public static void DrawTexture(Rect position, Texture? image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture? image, ScaleMode scaleMode, bool alphaBlend)
        {
            // Unity logs and draws nothing for a null texture.
            if (image == null) return;
            string name = !string.IsNullOrEmpty(image.name) ? image.name : $"{image.width}x{image.height}#{image.GetInstanceID()}";
            Stubs.Trace.Draw(FormattableString.Invariant($"texture {name} rect={position} color={color} mode={scaleMode}"));
        }
    }
}
