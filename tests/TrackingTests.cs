/*
 * These xUnit tests drive a simulated game through the Game, World and Host helpers and check the
 * damage tracker's current run. They cover when a run is kept or dropped, the sampling clock, how
 * weapon rows are built, how the damage ledger sorts damage into rows, and how crits and statuses
 * are credited. Each test starts from Game.NewRun or Game.Reset because Tracker is read
 * statically. Results are read from Tracker.Run, Tracker.Last, the run file on disk, and what Host
 * logs or shows on screen.
 */
using System;
using System.IO;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.SkillSystem.Artifacts;
using Assets.Scripts.SkillSystem;
using DamageTracker;
using Xunit;
using S = GameController.EGameState;

public class TrackingTests
{
    /// <summary>
    /// Returns null when no source has that exact name, which B5 relies on to show that Other
    /// Sources never appeared.
    /// </summary>
    static SourceRec Src(string name) => Tracker.Run.Sources.FirstOrDefault(s => s.Name == name);


    /// <summary>
    /// Kept uses this path to check whether the tracker wrote the run to disk.
    /// </summary>
    static string FileOf(Run r) => Path.Combine(Game.RunsDir, "run-" + r.Id + ".json");

    /// <summary>Plays a run of the given length and damage, then ends it with end(); true when it was kept.</summary>
    static bool Kept(float seconds, long damage, Action<World> end)
    {
        var w = Game.NewRun();
        var e = w.Enemy(5000);
        // With zero damage no shot is fired, so the run has time but no damage at all.
        if (damage > 0) w.Shoot(w.Weapon("Rifle", EDamageType.Kinetic, damage, 0), e);
        w.Play(seconds);
        // The run is captured before end() runs, because ending clears Tracker.Run (asserted just
        // below).
        var r = Tracker.Run;
        if (File.Exists(FileOf(r))) File.Delete(FileOf(r));   // one id a second: an earlier run may share it
        // Clearing the log means Logged("Run finished") can only match something end() wrote.
        Host.Log.Clear();
        end(w);
        Assert.Null(Tracker.Run);
        // A run counts as kept when it became Tracker.Last, and the saved file and the log line
        // must both agree with that.
        bool kept = Tracker.Last == r;
        Assert.Equal(kept, File.Exists(FileOf(r)));
        Assert.Equal(kept, Game.Logged("Run finished"));
        return kept;
    }

    [Fact]
    public void B1_short_or_harmless_runs_are_dropped_and_a_run_open_at_quit_is_saved()
    {
        // Four seconds with 1000 damage is still dropped as too short, even though the debug log
        // is switched on in the same callback.
        Assert.False(Kept(4f, 1000, w => { Settings.DebugLog.Value = true; w.Gc.UpdateGameState(S.MainMenu); }));
        Assert.True(Game.Logged("Status report"));      // the debug reports are written all the same
        // Six seconds with no damage is dropped as harmless; setting the state field and running
        // one frame ends it without UpdateGameState.
        Assert.False(Kept(6f, 0, w => { w.Gc.State = S.ExitingCore; Host.Frame(); }));   // the state is polled too
        // Six seconds with damage is kept when the game quits while the run is still open.
        Assert.True(Kept(6f, 1000, w => Host.Quit()));
        // The game's run-started event opens a run on its own.
        Game.Reset();
        Assert.Null(Tracker.Run);
        // A bare World is enough here, with no NewRun, so opening the run can only come from the
        // event.
        new World().Stats.OnCoreRunStarted();
        Assert.NotNull(Tracker.Run);
    }

    [Fact]
    public void B2_samples_follow_the_clock_and_the_run_info_is_read_once()
    {
        Game.Reset();
        // At a two-second interval, the ten seconds played give five or six samples; the 1.95 to
        // 2.15 band allows for frame steps.
        Settings.SampleSeconds.Value = 2;
        var w = new World();
        w.Begin();
        w.Settings.MainMissionType = EMissionType.EggHunt;
        w.Settings.IsEndless = true;
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        var e = w.Enemy(100000);
        w.Shoot(rifle, e);
        // Threat, gold and the player's hit are set before the first play, so early samples record
        // threat 3, gold 150 and Hp 0.5 after the 50 damage.
        w.Grower.CurrentTick = 3;
        w.Gc.wallet.Gold = 150;
        w.Player.TakeDamage(50, false, EDamageType.Kinetic, true, EDamageSource.Projectile, e, true);
        w.Play(6f);
        // The mission switches to Pursuit after play has begun, yet r.Mission still reads EggHunt
        // (endless), which shows the run info is read only once.
        w.Settings.MainMissionType = EMissionType.Pursuit;
        // Stage index 1 is reported as depth 1 and produces the "Stage 2" event, so event labels
        // are the index plus one.
        w.Rsm.CurrentStageIndex = 1;
        w.Play(4f);
        var r = Tracker.Run;
        var t = r.Samples.Select(s => s.T).ToArray();
        Assert.InRange(t.Length, 5, 6);
        for (int i = 1; i < t.Length; i++) Assert.InRange(t[i] - t[i - 1], 1.95f, 2.15f);
        // This third sample falls before the stage change, so its depth is 0 and Cum[0] holds the
        // rifle's single 100 hit.
        var s4 = r.Samples[2];
        Assert.Equal((0, 3, 0.5f, 150, 20, 100.0), (s4.Depth, s4.Threat, s4.Hp, s4.Gold, s4.Nitra, s4.Cum[0]));
        Assert.Equal(1, r.Samples.Last().Depth);
        Assert.Equal(new[] { "Stage 1", "Stage 2" }, r.Events.Where(v => v.Kind == "stage").Select(v => v.Text));
        w.Rsm.CurrentStageIndex = 2;                           // the final sample sees the last depth change
        w.Gc.UpdateGameState(S.ExitingCore);
        Assert.Equal("Stage 3", r.Events.Last(v => v.Kind == "stage").Text);
        Assert.Equal(("EggHunt (endless)", "Crystalline Caverns", 2), (r.Mission, r.Biome, r.Hazard));
    }

    [Fact]
    public void B3_weapon_rows_come_from_the_games_own_counters()
    {
        var w = Game.NewRun();
        // Two handlers with the same title share one source row, which ends up with two live
        // entries.
        var h1 = w.Weapon("Rifle A", EDamageType.Kinetic, 10);
        var h2 = w.Weapon("Rifle A", EDamageType.Kinetic, 10);
        // Counters that exist before the first frame mark the run as Resumed, and only growth
        // after that counts, so Old Gun shows 200 and not 9200.
        var old = w.Weapon("Old Gun", EDamageType.Fire, 10);
        old.TrackedTotalDamage = 9000;
        old.TrackedTime = 300;
        w.Play(1f);
        Assert.True(Tracker.Run.Resumed);
        Assert.True(Game.Logged("Run continued from a save"));
        h1.TrackedTotalDamage = 1000;
        h2.TrackedTotalDamage = 500;
        old.TrackedTotalDamage += 200;
        w.Play(19f);
        Tracker.Refresh();
        var a = Src("Rifle A");
        Assert.Equal(2, a.Live.Count);
        Assert.Equal(1500, a.Total);
        // 1500 damage over the 20 seconds played (1 + 19) gives 75 DPS, checked to one decimal
        // place.
        Assert.Equal(75, a.Dps, 1);
        Assert.Equal(200, Src("Old Gun").Total);
        // A destroyed and collected handler leaves the live list, but its 1000 damage stays in the
        // row total.
        h1.OnDestroy();
        h1.WasCollected = true;
        // Changing the damage type logs a change event and recolours the row with DamageColor[2].
        h2.DamageType = EDamageType.Fire;
        w.Play(1f);
        Assert.Equal((1, 1500.0), (a.Live.Count, a.Total));
        Assert.Contains(Tracker.Run.Events, v => v.Text == "Rifle A: Changed from Kinetic to Fire");
        Assert.Equal(Names.DamageColor[2], a.Color);
        Assert.NotNull(Host.Find("Rifle A"));
        // Bosco's weapons are one source; enemy weapons and blank titles are none.
        w.Player.EquipBoscoWeapon(new WeaponHandler(), new WeaponSkillData { Title = "Drone Gun" });
        new WeaponHandler { EnemyOwner = w.Enemy(10) }.Init(new WeaponSkillData { Title = "Spit" });
        new WeaponHandler().Init(new WeaponSkillData { Title = " " });
        Assert.Equal(new[] { "Rifle A", "Old Gun", "Bosco" }, Tracker.Run.Sources.Select(s => s.Name));
        // Assert.Single checks that the second Rifle A handler did not announce the weapon again.
        Assert.Single(Tracker.Run.Events, v => v.Text == "New Weapon: Rifle A");
    }

    [Fact]
    public void B3_a_weapon_that_only_rolled_is_merged_into_its_twin_at_the_end()
    {
        var w = Game.NewRun();
        var rolls = w.Weapon("Twin Roll", EDamageType.Kinetic, 0);
        var hits = w.Weapon("Twin Hit", EDamageType.Kinetic, 0);
        var e = w.Enemy(1000);
        // Ten rolls with no tracked damage make Twin Roll a source that only rolled.
        for (int i = 0; i < 10; i++) rolls.GetTotalDamage(out _, e);
        hits.TrackedTotalDamage = 500;
        w.Play(6f);
        var r = Tracker.Run;
        // Going back to the main menu ends the run, which folds the ten rolls into Twin Hit's hit
        // count.
        w.Gc.UpdateGameState(S.MainMenu);
        Assert.True(Game.Logged("Merged Twin Roll (10 rolls, no damage) into Twin Hit"));
        Assert.Equal(10, r.Sources.First(s => s.Name == "Twin Hit").Hits);
    }

    [Fact]
    public void B4_the_ledger_has_dot_rows_the_biggest_hit_and_other_sources()
    {
        var w = Game.NewRun();
        var gun = w.Weapon("Big Gun", EDamageType.Kinetic, 9999, 0);
        var e = w.Enemy(100000);
        w.Shoot(gun, e);
        // Fire status damage lands in the "Fire DoT" row, and the 500 projectile hit matches no
        // weapon counter, so it goes to Other Sources.
        e.TakeDamage(120, false, EDamageType.Fire, true, EDamageSource.StatusEffect, w.Player);
        e.TakeDamage(500, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        e.TakeDamage(70, false, EDamageType.Kinetic, true, EDamageSource.Pet, w.Player);
        w.Play(1f);
        var r = Tracker.Run;
        Assert.Equal(9999 + 120 + 500 + 70, r.Total);
        Assert.Equal(120, Src("Fire DoT").Total);
        Assert.Equal(500, Src("Other Sources").Total);
        // The biggest hit is the gun's 9999 shot, credited by name.
        Assert.Equal((9999.0, "Big Gun"), (r.Stats.BigHit, r.Stats.BigHitBy));
        Assert.Equal(r.Total, r.Sources.Sum(s => s.Total));    // nothing is counted twice
        Assert.NotNull(Host.Find("Other Sources"));
        gun.TrackedTotalDamage += 500;                         // the game's counter catches up on the 500
        w.Play(0.3f);
        // Once the gun's counter has absorbed the 500, Other Sources drops to zero, so that damage
        // is not counted twice.
        Assert.Equal(0, Src("Other Sources").Total);
    }

    [Fact]
    public void B5_melee_artifacts_and_what_an_artifact_made_are_credited_to_them()
    {
        var w = Game.NewRun();
        var e = w.Enemy(100000);
        // A melee bonk of 80 goes to the "Default Melee" row.
        w.Player.TryBonk(e, 80);
        var turret = new TurretArtifactTrigger { Data = new ArtifactSkillData { Title = "Turret", DamageType = EDamageType.Fire }, Owner = w.Player };
        // The turret's direct fire, zone, launched shot and barrage deal 10 + 20 + 30 + 40, which
        // all adds up to the 100 credited to Turret.
        turret.Fire(e, 10);
        var zone = turret.DropZone(20);
        var shot = turret.Launch(30);
        var barrage = turret.Barrage(e, 40);
        w.Play(0.5f);
        // The zone-tick count is read before the zone update, so the update must add exactly one
        // tick.
        int ticks = Tracker.Hits[(int)Tracker.Hk.ZoneTick];
        zone.Inside.Add(e);
        zone.Update();
        shot.ProjectileHit(e);
        barrage.MoveNext();
        w.Play(0.5f);
        Assert.Equal(80, Src("Default Melee").Total);
        Assert.Equal(100, Src("Turret").Total);
        Assert.Equal(Kind.Artifact, Src("Turret").Kind);
        Assert.Equal(ticks + 1, Tracker.Hits[(int)Tracker.Hk.ZoneTick]);
        Assert.Null(Src("Other Sources"));
    }

    [Fact]
    public void B6_environment_damage_goes_to_its_group_unless_the_player_claims_it()
    {
        var w = Game.NewRun();
        var plant = new ExplosivePlant();
        plant.Explode(w.Enemy(100), 40);
        w.Play(0.2f);
        Assert.Equal(40, Src("Biome Hazards").Parts["Explosive Plant"]);
        var e = w.Enemy(100);
        plant.Explode(e, 40);     // the game then reports it as the player's, in the same frame
        // The player's claim on the second explosion takes it out of the hazard group, so
        // Explosive Plant stays at 40 and the 40 counts toward the run total instead.
        w.Stats.OnPlayerDamageDone(new PlayerDamageDoneArgs { Damage = 40, DamageSource = EDamageSource.Explosion, DamageType = EDamageType.Fire, Enemy = e });
        // The pod's 50 damage is recorded as 30, matching the 30-health enemy it lands on.
        new SupplyPod().Land(w.Enemy(30), 50);
        new BobbyDrill().Drill(w.Enemy(100), 10);
        // An enemy-owned projectile's 15 goes to the Enemies group.
        new Projectile { Damage = 15, Owner = w.Enemy(10) }.ProjectileHit(w.Enemy(100));
        var rock = new Assets.Scripts.LevelGeneration.DesertVolatileRock { HP = 5, BlastDamage = 12 };
        rock.Near.Add(w.Enemy(100));
        // Mining the 5-HP rock with 5 damage sets off its 12-damage blast on the nearby enemy,
        // which is filed as Volatile Rock.
        w.Player.TryMine(rock, 5);
        w.Play(0.2f);
        var groups = Tracker.Run.Sources.Where(s => s.Parts != null).Select(s => s.Name + ": " + string.Join(", ", s.Parts.Select(p => p.Key + " " + p.Value)));
        Assert.Equal("Biome Hazards: Explosive Plant 40, Volatile Rock 12 | Supply Pod: Supply Pod 30 | B0b-33: B0b-33 Drill 10 | Enemies: Enemies 15", string.Join(" | ", groups));
        // EnvTotal is 40 + 12 + 30 + 10 + 15 = 107; adding the 40 the player claimed gives the run
        // total of 147.
        Assert.Equal((107.0, 147.0), (Tracker.Run.EnvTotal, Tracker.Run.Total));
    }

    [Fact]
    public void B7_a_hit_inside_a_weapon_blast_adds_to_the_run_total_only()
    {
        var w = Game.NewRun();
        var launcher = w.Weapon("Launcher", EDamageType.Fire, 0);
        var blast = new ExplosionHandler();
        // The blast's 40 counts toward the run total but is not credited to Launcher, while the
        // mining kill's 25 goes to Environment under Explosion, giving 65 in all.
        blast.Explode(launcher, w.Enemy(100), 40, null);
        blast.DoMiningKillDamage(w.Enemy(100), 25);
        w.Play(0.5f);
        Assert.Equal(65, Tracker.Run.Total);
        Assert.Equal(0, Src("Launcher").Total);
        Assert.Equal(25, Src("Environment").Parts["Explosion"]);
    }

    [Fact]
    public void B8_crits_and_multi_crits_are_counted_per_run_and_per_weapon()
    {
        var w = Game.NewRun();
        var roll = CombatUtils.Roll;
        // A fixed roll of 0.1 makes every crit check pass; the finally block restores the real
        // roll for the tests that follow.
        CombatUtils.Roll = () => 0.1;
        try
        {
            var gun = w.Weapon("Crit Gun", EDamageType.Kinetic, 100, 1.3f);
            w.Shoot(gun, w.Enemy(1000));
        }
        finally { CombatUtils.Roll = roll; }
        w.Play(0.5f);
        var r = Tracker.Run;
        var s = Src("Crit Gun");
        Assert.Equal((1L, 1L, 1L), (r.Rolls, r.Crits, r.Supers));
        Assert.Equal((1L, 1L, 1L), (s.Hits, s.Crits, s.Supers));
        Assert.Equal(400, s.Total);
        var screen = Host.Screen();
        Assert.Contains("100%  100%  0  Depth 1", screen);     // the crit and Multi Crit chips
        // The weapon row shows the gun's 400 total alongside 100% crit and 100% Multi Crit.
        Assert.Matches(@"Crit Gun  [\d,]+  400  100%  100%", screen);
    }

    [Fact]
    public void B9_statuses_are_credited_to_whoever_applied_them()
    {
        var w = Game.NewRun();
        var freezer = w.Weapon("Freezer", EDamageType.Cryogenic, 0);
        var torch = w.Weapon("Torch", EDamageType.Fire, 0);
        var a = new StatusEffectHandler();
        var b = new StatusEffectHandler();
        freezer.ApplyStatusEffects(a, EStatusEffect.Slow, 5);
        freezer.ApplyStatusEffects(a, EStatusEffect.Freeze, 1);
        // The burn stacks are paired with the torch's tracking call of the same size, giving Torch
        // Status[3] = 3.
        b.Apply(EStatusEffect.Burn, 3);
        torch.TrackStatusEffects(3);
        // Spreading shock counts 2 in Spread[4] and nothing in StatusGlobal[4].
        a.SpreadShock(b, 2);
        // A freeze that no one applied still raises the run's Frozen count to 2, and it is
        // credited to Other Sources.
        new StatusEffectHandler().IEFrozen();
        // Corrode with no tracking call from any weapon lands in Other Sources as Status[5] = 4.
        b.Apply(EStatusEffect.Corrode, 4);
        w.Play(0.5f);
        var r = Tracker.Run;
        Assert.Equal((1.0, 1.0), (Src("Freezer").Status[1], Src("Freezer").Frozen));
        Assert.Equal(3, Src("Torch").Status[3]);
        Assert.Equal((2.0, 0.0), (r.Spread[4], r.StatusGlobal[4]));
        Assert.Equal(2, r.Frozen);
        var other = Src("Other Sources");
        Assert.Equal((4.0, 1.0), (other.Status[5], other.Frozen));
        // A loose stack that the meter's rebuild meets before the next frame pairs it is credited once.
        b.Apply(EStatusEffect.Burn, 3);
        torch.TrackStatusEffects(3);
        // The rebuild runs between the stack and the frame that pairs it; Torch must still gain
        // exactly 3, for 6 in all, while the later untracked burn of 4 goes to Other Sources.
        Tracker.Refresh();
        w.Play(0.2f);
        b.Apply(EStatusEffect.Burn, 4);
        w.Play(0.2f);
        Assert.Equal((6.0, 4.0), (Src("Torch").Status[3], other.Status[3]));
        // Once the pool is placed and nothing is frozen, Other Sources shows the pool as it now is.
        w = Game.NewRun();
        torch = w.Weapon("Torch", EDamageType.Fire, 0);
        // The pool is placed and a frame passes before the torch tracks it; the torch is then
        // credited with all 4 and Other Sources shows none.
        new StatusEffectHandler().Apply(EStatusEffect.Burn, 4);
        w.Play(0.5f);
        torch.TrackStatusEffects(4);
        w.Play(0.5f);
        Assert.Equal((4.0, 0.0), (Src("Torch").Status[3], Src("Other Sources").Status[3]));
    }
}
