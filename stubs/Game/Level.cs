// Stand-in for the game's level: mineable blocks, hazards, the explosive plant, the supply pod and the
// mission robot. Each hurts the target it is given, as the game's code does in its course.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ExplosivePlant : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explode(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Fire, EDamageSource.Explosion, null); }
}

/// <summary>Lands on what is under it.</summary>
public class SupplyPod : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Land(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Kinetic, EDamageSource.HazardZone, null); }
}

/// <summary>The mission robot.</summary>
public class BobbyDrill : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Drill(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Kinetic, EDamageSource.HazardZone, null); }
}

public class EscortMissionHandler : MonoBehaviour
{
    /// <summary>The robot's shockwave: one hit on its first step.</summary>
    public IEnumerator BobbyShockwave(Entity target, long damage) { return new _BobbyShockwave_d__7 { target = target, damage = damage }; }

    public sealed class _BobbyShockwave_d__7 : Il2CppSystem.Object, IEnumerator
    {
        public Entity target;
        public long damage;
        int step;
        public object Current => null;
        public void Reset() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MoveNext()
        {
            if (step++ == 0) { Harm.Deal(target, damage, EDamageType.Electrical, EDamageSource.HazardZone, null); }
            return false;
        }
    }
}

namespace Assets.Scripts.LevelGeneration
{
    public class MineableBlock : MonoBehaviour
    {
        public long HP;

        /// <summary>Mining lowers HP; a block at 0 breaks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TakeDamage(long damage)
        {
            if (HP <= 0) { return false; }
            HP -= damage;
            if (HP <= 0) { Break(); }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Break() { }
    }

    /// <summary>Blows up when mined out, hurting everything Near it.</summary>
    public class DesertVolatileRock : MineableBlock
    {
        public readonly List<Entity> Near = new List<Entity>();
        public long BlastDamage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Break()
        {
            foreach (Entity e in Near.ToArray()) { Harm.Deal(e, BlastDamage, EDamageType.Fire, EDamageSource.Explosion, null); }
        }
    }

    public class ExplosiveSpore : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Explode(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Acid, EDamageSource.Explosion, null); }
    }

    public class GlacialStrataFallingIcicle : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnLand(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Cryogenic, EDamageSource.HazardZone, null); }
    }

    public class DesertTwisterSystem : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TickDamage(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Kinetic, EDamageSource.HazardZone, null); }
    }

    public class HotRockSystem : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Tick(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Fire, EDamageSource.Burn, null); }
    }

    public class RedVineSystem : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Tick(Entity target, long damage) { return Harm.Deal(target, damage, EDamageType.Kinetic, EDamageSource.HazardZone, null); }
    }
}
