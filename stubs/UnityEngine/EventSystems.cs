// Stand-in for UnityEngine.EventSystems (UI input routing); the host sets EventSystem.current.
using System;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class EventSystem : UIBehaviour
    {
        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }

        public static EventSystem current { get; set; }
    }
}
