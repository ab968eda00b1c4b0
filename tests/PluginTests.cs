// Start-up, settings, fault containment, diagnostics and icons (jobs A, F, G, H), driven through
// the start as the example drives it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Assets.Scripts.SkillSystem;
using Assets.Scripts.SkillSystem.Artifacts;
using BepInEx;
using BepInEx.Configuration;
using DamageTracker;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>
/// Tests here share static state: Settings, Tracker, Icons, Guard, the Harmony patches and the log.
/// Several start with Game.Reset, and those that change paths or icon state put it back themselves.
/// </summary>
public class PluginTests
{
    /// <summary>A game class made from a hooked one.</summary>
    public class Minigun : WeaponHandler { }

    /// <summary>
    /// The BepInEx log as written to disk in the host's folder.
    /// </summary>
    static string LogFile => File.ReadAllText(Path.Combine(Host.Folder, "LogOutput.log"));

    /// <summary>
    /// Counts literal occurrences, since Regex.Escape turns the part into a plain pattern.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>
    /// The first draw whose text starts with "FPS: ". With no overlay drawn, FirstOrDefault gives
    /// null and reading Text throws.
    /// </summary>
    static string Overlay => Host.Drawn.FirstOrDefault(d => d.Text != null && d.Text.StartsWith("FPS: ")).Text;

    [Fact]
    public void Load_writes_the_six_sections_applies_the_hooks_and_makes_one_hidden_driver()
    {
        Game.Reset();
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
        // Section headers in the order they appear in the file.
        var sections = Regex.Matches(cfg, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
        Assert.Equal(new[] { "1 General", "2 Layout", "3 Columns", "4 Text", "5 Status", "6 History" }, sections);
        Assert.Contains("ReviewKey = F8", cfg);
        Assert.Contains("SortOrder = DPS", cfg);
        // Exactly one Driver object carries the name DamageTrackerDriver, and it is both hidden
        // and never saved.
        var driver = Assert.Single(Resources.FindObjectsOfTypeAll<Driver>(), d => d.gameObject.name == "DamageTrackerDriver");
        Assert.Equal(HideFlags.HideAndDontSave, driver.gameObject.hideFlags);
        string log = LogFile;
        // Everything logged before the loaded line happened during start-up, so this index splits
        // the log into start-up and later.
        int loaded = log.IndexOf("DamageTracker 0.5.14 loaded");
        Assert.True(loaded > 0);
        // The searched hooks are found before the driver is made.
        Assert.InRange(log.IndexOf("Artifact hooks: 4 methods on 1 artifacts"), 0, loaded);
        Assert.InRange(log.IndexOf("Map block hooks: 2 methods on 2 kinds of block"), 0, loaded);
        Assert.InRange(log.IndexOf("Mission object hooks: 1 pod landings and 2 other methods"), 0, loaded);
        // No hook search during start-up logged a failure.
        Assert.DoesNotContain(" failed", log.Substring(0, loaded));
    }

    [Fact]
    public void Every_hook_class_is_patched_and_the_zone_tick_hook_once_an_artifact_drops_a_zone()
    {
        var w = Game.NewRun();
        // Every nested Hooks class with a HarmonyPatch attribute except ZoneTick, plus the four
        // searched hook classes, must own at least one patch.
        var hooks = typeof(Hooks).GetNestedTypes(BindingFlags.NonPublic).Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
            .Select(t => t.Name).Where(n => n != "ZoneTick").Concat(new[] { "ArtifactCode", "BlockCode", "PodLanding", "MissionCode" });
        Assert.Empty(hooks.Except(PatchedBy()));
        // Not at load: the tick hook comes with the first zone an artifact makes (here or in an earlier test).
        Assert.Equal(LogFile.Contains("Ground zone tick hook applied"), PatchedBy().Contains("ZoneTick"));
        var turret = new TurretArtifactTrigger { Data = new ArtifactSkillData { Title = "Zone Turret", DamageType = EDamageType.Fire }, Owner = w.Player };
        // Dropping a zone twice applies the tick hook only once, as the log count of 1 shows.
        var zone = turret.DropZone(25);
        turret.DropZone(25);
        Assert.Contains("ZoneTick", PatchedBy());
        Assert.Equal(1, Count(LogFile, "Ground zone tick hook applied"));
        zone.Inside.Add(w.Enemy(1000));
        // Two ticks of the zone against the enemy inside, 25 each, add 50 to Zone Turret.
        zone.Update();
        zone.Update();
        w.Play(0.2f);
        // Refresh runs before Sources is read, so the list includes the hook calls just made.
        Tracker.Refresh();
        Assert.Equal(50, Tracker.Run.Sources.Single(s => s.Name == "Zone Turret").Total);
    }

    /// <summary>
    /// Class names of every prefix, postfix or finalizer owned by the plug-in's Harmony id across
    /// all patched methods, without duplicates.
    /// </summary>
    static string[] PatchedBy() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers)).Where(p => p.owner == Plugin.Guid)
        .Select(p => p.PatchMethod.DeclaringType.Name).Distinct().ToArray();

    [Fact]
    public void A_hook_call_for_a_subclass_counts_and_one_for_an_unrelated_class_is_ignored_and_reported()
    {
        var w = Game.NewRun();
        Settings.DebugLog.Value = true;
        int before = Ignored("WeaponHandler");
        w.Weapon("Minigun", EDamageType.Kinetic, 10);
        var sub = new Minigun();
        // A subclass of the hooked class counts as a source of its own, under its title.
        sub.Init(new WeaponSkillData { Title = "Sub Minigun" });
        // Shared code: the game hands the weapon hook an object whose class is another one.
        var shared = new WeaponHandler();
        // An IL2CPP object begins with its class pointer, so writing Wallet's class pointer there
        // makes the hook see a Wallet.
        Marshal.WriteIntPtr(shared.Pointer, Il2CppClassPointerStore.GetNativeClassPointer(typeof(Wallet)));
        shared.Init(new WeaponSkillData { Title = "Shared Stub" });
        // Two calls, so the ignored count for WeaponHandler rises by 2.
        shared.Init(new WeaponSkillData { Title = "Shared Stub" });
        Tracker.Refresh();
        var names = Tracker.Run.Sources.Select(s => s.Name).ToArray();
        Assert.Contains("Minigun", names);
        Assert.Contains("Sub Minigun", names);
        Assert.DoesNotContain("Shared Stub", names);
        Assert.Equal(before + 2, Ignored("WeaponHandler"));
        Assert.True(Game.Logged("Ignoring WeaponHandler hook calls for Wallet, which shares its code"));
    }

    /// <summary>
    /// Parses the number after the check's name in the shared-code report. A check not yet listed
    /// counts as 0, which gives the baseline before a test.
    /// </summary>
    static int Ignored(string check)
    {
        var m = Regex.Match(Hooks.SharedReport(), check + @" (\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    [Fact]
    public void The_driver_tracks_on_game_time_and_draws_the_overlay_over_the_meter_and_the_Review()
    {
        var w = Game.NewRun();
        Settings.DebugOverlay.Value = true;
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        w.Shoot(rifle, w.Enemy(100000));
        w.Play(1f);
        // While the time scale is 0, the tracker's clock stands still.
        float clock = Tracker.Clock;
        Time.timeScale = 0;
        // Turning ShowDps off takes effect during the pause, as the missing DPS label shows.
        Settings.ShowDps.Value = false;
        w.Play(1f);
        Assert.Equal(clock, Tracker.Clock);
        // The meter and the overlay run on unscaled time, so both still update while paused.
        Assert.Null(Host.Find("DPS"));
        Assert.Contains("FPS: 10 (100.0 ms)", Overlay);
        // The overlay is drawn after the meter's rows, and after the end screen's Close button
        // below, so it lands on top.
        Assert.True(Host.Drawn.FindIndex(d => d.Text == "Rifle") < Host.Drawn.FindIndex(d => d.Text == Overlay));
        Time.timeScale = 1;
        w.Play(5f);
        w.End(ECoreRunEndCondition.NONE, true);
        Assert.True(Host.Drawn.FindIndex(d => d.Text == "Close") < Host.Drawn.FindIndex(d => d.Text == Overlay));
    }

    [Fact]
    public void A_HUD_that_throws_is_logged_switched_off_for_two_seconds_and_comes_back_with_new_icons()
    {
        var w = Game.NewRun();
        var ev = EventSystem.current = new EventSystem();
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        w.Shoot(rifle, w.Enemy(100000));
        w.Play(4f);
        Time.timeScale = 0;
        // Pausing and hovering a row of the idle meter turns the game's UI input off.
        Host.Mouse = Host.Find("Rifle").Value.center;
        Host.Frame();
        Assert.False(ev.enabled);
        // The texture behind the row's icon is gone: the next repaint throws while a drag starts.
        var lost = Icons.Get(Ico.Kinetic).Tex;
        lost.WasCollected = true;
        // The repaint of this mouse-down frame throws ObjectCollectedException. The guard logs it
        // as a HUD error, rebuilds the icons and turns UI input back on.
        Host.Frame(0.1f, new Event { type = EventType.MouseDown, button = 0 });
        Assert.Matches(@"Error: HUD error \d: ObjectCollectedException: Object was garbage collected", string.Join("\n", Host.Log));
        Assert.True(Game.Logged("Icon textures were lost, rebuilding them."));
        Assert.True(ev.enabled);
        Assert.Null(Host.Find("Rifle"));
        // The drag goes on while the HUD is off. The meter stays hidden after 1.5 s and returns
        // once 2 s have passed.
        Host.Mouse += new Vector2(300, 200);
        Host.Frame(0.1f, new Event { type = EventType.MouseDrag, button = 0 });
        Host.Play(1.5f);
        Assert.Null(Host.Find("Rifle"));
        Host.Play(0.5f);
        Host.Frame(0.1f, new Event { type = EventType.MouseUp, button = 0 });
        // Back, where it was: the drag was dropped without writing the anchor.
        Assert.NotNull(Host.Find("Rifle"));
        Assert.Equal(0.015f, Settings.AnchorX.Value);
        Assert.Equal(0.26f, Settings.AnchorY.Value);
        // The rebuilt kinetic icon is a new texture.
        Assert.NotSame(lost, Icons.Get(Ico.Kinetic).Tex);
        EventSystem.current = null;
    }

    [Fact]
    public void Guard_logs_three_failures_in_full_then_only_at_10_100_and_1000()
    {
        Game.Reset();
        // 1001 failures in one area: the first three are logged in full, then one line each at
        // counts 10, 100 and 1000, six lines in all.
        for (int i = 0; i < 1001; i++)
        {
            try { throw new InvalidOperationException("bad frame"); }
            catch (Exception e) { Guard.Fail("Test area", e); }
        }
        var lines = Host.Log.Where(l => l.Contains("Test area")).ToArray();
        Assert.Equal(6, lines.Length);
        for (int n = 1; n <= 3; n++)
        {
            Assert.StartsWith($"Error: Test area error {n}: InvalidOperationException: bad frame", lines[n - 1]);
            // The full lines carry the stack trace, which names this test method.
            Assert.Contains(nameof(Guard_logs_three_failures_in_full_then_only_at_10_100_and_1000), lines[n - 1]);
        }
        Assert.Equal(new[] { "Error: Test area has now failed 10 times", "Error: Test area has now failed 100 times", "Error: Test area has now failed 1000 times" }, lines.Skip(3));
        // The report still counts every failure, 1001.
        Assert.Contains("Test area=1001", Guard.Report());
    }

    [Fact]
    public void The_warm_up_draws_once_off_screen_in_the_menu_but_not_in_a_dive()
    {
        Game.Reset();
        // The plug-in's own driver warms up in the menu first, so a driver of its own shows it again.
        Host.Play(3.5f);
        var w = new World();
        w.Begin();
        Settings.DebugLog.Value = true;
        // A second driver made during the dive and repainted by hand below.
        var driver = new GameObject("Warm").AddComponent<Driver>();
        Repaint(driver);
        // No warm-up happens in a dive.
        Assert.False(Game.Logged("Warm up took"));
        w.Gc.UpdateGameState(GameController.EGameState.MainMenu);
        Host.Frame();
        Repaint(driver);
        // After the main menu, the next repaint warms up once, and every rectangle it drew lies
        // wholly left of and above the screen.
        Assert.True(Game.Logged("Warm up took"));
        Assert.NotEmpty(GUI.Frame);
        Assert.All(GUI.Frame, d => Assert.True(d.Rect.xMax < 0 && d.Rect.yMax < 0, d.Rect.ToString()));
        Repaint(driver);
        // A third repaint does not warm up again, so the log holds one line.
        Assert.Single(Host.Log, l => l.Contains("Warm up took"));
        driver.WasCollected = driver.gameObject.WasCollected = true;
    }

    /// <summary>
    /// Clears the recorded frame and calls OnGUI under a Repaint event, so GUI.Frame holds what
    /// this call drew.
    /// </summary>
    static void Repaint(Driver d)
    {
        GUI.ClearFrame();
        Event.current = new Event { type = EventType.Repaint };
        d.SendMessage("OnGUI");
    }

    /// <summary>Binds the settings to a cfg file of the given text in a folder of its own, as a start
    /// with that folder would, then binds the plug-in's own file again.</summary>
    static void Start(string dir, string cfg, Action check)
    {
        // Held so the plug-in's own file is bound again in finally, even when the check fails.
        var own = Settings.Enabled.ConfigFile;
        string path = Paths.ConfigPath;
        try
        {
            Paths.ConfigPath = dir;
            Directory.CreateDirectory(dir);
            // A null cfg keeps whatever file the folder already has, which the second start of the
            // migration test relies on.
            if (cfg != null) File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), cfg);
            Settings.Bind(new ConfigFile(Path.Combine(dir, Plugin.Guid + ".cfg"), true));
            check();
        }
        finally
        {
            Paths.ConfigPath = path;
            Settings.Bind(own);
        }
    }

    [Fact]
    public void MinPercent_moves_off_the_old_default_once_and_a_value_set_by_hand_stays()
    {
        Game.Reset();
        string dir = Path.Combine(Host.Folder, "migration");
        // Both MinPercent entries hold 0.5 in a folder with no state file yet.
        Start(dir, "[2 Layout]\nMinPercent = 0.5\n[5 Status]\nMinPercent = 0.5\n", () =>
        {
            // The start moves both from 0.5 to 0; the test then sets the status one back to 0.5 by
            // hand.
            Assert.Equal(0f, Settings.MinPercent.Value);
            Assert.Equal(0f, Settings.StatusMinPercent.Value);
            Settings.StatusMinPercent.Value = 0.5f;
        });
        // The state file records DefaultsVersion 1, and the new 0 is written to the settings file.
        Assert.Contains("DefaultsVersion = 1", File.ReadAllText(Path.Combine(dir, Plugin.Guid + ".state.cfg")));
        Assert.Contains("MinPercent = 0\n", File.ReadAllText(Path.Combine(dir, Plugin.Guid + ".cfg")));
        // On the next start the recorded version stops the move, so the hand-set 0.5 stays.
        Start(dir, null, () => Assert.Equal(0.5f, Settings.StatusMinPercent.Value));
        // The plug-in's own entries are back.
        Assert.Same(Settings.Enabled.ConfigFile, Settings.MinPercent.ConfigFile);
        Assert.Equal(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), Settings.MinPercent.ConfigFile.ConfigFilePath);
    }

    [Fact]
    public void Hand_edited_values_outside_a_range_are_clamped_and_settings_are_read_live()
    {
        var w = Game.NewRun();
        // Out-of-range values: Scale 9, MaxRows 0, the key F1 and a colour that does not parse.
        Start(Path.Combine(Host.Folder, "clamp"), "[2 Layout]\nScale = 9\nMaxRows = 0\n[1 General]\nReviewKey = F1\n[4 Text]\nBodyColor = pink-ish\n", () =>
        {
            // Scale clamps to 3 and MaxRows to 1, and the key F1 is replaced by the default F8.
            Assert.Equal(3f, Settings.Scale.Value);
            Assert.Equal(1, Settings.MaxRows.Value);
            Assert.Equal("F8", Settings.ReviewKey.Value);
            // Parse returns the fallback for text that is not a colour.
            Assert.Equal(Color.white, Settings.Parse(Settings.BodyColor, Color.white));
        });
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        var torch = w.Weapon("Torch", EDamageType.Fire, 50, 0);
        var e = w.Enemy(100000);
        w.Shoot(rifle, e); w.Shoot(torch, e);
        w.Play(1f);
        Assert.NotNull(Host.Find("Torch"));
        // Read live: within 0.3 s, MaxRows 1 leaves only the top row, Rifle.
        Settings.MaxRows.Value = 1;
        w.Play(0.3f);
        Assert.NotNull(Host.Find("Rifle"));
        Assert.Null(Host.Find("Torch"));
    }

    [Fact]
    public void The_debug_overlay_shows_frame_mod_hook_and_hitch_figures_per_run()
    {
        var w = Game.NewRun();
        Settings.DebugOverlay.Value = true;
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        var e = w.Enemy(100000);
        // Short frames first, then one 300 ms frame below that becomes both the slowest frame and
        // the one hitch.
        w.Play(0.2f, 0.05f);
        for (int i = 0; i < 10; i++) { w.Shoot(rifle, e); w.Play(0.05f, 0.05f); }
        Host.Frame(0.3f);
        Host.Play(0.5f, 0.05f);
        string text = Overlay;
        Assert.Contains("Slowest Frame: 300.0 ms", text);
        Assert.Matches(@"Hooks per Frame: [1-9]", text);
        Assert.Matches(@"Hitches: 1 \(longest 300 ms\)", text);
        Assert.Matches(@"Mod Time: \d+\.\d\d ms \(\d+\.\d%\)", text);
        Assert.Contains("Game Heap: ", text);
        Assert.Contains("Mod Heap: ", text);
        Assert.EndsWith("State: ExecutingCore", text);
        var box = Host.Drawn.First(d => d.Text == text).Rect;
        // The overlay box sits top right, with its left edge past the middle and its top under 40.
        Assert.True(box.x > Screen.width / 2 && box.y < 40);
        w.End(ECoreRunEndCondition.NONE, true);
        Game.NewRun();
        Settings.DebugOverlay.Value = true;
        Host.Play(0.6f, 0.05f);
        // A new run starts its hitch count at 0.
        Assert.Contains("Hitches: 0\n", Overlay);
    }

    [Fact]
    public void The_debug_log_writes_calibration_every_30_s_first_time_notes_and_the_reports_at_run_end()
    {
        var w = Game.NewRun();
        Settings.DebugLog.Value = true;
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        var e = w.Enemy(1000000);
        var turret = new TurretArtifactTrigger { Data = new ArtifactSkillData { Title = "Log Turret", DamageType = EDamageType.Fire }, Owner = w.Player };
        // Turret 10 + 10 plus rifle 100 give the total of 120 that the calibration line reports.
        turret.Fire(e, 10);
        turret.Fire(e, 10);
        w.Shoot(rifle, e);
        // 31 seconds of play pass t = 30 once, so there is exactly one calibration line.
        for (int i = 0; i < 31; i++) w.Play(1f, 0.5f);
        Assert.Single(Host.Log, l => l.StartsWith("Info: Calibration t=30 total=120 proj=120"));
        Assert.True(Game.Logged("Hook counts: "));
        // The artifact's first Fire is noted once, although it fired twice.
        Assert.Single(Host.Log, l => l == "Info: Artifact Log Turret (TurretArtifactTrigger), Fire");
        Host.Log.Clear();
        w.End(ECoreRunEndCondition.NONE, true);
        foreach (var part in new[] { "Status report:", "Environment report:", "Damage types by weapon", "Run end hook counts:", "Not seen yet this session",
            "Hook calls ignored as not the hooked class (shared code):", "Perf (calls, average us, max ms):", "Run finished" })
            Assert.True(Game.Logged(part), part);
        // The reports are written for a run that is not kept as well.
        w = Game.NewRun();
        Settings.DebugLog.Value = true;
        w.End(ECoreRunEndCondition.NONE, false);
        Assert.True(Game.Logged("Run end hook counts:"));
        // A run that is not kept still writes the reports but never logs Run finished.
        Assert.False(Game.Logged("Run finished"));
    }

    /// <summary>
    /// A solid square sprite of the given size and name, so icon lookups by sprite name can find
    /// it.
    /// </summary>
    static Sprite Art(string name, int size)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.SetPixels32(Enumerable.Repeat(new Color32(200, 40, 40, 255), size * size).ToArray());
        var s = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    [Fact]
    public void Icons_bake_the_built_ins_then_take_game_sprites_weapon_art_and_decorations()
    {
        var w = Game.NewRun();
        Settings.DebugLog.Value = true;
        w.Play(4f);
        // All 36 built-in icons have a texture after the first seconds of the run.
        Assert.All(Enumerable.Range(0, 36), i => Assert.NotNull(Icons.Get((Ico)i)?.Tex));
        var sprites = new[] { Art("Icon_KineticDamage", 32), Art("Gradient_HUD", 64), Art("BG_PostgameRewards", 64), Art("Rifle Art", 40), Art("Turret Art", 24) };
        new WeaponHandler().Init(new WeaponSkillData { Title = "Art Rifle", Icon = sprites[3] });
        w.Weapon("Plain Gun", EDamageType.Fire, 10);
        new TurretArtifactTrigger { Data = new ArtifactSkillData { Title = "Art Turret", Icon = sprites[4] }, Owner = w.Player }.Fire(w.Enemy(100), 10);
        w.Play(6f);
        // Greyed, so that the GUI tint colours it.
        var kinetic = (Texture2D)Icons.Get(Ico.Kinetic).Tex;
        // The kinetic icon comes from the 32-pixel game sprite, with its red turned to white.
        Assert.Equal(32, kinetic.width);
        Assert.Equal(new Color32(255, 255, 255, 255), kinetic.GetPixels32()[0]);
        Assert.True(Game.Logged("Icon Kinetic = game sprite Icon_KineticDamage"));
        Assert.NotNull(Icons.DecoTex(Deco.Fade));
        // Decorations come from the game's sprites as well; Reward is 64 wide, like its source.
        Assert.Equal(64, Icons.DecoTex(Deco.Reward).width);
        var raw = Icons.ByName("Art Rifle");
        // Weapon art is kept raw at its own 40 pixels, and the turret's art keeps its 24.
        Assert.True(raw.Raw);
        Assert.Equal(40, raw.Tex.width);
        Assert.Equal(24, Icons.ByName("Art Turret").Tex.width);
        // A source with no art and no matching sprite is logged.
        Assert.True(Game.Logged("No icon found for source Plain Gun"));
        foreach (var s in sprites) s.WasCollected = true;
    }

    [Fact]
    public void Icons_switch_off_for_the_session_after_three_failed_copies()
    {
        var w = Game.NewRun();
        // Clears the off switch and failure count that earlier tests may have left.
        IconsOn();
        w.Play(4f);
        for (int i = 0; i < 3; i++)
        {
            var art = Art("Lost " + i, 16);
            // Each texture is marked collected, so copying it fails; three such failures turn
            // icons off.
            art.texture.WasCollected = true;
            new WeaponHandler().Init(new WeaponSkillData { Title = "Lost Gun " + i, Icon = art });
        }
        var fresh = Art("Found", 16);
        w.Play(0.5f);
        Assert.True(Game.Logged("Icons are off for this session after repeated errors."));
        new WeaponHandler().Init(new WeaponSkillData { Title = "Found Gun", Icon = fresh });
        w.Play(0.5f);
        // With icons off, even good art gives no icon.
        Assert.Null(Icons.ByName("Found Gun"));
        fresh.WasCollected = true;
        // Icons back on for the tests that follow.
        IconsOn();
    }

    /// <summary>Icons on, with no failures counted, as at the start of a session.</summary>
    static void IconsOn()
    {
        // The private statics broken and failures are set through reflection.
        typeof(Icons).GetField("broken", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(Icons).GetField("failures", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
    }

    [Fact]
    public void Lines_fall_back_to_bars_without_the_GL_matrix_calls_and_areas_draw_nothing()
    {
        var w = Game.NewRun();
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        var e = w.Enemy(100000);
        for (int i = 0; i < 8; i++) { w.Shoot(rifle, e); w.Play(1f); }
        w.End(ECoreRunEndCondition.NONE, true);
        Assert.NotNull(Host.Find("Close"));
        // After Alpha2 on the end screen, the log holds the bar fallback notice exactly once.
        Host.Key(KeyCode.Alpha2);
        Assert.Equal(1, Count(LogFile, "GPU line drawing is not available (GL matrix calls are missing), using bars"));
        GUI.ClearFrame();
        Event.current = new Event { type = EventType.Repaint };
        Gfx.Lines(new[] { new Vector2(10, 10), new Vector2(110, 10), new Vector2(110, 60) }, 3, Color.white, 2f);
        // Each segment becomes a bar as thick as the width and centred on it: (10,10)-(110,10)
        // gives (10, 9, 100, 2), and (110,10)-(110,60) gives (109, 10, 2, 50).
        Assert.Equal(new[] { new Rect(10, 9, 100, 2), new Rect(109, 10, 2, 50) }, GUI.Frame.Select(d => Round(d.Rect)));
        GUI.ClearFrame();
        Gfx.Lines(new[] { new Vector2(0, 0), new Vector2(100, 0) }, 2, Color.white, 2f, 4f, 2f);
        Assert.Equal(17, GUI.Frame.Count);
        GUI.ClearFrame();
        // Areas have no bar fallback and draw nothing.
        Gfx.Area(new[] { new Vector2(0, 0), new Vector2(100, 50) }, 2, 100f, Color.white);
        Assert.Empty(GUI.Frame);
    }

    /// <summary>
    /// Rounds each field so rectangles compare as whole numbers despite float error.
    /// </summary>
    static Rect Round(Rect r) => new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));
}
