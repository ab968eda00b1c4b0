using System.Collections.Generic;

namespace DamageTracker;

/// <summary>Icon slots, in the order of Icons.GameNames. 0..5 are the damage types in
/// Names.Damage order, so a type number is also its icon.</summary>
internal enum Ico
{
    Kinetic, Cryo, Fire, Acid, Plasma, Electrical,
    Stun, Frozen, Depth, Boss, Objective, Secondary, Pod, Weapon, Artifact, Overclock,
    Level, Threat, Swap, Crit, SuperCrit, Dot, Spread, Dps, Melee, Clock,
    Hurt, Health, Regen, Armor, Dodge, Gold, Nitra, Lock, Blast, Lootbug
}

/// <summary>HUD decorations, in Icons.DecoNames order.</summary>
internal enum Deco { Fade, Bracket, Reward }

/// <summary>What a source is. The numbers are written to saved run files.</summary>
internal enum Kind { Weapon, Dot, Hazard, Untracked, Direct, Artifact }

/// <summary>Perf sections. Damage..Hit are the hooks, which Perf counts as one range.</summary>
internal enum Sec { Tick, Damage, Status, Roll, Melee, Hit, Rebuild, HudDraw, HudText, ReviewOpen, ReviewDraw, IconPump }

/// <summary>A milestone on the run's timeline.</summary>
internal sealed class Ev
{
    public float T;
    public string Kind;
    public string Text;
}

/// <summary>The weapon whose status calls are running, saved and restored around them.</summary>
internal struct StatusFrame
{
    public WeaponHandler Ctx;
    public bool Other;
}
