/*
 * Counts exceptions per area and limits how often they are logged. The first three failures of an
 * area are logged with up to six stack lines, and later ones only when the count reaches 10, 100,
 * 1000 or 10000. Report lists every area's count for the session, or returns an empty string when
 * nothing failed.
 */
using System;
using System.Collections.Generic;

namespace DamageTracker;

internal static class Guard
{
    static readonly Dictionary<string, int> Counts = new();

    public static void Fail(string area, Exception e)
    {
        Counts.TryGetValue(area, out int n);
        Counts[area] = ++n;
        if (n <= 3)
        {
            Plugin.L.LogError($"{area} error {n}: {e.GetType().Name}: {e.Message}{Environment.NewLine}{Top(e)}");
        }
        else if (n is 10 or 100 or 1000 or 10000)
        {
            Plugin.L.LogError($"{area} has now failed {n} times");
        }
    }

    static string Top(Exception e)
    {
        var lines = (e.StackTrace ?? "").Split('\n');
        return string.Join("\n", lines, 0, Math.Min(6, lines.Length));
    }

    public static string Report()
    {
        if (Counts.Count == 0) return "";
        var sb = new System.Text.StringBuilder("Errors caught this session:");
        foreach (var kv in Counts) sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
        return sb.ToString();
    }
}
