// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin). Nothing is
// drawn: each label and texture of a repaint is kept in GUI.Frame, in screen pixels, so the host
// can print the screen as text and tests can read it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0 }

    public static class GUI
    {
        /// <summary>One thing drawn: a label has Text, a texture has Texture. Rect is in screen pixels.</summary>
        public struct Drawn { public Rect Rect; public string Text; public Texture Texture; public Color Color; }

        /// <summary>What has been drawn since the host last called ClearFrame.</summary>
        public static readonly List<Drawn> Frame = new List<Drawn>();

        public static void ClearFrame() { Frame.Clear(); }

        static readonly List<Vector2> Groups = new List<Vector2>();
        static GUISkin skinNow;

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => skinNow ??= new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text, null, style.normal.textColor * contentColor * color); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { style.Draw(position, content, false, false, false, false); }
        /// <summary>Passes the texture's native pointer on as the engine call does, so a lost texture throws.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { _ = image?.Pointer; Record(position, null, image, color); }

        /// <summary>Later rects are relative to this one until EndGroup (no clipping here).</summary>
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            Groups.Add(Offset + new Vector2(position.x, position.y));
        }

        public static void EndGroup() { Groups.RemoveAt(Groups.Count - 1); }

        static Vector2 Offset => Groups.Count > 0 ? Groups[Groups.Count - 1] : default;

        /// <summary>As in the engine, only the repaint event draws.</summary>
        internal static void Record(Rect r, string text, Texture texture, Color c)
        {
            if (Event.current != null && Event.current.type != EventType.Repaint) { return; }
            Vector2 o = Offset;
            Vector3[] p =
            {
                matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y, 0f)), matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.y + o.y, 0f)),
                matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.yMax + o.y, 0f)), matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.yMax + o.y, 0f)),
            };
            float x0 = p.Min(v => v.x), y0 = p.Min(v => v.y);
            Frame.Add(new Drawn { Rect = new Rect(x0, y0, p.Max(v => v.x) - x0, p.Max(v => v.y) - y0), Text = text, Texture = texture, Color = c });
        }
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
        public static GUIContent none { get; } = new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    /// <summary>A native object in the engine: m_Ptr is its own native block.</summary>
    public class GUIStyle : Il2CppSystem.Object
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap;
            fontStyle = other.fontStyle; clipping = other.clipping; normal.textColor = other.normal.textColor;
        }

        public IntPtr m_Ptr => Pointer;
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public static GUIStyle none { get; } = new GUIStyle();

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.Record(position, content.text, null, normal.textColor * GUI.contentColor * GUI.color);
        }

        /// <summary>An estimate, no font: per character size * 0.55 wide (bold 0.6), size * 1.3 per line; size 0 means 13.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            string[] lines = (content?.text ?? "").Split('\n');
            float k = fontStyle is FontStyle.Bold or FontStyle.BoldAndItalic ? 0.6f : 0.55f;
            return new Vector2(lines.Max(l => l.Length) * size * k, lines.Length * size * 1.3f);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUISkin() { }
        public GUISkin(IntPtr pointer) : base(pointer) { }
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white } };
    }
}
