using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Diagnostics;

namespace DamageTracker;

// Finds icons in the game's own files and keeps them as plain, always-readable
// textures. The game packs most UI art into sheets that refuse to be read from
// code, so instead every wanted sprite is drawn on the GPU once and copied out
// with a blit, which works for all packings.
internal static class Icons
{
  /// <summary>
  /// Must match the length of GameNames and the number of slots used by Ico.
  /// </summary>
  private const int Slots = 36;

  // Game icon names per slot, best first.
  private static readonly string[][] GameNames =
  {
    new[] { "Icon_KineticDamage", "Icon_KinecticDamage" }, new[] { "Icon_DamageType_Cryo" }, new[] { "Icon_DamageType_Fire" }, new[] { "Icon_DamageType_Acid" },
    new[] { "Icon_PlasmaDamage" }, new[] { "Icon_DamageType_Electrical" }, new[] { "Icon_Impact-vs-Potency" }, new[] { "Icon_AddCryo" },
    new[] { "Icon_MiningSpeed" }, new[] { "Icon_EliteBoss", "Icon_HB_Boss" }, new[] { "_Icon-gold_MissionGoal", "Icon_Check-Large" }, new[] { "Icon_Star-Large" },
    new[] { "icon-gold_DropPod", "ActZone_Icon_DropPod" }, new[] { "Icon_Gear_Weaponmod", "Icon-Modifier_Weapons" }, new[] { "Icon-Modifier_Artifacts" }, new[] { "Icon-Modifier_Overclocks" },
    new[] { "Icon_XPGain" }, new[] { "Icon_Alert" }, new[] { "Icon-Toggle_Shuffle" }, new[] { "Icon_CritChance" },
    new[] { "Icon_CritDamage" }, new[] { "Icon_DMGlifetime", "Icon_Duration" }, new[] { "Icon_8-directions" }, new[] { "Icon_FireRate" },
    new[] { "Icon_PickaxeExtender", "Icon_MeleeWeapon" }, new[] { "Icon_Duration" }, new[] { "Icon_Damage" }, new[] { "Icon_HP" },
    new[] { "Icon_HPRegen" }, new[] { "Icon_Armor" }, new[] { "Icon_Dodge" }, new[] { "Icon_Gold_Grey" },
    new[] { "Icon_Nitra_Grey" }, new[] { "Icon_Padlock-Large", "LockIcon" }, new[] { "Icon_ExplosiveDamage" }, new[] { "Icon_Swarm" }
  };

  // HUD decorations, in Deco enum order.
  private static readonly string[] DecoNames =
    { "Gradient_HUD", "Bracket_HazardStripes", "BG_PostgameRewards" };

  // Reverse map: sprite name -> where it is wanted. Lowest rank wins.
  private static readonly Dictionary<string, List<int>> Wanted = new();
  private static readonly Icon[] Game = new Icon[Slots];
  private static readonly Icon[] Custom = new Icon[Slots];
  private static readonly int[] HaveRank = new int[Slots];
  private static readonly int[] QueuedRank = new int[Slots];
  private static readonly Texture[] Decos = new Texture[3];
  private static readonly bool[] DecoQueued = new bool[3];
  private static readonly Dictionary<string, Icon> Named = new();
  private static readonly HashSet<string> Asked = new();
  private static readonly Queue<Job> Jobs = new();

  // Sprite search state.
  private static Il2CppArrayBase<Sprite> pool;
  private static int at, scans, failures, customAt;
  private static float nextScan;
  private static GameController.EGameState scanState;
  private static bool broken;

  static Icons()
  {
    for (int s = 0; s < Slots; s++)
    {
      // 99 is higher than any real rank, so the first candidate always counts as better.
      HaveRank[s] = QueuedRank[s] = 99;
      // Each wanted name maps to slot * 16 + rank, and Consider splits it back with / 16 and % 16.
      // For example slot 9, rank 1 gives 145, which splits to 9 and 1. So a slot can list at most
      // 16 names, and the highest code, 35 * 16 + 15 = 575, stays below the 1000 used for
      // decorations.
      for (int r = 0; r < GameNames[s].Length; r++) Want(GameNames[s][r], (s * 16) + r);
    }
    for (int d = 0; d < DecoNames.Length; d++) Want(DecoNames[d], 1000 + d);
  }

  private static void Want(string name, int v)
  {
    if (!Wanted.TryGetValue(name, out List<int> l)) Wanted[name] = l = new List<int>(1);
    l.Add(v);
  }

  public static Icon Get(Ico i) => Game[(int)i] ?? Custom[(int)i];

  /// <summary>
  /// Type numbers 0 to 5 are used directly as Ico values, so they select the first six slots.
  /// </summary>
  public static Icon Type(int type) => type is < 0 or > 5 ? null : Get((Ico)type);

  public static Icon Status(int s) => s switch
  {
    1 => Get(Ico.Cryo), 2 => Get(Ico.Stun), 3 => Get(Ico.Fire),
    4 => Get(Ico.Electrical), 5 => Get(Ico.Acid), 6 => Get(Ico.Frozen),
    _ => null
  };

  public static Texture DecoTex(Deco d) => Decos[(int)d];

  // A row source's artwork, asked for once by name and copied on later pumps.
  // Cheap calls, safe from the frame loop; copying the bytes to the GPU happens
  // in Pump. A missing icon leaves the row without art and never stops the list.
  public static void Remember(string name, Sprite sprite)
  {
    // A name is asked only once until Drop, even when it arrived without a sprite. A later call
    // with art for the same name is ignored.
    if (string.IsNullOrEmpty(name) || !Asked.Add(name)) return;
    if (sprite == null) { Tracker.LogOnce("noicon:" + name, "No icon found for source " + name); return; }
    Jobs.Enqueue(new Job { Name = name, Sprite = sprite });
  }

  // The art for a name asked earlier, or null if none arrived.
  public static Icon ByName(string name)
    => name != null && Named.TryGetValue(name, out Icon i) ? i : null;

  // Does slow GPU work: builds and copies icons. Called once per frame. One
  // bake, one copy or one search slice per frame, so a single frame stays quick.
  public static void Pump()
  {
    if (broken) return;
    long t0 = Perf.T();
    try
    {
      // Every built-in icon is baked before any game sprite is copied, so each slot has a fallback
      // early. Get still prefers the game copy once one arrives.
      if (customAt < Slots) { Custom[customAt] = BakeCustom((Ico)customAt); customAt++; }
      else if (Jobs.Count > 0) Copy(Jobs.Dequeue());
      else Scan();
    }
    catch (System.Exception e)
    {
      Guard.Fail("Icons", e);
      // A bad texture never stops the bar; stop retrying instead.
      if (++failures >= 3)
      {
        broken = true;
        Plugin.L.LogWarning("Icons are off for this session after repeated errors.");
      }
    }
    // Runs even after an exception, so the timing is always recorded.
    Perf.Add(Sec.IconPump, t0);
  }

  // The game destroyed the renderer textures and every copied icon with them.
  // Forget the game-icon results so the next pump finds the game's sprites
  // again; the custom set is simply baked again from code.
  public static void Drop()
  {
    Named.Clear();
    Asked.Clear();
    Jobs.Clear();
    System.Array.Clear(Game, 0, Game.Length);
    System.Array.Clear(Custom, 0, Custom.Length);
    System.Array.Clear(Decos, 0, Decos.Length);
    System.Array.Clear(DecoQueued, 0, DecoQueued.Length);
    // 99 means nothing has been found yet. Failures and broken are left as they are, so the error
    // limit holds across rebuilds.
    for (int i = 0; i < Slots; i++) HaveRank[i] = QueuedRank[i] = 99;
    customAt = 0;
    pool = null;
    // Clearing scans and nextScan lets the next pump list sprites at once, even though the game
    // state has not changed.
    scans = 0;
    nextScan = 0;
    Plugin.L.LogWarning("Icon textures were lost, rebuilding them.");
  }

  // Full colour.
  public static void Draw(Rect r, Icon i) => Draw(r, i, Color.white, Settings.TextEffect.Value != "None");

  // A colour the row uses to show state. Raw icons ignore colour and keep
  // their own, taking only the alpha as opacity. The outline is a black
  // halo sized to the icon.
  public static void Draw(Rect r, Icon i, Color tint, bool outline = false)
  {
    if (i == null) return;
    Texture t = i.Tex;
    if (t == null) return;
    // Raw art keeps its own colours, and only the tint's alpha applies.
    if (i.Raw) tint = new Color(1f, 1f, 1f, tint.a);
    Color k = GUI.color;
    if (outline)
    {
      // The halo grows with size and is never thinner than 1 px. A 32 px icon gets round(2.24) = 2
      // px, so its rect grows by 4 px in each direction.
      float s = Mathf.Max(1f, Mathf.Round(r.height * 0.07f));
      GUI.color = new Color(0f, 0f, 0f, tint.a * k.a * 0.9f);
      Gfx.Tex(new Rect(r.x - s, r.y - s, r.width + 2f * s, r.height + 2f * s), t);
    }
    GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * k.a);
    Gfx.Tex(r, t);
    // Restores the caller's GUI colour, which the outline and tint overwrote.
    GUI.color = k;
  }

  public static void Draw(Rect r, Ico i, Color tint, bool outline = false)
    => Draw(r, Get(i), tint, outline);

  // Runs one queued copy: a HUD decoration, a named source's art or a slot icon.
  private static void Copy(Job j)
  {
    if (j.Deco >= 0)
    {
      // Decorations keep their colours; the reward background may be larger.
      Texture t = j.Deco == (int)Deco.Reward ? BakeOnCard(j.Sprite, 2048) : Bake(j.Sprite, true);
      if (t != null)
      {
        Decos[j.Deco] = t;
        Plugin.L.LogInfo("HUD decoration " + (Deco)j.Deco + " = sprite " + j.Sprite.name);
      }
      return;
    }
    if (j.Slot < 0)
    {
      var whole = BakeOnCard(j.Sprite);
      if (whole == null) Tracker.LogOnce("nobake:" + j.Name, "Could not copy the icon for " + j.Name);
      else Named[j.Name] = new Icon { Tex = whole, Raw = true };
      return;
    }
    // Slot icons are greyed so that the GUI tint can colour them.
    var tex = Bake(j.Sprite, false);
    if (tex == null) { Tracker.LogOnce("nobake:slot" + j.Slot, "Could not copy the icon for " + (Ico)j.Slot); return; }
    if (j.Rank < HaveRank[j.Slot])
    {
      Game[j.Slot] = new Icon { Tex = tex };
      HaveRank[j.Slot] = j.Rank;
    }
    Plugin.L.LogInfo("Icon " + (Ico)j.Slot + " = game sprite " + j.Sprite.name);
  }

  // Blit on the GPU only, colours kept; the render texture itself is kept
  // as the icon, so no read back is needed.
  private static Texture BakeOnCard(Sprite sp, int limit = 1024)
  {
    if (sp == null) return null;
    Texture2D tex = sp.texture;
    if (tex == null) return null;
    float tw = tex.width, th = tex.height;
    Rect r = SpriteRect(sp, tw, th);
    int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
    if (w <= 0 || h <= 0 || w > limit || h > limit) return null;
    var prev = RenderTexture.active;
    // This temporary texture is returned as the icon instead of being released, so its pixels stay
    // on the GPU.
    var rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGB32, 0, 1, RenderTextureReadWrite.Default));
    // Scale and offset are in UV units. For example, a 64 px wide sprite at x = 256 in a 1024 px
    // texture gives a scale of 0.0625 and an offset of 0.25.
    try { Graphics.Blit(tex, rt, new Vector2(r.width / tw, r.height / th), new Vector2(r.x / tw, r.y / th)); }
    finally { RenderTexture.active = prev; }
    rt.filterMode = FilterMode.Bilinear;
    rt.wrapMode = TextureWrapMode.Clamp;
    // Holds a strong GC handle so the IL2CPP collector does not free the object while only managed
    // code refers to it. The handle is never freed here.
    IL2CPP.il2cpp_gchandle_new(rt.Pointer, false);
    return rt;
  }

  // Blits the sprite through the GPU and reads the copy. The blit resolves any
  // packing; the read leaves an ordinary texture the game cannot take back.
  private static Texture2D Bake(Sprite sp, bool raw)
  {
    if (sp == null) return null;
    Texture2D tex = sp.texture;
    if (tex == null) return null;
    float tw = tex.width, th = tex.height;
    Rect r = SpriteRect(sp, tw, th);
    int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
    if (w <= 0 || h <= 0 || w > 1024 || h > 1024) return null;
    var prev = RenderTexture.active;
    var rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGB32, 0, 1, RenderTextureReadWrite.Default));
    try
    {
      Graphics.Blit(tex, rt, new Vector2(r.width / tw, r.height / th), new Vector2(r.x / tw, r.y / th));
      // ReadPixels reads from the active render texture, so the copy has to be made active first.
      // The finally block restores the old one.
      RenderTexture.active = rt;
      var copy = new Texture2D(w, h, TextureFormat.ARGB32, false);
      copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
      // Gray calls Apply itself. The raw path must upload the read pixels here.
      if (!raw) Gray(copy); else copy.Apply();
      copy.filterMode = FilterMode.Bilinear;
      copy.wrapMode = TextureWrapMode.Clamp;
      copy.hideFlags = HideFlags.HideAndDontSave;
      IL2CPP.il2cpp_gchandle_new(copy.Pointer, false);
      return copy;
    }
    finally
    {
      RenderTexture.active = prev;
      RenderTexture.ReleaseTemporary(rt);
    }
  }

  // Turns the copy grey, normalised against the brightest visible pixel so
  // outline icons and solid ones get one strength. Nearly transparent pixels
  // do not count towards the peak.
  private static void Gray(Texture2D t)
  {
    Il2CppStructArray<Color32> px = t.GetPixels32();
    // Peak starts at 1 so the division below never divides by zero, even for an all-black or
    // all-transparent copy.
    int n = px.Length, peak = 1;
    for (int i = 0; i < n; i++)
    {
      Color32 c = px[i];
      // Pixels with alpha 40 or less are still greyed but do not raise the peak.
      if (c.a <= 40) continue;
      // Integer luma with weights 30/59/11. White gives exactly 255.
      int l = (c.r * 30 + c.g * 59 + c.b * 11) / 100;
      if (l > peak) peak = l;
    }
    for (int i = 0; i < n; i++)
    {
      Color32 c = px[i];
      int l = (c.r * 30 + c.g * 59 + c.b * 11) / 100;
      // Rescales so the peak becomes 255. With a peak of 128, a value of 64 becomes 127. Faint
      // pixels left out of the peak can exceed it, so the result is capped at 255.
      byte v = (byte)System.Math.Min(255, l * 255 / peak);
      px[i] = new Color32(v, v, v, c.a);
    }
    t.SetPixels32(px);
    t.Apply();
  }

  // The sprite's own rectangle inside its texture. Atlas sprites are not at
  // the origin.
  private static Rect SpriteRect(Sprite sp, float texW, float texH)
  {
    Vector4 u = sp.GetOuterUVs();
    var r = new Rect(u.x * texW, u.y * texH, (u.z - u.x) * texW, (u.w - u.y) * texH);
    // Falls back to the sprite rect when the UVs cover less than one pixel.
    return r.width >= 1 && r.height >= 1 ? r : sp.rect;
  }

  // Nothing left to look for. The reward decoration only counts in the menu
  // and drop pod states, so elsewhere it does not keep the search going.
  private static bool Done()
  {
    for (int i = 0; i < Slots; i++)
      if (GameNames[i].Length > 0 && QueuedRank[i] > 0) return false;
    bool offPlay = Tracker.State is GameController.EGameState.MainMenu or GameController.EGameState.DropPod;
    // Outside the menu and the drop pod, a missing reward background does not count as unfinished
    // work.
    for (int d = 0; d < DecoQueued.Length; d++) if (!DecoQueued[d] && (d != (int)Deco.Reward || offPlay)) return false;
    return true;
  }

  // Looks through the game's sprites a slice at a time under a per-frame time
  // cap, so the search spreads over frames instead of costing one long
  // synchronous pause.
  private static void Scan()
  {
    if (Done()) return;
    GameController.EGameState state = Tracker.State;
    if (state != scanState)
    {
      // A new game state drops any half-read list, resets the scan count and waits 4 s before
      // listing again.
      scanState = state; scans = 0; nextScan = Time.unscaledTime + 4f; pool = null;
    }
    if (pool == null)
    {
      // A state gets at most three full listings, at least 30 s apart.
      if (scans >= 3 || Time.unscaledTime < nextScan) return;
      // Waiting a few seconds after the run starts keeps the pause of
      // listing all sprites out of the opening moments of play.
      if (state == GameController.EGameState.ExecutingCore && Tracker.Clock < 5f) return;
      if (state != GameController.EGameState.ExecutingCore
        && state != GameController.EGameState.MainMenu
        && state != GameController.EGameState.DropPod) return;
      nextScan = Time.unscaledTime + 30f;
      scans++;
      // Also lists loaded sprites that are not in any scene, which is why this call is slow.
      pool = Resources.FindObjectsOfTypeAll<Sprite>();
      at = 0;
      Perf.Note("sprite search " + scans + " of " + pool.Length + " sprites in " + state);
      return;
    }
    // Stopwatch.Frequency / 2000 ticks is 0.5 ms. At 10,000,000 ticks per second that is 5000
    // ticks.
    long cap = Stopwatch.GetTimestamp() + (Stopwatch.Frequency / 2000); // 0.5 ms of search
    try
    {
      while (at < pool.Length && Stopwatch.GetTimestamp() < cap)
      {
        Sprite s = pool[at++];
        if (s != null) Consider(s);
      }
    }
    catch (System.Exception e)
    {
      // The array belongs to the game and can be torn down under us; take
      // what was found and try again on a later scan instead.
      Plugin.L.LogWarning("Icon search stopped: " + e.Message);
      // The next listing resets at, so the search starts again from the beginning.
      pool = null;
      return;
    }
    if (at < pool.Length) return;
    pool = null;
  }

  private static void Consider(Sprite sp)
  {
    // Matches exact, case-sensitive sprite names.
    if (!Wanted.TryGetValue(sp.name, out List<int> slots)) return;
    foreach (int v in slots)
    {
      if (v >= 1000) { int d = v - 1000; if (!DecoQueued[d]) { DecoQueued[d] = true; Jobs.Enqueue(new Job { Deco = d, Sprite = sp }); } continue; }
      int slot = v / 16, rank = v % 16;
      // Only a better candidate than any already queued is queued. A name can sit in two slots, as
      // Icon_Duration does at rank 1 for slot 21 and rank 0 for slot 25, so each code in the list
      // is judged on its own.
      if (rank < QueuedRank[slot])
      { QueuedRank[slot] = rank; Jobs.Enqueue(new Job { Slot = slot, Rank = rank, Sprite = sp }); }
    }
  }

  /// <summary>
  /// Slot and Deco both stay -1 for a named source's art.
  /// </summary>
  private sealed class Job { public int Slot = -1; public int Deco = -1; public string Name; public int Rank; public Sprite Sprite; }

  // Built-in icons. Drawn from simple shapes with cutouts on a 16 unit grid,
  // rendered at 48 px and then cached as textures like any other icon.
  private struct Prim { public int K; public float[] P; public float W; public bool Cut; }

  private static Prim Seg(float x1, float y1, float x2, float y2, float w, bool cut = false)
    => new Prim { K = 0, P = new[] { x1, y1, x2, y2 }, W = w, Cut = cut };

  private static Prim Ring(float x, float y, float r, float w, bool cut = false)
    => new Prim { K = 1, P = new[] { x, y, r }, W = w, Cut = cut };

  private static Prim Disc(float x, float y, float r, bool cut = false)
    => new Prim { K = 2, P = new[] { x, y, r }, Cut = cut };

  private static Prim Poly(bool cut, params float[] p)
    => new Prim { K = 3, P = p, Cut = cut };

  private static Prim[] Star(float cx, float cy, float ro, float ri, int n)
  {
    var v = new float[n * 4];
    for (int i = 0; i < n * 2; i++)
    {
      // Starts at the top, at -PI / 2, and alternates outer and inner radius every PI / n. Five
      // points give 10 vertices.
      float a = -Mathf.PI / 2 + (i * Mathf.PI / n);
      float rr = i % 2 == 0 ? ro : ri;
      v[i * 2] = cx + (Mathf.Cos(a) * rr);
      v[i * 2 + 1] = cy + (Mathf.Sin(a) * rr);
    }
    return new[] { Poly(false, v) };
  }

  private static Prim[] Rays(float cx, float cy, float r0, float r1, int n, float w, float phase)
  {
    var p = new Prim[n];
    for (int i = 0; i < n; i++)
    {
      // Crit passes PI / 8, which is half the 45 degree spacing of its eight rays.
      float a = phase + (i * Mathf.PI * 2 / n);
      p[i] = Seg(cx + (Mathf.Cos(a) * r0), cy + (Mathf.Sin(a) * r0), cx + (Mathf.Cos(a) * r1), cy + (Mathf.Sin(a) * r1), w);
    }
    return p;
  }

  private static Prim[] Join(params Prim[][] parts)
  {
    var l = new List<Prim>();
    foreach (Prim[] q in parts) l.AddRange(q);
    return l.ToArray();
  }

  private static Prim[] Shape(Ico i)
  {
    switch (i)
    {
      case Ico.Kinetic: // warhead
        return new[] { Poly(false, 5.2f, 14.5f, 5.2f, 7f, 8f, 1.6f, 10.8f, 7f, 10.8f, 14.5f),
          Seg(4.5f, 10.6f, 11.5f, 10.6f, 1.2f, true) };
      case Ico.Cryo: // snowflake
        return new[] { Seg(8f, 1.4f, 8f, 14.6f, 2.4f), Seg(2.3f, 4.7f, 13.7f, 11.3f, 2.4f), Seg(2.3f, 11.3f, 13.7f, 4.7f, 2.4f) };
      case Ico.Fire: // flame: broad body into a licking tip
        return new[] { Poly(false, 8f, 15f, 4.1f, 13.1f, 2.9f, 9.8f, 4.5f, 6.6f, 5.5f, 3f, 7.6f, 5.9f, 8.8f, 1.2f,
          11.3f, 5.4f, 13f, 9.3f, 12.1f, 13.1f) };
      case Ico.Acid: // drop with a ring
        return new[] { Poly(false, 8f, 1.3f, 11.3f, 6.4f, 12.7f, 9.8f, 11.7f, 12.9f, 9.6f, 14.6f, 6.4f, 14.6f, 4.3f, 12.9f, 3.3f, 9.8f, 4.7f, 6.4f),
          Ring(8f, 10.2f, 2.4f, 1f, true) };
      case Ico.Plasma: // hexagon with a core
        return new[] { Poly(false, 8f, 1.2f, 14f, 4.6f, 14f, 11.4f, 8f, 14.8f, 2f, 11.4f, 2f, 4.6f), Disc(8f, 8f, 3.1f, true), Disc(8f, 8f, 1.7f) };
      case Ico.Electrical: // bolt
        return new[] { Poly(false, 10f, 0.8f, 3.2f, 9.3f, 7.5f, 9.3f, 6f, 15.2f, 12.8f, 6.7f, 8.4f, 6.7f) };
      case Ico.Stun: // five-point star
        return Join(Star(8f, 8.4f, 7f, 3f, 5));
      case Ico.Frozen: // ice crystal
        return new[] { Poly(false, 8f, 1.2f, 14f, 4.6f, 14f, 11.4f, 8f, 14.8f, 2f, 11.4f, 2f, 4.6f),
          Seg(8f, 8f, 8f, 14.5f, 1f, true), Seg(2.4f, 4.9f, 8f, 8f, 1f, true), Seg(13.6f, 4.9f, 8f, 8f, 1f, true) };
      case Ico.Depth: // arrows spreading down
        return new[] { Seg(2.8f, 3.4f, 8f, 7.6f, 2.4f), Seg(8f, 7.6f, 13.2f, 3.4f, 2.4f),
          Seg(2.8f, 8.6f, 8f, 12.8f, 2.4f), Seg(8f, 12.8f, 13.2f, 8.6f, 2.4f) };
      case Ico.Boss: // skull
        return new[] { Disc(8f, 7f, 5.8f), Poly(false, 4.8f, 9.5f, 11.2f, 9.5f, 11.2f, 14.4f, 4.8f, 14.4f),
          Disc(5.8f, 7.4f, 1.6f, true), Disc(10.2f, 7.4f, 1.6f, true), Seg(6.6f, 14.6f, 6.6f, 12.4f, 0.8f, true), Seg(9.4f, 14.6f, 9.4f, 12.4f, 0.8f, true) };
      case Ico.Objective: // flag
        return new[] { Seg(3.8f, 15f, 3.8f, 1.6f, 1.8f), Poly(false, 4.4f, 1.8f, 13.2f, 1.8f, 10.9f, 5.2f, 13.2f, 8.6f, 4.4f, 8.6f) };
      case Ico.Secondary:
        return Join(Star(8f, 8.4f, 7.2f, 3.2f, 5));
      case Ico.Pod: // pod with landing feet
        return new[] { Poly(false, 4.8f, 13.6f, 4.8f, 7f, 5.8f, 3.8f, 8f, 2.2f, 10.2f, 3.8f, 11.2f, 7f, 11.2f, 13.6f),
          Seg(3.2f, 15.2f, 5.2f, 13.4f, 1.5f, false), Seg(12.8f, 15.2f, 10.8f, 13.4f, 1.5f, false), Seg(4.2f, 10.2f, 11.8f, 10.2f, 1f, true) };
      case Ico.Weapon: // targeting reticle
        return Join(new[] { Ring(8f, 8f, 4.4f, 2f), Disc(8f, 8f, 1.3f) }, Rays(8f, 8f, 4.6f, 7.6f, 4, 2f, 0));
      case Ico.Artifact: // gem
        return new[] { Poly(false, 4.4f, 2.3f, 11.6f, 2.3f, 14.4f, 6f, 8f, 14.2f, 1.6f, 6f),
          Seg(1.8f, 6f, 14.2f, 6f, 0.8f, true), Seg(5.6f, 6f, 8f, 13.6f, 0.8f, true), Seg(10.4f, 6f, 8f, 13.6f, 0.8f, true) };
      case Ico.Overclock: // gear (eight teeth)
        return Join(new[] { Ring(8f, 8f, 4.2f, 2.6f), Disc(8f, 8f, 1.2f) }, Rays(8f, 8f, 5f, 7.4f, 8, 2.2f, 0));
      case Ico.Level: // two chevrons
        return new[] { Seg(3.2f, 9.6f, 8f, 4.8f, 2.4f), Seg(8f, 4.8f, 12.8f, 9.6f, 2.4f),
          Seg(3.2f, 13.6f, 8f, 8.8f, 2.4f), Seg(8f, 8.8f, 12.8f, 13.6f, 2.4f) };
      case Ico.Threat: // warning triangle, inverted mark
        return new[] { Poly(false, 8f, 1.2f, 15.2f, 14.4f, 0.8f, 14.4f), Seg(8f, 5.8f, 8f, 9.8f, 1.7f, true), Disc(8f, 12.1f, 1f, true) };
      case Ico.Swap: // double arrow
        return new[] { Seg(2.4f, 5.2f, 12.6f, 5.2f, 2f), Seg(9.8f, 2.4f, 12.8f, 5.2f, 2f), Seg(9.8f, 8f, 12.8f, 5.2f, 2f),
          Seg(13.6f, 10.8f, 3.4f, 10.8f, 2f), Seg(6.2f, 8f, 3.2f, 10.8f, 2f), Seg(6.2f, 13.6f, 3.2f, 10.8f, 2f) };
      case Ico.Crit: // burst
        return Join(new[] { Disc(8f, 8f, 1.9f) }, Rays(8f, 8f, 3.2f, 7.4f, 8, 1.9f, Mathf.PI / 8));
      case Ico.SuperCrit: // target with burst
        return Join(new[] { Ring(8f, 8f, 6.2f, 1.9f), Disc(8f, 8f, 1.6f) }, Rays(8f, 8f, 2.8f, 4.6f, 4, 1.8f, 0));
      case Ico.Dot: // timer
        return new[] { Ring(8f, 8.6f, 5.8f, 2f), Seg(8f, 8.6f, 8f, 5.2f, 1.7f), Seg(8f, 8.6f, 10.6f, 10.2f, 1.7f), Seg(6.4f, 1.6f, 9.6f, 1.6f, 1.8f) };
      case Ico.Spread: // arrows pointing out to the corners
        return new[] { Seg(8f, 8f, 2.8f, 2.8f, 1.8f), Seg(8f, 8f, 13.2f, 2.8f, 1.8f),
          Seg(8f, 8f, 2.8f, 13.2f, 1.8f), Seg(8f, 8f, 13.2f, 13.2f, 1.8f),
          Seg(2.4f, 6f, 2.4f, 2.4f, 1.8f), Seg(2.4f, 2.4f, 6f, 2.4f, 1.8f),
          Seg(13.6f, 10f, 13.6f, 13.6f, 1.8f), Seg(13.6f, 13.6f, 10f, 13.6f, 1.8f) };
      case Ico.Dps: // rising bars
        return new[] { Poly(false, 2.2f, 14.4f, 5f, 14.4f, 5f, 9f, 2.2f, 9f),
          Poly(false, 6.6f, 14.4f, 9.4f, 14.4f, 9.4f, 3.4f, 6.6f, 3.4f),
          Poly(false, 11f, 14.4f, 13.8f, 14.4f, 13.8f, 6.6f, 11f, 6.6f) };
      case Ico.Melee: // pickaxe
        return new[] { Seg(3.6f, 14.2f, 10.6f, 4.4f, 2f), Poly(false, 2.6f, 5.6f, 6.8f, 2.2f, 11.6f, 2.1f, 14.4f, 5.9f, 11.9f, 4.7f, 9.3f, 4.2f, 6.5f, 4.4f, 3.8f, 6.2f) };
      case Ico.Clock: // clock face
        return new[] { Ring(8f, 8.8f, 5.6f, 2f), Seg(8f, 8.8f, 8f, 5.6f, 1.7f), Seg(8f, 8.8f, 10.6f, 8.8f, 1.7f), Seg(6.4f, 1.6f, 9.6f, 1.6f, 1.8f) };
      case Ico.Hurt: // warning triangle with a cross
        return new[] { Poly(false, 8f, 1.2f, 15.2f, 14.4f, 0.8f, 14.4f),
          Seg(5.4f, 7.6f, 10.6f, 12.6f, 1.4f, true), Seg(10.6f, 7.6f, 5.4f, 12.6f, 1.4f, true) };
      case Ico.Health:
      case Ico.Regen: // diamond with a cross; Regen tints it green
        return new[] { Poly(false, 8f, 0.8f, 15.2f, 8f, 8f, 15.2f, 0.8f, 8f), Seg(8f, 4.6f, 8f, 11.4f, 2f, true), Seg(4.6f, 8f, 11.4f, 8f, 2f, true) };
      case Ico.Armor: // shield
        return new[] { Poly(false, 8f, 1.4f, 14f, 3.4f, 13.2f, 9.8f, 8f, 14.8f, 2.8f, 9.8f, 2f, 3.4f) };
      case Ico.Dodge: // dashing figure
        return new[] { Disc(8f, 4f, 2.2f), Poly(false, 5.4f, 7f, 10.6f, 7f, 11.4f, 14.6f, 4.6f, 14.6f),
          Seg(1.4f, 6f, 3.4f, 10f, 1.4f), Seg(14.6f, 6f, 12.6f, 10f, 1.4f) };
      case Ico.Gold:
      case Ico.Nitra:
      case Ico.Lootbug: // diamond
        return new[] { Poly(false, 8f, 1.4f, 13.4f, 6f, 11f, 14.6f, 5f, 14.6f, 2.6f, 6f),
          Seg(8f, 1.4f, 8f, 14.6f, 0.8f, true), Seg(2.6f, 6f, 13.4f, 6f, 0.8f, true) };
      case Ico.Lock: // padlock
        return new[] { Ring(8f, 6.4f, 3.4f, 1.8f), Poly(false, 3.2f, 7.4f, 12.8f, 7.4f, 12.8f, 14.8f, 3.2f, 14.8f), Disc(8f, 10.4f, 1.3f, true), Seg(8f, 10.4f, 8f, 13f, 1.1f, true) };
      case Ico.Blast: // burst
        return Join(Star(8f, 8f, 7.6f, 3.2f, 8));
      default: // unknown source: ring with an exclamation
        return new[] { Ring(8f, 8f, 6.2f, 1.8f), Seg(8f, 7.2f, 8f, 11.6f, 2f, false), Disc(8f, 4.9f, 1.2f, false) };
    }
  }

  // 48 px fixed size with soft edges, drawn in light grey that darkens a
  // little towards the bottom; colour comes from the GUI tint.
  private static Icon BakeCustom(Ico which)
  {
    Prim[] shape = Shape(which);
    const int W = 48;
    const float S = 16f / W; // grid units per pixel: 16 units over 48 px
    var px = new Color32[W * W];
    for (int y = 0; y < W; y++)
    {
      // Texture row 0 is the bottom of the texture, so grid y is flipped and runs downward like
      // the shape coordinates. The grey goes from about 254 at the top to about 219 at the bottom.
      float yu = 16f - ((y + 0.5f) * S);
      byte gray = (byte)(255 - (int)(36f * (yu / 16f)));
      for (int x = 0; x < W; x++)
      {
        float xu = (x + 0.5f) * S;
        // Union of drawn shapes, minus cutouts; each judged on its own edge.
        float cov = 0f;
        for (int k = 0; k < shape.Length; k++)
        {
          // The distance is converted to pixels, giving a soft edge about one pixel wide. Coverage
          // is 0.5 on the outline and 1 half a pixel inside it.
          float inside = Mathf.Clamp01(0.5f - (Dist(shape[k], xu, yu) / S));
          // Cutouts only remove coverage gathered so far, so shape order matters. In Plasma the
          // hexagon is drawn, a disc is cut from it, and then a smaller disc is drawn back inside
          // the hole.
          cov = shape[k].Cut ? Mathf.Min(cov, 1f - inside) : Mathf.Max(cov, inside);
        }
        px[y * W + x] = new Color32(gray, gray, gray, (byte)(cov * 255));
      }
    }
    var tex = new Texture2D(W, W, TextureFormat.ARGB32, false);
    tex.SetPixels32(px);
    tex.Apply();
    tex.filterMode = FilterMode.Bilinear;
    tex.wrapMode = TextureWrapMode.Clamp;
    tex.hideFlags = HideFlags.HideAndDontSave;
    IL2CPP.il2cpp_gchandle_new(tex.Pointer, false);
    return new Icon { Tex = tex };
  }

  // Signed distance, negative inside. Ring and strokes use the line's middle.
  private static float Dist(Prim p, float x, float y)
  {
    float[] d = p.P;
    switch (p.K)
    {
      case 0: return SegDist(x, y, d[0], d[1], d[2], d[3]) - (p.W * 0.5f);
      // Distance from the ring's centre line, so the stroke extends W / 2 on each side of the
      // radius.
      case 1: return Mathf.Abs(Len(x - d[0], y - d[1]) - d[2]) - (p.W * 0.5f);
      case 2: return Len(x - d[0], y - d[1]) - d[2];
      default: // polygon: crossing test for inside, then true edge distance
        int n = d.Length / 2;
        bool inside = false;
        float best = 1e9f;
        // j trails i by one vertex, so the last edge closes the polygon back to the first point.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
          float ax = d[i * 2], ay = d[i * 2 + 1], bx = d[j * 2], by = d[j * 2 + 1];
          // The straddle test guarantees ay != by, so the division never divides by zero.
          if (ay > y != by > y && x < ((bx - ax) * (y - ay) / (by - ay)) + ax) inside = !inside;
          best = Mathf.Min(best, SegDist(x, y, ax, ay, bx, by));
        }
        return inside ? -best : best;
    }
  }

  private static float Len(float x, float y) => Mathf.Sqrt((x * x) + (y * y));

  private static float SegDist(float px, float py, float ax, float ay, float bx, float by)
  {
    float vx = bx - ax, vy = by - ay;
    float len2 = (vx * vx) + (vy * vy);
    // A zero-length segment measures the distance to its single point.
    float t = len2 > 0 ? Mathf.Clamp01((((px - ax) * vx) + ((py - ay) * vy)) / len2) : 0f;
    return Len(px - (ax + (t * vx)), py - (ay + (t * vy)));
  }
}
