// Stand-in for UnityEngine.EventSystems' EventSystem, BaseEventData, PointerEventData, RaycastResult and BaseRaycaster:
// the data a pointer event carries. The host fills a PointerEventData and sends it with ExecuteEvents.
namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_Current;

        // The last enabled event system; one is made on first use when the scene has none.
        public static EventSystem current
        {
            // Unlike Unity, whose EventSystem.current is null while no event system is enabled,
            // this getter never returns null.
            get
            {
                if (s_Current == null) s_Current = new GameObject("EventSystem").AddComponent<EventSystem>();
                return s_Current;
            }
        }

        protected override void OnEnable() => s_Current = this;
        protected override void OnDisable() { if (s_Current == this) s_Current = null; }
    }

    public class BaseEventData
    {
        /// <summary>
        /// Drops its argument, which Unity's BaseEventData stores.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public InputButton button { get; set; } = InputButton.Left;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public bool eligibleForClick { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public GameObject pointerEnter;
        /// <summary>
        /// Only stores the value; Unity's setter also records the previous press in lastPress.
        /// </summary>
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public Vector2 screenPosition;
        public Vector3 worldPosition;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
    }
}
