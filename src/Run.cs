/*
 * Holds the data of one mission run: totals, per-source records, samples, events and player-side
 * stats.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DamageTracker;

/// <summary>One mission attempt.</summary>
internal sealed class Run
{
    public string Id;
    public System.DateTime Start;
    public float Duration;
    public double Total;
    public double EnvTotal;
    public double[] Spread = new double[7];
    /// <summary>
    /// Freeze totals live in StatusGlobal slot 6, and this property only aliases that slot.
    /// </summary>
    public double Frozen
    {
        get => StatusGlobal[6];
        set => StatusGlobal[6] = value;
    }
    public int MaxThreat;
    public string Mission, Biome;
    /// <summary>
    /// A value of -1 means unset; Names.HazardLevel maps it to null.
    /// </summary>
    public int Hazard = -1;
    public int Result = -1;
    public bool Resumed;
    public long Rolls;
    public long Crits;
    public long Supers;
    public double ChanceSum;

    public double[] StatusGlobal = new double[7];

    /// <summary>
    /// Sources, Samples and Events start empty rather than null.
    /// </summary>
    public List<SourceRec> Sources = new();
    public List<Sample> Samples = new();
    public List<Ev> Events = new();
    public RunStats Stats;
}

internal sealed class RunStats
{
    public double Taken, Healed, Regen, Overheal;
    /// <summary>
    /// Derived rather than stored, as armor plus dodged damage.
    /// </summary>
    public double Mitigated => Armor + DodgedDmg;
    public double BigHit;
    public double Armor, DodgedDmg, BigTaken;
    public double Gold, Nitra;
    public double Overkill;
    public long HitsTaken, Dodged, Lootbugs, Golden, Exploded, Baited;
    public string BigHitBy = "", BigTakenBy = "";
    public float BigHitAt, BigTakenAt;
    public float LowHp = 1f, LowHpAt;
    public readonly Dictionary<string, double> TakenBy = new();
    public readonly List<BossFight> Bosses = new();
}

internal sealed class BossFight
{
    public int Depth;
    public float Start, End = -1f;          // End < 0 is still running or never reported
    /// <summary>
    /// A fight with no end uses the run's end: Start 120, End -1 and runEnd 300 give 180.
    /// </summary>
    public float Length(float runEnd) => (End >= 0 ? End : runEnd) - Start;
}
