// Stand-in for UnityEngine.UI's GraphicRaycaster: the raycaster of a canvas, named in the raycast results of pointer
// events; its camera is none on a screen-space-overlay canvas.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            }
        }
    }
}
