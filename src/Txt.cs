using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DamageTracker
{
    // Text of the Run Review, the tooltips and the overlay. Styles are white and built once per face, size,
    // anchor and wrap; the colour goes through GUI.contentColor.
    internal static class Txt
    {
        public static readonly Color Main = new Color(0.86f, 0.89f, 0.91f);
        public static readonly Color Dim = new Color(0.56f, 0.64f, 0.67f);
        public static readonly Color Faint = new Color(0.4f, 0.48f, 0.51f);
        public static readonly Color Value = new Color(1f, 0.88f, 0.54f);

        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        private static bool calcBroken;

        // Built from GUI.skin.label, so only during OnGUI.
        private static GUIStyle Style(int face, int size, TextAnchor a, bool wrap)
        {
            int key = size * 64 + (int)a * 4 + (face == 1 ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out GUIStyle s))
            {
                s = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, wordWrap = wrap };
                if (face == 1) s.fontStyle = FontStyle.Bold;
                StyleProps.SetClipping(s, TextClipping.Overflow);
                s.normal.textColor = Color.white;
                Styles[key] = s;
            }
            return s;
        }

        // Face 0 is regular and 1 bold; size is in pixels, already scaled.
        public static void Draw(Rect r, string s, int face, int size, Color c, TextAnchor a, bool wrap = false)
        {
            if (string.IsNullOrEmpty(s)) return;
            Color prev = GUI.contentColor;
            c.a *= Gfx.Alpha;
            GUI.contentColor = c;
            TextStyles.Lbl(r, s, Style(face, size, a, wrap));
            GUI.contentColor = prev;
        }

        // The width Draw gives the same text, face and size on one line. Without GUIContent or CalcSize
        // it is estimated from the length.
        public static float Width(string s, int face, int size)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            GUIContent c = TextStyles.Content(s);
            if (c != null && !calcBroken)
            {
                try
                {
                    return Calc(Style(face, size, TextAnchor.MiddleLeft, false), c);
                }
                catch (MissingMethodException)
                {
                    calcBroken = true;
                }
            }
            return s.Length * size * 0.55f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float Calc(GUIStyle s, GUIContent c)
        {
            return s.CalcSize(c).x;
        }

        // Regular text from the top left, wrapped at words and at '\n'.
        public static void Wrapped(Rect r, string s, int size, Color c)
        {
            Draw(r, s, 0, size, c, TextAnchor.UpperLeft, true);
        }

        // At most max characters, the cut marked with "...".
        public static string Clip(string s, int max)
        {
            return s == null || s.Length <= max ? s : s.Substring(0, Mathf.Max(0, max - 3)).TrimEnd() + "...";
        }
    }
}
