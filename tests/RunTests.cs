/*
 * Plays a run of ten 100-damage rifle shots over six seconds, goes to the main menu, and checks
 * the run was closed, kept as last, saved as JSON and logged.
 */
using System.IO;
using DamageTracker;
using Xunit;

public class RunTests
{
    [Fact]
    public void A_run_of_six_seconds_with_damage_is_finished_and_saved()
    {
        var w = Game.NewRun();
        var rifle = w.Weapon("Rifle", EDamageType.Kinetic, 100, 0);
        var e = w.Enemy(5000);
        for (int i = 0; i < 10; i++) w.Shoot(rifle, e);
        w.Play(6f);
        // Captured before the menu switch, which the test expects to clear Tracker.Run.
        var run = Tracker.Run;
        w.Gc.UpdateGameState(GameController.EGameState.MainMenu);
        Assert.Null(Tracker.Run);
        Assert.Same(run, Tracker.Last);
        Assert.Equal(1000, run.Total);
        Assert.True(File.Exists(Path.Combine(Game.RunsDir, "run-" + run.Id + ".json")));
        Assert.True(Game.Logged("Run finished: 1,000 damage in 0:06"));
    }
}
