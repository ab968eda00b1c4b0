using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace DamageTracker;

/// <summary>
/// Native engine functions found by name in IL2CPP's ICall table.
/// </summary>
internal static class ICall
{
    /// <summary>
    /// The first of the names that resolves, as a delegate, or null when none does. Callers rely
    /// on the null to take their fallbacks, so this never throws.
    /// </summary>
    public static T Find<T>(params string[] names) where T : Delegate
    {
        foreach (string n in names)
        {
            try
            {
                IntPtr p = IL2CPP.il2cpp_resolve_icall(n);
                if (p != IntPtr.Zero) return Marshal.GetDelegateForFunctionPointer<T>(p);
            }
            catch (Exception) { }
        }
        return null;
    }
}
