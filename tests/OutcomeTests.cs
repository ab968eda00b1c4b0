/*
 * Checks the run statistics and event entries the tracker builds from game calls: hits and heals
 * on the player, exploders, kills, boss fights, threat, interest, and how a run's result is
 * settled at its end. Each test starts a run with Game.NewRun, drives the game's own methods or
 * events, and reads Tracker.Run afterwards. Shared state such as CombatUtils.Roll is put back in a
 * finally block.
 */
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.EnemyBehaviours;
using DamageTracker;
using Xunit;

public class OutcomeTests
{
    /// <summary>
    /// Reads Tracker.Run on each use. Once the game reaches the main menu Run is null, so tests
    /// that end the run keep their own reference.
    /// </summary>
    static RunStats Stats => Tracker.Run.Stats;

    /// <summary>
    /// A kinetic projectile hit from the given entity; returns whatever TakeDamage returns.
    /// </summary>
    static bool Hurt(World w, long dmg, Entity by)
        => w.Player.TakeDamage(dmg, false, EDamageType.Kinetic, true, EDamageSource.Projectile, by, false);

    static Enemy Exploder(World w)
    {
        var e = w.Enemy(50, EKillScoreFamily.FoundExploder);
        e.BehaviourType = EBehaviourType.EXPLODER;
        return e;
    }

    /// <summary>
    /// Texts of the run's events of one kind, in the order they were logged.
    /// </summary>
    static string[] Events(string kind) => Tracker.Run.Events.Where(e => e.Kind == kind).Select(e => e.Text).ToArray();

    [Fact]
    public void Hits_on_the_player_count_health_lost_by_attacker_armor_dodges_and_lowest_health()
    {
        var w = Game.NewRun();
        var grunt = w.Enemy(100);
        // Armor of 0.4 keeps 60% of each hit.
        w.Player.Armor = 0.4f;
        Hurt(w, 50, grunt);                                   // 100 -> 70, armor took 20
        // The roll is swapped for one that returns 0 and is put back in the finally block, so
        // later tests roll normally.
        var dice = CombatUtils.Roll;
        CombatUtils.Roll = () => 0;
        w.Player.DodgeChance = 1;
        try { Hurt(w, 50, grunt); }                           // dodged inside the hit: 50 x 0.6 kept
        finally { CombatUtils.Roll = dice; w.Player.DodgeChance = 0; }
        Hurt(w, 200, grunt);                                  // lethal: counts the 70 left, no armor sample
        // Taken is 30 from the first hit plus the 70 the lethal one took. The dodged hit counts
        // only as dodged, so HitsTaken is 2 and LowHp ends at 0.
        Assert.Equal(100, Stats.Taken);
        Assert.Equal(2, Stats.HitsTaken);
        Assert.Equal(100, Stats.TakenBy["Grunts"]);
        Assert.Equal(20, Stats.Armor);
        Assert.Equal(1, Stats.Dodged);
        Assert.Equal(30, Stats.DodgedDmg, 3);
        Assert.Equal(70, Stats.BigTaken);
        Assert.Equal("Grunts", Stats.BigTakenBy);
        Assert.Equal(0f, Stats.LowHp);
    }

    [Fact]
    public void Heals_count_health_gained_regen_and_overheal_but_no_overheal_for_raw_heals()
    {
        var w = Game.NewRun();
        w.Player.CurrentHP = 50;
        w.Player.Heal(30, EHealType.REGEN);                   // 50 -> 80
        w.Player.Heal(30, EHealType.REGEN);                   // 80 -> 100, 10 wasted
        w.Player.Heal(30, EHealType.RAW_HEAL);                // full: nothing, and no overheal
        // Healed and Regen are each 30 + 20; the raw heal at full health adds nothing to either.
        Assert.Equal(50, Stats.Healed);
        Assert.Equal(50, Stats.Regen);
        Assert.Equal(10, Stats.Overheal);
    }

    [Fact]
    public void Exploders_that_go_off_without_hitting_the_player_count_as_baited()
    {
        var w = Game.NewRun();
        // Held here because Tracker.Run is cleared at the main menu below.
        var run = Tracker.Run;
        new ExplosionWeaponHandler { EnemyOwner = Exploder(w) }.ActivateWeapon(20, w.Player);   // caught the player
        w.Play(1f);
        new ExplosionWeaponHandler { EnemyOwner = Exploder(w) }.ActivateWeapon(20);             // missed, expires
        w.Play(1f);
        // Only the exploder that expired without a hit is baited; the one that caught the player
        // counts 20 against Exploders.
        Assert.Equal(1, run.Stats.Baited);
        Assert.Equal(20, run.Stats.TakenBy["Exploders"]);
        new ExplosionWeaponHandler { EnemyOwner = Exploder(w) }.ActivateWeapon(20);             // still waiting at the end
        w.Gc.UpdateGameState(GameController.EGameState.MainMenu);
        // Ending the run settles the exploder still waiting as both gone off and baited.
        Assert.Equal(3, run.Stats.Exploded);
        Assert.Equal(2, run.Stats.Baited);
    }

    [Fact]
    public void Lootbugs_and_golden_lootbugs_are_counted_and_overkill_summed()
    {
        var w = Game.NewRun();
        w.Enemy(50, EKillScoreFamily.FoundLootbugs).TakeDamage(60, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        w.Enemy(35, EKillScoreFamily.FoundGoldenLootbugs).TakeDamage(60, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        w.Enemy(60).TakeDamage(60, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        Assert.Equal(2, Stats.Lootbugs);
        Assert.Equal(1, Stats.Golden);
        // Overkill is damage beyond the health: 60 - 50 = 10 and 60 - 35 = 25, with none for the
        // 60 HP enemy, 35 in all. The golden lootbug also counts among Lootbugs.
        Assert.Equal(35, Stats.Overkill);
    }

    [Fact]
    public void A_boss_fight_runs_from_the_first_hit_to_the_death_of_the_last_boss()
    {
        var w = Game.NewRun();
        var b1 = w.Enemy(100, EKillScoreFamily.FoundDreadnaughts);
        var b2 = w.Enemy(100, EKillScoreFamily.FoundDreadnaughts);
        var spawn = new StageBossSpawnArgs();
        spawn.Bosses.Add(b1);
        spawn.Bosses.Add(b2);
        CoreGameEvents.TriggerStageBossSpawned(spawn);
        w.Play(2f);
        // The fight starts at the first hit, not at the spawn two seconds earlier.
        float hit = Tracker.Clock;
        b1.TakeDamage(10, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        w.Play(2f);
        b1.TakeDamage(100, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        // The first boss dying logs no kill while the second is still alive.
        Assert.Equal(new[] { "Boss Spawned" }, Events("boss"));
        w.Play(1f);
        float end = Tracker.Clock;
        b2.TakeDamage(100, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        var f = Assert.Single(Stats.Bosses);
        Assert.Equal(hit, f.Start);
        // The fight ends at the death of the last boss and is recorded once.
        Assert.Equal(end, f.End);
        Assert.Equal(new[] { "Boss Spawned", "Boss Killed" }, Events("boss"));
    }

    [Fact]
    public void Threat_follows_the_games_counter_and_falls_back_to_the_threat_event()
    {
        var w = Game.NewRun();
        w.Stats.OnThreatLevel(9);                             // ignored while the counter is read
        w.Grower.CurrentTick = 3;
        w.Play(0.5f);
        Assert.Equal(3, Tracker.CurThreat);
        Assert.Equal(3, Tracker.Run.MaxThreat);
        Assert.Equal(new[] { "Threat 3" }, Events("threat"));
        Assert.Contains("3  Depth 1", Host.Screen());          // the meter's chip
        Tracker.Grower = null;                                // no counter: the game's event sets it
        w.Stats.OnThreatLevel(4);
        Assert.Equal(4, Tracker.CurThreat);
    }

    [Fact]
    public void Interest_paid_at_the_drop_pod_is_the_wallets_gain()
    {
        var w = Game.NewRun();
        // Gold is the wallet's gain from the interest, 50 here, and Nitra stays at 0.
        new QHandlerCurrencyInterest { wallet = w.Gc.wallet, Percent = 50 }.OnDropPodEnter();
        Assert.Equal(50, Stats.Gold);
        Assert.Equal(0, Stats.Nitra);
    }

    [Fact]
    public void The_end_screens_result_reaches_the_saved_file_after_the_run_is_finished()
    {
        var w = Game.NewRun();
        w.Enemy(5000).TakeDamage(100, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        w.Play(6f);
        var id = Tracker.Run.Id;
        // The run ends as PLAYER_DEAD while the end screen shows Mission Complete. The tracker
        // logs the mismatch and saves the screen's result, 0.
        w.End(ECoreRunEndCondition.PLAYER_DEAD, true);
        Assert.True(Game.Logged("The end screen says Mission Complete, the run end said Mission Failed"));
        Assert.Equal(0, History.LoadAll().First(r => r.Id == id).Result);
        Assert.Contains("Mission Complete", Host.Screen());
    }

    [Fact]
    public void A_later_NONE_keeps_a_set_result_a_non_win_NONE_is_a_death_and_a_discarded_run_leaves_the_kept_one_alone()
    {
        var w = Game.NewRun();
        w.Enemy(5000).TakeDamage(100, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        w.Play(6f);
        w.End(ECoreRunEndCondition.NONE, true);
        // Kept from the first run, which ended with result 0.
        var kept = Tracker.Last;
        w = new World();
        w.Begin();
        var run = Tracker.Run;
        CoreGameEvents.TriggerCoreRunEnd(ECoreRunEndCondition.MissedDropPod);
        CoreGameEvents.TriggerCoreRunEnd(ECoreRunEndCondition.NONE);
        // The result 2 set by MissedDropPod survives the later NONE event.
        Assert.Equal(2, run.Result);
        w.End(ECoreRunEndCondition.NONE, false);              // too short to keep
        // Ending with NONE and not keeping the run leaves it at 1. The first run's 0 stays both in
        // memory and in the saved history.
        Assert.Equal(1, run.Result);
        Assert.Equal(0, kept.Result);
        Assert.Equal(0, History.LoadAll().First(r => r.Id == kept.Id).Result);
    }

    [Fact]
    public void An_objective_and_a_secondary_together_and_repeats_within_three_seconds_collapse()
    {
        var w = Game.NewRun();
        new LevelObjectiveTracker().OnObjectiveCompleted();
        // The objective and the secondary, 0.8 s apart, collapse into one secondary entry.
        w.Play(0.8f);
        CoreGameEvents.TriggerSecondaryObjectiveCompleted();
        // Threat goes 3, 4, 3, a second apart. The second Threat 3 comes within three seconds of
        // the first and is not logged again.
        for (int i = 0; i < 3; i++) { w.Grower.CurrentTick = i == 1 ? 4 : 3; w.Play(1f); }
        Assert.Empty(Events("objective"));
        Assert.Equal(new[] { "Secondary Objective Completed" }, Events("secondary"));
        Assert.Equal(new[] { "Threat 3", "Threat 4" }, Events("threat"));
    }
}
