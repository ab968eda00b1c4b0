/*
 * Holds two helpers. Fmt turns numbers and times into display strings with invariant-culture
 * formatting. Perf is an opt-in profiler: callers take a start with T and close it with Add or Sub
 * under a Sec slot. Driver calls Frame once per Update to close out the frame, which feeds
 * DebugOverlay and tracks hitches. When logging is on, Frame and Add also write capped log lines
 * for long frames and slow sections. Report summarises the session counters and then resets them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace DamageTracker;

internal static class Fmt
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Num(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
        double a = Math.Abs(v);
        // Below a million the full value is printed with separators, e.g. 12345.6 gives "12,346".
        // Above that it gets a suffix with two decimals, e.g. 2,500,000 gives "2.50M". The sign is
        // kept because v itself is divided.
        if (a < 1e6) return v.ToString("N0", Inv);
        if (a < 1e9) return (v / 1e6).ToString("0.00", Inv) + "M";
        if (a < 1e12) return (v / 1e9).ToString("0.00", Inv) + "B";
        if (a < 1e15) return (v / 1e12).ToString("0.00", Inv) + "T";
        return v.ToString("0.00e+0", Inv);
    }

    public static string Full(double v) =>
        double.IsNaN(v) || double.IsInfinity(v) ? "0" : Math.Round(v).ToString("N0", Inv);

    public static string Short(double v)
    {
        double a = Math.Abs(v);
        // Drops the decimal from ten units of a suffix upward: 1234 gives "1.2K", 12345 gives
        // "12K".
        if (a >= 1e9) return (v / 1e9).ToString(a >= 1e10 ? "0" : "0.0", Inv) + "B";
        if (a >= 1e6) return (v / 1e6).ToString(a >= 1e7 ? "0" : "0.0", Inv) + "M";
        if (a >= 1e3) return (v / 1e3).ToString(a >= 1e4 ? "0" : "0.0", Inv) + "K";
        return Math.Round(v).ToString("0", Inv);
    }

    public static string Share(double fraction)
    {
        double p = fraction * 100;
        // One decimal below 10 percent: 0.054 gives "5.4%", 0.254 gives "25%".
        return p.ToString(p < 10 ? "0.0" : "0", Inv) + "%";
    }

    public static string Pct(double v) => v.ToString("0", Inv) + "%";

    /// <summary>
    /// Truncates to whole seconds and leaves minutes unpadded: 125.7 gives "2:05".
    /// </summary>
    public static string Time(float s) => ((int)(s / 60f)).ToString() + ":" + ((int)s % 60).ToString("00", Inv);
}

internal static class Perf
{
    public static bool On, Log;
    public static int FrameHooks;

    static readonly long[] Calls = new long[12], Sum = new long[12], Max = new long[12];
    /// <summary>
    /// Per-section tick sums for the overlay's current window, read and cleared by
    /// DebugOverlay.Frame and indexed by (int)Sec like the private arrays.
    /// </summary>
    public static readonly long[] Win = new long[12];
    /// <summary>
    /// Milliseconds per Stopwatch tick: at a frequency of 10,000,000 Hz it is 0.0001, so 60,000
    /// ticks read as 6 ms.
    /// </summary>
    public static readonly double Ms = 1000.0 / Stopwatch.Frequency;
    static long frameSum, frameTop, heapBefore;
    static Sec frameSec;
    static int slow, spikes, hooksBefore, g0Before, g1Before, g2Before;

    static int hitches, hitchesGc, hitchesMod, maxHooks;
    static GameController.EGameState capState;  // resets the log caps when the game moves between states
    static float noteAt;
    static bool heapBroken;

    /// <summary>Start of a measurement: zero while timing is off, so callers need no branch of their own.</summary>
    public static long T() => On ? Stopwatch.GetTimestamp() : 0;

    public static void Add(Sec s, long start)
    {
        // A zero start came from T while timing was off, so the sample is dropped even if timing
        // has since been switched on.
        if (start == 0) return;
        long d = Stopwatch.GetTimestamp() - start;
        int i = (int)s;
        if (s is >= Sec.Damage and <= Sec.Hit) FrameHooks++;
        Calls[i]++; Sum[i] += d; Win[i] += d;
        if (d > Max[i]) Max[i] = d;
        // Only Add feeds the frame totals that Frame reports as mod time and uses to name the
        // biggest section; Sub leaves them alone.
        frameSum += d; if (d > frameTop) { frameTop = d; frameSec = s; }
        // Slow-section logging is capped at 40 lines until the game state changes.
        if (Log && d * Ms > 6 && slow < 40)
        {
            slow++;
            Plugin.L.LogInfo($"SLOW {s} {d * Ms:0.0} ms, state {Tracker.State}, t={Tracker.Clock:0.0}{Recent()}");
        }
    }

    public static void Sub(Sec s, long start)
    {
        if (start == 0) return;
        long d = Stopwatch.GetTimestamp() - start;
        int i = (int)s;
        Calls[i]++; Sum[i] += d; Win[i] += d;
        if (d > Max[i]) Max[i] = d;
    }

    /// <summary>Marks the last thing the mod did, so a slow frame log names the hook that precedes it.</summary>
    public static void Note(string what)
    {
        if (!On) return;
        note = what; noteAt = UnityEngine.Time.unscaledTime;
    }

    static string note = "";

    static string Recent() => UnityEngine.Time.unscaledTime - noteAt < 2 ? $", just after: {note}" : "";

    public static long GameHeap()
    {
        if (heapBroken) return 0;
        // After the first exception the call is never tried again and 0 is returned, which callers
        // read as no heap figure.
        try { return Il2CppInterop.Runtime.IL2CPP.il2cpp_gc_get_used_size(); }
        catch (Exception) { heapBroken = true; return 0; }
    }

    public static void Frame(float dt)
    {
        // Taken before the early return so the hook baseline stays current while timing is off.
        int h = FrameHooks - hooksBefore; hooksBefore = FrameHooks;
        if (!On) { frameSum = frameTop = 0; return; }   // overhead: one read and a compare
        var st = Tracker.State;
        if (st != capState) { capState = st; slow = 0; spikes = 0; }
        long heap = GameHeap();
        int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
        // A drop of more than 1 MiB in the game's used heap since the last frame is read as a game
        // garbage collection.
        bool gc = heapBefore > 0 && heap > 0 && heap < heapBefore - (1L << 20);
        int g = g0 - g0Before + (g1 - g1Before) + (g2 - g2Before);
        bool combat = st is GameController.EGameState.ExecutingCore or GameController.EGameState.PausedCore or GameController.EGameState.Combat_LevelUp;
        if (h > maxHooks && st == GameController.EGameState.ExecutingCore) maxHooks = h;
        DebugOverlay.Frame(dt, frameSum * Ms, h, st == GameController.EGameState.ExecutingCore && dt > 0.05f);
        // 50 ms is the hitch threshold. The counters move only in ExecutingCore, while logging also covers
        // the paused and level-up states.
        if (dt > 0.05f & combat)
        {
            if (st == GameController.EGameState.ExecutingCore)
            {
                hitches++;
                if (gc) hitchesGc++;
                // Counts the hitch against the mod when mod time exceeds a quarter of the frame:
                // an 80 ms frame needs more than 20 ms.
                if (frameSum * Ms > dt * 1000 * 0.25) hitchesMod++;
            }
            if (Log && spikes < 60)
            {
                spikes++;
                var sb = new System.Text.StringBuilder("FRAME ").Append((dt * 1000).ToString("0"))
                    .Append(" ms, mod ").Append((frameSum * Ms).ToString("0.0")).Append(" ms");
                if (frameTop > 0) sb.Append(" (biggest ").Append(frameSec).Append(' ').Append((frameTop * Ms).ToString("0.0")).Append(" ms)");
                sb.Append(", hooks ").Append(h);
                if (gc) sb.Append(", game GC freed ").Append(((heapBefore - heap) / 1048576.0).ToString("0")).Append(" MB");
                if (g > 0) sb.Append(", mod GC x").Append(g).Append(g2 > g2Before ? " (full)" : "");
                sb.Append(", state ").Append(st).Append(", t=").Append(Tracker.Clock.ToString("0.0")).Append(Recent());
                Plugin.L.LogInfo(sb.ToString());
            }
        }
        heapBefore = heap; g0Before = g0; g1Before = g1; g2Before = g2;
        frameSum = frameTop = 0;
    }

    public static string Report()
    {
        var sb = new System.Text.StringBuilder("Perf (calls, average us, max ms):");
        for (int i = 0; i < Calls.Length; i++)
        {
            if (Calls[i] == 0) continue;
            sb.Append(' ').Append((Sec)i).Append(" n=").Append(Calls[i])
              .Append(" avg=").Append((Sum[i] * Ms * 1000 / Calls[i]).ToString("0.0"))
              .Append(" max=").Append((Max[i] * Ms).ToString("0.0"));
            // Per-section totals reset on each Report, so each report covers only the time since
            // the previous one.
            Calls[i] = 0; Sum[i] = 0; Max[i] = 0;
        }
        if (hitches > 0 || maxHooks > 0)
        {
            sb.Append(" | hitches=").Append(hitches).Append(" withGameGC=").Append(hitchesGc)
              .Append(" modOverQuarter=").Append(hitchesMod).Append(" maxHooksInAFrame=").Append(maxHooks);
            if (!heapBroken) sb.Append(" gameHeapMB=").Append((GameHeap() / 1048576.0).ToString("0"));
        }
        maxHooks = hitchesMod = hitchesGc = hitches = 0;
        return sb.ToString();
    }
}
