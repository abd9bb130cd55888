// Stand-in for UnityEngine.EventSystems (EventSystem, pointer event data, EventTrigger) and for the
// input system's UI module (UnityEngine.InputSystem.UI), whose drag step the plug-in patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; internal set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable() => current = this;
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public Vector2 delta;
        public GameObject pointerDrag;
        public int displayIndex;
    }

    public enum EventTriggerType { PointerEnter, PointerExit }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        internal void Run(EventTriggerType type, BaseEventData data)
        {
            foreach (var entry in triggers.ToArray()) if (entry.eventID == type) entry.callback.Invoke(data);
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    public class ExtendedPointerEventData : PointerEventData { }

    public class InputSystemUIInputModule : MonoBehaviour
    {
        /// <summary>A drag without movement is ignored; otherwise the dragged slider or scrollbar follows the pointer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ProcessPointerButtonDrag(ExtendedPointerEventData eventData)
        {
            // Only a Slider or Scrollbar on pointerDrag itself gets OnDrag, with no drag threshold
            // or begin-drag step, whereas the input system module sends the drag to every drag
            // handler.
            if (eventData.pointerDrag == null || eventData.delta.sqrMagnitude <= 0f) return;
            eventData.pointerDrag.GetComponent<Slider>()?.OnDrag(eventData);
            eventData.pointerDrag.GetComponent<Scrollbar>()?.OnDrag(eventData);
        }
    }
}
