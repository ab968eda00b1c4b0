/*
 * Plugin.Load is the entry point. It keeps the logger, binds settings, registers Driver with
 * IL2CPP, applies the hooks and creates a hidden, persistent object carrying Driver. Driver then
 * runs each frame: Update feeds Perf and advances Tracker, and OnGUI draws the HUD, the review and
 * the debug overlay, each inside its own exception guard.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace DamageTracker;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "norlero.drgsurvivor.damagetracker";
    public const string Name = "DamageTracker";
    public const string Version = "0.5.14";

    internal static ManualLogSource L;

    public override void Load()
    {
        L = Log;
        Settings.Bind(Config);
        // Registration must come before the AddComponent<Driver> call below, or the injected type
        // can't be attached.
        ClassInjector.RegisterTypeInIl2Cpp<Driver>();
        Hooks.Apply(Guid);

        var go = new GameObject("DamageTrackerDriver");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<Driver>();

        Log.LogInfo($"{Name} {Version} loaded");
    }
}

/// <summary>Receives Unity messages.</summary>
public class Driver : MonoBehaviour
{
    float hudOff, reviewOff;
    bool warmed;

    /// <summary>
    /// Il2CppInterop creates injected types through this pointer constructor.
    /// </summary>
    public Driver(nint ptr) : base(ptr) { }

    void Update()
    {
        Perf.Log = Settings.DebugLog.Value;
        Perf.On = Perf.Log || Settings.DebugOverlay.Value;
        // Called first, so Perf closes out the totals gathered since the previous call before this
        // frame's Tick is timed.
        Perf.Frame(Time.unscaledDeltaTime);
        long t0 = Perf.T();
        Tracker.PollState();
        // Uses scaled deltaTime, unlike Perf's unscaled time, so a zero time scale gives Tick a
        // zero step.
        Tracker.Tick(Time.deltaTime);
        Perf.Add(Sec.Tick, t0);
        Icons.Pump();
    }

    void OnGUI()
    {
        float now = Time.unscaledTime;
        var st = Tracker.State;

        // Warm-up happens once, on a Repaint, after 3 s, and outside the None, ExecutingCore and
        // PausedCore states.
        if (!warmed && st != GameController.EGameState.None && st != GameController.EGameState.ExecutingCore
            && st != GameController.EGameState.PausedCore && now > 3f && Event.current.type == EventType.Repaint)
        {
            warmed = true;
            try { Hud.Warm(); } catch (Exception e) { Guard.Fail("Warm up", e); }
        }

        if (now >= hudOff)
        {
            try { Hud.OnGUI(); }
            catch (Exception e) { Guard.Fail("HUD", e); Recover(e); Hud.Abort(); hudOff = now + 2f; }
        }
        if (now >= reviewOff)
        {
            try { Review.OnGUI(); }
            catch (Exception e) { Guard.Fail("Review", e); Recover(e); Review.Abort(); reviewOff = now + 2f; }
        }
        try { DebugOverlay.Draw(); }
        catch (Exception e) { Guard.Fail("Debug overlay", e); Recover(e); }
    }

    static void Recover(Exception e)
    {
        Gfx.Recover();
        if (e is Il2CppInterop.Runtime.ObjectCollectedException) Icons.Drop();
    }

    void OnApplicationQuit()
    {
        // A run still open at quit goes through OnState as ExitingCore.
        if (Tracker.Run != null) Tracker.OnState(GameController.EGameState.ExitingCore);
    }
}
