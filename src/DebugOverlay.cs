/*
 * Builds and draws a text panel of frame and mod timing figures. Perf.Frame calls Frame once per
 * frame, and Frame sums frame time, mod time and hook counts. Every half second of unscaled time
 * it turns those sums, plus the per-section ticks in Perf.Win, into text and then clears the
 * window. Draw, called from OnGUI, paints the last built text in the top-right corner. Hitch
 * counts survive the half-second resets and start over when Tracker.Run changes.
 */
using System;
using System.Text;
using UnityEngine;

namespace DamageTracker;

/// <summary>Opt-in diagnostic overlay.</summary>
internal static class DebugOverlay
{
    static int frames, hookSum, hitches;
    static double dtSum, dtMax, modSum, worstHitch;
    static float nextText;
    static string text = "";
    static object run;  // the hitch window belongs to the run it was counted in

    public static void Frame(float dt, double modMs, int hooks, bool hitch)
    {
        if (!Settings.DebugOverlay.Value) return;
        // Reference comparison, so a new Run object, or a change to or from null, zeroes the hitch
        // totals.
        if (!ReferenceEquals(run, Tracker.Run)) { run = Tracker.Run; hitches = 0; worstHitch = 0; }
        if (hitch)
        {
            hitches++;
            if (dt * 1000 > worstHitch) worstHitch = dt * 1000;
        }
        frames++; dtSum += dt;
        if (dt > dtMax) dtMax = dt;
        modSum += modMs; hookSum += hooks;
        if (Time.unscaledTime < nextText || frames == 0) return;
        nextText = Time.unscaledTime + 0.5f;
        // Averages over the window: 30 frames with a dtSum of 0.5 s give avg 16.7 ms, while mod is
        // already in ms per frame.
        double avg = dtSum * 1000 / frames, mod = modSum / frames;
        double meter = Per(Sec.HudDraw) + Per(Sec.Rebuild);
        double review = Per(Sec.ReviewDraw) + Per(Sec.ReviewOpen);
        double track = Per(Sec.Tick) + Per(Sec.Damage) + Per(Sec.Status) + Per(Sec.Roll) + Per(Sec.Melee) + Per(Sec.Hit);
        var sb = new StringBuilder(320);
        sb.Append("FPS: ").Append((frames / Math.Max(1e-6, dtSum)).ToString("0"))
          .Append(" (").Append(avg.ToString("0.0")).Append(" ms)\n");
        sb.Append("Slowest Frame: ").Append((dtMax * 1000).ToString("0.0")).Append(" ms\n");
        sb.Append("Mod Time: ").Append(mod.ToString("0.00")).Append(" ms (")
          .Append((avg > 0 ? mod * 100 / avg : 0).ToString("0.0")).Append("%)\n");
        sb.Append("Meter: ").Append(meter.ToString("0.00")).Append(" ms\n");
        if (review > 0.005) sb.Append("Review: ").Append(review.ToString("0.00")).Append(" ms\n");
        sb.Append("Tracking: ").Append(track.ToString("0.00")).Append(" ms\n");
        sb.Append("Hooks per Frame: ").Append(((double)hookSum / frames).ToString("0")).Append('\n');
        sb.Append("Hitches: ").Append(hitches);
        if (hitches > 0) sb.Append(" (longest ").Append(worstHitch.ToString("0")).Append(" ms)");
        sb.Append('\n');
        long heap = Perf.GameHeap();
        if (heap > 0) sb.Append("Game Heap: ").Append((heap / 1048576.0).ToString("0")).Append(" MB\n");
        sb.Append("Mod Heap: ").Append((GC.GetTotalMemory(false) / 1048576.0).ToString("0.0")).Append(" MB\n");
        sb.Append("State: ").Append(Tracker.State);
        text = sb.ToString();
        frames = hookSum = 0; dtSum = dtMax = modSum = 0;
        Array.Clear(Perf.Win, 0, Perf.Win.Length);
    }

    /// <summary>
    /// Ticks spent in one section during the window, converted to milliseconds per frame.
    /// </summary>
    static double Per(Sec s) => frames > 0 ? Perf.Win[(int)s] * Perf.Ms / frames : 0;

    /// <summary>Called from the Driver's OnGUI.</summary>
    public static void Draw()
    {
        if (!Settings.DebugOverlay.Value || Event.current.type != EventType.Repaint || text.Length == 0) return;
        // Font size follows screen height: 1080 px gives 14, 2160 gives 28, and 720 gives 9.3,
        // which rounds to 9 and clamps to 10.
        int fs = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 1080f * 14), 10, 28);
        float lh = fs + 4;
        float w = fs * 17f;
        int rows = 1;
        // One row per line of text, so the count is the newlines plus one.
        for (int i = 0; i < text.Length; i++) if (text[i] == '\n') rows++;
        var box = new Rect(Screen.width - w - 12, 12, w, rows * lh + 10);
        Gfx.Fill(box, new Color(0, 0, 0, 0.55f));
        Txt.Wrapped(new Rect(box.x + 8, box.y + 5, w - 16, box.height - 10), text, fs, Txt.Main);
    }
}
