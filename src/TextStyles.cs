/*
 * Builds and caches the label styles for body, number, header, column, centred and large text, and
 * draws labels with an optional shadow or outline. Dirty polls the settings and returns true on
 * its first call, since Body is still null, so Build must run before any style field is used. Draw
 * either renders at once or, between Begin and Flush, records labels in unscaled coordinates and
 * replays them multiplied by Sc. All text goes through Lbl, which falls back to simpler GUI calls
 * once GUIStyle.Draw or a GUIContent overload is found missing, and keeps that in static flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DamageTracker
{
    // Body, header and number text with the configurable look. Label commands can be queued and replayed
    // at once, scaled and snapped to whole pixels. Styles are rebuilt only when the settings change.
    internal sealed class TextStyles
    {
        /// <summary>
        /// Scale factor, at least 0.1 after Build; it multiplies font sizes in S and queued rects
        /// in Flush.
        /// </summary>
        public float Sc = 1f;
        /// <summary>
        /// Each D style is the black twin of the style before it, used by DrawNow for the shadow or
        /// outline copies.
        /// </summary>
        public GUIStyle Body, BodyD, Num, NumD, Head, HeadD, ColL, ColLD, ColR, ColRD;
        /// <summary>
        /// The K styles use Gfx.Ink and have no dark twin; Big is twice the header size and Small
        /// shares the column size.
        /// </summary>
        public GUIStyle HeadK, NumK, Cen, CenK, Big, BigD, Small, SmallD;
        /// <summary>
        /// Effect is 0 for none, 1 for shadow and 2 for outline; Thick is the offset in pixels,
        /// clamped to 1..3.
        /// </summary>
        public int Effect, Thick;
        public Color BodyC, NumC, HeadC;

        /// <summary>
        /// Settings joined into one string at the last comparison; a different string means the
        /// styles must be rebuilt.
        /// </summary>
        private string key = "";
        private float checkAt;

        private static readonly Dictionary<string, GUIContent> Contents = new Dictionary<string, GUIContent>();
        private static string lastText;
        /// <summary>
        /// Last string passed to Content and its element, so repeated draws of the same string
        /// object skip the dictionary.
        /// </summary>
        private static GUIContent lastContent;

        // The settings are compared at most twice a second.
        public bool Dirty()
        {
            // While Body is null the half-second gate is skipped and the result is true.
            if (Body != null && Time.unscaledTime < checkAt) return false;
            checkAt = Time.unscaledTime + 0.5f;
            string k = Settings.BodySize.Value + "," + Settings.NumberSize.Value + "," + Settings.HeaderSize.Value +
                       Settings.BodyColor.Value + Settings.NumberColor.Value + Settings.HeaderColor.Value +
                       Settings.TextEffect.Value + Settings.EffectThickness.Value + "," + Settings.Scale.Value;
            if (k == key && Body != null) return false;
            key = k;
            return true;
        }

        public void Build()
        {
            // Any effect name other than these two turns the effect off.
            Effect = Settings.TextEffect.Value == "Shadow" ? 1
                : Settings.TextEffect.Value == "Outline" ? 2 : 0;
            Thick = Mathf.Clamp(Settings.EffectThickness.Value, 1, 3);
            Sc = Mathf.Max(0.1f, Settings.Scale.Value);
            BodyC = Settings.Parse(Settings.BodyColor, Color.white);
            NumC = Settings.Parse(Settings.NumberColor, new Color(1f, 0.88f, 0.54f));
            HeadC = Settings.Parse(Settings.HeaderColor, new Color(1f, 0.69f, 0f));
            // Column text is four fifths of the number size, at least 8 before scaling; e.g.
            // NumberSize 14 gives 56 / 5 = 11 in integer division, and Sc 1.25 makes it 14.
            int kc = S(Mathf.Max(8, Settings.NumberSize.Value * 4 / 5));
            int kb = S(Settings.BodySize.Value);
            int kn = S(Settings.NumberSize.Value);
            int kh = S(Settings.HeaderSize.Value);

            Body = Make(kb, TextAnchor.MiddleLeft, BodyC);
            BodyD = Make(kb, TextAnchor.MiddleLeft, Color.black);
            Num = Make(kn, TextAnchor.MiddleRight, NumC);
            NumD = Make(kn, TextAnchor.MiddleRight, Color.black);
            Head = Make(kh, TextAnchor.MiddleLeft, HeadC);
            HeadD = Make(kh, TextAnchor.MiddleLeft, Color.black);
            HeadK = Make(kh, TextAnchor.MiddleLeft, Gfx.Ink);
            NumK = Make(kn, TextAnchor.MiddleRight, Gfx.Ink);
            Cen = Make(S(Settings.HeaderSize.Value - 2), TextAnchor.MiddleCenter, HeadC);
            CenK = Make(S(Settings.HeaderSize.Value - 2), TextAnchor.MiddleCenter, Gfx.Ink);
            Big = Make(S(Settings.HeaderSize.Value * 2), TextAnchor.MiddleCenter, BodyC);
            BigD = Make(S(Settings.HeaderSize.Value * 2), TextAnchor.MiddleCenter, Color.black);
            ColL = Make(kc, TextAnchor.MiddleLeft, HeadC);
            ColLD = Make(kc, TextAnchor.MiddleLeft, Color.black);
            ColR = Make(kc, TextAnchor.MiddleRight, HeadC);
            ColRD = Make(kc, TextAnchor.MiddleRight, Color.black);
            Small = Make(kc, TextAnchor.MiddleLeft, BodyC);
            SmallD = Make(kc, TextAnchor.MiddleLeft, Color.black);
        }

        private int S(int size)
        {
            // Rounds the scaled size to whole points and never returns less than 6.
            return Mathf.Max(6, Mathf.RoundToInt(size * Sc));
        }

        private static GUIStyle Make(int size, TextAnchor a, Color c)
        {
            // Copies the skin's label style; Unity only allows GUI.skin during a GUI pass, so
            // Build has to run inside OnGUI.
            GUIStyle s = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, wordWrap = false };
            // Overflow clipping and no wrapping let text run past its rect instead of being cut or
            // broken onto a new line.
            StyleProps.SetClipping(s, TextClipping.Overflow);
            s.normal.textColor = c;
            return s;
        }

        // Some installs lack GUIStyle.Draw or the GUIContent overloads: once a call reads missing, stop
        // probing it and use an equivalent.
        private static bool contentBroken;
        private static bool drawBroken;

        private static void LabelC(Rect r, GUIContent c, GUIStyle s)
        {
            if (!drawBroken)
            {
                try
                {
                    // A MissingMethodException from the out-of-line call lands here; after that
                    // every call goes straight to GuiLabel.
                    StyleDraw(r, c, s);
                    return;
                }
                catch (MissingMethodException)
                {
                    drawBroken = true;
                }
            }

            GuiLabel(r, c, s);
        }

        /// <summary>
        /// Out of line like NewContent, so a missing GUIStyle.Draw throws inside LabelC's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StyleDraw(Rect r, GUIContent c, GUIStyle s)
        {
            s.Draw(r, c, false, false, false, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GuiLabel(Rect r, GUIContent c, GUIStyle s)
        {
            GUI.Label(r, c, s);
        }

        // Kept out of line so a missing constructor surfaces as a catchable MissingMethodException in
        // the caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GUIContent NewContent(string t)
        {
            return new GUIContent(t);
        }

        // One element per distinct string, built when first drawn; the cache is emptied once it holds
        // 2000 entries.
        public static GUIContent Content(string text)
        {
            if (contentBroken) return null;
            // Reference comparison, not string equality: only the very same string object takes
            // this shortcut.
            if ((object)text == (object)lastText) return lastContent;
            if (!Contents.TryGetValue(text, out GUIContent c))
            {
                if (Contents.Count >= 2000) Contents.Clear();
                try
                {
                    c = NewContent(text);
                }
                catch (MissingMethodException)
                {
                    // The GUIContent(string) constructor is missing; draw the strings directly from now on.
                    contentBroken = true;
                    return null;
                }
                Contents[text] = c;
            }

            lastText = text;
            lastContent = c;
            return c;
        }

        public static void Lbl(Rect r, string text, GUIStyle s)
        {
            GUIContent c = Content(text);
            if (c != null && !contentBroken)
            {
                try
                {
                    LabelC(r, c, s);
                    return;
                }
                catch (MissingMethodException)
                {
                    // Fall back to the plain text overload from now on.
                    contentBroken = true;
                    // Logged once, because contentBroken keeps later calls from reaching this try.
                    Plugin.L.LogWarning("GUI.Label with GUIContent is not available in this install, using strings");
                }
            }

            GUI.Label(r, text, s);
        }

        // A queued label, in unscaled coordinates.
        private struct Cmd
        {
            public Rect R;
            public string Text;
            public GUIStyle Main, Dark;
        }

        private readonly List<Cmd> queue = new List<Cmd>();
        /// <summary>
        /// True between Begin and Flush; while set, Draw appends to queue instead of drawing.
        /// </summary>
        private bool queuing;

        public void Begin()
        {
            queue.Clear();
            queuing = true;
        }

        public void Flush()
        {
            // Cleared before the replay, so a Draw after Flush draws at once with its rect used as
            // given, not scaled.
            queuing = false;
            for (int i = 0; i < queue.Count; i++)
            {
                Cmd e = queue[i];
                float x = Mathf.Round(e.R.x * Sc); // snap to whole pixels: fractional rects resample the
                float y = Mathf.Round(e.R.y * Sc); // glyphs and blur the label
                // Size comes from the rounded edges, not a rounded width, so labels sharing an
                // edge still meet; e.g. x 10.3, width 20, Sc 1.5 gives x 15 and right edge
                // round(45.45) = 45, width 30.
                DrawNow(new Rect(x, y, Mathf.Round(e.R.xMax * Sc) - x, Mathf.Round(e.R.yMax * Sc) - y),
                    e.Text, e.Main, e.Dark);
            }

            queue.Clear();
        }

        public void Draw(Rect r, string text, GUIStyle main, GUIStyle dark)
        {
            // Null or empty text draws nothing and is never queued.
            if (string.IsNullOrEmpty(text)) return;
            if (queuing)
            {
                queue.Add(new Cmd { R = r, Text = text, Main = main, Dark = dark });
                return;
            }

            DrawNow(r, text, main, dark);
        }

        public void Plain(Rect r, string text, GUIStyle style)
        {
            // No dark style, so DrawNow adds no shadow or outline.
            Draw(r, text, style, null);
        }

        private void DrawNow(Rect r, string text, GUIStyle main, GUIStyle dark)
        {
            long t0 = Perf.T();
            // Shadow or outline: the dark style drawn at eight offsets around the label, then the label.
            if (Effect != 0 && dark != null)
            {
                int o = Thick;
                // The diagonal offset is about o divided by √2, so the eight copies sit near one
                // circle: Thick 1 and 2 give 1, Thick 3 gives round(2.13) = 2.
                int c = Mathf.Max(1, Mathf.RoundToInt(o * 0.71f));
                Color save = GUI.contentColor;
                // Shadow copies are drawn at 0.4 opacity and outline copies at 0.95; both use the
                // same eight offsets.
                GUI.contentColor = new Color(1f, 1f, 1f, Effect == 1 ? 0.4f : 0.95f);
                Lbl(new Rect(r.x - o, r.y, r.width, r.height), text, dark);
                Lbl(new Rect(r.x + o, r.y, r.width, r.height), text, dark);
                Lbl(new Rect(r.x, r.y - o, r.width, r.height), text, dark);
                Lbl(new Rect(r.x, r.y + o, r.width, r.height), text, dark);
                Lbl(new Rect(r.x - c, r.y - c, r.width, r.height), text, dark);
                Lbl(new Rect(r.x + c, r.y - c, r.width, r.height), text, dark);
                Lbl(new Rect(r.x - c, r.y + c, r.width, r.height), text, dark);
                Lbl(new Rect(r.x + c, r.y + c, r.width, r.height), text, dark);
                // Restored before the main label, which keeps the caller's content colour.
                GUI.contentColor = save;
            }

            Lbl(r, text, main);
            // Time for the whole call, effect copies included, is added to the HudText section.
            Perf.Sub(Sec.HudText, t0);
        }
    }
}
