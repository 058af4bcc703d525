/*
 * Stand-in for UnityEngine.EventSystems: the event system with its selection, pointer and base
 * event data, raycast results, the handler interfaces, ExecuteEvents (which calls the handlers on
 * a GameObject's enabled components), base raycaster and EventTrigger.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public partial class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;

        private void OnEnable()
        {
            if (current == null) current = this;
        }

        private void OnDisable()
        {
            // Disabling the current system clears current here even when another event system is
            // enabled, whereas Unity's falls back to another enabled one.
            if (current == this) current = null;
        }

        // Sends deselect to the old selection and select to the new one, as Unity does.
        public void SetSelectedGameObject(GameObject selected)
        {
            // Unlike Unity, nothing guards against reentry here: a select or deselect handler that
            // selects again recurses instead of being refused with an error.
            if (selected == currentSelectedGameObject) return;
            var eventData = new BaseEventData(this);
            ExecuteEvents.Execute(currentSelectedGameObject, eventData, ExecuteEvents.deselectHandler);
            currentSelectedGameObject = selected;
            ExecuteEvents.Execute(selected, eventData, ExecuteEvents.selectHandler);
        }
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public readonly EventSystem eventSystem;
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId;
        public Vector2 position, delta, pressPosition;
        public InputButton button;
        public RaycastResult pointerCurrentRaycast, pointerPressRaycast;
        public GameObject pointerEnter, pointerPress, rawPointerPress, pointerDrag;
        public bool eligibleForClick, dragging, useDragThreshold = true;
        public int clickCount;
        public Camera pressEventCamera => pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera;
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
    }

    public abstract partial class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
    }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<IInitializePotentialDragHandler> initializePotentialDrag = (h, d) => h.OnInitializePotentialDrag((PointerEventData)d);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag((PointerEventData)d);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, d) => h.OnEndDrag((PointerEventData)d);
        public static readonly EventFunction<ISelectHandler> selectHandler = (h, d) => h.OnSelect(d);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, d) => h.OnDeselect(d);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, d) => h.OnSubmit(d);

        // Calls the functor on every enabled component of target that implements T.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = GetHandlers<T>(target);
            // A handler that throws stops the remaining handlers and reaches the caller, whereas
            // Unity catches and logs each handler's exception and carries on.
            foreach (var handler in handlers) functor(handler, eventData);
            return handlers.Count > 0;
        }

        // Sends to the first object from root upwards that handles T and returns it.
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            var handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, callbackFunction);
            return handler;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root == null ? null : root.transform; t != null; t = t.parent)
                if (GetHandlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        private static List<T> GetHandlers<T>(GameObject target)
        {
            var handlers = new List<T>();
            if (target == null) return handlers;
            foreach (var component in target.GetComponents<Component>())
                if (component is T handler && (component is not Behaviour behaviour || behaviour.isActiveAndEnabled))
                    handlers.Add(handler);
            return handlers;
        }
    }

    /// <summary>
    /// Only two of Unity's trigger types exist here, with Unity's values, and the EventTrigger
    /// below runs entries only on pointer enter and select, whereas Unity's handles every type.
    /// </summary>
    public enum EventTriggerType
    {
        PointerEnter = 0,
        Select = 9
    }

    public partial class EventTrigger : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        public partial class TriggerEvent : UnityEvent<BaseEventData> { }

        public partial class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public Il2CppSystem.Collections.Generic.List<Entry> triggers = new Il2CppSystem.Collections.Generic.List<Entry>();

        // A copy gets its own entries, so changing them leaves the original's alone.
        internal override void CloneState(Dictionary<Object, Object> map)
        {
            var copies = new Il2CppSystem.Collections.Generic.List<Entry>();
            foreach (var entry in triggers)
                copies.Add(new Entry { eventID = entry.eventID, callback = (TriggerEvent)entry.callback.CopyPersistent(map) });
            triggers = copies;
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var entry in triggers)
                if (entry.eventID == id) entry.callback?.Invoke(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);
    }
}
