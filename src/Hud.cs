/*
 * Draws a damage meter overlay with Unity's immediate-mode GUI. OnGUI hides it unless settings,
 * the run and the game state allow it. It sends every non-repaint event to Mouse, for dragging and
 * the lock badge. On repaint it rebuilds the row data at most every quarter second and then draws.
 * Rebuild sorts the run's sources into the fixed Rows array and summary chips, and BuildStatus
 * does the same for status applications into SRows. Draw lays everything out in scaled units,
 * records the screen-pixel panel and lock rectangles that Mouse tests on later events, and tracks
 * one hovered element, which MakeTip turns into a tooltip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace DamageTracker;

/// <summary>
/// All state is static and lives across frames, so each field keeps whatever the last Rebuild, Draw
/// or Mouse call left in it.
/// </summary>
internal static class Hud
{
    /// <summary>
    /// One summary chip in the header strip. Id, not the array position, picks the tooltip in
    /// MakeTip: 0 crit rate, 1 multi crit rate, 2 threat, 3 depth.
    /// </summary>
    private struct Chip { public Ico Icon; public Color Tint; public string Text; public int Id; }
    /// <summary>
    /// One damage row with every string formatted at rebuild time, so the per-frame Draw only
    /// copies text. Mix is the per-type split the bar is painted with, and Src is the record
    /// MakeTip reads when the row is hovered.
    /// </summary>
    private struct Row
    {
        public string Name, Total, Dps, Pct, Crit;
        public float Fill;
        public Color Col;
        public int Type;
        public double[] Mix;
        public Icon Chip;
        public SourceRec Src;
    }
    /// <summary>
    /// The status panel's row: Stacks is the total applications, Rate the applications per second,
    /// and Mix the applications folded into the six damage-type buckets.
    /// </summary>
    private struct StatRow
    {
        public string Name, Stacks, Rate, Pct;
        public float Fill;
        public Color Col;
        public int Type;
        public double[] Mix;
        public Icon Chip;
        public SourceRec Src; // the record the tooltip reports against
    }
    /// <summary>
    /// Fixed capacities that Rebuild and BuildStatus cap their row counts at, whatever the settings
    /// ask for. Four chips is exactly the number of chip kinds Rebuild can add.
    /// </summary>
    private static readonly Row[] Rows = new Row[24];
    private static readonly StatRow[] SRows = new StatRow[12];
    private static readonly Chip[] Chips = new Chip[4];
    /// <summary>
    /// Reused lists, cleared at the start of each rebuild so no frame allocates a new list.
    /// </summary>
    private static readonly List<SourceRec> Sorted = new List<SourceRec>();
    private static readonly List<SourceRec> StatList = new List<SourceRec>();
    /// <summary>
    /// Counts of valid leading entries in Rows, SRows and Chips. Entries past these counts are
    /// stale from earlier rebuilds and are never drawn.
    /// </summary>
    private static int nRows, nStat, nChips;
    private static readonly TextStyles Styles = new TextStyles();

    /// <summary>
    /// hovered and lockShown are set by Draw. dragging is set and cleared by Mouse, EndDrag,
    /// Release and Abort.
    /// </summary>
    private static bool dragging, hovered, lockShown;
    /// <summary>
    /// grab is the offset from the mouse to the panel's corner and dragPos the corner's position
    /// during a drag, both in screen pixels. lastPos is the last drawn corner in unscaled units,
    /// after clamping.
    /// </summary>
    private static Vector2 grab, dragPos, lastPos;
    /// <summary>
    /// Both rectangles are stored in screen pixels, already multiplied by the scale, so Mouse can
    /// test raw event positions against them.
    /// </summary>
    private static Rect panelRect, lockRect;
    /// <summary>
    /// Unscaled time at which the next Rebuild is due.
    /// </summary>
    private static float nextBuild;
    private static Run tipRun;     // run whose sources the open tooltip reads from
    private static Run drawnRun;   // run whose first HUD frame was already timed

    /// <summary>
    /// Called for every GUI event. Only Repaint events rebuild or draw; all other events go to
    /// Mouse.
    /// </summary>
    public static void OnGUI()
    {
        var st = Tracker.State;
        bool shop = st == GameController.EGameState.DropPod;
        // The meter shows only while enabled with a run. The state must also be ExecutingCore, or
        // DropPod when ShowInShop is on. Otherwise Release ends any drag, keeping its position,
        // and drops the input block.
        if (!Settings.Enabled.Value || Tracker.Run == null || (st != GameController.EGameState.ExecutingCore && (!shop || !Settings.ShowInShop.Value)))
        {
            Release();
            return;
        }
        // A zero time scale counts as paused.
        bool paused = Time.timeScale <= 0f;
        if (Settings.HideWhenPaused.Value && paused && !shop)
        {
            Release();
            return;
        }
        // idle marks the interactive mode, paused or in the shop, where the panel takes clicks and
        // shows the lock badge, the hint line and tooltips.
        bool idle = paused || shop;

        Event e = Event.current;
        if (e.type != EventType.Repaint)
        {
            Mouse(e, idle);
            return;
        }

        long t0 = Perf.T();
        // draw0 is nonzero only on the first repaint after the run changes. The run's first frame
        // is therefore timed and logged exactly once.
        long draw0 = ReferenceEquals(drawnRun, Tracker.Run) ? 0 : Stopwatch.GetTimestamp();
        // Uses unscaled time so rebuilds keep happening while the game is paused.
        if (Time.unscaledTime >= nextBuild)
        {
            nextBuild = Time.unscaledTime + 0.25f;
            Rebuild();
            Perf.Add(Sec.Rebuild, t0);
            // t0 restarts so the HudDraw section excludes the rebuild's cost.
            t0 = Perf.T();
        }
        Draw(idle);
        // Flags UiBlock.Hud only while interactive and the mouse is over the panel or a drag is
        // under way.
        UiBlock.Set(UiBlock.Hud, idle && (hovered || dragging));
        Perf.Add(Sec.HudDraw, t0);

        if (draw0 != 0)
        {
            drawnRun = Tracker.Run;
            if (Settings.DebugLog.Value)
                Plugin.L.LogInfo($"First HUD frame of the run took {(Stopwatch.GetTimestamp() - draw0) * Perf.Ms:0.0} ms");
        }
    }

    /// <summary>
    /// Clears every interaction flag and the input block. Unlike Release, it does not turn a drag
    /// in progress into saved anchor settings.
    /// </summary>
    public static void Abort()
    {
        dragging = hovered = lockShown = false;
        UiBlock.Set(UiBlock.Hud, false);
    }

    /// <summary>
    /// Handles non-repaint events against the rectangles the previous Draw stored.
    /// </summary>
    private static void Mouse(Event e, bool idle)
    {
        // Outside interactive mode, a drag that was under way is finished and saved, and nothing
        // else is handled.
        if (!idle)
        {
            if (dragging) EndDrag();
            return;
        }
        Vector2 m = e.mousePosition;
        if (e.type == EventType.MouseDown && e.button == 0)
        {
            // The button covers the panel corner, so check it before the panel.
            if (lockShown && lockRect.Contains(m))
            {
                Settings.Locked.Value = !Settings.Locked.Value;
                e.Use();
                return;
            }
            // A drag starts only while unlocked and only inside the panel. The lock check comes
            // first, so a click on the badge toggles it and never starts a drag.
            if (!Settings.Locked.Value && panelRect.Contains(m))
            {
                float s = Settings.Scale.Value;
                dragging = true;
                // Converts the drawn corner into screen pixels and keeps the mouse's offset from
                // it, so the panel does not jump to the cursor. Example: lastPos (100, 50) at
                // scale 1.5 gives dragPos (150, 75); a click at (160, 80) gives grab (10, 5).
                dragPos = lastPos * s;
                grab = m - dragPos;
                e.Use();
            }
        }
        else if (e.type == EventType.MouseDrag && dragging)
        {
            dragPos = m - grab;
            e.Use();
        }
        else if (e.type == EventType.MouseUp && dragging)
        {
            EndDrag();
            e.Use();
        }
    }

    /// <summary>
    /// Saves the anchor from lastPos, the clamped position Draw last used, rather than the raw
    /// dragPos. A drop past the screen edge is therefore stored at the edge.
    /// </summary>
    private static void EndDrag()
    {
        dragging = false;
        float s = Settings.Scale.Value;
        // Stores the anchor as a fraction of the screen size, clamped to 0..1. Example: lastPos.x
        // 200 at scale 1.5 on a 1920-pixel screen gives 300 / 1920 = 0.156. Max(1, ...) keeps a
        // zero screen size from dividing by zero.
        Settings.AnchorX.Value = Mathf.Clamp01(lastPos.x * s / Mathf.Max(1, Screen.width));
        Settings.AnchorY.Value = Mathf.Clamp01(lastPos.y * s / Mathf.Max(1, Screen.height));
    }

    /// <summary>
    /// Used whenever the meter stops being drawn: it keeps a drag's final position and clears the
    /// hover, lock-badge and input-block state.
    /// </summary>
    private static void Release()
    {
        if (dragging) EndDrag();
        hovered = lockShown = false;
        UiBlock.Set(UiBlock.Hud, false);
    }

    // The first frame of a run rebuilds and measures the whole panel, which is the single slowest
    // moment of a run. Do that cost here instead, off screen, so nobody sees it and nobody pays it
    // at the start of combat.
    public static void Warm()
    {
        long t0 = Stopwatch.GetTimestamp();
        // Builds the text styles here, too, if they are out of date.
        if (Styles.Dirty()) Styles.Build();

        long t1 = Stopwatch.GetTimestamp();
        // Every warm-up draw goes to this rectangle far off the top-left of the screen, so nothing
        // shows.
        Rect off = new Rect(-4000, -4000, 240, 24);
        // Draw every shape the panel uses once.
        Gfx.Fill(off, Color.black);
        Gfx.AmberBar(off, 8f);
        Gfx.NotchRim(off, 8f, Gfx.Amber, 1f);
        Gfx.TypedBar(off, WarmMix, 0, Color.white, 0.8f);
        Gfx.Disc(off.center, 4f, Color.white);
        Texture dec = Icons.DecoTex(Deco.Fade);
        if (dec != null) Gfx.Tex(off, dec, Color.black);
        Bracket(off.x, off.y, off.height);

        // Then every text style the panel uses, timing each.
        long t2 = Stopwatch.GetTimestamp();
        StringBuilder parts = new StringBuilder();
        long tp = Stopwatch.GetTimestamp();
        // Appends the label and the milliseconds since the previous lap to parts, then moves the
        // lap start to now.
        void Lap(string what)
        {
            long now = Stopwatch.GetTimestamp();
            parts.Append(parts.Length > 0 ? ", " : "").Append(what).Append(' ').Append(((now - tp) * Perf.Ms).ToString("0.0"));
            tp = now;
        }
        // A plain label drawn straight through the style.
        try { Styles.Body.Draw(off, new GUIContent("Warm up 0123456789 %.,"), false, false, false, false); }
        catch (Exception) { }
        Lap("first plain label");
        Styles.Draw(off, "Warm up 0123456789 %.,", Styles.Body, Styles.BodyD);
        Lap("body");
        Styles.Draw(off, "Warm up 0123456789 %.,", Styles.Num, Styles.NumD);
        Lap("numbers");
        Styles.Draw(off, "Warm up 0123456789 %.,", Styles.Head, Styles.HeadD);
        Lap("header");
        Styles.Draw(off, "Warm up 0123456789 %.,", Styles.ColL, Styles.ColLD);
        Styles.Draw(off, "Warm up 0123456789 %.,", Styles.ColR, Styles.ColRD);
        Lap("columns");
        Styles.Draw(off, "Warm up 0123456789 %.,", Styles.Small, Styles.SmallD);
        Lap("small");
        // The shaded labels too.
        TextStyles.Lbl(off, "Warm up 0123456789 %.,", Styles.HeadK);
        TextStyles.Lbl(off, "Warm up 0123456789 %.,", Styles.NumK);
        Lap("ink");
        // The measured and drawn text of the review.
        Txt.Width("Warm up 0123456789 %.,", 0, 14);
        Txt.Draw(off, "Warm up 0123456789 %.,", 1, 14, Color.white, TextAnchor.MiddleLeft, false);
        Lap("review text");

        // Every icon once.
        long t3 = Stopwatch.GetTimestamp();
        // Casts each index from 0 to 35 to Ico and draws that icon once.
        for (int i = 0; i < 36; i++) Icons.Draw(off, Icons.Get((Ico)i), Color.white);
        long t4 = Stopwatch.GetTimestamp();
        // The chart's lines and area, at points that cannot show.
        Gfx.Lines(WarmPts, 3, Color.white, 2f, 4f, 3f);
        Gfx.Area(WarmPts, 3, -3900f, Color.white);
        long t5 = Stopwatch.GetTimestamp();
        // And a tooltip.
        TipData warm = new TipData { Title = "Warm up", Sub = "Warm up 0123456789 %.,", Note = "Warm up 0123456789 %.,", Icon = Icons.Get(Ico.Dps) };
        warm.Row("1", "Warm Up", Icons.Get(Ico.Dps));
        // The tooltip is anchored to the off-screen rectangle and bounded by a large rectangle
        // that is also off screen.
        TipBox.Draw(warm, off, new Rect(-6000, -6000, 3000, 3000), 1f);
        long t6 = Stopwatch.GetTimestamp();
        // The breakdown splits the total at the timestamps taken between stages, and parts adds
        // the per-style laps.
        if (Settings.DebugLog.Value)
            Plugin.L.LogInfo($"Warm up took {(t6 - t0) * Perf.Ms:0.0} ms (styles {(t1 - t0) * Perf.Ms:0.0}, shapes {(t2 - t1) * Perf.Ms:0.0}, text {(t3 - t2) * Perf.Ms:0.0}, icons {(t4 - t3) * Perf.Ms:0.0}, lines {(t5 - t4) * Perf.Ms:0.0}, tooltip {(t6 - t5) * Perf.Ms:0.0}); text: {parts}");
    }
    /// <summary>
    /// Six equal shares, matching the six-slot Mix arrays the bars are drawn with.
    /// </summary>
    private static readonly double[] WarmMix = { 1, 1, 1, 1, 1, 1 };
    private static readonly Vector2[] WarmPts = { new Vector2(-4000, -4000), new Vector2(-3900, -3950), new Vector2(-3800, -3990) };
    /// <summary>
    /// Indexed 1 to 6 by status kind, as BuildStatus fills it; slot 0 is never written.
    /// </summary>
    private static readonly double[] StatTot = new double[7];
    /// <summary>
    /// Reused by EnvTip to sort a hazard's parts without allocating a list.
    /// </summary>
    private static readonly List<KeyValuePair<string, double>> PartList = new List<KeyValuePair<string, double>>();

    /// <summary>
    /// Called at most every quarter second from OnGUI. It produces every string and fill Draw uses,
    /// so Draw does no formatting of its own.
    /// </summary>
    private static void Rebuild()
    {
        // Settings edited in the menu apply here, in play, without a restart.
        if (Styles.Dirty()) Styles.Build();

        // The tracker is refreshed before the run is read, and tipRun pins the run that hover
        // tooltips report against until the next rebuild.
        Tracker.Refresh();
        Run run = Tracker.Run;
        tipRun = run;
        Sorted.Clear();
        bool byDps = Settings.SortBy.Value == "DPS";
        double total = run.Total;
        double barMax = 0;
        double minShare = Settings.MinPercent.Value;
        // Insertion sort, descending by DPS or total. Only strictly smaller keys are shifted, so
        // ties keep the run's source order.
        foreach (var s in run.Sources)
        {
            if (s.Total <= 0) continue;
            // Drops sources with no damage and those under MinPercent of the run total. Example:
            // with a total of 1000 and MinPercent 1, a source with 9 damage (0.9%) is left out.
            if (total > 0 && s.Total / total * 100.0 < minShare) continue;
            double key = byDps ? s.Dps : s.Total;
            int i = Sorted.Count;
            Sorted.Add(s);
            while (i > 0 && (byDps ? Sorted[i - 1].Dps : Sorted[i - 1].Total) < key)
            {
                Sorted[i] = Sorted[i - 1];
                i--;
            }
            Sorted[i] = s;
        }
        // The row count is capped by the sorted sources, the MaxRows setting and the 24-slot
        // array.
        nRows = Mathf.Min(Sorted.Count, Mathf.Min(Settings.MaxRows.Value, Rows.Length));
        bool byShare = Settings.BarBasis.Value == "Share of total";
        // The shares must sum to 100, so they come from the whole table, not the rows that fit.
        if (nRows > 0) barMax = byDps ? Sorted[0].Dps : Sorted[0].Total;
        for (int i = 0; i < nRows; i++)
        {
            SourceRec s = Sorted[i];
            double key = byDps ? s.Dps : s.Total;
            double pct = total > 0 ? s.Total / total * 100.0 : 0;
            // Reuses the slot's Mix array from the previous rebuild and copies the source's six
            // per-type damage values into it.
            double[] mix = Rows[i].Mix ?? new double[6];
            Array.Copy(s.Dmg, mix, 6);
            Rows[i] = new Row
            {
                Mix = mix,
                Name = s.Name,
                Col = ChipColor(s),
                Type = s.Type,
                Chip = ChipIcon(s),
                Src = s,
                Total = Fmt.Num(s.Total),
                Dps = Fmt.Num(s.Dps),
                Pct = Fmt.Pct(pct),
                Fill = byShare ? (float)(pct / 100.0) : (barMax > 0 ? (float)(key / barMax) : 0f),
                Crit = s.Kind == Kind.Weapon && s.Hits > 0 ? Fmt.Pct(s.Crits * 100.0 / s.Hits) : ""
            };
        }

        // The clock is floored at one second, so an early run or a zero clock never divides by
        // zero. Example: at 0.3 s, a total of 600 shows DPS 600.
        float secs = Mathf.Max(1f, Tracker.Clock);
        sub = "Total: " + Fmt.Num(total) + "  ·  DPS: " + Fmt.Num(total / secs);

        nChips = 0;
        // The crit and multi crit chips exist only once there have been rolls. Threat is always
        // added, and depth is added when it is zero or more, shown one-based. At most four chips
        // are added, matching the array.
        if (run.Rolls > 0)
        {
            Chips[nChips++] = new Chip { Icon = Ico.Crit, Tint = Color.white, Text = Fmt.Pct(run.Crits * 100.0 / run.Rolls), Id = 0 };
            Chips[nChips++] = new Chip { Icon = Ico.SuperCrit, Tint = Txt.Value, Text = Fmt.Pct(run.Supers * 100.0 / run.Rolls), Id = 1 };
        }
        Chips[nChips++] = new Chip { Icon = Ico.Threat, Tint = new Color(1f, 0.42f, 0.22f), Text = Tracker.CurThreat.ToString(), Id = 2 };
        if (Tracker.Depth >= 0) Chips[nChips++] = new Chip { Icon = Ico.Depth, Tint = Gfx.Amber, Text = $"Depth {Tracker.Depth + 1}", Id = 3 };
        BuildStatus(run);
    }

    /// <summary>
    /// Header summary lines for the two panels, rebuilt with the rows.
    /// </summary>
    private static string sub = "", statSub = "";

    /// <summary>
    /// nStat is reset first, so a disabled status panel, or a run with no applications, leaves the
    /// panel hidden in Draw.
    /// </summary>
    private static void BuildStatus(Run run)
    {
        nStat = 0;
        if (!Settings.ShowStatus.Value) return;

        var list = StatList;
        list.Clear();
        double statTotal = 0;
        Array.Clear(StatTot, 0, StatTot.Length);
        // The first pass sums all applications and the per-kind totals for kinds 1 to 6, which the
        // share filter below needs.
        foreach (var s in run.Sources)
        {
            if (s.Applied <= 0) continue;
            statTotal += s.Applied;
            for (int k = 1; k < 7; k++) StatTot[k] += s.Status[k];
        }
        if (statTotal <= 0) return;

        bool byRate = Settings.StatusSortBy.Value != "Total";
        float minShare = Settings.StatusMinPercent.Value;
        foreach (var s in run.Sources)
        {
            if (s.Applied <= 0) continue;
            // A source is kept if its overall share reaches the minimum, or if its share of any
            // single status kind does. Example: with a 5% minimum, a source at 2% overall that
            // made 40% of all Freezes is kept.
            bool keep = s.Applied / statTotal * 100.0 >= minShare;
            for (int k = 1; k < 7 && !keep; k++)
                keep = StatTot[k] > 0 && s.Status[k] / StatTot[k] * 100.0 >= minShare;
            if (!keep) continue;
            // Any StatusSortBy value other than "Total" sorts by rate. The insertion sort keeps
            // ties in source order, as in Rebuild.
            double key = byRate ? s.StackRate : s.Applied;
            int i = list.Count;
            list.Add(s);
            while (i > 0 && (byRate ? list[i - 1].StackRate : list[i - 1].Applied) < key) { list[i] = list[i - 1]; i--; }
            list[i] = s;
        }
        nStat = Mathf.Min(list.Count, Mathf.Min(Settings.StatusRows.Value, SRows.Length));
        double barMax = nStat > 0 ? (byRate ? list[0].StackRate : list[0].Applied) : 0;
        bool byShare = Settings.StatusBarBasis.Value == "Share of total";
        float secs = Mathf.Max(1f, Tracker.Clock);
        statSub = "Total: " + Fmt.Num(statTotal) + "  ·  APS: " + Fmt.Num(statTotal / secs);
        for (int i = 0; i < nStat; i++)
        {
            SourceRec s = list[i];
            // The reused Mix array is cleared, then each status kind's count is added to the
            // damage-type bucket Names.StatusType maps it to. Kinds mapped to a negative bucket
            // are left out of the bar.
            double[] mix = SRows[i].Mix ?? new double[6];
            Array.Clear(mix, 0, 6);
            for (int k = 1; k < 7; k++)
            {
                int b = Names.StatusType[k];
                if (b >= 0) mix[b] += s.Status[k];
            }
            double pct = s.Applied / statTotal * 100.0;
            double key = byRate ? s.StackRate : s.Applied;
            SRows[i] = new StatRow
            {
                Name = s.Name,
                Stacks = Fmt.Num(s.Applied),
                Rate = Fmt.Num(s.StackRate),
                Pct = Fmt.Pct(pct),
                Fill = byShare ? (float)(pct / 100.0) : (barMax > 0 ? (float)(key / barMax) : 0f),
                Mix = mix,
                Type = s.Type,
                Col = ChipColor(s),
                Chip = ChipIcon(s),
                Src = s
            };
        }
    }

    /// <summary>
    /// Lays out and paints the panel in unscaled units under a scaling GUI matrix. Positions kept
    /// for mouse tests are converted back to screen pixels with sc.
    /// </summary>
    private static void Draw(bool idle)
    {
        TextStyles st = Styles;

        float sc = Settings.Scale.Value;
        float w = Settings.PanelWidth.Value;
        float barH = Settings.BarHeight.Value;
        float gap = Settings.RowGap.Value;
        float headH = Settings.HeaderSize.Value + 10;
        float colH = Settings.NumberSize.Value * 0.8f + 8;
        float chipH = Mathf.Max(18f, Settings.NumberSize.Value + 4);
        bool hdr = Settings.ShowHeader.Value;
        bool showSummary = Settings.ShowSummary.Value && nChips > 0;
        bool showStatHeader = Settings.ShowStatusHeader.Value;

        // While dragging, the corner follows the drag point. Otherwise it is the saved anchor
        // fraction times the screen size. Both are divided by the scale to get layout units.
        float x = dragging ? dragPos.x / sc : Screen.width * Settings.AnchorX.Value / sc;
        float y = dragging ? dragPos.y / sc : Screen.height * Settings.AnchorY.Value / sc;
        // Clamps the corner so the panel's width and its header stay on screen. Rows below the
        // header may still run past the bottom edge.
        x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width / sc - w));
        y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height / sc - headH));
        lastPos = new Vector2(x, y);

        // Share of the header that the cut in its corner takes off.
        float cut = Mathf.Round(headH * 0.42f);
        // The mouse is brought into unscaled units to match the layout rectangles tested below.
        Vector2 mouse = Event.current.mousePosition / sc;
        Matrix4x4 gui = UnityEngine.GUI.matrix;
        UnityEngine.GUI.matrix = Matrix4x4.Scale(new Vector3(sc, sc, 1f));
        // Begin is paired with the Flush after the matrix is restored at the end of this method.
        st.Begin();

        // The panel height is added up from the same steps that advance y below, so panelRect
        // covers what is drawn. Interactive mode adds 20 units for the hint line.
        float total = headH + (showSummary ? chipH + 8f : 4f) + (hdr ? colH : 0f) + nRows * (barH + gap) + 4f;
        if (nStat > 0)
            total += 6f + headH + 4f + (showStatHeader ? colH : 0f) + nStat * (barH + gap) + 2f;
        if (idle) total += 20f;

        // The lock control sits in the header's right corner.
        float bsz = Mathf.Round(headH * 0.8f);
        float badgeInset = (headH - bsz) / 2f;
        Rect lockBox = new Rect(x + w - bsz - badgeInset, y + badgeInset, bsz, bsz);

        // The panel's hit rectangle reaches 4 units past each side, matching the background, and
        // is stored in screen pixels.
        panelRect = new Rect((x - 4f) * sc, y * sc, (w + 8f) * sc, total * sc);
        lockRect = new Rect(lockBox.x * sc, lockBox.y * sc, bsz * sc, bsz * sc);
        hovered = idle && panelRect.Contains(mouse * sc);
        lockShown = idle;
        // The summary numbers stay clear of the lock badge.
        float sumW = w * 0.65f - 8f - (lockShown ? bsz + badgeInset + 2f : 0f);

        Color guiW = UnityEngine.GUI.color;
        // Gfx.Alpha and the GUI colour's alpha both carry the opacity setting until they are
        // restored after drawing.
        Gfx.Alpha = Settings.Opacity.Value;
        UnityEngine.GUI.color = new Color(guiW.r, guiW.g, guiW.b, guiW.a * Gfx.Alpha);

        Texture fade = Icons.DecoTex(Deco.Fade);
        // Under half the background slider is the watermark's opacity; above half a solid fill
        // comes in under it.
        float back = Settings.BackgroundOpacity.Value;
        // Example: a slider at 0.75 gives a solid fill of 0.5 and a watermark shade of 1. At 0.3
        // it gives no solid fill and a shade of 0.54. Without the fade texture, a plain fill at
        // the slider's value is used.
        float solidFill = Mathf.Clamp01((back - 0.5f) * 2f);
        float shade = Mathf.Clamp01(back * 1.8f);
        Rect panelRim = new Rect(x - 4f, y + headH, w + 8f, total - headH + 4f);
        if (fade != null)
        {
            if (solidFill > 0f) Gfx.Fill(panelRim, new Color(0, 0, 0, solidFill));
            Gfx.Tex(new Rect(x - 4f, y + headH, w * 1.35f, total - headH + 4f), fade, new Color(0, 0, 0, shade));
        }
        else Gfx.Fill(panelRim, new Color(0, 0, 0, back));
        Bracket(x, y, headH);
        Gfx.AmberBar(new Rect(x, y, w, headH), cut);

        // Damage sits on the AMBER stripe as dark type.
        st.Plain(new Rect(x + cut + 2, y, w * 0.45f, headH), "Damage", st.HeadK);

        // The run's total and DPS share the header.
        st.Plain(new Rect(x + w * 0.35f, y, sumW, headH), sub, st.NumK);

        y += headH + 4f;

        // Summary chips
        int hoverKind = -1;
        int hoverIdx = -1;
        Rect hoverRect = default;

        if (showSummary)
        {
            float cx = x;
            for (int i = 0; i < nChips; i++)
            {
                var c = Chips[i];
                // Chip width estimates the text from its character count. Example: "12.5%" at
                // number size 14 with chipH 18 gives 18 + 10 + 5 × 14 × 0.55 = 66.5.
                float cw = chipH + 10f + c.Text.Length * Settings.NumberSize.Value * 0.55f;
                var cr = new Rect(cx, y, cw, chipH);
                Gfx.Fill(cr, new Color(0, 0, 0, 0.45f));
                Gfx.Fill(new Rect(cr.x, cr.yMax - 1, cr.width, 1), new Color(1, 1, 1, 0.08f));
                Icons.Draw(new Rect(cr.x + 4, cr.y + 3, chipH - 6, chipH - 6), Icons.Get(c.Icon), c.Tint);
                st.Draw(new Rect(cr.x + chipH + 2, cr.y, cw - chipH - 4, chipH), c.Text, st.Small, st.SmallD);
                if (cr.Contains(mouse)) { hoverKind = 0; hoverIdx = c.Id; hoverRect = cr; }
                cx += cw + 5;
            }
            y += chipH + 4f;
        }

        // Fixed column widths. A width of zero hides that column in both the header and the rows.
        float wT = Settings.ShowTotal.Value ? 70 : 0;
        float wD = Settings.ShowDps.Value ? 62 : 0;
        float wP = Settings.ShowPercent.Value ? 44 : 0;
        float wC = Settings.ShowCrit.Value ? 50 : 0;
        bool icon = Settings.ShowIcons.Value;
        float iw = icon ? barH : 0f;

        // Columns are laid right to left: Crit, then Share, Total and DPS. Source takes whatever
        // width is left after the icon.
        if (hdr)
        {
            float cxr = x + w - 4;
            if (wC > 0) { st.Draw(new Rect(cxr - wC, y, wC, colH), "Crit", st.ColR, st.ColRD); cxr -= wC; }
            if (wP > 0) { st.Draw(new Rect(cxr - wP, y, wP, colH), "Share", st.ColR, st.ColRD); cxr -= wP; }
            if (wT > 0) { st.Draw(new Rect(cxr - wT, y, wT, colH), "Total", st.ColR, st.ColRD); cxr -= wT; }
            if (wD > 0) { st.Draw(new Rect(cxr - wD, y, wD, colH), "DPS", st.ColR, st.ColRD); cxr -= wD; }
            st.Draw(new Rect(x + iw + 6, y, cxr - x - iw - 8, colH), "Source", st.ColL, st.ColLD);
            y += colH;
        }

        for (int i = 0; i < nRows; i++)
        {
            Row r = Rows[i];
            var row = new Rect(x, y, w, barH);
            bool rowHov = row.Contains(mouse);

            // Contrast backdrop
            Gfx.Fill(new Rect(x + iw, y, w - iw, barH), new Color(0, 0, 0, rowHov ? 0.45f : 0.25f));

            // Filled portion of the bar
            Gfx.TypedBar(new Rect(x + iw, y, (w - iw) * Mathf.Clamp01(r.Fill), barH), r.Mix, r.Type, r.Col, 0.8f);

            // Tinted icon
            if (icon)
            {
                // The icon square is filled with the row's colour and the icon drawn over it in
                // ink.
                Gfx.Fill(new Rect(x, y, barH, barH), r.Col);
                Icons.Draw(new Rect(x + 3, y + 3, barH - 6, barH - 6), r.Chip, Gfx.Ink, false);
            }

            float right = x + w - 4;
            if (wC > 0) { st.Draw(new Rect(right - wC, y, wC, barH), r.Crit, st.Num, st.NumD); right -= wC; }
            if (wP > 0) { st.Draw(new Rect(right - wP, y, wP, barH), r.Pct, st.Num, st.NumD); right -= wP; }
            if (wT > 0) { st.Draw(new Rect(right - wT, y, wT, barH), r.Total, st.Num, st.NumD); right -= wT; }
            if (wD > 0) { st.Draw(new Rect(right - wD, y, wD, barH), r.Dps, st.Num, st.NumD); right -= wD; }
            st.Draw(new Rect(x + iw + 6, y, right - x - iw - 10, barH), r.Name, st.Body, st.BodyD);
            // Stores the row's index into Rows, which MakeTip reads during this same frame.
            if (rowHov) { hoverKind = 1; hoverIdx = i; hoverRect = row; }
            y += barH + gap;
        }

        // Status panel
        if (nStat > 0)
        {
            y += 6f;
            Bracket(x, y, headH);
            Gfx.AmberBar(new Rect(x, y, w, headH), cut);

            st.Plain(new Rect(x + cut + 2, y, w * 0.45f, headH), "Status", st.HeadK);

            st.Plain(new Rect(x + w * 0.35f, y, w * 0.65f - 8, headH), statSub, st.NumK);

            y += headH + 4f;

            float wRate = Settings.ShowStatusRate.Value ? 58 : 0;
            float wStkT = Settings.ShowStatusTotal.Value ? 66 : 0;
            float wStkP = Settings.ShowStatusPercent.Value ? 44 : 0;
            bool stIcon = Settings.ShowStatusIcons.Value;
            float stIw = stIcon ? barH : 0f;

            if (showStatHeader)
            {
                float cxr = x + w - 4;
                if (wStkP > 0) { st.Draw(new Rect(cxr - wStkP, y, wStkP, colH), "Share", st.ColR, st.ColRD); cxr -= wStkP; }
                if (wStkT > 0) { st.Draw(new Rect(cxr - wStkT, y, wStkT, colH), "Total", st.ColR, st.ColRD); cxr -= wStkT; }
                if (wRate > 0) { st.Draw(new Rect(cxr - wRate, y, wRate, colH), "APS", st.ColR, st.ColRD); cxr -= wRate; }
                st.Draw(new Rect(x + stIw + 6, y, cxr - x - stIw - 8, colH), "Source", st.ColL, st.ColLD);
                y += colH;
            }

            for (int i = 0; i < nStat; i++)
            {
                StatRow r = SRows[i];
                var row = new Rect(x, y, w, barH);
                bool rowHov = row.Contains(mouse);

                Gfx.Fill(new Rect(x + stIw, y, w - stIw, barH), new Color(0, 0, 0, rowHov ? 0.45f : 0.25f));
                // Bars use the same clamping and per-type painting as the damage rows.
                Gfx.TypedBar(new Rect(x + stIw, y, (w - stIw) * Mathf.Clamp01(r.Fill), barH), r.Mix, r.Type, r.Col, 0.8f);

                if (stIcon)
                {
                    Gfx.Fill(new Rect(x, y, barH, barH), r.Col);
                    Icons.Draw(new Rect(x + 3, y + 3, barH - 6, barH - 6), r.Chip, Gfx.Ink, false);
                }

                float right = x + w - 4;
                if (wStkP > 0) { st.Draw(new Rect(right - wStkP, y, wStkP, barH), r.Pct, st.Num, st.NumD); right -= wStkP; }
                if (wStkT > 0) { st.Draw(new Rect(right - wStkT, y, wStkT, barH), r.Stacks, st.Num, st.NumD); right -= wStkT; }
                if (wRate > 0) { st.Draw(new Rect(right - wRate, y, wRate, barH), r.Rate, st.Num, st.NumD); right -= wRate; }
                st.Draw(new Rect(x + stIw + 6, y, right - x - stIw - 10, barH), r.Name, st.Body, st.BodyD);
                if (rowHov) { hoverKind = 2; hoverIdx = i; hoverRect = row; }
                y += barH + gap;
            }
        }

        // The hint line under the rows shows only in interactive mode, with the lock or move icon
        // matching the current lock setting.
        bool locked = Settings.Locked.Value;
        if (idle)
        {
            // The drag cue and the lock state.
            float isz = Mathf.Round(Settings.NumberSize.Value * 0.8f);
            Icons.Draw(new Rect(x + 2, y + 4, isz, isz), Icons.Get(locked ? Ico.Lock : Ico.Spread), Txt.Dim);
            st.Draw(new Rect(x + isz + 8, y, w - isz - 10, 20), locked
                ? "The meter is locked in place. Hover anything for details."
                : "Drag and drop to reposition the meter. Hover anything for details.", st.Small, st.SmallD);
        }

        // Lock badge, over everything else so the panel's own fill never repaints it away.
        if (lockShown)
        {
            // lockRect is in screen pixels, so it is tested against the mouse scaled back up.
            bool badgeHov = lockRect.Contains(mouse * sc);
            Gfx.Fill(lockBox, new Color(0, 0, 0, badgeHov ? 0.8f : 0.6f));
            Gfx.Rim(lockBox, locked ? Gfx.Amber : new Color(1, 1, 1, badgeHov ? 0.6f : 0.3f), 1f);
            float lp = Mathf.Round(bsz * 0.18f);
            // Locked shows an amber lock, unlocked a grey one.
            Icons.Draw(new Rect(lockBox.x + lp, lockBox.y + lp, bsz - 2 * lp, bsz - 2 * lp), Icons.Get(Ico.Lock),
                locked ? Gfx.Amber : new Color(1, 1, 1, badgeHov ? 0.9f : 0.5f), false);
            if (badgeHov) { hoverKind = 3; hoverIdx = 0; hoverRect = lockBox; }
        }

        // The matrix, the alpha and the GUI colour are restored before the tooltip, so the tooltip
        // is laid out in screen pixels.
        UnityEngine.GUI.matrix = gui;
        st.Flush();
        Gfx.Alpha = 1f;
        UnityEngine.GUI.color = guiW;

        // Tooltips
        if (idle && hoverKind >= 0)
        {
            // The tooltip is drawn in screen pixels, so scale it with the panel's scale too.
            Rect hr = new Rect(hoverRect.x * sc, hoverRect.y * sc, hoverRect.width * sc, hoverRect.height * sc);
            // The tooltip scales with the number size relative to 14 and with the panel scale. The
            // whole screen is passed as its bounds.
            TipBox.Draw(MakeTip(hoverKind, hoverIdx), hr,
                new Rect(0f, 0f, Screen.width, Screen.height), Settings.NumberSize.Value / 14f * sc);
        }
    }

    // A notch bracket hung off the panel's left edge.
    private static void Bracket(float x, float y, float h)
    {
        Texture t = Icons.DecoTex(Deco.Bracket);
        if (t == null) return;
        float width = h * 16f / 62f; // the asset's own proportions
        // Placed 3 units left of the panel edge, at the given height.
        Gfx.Tex(new Rect(x - width - 3, y, width, h), t);
    }

    /// <summary>
    /// Damage types 0 to 5 take their colour from Names.DamageColor; any other type is drawn in a
    /// fixed grey.
    /// </summary>
    public static Color ChipColor(SourceRec s)
        => s.Type >= 0 && s.Type < 6 ? Names.DamageColor[s.Type] : new Color(0.55f, 0.62f, 0.65f);

    /// <summary>
    /// Kind decides the icon first. Other kinds use the damage type's icon, falling back to the
    /// hurt icon when there is none.
    /// </summary>
    public static Icon ChipIcon(SourceRec s)
    {
        if (s.Kind == Kind.Direct) return Icons.Get(Ico.Melee);
        if (s.Kind == Kind.Hazard) return Icons.Get(Ico.Threat);
        if (s.Kind == Kind.Untracked) return Icons.Get(Ico.Hurt);
        return Icons.Type(s.Type) ?? Icons.Get(Ico.Hurt);
    }

    // The icon that names a row.
    public static Icon IconFor(SourceRec s)
        => s.Kind == Kind.Dot ? Icons.Type(s.Type) : Icons.ByName(s.Name) ?? ChipIcon(s);

    /// <summary>
    /// Builds the tooltip for the element Draw found under the mouse this frame. Row ids index Rows
    /// and SRows as filled by the last rebuild, and run values come from tipRun.
    /// </summary>
    private static TipData MakeTip(int kind, int id)
    {
        TipData t = new TipData();
        Run r = tipRun;

        if (kind == 3)
        {
            bool on = Settings.Locked.Value;
            t.Title = on ? "Locked" : "Unlocked";
            t.Icon = Icons.Get(Ico.Lock);
            t.IconTint = on ? Gfx.Amber : Txt.Main;
            t.Sub = on ? "The meter cannot be repositioned by dragging while locked." : "Drag and drop the meter to reposition it.";
            t.Note = on
                ? "Click to unlock the meter and allow moving it with the mouse."
                : "Click to lock the meter so the mouse cannot move it.";
            return t;
        }

        // Chip ids 0 and 1 exist only when the run has rolls, so Chips[0] and Chips[1] are those
        // two chips here.
        if (kind == 0)
        {
            switch (id)
            {
                case 0:
                    t.Title = "Critical Hit Rate";
                    t.Icon = Icons.Get(Ico.Crit);
                    t.Sub = "Share of weapon hits that were Critical Hits.";
                    t.Row(Chips[0].Text, "Critical Hit Rate", Icons.Get(Ico.Crit));
                    // Show the average chance next to the rate so the two can be compared.
                    if (r != null && r.Rolls > 0)
                        t.Row(Fmt.Pct(r.ChanceSum * 100.0 / r.Rolls), "Average Critical Chance", Icons.Get(Ico.Crit), Txt.Dim);
                    t.Note = "The real rate your weapons are landing Critical Hits, out of every hit that could crit. Anything above your Critical Chance is just good luck. Congrats.";
                    break;

                case 1:
                    t.Title = "Multi Crit Rate";
                    t.Icon = Icons.Get(Ico.SuperCrit);
                    t.IconTint = Txt.Value;
                    t.Sub = "Share of weapon hits that were Multi Crits.";
                    t.Row(Chips[1].Text, "Multi Crit Rate", Icons.Get(Ico.SuperCrit), Txt.Value);
                    t.Note = "Critical Chance past 100% rolls again for a Multi Crit, dealing even more damage than a normal Critical Hit.";
                    break;

                case 2:
                    t.Title = "Threat";
                    t.Icon = Icons.Get(Ico.Threat);
                    t.IconTint = new Color(1f, 0.42f, 0.22f);
                    t.Sub = "The current in-game Threat level.";
                    t.Row(Tracker.CurThreat.ToString(), "Current Threat", Icons.Get(Ico.Threat), new Color(1f, 0.42f, 0.22f));
                    if (r != null)
                        t.Row(r.MaxThreat.ToString(), "Highest Threat This Run", Icons.Get(Ico.Threat), new Color(1f, 0.42f, 0.22f));
                    t.Note = "Enemies get tougher as Threat rises.";
                    break;

                // Id 3, the depth chip, is the only remaining chip id.
                default:
                    t.Title = "Depth";
                    t.Icon = Icons.Get(Ico.Depth);
                    t.IconTint = Gfx.Amber;
                    t.Sub = "Current Depth level in the mission.";
                    t.Note = "The Run Review breaks the run down by Depth.";
                    break;
            }
            return t;
        }

        if (kind == 1)
        {
            Row row = Rows[id];
            SourceRec s = row.Src;
            t.Title = s.Name;
            t.Icon = row.Chip;
            t.IconTint = row.Col;
            t.Accent = row.Col;
            // The damage type's name is prefixed only when the source has a type, that is, when
            // Type is 0 or more.
            t.Sub = (s.Type >= 0 ? Names.Damage[s.Type] + " damage  ·  " : "") + KindName(s.Kind);
            t.Row(Fmt.Full(s.Total), "Total Damage", Icons.Get(Ico.Dps), Txt.Value);
            t.Row(Fmt.Pct(r != null && r.Total > 0 ? s.Total * 100.0 / r.Total : 0), "Share of All Damage", Icons.Get(Ico.Dps), Txt.Value);
            t.Row(Fmt.Full(s.Dps), "Average DPS", Icons.Get(Ico.Dps), Txt.Value);
            if (s.Hits > 0)
                t.Row(Fmt.Pct(s.Crits * 100.0 / s.Hits) + " over " + Fmt.Num(s.Hits) + " hits", "Critical Hit Rate", Icons.Get(Ico.Crit));
            // Status counts are listed in Names.Order, and only kinds this source applied at least
            // once.
            foreach (int m in Names.Order)
                if (s.Status[m] > 0)
                    t.Row(Fmt.Full(s.Status[m]), StatusLabel(m), Icons.Status(m), Names.StatusColor[m]);
            // Damage-over-time rows get the note for their type, and hazard rows get EnvTip's
            // parts and note. Other kinds have no note.
            if (s.Kind == Kind.Dot) t.Note = DotNote(s.Type);
            else if (s.Kind == Kind.Hazard) EnvTip(t, s);
            return t;
        }

        {
            StatRow row = SRows[id];
            SourceRec s = row.Src;
            // Uses the same test as BuildStatus, so the note matches how the bars were scaled.
            bool byRate = Settings.StatusSortBy.Value != "Total";
            t.Title = s.Name;
            t.Icon = row.Chip;
            t.IconTint = row.Col;
            t.Accent = row.Col;
            t.Sub = "Status applied  ·  " + KindName(s.Kind);
            t.Row(row.Rate, "Applications per Second", Icons.Get(Ico.Dps), Txt.Value);
            t.Row(row.Stacks, "Applied in Total", Icons.Get(Ico.Dps), Txt.Value);
            t.Row(row.Pct, "Share of All Status", Icons.Get(Ico.Dps), Txt.Value);
            foreach (int k in Names.Order)
                if (s.Status[k] > 0)
                    t.Row(Fmt.Full(s.Status[k]), StatusLabel(k), Icons.Status(k), Names.StatusColor[k]);
            t.Note = (byRate
                ? "Bar length is scaled to applications per second."
                : "Bar length is scaled to total applications.")
                + " Burn, Corrode and Shock count stacks, Slow counts each hit that applies it (enemies already slowed included), and Freeze counts each enemy frozen.";
            return t;
        }
    }

    /// <summary>
    /// Adds a hazard's breakdown rows and its explanation note to a tooltip.
    /// </summary>
    public static void EnvTip(TipData t, SourceRec s)
    {
        // For most events Name is itself the event, and an "everything" part agrees with it.
        if (s.Parts != null && (s.Parts.Count > 1 || (s.Parts.Count == 1 && !s.Parts.ContainsKey(s.Name))))
        {
            PartList.Clear();
            // Parts below 1 damage are dropped, and the rest are sorted largest first before being
            // added as rows.
            foreach (var kv in s.Parts) if (kv.Value >= 1) PartList.Add(kv);
            PartList.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var kv in PartList)
                t.Row(Fmt.Full(kv.Value), kv.Key, ChipIcon(s), Txt.Dim);
        }
        // Known hazard names get their own note. Any other name falls to the general
        // unattributed-damage note.
        switch (s.Name)
        {
            case "Exploders": t.Note = "Damage dealt to other enemies by Exploders the player set off, Mini and Cryo Exploders included."; break;
            case "Biome Hazards": t.Note = "Damage dealt to enemies by triggered or passive biome hazards: explosive plants, explosive spores, green icicles, sand twisters, lava, Red Vines, falling rocks and more."; break;
            case "Supply Pod": t.Note = "Damage dealt by the impact of Supply Pods when landing. Brood Harvest's exchange pods count too."; break;
            case "Drop Pod": t.Note = "Damage dealt by the impact of the Drop Pod when landing."; break;
            case "B0b-33": t.Note = "Damage dealt to enemies by B0b-33, the drilldozer, during Escort Duty."; break;
            default: t.Note = "Damage dealt to enemies that no weapon or artifact gets credit for. Turn on DebugLog in the settings to log where it came from."; break;
        }
        t.Note += " It counts toward the run total here, but the game's own end screen leaves it out.";
    }

    /// <summary>
    /// Kind 6 counts enemies frozen and kind 1 counts hits that applied Slow. Every other kind
    /// counts stacks, matching the status tooltip's note.
    /// </summary>
    public static string StatusLabel(int k) => k == 6 ? "Enemies Frozen" : k == 1 ? "Hits That Applied Slow" : Names.Status[k] + " Stacks";

    /// <summary>
    /// Types 5, 3 and 2 are named Shock, Corrode and Burn. Any other type gets the general wording,
    /// and every result ends with the no-crit sentence.
    /// </summary>
    public static string DotNote(int type)
    {
        string tip = type == 5 ? "Shock" : type == 3 ? "Corrode" : type == 2 ? "Burn" : null;
        return (tip != null ? tip + " damage ticks from every source together. The status panel shows where the " + tip + " is being applied from." : "Status damage ticks from every source together. The status panel shows where it is being applied from.") + " Status damage cannot crit.";
    }

    /// <summary>
    /// Kinds not matched here give an empty string, which leaves the tooltip subtitle ending in its
    /// separator.
    /// </summary>
    public static string KindName(Kind k) => k == Kind.Weapon ? "Weapon" : k == Kind.Dot ? "Damage Over Time" : k == Kind.Hazard ? "Environment" : k == Kind.Untracked ? "Unknown Source" : k == Kind.Direct ? "Melee" : k == Kind.Artifact ? "Artifact" : "";
}
