using System.Collections.Generic;
using UnityEngine;

namespace DamageTracker;

/// <summary>A damage source of any Kind: weapon, melee, artifact, DoT, environment group or Other Sources.</summary>
internal sealed class SourceRec
{
    public string Name;
    public Kind Kind;
    public Color Color;
    /// <summary>
    /// Type starts at -1, outside the 0..5 range of Names.Damage indices.
    /// </summary>
    public int Type = -1;
    /// <summary>Index by EStatusEffect: 0 None, 1 Slow, 2 Stun, 3 Burn, 4 Shock, 5 Corrode, 6 Freeze.</summary>
    public double[] Status = new double[7];

    public double[] Dmg = new double[6]; // by EDamageType
    public double Total;

    public double Stacks;
    public double StackRate;

    public double[] StatusRaw = new double[7];
    public double[] HitType = new double[6];
    public double HitTypeSum;

    public double Dps;
    /// <summary>
    /// Aliases Status[6], the Freeze slot, so writes through either name land in the same cell.
    /// </summary>
    public double Frozen
    {
        get => Status[6];
        set => Status[6] = value;
    }
    /// <summary>
    /// Computed on each read, so it follows later changes to Stacks or Status[6].
    /// </summary>
    public double Applied => Stacks + Frozen;
    public float First;
    public long Hits;

    public long Crits;
    public long Supers;
    public double TypedTotal;

    public List<WeaponHandler> Live;
    public double DeadTotal;
    public double DeadStacks;
    public float DeadTime;
    public Dictionary<string, double> Parts;
    public bool Unlisted;

    public double FrameTracked;
    public double FramePlaced;
    public double Unmatched;
    public double Carry;
    public int CarryFrame = -9;
    public bool InFrame;
}

internal sealed class Sample
{
    public float T;
    public int Depth;
    public int Threat;
    public float Hp = -1f;               // negative until the first sample
    public int Gold = -1, Nitra = -1;
    public double[] Cum;
    public double[] Stat;
}
