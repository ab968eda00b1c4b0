/*
 * Installs Harmony patches on the game's Il2Cpp methods and turns each patched call into calls on
 * Tracker, so damage, healing, status effects and run events can be attributed to a weapon,
 * artifact, map block, mission object or environment hazard. Apply patches every nested class
 * marked HarmonyPatch except ZoneTick, which waits for EnsureZoneTick, and then four groups found
 * by reflection searches and handed to PatchSearched. The game can compile several methods into
 * one native function, so every target must pass NativeCode.Claim, where the first claim on a
 * function wins. Targets found by searches or by Containing must also pass NativeCode.Hookable,
 * and each hook body asks Real whether the instance really is the class it was written for. Most
 * prefixes return an __state value that the matching finalizer hands back to Tracker, so an
 * entered context is left even when the game's method throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using DRS.UI;
using Assets.Scripts.SkillSystem;
using UnityEngine;

namespace DamageTracker
{
    /// <summary>
    /// Harmony hooks, applied with explicit Harmony.Patch calls for each patch class.
    /// </summary>
    internal static partial class Hooks
    {
        /// <summary>
        /// Set once by Apply and used by every later PatchClass and PatchSearched call, including
        /// the deferred ZoneTick patch from EnsureZoneTick, so Apply has to run before either of
        /// those.
        /// </summary>
        static Harmony harmony;
        /// <summary>
        /// Static and instance members of any visibility, but only those declared on the type
        /// itself, so DeclaredMethod never picks up an inherited Prefix, Finalizer or
        /// TargetMethods.
        /// </summary>
        const BindingFlags AnyDeclared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Guards EnsureZoneTick so the ZoneTick patch is applied at most once.
        /// </summary>
        static bool zoneTickOn;

        /// <summary>Switches on the ground zone tick hook, which is only applied once it is needed.</summary>
        public static void EnsureZoneTick()
        {
            // Repeat calls stop here; without the flag the Update targets would be offered to
            // NativeCode.Claim again and refused as already claimed by the same hook.
            if (zoneTickOn) { return; }
            zoneTickOn = true;
            PatchClass(typeof(ZoneTick));
            Plugin.L.LogInfo("Ground zone tick hook applied");
        }

        /// <summary>
        /// Order matters: Claim lets the first hook on a native function keep it, so the attribute
        /// classes win over the four searched groups, and pod landings win over the other mission
        /// objects, whose search shares the same cached results.
        /// </summary>
        public static void Apply(string guid)
        {
            harmony = new Harmony(guid);
            // NonPublic is needed because nested classes declared without an access modifier, as
            // all the hook classes here are, are private.
            foreach (var c in typeof(Hooks).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            {
                // ArtifactCode, BlockCode, PodLanding and MissionCode carry no HarmonyPatch
                // attribute, so they are skipped here and patched only through PatchSearched
                // below; helper classes such as Real and Blocks are skipped the same way.
                if (c.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) { continue; }
                if (c == typeof(ZoneTick)) { continue; } // waits until some damage needs it
                PatchClass(c);
            }
            // Each group's key is recorded by Real.For inside PatchSearched, and the same key is
            // what its patch class passes to Real.Is at call time.
            PatchSearched("Artifact", "ArtifactCode", Artifacts.Targets, typeof(ArtifactCode));
            PatchSearched("Map block", "BlockCode", Blocks.Targets, typeof(BlockCode));
            // A pod names the mission it lands in.
            PatchSearched("Pod landing", "PodLanding", Missions.Landings, typeof(PodLanding));
            PatchSearched("Mission object", "MissionCode", Missions.Targets, typeof(MissionCode));
            // Runs last, so the report covers every hook applied so far; a ZoneTick patch applied
            // later through EnsureZoneTick is not in it.
            if (Settings.DebugLog.Value) { NativeCode.Report(harmony); }
        }

        /// <summary>Patches the targets of one hook class with its Prefix, Postfix and Finalizer.</summary>
        static void PatchClass(Type t)
        {
            // A failing TargetsOf, either a missing target or a TargetMethods that throws, skips
            // the whole class with one warning and lets Apply go on with the rest.
            List<MethodBase> targets;
            try { targets = TargetsOf(t); }
            catch (Exception e) { Plugin.L.LogWarning("Hook " + t.Name + " failed: " + e.Message); return; }
            // Any of the three can be null when the class lacks that method, and Harmony treats a
            // null patch as none, so EnemyDie, for example, gets only a prefix.
            HarmonyMethod pre = PatchMethod(t, "Prefix"), post = PatchMethod(t, "Postfix"), fin = PatchMethod(t, "Finalizer");
            foreach (var m in targets)
            {
                // Skips null entries that a TargetMethods enumeration may yield.
                if (m == null) { continue; }
                // A refused claim means the native function is already patched through another
                // method; patching it again would run two hooks on one call.
                if (!NativeCode.Claim(m, t.Name)) { continue; }
                // Each target is patched on its own, so a single failure is logged and the
                // remaining targets are still patched.
                try { harmony.Patch(m, prefix: pre, postfix: post, finalizer: fin); }
                catch (Exception e) { Plugin.L.LogWarning("Hook " + t.Name + " on " + m.DeclaringType?.Name + "." + m.Name + " failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Wraps the hook class's own method of that name for Harmony, or returns null when the
        /// class has none.
        /// </summary>
        static HarmonyMethod PatchMethod(Type t, string name)
        {
            var m = DeclaredMethod(t, name);
            return m != null ? new HarmonyMethod(m) : null;
        }

        /// <summary>
        /// Returns the first declared method with exactly that name, static or instance, public or
        /// not; any later overloads are ignored.
        /// </summary>
        static MethodInfo DeclaredMethod(Type t, string name)
        {
            foreach (var m in t.GetMethods(AnyDeclared))
            {
                if (m.Name == name) { return m; }
            }
            return null;
        }

        /// <summary>
        /// Instance properties of any visibility, inherited ones included; null when no property
        /// has the name.
        /// </summary>
        static PropertyInfo PropertyOf(Type t, string name)
        {
            // Null when the name matches more than one property.
            try { return t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); }
            catch (AmbiguousMatchException) { return null; }
        }

        /// <summary>The methods a hook class patches: its own TargetMethods method if it has one,
        /// otherwise the target it names in its HarmonyPatch attribute.</summary>
        static List<MethodBase> TargetsOf(Type t)
        {
            // TargetMethods is invoked as a static method with no arguments, and its result is
            // copied into a list, so a lazy search such as Containing runs here, inside
            // PatchClass's try.
            MethodInfo m = DeclaredMethod(t, "TargetMethods");
            if (m != null) { return new List<MethodBase>((IEnumerable<MethodBase>)m.Invoke(null, null)); }
            Type td = null; string tn = null; Type[] ta = null;
            // With several HarmonyPatch attributes on one class, each part (declaring type, method
            // name, argument types) comes from the first attribute that sets it.
            foreach (HarmonyPatch a in t.GetCustomAttributes(typeof(HarmonyPatch), false))
            {
                if (td == null) { td = a.info.declaringType; }
                if (tn == null) { tn = a.info.methodName; }
                if (ta == null) { ta = a.info.argumentTypes; }
            }
            // Null argument types let AccessTools match by name alone; given types select one
            // overload, as StatusApply does with (EStatusEffect, int).
            MethodInfo single = (td != null && tn != null) ? AccessTools.Method(td, tn, ta) : null;
            // Thrown rather than returning an empty list, so that PatchClass logs which target was
            // missing, as in target Enemy.TakeDamage not found.
            if (single == null) { throw new Exception("target " + (td != null ? td.Name : null) + "." + tn + " not found"); }
            return new List<MethodBase>(new MethodBase[] { single });
        }

        /// <summary>
        /// Yields every declared method whose name is in the list, so all overloads of a name are
        /// taken; these targets pass through neither Plain nor NativeCode.Hookable, only through
        /// Claim when they are patched.
        /// </summary>
        static IEnumerable<MethodBase> Methods(Type type, params string[] names)
        {
            foreach (var m in AccessTools.GetDeclaredMethods(type))
            {
                if (Array.IndexOf(names, m.Name) >= 0) { yield return m; }
            }
        }

        // ---- the hooks ----

        static void H(Tracker.Hk h) { Tracker.Hit(h); }

        /// <summary>Logged only when the debug log option is on.</summary>
        internal static void Note(string msg) { if (Settings.DebugLog.Value) { Plugin.L.LogInfo(msg); } }

        /// <summary>The share of hook calls refused because the game gave the hook another class.</summary>
        public static string SharedReport() { return Real.Report(); }

        /// <summary>Forgets the artifacts read so far, so they are read again in the new run.</summary>
        public static void NewRun()
        {
            // Clears the pointer-keyed artifact cache, so each artifact object is read again,
            // title and damage type included.
            Artifacts.Forget();
        }

        /// <summary>
        /// Collects the methods of one class whose names contain any of the parts, plus the
        /// MoveNext of each coroutine state machine whose class name matches; both kinds must pass
        /// NativeCode.Hookable. With the part Explode, a method named ExplodeNow and a state
        /// machine named after it would both be taken.
        /// </summary>
        static IEnumerable<MethodBase> Containing(Type type, params string[] parts)
        {
            List<string> found = new List<string>();
            List<MethodBase> targets = new List<MethodBase>();
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
            {
                if (!Matches(m.Name, parts)) { continue; }
                if (!Plain(m)) { continue; }                 // static methods, accessors and coroutine starters
                // Hookable reports each refusal under the class name through Note, so refusals
                // show only while the debug log is on.
                if (!NativeCode.Hookable(m, type.Name)) { continue; }
                found.Add(m.Name);
                targets.Add(m);
            }
            foreach (MethodInfo m in Coroutines(type, parts))
            {
                // The owner is given as Outer.Machine so that a refused state machine can be told
                // apart from the outer class's own methods in the log.
                if (!NativeCode.Hookable(m, type.Name + "." + m.DeclaringType.Name)) { continue; }
                found.Add(m.DeclaringType.Name + ".MoveNext");
                targets.Add(m);
            }
            if (Settings.DebugLog.Value)
            {
                Plugin.L.LogInfo("Map feature hooks on " + type.Name + ": " + (found.Count > 0 ? string.Join(", ", found) : "none"));
            }
            return targets;
        }

        /// <summary>
        /// True only for instance methods with a body of their own: static, abstract and open
        /// generic methods, property and event accessors or operators (special names),
        /// constructors, and methods returning IEnumerator are all refused, since such a method
        /// only creates a coroutine whose code runs in MoveNext.
        /// </summary>
        static bool Plain(MethodInfo m)
        {
            return !m.IsStatic && !m.IsSpecialName && !m.IsAbstract && !m.ContainsGenericParameters
                && !m.IsConstructor && m.ReturnType.Name != "IEnumerator";
        }

        /// <summary>The state machines Unity's coroutines run on: a nested class with a MoveNext method,
        /// which is where a coroutine's code runs.</summary>
        static IEnumerable<MethodInfo> Coroutines(Type type, string[] parts)
        {
            // Only directly nested types are examined; NonPublic includes the private state
            // machine classes.
            foreach (Type t in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                // An open generic state machine cannot be patched without type arguments, so it is
                // skipped.
                if (t.ContainsGenericParameters) { continue; }
                // _d__ occurs in the names of generated iterator state machine classes; any other
                // nested class is skipped.
                if (!t.Name.Contains("_d__")) { continue; }
                // A null or empty parts list takes every state machine; otherwise the class name
                // must contain one part, and because a machine is named after its method, this
                // selects coroutines by their method's name.
                if (parts != null && parts.Length > 0 && !Matches(t.Name, parts)) { continue; }
                // A machine that declares no MoveNext yields nothing.
                MethodInfo m = DeclaredMethod(t, "MoveNext");
                if (m != null) { yield return m; }
            }
        }

        /// <summary>
        /// Case-sensitive substring test that is true as soon as one part occurs anywhere in the
        /// name, so the part Tick also matches TickDamage; an empty parts array gives false.
        /// </summary>
        static bool Matches(string name, string[] parts)
        {
            foreach (string p in parts)
            {
                if (name.Contains(p)) { return true; }
            }
            return false;
        }

        /// <summary>The environment context for the object a hook call was made on, when that object is
        /// the class the hook is about. Two environment classes can end up running the very same method,
        /// so the name of the method is not enough to say which one delivered the damage.</summary>
        static string EnterEnv(object o, string key, string name)
        {
            // When the object is not the hooked class, nothing is entered and the current EnvCtx
            // is returned unchanged, so the finalizer's LeaveEnv gets back the context that was
            // already in force.
            return Real.Is(o, key) ? Tracker.EnterEnv(name) : Tracker.EnvCtx;
        }

        /// <summary>Splits a compiled class name into words.</summary>
        static string Words(string s)
        {
            StringBuilder b = new StringBuilder();
            // Example: GlacialStrataFallingIcicle gives Glacial Strata Falling Icicle, and
            // HTTPServer gives HTTP Server, because that S is uppercase with an uppercase letter
            // before it and a lowercase one after it. Only uppercase letters get a space, so
            // digits and underscores stay where they are.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool upper = char.IsUpper(c);
                // A new word starts where the case changes, except inside an abbreviation.
                if (i > 0 && upper
                    && (char.IsLower(s[i - 1]) || (i + 1 < s.Length && char.IsLower(s[i + 1]) && char.IsUpper(s[i - 1]))))
                {
                    b.Append(' ');
                }
                b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>The name remembered for the object's class. Il2Cpp hands objects back as a base
        /// class, so the look-up is done on the underlying class pointer.</summary>
        static string NameFrom(Dictionary<IntPtr, string> names, object o)
        {
            // An object that is not an Il2Cpp wrapper has no native class pointer, so the result
            // is null.
            Il2CppObjectBase b = o as Il2CppObjectBase;
            if (b == null) { return null; }
            try
            {
                // The native object's first word is its class pointer, the key the name
                // dictionaries here use; an unknown class or a failed read gives null, so the hook
                // carries on without a name.
                IntPtr ptr = Marshal.ReadIntPtr(b.Pointer);
                string name;
                return names.TryGetValue(ptr, out name) ? name : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The damage done while a melee method of the player runs counts as melee.</summary>
        static bool EnterMelee(Player p, Tracker.Hk h)
        {
            // Returns false for a call the game made on another class, so the caller's finalizer
            // knows not to call Tracker.Leave.
            if (!Real.Is<Player>(p)) { return false; }
            long t0 = Perf.T();
            H(h);
            // Entered after H has counted the hook; the matching Tracker.Leave comes from the
            // finalizer of Bonk, Mine or Collision.
            Tracker.EnterMelee();
            Perf.Add(Sec.Melee, t0);
            return true;
        }

        /// <summary>
        /// Runs the search, records its declaring classes under key with Real.For, and patches each
        /// target with the patch class's Prefix and Finalizer only; a search that throws skips the
        /// whole group with one warning.
        /// </summary>
        static void PatchSearched(string what, string key, Func<List<MethodBase>> search, Type patch)
        {
            List<MethodBase> targets;
            try { targets = new List<MethodBase>(Real.For(key, search())); }
            catch (Exception e) { Plugin.L.LogWarning(what + " hooks failed: " + e.Message); return; }
            // Looked up by name with AccessTools; each of the four searched patch classes defines
            // both a Prefix and a Finalizer, and none of them has a Postfix.
            HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(patch, "Prefix")), fin = new HarmonyMethod(AccessTools.Method(patch, "Finalizer"));
            // skipped counts the targets Harmony rejected; only the first five get a warning of
            // their own, and one closing line gives the total, for example 12 of 340.
            int skipped = 0;
            foreach (var m in targets)
            {
                // Claim refusals are not counted in skipped, because those targets are already
                // hooked through the same native code.
                if (!NativeCode.Claim(m, what + " search")) { continue; }
                try { harmony.Patch(m, prefix: pre, finalizer: fin); }
                catch (Exception e) { if (skipped++ < 5) { Plugin.L.LogWarning(what + " hook " + m.DeclaringType?.Name + "." + m.Name + " failed: " + e.Message); } }
            }
            if (skipped > 0) { Plugin.L.LogWarning(what + " hooks: " + skipped + " of " + targets.Count + " could not be applied"); }
        }

        /// <summary>The class a hook patched, compared with the class the game actually handed it.
        /// A method compiled into shared code is entered for every class that calls it, so without this
        /// a hook's work is done for somebody else.</summary>
        static partial class Real
        {
            // Keyed by hook name as well, not only by the patched class.
            static readonly Dictionary<string, Check> ByKey = new Dictionary<string, Check>();
            /// <summary>
            /// Read under a lock in Report.
            /// </summary>
            static readonly List<Check> All = new List<Check>();
            /// <summary>
            /// Name is what Report prints, and Ignored is the count Report shows beside it.
            /// </summary>
            sealed class Check
            {
                public string Name;
                public long Ignored;                   // a call the game gave to another class
                public readonly List<IntPtr> Want = new List<IntPtr>(); // the exact classes
                public readonly HashSet<IntPtr> Ok = new HashSet<IntPtr>();
                public readonly HashSet<IntPtr> Bad = new HashSet<IntPtr>();
            }
            /// <summary>
            /// One Check per wrapper type T, created the first time the runtime initialises
            /// Of&lt;T&gt;; every hook that checks T shares it, and Report shows it under T's name.
            /// </summary>
            static class Of<T> where T : Il2CppObjectBase { public static readonly Check C = Make(typeof(T).Name, new[] { typeof(T) }); }

            /// <summary>Records the classes that declare the methods under the key. The methods are
            /// returned for the caller to apply.</summary>
            public static IEnumerable<MethodBase> For(string key, IEnumerable<MethodBase> methods)
            {
                // Copied to a list so that the methods enumeration, possibly a lazy search, runs
                // once, and the one result serves both the class scan and the return value.
                List<MethodBase> all = new List<MethodBase>(methods);
                List<Type> bases = new List<Type>();
                foreach (MethodBase m in all)
                {
                    // Each declaring class is listed once; a coroutine's MoveNext contributes its
                    // state machine class, so the machines are among the wanted classes too.
                    if (m.DeclaringType != null && !bases.Contains(m.DeclaringType)) { bases.Add(m.DeclaringType); }
                }
                // Recording a key a second time replaces its earlier Check.
                ByKey[key] = Make(key, bases);
                return all;
            }

            /// <summary>
            /// Compared against the Check built for T itself, so an instance of a different class
            /// that reaches the same compiled code does not pass as T.
            /// </summary>
            public static bool Is<T>(object o) where T : Il2CppObjectBase { return Is(o, Of<T>.C); }
            /// <summary>
            /// The key is looked up as For recorded it; a key that was never recorded passes a null
            /// Check on.
            /// </summary>
            public static bool Is(object o, string key) { Check c; return Is(o, ByKey.TryGetValue(key, out c) ? c : null); }

            /// <summary>The name of an il2cpp class, read from its class pointer.</summary>
            static string ClassName(IntPtr k)
            {
                // A zero pointer is named null object and a failed native read falls back to other
                // class, so naming a class never throws.
                try { return k == IntPtr.Zero ? "null object" : Marshal.PtrToStringAnsi(IL2CPP.il2cpp_class_get_name(k)); }
                catch (Exception) { return "other class"; }
            }

            /// <summary>
            /// Lists only the checks with at least one ignored call, as name and count pairs such
            /// as Enemy 4, BlockCode 17; when there are none, the message ends with none.
            /// </summary>
            public static string Report()
            {
                StringBuilder r = new StringBuilder();
                lock (All)
                {
                    foreach (Check c in All)
                    {
                        if (c.Ignored <= 0) { continue; }
                        r.Append(r.Length > 0 ? ", " : "").Append(c.Name).Append(' ').Append(c.Ignored);
                    }
                }
                return "Hook calls ignored as not the hooked class (shared code): " + (r.Length > 0 ? r.ToString() : "none");
            }
        }

        /// <summary>Stops one native function being hooked twice, and keeps hooks off methods the game
        /// may have put into shared code. The native code is found through the method info pointer
        /// Il2CppInterop stores for the generated method.</summary>
        static partial class NativeCode
        {
            /// <summary>Functions this small are likely shared between several methods.</summary>
            const int MinBytes = 64;
            /// <summary>Code further than this from the rest of its class is taken as shared.</summary>
            const long MaxDistance = 262144;

            /// <summary>
            /// Keyed by class, holding the value Center gives for it; Hookable measures how far a
            /// method's code lies from that value.
            /// </summary>
            static readonly Dictionary<Type, long> Centers = new Dictionary<Type, long>();

            /// <summary>
            /// Windows x64 lookup of the unwind entry (RUNTIME_FUNCTION) for a code address; the
            /// entry's first two 32-bit fields are the function's begin and end offsets from the
            /// image base, and null comes back when the function has no unwind entry.
            /// </summary>
            [DllImport("kernel32.dll")]
            static extern IntPtr RtlLookupFunctionEntry(ulong pc, out ulong imageBase, IntPtr history);

            /// <summary>
            /// Both are keyed by native code address: Claimed holds the name of the method that
            /// claimed it, and ClaimedBy holds the hook that made the claim.
            /// </summary>
            static readonly Dictionary<IntPtr, string> Claimed = new Dictionary<IntPtr, string>();
            static readonly Dictionary<IntPtr, string> ClaimedBy = new Dictionary<IntPtr, string>();

            /// <summary>False if the code behind the method is already hooked through another method,
            /// which the game compiled into the same function. The first claim wins.</summary>
            public static bool Claim(MethodBase m, string owner)
            {
                string why;
                IntPtr code = Code(m, out why);
                // A method whose code cannot be found is let through, since there is no address to
                // compare against.
                if (code == IntPtr.Zero) { return true; }
                string name = m.DeclaringType?.Name + "." + m.Name;
                string first;
                // Example: if PodLanding claimed a function first and MissionCode later reaches a
                // method with the same code, MissionCode is refused with a warning; the same hook
                // reaching the function twice gets only a debug note.
                if (Claimed.TryGetValue(code, out first))
                {
                    string note = "Not hooking " + name + " (" + owner + "): the game compiled it into the same function as "
                        + first + ", which is already hooked";
                    // Two hook groups naming the same methods is expected; only a different hook is suspicious.
                    if (ClaimedBy[code] == owner) { Note(note + " by the same hook, so it is covered"); }
                    else { Plugin.L.LogWarning(note + " by " + ClaimedBy[code]); }
                    return false;
                }
                // The first method to reach a code address keeps it from then on, and every later
                // claim of that address is refused.
                Claimed[code] = name;
                ClaimedBy[code] = owner;
                return true;
            }

            /// <summary>The hooked methods whose code is small enough to be shared, reported once.</summary>
            public static void Report(Harmony h)
            {
                // Attribute-driven targets are patched without Hookable's size test, so this check
                // over all patched methods is where a small one shows up.
                List<string> small = new List<string>();
                foreach (MethodBase m in h.GetPatchedMethods())
                {
                    string why;
                    int n = Size(Code(m, out why));
                    // A negative size means it could not be told; only sizes from 0 to 63 are
                    // listed.
                    if (n < 0 || n >= MinBytes) { continue; }
                    small.Add(m.DeclaringType?.Name + "." + m.Name + " (" + (n == 0 ? "a few instructions" : n + " bytes") + ")");
                }
                Plugin.L.LogInfo("Hooked methods with code small enough to be shared: " + (small.Count > 0 ? string.Join(", ", small) : "none"));
            }

            /// <summary>True when patching this method is safe: it has code of its own and that code
            /// does not look like code the game shares between several methods.</summary>
            public static bool Hookable(MethodBase m, string owner, bool quiet = false)
            {
                string why;
                IntPtr code = Code(m, out why);
                if (code == IntPtr.Zero)
                {
                    // Only the compiler made ones are refused when no code is found.
                    if (!m.Name.Contains("b__")) { return true; }
                    if (!quiet) { Note("Not hooking " + owner + "." + m.Name + ": " + why); }
                    return false;
                }
                // Size gives 0 for a function without an unwind entry and -1 when the lookup
                // fails; both are below MinBytes, so either result refuses the method.
                int size = Size(code);
                if (size < MinBytes)
                {
                    if (!quiet) { Note("Not hooking " + owner + "." + m.Name + ": " + (size == 0 ? "its code is a few instructions" : "its code is " + size + " bytes")
                        + ", which the game can share with other methods"); }
                    return false;
                }
                // A method of a coroutine state machine is measured against the class that holds the machine.
                Type layout = m.DeclaringType != null && m.DeclaringType.IsNested && m.DeclaringType.Name.Contains("_d__")
                    ? m.DeclaringType.DeclaringType : m.DeclaringType;
                // A center of 0 turns the distance test off, because the distance is then set to
                // 0.
                long center = layout != null ? Center(layout) : 0;
                long distance = center != 0 ? Math.Abs(code.ToInt64() - center) : 0;
                // MaxDistance is 256 KB; the note rounds down to whole kilobytes, so a distance of
                // 300000 bytes reads 292 KB.
                if (distance > MaxDistance)
                {
                    if (!quiet) { Note("Not hooking " + owner + "." + m.Name + ": its code is " + (distance / 1024) + " KB from the rest of "
                        + layout.Name + "'s, which is where the game keeps code it shares between classes"); }
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Zero when the method has no method info field, the field is empty, the code pointer
            /// is zero or anything throws, with why set to the reason each time; for a nonzero code
            /// address why stays null.
            /// </summary>
            static IntPtr Code(MethodBase m, out string why)
            {
                why = null;
                try
                {
                    // Il2CppInterop keeps a static field for each generated method that holds its
                    // native method info pointer, which GetValue(null) reads.
                    FieldInfo f = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(m);
                    IntPtr info = f != null ? (IntPtr)f.GetValue(null) : IntPtr.Zero;
                    if (info == IntPtr.Zero) { why = "no native method found"; return IntPtr.Zero; }
                    // The first word of an Il2Cpp method info is the method's code.
                    IntPtr code = Marshal.ReadIntPtr(info);
                    if (code == IntPtr.Zero) { why = "no native code found"; }
                    return code;
                }
                catch (Exception e) { why = "its code could not be checked (" + e.GetType().Name + ")"; return IntPtr.Zero; }
            }

            /// <summary>How many bytes of code a function takes, if its unwind data can be read.
            /// 0 when it has none, -1 when it cannot be told.</summary>
            static int Size(IntPtr code)
            {
                // An unknown address cannot be measured.
                if (code == IntPtr.Zero) { return -1; }
                try
                {
                    ulong image;
                    // A null history table asks for a plain lookup; image receives the module
                    // base, which is not needed because only the difference between the two
                    // offsets is used.
                    IntPtr rf = RtlLookupFunctionEntry((ulong)code.ToInt64(), out image, IntPtr.Zero);
                    if (rf == IntPtr.Zero) { return 0; }
                    int begin = Marshal.ReadInt32(rf);
                    int end = Marshal.ReadInt32(rf, 4);
                    // Both offsets are relative to the same image base, so their difference is the
                    // length in bytes; for example, begin 0x1000 and end 0x1080 give 128, which
                    // passes MinBytes.
                    return end - begin;
                }
                catch (Exception) { return -1; }
            }
        }

        /// <summary>
        /// Harmony binds __0, __2, __4 and __5 to the first, third, fifth and sixth arguments of
        /// TakeDamage; the bool state tells the finalizer whether HitStart ran.
        /// </summary>
        [HarmonyPatch(typeof(Enemy), "TakeDamage")]
        static class EnemyHit
        {
            static void Prefix(Enemy __instance, long __0, EDamageType __2, EDamageSource __4, Entity __5, out bool __state)
            {
                long t0 = Perf.T();
                __state = Real.Is<Enemy>(__instance);
                if (__state) { Tracker.HitStart(__instance, __0, __2, __4, __5); }
                Perf.Add(Sec.Hit, t0);
            }

            /// <summary>
            /// A finalizer rather than a postfix, so HitEnd runs even when TakeDamage throws and a
            /// hit opened by HitStart is always closed.
            /// </summary>
            static void Finalizer(Enemy __instance, bool __state)
            {
                if (!__state) { return; }
                long t0 = Perf.T();
                Tracker.HitEnd(__instance);
                Perf.Add(Sec.Hit, t0);
            }
        }

        [HarmonyPatch(typeof(Enemy), "Die")]
        static class EnemyDie
        {
            /// <summary>
            /// __1 is the second argument of Die, passed to Tracker.Killed only for enemies of the
            /// hooked class.
            /// </summary>
            static void Prefix(Enemy __instance, long __1)
            {
                long t0 = Perf.T();
                if (Real.Is<Enemy>(__instance)) { Tracker.Killed(__instance, __1); }
                Perf.Add(Sec.Hit, t0);
            }
        }

        [HarmonyPatch(typeof(Player), "TakeDamage")]
        static class PlayerHurt
        {
            /// <summary>
            /// __6 is the seventh argument; for a call on another class the state is the default
            /// PlayerHit, and the postfix acts only when the state's Ok is set.
            /// </summary>
            static void Prefix(Player __instance, long __0, EDamageType __2, EDamageSource __4, Entity __5, bool __6, out Tracker.PlayerHit __state)
            {
                __state = Real.Is<Player>(__instance) ? Tracker.PlayerHitStart(__instance, __0, __2, __4, __5, __6) : default(Tracker.PlayerHit);
            }

            /// <summary>
            /// __result is TakeDamage's bool return value; a postfix runs only when the game's
            /// method returns normally.
            /// </summary>
            static void Postfix(Player __instance, bool __result, Tracker.PlayerHit __state)
            {
                if (__state.Ok) { Tracker.PlayerHitEnd(__instance, __state, __result); }
            }

            /// <summary>
            /// Called on every exit, throws included, so PlayerHitDone also receives the default
            /// state of calls made on other classes.
            /// </summary>
            static void Finalizer(Tracker.PlayerHit __state)
            {
                Tracker.PlayerHitDone(__state);
            }
        }

        // The game's trigger for a completed dodge.
        [HarmonyPatch(typeof(CoreGameEvents), "TriggerPlayerDodge")]
        static class PlayerDodge
        {
            /// <summary>
            /// The trigger binds no parameters, so there is no instance to check with Real, and
            /// every call records a dodge.
            /// </summary>
            static void Postfix() { Tracker.Dodged(); }
        }

        // The run's ending.
        [HarmonyPatch(typeof(CoreGameEvents), "TriggerCoreRunEnd")]
        static class RunEnd
        {
            /// <summary>
            /// __0 is the end condition passed to the trigger.
            /// </summary>
            static void Postfix(ECoreRunEndCondition __0) { Tracker.RunEnded(__0); }
        }

        [HarmonyPatch(typeof(CoreGameEvents), "TriggerCoreRunOutro")]
        static class RunOutro
        {
            /// <summary>
            /// The same condition, reported for the outro separately from RunEnded.
            /// </summary>
            static void Postfix(ECoreRunEndCondition __0) { Tracker.RunOutro(__0); }
        }

        // What the post-run screen shows.
        [HarmonyPatch(typeof(UIEndScreen), "Setup")]
        static class EndScreen
        {
            static void Postfix(UIEndScreen __instance, ECoreRunEndCondition __0)
            {
                // isWin is read after Setup has run; a failed read is logged once under the
                // endscreen key.
                if (!Real.Is<UIEndScreen>(__instance)) { return; }
                try { Tracker.EndScreenShown(__0, __instance.isWin); }
                catch (Exception e) { Tracker.LogOnce("endscreen", "Could not read the end screen: " + e.Message); }
            }
        }

        // The health before the heal is read first, so the amount the player actually gets can be
        // worked out from the health before and after.
        [HarmonyPatch(typeof(Player), "Heal")]
        static class PlayerHeal
        {
            /// <summary>
            /// -1 marks a call on another class; the postfix acts only on values of 0 or more.
            /// </summary>
            static void Prefix(Player __instance, out long __state)
            {
                __state = Real.Is<Player>(__instance) ? Tracker.HpOf(__instance) : -1;
            }

            /// <summary>
            /// __0 and __1 are Heal's first argument and its EHealType, passed to Healed together
            /// with the health read before the heal.
            /// </summary>
            static void Postfix(Player __instance, long __0, EHealType __1, long __state)
            {
                if (__state >= 0) { Tracker.Healed(__instance, __state, __0, __1); }
            }
        }

        // The interest is measured on the wallet around the game's own call.
        [HarmonyPatch(typeof(QHandlerCurrencyInterest), "OnDropPodEnter")]
        static class Interest
        {
            /// <summary>
            /// The default Purse is what the finalizer gets for a refused instance or a failed
            /// read, and the finalizer acts only when the Purse's Ok is set.
            /// </summary>
            static void Prefix(QHandlerCurrencyInterest __instance, out Tracker.Purse __state)
            {
                __state = default(Tracker.Purse);
                if (!Real.Is<QHandlerCurrencyInterest>(__instance)) { return; }
                try { __state = Tracker.PurseOf(__instance.wallet); } catch (Exception) { }
            }

            /// <summary>
            /// A finalizer, so the wallet is measured again after OnDropPodEnter even if it throws;
            /// errors while reading it are swallowed, leaving the game's call unaffected.
            /// </summary>
            static void Finalizer(QHandlerCurrencyInterest __instance, Tracker.Purse __state)
            {
                if (!__state.Ok) { return; }
                try { Tracker.InterestPaid(__instance.wallet, __state); } catch (Exception) { }
            }
        }

        [HarmonyPatch]
        static class EnvExploder
        {
            /// <summary>
            /// Containing's scan runs here, when PatchClass calls TargetMethods, and Real.For
            /// records the classes it found under the key EnvExploder, which the prefix then passes
            /// to EnterEnv.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Real.For("EnvExploder", Containing(typeof(ExplosionWeaponHandler), "ActivateWeapon", "Explode", "FriendlyFire"));
            }
            /// <summary>
            /// Activation, explosion and friendly fire all count under the one display name
            /// Exploders.
            /// </summary>
            static void Prefix(object __instance, out string __state) { __state = EnterEnv(__instance, "EnvExploder", "Exploders"); }
            /// <summary>
            /// Called with whatever EnterEnv returned, so an entered environment is left even if
            /// the game's method throws.
            /// </summary>
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        [HarmonyPatch]
        static class EnvExplosivePlant
        {
            static IEnumerable<MethodBase> TargetMethods() { return Real.For("EnvExplosivePlant", Containing(typeof(ExplosivePlant), "Explode")); }
            static void Prefix(object __instance, out string __state) { __state = EnterEnv(__instance, "EnvExplosivePlant", "Explosive Plant"); }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        [HarmonyPatch]
        static class EnvExplosiveSpore
        {
            /// <summary>
            /// Same pattern as EnvExploder; the key given to Real.For has to match the one the
            /// prefix passes to EnterEnv.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() { return Real.For("EnvExplosiveSpore", Containing(typeof(Assets.Scripts.LevelGeneration.ExplosiveSpore), "Explode")); }
            static void Prefix(object __instance, out string __state) { __state = EnterEnv(__instance, "EnvExplosiveSpore", "Explosive Spore"); }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        [HarmonyPatch]
        static class EnvFallingIcicle
        {
            /// <summary>
            /// Every declared method with OnLand in its name is taken, plus any icicle coroutine
            /// named after one of them.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() { return Real.For("EnvFallingIcicle", Containing(typeof(Assets.Scripts.LevelGeneration.GlacialStrataFallingIcicle), "OnLand")); }
            static void Prefix(object __instance, out string __state) { __state = EnterEnv(__instance, "EnvFallingIcicle", "Falling Icicle"); }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        [HarmonyPatch]
        static class EnvDesertTwister
        {
            /// <summary>
            /// TickDamage is matched as a substring, like every part handed to Containing.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() { return Real.For("EnvDesertTwister", Containing(typeof(Assets.Scripts.LevelGeneration.DesertTwisterSystem), "TickDamage")); }
            static void Prefix(object __instance, out string __state) { __state = EnterEnv(__instance, "EnvDesertTwister", "Desert Twister"); }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        [HarmonyPatch]
        static class EnvHotRock
        {
            /// <summary>
            /// Tick matches every method name that contains it, not only a method named Tick.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() { return Real.For("EnvHotRock", Containing(typeof(Assets.Scripts.LevelGeneration.HotRockSystem), "Tick")); }
            static void Prefix(object __instance, out string __state) { __state = EnterEnv(__instance, "EnvHotRock", "Hot Rock"); }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        [HarmonyPatch]
        static class EnvRedVine
        {
            static IEnumerable<MethodBase> TargetMethods() { return Real.For("EnvRedVine", Containing(typeof(Assets.Scripts.LevelGeneration.RedVineSystem), "Tick")); }
            static void Prefix(object __instance, out string __state) { __state = EnterEnv(__instance, "EnvRedVine", "Red Vine"); }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        static class Blocks
        {
            /// <summary>
            /// Class pointer to display name, filled while Targets runs and read by Of through
            /// NameFrom.
            /// </summary>
            static readonly Dictionary<IntPtr, string> NameOf = new Dictionary<IntPtr, string>();

            /// <summary>The methods of every map block kind the game compiled, with the name of each kind
            /// remembered for its class.</summary>
            public static List<MethodBase> Targets()
            {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                List<MethodBase> found = new List<MethodBase>();
                int kinds = 0, skipped = 0;
                // Read once per search and tried on every block class name.
                List<string> biomes = BiomePrefixes();
                Type[] types;
                // GetTypes throws when some types fail to load, and the types that did load are
                // taken from the exception instead.
                try { types = typeof(Assets.Scripts.LevelGeneration.MineableBlock).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, delegate (Type x) { return x != null; }); }
                foreach (Type t in types)
                {
                    // Abstract block classes are not excluded here, so their declared methods are
                    // taken and their names remembered too.
                    if (!t.IsClass || t.ContainsGenericParameters || !typeof(Assets.Scripts.LevelGeneration.MineableBlock).IsAssignableFrom(t)) { continue; }
                    string name = Name(t.Name, biomes);
                    // Remembered before any method is checked, so the kind has its name even when
                    // all of its methods are left out.
                    Remember(NameOf, t, name);
                    kinds++;
                    foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                    {
                        if (!Plain(m)) { continue; }
                        // TakeDamage and DamageTweening are never patched on blocks.
                        if (m.Name == "TakeDamage" || m.Name == "DamageTweening") { continue; }
                        // A block's code may be one of the game's shared stubs rather than code of that
                        // kind's own.
                        if (!NativeCode.Hookable(m, t.Name, true)) { skipped++; continue; }
                        found.Add(m);
                    }
                    // Coroutine bodies too.
                    foreach (MethodInfo m in Coroutines(t, null))
                    {
                        if (!NativeCode.Hookable(m, t.Name, true)) { skipped++; continue; }
                        // The state machine class gets the kind's name too, because a coroutine's
                        // MoveNext runs on the machine object and NameFrom sees the machine's
                        // class.
                        Remember(NameOf, m.DeclaringType, name);
                        found.Add(m);
                    }
                }
                Plugin.L.LogInfo("Map block hooks: " + found.Count + " methods on " + kinds + " kinds of block (" + skipped
                    + " left out as code the game may share), found in " + sw.ElapsedMilliseconds + " ms");
                return found;
            }

            /// <summary>The kind a map block belongs to, being told the class as it ran.</summary>
            public static string Of(object o) { return NameFrom(NameOf, o); }

            /// <summary>The biome names, taken from the biome data classes.</summary>
            static List<string> BiomePrefixes()
            {
                // A failure keeps the names found so far, possibly none; with none, block names
                // are never shortened.
                List<string> names = new List<string>();
                try
                {
                    Type[] types;
                    try { types = typeof(BiomeData).Assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, delegate (Type x) { return x != null; }); }
                    foreach (Type t in types)
                    {
                        // Only subclasses named BiomeData followed by more text count; the nine
                        // characters of BiomeData are cut off, so BiomeDataDesert would give
                        // Desert.
                        if (t.IsSubclassOf(typeof(BiomeData)) && t.Name.StartsWith("BiomeData") && t.Name.Length > 9) { names.Add(t.Name.Substring(9)); }
                    }
                }
                catch (Exception) { }
                // Longest first, so a prefix that is itself a prefix of another is tried as that one.
                names.Sort(delegate (string a, string b) { return b.Length.CompareTo(a.Length); });
                return names;
            }

            /// <summary>A block's class name in words, with a biome prefix taken off when words remain.</summary>
            static string Name(string cls, List<string> biomes)
            {
                // Example with the biome Desert: DesertHotRock becomes Hot Rock, since HotRock
                // still splits into two words, but DesertRock stays Desert Rock, since Rock alone
                // is one word.
                foreach (string b in biomes)
                {
                    // The class name has to be strictly longer than the prefix.
                    if (!cls.StartsWith(b) || cls.Length <= b.Length) { continue; }
                    // Only the first matching prefix that leaves two or more words is removed;
                    // because the list is sorted longest first, a longer biome name is tried
                    // before a shorter one it begins with.
                    if (Words(cls.Substring(b.Length)).Contains(" ")) { cls = cls.Substring(b.Length); break; }
                }
                return Words(cls);
            }
        }

        /// <summary>Map blocks, told by what kind they are, so the damage done while a block's code runs
        /// is attributed to that block.</summary>
        static class BlockCode
        {
            static void Prefix(object __instance, out string __state)
            {
                // For a refused or unnamed instance the current BlockCtx is handed on, so
                // LeaveBlock receives the context that was already in force.
                string n = Real.Is(__instance, "BlockCode") ? Blocks.Of(__instance) : null;
                __state = n != null ? Tracker.EnterBlock(n) : Tracker.BlockCtx;
            }
            /// <summary>
            /// A finalizer, so the block is left on any exit from the game's method.
            /// </summary>
            static void Finalizer(string __state) { Tracker.LeaveBlock(__state); }
        }

        /// <summary>Pods and mission objects, named by their class.</summary>
        static class Missions
        {
            /// <summary>
            /// Class pointer to mission object name, for pods, Bobby classes, their state machines
            /// and the matching mission handler coroutines.
            /// </summary>
            static readonly Dictionary<IntPtr, string> NameOf = new Dictionary<IntPtr, string>();
            /// <summary>
            /// Both stay null until the first Search; a non-null landings list marks the search as
            /// done.
            /// </summary>
            static List<MethodBase> landings, rest;

            /// <summary>The landing methods of the pods. Their coroutines and compiler-made methods are
            /// filed with the rest.</summary>
            public static List<MethodBase> Landings() { Search(); return landings; }

            /// <summary>The other mission object methods.</summary>
            public static List<MethodBase> Targets() { Search(); return rest; }

            /// <summary>The mission object a pod or one of the other hooked objects belongs to.</summary>
            public static string Of(object o) { return NameFrom(NameOf, o); }

            static void Search()
            {
                // One search serves both PatchSearched groups; the second call returns at once
                // with the lists already built.
                if (landings != null) { return; }
                landings = new List<MethodBase>();
                rest = new List<MethodBase>();
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                int skipped = 0;
                Type[] types;
                try { types = typeof(SupplyPod).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, delegate (Type x) { return x != null; }); }
                List<string> mines = new List<string>();
                foreach (Type t in types)
                {
                    // Only top-level, non-generic MonoBehaviour classes are scanned here; their
                    // nested state machines are reached through Containing or Coroutines.
                    if (!t.IsClass || t.IsNested || t.ContainsGenericParameters || !typeof(MonoBehaviour).IsAssignableFrom(t)) { continue; }
                    // Classes whose names end in Pod, SupplyPod among them, are taken as pods, and
                    // their Land-named methods and coroutines are found with Containing.
                    if (t.Name.EndsWith("Pod"))
                    {
                        string named = Words(t.Name);
                        foreach (MethodBase m in Containing(t, "Land"))
                        {
                            // Filed under the declaring type, which for a MoveNext is the state
                            // machine, so Missions.Of finds the pod's name from either object.
                            // Lambdas (b__) and MoveNext go to rest, so only the pod's own landing
                            // methods log the Landed event, and the rest only attribute damage
                            // through MissionCode.
                            Remember(NameOf, m.DeclaringType, named);
                            (m.Name.Contains("b__") || m.Name == "MoveNext" ? rest : landings).Add(m);
                        }
                        continue;
                    }
                    // A Bobby class counts as a mission object as a whole: every plain method and
                    // coroutine is taken, under the name Names.Game makes from the class name in
                    // words.
                    if (t.Name.StartsWith("Bobby"))
                    {
                        string named = Names.Game(Words(t.Name));
                        // mines holds the names that mission handler coroutines are matched
                        // against below; Bobby is added once, however many classes start with it.
                        if (!mines.Contains("Bobby")) { mines.Add("Bobby"); }
                        foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                        {
                            if (!Plain(m)) { continue; }
                            if (!NativeCode.Hookable(m, t.Name, true)) { skipped++; continue; }
                            // Remember runs for each accepted method, so a Bobby class with no
                            // hookable methods gets no name.
                            Remember(NameOf, t, named);
                            rest.Add(m);
                        }
                        foreach (MethodInfo m in Coroutines(t, null))
                        {
                            if (!NativeCode.Hookable(m, t.Name, true)) { skipped++; continue; }
                            Remember(NameOf, m.DeclaringType, named); rest.Add(m);
                        }
                    }
                }
                // A second pass, after mines is complete: each top-level class ending in
                // MissionHandler gives up its coroutines whose names contain a mine name.
                foreach (Type t in types)
                {
                    if (!t.IsClass || t.IsNested || !t.Name.EndsWith("MissionHandler")) { continue; }
                    // The mission handlers' coroutines named after one of the objects found above.
                    foreach (string mine in mines)
                    {
                        foreach (MethodInfo m in Coroutines(t, new[] { mine }))
                        {
                            if (!NativeCode.Hookable(m, t.Name, true)) { skipped++; continue; }
                            // Named after the mine rather than the handler, so damage from the
                            // handler's coroutine counts for the mission object.
                            Remember(NameOf, m.DeclaringType, Names.Game(mine));
                            rest.Add(m);
                        }
                    }
                }
                Plugin.L.LogInfo("Mission object hooks: " + landings.Count + " pod landings and " + rest.Count + " other methods (" + skipped
                    + " left out as code the game may share), found in " + sw.ElapsedMilliseconds + " ms");
            }
        }

        static class MissionCode
        {
            static void Prefix(object __instance, out string __state)
            {
                // An instance of the recorded classes with a known name is entered as that
                // environment; otherwise the current EnvCtx is handed on unchanged.
                string n = Real.Is(__instance, "MissionCode") ? Missions.Of(__instance) : null;
                __state = n != null ? Tracker.EnterEnv(n) : Tracker.EnvCtx;
            }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        /// <summary>A pod landing names the mission object it belongs to.</summary>
        static class PodLanding
        {
            static void Prefix(object __instance, out string __state)
            {
                string n = Real.Is(__instance, "PodLanding") ? Missions.Of(__instance) : null;
                __state = n != null ? Tracker.EnterEnv(n) : Tracker.EnvCtx;
                // The Landed event is logged on entry, before the game's landing code runs, and
                // only for a named pod of the recorded classes.
                if (n != null) { Tracker.Event("pod", n + " Landed"); }
            }
            static void Finalizer(string __state) { Tracker.LeaveEnv(__state); }
        }

        /// <summary>Explosions tell which weapon caused them.</summary>
        [HarmonyPatch]
        static class Explosions
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // The prefix binds __0 as a WeaponHandler, so every overload of both names needs a
                // WeaponHandler as its first argument.
                return Methods(typeof(ExplosionHandler), "Explode", "ExplodeShrapnel");
            }

            static void Prefix(ExplosionHandler __instance, WeaponHandler __0, out Tracker.Blast __state)
            {
                // For another class the current blast is handed on, so LeaveExplosion receives the
                // blast that was already current.
                __state = Real.Is<ExplosionHandler>(__instance) ? Tracker.EnterExplosion(__0) : Tracker.CurrentBlast();
            }

            static void Finalizer(Tracker.Blast __state)
            {
                Tracker.LeaveExplosion(__state);
            }
        }

        [HarmonyPatch(typeof(ExplosionHandler), "DoMiningKillDamage")]
        static class MiningExplosion
        {
            static void Prefix(ExplosionHandler __instance, out Tracker.Blast __state)
            {
                // Entered with no weapon, since this prefix binds none.
                __state = Real.Is<ExplosionHandler>(__instance) ? Tracker.EnterExplosion(null) : Tracker.CurrentBlast();
            }

            static void Finalizer(Tracker.Blast __state)
            {
                Tracker.LeaveExplosion(__state);
            }
        }

        // The game's own state at every change. Postfix, so the value is what the game set.
        [HarmonyPatch(typeof(GameController), "UpdateGameState")]
        static class State
        {
            static void Postfix(GameController __instance, GameController.EGameState __0)
            {
                if (!Real.Is<GameController>(__instance)) { return; }
                // Gc is refreshed on every state change, before OnState runs.
                Tracker.Gc = __instance;
                Tracker.OnState(__0);
            }
        }

        [HarmonyPatch(typeof(CoreStatTracker), "OnPlayerDamageDone")]
        static class DamageDone
        {
            static void Prefix(CoreStatTracker __instance, PlayerDamageDoneArgs __0)
            {
                long t0 = Perf.T();
                // A prefix, so the damage args are passed on before the stat tracker's own
                // handling of them.
                if (Real.Is<CoreStatTracker>(__instance)) { Tracker.Damage(__0); }
                Perf.Add(Sec.Damage, t0);
            }
        }

        [HarmonyPatch(typeof(CoreGameEvents), "TriggerSecondaryObjectiveCompleted")]
        static class SecondaryDone
        {
            /// <summary>
            /// Logged under the secondary key each time the trigger runs.
            /// </summary>
            static void Postfix() { Tracker.Event("secondary", "Secondary Objective Completed"); }
        }

        [HarmonyPatch]
        static class ObjectiveDone
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // The instance is taken as object so the one postfix fits every overload of
                // OnObjectiveCompleted.
                return Methods(typeof(LevelObjectiveTracker), "OnObjectiveCompleted");
            }

            static void Postfix(object __instance)
            {
                if (Real.Is<LevelObjectiveTracker>(__instance)) { Tracker.Event("objective", "Main Objective Completed"); }
            }
        }

        [HarmonyPatch(typeof(CoreGameEvents), "TriggerStageBossSpawned")]
        static class BossSpawned
        {
            static void Postfix(StageBossSpawnArgs __0)
            {
                // The event is logged even when the argument turns out not to be
                // StageBossSpawnArgs; only reading the bosses depends on the check.
                Tracker.Event("boss", "Boss Spawned");
                // Here Real checks the argument object, since no instance is bound.
                if (!Real.Is<StageBossSpawnArgs>(__0)) { return; }
                try { Tracker.BossesSpawned(__0); }
                catch (Exception e) { Tracker.LogOnce("boss-args", "Could not read the boss spawn: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(CoreGameEvents), "TriggerPlayerEnteredDropPod")]
        static class PodEntered
        {
            static void Postfix() { Tracker.Event("pod", "Ended the Depth by entering the Drop Pod"); }
        }

        [HarmonyPatch(typeof(CoreStatTracker), "OnThreatLevel")]
        static class ThreatLevel
        {
            static void Prefix(CoreStatTracker __instance, int __0)
            {
                // __0 is the int passed to OnThreatLevel.
                if (Real.Is<CoreStatTracker>(__instance)) { Tracker.Threat(__0); }
            }
        }

        [HarmonyPatch(typeof(MinionGrower), "Inject")]
        static class GrowerInject
        {
            /// <summary>
            /// __2 is Inject's third argument; the grower is kept once the instance passes, and the
            /// run settings only if that argument is really a RunSettingsManager.
            /// </summary>
            static void Postfix(MinionGrower __instance, RunSettingsManager __2)
            {
                if (!Real.Is<MinionGrower>(__instance)) { return; }
                Tracker.Grower = __instance;
                if (Real.Is<RunSettingsManager>(__2)) { Tracker.RunSettings = __2; }
            }
        }

        [HarmonyPatch(typeof(MinionGrower), "Awake")]
        static class GrowerAwake
        {
            static void Postfix(MinionGrower __instance)
            {
                // Awake sets Grower as well, so either call keeps it current.
                if (Real.Is<MinionGrower>(__instance)) { Tracker.Grower = __instance; }
            }
        }

        [HarmonyPatch(typeof(CoreStatTracker), "OnCoreRunStarted")]
        static class CoreStarted
        {
            static void Postfix(CoreStatTracker __instance)
            {
                // A postfix, so EnsureRun comes after the stat tracker's own run start handling.
                if (Real.Is<CoreStatTracker>(__instance)) { Tracker.EnsureRun(); }
            }
        }

        [HarmonyPatch(typeof(CoreStatTracker), "OnArtifactEquipped")]
        static class ArtifactEquipped
        {
            static void Prefix(CoreStatTracker __instance, PlayerArtifactEquippedArgs __0)
            {
                if (!Real.Is<CoreStatTracker>(__instance)) { return; }
                // The hook is counted before the title is read, so a failed read still counts the
                // call and drops only the event.
                Hooks.H(Tracker.Hk.ArtifactEquipped);
                try { Tracker.Event("artifact", "Artifact: " + __0.ArtifactSkillData.Title); } catch (Exception) { }
            }
        }

        // Holds the object the game gets the run state from.
        [HarmonyPatch(typeof(RunStateManager), "Inject")]
        static class RsmInject
        {
            /// <summary>
            /// Inject and OnCoreRunStarted both set Rsm, so the manager seen last is the one kept.
            /// </summary>
            static void Postfix(RunStateManager __instance) { if (Real.Is<RunStateManager>(__instance)) { Tracker.Rsm = __instance; } }
        }

        [HarmonyPatch(typeof(RunStateManager), "OnCoreRunStarted")]
        static class RsmStarted
        {
            static void Postfix(RunStateManager __instance) { if (Real.Is<RunStateManager>(__instance)) { Tracker.Rsm = __instance; } }
        }

        /// <summary>Every critical roll.</summary>
        [HarmonyPatch(typeof(Assets.Scripts.CombatUtils), "GetIsCrit")]
        static class IsCrit
        {
            /// <summary>
            /// No instance is bound: every GetIsCrit call passes its result, its float and its two
            /// double arguments to Roll.
            /// </summary>
            static void Postfix(bool __result, float __0, double __1, double __2)
            {
                long t0 = Perf.T();
                Tracker.Roll(__result, __0, __1, __2);
                Perf.Add(Sec.Roll, t0);
            }
        }

        [HarmonyPatch(typeof(WeaponHandler), "GetTotalDamage")]
        static class TotalDamage
        {
            /// <summary>
            /// RollSuper is cleared before every GetTotalDamage call, whatever the class, so a
            /// value left over from an earlier call is not read by this one.
            /// </summary>
            static void Prefix() { Tracker.RollSuper = false; }

            static void Postfix(WeaponHandler __instance, bool __0, Enemy __1)
            {
                long t0 = Perf.T();
                // __0 and __1 are the bool and Enemy arguments of GetTotalDamage.
                if (Real.Is<WeaponHandler>(__instance)) { Tracker.WeaponRoll(__instance, __0, __1); }
                Perf.Add(Sec.Roll, t0);
            }
        }

        [HarmonyPatch(typeof(WeaponHandler), "Init")]
        static class WeaponInit
        {
            static void Postfix(WeaponHandler __instance)
            {
                if (Real.Is<WeaponHandler>(__instance)) { Tracker.Weapon(__instance); }
            }
        }

        [HarmonyPatch(typeof(WeaponHandler), "OnDestroy")]
        static class WeaponDestroy
        {
            static void Prefix(WeaponHandler __instance)
            {
                // A prefix, so the weapon is forgotten before OnDestroy's own code runs.
                if (Real.Is<WeaponHandler>(__instance)) { Tracker.WeaponGone(__instance); }
            }
        }

        [HarmonyPatch(typeof(WeaponHandler), "TrackStatusEffects")]
        static class WeaponStatus
        {
            static void Postfix(WeaponHandler __instance, int __0)
            {
                long t0 = Perf.T();
                // __0 is the int passed to TrackStatusEffects.
                if (Real.Is<WeaponHandler>(__instance)) { Tracker.WeaponTracked(__instance, __0); }
                Perf.Add(Sec.Status, t0);
            }
        }

        /// <summary>
        /// Only the overload taking (EStatusEffect, int) is patched.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffectHandler), "Apply", new[] { typeof(EStatusEffect), typeof(int) })]
        static class StatusApply
        {
            static void Prefix(StatusEffectHandler __instance, out bool __state)
            {
                __state = Real.Is<StatusEffectHandler>(__instance);
                // Opens a freeze frame, so FrozenStarts does not count a frozen coroutine started
                // within this Apply call.
                if (__state) { Freezes.Enter(__instance); }
            }
            // Runs only when Apply returns normally; Names.Stat turns the enum into the name
            // passed to StatusApplied.
            static void Postfix(EStatusEffect __0, int __1, bool __state)
            {
                if (!__state) { return; }
                long t0 = Perf.T();
                Tracker.StatusApplied(Names.Stat(__0), __1);
                Perf.Add(Sec.Status, t0);
            }
            // Leave closes the frame with the method name as its path, whether or not Apply threw.
            static void Finalizer(StatusEffectHandler __instance, bool __state) { if (__state) { Freezes.Leave(__instance, "Apply"); } }
        }

        // The status effect spreading methods.
        [HarmonyPatch]
        static class StatusSpread
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Every plain declared method with Spread in its name; these targets skip
                // Hookable, so only Claim stands between them and shared code.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(StatusEffectHandler)))
                {
                    if (!m.Name.Contains("Spread") || !Plain(m)) { continue; }
                    yield return m;
                }
            }
            static void Prefix(StatusEffectHandler __instance, out bool __state)
            {
                __state = Real.Is<StatusEffectHandler>(__instance);
                // SpreadEnter and SpreadLeave bracket the spread only for the hooked class.
                if (__state) { Tracker.SpreadEnter(); }
            }
            static void Finalizer(bool __state) { if (__state) { Tracker.SpreadLeave(); } }
        }

        /// <summary>Freeze calls tracked per status handler, so a nested call is not counted again.
        /// The frozen state at entry is kept with each open call.</summary>
        static partial class Freezes
        {
            /// <summary>
            /// Enemy holds the handler's pointer, Depth the number of nested open calls on it, and
            /// Was whether it was frozen at the first of them.
            /// </summary>
            struct Frame { public IntPtr Enemy; public int Depth; public bool Was; }
            /// <summary>
            /// A fixed stack of 16 frames with open as its height; beyond 16 distinct handlers at
            /// once, further ones are not tracked.
            /// </summary>
            static readonly Frame[] Open = new Frame[16];
            static int open;

            public static void Enter(StatusEffectHandler h)
            {
                IntPtr p;
                // A handler whose pointer cannot be read is not tracked at all.
                try { p = h.Pointer; } catch (Exception) { return; }
                // Searched from the top, so a nested call joins the frame already open for that
                // handler; for example, Apply followed by AttemptFreeze on one handler leaves one
                // frame with Depth 2.
                for (int i = open - 1; i >= 0; i--)
                {
                    if (Open[i].Enemy == p) { Open[i].Depth++; return; }
                }
                // When the stack is full the call goes untracked, and Inside returns false for
                // that handler.
                if (open >= Open.Length) { return; }
                // If IsFrozen cannot be read, the handler is taken as already frozen.
                bool was = true;
                try { was = h.IsFrozen; } catch (Exception) { }
                Open[open++] = new Frame { Enemy = p, Depth = 1, Was = was };
            }

            /// <summary>
            /// True while any open frame belongs to the handler, whatever its depth.
            /// </summary>
            public static bool Inside(StatusEffectHandler h)
            {
                IntPtr p;
                try { p = h.Pointer; } catch (Exception) { return false; }
                for (int i = 0; i < open; i++)
                {
                    if (Open[i].Enemy == p) { return true; }
                }
                return false;
            }

            /// <summary>
            /// Logs the path the first time a freeze is seen through it, and reports a started
            /// freeze to Tracker every time.
            /// </summary>
            public static void Count(string path)
            {
                if (Tracker.FirstTime("freeze", path)) { Plugin.L.LogInfo("Freeze seen through " + path); }
                Tracker.FreezeStarted();
            }
        }

        [HarmonyPatch(typeof(StatusEffectHandler), "AttemptFreeze")]
        static class FreezeAttempt
        {
            /// <summary>
            /// AttemptFreeze and DoFreeze open frames the same way Apply does, each closing with
            /// its own path name.
            /// </summary>
            static void Prefix(StatusEffectHandler __instance, out bool __state)
            {
                __state = Real.Is<StatusEffectHandler>(__instance);
                if (__state) { Freezes.Enter(__instance); }
            }
            static void Finalizer(StatusEffectHandler __instance, bool __state) { if (__state) { Freezes.Leave(__instance, "AttemptFreeze"); } }
        }

        [HarmonyPatch(typeof(StatusEffectHandler), "DoFreeze")]
        static class FreezeDo
        {
            static void Prefix(StatusEffectHandler __instance, out bool __state)
            {
                __state = Real.Is<StatusEffectHandler>(__instance);
                if (__state) { Freezes.Enter(__instance); }
            }
            static void Finalizer(StatusEffectHandler __instance, bool __state) { if (__state) { Freezes.Leave(__instance, "DoFreeze"); } }
        }

        /// <summary>The coroutine the game runs while an enemy is frozen, counted when it starts outside
        /// any tracked freeze call.</summary>
        [HarmonyPatch]
        static class FrozenStarts
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Methods(typeof(StatusEffectHandler), "IEFrozen");
            }

            static void Postfix(StatusEffectHandler __instance)
            {
                // Counted through the IEFrozen path only when no Apply, AttemptFreeze or DoFreeze
                // call is open for that handler, which catches freezes started some other way.
                if (Real.Is<StatusEffectHandler>(__instance) && !Freezes.Inside(__instance)) { Freezes.Count("IEFrozen"); }
            }
        }

        [HarmonyPatch]
        static class StatusContext
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Methods(typeof(WeaponHandler), "ApplyStatusEffects");
            }

            static void Prefix(WeaponHandler __instance, out StatusFrame __state)
            {
                // For another class the current status frame is handed on, so PopStatus gets back
                // the frame that was current.
                if (!Real.Is<WeaponHandler>(__instance)) { __state = Tracker.CurrentStatus(); return; }
                H(Tracker.Hk.StatusCtx);
                // false marks the weapon's main status effects; StatusExtraContext pushes with
                // true for the others.
                __state = Tracker.PushStatus(__instance, false);
            }

            static void Finalizer(StatusFrame __state)
            {
                // Runs on every exit with the frame from the prefix, so each push is matched by a
                // pop.
                Tracker.PopStatus(__state);
            }
        }

        /// <summary>The same for the weapon's other status effects.</summary>
        [HarmonyPatch]
        static class StatusExtraContext
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Methods(typeof(WeaponHandler), "ApplyOtherStatusEffects");
            }

            static void Prefix(WeaponHandler __instance, out StatusFrame __state)
            {
                if (!Real.Is<WeaponHandler>(__instance)) { __state = Tracker.CurrentStatus(); return; }
                H(Tracker.Hk.StatusCtx);
                __state = Tracker.PushStatus(__instance, true);
            }

            static void Finalizer(StatusFrame __state)
            {
                Tracker.PopStatus(__state);
            }
        }

        /// <summary>Every weapon level change.</summary>
        [HarmonyPatch(typeof(WeaponHandler), "AddWeaponLevel")]
        static class WeaponLevel
        {
            static void Postfix(WeaponHandler __instance)
            {
                if (!Real.Is<WeaponHandler>(__instance)) { return; }
                // Read after AddWeaponLevel has run, so the event shows the new level, as in Title
                // Level: 3.
                try { Tracker.Event("level", __instance.Data.Title + " Level: " + __instance.WeaponLevel); } catch (Exception) { }
            }
        }

        /// <summary>Every overclock the game applies.</summary>
        [HarmonyPatch(typeof(WeaponHandler), "AddOverclock")]
        static class Overclock
        {
            static void Postfix(WeaponHandler __instance, AOverclockData __0)
            {
                if (!Real.Is<WeaponHandler>(__instance)) { return; }
                try { Tracker.Event("overclock", __instance.Data.Title + " Overclock: " + OverclockTitle(__0)); } catch (Exception) { }
            }

            static string OverclockTitle(AOverclockData oc)
            {
                // The title may throw or be blank, and either way the asset name is used instead.
                string t = null;
                try { t = oc.Title; } catch (Exception) { }
                // A present title is trimmed; with a blank title, an asset named Fast_Reload gives
                // Fast Reload.
                if (!string.IsNullOrWhiteSpace(t)) { return t.Trim(); }
                // Without a title, the asset name is shown.
                return ((UnityEngine.Object)oc).name.Replace('_', ' ');
            }
        }

        [HarmonyPatch(typeof(Player), "EquipBoscoWeapon")]
        static class BoscoEquip
        {
            static void Prefix(Player __instance, out bool __state)
            {
                __state = Real.Is<Player>(__instance);
                // Boscoing stays set only while the equip runs, and the finalizer clears it on any
                // exit, a throw included.
                if (!__state) { return; }
                Hooks.H(Tracker.Hk.BoscoEquip);
                Tracker.Boscoing = true;
            }
            static void Finalizer(bool __state) { if (__state) { Tracker.Boscoing = false; } }
        }

        [HarmonyPatch(typeof(Player), "EquipBoscoStarterWeapon")]
        static class BoscoStarter
        {
            static void Prefix(Player __instance, out bool __state)
            {
                // Sets the same flag as BoscoEquip, but counts no hook hit.
                __state = Real.Is<Player>(__instance);
                if (__state) { Tracker.Boscoing = true; }
            }
            static void Finalizer(bool __state) { if (__state) { Tracker.Boscoing = false; } }
        }

        /// <summary>The player's melee methods.</summary>
        [HarmonyPatch(typeof(Player), "TryBonk")]
        static class Bonk
        {
            /// <summary>
            /// TryBonk, TryMine and OnCollisionEnter each bracket their call as melee, and each
            /// finalizer leaves only what EnterMelee entered.
            /// </summary>
            static void Prefix(Player __instance, out bool __state) { __state = EnterMelee(__instance, Tracker.Hk.Bonk); }
            static void Finalizer(bool __state) { if (__state) { Tracker.Leave(); } }
        }

        [HarmonyPatch(typeof(Player), "TryMine")]
        static class Mine
        {
            static void Prefix(Player __instance, out bool __state) { __state = EnterMelee(__instance, Tracker.Hk.Mine); }
            static void Finalizer(bool __state) { if (__state) { Tracker.Leave(); } }
        }

        [HarmonyPatch(typeof(Player), "OnCollisionEnter")]
        static class Collision
        {
            static void Prefix(Player __instance, out bool __state) { __state = EnterMelee(__instance, Tracker.Hk.Collision); }
            static void Finalizer(bool __state) { if (__state) { Tracker.Leave(); } }
        }


        static class Artifacts
        {
            // The artifact data property of each artifact class, and the owner property of each of
            // their coroutine state machines.
            static readonly Dictionary<Type, PropertyInfo> DataOf = new Dictionary<Type, PropertyInfo>();
            static readonly Dictionary<Type, PropertyInfo> OwnerOf = new Dictionary<Type, PropertyInfo>();

            /// <summary>What an artifact is, read once per game object.</summary>
            sealed class Info { public string Name; public int Type = -1; }
            /// <summary>
            /// Artifact object pointer to what was read from it; emptied by Forget at each new run
            /// and whenever a new object arrives with more than 500 already stored.
            /// </summary>
            static readonly Dictionary<IntPtr, Info> Known = new Dictionary<IntPtr, Info>();

            /// <summary>
            /// For each data class, its DamageType property or null, looked up once.
            /// </summary>
            static readonly Dictionary<Type, PropertyInfo> TypeOf = new Dictionary<Type, PropertyInfo>();

            /// <summary>The methods of every artifact class the game compiled, whose artifact is known
            /// from its data property.</summary>
            public static List<MethodBase> Targets()
            {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                List<MethodBase> found = new List<MethodBase>();
                int kinds = 0, skipped = 0;
                Type[] types;
                try { types = typeof(AbstractArtifactTrigger).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, delegate (Type x) { return x != null; }); }
                foreach (Type t in types)
                {
                    // Candidates are concrete, non-generic classes with Artifact in their name and
                    // a public ArtifactSkillData property.
                    if (!t.IsClass || t.IsAbstract || t.ContainsGenericParameters || t.Name.IndexOf("Artifact") < 0) { continue; }
                    PropertyInfo p = DataProperty(t);
                    if (p == null) { continue; }
                    // Accepted when the class derives from AbstractArtifactTrigger; otherwise its
                    // data must be a ClassArtifactData and one of its methods must take both that
                    // data and a Player.
                    if (!typeof(AbstractArtifactTrigger).IsAssignableFrom(t) && (!typeof(ClassArtifactData).IsAssignableFrom(p.PropertyType) || !SetUpOnPlayer(t, p.PropertyType))) { continue; }
                    DataOf[t] = p;
                    kinds++;
                    foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                    {
                        if (!Plain(m)) { continue; }
                        if (!NativeCode.Hookable(m, t.Name, true)) { skipped++; continue; }
                        found.Add(m);
                    }
                    foreach (MethodInfo m in Coroutines(t, null))
                    {
                        // __4__this is the state machine's reference to the object that started
                        // it; without it Enter could not find the artifact, so the machine is left
                        // out.
                        PropertyInfo owner = PropertyOf(m.DeclaringType, "__4__this");
                        if (owner == null) { continue; }
                        if (!NativeCode.Hookable(m, t.Name, true)) { skipped++; continue; }
                        // OwnerOf is filled only for machines that pass Hookable.
                        OwnerOf[m.DeclaringType] = owner;
                        found.Add(m);
                    }
                }
                Plugin.L.LogInfo("Artifact hooks: " + found.Count + " methods on " + kinds + " artifacts (" + skipped
                    + " left out as code the game may share), found in " + sw.ElapsedMilliseconds + " ms");
                return found;
            }

            /// <summary>Forgets every remembered artifact.</summary>
            public static void Forget() { Known.Clear(); }

            /// <summary>True when a method of the class takes both the data and the player, which is how
            /// the game sets these up for the player.</summary>
            static bool SetUpOnPlayer(Type t, Type data)
            {
                // Each method is judged on its own: the data type and Player must both be among
                // the parameters of one method, as in a method taking (data, player).
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                {
                    bool d = false, p = false;
                    foreach (ParameterInfo x in m.GetParameters())
                    {
                        // Exact type match, so a parameter of a base or derived data type does not
                        // count.
                        if (x.ParameterType == data) { d = true; }
                        else if (x.ParameterType == typeof(Player)) { p = true; }
                    }
                    if (d && p) { return true; }
                }
                return false;
            }

            static PropertyInfo DataProperty(Type t)
            {
                // The first public, non-indexed instance property whose type is ArtifactSkillData
                // or derived from it; inherited properties are included.
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (p.GetIndexParameters().Length == 0 && typeof(ArtifactSkillData).IsAssignableFrom(p.PropertyType)) { return p; }
                }
                return null;
            }

            /// <summary>Enters the artifact an artifact code method belongs to, or returns false when it
            /// cannot be told.</summary>
            public static bool Enter(object o)
            {
                Il2CppObjectBase b = o as Il2CppObjectBase;
                if (b == null) { return false; }
                // The wrapper type of the object, which must be a class recorded in DataOf or
                // OwnerOf for the artifact to be found.
                Type t = o.GetType();
                // A coroutine's method runs on its state machine; the artifact is found through the
                // machine's owner property.
                PropertyInfo owner;
                if (OwnerOf.TryGetValue(t, out owner))
                {
                    // A failed owner read or a null owner means the artifact cannot be told.
                    try { b = owner.GetValue(o) as Il2CppObjectBase; } catch (Exception) { return false; }
                    if (b == null) { return false; }
                    t = b.GetType();
                }
                IntPtr p;
                try { p = b.Pointer; } catch (Exception) { return false; }
                Info i;
                // Keyed by the artifact object's pointer, so each object is read once per run.
                if (!Known.TryGetValue(p, out i))
                {
                    i = Read(b, t);
                    // A failed read is not stored, so it is tried again on the next call.
                    if (i.Name == null) { return false; }
                    // Cleared all at once rather than trimmed when a new object arrives with more
                    // than 500 already stored.
                    if (Known.Count > 500) { Known.Clear(); }
                    Known[p] = i;
                }
                // Counted and entered only once an artifact name is known; the caller's finalizer
                // leaves it.
                H(Tracker.Hk.Artifact);
                Tracker.EnterArtifact(i.Name, i.Type);
                return true;
            }

            static Info Read(Il2CppObjectBase b, Type t)
            {
                Info r = new Info();
                PropertyInfo p;
                // A class missing from DataOf gives an empty Info, which Enter treats as unknown.
                if (!DataOf.TryGetValue(t, out p)) { return r; }
                try
                {
                    ASkillData d = p.GetValue(b) as ASkillData;
                    if (d == null) { return r; }
                    // An empty title falls back to the class name.
                    r.Name = string.IsNullOrEmpty(d.Title) ? t.Name : d.Title;
                    // A failure in Icons.Remember does not stop the name from being used.
                    try { Icons.Remember(r.Name, d.Icon); } catch (Exception) { }
                    Type dataType = ((Il2CppObjectBase)d).GetType();
                    PropertyInfo dt;
                    // The lookup result is stored even when null, so data classes without
                    // DamageType are not searched again.
                    if (!TypeOf.TryGetValue(dataType, out dt)) { TypeOf[dataType] = dt = PropertyOf(dataType, "DamageType"); }
                    // Used only when the property really is an EDamageType; Names.Dmg gives the
                    // index into Names.Damage, and Type stays -1 otherwise.
                    if (dt != null && dt.PropertyType == typeof(EDamageType)) { r.Type = Names.Dmg((EDamageType)dt.GetValue(d)); }
                    // Logged once per artifact name.
                    if (Tracker.FirstTime("artifact", r.Name)) { Plugin.L.LogInfo("Artifact " + r.Name + " (" + t.Name + ")" + (r.Type >= 0 ? ", " + Names.Damage[r.Type] : "")); }
                }
                catch (Exception) { }
                // A failure after Name has been set still returns that name, so the artifact still
                // counts.
                return r;
            }
        }

        static class ArtifactCode
        {
            /// <summary>
            /// Enter is tried only for instances of the recorded classes, and only its true result
            /// makes the finalizer call Leave.
            /// </summary>
            static void Prefix(object __instance, out bool __state) { __state = Real.Is(__instance, "ArtifactCode") && Artifacts.Enter(__instance); }
            static void Finalizer(bool __state) { if (__state) { Tracker.Leave(); } }
        }

        [HarmonyPatch]
        static class ZoneCreated
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Every Init overload of GroundZone.
                return Methods(typeof(GroundZone), "Init");
            }

            static void Postfix(GroundZone __instance)
            {
                if (!Real.Is<GroundZone>(__instance)) { return; }
                H(Tracker.Hk.ZoneInit);
                // Each new zone of the hooked class is handed to Tracker.OwnZone.
                Tracker.OwnZone(__instance);
            }
        }

        // The ground zone ticks, applied only once needed.
        [HarmonyPatch]
        static class ZoneTick
        {
            /// <summary>
            /// Patched only through EnsureZoneTick, since Apply skips this class; every Update
            /// overload of GroundZone is taken.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() { return Methods(typeof(GroundZone), "Update"); }

            static void Prefix(GroundZone __instance, out bool __state)
            {
                if (!Real.Is<GroundZone>(__instance)) { __state = false; return; }
                H(Tracker.Hk.ZoneTick);
                // EnterZone decides whether the tick is entered, and only its true result makes
                // the finalizer call Leave.
                __state = Tracker.EnterZone(__instance);
            }

            static void Finalizer(bool __state) { if (__state) { Tracker.Leave(); } }
        }

        // Projectiles are owned when they are shot, and their damage is attributed while they hit.
        [HarmonyPatch]
        static class ProjectileFired
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Methods(typeof(Projectile), "Shoot");
            }

            static void Postfix(Projectile __instance)
            {
                if (!Real.Is<Projectile>(__instance)) { return; }
                H(Tracker.Hk.ProjFired);
                // Owned after Shoot has returned.
                Tracker.OwnProjectile(__instance);
            }
        }

        [HarmonyPatch]
        static class ProjectileHitting
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return Methods(typeof(Projectile), "ProjectileHit");
            }

            static void Prefix(Projectile __instance, out bool __state)
            {
                __state = Real.Is<Projectile>(__instance);
                if (!__state) { return; }
                H(Tracker.Hk.ProjHit);
                // EnterProjectile is paired with Leave in the finalizer, so a hit's damage is
                // attributed only while ProjectileHit runs.
                Tracker.EnterProjectile(__instance);
            }

            static void Finalizer(bool __state)
            {
                if (__state) { Tracker.Leave(); }
            }
        }
    }
}
