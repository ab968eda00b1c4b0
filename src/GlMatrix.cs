using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Runtime;

namespace DamageTracker;

/// <summary>
/// Calls GL.PushMatrix, GL.PopMatrix and GL.LoadPixelMatrix by address,
/// found through IL2CPP's ICall table.
/// </summary>
internal static class GlMatrix
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoidFn();

    /// <summary>
    /// All three are looked up together on first access, and any of them can be null.
    /// </summary>
    private static readonly Lazy<(VoidFn Push, VoidFn Pop, VoidFn Reset)> Fns = new(() =>
        (ICall.Find<VoidFn>("UnityEngine.GL::PushMatrix"),
         ICall.Find<VoidFn>("UnityEngine.GL::PopMatrix"),
         ICall.Find<VoidFn>("UnityEngine.GL::LoadPixelMatrix")));

    /// <summary>True when all three methods resolved in this IL2CPP build.</summary>
    public static bool Available =>
        Fns.Value.Push != null && Fns.Value.Pop != null && Fns.Value.Reset != null;

    /// <summary>
    /// There is no null check here, so callers check Available first. Every Push needs a matching
    /// Pop.
    /// </summary>
    public static void Push()
    {
        Fns.Value.Push();
    }

    public static void Pop()
    {
        Fns.Value.Pop();
    }

    /// <summary>
    /// Loads a pixel-space matrix, so drawing coordinates are screen pixels.
    /// </summary>
    public static void LoadPixelMatrix()
    {
        // Replaces the current matrix, so call it between Push and Pop to get the old one back.
        Fns.Value.Reset();
    }
}
