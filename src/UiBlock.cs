/*
 * UiBlock pauses the game's UI event system while at least one caller asks for it, and Gfx draws
 * shapes, data bars, lines and filled areas with immediate-mode GUI and, when enabled, GL quads.
 * Gfx scales every colour by its shared Alpha and restores GUI.color after each tinted draw;
 * Recover resets that shared state. Mask and gradient textures are built on first use and cached
 * in static fields. The GL path is probed on first use; once it fails or is unavailable, glBroken
 * stays set, lines fall back to rotated GUI fills, and areas and bands are skipped while stripes
 * keep only their base fill.
 */
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DamageTracker
{
    // Input the game's own UI would read (clicks on the world behind a window, its mouse zoom) is paused
    // while the report window or the hud is open.
    internal static class UiBlock
    {
        /// <summary>
        /// Bit positions in want, one per caller.
        /// </summary>
        public const int Review = 0, Hud = 1;

        /// <summary>
        /// One bit per caller that wants input paused; nonzero means paused.
        /// </summary>
        private static int want;
        /// <summary>
        /// The event system disabled here, so that same one is re-enabled on restore even if
        /// EventSystem.current is another by then.
        /// </summary>
        private static EventSystem blocked;

        public static void Set(int who, bool on)
        {
            int before = want;
            want = on ? want | (1 << who) : want & ~(1 << who);
            // Only a change between no caller and at least one caller touches the event system;
            // e.g. Review then Hud on gives 1 then 3, and Hud off returns to 1, so neither step
            // acts.
            if ((before != 0) == (want != 0)) return;
            try
            {
                if (want != 0)
                {
                    EventSystem ev = EventSystem.current;
                    // An event system that is already off is not recorded in blocked.
                    if (ev != null && ev.enabled)
                    {
                        ev.enabled = false;
                        blocked = ev;
                    }

                    Tracker.LogOnce("evsys-off", "Game UI input paused (event system " +
                        (ev != null ? "found" : "not found") + ")");
                }
                else
                {
                    if (blocked != null) blocked.enabled = true;
                    blocked = null;
                    EventSystem ev = EventSystem.current;
                    // Also turns on whatever event system is current now if it is off, whether or
                    // not it was disabled here.
                    if (ev != null && !ev.enabled) ev.enabled = true;
                    Tracker.LogOnce("evsys-on", "Game UI input restored");
                }
            }
            catch (Exception e)
            {
                // The bit in want keeps its new value, so later transitions are judged from it;
                // with blocked dropped, a restore only touches EventSystem.current.
                blocked = null;
                Plugin.L.LogWarning("Could not change game UI input: " + e.Message);
            }
        }
    }

    // Shapes and data bars. Wedges and round ends are drawn from small alpha masks, lines and areas on
    // the GPU where that is available.
    internal static class Gfx
    {
        public static readonly Color Amber = new Color(0.96f, 0.64f, 0.12f);
        public static readonly Color AmberTop = new Color(0.97f, 0.7f, 0.24f);
        public static readonly Color AmberLow = new Color(0.85f, 0.53f, 0.06f);
        /// <summary>
        /// Near-black colour used by the K text styles.
        /// </summary>
        public static readonly Color Ink = new Color(0.1f, 0.07f, 0.02f);

        // Multiplied into every colour drawn here.
        public static float Alpha = 1f;

        /// <summary>
        /// Material for the GL path, created on the first successful GlBegin and reused afterwards.
        /// </summary>
        private static Material glMat;
        /// <summary>
        /// Once set, nothing here clears it, so every later call takes the fallback.
        /// </summary>
        private static bool glBroken;

        // Every texture drawn here goes through this one call.
        public static void Tex(Rect r, Texture t)
        {
            // Stretches the texture over the whole rect with alpha blending on.
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0f);
        }

        public static void Tex(Rect r, Texture t, Color c)
        {
            Color prev = GUI.color;
            // Alpha scales only the tint's alpha; the previous GUI.color is put back so the tint
            // does not reach later draws.
            c.a *= Alpha;
            GUI.color = c;
            Tex(r, t);
            GUI.color = prev;
        }

        public static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            c.a *= Alpha;
            GUI.color = c;
            // The white texture tinted by c gives a solid rect.
            Tex(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        // White square mask of size s whose alpha is the coverage function sampled at pixel centres.
        // The texture is pinned with a GC handle so it is never collected while cached.
        private static Texture2D Mask(int s, Func<float, float, float> cover)
        {
            Color32[] px = new Color32[s * s];
            for (int r = 0; r < s; r++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Row 0 of SetPixels32 is the texture's bottom row, so cover's y grows upward
                    // when the mask is drawn.
                    px[r * s + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(cover(x + 0.5f, r + 0.5f)) * 255));
                }
            }

            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.SetPixels32(px);
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            IL2CPP.il2cpp_gchandle_new(t.Pointer, false);
            return t;
        }

        private static Texture2D triTex, diagTex, discTex;

        /// <summary>
        /// Signed distance from the diagonal in texels plus 0.5: the lower-right half is opaque,
        /// the upper-left clear, with a one-texel soft edge between them.
        /// </summary>
        private static Texture2D Tri => triTex ??= Mask(32, (x, y) => 0.5f + (x - y) / 1.4142f);
        /// <summary>
        /// A soft stroke along the same diagonal, opaque within 0.1 texel of it and clear beyond
        /// 1.1 texels.
        /// </summary>
        private static Texture2D Diag => diagTex ??= Mask(16, (x, y) => 1.1f - Mathf.Abs(x - y) / 1.4142f);

        /// <summary>
        /// Opaque within radius 14.5 of the centre and fading to clear at 15.5, which softens the
        /// rim.
        /// </summary>
        private static Texture2D DiscTex => discTex ??=
            Mask(32, (x, y) => 15.5f - Mathf.Sqrt((x - 16f) * (x - 16f) + (y - 16f) * (y - 16f)));

        public static void Disc(Vector2 c, float r, Color col)
        {
            Tex(new Rect(c.x - r, c.y - r, r * 2, r * 2), DiscTex, col);
        }

        // Bar end with a cut top-left corner: a notch of n in from it.
        public static void NotchFill(Rect r, float n, Color c)
        {
            // The notch never exceeds the shorter side, and under one pixel the corner is drawn
            // square.
            n = Mathf.Min(n, Mathf.Min(r.width, r.height));
            if (n < 1)
            {
                Fill(r, c);
                return;
            }

            // Three pieces: the top strip right of the corner, the full-width block below, and the
            // triangle in the corner; e.g. 100 by 20 with n 6 gives 94 by 6, 100 by 14 and a 6 by
            // 6 triangle.
            Fill(new Rect(r.x + n, r.y, r.width - n, n), c);
            Fill(new Rect(r.x, r.y + n, r.width, r.height - n), c);
            Tex(new Rect(r.x, r.y, n, n), Tri, c);
        }

        // The same end as a rim.
        public static void NotchRim(Rect r, float n, Color c, float w = 1f)
        {
            n = Mathf.Min(n, Mathf.Min(r.width, r.height));
            Fill(new Rect(r.x + n, r.y, r.width - n, w), c);
            Fill(new Rect(r.x, r.y + n, w, r.height - n), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            // The diagonal stroke joins the shortened top and left edges across the cut corner.
            if (n >= 1) Tex(new Rect(r.x, r.y, n, n), Diag, c);
        }

        // Amber bar: a darker base with two lighter bands over its upper part.
        public static void AmberBar(Rect r, float n)
        {
            NotchFill(r, n, AmberLow);
            Color hi = AmberTop;
            hi.a = 0.55f;
            // Bands are at least n tall so their notch fits; the two translucent layers make the
            // top half lighter than the part from half to four fifths down. E.g. height 20 and n 4
            // gives bands of 16 and 10.
            float tallBand = Mathf.Max(n, r.height * 0.8f);
            float shortBand = Mathf.Max(n, r.height * 0.5f);
            NotchFill(new Rect(r.x, r.y, r.width, tallBand), n, hi);
            NotchFill(new Rect(r.x, r.y, r.width, shortBand), n, hi);
        }

        // The gradient textures are opaque; alpha goes on the call instead.
        private static readonly Texture2D[] GradTex = new Texture2D[6];

        private static Texture2D GradientTex(int type)
        {
            // Unity's object test, so a destroyed texture is rebuilt instead of reused.
            if (GradTex[type]) return GradTex[type];
            Color from = Names.DamageColor[type], to = Names.DamageTop[type];
            Color32[] px = new Color32[32];
            for (int i = 0; i < 32; i++)
            {
                // sat falls from near 1 at the bottom texel to near 0 at the top; each lift moves
                // 30 percent of the remaining way toward the top colour.
                float sat = 1f - (i + 0.5f) / 32f;
                // Rows 0 to 4 keep the base colour, 5 to 12 get one lift, 13 to 20 two and 21 to
                // 31 three, which reaches 1 - 0.7³, about 66 percent of the way.
                int lifts = (sat < 0.35f ? 1 : 0) + (sat < 0.6f ? 1 : 0) + (sat < 0.85f ? 1 : 0);
                Color c = from;
                for (int k = 0; k < lifts; k++)
                    c = new Color(c.r + (to.r - c.r) * 0.3f, c.g + (to.g - c.g) * 0.3f, c.b + (to.b - c.b) * 0.3f, 1);
                px[i] = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255),
                    (byte)(Mathf.Clamp01(c.b) * 255), 255);
            }

            Texture2D t = new Texture2D(1, 32, TextureFormat.RGBA32, false);
            t.SetPixels32(px);
            t.Apply();
            t.filterMode = FilterMode.Point; // keeps the stepped bands sharp
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            IL2CPP.il2cpp_gchandle_new(t.Pointer, false);
            return GradTex[type] = t;
        }

        public static void Gradient(Rect r, int type, float alpha)
        {
            // A white tint keeps the texture's colours and applies only alpha, then multiplied by
            // Alpha in Tex.
            Tex(r, GradientTex(type), new Color(1, 1, 1, alpha));
        }

        // Bar with a colour per damage type. With fewer than two types the bar is drawn in that type's
        // gradient, or in the fallback type or colour when there is none.
        public static void TypedBar(Rect bar, double[] dmg, int fallbackType, Color fallback, float alpha)
        {
            double total = 0;
            // A null array leaves total at zero, so the bar takes the fallback.
            if (dmg != null) for (int i = 0; i < 6; i++) total += dmg[i];
            int n = 0, pick = -1;
            if (total > 0)
                for (int i = 0; i < 6; i++)
                    // A type worth less than 0.4 percent of the total is not part of the mix.
                    if (dmg[i] > 0 && dmg[i] / total >= 0.004) { n++; pick = i; }
            if (n <= 1)
            {
                // E.g. {0, 90, 0.2, 0, 0, 0} counts only type 1, since 0.2 / 90.2 is about 0.22
                // percent, so the whole bar is type 1's gradient.
                int type = n == 1 ? pick : fallbackType;
                if (type >= 0)
                    Gradient(bar, type, alpha);
                else
                {
                    // Flat fallback colour at 80 percent of the requested alpha.
                    fallback.a = alpha * 0.8f;
                    Fill(bar, fallback);
                }
                return;
            }

            // Segments in type order, each clamped to the bar's right edge.
            float x = bar.x;
            float right = bar.xMax;
            for (int i = 0; i < 6; i++)
            {
                if (dmg[i] <= 0 || dmg[i] / total < 0.004) continue;
                // Widths are shares of the full total, which includes any types skipped for the
                // threshold; e.g. 60 and 40 on a 200-wide bar give 0 to 120 and 120 to 200, with a
                // rule at 120.
                float wide = (float)(bar.width * dmg[i] / total);
                float end = Mathf.Min(right, x + wide);
                // Segments under half a pixel are not drawn, but x still advances past them.
                if (end - x >= 0.5f)
                {
                    Gradient(new Rect(x, bar.y, end - x, bar.height), i, alpha);
                    // A dark rule between adjacent types.
                    if (x > bar.x + 0.5f)
                        Fill(new Rect(x, bar.y, 1, bar.height), new Color(0, 0, 0, 0.55f));
                }

                x = end;
            }
        }

        /// <summary>
        /// Out of line like the GL helpers below, so a missing GL member throws inside the callers'
        /// try blocks.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool GlBegin()
        {
            // Returning false makes every caller set glBroken, so this warning is written once.
            if (!GlMatrix.Available)
            {
                Plugin.L.LogWarning("GPU line drawing is not available (GL matrix calls are missing), using bars");
                return false;
            }

            if (glMat == null)
            {
                // Built-in shader for plain vertex colours; the material gets alpha blending, no
                // culling, no depth writes and an always-pass depth test, so quads draw over
                // everything in submission order.
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) return false;
                Material m = new Material(shader);
                m.hideFlags = HideFlags.HideAndDontSave;
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                m.SetInt("_ZWrite", 0);
                m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                // Pinned like the cached textures so the material is not collected.
                IL2CPP.il2cpp_gchandle_new(m.Pointer, false);
                glMat = m;
            }

            // The pass and matrix are set before GL.Begin, and every GlBegin that returns true is
            // paired with GlEnd to pop the pushed matrix.
            glMat.SetPass(0);
            GlMatrix.Push();
            GlMatrix.LoadPixelMatrix();
            // Quads mode: every four vertices form one quad, which is what GlSegment and GlQuad
            // emit.
            GL.Begin(GL.QUADS);
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void GlSegment(Vector2 a, Vector2 b, Color c, float w)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Skips segments too short to normalise, which would divide by nearly zero.
            if (len < 0.001f) return;
            // Perpendicular to the segment with length w/2; e.g. a (0,0), b (10,0), w 2 gives side
            // (0,1) and corners (0,1), (0,-1), (10,-1), (10,1).
            Vector2 side = new Vector2(-d.y, d.x) * (w * 0.5f / len);
            c.a *= Alpha;
            GL.Color(c);
            GL.Vertex3(a.x + side.x, a.y + side.y, 0);
            GL.Vertex3(a.x - side.x, a.y - side.y, 0);
            GL.Vertex3(b.x - side.x, b.y - side.y, 0);
            GL.Vertex3(b.x + side.x, b.y + side.y, 0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void GlQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color col)
        {
            // Vertices go in the order given, so callers list them around the quad's outline.
            col.a *= Alpha;
            GL.Color(col);
            GL.Vertex3(a.x, a.y, 0);
            GL.Vertex3(b.x, b.y, 0);
            GL.Vertex3(c.x, c.y, 0);
            GL.Vertex3(d.x, d.y, 0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void GlEnd()
        {
            GL.End();
            // Undoes the Push made in GlBegin.
            GlMatrix.Pop();
        }

        private static bool UseGl => Settings.SmoothLines.Value && !glBroken;

        private static void GlFailed(Exception e, bool began)
        {
            glBroken = true;
            Plugin.L.LogWarning("GPU line drawing is not available, using bars: " + e.Message);
            // The matrix is popped only if GlBegin pushed it; a failing Pop is ignored so the
            // fallback can still draw.
            if (began)
            {
                try
                {
                    GlMatrix.Pop();
                }
                catch (Exception)
                {
                }
            }
        }

        // Polyline through the first n points; dashed when both on and off are positive.
        public static void Lines(Vector2[] p, int n, Color c, float w, float on = 0f, float off = 0f)
        {
            // Fewer than two points make no segment.
            if (n < 2) return;
            if (UseGl)
            {
                bool began = false;
                try
                {
                    if (GlBegin())
                    {
                        began = true;
                        Walk(p, n, c, w, on, off, true);
                        GlEnd();
                        return;
                    }

                    // GlBegin refused, so GL is given up for good and this call continues into the
                    // bar fallback.
                    glBroken = true;
                }
                catch (Exception e)
                {
                    // After a failure part way through, the whole polyline is drawn again with
                    // bars.
                    GlFailed(e, began);
                }
            }

            Walk(p, n, c, w, on, off, false);
        }

        private static void Walk(Vector2[] p, int n, Color c, float w, float on, float off, bool gl)
        {
            // A zero or negative on or off length gives a solid line.
            if (on <= 0 || off <= 0)
            {
                for (int i = 1; i < n; i++)
                {
                    if (gl) GlSegment(p[i - 1], p[i], c, w);
                    else Line(p[i - 1], p[i], c, w);
                }

                return;
            }

            // The dash phase carries over from one segment to the next.
            double period = on + off;
            // Distance into the current period: below on inside a dash, from on up to period
            // inside the gap.
            double phase = 0;
            for (int i = 1; i < n; i++)
            {
                Vector2 a = p[i - 1], b = p[i];
                double len = (b - a).magnitude;
                if (len < 0.001) continue;
                Vector2 dir = (b - a) / (float)len;
                double pos = 0;
                // guard caps the steps per segment at 4096, bounding the work for very short
                // dashes on long segments.
                for (int guard = 0; pos < len && guard < 4096; guard++)
                {
                    bool dash = phase < on;
                    // Distance left in the current dash or gap; e.g. on 4, off 2 on a 5-long
                    // segment draws 0 to 4, the gap runs 4 to 5, and the next segment starts at
                    // phase 5 with one unit of gap left.
                    double left = (dash ? on : period) - phase;
                    // A remainder under 0.01 snaps phase onto the next boundary instead of taking
                    // a near-zero step.
                    if (left < 0.01)
                    {
                        phase = dash ? on : 0;
                        continue;
                    }

                    double next = Math.Min(len, pos + left);
                    if (dash)
                    {
                        Vector2 from = a + dir * (float)pos;
                        Vector2 to = a + dir * (float)next;
                        if (gl) GlSegment(from, to, c, w);
                        else Line(from, to, c, w);
                    }

                    phase += next - pos;
                    // Wraps to a new dash once the gap is within 0.01 of done.
                    if (phase >= period - 0.01) phase = 0;
                    pos = next;
                }
            }
        }

        // Filled area between the polyline and baseY; GPU only.
        public static void Area(Vector2[] top, int n, float baseY, Color c)
        {
            // Without GL nothing is drawn; areas have no GUI fallback.
            if (n < 2 || !UseGl) return;
            bool began = false;
            try
            {
                if (!GlBegin())
                {
                    glBroken = true;
                    return;
                }

                began = true;
                for (int i = 1; i < n; i++)
                    GlQuad(new Vector2(top[i - 1].x, baseY), top[i - 1], top[i], new Vector2(top[i].x, baseY), c);
                GlEnd();
            }
            catch (Exception e)
            {
                GlFailed(e, began);
            }
        }

        // Filled band between two polylines; GPU only.
        public static void Band(Vector2[] top, Vector2[] bottom, int n, Color c)
        {
            if (n < 2 || !UseGl) return;
            bool began = false;
            try
            {
                if (!GlBegin())
                {
                    glBroken = true;
                    return;
                }

                began = true;
                for (int i = 1; i < n; i++)
                    GlQuad(bottom[i - 1], top[i - 1], top[i], bottom[i], c);
                GlEnd();
            }
            catch (Exception e)
            {
                GlFailed(e, began);
            }
        }

        // Rect filled with b, with slanted stripes of a over it when the GPU path is available.
        public static void Stripes(Rect r, Color a, Color b)
        {
            Fill(r, b);
            if (!UseGl || r.height < 2) return;
            float h = r.height;
            // Stripe width and gap are both wide, at least 6.
            float wide = Mathf.Max(6f, h * 0.6f);
            bool began = false;
            try
            {
                if (!GlBegin())
                {
                    glBroken = true;
                    return;
                }

                began = true;
                // Each stripe is a parallelogram slanted by the full height, at 45 degrees, and
                // only stripes that fit wholly inside the rect are drawn; e.g. h 10 gives wide 6
                // and stripes at x, x+12, x+24 while x+16 stays within xMax.
                for (float x = r.x; x + h + wide <= r.xMax; x += wide * 2)
                    GlQuad(new Vector2(x, r.yMax), new Vector2(x + h, r.y), new Vector2(x + h + wide, r.y),
                        new Vector2(x + wide, r.yMax), a);
                GlEnd();
            }
            catch (Exception e)
            {
                GlFailed(e, began);
            }
        }

        // Resets the GUI state this class changes.
        public static void Recover()
        {
            // Also clears any rotation left in GUI.matrix, such as one from a Line that did not
            // finish.
            GUI.matrix = Matrix4x4.identity;
            Alpha = 1f;
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
        }

        public static void Rim(Rect r, Color c, float w)
        {
            // The four edges lie inside r and overlap at the corners.
            Fill(new Rect(r.x, r.y, r.width, w), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }

        // Line as a rotated fill.
        public static void Line(Vector2 a, Vector2 b, Color c, float w)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return;
            Matrix4x4 prev = GUI.matrix;
            // Rotates the GUI matrix about a, so a horizontal rect of length len centred on a's
            // row lands on the segment.
            GuiXform.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            Fill(new Rect(a.x, a.y - w * 0.5f, len, w), c);
            // Restoring the previous matrix keeps the rotation out of later GUI calls.
            GUI.matrix = prev;
        }
    }
}
