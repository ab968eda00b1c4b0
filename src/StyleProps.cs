using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace DamageTracker;

/// <summary>
/// Writes a GUIStyle property by calling the runtime's native setter by address,
/// found through IL2CPP's ICall table.
/// </summary>
internal static class StyleProps
{
    // void UnityEngine.GUIStyle.set_clipping_Injected(intptr_t self, TextClipping value)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetIntFn(IntPtr self, int value);

    /// <summary>
    /// Looked up once, on first use. The injected name is tried first, then the plain one. With
    /// neither, the result is null.
    /// </summary>
    private static readonly Lazy<SetIntFn> SetClippingFn = new(() =>
        ICall.Find<SetIntFn>(
            "UnityEngine.GUIStyle::set_clipping_Injected",
            "UnityEngine.GUIStyle::set_clipping"));

    private static bool clippingOff;

    /// <summary>
    /// Sets the clipping of s. When the setter is missing or the value does not
    /// stick, logs a warning once and stops trying.
    /// </summary>
    public static void SetClipping(GUIStyle s, TextClipping c)
    {
        if (clippingOff)
        {
            return;
        }
        SetIntFn set = SetClippingFn.Value;
        if (set != null)
        {
            set(s.m_Ptr, (int)c);
            // Read back through the managed getter to check that the write took effect.
            if (s.clipping == c)
            {
                return;
            }
        }
        // From here on every call returns at once, so the warning is logged only once.
        clippingOff = true;
        Plugin.L.LogWarning("GUIStyle.clipping cannot be set in this game version, " +
            "text keeps the default clipping");
    }
}
