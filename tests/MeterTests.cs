/*
 * Runs a dive frame by frame through Game, World and Host, then reads what the meter drew back as
 * texts and rectangles in Host.Drawn or as lines of Host.Screen. Helpers find a label by its text
 * and a bar by draw order, and send mouse events one per frame. Settings entries are changed
 * between frames, and Host.Play runs the frames that pick them up. A Time.timeScale of 0 makes the
 * meter idle, which is the only state in which hovering shows tooltips and dragging moves it.
 */
using System;
using System.IO;
using DamageTracker;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using S = GameController.EGameState;

// The in-game meter (jobs D1-D8): what it draws through the stand-in GUI after frames of a dive.
public class MeterTests
{
    // The meter's corner at the default anchors (0.015, 0.26) of a 1920 x 1080 screen, and its lock badge.
    static readonly Vector2 Corner = new Vector2(28.8f, 280.8f), Lock = Corner + new Vector2(440 - 15, 15);

    /// <summary>
    /// A row's columns come back joined by two spaces, so assertions compare whole lines such as
    /// "Rifle A  100  6,000  60%  0%".
    /// </summary>
    static string[] Lines() => Host.Screen().Split(Environment.NewLine);

    // The label itself, drawn after its shadow copies.
    static GUI.Drawn Label(string text) => Host.Drawn.FindLast(d => d.Text == text);

    // The filled part of a row's bar: the backdrop at the row's height is drawn first, the fill next.
    static float Fill(GUI.Drawn row)
    {
        // The backdrop is the first textured draw 24 high whose y lies within 1 of the label's.
        // With no such draw k is -1, and the indexing below throws, which fails the test.
        int k = Host.Drawn.FindIndex(d => d.Texture != null && Math.Abs(d.Rect.y - row.Rect.y) < 1 && d.Rect.height == 24);
        // Fill width over backdrop width: Rifle A at 100 DPS under a top row of 150 gives 100 /
        // 150 = 0.667.
        return Host.Drawn[k + 1].Rect.width / Host.Drawn[k].Rect.width;
    }

    static void Hover(Vector2 at) { Host.Mouse = at; Host.Frame(); }

    static void Mouse(EventType t, Vector2 at) { Host.Mouse = at; Host.Frame(0.02f, new Event { type = t, button = 0 }); }

    /// <summary>
    /// Down, drag and up arrive in that order on three frames; from (100, 300) to (500, 300) moves
    /// the corner x from 28.8 to 428.8.
    /// </summary>
    static void Drag(Vector2 from, Vector2 to)
    {
        Mouse(EventType.MouseDown, from);
        Mouse(EventType.MouseDrag, to);
        Mouse(EventType.MouseUp, to);
    }

    /// <summary>
    /// Read from disk, so an assertion on it shows the setting was saved and not only held in
    /// memory.
    /// </summary>
    static string Cfg => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));

    // Weapons A (6,000 damage, 100 DPS) and B (4,000, 150) make a run total of 10,000.
    static World TwoWeapons()
    {
        // Both weapons hit the same enemy once, so the shares come out 6,000 / 10,000 = 60% and
        // 40%.
        var w = Game.NewRun();
        var a = w.Weapon("Rifle A", EDamageType.Kinetic, 6000, 0);
        var b = w.Weapon("Torch B", EDamageType.Fire, 4000, 0);
        var e = w.Enemy(100000);
        w.Shoot(a, e);
        w.Shoot(b, e);
        // DPS is set by hand on the sources after the shots, so the table shows exactly 100 and
        // 150.
        a.TrackedDPS = 100;
        b.TrackedDPS = 150;
        Host.Play(0.3f);
        return w;
    }

    [Fact]
    public void The_meter_shows_in_combat_and_the_shop_and_hides_by_its_settings()
    {
        var w = Game.NewRun();
        bool Shown() { Host.Frame(); return Host.Find("Damage") != null; }
        Assert.True(Shown());
        Settings.Enabled.Value = false;
        Assert.False(Shown());
        Settings.Enabled.Value = true;
        // DropPod is the shop here: with ShowInShop on, the meter stays up even while paused with
        // HideWhenPaused set.
        w.Gc.UpdateGameState(S.DropPod);
        Time.timeScale = 0;
        Settings.HideWhenPaused.Value = true;
        Assert.True(Shown());
        Settings.ShowInShop.Value = false;
        Assert.False(Shown());
        // Back in combat, the pause with HideWhenPaused set hides the meter until the time scale
        // is 1 again.
        w.Gc.UpdateGameState(S.ExecutingCore);
        Assert.False(Shown());
        Time.timeScale = 1;
        Assert.True(Shown());
        // The main menu clears Tracker.Run, and with no run the meter draws nothing.
        w.Gc.UpdateGameState(S.MainMenu);
        Assert.Null(Tracker.Run);
        Assert.False(Shown());
    }

    [Fact]
    public void The_table_sorts_sizes_and_caps_its_rows_by_the_settings()
    {
        var w = TwoWeapons();
        var l = Lines();
        int at = Array.IndexOf(l, "Source  DPS  Total  Share  Crit");
        Assert.StartsWith("Damage  Total: 10,000  ·  DPS: ", l[0]);
        // The default sort is by DPS, highest first: Torch B at 150 above Rifle A at 100.
        Assert.Equal(new[] { "Torch B  150  4,000  40%  0%", "Rifle A  100  6,000  60%  0%" }, l[(at + 1)..(at + 3)]);
        // Default bars are relative to the top row: 150 / 150 = 1 and 100 / 150 = 0.667.
        Assert.Equal(1f, Fill(Label("Torch B")), 3);
        Assert.Equal(0.667f, Fill(Label("Rifle A")), 3);
        Settings.BarBasis.Value = "Share of total";
        Settings.SortBy.Value = "Total";
        Host.Play(0.3f);
        // Sorted by Total, Rifle A (6,000) is drawn above Torch B (4,000), and the bars become
        // plain shares of 0.4 and 0.6.
        Assert.True(Label("Rifle A").Rect.y < Label("Torch B").Rect.y);
        Assert.Equal(0.4f, Fill(Label("Torch B")), 3);
        Assert.Equal(0.6f, Fill(Label("Rifle A")), 3);
        // Pistol C adds 500 for a total of 10,500. Its share of about 4.8% falls under the cut-off
        // of 5, while Torch B keeps about 38%.
        w.Shoot(w.Weapon("Pistol C", EDamageType.Kinetic, 500, 0), w.Enemy(1000));
        Settings.MinPercent.Value = 5;
        Host.Play(0.3f);
        Assert.Null(Host.Find("Pistol C"));
        Assert.NotNull(Host.Find("Torch B"));
        Settings.MinPercent.Value = 0;
        Settings.MaxRows.Value = 1;
        Host.Play(0.3f);
        Assert.NotNull(Host.Find("Rifle A"));
        Assert.Null(Host.Find("Torch B"));
    }

    [Fact]
    public void Sources_without_damage_get_no_row_and_a_zero_run_total_gives_zero_shares()
    {
        var w = Game.NewRun();
        w.Weapon("Idle", EDamageType.Kinetic, 10);
        var counted = w.Weapon("Counted", EDamageType.Kinetic, 10);
        Settings.MinPercent.Value = 20;
        // Only this source's total is set, so the run total stays zero and the share reads 0%. The
        // row still appears although MinPercent is 20.
        counted.TrackedTotalDamage = 500;
        Host.Play(0.3f);
        Assert.Null(Host.Find("Idle"));
        Assert.Contains("Counted  0  500  0%", Lines());
    }

    [Fact]
    public void The_chips_show_crit_rates_threat_and_depth()
    {
        var w = Game.NewRun();
        var gun = w.Weapon("Gun", EDamageType.Kinetic, 1, 0);
        var e = w.Enemy(100000);
        // Ten shots with crit chances of 0 seven times, 1 twice and 2 once; the chip line expects
        // 30% and 10% from them.
        foreach (float chance in new[] { 0f, 0, 0, 0, 0, 0, 0, 1, 1, 2 }) { gun.CritChance = chance; w.Shoot(gun, e); }
        w.Grower.CurrentTick = 5;
        w.Rsm.CurrentStageIndex = 1;
        w.Play(2.5f);
        Assert.Contains("30%  10%  5  Depth 2", Lines());
    }

    [Fact]
    public void The_status_panel_sorts_sizes_and_drops_minor_sources_by_its_settings()
    {
        var w = Game.NewRun();
        var a = w.Weapon("Torch A", EDamageType.Fire, 10, 0);
        var b = w.Weapon("Cryo B", EDamageType.Cryogenic, 10, 0);
        var h = new StatusEffectHandler();
        a.ApplyStatusEffects(h, EStatusEffect.Burn, 60);
        b.ApplyStatusEffects(h, EStatusEffect.Burn, 20);
        // APS is total over tracked time: 60 / 4 = 15 and 20 / 1.25 = 16, so Cryo B leads when
        // sorted by APS.
        a.TrackedTime = 4;
        b.TrackedTime = 1.25f;
        Host.Play(0.3f);
        var l = Lines();
        int at = Array.IndexOf(l, "Source  APS  Total  Share");
        Assert.Equal(new[] { "Cryo B  16  20  25%", "Torch A  15  60  75%" }, l[(at + 1)..(at + 3)]);
        // The bar is relative to the top row: 15 / 16 = 0.9375.
        Assert.Equal(0.9375f, Fill(Label("Torch A")), 3);
        Settings.StatusSortBy.Value = "Total";
        Settings.StatusBarBasis.Value = "Share of total";
        Host.Play(0.3f);
        Assert.True(Label("Torch A").Rect.y < Label("Cryo B").Rect.y);
        Assert.Equal(0.75f, Fill(Label("Torch A")), 3);
        Assert.Equal(0.25f, Fill(Label("Cryo B")), 3);
        // Torch A reaches 180 of 200, which leaves Cryo B at 10%, under the cut-off of 15.
        a.ApplyStatusEffects(h, EStatusEffect.Burn, 120);
        Settings.StatusMinPercent.Value = 15;
        Host.Play(0.3f);
        Assert.Null(Host.Find("Cryo B"));
        // Once Cryo B applies a Freeze its name is back on the panel, although its Burn is still
        // under the cut-off.
        b.ApplyStatusEffects(new StatusEffectHandler(), EStatusEffect.Freeze, 1);
        Host.Play(0.3f);
        Assert.NotNull(Host.Find("Cryo B"));
    }

    [Fact]
    public void Hovering_the_idle_meter_shows_tooltips_with_environment_parts_and_live_combat_shows_none()
    {
        var w = TwoWeapons();
        var e = w.Enemy(100000);
        // Two environment sources, 30 from an Explosive Plant and 10 from a Hot Rock, feed the
        // Biome Hazards tooltip.
        new ExplosivePlant().Explode(e, 30);
        new Assets.Scripts.LevelGeneration.HotRockSystem().Tick(e, 10);
        w.Weapons[1].ApplyStatusEffects(new StatusEffectHandler(), EStatusEffect.Burn, 5);
        Host.Frame();
        Time.timeScale = 0;
        Host.Play(0.3f);
        // FindLast takes the later of the two Torch B labels, which this test treats as the status
        // panel's row.
        var status = Label("Torch B").Rect.center;
        Hover(Label("Depth 1").Rect.center);
        Assert.NotNull(Host.Find("Current Depth level in the mission."));
        Hover(Label("Biome Hazards").Rect.center);
        Assert.Contains("30  Explosive Plant", Lines());
        Assert.Contains("10  Hot Rock", Lines());
        Assert.Contains("leaves it out.", Host.Screen());
        Hover(status);
        Assert.NotNull(Host.Find("Applications per Second"));
        Hover(Lock);
        Assert.NotNull(Host.Find("Unlocked"));
        Time.timeScale = 1;
        Hover(Label("Rifle A").Rect.center);
        Assert.Null(Host.Find("Share of All Damage"));
    }

    [Fact]
    public void Dragging_the_idle_meter_moves_it_and_the_lock_badge_holds_it()
    {
        Game.NewRun();
        Time.timeScale = 0;
        Host.Play(0.3f);
        Assert.NotNull(Host.Find("Drag and drop to reposition the meter. Hover anything for details."));
        // The drag moves 400 to the right: 28.8 + 400 = 428.8, stored as a fraction of the
        // 1920-wide screen.
        Drag(new Vector2(100, 300), new Vector2(500, 300));
        Assert.Equal(428.8f / 1920, Settings.AnchorX.Value, 4);
        Assert.Contains("AnchorX = " + Settings.AnchorX.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), Cfg);
        var badge = Lock + new Vector2(400, 0);
        Host.Click(badge);
        Assert.True(Settings.Locked.Value);
        Assert.Contains("Locked = true", Cfg);
        Assert.NotNull(Host.Find("The meter is locked in place. Hover anything for details."));
        Drag(new Vector2(500, 300), new Vector2(900, 300));
        Assert.Equal(428.8f / 1920, Settings.AnchorX.Value, 4);
        Host.Click(badge);
        Assert.False(Settings.Locked.Value);
        // This drag is still open when the game unpauses. The next frame stores it without a mouse
        // up: 428.8 + 200 = 628.8.
        Mouse(EventType.MouseDown, new Vector2(500, 300));
        Mouse(EventType.MouseDrag, new Vector2(700, 300));
        Time.timeScale = 1;
        Host.Frame();
        Assert.Equal(628.8f / 1920, Settings.AnchorX.Value, 4);
    }

    [Fact]
    public void Look_settings_apply_live_and_a_colour_that_is_not_one_falls_back()
    {
        TwoWeapons();
        Settings.BodyColor.Value = "#FF0000";
        Settings.NumberColor.Value = "#00FF00";
        // Opacity becomes the alpha of every text colour, so #FF0000 draws as (1, 0, 0, 0.5).
        Settings.Opacity.Value = 0.5f;
        Settings.PanelWidth.Value = 600;
        Host.Play(0.6f);
        Assert.Equal(new Color(1, 0, 0, 0.5f), Label("Rifle A").Color);
        Assert.Equal(new Color(0, 1, 0, 0.5f), Label("6,000").Color);
        Assert.Equal(625, Label("Crit").Rect.xMax);
        Settings.BodyColor.Value = "banana";
        Host.Play(0.6f);
        Assert.Equal(new Color(1, 1, 1, 0.5f), Label("Rifle A").Color);
    }

    [Fact]
    public void The_game_UI_input_is_off_while_the_idle_meter_or_the_Review_is_under_the_mouse()
    {
        var w = TwoWeapons();
        var ev = EventSystem.current = new EventSystem();
        var on = Corner + new Vector2(50, 20);
        Hover(on);
        Assert.True(ev.enabled);
        Time.timeScale = 0;
        // The game's UI input goes off only while the idle meter is under the mouse; in combat, or
        // with the mouse away, it stays on.
        Hover(on);
        Assert.False(ev.enabled);
        Hover(new Vector2(1500, 900));
        Assert.True(ev.enabled);
        Time.timeScale = 1;
        // The run's end opens the screen with a Close button, which keeps input off until Escape
        // closes it.
        w.End(ECoreRunEndCondition.NONE, true);
        Assert.NotNull(Host.Find("Close"));
        Assert.False(ev.enabled);
        Host.Key(KeyCode.Escape);
        Assert.True(ev.enabled);
    }
}
