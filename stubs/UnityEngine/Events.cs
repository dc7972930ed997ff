// Stand-in for the Unity engine's UnityEvent and event system (selection, pointer and move events):
// not Unity. The host delivers pointer and move events through EventSystem's host methods.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added at run time are not copied by Instantiate.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] private List<Delegate> m_calls;
        protected List<Delegate> Calls => m_calls ??= new List<Delegate>();
        public void RemoveAllListeners() => Calls.Clear();
        protected void InvokeAll(Action<Delegate> invoke) { foreach (Delegate call in Calls.ToArray()) invoke(call); }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Calls.Add(call);
        public void RemoveListener(UnityAction call) => Calls.Remove(call);
        public void Invoke() => InvokeAll(call => ((UnityAction)call)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Calls.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(call => ((UnityAction<T0>)call)(arg0));
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is ignored in this stub, unlike Unity, which keeps it on the
        /// event data for its input module and selection properties.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public int pointerId { get; set; }
        public bool eligibleForClick { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        private GameObject m_currentSelected;
        private bool m_selecting;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject => m_currentSelected;
        public bool alreadySelecting => m_selecting;

        protected override void OnEnable() => current = this;

        protected override void OnDisable()
        {
            if (current == this) current = null;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            // A call made while a selection is already under way returns silently in this stub,
            // unlike Unity, which also logs an error before returning.
            if (m_selecting || selected == m_currentSelected) return;
            m_selecting = true;
            try
            {
                var data = new BaseEventData(this);
                Execute<IDeselectHandler>(m_currentSelected, handler => handler.OnDeselect(data));
                m_currentSelected = selected;
                Execute<ISelectHandler>(selected, handler => handler.OnSelect(data));
            }
            finally { m_selecting = false; }
        }

        /// <summary>Host: a press and release of a pointer button on a target, with its click count.</summary>
        public void Click(GameObject target, int clickCount = 1, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var data = new PointerEventData(this) { button = button, clickCount = clickCount, eligibleForClick = true };
            PointerDown(target, data);
            PointerUp(target, data);
        }

        public void PointerDown(GameObject target, PointerEventData data) => Execute<IPointerDownHandler>(target, handler => handler.OnPointerDown(data));

        /// <summary>The release, then the click when the press is still eligible for one.</summary>
        public void PointerUp(GameObject target, PointerEventData data)
        {
            Execute<IPointerUpHandler>(target, handler => handler.OnPointerUp(data));
            if (data.eligibleForClick) Execute<IPointerClickHandler>(target, handler => handler.OnPointerClick(data));
        }

        public void PointerEnter(GameObject target) => Execute<IPointerEnterHandler>(target, handler => handler.OnPointerEnter(new PointerEventData(this)));
        public void PointerExit(GameObject target) => Execute<IPointerExitHandler>(target, handler => handler.OnPointerExit(new PointerEventData(this)));

        /// <summary>Host: a navigation move sent to the selected object.</summary>
        public void Move(MoveDirection direction) =>
            Execute<IMoveHandler>(m_currentSelected, handler => handler.OnMove(new AxisEventData(this) { moveDir = direction }));

        /// <summary>Sends to the handlers on the target, or on its nearest parent that has one.</summary>
        private static void Execute<T>(GameObject target, Action<T> send) where T : IEventSystemHandler
        {
            // Bubbling up to the parents happens for every event here, including select, deselect
            // and move, unlike Unity, which sends those only to the given object itself.
            for (Transform current = target ? target.transform : null; current is not null; current = current.parent)
            {
                T[] handlers = current.gameObject.GetComponents<T>().Where(handler => handler is not Behaviour behaviour || behaviour.isActiveAndEnabled).ToArray();
                if (handlers.Length == 0) continue;
                foreach (T handler in handlers) send(handler);
                return;
            }
        }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
