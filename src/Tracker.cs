/*
 * Keeps the running record of one game run: damage by source and type, status stacks, harm to the
 * player, healing, bosses, threat and timeline events. Game hooks feed it through static entry
 * points, and the overlay, run history and debug log read it. Game state changes start and finish
 * a run, and Tick advances the run clock, settles per-frame queues and takes samples. Damage
 * reaches sources along several paths: category ledgers from the game's damage events, a stack of
 * instigator contexts, hit frames that measure enemy health around each hit, and the weapon
 * handlers' own tracked totals read in Refresh. All state is static and shared, so each Enter,
 * Push or HitStart call needs its matching Leave, Pop or HitEnd, and Start must reset whatever the
 * previous run left behind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Assets.Scripts;
using Assets.Scripts.AwardSystem;
using Assets.Scripts.EnemyBehaviours;
using Assets.Scripts.SkillSystem;
using Assets.Scripts.SkillSystem.Artifacts;
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace DamageTracker
{
    /// <summary>
    /// Every member is static, so one run is tracked at a time, and the context fields below are
    /// shared by all the hooks that call in; their enter and leave calls have to nest.
    /// </summary>
    internal static class Tracker
    {
        /// <summary>
        /// The run being recorded, or null between runs; most entry points return at once while it
        /// is null.
        /// </summary>
        public static Run Run;
        public static Run Last;       // the most recent kept run, for the overlay when nothing is recording
        static Run ended;             // the run that finished last, kept or not: a result that comes after it is its own
        /// <summary>
        /// PollState sets this to null when reading its state throws, which stops polling until it
        /// is assigned again.
        /// </summary>
        public static GameController Gc;
        public static RunStateManager Rsm;
        public static MinionGrower Grower;
        public static RunSettingsManager RunSettings;
        /// <summary>
        /// Last threat level applied by SetThreat; reset to 0 at Start, and recorded in every
        /// sample.
        /// </summary>
        public static int CurThreat;
        /// <summary>
        /// Set once reading the threat counter throws; from then on the game's threat events,
        /// through Threat, drive the level instead of PollThreat.
        /// </summary>
        static bool growerBroken;
        /// <summary>
        /// Seconds of run time, advanced only by Tick while the core is executing, so time spent
        /// paused is not counted.
        /// </summary>
        public static float Clock;
        /// <summary>
        /// Set by Roll for the most recent crit roll only; WeaponRoll reads whatever value the
        /// latest Roll left here.
        /// </summary>
        public static bool RollSuper;
        /// <summary>
        /// While true, Weapon names any handler it sees for the first time "Bosco".
        /// </summary>
        public static bool Boscoing;

        /// <summary>
        /// Instigator context that damage events and status applications are credited to; set by
        /// Enter and restored by Leave.
        /// </summary>
        public static SourceRec Ctx;
        public static WeaponHandler StatusCtx;     // whose weapon call the status samples are inside
        public static bool StatusOther;            // ...through ApplyOtherStatusEffects
        public static int SpreadDepth;             // inside ApplySpreadStatusEffects
        /// <summary>
        /// Not cleared with Loose by PlaceLooseStatus; Refresh copies it onto the Other Sources
        /// record.
        /// </summary>
        static double LooseFrozen;                 // Freeze with no weapon context, summed on its own
        /// <summary>
        /// Display counts of statuses with no known source, indexed by status type 1 to 5; Take and
        /// PlaceLooseStatus move amounts out, and what remains shows under Other Sources.
        /// </summary>
        static readonly double[] Loose = new double[7];
        /// <summary>
        /// Raw stack counts matching Loose; the ratio Loose / LooseRaw converts raw stacks back to
        /// display counts when they are placed.
        /// </summary>
        static readonly double[] LooseRaw = new double[7];

        /// <summary>
        /// One counter per Hk member, sized from the enum so a new member gets its slot; Start does
        /// not clear it, so the counts cover the whole session.
        /// </summary>
        public static readonly int[] Hits = new int[Enum.GetValues(typeof(Hk)).Length];
        /// <summary>
        /// Keys FirstTime has already answered true for; it is never cleared, so each key is logged
        /// at most once per session.
        /// </summary>
        static readonly HashSet<(string, string, string)> Logged = new();

        public enum Hk { Bonk, Mine, Collision, Artifact, ZoneInit, ZoneTick, ProjFired, ProjHit, StatusCtx, BoscoEquip, ArtifactEquipped, Spread, Freeze }

        /// <summary>
        /// Also counts toward Perf's per-frame hook total.
        /// </summary>
        public static void Hit(Hk h) { Hits[(int)h]++; Perf.FrameHooks++; }

        /// <summary>
        /// Returns false whenever the debug log is off, and only records the key when it is on; for
        /// example FirstTime("zone", "X") is true once, and every later call with the same pair is
        /// false.
        /// </summary>
        public static bool FirstTime(string a, string b = null, string c = null)
            => Settings.DebugLog.Value && Logged.Add((a, b, c));

        public static void LogOnce(string key, string text)
        { if (FirstTime(key)) Plugin.L.LogInfo(text); }

        /// <summary>
        /// The first index is the category from Names.Src and the second the damage type from
        /// Names.Dmg; this class treats category 1 as damage over time and 4 and up as
        /// environmental.
        /// </summary>
        static double[,] Cat = new double[10, 6];     // [source, type]
        /// <summary>
        /// Row sums of Cat; Refresh subtracts weapon and context totals from categories 0, 2 and 3
        /// to get the Other Sources remainder.
        /// </summary>
        static readonly double[] CatSum = new double[10];
        /// <summary>
        /// One damage-over-time source per damage type, created by Bump the first time that type
        /// ticks.
        /// </summary>
        static readonly SourceRec[] Dot = new SourceRec[6];

        /// <summary>
        /// Saved contexts for the first eight nesting levels; deeper levels still count in
        /// ctxDepth, but leaving them restores a null context.
        /// </summary>
        static readonly SourceRec[] CtxStack = new SourceRec[8];
        /// <summary>
        /// Contexts keyed by name, created unlisted and reused for the whole run, so one artifact
        /// name maps to one source.
        /// </summary>
        static readonly Dictionary<string, SourceRec> CtxByName = new();
        /// <summary>
        /// Keyed by the native object pointer; filled by OwnZone and read by EnterZone.
        /// </summary>
        static readonly Dictionary<nint, SourceRec> ZoneOwner = new();       // GroundZone -> owner
        static readonly Dictionary<nint, SourceRec> ProjOwner = new();       // Projectile -> owner
        /// <summary>
        /// Keyed by the weapon's title, so several handlers with the same title share one source.
        /// </summary>
        static readonly Dictionary<string, SourceRec> Weapons = new();
        /// <summary>
        /// Cache from handler pointer to its source, so Weapon resolves each handler only once.
        /// </summary>
        static readonly Dictionary<nint, SourceRec> ByPtr = new();
        /// <summary>
        /// Handlers Weapon refused (enemy-owned or unnamed), so they are not examined again;
        /// WeaponGone removes them.
        /// </summary>
        static readonly HashSet<nint> Ignored = new();
        /// <summary>
        /// First-time log flags indexed by status type * 2, plus 1 for the ApplyOtherStatusEffects
        /// path.
        /// </summary>
        static readonly bool[] StatusSeen = new bool[14];
        /// <summary>
        /// The "Other Sources" record, created by Refresh once there is something to show, and null
        /// again after Start.
        /// </summary>
        static SourceRec untracked;
        /// <summary>
        /// Stage index last seen by Snapshot; -1 makes the first snapshot of a run emit a stage
        /// event.
        /// </summary>
        static int depth = -1;
        /// <summary>
        /// Nesting count of Enter calls, which can exceed the length of CtxStack.
        /// </summary>
        static int ctxDepth;
        static int meleeCalls;
        /// <summary>
        /// Damage that Damage credited to Ctx or EnvCtx; Refresh subtracts it so those amounts are
        /// not counted again under Other Sources.
        /// </summary>
        static double ctxSum;
        /// <summary>
        /// Counts of zone and projectile entries that found an owner, reported only by Calibrate.
        /// </summary>
        static int zoneCredit, projCredit;
        static int slowLogged;
        static int rollsLogged;
        static bool walletBroken;

        /// <summary>
        /// Name of the environmental code running now, set by EnterEnv and LeaveEnv; it takes
        /// priority over every other cause in HitStart and OtherSource.
        /// </summary>
        public static string EnvCtx;
        /// <summary>
        /// Like EnvCtx but checked after it, so a block name applies only when no environmental
        /// name is set.
        /// </summary>
        public static string BlockCtx;
        /// <summary>
        /// Nesting depth of explosions and the weapon whose explosion is running; hooks save the
        /// value EnterExplosion returns and hand it back to LeaveExplosion.
        /// </summary>
        public struct Blast { public int Depth; public SourceRec Weapon; }
        static Blast blast;

        const float BlastWindow = 0.75f;          // an exploder going off and the player hit it dealt
        /// <summary>
        /// Times of exploders that went off and have not yet been paired with a hit on the player;
        /// entries older than BlastWindow count as baited.
        /// </summary>
        static readonly List<float> OffAt = new();
        /// <summary>
        /// Times of blast hits on the player not yet paired with an exploder going off.
        /// </summary>
        static readonly List<float> BlastAt = new();
        static float lastOffAt = -99f;            // for the debug log's first-time reports: the most recent use either way
        static int nearOffLogged;
        static readonly HashSet<string> HitKinds = new();  // the debug log's first-time player hit reports, by kind
        static int playerHits;                    // how deep inside a hit on the player we are
        static bool dodgedInHit;                  // a dodge has been seen inside the current hit
        /// <summary>
        /// Smoothed ratio of health lost to incoming damage, used to value a dodged hit.
        /// </summary>
        static float armorKept = 1f;              // what our own records say the game keeps of a raw hit
        static bool haveArmor;
        /// <summary>
        /// Player health fraction last read, stored in samples and used for the lowest-health stat.
        /// </summary>
        static float hpFrac = 1f;

        /// <summary>
        /// Weapon and enemy of the last WeaponRoll; the next HitStart consumes them, and pairs them
        /// only if it hits that same enemy.
        /// </summary>
        static SourceRec rollSrc;
        static nint rollTarget;
        /// <summary>
        /// Hits whose damage type was recorded against a weapon; shown in TypeReport.
        /// </summary>
        static long typedHits;
        /// <summary>
        /// How often Settle paired a status by weapon type and by exact stack count.
        /// </summary>
        static long pairedByType, pairedExact;
        /// <summary>
        /// The boss fight now open, or the last one; it is closed when its End is set.
        /// </summary>
        static BossFight bossFight;
        /// <summary>
        /// Whether a hit has landed on a live boss since the fight was opened; the first such hit
        /// moves the fight's start time.
        /// </summary>
        static bool bossHit;

        // A weapon carried in from a save keeps its lifetime totals, which are
        // taken as a baseline the first time it shows up in a run.
        static readonly Dictionary<nint, CarriedIn> Carried = new();

        /// <summary>
        /// A handler's lifetime totals at the moment it was first seen in this run, subtracted from
        /// every later reading.
        /// </summary>
        struct CarriedIn { public double Total, Stacks; public float Time; }

        /// <summary>
        /// -1 stands for no state seen yet, so the first OnState always logs and applies.
        /// </summary>
        public static GameController.EGameState State = (GameController.EGameState)(-1);

        /// <summary>
        /// Any core state starts a run if none is recording, and the main menu or leaving the core
        /// finishes it; every other state leaves the run as it is.
        /// </summary>
        public static void OnState(GameController.EGameState s)
        {
            if (s != State && Settings.DebugLog.Value) Plugin.L.LogInfo($"Game state {State} to {s}{(Run != null ? " at " + Fmt.Time(Clock) : "")}");
            State = s;
            switch (s)
            {
                case GameController.EGameState.StartingCore:
                case GameController.EGameState.ExecutingCore:
                case GameController.EGameState.PausedCore:
                    if (Run == null) Start();
                    break;
                case GameController.EGameState.MainMenu:
                case GameController.EGameState.ExitingCore:
                    if (Run != null) Finish();
                    break;
            }
        }

        /// <summary>
        /// For hooks that can fire before the state change that would start the run.
        /// </summary>
        public static void EnsureRun() { if (Run == null) Start(); }

        /// <summary>
        /// Polling path for state changes; a failed read drops Gc, so polling stops until Gc is set
        /// again.
        /// </summary>
        public static void PollState()
        {
            var g = Gc;
            if (g == null) return;
            GameController.EGameState s;
            try { s = g.State; }
            catch (Exception) { Gc = null; return; }
            if (s != State) OnState(s);
        }

        /// <summary>
        /// Both values are -1 when no reading was possible; after the first failure it stops trying
        /// for the rest of the session.
        /// </summary>
        static void ReadWallet(out int gold, out int nitra)
        {
            gold = nitra = -1;                    // no sample -1 (an overlay), a run report blank
            if (walletBroken || Gc == null) return;
            try { if (Gc.wallet is { } w) { gold = w.Gold; nitra = w.Nitra; } }
            catch (Exception e)
            {
                walletBroken = true;
                Plugin.L.LogInfo($"Could not read Gold and Nitra from the wallet, the Run Review will not have them: {e.GetType().Name}");
            }
        }

        /// <summary>
        /// Opens a new run and clears every per-run field; the Id is local time to the second, so
        /// two runs started within one second share it.
        /// </summary>
        static void Start()
        {
            Run = new Run { Id = DateTime.Now.ToString("yyyyMMdd-HHmmss"), Start = DateTime.UtcNow };
            Run.Stats = new RunStats();
            // Cat is a two-dimensional array, and Array.Clear over its full Length zeroes every
            // cell.
            Array.Clear(Cat, 0, Cat.Length);
            Array.Clear(CatSum, 0, CatSum.Length);
            Array.Clear(Dot, 0, Dot.Length);
            Array.Clear(HazLedger, 0, 6);
            Array.Clear(EnvOnly, 0, 6);
            EnvByName.Clear();
            EnvPending.Clear();
            AttackerName.Clear();
            hitDepth = 0;
            hitsWeaponQuiet = hitsSource = typedHits = selfExploded = strayKills = envKills = hitsEnv = hitsNoAttackerPlayer = hitsPlayer = 0;
            dmgWeaponQuiet = dmgSource = strayHp = 0;
            blast = default;
            lastOffAt = -99f;
            nearOffLogged = 0;
            rollSrc = null;
            EnvCtx = null;
            BlockCtx = null;
            Array.Clear(Loose, 0, Loose.Length);
            Array.Clear(LooseRaw, 0, LooseRaw.Length);
            Array.Clear(LooseSeen, 0, LooseSeen.Length);
            LooseFrozen = 0;
            Pending.Clear();
            Touched.Clear();
            pendFrame = -1;
            pairedByType = pairedExact = 0;
            CurThreat = 0;
            SpreadDepth = 0;
            bossLive.Clear();
            bossFight = null;
            bossHit = false;
            untracked = null;
            CtxByName.Clear();
            ZoneOwner.Clear();
            ProjOwner.Clear();
            Ctx = null;
            ctxDepth = 0;
            meleeCalls = 0;
            ctxSum = 0;
            Weapons.Clear();
            ByPtr.Clear();
            Carried.Clear();
            Ignored.Clear();
            meleeSrc = null;
            // Lets the hooks reset their own per-run state at the same moment.
            Hooks.NewRun();
            Perf.Note("run start");
            Clock = 0;
            hpFrac = 1;
            OffAt.Clear();
            BlastAt.Clear();
            playerHits = 0;
            dodgedInHit = haveArmor = false;
            armorKept = 1;
            nextSample = 0;
            // The first calibration log comes at 30 s of run time, then every 30 s.
            nextCalib = 30;
            depth = -1;
            rollsLogged = 0;
        }

        /// <summary>
        /// Closes the run; pending per-frame queues must settle before totals are read, and a run
        /// that is not kept is still remembered in ended, so a late result can reach it.
        /// </summary>
        static void Finish()
        {
            var r = ended = Run;
            Settle();                             // nothing must be owed to a frame the run never reaches
            SettleEnv();
            // Exploders still waiting for a matching hit on the player are counted as baited.
            Expire(all: true);
            // Called while Run is still this run, so loose statuses are still placed and weapon
            // damage types are checked one last time.
            Refresh(r);
            // From here on Refresh and Snapshot see r as a finished run, and events have to name r
            // explicitly.
            Run = null;
            MergeSplits(r);
            r.Duration = Clock;
            if (Settings.DebugLog.Value)
            {
                StatusReport(r);
                EnvReport(r);
                TypeReport(r);
                LogHooks("Run end hook counts");
                Plugin.L.LogInfo(Hooks.SharedReport());
                Plugin.L.LogInfo(Perf.Report());
                var g = Guard.Report();
                if (g.Length > 0) Plugin.L.LogInfo(g);
            }
            // Runs with no damage or shorter than 5 s are neither sampled, shown as Last nor
            // saved.
            if (r.Total <= 0 || Clock < 5) return;        // not worth keeping
            // Adds a final sample at the end time.
            Snapshot(r);
            Last = r;
            if (Settings.SaveRuns.Value) History.Save(r);
            Plugin.L.LogInfo($"Run finished: {Fmt.Num(r.Total)} damage in {Fmt.Time(Clock)}");
        }

        static float nextSample, nextCalib;

        /// <summary>
        /// Runs once per frame; nothing advances while the game is not in the executing core state
        /// or when dt is not positive.
        /// </summary>
        public static void Tick(float dt)
        {
            var r = Run;
            if (r == null || State != GameController.EGameState.ExecutingCore || dt <= 0) return;
            NextFrame();                          // settles what the previous frame produced, before any DPS is read
            PollThreat();
            Clock += dt;
            // Expire is skipped when both exploder queues are empty.
            if (OffAt.Count > 0 || BlastAt.Count > 0) Expire();
            // With SampleSeconds at 0 a sample is taken every tick.
            if (Clock >= nextSample) { nextSample = Clock + Settings.SampleSeconds.Value; Snapshot(r); }
            if (Settings.DebugLog.Value && Clock >= nextCalib) { nextCalib = Clock + 30; Calibrate(r); }
        }

        /// <summary>
        /// Handles one damage event from the game; weapon damage is not credited to weapons here,
        /// since weapons get their totals from their handlers in Refresh, but it still enters the
        /// run total and the category ledger.
        /// </summary>
        public static void Damage(PlayerDamageDoneArgs a)
        {
            var r = Run;
            if (r == null) return;
            var d = (double)a.Damage;
            int s = Names.Src(a.DamageSource), t = Names.Dmg(a.DamageType);

            r.Total += d;
            Cat[s, t] += d;
            CatSum[s] += d;

            if (d > r.Stats.BigHit) { r.Stats.BigHit = d; r.Stats.BigHitBy = HitName(s, t, a.DamageSource); r.Stats.BigHitAt = Clock; }
            // Inside a measured enemy hit, the frame is marked as player dealt so HitEnd does not
            // count the health drop again; outside any hit, a queued environmental entry for the
            // same enemy is withdrawn instead.
            if (hitDepth > 0 && hitDepth <= HitStack.Length) HitStack[hitDepth - 1].Player = true;
            else if (EnvPending.Count > 0) CancelEnv(a);

            // Damage over time goes only to its per-type DoT source.
            if (s == 1) { Bump(ref Dot[t], Names.Damage[t] + " DoT", Kind.Dot, t, Names.DamageColor[t], d); return; }
            // Environmental damage goes to its hazard group and the hazard ledger, never to a
            // context.
            if (s >= 4)                           // environmental, hazards and explosions
            {
                EnvAdd(HazardName(a.DamageSource) ?? "Environment", d, t);
                HazLedger[t] += d;
                return;
            }
            // Damage with neither a context nor an environment name stays only in the ledger, and
            // Refresh shows it under Other Sources.
            if (Ctx != null)
            {
                Use(Ctx);
                Ctx.Total += d;
                Ctx.Dmg[t] += d;
                ctxSum += d;
            }
            else if (EnvCtx != null)
            { EnvAdd(EnvCtx, d, t); ctxSum += d; }
        }

        // === Explosion bookkeeping ===

        public static Blast EnterExplosion(WeaponHandler h)
        {
            // Nested explosions keep the outer weapon when the inner one has none; for example a
            // weaponless explosion inside a weapon's explosion yields depth 2 and the outer
            // weapon.
            var p = blast;
            SourceRec w = null;
            // A failing weapon lookup leaves w null, so the outer weapon is used.
            try { if (h != null) w = Weapon(h); } catch (Exception) { }
            blast = new Blast { Depth = p.Depth + 1, Weapon = w ?? p.Weapon };
            return p;
        }
        public static void LeaveExplosion(Blast prev) => blast = prev;
        public static Blast CurrentBlast() => blast;

        public static string EnterEnv(string name) { var p = EnvCtx; EnvCtx = name; return p; }
        public static void LeaveEnv(string prev) => EnvCtx = prev;
        public static string EnterBlock(string name) { var p = BlockCtx; BlockCtx = name; return p; }
        public static void LeaveBlock(string prev) => BlockCtx = prev;

        /// <summary>
        /// Folds a hazard name into a display group: "Mutator" becomes "Mutators", "Explosion"
        /// becomes "Environment", any other name ending in " Pod" becomes "Supply Pod", and names
        /// not listed become "Biome Hazards".
        /// </summary>
        public static string EnvGroup(string part) => part switch
        {
            "Supply Pod" or "Drop Pod" or "Exploders" or "Enemies" or "Environment" => part,
            "Mutator" => "Mutators",
            "Explosion" => "Environment",
            _ when part.EndsWith(" Pod") => "Supply Pod",
            _ when part.StartsWith("B0b-33") => "B0b-33",
            _ => "Biome Hazards"
        };

        /// <summary>
        /// One hazard source per group, created on first use and listed in the run at once.
        /// </summary>
        public static SourceRec EnvSource(string part)
        {
            var group = EnvGroup(part);
            if (!EnvByName.TryGetValue(group, out var s))
            {
                s = Add(group, Kind.Hazard, new Color(0.7f, 0.7f, 0.7f));
                s.Parts = new Dictionary<string, double>();    // which hazards and supply pods the group is built from
                EnvByName[group] = s;
                if (Settings.DebugLog.Value) Plugin.L.LogInfo($"Environment source: {group} (first part seen: {part})");
            }
            return s;
        }

        /// <summary>
        /// A type below 0, used for outright kills, adds to the total and the part but to no damage
        /// type.
        /// </summary>
        static SourceRec EnvAdd(string part, double d, int type)
        {
            var s = EnvSource(part);
            s.Total += d;
            if (type >= 0) s.Dmg[type] += d;
            s.Parts.TryGetValue(part, out var v);
            s.Parts[part] = v + d;
            return s;
        }

        // === Per hit attribution ===

        enum Goes { Env, Source, TotalOnly }

        /// <summary>
        /// One entry per nesting level of enemy hits: Player marks hits the player side dealt, Env
        /// marks hits whose health change is measured, and To and Credit say where the measured
        /// damage goes.
        /// </summary>
        struct HitFrame
        {
            public nint Enemy;
            public long HpBefore;
            public string Name;
            public int Type;
            public bool Player, Env;
            public Goes To;
            public SourceRec Credit;
            public Enemy Who;
            public EDamageSource Src;
            public EDamageType DmgType;
        }

        /// <summary>
        /// Damage measured from an enemy's health change, held until the frame settles so a player
        /// damage event can still withdraw it.
        /// </summary>
        struct EnvHit
        {
            public nint Enemy;
            public long Damage;
            public string Name;
            public int Type;
            public bool Kill;
            public Goes To;
            public SourceRec Credit;
        }

        /// <summary>
        /// It keeps counting beyond the length of HitStack so that HitEnd stays balanced; frames
        /// past that length are simply not recorded.
        /// </summary>
        static int hitDepth;   // 0 outside any attributed damage, else 1 + nesting inside enemy hits
        static long hitsPlayer, hitsNoAttackerPlayer, hitsEnv, envKills, strayKills;
        static long selfExploded;       // exploders that went off
        static long hitsSource;         // unattributed hits folded into artifact or melee context at settle time
        static long hitsWeaponQuiet;    // weapon hits with no attacker: into the run total only
        static double strayHp, dmgSource, dmgWeaponQuiet;

        static HitFrame[] HitStack = new HitFrame[16];
        static readonly List<EnvHit> EnvPending = new();       // environmental damage this frame, not yet credited
        /// <summary>
        /// Caches Attacker's answer per entity pointer, null answers included; the whole cache is
        /// dropped once it holds more than 4000 entries.
        /// </summary>
        static readonly Dictionary<nint, string> AttackerName = new();
        static readonly Dictionary<string, SourceRec> EnvByName = new(); // one composite source per group, with its hazard parts
        /// <summary>
        /// Environmental damage by type taken from damage events; Calibrate subtracts it from
        /// source totals so the type check compares like with like.
        /// </summary>
        static readonly double[] HazLedger = new double[6];
        /// <summary>
        /// Settled environmental damage by type, subtracted in Calibrate for the same reason.
        /// </summary>
        static readonly double[] EnvOnly = new double[6];
        /// <summary>
        /// Source and type pairs already traced, capped at 12.
        /// </summary>
        static readonly HashSet<string> EnvTraced = new();
        static readonly Dictionary<EDamageSource, string> SourceNames = new();
        /// <summary>
        /// Pointers of bosses spawned in the open fight; the fight ends when the set empties
        /// through kills.
        /// </summary>
        static readonly HashSet<nint> bossLive = new();        // bosses alive in the current boss fight

        /// <summary>
        /// Opens a hit frame for a hit on an enemy and decides where its damage goes: the player
        /// side first, then environment, block, attacker or hazard names, then a rolled weapon or
        /// exploding weapon, then the current context, then a bare explosion.
        /// </summary>
        public static void HitStart(Enemy e, long dmg, EDamageType type, EDamageSource src, Entity by)
        {
            // The roll is consumed even when this hit ends up unused, so it can pair only with the
            // very next hit.
            var rt = rollSrc; var rp = rollTarget; rollSrc = null;
            // Depth is raised before any early return so that every HitEnd finds something to pop.
            int d = hitDepth++;
            if (d >= HitStack.Length) return;
            HitStack[d] = default;
            if (Run == null || e == null) return;
            // The first hit on a live boss moves the fight's start to now.
            if (!bossHit && bossFight != null && bossLive.Contains(e.Pointer)) BossHit();
            string attacker = Attacker(by);
            if (attacker != null && attacker.Length == 0)
            {
                // A player-side hit is not measured; its credit is the rolled weapon when this is
                // the enemy it rolled on, otherwise the weapon of the running explosion.
                HitStack[d] = new HitFrame { Player = true, Who = e, Src = src, DmgType = type, Credit = (rt != null && e.Pointer == rp) ? rt : blast.Weapon };
                hitsPlayer++;
                // Records the damage the game passes in under its damage type, for Refresh to
                // split the weapon's total by type.
                if (rt != null && dmg > 0 && e.Pointer == rp) { rt.HitType[Names.Dmg(type)] += dmg; rt.HitTypeSum += dmg; typedHits++; }
                return;
            }
            long before;
            // If health can't be read the frame stays default, with Env false, so HitEnd measures
            // nothing.
            try { before = e.CurrentHP; } catch (Exception) { return; }
            string envName = EnvCtx ?? BlockCtx ?? attacker ?? HazardName(src);
            Goes to = Goes.Env;
            SourceRec credit = null;
            if (envName == null)
            {
                // A weapon whose handler already tracks this damage in its own total gets
                // TotalOnly, so the run total grows but the weapon is not credited twice.
                if (rt != null && e.Pointer == rp || blast.Weapon != null) { to = Goes.TotalOnly; credit = (rt != null && e.Pointer == rp) ? rt : blast.Weapon; }
                else if (Ctx != null) { to = Goes.Source; credit = Ctx; }
                else if (blast.Depth > 0) envName = "Explosion";
            }
            HitStack[d] = new HitFrame { Enemy = e.Pointer, HpBefore = before, Who = e, Src = src, DmgType = type, Name = envName ?? credit?.Name ?? "Environment", Type = Names.Dmg(type), Env = true, To = to, Credit = credit };
            // Logs hits for which nothing at all was found.
            if (envName == null && credit == null) EnvTrace(src, type, by);
        }

        /// <summary>
        /// Pops the frame HitStart pushed and queues the measured health loss; hits the player side
        /// dealt and unmeasured hits add nothing here.
        /// </summary>
        public static void HitEnd(Enemy e)
        {
            if (hitDepth == 0) return;
            int d = --hitDepth;
            if (d >= HitStack.Length) return;
            var f = HitStack[d];
            HitStack[d].Who = null;             // do not pin a possibly pooled object past its hit
            // Counts measured hits that a player damage event claimed during the hit.
            if (f.Env && f.Player) hitsNoAttackerPlayer++;
            if (!f.Env || f.Player || e == null) return;
            long after;
            try { after = e.CurrentHP; } catch (Exception) { return; }
            // Health below zero is clamped, so overkill is not counted; for example 50 before and
            // -20 after gives 50.
            long done = f.HpBefore - Math.Max(0, after);
            if (done <= 0) return;
            // Settles any earlier frame first, so this entry belongs to the current frame's queue.
            NextFrame();
            EnvPending.Add(new EnvHit { Enemy = f.Enemy, Damage = done, Name = f.Name, Type = f.Type, To = f.To, Credit = f.Credit });
        }

        /// <summary>
        /// Besides kill stats, an enemy that dies with health still above zero died without a
        /// damaging hit, and the remaining health is given to whatever caused it.
        /// </summary>
        public static void Killed(Enemy e, long overkill)
        {
            if (Run == null || e == null) return;
            CountKill(e);
            if (bossLive.Count > 0) BossDied(e);
            if (overkill > 0) Run.Stats.Overkill += overkill;
            long rest;
            try { rest = e.CurrentHP; } catch (Exception) { return; }
            if (rest <= 0) return;
            // An exploder killed by its own blast counts as having gone off and gives no damage to
            // anyone.
            if (EnvCtx == null || EnvCtx == "Exploders") { if (IsExploder(e)) { selfExploded++; WentOff(); return; } }  // its blast killed it
            // With no environment context the cause is unknown, so the remaining health is only
            // counted in the stray totals.
            if (EnvCtx == null) { strayKills++; strayHp += rest; if (Settings.DebugLog.Value && strayKills <= 8) Plugin.L.LogInfo($"Enemy killed outright with no known cause at {Fmt.Time(Clock)}: {EnemyName(e)} with {Fmt.Num(rest)} health left, {Where()}"); return; }
            NextFrame();
            // Kill entries have no damage type and CancelEnv never withdraws them.
            EnvPending.Add(new EnvHit { Enemy = e.Pointer, Damage = rest, Name = EnvCtx, Type = -1, Kill = true });
        }

        /// <summary>
        /// Source for a status or freeze outside any weapon or instigator context: the running
        /// environment or block code, or the enemy hit now being measured.
        /// </summary>
        static SourceRec OtherSource()
        {
            if (EnvCtx != null) return EnvSource(EnvCtx);
            if (BlockCtx != null) return EnvSource(BlockCtx);
            if (hitDepth <= 0 || hitDepth > HitStack.Length) return null;
            var f = HitStack[hitDepth - 1];
            if (!f.Env || f.Player) return null;
            if (f.To == Goes.Env) return EnvSource(f.Name);
            if (f.To == Goes.Source) return f.Credit;
            return null;
        }

        static bool IsExploder(Enemy e)
        {
            try { return e.BehaviourType.ToString() == "EXPLODER"; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Withdraws the newest queued non-kill entry for the enemy this player damage event names,
        /// and only that one.
        /// </summary>
        static void CancelEnv(PlayerDamageDoneArgs a)
        {
            nint e;
            try
            {
                var en = a.Enemy;
                if (en == null) return;
                e = en.Pointer;
            }
            catch (Exception) { return; }
            for (int i = EnvPending.Count - 1; i >= 0; i--)
                if (EnvPending[i].Enemy == e && !EnvPending[i].Kill) { EnvPending.RemoveAt(i); return; }
        }

        /// <summary>
        /// Credits the queued health losses: TotalOnly entries add to the run total only, Source
        /// entries go to their context, and the rest go to their hazard group and the environment
        /// totals.
        /// </summary>
        static void SettleEnv()
        {
            var r = Run;
            // Without a run the queue is dropped.
            if (r == null) { EnvPending.Clear(); return; }
            for (int i = 0; i < EnvPending.Count; i++)
            {
                var p = EnvPending[i];
                if (p.To == Goes.TotalOnly)
                { r.Total += p.Damage; hitsWeaponQuiet++; dmgWeaponQuiet += p.Damage; continue; }
                if (p.To == Goes.Source && p.Credit != null) { Use(p.Credit); p.Credit.Total += p.Damage; if (p.Type >= 0) p.Credit.Dmg[p.Type] += p.Damage; r.Total += p.Damage; hitsSource++; dmgSource += p.Damage; continue; }
                EnvAdd(p.Name, p.Damage, p.Type);
                if (p.Type >= 0) EnvOnly[p.Type] += p.Damage;
                r.Total += p.Damage; r.EnvTotal += p.Damage; hitsEnv++;
                if (p.Kill) envKills++;
            }
            EnvPending.Clear();
        }

        // An empty string marks a player attributed instigator.
        static string Attacker(Entity by)
        {
            // The answer is "" for the player or Bosco, "Exploders" or "Enemies" for enemies, and
            // null for anything else or when the cast fails.
            if (by == null) return null;
            var key = by.Pointer;
            if (AttackerName.TryGetValue(key, out var hit)) return hit;
            string name = null;
            Enemy a = null;
            try
            {
                if (by.TryCast<Player>() != null || by.TryCast<Bosco>() != null) name = "";
                else if ((a = by.TryCast<Enemy>()) != null) name = IsExploder(a) ? "Exploders" : "Enemies";
            }
            catch (Exception) { }
            // Dropping the whole cache bounds its size; entries are simply looked up again.
            if (AttackerName.Count > 4000) AttackerName.Clear();
            AttackerName[key] = name;
            if (!string.IsNullOrEmpty(name) && FirstTime("attacker", name))
                Plugin.L.LogInfo($"Enemies damaging enemies: {name} (first one seen: {EnemyName(a)})");
            return name;
        }

        /// <summary>
        /// Categories below 4 have no hazard name; the Names.Hazard table comes first, otherwise
        /// the enum name is tidied, for example "AB_TOXIC_GAS" drops its "AB_" prefix and becomes
        /// "Toxic Gas"; the result is cached.
        /// </summary>
        static string HazardName(EDamageSource s)
        {
            int c = Names.Src(s);
            if (c < 4) return null;
            if (c < Names.Hazard.Length && Names.Hazard[c].Length > 0) return Names.Hazard[c];
            if (!SourceNames.TryGetValue(s, out var n))
            {
                var raw = s.ToString();
                if (raw.Length > 3 && raw[2] == '_') raw = raw.Substring(3);
                SourceNames[s] = n = Title(raw);
            }
            return n;
        }

        /// <summary>
        /// Turns underscores into spaces and capitalises each word, for example "FOO_BAR" becomes
        /// "Foo Bar"; two underscores in a row give two spaces.
        /// </summary>
        static string Title(string s)
        {
            var b = new System.Text.StringBuilder(s.Length);
            bool upper = true;
            foreach (var ch in s)
            {
                if (ch == '_') { b.Append(' '); upper = true; }
                else { b.Append(upper ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch)); upper = false; }
            }
            return b.ToString();
        }

        static string EnemyName(Enemy e)
        {
            if (e == null) return "an enemy";
            try { return e.ID.ToString(); } catch (Exception) { return "an enemy"; }
        }

        // What was going on around a hit with no known source, for the debug log.
        static string Where()
        {
            // Describes the innermost recorded hit and every context that is set, for the debug
            // log.
            var s = new System.Text.StringBuilder();
            if (hitDepth > 0 && hitDepth <= HitStack.Length && HitStack[hitDepth - 1].Who != null)
            {
                var f = HitStack[hitDepth - 1];
                s.Append($"inside a hit on {EnemyName(f.Who)} (source {f.Src}, {Names.Damage[Names.Dmg(f.DmgType)]}{(f.Player ? ", dealt by the player" : f.Env ? ", counted as " + f.Name : "")})");
            }
            else s.Append("outside any hit");
            if (EnvCtx != null) s.Append($", inside {EnvCtx} code");
            if (Ctx != null) s.Append($", inside {Ctx.Name}");
            if (StatusCtx != null) s.Append(", inside a weapon's status call");
            return s.ToString();
        }

        static void EnvTrace(EDamageSource src, EDamageType type, Entity by)
        {
            // Only the first 12 distinct source and type pairs are traced, each once.
            if (!Settings.DebugLog.Value || EnvTraced.Count >= 12 || !EnvTraced.Add($"{src}/{type}")) return;
            string who = "no attacker";
            if (by != null) { try { who = "attacker " + by.GetIl2CppType().Name; } catch (Exception) { who = "an attacker"; } }
            Plugin.L.LogInfo($"Environment damage with no known cause at {Fmt.Time(Clock)}: {Where()}, {who}");
        }

        /// <summary>
        /// A group's parts are listed only when it has more than one, or when its only part has a
        /// name different from the group.
        /// </summary>
        static void EnvReport(Run r)
        {
            var s = new System.Text.StringBuilder($"Environment report: hits by the player side={hitsPlayer} player hits with no attacker={hitsNoAttackerPlayer} environment hits={hitsEnv} outright kills={envKills} total={Fmt.Num(r.EnvTotal)}");
            foreach (var kv in EnvByName)
            {
                s.Append($" | {kv.Key} {Fmt.Num(kv.Value.Total)}");
                var parts = kv.Value.Parts;
                if (parts.Count > 1 || parts.Count == 1 && !parts.ContainsKey(kv.Key))
                {
                    s.Append(" (");
                    bool first = true;
                    foreach (var p in parts)
                    {
                        if (!first) s.Append(", ");
                        first = false;
                        s.Append($"{p.Key} {Fmt.Num(p.Value)}");
                    }
                    s.Append(')');
                }
            }
            if (selfExploded > 0) s.Append($" | exploders that went off: {selfExploded}");
            if (hitsSource > 0) s.Append($" | hits with no attacker inside melee or artifact code, credited to it: {hitsSource} ({Fmt.Num(dmgSource)})");
            if (hitsWeaponQuiet > 0) s.Append($" | weapon hits with no attacker (in the weapon's own total, added to the run total only): {hitsWeaponQuiet} ({Fmt.Num(dmgWeaponQuiet)})");
            if (strayKills > 0) s.Append($" | enemies killed outright with no known cause: {strayKills} ({Fmt.Num(strayHp)} health)");
            Plugin.L.LogInfo(s.ToString());
        }

        /// <summary>
        /// Shows what share of each weapon's total was seen in typed hits, capped at 100%, and how
        /// that share splits by damage type.
        /// </summary>
        static void TypeReport(Run r)
        {
            var s = new System.Text.StringBuilder($"Damage types by weapon (hits paired with the weapon's damage call: {typedHits}):");
            foreach (var c in r.Sources)
            {
                if (c.Kind != Kind.Weapon || c.Total <= 0) continue;
                s.Append($" | {c.Name} seen {Fmt.Share(Math.Min(1, c.HitTypeSum / c.Total))} of {Fmt.Num(c.Total)}");
                if (c.HitTypeSum <= 0) continue;
                for (int t = 0; t < 6; t++)
                    if (c.HitType[t] > 0) s.Append($", {Names.Damage[t]} {Fmt.Share(c.HitType[t] / c.HitTypeSum)}");
            }
            Plugin.L.LogInfo(s.ToString());
        }

        /// <summary>
        /// Label for the biggest hit, following the same order of causes as Damage and HitStart; ""
        /// when no cause is known.
        /// </summary>
        static string HitName(int src, int type, EDamageSource raw)
        {
            if (src == 1) return Names.Damage[type] + " DoT";
            if (src >= 4) return HazardName(raw) ?? "Environment";
            if (hitDepth > 0 && hitDepth <= HitStack.Length && HitStack[hitDepth - 1].Player && HitStack[hitDepth - 1].Credit != null)
                return HitStack[hitDepth - 1].Credit.Name;
            return Ctx?.Name ?? EnvCtx ?? blast.Weapon?.Name ?? "";
        }

        /// <summary>
        /// A golden lootbug counts as a lootbug too.
        /// </summary>
        static void CountKill(Enemy e)
        {
            EKillScoreFamily f;
            try { f = e.KillScoreFamily; } catch (Exception) { return; }
            if (f == EKillScoreFamily.FoundLootbugs) { Run.Stats.Lootbugs++; return; }
            if (f == EKillScoreFamily.FoundGoldenLootbugs) { Run.Stats.Lootbugs++; Run.Stats.Golden++; }
        }

        // === Exploders going off ===

        static void WentOff()
        {
            // An exploder going off pairs with a blast hit already waiting within the window; only
            // when none waits does it wait for a hit itself.
            lastOffAt = Clock;
            Run.Stats.Exploded++;
            Expire();
            if (BlastAt.Count > 0) { BlastAt.RemoveAt(0); return; }
            OffAt.Add(Clock);
        }

        /// <summary>
        /// The mirror image of WentOff: a hit pairs with a waiting exploder, or waits for one.
        /// </summary>
        static void BlastHit()
        {
            Expire();
            if (OffAt.Count > 0) { OffAt.RemoveAt(0); return; }
            BlastAt.Add(Clock);
        }

        /// <summary>
        /// Drops entries older than BlastWindow, or all of them; for example an exploder that went
        /// off at 10.0 s is counted as baited at 10.8 s, since 0.8 is more than 0.75.
        /// </summary>
        static void Expire(bool all = false)
        {
            while (OffAt.Count > 0 && (all || Clock - OffAt[0] > BlastWindow)) { OffAt.RemoveAt(0); if (Run != null) Run.Stats.Baited++; }
            while (BlastAt.Count > 0 && (all || Clock - BlastAt[0] > BlastWindow)) BlastAt.RemoveAt(0);
        }

        /// <summary>
        /// A hit counts as a blast when it landed inside exploder code or its attacker is an
        /// exploder.
        /// </summary>
        static bool IsBlast(PlayerHit h)
        {
            if (h.Env == "Exploders") return true;
            if (h.By == null) return false;
            try { var e = h.By.TryCast<Enemy>(); return e != null && IsExploder(e); } catch (Exception) { return false; }
        }

        /// <summary>
        /// Logs the first hit of each kind, up to 40 kinds, and up to 20 hits that land within a
        /// second of an exploder going off.
        /// </summary>
        static void LogPlayerHit(PlayerHit h, long lost, bool blast)
        {
            string by = h.By == null ? "none" : ClassOf(h.By);
            var key = $"{h.Src}/{h.Type}/{by}/{h.Env ?? "-"}";
            float off = Clock - lastOffAt;
            bool near = off >= 0 && off <= 1f && nearOffLogged < 20;
            if (!near && (HitKinds.Count >= 40 || !HitKinds.Add(key))) return;
            if (near) nearOffLogged++;
            Plugin.L.LogInfo($"{(near ? "Player hit " + off.ToString("0.00") + " s after an exploder went off" : "Player hit, first of its kind")}: source {h.Src}, type {h.Type}, attacker {by}{(h.Env != null ? ", inside " + h.Env + " code" : "")}, health lost {lost}, counted as {(blast ? "an exploder blast" : HurtBy(h.By, h.Src, h.Type))} at {Fmt.Time(Clock)}");
        }

        /// <summary>
        /// Reads the native object's first pointer, its IL2CPP class, and asks the runtime for the
        /// class name; "unknown" on any failure.
        /// </summary>
        static string ClassOf(Il2CppObjectBase o)
        { try { return Marshal.PtrToStringAnsi(Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_name(Marshal.ReadIntPtr(o.Pointer))) ?? "unknown"; } catch (Exception) { return "unknown"; } }

        // === Player damage ===

        public struct PlayerHit { public bool Ok, Raw; public long Hp, Dmg; public EDamageSource Src; public EDamageType Type; public Entity By; public string Env; }
        /// <summary>
        /// Gold and Nitra read before an interest payment; Ok is false when nothing could be read.
        /// </summary>
        public struct Purse { public bool Ok; public int Gold, Nitra; }

        /// <summary>
        /// Snapshot the hook keeps and passes to PlayerHitEnd and then PlayerHitDone; Ok is false
        /// without a run or a readable health, and only an Ok hit raises playerHits.
        /// </summary>
        public static PlayerHit PlayerHitStart(Player p, long dmg, EDamageType type, EDamageSource src, Entity by, bool ignoreReduction)
        {
            var h = new PlayerHit();
            if (Run == null || p == null) return h;
            try { h.Hp = p.CurrentHP; } catch (Exception) { return h; }
            h.Ok = true;
            playerHits++;
            h.Dmg = dmg; h.Src = src; h.Type = type; h.By = by; h.Raw = ignoreReduction;
            h.Env = EnvCtx;
            return h;
        }

        /// <summary>
        /// Works out the health the hit really took and records it, along with dodges, blast
        /// pairing and the armor estimate; result is not used.
        /// </summary>
        public static void PlayerHitEnd(Player p, PlayerHit h, bool result)
        {
            var st = Run?.Stats;
            if (!h.Ok || st == null || h.Dmg <= 0) return;
            long now;
            try { now = p.CurrentHP; } catch (Exception) { return; }
            // Health below zero is clamped, so a killing hit counts only the health that was left.
            long dealt = h.Hp - Math.Max(0, now);
            // A dodge inside this hit is valued at the incoming damage, scaled by the armor
            // estimate unless the hit ignores reduction; for example 100 incoming with 0.7 kept
            // gives 70.
            if (dodgedInHit) { dodgedInHit = false; st.DodgedDmg += h.Raw ? h.Dmg : h.Dmg * armorKept; if (dealt <= 0) return; }
            if (dealt > 0)
            {
                ReadHp(p);
                if (hpFrac < st.LowHp) { st.LowHp = hpFrac; st.LowHpAt = Clock; }
                st.HitsTaken++;
                st.Taken += dealt;
                var by = HurtBy(h.By, h.Src, h.Type);
                var isBlast = IsBlast(h);
                // A hit with no attacker from the Explosion source is taken as a blast only when
                // an exploder is waiting within the window.
                bool close = !isBlast && h.By == null && h.Src == EDamageSource.Explosion;
                if (close)
                {
                    Expire();
                    if (OffAt.Count > 0) isBlast = true;
                }
                if (isBlast) by = "Exploders";
                if (Settings.DebugLog.Value) LogPlayerHit(h, dealt, isBlast);
                st.TakenBy.TryGetValue(by, out var t);
                st.TakenBy[by] = t + dealt;
                if (dealt > st.BigTaken) { st.BigTaken = dealt; st.BigTakenBy = by; st.BigTakenAt = Clock; }
                // Close hits queue as blast hits even when no exploder was waiting, so one going
                // off right after still pairs.
                if (isBlast || close) BlastHit();

                // What the player's armor took off this hit, from hits with a
                // pre armor figure and a live target only.
                if (!h.Raw && now > 0)
                {
                    // Fraction of the incoming damage that got through; for example 80 of 100
                    // gives 0.8, and 20 is added to Armor.
                    float keep = Mathf.Clamp01((float)dealt / h.Dmg);
                    // Moves a quarter of the way toward each new reading; from 0.6, a reading of
                    // 0.8 gives 0.65.
                    armorKept = haveArmor ? Mathf.Lerp(armorKept, keep, 0.25f) : keep;
                    haveArmor = true;
                    if (h.Dmg > dealt) st.Armor += h.Dmg - dealt;
                }
            }
        }

        /// <summary>
        /// A dodge inside a hit is valued by PlayerHitEnd; one outside any hit is valued at the
        /// average damage of landed hits so far, or nothing if there were none.
        /// </summary>
        public static void Dodged()
        {
            var st = Run?.Stats;
            if (st == null) return;
            st.Dodged++;
            if (playerHits > 0)
            {
                dodgedInHit = true;
                LogOnce("dodge-in", "Dodge seen inside a hit on the player");
                return;
            }
            LogOnce("dodge-out", "Dodge seen outside any hit on the player, its damage is the average landed hit");
            if (st.HitsTaken > 0) st.DodgedDmg += st.Taken / st.HitsTaken;
        }

        /// <summary>
        /// Must follow every PlayerHitStart; the dodge flag is cleared once the outermost hit ends.
        /// </summary>
        public static void PlayerHitDone(PlayerHit h)
        {
            if (h.Ok && playerHits > 0) playerHits--;
            if (playerHits == 0) dodgedInHit = false;
        }

        static string HurtBy(Entity by, EDamageSource src, EDamageType type)
        {
            if (by != null)
            {
                try
                {
                    var e = by.TryCast<Enemy>();
                    // An enemy is named by its kill family when Names knows one, otherwise by its
                    // ID.
                    if (e != null) return Names.Family(e.KillScoreFamily) ?? Title(e.ID.ToString());
                }
                catch (Exception) { }
            }
            var n = HazardName(src);
            if (n != null) return n;
            switch (src)
            {
                case EDamageSource.Projectile: return "Enemy Projectiles";
                case EDamageSource.Explosion: return "Explosions";
                case EDamageSource.GroundZone: return "Ground Zones";
                case EDamageSource.StatusEffect:
                    // Uses the same damage type to status pairing as StatusOf.
                    switch (Names.Dmg(type))
                    {
                        case 2: return Names.Status[3];
                        case 3: return Names.Status[5];
                        case 5: return Names.Status[4];
                        default: return "Status Effects";
                    }
                default: return "Other";
            }
        }

        static void ReadHp(Player p)
        {
            try { hpFrac = Mathf.Clamp01(p.CurrentHealthFraction); } catch (Exception) { }
        }

        /// <summary>
        /// -1 marks a failed read, which Healed treats as no reading.
        /// </summary>
        public static long HpOf(Player p) { try { return p.CurrentHP; } catch (Exception) { return -1; } }

        // Healing is the change in the target's health around the heal call.
        public static void Healed(Player p, long before, long amount, EHealType type)
        {
            // before comes from HpOf before the heal; a negative gain, or a failed read, counts
            // nothing.
            var s = Run?.Stats;
            if (s == null || before < 0) return;
            long done = HpOf(p) - before;
            ReadHp(p);
            if (done < 0) return;
            s.Healed += done;
            if (type == EHealType.REGEN) s.Regen += done;
            // For example a heal of 50 that raised health by 30 adds 20 of overheal.
            if (amount > done && type != EHealType.RAW_HEAL) s.Overheal += amount - done;   // clamped at the top, not spent
        }

        public static Purse PurseOf(Wallet w)
        {
            if (Run == null || w == null) return default;
            try { return new Purse { Ok = true, Gold = w.GetAmount(ECurrency.BASIC_GOLD), Nitra = w.GetAmount(ECurrency.NITRA) }; }
            catch (Exception) { return default; }
        }

        /// <summary>
        /// Only gains are counted, so a payment that lowers a currency adds nothing.
        /// </summary>
        public static void InterestPaid(Wallet w, Purse before)
        {
            var p = PurseOf(w);
            if (!p.Ok || !before.Ok) return;
            if (p.Gold > before.Gold) Run.Stats.Gold += p.Gold - before.Gold;
            if (p.Nitra > before.Nitra) Run.Stats.Nitra += p.Nitra - before.Nitra;
            if (Settings.DebugLog.Value) Plugin.L.LogInfo($"Interest at the drop pod: {p.Gold - before.Gold} gold, {p.Nitra - before.Nitra} nitra");
        }

        // === Instigator credit ===

        static SourceRec CtxSource(string name, Kind kind, int type)
        {
            // Context sources start unlisted and join the run only when Use first credits them.
            if (Run == null) return null;
            if (!CtxByName.TryGetValue(name, out var s))
            {
                // Without a damage type the color is a light purple.
                s = new SourceRec { Name = name, Kind = kind, Color = type >= 0 ? Names.DamageColor[type] : new Color(0.7f, 0.6f, 0.85f), Type = type, Unlisted = true };
                CtxByName[name] = s;
            }
            return s;
        }

        /// <summary>
        /// Lists an unlisted source the first time it is credited and sets First to now, so its DPS
        /// counts from then.
        /// </summary>
        static void Use(SourceRec s)
        {
            if (!s.Unlisted || Run == null) return;
            s.Unlisted = false;
            s.First = Clock;
            Run.Sources.Add(s);
            if (Settings.DebugLog.Value) Plugin.L.LogInfo($"Source credited: {s.Name} ({s.Kind})");
        }

        /// <summary>
        /// Enter always pushes, even a null context, so every Enter needs one Leave.
        /// </summary>
        public static void Enter(SourceRec s) { if (ctxDepth < CtxStack.Length) CtxStack[ctxDepth] = Ctx; ctxDepth++; Ctx = s; }
        /// <summary>
        /// A Leave with nothing entered does nothing.
        /// </summary>
        public static void Leave() { if (ctxDepth <= 0) return; ctxDepth--; Ctx = ctxDepth < CtxStack.Length ? CtxStack[ctxDepth] : null; }

        static SourceRec meleeSrc;

        /// <summary>
        /// All melee shares one "Default Melee" source with damage type 0, created on first use in
        /// each run.
        /// </summary>
        public static void EnterMelee() { meleeCalls++; Enter(meleeSrc ??= CtxSource("Default Melee", Kind.Direct, 0)); }
        public static void EnterArtifact(string name, int type) => Enter(CtxSource(name, Kind.Artifact, type));
        /// <summary>
        /// Only zones created inside an artifact context get an owner, and the zone tick hook is
        /// switched on the first time one does.
        /// </summary>
        public static void OwnZone(GroundZone z) { if (Ctx != null && Ctx.Kind == Kind.Artifact) { ZoneOwner[z.Pointer] = Ctx; Hooks.EnsureZoneTick(); if (FirstTime("zone", Ctx.Name)) Plugin.L.LogInfo($"Ground zone created inside artifact {Ctx.Name}; its ticks will be credited to it"); } }
        /// <summary>
        /// Returns whether a context was entered, so the caller must call Leave only when it was.
        /// </summary>
        public static bool EnterZone(GroundZone z) { if (ZoneOwner.Count == 0 || !ZoneOwner.TryGetValue(z.Pointer, out var s)) return false; zoneCredit++; Enter(s); return true; }
        public static void OwnProjectile(Projectile p) { if (Ctx != null && Ctx.Kind == Kind.Artifact) { ProjOwner[p.Pointer] = Ctx; if (FirstTime("proj", Ctx.Name)) Plugin.L.LogInfo($"Projectile fired inside artifact {Ctx.Name}; its hits will be credited to it"); } }
        /// <summary>
        /// Always enters, with the owner or else the current context, so a Leave must follow every
        /// call.
        /// </summary>
        public static void EnterProjectile(Projectile p) { SourceRec s = null; if (ProjOwner.Count > 0 && ProjOwner.TryGetValue(p.Pointer, out s)) projCredit++; Enter(s ?? Ctx); }

        static void Bump(ref SourceRec slot, string name, Kind kind, int type, Color color, double d)
        { slot ??= Add(name, kind, color, type); slot.Total += d; }

        /// <summary>
        /// Listed in the run at once; weapons also get their list of live handlers.
        /// </summary>
        static SourceRec Add(string name, Kind kind, Color color, int type = -1)
        {
            var s = new SourceRec { Name = name, Kind = kind, Color = color, Type = type, First = Clock };
            if (kind == Kind.Weapon) s.Live = new List<WeaponHandler>(2);
            Run.Sources.Add(s);
            return s;
        }

        // === Threat ===

        public static void Threat(int level) { if (Grower == null || growerBroken) SetThreat(level); }

        /// <summary>
        /// Reads the game's threat counter each tick; the first failure switches threat over to
        /// events for the rest of the session.
        /// </summary>
        static void PollThreat()
        {
            if (Grower == null || growerBroken) return;
            int t;
            try { t = Grower.CurrentTick; }
            catch (Exception e) { growerBroken = true; Plugin.L.LogWarning($"Could not read the game's threat counter, using its threat events instead: {e.Message}"); return; }
            if (t != CurThreat) SetThreat(t);
        }

        /// <summary>
        /// Ignores repeats, keeps the run's highest threat, and adds a timeline event.
        /// </summary>
        static void SetThreat(int level)
        {
            var r = Run;
            if (r == null || level == CurThreat) return;
            int from = CurThreat;
            CurThreat = level;
            if (level > r.MaxThreat) r.MaxThreat = level;
            Event("threat", "Threat " + level);
            if (Settings.DebugLog.Value) Plugin.L.LogInfo($"Threat {from} to {level} in depth {depth + 1} at {Fmt.Time(Clock)}");
        }

        // What the run is on: read once, the first time we get a chance.
        static void ReadRunInfo(Run r)
        {
            // Mission is set to "" when nothing could be read, so Snapshot does not try again.
            if (r.Mission != null) return;
            RunSettingsManager rs = null;
            try { if (Rsm != null) rs = Rsm.runSettingsManager; } catch (Exception) { }
            try { if (rs == null && Grower != null) rs = Grower.runSettingsManager; } catch (Exception) { }
            if (rs == null) rs = RunSettings;
            if (rs == null) { r.Mission = ""; LogOnce("norunsettings", "Run settings not found, mission type unknown"); return; }
            try { r.Mission = rs.MainMissionType.ToString(); } catch (Exception) { r.Mission = ""; }
            try { if (rs.IsEndless) r.Mission += " (endless)"; } catch (Exception) { }
            try
            {
                if (rs.BiomeData is { } bio)
                {
                    string b = null;
                    try { b = bio.DisplayName; } catch (Exception) { }
                    // Falls back from the display name to the internal name, then to the titled
                    // biome type.
                    if (string.IsNullOrEmpty(b)) { try { b = bio.RefName; } catch (Exception) { } }
                    if (string.IsNullOrEmpty(b)) { try { b = Title(bio.BiomeType.ToString()); } catch (Exception) { } }
                    r.Biome = b;
                }
            }
            catch (Exception) { }
            int hz = -1;
            try { hz = rs.HazardLevelIndex; } catch (Exception) { }
            // Only values from 0 to 49 are kept; anything else is stored as -1.
            r.Hazard = hz is >= 0 and < 50 ? hz : -1;
            if (Settings.DebugLog.Value) Plugin.L.LogInfo($"Run: mission {r.Mission}, biome {r.Biome ?? "?"}, hazard level index {hz}{(r.Hazard < 0 ? " (not kept)" : "")}, threat counter {(Grower != null ? "found" : "not found")}");
        }

        // === Run result ===

        public static void RunEnded(ECoreRunEndCondition c)
        {
            // A result that arrives after Finish goes to the run that just ended.
            var r = Run ?? ended;
            if (r == null) return;
            if (Settings.DebugLog.Value) Plugin.L.LogInfo($"Run ended: {c}");
            // An end condition of NONE does not replace a result already set above 0.
            if (r.Result > 0 && c == ECoreRunEndCondition.NONE) return;
            SetResult(r, Names.Result(c));
        }

        public static void RunOutro(ECoreRunEndCondition c)
        {
            if (Settings.DebugLog.Value) Plugin.L.LogInfo($"Run outro: {c}");
            var r = Run ?? ended;
            if (r != null && c != ECoreRunEndCondition.NONE) SetResult(r, Names.Result(c));
        }

        public static void EndScreenShown(ECoreRunEndCondition c, bool isWin)
        {
            if (Settings.DebugLog.Value) Plugin.L.LogInfo($"End screen: {c}, {(isWin ? "win" : "not a win")}");
            var r = Run ?? ended;
            if (r == null) return;
            // A win maps to the result for NONE, and a loss reported as NONE is taken as the
            // player dying.
            int res = isWin ? Names.Result(ECoreRunEndCondition.NONE) : c == ECoreRunEndCondition.NONE ? Names.Result(ECoreRunEndCondition.PLAYER_DEAD) : Names.Result(c);
            if (res != r.Result) Plugin.L.LogInfo($"The end screen says {Names.Result(res)}, the run end said {(r.Result >= 0 ? Names.Result(r.Result) : "nothing")}");
            SetResult(r, res);
        }

        /// <summary>
        /// Negative results and repeats are ignored.
        /// </summary>
        static void SetResult(Run r, int res)
        {
            if (res < 0 || res == r.Result) return;
            r.Result = res;
            // A result arriving after the run finished saves it again, if it was kept.
            if (r == Last && Settings.SaveRuns.Value) History.Save(r);
        }

        /// <summary>
        /// Two rules keep the timeline short: objective events within 1.5 s of the last one merge
        /// into it, and any event repeating the kind and text of one from the last 3 s is dropped.
        /// </summary>
        public static void Event(string kind, string text, Run r = null)
        {
            r ??= Run;
            if (r == null) return;
            if (kind == "objective" || kind == "secondary")
            {
                if (r.Events.Count > 0)
                {
                    var last = r.Events[r.Events.Count - 1];
                    // A secondary event replaces the merged entry's kind and text; a repeated
                    // objective is just dropped.
                    if ((last.Kind == "objective" || last.Kind == "secondary") && Clock - last.T < 1.5f)
                    {
                        if (kind == "secondary") { last.Kind = kind; last.Text = text; }
                        return;
                    }
                }
            }
            // Scans back only as far as events less than 3 s old.
            for (int i = r.Events.Count - 1; i >= 0 && Clock - r.Events[i].T < 3f; i--)
                if (r.Events[i].Kind == kind && r.Events[i].Text == text) return;
            r.Events.Add(new Ev { T = Clock, Kind = kind, Text = text });
        }

        // === Weapon handlers, crits and status ===

        public static SourceRec Weapon(WeaponHandler h)
        {
            // Resolves a handler to its weapon source, creating the source and a "New Weapon"
            // event for a title seen for the first time.
            if (Run == null) return null;
            if (ByPtr.TryGetValue(h.Pointer, out var s)) return s;
            if (Ignored.Count > 0 && Ignored.Contains(h.Pointer)) return null;
            try
            {
                // Handlers owned by enemies are never tracked, and are remembered so they are not
                // checked again.
                if (h.EnemyOwner != null) { Ignored.Add(h.Pointer); return null; }
                string name = Boscoing || (h.Data != null && h.Data.IsBoscoSkill) ? "Bosco" : h.Data?.Title ?? "Weapon";
                if (string.IsNullOrWhiteSpace(name)) { Ignored.Add(h.Pointer); return null; }
                if (!Weapons.TryGetValue(name, out s))
                {
                    int t = Names.Dmg(h.DamageType);
                    s = Add(name, Kind.Weapon, Names.DamageColor[t], t);
                    Weapons[name] = s;
                    Icons.Remember(name, h.Data?.Icon);
                    Event("weapon", "New Weapon: " + name);
                }
                // Each handler is added to Live once, since later calls return early from ByPtr.
                s.Live.Add(h);
                ByPtr[h.Pointer] = s;
                return s;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reads the handler's tracked totals and subtracts the baseline of a handler carried in
        /// from a save; for example a handler showing 500 s of active time at run time 100 s is
        /// taken as carried in, since 500 is more than 105.
        /// </summary>
        static void Measure(WeaponHandler h, out double total, out double dps, out double stacks, out float time)
        {
            total = h.TrackedTotalDamage; dps = h.TrackedDPS; stacks = h.TrackedStatusEffectStacks; time = h.TrackedTime;
            if (!Carried.TryGetValue(h.Pointer, out var from))
            {
                // a handler that has been active longer than the run came back from a save with its lifetime totals
                if (Run == null || time <= Clock + 5) return;
                // The baseline is the whole reading, so a carried-in handler starts this run at
                // zero.
                from = new CarriedIn { Total = total, Stacks = stacks, Time = time };
                Carried[h.Pointer] = from;
                if (!Run.Resumed) { Run.Resumed = true; Plugin.L.LogInfo($"Run continued from a save: a weapon came back with {time:0} s of active time at {Fmt.Time(Clock)}. What weapons carried in from before the save is left out of this run."); }
            }
            total -= from.Total;
            stacks -= from.Stacks;
            time -= from.Time;
            // DPS is recomputed over the time since the baseline, and is 0 under one second.
            dps = time > 1 ? total / time : 0;
        }

        /// <summary>
        /// Folds a departing handler's final reading into its source, so the total survives the
        /// handler.
        /// </summary>
        public static void WeaponGone(WeaponHandler h)
        {
            if (Ignored.Count > 0) Ignored.Remove(h.Pointer);
            if (!ByPtr.TryGetValue(h.Pointer, out var s)) return;
            try
            {
                Measure(h, out var total, out _, out var stacks, out var time);
                s.DeadTotal += total;
                s.DeadStacks += stacks;
                // Keeps the longest active time, not the sum.
                s.DeadTime = Math.Max(s.DeadTime, time);
            }
            catch (Exception) { }
            Carried.Remove(h.Pointer);
            s.Live.Remove(h);
            ByPtr.Remove(h.Pointer);
        }

        /// <summary>
        /// Counts the roll and crit on the weapon, and leaves the weapon and target for the next
        /// HitStart to pair with.
        /// </summary>
        public static void WeaponRoll(WeaponHandler h, bool crit, Enemy target)
        {
            var s = Weapon(h);
            // Cleared first, so a roll that resolves to no weapon does not leave an older pairing
            // behind.
            rollSrc = null;
            if (s == null) return;
            s.Hits++;
            if (crit) { s.Crits++; if (RollSuper) s.Supers++; }
            if (target == null) return;
            try { rollTarget = target.Pointer; rollSrc = s; } catch (Exception) { }
        }

        /// <summary>
        /// Run-wide crit statistics from each crit check; RollSuper is reset on every roll.
        /// </summary>
        public static void Roll(bool crit, float chance, double critDamage, double result)
        {
            var r = Run;
            if (r == null) return;
            r.Rolls++;
            r.ChanceSum += chance;
            RollSuper = false;
            if (!crit) return;
            r.Crits++;
            // A super crit needs a chance above 1 and a result more than 0.01% above the crit
            // damage; for example chance 1.3, crit damage 200 and a result of 260 is one.
            if (chance > 1 && result > critDamage * 1.0001) { RollSuper = true; r.Supers++; }
            if (Settings.DebugLog.Value && chance > 1 && rollsLogged < 6)
            {
                rollsLogged++;
                Plugin.L.LogInfo($"GetIsCrit sample chance={chance} in={critDamage} out={result} super={RollSuper}");
            }
        }

        /// <summary>
        /// A status with no source waiting for this frame's pairing, with its display count and raw
        /// stacks.
        /// </summary>
        struct Unplaced { public int Type; public double Disp, Raw; }

        static readonly List<Unplaced> Pending = new();
        /// <summary>
        /// Weapons with status activity this frame, each listed once through InFrame.
        /// </summary>
        static readonly List<SourceRec> Touched = new();

        /// <summary>
        /// Credits a status application to the weapon whose status call is running, then to the
        /// context, then to other sources; anything else waits in Pending for Settle.
        /// </summary>
        public static void StatusApplied(int type, int stacks)
        {
            var r = Run;
            if (r == null || type == 0) return;
            // Freezes are counted through FreezeStarted instead.
            if (type == 6) return;
            // Settles the previous frame first, so Pending only holds this frame's statuses.
            NextFrame();
            // Counts of a million or more are kept as display only, with no raw stacks to pair.
            double raw = stacks >= 1000000 ? 0 : stacks;
            // Cold counts as one per application, whatever its stack count.
            double disp = type == 1 ? 1 : stacks;
            if (type == 1 && slowLogged < 6 && Settings.DebugLog.Value) { slowLogged++; Plugin.L.LogInfo($"Status Cold raw={stacks}"); }
            // Spread statuses are counted on their own, not credited to a source.
            if (SpreadDepth > 0) { r.Spread[type] += disp; return; }
            r.StatusGlobal[type] += disp;
            var h = StatusCtx != null ? Weapon(StatusCtx) : null;
            if (h != null)
            {
                Place(h, type, disp, raw);
                int k = type * 2 + (StatusOther ? 1 : 0);
                if (!StatusSeen[k] && Settings.DebugLog.Value) { StatusSeen[k] = true; Plugin.L.LogInfo($"Status {Names.Status[type]} first applied through {(StatusOther ? "ApplyOtherStatusEffects" : "ApplyStatusEffects")} by {h.Name}"); }
                return;
            }
            if (Ctx != null)
            {
                // A context takes a status only when it has no damage type or its type applies
                // that status; otherwise the status falls through.
                if (Ctx.Type < 0 || Names.StatusType[type] == Ctx.Type) { Use(Ctx); Place(Ctx, type, disp, raw); return; }
            }
            var oth = OtherSource();
            if (oth != null) { Use(oth); Place(oth, type, disp, raw); return; }
            Loose[type] += disp;
            LooseRaw[type] += raw;
            // Also counted in Loose now, so Take has to move it back out when it is paired.
            Pending.Add(new Unplaced { Type = type, Disp = disp, Raw = raw });
            if (Ctx != null && FirstTime("mismatch", Ctx.Name, Names.Status[type])) Plugin.L.LogInfo($"Status {Names.Status[type]} arrived inside {Ctx.Name} ({(Ctx.Type >= 0 ? Names.Damage[Ctx.Type] : "any")}) and was not credited to it");
            Trace(type, stacks);
        }

        static void Place(SourceRec s, int type, double disp, double raw)
        {
            s.Status[type] += disp;
            s.StatusRaw[type] += raw;
            // Weapon placements are counted per frame for Settle to compare with the weapon's own
            // count.
            if (s.Kind == Kind.Weapon) { s.FramePlaced += raw; Touch(s); }
        }

        static void Touch(SourceRec s)
        {
            if (s.InFrame) return;
            s.InFrame = true;
            Touched.Add(s);
        }

        /// <summary>
        /// Records how many stacks the weapon's own count says it applied this frame.
        /// </summary>
        public static void WeaponTracked(WeaponHandler h, int stacks)
        {
            if (Run == null || stacks <= 0) return;
            var s = Weapon(h);
            if (s == null) return;
            NextFrame();
            s.FrameTracked += stacks;
            Touch(s);
        }

        /// <summary>
        /// Frame whose statuses and environmental hits are still queued; -1 before any.
        /// </summary>
        static int pendFrame = -1;

        /// <summary>
        /// Settles the queued frame the first time any call arrives in a new frame; Settle runs
        /// first, since it reads pendFrame as the frame being settled.
        /// </summary>
        static void NextFrame()
        {
            int f = Time.frameCount;
            if (f == pendFrame) return;
            Settle();
            SettleEnv();
            pendFrame = f;
        }

        // Pairs the stacks each weapon's own count says it applied last frame
        // with the statuses that arrived with no known source.
        static void Settle()
        {
            for (int i = 0; i < Touched.Count; i++)
            {
                var s = Touched[i];
                // Stacks the weapon counted but were not placed, plus a shortfall carried from the
                // frame just before; for example 10 tracked and 4 placed gives 6.
                double gap = (s.CarryFrame == pendFrame - 1 ? s.Carry : 0) + s.FrameTracked - s.FramePlaced;
                s.Carry = 0;
                // Placing more than the weapon counted is carried one frame forward, for when its
                // count arrives a frame late.
                if (gap < -0.5 && s.FramePlaced > 0) { s.Carry = gap; s.CarryFrame = pendFrame; }
                s.FrameTracked = s.FramePlaced = 0;
                s.InFrame = false;
                if (gap < 0.5) continue;
                // First pairs pending statuses of a type this weapon applies, taking up to the gap
                // from each, newest first.
                for (int j = Pending.Count - 1; j >= 0 && gap >= 0.5; j--)
                {
                    var u = Pending[j];
                    if (u.Raw <= 0 || !Applies(s, u.Type)) continue;
                    gap -= Take(s, ref u, gap);
                    Pending[j] = u;
                    pairedByType++;
                }
                // Then pairs any status whose raw count is within 0.5 of what is still missing.
                for (int j = Pending.Count - 1; j >= 0 && gap >= 0.5; j--)
                {
                    var u = Pending[j];
                    if (u.Raw <= 0 || Math.Abs(u.Raw - gap) > 0.5) continue;
                    gap -= Take(s, ref u, gap);
                    Pending[j] = u;
                    pairedExact++;
                }
                // What no status could fill is recorded for the status report.
                if (gap >= 0.5) s.Unmatched += gap;
            }
            // Statuses left unpaired stay in Loose for PlaceLooseStatus.
            Touched.Clear();
            Pending.Clear();
        }

        /// <summary>
        /// Moves up to want raw stacks from a pending status onto the source, with display counts
        /// in the same proportion; for example 10 raw and 4 display, wanting 6, moves 6 raw and 2.4
        /// display.
        /// </summary>
        static double Take(SourceRec s, ref Unplaced u, double want)
        {
            double raw = Math.Min(u.Raw, want);
            double disp = u.Disp * raw / u.Raw;
            Loose[u.Type] -= disp;
            LooseRaw[u.Type] -= raw;
            s.Status[u.Type] += disp;
            s.StatusRaw[u.Type] += raw;
            u.Raw -= raw;
            u.Disp -= disp;
            return raw;
        }

        /// <summary>
        /// A weapon applies a status if it already has some, or if its damage type applies it.
        /// </summary>
        static bool Applies(SourceRec s, int status)
            => s.StatusRaw[status] > 0 || s.Status[status] > 0 || StatusOf(s.Type) == status;

        /// <summary>
        /// Per-source shares for PlaceLooseStatus; only the first 64 sources take part.
        /// </summary>
        static readonly double[] Want = new double[64];
        static readonly int[] LooseSeen = new int[7];
        static readonly HashSet<string> Traces = new();

        /// <summary>
        /// Shares out statuses with no source among weapons whose game stack count is ahead of what
        /// was placed on them, in proportion to that gap.
        /// </summary>
        static void PlaceLooseStatus(Run r)
        {
            int n = Math.Min(r.Sources.Count, Want.Length);
            for (int t = 1; t < 6; t++)
            {
                // Statuses still waiting for this frame's pairing are left to Settle.
                double free = LooseRaw[t];
                foreach (var u in Pending) if (u.Type == t) free -= u.Raw;
                if (free < 1) continue;
                double want = 0;
                for (int i = 0; i < n; i++)
                {
                    var s = r.Sources[i];
                    // Only weapons that apply this status and are at least one stack short take
                    // part.
                    double g = s.Kind == Kind.Weapon && Applies(s, t) ? Gap(s) : 0;
                    Want[i] = g >= 1 ? g : 0;
                    want += Want[i];
                }
                if (want < 1) continue;
                // For example 30 free stacks and two weapons short by 20 and 40 give them 10 and
                // 20.
                double give = Math.Min(free, want);
                // Converts raw stacks to display counts at the pool's own ratio.
                double ratio = Loose[t] / LooseRaw[t];
                for (int i = 0; i < n; i++)
                {
                    if (Want[i] <= 0) continue;
                    var s = r.Sources[i];
                    double raw = give * Want[i] / want;
                    double disp = raw * ratio;
                    s.StatusRaw[t] += raw;
                    s.Status[t] += disp;
                    LooseRaw[t] -= raw;
                    Loose[t] -= disp;
                    if (FirstTime("pooled", s.Name, Names.Status[t])) Plugin.L.LogInfo($"Status {Names.Status[t]} with no known source placed on {s.Name} from the game's own count, by the reconcile");
                }
            }
        }

        /// <summary>
        /// How many stacks the game counted for the source beyond those placed on it.
        /// </summary>
        static double Gap(SourceRec s)
        {
            double placed = 0;
            for (int t = 1; t < 6; t++) placed += s.StatusRaw[t];
            return s.Stacks - placed;
        }

        /// <summary>
        /// Logs a status with no source at its 1st, 10th, 100th and later powers of ten, for each
        /// distinct place, up to 40 entries.
        /// </summary>
        static void Trace(int type, int stacks)
        {
            if (!Settings.DebugLog.Value || Traces.Count >= 40) return;
            int n = ++LooseSeen[type];
            if (n is not (1 or 10 or 100 or 1000 or 10000 or 100000)) return;
            var where = Where();                  // context state still holds the frame this was called in
            if (Traces.Add($"{type}{where}")) Plugin.L.LogInfo($"{(type == 6 ? "Freeze" : $"Status {Names.Status[type]} ({stacks} stacks)")} with no known source at {Fmt.Time(Clock)}: {where}");
        }

        static void StatusReport(Run r)
        {
            var s = new System.Text.StringBuilder("Status report:");
            foreach (var c in r.Sources)
            {
                double p = 0;
                for (int t = 1; t < 6; t++) p += c.StatusRaw[t];
                if (p <= 0 && c.Stacks <= 0) continue;
                s.Append($" | {c.Name}: game={Fmt.Num(c.Stacks)} placed={Fmt.Num(p)}");
                // Shows how far a weapon's game count and placed stacks differ, once they are a
                // stack or more apart.
                if (c.Kind == Kind.Weapon && Math.Abs(c.Stacks - p) >= 1) s.Append(c.Stacks > p ? $" short={Fmt.Num(Math.Abs(c.Stacks - p))}" : $" over={Fmt.Num(Math.Abs(c.Stacks - p))}");
                if (c.Unmatched >= 1) s.Append($" unmatchedInFrame={Fmt.Num(c.Unmatched)}");
            }
            s.Append(" | no source:");
            for (int t = 1; t < 6; t++) if (Loose[t] >= 1) s.Append($" {Names.Status[t]}={Fmt.Num(Loose[t])}");
            if (LooseFrozen > 0) s.Append($" Freeze={Fmt.Num(LooseFrozen)}");
            s.Append(" | spread:");
            for (int t = 1; t < 6; t++) if (r.Spread[t] >= 1) s.Append($" {Names.Status[t]}={Fmt.Num(r.Spread[t])}");
            s.Append($" | matched in frame by type={pairedByType} exact={pairedExact}");
            Plugin.L.LogInfo(s.ToString());
        }

        // The status a damage type applies.
        static int StatusOf(int type) => type switch
        {
            0 => 2,
            1 => 1,
            2 => 3,
            3 => 5,
            5 => 4,
            _ => 0
        };

        /// <summary>
        /// Statuses arriving while the depth is above 0 are counted as spread.
        /// </summary>
        public static void SpreadEnter() { Hit(Hk.Spread); SpreadDepth++; }
        public static void SpreadLeave() { if (SpreadDepth > 0) SpreadDepth--; }

        /// <summary>
        /// Counts a freeze on the same order of sources as StatusApplied, without the per-frame
        /// pairing.
        /// </summary>
        public static void FreezeStarted()
        {
            var r = Run;
            if (r == null) return;
            Hit(Hk.Freeze);
            r.Frozen++;
            var h = StatusCtx != null ? Weapon(StatusCtx) : null;
            if (h != null) { h.Frozen++; return; }
            if (Ctx != null) { Use(Ctx); Ctx.Frozen++; return; }
            var o = OtherSource();
            if (o != null) { Use(o); o.Frozen++; return; }
            LooseFrozen++;
            Trace(6, 0);
        }

        // A weapon that rolled but dealt nothing, next to one that dealt damage
        // but never rolled, is one weapon seen through two handlers.
        static void MergeSplits(Run r)
        {
            // Only weapons with rolls but no damage are merged, into the weapon with damage and no
            // rolls whose first appearance is closest and at most a second apart.
            foreach (var s in r.Sources)
            {
                if (s.Kind != Kind.Weapon || s.Total > 0 || s.Hits <= 0) continue;
                SourceRec best = null;
                foreach (var o in r.Sources)
                {
                    if (o == s || o.Kind != Kind.Weapon || o.Total <= 0 || o.Hits != 0 || Math.Abs(o.First - s.First) > 1) continue;
                    if (best == null || Math.Abs(o.First - s.First) < Math.Abs(best.First - s.First)) best = o;
                }
                // Only the roll counts move; the merged source keeps its own listing, with its
                // counts set to zero.
                if (best == null) continue;
                best.Hits += s.Hits;
                best.Crits += s.Crits;
                best.Supers += s.Supers;
                Plugin.L.LogInfo($"Merged {s.Name} ({s.Hits} rolls, no damage) into {best.Name}");
                s.Hits = s.Crits = s.Supers = 0;
            }
        }

        // === Bosses ===

        public static void BossesSpawned(StageBossSpawnArgs a)
        {
            // Opens a new fight when none is open, so bosses spawning during a fight join it.
            if (Run == null || a == null) return;
            var list = a.Bosses;
            if (list == null) return;
            int added = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                if (e != null && bossLive.Add(e.Pointer)) added++;
            }
            if (added == 0) return;
            if (bossFight == null || bossFight.End >= 0)
            {
                bossFight = new BossFight { Depth = Math.Max(0, depth), Start = Clock };
                bossHit = false;
                Run.Stats.Bosses.Add(bossFight);
            }
            LogOnce("boss-spawn", $"Boss spawned: {added} in the spawn event");
        }

        /// <summary>
        /// Start moves to the first hit, so the fight time excludes the wait before it.
        /// </summary>
        static void BossHit()
        {
            bossHit = true;
            bossFight.Start = Clock;
            bossFight.Depth = Math.Max(0, depth);
        }

        static void BossDied(Enemy e)
        {
            // The fight ends only when its last live boss dies.
            if (!bossLive.Remove(e.Pointer) || bossLive.Count > 0 || bossFight == null) return;
            bossFight.End = Clock;
            bossFight.Depth = Math.Max(0, depth);
            Event("boss", "Boss Killed");
        }

        // === Status context ===

        public static StatusFrame CurrentStatus() => new StatusFrame { Ctx = StatusCtx, Other = StatusOther };

        /// <summary>
        /// Returns the previous status context, which the caller must hand back to PopStatus.
        /// </summary>
        public static StatusFrame PushStatus(WeaponHandler h, bool other)
        {
            var prev = new StatusFrame { Ctx = StatusCtx, Other = StatusOther };
            StatusCtx = h;
            StatusOther = other;
            return prev;
        }

        public static void PopStatus(StatusFrame f)
        {
            StatusCtx = f.Ctx;
            StatusOther = f.Other;
        }

        // === Totals and samples ===

        public static void Refresh() { if (Run != null) Refresh(Run); }

        /// <summary>
        /// Brings every source's totals, DPS and stacks up to date, and works out what Other
        /// Sources holds.
        /// </summary>
        static void Refresh(Run r)
        {
            double weapons = 0;
            for (int i = 0; i < r.Sources.Count; i++)
            {
                var s = r.Sources[i];
                if (s.Kind == Kind.Weapon)
                {
                    // Starts from what departed handlers left and adds each live handler's
                    // reading.
                    double total = s.DeadTotal, dps = 0, stacks = s.DeadStacks;
                    float time = s.DeadTime;
                    for (int j = 0; j < s.Live.Count; j++)
                    {
                        try
                        {
                            Measure(s.Live[j], out var mTotal, out var mDps, out var mStacks, out var mTime);
                            total += mTotal;
                            dps += mDps;
                            stacks += mStacks;
                            time = Math.Max(time, mTime);
                        }
                        catch (Exception) { }
                    }
                    // A live handler's damage type can change mid run; only the recording run logs
                    // and adopts it.
                    if (s.Live.Count > 0 && r == Run)
                    {
                        try
                        {
                            int type = Names.Dmg(s.Live[0].DamageType);
                            if (type != s.Type)
                            {
                                if (s.Type >= 0) Event("damagetype", $"{s.Name}: Changed from {Names.Damage[s.Type]} to {Names.Damage[type]}");
                                s.Type = type;
                                s.Color = Names.DamageColor[type];
                            }
                        }
                        catch (Exception) { }
                    }
                    // Splits the total by the types seen in hits, with damage beyond that going to
                    // the current type; for example 300 fire and 100 cold seen of 1000 gives 300
                    // fire, 100 cold and 600 of the current type.
                    if (s.HitTypeSum > 0)
                    {
                        double seen = Math.Min(s.HitTypeSum, total);
                        for (int t = 0; t < 6; t++) s.Dmg[t] = seen * s.HitType[t] / s.HitTypeSum;
                        if (s.Type >= 0 && s.Type < 6) s.Dmg[s.Type] += total - seen;
                        s.TypedTotal = total;
                    }
                    else if (s.Type >= 0 && s.Type < 6)
                    {
                        // Without typed hits, damage new since the last refresh goes to the
                        // current type, so earlier damage stays under the type it had then.
                        double added = total - s.TypedTotal;
                        if (added > 0) s.Dmg[s.Type] += added;
                        s.TypedTotal = total;
                    }
                    s.Total = total;
                    s.Dps = dps;
                    s.Stacks = stacks;
                    s.StackRate = time > 1 ? s.Applied / time : 0;
                    weapons += total;
                }
                else if (s.Kind != Kind.Untracked)
                {
                    // Non-weapon DPS is taken over time since the source first appeared, at least
                    // one second.
                    float alive = Math.Max(1f, Clock - s.First);
                    s.Dps = s.Total / alive;
                    if (s.Kind == Kind.Dot && s.Type >= 0) s.Dmg[s.Type] = s.Total;
                    if (s.Kind == Kind.Artifact || s.Kind == Kind.Direct || s.Kind == Kind.Hazard)
                    {
                        double statuses = 0;
                        for (int t = 1; t < 6; t++) statuses += s.Status[t];
                        s.Stacks = statuses;
                        s.StackRate = s.Applied / alive;
                    }
                }
            }
            // Only the recording run places loose statuses.
            if (r == Run) PlaceLooseStatus(r);
            // Damage in the ledger categories summed here that weapons and contexts do not account
            // for goes to Other Sources. A remainder of one or less leaves it no damage.
            double rest = CatSum[0] + CatSum[2] + CatSum[3] - weapons - ctxSum;
            // Only positive leftovers of each status type count.
            double loose = 0;
            for (int t = 1; t < 6; t++) loose += Math.Max(0, Loose[t]);
            // A remainder of one or less clears the damage an earlier refresh gave Other Sources.
            if (rest <= 1 && untracked != null) untracked.Total = untracked.Dps = 0;
            // Once created, Other Sources is updated on every refresh.
            if (rest > 1 || loose >= 1 || LooseFrozen > 0 || untracked != null)
            {
                untracked ??= Add("Other Sources", Kind.Untracked, new Color(0.65f, 0.55f, 0.8f));
                float alive = Math.Max(1f, Clock - untracked.First);
                if (rest > 1) { untracked.Total = rest; untracked.Dps = rest / alive; }
                for (int t = 1; t < 6; t++) untracked.Status[t] = Math.Max(0, Loose[t]);
                untracked.Stacks = loose;
                untracked.Frozen = LooseFrozen;
                untracked.StackRate = untracked.Applied / alive;
            }
        }

        /// <summary>
        /// Refreshes totals, emits a stage event when the stage changes, and stores a sample of
        /// every source's cumulative total.
        /// </summary>
        static void Snapshot(Run r)
        {
            Refresh(r);
            int stage = 0;
            try { if (Rsm != null) stage = Rsm.CurrentStageIndex; } catch (Exception) { }
            // Stages are shown counting from 1.
            if (stage != depth) { depth = stage; Event("stage", "Stage " + (stage + 1), r); }
            // Totals are copied, so later changes do not alter the sample.
            var cum = new double[r.Sources.Count];
            for (int i = 0; i < cum.Length; i++) cum[i] = r.Sources[i].Total;
            // Run info is first read after one second of run time.
            if (r.Mission == null && Clock > 1) ReadRunInfo(r);
            ReadWallet(out var gold, out var nitra);
            r.Samples.Add(new Sample { T = Clock, Depth = stage, Threat = CurThreat, Hp = hpFrac, Gold = gold, Nitra = nitra, Cum = cum, Stat = (double[])r.StatusGlobal.Clone() });
        }

        public static int Depth => depth;

        /// <summary>
        /// Debug check every 30 s, comparing ledger totals with source totals per damage type and
        /// game stack counts with typed statuses.
        /// </summary>
        static void Calibrate(Run r)
        {
            Refresh(r);
            var s = new System.Text.StringBuilder($"Calibration t={Clock:0} total={Fmt.Num(r.Total)}");
            s.Append($" proj={Fmt.Num(CatSum[0])} dot={Fmt.Num(CatSum[1])}");
            s.Append($" expl={Fmt.Num(CatSum[2])} gz={Fmt.Num(CatSum[3])}");
            int raw = -1;
            try { if (Rsm != null) raw = Rsm.GetRawStageIndex(); } catch (Exception) { }
            s.Append($" meleeCalls={meleeCalls} ctxDamage={Fmt.Num(ctxSum)} zones={ZoneOwner.Count} projectiles={ProjOwner.Count}");
            if (r.Rolls > 0) s.Append($" crit={r.Crits * 100.0 / r.Rolls:0.0}% avgChance={r.ChanceSum * 100.0 / r.Rolls:0.0}");
            s.Append($" stage={depth} rawStage={raw} threat={CurThreat}/{r.MaxThreat}");
            foreach (var c in r.Sources)
            {
                if (c.Kind == Kind.Artifact || c.Kind == Kind.Direct)
                    s.Append($" | [{c.Name}] total={Fmt.Num(c.Total)} dps={Fmt.Num(c.Dps)} statuses={Fmt.Num(c.Stacks)}");
                if (c.Kind == Kind.Weapon)
                {
                    float time = 0;
                    double dps = 0;
                    foreach (var h in c.Live)
                    {
                        try { time = Math.Max(time, h.TrackedTime); dps += h.TrackedDPS; } catch (Exception) { }
                    }
                    s.Append($" | {c.Name} total={Fmt.Num(c.Total)} gameDps={Fmt.Num(dps)} gameTime={time:0} ourDps={Fmt.Num(c.Total / Math.Max(1f, Clock - c.First))}");
                }
            }
            s.Append($" | zoneDamageCredits={zoneCredit} projectileDamageCredits={projCredit}");
            for (int t = 0; t < 6; t++)
            {
                // The ledger includes category 9; DoT sources are left out of the source side, and
                // hazard and environment amounts are subtracted from it.
                double ledger = Cat[0, t] + Cat[2, t] + Cat[3, t] + Cat[9, t];
                double sources = 0;
                foreach (var c in r.Sources) if (c.Kind != Kind.Dot) sources += c.Dmg[t];
                sources -= HazLedger[t] + EnvOnly[t];
                if (ledger > 0 || sources > 0) s.Append($" | typeCheck {Names.Damage[t]} ledger={Fmt.Num(ledger)} sources={Fmt.Num(sources)}");
            }
            s.Append($" | spread={Fmt.Num(r.Spread[4])}/{Fmt.Num(r.Spread[5])} noSource={Fmt.Num(Loose[1] + Loose[2] + Loose[3] + Loose[4] + Loose[5])} frozen={Fmt.Num(r.Frozen)}");
            foreach (var c in r.Sources)
            {
                if (c.Kind != Kind.Weapon || c.Stacks <= 0) continue;
                double typed = 0;
                for (int t = 1; t < 6; t++) typed += c.Status[t];
                s.Append($" | statusCheck {c.Name} game={Fmt.Num(c.Stacks)} typed={Fmt.Num(typed)}");
            }
            Plugin.L.LogInfo(s.ToString());
            LogHooks("Hook counts");
            Plugin.L.LogInfo(Perf.Report());
            var g = Guard.Report();
            if (g.Length > 0) Plugin.L.LogInfo(g);
        }

        /// <summary>
        /// Logs every hook counter; at the end of a run it also lists hooks that have not fired
        /// this session.
        /// </summary>
        static void LogHooks(string label)
        {
            var s = new System.Text.StringBuilder(label).Append(':');
            var unseen = new System.Text.StringBuilder();
            for (int i = 0; i < Hits.Length; i++)
            {
                var name = ((Hk)i).ToString();
                s.Append(' ').Append(name).Append('=').Append(Hits[i]);
                if (Hits[i] == 0) unseen.Append(' ').Append(name);
            }
            Plugin.L.LogInfo(s.ToString());
            if (unseen.Length > 0 && label.StartsWith("Run end"))
                Plugin.L.LogInfo("Not seen yet this session (may just need the item or situation):" + unseen);
        }
    }
}
