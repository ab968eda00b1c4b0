/*
 * Saves each run as one compact JSON file in the app's persistent data folder and reads the files
 * back. Save serializes a Run with Write, writes it as run-<Id>.json, and then deletes the files
 * whose names sort first until Settings.KeepRuns remain. LoadAll parses every run file with Read,
 * starting with the highest name, and skips any file that fails. It then puts Tracker.Last in
 * front when no loaded run has its Id. Write leaves several optional keys out, and Read treats
 * those keys as optional, so sparser files still load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace DamageTracker;

/// <summary>
/// 每回合存档：一个回合一个文件，随手能读、能删。
/// </summary>
internal static class History
{
    /// <summary>
    /// Evaluated on every access. Save, LoadAll and the trimming step all use this same path.
    /// </summary>
    private static string Dir => Path.Combine(Application.persistentDataPath, "DamageTracker", "runs");

    /// <summary>数字和时间戳一律按不变区域格式读写</summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Any exception from creating the folder, writing or deleting is logged as a warning and not
    /// rethrown, so the caller carries on.
    /// </summary>
    public static void Save(Run r)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The name comes straight from r.Id, so saving a run with the same Id again overwrites
            // its earlier file.
            File.WriteAllText(Path.Combine(Dir, "run-" + r.Id + ".json"), Write(r));
            // 超出保留条数就删最旧的（按文件名字典序）
            var files = Directory.GetFiles(Dir, "run-*.json");
            // The ordinal sort compares characters, so the order follows the Id text rather than
            // file timestamps.
            Array.Sort(files, StringComparer.Ordinal);
            // The file just written counts toward the limit. With KeepRuns at 20 and 23 files, i
            // runs from 0 to 2 and deletes the three first-sorted names. When the count is at or
            // below the limit, the loop body never runs.
            for (var i = 0; i < files.Length - Settings.KeepRuns.Value; i++) File.Delete(files[i]);
        }
        catch (Exception e) { Plugin.L.LogWarning("Could not save run: " + e.Message); }
    }

    /// <summary>
    /// Returns a list that is never null. If nothing can be read, it holds at most Tracker.Last.
    /// </summary>
    public static List<Run> LoadAll()
    {
        var res = new List<Run>();
        try
        {
            if (Directory.Exists(Dir))
            {
                var files = Directory.GetFiles(Dir, "run-*.json");
                Array.Sort(files, StringComparer.Ordinal);
                // Walking backwards returns the highest-sorted name first. The inner try means one
                // unreadable file is logged and skipped while the rest still load.
                for (var i = files.Length - 1; i >= 0; i--)
                    try { res.Add(Read(File.ReadAllText(files[i]))); }
                    catch (Exception e) { Plugin.L.LogWarning($"Skipped {Path.GetFileName(files[i])}: {e.Message}"); }
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("Could not list runs: " + e.Message); }

        // 刚死掉还没写盘的一局排在最前（对账数字首先就是它）
        var cur = Tracker.Last;
        // The match is by Id, so a run that is already saved is not listed twice. In that case the
        // copy read from disk is the one kept.
        if (cur != null && !res.Exists(x => x.Id == cur.Id)) res.Insert(0, cur);
        return res;
    }

    // ——— 写：短键 JSON，按需拼报 ———

    private static string Write(Run r)
    {
        // The initial capacity only reduces buffer growth for typical runs. Larger runs still
        // work.
        var sb = new StringBuilder(8192);
        // Read never checks the "v" key.
        sb.Append("{\"v\":1")
          .Append(",\"id\":\"").Append(r.Id).Append('"')
          .Append(",\"start\":\"").Append(r.Start.ToString("o", Inv)).Append('"')
          .Append(",\"dur\":").Append(r.Duration.ToString("0.0", Inv))
          .Append(",\"total\":").Append(r.Total.ToString("0", Inv));
        // Empty or null mission and biome are not written, and Read then leaves Mission and Biome
        // at their Run defaults.
        if (!string.IsNullOrEmpty(r.Mission)) sb.Append(",\"mis\":\"").Append(Esc(r.Mission)).Append('"');
        if (!string.IsNullOrEmpty(r.Biome)) sb.Append(",\"bio\":\"").Append(Esc(r.Biome)).Append('"');
        // Negative Hazard and Result values are not stored, so after Read they keep whatever Run
        // initializes them to.
        if (r.Hazard >= 0) sb.Append(",\"hz\":").Append(r.Hazard);
        // EnvTotal is written only when positive. Zero or below is read back as the Run default.
        if (r.EnvTotal > 0) sb.Append(",\"env\":").Append(r.EnvTotal.ToString("0", Inv));
        // Stored only when true. Read turns a missing "rs" into false.
        if (r.Resumed) sb.Append(",\"rs\":1");
        if (r.Result >= 0) sb.Append(",\"res\":").Append(r.Result);
        // ChanceSum keeps up to three decimals, while the counters are plain integers.
        sb.Append(",\"threat\":").Append(r.MaxThreat)
          .Append(",\"rolls\":").Append(r.Rolls)
          .Append(",\"crits\":").Append(r.Crits)
          .Append(",\"supers\":").Append(r.Supers)
          .Append(",\"chs\":").Append(r.ChanceSum.ToString("0.###", Inv));
        // Arr rounds every element to a whole number, so fractional status totals are not
        // preserved.
        sb.Append(",\"stat\":"); Arr(sb, r.StatusGlobal);
        sb.Append(",\"sp\":"); Arr(sb, r.Spread);
        sb.Append(",\"fz\":").Append(r.Frozen.ToString("0", Inv));
        if (r.Stats != null) WriteStats(sb, r.Stats);
        sb.Append(",\"sources\":[");
        for (var i = 0; i < r.Sources.Count; i++)
        {
            var s = r.Sources[i]; if (i > 0) sb.Append(',');
            // Kind is stored as its integer value.
            sb.Append("{\"n\":\"").Append(Esc(s.Name)).Append("\",\"k\":").Append((int)s.Kind)
              .Append(",\"c\":\"#").Append(ColorUtility.ToHtmlStringRGB(s.Color)).Append('"');
            sb.Append(",\"t\":").Append(s.Total.ToString("0", Inv))
              .Append(",\"d\":").Append(s.Dps.ToString("0.0", Inv));
            sb.Append(",\"h\":").Append(s.Hits).Append(",\"cr\":").Append(s.Crits)
              .Append(",\"su\":").Append(s.Supers);
            sb.Append(",\"sk\":").Append(s.Stacks.ToString("0", Inv)).Append(",\"st\":");
            Arr(sb, s.Status);
            sb.Append(",\"ty\":"); Arr(sb, s.Dmg);
            // "pa" is omitted when Parts is null or empty. Read then leaves Parts as SourceRec
            // creates it.
            if (s.Parts != null && s.Parts.Count > 0)
            {
                sb.Append(",\"pa\":{");
                var first = true;
                foreach (var p in s.Parts)
                {
                    // Writes a comma before every entry except the first.
                    if (!first) sb.Append(','); first = false;
                    sb.Append('"').Append(Esc(p.Key)).Append("\":").Append(p.Value.ToString("0", Inv));
                }
                sb.Append('}');
            }
            sb.Append(",\"fz\":").Append(s.Frozen.ToString("0", Inv)).Append('}');
        }
        sb.Append("],\"samples\":[");
        for (var i = 0; i < r.Samples.Count; i++)
        {
            // Cum and Stat go through Arr, so cumulative values are rounded to whole numbers.
            var p = r.Samples[i]; if (i > 0) sb.Append(',');
            sb.Append("{\"t\":").Append(p.T.ToString("0.0", Inv)).Append(",\"dp\":").Append(p.Depth)
              .Append(",\"th\":").Append(p.Threat);
            // Hp, Gold and Nitra are written only when non-negative. Read leaves them at their
            // Sample defaults when absent.
            if (p.Hp >= 0) sb.Append(",\"hp\":").Append(p.Hp.ToString("0.###", Inv));
            if (p.Gold >= 0) sb.Append(",\"g\":").Append(p.Gold);
            if (p.Nitra >= 0) sb.Append(",\"n\":").Append(p.Nitra);
            sb.Append(",\"c\":"); Arr(sb, p.Cum);
            sb.Append(",\"s\":"); Arr(sb, p.Stat);
            sb.Append('}');
        }
        sb.Append("],\"events\":[");
        for (var i = 0; i < r.Events.Count; i++)
        {
            var e = r.Events[i]; if (i > 0) sb.Append(',');
            sb.Append("{\"t\":").Append(e.T.ToString("0.0", Inv))
              .Append(",\"k\":\"").Append(Esc(e.Kind)).Append("\",\"x\":\"").Append(Esc(e.Text))
              .Append("\"}");
        }
        // Closes the events array and then the root object.
        return sb.Append("]}").ToString();
    }

    /// <summary>角色账本紧凑写入</summary>
    private static void WriteStats(StringBuilder sb, RunStats p)
    {
        // The text starts with a comma because it is always appended after the run fields. Amounts
        // are rounded to whole numbers, times to one decimal, and LowHp to three decimals.
        sb.Append(",\"ps\":{\"tk\":").Append(p.Taken.ToString("0", Inv))
          .Append(",\"hn\":").Append(p.HitsTaken)
          .Append(",\"hl\":").Append(p.Healed.ToString("0", Inv))
          .Append(",\"rg\":").Append(p.Regen.ToString("0", Inv))
          .Append(",\"oh\":").Append(p.Overheal.ToString("0", Inv))
          .Append(",\"ar\":").Append(p.Armor.ToString("0", Inv))
          .Append(",\"dg\":").Append(p.Dodged)
          .Append(",\"dd\":").Append(p.DodgedDmg.ToString("0", Inv))
          .Append(",\"bh\":").Append(p.BigHit.ToString("0", Inv))
          .Append(",\"bhb\":\"").Append(Esc(p.BigHitBy)).Append('"')
          .Append(",\"bha\":").Append(p.BigHitAt.ToString("0.0", Inv))
          .Append(",\"bt\":").Append(p.BigTaken.ToString("0", Inv))
          .Append(",\"btb\":\"").Append(Esc(p.BigTakenBy)).Append('"')
          .Append(",\"bta\":").Append(p.BigTakenAt.ToString("0.0", Inv))
          .Append(",\"lb\":").Append(p.Lootbugs).Append(",\"gl\":").Append(p.Golden)
          .Append(",\"ex\":").Append(p.Baited).Append(",\"exo\":").Append(p.Exploded)
          .Append(",\"lo\":").Append(p.LowHp.ToString("0.###", Inv))
          .Append(",\"loa\":").Append(p.LowHpAt.ToString("0.0", Inv))
          .Append(",\"ok\":").Append(p.Overkill.ToString("0", Inv))
          .Append(",\"au\":").Append(p.Gold.ToString("0", Inv))
          .Append(",\"ni\":").Append(p.Nitra.ToString("0", Inv));
        // Damage taken per source is stored as an object keyed by the escaped source name.
        sb.Append(",\"by\":{");
        var first = true;
        foreach (var kv in p.TakenBy)
        {
            if (!first) sb.Append(','); first = false;
            sb.Append('"').Append(Esc(kv.Key)).Append("\":").Append(kv.Value.ToString("0", Inv));
        }
        // Each boss fight becomes a three-element array [depth, start, end], for example
        // [3,120.5,180.0]. ReadStats reads it back by index 0, 1 and 2.
        sb.Append("},\"bf\":[");
        for (var i = 0; i < p.Bosses.Count; i++)
        {
            var b = p.Bosses[i]; if (i > 0) sb.Append(',');
            sb.Append('[').Append(b.Depth).Append(',')
              .Append(b.Start.ToString("0.0", Inv)).Append(',')
              .Append(b.End.ToString("0.0", Inv)).Append(']');
        }
        sb.Append("]}");
    }

    /// <summary>
    /// Every key is optional. A missing number becomes 0 and a missing string becomes "", except
    /// LowHp, which becomes 1.
    /// </summary>
    private static RunStats ReadStats(System.Text.Json.JsonElement e)
    {
        // These helpers read a value when the key is present and fall back to a default otherwise.
        // GetDouble or GetInt64 throws if the value has the wrong JSON type.
        double D(string k) => e.TryGetProperty(k, out var v) ? v.GetDouble() : 0;
        long   L(string k) => e.TryGetProperty(k, out var v) ? v.GetInt64() : 0;
        string S(string k) => e.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
        var p = new RunStats
        {
            Taken = D("tk"), HitsTaken = L("hn"), Healed = D("hl"), Regen = D("rg"),
            Overheal = D("oh"), Armor = D("ar"), Dodged = L("dg"), DodgedDmg = D("dd"),
            BigHit = D("bh"), BigHitBy = S("bhb"), BigHitAt = (float)D("bha"),
            BigTaken = D("bt"), BigTakenBy = S("btb"), BigTakenAt = (float)D("bta"),
            Lootbugs = L("lb"), Golden = L("gl"), Baited = L("ex"), Exploded = L("exo"),
            Gold = D("au"), Nitra = D("ni"), Overkill = D("ok"),
            LowHp = e.TryGetProperty("lo", out var lo) ? (float)lo.GetDouble() : 1f,
            LowHpAt = (float)D("loa"),
        };
        // Entries are assigned by key, so a repeated key keeps its last value.
        if (e.TryGetProperty("by", out var by))
            foreach (var kv in by.EnumerateObject()) p.TakenBy[kv.Name] = kv.Value.GetDouble();
        if (e.TryGetProperty("bf", out var bf))
            foreach (var b in bf.EnumerateArray())
                p.Bosses.Add(new BossFight { Depth = b[0].GetInt32(), Start = (float)b[1].GetDouble(), End = (float)b[2].GetDouble() });
        return p;
    }

    /// <summary>
    /// The "0" format rounds to the nearest integer with invariant formatting, so 12.6 is written
    /// as "13".
    /// </summary>
    private static void Arr(StringBuilder sb, double[] a)
    {
        sb.Append('[');
        for (var i = 0; i < a.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(a[i].ToString("0", Inv));
        }
        sb.Append(']');
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added in front of a
    /// quote is not doubled again. Control characters such as a newline or tab become \u escapes.
    /// </summary>
    private static string Esc(string s) => System.Text.RegularExpressions.Regex.Replace((s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""),
        @"[\x00-\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));

    // ——— 读 ———

    private static Run Read(string json)
    {
        // The using declaration disposes the parsed document when Read returns. Every value is
        // copied out with GetString or Get* before that happens.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        // GetProperty throws when a required key is missing. LoadAll catches this and skips that
        // file.
        var r = new Run
        {
            Id = root.GetProperty("id").GetString(),
            Start = DateTime.Parse(root.GetProperty("start").GetString(), Inv, DateTimeStyles.RoundtripKind),
            Duration = (float)root.GetProperty("dur").GetDouble(),
            Total = root.GetProperty("total").GetDouble(),
            MaxThreat = root.GetProperty("threat").GetInt32(),
            Rolls = root.GetProperty("rolls").GetInt64(),
            Crits = root.GetProperty("crits").GetInt64(),
            Supers = root.GetProperty("supers").GetInt64(),
        };
        if (root.TryGetProperty("chs", out var cs)) r.ChanceSum = cs.GetDouble();
        if (root.TryGetProperty("mis", out var mi)) r.Mission = mi.GetString();
        if (root.TryGetProperty("bio", out var bi)) r.Biome = bi.GetString();
        if (root.TryGetProperty("hz", out var hz)) r.Hazard = hz.GetInt32();
        if (root.TryGetProperty("env", out var ev)) r.EnvTotal = ev.GetDouble();
        r.Resumed = root.TryGetProperty("rs", out var rs) && rs.GetInt32() == 1;
        if (root.TryGetProperty("res", out var re)) r.Result = re.GetInt32();
        Fill(root.GetProperty("stat"), r.StatusGlobal);
        if (root.TryGetProperty("sp", out var sp)) Fill(sp, r.Spread);
        // When "fz" is absent, the seventh entry of StatusGlobal is used instead.
        r.Frozen = root.TryGetProperty("fz", out var fz) ? fz.GetDouble() : r.StatusGlobal[6];
        if (root.TryGetProperty("ps", out var ps)) r.Stats = ReadStats(ps);

        foreach (var sv in root.GetProperty("sources").EnumerateArray())
        {
            // The return value of TryParseHtmlString is ignored, and col is used as it comes back.
            ColorUtility.TryParseHtmlString(sv.GetProperty("c").GetString(), out var col);
            var s = new SourceRec
            {
                Name = Names.Game(sv.GetProperty("n").GetString()),
                Kind = (Kind)sv.GetProperty("k").GetInt32(),
                Color = col,
                Type = Names.TypeFromColor(col),
                Total = sv.GetProperty("t").GetDouble(),
                Dps = sv.GetProperty("d").GetDouble(),
                Hits = sv.GetProperty("h").GetInt64(),
                Crits = sv.GetProperty("cr").GetInt64(),
                Supers = sv.GetProperty("su").GetInt64(),
                Stacks = sv.GetProperty("sk").GetDouble(),
            };
            Fill(sv.GetProperty("st"), s.Status);
            if (sv.TryGetProperty("ty", out var ty)) Fill(ty, s.Dmg);
            if (sv.TryGetProperty("pa", out var pa))
            {
                s.Parts = new Dictionary<string, double>();
                // Part names are mapped through Names.Game as well, so two stored keys that map to
                // the same name leave only the last value.
                foreach (var p in pa.EnumerateObject()) s.Parts[Names.Game(p.Name)] = p.Value.GetDouble();
            }
            // Same fallback as the run-level "fz", taken from the seventh status entry.
            s.Frozen = sv.TryGetProperty("fz", out var sfz) ? sfz.GetDouble() : s.Status[6];
            r.Sources.Add(s);
        }

        foreach (var pv in root.GetProperty("samples").EnumerateArray())
        {
            var cum = pv.GetProperty("c");
            var p = new Sample
            {
                T = (float)pv.GetProperty("t").GetDouble(),
                Depth = pv.GetProperty("dp").GetInt32(),
                Threat = pv.GetProperty("th").GetInt32(),
                Cum = new double[cum.GetArrayLength()],
                Stat = new double[7],
            };
            Fill(cum, p.Cum);
            if (pv.TryGetProperty("hp", out var hp)) p.Hp = (float)hp.GetDouble();
            if (pv.TryGetProperty("g", out var go))  p.Gold = go.GetInt32();
            if (pv.TryGetProperty("n", out var ni))  p.Nitra = ni.GetInt32();
            Fill(pv.GetProperty("s"), p.Stat);
            r.Samples.Add(p);
        }
        foreach (var evt in root.GetProperty("events").EnumerateArray())
            r.Events.Add(new Ev
            {
                T = (float)evt.GetProperty("t").GetDouble(),
                Kind = evt.GetProperty("k").GetString(),
                Text = evt.GetProperty("x").GetString(),
            });
        return r;
    }

    /// <summary>
    /// Copies elements in order and stops at the target length. For example, [1,2,3] into a
    /// double[2] gives {1,2}. A shorter source leaves the remaining elements unchanged.
    /// </summary>
    private static void Fill(System.Text.Json.JsonElement a, double[] into)
    {
        var i = 0;
        foreach (var v in a.EnumerateArray()) { if (i >= into.Length) break; into[i++] = v.GetDouble(); }
    }
}
