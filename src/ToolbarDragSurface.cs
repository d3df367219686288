/*
 * Sits on the transparent drag surface and passes begin, drag and end events to its owning
 * ToolbarDragController. Handling pointer-down here keeps the press on the surface instead of
 * passing it to a parent handler.
 */
using UnityEngine.EventSystems;

namespace VanillaInventoryPlus
{
    // A separate graphic controls the full rectangular toolbar hit area
    // Keeps dragging available between buttons
    internal sealed class ToolbarDragSurface : UnityEngine.MonoBehaviour,
        IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Set by CreateSurface; events are dropped while it is null.
        /// </summary>
        internal ToolbarDragController Owner;

        public void OnPointerDown(PointerEventData data) { }

        public void OnBeginDrag(PointerEventData data)
        {
            if (Owner != null) Owner.OnBeginDrag(data);
        }

        public void OnDrag(PointerEventData data)
        {
            if (Owner != null) Owner.OnDrag(data);
        }

        public void OnEndDrag(PointerEventData data)
        {
            if (Owner != null) Owner.OnEndDrag(data);
        }
    }
}
