/*
 * Shows a full-screen review of saved runs in Unity's immediate-mode GUI. OnGUI handles keys at
 * once and buffers clicks and wheel movement; each Repaint then runs Draw, which takes that input,
 * scales a 1600 by 900 design canvas to the screen and paints the Briefing, Lanes or Dive Stats
 * page. Build turns the selected run into one Data object: 10 second DPS series, per-Depth
 * summaries and a short list of findings. Every panel reads from that object, and it is rebuilt
 * when the selected run, the hide-empty setting or the kind filter changes. The hovered source and
 * the highlighted time span are gathered during one draw and applied on the next, while the
 * tooltip is gathered and painted within the same draw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace DamageTracker
{
    /// <summary>
    /// Opens with F8 (configurable) or automatically after a dive ends. IMGUI only, drawn on every repaint.
    /// </summary>
    internal static class Review
    {
        // ------------------------------------------------------------- state
        private static List<Run> runs = new List<Run>();
        /// <summary>
        /// Position in runs of the run on screen; index 0 is the newest. Draw clamps it before
        /// indexing, so a value left over from a longer list cannot read past the end.
        /// </summary>
        private static int idx;
        /// <summary>
        /// Page shown: 0 Briefing, 1 Lanes, 2 Dive Stats, in the same order as PageNames and the
        /// header buttons. It is static and Open does not reset it, so the review reopens on the
        /// last page used.
        /// </summary>
        private static int page;
        /// <summary>
        /// Cleared whenever Data is rebuilt for another run. Refilter keeps it only if the source
        /// is still in Order after the filter change.
        /// </summary>
        private static int pinned = -1;       // source row kept lit, -1 = none
        /// <summary>
        /// Source hovered during the previous draw, copied in by Draw from focusNext; this is what
        /// Focus reports while the current frame paints.
        /// </summary>
        private static int focusNow = -1;
        /// <summary>
        /// Set while drawing by whichever source row, lane label or finding is hovered last. Draw
        /// moves it into focusNow at the start of the next frame and clears it, so highlights lag
        /// the pointer by one paint.
        /// </summary>
        private static int focusNext = -1;
        /// <summary>
        /// Cycled by the Up and Down keys and by the graph's view tabs; Series and the y scale in
        /// Graph switch on it.
        /// </summary>
        private static int metric;            // 0 cumulative, 1 DPS, 2 DPS by type
        /// <summary>
        /// Only meaningful on the Lanes page; LaneValue and LaneText read it for every lane.
        /// </summary>
        private static int laneMetric;        // 0 DPS, 1 share of all DPS
        private static int laneScale;          // 0 one scale for every lane, 1 each lane to its own peak
        /// <summary>
        /// First visible row of the Briefing source list; the wheel moves it one row at a time and
        /// it resets to 0 on every rebuild of Data.
        /// </summary>
        private static int srcTop;
        /// <summary>
        /// First visible lane on the Lanes page, with the same one-row wheel steps and the same
        /// reset as srcTop.
        /// </summary>
        private static int laneTop;
        /// <summary>
        /// Same one-frame delay as focus: Depth cards, Depth tags and findings set spanNext while
        /// hovered, and Draw copies it into spanNow for the shading on the following paint.
        /// </summary>
        private static bool spanNow, spanNext;   // highlighted range
        /// <summary>
        /// Start and end of the highlighted range in run seconds, for this paint and for the next
        /// one.
        /// </summary>
        private static float spanA, spanB, spanNextA, spanNextB;
        /// <summary>
        /// The setting text that key was last parsed from, so Enum.TryParse only runs again when
        /// the setting changes.
        /// </summary>
        private static string keyName = "";
        private static KeyCode key = KeyCode.F8;
        private static bool open;
        /// <summary>
        /// The hide-empty-sources setting that the current Data was built under; Draw compares it
        /// with the live setting and forces a rebuild when they differ, since Used filters on it.
        /// </summary>
        private static bool hideShown = true;
        /// <summary>
        /// Mirrors what was last sent to UiBlock, so Block forwards only real changes.
        /// </summary>
        private static bool blocking;
        /// <summary>
        /// Clicks and wheel movement are only captured once this is true, so a press during the
        /// opening frame is not taken by the panel.
        /// </summary>
        private static bool drawn;        // the panel has been painted since it opened
        private static bool clicked;      // a mouse press reached the panel since the last draw
        private static bool click;        // that press, as seen by this draw
        /// <summary>
        /// Screen position of the buffered press, copied into cp when the next draw starts.
        /// </summary>
        private static Vector2 clickPos;
        private static Vector2 mouse;     // this frame's pointer
        private static Vector2 cp;        // the click's pointer
        private static float wheel, wh;   // wheel movement since the last draw, and as seen by this draw
        /// <summary>
        /// Both at 0, or any v1 not above v0, means no zoom; Draw then widens the window to the
        /// whole run.
        /// </summary>
        private static float v0, v1;      // visible window, 0..duration
        /// <summary>
        /// Set at the start of every draw to the smaller of width / 1600 and height / 900. On 1920
        /// by 1080 both ratios are 1.2, so R(10, 10, 100, 20) becomes a 120 by 24 pixel rect.
        /// </summary>
        private static float u;           // pixels per design unit
        /// <summary>
        /// Pixel offsets that centre the scaled canvas. On 2560 by 1080, u is 1.2 (the height
        /// limits it), so the canvas is 1920 wide and ox is (2560 - 1920) / 2 = 320 while oy is 0.
        /// </summary>
        private static float ox, oy;
        /// <summary>
        /// Last game state OnGUI saw; a change into GameOver may open the review automatically.
        /// </summary>
        private static GameController.EGameState prev;
        /// <summary>
        /// The run object Data was built from, compared by reference. Setting it to null forces
        /// Draw to rebuild on the next paint even when idx points at the same run.
        /// </summary>
        private static Run shown;
        /// <summary>
        /// Derived numbers for the shown run under the current filter. Every page reads it, and
        /// Refilter swaps in a new one instead of editing it.
        /// </summary>
        private static Data D;
        /// <summary>
        /// Tooltip picked during this draw. Draw clears it first, the last ShowTip call wins, and
        /// Draw paints it over the finished page.
        /// </summary>
        private static TipData tip;
        private static Rect tipAnchor;
        /// <summary>
        /// Reused point buffers for lines, areas and stacked bands. Every fill loop stops at the
        /// buffer length, so a long run cannot overflow them. Each caller draws its points before
        /// the next caller fills the buffers again.
        /// </summary>
        private static Vector2[] bufA = new Vector2[1024];
        private static Vector2[] bufB = new Vector2[1024];

        /// <summary>
        /// Size of the Briefing graph's plot in design units; Graph places it at x CX.
        /// </summary>
        private const float PW = 852f;
        private const float PH = 290f;
        private const float CX = 558f;
        private const float CY = 132f;
        /// <summary>
        /// Left edge and width of the Lanes page tracks; VX is the value column to their right,
        /// where current values and counts are printed.
        /// </summary>
        private const float LX = 348f;
        private const float LW = 1100f;
        private const float VX = 1460f;

        /// <summary>
        /// Scratch list refilled by MakeClusters for each event lane or graph strip; each caller
        /// reads it before the next call clears it.
        /// </summary>
        private static readonly List<Cluster> clusters = new List<Cluster>();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Visibility of each Kind, indexed by its enum value. Being static, a filter set in one
        /// run stays in force for other runs and after closing the review.
        /// </summary>
        private static readonly bool[] KindOn = { true, true, true, true, true, true };

        /// <summary>
        /// Fixed palette for the page, panels, list rows and Threat; other colours come from Gfx,
        /// Txt and Names.
        /// </summary>
        private static readonly Color PageBg = C(0x071012);
        private static readonly Color PanelBg = C(0x0c1517);
        private static readonly Color RowBg = C(0x0f1a1d);
        private static readonly Color RowHot = C(0x16252a);
        private static readonly Color GreyLine = C(0x2f4247);
        private static readonly Color Threat = C(0xff6b38);

        /// <summary>
        /// One Depth, built from a run of consecutive samples that share the same Depth value.
        /// </summary>
        private sealed class StageInfo
        {
            /// <summary>
            /// Threat is the highest Threat sampled in the Depth and ReachT the time of the first
            /// sample at that level, or T0 when Threat stays 0.
            /// </summary>
            public int Depth, Threat;
            /// <summary>
            /// T0 is the last sample time of the previous Depth (0 for the first) and T1 this
            /// Depth's last sample time, so neighbouring Depths meet with no gap.
            /// </summary>
            public float T0, T1, ReachT;
            /// <summary>
            /// Dmg sums shown sources over the Depth; Dps divides it by at least one second.
            /// </summary>
            public double Dmg, Dps;
            /// <summary>
            /// The Depth's damage split over the six damage types through each source's Mix.
            /// </summary>
            public readonly double[] Type = new double[6];
            /// <summary>
            /// Damage per source in this Depth, indexed like run.Sources; only sources in Order get
            /// a value, the rest stay 0.
            /// </summary>
            public double[] Src;
            /// <summary>
            /// Formatted once in Build so the draw loop does no number formatting for Depths.
            /// </summary>
            public string Name, Time, DpsText, Share;
            /// <summary>
            /// Weapon, artifact and overclock events that fall inside the Depth's time span; the
            /// Depth card shows them as icons.
            /// </summary>
            public readonly List<Ev> Loot = new List<Ev>();
        }

        /// <summary>
        /// One line in the Findings panel: a lead in main text, the rest in dim text, and the rows
        /// and note of its tooltip.
        /// </summary>
        private sealed class Finding
        {
            public Ico Icon;
            public Color Tint;
            public string Lead, Rest, Title, Note;
            /// <summary>
            /// Each entry is a pair: value first, label second, as FindingsPanel reads them.
            /// </summary>
            public readonly List<string[]> Rows = new List<string[]>();
            /// <summary>
            /// Source to highlight while the finding is hovered, or -1 for none.
            /// </summary>
            public int Focus = -1;
            /// <summary>
            /// When Span is set, hovering the finding shades A to B seconds on the graph.
            /// </summary>
            public bool Span;
            public float A, B;
        }

        /// <summary>
        /// Everything Build derives from one run under the current filter. It is replaced, never
        /// edited, when the filter changes.
        /// </summary>
        private sealed class Data
        {
            public Run Run;
            /// <summary>
            /// N is the number of sources, K the number of samples, and Window the number of
            /// samples the 10 second DPS window spans.
            /// </summary>
            public int N, K, Window;
            /// <summary>
            /// Interval is the seconds between the first two samples, at least 0.5; Peak is the
            /// highest summed DPS; Dur is the run length, at least 1 second and stretched to the
            /// last sample.
            /// </summary>
            public float Interval, Peak, Dur;
            /// <summary>
            /// PeakK is the sample where Peak occurs. MaxThreat, at least 15, is the tick count on
            /// Depth cards. ThreatTop scales the Threat bars. Deepest is the highest Depth index
            /// plus one.
            /// </summary>
            public int PeakK, MaxThreat, ThreatTop, Deepest;
            /// <summary>
            /// Order lists the shown sources, largest total first. Sib ranks each shown source
            /// among shown sources of the same damage type, 0 for the biggest, and picks its dash
            /// pattern.
            /// </summary>
            public int[] Order, Sib;
            public Color[] Col;
            /// <summary>
            /// T holds sample times. DpsAll is the summed windowed DPS of the shown sources at each
            /// sample.
            /// </summary>
            public float[] T, DpsAll;
            /// <summary>
            /// Dps[j][k] exists for every source, shown or not. TypeDps[type][k] only counts shown
            /// sources, so the types add up to DpsAll.
            /// </summary>
            public float[][] Dps, TypeDps;
            /// <summary>
            /// Each source's fraction of damage per type. It sums to 1 when the source has typed
            /// damage or a known Type, and is all zeros otherwise.
            /// </summary>
            public double[][] Mix;
            /// <summary>
            /// Tracked sums the shown sources' cumulative values at the last sample; Total sums
            /// their SourceRec totals, which drive shares and the headline.
            /// </summary>
            public double Tracked, Total;
            /// <summary>
            /// Preformatted total and subtitle per source, filled for every source so list rows
            /// only index them.
            /// </summary>
            public string[] TotalText, SubText;
            public readonly List<StageInfo> Stages = new List<StageInfo>();
            public readonly List<Ev> Evs = new List<Ev>();
            public readonly List<Finding> Finds = new List<Finding>();
            /// <summary>
            /// Which kinds have at least one used source, whether shown or hidden; filter chips and
            /// the filter checks only consider these kinds.
            /// </summary>
            public readonly bool[] Present = new bool[6];
        }

        // ------------------------------------------------------------- colour, helpers
        private static Color C(int rgb)
        {
            // Unpacks a 0xRRGGBB integer into an opaque Color, each byte divided by 255.
            return new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        private static Color A(Color c, float a)
        {
            // Color is a struct, so this changes a copy and the caller's colour keeps its alpha.
            c.a = a;
            return c;
        }

        private static Rect R(float x, float y, float w, float h)
        {
            // Maps a rect from the 1600 by 900 design space to screen pixels with this draw's u,
            // ox and oy; it is only valid after Draw has set them for the frame.
            return new Rect(ox + x * u, oy + y * u, w * u, h * u);
        }

        private static int Fs(float size)
        {
            // Scales a design font size to pixels with a floor of 7; at u = 0.5 a size of 12 gives
            // 6 and is raised to 7.
            return Mathf.Max(7, Mathf.RoundToInt(size * u));
        }

        private static void T(Rect r, string s, float size, Color c, TextAnchor a = TextAnchor.MiddleLeft, int face = 0)
        {
            // face is passed through to Txt.Draw; headings and values mostly use 1, body text uses
            // the default 0.
            Txt.Draw(r, s, face, Fs(size), c, a);
        }

        // The hovered source, or the pinned one when nothing is hovered.
        private static int Focus
        {
            // Hovering another source overrides a pin only for as long as the pointer stays on it.
            get { return focusNow >= 0 ? focusNow : pinned; }
        }

        private static void ShowTip(TipData t, Rect anchor)
        {
            // Panels drawn later in the frame replace a tip set earlier, so the last hovered
            // element decides what is shown.
            tip = t;
            tipAnchor = anchor;
        }

        private static bool Hot(Rect r)
        {
            // Compares against this frame's pointer in screen pixels, so r must already be in
            // screen space, for example from R.
            return r.Contains(mouse);
        }

        private static bool Clicked(Rect r)
        {
            // True for the whole draw that follows a left press whose buffered position lies
            // inside r; Draw clears the buffered press when it copies it in, so it fires for one
            // paint only.
            return click && r.Contains(cp);
        }

        // --------------------------------------------------- pieces
        // An active tab is filled amber. A hovered one gets a lighter fill and a brighter rim.
        private static bool Button(Rect r, string label, bool active, float size = 14f)
        {
            // The hover test and the click test both use screen-space rects; the active state is
            // drawn as a solid bar and ignores hover.
            bool hot = Hot(r);
            float csz = 6f * u;
            if (active)
            {
                // Returns whether this draw's buffered click landed on the button, so callers act
                // on the click during the paint that shows it.
                Gfx.AmberBar(r, csz);
            }
            else
            {
                Gfx.NotchFill(r, csz, hot ? C(0x2a2110) : C(0x0e171a));
                Gfx.NotchRim(r, csz, A(Gfx.Amber, hot ? 0.95f : 0.5f), 1f);
            }
            T(r, label, size, active ? Gfx.Ink : Gfx.Amber, TextAnchor.MiddleCenter, 1);
            return Clicked(r);
        }

        // A filter tab: filled when active so the state reads straight off the screen.
        private static bool HeaderTab(Rect r, string label, bool active)
        {
            // Unlike Button, an inactive tab's fill only darkens or lightens on hover, and the
            // label colour inverts when active.
            bool hot = Hot(r);
            Gfx.Fill(r, active ? Gfx.Ink : A(Gfx.Ink, hot ? 0.22f : 0.08f));
            Gfx.Rim(r, A(Gfx.Ink, active ? 1f : 0.35f), 1f);
            T(r, label, 12f, active ? Gfx.Amber : Gfx.Ink, TextAnchor.MiddleCenter, 1);
            return Clicked(r);
        }

        /// <summary>
        /// Draws a shadow offset by 3 units, the notched body and its rim. With a title it adds an
        /// amber bar 30 units tall and returns the area below it; without one it returns the whole
        /// rect.
        /// </summary>
        private static Rect Panel(Rect r, string title, string note)
        {
            float c = 14f * u;
            Gfx.NotchFill(new Rect(r.x + 3f * u, r.y + 3f * u, r.width, r.height), c, new Color(0f, 0f, 0f, 0.35f));
            Gfx.NotchFill(r, c, PanelBg);
            Gfx.NotchRim(r, c, A(Gfx.Amber, 0.45f), 1f);
            if (title == null)
            {
                return r;
            }
            // The header height scales with u, so the returned content area keeps the same design
            // proportions at any resolution.
            float head = 30f * u;
            Gfx.AmberBar(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, head), c - 1f);
            T(new Rect(r.x + 20f * u, r.y + 1f, r.width * 0.6f, head), title, 16f, Gfx.Ink, TextAnchor.MiddleLeft, 1);
            if (note != null)
            {
                // The note is right aligned in the right 70% of the header and can overlap a long
                // title, which only gets the left 60%.
                T(new Rect(r.x + r.width * 0.3f, r.y + 1f, r.width * 0.7f - 12f * u, head), note, 11f, A(Gfx.Ink, 0.85f), TextAnchor.MiddleRight);
            }
            return new Rect(r.x + 1f, r.y + head + 1f, r.width - 2f, r.height - head - 2f);
        }

        // An icon in a small box, rimmed when hovered.
        private static void IconBox(Rect r, Icon icon, Color tint, bool hot, Color hotRim)
        {
            // The hot rim colour comes from the caller, so event markers can outline in their own
            // kind colour.
            Gfx.Fill(r, hot ? C(0x22343a) : PanelBg);
            Gfx.Rim(r, hot ? hotRim : new Color(1f, 1f, 1f, 0.12f), 1f);
            float k = r.height * 0.72f;
            // The icon takes 72% of the box height and is centred both ways.
            Icons.Draw(new Rect(r.x + (r.width - k) / 2f, r.y + (r.height - k) / 2f, k, k), icon, tint);
        }

        private static void Chip(Rect r, SourceRec s, Color col)
        {
            // The colour fill is always drawn; the icon on top follows the review icon setting.
            Gfx.Fill(r, col);
            if (!Settings.ShowReviewIcons.Value)
            {
                return;
            }
            float inset = r.height * 0.16f;
            // The icon is inset by 16% of the height on each side, so on a 24 pixel chip it is
            // about 16 pixels square.
            Icons.Draw(new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset), Hud.ChipIcon(s), Gfx.Ink, false);
        }

        // The line a chip sits next to, dashed for the smaller sources that share one colour.
        internal static void LineKey(Rect r, Color c, int sib, float w)
        {
            // sib 0 is the largest source of its colour and gets a solid bar; the rest get dashes
            // that tell them apart.
            if (sib == 0)
            {
                Gfx.Fill(new Rect(r.x, r.center.y - w / 2f, r.width, w), c);
                return;
            }
            // sib 1 gets long dashes, sib 2 short dots, and 3 or more medium dashes. At u = 1, sib
            // 1 draws 7 on and 4 off, so a 22 pixel key holds dashes at 0 and 11.
            float on = sib == 2 ? 2f * u : (sib == 1 ? 7f * u : 10f * u);
            float off = sib == 1 ? 4f * u : 3f * u;
            // Stops the loop when the step would round to almost nothing at very small scales,
            // which would otherwise draw an enormous number of slivers.
            if (on + off < 0.5f)
            {
                return;
            }
            for (float x = r.x; x < r.xMax; x += on + off)
            {
                Gfx.Fill(new Rect(x, r.center.y - w / 2f, Mathf.Min(on, r.xMax - x), w), c);
            }
        }

        // Dash length and gap for a source's line by its place among those sharing a colour; solid for the first.
        private static void Dash(int sib, out float on, out float off)
        {
            // The same ranking as LineKey, here handed to Gfx.Lines for the graph. Only emphasised
            // lines ask for it; all others pass zero lengths.
            on = sib == 0 ? 0f : (sib == 1 ? 7f * u : (sib == 2 ? 2.5f * u : 10f * u));
            off = sib == 0 ? 0f : (sib == 1 ? 4f * u : 3f * u);
        }

        // ------------------------------------------------------------- input
        public static void OnGUI()
        {
            // Runs for every IMGUI event. The order matters: a state change may open the panel,
            // keys are handled, clicks and wheel are buffered, the panel is forced shut outside
            // menus, then it is painted on Repaint, and finally the input block follows whether it
            // is open and painted.
            Event e = Event.current;
            // The review can only stay open in the main menu or on the game over screen.
            bool menu = Tracker.State == GameController.EGameState.MainMenu || Tracker.State == GameController.EGameState.GameOver;
            if (Tracker.State != prev)
            {
                // Auto-opening on the transition rather than on every GameOver event makes it open
                // once per game over, not every frame.
                prev = Tracker.State;
                if (prev == GameController.EGameState.GameOver && Settings.AutoOpenReview.Value)
                {
                    Open();
                }
            }
            // Keys the review handled are marked used so other GUI code does not act on them too.
            if (e.type == EventType.KeyDown && Keys(e, menu))
            {
                e.Use();
            }
            if (open && drawn && e.type == EventType.MouseDown && e.button == 0)
            {
                clicked = true;
                clickPos = e.mousePosition;
                e.Use();
            }
            else if (open && drawn && e.type == EventType.ScrollWheel)
            {
                // Wheel deltas add up, so several scroll events between two paints act as one
                // larger movement.
                wheel += e.delta.y;
                e.Use();
            }
            if (!menu)
            {
                // Closing here, after input handling, keeps the panel from staying up once play
                // resumes.
                open = false;
            }
            if (open && e.type == EventType.Repaint)
            {
                // Both timers start before Draw: Perf gets its own section total, while the raw
                // stopwatch time feeds Watch for the slow-frame log.
                long t0 = Perf.T();
                long t = Stopwatch.GetTimestamp();
                Draw();
                drawn = true;
                Perf.Add(Sec.ReviewDraw, t0);
                // Watch may close the review on a very slow frame, which the drawn reset below
                // then follows.
                Watch((Stopwatch.GetTimestamp() - t) * Perf.Ms);
            }
            if (!open)
            {
                // Resetting drawn means a reopened panel ignores clicks until it has painted once.
                drawn = false;
            }
            // Game input is blocked only while the panel is open and has painted at least once.
            Block(open && drawn);
        }

        // ------------------------------------------------------------- open and close
        public static void Abort()
        {
            // Shuts the review immediately and releases the input block, without waiting for the
            // next OnGUI event.
            open = false;
            drawn = false;
            Block(false);
        }

        private static void Block(bool on)
        {
            // Forwards only changes, so UiBlock is not set again on every GUI event.
            if (on == blocking)
            {
                return;
            }
            blocking = on;
            UiBlock.Set(UiBlock.Review, on);
        }

        private static void Open()
        {
            // Reloads the run list through History.LoadAll and starts at the newest run; page and
            // filter carry over from the last time.
            long t0 = Perf.T();
            long t = Stopwatch.GetTimestamp();
            runs = History.LoadAll();
            idx = 0;
            open = true;
            // Clearing shown makes the first Draw build Data even if the loaded list hands back
            // the same run object.
            shown = null;
            // The first paint after opening is logged separately and does not count toward the
            // slow-frame limit.
            firstFrame = true;
            slowFrames = 0;
            Perf.Add(Sec.ReviewOpen, t0);
            if (Settings.DebugLog.Value)
            {
                Plugin.L.LogInfo("Run review opened in " + ((Stopwatch.GetTimestamp() - t) * Perf.Ms).ToString("0.0") + " ms, " + runs.Count + " runs loaded");
            }
        }

        // ----------------------------------------------------------------- diagnostics
        // Time spent in each part of the draw, for the slow frame log.
        private static void Lap(int i)
        {
            // Draw zeroes Part and starts this clock at the top of each frame, so each slot ends
            // up holding the time spent since the previous Lap call.
            long now = Stopwatch.GetTimestamp();
            Part[i] += (now - lapAt) * Perf.Ms;
            lapAt = now;
        }

        /// <summary>
        /// Order matches the Lap indices: 0 is the Data rebuild, 1 the header, 2 to 6 the Briefing
        /// panels, 7 whichever of Lanes or Dive Stats was drawn, and 8 the tooltip.
        /// </summary>
        private static readonly string[] PartNames = { "data", "header", "headline", "findings", "sources", "graph", "depths", "lanes", "tooltip" };
        private static readonly string[] PageNames = { "Briefing", "Lanes", "Stats" };
        private static readonly double[] Part = new double[9];
        private static long lapAt;
        /// <summary>
        /// Caps the slow-frame warnings per opening at 20; Open resets it.
        /// </summary>
        private static int slowFrames;
        private static bool firstFrame;

        private static string Parts()
        {
            // Formats the laps as " (data 12.3, graph 4.0)", skipping any under 0.05 ms; with none
            // it returns " ()".
            System.Text.StringBuilder sb = new System.Text.StringBuilder(" (");
            bool first = true;
            for (int i = 0; i < Part.Length; i++)
            {
                if (Part[i] < 0.05)
                {
                    continue;
                }
                if (!first)
                {
                    sb.Append(", ");
                }
                sb.Append(PartNames[i]).Append(' ').Append(Part[i].ToString("0.0"));
                first = false;
            }
            return sb.Append(')').ToString();
        }

        private static void Watch(double ms)
        {
            // The first frame after opening is only logged with debug logging on and is never
            // counted as slow.
            if (firstFrame)
            {
                firstFrame = false;
                if (Settings.DebugLog.Value)
                {
                    Plugin.L.LogInfo("First review frame took " + ms.ToString("0.0") + " ms" + Parts());
                }
            }
            else if (ms > 250.0 && slowFrames < 20)
            {
                slowFrames++;
                Plugin.L.LogWarning("Review frame took " + ms.ToString("0") + " ms" + Parts() + ", page " + PageNames[page]);
            }

            // Never keep the game from running for long.
            if (ms > 3000.0)
            {
                open = false;
                Plugin.L.LogWarning("Closed the run review after a " + ms.ToString("0") + " ms frame so the game keeps running. Please send this log.");
            }
        }

        private static bool Keys(Event e, bool menu)
        {
            // Reparses the key name only when the setting text changes; an unknown name falls back
            // to F8 instead of disabling the toggle.
            if (keyName != Settings.ReviewKey.Value)
            {
                keyName = Settings.ReviewKey.Value;
                if (!Enum.TryParse(keyName, out key))
                {
                    key = KeyCode.F8;
                }
            }

            // The toggle key works only in menus and returns true so OnGUI marks the event used.
            if (e.keyCode == key && menu)
            {
                if (open)
                {
                    open = false;
                }
                else
                {
                    Open();
                }
                return true;
            }
            // Every other key is ignored unless the panel is open.
            if (!open)
            {
                return false;
            }

            switch (e.keyCode)
            {
                case KeyCode.Escape:
                    open = false;
                    return true;
                case KeyCode.LeftArrow:
                    // Left moves to a newer run, which has a lower index; clearing shown makes
                    // Draw rebuild Data for it.
                    idx = Newer(idx);
                    shown = null;
                    return true;
                case KeyCode.RightArrow:
                    idx = Older(idx, runs.Count);
                    shown = null;
                    return true;
                case KeyCode.UpArrow:
                    // On the Briefing, Up steps the graph view backward: (metric + 2) % 3 is
                    // metric - 1 wrapped, so 0 goes to 2. The other pages only have two lane
                    // metrics, so either arrow flips laneMetric.
                    if (page == 0)
                    {
                        metric = (metric + 2) % 3;
                    }
                    else
                    {
                        laneMetric = 1 - laneMetric;
                    }
                    return true;
                case KeyCode.DownArrow:
                    if (page == 0)
                    {
                        metric = (metric + 1) % 3;
                    }
                    else
                    {
                        laneMetric = 1 - laneMetric;
                    }
                    return true;
                case KeyCode.Tab:
                    // Tab cycles Briefing, Lanes, Dive Stats and back to Briefing.
                    page = (page + 1) % 3;
                    return true;
                case KeyCode.Alpha1:
                    page = 0;
                    return true;
                case KeyCode.Alpha2:
                    page = 1;
                    return true;
                case KeyCode.Alpha3:
                    page = 2;
                    return true;
                case KeyCode.Home:
                    // Setting both ends to 0 leaves v1 not above v0, which Draw treats as no zoom
                    // and widens to the whole run.
                    v0 = v1 = 0f;
                    return true;
                case KeyCode.P:
                    // P goes to Player Only unless that is already the exact state, in which case
                    // everything is shown again; the Dive Stats page ignores it.
                    if (D != null && page < 2)
                    {
                        SetFilter(!(PlayerOnly() && !AllOn()));
                    }
                    return true;
            }
            return false;
        }

        // -------------------------------------------------------------- filter and per-source tips

        private static readonly Kind[] FilterKinds = { Kind.Weapon, Kind.Dot, Kind.Direct, Kind.Artifact, Kind.Hazard, Kind.Untracked };
        /// <summary>
        /// Paired by position with FilterKinds; KindChips and KindTip use the same index for both.
        /// </summary>
        private static readonly string[] FilterNames = { "Weapons", "Over Time", "Melee", "Artifacts", "Environment", "Other" };

        private static bool Used(SourceRec s)
        {
            // With the hide setting on, a source with no damage and no status applied is dropped
            // before any other filtering.
            return !Settings.HideEmptySources.Value || s.Total > 0.0 || s.Applied > 0.0;
        }

        private static bool Shows(SourceRec s)
        {
            // Kinds outside the six known slots are always shown, so the filter can never hide
            // them.
            int k = (int)s.Kind;
            return k < 0 || k >= KindOn.Length || KindOn[k];
        }

        private static bool IsPlayer(Kind k)
        {
            // Everything except Hazard and Untracked counts as damage the player dealt.
            return k != Kind.Hazard && k != Kind.Untracked;
        }

        private static bool AllOn()
        {
            // Kinds with no source in the run are skipped, so a hidden kind that never appears
            // still reads as all on. Without Data every kind is checked.
            foreach (Kind k in FilterKinds)
            {
                if (!KindOn[(int)k] && (D == null || D.Present[(int)k]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool PlayerOnly()
        {
            // Every present kind must be on exactly when it is a player kind. For a run with only
            // weapon sources the loop passes but neither Hazard nor Untracked is present, so this
            // returns false, and the label still reads All Sources because AllOn is true.
            foreach (Kind k in FilterKinds)
            {
                if (KindOn[(int)k] != IsPlayer(k) && (D == null || D.Present[(int)k]))
                {
                    return false;
                }
            }
            // With Data, the state also needs the Hazard or Untracked slot of Present set. Otherwise
            // the label falls back to Custom.
            return D == null || D.Present[(int)Kind.Hazard] || D.Present[(int)Kind.Untracked];
        }

        private static bool Filtered
        {
            // True whenever some present kind is hidden; the headline, tips and legends word
            // themselves around it.
            get { return !AllOn(); }
        }

        private static string FilterLabel
        {
            // AllOn is checked first, so a state that satisfies both reads as All Sources.
            get { return AllOn() ? "All Sources" : PlayerOnly() ? "Player Only" : "Custom"; }
        }

        private static void SetFilter(bool player)
        {
            // With player false every kind is turned on; with true only player kinds stay on. Data
            // is then rebuilt for the new set.
            foreach (Kind k in FilterKinds)
            {
                KindOn[(int)k] = !player || IsPlayer(k);
            }
            Refilter();
        }

        private static void ToggleKind(Kind k)
        {
            // Counts present kinds that are still on. Turning off the only one left is refused,
            // but kinds absent from the run can be switched freely.
            int i = (int)k;
            if (KindOn[i])
            {
                // Never let the last shown kind be switched off.
                int on = 0;
                foreach (Kind o in FilterKinds)
                {
                    if (KindOn[(int)o] && D.Present[(int)o])
                    {
                        on++;
                    }
                }
                if (on <= 1 && D.Present[i])
                {
                    return;
                }
            }
            // Turning a kind back on is never refused; the guard above only applies when switching
            // off.
            KindOn[i] = !KindOn[i];
            Refilter();
        }

        private static void Refilter()
        {
            // Without Data there is nothing to rebuild; the new KindOn values take effect at the
            // next build.
            if (D == null)
            {
                return;
            }
            int keep = pinned;
            // Rebuilds for the same run under the new filter, which changes Order, totals, shares
            // and the findings.
            D = Build(D.Run);
            // The pin survives only if its source is still shown; scroll positions reset since the
            // list length may have changed.
            pinned = Array.IndexOf(D.Order, keep) >= 0 ? keep : -1;
            srcTop = laneTop = 0;
        }

        private static TipData FilterTip(int which)
        {
            // which 0 describes All Sources and anything else Player Only, matching the two header
            // tabs.
            TipData tip = new TipData
            {
                Title = which == 0 ? "All Sources" : "Player Only",
                Icon = Icons.Get(which == 0 ? Ico.Dps : Ico.Dodge),
            };
            if (which == 0)
            {
                tip.Sub = "Shows every source of damage.";
                tip.Note = "Click to show everything again.";
            }
            else
            {
                tip.Sub = "Shows only the damage you dealt: weapons, damage over time, melee and artifacts.";
                tip.Note = "Hides Environment (exploders, biome hazards, pods and B0b-33) and hits with no known source. Click again, or press P, to switch back.";
            }
            return tip;
        }

        private static TipData KindTip(int j)
        {
            Kind k = FilterKinds[j];
            Run run = D.Run;
            // Totals every used source of this kind, including ones the filter currently hides, so
            // the tip reports what showing them would add.
            double sum = 0;
            int n = 0;
            foreach (SourceRec r in run.Sources)
            {
                if (r.Kind == k && Used(r))
                {
                    sum += r.Total;
                    n++;
                }
            }
            TipData tip = new TipData
            {
                Title = FilterNames[j],
                Sub = KindOn[(int)k] ? "Shown. Click to hide these sources." : "Hidden. Click to show these sources.",
            };
            tip.Row(Fmt.Full(sum), "Total Damage", Icons.Get(Ico.Dps), Txt.Value);
            tip.Row(n.ToString(Inv), "Sources", null, Txt.Dim);
            if (k == Kind.Hazard)
            {
                tip.Note = "Exploders, biome hazards, Supply Pods, Exchange Pods, the Drop Pod and B0b-33.";
            }
            else if (k == Kind.Untracked)
            {
                tip.Note = "Hits the game gave no source for.";
            }
            else if (k == Kind.Dot)
            {
                tip.Note = "Burn, Corrode and other damage over time, credited to the weapon that applied it where known.";
            }
            return tip;
        }

        private static void FilterTabs(float right, float y)
        {
            // Player Only is lit only when not all are on, so in a run with nothing to hide only
            // All Sources lights up.
            bool all = AllOn(), player = !all && PlayerOnly();
            // right is the design-space right edge: Player Only is the right 88 units and All
            // Sources sits 4 units further left.
            Rect playerTab = R(right - 88f, y, 88f, 24f);
            Rect allTab = R(right - 88f - 4f - 88f, y, 88f, 24f);
            // Clicking All Sources always turns every kind on, even if it already is.
            if (HeaderTab(allTab, "All Sources", all))
            {
                SetFilter(false);
            }
            if (Hot(allTab))
            {
                ShowTip(FilterTip(0), allTab);
            }
            if (HeaderTab(playerTab, "Player Only", player))
            {
                // Clicking the lit Player Only tab passes false and switches back to all; clicking
                // it unlit applies Player Only.
                SetFilter(!player);
            }
            if (Hot(playerTab))
            {
                ShowTip(FilterTip(1), playerTab);
            }
        }

        private static float KindChips(float x, float y, float maxW)
        {
            // Only kinds present in the run get a chip, laid left to right until one would pass
            // maxW; chips after that are not drawn at all.
            float cx = x;
            for (int j = 0; j < FilterKinds.Length; j++)
            {
                Kind k = FilterKinds[j];
                if (!D.Present[(int)k])
                {
                    continue;
                }
                bool on = KindOn[(int)k];
                // The chip is as wide as its measured label, converted back to design units, plus
                // 22 units for the dot and padding.
                float w = Txt.Width(FilterNames[j], 1, Fs(11f)) / u + 22f;
                if (cx + w > x + maxW)
                {
                    break;
                }
                Rect r = R(cx, y, w, 22f);
                bool hot = Hot(r);
                Gfx.Fill(r, on ? (hot ? RowHot : C(0x12201f)) : (hot ? C(0x111c1f) : new Color(0f, 0f, 0f, 0f)));
                Gfx.Rim(r, on ? A(Gfx.Amber, hot ? 0.9f : 0.55f) : new Color(1f, 1f, 1f, hot ? 0.3f : 0.12f), 1f);
                Gfx.Fill(new Rect(r.x + 7f * u, r.y + 8f * u, 6f * u, 6f * u), on ? Gfx.Amber : new Color(1f, 1f, 1f, 0.15f));
                T(new Rect(r.x + 17f * u, r.y, r.width - 19f * u, r.height), FilterNames[j], 11f, on ? Txt.Main : Txt.Faint, TextAnchor.MiddleLeft, 1);
                if (hot)
                {
                    ShowTip(KindTip(j), r);
                }
                if (Clicked(r))
                {
                    ToggleKind(k);
                }
                cx += w + 5f;
            }
            // Returns the fixed row height, so the caller can stack content below.
            return 22f;
        }

        // -------------------------------------------------------------- the numbers

        private static double Cum(Sample s, int i)
        {
            // Cumulative damage of source i at sample s. A sample taken before a source existed
            // has a shorter array, and missing entries read as 0.
            return i < s.Cum.Length ? s.Cum[i] : 0.0;
        }

        /// <summary>
        /// Builds Data in passes: Threat and Depth range from samples, shown sources sorted by
        /// total, colours and type mixes, windowed DPS, text, Depth groups, then findings. Later
        /// passes rely on Order from the earlier ones, so the order of the passes matters.
        /// </summary>
        private static Data Build(Run run)
        {
            // Dur is kept at least 1 so the many divisions by it stay finite; MaxThreat at least
            // 15 gives every Depth card the same tick row.
            Data d = new Data
            {
                Run = run,
                N = run.Sources.Count,
                K = run.Samples.Count,
                Dur = Mathf.Max(1f, run.Duration),
                MaxThreat = Mathf.Max(15, run.MaxThreat),
            };

            List<Sample> S = run.Samples;
            // ThreatTop starts from the run's recorded maximum and rises with any sample above it,
            // so the bars never exceed their track.
            d.ThreatTop = Mathf.Max(1, run.MaxThreat);
            foreach (Sample s in S)
            {
                d.ThreatTop = Mathf.Max(d.ThreatTop, s.Threat);
                // Depth is zero based in samples, so Deepest is the number of Depths reached.
                d.Deepest = Mathf.Max(d.Deepest, s.Depth + 1);
            }

            d.T = new float[d.K];
            for (int k = 0; k < d.K; k++)
            {
                d.T[k] = S[k].T;
            }
            if (d.K > 0)
            {
                // Samples can run past the recorded Duration; the time axis then stretches to the
                // last sample.
                d.Dur = Mathf.Max(d.Dur, d.T[d.K - 1]);
            }
            // The spacing of the first two samples is taken for the whole run; with fewer than two
            // samples it defaults to 2 seconds.
            d.Interval = d.K > 1 ? Mathf.Max(0.5f, S[1].T - S[0].T) : 2f;
            // With a 2 second interval Window is 5 samples; with 3 seconds it is RoundToInt(3.33)
            // = 3, so the window only approximates 10 seconds.
            d.Window = Mathf.Max(1, Mathf.RoundToInt(10f / d.Interval)); // DPS over a fixed 10s

            List<int> order = new List<int>();
            for (int j = 0; j < d.N; j++)
            {
                SourceRec r = run.Sources[j];
                if (!Used(r))
                {
                    continue;
                }
                // Present is marked before the visibility test, so a hidden kind still gets a
                // filter chip to switch it back on.
                int kind = (int)r.Kind;
                if (kind >= 0 && kind < 6)
                {
                    d.Present[kind] = true;
                }
                if (!Shows(r))
                {
                    continue;
                }
                // Order and Total only take used sources that pass the filter; Dps, Col and Mix
                // are still built for every source below.
                order.Add(j);
                d.Total += r.Total;
            }
            // Largest total first. List.Sort is not stable, so sources with equal totals may come
            // out in either order.
            order.Sort((a, b) => run.Sources[b].Total.CompareTo(run.Sources[a].Total));
            d.Order = order.ToArray();

            d.Sib = new int[d.N];
            d.Col = new Color[d.N];
            d.Mix = new double[d.N][];
            // One counter per damage type plus slot 6 for sources with no type, used to rank
            // sources that share a colour.
            int[] seen = new int[7];
            for (int j = 0; j < d.N; j++)
            {
                SourceRec r = run.Sources[j];
                // Colour comes from Hud for every source, including hidden ones, so a source keeps
                // its colour when the filter changes.
                d.Col[j] = Hud.ChipColor(r);
                double[] mx = new double[6];
                double dmg = 0;
                for (int y = 0; y < 6; y++)
                {
                    dmg += r.Dmg[y];
                }
                // A source with 300 in slot 2 and 100 in slot 5 gets a mix of 0.75 and 0.25. With
                // no typed damage but a known Type it gets 1 there; with neither it stays all zero
                // and adds to no type.
                if (dmg > 0)
                {
                    for (int y = 0; y < 6; y++)
                    {
                        mx[y] = r.Dmg[y] / dmg;
                    }
                }
                else if (r.Type >= 0 && r.Type < 6)
                {
                    mx[r.Type] = 1;
                }
                d.Mix[j] = mx;
            }
            // Assigned after the sort, so bigger sources keep their colour and the
            // smaller one of each pair is the one that gets dashed.
            foreach (int j in d.Order)
            {
                SourceRec r = run.Sources[j];
                // Untyped sources share slot 6. The second largest shown source of a given type
                // gets Sib 1 and a dashed line; hidden sources keep 0.
                int key = r.Type >= 0 && r.Type < 6 ? r.Type : 6;
                d.Sib[j] = seen[key]++;
            }

            // DPS per source and type over a 10s window.
            d.Dps = new float[d.N][];
            // DpsAll and TypeDps accumulate only over shown sources, while Dps is stored for all
            // of them.
            d.DpsAll = new float[d.K];
            d.TypeDps = new float[6][];
            for (int y = 0; y < 6; y++)
            {
                d.TypeDps[y] = new float[d.K];
            }
            // Lookup table so the inner loop can test visibility without searching Order.
            bool[] onChart = new bool[d.N];
            foreach (int j in d.Order)
            {
                onChart[j] = true;
            }
            for (int j = 0; j < d.N; j++)
            {
                float[] v = new float[d.K];
                for (int k = 0; k < d.K; k++)
                {
                    // DPS at sample k is the cumulative rise since sample k - Window over the time
                    // between. With Window 5 at 2 second spacing, sample 20 compares with sample
                    // 15 over 10 seconds. Early samples reach back to sample 0. A gap under 0.1
                    // seconds gives 0, so sample 0 is always 0, and a drop is clamped to 0.
                    int p = Mathf.Max(0, k - d.Window);
                    float dt = S[k].T - S[p].T;
                    v[k] = dt > 0.1f ? (float)Math.Max(0.0, (Cum(S[k], j) - Cum(S[p], j)) / dt) : 0f;
                    // Only shown sources count, so the types add up to the same as the sources.
                    if (onChart[j])
                    {
                        d.DpsAll[k] += v[k];
                        for (int y = 0; y < 6; y++)
                        {
                            d.TypeDps[y][k] += (float)(v[k] * d.Mix[j][y]);
                        }
                    }
                }
                d.Dps[j] = v;
            }
            for (int k = 0; k < d.K; k++)
            {
                // Strictly greater only, so on ties the earliest sample keeps the peak.
                if (d.DpsAll[k] > d.Peak)
                {
                    d.Peak = d.DpsAll[k];
                    d.PeakK = k;
                }
            }
            if (d.K > 0)
            {
                // The last sample's cumulative values, summed over shown sources only.
                foreach (int j in d.Order)
                {
                    d.Tracked += Cum(S[d.K - 1], j);
                }
            }
            d.TotalText = new string[d.N];
            d.SubText = new string[d.N];
            for (int j = 0; j < d.N; j++)
            {
                SourceRec r = run.Sources[j];
                // Formatted once per rebuild; the share in SubText is against the shown total, so
                // it changes with the filter.
                d.TotalText[j] = Fmt.Short(r.Total);
                // A typed source is labelled by its damage type and an untyped one by its kind.
                // The crit rate is only added when the source has hits; with 10 crits in 40 hits
                // it passes 25 to Fmt.Pct.
                d.SubText[j] = (r.Type >= 0 ? Names.Damage[r.Type] : Hud.KindName(r.Kind))
                    + "  ·  Share: " + Fmt.Share(d.Total > 0.0 ? r.Total / d.Total : 0.0)
                    + (r.Hits > 0 ? "  ·  Crit: " + Fmt.Pct(r.Crits * 100.0 / r.Hits) : "")
                    + (r.Applied > 0 ? "  ·  Status: " + Fmt.Short(r.Applied) : "");
            }

            // Upgrade picks are left out of the event lanes.
            foreach (Ev e in run.Events)
            {
                // Evs keeps the run's event order minus upgrade picks, and every lane, cluster and
                // Depth card reads from it.
                if (e.Kind != "upgrade")
                {
                    d.Evs.Add(e);
                }
            }

            // Depths, restarted every new Depth.
            int start = 0;
            // k runs one past the last sample so the final group is closed. Samples 0 to 4 at
            // Depth 0 and 5 to 9 at Depth 1 give groups [0, 5) and [5, 10). With no samples the
            // loop never runs and Stages stays empty.
            for (int k = 1; k <= d.K; k++)
            {
                if (k < d.K && S[k].Depth == S[start].Depth)
                {
                    continue;
                }
                // prev is the last sample of the previous group; its time and cumulative values
                // are this Depth's starting line.
                Sample prev = start > 0 ? S[start - 1] : null;
                Sample last = S[k - 1];
                StageInfo sg = new StageInfo
                {
                    Depth = S[start].Depth,
                    T0 = prev != null ? prev.T : 0f,
                    T1 = last.T,
                    Src = new double[d.N],
                };
                // Strictly greater keeps the earliest sample at the top Threat as ReachT.
                for (int i = start; i < k; i++)
                {
                    if (S[i].Threat > sg.Threat)
                    {
                        sg.Threat = S[i].Threat;
                        sg.ReachT = S[i].T;
                    }
                }
                if (sg.Threat == 0)
                {
                    // A Depth with no Threat reports reaching 0 at its start, so the time into the
                    // Depth reads 0.
                    sg.ReachT = sg.T0;
                }
                foreach (int j in d.Order)
                {
                    // Damage in the Depth is each shown source's cumulative rise across the group,
                    // split by type through its Mix.
                    double x = Cum(last, j) - (prev != null ? Cum(prev, j) : 0.0);
                    sg.Src[j] = x;
                    sg.Dmg += x;
                    for (int y = 0; y < 6; y++)
                    {
                        sg.Type[y] += x * d.Mix[j][y];
                    }
                }
                // At least one second in the divisor, so a one-sample Depth with T1 equal to T0
                // does not divide by zero.
                sg.Dps = sg.Dmg / Mathf.Max(1f, sg.T1 - sg.T0);
                foreach (Ev e in d.Evs)
                {
                    // Picks weapons, artifacts and overclocks from T0 up to 0.05 seconds past T1,
                    // so pickups stamped at the Depth's last sample time are included.
                    if (e.T >= sg.T0 && e.T < sg.T1 + 0.05f && (e.Kind == "weapon" || e.Kind == "artifact" || e.Kind == "overclock"))
                    {
                        sg.Loot.Add(e);
                    }
                }
                d.Stages.Add(sg);
                start = k;
            }

            // The same numbers every card, pill and panel below is built from.
            double sum = 0.0;
            // The per-Depth sums telescope to each shown source's cumulative value at the last
            // sample, so this sum equals Tracked.
            foreach (StageInfo s in d.Stages)
            {
                sum += s.Dmg;
            }
            foreach (StageInfo s in d.Stages)
            {
                // Depth is zero based, so the first Depth is named Depth 1.
                s.Name = "Depth " + (s.Depth + 1);
                s.Time = Fmt.Time(s.T0) + " to " + Fmt.Time(s.T1);
                s.DpsText = Fmt.Short(s.Dps);
                // Each Depth's share is of all Depth damage, so the shares add up to about 100%.
                s.Share = Fmt.Share(sum > 0.0 ? s.Dmg / sum : 0.0);
            }

            // Findings read Stages and the formatted names, so they must come last.
            Findings(d, sum);
            return d;
        }

        private static string StatusLabel(int k)
        {
            // Thin pass-through so the tips here share Hud's status wording.
            return Hud.StatusLabel(k);
        }

        private static string StatusWord(int type)
        {
            // Only type slots 2, 3 and 5 have a tick word; every other type returns null and the
            // build finding leaves out the tick clause.
            switch (type)
            {
                case 2: return "Burn";
                case 3: return "Corrode";
                case 5: return "Shock";
                default: return null;
            }
        }

        private static void Findings(Data d, double stageSum)
        {
            // Adds findings in a fixed order: the best Depth, the leading damage type, peak DPS,
            // Threat, the top status applier, and crit luck only while fewer than five exist. The
            // panel shows at most five, so the list order is also their priority.
            Run run = d.Run;
            List<Sample> S = run.Samples;

            // The Depth that dealt the most damage, compared to the one before it.
            if (d.Stages.Count >= 2 && stageSum > 0.0)
            {
                // Picks the Depth with the most damage, the earliest on ties; at least two Depths
                // are needed so there is something to compare.
                int hot = 0;
                for (int i = 1; i < d.Stages.Count; i++)
                {
                    if (d.Stages[i].Dmg > d.Stages[hot].Dmg)
                    {
                        hot = i;
                    }
                }
                StageInfo s = d.Stages[hot];
                Finding f = new Finding
                {
                    Icon = Ico.Depth,
                    Tint = Gfx.Amber,
                    Lead = s.Name + " dealt " + Fmt.Share(s.Dmg / stageSum) + " of all damage,",
                    Rest = "at " + Fmt.Short(s.Dps) + " DPS.",
                    Title = s.Name + " carried the run",
                    Span = true,
                    A = s.T0,
                    B = s.T1,
                };
                f.Rows.Add(new string[] { Fmt.Full(s.Dmg), s.Name + " Damage" });
                f.Rows.Add(new string[] { Fmt.Full(stageSum - s.Dmg), "Other Depths Combined" });
                f.Rows.Add(new string[] { Fmt.Full(s.Dps), s.Name + " DPS" });
                // Compares with the Depth right before, so 1200 DPS after 400 reads 3.0x. It is
                // skipped for the first Depth or when the Depth before had no DPS.
                if (hot > 0 && d.Stages[hot - 1].Dps > 0.0)
                {
                    f.Rows.Add(new string[] { (s.Dps / d.Stages[hot - 1].Dps).ToString("0.0", Inv) + "x", "Compared to " + d.Stages[hot - 1].Name });
                }
                f.Note = "Highlighted on the graph.";
                d.Finds.Add(f);
            }

            // What the run's damage leaned on, judged by damage type so a build spread
            // over many weapons still reads as one.
            double[] byType = new double[6];
            // Splits each shown source's saved total across types by its mix, so a build spread
            // over several weapons still adds up under one type.
            double sumAll = 0.0;
            foreach (int i in d.Order)
            {
                SourceRec r = run.Sources[i];
                for (int y = 0; y < 6; y++)
                {
                    byType[y] += r.Total * d.Mix[i][y];
                }
                sumAll += r.Total;
            }
            // The first type wins ties, since only a strictly larger value replaces it.
            int top = 0;
            for (int y = 1; y < 6; y++)
            {
                if (byType[y] > byType[top])
                {
                    top = y;
                }
            }
            // A type only counts as a build with at least a quarter of shown damage; 300 of 1000
            // qualifies at 30%.
            if (sumAll > 0.0 && byType[top] / sumAll >= 0.25)
            {
                double dotTotal = 0.0;
                int who = -1;
                foreach (int i in d.Order)
                {
                    SourceRec r = run.Sources[i];
                    // dotTotal counts only damage-over-time sources of that same type. At half or
                    // more of the type's damage, the lead mentions ticks, provided the type has a
                    // tick word.
                    if (r.Kind == Kind.Dot && r.Type == top)
                    {
                        // Only damage-over-time sources whose own Type is the leading type are
                        // counted here.
                        dotTotal += r.Total;
                    }
                    // Order is largest first, so who becomes the biggest shown source that is
                    // mostly the leading type; hovering the finding lights it.
                    if (who < 0 && d.Mix[i][top] > 0.5)
                    {
                        who = i;
                    }
                }
                // 600 of tick damage out of 1000 of that type gives 0.6; at 0.5 or more, and with
                // a tick word, the lead ends in a comma and the rest mentions ticks.
                double dotShare = byType[top] > 0.0 ? dotTotal / byType[top] : 0.0;
                string word = StatusWord(top);
                Finding f = new Finding
                {
                    Icon = (Ico)top,
                    Tint = Names.DamageColor[top],
                    Title = Names.Damage[top] + " Build",
                    Focus = who,
                    Lead = Names.Damage[top] + " did " + Fmt.Share(byType[top] / sumAll) + " of all damage" + (dotShare >= 0.5 && word != null ? "," : "."),
                    Rest = dotShare >= 0.5 && word != null ? "over half of it as " + word + " ticks." : "",
                };
                int n = 0;
                foreach (int i in d.Order)
                {
                    SourceRec r = run.Sources[i];
                    // Lists up to three sources that are at least half the leading type, largest
                    // first since Order is sorted.
                    if (d.Mix[i][top] < 0.5 || n >= 3)
                    {
                        continue;
                    }
                    f.Rows.Add(new string[] { Fmt.Full(r.Total), r.Name });
                    n++;
                }
                if (word != null && dotTotal > 0.0)
                {
                    f.Note = word + " ticks did " + Fmt.Share(dotShare) + " of all " + Names.Damage[top] + " damage.";
                }
                d.Finds.Add(f);
            }

            // The peak DPS moment.
            if (d.Peak > 0f && d.K > 0)
            {
                // The span covers the window the peak was measured over: a peak at 300 seconds
                // with Window 5 and Interval 2 highlights 290 to 300 seconds.
                int k = d.PeakK;
                Finding f = new Finding
                {
                    Icon = Ico.Dps,
                    Tint = Txt.Value,
                    Lead = "DPS peaked at " + Fmt.Short(d.Peak) + " around " + Fmt.Time(d.T[k]) + ",",
                    Rest = "with Threat at " + S[k].Threat + ".",
                    Title = "Peak DPS",
                    Span = true,
                    A = Mathf.Max(0f, d.T[k] - d.Window * d.Interval),
                    B = d.T[k],
                };
                f.Rows.Add(new string[] { Fmt.Full(d.Peak), "DPS Over 10 Seconds" });
                f.Rows.Add(new string[] { S[k].Threat.ToString(), "Threat at the Time" });
                f.Note = "Measured over 10 seconds, so very short spikes read a bit lower.";
                d.Finds.Add(f);
            }

            // The Depth with the highest Threat, reached soonest.
            StageInfo steepest = null;
            // The highest Threat wins, and ties go to the Depth that reached it soonest after its
            // own start; Depths with no Threat are skipped.
            foreach (StageInfo s in d.Stages)
            {
                if (s.Threat <= 0)
                {
                    continue;
                }
                if (steepest == null || s.Threat > steepest.Threat || (s.Threat == steepest.Threat && s.ReachT - s.T0 < steepest.ReachT - steepest.T0))
                {
                    steepest = s;
                }
            }
            if (steepest != null)
            {
                // B is pushed at least a second past T0 so the highlight stays visible when Threat
                // peaked right at the start of the Depth.
                Finding f = new Finding
                {
                    Icon = Ico.Threat,
                    Tint = Threat,
                    Title = "Threat by Depth",
                    Span = true,
                    A = steepest.T0,
                    B = Mathf.Max(steepest.ReachT, steepest.T0 + 1f),
                    Lead = "Threat reached " + steepest.Threat + " in " + steepest.Name + ",",
                    Rest = Fmt.Time(steepest.ReachT - steepest.T0) + " after the Drop Pod landed.",
                };
                foreach (StageInfo s in d.Stages)
                {
                    f.Rows.Add(new string[] { ThreatReach(s), s.Name + " Max Threat" });
                }
                // The note says whether Threat reset or carried over between Depths, from
                // ThreatNote's comparison.
                f.Note = ThreatNote(d);
                d.Finds.Add(f);
            }

            // Who applied most of the run's most common status.
            int sk = 0;
            // Finds the status slot from 1 to 5 with the largest global amount. Strictly greater
            // keeps the earliest on ties, and sk stays 0 when every slot is zero, which skips the
            // finding.
            for (int i = 1; i < 6; i++)
            {
                if (run.StatusGlobal[i] > (sk > 0 ? run.StatusGlobal[sk] : 0.0))
                {
                    sk = i;
                }
            }
            if (sk > 0 && run.StatusGlobal[sk] > 0.0)
            {
                int who = -1;
                double named = 0.0;
                // named adds up what shown sources applied; who is the shown source that applied
                // the most, the first in Order on ties.
                foreach (int i in d.Order)
                {
                    SourceRec r = run.Sources[i];
                    named += r.Status[sk];
                    if (who < 0 || r.Status[sk] > run.Sources[who].Status[sk])
                    {
                        who = i;
                    }
                }
                double share = who >= 0 ? run.Sources[who].Status[sk] / run.StatusGlobal[sk] : 0.0;
                // The top applier must hold at least 15% of the global amount: 300 of 1000 gives a
                // finding, 100 of 1000 does not.
                if (who >= 0 && share >= 0.15)
                {
                    Finding f = new Finding
                    {
                        Icon = sk == 2 ? Ico.Crit : sk == 6 ? Ico.SuperCrit : (Ico)Math.Max(0, Names.StatusType[sk]),
                        Tint = Names.StatusColor[sk],
                        Focus = who,
                        Title = "Who Applied " + Names.Status[sk],
                        Lead = run.Sources[who].Name + " applied " + Fmt.Share(share) + " of all " + Names.Status[sk] + ".",
                        Rest = "",
                    };
                    List<int> rank = new List<int>(d.Order);
                    // A copy of Order re-sorted by amount applied, so the tip lists the top three
                    // appliers without disturbing Order.
                    rank.Sort((a, b) => run.Sources[b].Status[sk].CompareTo(run.Sources[a].Status[sk]));
                    for (int i = 0; i < Mathf.Min(3, rank.Count); i++)
                    {
                        if (run.Sources[rank[i]].Status[sk] > 0.0)
                        {
                            f.Rows.Add(new string[] { Fmt.Full(run.Sources[rank[i]].Status[sk]), run.Sources[rank[i]].Name });
                        }
                    }
                    // When shown sources account for under 98% of the global amount, the note
                    // explains where the rest went.
                    if (named < run.StatusGlobal[sk] * 0.98)
                    {
                        f.Note = "The rest of the " + Fmt.Short(run.StatusGlobal[sk]) + " spread to nearby enemies or has no known source.";
                    }
                    d.Finds.Add(f);
                }
            }

            // Only worth saying when there is room left.
            if (d.Finds.Count < 5 && run.Rolls > 0)
            {
                // ChanceSum is summed over rolls, so dividing by Rolls gives the mean chance: 120
                // crits in 1000 rolls with ChanceSum 100 reads 12% against 10%.
                Finding f = new Finding
                {
                    Icon = Ico.Crit,
                    Tint = Color.white,
                    Title = "Critical Hit Luck",
                    Lead = "Critical Hits landed on " + Fmt.Share((double)run.Crits / run.Rolls) + " of weapon hits,",
                    Rest = "against an average Critical Chance of " + Fmt.Share(run.ChanceSum / run.Rolls) + ".",
                };
                f.Rows.Add(new string[] { Fmt.Full(run.Rolls), "Weapon Hits Rolled" });
                d.Finds.Add(f);
            }
        }

        // Whether Threat reset or carried over between Depths, or why it cannot be told.
        private static string ThreatNote(Data d)
        {
            // A null Mission makes the note say that per-Depth Threat cannot be told apart in this
            // run.
            Run run = d.Run;
            if (run.Mission == null)
            {
                return "Runs saved before 0.5.3 only kept the highest Threat of the whole run, so later Depths repeat it.";
            }
            int dropped = 0, kept = 0;
            // For each Depth after the first, compares its first sampled Threat with the previous
            // Depth's highest; lower counts as a reset. With a previous maximum of 8, a first
            // reading of 1 counts as dropped and 8 as kept. Pairs whose earlier Depth had no
            // Threat are skipped.
            for (int i = 1; i < d.Stages.Count; i++)
            {
                StageInfo prev = d.Stages[i - 1];
                int next = FirstThreat(d, d.Stages[i]);
                if (prev.Threat <= 0)
                {
                    continue;
                }
                if (next < prev.Threat)
                {
                    dropped++;
                }
                else
                {
                    kept++;
                }
            }
            // An empty Mission gives no prefix, while a named one prefixes its display name.
            string mode = string.IsNullOrEmpty(run.Mission) ? "" : Names.Mission(run.Mission) + ": ";
            if (dropped > 0 && kept == 0)
            {
                return mode + "Threat reset at every new Depth.";
            }
            if (kept > 0 && dropped == 0)
            {
                return mode + "Threat carried over from Depth to Depth.";
            }
            if (dropped > 0)
            {
                return mode + "Threat reset at " + dropped + " of " + (dropped + kept) + " new Depths.";
            }
            // Reached when no pair could be compared, for example a single Depth or Threat only in
            // the last one.
            return mode + "Threat only rose in one Depth.";
        }

        // One line on a Stats card: a label and an optional value.
        private struct Line
        {
            /// <summary>
            /// A null Value draws the label alone, without a colon.
            /// </summary>
            public string Label, Value;
            public Line(string label, string value = null)
            {
                Label = label;
                Value = value;
            }
        }

        // One card on the Stats page, with its tooltip built up front.
        private sealed class Tile
        {
            public Ico Icon;
            public Color Tint;
            public string Label, Value;
            public TipData Tip;
            public readonly List<Line> Lines = new List<Line>(4);
        }

        /// <summary>
        /// Shared scratch list: a panel clears it, adds cards through Card, then calls Cards to lay
        /// them out, so each panel must finish before the next clears it.
        /// </summary>
        private static readonly List<Tile> tiles = new List<Tile>();

        private static Tile Card(Ico icon, Color tint, string label, string value, TipData tip)
        {
            // Adds the card to tiles as it is made, so cards are laid out in the order they are
            // created.
            Tile tile = new Tile { Icon = icon, Tint = tint, Label = label, Value = value, Tip = tip };
            tiles.Add(tile);
            return tile;
        }

        private static string When(float t)
        {
            // 125 seconds at Depth index 1 reads as the formatted time followed by ", Depth 2";
            // the Depth comes from the samples through DepthAt.
            return Fmt.Time(t) + ", Depth " + (DepthAt(t) + 1);
        }

        private static void StatsPage()
        {
            // Fills and lays out the Survival cards, then clears and fills the Highlights cards,
            // then draws damage taken by source and the health and wallet graphs. A run without
            // Stats shows a single notice instead.
            Run run = D.Run;
            RunStats p = run.Stats;
            if (p == null)
            {
                Panel(R(24f, 70f, 1552f, 110f), "Dive Stats", null);
                T(R(44f, 112f, 1500f, 50f), "This run was saved before 0.5.13, so it has no Dive Stats. Runs saved from now on will have them.", 15f, Txt.Dim);
                return;
            }
            // Shown as the Survival panel's header note when the save was continued, since the
            // counts then start from that point.
            string resumed = run.Resumed ? "Counted from where the save was continued" : null;
            // Each card expands in a tooltip.
            tiles.Clear();
            TipData takenTip = new TipData { Title = "Damage Taken", Sub = "Health lost to enemy and hazard hits.", Icon = Icons.Get(Ico.Hurt), IconTint = Hurt, Accent = Hurt };
            takenTip.Row(Fmt.Full(p.Taken), "Health Lost", Icons.Get(Ico.Hurt), Hurt);
            takenTip.Row(Fmt.Full(p.HitsTaken), "Hits Landed", Icons.Get(Ico.Hurt), Txt.Dim);
            // The average only appears with at least one hit, which keeps it from dividing by
            // zero.
            if (p.HitsTaken > 0)
            {
                takenTip.Row(Fmt.Full(p.Taken / p.HitsTaken), "Average per Hit", Icons.Get(Ico.Hurt), Txt.Dim);
            }
            takenTip.Note = "Each hit counts the health it took. A hit bigger than the health you had left only counts what you had.";
            Tile taken = Card(Ico.Hurt, Hurt, "Damage Taken", Fmt.Num(p.Taken), takenTip);
            if (p.HitsTaken > 0)
            {
                taken.Lines.Add(new Line("Hits Landed", Fmt.Num(p.HitsTaken)));
                taken.Lines.Add(new Line("Average per Hit", Fmt.Num(p.Taken / p.HitsTaken)));
            }
            else
            {
                taken.Lines.Add(new Line("No hits landed"));
            }

            TipData healedTip = new TipData { Title = "Healed", Sub = "Health gained back.", Icon = Icons.Get(Ico.Health), IconTint = Heal, Accent = Heal };
            healedTip.Row(Fmt.Full(p.Healed), "Total Healed", Icons.Get(Ico.Health), Heal);
            healedTip.Row(Fmt.Full(p.Regen), "Life Regen", Icons.Get(Ico.Regen), Heal);
            // Everything that is not regen is the total healed minus regen.
            healedTip.Row(Fmt.Full(p.Healed - p.Regen), "Everything Else", Icons.Get(Ico.Health), Txt.Dim);
            if (p.Overheal >= 1.0)
            {
                healedTip.Row(Fmt.Full(p.Overheal), "Wasted at Full Health", Icons.Get(Ico.Health), Txt.Faint);
            }
            healedTip.Note = "Only health you actually got back counts. Healing past full health is listed as wasted.";
            Tile heal = Card(Ico.Health, Heal, "Healed", Fmt.Num(p.Healed), healedTip);
            heal.Lines.Add(new Line("Life Regen", Fmt.Num(p.Regen)));
            heal.Lines.Add(new Line("Everything Else", Fmt.Num(p.Healed - p.Regen)));
            if (p.Overheal >= 1.0)
            {
                heal.Lines.Add(new Line("Wasted at Full Health", Fmt.Num(p.Overheal)));
            }

            // Incoming counts what landed plus what Armor and Dodge took off: 700 taken and 300
            // mitigated gives 30% of 1000.
            double incoming = p.Taken + p.Mitigated;
            TipData mitTip = new TipData { Title = "Mitigated", Sub = "Damage you never took.", Icon = Icons.Get(Ico.Armor), IconTint = Txt.Main };
            mitTip.Row(Fmt.Full(p.Armor), "Armor", Icons.Get(Ico.Armor), Txt.Main);
            mitTip.Row(Fmt.Full(p.DodgedDmg), "Dodge", Icons.Get(Ico.Dodge), Txt.Main);
            if (incoming > 0.0)
            {
                mitTip.Row(Fmt.Share(p.Mitigated / incoming), "Share of Incoming Damage", Icons.Get(Ico.Armor), Txt.Value);
            }
            mitTip.Note = "Armor counts what it took off each hit that landed. Dodge counts what each dodged hit would have done after Armor.";
            Tile mit = Card(Ico.Armor, Txt.Main, "Mitigated", Fmt.Num(p.Mitigated), mitTip);
            mit.Lines.Add(new Line("Armor", Fmt.Num(p.Armor)));
            mit.Lines.Add(new Line("Dodge", Fmt.Num(p.DodgedDmg)));
            if (incoming > 0.0)
            {
                mit.Lines.Add(new Line("Share of Incoming", Fmt.Share(p.Mitigated / incoming)));
            }

            // Every hit that came in, landed or dodged, so the dodge rate is out of all of them.
            long faced = p.Dodged + p.HitsTaken;
            TipData dodgeTip = new TipData { Title = "Dodges", Sub = "Hits that Dodge negated completely.", Icon = Icons.Get(Ico.Dodge), IconTint = Txt.Main };
            dodgeTip.Row(Fmt.Full(p.Dodged), "Hits Dodged", Icons.Get(Ico.Dodge), Txt.Main);
            dodgeTip.Row(Fmt.Full(p.DodgedDmg), "Damage Avoided", Icons.Get(Ico.Dodge), Txt.Value);
            if (faced > 0)
            {
                dodgeTip.Row(Fmt.Share((double)p.Dodged / faced), "Dodge Rate", Icons.Get(Ico.Dodge), Txt.Dim);
            }
            dodgeTip.Note = "Counted by the game's own dodge event. Dodge Rate is out of every hit that came in. Damage Avoided is what each dodged hit would have done after Armor.";
            Tile dodge = Card(Ico.Dodge, Txt.Main, "Dodges", Fmt.Num(p.Dodged), dodgeTip);
            if (faced > 0)
            {
                dodge.Lines.Add(new Line("Dodge Rate", Fmt.Share((double)p.Dodged / faced)));
            }
            dodge.Lines.Add(new Line("Damage Avoided", Fmt.Num(p.DodgedDmg)));

            TipData bigTip = new TipData { Title = "Biggest Hit Taken", Sub = "The most health lost to one hit.", Icon = Icons.Get(Ico.Hurt), IconTint = Hurt, Accent = Hurt };
            Tile big = Card(Ico.Hurt, Hurt, "Biggest Hit Taken", p.BigTaken > 0.0 ? Fmt.Num(p.BigTaken) : "None", bigTip);
            if (p.BigTaken > 0.0)
            {
                bigTip.Row(Fmt.Full(p.BigTaken), "Health Lost", Icons.Get(Ico.Hurt), Hurt);
                bigTip.Row(p.BigTakenBy, "From", Icons.Get(Ico.Hurt), Txt.Dim);
                bigTip.Row(When(p.BigTakenAt), "Time", Icons.Get(Ico.Depth), Gfx.Amber);
                big.Lines.Add(new Line("From", p.BigTakenBy));
                big.Lines.Add(new Line("Time", When(p.BigTakenAt)));
            }
            else
            {
                bigTip.Row("", "No hits landed", null, Txt.Dim);
                big.Lines.Add(new Line("No hits landed"));
            }

            // Time spent at low health, from the timeline's samples.
            float low = 0f, quarter = 0f;
            // Each sample's health is charged for the interval that ends at it: after a 2 second
            // gap, a reading of 40% adds 2 seconds under half only, and 20% adds 2 seconds to
            // both. A negative reading means no reading and is skipped.
            for (int k = 1; k < D.K; k++)
            {
                float health = run.Samples[k].Hp;
                float dt = D.T[k] - D.T[k - 1];
                if (health < 0f)
                {
                    continue;
                }
                if (health < 0.5f)
                {
                    low += dt;
                }
                if (health < 0.25f)
                {
                    quarter += dt;
                }
            }
            // Below a quarter health the card and tip switch to the hurt colour.
            bool low25 = p.LowHp < 0.25f;
            TipData hpTip = new TipData { Title = "Lowest Health", Sub = "The lowest your health got.", Icon = Icons.Get(Ico.Health), IconTint = low25 ? Hurt : Heal, Accent = low25 ? Hurt : Heal };
            Tile hp = Card(Ico.Health, low25 ? Hurt : Heal, "Lowest Health", Fmt.Share(p.LowHp), hpTip);
            // A lowest health of 1 or more means no damage was ever taken, so time and duration
            // rows are left out.
            if (p.LowHp < 1f)
            {
                hpTip.Row(Fmt.Share(p.LowHp), "Lowest Health", Icons.Get(Ico.Health), low25 ? Hurt : Heal);
                hpTip.Row(When(p.LowHpAt), "Time", Icons.Get(Ico.Depth), Gfx.Amber);
                hpTip.Row(Fmt.Time(low), "Time Under Half Health", Icons.Get(Ico.Clock), Txt.Dim);
                hpTip.Row(Fmt.Time(quarter), "Time Under a Quarter Health", Icons.Get(Ico.Clock), low25 ? Hurt : Txt.Dim);
                hp.Lines.Add(new Line("Time", When(p.LowHpAt)));
                hp.Lines.Add(new Line("Under Half Health", Fmt.Time(low)));
                hp.Lines.Add(new Line("Under a Quarter", Fmt.Time(quarter)));
            }
            else
            {
                hpTip.Row("", "Never took damage", null, Txt.Dim);
                hp.Lines.Add(new Line("Never took damage"));
            }
            hpTip.Note = "The Health graph below shows your health over the whole run.";

            // Lays out the six Survival cards just built, three to a row.
            Cards(Panel(R(24f, 70f, 1060f, 266f), "Survival", resumed));

            // ----- combat and milestones
            tiles.Clear();
            TipData hitTip = new TipData { Title = "Biggest Hit", Sub = "The biggest single damage number of the run.", Icon = Icons.Get(Ico.Crit), IconTint = Color.white };
            Tile hit = Card(Ico.Crit, Color.white, "Biggest Hit", Fmt.Num(p.BigHit), hitTip);
            // The source and time rows only appear when some hit was recorded; an empty source
            // name reads as unknown.
            if (p.BigHit > 0.0)
            {
                string src = string.IsNullOrEmpty(p.BigHitBy) ? "Unknown Source" : p.BigHitBy;
                hitTip.Row(Fmt.Full(p.BigHit), "Damage", Icons.Get(Ico.Crit), Txt.Value);
                hitTip.Row(src, "Source", Icons.Get(Ico.Dps), Txt.Dim);
                hitTip.Row(When(p.BigHitAt), "Time", Icons.Get(Ico.Depth), Gfx.Amber);
                hit.Lines.Add(new Line("Source", src));
                hit.Lines.Add(new Line("Time", When(p.BigHitAt)));
            }
            hitTip.Note = "Status ticks count too.";
            TipData overTip = new TipData { Title = "Overkill", Sub = "Damage past the health enemies had left.", Icon = Icons.Get(Ico.Crit), IconTint = Txt.Value };
            overTip.Row(Fmt.Full(p.Overkill), "Overkill Damage", Icons.Get(Ico.Crit), Txt.Value);
            // The share of total damage is only shown when the run dealt some, which keeps it from
            // dividing by zero.
            if (run.Total > 0.0)
            {
                overTip.Row(Fmt.Share(p.Overkill / run.Total), "Share of Total Damage", Icons.Get(Ico.Dps), Txt.Dim);
            }
            overTip.Note = "Every killing blow that dealt more than the enemy's remaining health adds the extra here, as the game counts it.";
            Tile over = Card(Ico.Crit, Txt.Value, "Overkill", Fmt.Num(p.Overkill), overTip);
            over.Lines.Add(new Line("Damage past the killing blow"));
            if (run.Total > 0.0)
            {
                over.Lines.Add(new Line("Share of Total Damage", Fmt.Share(p.Overkill / run.Total)));
            }

            // The card shows the last recorded fight, while the tip lists every fight with the
            // last one tinted.
            BossFight boss = p.Bosses.Count > 0 ? p.Bosses[p.Bosses.Count - 1] : null;
            TipData bossTip = new TipData { Title = "Final Boss", Sub = "Time from your first hit on the boss to its death.", Icon = Icons.Get(Ico.Boss), IconTint = KindColor("boss"), Accent = KindColor("boss") };
            foreach (BossFight b in p.Bosses)
            {
                // An End below 0 marks a fight with no kill.
                bossTip.Row(Fmt.Time(b.Length(D.Dur)) + (b.End < 0f ? ", not killed" : ""), "Depth " + (b.Depth + 1) + " Boss", Icons.Get(Ico.Boss), b == boss ? KindColor("boss") : Txt.Dim);
            }
            bossTip.Note = p.Bosses.Count == 0 ? "No boss spawned this dive." : "With more than one boss at once, the time runs until the last one dies.";
            Tile bosstile = Card(Ico.Boss, KindColor("boss"), "Final Boss", boss != null ? Fmt.Time(boss.Length(D.Dur)) : "None", bossTip);
            if (boss == null)
            {
                bosstile.Lines.Add(new Line("No boss this dive"));
            }
            else
            {
                bosstile.Lines.Add(new Line("First Hit", Fmt.Time(boss.Start)));
                bosstile.Lines.Add(boss.End >= 0f ? new Line("Killed", Fmt.Time(boss.End) + ", Depth " + (boss.Depth + 1)) : new Line("Not killed"));
            }

            TipData bugTip = new TipData { Title = "Lootbugs Killed", Icon = Icons.Get(Ico.Lootbug), IconTint = GoldTint, Accent = GoldTint };
            // The Lootbugs count includes golden ones, so the plain count is the difference.
            bugTip.Row(Fmt.Full(p.Lootbugs - p.Golden), "Lootbugs", Icons.Get(Ico.Lootbug), Txt.Main);
            bugTip.Row(Fmt.Full(p.Golden), "Golden Lootbugs", Icons.Get(Ico.Lootbug), GoldTint);
            bugTip.Note = "Keep an eye out for Lootbugs! They are squishy and filled with Gold and Nitra.";
            Tile bugs = Card(Ico.Lootbug, GoldTint, "Lootbugs Killed", Fmt.Num(p.Lootbugs), bugTip);
            bugs.Lines.Add(new Line("Lootbugs", Fmt.Num(p.Lootbugs - p.Golden)));
            bugs.Lines.Add(new Line("Golden Lootbugs", Fmt.Num(p.Golden)));

            // Exploder blast damage is the Exploders row under Environment on the Briefing page.
            double blast = 0.0;
            foreach (SourceRec s in run.Sources)
            {
                // Matches Hazard sources by the exact name Exploders, so only that row of the
                // Environment list counts as blast damage.
                if (s.Kind == Kind.Hazard && s.Name == "Exploders")
                {
                    blast += s.Total;
                }
            }
            TipData baitTip = new TipData { Title = "Exploders Baited", Sub = "Exploders set off without taking damage.", Icon = Icons.Get(Ico.Blast), IconTint = Names.DamageColor[2], Accent = Names.DamageColor[2] };
            baitTip.Row(Fmt.Full(p.Exploded), "Went Off", Icons.Get(Ico.Blast), Txt.Dim);
            baitTip.Row(Fmt.Full(p.Baited), "Baited", Icons.Get(Ico.Blast), Names.DamageColor[2]);
            // Clamped at 0, so a baited count above the number that went off never shows a
            // negative.
            baitTip.Row(Fmt.Full(Math.Max(0L, p.Exploded - p.Baited)), "Caught You in the Blast", Icons.Get(Ico.Hurt), Hurt);
            if (blast > 0.0)
            {
                baitTip.Row(Fmt.Full(blast), "Blast Damage to Other Enemies", Icons.Get(Ico.Dps), Txt.Value);
            }
            baitTip.Note = "Baited means it went off without hurting you. Exploders you killed before they went off do not count. Their blast damage to other enemies is the Exploders row on the Briefing page.";
            Tile bait = Card(Ico.Blast, Names.DamageColor[2], "Exploders Baited", Fmt.Num(p.Baited), baitTip);
            bait.Lines.Add(new Line("Went Off", Fmt.Num(p.Exploded)));
            bait.Lines.Add(new Line("Caught You in the Blast", Fmt.Num(Math.Max(0L, p.Exploded - p.Baited))));
            if (blast > 0.0)
            {
                bait.Lines.Add(new Line("Blast Damage to Enemies", Fmt.Short(blast)));
            }

            // Interest paid out when entering the Drop Pod.
            TipData intTip = new TipData { Title = "Interest Earned", Sub = "Paid when you enter the Drop Pod.", Icon = Icons.Get(Ico.Gold), IconTint = GoldTint, Accent = GoldTint };
            // Gold heads the card value and Nitra goes on a line, both from the same Stats fields
            // as the tip.
            intTip.Row(Fmt.Full(p.Gold), "Gold", Icons.Get(Ico.Gold), GoldTint);
            intTip.Row(Fmt.Full(p.Nitra), "Nitra", Icons.Get(Ico.Nitra), NitraTint);
            intTip.Note = "Only gear with an interest quirk pays this out.";
            Tile ints = Card(Ico.Gold, GoldTint, "Interest Earned", "Gold: " + Fmt.Num(p.Gold), intTip);
            ints.Lines.Add(new Line("Nitra", Fmt.Num(p.Nitra)));
            ints.Lines.Add(new Line("Paid at the Drop Pod"));

            // Lays out the Highlights cards built since the last clear.
            Cards(Panel(R(24f, 348f, 1060f, 264f), "Highlights", null));

            // The remaining panels draw straight from RunStats and D, not through tiles.
            TakenFrom(p);
            HealthGraph(p);
            WalletGraph();
        }

        // Lays tiles out left to right, top to bottom, three to a row.
        private static void Cards(Rect area)
        {
            // An empty list draws nothing, which also keeps rows from being 0 in the height
            // division below.
            int n = tiles.Count;
            if (n == 0)
            {
                return;
            }
            const int cols = 3;
            int rows = (n + cols - 1) / cols;
            float gap = 10f * u, pad = 8f * u;
            // Cards split the area after a 10 unit margin and 8 unit gaps: 6 tiles make 2 rows, 7
            // make 3, and every card in the panel gets the same size.
            float cardW = (area.width - gap * 2f - pad * (cols - 1)) / cols;
            float cardH = (area.height - gap * 2f - pad * (rows - 1)) / rows;
            for (int k = 0; k < n; k++)
            {
                Tile tile = tiles[k];
                int row = k / cols, col = k % cols;
                // Positions and sizes are rounded to whole pixels so rims stay sharp.
                Rect r = new Rect(Mathf.Round(area.x + gap + col * (cardW + pad)), Mathf.Round(area.y + gap + row * (cardH + pad)), Mathf.Round(cardW), Mathf.Round(cardH));
                bool hot = Hot(r);
                Gfx.Fill(r, hot ? C(0x15222a) : RowBg);
                Gfx.Rim(r, hot ? A(Gfx.Amber, 0.7f) : new Color(1f, 1f, 1f, 0.05f), 1f);

                float x = r.x + 12f * u;
                float w = r.width - 24f * u;
                float top = r.y + 10f * u;
                Icons.Draw(new Rect(x, top + 1f * u, 16f * u, 16f * u), Icons.Get(tile.Icon), tile.Tint);
                T(new Rect(x + 22f * u, top, w - 22f * u, 18f * u), tile.Label, 13f, Gfx.Amber);

                // Left: the number, shrunk to fit its half. Right: the card's lines, each value
                // right aligned, shrunk down to 10 when a line does not fit.
                float capY = r.y + (r.height + 28f * u) / 2f;
                float leftW = w * 0.46f;
                float fs = 28f;
                float vw = Txt.Width(tile.Value, 1, Fs(fs));
                if (vw > leftW)
                {
                    // The big number shrinks to fit its half: a value 200 pixels wide in a 150
                    // pixel half drops from 28 to 21.
                    fs *= leftW / vw;
                }
                T(new Rect(x, capY - 22f * u, leftW + 4f, 44f * u), tile.Value, fs, Color.white, TextAnchor.MiddleLeft, 1);

                float rx = w - leftW - 8f * u;
                float lineH = 17f * u;
                // The lines are centred vertically on the same baseline as the big number.
                float ry = capY - tile.Lines.Count * lineH / 2f;
                float sx = x + w;
                foreach (Line line in tile.Lines)
                {
                    bool bare = string.IsNullOrEmpty(line.Value);
                    string name = bare ? line.Label : line.Label + ": ";
                    float fsL = 13f;
                    float wName = Txt.Width(name, 0, Fs(fsL));
                    float wVal = bare ? 0f : Txt.Width(line.Value, 0, Fs(fsL));
                    // A line too wide for its space shrinks down to a floor of 10: with room for
                    // 100 pixels and text 130 wide, 13 becomes 10.
                    if (wName + wVal > rx)
                    {
                        fsL = Mathf.Max(10f, fsL * rx / (wName + wVal));
                        wName = Txt.Width(name, 0, Fs(fsL));
                        wVal = bare ? 0f : Txt.Width(line.Value, 0, Fs(fsL));
                    }
                    if (!bare)
                    {
                        T(new Rect(sx - wVal - 2f, ry, wVal + 2f, lineH), line.Value, fsL, Txt.Value, TextAnchor.MiddleRight);
                    }
                    // The name is right aligned to end where the value starts, so the pair hugs
                    // the card's right edge.
                    T(new Rect(sx - wVal - wName - 2f, ry, wName + 2f, lineH), name, fsL, Txt.Dim, TextAnchor.MiddleRight);
                    ry += lineH;
                }

                if (hot && tile.Tip != null)
                {
                    ShowTip(tile.Tip, r);
                }
            }
        }

        private static void TakenFrom(RunStats p)
        {
            // Ranks where damage taken came from, largest first, with bars scaled to the biggest
            // entry.
            Panel(R(1100f, 70f, 476f, 542f), "Damage Taken From", null);
            if (p.Taken <= 0.0)
            {
                T(R(1120f, 112f, 440f, 30f), "No hits landed this run.", 14f, Txt.Dim);
                return;
            }
            List<KeyValuePair<string, double>> rows = new List<KeyValuePair<string, double>>(p.TakenBy);
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            // The bar scale is never below 1, so rows keep a finite width even when the largest
            // entry is tiny.
            double max = rows.Count > 0 ? Math.Max(1.0, rows[0].Value) : 1.0;
            float yy = 110f;
            // At most 12 rows; a count of the rest is printed below.
            for (int i = 0; i < rows.Count && i < 12; i++)
            {
                KeyValuePair<string, double> row = rows[i];
                Rect r = R(1108f, yy, 460f, 36f);
                bool hot = Hot(r);
                Gfx.Fill(r, hot ? RowHot : RowBg);
                Gfx.Fill(new Rect(r.x, r.y, r.width * (float)(row.Value / max), r.height), A(Hurt, hot ? 0.3f : 0.16f));
                T(new Rect(r.x + 12f * u, r.y, r.width - 150f * u, r.height), row.Key, 14f, Txt.Main, TextAnchor.MiddleLeft, 1);
                T(new Rect(r.xMax - 142f * u, r.y, 80f * u, r.height), Fmt.Num(row.Value), 14f, Txt.Value, TextAnchor.MiddleRight);
                // The share is of all health lost, not of the largest row.
                T(new Rect(r.xMax - 56f * u, r.y, 48f * u, r.height), Fmt.Share(row.Value / p.Taken), 13f, Txt.Dim, TextAnchor.MiddleRight);
                if (hot)
                {
                    TipData tip = new TipData { Title = row.Key, Icon = Icons.Get(Ico.Hurt), IconTint = Hurt, Accent = Hurt };
                    tip.Row(Fmt.Full(row.Value), "Health Lost", Icons.Get(Ico.Hurt), Hurt);
                    tip.Row(Fmt.Share(row.Value / p.Taken), "Share of Damage Taken", Icons.Get(Ico.Hurt), Txt.Dim);
                    ShowTip(tip, r);
                }
                yy += 39f;
            }
            if (rows.Count > 12)
            {
                T(R(1108f, yy + 2f, 460f, 16f), "Not Shown: " + (rows.Count - 12), 11f, Txt.Faint, TextAnchor.MiddleRight);
            }
        }

        private static readonly Color Hurt = C(0xff5a4e);
        private static readonly Color Heal = C(0x5be38a);
        private static readonly Color GoldTint = C(0xffc83d);
        private static readonly Color NitraTint = C(0xff4a3d);

        // -------------------------------------------------------------- health graph
        private static void HealthGraph(RunStats p)
        {
            // Plots health over the whole run: shaded Depths, quarter gridlines, a dashed 25%
            // line, the health curve and a dot at the lowest point. It needs two or more readings.
            Run run = D.Run;
            Panel(R(24f, 624f, 1000f, 262f), "Health", "Hover the graph for the exact value");
            Rect plot = R(92f, 668f, 912f, 168f);

            int have = 0;
            for (int k = 0; k < D.K; k++)
            {
                if (run.Samples[k].Hp >= 0f)
                {
                    have++;
                }
            }
            if (have < 2)
            {
                // Runs saved before 0.5.13 never recorded health at all.
                T(R(44f, 670f, 1000f, 30f), "No health readings in this run.", 14f, Txt.Dim);
                return;
            }

            // Maps time over the whole run and ignores the zoom window, so wheel zoom elsewhere
            // does not affect this page.
            Func<float, float> x = tt => plot.x + plot.width * tt / D.Dur;
            for (int i = 0; i < D.Stages.Count; i++)
            {
                StageInfo sg = D.Stages[i];
                float x0 = x(sg.T0), x1 = x(sg.T1);
                if (i % 2 == 1)
                {
                    Gfx.Fill(new Rect(x0, plot.y, x1 - x0, plot.height), new Color(1f, 1f, 1f, 0.028f));
                }
                if (i > 0)
                {
                    Gfx.Fill(new Rect(x0, plot.y, 1f, plot.height), A(Gfx.Amber, 0.28f));
                }
                T(new Rect(x0 + 6f * u, plot.y + 2f * u, 120f * u, 16f * u), sg.Name, 11f, A(Gfx.Amber, 0.8f), TextAnchor.MiddleLeft, 1);
            }

            for (int g = 0; g <= 4; g++)
            {
                float y = Mathf.Round(plot.yMax - plot.height * g / 4f);
                // The baseline is brighter and the 25% line is left out, since the dashed line
                // below takes its place.
                Gfx.Fill(new Rect(plot.x, y, plot.width, 1f), new Color(1f, 1f, 1f, g == 0 ? 0.18f : (g == 1 ? 0f : 0.06f)));
                T(new Rect(plot.x - 60f * u, y - 9f * u, 50f * u, 18f * u), (g * 25) + "%", 12f, Txt.Faint, TextAnchor.MiddleRight);
            }
            float quarter = Mathf.Round(plot.yMax - plot.height * 0.25f);
            for (float dx = plot.x; dx < plot.xMax; dx += 9f * u)
            {
                Gfx.Fill(new Rect(dx, quarter, Mathf.Min(5f * u, plot.xMax - dx), 1f), A(Hurt, 0.5f));
            }

            int i0 = 0, i1 = D.K - 1;
            // Keeps about one point per two pixels: 1800 samples on a 912 pixel plot divided by
            // 456 rounds up to every 4th sample.
            int step = Mathf.Max(1, Mathf.CeilToInt(D.K / Mathf.Max(8f, plot.width / 2f)));
            int c = 0;
            for (int k = i0; k <= i1 && c < bufA.Length; k += step)
            {
                float v = run.Samples[k].Hp;
                // Missing readings are skipped, so the curve joins the readings on either side.
                if (v < 0f)
                {
                    continue;
                }
                bufA[c++] = new Vector2(x(D.T[k]), plot.yMax - plot.height * v);
            }
            if (c > 1)
            {
                Gfx.Area(bufA, c, plot.yMax, A(Heal, 0.14f));
                Gfx.Lines(bufA, c, Heal, 2f * u);
            }
            if (p.LowHp < 1f)
            {
                Vector2 mark = new Vector2(x(p.LowHpAt), plot.yMax - plot.height * p.LowHp);
                Gfx.Disc(mark, 5f * u, PanelBg);
                Gfx.Disc(mark, 3.5f * u, Hurt);
            }

            AxisTicksFull(R(92f, 842f, 912f, 16f), x);
            if (Hot(plot))
            {
                // The hover snaps to the nearest sample by time, so the marker and tip sit on a
                // real reading.
                int kn = NearestK(Mathf.Clamp((mouse.x - plot.x) / plot.width * D.Dur, 0f, D.Dur));
                float hp = run.Samples[kn].Hp;
                Gfx.Fill(new Rect(x(D.T[kn]), plot.y, 1f, plot.height), new Color(1f, 1f, 1f, 0.35f));
                TipData tip = new TipData { Title = Fmt.Time(D.T[kn]), Sub = "Depth " + (run.Samples[kn].Depth + 1), Icon = Icons.Get(Ico.Health), IconTint = Heal };
                if (hp >= 0f)
                {
                    tip.Row(Fmt.Share(hp), "Health", Icons.Get(Ico.Health), hp < 0.25f ? Hurt : Heal);
                }
                else
                {
                    tip.Row("", "No reading here", null, Txt.Dim);
                }
                ShowTip(tip, new Rect(mouse.x, plot.y + 20f * u, 1f, 1f));
            }
        }

        // ------------------------------------------- gold and nitra
        private static void WalletGraph()
        {
            // Net gold and nitra changes are counted first, then two charts share one time axis
            // with the Depth shading running across both.
            Run run = D.Run;
            Panel(R(1036f, 624f, 540f, 262f), "Gold and Nitra", "Hover the graph for the exact value");

            int have = 0;
            int top = 0, topN = 0;
            double gIn = 0.0, gOut = 0.0, nIn = 0.0, nOut = 0.0;
            Sample last = null;
            for (int k = 0; k < D.K; k++)
            {
                Sample s = run.Samples[k];
                // A negative Gold means no reading at that sample, and the sample is skipped.
                if (s.Gold < 0)
                {
                    continue;
                }
                have++;
                top = Mathf.Max(top, s.Gold);
                topN = Mathf.Max(topN, s.Nitra);
                // Between two timer driven readings, so one pickup and one spend in between cancel
                // out. These are the net change, and say so.
                if (last != null)
                {
                    // Rises count as collected and drops as spent: gold 100, then 80, then 130
                    // adds 20 spent and 50 collected.
                    int dg = s.Gold - last.Gold, dn = s.Nitra - last.Nitra;
                    if (dg > 0) { gIn += dg; } else { gOut -= dg; }
                    if (dn > 0) { nIn += dn; } else { nOut -= dn; }
                }
                last = s;
            }
            if (have < 2)
            {
                T(R(1056f, 668f, 500f, 20f), "No Gold or Nitra readings in this run.", 14f, Txt.Dim);
                T(R(1056f, 690f, 500f, 20f), "Runs saved before 0.5.14 do not have them.", 13f, Txt.Faint);
                return;
            }

            // Two charts sharing one time axis, so a value at a moment reads straight down a line.
            Rect gp = R(1100f, 668f, 460f, 66f);
            // The Nitra chart sits under the Gold chart and shares its x mapping, so a moment
            // lines up vertically in both.
            Rect np = R(1100f, 762f, 460f, 66f);
            Func<float, float> x = tt => gp.x + gp.width * tt / D.Dur;
            for (int i = 0; i < D.Stages.Count; i++)
            {
                StageInfo sg = D.Stages[i];
                float x0 = x(sg.T0), x1 = x(sg.T1);
                if (i % 2 == 1)
                {
                    Gfx.Fill(new Rect(x0, gp.y, x1 - x0, np.yMax - gp.y), new Color(1f, 1f, 1f, 0.028f));
                }
                if (i > 0)
                {
                    Gfx.Fill(new Rect(x0, gp.y, 1f, np.yMax - gp.y), A(Gfx.Amber, 0.28f));
                }
            }

            // Each chart rounds its maximum up separately, so the two vertical scales differ.
            double gTop = Nice(Math.Max(1, top));
            double nTop = Nice(Math.Max(1, topN));
            MiniGraph(gp, true, gTop, GoldTint, "Gold", x);
            MiniGraph(np, false, nTop, NitraTint, "Nitra", x);
            AxisTicksFull(R(1100f, 842f, 460f, 16f), x);

            Rect all = new Rect(gp.x, gp.y, gp.width, np.yMax - gp.y);
            if (Hot(all))
            {
                // Hovering either chart or the space between them snaps to the nearest sample.
                int kn = NearestK(Mathf.Clamp((mouse.x - gp.x) / gp.width * D.Dur, 0f, D.Dur));
                Sample at = run.Samples[kn];
                Gfx.Fill(new Rect(x(D.T[kn]), all.y, 1f, all.height), new Color(1f, 1f, 1f, 0.35f));
                TipData tip = new TipData { Title = Fmt.Time(D.T[kn]), Sub = "Depth " + (at.Depth + 1), Icon = Icons.Get(Ico.Gold), IconTint = GoldTint, Accent = GoldTint };
                if (at.Gold >= 0)
                {
                    tip.Row(Fmt.Full(at.Gold), "Gold", Icons.Get(Ico.Gold), GoldTint);
                    tip.Row(Fmt.Full(at.Nitra), "Nitra", Icons.Get(Ico.Nitra), NitraTint);
                }
                else
                {
                    tip.Row("", "No reading here", null, Txt.Dim);
                }
                tip.Row(Fmt.Full(gIn), "Gold Collected in the Run", Icons.Get(Ico.Gold), Txt.Dim);
                tip.Row(Fmt.Full(gOut), "Gold Spent in the Run", Icons.Get(Ico.Gold), Txt.Dim);
                tip.Row(Fmt.Full(nIn), "Nitra Collected in the Run", Icons.Get(Ico.Nitra), Txt.Dim);
                tip.Row(Fmt.Full(nOut), "Nitra Spent in the Run", Icons.Get(Ico.Nitra), Txt.Dim);
                tip.Note = "Read every " + Settings.SampleSeconds.Value + " seconds with the rest of the timeline, so a pickup and a spend in between can cancel out.";
                ShowTip(tip, new Rect(mouse.x, gp.y + 20f * u, 1f, 1f));
            }
        }

        private static void MiniGraph(Rect plot, bool gold, double top, Color col, string name, Func<float, float> x)
        {
            // Draws one small area chart with a 0 and a maximum label and a named icon in the
            // corner; gold selects which sample field is plotted.
            Run run = D.Run;
            Gfx.Fill(new Rect(plot.x, plot.yMax, plot.width, 1f), new Color(1f, 1f, 1f, 0.18f));
            Gfx.Fill(new Rect(plot.x, plot.y, plot.width, 1f), new Color(1f, 1f, 1f, 0.06f));
            T(new Rect(plot.x - 62f * u, plot.y - 9f * u, 54f * u, 18f * u), Fmt.Short(top), 12f, Txt.Faint, TextAnchor.MiddleRight);
            T(new Rect(plot.x - 62f * u, plot.yMax - 9f * u, 54f * u, 18f * u), "0", 12f, Txt.Faint, TextAnchor.MiddleRight);

            int c = 0;
            int step = Mathf.Max(1, Mathf.CeilToInt(D.K / Mathf.Max(8f, plot.width / 2f)));
            for (int k = 0; k < D.K && c < bufA.Length; k += step)
            {
                Sample s = run.Samples[k];
                int v = gold ? s.Gold : s.Nitra;
                if (v < 0)
                {
                    continue;
                }
                // Values are scaled against the rounded maximum, so the highest reading stays
                // inside the plot.
                bufA[c++] = new Vector2(x(D.T[k]), plot.yMax - plot.height * (float)(v / top));
            }
            if (c > 1)
            {
                Gfx.Area(bufA, c, plot.yMax, A(col, 0.14f));
                Gfx.Lines(bufA, c, col, 2f * u);
            }
            Icons.Draw(new Rect(plot.x + 6f * u, plot.y + 4f * u, 13f * u, 13f * u), gold ? Ico.Gold : Ico.Nitra, col);
            T(new Rect(plot.x + 23f * u, plot.y + 2f * u, 120f * u, 16f * u), name, 12f, col, TextAnchor.MiddleLeft, 1);
        }

        private static void AxisTicksFull(Rect axis, Func<float, float> x)
        {
            // Picks the smallest step giving at most 8 intervals over the run. For 1000 seconds,
            // 120 gives 8.3 and 300 gives 3.3, so ticks fall at 0, 300, 600 and 900.
            float[] steps = { 15f, 30f, 60f, 120f, 300f, 600f, 900f, 1800f };
            float each = steps[steps.Length - 1];
            foreach (float s in steps)
            {
                if (D.Dur / s <= 8f)
                {
                    each = s;
                    break;
                }
            }
            for (float t = 0f; t <= D.Dur; t += each)
            {
                T(new Rect(x(t) - 30f * u, axis.y, 60f * u, axis.height), Fmt.Time(t), 12f, Txt.Faint, TextAnchor.MiddleCenter);
            }
        }

        // -------------------------------------------------------------- depths
        private static void Depths()
        {
            // One card per Depth: damage mix, DPS, share, Threat ticks and pickups. Hovering a
            // card highlights its span, and clicking zooms to it.
            Panel(R(496f, 642f, 1080f, 244f), "Depths", "Damage mix, Threat and pickups for each Depth. Click one to zoom to it.");
            int n = D.Stages.Count;
            if (n == 0)
            {
                return;
            }
            float gap = 8f;
            // Cards share 1058 units minus 8 unit gaps: 4 Depths get (1058 - 24) / 4 = 258.5 each.
            float w = (1058f - gap * (n - 1)) / n;
            for (int k = 0; k < n; k++)
            {
                StageInfo sg = D.Stages[k];
                Rect r = R(507f + k * (w + gap), 682f, w, 194f);
                bool hot = Hot(r);
                Gfx.Fill(r, hot ? C(0x15222a) : RowBg);
                Gfx.Rim(r, hot ? A(Gfx.Amber, 0.7f) : new Color(1f, 1f, 1f, 0.05f), 1f);

                float x = r.x + 10f * u;
                float wCard = r.width - 20f * u;
                float row = r.y + 10f * u;
                Icons.Draw(new Rect(x, row + 2f * u, 13f * u, 13f * u), Ico.Depth, Gfx.Amber);
                T(new Rect(x + 18f * u, row, wCard * 0.5f, 18f * u), sg.Name, 13f, Gfx.Amber, TextAnchor.MiddleLeft, 1);
                // The time range and the share only appear on cards wide enough to hold them.
                if (w > 150f)
                {
                    T(new Rect(x + wCard * 0.4f, row, wCard * 0.6f, 18f * u), sg.Time, 11f, Txt.Faint, TextAnchor.MiddleRight);
                }
                row += 24f * u;
                float lw = Txt.Width("DPS:", 0, Fs(12f));
                float vw = Txt.Width(sg.DpsText, 1, Fs(26f));
                T(new Rect(x, row + 6f * u, lw + 4f, 24f * u), "DPS:", 12f, Txt.Dim, TextAnchor.MiddleLeft);
                T(new Rect(x + lw + 5f * u, row, vw + 4f, 32f * u), sg.DpsText, 26f, Color.white, TextAnchor.MiddleLeft, 1);
                if (w > 170f)
                {
                    T(new Rect(x + wCard * 0.45f, row + 6f * u, wCard * 0.55f, 24f * u), "Share: " + sg.Share, 12f, Txt.Value, TextAnchor.MiddleRight);
                }
                row += 38f * u;

                // damage composition ...
                double typeSum = 0.0;
                // Composition uses the Depth's type split, so it follows the filter like the other
                // numbers.
                for (int y = 0; y < 6; y++)
                {
                    typeSum += sg.Type[y];
                }
                if (typeSum > 0.0)
                {
                    float cx = x;
                    // A fixed type order keeps the bars comparable from card to card; slivers
                    // under 2 pixels are dropped, so a bar can fall short of the full width.
                    foreach (int y in new int[] { 2, 0, 5, 3, 4, 1 })
                    {
                        float m = (float)(wCard * sg.Type[y] / typeSum);
                        if (m < 2f)
                        {
                            continue;
                        }
                        Gfx.Fill(new Rect(cx, row, m - 2f, 8f * u), Names.DamageColor[y]);
                        cx += m;
                    }
                }
                row += 18f * u;

                // ... and Threat as ticks, one per level.
                Icons.Draw(new Rect(x, row - 1f * u, 11f * u, 11f * u), Ico.Threat, Threat);
                // Ticks are at most 6 units wide and shrink so MaxThreat of them fit; at u = 1, 15
                // ticks in a card about 238 wide give 12.8, so 6 is used.
                float seg = Mathf.Min(6f * u, (wCard - 16f * u) / D.MaxThreat - 2f * u);
                for (int m = 0; m < D.MaxThreat; m++)
                {
                    Gfx.Fill(new Rect(x + 15f * u + m * (seg + 2f * u), row, seg, 9f * u), m < sg.Threat ? Threat : new Color(1f, 1f, 1f, 0.09f));
                }
                row += 20f * u;

                // weapons, artifacts and overclocks gained in the Depth.
                float lx = x;
                // Pickup icons wrap to a new row at the card's right edge and stop once a row
                // would leave the bottom.
                int over = -1;
                for (int m = 0; m < sg.Loot.Count; m++)
                {
                    Ev e = sg.Loot[m];
                    Rect lr = new Rect(lx, row, 24f * u, 24f * u);
                    if (lr.xMax > r.xMax - 6f * u)
                    {
                        lx = x;
                        row += 28f * u;
                        lr = new Rect(lx, row, 24f * u, 24f * u);
                    }
                    if (lr.yMax > r.yMax - 4f * u)
                    {
                        break;
                    }
                    bool lhot = Hot(lr);
                    IconBox(lr, Icons.Get(KindIcon(e.Kind)), KindColor(e.Kind), lhot, KindColor(e.Kind));
                    if (lhot)
                    {
                        over = m;
                    }
                    lx += 28f * u;
                }

                // One tip per card: a hovered pickup wins over the Depth itself.
                if (over >= 0)
                {
                    // A hovered pickup takes the card's tip instead of the Depth summary.
                    Ev e = sg.Loot[over];
                    TipData tip = new TipData { Title = EvLabel(e), Sub = (e.Kind == "overclock" ? "Overclock" : EvKind(e)) + " at " + Fmt.Time(e.T), Icon = Icons.Get(KindIcon(e.Kind)), IconTint = KindColor(e.Kind), Accent = KindColor(e.Kind) };
                    if (e.Kind == "overclock")
                    {
                        tip.Row(EvDetail(e), "Overclock", Icons.Get(Ico.Overclock), KindColor("overclock"));
                    }
                    ShowTip(tip, r);
                }
                else if (hot)
                {
                    ShowTip(StageTip(sg), r);
                }

                // Hovering a card shades its Depth on the graph from the next paint; clicking
                // zooms the shared window to it.
                if (hot)
                {
                    spanNext = true;
                    spanNextA = sg.T0;
                    spanNextB = sg.T1;
                    if (Clicked(r))
                    {
                        ZoomTo(sg);
                    }
                }
            }
        }

        // ------------------------------------------------------ timeline page
        private static void Lanes()
        {
            // Draws the timeline page: header toggles, Depth bands, three event lanes, a Threat
            // strip, a scrollable lane per shown source, a type legend and a stacked DPS ribbon,
            // all mapped through the shared zoom window v0 to v1.
            Run run = D.Run;
            Panel(R(24f, 66f, 1552f, 820f), "Timeline: One Lane per Source", null);
            if (D.K < 2)
            {
                T(R(44f, 110f, 1000f, 30f), "No timeline was saved for this run.", 15f, Txt.Dim);
                return;
            }

            List<Sample> S = run.Samples;
            FilterTabs(1150f, 70f);
            T(R(1170f, 70f, 40f, 24f), "Show", 11f, Gfx.Ink, TextAnchor.MiddleRight, 1);
            if (HeaderTab(R(1214f, 70f, 48f, 24f), "DPS", laneMetric == 0))
            {
                laneMetric = 0;
            }
            if (HeaderTab(R(1266f, 70f, 56f, 24f), "Share", laneMetric == 1))
            {
                laneMetric = 1;
            }
            T(R(1330f, 70f, 46f, 24f), "Scale", 11f, Gfx.Ink, TextAnchor.MiddleRight, 1);
            if (HeaderTab(R(1380f, 70f, 66f, 24f), "Shared", laneScale == 0))
            {
                laneScale = 0;
            }
            if (HeaderTab(R(1450f, 70f, 56f, 24f), "Own", laneScale == 1))
            {
                laneScale = 1;
            }

            // The span never drops below 0.01 seconds, so the x mapping cannot divide by zero.
            float span = Mathf.Max(0.01f, v1 - v0);
            Rect lanes = R(LX, 110f, LW, 714f);
            Func<float, float> x = t => lanes.x + lanes.width * (t - v0) / span;
            // One sample of margin on each side so lines run to the edges of the view.
            int i0 = Mathf.Max(0, NearestK(v0) - 1);
            int i1 = Mathf.Min(D.K - 1, NearestK(v1) + 1);

            Rect plot = R(LX, 164f, LW, 660f);
            // The wheel zooms over the tracks and scrolls over the names, as the two areas do not
            // overlap.
            if (wh != 0f && plot.Contains(mouse))
            {
                Zoom(lanes);
            }

            // the sample under the cursor, or -1
            int hover = plot.Contains(mouse) && D.K > 0 ? NearestK(v0 + span * (mouse.x - lanes.x) / lanes.width) : -1;
            // The scale caption follows both toggles, so it always describes the lanes as drawn.
            T(R(36f, 110f, 300f, 22f), laneScale == 0
                ? (laneMetric == 1 ? "Each lane shows its share of all DPS, 0 to 100%" : "Every lane uses the same scale")
                : "Each lane is scaled to its own peak", 12f, Txt.Faint, TextAnchor.MiddleLeft);

            // Depth headers are clipped to the visible window and skipped when fully off screen.
            for (int p = 0; p < D.Stages.Count; p++)
            {
                StageInfo sg = D.Stages[p];
                float xa = Mathf.Max(lanes.x, x(sg.T0));
                float xb = Mathf.Min(lanes.xMax, x(sg.T1));
                if (xb <= xa)
                {
                    continue;
                }
                if (p % 2 == 1)
                {
                    Gfx.Fill(new Rect(xa, oy + 134f * u, xb - xa, 690f * u), new Color(1f, 1f, 1f, 0.022f));
                }
                if (p > 0 && x(sg.T0) >= lanes.x)
                {
                    Gfx.Fill(new Rect(x(sg.T0), oy + 134f * u, 1f, 690f * u), A(Gfx.Amber, 0.22f));
                }

                Rect head = new Rect(xa, oy + 110f * u, xb - xa - 2f, 22f * u);
                bool hot = Hot(head);
                Gfx.Fill(head, hot ? C(0x2a2110) : (p % 2 == 1 ? C(0x132024) : RowBg));
                Gfx.Fill(new Rect(head.x, head.y, head.width, 2f * u), A(Gfx.Amber, hot ? 1f : 0.45f));
                // The label shrinks with the header: name and DPS above 140 units, the name above
                // 60, otherwise just the Depth number.
                string label = head.width > 140f * u ? sg.Name + "  ·  DPS: " + sg.DpsText : (head.width > 60f * u ? sg.Name : "" + (sg.Depth + 1));
                if (head.width > 24f * u)
                {
                    Icons.Draw(new Rect(head.x + 6f * u, head.y + 6f * u, 11f * u, 11f * u), Ico.Depth, Gfx.Amber);
                    T(new Rect(head.x + 21f * u, head.y + 1f * u, head.width - 22f * u, head.height), label, 11f, Gfx.Amber, TextAnchor.MiddleLeft, 1);
                }
                if (hot)
                {
                    spanNext = true;
                    spanNextA = sg.T0;
                    spanNextB = sg.T1;
                    ShowTip(StageTip(sg), head);
                    if (Clicked(head))
                    {
                        ZoomTo(sg);
                    }
                }
            }
            if (spanNow)
            {
                // The highlighted span is clamped to the tracks and kept at least 3 pixels wide.
                float sa = Mathf.Max(lanes.x, x(spanA)), sb = Mathf.Min(lanes.xMax, x(spanB));
                Gfx.Fill(new Rect(sa, oy + 134f * u, Mathf.Max(3f, sb - sa), 690f * u), A(Gfx.Amber, 0.09f));
            }
            T(R(VX, 110f, 104f, 22f), hover >= 0 ? "At " + Fmt.Time(D.T[hover]) : "Share", 12f, Gfx.Amber, TextAnchor.MiddleRight, 1);
            AxisTicks(R(LX, 140f, LW, 16f), x, lanes);

            // Each lane keeps its own kinds: objectives, bosses and pods; loadout changes; and
            // level ups, with a tighter cluster gap for the thinner level lane.
            EventLane(R(36f, 164f, 300f, 26f), R(LX, 164f, LW, 26f), "Objectives and Bosses", Ico.Boss, KindColor("boss"), ev => ev.Kind == "boss" || ev.Kind == "objective" || ev.Kind == "secondary" || ev.Kind == "pod", 15f, x);
            EventLane(R(36f, 190f, 300f, 26f), R(LX, 190f, LW, 26f), "Loadout", Ico.Weapon, KindColor("weapon"), ev => ev.Kind == "weapon" || ev.Kind == "artifact" || ev.Kind == "overclock" || ev.Kind == "damagetype", 15f, x);
            EventLane(R(36f, 216f, 300f, 22f), R(LX, 216f, LW, 22f), "Level Ups", Ico.Level, KindColor("level"), ev => ev.Kind == "level", 9f, x);

            // Threat over time, from the stored history.
            Icons.Draw(R(36f, 248f, 14f, 14f), Ico.Threat, Threat);
            // The Threat strip uses the same bar drawing as the Briefing graph, fed the visible
            // sample range.
            T(R(56f, 242f, 280f, 26f), "Threat", 13f, Txt.Main, TextAnchor.MiddleLeft, 1);
            ThreatSteps(R(LX, 243f, LW, 24f), i0, i1, x, 0.7f);
            T(R(VX, 242f, 104f, 26f), hover >= 0 ? "Threat: " + S[hover].Threat : "Max Threat: " + run.MaxThreat, 13f, Txt.Value, TextAnchor.MiddleRight);

            // One lane per source.
            int rowH = 48;
            // Ten lanes of 48 units are visible at a time.
            int shown = 10;
            Rect listArea = R(36f, 272f, 300f, shown * rowH);
            if (listArea.Contains(mouse) && wh != 0f)
            {
                // Each wheel event moves one lane whatever its size, and wh is cleared so nothing
                // later in this draw also acts on it.
                laneTop = Mathf.Clamp(laneTop + (wh > 0f ? 1 : -1), 0, Mathf.Max(0, D.Order.Length - shown));
                wh = 0f;
            }
            laneTop = Mathf.Clamp(laneTop, 0, Mathf.Max(0, D.Order.Length - shown));

            // For the shared scale, lmax is the highest DPS of any shown source in view, rounded
            // up by Nice; share mode is fixed at 100.
            double lmax = 1.0;
            if (laneMetric == 1)
            {
                lmax = 100.0;
            }
            else
            {
                foreach (int j in D.Order)
                {
                    for (int k = i0; k <= i1; k++)
                    {
                        lmax = Math.Max(lmax, D.Dps[j][k]);
                    }
                }
            }
            lmax = laneMetric == 1 ? 100.0 : Nice(lmax);
            // Read once so every lane compares against the same focused source.
            int pinNow = Focus;
            for (int row = laneTop; row < D.Order.Length && row < laneTop + shown; row++)
            {
                int j = D.Order[row];
                SourceRec r = run.Sources[j];
                float yy = 272 + (row - laneTop) * rowH;

                Rect lab = R(36f, yy + 2f, 300f, rowH - 4f);
                bool lh = Hot(lab);
                // The focused lane is emphasised, and every other lane is dimmed whenever
                // something is focused.
                bool emph = pinNow == j;
                bool damp = pinNow >= 0 && !emph;
                Gfx.Fill(lab, emph ? RowHot : (row % 2 == 1 ? C(0x0e191c) : PanelBg));
                if (emph)
                {
                    Gfx.Fill(new Rect(lab.x, lab.y, 3f * u, lab.height), Gfx.Amber);
                }
                if (pinned == j)
                {
                    Gfx.Rim(lab, Gfx.Amber, 1f);
                }
                Chip(new Rect(lab.x + 8f * u, lab.y + 10f * u, 24f * u, 24f * u), r, D.Col[j]);
                T(new Rect(lab.x + 42f * u, lab.y + 3f * u, 190f * u, 20f * u), r.Name, 14f, Txt.Main, TextAnchor.MiddleLeft, 1);
                T(new Rect(lab.x + 42f * u, lab.y + 23f * u, 210f * u, 16f * u), D.SubText[j], 11f, Txt.Faint, TextAnchor.MiddleLeft);
                T(new Rect(lab.xMax - 74f * u, lab.y, 66f * u, lab.height), D.TotalText[j], 14f, Txt.Value, TextAnchor.MiddleRight);
                if (lh)
                {
                    focusNext = j;
                    ShowTip(SourceTip(j), lab);
                    if (Clicked(lab))
                    {
                        // Clicking toggles the pin on this source, replacing any other pin.
                        pinned = pinned == j ? -1 : j;
                    }
                }

                Rect track = R(LX, yy, LW, rowH);
                double localMax = lmax;
                // peakK ends as this lane's peak sample in view, with ties going to the
                // earliest. It places the dot and the peak label.
                int peakK = i0;
                // Only strictly larger values move the peak, so the earliest sample in view wins
                // ties.
                for (int k = i0; k <= i1; k++)
                {
                    if (LaneValue(j, k) > LaneValue(j, peakK))
                    {
                        peakK = k;
                    }
                }
                // With each lane on its own scale its peak fills the lane height; the 1e-6 floor
                // keeps an all-zero lane from dividing by zero.
                if (laneScale == 1)
                {
                    localMax = Nice(Math.Max(1e-6, LaneValue(j, peakK)));
                }
                float bh = 40f * u;
                // The lane's baseline sits 44 units below its top and the curve rises up to 40
                // units above it.
                float baseY = track.y + (rowH - 4f) * u;
                int lstep = Step(i0, i1, track.width), c = 0;
                for (int k = i0; k <= i1 && c < bufA.Length - 1; k += lstep)
                {
                    // x is clamped to the track, so the margin samples outside the view sit on its
                    // edges.
                    bufA[c++] = new Vector2(Mathf.Clamp(x(D.T[k]), track.x, track.xMax), baseY - bh * (float)(LaneValue(j, k) / localMax));
                }
                Color col = D.Col[j];
                float fade = damp ? 0.3f : 1f;
                Gfx.Fill(new Rect(track.x, baseY, track.width, 1f), new Color(1f, 1f, 1f, 0.08f));
                Gfx.Area(bufA, c, baseY, A(col, (emph ? 0.22f : 0.12f) * fade));
                Gfx.Lines(bufA, c, A(col, fade), (emph ? 2.5f : 2f) * u);
                float xm = x(D.T[peakK]);
                float ym = baseY - bh * (float)(LaneValue(j, peakK) / localMax);
                if (LaneValue(j, peakK) > 0.0 && xm >= track.x && xm <= track.xMax)
                {
                    Gfx.Disc(new Vector2(xm, ym), 5f * u, A(PanelBg, fade));
                    Gfx.Disc(new Vector2(xm, ym), 3.5f * u, A(col, fade));
                    // The peak label is hidden while hovering, where the hover dots take over, and
                    // on dimmed lanes.
                    if (hover < 0 && !damp)
                    {
                        string pk = "Peak: " + LaneText(LaneValue(j, peakK));
                        T(new Rect(Mathf.Min(xm + 8f * u, track.xMax - 70f * u), Mathf.Max(track.y, ym - 18f * u), 80f * u, 14f * u), pk, 11f, Txt.Dim, TextAnchor.MiddleLeft);
                    }
                }

                if (hover >= 0)
                {
                    float hym = baseY - bh * (float)(LaneValue(j, hover) / localMax);
                    Gfx.Disc(new Vector2(x(D.T[hover]), hym), 4.5f * u, PanelBg);
                    Gfx.Disc(new Vector2(x(D.T[hover]), hym), 3.2f * u, col);
                }

                // The value column shows the hovered value, or the source's share of the shown
                // total when nothing is hovered.
                string cur = hover >= 0 ? LaneText(LaneValue(j, hover)) : Fmt.Share(D.Total > 0.0 ? r.Total / D.Total : 0.0);
                T(R(VX, yy, 104f, rowH), cur, 14f, hover >= 0 ? Color.white : Txt.Value, TextAnchor.MiddleRight, hover >= 0 ? 1 : 0);
            }
            if (D.Order.Length > shown)
            {
                T(R(36f, 272f + shown * rowH + 1f, 300f, 13f), "Showing " + (laneTop + 1) + " to " + Mathf.Min(D.Order.Length, laneTop + shown) + " of " + D.Order.Length + ", mouse wheel over the names scrolls", 11f, Txt.Faint, TextAnchor.MiddleLeft);
            }

            // Damage type legend.
            T(R(36f, 770f, 300f, 20f), Filtered ? "Shown Sources by Type" : "All Sources by Type", 14f, Txt.Main, TextAnchor.MiddleLeft, 1);
            float lx = ox + 36f * u;
            for (int y = 0; y < 6; y++)
            {
                double dm = 0.0;
                for (int k = 0; k < D.K; k++)
                {
                    dm += D.TypeDps[y][k];
                }
                // Types with no DPS anywhere in the run are left out of the legend.
                if (dm <= 0.0)
                {
                    continue;
                }
                Gfx.Fill(new Rect(lx, oy + 800f * u, 8f * u, 8f * u), Names.DamageColor[y]);
                float tw = Txt.Width(Names.Damage[y], 0, Fs(11f));
                T(new Rect(lx + 11f * u, oy + 794f * u, tw + 4f, 20f * u), Names.Damage[y], 11f, Txt.Dim, TextAnchor.MiddleLeft);
                lx += tw + 22f * u;
            }

            // The total DPS ribbon above the axis.
            Rect dpsArea = R(LX, 760f, LW, 64f);
            // The ribbon's top is at least 1 and rounded by Nice, taken over the visible samples
            // only.
            double top = 1.0;
            for (int k = i0; k <= i1; k++)
            {
                top = Math.Max(top, D.DpsAll[k]);
            }
            top = Nice(top);
            int count = 0;
            int st = Step(i0, i1, dpsArea.width);
            for (int k = i0; k <= i1 && count < bufA.Length; k += st)
            {
                bufB[count] = new Vector2(Mathf.Clamp(x(D.T[k]), dpsArea.x, dpsArea.xMax), dpsArea.yMax - 2f * u);
                count++;
            }
            float[] stack = new float[count];
            // Stacks type DPS from the bottom in a fixed order: bufB holds each band's lower edge
            // and bufA its upper edge, and after drawing, the upper edge becomes the next lower
            // edge. Types with no DPS in view are skipped and do not move the edge.
            foreach (int j in new int[] { 2, 0, 5, 3, 4, 1 })
            {
                int n = 0;
                float tot = 0f;
                for (int k = i0; k <= i1 && n < count; k += st)
                {
                    stack[n] += D.TypeDps[j][k];
                    tot += D.TypeDps[j][k];
                    // The ribbon leaves 2 units at the bottom and 4 at the top, so a full stack
                    // never touches the frame.
                    bufA[n] = new Vector2(bufB[n].x, dpsArea.yMax - 2f * u - (dpsArea.height - 6f * u) * (float)(stack[n] / top));
                    n++;
                }
                if (tot <= 0f)
                {
                    continue;
                }
                Gfx.Band(bufA, bufB, count, A(Names.DamageColor[j], 0.85f));
                Gfx.Lines(bufA, count, PanelBg, 1.2f * u);
                for (int m = 0; m < count; m++)
                {
                    bufB[m] = bufA[m];
                }
            }
            T(R(VX, 762f, 104f, 18f), hover >= 0 ? "DPS Now:" : "Average DPS:", 11f, Txt.Faint, TextAnchor.MiddleRight);
            // Average DPS divides by the recorded Duration, not by Dur, and reads 0 when no
            // duration was recorded.
            T(R(VX, 780f, 104f, 30f), hover >= 0 ? Fmt.Short(D.DpsAll[hover]) : Fmt.Num(run.Duration > 0f ? D.Total / run.Duration : 0.0), 14f, hover >= 0 ? Color.white : Txt.Value, TextAnchor.MiddleRight, 1);

            // Axis plus the synchronised hover marker.
            if (hover >= 0)
            {
                // The hover line spans every lane, and the axis labels give way to a tag naming
                // the time and Depth.
                float hx = x(D.T[hover]);
                Gfx.Fill(new Rect(hx, oy + 134f * u, 1f, 690f * u), new Color(1f, 1f, 1f, 0.55f));
                Rect tag = new Rect(hx - 60f * u, oy + 826f * u, 120f * u, 20f * u);
                Gfx.Fill(tag, Gfx.Amber);
                T(tag, Fmt.Time(D.T[hover]) + "  ·  Depth " + (S[hover].Depth + 1), 11f, Gfx.Ink, TextAnchor.MiddleCenter, 1);
            }
            else
            {
                AxisTicks(R(LX, 828f, LW, 16f), x, lanes);
            }
            T(R(44f, 856f, 1500f, 16f), "Every lane runs on the same clock, so a spike can be traced straight up to whatever caused it. Mouse wheel zooms and Home resets.", 11f, Txt.Faint);
        }

        private static double LaneValue(int i, int k)
        {
            // DPS mode returns the source's windowed DPS at sample k.
            if (laneMetric == 0)
            {
                return D.Dps[i][k];
            }
            // Share mode is the source's percent of shown DPS: 300 of 1200 gives 25. A sample with
            // no DPS gives 0.
            return D.DpsAll[k] > 0f ? D.Dps[i][k] / D.DpsAll[k] * 100.0 : 0.0;
        }

        private static string LaneText(double v)
        {
            // Shares print as whole percents; DPS uses the short number format.
            return laneMetric == 1 ? Mathf.RoundToInt((float)v) + "%" : Fmt.Short(v);
        }

        // A thin event lane with clusters.
        private static void EventLane(Rect label, Rect track, string name, Ico icon, Color tint, Func<Ev, bool> keep, float gap, Func<float, float> xOf)
        {
            // Draws a labelled lane of event markers, grouping events that would overlap into one
            // icon with a count badge.
            Icons.Draw(new Rect(label.x, label.y + (label.height - 14f * u) / 2f, 14f * u, 14f * u), icon, tint);
            T(new Rect(label.x + 20f * u, label.y, label.width - 20f * u, label.height), name, 13f, Txt.Main, TextAnchor.MiddleLeft, 1);
            Gfx.Fill(new Rect(track.x, track.yMax - 1f, track.width, 1f), new Color(1f, 1f, 1f, 0.05f));

            // This count covers every kept event in the run, not only those in view, and is
            // printed at the right.
            int count = 0;
            foreach (Ev e in D.Evs)
            {
                if (keep(e))
                {
                    count++;
                }
            }
            MakeClusters(D.Evs, keep, track.x, track.width, gap * u);
            float sz = track.height < 24f * u ? 16f * u : 20f * u;
            for (int q = 0; q < clusters.Count; q++)
            {
                Cluster c = clusters[q];
                Rect r = new Rect(c.X - sz / 2f, track.y + (track.height - sz) / 2f, sz, sz);
                bool hot = Hot(r);
                Color tc = KindColor(c.Top.Kind);
                // Level up markers take the colour of the source whose name matches the event
                // label, and keep the default colour when none matches.
                if (c.Top.Kind == "level")
                {
                    string who = EvLabel(c.Top);
                    for (int k = 0; k < D.N; k++)
                    {
                        if (D.Run.Sources[k].Name == who)
                        {
                            tc = D.Col[k];
                            break;
                        }
                    }
                    if (hot)
                    {
                        Gfx.Fill(r, C(0x22343a));
                    }
                    float g = sz * 0.8f;
                    Icons.Draw(new Rect(r.x + (sz - g) / 2f, r.y + (sz - g) / 2f, g, g), Ico.Level, tc);
                }
                else
                {
                    IconBox(r, Icons.Get(KindIcon(c.Top.Kind)), tc, hot, tc);
                }
                if (c.Evs.Count > 1)
                {
                    // Count badge.
                    string txt = c.Evs.Count.ToString();
                    // The badge widens by 6 units per digit with a minimum of 11, so counts of 10
                    // or more still fit.
                    Rect nr = new Rect(r.xMax - 6f * u, r.y - 5f * u, Mathf.Max(11f * u, (txt.Length * 6 + 5) * u), 11f * u);
                    Gfx.Fill(nr, Gfx.Amber);
                    T(nr, txt, 8f, Gfx.Ink, TextAnchor.MiddleCenter, 1);
                }
                if (hot)
                {
                    ShowTip(ClusterTip(c), r);
                }
            }
            T(new Rect(ox + VX * u, track.y, 104f * u, track.height), (name == "Loadout" ? "Picks: " : name == "Level Ups" ? "Level Ups: " : "Events: ") + count, 12f, Txt.Faint, TextAnchor.MiddleRight);
        }

        // Nearest sample to a time.
        private static int NearestK(float t)
        {
            // Linear scan for the closest sample time; the first one wins ties, and 0 comes back
            // when there are no samples.
            int best = 0;
            float bestD = float.MaxValue;
            for (int k = 0; k < D.K; k++)
            {
                float dt = Mathf.Abs(D.T[k] - t);
                if (dt < bestD)
                {
                    bestD = dt;
                    best = k;
                }
            }
            return best;
        }

        private struct Cluster
        {
            /// <summary>
            /// X is the mean x of the cluster's events, where its icon is drawn.
            /// </summary>
            public float X;
            /// <summary>
            /// X0 is the x of the cluster's first event, which the gap test measures from.
            /// </summary>
            public float X0;
            public List<Ev> Evs;
            /// <summary>
            /// Top is the event with the highest Prio and picks the icon, colour and tip heading.
            /// </summary>
            public Ev Top;
            /// <summary>
            /// Named is the first weapon or artifact, used for the tilted label; NamedCount tells
            /// how many more to mention.
            /// </summary>
            public Ev Named;
            public int NamedCount;
        }

        private static void MakeClusters(IList<Ev> evs, Func<Ev, bool> keep, float x0, float pw, float gap)
        {
            // Events are read in list order. A new cluster opens when an event sits more than gap
            // pixels right of the current cluster's first event: with gap 16, events at 100, 110
            // and 118 give one cluster for 100 and 110 and a new one at 118.
            clusters.Clear();
            float span = Mathf.Max(0.01f, v1 - v0);
            foreach (Ev e in evs)
            {
                // Only kept events inside the zoom window are placed, so clusters regroup as the
                // view zooms.
                if (!keep(e) || e.T < v0 || e.T > v1)
                {
                    continue;
                }
                float X = x0 + pw * (e.T - v0) / span;
                if (clusters.Count == 0 || X - clusters[clusters.Count - 1].X0 > gap)
                {
                    clusters.Add(new Cluster { X0 = X, Evs = new List<Ev>() });
                }
                clusters[clusters.Count - 1].Evs.Add(e);
            }
            for (int q = 0; q < clusters.Count; q++)
            {
                Cluster c = clusters[q];
                Ev top = c.Evs[0];
                Ev named = null;
                float mx = 0f;
                int namedN = 0;
                foreach (Ev e in c.Evs)
                {
                    // A later event replaces top only with a strictly higher priority, so the
                    // first event of the top priority wins.
                    if (Prio(e.Kind) > Prio(top.Kind))
                    {
                        top = e;
                    }
                    if (Named(e))
                    {
                        if (named == null)
                        {
                            named = e;
                        }
                        namedN++;
                    }
                    mx += x0 + pw * (e.T - v0) / span;
                }
                c.Top = top;
                c.Named = named;
                c.NamedCount = namedN;
                c.X = mx / c.Evs.Count;
                // Cluster is a struct, so the filled-in copy must be written back into the list.
                clusters[q] = c;
            }
        }

        private static TipData ClusterTip(Cluster c)
        {
            // The tip is titled by the first event's time and names the Depth at that moment.
            TipData tip = new TipData { Title = Fmt.Time(c.Evs[0].T) + (c.Evs.Count > 1 ? "  ·  Events: " + c.Evs.Count : ""), Icon = Icons.Get(KindIcon(c.Top.Kind)), IconTint = KindColor(c.Top.Kind), Accent = KindColor(c.Top.Kind) };
            tip.Sub = "Depth " + (DepthAt(c.Evs[0].T) + 1);
            int shown = 0;
            foreach (Ev e in c.Evs)
            {
                // Lists the first nine events; the note counts any beyond them.
                if (shown++ >= 9)
                {
                    break;
                }
                string lb, vl;
                EvRow(e, out lb, out vl);
                tip.Row(vl, lb, Icons.Get(KindIcon(e.Kind)), KindColor(e.Kind));
            }
            if (c.Evs.Count > 9)
            {
                tip.Note = "There are " + (c.Evs.Count - 9) + " more here. Zoom in to separate them.";
            }
            return tip;
        }

        private static int DepthAt(float t)
        {
            List<Sample> S = D.Run.Samples;
            // Returns the Depth of the first sample at or after t, else that of the last sample,
            // else 0.
            for (int k = 0; k < S.Count; k++)
            {
                if (S[k].T >= t)
                {
                    return S[k].Depth;
                }
            }
            return S.Count > 0 ? S[S.Count - 1].Depth : 0;
        }

        private static void ThreatSteps(Rect track, int i0, int i1, Func<float, float> xOf, float alpha)
        {
            // Draws Threat as flat bars: consecutive samples with the same Threat form one run,
            // drawn once.
            Run run = D.Run;
            float bot = Mathf.Round(track.yMax);
            float top = Mathf.Round(track.y);
            float span = bot - 1f - top;
            Gfx.Fill(new Rect(track.x, top, track.width, bot - top), A(Threat, 0.05f));
            Gfx.Fill(new Rect(track.x, bot - 1f, track.width, 1f), A(Threat, 0.4f));
            // k runs to i1 + 1 so the last run is closed and drawn.
            int start = i0;
            for (int k = i0 + 1; k <= i1 + 1; k++)
            {
                if (k <= i1 && run.Samples[k].Threat == run.Samples[start].Threat)
                {
                    continue;
                }
                int v = run.Samples[start].Threat;
                if (v > 0)
                {
                    // A run is drawn from the sample before it to its own last sample, so each
                    // reading fills the interval leading up to it. Both ends are clamped to the
                    // track.
                    float x0 = Mathf.Round(Mathf.Max(track.x, xOf(start > 0 ? D.T[start - 1] : 0f)));
                    float x1 = Mathf.Round(Mathf.Min(track.xMax, xOf(D.T[k - 1])));
                    // Height is relative to ThreatTop with a 2 pixel floor: Threat 4 of 12 on a 23
                    // pixel span draws 8 pixels.
                    float h = Mathf.Max(2f, Mathf.Round(span * Mathf.Min(1f, v / (float)D.ThreatTop)));
                    if (x1 > x0)
                    {
                        Gfx.Fill(new Rect(x0, bot - 1f - h, x1 - x0, h), A(Threat, alpha));
                    }
                }
                start = k;
            }
        }

        private static void AxisTicks(Rect axis, Func<float, float> xOf, Rect plot)
        {
            float range = v1 - v0;
            float[] steps = { 15f, 30f, 60f, 120f, 300f, 600f, 900f, 1800f };
            float each = steps[steps.Length - 1];
            foreach (float s in steps)
            {
                // Like AxisTicksFull, but over the zoom window and with at most 6 intervals.
                if (range / s <= 6f)
                {
                    each = s;
                    break;
                }
            }
            // Starts at the first multiple of the step at or after v0: for a 100 to 400 second
            // view the step is 60, giving ticks at 120, 180, 240, 300 and 360.
            for (float t = Mathf.Ceil(v0 / each) * each; t <= v1; t += each)
            {
                float x = xOf(t);
                T(new Rect(x - 30f * u, axis.y, 60f * u, axis.height), Fmt.Time(t), 12f, Txt.Faint, TextAnchor.MiddleCenter);
            }
        }

        // -------------------------------------------------------------- graph + tooltips
        // Rounds an axis maximum up to a neat value.
        private static double Nice(double v)
        {
            if (v <= 0.0)
            {
                return 1.0;
            }
            // 3700 gives p = 1000 and f = 3.7, and the first step not below it is 4, so 4000; 101
            // gives f = 1.01, stepped to 1.2, so 120. Zero or negative returns 1.
            double p = Math.Pow(10.0, Math.Floor(Math.Log10(v)));
            double f = v / p;
            foreach (double s in new double[] { 1, 1.2, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10 })
            {
                if (f <= s)
                {
                    return s * p;
                }
            }
            return 10 * p;
        }

        // Sample step so a line gets about one point per two pixels.
        private static int Step(int i0, int i1, float width)
        {
            // 1000 samples over 500 pixels give 1000 / 250 = every 4th sample; the divisor is at
            // least 8, so narrow plots are not thinned further than that.
            return Mathf.Max(1, Mathf.CeilToInt((i1 - i0 + 1) / Mathf.Max(8f, width / 2f)));
        }

        // Fills bufA with a source's values over the range and tells how many.
        private static int Series(int i, int i0, int i1, Rect plot, double ymax, Func<float, float> xOf)
        {
            // Cumulative view plots Cum values and the DPS view the windowed DPS, both scaled
            // against ymax.
            int step = Step(i0, i1, plot.width), c = 0;
            List<Sample> S = D.Run.Samples;
            for (int k = i0; k <= i1 && c < bufA.Length - 1; k += step)
            {
                double v = metric == 0 ? Cum(S[k], i) : D.Dps[i][k];
                bufA[c++] = new Vector2(Mathf.Clamp(xOf(D.T[k]), plot.x, plot.xMax), plot.yMax - plot.height * (float)(v / ymax));
            }
            // When the stride skips the last sample it is added, so the line reaches i1: i0 0, i1
            // 10, step 3 takes 0, 3, 6, 9 and then 10. The loop stops one short of the buffer to
            // leave room for it.
            if (c > 0 && (i1 - i0) % step != 0)
            {
                double v = metric == 0 ? Cum(S[i1], i) : D.Dps[i][i1];
                bufA[c++] = new Vector2(Mathf.Clamp(xOf(D.T[i1]), plot.x, plot.xMax), plot.yMax - plot.height * (float)(v / ymax));
            }
            return c;
        }

        // A number at each end of the top few lines, nudged apart so they never overlap.
        private static void EndLabels(List<int> emph, int i1, Rect plot, double ymax)
        {
            Run run = D.Run;
            List<KeyValuePair<float, int>> rows = new List<KeyValuePair<float, int>>();
            foreach (int j in emph)
            {
                rows.Add(new KeyValuePair<float, int>(plot.yMax - plot.height * (float)(Cum(run.Samples[i1], j) / ymax), j));
            }
            // Labels are sorted top to bottom by where their line ends. A downward pass pushes
            // each at least 17 units below the one above; an upward pass then pulls them back
            // above the plot bottom. At u = 1, ends at 100 and 105 pixels become 100 and 117.
            rows.Sort((a, b) => a.Key.CompareTo(b.Key));
            float each = 17f * u;
            float[] fixed_ = new float[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                fixed_[i] = Mathf.Max(rows[i].Key, plot.y + 8f * u);
                if (i > 0)
                {
                    fixed_[i] = Mathf.Max(fixed_[i], fixed_[i - 1] + each);
                }
            }
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                fixed_[i] = Mathf.Min(fixed_[i], plot.yMax - 8f * u - (rows.Count - 1 - i) * each);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                int j = rows[i].Value;
                SourceRec r = run.Sources[j];
                // A three-point leader runs from the line's real end to the shifted label row.
                bufB[0] = new Vector2(plot.xMax + 1f, rows[i].Key);
                bufB[1] = new Vector2(plot.xMax + 9f * u, fixed_[i]);
                bufB[2] = new Vector2(plot.xMax + 15f * u, fixed_[i]);
                Gfx.Lines(bufB, 3, C(0x5c6e74), 1f);
                float lx = plot.xMax + 18f * u;
                Icons.Draw(new Rect(lx, fixed_[i] - 6f * u, 12f * u, 12f * u), Hud.ChipIcon(r), D.Col[j]);
                // Names are clipped to 16 characters so the labels fit beside the plot.
                string name = Txt.Clip(r.Name, 16);
                float w = Txt.Width(name, 0, Fs(12f));
                T(new Rect(lx + 16f * u, fixed_[i] - 8f * u, w + 4f, 16f * u), name, 12f, Txt.Main, TextAnchor.MiddleLeft);
                T(new Rect(lx + 20f * u + w, fixed_[i] - 8f * u, 80f * u, 16f * u), Fmt.Short(Cum(run.Samples[i1], j)), 12f, Txt.Value, TextAnchor.MiddleLeft, 1);
            }
        }

        private static TipData SourceTip(int i)
        {
            SourceRec s = D.Run.Sources[i];
            TipData tip = new TipData { Title = s.Name, Icon = Hud.IconFor(s), IconTint = D.Col[i], Accent = D.Col[i] };
            tip.Sub = (s.Type >= 0 ? Names.Damage[s.Type] + " damage  ·  " : "") + Hud.KindName(s.Kind);
            tip.Row(Fmt.Full(s.Total), "Total Damage", Icons.Get(Ico.Dps), Txt.Value);
            // The share is against the shown total, and the label says so when a filter is active.
            tip.Row(Fmt.Share(D.Total > 0.0 ? s.Total / D.Total : 0.0), Filtered ? "Share of Shown Damage" : "Share of the Run", Icons.Get(Ico.Dps), Txt.Value);
            tip.Row(Fmt.Full(s.Dps), "Average DPS", Icons.Get(Ico.Dps), Txt.Value);
            if (s.Hits > 0)
            {
                tip.Row(Fmt.Share((double)s.Crits / s.Hits) + " over " + Fmt.Num(s.Hits) + " hits", "Critical Hit Rate", Icons.Get(Ico.Crit));
            }
            double mix = 0.0;
            int kinds = 0;
            for (int y = 0; y < 6; y++)
            {
                mix += s.Dmg[y];
                if (s.Dmg[y] > 0.0)
                {
                    kinds++;
                }
            }
            // Type rows only appear for sources with two or more damage types, and only for types
            // of at least 1%.
            if (kinds >= 2)
            {
                for (int y = 0; y < 6; y++)
                {
                    if (s.Dmg[y] / mix >= 0.01)
                    {
                        tip.Row(Fmt.Share(s.Dmg[y] / mix), Names.Damage[y] + " Damage", Icons.Type(y), Names.DamageColor[y]);
                    }
                }
            }
            // Status rows follow the shared display order and skip statuses the source never
            // applied.
            foreach (int kk in Names.Order)
            {
                if (s.Status[kk] > 0.0)
                {
                    tip.Row(Fmt.Full(s.Status[kk]), StatusLabel(kk), Icons.Status(kk), Names.StatusColor[kk]);
                }
            }
            // Only the first matching note is used: damage over time, then environment, then a
            // dashed line, then the pin state.
            if (s.Kind == Kind.Dot)
            {
                tip.Note = Hud.DotNote(s.Type);
            }
            else if (s.Kind == Kind.Hazard)
            {
                Hud.EnvTip(tip, s);
            }
            else if (D.Sib[i] > 0)
            {
                tip.Note = "This source shares its color with a bigger one, so its line is dashed.";
            }
            else if (pinned == i)
            {
                tip.Note = "Kept highlighted. Click it again to let go.";
            }
            else
            {
                tip.Note = "Click to keep its line highlighted.";
            }
            return tip;
        }

        private static TipData StageTip(StageInfo sg)
        {
            TipData tip = new TipData { Title = sg.Name, Sub = sg.Time, Icon = Icons.Get(Ico.Depth), IconTint = Gfx.Amber };
            tip.Row(Fmt.Time(sg.T1 - sg.T0), "Length", Icons.Get(Ico.Clock), Txt.Dim);
            tip.Row(Fmt.Full(sg.Dmg), "Total Damage", Icons.Get(Ico.Dps), Txt.Value);
            tip.Row(sg.Share, "Share of the Run", Icons.Get(Ico.Dps), Txt.Value);
            tip.Row(Fmt.Full(sg.Dps), "DPS", Icons.Get(Ico.Dps), Txt.Value);
            tip.Row(sg.Threat.ToString(), "Highest Threat", Icons.Get(Ico.Threat), Threat);
            // The top source is the largest Src among shown sources, the first in Order on ties.
            int top = -1;
            foreach (int j in D.Order)
            {
                if (top < 0 || sg.Src[j] > sg.Src[top])
                {
                    top = j;
                }
            }
            if (top >= 0 && sg.Dmg > 0.0)
            {
                tip.Row(D.Run.Sources[top].Name + " (" + Fmt.Share(sg.Src[top] / sg.Dmg) + ")", "Top Source", Hud.ChipIcon(D.Run.Sources[top]), D.Col[top]);
            }
            tip.Note = "Click to zoom the graph to this Depth. Home resets the zoom.";
            return tip;
        }

        // ------------------------------------------------------------- draw
        private static void Draw()
        {
            // Takes this frame's pointer and the buffered click and wheel, then clears the buffers
            // so each press and scroll acts in one paint only.
            mouse = Event.current.mousePosition;
            click = clicked;
            cp = clickPos;
            clicked = false;
            wh = wheel;
            wheel = 0f;
            tip = null;
            // Hover gathered last frame becomes this frame's focus and span; the pending values
            // are cleared for panels to set again.
            focusNow = focusNext;
            focusNext = -1;
            spanNow = spanNext;
            spanA = spanNextA;
            spanB = spanNextB;
            spanNext = false;
            // Clears the lap table and starts its clock, so Lap(0) below measures the Data
            // rebuild.
            Array.Clear(Part, 0, Part.Length);
            lapAt = Stopwatch.GetTimestamp();

            float sw = Screen.width, sh = Screen.height;
            // Very small windows skip drawing entirely rather than divide the layout down to
            // nothing.
            if (sw < 64 || sh < 64)
            {
                return;
            }
            // The canvas keeps its 16:9 shape and is centred, leaving bars at the sides or top and
            // bottom.
            u = Mathf.Min(sw / 1600f, sh / 900f);
            ox = Mathf.Round((sw - 1600f * u) / 2f);
            oy = Mathf.Round((sh - 900f * u) / 2f);
            Gfx.Fill(new Rect(0f, 0f, sw, sh), A(PageBg, 1f));
            // The background texture covers the whole screen, keeping its aspect and cropping the
            // overflow equally: a 1000 by 500 texture on 1600 by 900 scales by the larger of 1.6
            // and 1.8, so 1.8.
            Texture holo = Icons.DecoTex(Deco.Reward);
            if (holo != null)
            {
                float cl = Mathf.Max(sw / holo.width, sh / holo.height);
                Gfx.Tex(new Rect(Mathf.Round((sw - holo.width * cl) / 2f), Mathf.Round((sh - holo.height * cl) / 2f), holo.width * cl, holo.height * cl), holo);
            }

            // With no saved runs only the header and a notice are drawn; D is left as it was.
            if (runs.Count == 0)
            {
                Top(null);
                T(R(24f, 120f, 1552f, 40f), "No saved runs yet. Finish a dive and it will show up here.", 18f, Txt.Main);
                return;
            }

            Run run = runs[Mathf.Clamp(idx, 0, runs.Count - 1)];
            // A change to the hide-empty setting forces a rebuild, because Used decides which
            // sources exist in Data.
            if (hideShown != Settings.HideEmptySources.Value)
            {
                hideShown = Settings.HideEmptySources.Value;
                shown = null;
            }
            // Rebuilds only when a different run is selected; switching runs drops the pin, the
            // scrolling and the zoom.
            if (!ReferenceEquals(shown, run))
            {
                shown = run;
                D = Build(run);
                pinned = -1;
                srcTop = laneTop = 0;
                v0 = v1 = 0f;
            }
            Lap(0);

            // An unset window or one running past the run's end is reset to the whole run, which
            // also covers Home.
            if (v1 <= v0 || v1 > D.Dur + 0.01f)
            {
                v0 = 0f;
                v1 = D.Dur;
            }

            Top(run);
            Lap(1);
            // The current page draws below the header, then the single tooltip chosen during the
            // frame goes on top.
            if (page == 0)
            {
                Briefing();
            }
            else if (page == 1)
            {
                Lanes();
                Lap(7);
            }
            else
            {
                StatsPage();
                Lap(7);
            }

            if (tip != null)
            {
                TipBox.Draw(tip, tipAnchor, new Rect(0f, 0f, sw, sh), u);
            }
            Lap(8);
        }

        // ---------------------------------------------------------------- chrome
        private static void Top(Run run)
        {
            // The title hugs its measured width.
            string title = "Run Review";
            // The title bar is sized from the measured text, so it fits any font scale.
            float tw = Txt.Width(title, 1, Fs(24f));
            Rect left = new Rect(ox + 24f * u, oy + 14f * u, tw + 66f * u, 40f * u);
            Gfx.AmberBar(left, 14f * u);
            Icons.Draw(new Rect(left.x + 16f * u, left.y + 10f * u, 20f * u, 20f * u), Ico.Depth, Gfx.Ink);
            T(new Rect(left.x + 44f * u, left.y, tw + 10f * u, left.height), title, 24f, Gfx.Ink, TextAnchor.MiddleLeft, 1);

            // The run header, date, mode, maxima, shrunk to fit before the tabs. Whatever space
            // is left over after the text gets a striped band.
            float hx = left.xMax + 14f * u;
            // The run line may use the space from the title bar up to the page buttons at 1008
            // units.
            float hTo = ox + 1008f * u;
            if (run != null)
            {
                List<string> bits = new List<string> { run.Start.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv) };
                if (!string.IsNullOrEmpty(run.Mission))
                {
                    bits.Add(Names.Mission(run.Mission));
                }
                if (run.Hazard >= 0)
                {
                    bits.Add(Names.HazardLevel(run.Hazard));
                }
                if (!string.IsNullOrEmpty(run.Biome))
                {
                    bits.Add(run.Biome);
                }
                if (run.Resumed)
                {
                    bits.Add("Continued from a save");
                }
                bits.Add(Fmt.Time(D.Dur));
                bits.Add("Total Damage: " + Fmt.Short(run.Total));
                if (D.Deepest > 0)
                {
                    bits.Add("Max Depth: " + D.Deepest);
                }
                if (run.Result >= 0)
                {
                    bits.Add(Names.Result(run.Result));
                }
                string line = string.Join("  ·  ", bits);
                float avail = hTo - hx - 24f * u;
                float lineW = Txt.Width(line, 0, Fs(14f));
                // A line too long shrinks down to a floor of 9: 600 pixels of text in 450
                // available gives 14 * 450 / 600 = 10.5.
                float sz = lineW > avail ? Mathf.Max(9f, 14f * avail / lineW) : 14f;
                lineW = Txt.Width(line, 0, Fs(sz));
                T(new Rect(hx, oy + 14f * u, lineW + 4f, 40f * u), line, sz, Txt.Dim, TextAnchor.MiddleLeft);
                hx += lineW + 14f * u;
            }
            // Whatever width is left after the text gets a striped band, skipped when under 20
            // pixels.
            Rect stripe = new Rect(hx, oy + 28f * u, hTo - 6f * u - hx, 12f * u);
            if (stripe.width > 20f)
            {
                Gfx.Stripes(stripe, A(Gfx.Amber, 0.55f), new Color(0f, 0f, 0f, 0f));
            }

            if (Button(R(1008f, 16f, 92f, 32f), "Briefing", page == 0, 14f))
            {
                page = 0;
            }
            if (Button(R(1104f, 16f, 80f, 32f), "Lanes", page == 1, 14f))
            {
                page = 1;
            }
            if (Button(R(1188f, 16f, 104f, 32f), "Dive Stats", page == 2, 14f))
            {
                page = 2;
            }
            RunStepper();
            if (Button(R(1506f, 16f, 70f, 32f), "Close", false, 14f))
            {
                open = false;
            }
        }

        // Going back in time is Older, forward is Newer. runs[0] is the latest run, so the
        // index counts the runs since.
        private static int Older(int i, int count)
        {
            // Clamped to the last run; with an empty list the upper bound becomes 0.
            return Mathf.Clamp(i + 1, 0, Mathf.Max(count - 1, 0));
        }

        private static int Newer(int i)
        {
            // Never goes below 0, the newest run.
            return Mathf.Max(i - 1, 0);
        }

        private static string RunLabel(int i, int count)
        {
            // Counts from the oldest: with 5 runs, index 0 reads "Run 5 / 5".
            return count == 0 ? "No runs" : "Run " + (count - i) + " / " + count;
        }

        private static void RunStepper()
        {
            Rect newR = R(1296f, 16f, 64f, 32f), olderR = R(1436f, 16f, 64f, 32f);
            // At either end of the list the step is drawn faded and cannot be clicked.
            if (idx > 0 ? Button(newR, "< Newer", false, 13f) : Inert(newR, "< Newer", 13f))
            {
                idx = Newer(idx);
                shown = null;
            }
            T(R(1362f, 16f, 72f, 32f), RunLabel(idx, runs.Count), 13f, Gfx.Amber, TextAnchor.MiddleCenter, 1);
            if (idx < runs.Count - 1 ? Button(olderR, "Older >", false, 13f) : Inert(olderR, "Older >", 13f))
            {
                idx = Older(idx, runs.Count);
                shown = null;
            }
        }

        // A faded step at either end of the run list; it never reports a click.
        private static bool Inert(Rect r, string label, float size)
        {
            // Drawn like an inactive Button at lower alpha and ignores clicks.
            float csz = 6f * u;
            Gfx.NotchFill(r, csz, C(0x0e171a));
            Gfx.NotchRim(r, csz, A(Gfx.Amber, 0.18f), 1f);
            T(r, label, size, A(Gfx.Amber, 0.3f), TextAnchor.MiddleCenter, 1);
            return false;
        }

        #region briefing
        private static void Briefing()
        {
            // Each Lap after a panel records its time under the matching PartNames slot.
            Headline();
            Lap(2);
            FindingsPanel();
            Lap(3);
            Sources();
            Lap(4);
            Graph();
            Lap(5);
            Depths();
            Lap(6);
        }

        private static void Headline()
        {
            // Draws the total for shown sources, a DPS sparkline beside it, and four context
            // pills, each with a tooltip.
            Run run = D.Run;
            Panel(R(24f, 70f, 456f, 150f), null, null);
            // When filtered, the label says so and says what was included.
            T(R(46f, 82f, 220f, 18f), Filtered ? "Total Damage, " + FilterLabel : "Total Damage", 13f, Filtered ? Gfx.Amber : Txt.Dim, TextAnchor.MiddleLeft);

            string num = Fmt.Num(D.Total);
            float avail = 215f * u;
            float w = Txt.Width(num, 1, Fs(52f));
            // The total shrinks to fit 215 units: text 300 pixels wide in 215 available drops from
            // 52 to about 37.
            float size = w > avail ? 52f * avail / w : 52f;
            T(R(43f, 98f, 222f, 60f), num, size, Color.white, TextAnchor.MiddleLeft, 1);

            // DPS sparkline beside the total, its peak marked where it happened.
            Rect minis = R(268f, 88f, 190f, 62f);
            // The sparkline shares Peak as its maximum, so the peak is at the top of its scale.
            int c = Spark(D.DpsAll, minis, D.Peak, bufA);
            if (c > 1)
            {
                Gfx.Area(bufA, c, minis.yMax, A(Gfx.Amber, 0.12f));
                Gfx.Lines(bufA, c, Gfx.Amber, 2f * u);
                float mx = minis.x + minis.width * D.T[D.PeakK] / D.Dur;
                // The peak dot sits at 92% height, the same scale Spark uses for the maximum, at
                // the peak's time.
                float my = minis.yMax - minis.height * 0.92f;
                Gfx.Disc(new Vector2(mx, my), 5f * u, PanelBg);
                Gfx.Disc(new Vector2(mx, my), 3.5f * u, Gfx.Amber);
            }
            T(R(250f, 152f, 208f, 16f), "Peak DPS: " + Fmt.Short(D.Peak), 11f, Txt.Dim, TextAnchor.MiddleRight);

            // Hover the whole total, including the number, for the details.
            Rect numArea = R(36f, 80f, 432f, 92f);
            // One hover area covers the label, the number and the sparkline.
            if (Hot(numArea))
            {
                TipData totalTip = new TipData { Title = "Total Damage", Icon = Icons.Get(Ico.Dps), IconTint = Txt.Value, Sub = Filtered ? "Sources shown: " + FilterLabel + "." : "Every source in the run." };
                totalTip.Row(Fmt.Full(D.Total), "Total Damage", Icons.Get(Ico.Dps), Txt.Value);
                if (Filtered)
                {
                    totalTip.Row(Fmt.Full(run.Total), "Whole Run", Icons.Get(Ico.Dps), Txt.Dim);
                }
                totalTip.Row(Fmt.Full(D.Peak), "Peak DPS", Icons.Get(Ico.Dps), Txt.Value);
                totalTip.Row(Fmt.Full(run.Duration > 0f ? D.Total / run.Duration : 0.0), "Average DPS", Icons.Get(Ico.Dps), Txt.Value);
                ShowTip(totalTip, numArea);
            }

            // Four context pills, each with its own icon and tooltip.
            string[] kpi = { "Avg DPS: " + Fmt.Num(run.Duration > 0f ? D.Total / run.Duration : 0.0), Fmt.Time(D.Dur), "Max Threat: " + run.MaxThreat, run.Rolls > 0 ? "Crit Rate: " + Fmt.Share((double)run.Crits / run.Rolls) : "No Crit Rolls" };
            // Icons and tints line up by index with the four texts.
            Ico[] kicon = { Ico.Dps, Ico.Clock, Ico.Threat, Ico.Crit };
            Color[] ktint = { Txt.Value, Txt.Dim, Threat, Color.white };
            float bw = 410f, gap = 6f, total = 0f, kx = 38f;
            float sz1 = 13f;
            float[] wantedW = new float[4];
            // Shrink the text, down to 9, until the four pills fit.
            for (int pass = 0; pass < 3; pass++)
            {
                // Measures every pill at the current size: measured text plus 36 units for the
                // icon and padding.
                total = 0f;
                for (int j = 0; j < 4; j++)
                {
                    wantedW[j] = Txt.Width(kpi[j], 1, Fs(sz1)) / u + 36f;
                    total += wantedW[j];
                }
                if (total <= bw || sz1 <= 9f)
                {
                    break;
                }
                // 144 is the fixed 36 units per pill times four, so only the text part is scaled:
                // a total of 470 at size 13 gives 13 * 266 / 326 - 0.5, about 10.1.
                sz1 = Mathf.Max(9f, sz1 * (bw - 144f) / (total - 144f) - 0.5f);
            }
            for (int j = 0; j < 4; j++)
            {
                // Pills that fit share the spare width equally; otherwise they shrink in proportion.
                float w1 = total <= bw ? wantedW[j] + (bw - total) / 4f : wantedW[j] * bw / total;
                // A total of 380 gives each pill 7.5 extra units; a total of 500 scales each by
                // 410 / 500 = 0.82.
                Rect b = R(kx, 184f, w1, 30f);
                kx += w1 + gap;
                bool hot = Hot(b);
                Gfx.Fill(b, hot ? RowHot : C(0x111c1f));
                Gfx.Rim(b, new Color(1f, 1f, 1f, hot ? 0.18f : 0.06f), 1f);
                Icons.Draw(new Rect(b.x + 7f * u, b.y + 7f * u, 16f * u, 16f * u), kicon[j], ktint[j]);
                T(new Rect(b.x + 28f * u, b.y, b.width - 30f * u, b.height), kpi[j], sz1, Txt.Main, TextAnchor.MiddleLeft, 1);
                if (hot)
                {
                    ShowTip(KpiTip(j), b);
                }
            }
        }

        private static TipData KpiTip(int j)
        {
            // j selects the pill: 0 average DPS, 1 time, 2 Threat, anything else crit rate.
            Run run = D.Run;
            TipData tip = new TipData();
            switch (j)
            {
                case 0:
                    tip.Title = "Average DPS";
                    tip.Icon = Icons.Get(Ico.Dps);
                    tip.IconTint = Txt.Value;
                    tip.Sub = "Total damage divided by time spent.";
                    tip.Note = "The slow early Depths pull this down, so late game DPS runs a lot higher.";
                    break;
                case 1:
                    tip.Title = "Time Spent";
                    tip.Icon = Icons.Get(Ico.Clock);
                    tip.Sub = "From landing to the end screen.";
                    tip.Note = "Time spent paused does not count.";
                    break;
                case 2:
                    tip.Title = "Threat";
                    tip.Icon = Icons.Get(Ico.Threat);
                    tip.IconTint = Threat;
                    tip.Accent = Threat;
                    tip.Sub = "Highest Threat level in each Depth.";
                    foreach (StageInfo sg in D.Stages)
                    {
                        tip.Row(ThreatReach(sg), sg.Name + " Max Threat", Icons.Get(Ico.Threat), Threat);
                    }
                    tip.Note = ThreatNote(D) + " The orange bars under the graph show Threat over time.";
                    break;
                default:
                    tip.Title = "Critical Hit Rate";
                    tip.Icon = Icons.Get(Ico.Crit);
                    tip.Sub = "Share of weapon hits that were Critical Hits.";
                    if (run.Rolls > 0)
                    {
                        tip.Row(Fmt.Share((double)run.Crits / run.Rolls), "Critical Hit Rate", Icons.Get(Ico.Crit));
                        tip.Row(Fmt.Share(run.ChanceSum / run.Rolls), "Average Critical Chance", Icons.Get(Ico.Crit), Txt.Dim);
                        tip.Row(Fmt.Share((double)run.Supers / run.Rolls), "Multi Crit Rate", Icons.Get(Ico.SuperCrit), Txt.Value);
                    }
                    tip.Note = "Anything above your Critical Chance is just good luck. Congrats.";
                    break;
            }
            return tip;
        }

        // Into a caller's reused buffer, so a repeating draw does no allocation.
        private static int Spark(float[] a, Rect r, float max, Vector2[] buf)
        {
            // Returns 0 points with fewer than two values or no positive maximum, and the caller
            // then draws nothing.
            if (a == null || a.Length < 2 || max <= 0f)
            {
                return 0;
            }
            // The stride keeps about one point per two pixels, with the same formula as Step.
            int step = Mathf.Max(1, Mathf.CeilToInt(a.Length / Mathf.Max(8f, r.width / 2f)));
            int c = 0;
            for (int k = 0; k < a.Length && c < buf.Length - 1; k += step)
            {
                buf[c++] = new Vector2(r.x + r.width * D.T[k] / D.Dur, r.yMax - r.height * 0.92f * a[k] / max);
            }
            // The last value is always appended so the line ends at the run's final sample, even
            // when the stride already took it.
            buf[c++] = new Vector2(r.x + r.width * D.T[a.Length - 1] / D.Dur, r.yMax - r.height * 0.92f * a[a.Length - 1] / max);
            return c;
        }

        private static void FindingsPanel()
        {
            Panel(R(24f, 232f, 456f, 232f), "Findings", "Hover a finding to see it on the graph");
            float y = 268f;
            // Shows at most five findings, 39 units apart.
            for (int k = 0; k < D.Finds.Count && k < 5; k++)
            {
                Finding f = D.Finds[k];
                Rect r = R(32f, y, 440f, 36f);
                bool hot = Hot(r);
                Gfx.Fill(r, hot ? A(Gfx.Amber, 0.14f) : new Color(1f, 1f, 1f, 0.025f));
                if (hot)
                {
                    Gfx.Fill(new Rect(r.x, r.y, 3f * u, r.height), Gfx.Amber);
                }
                Rect ic = new Rect(r.x + 5f * u, r.y + 5f * u, 26f * u, 26f * u);
                Gfx.Fill(ic, new Color(1f, 1f, 1f, 0.04f));
                Icons.Draw(new Rect(ic.x + 4f * u, ic.y + 4f * u, 18f * u, 18f * u), f.Icon, f.Tint);
                float tx = ic.xMax + 10f * u;
                float lw = Txt.Width(f.Lead, 0, Fs(14f));
                T(new Rect(tx, r.y, lw + 4f, r.height), f.Lead, 14f, Txt.Main, TextAnchor.MiddleLeft);
                if (!string.IsNullOrEmpty(f.Rest))
                {
                    T(new Rect(tx + lw + 5f * u, r.y, r.xMax - tx - lw - 8f * u, r.height), f.Rest, 14f, Txt.Dim, TextAnchor.MiddleLeft);
                }
                // Hovering a finding lights its source and shades its span from the next paint,
                // and shows its rows as a tip.
                if (hot)
                {
                    if (f.Focus >= 0)
                    {
                        focusNext = f.Focus;
                    }
                    if (f.Span)
                    {
                        spanNext = true;
                        spanNextA = f.A;
                        spanNextB = f.B;
                    }
                    TipData tip = new TipData { Title = f.Title, Sub = "Finding", Icon = Icons.Get(f.Icon), IconTint = f.Tint, Note = f.Note };
                    foreach (string[] row in f.Rows)
                    {
                        tip.Row(row[0], row[1], Icons.Get(Ico.Dps), Txt.Value);
                    }
                    ShowTip(tip, r);
                }
                y += 39f;
            }
            // With no findings a notice takes their place.
            if (D.Finds.Count == 0)
            {
                T(R(40f, 270f, 420f, 30f), "Not enough happened in this run to say much.", 14f, Txt.Dim);
            }
        }

        private static void Sources()
        {
            Run run = D.Run;
            // Draws the filter, the scrollable ranked source list with bars, and a status bar
            // split by status.
            Panel(R(24f, 476f, 456f, 410f), "Sources", null);
            FilterTabs(472f, 479f);
            KindChips(32f, 512f, 440f);
            // Seven rows, so the list stops above the Status Applied bar.
            int rows = 7;
            // The wheel over the list scrolls one row per event and clears wh so the graph does
            // not zoom too.
            if (Hot(R(24f, 538f, 456f, rows * 37 + 6)) && wh != 0f)
            {
                srcTop = Mathf.Clamp(srcTop + (wh > 0f ? 1 : -1), 0, Mathf.Max(0, D.Order.Length - rows));
                wh = 0f;
            }
            srcTop = Mathf.Clamp(srcTop, 0, Mathf.Max(0, D.Order.Length - rows));
            // Bars are relative to the largest shown source, kept at least 1.
            double maxt = D.Order.Length > 0 ? Math.Max(1.0, run.Sources[D.Order[0]].Total) : 1.0;
            float lly = 542f;
            for (int k = srcTop; k < D.Order.Length && k < srcTop + rows; k++)
            {
                int j = D.Order[k];
                SourceRec r = run.Sources[j];
                Rect rowR = R(32f, lly, 440f, 34f);
                bool hot = Hot(rowR);
                // Highlighted together with its line on the chart.
                bool emph = Focus == j;
                // Emphasis comes from Focus, so hovering a line's finding or pinning also lights
                // the row.
                Gfx.Fill(rowR, emph ? RowHot : RowBg);
                Gfx.Fill(new Rect(rowR.x, rowR.y, rowR.width * (float)(r.Total / maxt), rowR.height), A(D.Col[j], emph ? 0.28f : 0.13f));
                if (pinned == j)
                {
                    Gfx.Rim(rowR, Gfx.Amber, 1f);
                }
                else if (emph)
                {
                    Gfx.Rim(rowR, A(Gfx.Amber, 0.6f), 1f);
                }
                Chip(new Rect(rowR.x + 6f * u, rowR.y + 6f * u, 22f * u, 22f * u), r, D.Col[j]);
                // Which line this chip belongs to, from the same table the graph draws from.
                LineKey(new Rect(rowR.x + 36f * u, rowR.y, 22f * u, rowR.height), D.Col[j], D.Sib[j], 2.5f * u);
                // The name takes the middle of the row between the line key and the total.
                float nx = rowR.x + 66f * u;
                T(new Rect(nx, rowR.y, rowR.xMax - nx - 80f * u, rowR.height), r.Name, 14f, Txt.Main, TextAnchor.MiddleLeft, 1);
                T(new Rect(rowR.xMax - 74f * u, rowR.y, 66f * u, rowR.height), D.TotalText[j], 14f, Txt.Value, TextAnchor.MiddleRight);
                if (hot)
                {
                    focusNext = j;
                    ShowTip(SourceTip(j), rowR);
                    if (Clicked(rowR))
                    {
                        pinned = pinned == j ? -1 : j;
                    }
                }
                lly += 37f;
            }
            if (D.Order.Length > rows)
            {
                T(R(32f, 806f, 440f, 14f), "Showing " + (srcTop + 1) + " to " + Mathf.Min(D.Order.Length, srcTop + rows) + " of " + D.Order.Length + ", mouse wheel scrolls", 11f, Txt.Faint, TextAnchor.MiddleRight);
            }

            // status applied
            T(R(32f, 822f, 300f, 18f), "Status Applied", 12f, Gfx.Amber, TextAnchor.MiddleLeft, 1);
            // Statuses in slots 1 to 6 are added up as the whole the bar splits.
            double total = 0.0;
            for (int k = 1; k < 7; k++)
            {
                total += run.StatusGlobal[k];
            }
            Rect bar = R(32f, 844f, 440f, 30f);
            if (total <= 0.0)
            {
                T(bar, "No status applied", 12f, Txt.Dim, TextAnchor.MiddleLeft);
            }
            else
            {
                float xx = bar.x;
                foreach (int k in Names.Order)
                {
                    if (run.StatusGlobal[k] <= 0.0)
                    {
                        continue;
                    }
                    // Slow sits flush against Freeze when both are present.
                    float w = Mathf.Max(6f * u, bar.width * (float)(run.StatusGlobal[k] / total));
                    // Each segment is at least 6 units wide so small statuses stay visible; the
                    // last one is clipped at the bar's end, and drawing stops once less than a
                    // pixel fits.
                    float pad = k == 1 && run.StatusGlobal[6] > 0.0 ? 0f : 2f;
                    Rect seg = new Rect(xx, bar.y, Mathf.Min(w, bar.xMax - xx) - pad, bar.height);
                    if (seg.width < 1f)
                    {
                        break;
                    }
                    bool hot = Hot(seg);
                    Gfx.Fill(seg, Names.StatusColor[k]);
                    if (hot)
                    {
                        Gfx.Rim(seg, Color.white, 2f);
                    }
                    float fs = 16f * u;
                    if (seg.width > fs + 6f * u)
                    {
                        Icons.Draw(new Rect(seg.x + 5f * u, seg.y + (seg.height - fs) / 2f, fs, fs), Icons.Status(k), Gfx.Ink);
                    }
                    string lbl = Names.Status[k] + ": " + Fmt.Short(run.StatusGlobal[k]);
                    if (seg.width > Txt.Width(lbl, 1, Fs(12f)) + fs + 16f * u)
                    {
                        T(new Rect(seg.x + fs + 9f * u, seg.y, seg.width - fs - 10f * u, seg.height), lbl, 12f, Gfx.Ink, TextAnchor.MiddleLeft, 1);
                    }
                    if (hot)
                    {
                        TipData tip = new TipData { Title = Names.Status[k], Sub = StatusLabel(k) + ": " + Fmt.Full(run.StatusGlobal[k]), Icon = Icons.Status(k), IconTint = Names.StatusColor[k], Accent = Names.StatusColor[k] };
                        double named = 0.0;
                        foreach (int j in D.Order)
                        {
                            SourceRec r = run.Sources[j];
                            if (r.Status[k] > 0.0)
                            {
                                tip.Row(Fmt.Full(r.Status[k]), r.Name, Hud.ChipIcon(r), D.Col[j]);
                                named += r.Status[k];
                            }
                        }
                        if (k == 4 || k == 5)
                        {
                            if (run.Spread[k] > 0.0)
                            {
                                tip.Row(Fmt.Full(run.Spread[k]), "Spread to Nearby Enemies", Icons.Get(Ico.Spread), Txt.Dim);
                            }
                        }
                        // The unattributed rest is the global amount minus what shown sources
                        // applied, minus spread for slots 4 and 5. It is listed only when under
                        // 98% is attributed and at least 1 remains.
                        double rest = run.StatusGlobal[k] - named - (k == 4 || k == 5 ? run.Spread[k] : 0.0);
                        if (named < run.StatusGlobal[k] * 0.98 && rest >= 1.0)
                        {
                            tip.Row(Fmt.Full(rest), "No Known Source", null, Txt.Dim);
                        }
                        // Slow and Freeze are listed together.
                        if (k == 1 && run.StatusGlobal[6] > 0.0)
                        {
                            tip.Row(Fmt.Full(run.StatusGlobal[6]), StatusLabel(6), Icons.Status(6), Names.StatusColor[6]);
                        }
                        if (k == 6 && run.StatusGlobal[1] > 0.0)
                        {
                            tip.Row(Fmt.Full(run.StatusGlobal[1]), StatusLabel(1), Icons.Status(1), Names.StatusColor[1]);
                        }
                        if (k == 1)
                        {
                            tip.Note = (tip.Note != null ? tip.Note + " " : "") + "Slow counts each hit that applies it, enemies already slowed included.";
                        }
                        if (k == 1 || k == 6)
                        {
                            tip.Note = (tip.Note != null ? tip.Note + " " : "") + "Slow has a stacking chance to Freeze an enemy, so the two are shown side by side.";
                        }
                        ShowTip(tip, seg);
                    }
                    xx += w;
                }
            }
        }
        #endregion

        #region graph
        private static void Graph()
        {
            // Draws the main graph in one of three views, with event markers, the Depth shading
            // and tags, the highlighted span, a hover tip and the Threat strip, all through the
            // zoom window.
            Run run = D.Run;
            string[] mname = { "Cumulative Damage", "DPS (10 Second Window)", "DPS by Damage Type" };
            Panel(R(496f, 70f, 1080f, 560f), mname[metric], null);
            // With fewer than two samples there is no time to plot, so only a notice is drawn.
            if (D.K < 2)
            {
                T(R(520f, 120f, 1000f, 30f), "No timeline was saved for this run.", 15f, Txt.Dim);
                return;
            }

            // View switcher.
            if (HeaderTab(R(1330f, 74f, 98f, 24f), "Total Damage", metric == 0))
            {
                metric = 0;
            }
            if (HeaderTab(R(1432f, 74f, 54f, 24f), "DPS", metric == 1))
            {
                metric = 1;
            }
            if (HeaderTab(R(1490f, 74f, 78f, 24f), "By Type", metric == 2))
            {
                metric = 2;
            }
            Rect plot = R(CX, 242f, PW, PH);
            Rect evArea = R(CX, 218f, PW, 24f);

            float span = Mathf.Max(0.01f, v1 - v0);
            Func<float, float> xOf = t => plot.x + plot.width * (t - v0) / span;

            // zoom with the wheel, anchored on the cursor
            if (wh != 0f && plot.Contains(mouse))
            {
                Zoom(plot);
            }
            // A focused source is emphasised alone; with none, the four largest shown sources are.
            int emph = Focus;
            List<int> drawn = new List<int>();
            if (emph >= 0 && emph < D.N)
            {
                drawn.Add(emph);
            }
            else
            {
                for (int j = 0; j < D.Order.Length && j < 4; j++)
                {
                    drawn.Add(D.Order[j]);
                }
            }

            // legend: a colour and its name together
            float lx = ox + 516f * u;
            // The line views list the emphasised sources with their line keys; the type view lists
            // every type with DPS.
            if (metric < 2)
            {
                foreach (int j in drawn)
                {
                    SourceRec r = run.Sources[j];
                    LineKey(new Rect(lx, oy + 108f * u, 22f * u, 22f * u), D.Col[j], D.Sib[j], 2.5f * u);
                    float tw = Txt.Width(r.Name, 0, Fs(12f));
                    T(new Rect(lx + 28f * u, oy + 108f * u, tw + 4f, 22f * u), r.Name, 12f, Txt.Main, TextAnchor.MiddleLeft);
                    lx += tw + 46f * u;
                }
            }
            else
            {
                for (int y = 0; y < 6; y++)
                {
                    double m = 0.0;
                    for (int k = 0; k < D.K; k++)
                    {
                        m += D.TypeDps[y][k];
                    }
                    if (m <= 0.0)
                    {
                        continue;
                    }
                    Gfx.Fill(new Rect(lx, oy + 116f * u, 12f * u, 8f * u), Names.DamageColor[y]);
                    float tw = Txt.Width(Names.Damage[y], 0, Fs(12f));
                    T(new Rect(lx + 16f * u, oy + 108f * u, tw + 4f, 22f * u), Names.Damage[y], 12f, Txt.Main, TextAnchor.MiddleLeft);
                    lx += tw + 30f * u;
                }
            }

            // Milestone icon legend, each with its count in the tip.
            string[] kk = { "stage", "boss", "objective", "secondary", "pod", "weapon", "artifact", "overclock", "threat", "level" };
            // The icon row is right aligned at 1554 units, 25 units per kind, with its caption
            // just left of it.
            float kx = ox + 1554f * u - kk.Length * 25 * u;
            T(new Rect(kx - 90f * u, oy + 108f * u, 84f * u, 22f * u), "Milestones", 12f, Txt.Faint, TextAnchor.MiddleRight);
            for (int i = 0; i < kk.Length; i++)
            {
                Rect mr = new Rect(kx + i * 25 * u, oy + 108f * u, 22f * u, 22f * u);
                bool mh = Hot(mr);
                IconBox(mr, Icons.Get(KindIcon(kk[i])), KindColor(kk[i]), mh, KindColor(kk[i]));
                if (mh)
                {
                    int c = 0;
                    foreach (Ev e in D.Evs)
                    {
                        if (e.Kind == kk[i])
                        {
                            c++;
                        }
                    }
                    ShowTip(new TipData { Title = KindName(kk[i]), Sub = "Milestone icon  ·  In This Run: " + c, Icon = Icons.Get(KindIcon(kk[i])), IconTint = KindColor(kk[i]), Accent = KindColor(kk[i]), Note = kk[i] == "stage" ? "Depths are the shaded bands and tags on the graph." : (kk[i] == "threat" ? "Threat is shown by the orange bars under the graph." : (kk[i] == "level" ? "Level ups are the small grey ticks along the bottom of the icon lane." : "Events close together share one icon. The number on it says how many there are.")) }, mr);
                }
            }

            // shaded depths
            int tagHot = -1;
            // Alternate Depths are lightly shaded and boundaries drawn, clipped to the view.
            for (int k = 0; k < D.Stages.Count; k++)
            {
                StageInfo sg = D.Stages[k];
                float xa = Mathf.Max(plot.x, xOf(sg.T0));
                float xb = Mathf.Min(plot.xMax, xOf(sg.T1));
                if (xb <= xa)
                {
                    continue;
                }
                if (k % 2 == 1)
                {
                    Gfx.Fill(new Rect(xa, plot.y, xb - xa, plot.height), new Color(1f, 1f, 1f, 0.028f));
                }
                if (k > 0 && xOf(sg.T0) >= plot.x)
                {
                    Gfx.Fill(new Rect(xOf(sg.T0), plot.y, 1f, plot.height), A(Gfx.Amber, 0.28f));
                }
            }

            // y scale over the view
            double ymax = 1.0;
            // The scale is taken over the visible samples only, so zooming rescales the graph.
            int i0 = Mathf.Max(0, NearestK(v0) - 1);
            int i1 = Mathf.Min(D.K - 1, NearestK(v1) + 1);
            if (metric == 0)
            {
                foreach (int j in D.Order)
                {
                    for (int k = i0; k <= i1; k++)
                    {
                        ymax = Math.Max(ymax, Cum(run.Samples[k], j));
                    }
                }
            }
            else if (metric == 1)
            {
                foreach (int j in D.Order)
                {
                    for (int k = i0; k <= i1; k++)
                    {
                        ymax = Math.Max(ymax, D.Dps[j][k]);
                    }
                }
            }
            else
            {
                for (int k = i0; k <= i1; k++)
                {
                    ymax = Math.Max(ymax, D.DpsAll[k]);
                }
            }
            // Rounded up so gridline labels fall on neat values.
            ymax = Nice(ymax);

            // horizontal grid
            for (int g = 0; g <= 4; g++)
            {
                // Gridlines at quarters of ymax, the baseline brighter.
                float y = plot.yMax - plot.height * g / 4f;
                Gfx.Fill(new Rect(plot.x, y, plot.width, 1f), new Color(1f, 1f, 1f, g == 0 ? 0.18f : 0.06f));
                T(new Rect(plot.x - 62f * u, y - 9f * u, 52f * u, 18f * u), Fmt.Short(ymax * g / 4.0), 12f, Txt.Faint, TextAnchor.MiddleRight);
            }

            // mark the highlighted span
            if (spanNow)
            {
                // A span narrower than 3 pixels is widened by 1.5 on each side so it stays
                // visible.
                float sa = Mathf.Max(plot.x, xOf(spanA)), sb = Mathf.Min(plot.xMax, xOf(spanB));
                if (sb - sa < 3f)
                {
                    sa -= 1.5f;
                    sb += 1.5f;
                }
                Gfx.Fill(new Rect(sa, plot.y, sb - sa, plot.height), A(Gfx.Amber, 0.12f));
                Gfx.Fill(new Rect(sa, plot.y, 1f, plot.height), Gfx.Amber);
                Gfx.Fill(new Rect(sb - 1f, plot.y, 1f, plot.height), Gfx.Amber);
            }

            // event clusters, with level ups as small ticks along the bottom of the icon lane
            MakeClusters(D.Evs, ev => ev.Kind != "level" && ev.Kind != "stage" && ev.Kind != "threat", plot.x, plot.width, 16f * u);
            // Level ups are too frequent for icons and are drawn as short ticks; Depth and Threat
            // events have their own shading and strip.
            foreach (Ev e in D.Evs)
            {
                if (e.Kind != "level" || e.T < v0 || e.T > v1)
                {
                    continue;
                }
                Gfx.Fill(new Rect(xOf(e.T), evArea.yMax - 5f * u, 1f, 5f * u), A(KindColor("level"), 0.55f));
            }

            // a tilted name label only where there is room
            int hotCluster = -1;
            // The hovered cluster is found first so its label can be brightened; the last match
            // wins.
            for (int q = 0; q < clusters.Count; q++)
            {
                if (Hot(new Rect(clusters[q].X - 10f * u, evArea.y + 2f * u, 20f * u, 20f * u)))
                {
                    hotCluster = q;
                }
            }
            // A label is skipped when it would start within 21 units of the last one drawn, so
            // tilted labels do not stack.
            float last = -999f;
            for (int q = 0; q < clusters.Count; q++)
            {
                Cluster c = clusters[q];
                if (c.Named == null || c.X - last < 21f * u)
                {
                    continue;
                }
                last = c.X;
                string txt = Txt.Clip(EvLabel(c.Named), 22) + (c.NamedCount > 1 ? "  +" + (c.NamedCount - 1) : "");
                // rotate about each tag's own start, so the row stays level
                Vector2 pivot = new Vector2(c.X - 3f * u, evArea.y - 4f * u);
                // The rotation is applied through GUI.matrix and restored right after, so it only
                // affects this label.
                Matrix4x4 saved = GUI.matrix;
                GuiXform.RotateAroundPivot(-35f, pivot);
                T(new Rect(pivot.x, pivot.y - 16f * u, 260f * u, 16f * u), txt, 12f, q == hotCluster ? Color.white : Txt.Main, TextAnchor.MiddleLeft);
                GUI.matrix = saved;
            }

            // the event markers themselves, after so the hovered one draws on top
            Gfx.Fill(new Rect(evArea.x, evArea.yMax, evArea.width, 1f), new Color(1f, 1f, 1f, 0.07f));
            // Markers are drawn after the labels so a marker is never covered by a label.
            for (int q = 0; q < clusters.Count; q++)
            {
                Cluster c = clusters[q];
                Rect r = new Rect(c.X - 10f * u, evArea.y + 2f * u, 20f * u, 20f * u);
                bool hot = q == hotCluster;
                IconBox(r, Icons.Get(KindIcon(c.Top.Kind)), KindColor(c.Top.Kind), hot, KindColor(c.Top.Kind));
                if (c.Evs.Count > 1)
                {
                    string nt = c.Evs.Count.ToString();
                    Rect nr = new Rect(r.xMax - 6f * u, r.y - 6f * u, Mathf.Max(12f * u, (nt.Length * 6 + 6) * u), 12f * u);
                    Gfx.Fill(nr, Gfx.Amber);
                    T(nr, nt, 9f, Gfx.Ink, TextAnchor.MiddleCenter, 1);
                }
                if (hot)
                {
                    Gfx.Fill(new Rect(c.X, plot.y, 1f, plot.height), A(KindColor(c.Top.Kind), 0.8f));
                    ShowTip(ClusterTip(c), r);
                }
            }

            // lines, the emphasised ones on top
            if (metric < 2)
            {
                // Non-emphasised lines are drawn first in grey and the emphasised ones last so
                // they sit on top.
                List<int> order = new List<int>();
                foreach (int j in D.Order)
                {
                    if (!drawn.Contains(j))
                    {
                        order.Add(j);
                    }
                }
                order.AddRange(drawn);
                foreach (int j in order)
                {
                    bool emphA = drawn.Contains(j);
                    int n = Series(j, i0, i1, plot, ymax, xOf);
                    // Dashed for the later sources of a shared colour.
                    float dLen = 0f, dGap = 0f;
                    if (emphA)
                    {
                        Dash(D.Sib[j], out dLen, out dGap);
                    }
                    // Emphasised lines are thicker when a single source is focused than when the
                    // top four are shown.
                    Gfx.Lines(bufA, n, emphA ? D.Col[j] : GreyLine, (emphA ? (emph >= 0 ? 3f : 2.25f) : 1.25f) * u, dLen, dGap);
                }
                if (metric == 0)
                {
                    EndLabels(drawn, i1, plot, ymax);
                }
            }
            else
            {
                // The type view stacks bands from the plot baseline in the same fixed order as the
                // ribbon on the Lanes page.
                int n = 0;
                int step = Step(i0, i1, plot.width);
                for (int k = i0; k <= i1 && n < bufA.Length; k += step)
                {
                    bufB[n] = new Vector2(xOf(D.T[k]), plot.yMax);
                    n++;
                }
                float[] stack = new float[n];
                foreach (int j in new int[] { 2, 0, 5, 3, 4, 1 })
                {
                    int c = 0;
                    float tot = 0f;
                    for (int k = i0; k <= i1 && c < n; k += step)
                    {
                        stack[c] += D.TypeDps[j][k];
                        tot += D.TypeDps[j][k];
                        bufA[c] = new Vector2(bufB[c].x, plot.yMax - plot.height * (float)(stack[c] / ymax));
                        c++;
                    }
                    if (tot <= 0f)
                    {
                        continue;
                    }
                    Gfx.Band(bufA, bufB, n, A(Names.DamageColor[j], 0.85f));
                    Gfx.Lines(bufA, n, PanelBg, 1.2f * u);
                    for (int m = 0; m < n; m++)
                    {
                        bufB[m] = bufA[m];
                    }
                }
            }

            // Depth tags, drawn over the lines so they are never hidden.
            for (int k = 0; k < D.Stages.Count; k++)
            {
                StageInfo sg = D.Stages[k];
                float x = xOf(sg.T0);
                // Tags for Depths starting outside the view, or too close to its right edge, are
                // skipped.
                if (x < plot.x - 1f || x > plot.xMax - 20f * u)
                {
                    continue;
                }
                // Short Depths get just their number so the tag fits.
                string txt = (xOf(sg.T1) - x > 70f * u) ? sg.Name : "" + (sg.Depth + 1);
                float cw = Txt.Width(txt, 1, Fs(11f)) + 26f * u;
                Rect tag = new Rect(x + 4f * u, plot.y + 6f * u, cw, 18f * u);
                bool hot = Hot(tag);
                Gfx.NotchFill(tag, 5f * u, hot ? C(0x2a2110) : A(PageBg, 0.9f));
                Gfx.NotchRim(tag, 5f * u, A(Gfx.Amber, hot ? 1f : 0.45f), 1f);
                Icons.Draw(new Rect(tag.x + 6f * u, tag.y + 3.5f * u, 11f * u, 11f * u), Ico.Depth, Gfx.Amber);
                T(new Rect(tag.x + 20f * u, tag.y, cw - 22f * u, tag.height), txt, 11f, Gfx.Amber, TextAnchor.MiddleLeft, 1);
                if (hot)
                {
                    tagHot = k;
                    spanNext = true;
                    spanNextA = sg.T0;
                    spanNextB = sg.T1;
                    ShowTip(StageTip(sg), tag);
                    if (Clicked(tag))
                    {
                        ZoomTo(sg);
                    }
                }
            }

            // hover: one tip listing every series at that moment, and the matching dots
            if (plot.Contains(mouse))
            {
                // The sample tip is suppressed while a Depth tag is hovered, so the tag's own tip
                // shows.
                if (tagHot < 0 && D.K > 0)
                {
                    int k = NearestK(v0 + span * (mouse.x - plot.x) / plot.width);
                    float px = xOf(D.T[k]);
                    Gfx.Fill(new Rect(px, plot.y, 1f, plot.height), new Color(1f, 1f, 1f, 0.55f));
                    TipData tip = new TipData { Title = Fmt.Time(D.T[k]), Sub = "Depth " + (run.Samples[k].Depth + 1) + "  ·  Threat: " + run.Samples[k].Threat, Icon = Icons.Get(Ico.Clock), IconTint = Txt.Dim };
                    var rows = new List<KeyValuePair<double, int>>();
                    if (metric < 2)
                    {
                        foreach (int j in D.Order)
                        {
                            double v = metric == 0 ? Cum(run.Samples[k], j) : D.Dps[j][k];
                            if (v > 0.0)
                            {
                                rows.Add(new KeyValuePair<double, int>(v, j));
                            }
                        }
                        rows.Sort((a, b) => b.Key.CompareTo(a.Key));
                        // Lists at most seven sources with a value above zero, largest first, with
                        // dashed keys marked as on the graph.
                        for (int i = 0; i < rows.Count && i < 7; i++)
                        {
                            bool dash = D.Sib[rows[i].Value] > 0;
                            tip.Key(Fmt.Full(rows[i].Key), run.Sources[rows[i].Value].Name, D.Col[rows[i].Value], dash);
                        }
                        foreach (int j in drawn)
                        {
                            double v = metric == 0 ? Cum(run.Samples[k], j) : D.Dps[j][k];
                            Vector2 p = new Vector2(px, plot.yMax - plot.height * (float)(v / ymax));
                            Gfx.Disc(p, 5.5f * u, PanelBg);
                            Gfx.Disc(p, 4f * u, D.Col[j]);
                        }
                    }
                    else
                    {
                        for (int y = 0; y < 6; y++)
                        {
                            if (D.TypeDps[y][k] > 0f)
                            {
                                rows.Add(new KeyValuePair<double, int>(D.TypeDps[y][k], y));
                            }
                        }
                        rows.Sort((a, b) => b.Key.CompareTo(a.Key));
                        foreach (KeyValuePair<double, int> row in rows)
                        {
                            tip.Key(Fmt.Full(row.Key), Names.Damage[row.Value], Names.DamageColor[row.Value], false);
                        }
                        // And the total the type parts add up to.
                        tip.Row(Fmt.Full(D.DpsAll[k]), Filtered ? "Shown Sources" : "All Sources", Icons.Get(Ico.Dps), Txt.Value);
                    }
                    // A moment with no damage still gets a row so the tip is not empty.
                    if (tip.Rows.Count == 0)
                    {
                        tip.Row("", "Nothing happened here", null, Txt.Dim);
                    }
                    ShowTip(tip, new Rect(px, plot.y + 30f * u, 1f, 1f));
                }
            }

            // threat ticks under the plot
            Rect threat = R(CX, 536f, PW, 16f);
            ThreatSteps(threat, i0, i1, xOf, 0.75f);
            // A label for the Threat strip.
            Rect tlab = new Rect(threat.x - 62f * u, threat.y - 2f * u, 56f * u, 20f * u);
            Icons.Draw(new Rect(tlab.x + 2f * u, tlab.y + 4f * u, 12f * u, 12f * u), Ico.Threat, Threat);
            T(new Rect(tlab.x + 17f * u, tlab.y, 40f * u, tlab.height), "Threat", 11f, C(0xff8f66), TextAnchor.MiddleLeft, 1);
            if (Hot(tlab) || Hot(threat))
            {
                // The strip's tip explains the bar scale and lists each Depth's highest Threat.
                TipData ttip = new TipData { Title = "Threat", Sub = "Bar height is the Threat level, 0 to " + D.ThreatTop + ".", Icon = Icons.Get(Ico.Threat), IconTint = Threat, Accent = Threat };
                foreach (StageInfo sg in D.Stages)
                {
                    ttip.Row(ThreatReach(sg), sg.Name + " Max Threat", Icons.Get(Ico.Threat), Threat);
                }
                ttip.Note = ThreatNote(D);
                ShowTip(ttip, Hot(tlab) ? tlab : new Rect(mouse.x, threat.y, 1f, 1f));
            }

            // axis ticks
            AxisTicks(R(CX, 558f, PW, 16f), xOf, plot);
            T(R(516f, 606f, 1040f, 16f), "Hover the graph for exact values, or hover an icon or Depth tag to see what happened there. Mouse wheel zooms and Home resets.", 11f, Txt.Faint);
        }
        #endregion

        // Zooms the visible window with the wheel, about the time under the cursor.
        private static void Zoom(Rect plot)
        {
            float mt = Mathf.Lerp(v0, v1, (mouse.x - plot.x) / plot.width);
            float frac = (mt - v0) / Mathf.Max(0.01f, v1 - v0);
            // Wheel down widens the window by 1.25, wheel up narrows it by 0.8, kept between 20
            // seconds (or the run length if shorter) and the run length. The time under the cursor
            // keeps its place: view 0 to 100 with the cursor at 50%, zooming in gives width 80 and
            // a view of 10 to 90.
            float want = Mathf.Clamp((v1 - v0) * (wh > 0f ? 1.25f : 0.8f), Mathf.Min(20f, D.Dur), D.Dur);
            v0 = Mathf.Clamp(mt - want * frac, 0f, D.Dur - want);
            v1 = v0 + want;
            wh = 0f;
        }

        // Zooming to a Depth always shows at least 10 s, ending at the run's end at the latest.
        private static void ZoomTo(StageInfo sg)
        {
            // A Depth from 300 to 305 in a 1000 second run shows 300 to 310; one from 992 to 995
            // shows 990 to 1000.
            v1 = Mathf.Min(Mathf.Max(sg.T1, sg.T0 + 10f), D.Dur);
            v0 = Mathf.Max(0f, Mathf.Min(sg.T0, v1 - 10f));
        }

        private static string ThreatReach(StageInfo sg)
        {
            // Formats the highest Threat and how long after the Depth began it was reached, or
            // just "0".
            return sg.Threat > 0 ? sg.Threat + ", " + Fmt.Time(sg.ReachT - sg.T0) + " into the Depth" : "0";
        }

        private static int FirstThreat(Data d, StageInfo sg)
        {
            // First sample after the Depth's start that belongs to it; 0 when there is none.
            foreach (Sample s in d.Run.Samples)
            {
                if (s.T > sg.T0 && s.Depth == sg.Depth)
                {
                    return s.Threat;
                }
            }
            return 0;
        }

        #region events
        private static Ico KindIcon(string k)
        {
            // Any unknown kind falls through to the level up icon.
            switch (k)
            {
                case "stage": return Ico.Depth;
                case "boss": return Ico.Boss;
                case "objective": return Ico.Objective;
                case "secondary": return Ico.Secondary;
                case "pod": return Ico.Pod;
                case "weapon": return Ico.Weapon;
                case "artifact": return Ico.Artifact;
                case "damagetype": return Ico.Swap;
                case "overclock": return Ico.Overclock;
                case "threat": return Ico.Threat;
                default: return Ico.Level;
            }
        }

        private static Color KindColor(string k)
        {
            // Any unknown kind falls through to the default grey.
            switch (k)
            {
                case "stage": return Gfx.Amber;
                case "boss": return C(0xff5a4e);
                case "objective": return C(0x5be38a);
                case "secondary": return C(0x3ed1b8);
                case "pod": return C(0xdce4e7);
                case "weapon": return C(0xffd936);
                case "artifact": return C(0xc58bff);
                case "damagetype": return C(0x7fd4ff);
                case "overclock": return C(0xff8a3d);
                case "threat": return Threat;
                default: return C(0x8fa3aa);
            }
        }

        // Higher wins when a cluster has more than one kind in it. Level up is the
        // busiest and carries no name, so it never decides what the tip titles.
        private static int Prio(string k)
        {
            switch (k)
            {
                // Depth changes outrank everything, then objectives and pods, then loadout, then
                // overclocks and Threat.
                case "stage": return 4;
                case "boss": case "objective": case "secondary": case "pod": return 3;
                case "weapon": case "artifact": case "damagetype": return 2;
                case "overclock": case "threat": return 1;
                default: return 0; // level up
            }
        }

        private static string KindName(string k)
        {
            switch (k)
            {
                case "stage": return "New Depth";
                case "boss": return "Boss";
                case "objective": return "Objective Complete";
                case "secondary": return "Secondary Objective";
                case "pod": return "Pods";
                case "weapon": return "New Weapon";
                case "artifact": return "Artifact";
                case "damagetype": return "Damage Type Change";
                case "overclock": return "Overclock";
                case "threat": return "Threat Up";
                default: return "Level Up";
            }
        }

        // The text after the first of the marks found, or null.
        private static string After(string t, params string[] marks)
        {
            foreach (string m in marks)
            {
                // The marks are tried in order and the first one found wins, not the earliest
                // position.
                int i = t.IndexOf(m, StringComparison.Ordinal);
                if (i >= 0)
                {
                    return t.Substring(i + m.Length);
                }
            }
            return null;
        }

        // The text before the last occurrence of the first mark found past the start, or null.
        private static string Before(string t, params string[] marks)
        {
            foreach (string m in marks)
            {
                int i = t.LastIndexOf(m, StringComparison.Ordinal);
                // A mark at position 0 is ignored, so an empty prefix never comes back.
                if (i > 0)
                {
                    return t.Substring(0, i);
                }
            }
            return null;
        }

        // The name, with the part that is only noise to a reader dropped.
        private static string EvLabel(Ev ev)
        {
            string t = ev.Text ?? "";
            switch (ev.Kind)
            {
                case "weapon": return After(t, "New Weapon: ", "New weapon: ") ?? t;
                case "artifact": return After(t, "Artifact: ") ?? t;
                case "stage":
                    // "Stage 3" becomes "Depth 3"; other texts pass unchanged.
                    return t.StartsWith("Stage ") ? "Depth " + t.Substring(6) : t;
                case "objective": return "Main Objective Completed";
                case "secondary": return "Secondary Objective Completed";
                case "level": return Before(t, " Level: ", " level ") ?? t;
                case "overclock": return (Before(t, " Overclock: ", " overclock: ") ?? t) + " Overclock";
                case "damagetype":
                {
                    string name = Before(t, ": ");
                    string pair = After(t, ": Changed from ", ": ");
                    string to = pair != null ? After(pair, " to ") : null;
                    // "Gun: Changed from A to B" gives name "Gun", pair "A to B" and to "B";
                    // cutting " to B" off pair leaves "A". If any part is missing the raw text is
                    // returned.
                    return name != null && pair != null && to != null ? name + ": Changed from " + pair.Substring(0, pair.Length - to.Length - 4) + " to " + to : t;
                }
                case "boss": return t == "Boss spawned" ? "Boss Spawned" : (t == "Boss killed" ? "Boss Killed" : t);
                case "pod":
                    if (t == "Entered the drop pod")
                    {
                        return "Ended the Depth by entering the Drop Pod";
                    }
                    // " landed" is 7 characters, so "X landed" becomes "X Landed".
                    return t.EndsWith(" landed") ? t.Substring(0, t.Length - 7) + " Landed" : t;
            }
            return t;
        }

        // The kind of an event as a heading, naming what leveled up where known.
        private static string EvKind(Ev ev)
        {
            if (ev.Kind == "level")
            {
                // Names what leveled up from the text after the level mark, else the generic
                // heading.
                string who = After(ev.Text ?? "", " Level: ", " level ");
                return who != null ? "Level Up: " + who : KindName(ev.Kind);
            }
            return ev.Kind == "overclock" ? EvDetail(ev) : KindName(ev.Kind);
        }

        // One heading and its value for an event's row in a tip.
        private static void EvRow(Ev ev, out string label, out string value)
        {
            string t = ev.Text ?? "";
            value = null;
            switch (ev.Kind)
            {
                case "weapon":
                case "artifact":
                case "stage":
                    label = KindName(ev.Kind);
                    value = EvLabel(ev);
                    return;
                case "level":
                    // Level text yields the part after the mark as value and the part before it as
                    // label.
                    value = After(t, " Level: ", " level ");
                    label = value != null ? EvLabel(ev) + " Level" : EvLabel(ev);
                    return;
                case "overclock":
                    string who = Before(t, " Overclock: ", " overclock: ");
                    label = who != null ? who + " Overclock" : "Overclock";
                    value = EvDetail(ev);
                    return;
                case "damagetype":
                    string weapon = Before(t, ": ");
                    string pair = After(t, ": Changed from ", ": ");
                    string to = pair != null ? After(pair, " to ") : null;
                    if (weapon != null && pair != null && to != null)
                    {
                        label = weapon + " Damage Type";
                        value = pair.Substring(0, pair.Length - to.Length - 4) + " to " + to;
                        return;
                    }
                    label = t;
                    return;
                case "threat":
                    label = "Threat";
                    value = After(t, "Threat ") ?? t;
                    return;
                default:
                    label = EvLabel(ev);
                    return;
            }
        }

        // An overclock's name and detail, split from its internal name into words.
        private static string EvDetail(Ev ev)
        {
            string t = ev.Text ?? "";
            if (ev.Kind != "overclock")
            {
                return t;
            }
            string body = After(t, " Overclock: ", " overclock: ") ?? t;
            // A leading single character and space are dropped before splitting. "OverclockBigBoom
            // extra" yields "BigBoom", which becomes "Big Boom: extra".
            string[] words = (body.Length > 2 && body[1] == ' ' ? body.Substring(2) : body).Split(' ');
            string frag = words[0];
            if (!frag.StartsWith("Overclock") && !frag.StartsWith("OC"))
            {
                return body;
            }
            // The prefixes are tried in order, so "OCPlayer" is removed whole before the shorter
            // "OC" could match.
            foreach (string cut in new[] { "Overclock", "OCPlayer", "OC" })
            {
                if (frag.StartsWith(cut))
                {
                    frag = frag.Substring(cut.Length);
                    break;
                }
            }
            StringBuilder sb = new StringBuilder(Camel(frag));
            for (int i = 1; i < words.Length; i++)
            {
                sb.Append(i == 1 ? ": " : " ").Append(Camel(words[i]));
            }
            return sb.ToString().Trim();
        }

        private static string Camel(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A space goes before an uppercase letter that follows a lowercase one:
                // "BigBoomGun" becomes "Big Boom Gun", while "ABCd" stays joined.
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1]))
                {
                    sb.Append(' ');
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // Weapons and Artifacts get a name label on the graph.
        private static bool Named(Ev ev)
        {
            // These two kinds are the only ones that get a tilted name label over the graph.
            return ev.Kind == "weapon" || ev.Kind == "artifact";
        }
        #endregion
    }
}
