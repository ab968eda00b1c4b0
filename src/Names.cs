/*
 * Maps game enums and raw strings to the indices, display names and colours used across the mod.
 * Damage, DamageColor and DamageTop are indexed by the value Dmg returns, and the Status arrays by
 * the slot Stat returns. Enum values without a case are logged once each through Unknown and fall
 * back to a fixed value, so an unexpected value skews counts instead of throwing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DamageTracker;

internal static class Names
{
    public const int StatusEnd = 6;         // Status[7]; slot 6 is Freeze
    public const int Shown = 7;

    public static readonly string[] Damage = { "Kinetic", "Cryo", "Fire", "Acid", "Plasma", "Electrical" };
    public static readonly Color[] DamageColor =
        { C(0xFFE683), C(0x96EAF6), C(0xFB9600), C(0x7DE900), C(0xD366FD), C(0x09AFF4) };
    public static readonly Color[] DamageTop =
        { C(0xFFF4B1), C(0x92F7E9), C(0xFECE00), C(0xBEF700), C(0xE091FE), C(0x03E2FC) };
    public static readonly string[] Status = { "None", "Slow", "Stun", "Burn", "Shock", "Corrode", "Freeze" };
    /// <summary>
    /// Damage-type index for each status slot, matching StatusColor: Burn (3) maps to 2 for Fire
    /// and Shock (4) maps to 5 for Electrical, while None has no type.
    /// </summary>
    public static readonly int[] StatusType = { -1, 1, 0, 2, 5, 3, 1 };
    public static readonly Color[] StatusColor =
        { Color.gray, DamageColor[1], DamageColor[0], DamageColor[2], DamageColor[5], DamageColor[3], C(0xD4F6FF) };
    /// <summary>
    /// Status slots 1 to 6 in a fixed sequence, leaving out None.
    /// </summary>
    public static readonly int[] Order = { 3, 5, 4, 1, 6, 2 };

    public static readonly string[] Hazard =
        { "", "", "", "", "Red Vine", "Toxic Fumes", "Hot Rock", "Mutator", "Falling Icicle", "" };

    private static readonly HashSet<string> UnknownSeen = new();

    /// <summary>
    /// Unpacks 0xRRGGBB into channels from 0 to 1 with full alpha.
    /// </summary>
    private static Color C(int rgb) => new(
        (rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);

    /// <summary>
    /// Only a "Bobby" prefix is replaced and the rest is kept, so "BobbyX" gives "B0b-33X".
    /// </summary>
    public static string Game(string name) =>
        name is not null && name.StartsWith("Bobby", StringComparison.Ordinal) ? "B0b-33" + name[5..] : name;

    public static string Mission(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        string end = "";
        int i = raw.IndexOf(" (endless)", StringComparison.Ordinal);
        // The suffix is cut before matching and re-appended with a capital; if it sits at position
        // 0 it is left in place.
        if (i > 0) { end = " (Endless)"; raw = raw[..i]; }
        // Known raw names get fixed display names, and anything else falls through to the spacing
        // loop.
        string base_ = raw switch
        {
            "Elimination" => "Elimination",
            "Escort" => "Escort Duty",
            "EggHunt" => "Egg Hunt",
            "Pursuit" => "Brood Harvest",
            _ => null,
        };
        if (base_ is not null) return base_ + end;
        var sb = new System.Text.StringBuilder();
        for (int j = 0; j < raw.Length; j++)
        {
            // Unknown names are split where a lowercase letter meets an uppercase one, so
            // "DeepScan" gives "Deep Scan", while runs of capitals stay together.
            if (j > 0 && char.IsUpper(raw[j]) && char.IsLower(raw[j - 1])) sb.Append(' ');
            sb.Append(raw[j]);
        }
        return sb.Append(end).ToString();
    }

    public static string Result(int code) => code switch
    {
        0 => "Mission Complete",
        1 => "Mission Failed",
        2 => "Missed the Drop Pod",
        3 => "Abandoned",
        _ => null,
    };

    public static int Result(ECoreRunEndCondition c)
    {
        switch (c)
        {
            case ECoreRunEndCondition.NONE: return 0;
            case ECoreRunEndCondition.PLAYER_DEAD: return 1;
            case ECoreRunEndCondition.MissedDropPod: return 2;
            case ECoreRunEndCondition.Abandoned: return 3;
            // The -1 matches Run.Result's unset default, and Result(int) returns null for it.
            default: Unknown("run end condition", (int)c, "not shown"); return -1;
        }
    }

    /// <summary>
    /// Index is zero-based, so 0 gives "Hazard 1" and Run.Hazard's -1 default gives null.
    /// </summary>
    public static string HazardLevel(int index) => index < 0 ? null : "Hazard " + (index + 1);

    public static string Family(EKillScoreFamily f) => f switch
    {
        EKillScoreFamily.FoundMiniElites => "Mini Elites",
        EKillScoreFamily.FoundElites => "Elites",
        EKillScoreFamily.FoundDreadnaughts => "Dreadnoughts",
        EKillScoreFamily.FoundDreadnaughtTwins => "Dreadnought Twins",
        EKillScoreFamily.FoundGrunts => "Grunts",
        EKillScoreFamily.FoundSpitters => "Acid Spitters",
        EKillScoreFamily.FoundStingers => "Slashers",
        EKillScoreFamily.FoundPouncers => "Macteras",
        EKillScoreFamily.FoundLootbugs => "Lootbugs",
        EKillScoreFamily.FoundGoldenLootbugs => "Golden Lootbugs",
        EKillScoreFamily.FoundHoarders => "Huuli Hoarders",
        EKillScoreFamily.FoundVine => "Stabber Vines",
        EKillScoreFamily.FoundInfector => "Spitball Infectors",
        EKillScoreFamily.FoundYoungling => "Q'ronar Younglings",
        EKillScoreFamily.FoundExploder => "Exploders",
        EKillScoreFamily.FoundPraetorian => "Praetorians",
        EKillScoreFamily.FoundBigPraetorian => "Big Praetorians",
        EKillScoreFamily.FoundMiniExploder => "Mini Exploders",
        EKillScoreFamily.FoundSwarmer => "Glyphid Spawn",
        EKillScoreFamily.FoundCryoExploder => "Cryo Exploders",
        EKillScoreFamily.FoundBroodling => "Broodlings",
        _ => null,
    };

    public static int Dmg(EDamageType t)
    {
        switch (t)
        {
            case EDamageType.Kinetic: return 0;
            case EDamageType.Cryogenic: return 1;
            case EDamageType.Fire: return 2;
            case EDamageType.Acid: return 3;
            case EDamageType.Plasma: return 4;
            case EDamageType.Electrical: return 5;
            // Falling back to 0 keeps the result a valid index into Damage.
            default: Unknown("damage type", (int)t, "counted as Kinetic"); return 0;
        }
    }

    public static int Src(EDamageSource s)
    {
        switch (s)
        {
            case EDamageSource.Projectile: return 0;
            case EDamageSource.StatusEffect: return 1;
            case EDamageSource.Explosion: return 2;
            case EDamageSource.GroundZone: return 3;
            case EDamageSource.Burn: return 4;
            case EDamageSource.HazardZone: return 5;
            case EDamageSource.ChargeDamage: return 6;
            case EDamageSource.Shock: return 7;
            case EDamageSource.Nano: return 8;
            case EDamageSource.Pet: return 9;
            // Unknown sources share index 9 with Pet.
            default: Unknown("damage source", (int)s, "counted as environment"); return 9;
        }
    }

    public static int TypeFromColor(Color c)
    {
        for (int i = 0; i < DamageColor.Length; i++)
        {
            var d = DamageColor[i];
            // Reverse of DamageColor with a 0.02 tolerance per channel, so slightly shifted
            // colours still match; returns -1 when none is near.
            if (Mathf.Abs(d.r - c.r) < 0.02f && Mathf.Abs(d.g - c.g) < 0.02f && Mathf.Abs(d.b - c.b) < 0.02f)
                return i;
        }
        return -1;
    }

    /// <summary>Index is EStatusEffect + 1.</summary>
    public static int Stat(EStatusEffect s)
    {
        switch (s)
        {
            case EStatusEffect.None: return 0;
            case EStatusEffect.Slow: return 1;
            case EStatusEffect.Stun: return 2;
            case EStatusEffect.Burn: return 3;
            case EStatusEffect.Shock: return 4;
            case EStatusEffect.Corrode: return 5;
            case EStatusEffect.Freeze: return 6;
            // Unknown effects land in slot 0, the None slot.
            default: Unknown("status", (int)s, "not counted"); return 0;
        }
    }

    private static void Unknown(string what, int value, string handling)
    {
        // The key joins name and value, e.g. "status" and 9 give "status9". HashSet.Add returns
        // false on repeats, so each pair warns once per session.
        if (UnknownSeen.Add(what + value))
            Plugin.L.LogWarning($"Unknown {what} {value} from the game, {handling}. The mod needs updating for it.");
    }
}
