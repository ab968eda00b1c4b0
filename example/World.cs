// The game's part: the stand-in game's objects for one dive, and the calls the game makes while it
// plays. The game keeps its own weapon counters; Play moves them as time passes.
using System.Collections.Generic;
using Assets.Scripts.SkillSystem;
using DRS.UI;
using UnityEngine;
using S = GameController.EGameState;

public sealed class World
{
    public readonly GameController Gc = new GameController { wallet = new Wallet { Gold = 100, Nitra = 20 } };
    public readonly CoreStatTracker Stats = new CoreStatTracker();
    public readonly RunSettingsManager Settings = new RunSettingsManager
    { MainMissionType = EMissionType.Escort, HazardLevelIndex = 2, BiomeData = new BiomeDataDesert { DisplayName = "Crystalline Caverns" } };
    public readonly RunStateManager Rsm = new RunStateManager();
    public readonly MinionGrower Grower = new MinionGrower();
    public readonly Player Player = new Player { CurrentHP = 100, MaxHP = 100 };
    public readonly List<WeaponHandler> Weapons = new List<WeaponHandler>();

    /// <summary>From the main menu into a running dive.</summary>
    public void Begin()
    {
        Gc.UpdateGameState(S.MainMenu);
        Host.Frame();
        Rsm.Inject(Settings);
        Grower.Inject(Gc, Rsm, Settings);
        Gc.UpdateGameState(S.StartingCore);
        Stats.OnCoreRunStarted();
        Rsm.OnCoreRunStarted();
        Gc.UpdateGameState(S.ExecutingCore);
        Host.Frame();
    }

    public WeaponHandler Weapon(string title, EDamageType type, long damage, float critChance = 0.2f)
    {
        var w = new WeaponHandler { DamageType = type, BaseDamage = damage, CritChance = critChance };
        w.Init(new WeaponSkillData { Title = title });
        Weapons.Add(w);
        return w;
    }

    public Enemy Enemy(long hp, EKillScoreFamily family = EKillScoreFamily.FoundGrunts)
        => new Enemy { CurrentHP = hp, MaxHP = hp, KillScoreFamily = family };

    /// <summary>One shot of the weapon at the enemy, counted by the weapon as the game does.</summary>
    public long Shoot(WeaponHandler w, Enemy e)
    {
        long d = w.GetTotalDamage(out bool crit, e);
        long before = e.CurrentHP;
        e.TakeDamage(d, crit, w.DamageType, true, EDamageSource.Projectile, Player);
        w.TrackedTotalDamage += System.Math.Max(0, System.Math.Min(d, before));
        return d;
    }

    /// <summary>Time passes in the dive: frames run and the weapons' own counters follow.</summary>
    public void Play(float seconds, float dt = 0.1f)
    {
        for (float t = 0; t < seconds - 1e-4f; t += dt)
        {
            foreach (var w in Weapons)
            {
                w.TrackedTime += dt * Time.timeScale;
                w.TrackedDPS = w.TrackedTotalDamage / w.TrackedTime;
            }
            Host.Frame(dt);
        }
    }

    /// <summary>The run ends, the run is left (finished and saved) and the end screen shows.</summary>
    public void End(ECoreRunEndCondition how, bool win)
    {
        CoreGameEvents.TriggerCoreRunEnd(how);
        Gc.UpdateGameState(S.ExitingCore);
        Host.Frame();
        CoreGameEvents.TriggerCoreRunOutro(how);
        new UIEndScreen().Setup(how, win);
        Gc.UpdateGameState(S.GameOver);
        Host.Frame();
    }
}
