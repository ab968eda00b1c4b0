// Stand-in for UnityEngine's object hierarchy (the engine is not loaded here): Object, Component,
// Behaviour, MonoBehaviour, ScriptableObject. Every one is an Il2Cpp object with a native block.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every live object, for Resources.FindObjectsOfTypeAll.</summary>
        internal static readonly List<Object> Live = new List<Object>();

        public Object() { lock (Live) { Live.Add(this); } }
        public Object(IntPtr pointer) : base(pointer) { lock (Live) { Live.Add(this); } }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>For the host: the first live object of type T, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            lock (Live) { return Live.OfType<T>().FirstOrDefault(o => !o.WasCollected); }
        }

        /// <summary>Destroyed or collected objects test false, as in the engine.</summary>
        public static implicit operator bool(Object o) { return o is not null && !o.WasCollected; }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }

        /// <summary>Calls this component's parameterless method of that name, public or not; its exceptions propagate as they are.</summary>
        public void SendMessage(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?? throw new MissingMethodException(GetType().Name, methodName);
            m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
    }
}
