// Stand-in for the game's weapons and skills: weapon handlers, explosions, projectiles, ground zones,
// skill and overclock data, and artifacts (one example artifact trigger).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts;
using Assets.Scripts.SkillSystem;
using UnityEngine;

public class ASkillData : ScriptableObject
{
    public string Title { get; set; }
    public Sprite Icon { get; set; }
}

public class AOverclockData : ScriptableObject
{
    public string Title { get; set; }
}

public class ArtifactSkillData : ASkillData
{
    public EDamageType DamageType { get; set; }
}

public class ClassArtifactData : ArtifactSkillData { }

public class WeaponHandler : MonoBehaviour
{
    public WeaponSkillData Data;
    public EDamageType DamageType;
    /// <summary>Set for an enemy's weapon.</summary>
    public Enemy EnemyOwner;
    public int WeaponLevel = 1;
    public readonly List<AOverclockData> Overclocks = new List<AOverclockData>();
    // The game's own counters, kept up by the host as the weapon works.
    public long TrackedTotalDamage;
    public float TrackedDPS, TrackedTime;
    public int TrackedStatusEffectStacks;
    // What one shot does.
    public long BaseDamage;
    public float CritChance;
    public double CritDamage = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(WeaponSkillData data) { Data = data; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }

    /// <summary>One shot's damage at the target, with the crit rolled through CombatUtils.GetIsCrit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetTotalDamage(out bool isCrit, Enemy target)
    {
        isCrit = CombatUtils.GetIsCrit(CritChance, CritDamage, out double multiplier);
        return (long)Math.Round(BaseDamage * multiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrackStatusEffects(int stacks) { TrackedStatusEffectStacks += stacks; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWeaponLevel() { WeaponLevel++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddOverclock(AOverclockData overclock) { Overclocks.Add(overclock); }

    /// <summary>Applies the weapon's status to the target and counts the stacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffects(StatusEffectHandler target, EStatusEffect effect, int stacks) { target.Apply(effect, stacks); TrackStatusEffects(stacks); }

    /// <summary>The same for a status the weapon's upgrades add.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOtherStatusEffects(StatusEffectHandler target, EStatusEffect effect, int stacks) { target.Apply(effect, stacks); TrackStatusEffects(stacks); }
}

/// <summary>An exploder's blast (EnemyOwner is the exploder).</summary>
public class ExplosionWeaponHandler : WeaponHandler
{
    /// <summary>Hits every target, then the exploder dies with its health left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateWeapon(long damage, params Entity[] targets)
    {
        foreach (Entity t in targets) { Explode(t, damage); }
        EnemyOwner?.Die(null, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode(Entity target, long damage)
    {
        if (target is Enemy e) { FriendlyFire(e, damage); }
        else { Harm.Deal(target, damage, DamageType, EDamageSource.Explosion, EnemyOwner); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FriendlyFire(Enemy target, long damage) { target.TakeDamage(damage, false, DamageType, true, EDamageSource.Explosion, EnemyOwner); }
}

/// <summary>Explosions of the player's weapons; attacker is the player for the player's damage.</summary>
public class ExplosionHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explode(WeaponHandler weapon, Entity target, long damage, Entity attacker)
    { return Harm.Deal(target, damage, weapon != null ? weapon.DamageType : EDamageType.Kinetic, EDamageSource.Explosion, attacker); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExplodeShrapnel(WeaponHandler weapon, Entity target, long damage, Entity attacker)
    { return Harm.Deal(target, damage, weapon != null ? weapon.DamageType : EDamageType.Kinetic, EDamageSource.Explosion, attacker); }

    /// <summary>The blast of a mined-out block, with no weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoMiningKillDamage(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Kinetic, EDamageSource.Explosion, null); }
}

public class Projectile : MonoBehaviour
{
    public long Damage;
    public EDamageType DamageType;
    public Entity Owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ProjectileHit(Entity target) { return Harm.Deal(target, Damage, DamageType, EDamageSource.Projectile, Owner); }
}

/// <summary>A patch of ground that hurts everything Inside on each Update.</summary>
public class GroundZone : MonoBehaviour
{
    public Entity Owner;
    public long Damage;
    public EDamageType DamageType;
    public readonly List<Entity> Inside = new List<Entity>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(Entity owner, long damagePerTick, EDamageType type) { Owner = owner; Damage = damagePerTick; DamageType = type; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (Entity e in Inside.ToArray()) { Harm.Deal(e, Damage, DamageType, EDamageSource.GroundZone, Owner); }
    }
}

public class PlayerArtifactEquippedArgs : Il2CppSystem.Object
{
    public ArtifactSkillData ArtifactSkillData { get; set; }
}

public abstract class AbstractArtifactTrigger : MonoBehaviour
{
    public ArtifactSkillData Data { get; set; }
    public Player Owner { get; set; }
}

namespace Assets.Scripts.SkillSystem
{
    public class WeaponSkillData : ASkillData
    {
        public bool IsBoscoSkill;
    }
}

namespace Assets.Scripts.SkillSystem.Artifacts
{
    /// <summary>A turret artifact: direct shots, projectiles, a burning zone and a barrage coroutine,
    /// all dealt as its Owner's.</summary>
    public class TurretArtifactTrigger : AbstractArtifactTrigger
    {
        EDamageType Type => Data != null ? Data.DamageType : EDamageType.Kinetic;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Fire(Enemy target, long damage) { return target.TakeDamage(damage, false, Type, true, EDamageSource.Projectile, Owner); }

        /// <summary>The projectile is shot here; its hit comes later, through ProjectileHit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Projectile Launch(long damage)
        {
            var p = new Projectile { Damage = damage, DamageType = Type, Owner = Owner };
            p.Shoot();
            return p;
        }

        /// <summary>The zone is made here; its ticks come later, through Update.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroundZone DropZone(long damagePerTick)
        {
            var z = new GroundZone();
            z.Init(Owner, damagePerTick, Type);
            return z;
        }

        /// <summary>One shot at the target per step, while it lives.</summary>
        public IEnumerator Barrage(Enemy target, long damage) { return new _Barrage_d__9 { __4__this = this, target = target, damage = damage }; }

        public sealed class _Barrage_d__9 : Il2CppSystem.Object, IEnumerator
        {
            public TurretArtifactTrigger __4__this { get; set; }
            public Enemy target;
            public long damage;
            public object Current => null;
            public void Reset() { }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                return target.TakeDamage(damage, false, __4__this.Type, true, EDamageSource.Projectile, __4__this.Owner) && target.CurrentHP > 0;
            }
        }
    }
}
