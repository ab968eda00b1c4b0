using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace DamageTracker
{
    internal static partial class Hooks
    {
        /// <summary>Keys the class of a type by its class pointer, which NameFrom reads back from an object.</summary>
        static void Remember(Dictionary<IntPtr, string> names, Type t, string name)
        {
            try
            {
                IntPtr k = Il2CppClassPointerStore.GetNativeClassPointer(t);
                if (k != IntPtr.Zero) { names[k] = name; }
            }
            catch (Exception) { }
        }

        static partial class Real
        {
            /// <summary>A check for the classes of the types. It runs in static initializers, so it never throws.</summary>
            static Check Make(string name, IEnumerable<Type> types)
            {
                Check c = new Check { Name = name };
                foreach (Type t in types)
                {
                    try
                    {
                        IntPtr k = Il2CppClassPointerStore.GetNativeClassPointer(t);
                        if (k != IntPtr.Zero && !c.Want.Contains(k)) { c.Want.Add(k); }
                    }
                    catch (Exception) { }
                }
                lock (All) { All.Add(c); }
                return c;
            }

            /// <summary>True when the object's class is one of the wanted classes or a subclass of one.
            /// Each class is decided once; a call for another class is counted as ignored.</summary>
            static bool Is(object o, Check c)
            {
                if (c == null || !(o is Il2CppObjectBase b)) { return false; }
                IntPtr k;
                try { k = Marshal.ReadIntPtr(b.Pointer); } catch (Exception) { return false; }
                // With no class to check against, every call is taken.
                if (c.Want.Count == 0) { return true; }
                lock (c)
                {
                    if (c.Ok.Contains(k)) { return true; }
                    if (!c.Bad.Contains(k))
                    {
                        bool ok = false;
                        try
                        {
                            for (IntPtr p = k; p != IntPtr.Zero && !ok; p = IL2CPP.il2cpp_class_get_parent(p)) { ok = c.Want.Contains(p); }
                        }
                        catch (Exception) { }
                        if (ok) { c.Ok.Add(k); return true; }
                        c.Bad.Add(k);
                        Note("Ignoring " + c.Name + " hook calls for " + ClassName(k) + ", which shares its code");
                    }
                    c.Ignored++;
                    return false;
                }
            }
        }

        static partial class NativeCode
        {
            /// <summary>The median code address of a class's methods, 0 when none has native code.
            /// The median keeps a few shared stubs from moving it.</summary>
            static long Center(Type layout)
            {
                long c;
                if (Centers.TryGetValue(layout, out c)) { return c; }
                List<long> at = new List<long>();
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(layout))
                {
                    string why;
                    IntPtr code = Code(m, out why);
                    if (code != IntPtr.Zero) { at.Add(code.ToInt64()); }
                }
                at.Sort();
                c = at.Count > 0 ? at[at.Count / 2] : 0;
                Centers[layout] = c;
                return c;
            }
        }

        static partial class Freezes
        {
            /// <summary>Closes the frame Enter opened. At the outermost call, a handler that was not
            /// frozen before and is now counts as one freeze.</summary>
            public static void Leave(StatusEffectHandler h, string path)
            {
                IntPtr p;
                try { p = h.Pointer; } catch (Exception) { return; }
                int i = open - 1;
                while (i >= 0 && Open[i].Enemy != p) { i--; }
                if (i < 0 || --Open[i].Depth > 0) { return; }
                bool now = false;
                try { now = h.IsFrozen; } catch (Exception) { }
                bool was = Open[i].Was;
                for (int j = i; j < open - 1; j++) { Open[j] = Open[j + 1]; }
                open--;
                if (!was && now) { Count(path); }
            }
        }
    }
}
