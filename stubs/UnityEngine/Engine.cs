// Stand-in for UnityEngine's frame state and scene (Time, Screen, Application, Event, GameObject,
// Resources). What the engine sets each frame is set here by the host program.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        P = 112, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>Set by the host each frame.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
    }

    /// <summary>Set by the host.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Set by the host to a folder of its own.</summary>
    public static class Application
    {
        public static string persistentDataPath { get; set; }
    }

    /// <summary>The event being handled; the host sets current before each OnGUI.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject() { }
        public GameObject(IntPtr pointer) : base(pointer) { }
        public GameObject(string name) { this.name = name; }

        /// <summary>Creates T through its (IntPtr) constructor, on a native block of T's class, and keeps it.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), IL2CPP.il2cpp_object_new(Il2CppClassPointerStore.GetNativeClassPointer(typeof(T))));
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
    }

    public static class Resources
    {
        /// <summary>Every live (not collected) object of type T.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) { return new Il2CppReferenceArray<T>(Object.Live.OfType<T>().Where(o => !o.WasCollected).ToArray()); }
        }
    }
}
