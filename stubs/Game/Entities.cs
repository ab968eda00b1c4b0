// Stand-in for the game's fighters: entities, enemies, the player and Bosco, their status effects,
// and the crit roll. Methods the plug-in patches are NoInlining so the patch is reached.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Assets.Scripts;
using Assets.Scripts.EnemyBehaviours;
using Assets.Scripts.SkillSystem;
using UnityEngine;

public class Entity : MonoBehaviour { }

public class Bosco : Entity { }

public class Enemy : Entity
{
    public long CurrentHP, MaxHP;
    public string ID = "";
    public EKillScoreFamily KillScoreFamily;
    public EBehaviourType BehaviourType;

    /// <summary>Lowers CurrentHP and returns whether the hit landed. Damage by the player or Bosco is
    /// reported to CoreStatTracker.Instance, and a hit to 0 calls Die with the overkill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeDamage(long damage, bool isCrit, EDamageType damageType, bool showNumber, EDamageSource source, Entity attacker)
    {
        if (CurrentHP <= 0 || damage <= 0) { return false; }
        long before = CurrentHP;
        CurrentHP -= damage;
        if (attacker is Player || attacker is Bosco)
        {
            CoreStatTracker.Instance?.OnPlayerDamageDone(new PlayerDamageDoneArgs
            { Damage = Math.Min(damage, before), DamageSource = source, DamageType = damageType, Enemy = this });
        }
        if (CurrentHP <= 0) { Die(attacker, damage - before); }
        return true;
    }

    /// <summary>An exploder going off calls this itself, with health left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Entity killer, long overkill) { }
}

public class Player : Entity
{
    public long CurrentHP, MaxHP;
    /// <summary>The share of each hit armor takes off, 0 to 1, unless the hit ignores reduction.</summary>
    public float Armor;
    public float DodgeChance;

    public float CurrentHealthFraction => MaxHP > 0 ? (float)CurrentHP / MaxHP : 0f;

    /// <summary>A dodge (rolled against DodgeChance) calls CoreGameEvents.TriggerPlayerDodge and returns false.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeDamage(long damage, bool isCrit, EDamageType damageType, bool showNumber, EDamageSource source, Entity attacker, bool ignoreReduction)
    {
        if (CurrentHP <= 0 || damage <= 0) { return false; }
        if (DodgeChance > 0 && CombatUtils.Roll() < DodgeChance) { CoreGameEvents.TriggerPlayerDodge(); return false; }
        long taken = ignoreReduction ? damage : (long)Math.Round(damage * (1 - Armor));
        CurrentHP = Math.Max(0, CurrentHP - taken);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(long amount, EHealType type) { CurrentHP = Math.Min(MaxHP, CurrentHP + Math.Max(0, amount)); }

    /// <summary>Bosco's weapons are set up through Init while these run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBoscoWeapon(WeaponHandler weapon, WeaponSkillData data) { weapon.Init(data); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBoscoStarterWeapon(WeaponHandler weapon, WeaponSkillData data) { weapon.Init(data); }

    // Melee: the player's own hits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryBonk(Enemy target, long damage) { return target.TakeDamage(damage, false, EDamageType.Kinetic, true, EDamageSource.Projectile, this); }

    /// <summary>Mining a block; a block that breaks may hurt what is near it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryMine(Assets.Scripts.LevelGeneration.MineableBlock block, long damage) { return block.TakeDamage(damage); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnCollisionEnter(Enemy other, long damage) { return other.TakeDamage(damage, false, EDamageType.Kinetic, true, EDamageSource.Projectile, this); }
}

/// <summary>Damage to an enemy or the player, for the game's weapons, zones and hazards.</summary>
static class Harm
{
    public static bool Deal(Entity target, long damage, EDamageType type, EDamageSource source, Entity attacker)
    {
        if (target is Player p) { return p.TakeDamage(damage, false, type, true, source, attacker, false); }
        return target is Enemy e && e.TakeDamage(damage, false, type, true, source, attacker);
    }
}

/// <summary>An enemy's statuses.</summary>
public class StatusEffectHandler : MonoBehaviour
{
    public readonly int[] Stacks = new int[7];
    public bool IsFrozen { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Apply(EStatusEffect effect, int stacks)
    {
        Stacks[(int)effect] += stacks;
        if (effect == EStatusEffect.Freeze) { AttemptFreeze(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttemptFreeze()
    {
        if (IsFrozen) { return false; }
        DoFreeze();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoFreeze() { IsFrozen = true; }

    /// <summary>A freeze run as a coroutine on its own: the first step freezes, the next one thaws.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator IEFrozen() { return new _IEFrozen_d__12 { __4__this = this }; }

    public sealed class _IEFrozen_d__12 : Il2CppSystem.Object, IEnumerator
    {
        int step;
        public StatusEffectHandler __4__this { get; set; }
        public object Current => null;
        public void Reset() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveNext() { __4__this.IsFrozen = step++ == 0; return __4__this.IsFrozen; }
    }

    // Statuses passed on to a neighbouring enemy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpreadBurn(StatusEffectHandler other, int stacks) { other.Apply(EStatusEffect.Burn, stacks); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpreadShock(StatusEffectHandler other, int stacks) { other.Apply(EStatusEffect.Shock, stacks); }
}

namespace Assets.Scripts
{
    public static class CombatUtils
    {
        /// <summary>The game's dice, 0 to 1; the host may replace it for fixed rolls.</summary>
        public static Func<double> Roll { get; set; } = new Random(1).NextDouble;

        /// <summary>A chance above 1 is a sure crit with the rest as the chance of a super crit, which
        /// multiplies the crit damage again. result is the damage multiplier (1 without a crit).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetIsCrit(float chance, double critDamage, out double result)
        {
            int level = (int)chance + (Roll() < chance % 1 ? 1 : 0);
            result = level == 0 ? 1 : critDamage * level;
            return level > 0;
        }
    }
}
