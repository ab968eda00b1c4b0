// Stand-in for Il2CppInterop, the layer through which the mod loader lets managed code reach the
// game's IL2CPP objects. Every wrapped object owns a small native block whose first word is its
// class pointer; each managed type gets one class pointer with its name and parent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        readonly IntPtr pointer;

        /// <summary>A new object of this managed type, with a native block of its own.</summary>
        public Il2CppObjectBase() { pointer = IL2CPP.il2cpp_object_new(Il2CppClassPointerStore.GetNativeClassPointer(GetType())); }

        public Il2CppObjectBase(IntPtr pointer) { this.pointer = pointer; }

        /// <summary>Set by the host when the game has destroyed the object behind this wrapper.</summary>
        public bool WasCollected { get; set; }

        public IntPtr Pointer
        {
            get
            {
                if (WasCollected) { throw new ObjectCollectedException("Object was garbage collected in IL2CPP domain"); }
                return pointer;
            }
        }

        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)Items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) { return items == null ? null : new Il2CppStructArray<T>(items); }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public class ObjectCollectedException : Exception
    {
        public ObjectCollectedException(string message) : base(message) { }
    }

    /// <summary>One native class block per managed type: word 0 the name (ANSI), word 1 the parent.</summary>
    public static class Il2CppClassPointerStore
    {
        static readonly Dictionary<Type, IntPtr> Classes = new Dictionary<Type, IntPtr>();

        public static IntPtr GetNativeClassPointer(Type type)
        {
            if (type == null || type == typeof(object)) { return IntPtr.Zero; }
            lock (Classes)
            {
                if (Classes.TryGetValue(type, out IntPtr k)) { return k; }
                IntPtr parent = GetNativeClassPointer(type.BaseType);
                k = Marshal.AllocHGlobal(IntPtr.Size * 2);
                Marshal.WriteIntPtr(k, Marshal.StringToHGlobalAnsi(type.Name));
                Marshal.WriteIntPtr(k, IntPtr.Size, parent);
                Classes[type] = k;
                return k;
            }
        }
    }

    public static class IL2CPP
    {
        public static IntPtr il2cpp_object_new(IntPtr klass)
        {
            IntPtr o = Marshal.AllocHGlobal(IntPtr.Size * 2);
            Marshal.WriteIntPtr(o, klass);
            Marshal.WriteIntPtr(o, IntPtr.Size, IntPtr.Zero);
            return o;
        }

        public static IntPtr il2cpp_class_get_name(IntPtr klass) { return Marshal.ReadIntPtr(klass); }

        public static IntPtr il2cpp_class_get_parent(IntPtr klass) { return Marshal.ReadIntPtr(klass, IntPtr.Size); }

        /// <summary>No engine is loaded, so no internal call resolves.</summary>
        public static IntPtr il2cpp_resolve_icall(string name) { return IntPtr.Zero; }

        /// <summary>The stand-in game lives on the managed heap, so its size is reported.</summary>
        public static long il2cpp_gc_get_used_size() { return GC.GetTotalMemory(false); }

        public static uint il2cpp_gchandle_new(IntPtr obj, bool pinned) { return 1; }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses nothing from it.</summary>
    public static class UnityVersionHandler { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Managed types need no registration with the stand-in engine.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { Il2CppClassPointerStore.GetNativeClassPointer(typeof(T)); }
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>The stand-in game's methods are plain managed code, so none has native method info.</summary>
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method) { return null; }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() { return new Type(GetType().Name); }
    }

    public class Type
    {
        public Type(string name) { Name = name; }
        public string Name { get; }
    }
}
