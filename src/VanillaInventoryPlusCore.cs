/*
 * Relays pointer input from mirrored copies of UI panels back to the real source hierarchy, and
 * registers two console commands. A mirror proxy picks a receiver on pointer down and maps each
 * event's screen position from the mirror rectangle onto the source rectangle. It then replays
 * down, up and click events on that receiver, while left-button drags go to the stat module
 * display controller instead. A drag handle passes popup drag events to its owner, and the
 * commands are added by a Harmony postfix guarded by a static flag.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
namespace VanillaInventoryPlus {
internal sealed class PlayerToolbarPopupDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
    private PlayerToolbarPlacementQuickControl _owner;
    /// <summary>
    /// Until this runs, every drag callback is ignored because the owner is null.
    /// </summary>
    internal void Initialize(PlayerToolbarPlacementQuickControl owner) => _owner=owner;
    public void OnBeginDrag(PointerEventData eventData){if(_owner!=null)_owner.BeginPopupDrag(eventData);}
    public void OnDrag(PointerEventData eventData){if(_owner!=null)_owner.DragPopup(eventData);}
    public void OnEndDrag(PointerEventData eventData){if(_owner!=null)_owner.EndPopupDrag();}
}
internal sealed class MirrorModuleDragProxy : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler,
IPointerClickHandler {
    /// <summary>
    /// _pressed is true only after a down event reached a receiver, and _press keeps that event so
    /// a matching up can be sent later.
    /// </summary>
    private Transform _source; private StatModuleDisplayController _controller; private bool _dragged, _cancelClick, _pressed; private GameObject _receiver; private PointerEventData _press;
    internal void Setup(Transform source,RectTransform window){_source=source;_controller=window.GetComponent<StatModuleDisplayController>();}
    public void OnPointerDown(PointerEventData data){_dragged=_cancelClick=false;_receiver=null;
        // Returning here leaves _receiver null, so every later Forward call for this press does
        // nothing.
        if(RecyclePlusCompatibility.IsSource(_source)||(_controller!=null&&_controller.ModifierHeld))return;
        _receiver=MirrorPointerForwarder.FindTarget(_source,transform as RectTransform,data);
        _press=data;_pressed=_receiver!=null;
        Forward(data,ExecuteEvents.pointerDownHandler);
    }
    public void OnPointerUp(PointerEventData data){if(!_pressed)return;_pressed=false;Forward(data,ExecuteEvents.pointerUpHandler);}
    /// <summary>
    /// Any drag start cancels the click, whatever the button, and _dragged is set only when the
    /// controller accepts a left-button drag.
    /// </summary>
    public void OnBeginDrag(PointerEventData data){_cancelClick=true;if(data.button==PointerEventData.InputButton.Left&&_controller!=null)_dragged=_controller.BeginMirrorDrag(_source,data.position);}
    public void OnDrag(PointerEventData data){if(_dragged&&_controller!=null)_controller.UpdateDrag(data.position);}
    public void OnEndDrag(PointerEventData data){if(_dragged&&_controller!=null)_controller.EndDrag(data.position);}
    public void OnPointerClick(PointerEventData data){
        // A click is replayed only when no drag started during this press.
        if(!_dragged&&!_cancelClick&&_source!=null&&(_controller==null||!_controller.ModifierHeld))Forward(data,ExecuteEvents.pointerClickHandler);
    }
    private void Forward<T>(PointerEventData data,ExecuteEvents.EventFunction<T> handler)where T:IEventSystemHandler{
        if(_receiver==null||_source==null)return;
        MirrorPointerForwarder.Send(_source,_receiver,transform as RectTransform,data,handler);
    }
    /// <summary>
    /// Sends the pending up event when disabled mid-press, so the receiver is not left pressed.
    /// </summary>
    private void OnDisable(){if(_pressed&&_press!=null)OnPointerUp(_press);_receiver=null;_press=null;}
}
internal static class MirrorPointerForwarder {
    /// <summary>
    /// Screen-space overlay canvases need a null camera for the RectTransformUtility conversions.
    /// </summary>
    private static Camera CameraFor(Transform source){
        Canvas c=source.GetComponentInParent<Canvas>();return c!=null&&c.renderMode!=RenderMode.ScreenSpaceOverlay?c.worldCamera:null;
    }
    /// <summary>
    /// Example: a pointer at 25% width and 50% height of the mirror rect maps to the same fractions
    /// of the source rect, then to screen space. Without two rect transforms the raw position is
    /// used.
    /// </summary>
    private static Vector2 SourcePoint(Transform source,RectTransform mirror,PointerEventData data){
        RectTransform sourceRect=source as RectTransform;if(sourceRect==null||mirror==null)return data.position;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(mirror,data.position,CameraFor(mirror),out Vector2 local);
        Vector2 normalized=Rect.PointToNormalized(mirror.rect,local);Vector2 point=Rect.NormalizedToPoint(sourceRect.rect,normalized);
        return RectTransformUtility.WorldToScreenPoint(CameraFor(source),source.TransformPoint(point));
    }
    /// <summary>
    /// Walks active children, including the source itself, from last to first. It skips objects
    /// with no enabled pointer handler and Selectables that are disabled or not interactable. The
    /// first candidate containing the point wins; if none contains it, a lone candidate is still
    /// returned, and two or more give null.
    /// </summary>
    internal static GameObject FindTarget(Transform source,RectTransform mirror,PointerEventData data){
        if(source==null)return null;Vector2 point=SourcePoint(source,mirror,data);Transform[] parts=source.GetComponentsInChildren<Transform>(false);
        GameObject first=null;int count=0;
        for(int i=parts.Length-1;i>=0;i--){
            bool handler=false;
            foreach(MonoBehaviour b in parts[i].GetComponents<MonoBehaviour>())if(b!=null&&b.isActiveAndEnabled&&(b is IPointerClickHandler||b is IPointerDownHandler||b is IPointerUpHandler)){handler=true;break;}
            if(!handler)continue;
            UnityEngine.UI.Selectable selectable=parts[i].GetComponent<UnityEngine.UI.Selectable>();
            if(selectable!=null&&(!selectable.enabled||!selectable.interactable))continue;
            first=parts[i].gameObject;count++;
            if(parts[i] is RectTransform r&&RectTransformUtility.RectangleContainsScreenPoint(r,point,CameraFor(source)))return first;
        }
        return count==1?first:null;
    }
    internal static void Send<T>(Transform source,GameObject receiver,RectTransform mirror,PointerEventData data,ExecuteEvents.EventFunction<T> handler)where T:IEventSystemHandler {
        if(receiver==null||source==null||!receiver.activeInHierarchy||EventSystem.current==null)return;
        Vector2 point=SourcePoint(source,mirror,data);
        // Prefers the source's GraphicRaycaster and falls back to the module of the original
        // raycast.
        var result=new RaycastResult{gameObject=receiver,module=source.GetComponentInParent<UnityEngine.UI.GraphicRaycaster>()??data.pointerCurrentRaycast.module,screenPosition=point,worldPosition=receiver.transform.position};
        // A fresh event with every press and enter target set to the receiver, and positions set
        // to the mapped point, so handlers see a press on the source itself.
        var forwarded=new PointerEventData(EventSystem.current){pointerId=data.pointerId,button=data.button,position=point,pressPosition=point,clickCount=data.clickCount,clickTime=data.clickTime,eligibleForClick=data.eligibleForClick,pointerEnter=receiver,pointerPress=receiver,rawPointerPress=receiver,pointerCurrentRaycast=result,pointerPressRaycast=result};
        // The execution runs inside the callback given to SourcePanelVisibility.WithInteraction.
        SourcePanelVisibility.WithInteraction(source,()=>ExecuteEvents.Execute(receiver,forwarded,handler));
    }
}
/// <summary>
/// The postfix runs after every InitTerminal call, and the flag creates the commands only once.
/// </summary>
[HarmonyPatch(typeof(Terminal),"InitTerminal")] internal static class SideModuleScannerCommands {
    private static bool _registered;
    [HarmonyPostfix] private static void RegisterCommands(){if(_registered)return;_registered=true;
        // The flag passed to Run selects the basic scan here and the detailed one below.
        new Terminal.ConsoleCommand("vip_statscan","Scan active side UI modules for Player Inventory and Storage.",
            args=>{SideModuleScanner.Run(args.Context,false);});
        new Terminal.ConsoleCommand("vip_statscan_full","Detailed scan of active side UI modules for Player Inventory and Storage.",
            args=>{SideModuleScanner.Run(args.Context,true);});
    }
}
}
