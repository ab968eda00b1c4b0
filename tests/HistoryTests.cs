/*
 * Checks that finished runs are saved to the shared runs folder and read back from it. In the
 * first test a played dive is read back with the same figures it had in memory. In the second,
 * files beyond KeepRuns are pruned oldest first and a write that fails only logs a warning. In the
 * third, the reader lists runs newest first, skips broken files and fills in defaults for fields
 * an older file lacks. Each test drives the game through Game (NewRun, Enemy, Shoot, Play, End)
 * and deletes the files it adds, because every test shares Game.RunsDir. Figures turns a run into
 * text, so two runs compare with a single Equal and any difference shows which field changed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Assets.Scripts.EnemyBehaviours;
using DamageTracker;
using Xunit;

public class HistoryTests
{
    /// <summary>
    /// N gives whole-number text in the invariant culture, so 499.6 gives "500". A joins such
    /// numbers with spaces. F keeps one decimal, so 12.34 gives "12.3".
    /// </summary>
    static string N(double d) => d.ToString("0", CultureInfo.InvariantCulture);
    static string A(double[] a) => string.Join(" ", a.Select(N));
    static string F(float t) => t.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>The figures of a run as the file keeps them (whole numbers, times to a tenth).</summary>
    static string Figures(Run r)
    {
        var p = r.Stats;
        // There are seven lines: the run header, every source with its part breakdown, the
        // samples, the events, two lines of player stats and the bosses. A field that is lost, or
        // written back with a different value at the shown precision, changes the text.
        return string.Join("\n", new[]
        {
            $"{r.Id} {N(r.Total)} {N(r.EnvTotal)} {F(r.Duration)} {r.Result} {r.MaxThreat} {r.Mission} {r.Biome} {r.Hazard} {r.Rolls}/{r.Crits}/{r.Supers} {A(r.StatusGlobal)}",
            string.Join(";", r.Sources.Select(s => $"{s.Name} {s.Kind} {s.Type} {N(s.Total)} {s.Dps:0.0} {s.Hits}/{s.Crits} {N(s.Stacks)} {A(s.Status)} {A(s.Dmg)} {string.Join(",", (s.Parts ?? new()).Select(k => k.Key + "=" + N(k.Value)))}")),
            string.Join(";", r.Samples.Select(s => $"{F(s.T)} {s.Depth} {s.Threat} {s.Hp:0.###} {s.Gold} {s.Nitra} {A(s.Cum)} {A(s.Stat)}")),
            string.Join(";", r.Events.Select(e => $"{F(e.T)} {e.Kind} {e.Text}")),
            $"{N(p.Taken)} {p.HitsTaken} {N(p.Healed)} {N(p.Regen)} {N(p.Overheal)} {N(p.Armor)} {p.Dodged} {N(p.DodgedDmg)} {N(p.BigHit)} {p.BigHitBy} {F(p.BigHitAt)} {N(p.BigTaken)} {p.BigTakenBy} {F(p.BigTakenAt)}",
            $"{p.Lootbugs} {p.Golden} {p.Exploded} {p.Baited} {p.LowHp:0.###} {F(p.LowHpAt)} {N(p.Overkill)} {N(p.Gold)} {N(p.Nitra)} {string.Join(",", p.TakenBy.Select(k => k.Key + "=" + N(k.Value)))}",
            string.Join(";", p.Bosses.Select(b => $"{b.Depth} {F(b.Start)} {F(b.End)}")),
        });
    }

    /// <summary>
    /// Writes a hand-made run file into RunsDir and creates the folder first if it is missing. It
    /// returns the path so the caller can delete the file afterwards.
    /// </summary>
    static string Hand(string name, string json)
    {
        Directory.CreateDirectory(Game.RunsDir);
        var f = Path.Combine(Game.RunsDir, name);
        File.WriteAllText(f, json);
        return f;
    }

    [Fact]
    public void A_dive_played_from_the_start_is_read_back_from_its_file_with_the_same_figures()
    {
        var w = Game.NewRun();
        w.Settings.BiomeData.DisplayName = "Crystalline\tCaverns\n";     // control characters in a game string
        var rifle = w.Weapon("Assault Rifle", EDamageType.Kinetic, 40);
        var torch = w.Weapon("Flamethrower", EDamageType.Fire, 25);
        var burn = new StatusEffectHandler();
        for (int i = 0; i < 3; i++)
        {
            var grunt = w.Enemy(300);
            // Each pass, both weapons hit once and the flamethrower applies Burn through the
            // shared handler, then 0.3 s of play pass. The loop ends once the grunt's HP reaches
            // zero.
            while (grunt.CurrentHP > 0) { w.Shoot(rifle, grunt); w.Shoot(torch, grunt); torch.ApplyStatusEffects(burn, EStatusEffect.Burn, 2); w.Play(0.3f); }
            w.Player.TakeDamage(12, false, EDamageType.Kinetic, true, EDamageSource.Projectile, grunt, false);
            w.Grower.CurrentTick = i + 1;
        }
        w.Player.Heal(30, EHealType.REGEN);
        w.Enemy(50, EKillScoreFamily.FoundGoldenLootbugs).TakeDamage(60, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        var bomb = w.Enemy(50, EKillScoreFamily.FoundExploder);
        bomb.BehaviourType = EBehaviourType.EXPLODER;
        new ExplosionWeaponHandler { EnemyOwner = bomb, DamageType = EDamageType.Fire }.ActivateWeapon(20, w.Player, w.Enemy(100));
        new QHandlerCurrencyInterest { wallet = w.Gc.wallet }.OnDropPodEnter();
        w.Rsm.CurrentStageIndex = 1;
        var boss = w.Enemy(600, EKillScoreFamily.FoundDreadnaughts);
        var spawn = new StageBossSpawnArgs();
        spawn.Bosses.Add(boss);
        CoreGameEvents.TriggerStageBossSpawned(spawn);
        while (boss.CurrentHP > 0) { w.Shoot(rifle, boss); w.Play(0.2f); }
        w.Play(2f);
        w.End(ECoreRunEndCondition.NONE, true);

        // Last is the run kept in memory, and LoadAll()[0] is the newest run read back. NotSame
        // shows the second came from the file, and equal Figures show that writing lost nothing at
        // this precision.
        var last = Tracker.Last;
        var saved = History.LoadAll()[0];
        Assert.NotSame(last, saved);
        Assert.Equal(Figures(last), Figures(saved));
        Assert.Equal(0, saved.Result);
        Assert.Equal(1, saved.Stats.Golden);
        Assert.Single(saved.Stats.Bosses);
        // The tab and the newline in the biome name come back unchanged from the file.
        Assert.Equal("Crystalline\tCaverns\n", saved.Biome);

        // A run no file holds (not saved, or its file gone) still comes first.
        File.Delete(Path.Combine(Game.RunsDir, "run-" + last.Id + ".json"));
        Assert.Same(last, History.LoadAll()[0]);
    }

    [Fact]
    public void Finished_runs_are_saved_and_the_oldest_files_beyond_KeepRuns_deleted_and_a_failed_write_only_warns()
    {
        var w = Game.NewRun();
        var file = Path.Combine(Game.RunsDir, "run-" + Tracker.Run.Id + ".json");
        File.Delete(file);                                    // an earlier run of the same second
        Directory.CreateDirectory(Game.RunsDir);
        // With six old files and the new run, the folder holds others + 7 files. Keeping others +
        // 5 deletes the two oldest, old[0] and old[1], which is what the next assertion expects.
        int others = Directory.GetFiles(Game.RunsDir).Length;
        var old = Enumerable.Range(0, 6).Select(i => Hand($"run-00000000-00000{i}.json", "{}")).ToArray();
        Settings.KeepRuns.Value = others + 5;
        w.Enemy(5000).TakeDamage(100, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
        w.Play(6f);
        // The file is checked right after this switch to the main menu, so the run has to be saved
        // by the time the state change returns.
        w.Gc.UpdateGameState(GameController.EGameState.MainMenu);
        Assert.True(File.Exists(file));
        Assert.Equal(new[] { false, false, true, true, true, true }, old.Select(File.Exists));
        foreach (var f in old) File.Delete(f);

        // A file that cannot be written: the run still finishes, with a warning.
        w = Game.NewRun();
        file = Path.Combine(Game.RunsDir, "run-" + Tracker.Run.Id + ".json");
        File.Delete(file);
        // A folder at the run file's path makes the write fail, so the run can only log a warning.
        // The finally block removes the folder.
        Directory.CreateDirectory(file);
        try
        {
            w.Enemy(5000).TakeDamage(100, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);
            w.Play(6f);
            w.Gc.UpdateGameState(GameController.EGameState.MainMenu);
            Assert.True(Game.Logged("Could not save run: "));
            // Both messages are expected: the warning, and the normal finish line with the 100
            // damage dealt.
            Assert.True(Game.Logged("Run finished: 100 damage"));
        }
        finally { Directory.Delete(file); }
    }

    [Fact]
    public void The_reader_lists_newest_first_skips_corrupt_files_and_reads_older_formats()
    {
        Game.Reset();
        // The entries are written in order, so the fourth can copy the first file's text with only
        // its id changed.
        var files = new[]
        {
            Hand("run-00000000-000001.json", "{\"id\":\"a\",\"start\":\"2020-01-01T00:00:00.0000000Z\",\"dur\":10,\"total\":500,\"threat\":2,\"rolls\":0,\"crits\":0,\"supers\":0,"
                + "\"stat\":[0,0,0,5,0,0,3,9],\"sources\":[{\"n\":\"Bobby Drill\",\"k\":4,\"c\":\"#B3B3B3\",\"t\":500,\"d\":50,\"h\":0,\"cr\":0,\"su\":0,\"sk\":0,\"st\":[0,0,0,1]}],"
                + "\"samples\":[{\"t\":0,\"dp\":0,\"th\":0,\"c\":[500,7],\"s\":[1]}],\"events\":[]}"),
            Hand("run-00000000-000002.json", "{"),
            Hand("run-00000000-000003.json", "{\"start\":\"2020-01-01T00:00:00Z\"}"),
            Hand("run-00000000-000004.json", File.ReadAllText(Path.Combine(Game.RunsDir, "run-00000000-000001.json")).Replace("\"a\"", "\"b\"")),
        };
        try
        {
            var runs = History.LoadAll();
            // TakeLast(2) is used because runs left by other tests may come first. Both hand-made
            // runs carry the same start, and b, from the later-named file, is listed ahead of a.
            Assert.Equal(new[] { "b", "a" }, runs.TakeLast(2).Select(r => r.Id));
            // File 2 is not valid JSON and file 3 has only a start. Each is skipped with a logged
            // message rather than failing the whole load.
            Assert.True(Game.Logged("Skipped run-00000000-000002.json: "));
            Assert.True(Game.Logged("Skipped run-00000000-000003.json: "));
            var r = runs[^1];
            Assert.Null(r.Stats);
            Assert.Null(r.Mission);
            Assert.Equal(-1, r.Result);
            // A file without result or stats reads as Result -1 with no Stats or Mission, and
            // Frozen comes out as 3.
            Assert.Equal(3, r.Frozen);
            var s = Assert.Single(r.Sources);
            Assert.Equal("B0b-33 Drill", s.Name);
            // The four status figures in the file are padded with zeros to seven, and the sample's
            // single stat figure is padded the same way.
            Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0, 0 }, s.Status);
            var p = Assert.Single(r.Samples);
            // Hp, Gold and Nitra are missing from the old sample, so each reads as -1, while the
            // Cum figures are kept as written.
            Assert.Equal((-1f, -1, -1), (p.Hp, p.Gold, p.Nitra));
            Assert.Equal(new double[] { 500, 7 }, p.Cum);
            Assert.Equal(new double[] { 1, 0, 0, 0, 0, 0, 0 }, p.Stat);
        }
        finally { foreach (var f in files) File.Delete(f); }
    }
}
