// The start: loads the plug-in as the mod loader would, then plays one short dive through the
// stand-in game, printing the log as it comes, the meter during the dive and the Run Review after it.
using System;
using System.IO;
using UnityEngine;

Host.Start(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..")));
var w = new World();
Host.Play(1f);
w.Begin();

var rifle = w.Weapon("Assault Rifle", EDamageType.Kinetic, 40);
var torch = w.Weapon("Flamethrower", EDamageType.Fire, 25);
var shock = new StatusEffectHandler();
for (int wave = 0; wave < 6; wave++)
{
    var grunt = w.Enemy(300);
    // Each pass, both weapons hit once and the flamethrower applies Burn through the shared
    // handler before 0.3 s of play. The wave ends when the grunt's HP reaches zero.
    while (grunt.CurrentHP > 0) { w.Shoot(rifle, grunt); w.Shoot(torch, grunt); torch.ApplyStatusEffects(shock, EStatusEffect.Burn, 2); w.Play(0.3f); }
    w.Player.TakeDamage(12, false, EDamageType.Kinetic, true, EDamageSource.Projectile, grunt, false);
    // The threat level rises by one per wave, from 1 to 6, because CurrentTick is the threat
    // level.
    w.Grower.CurrentTick = wave + 1;
    w.Play(1f);
}
w.Player.Heal(15, EHealType.REGEN);
w.Enemy(50, EKillScoreFamily.FoundLootbugs).TakeDamage(60, false, EDamageType.Kinetic, true, EDamageSource.Projectile, w.Player);

// The stage index is raised before the boss spawn is announced.
w.Rsm.CurrentStageIndex = 1;
var boss = w.Enemy(2000, EKillScoreFamily.FoundDreadnaughts);
var spawn = new StageBossSpawnArgs();
spawn.Bosses.Add(boss);
CoreGameEvents.TriggerStageBossSpawned(spawn);
while (boss.CurrentHP > 0) { w.Shoot(rifle, boss); w.Shoot(torch, boss); w.Play(0.2f); }
w.Play(2f);

Console.WriteLine("\n=== The meter ===\n" + Host.Screen());

// Ending the run opens the Run Review, which is printed page by page next.
w.End(ECoreRunEndCondition.NONE, true);
Console.WriteLine("=== Run Review: Briefing ===\n" + Host.Screen());
// Alpha2 and Alpha3 switch the Review to the pages named in the headings printed after them.
Host.Key(KeyCode.Alpha2);
Console.WriteLine("=== Run Review: Lanes ===\n" + Host.Screen());
Host.Key(KeyCode.Alpha3);
Console.WriteLine("=== Run Review: Dive Stats ===\n" + Host.Screen());
// F8 is pressed twice and the Review's state is printed after each press. A Close control that can
// be found is taken to mean the Review is open.
Host.Key(KeyCode.F8);
Console.WriteLine("Review key: the Review is " + (Host.Find("Close") == null ? "closed" : "open"));
Host.Key(KeyCode.F8);
Console.WriteLine("Review key: the Review is " + (Host.Find("Close") == null ? "closed" : "open"));
// Lists the run files saved under the persistent data folder, including the one this dive just
// wrote.
Console.WriteLine("Run files: " + string.Join(", ", Directory.GetFiles(Path.Combine(Application.persistentDataPath, "DamageTracker", "runs"))));
