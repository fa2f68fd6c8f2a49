// Stand-in for UnityEngine.EventSystems: the EventSystem (current = the first enabled one), input module bases,
// EventTrigger with its entries, the event data classes and the pointer/select handler interfaces.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                int index = s_Systems.IndexOf(value);
                if (index < 0) return;
                s_Systems.RemoveAt(index);
                s_Systems.Insert(0, value);
            }
        }

        /// <summary>Nothing is selected here: there is no pointer or navigation to select with.</summary>
        public GameObject currentSelectedGameObject => null;

        void OnEnable()
        {
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        void OnDisable()
        {
            s_Systems.Remove(this);
        }
    }

    public abstract class BaseInputModule : MonoBehaviour
    {
    }

    /// <summary>
    /// Empty in this stub, so no input is read and no pointer event is sent; Unity's module turns
    /// mouse, touch and key input into these events each frame.
    /// </summary>
    public class StandaloneInputModule : BaseInputModule
    {
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored and the data keeps nothing; Unity's keeps it and
        /// exposes it along with selection state.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    /// <summary>
    /// Only two of Unity's trigger types are here, with Unity's numbers.
    /// </summary>
    public enum EventTriggerType
    {
        PointerDown = 2,
        PointerUp = 3,
    }

    // Runs the callbacks of its entries whose eventID matches the pointer event it receives.
    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerDown;
            public TriggerEvent callback = new TriggerEvent();
        }

        List<Entry> m_Delegates;

        public List<Entry> triggers
        {
            get => m_Delegates ??= new List<Entry>();
            set => m_Delegates = value;
        }

        void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry != null && entry.eventID == id) entry.callback?.Invoke(eventData);
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);

        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
    }
}
