using System.Collections.Generic;
using UnityEngine;

namespace DamageTracker
{
    // What a hover box shows. Any field may stay unset; Key rows carry a line swatch instead of an icon.
    internal sealed class TipData
    {
        public struct Line
        {
            public string Value, Label;
            public Icon Icon;
            public Color Tint;
            public bool Key, Dashed;
        }

        public string Title, Sub, Note;
        public Icon Icon;
        public Color IconTint = Color.white;
        public Color Accent = Gfx.Amber;
        public readonly List<Line> Rows = new List<Line>();

        public void Row(string value, string label, Icon icon)
        {
            Row(value, label, icon, Color.white);
        }

        // The tint colours the icon and the value; an empty or null value leaves a label-only row.
        public void Row(string value, string label, Icon icon, Color tint)
        {
            Rows.Add(new Line { Value = value, Label = label, Icon = icon, Tint = tint });
        }

        // A chart line's key: solid, or dashed for a source sharing its colour with a bigger one.
        public void Key(string value, string label, Color color, bool dashed)
        {
            Rows.Add(new Line { Value = value, Label = label, Tint = color, Key = true, Dashed = dashed });
        }
    }

    // The hover box in the notched panel style: beside the anchor, flipped when it would leave the
    // bounds, then clamped into them. Sizes are design pixels times scale.
    internal static class TipBox
    {
        private static readonly Color Bg = new Color(0.047f, 0.082f, 0.09f, 0.96f);
        private static readonly List<string> Lines = new List<string>();
        private static string wrapText;
        private static float wrapW;
        private static int wrapSize;

        public static void Draw(TipData t, Rect anchor, Rect bounds, float scale)
        {
            float k = scale, pad = 10f * k, gap = 8f * k, sw = 16f * k;
            float ic = t.Icon != null ? 22f * k : 0f;
            int fT = Fs(16f, k), fR = Fs(14f, k), fS = Fs(13f, k);
            float lT = Mathf.Round(Mathf.Max(ic, fT * 1.5f)), lR = Mathf.Round(fR * 1.45f), lS = Mathf.Round(fS * 1.45f);

            // Values form one right-aligned column; labels follow it, or take its place on rows without one.
            float vw = 0f, lw = 0f, lb = 0f;
            foreach (TipData.Line r in t.Rows)
            {
                float l = Txt.Width(r.Label, 0, fR);
                if (string.IsNullOrEmpty(r.Value)) lb = Mathf.Max(lb, l);
                else
                {
                    vw = Mathf.Max(vw, Txt.Width(r.Value, 1, fR));
                    lw = Mathf.Max(lw, l);
                }
            }
            float w = Mathf.Max(ic + (ic > 0f ? gap : 0f) + Txt.Width(t.Title, 1, fT), Txt.Width(t.Sub, 0, fS));
            if (t.Rows.Count > 0) w = Mathf.Max(w, sw + 6f * k + Mathf.Max(vw + gap + lw, lb));
            // A long note wraps at 300 or at the box's width if that is wider.
            if (t.Note != null) w = Mathf.Max(w, Mathf.Min(Txt.Width(t.Note, 0, fS), 300f * k));
            List<string> note = Wrap(t.Note, w, fS);

            float h = 2f * pad + lT + (t.Sub != null ? lS : 0f);
            if (t.Rows.Count > 0) h += gap / 2f + t.Rows.Count * lR;
            if (note.Count > 0) h += gap / 2f + note.Count * lS;
            float bw = w + 2f * pad;
            // Right of the anchor and down from its top, else left of it or up from its bottom.
            float x = anchor.xMax + gap;
            if (x + bw > bounds.xMax) x = anchor.x - gap - bw;
            float y = anchor.y;
            if (y + h > bounds.yMax) y = anchor.yMax - h;
            x = Mathf.Round(Mathf.Max(bounds.x, Mathf.Min(x, bounds.xMax - bw)));
            y = Mathf.Round(Mathf.Max(bounds.y, Mathf.Min(y, bounds.yMax - h)));

            Rect box = new Rect(x, y, bw, h);
            float n = 8f * k;
            Color rim = t.Accent;
            rim.a *= 0.7f;
            Gfx.NotchFill(new Rect(x + 3f * k, y + 3f * k, bw, h), n, new Color(0f, 0f, 0f, 0.35f));
            Gfx.NotchFill(box, n, Bg);
            Gfx.NotchRim(box, n, rim, 1f);
            Gfx.Fill(new Rect(x + 1f, y + n, 2f * k, h - n - 1f), t.Accent);

            x += pad;
            y += pad;
            if (ic > 0f) Icons.Draw(new Rect(x, y + (lT - ic) / 2f, ic, ic), t.Icon, t.IconTint);
            Txt.Draw(new Rect(x + ic + (ic > 0f ? gap : 0f), y, w, lT), t.Title, 1, fT, Txt.Main, TextAnchor.MiddleLeft);
            y += lT;
            if (t.Sub != null)
            {
                Txt.Draw(new Rect(x, y, w, lS), t.Sub, 0, fS, Txt.Dim, TextAnchor.MiddleLeft);
                y += lS;
            }
            if (t.Rows.Count > 0) y += gap / 2f;
            float vx = x + sw + 6f * k;
            foreach (TipData.Line r in t.Rows)
            {
                float m = y + lR / 2f;
                // Key rows come from the Review's graph, whose scale this is: keyed as its chips are.
                if (r.Key) Review.LineKey(new Rect(x, m - 1.5f * k, sw, 3f * k), r.Tint, r.Dashed ? 1 : 0, 3f * k);
                else if (r.Icon != null)
                {
                    Icons.Draw(new Rect(x, m - sw / 2f, sw, sw), r.Icon, r.Tint);
                }
                bool bare = string.IsNullOrEmpty(r.Value);
                if (!bare) Txt.Draw(new Rect(vx, y, vw, lR), r.Value, 1, fR, r.Key ? Txt.Main : r.Tint, TextAnchor.MiddleRight);
                Txt.Draw(new Rect(bare ? vx : vx + vw + gap, y, w, lR), r.Label, 0, fR, Txt.Dim, TextAnchor.MiddleLeft);
                y += lR;
            }
            if (note.Count > 0) y += gap / 2f;
            foreach (string s in note)
            {
                Txt.Draw(new Rect(x, y, w, lS), s, 0, fS, Txt.Main, TextAnchor.MiddleLeft);
                y += lS;
            }
        }

        private static int Fs(float size, float k)
        {
            return Mathf.Max(7, Mathf.RoundToInt(size * k));
        }

        // Greedy word wrap measured with Txt.Width; the last result is kept while text, width and size stay.
        private static List<string> Wrap(string s, float w, int size)
        {
            if (s == wrapText && w == wrapW && size == wrapSize) return Lines;
            wrapText = s;
            wrapW = w;
            wrapSize = size;
            Lines.Clear();
            if (s == null) return Lines;
            string line = null;
            foreach (string word in s.Split(' '))
            {
                string next = line == null ? word : line + " " + word;
                if (line != null && Txt.Width(next, 0, size) > w)
                {
                    Lines.Add(line);
                    next = word;
                }
                line = next;
            }
            Lines.Add(line);
            return Lines;
        }
    }
}
