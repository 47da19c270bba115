// Stand-in for Unity's UI package: UnityEngine.EventSystems (event system, events, handlers, raycasts) (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class BaseEventData
    {
        readonly EventSystem system;
        public BaseEventData(EventSystem eventSystem) { system = eventSystem; }
        public GameObject selectedObject
        {
            get => system != null ? system.currentSelectedGameObject : null;
            set { if (system != null) system.SetSelectedGameObject(value, this); }
        }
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
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public bool dragging { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingOrder;
        public override string ToString() => gameObject != null ? gameObject.name : "(none)";
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> live = new();
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        protected override void OnEnable() => live.Add(this);
        protected override void OnDisable() => live.Remove(this);
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, e) => h.OnPointerDown((PointerEventData)e);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, e) => h.OnPointerUp((PointerEventData)e);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag((PointerEventData)e);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag((PointerEventData)e);
        public static readonly EventFunction<ISelectHandler> selectHandler = (h, e) => h.OnSelect(e);
        public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, e) => h.OnDeselect(e);
        public static readonly EventFunction<IMoveHandler> moveHandler = (h, e) => h.OnMove((AxisEventData)e);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, e) => h.OnSubmit(e);
        public static readonly EventFunction<ICancelHandler> cancelHandler = (h, e) => h.OnCancel(e);

        // The target's active and enabled components that implement T.
        static List<T> Handlers<T>(GameObject go)
        {
            var l = new List<T>();
            if (go == null || !go.activeInHierarchy) return l;
            foreach (var c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.enabled)) l.Add(h);
            return l;
        }
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var l = Handlers<T>(target);
            foreach (var h in l)
                try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
            return l.Count > 0;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    // The last enabled one is current; each Update runs its input module.
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new();
        /// <summary>
        /// The most recently enabled system is current here, and current cannot be set; in Unity
        /// the first enabled one stays current unless current is assigned.
        /// </summary>
        public static EventSystem current => systems.Count > 0 ? systems[systems.Count - 1] : null;
        GameObject selected;
        bool selecting;
        public GameObject currentSelectedGameObject => selected;
        /// <summary>
        /// Simply the first BaseInputModule component, active or not; Unity picks the first module
        /// that is active and asks to be activated, so here a disabled first module means no input
        /// is processed at all.
        /// </summary>
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        protected override void OnEnable() { systems.Remove(this); systems.Add(this); }
        protected override void OnDisable() => systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            selecting = true;
            try
            {
                if (selected == this.selected) return;
                ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { selecting = false; }
        }

        // Every active raycaster's hits: the deeper event camera, then higher sort priority, then higher canvas sorting
        // first; the nearer-drawn graphic only within one root canvas; then distance, then raycaster order.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.live.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            for (int i = 0; i < raycastResults.Count; i++) raycastResults[i] = raycastResults[i] with { index = i };
            raycastResults.Sort(Compare);
        }

        /// <summary>
        /// No sorting layer and no renderOrderPriority are compared here, unlike Unity's ordering;
        /// hits are told apart only by camera depth, sortOrderPriority, sortingOrder, same-root
        /// depth, distance and index.
        /// </summary>
        static int Compare(RaycastResult a, RaycastResult b)
        {
            if (a.module != b.module)
            {
                Camera ca = a.module.eventCamera, cb = b.module.eventCamera;
                if (ca != null && cb != null && ca.depth != cb.depth) return cb.depth.CompareTo(ca.depth);
                if (a.module.sortOrderPriority != b.module.sortOrderPriority) return b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
            }
            if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.depth != b.depth && RootOf(a.module) == RootOf(b.module)) return b.depth.CompareTo(a.depth);
            if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
            return a.index.CompareTo(b.index);
        }
        static Component RootOf(BaseRaycaster m) => m.GetComponent<Canvas>() is Canvas c ? c.rootCanvas : m;

        void Update()
        {
            if (current != this) return;
            var m = currentInputModule;
            if (m != null && m.IsActive()) m.Process();
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
    }

    /// <summary>
    /// The numbers match Unity's; Drop, Scroll, UpdateSelected and InitializePotentialDrag are
    /// absent, so EventTrigger here never receives those events.
    /// </summary>
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Select = 9, Deselect, Move, BeginDrag = 13, EndDrag, Submit, Cancel }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, ISelectHandler, IDeselectHandler,
        IMoveHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
        [Serializable] public class Entry { public EventTriggerType eventID = EventTriggerType.PointerClick; public TriggerEvent callback = new TriggerEvent(); }
        public List<Entry> triggers = new List<Entry>();
        void Run(EventTriggerType id, BaseEventData e) { foreach (var t in triggers.ToArray()) if (t.eventID == id) t.callback?.Invoke(e); }
        public virtual void OnPointerEnter(PointerEventData eventData) => Run(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Run(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Run(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Run(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Run(EventTriggerType.PointerClick, eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => Run(EventTriggerType.BeginDrag, eventData);
        public virtual void OnDrag(PointerEventData eventData) => Run(EventTriggerType.Drag, eventData);
        public virtual void OnEndDrag(PointerEventData eventData) => Run(EventTriggerType.EndDrag, eventData);
        public virtual void OnSelect(BaseEventData eventData) => Run(EventTriggerType.Select, eventData);
        public virtual void OnDeselect(BaseEventData eventData) => Run(EventTriggerType.Deselect, eventData);
        public virtual void OnMove(AxisEventData eventData) => Run(EventTriggerType.Move, eventData);
        public virtual void OnSubmit(BaseEventData eventData) => Run(EventTriggerType.Submit, eventData);
        public virtual void OnCancel(BaseEventData eventData) => Run(EventTriggerType.Cancel, eventData);
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    // The default UI bindings read straight off the devices: the D-pad or left stick of any gamepad and the
    // keyboard arrows move the selection (repeating while held), South / Enter submit, East / Escape cancel;
    // the mouse points and clicks through the raycasters.
    public class InputSystemUIInputModule : BaseInputModule
    {
        const float RepeatDelay = 0.5f, RepeatRate = 0.1f;
        MoveDirection held = MoveDirection.None;
        float nextMove;
        PointerEventData pointer;
        bool down;
        readonly List<RaycastResult> hits = new();

        public override void Process()
        {
            var es = eventSystem;
            if (es == null) return;
            Navigate(es);
            Pointer(es);
        }

        void Navigate(EventSystem es)
        {
            Vector2 v = Vector2.zero; bool submit = false, cancel = false;
            foreach (var p in Gamepad.all)
            {
                var d = p.dpad.ReadValue() + p.leftStick.ReadValue();
                if (d.sqrMagnitude > v.sqrMagnitude) v = d;
                submit |= p.buttonSouth.wasPressedThisFrame; cancel |= p.buttonEast.wasPressedThisFrame;
            }
            var kb = Keyboard.current;
            if (kb != null)
            {
                var k = new Vector2(kb[Key.RightArrow].ReadValue() - kb[Key.LeftArrow].ReadValue(), kb[Key.UpArrow].ReadValue() - kb[Key.DownArrow].ReadValue());
                if (k.sqrMagnitude > v.sqrMagnitude) v = k;
                submit |= kb[Key.Enter].wasPressedThisFrame; cancel |= kb[Key.Escape].wasPressedThisFrame;
            }
            var dir = v.magnitude < 0.5f ? MoveDirection.None
                : Mathf.Abs(v.x) > Mathf.Abs(v.y) ? (v.x > 0 ? MoveDirection.Right : MoveDirection.Left) : (v.y > 0 ? MoveDirection.Up : MoveDirection.Down);
            var sel = es.currentSelectedGameObject;
            if (dir == MoveDirection.None) held = dir;
            else if (dir != held || Time.unscaledTime >= nextMove)
            {
                nextMove = Time.unscaledTime + (dir != held ? RepeatDelay : RepeatRate);
                held = dir;
                if (sel != null) ExecuteEvents.Execute(sel, new AxisEventData(es) { moveDir = dir }, ExecuteEvents.moveHandler);
            }
            sel = es.currentSelectedGameObject;
            if (submit && sel != null) ExecuteEvents.Execute(sel, new BaseEventData(es), ExecuteEvents.submitHandler);
            if (cancel && sel != null) ExecuteEvents.Execute(sel, new BaseEventData(es), ExecuteEvents.cancelHandler);
        }

        /// <summary>
        /// Only the left mouse button is read and no drag events are ever sent, since dragging is
        /// never set; the real module also handles scrolling, other buttons, touch and dragging.
        /// </summary>
        void Pointer(EventSystem es)
        {
            var m = Mouse.current;
            if (m == null) return;
            pointer ??= new PointerEventData(es);
            var pos = m.position.ReadValue();
            pointer.delta = pos - pointer.position; pointer.position = pos;
            es.RaycastAll(pointer, hits);
            var over = hits.Count > 0 ? hits[0].gameObject : null;
            if (over != pointer.pointerEnter)
            {
                // Exit and enter go only to the nearest object in each parent chain that handles
                // them, and exit goes to the old chain even when it shares parents with the new
                // one; Unity sends enter and exit to every object up to the common parent only.
                ExecuteEvents.ExecuteHierarchy(pointer.pointerEnter, pointer, ExecuteEvents.pointerExitHandler);
                pointer.pointerEnter = over;
                ExecuteEvents.ExecuteHierarchy(over, pointer, ExecuteEvents.pointerEnterHandler);
            }
            if (m.leftButton.wasPressedThisFrame)
            {
                pointer.button = PointerEventData.InputButton.Left;
                pointer.pressPosition = pos;
                var press = ExecuteEvents.ExecuteHierarchy(over, pointer, ExecuteEvents.pointerDownHandler)
                            ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                // Deselects only when nothing under the pointer handles the press; Unity deselects
                // whenever the pressed object's select handler differs from the current selection.
                if (press == null && es.currentSelectedGameObject != null) es.SetSelectedGameObject(null, pointer);
                pointer.pointerPress = press; down = true;
            }
            if (m.leftButton.wasReleasedThisFrame && down)
            {
                down = false;
                ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerUpHandler);
                var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (click != null && click == pointer.pointerPress) ExecuteEvents.Execute(click, pointer, ExecuteEvents.pointerClickHandler);
            }
        }
    }
}
