// The hosts' part: what the mod loader does (folders, log, config, Load) and what the engine does
// (frames with time moving, Update, then OnGUI for input, layout and repaint) for the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DamageTracker;
using UnityEngine;

public static class Host
{
    public static readonly List<string> Log = new List<string>();
    public static string Folder;
    public static Driver Driver;
    public static Vector2 Mouse = new Vector2(-1, -1);
    /// <summary>What the last repaint drew.</summary>
    public static List<GUI.Drawn> Drawn = new List<GUI.Drawn>();

    /// <summary>The mod loader's part: config and data folders under the folder, then Load.</summary>
    public static void Start(string folder)
    {
        Folder = folder;
        Paths.BepInExRootPath = folder;
        Paths.ConfigPath = Path.Combine(folder, "config");
        Application.persistentDataPath = Path.Combine(folder, "data");
        Directory.CreateDirectory(Paths.ConfigPath);
        var log = new ManualLogSource(Plugin.Name);
        log.LogEvent += (s, e) => { lock (Log) { Log.Add(e.Level + ": " + e.Data); } };
        var plugin = new Plugin { Log = log, Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), true) };
        plugin.Load();
        Driver = UnityEngine.Object.FindObjectOfType<Driver>();
    }

    /// <summary>The engine's part: one frame of dt seconds, with any input events before the repaint.</summary>
    public static void Frame(float dt = 0.1f, params Event[] input)
    {
        Time.unscaledDeltaTime = dt;
        Time.deltaTime = dt * Time.timeScale;
        Time.unscaledTime += dt;
        Time.frameCount++;
        Driver.SendMessage("Update");
        foreach (var e in input) Gui(e);
        Gui(new Event { type = EventType.Layout });
        GUI.ClearFrame();
        Gui(new Event { type = EventType.Repaint });
        Drawn = new List<GUI.Drawn>(GUI.Frame);
    }

    static void Gui(Event e)
    {
        e.mousePosition = Mouse;
        Event.current = e;
        Driver.SendMessage("OnGUI");
    }

    public static void Play(float seconds, float dt = 0.1f) { for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt); }

    public static void Key(KeyCode k) => Frame(0.02f, new Event { type = EventType.KeyDown, keyCode = k });

    public static void Click(Vector2 at)
    {
        Mouse = at;
        Frame(0.02f, new Event { type = EventType.MouseDown, button = 0 });
        Frame(0.02f, new Event { type = EventType.MouseUp, button = 0 });
    }

    public static void Wheel(Vector2 at, float dy)
    {
        Mouse = at;
        Frame(0.02f, new Event { type = EventType.ScrollWheel, delta = new Vector2(0, dy) });
    }

    public static void Quit() => Driver.SendMessage("OnApplicationQuit");

    /// <summary>The first label drawn with this text, if any.</summary>
    public static Rect? Find(string text)
    {
        foreach (var d in Drawn) if (d.Text == text) return d.Rect;
        return null;
    }

    /// <summary>The labels of the last repaint as lines of text, top to bottom, left to right.</summary>
    public static string Screen()
    {
        // The outline's copies stand a pixel or two around each label; the label itself is drawn last.
        var labels = new List<GUI.Drawn>();
        for (int i = Drawn.Count - 1; i >= 0; i--)
        {
            var d = Drawn[i];
            if (!string.IsNullOrWhiteSpace(d.Text) && !labels.Any(k => k.Text == d.Text && Math.Abs(k.Rect.x - d.Rect.x) < 4f && Math.Abs(k.Rect.y - d.Rect.y) < 4f)) labels.Add(d);
        }
        labels = labels.OrderBy(d => d.Rect.center.y).ToList();
        var sb = new StringBuilder();
        for (int i = 0; i < labels.Count;)
        {
            float y = labels[i].Rect.center.y;
            var line = labels.Skip(i).TakeWhile(d => d.Rect.center.y - y < 4f).ToList();
            i += line.Count;
            sb.AppendLine(string.Join("  ", line.OrderBy(d => d.Rect.x).Select(d => d.Text)));
        }
        return sb.ToString();
    }
}
