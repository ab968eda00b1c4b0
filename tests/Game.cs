// The shared fixture: the plug-in is loaded once through the stand-ins, as the example loads it, and
// each test plays its part of a dive from the game's side. The plug-in's state is static, so tests
// run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DamageTracker;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Game
{
    static bool loaded;

    /// <summary>Loads the plug-in once, then leaves no run open, the Review closed, time running
    /// and every setting at its default.</summary>
    public static void Reset()
    {
        if (!loaded)
        {
            loaded = true;
            Host.Start(Path.Combine(Path.GetTempPath(), "damagetracker-tests-" + Guid.NewGuid().ToString("N")));
        }
        Time.timeScale = 1;
        Host.Mouse = new Vector2(-1, -1);
        foreach (var f in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static))
            if (f.GetValue(null) is ConfigEntryBase e) e.GetType().GetProperty("Value").SetValue(e, e.BoxedDefault);
        var gc = new GameController();
        gc.UpdateGameState(GameController.EGameState.MainMenu);
        Host.Frame();
        if (Host.Find("Close") != null) Host.Key(KeyCode.Escape);
        Host.Log.Clear();
    }

    /// <summary>A fresh world with a run started in it.</summary>
    public static World NewRun()
    {
        Reset();
        var w = new World();
        w.Begin();
        return w;
    }

    public static bool Logged(string part) { lock (Host.Log) return Host.Log.Any(l => l.Contains(part)); }

    public static string RunsDir => Path.Combine(Application.persistentDataPath, "DamageTracker", "runs");
}
