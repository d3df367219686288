/*
 * Hooks into the RecyclePlus plugin, when it is loaded, so its Trash control can be dragged as a
 * layout module and shown on a mirror surface. InstallHooks finds the plugin's static trash field,
 * clicked flag and three static methods by reflection. It patches the hover check with a postfix
 * and the drag-update and trash methods with a shared prefix, and only then sets the flag that
 * MirrorSupported reports. While a layout gesture is active, the prefix clears the clicked flag
 * and skips the native code, and the hover postfix reports false. RecyclePlusDragRelay components
 * on the trash object forward pointer drags to the owning StatModuleDisplayController.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    static class RecyclePlusCompatibility
    {
        static FieldInfo _trash, _clicked;
        static bool _installed;
        static bool _loggedSource;

        internal static bool MirrorSupported => _installed;

        internal static void InstallHooks(Harmony harmony)
        {
            // Returns quietly when the plugin is absent or has no instance, so the integration
            // stays off without a warning.
            if (!Chainloader.PluginInfos.TryGetValue("TastyChickenLegs.RecyclePlus", out var info) ||
                info.Instance == null) return;
            var type = info.Instance.GetType();
            _trash   = AccessTools.Field(type, "trash");
            _clicked = AccessTools.Field(type, "_clickedTrash");
            var hover = AccessTools.Method(type, "IsPointerOverTrash", System.Type.EmptyTypes);
            var update = AccessTools.Method(type, "UpdateItemDrag_Postfix");
            var trashItem = AccessTools.Method(type, "TrashItem", System.Type.EmptyTypes);
            // Each member must exist and be static, and the flag and hover result must be bool,
            // because the patches and the GetValue(null) and SetValue(null, ...) calls use static
            // access; any mismatch leaves _installed false.
            if (_trash == null || !_trash.IsStatic || _clicked == null || !_clicked.IsStatic ||
                _clicked.FieldType != typeof(bool) || hover == null || !hover.IsStatic ||
                hover.ReturnType != typeof(bool) || update == null || !update.IsStatic ||
                trashItem == null || !trashItem.IsStatic) {
                Plugin.Log.LogWarning("RecyclePlus integration is unavailable: the native Trash API was not found.");
                return;
            }
            try {
                harmony.Patch(hover, postfix: new HarmonyMethod(typeof(RecyclePlusCompatibility),
                    nameof(PointerOverTrash)));
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(RecyclePlusCompatibility),
                    nameof(AllowNativeAction)));
                harmony.Patch(trashItem, prefix: new HarmonyMethod(typeof(RecyclePlusCompatibility),
                    nameof(AllowNativeAction)));
                // Set only after all three Patch calls return without throwing, so MirrorSupported
                // stays false if any of them fails.
                _installed = true;
            } catch (System.Exception e) {
                Plugin.Log.LogWarning("RecyclePlus integration could not be installed: " + e.Message);
            }
        }
        /// <summary>
        /// The trash field may hold either a Component or a GameObject; both resolve to their
        /// transform. The result is null when the field is unresolved or empty, or when the
        /// transform is not a RectTransform.
        /// </summary>
        static RectTransform Source {
            get {
                var value = _trash?.GetValue(null);
                var component = value as Component;
                var gameObject = value as GameObject;
                return component != null ? component.transform as RectTransform :
                    gameObject != null ? gameObject.transform as RectTransform : null;
            }
        }
        internal static bool IsSource(Transform source) => source != null && source == Source;
        /// <summary>
        /// Returns the trash only when it is a strict descendant of window and active in the
        /// hierarchy, so a window can never claim itself as the source.
        /// </summary>
        internal static RectTransform GetSource(RectTransform window)
        { var source = Source; return source != null && source != window && source.IsChildOf(window) &&
            source.gameObject.activeInHierarchy ? source : null; }
        /// <summary>
        /// True while either controller is dragging or while the configured modifier is held; a
        /// missing config entry or KeyCode.None turns off the key check.
        /// </summary>
        static bool LayoutGesture => StatModuleDisplayController.IsDragging || ToolbarDragController.IsDragging ||
            (ModConfig.ModuleDragModifier != null && ModConfig.ModuleDragModifier.Value != KeyCode.None &&
             Input.GetKey(ModConfig.ModuleDragModifier.Value));
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so during a layout
        /// gesture the native drag update and TrashItem do not run. The clicked flag is reset to
        /// false first.
        /// </summary>
        static bool AllowNativeAction()
        {
            if (!LayoutGesture) return true;
            _clicked.SetValue(null, false);
            return false;
        }
        /// <summary>
        /// Has three cases. During a gesture the trash never counts as hovered. When a mirror
        /// surface exists, the result is replaced by a hit test on that surface. Otherwise the
        /// native result is kept, but it is forced false when the trash is inactive, its module is
        /// Hidden, the inventory is closed, or any enabled parent CanvasGroup is transparent or
        /// blocks no raycasts.
        /// </summary>
        static void PointerOverTrash(ref bool __result)
        {
            if (LayoutGesture) __result = false;
            else if (Source != null && UniversalSideModuleMirror.TryGetMirrorSurface(Source, out var surface))
            {
                var canvas = surface.GetComponentInParent<Canvas>();
                // Screen-space overlay canvases need a null camera for
                // RectangleContainsScreenPoint; other render modes use the canvas's world camera.
                var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ?
                    canvas.worldCamera : null;
                __result = RectTransformUtility.RectangleContainsScreenPoint(surface, Input.mousePosition, camera);
            }
            else if (Source != null)
            {
                var entry = StatModuleRegistry.Find(Source);
                if (!Source.gameObject.activeInHierarchy ||
                    entry != null && entry.Mode.Value == StatDisplayMode.Hidden ||
                    !UniversalSideModuleMirror.IsInventoryOpen) __result = false;
                var groups = Source.GetComponentsInParent<CanvasGroup>();
                foreach (var group in groups) if (group.enabled && (group.alpha <= 0.001f ||
                    !group.blocksRaycasts)) { __result = false; break; }
            }
        }
        /// <summary>
        /// Binds a relay to the trash root and to every raycast-target Graphic beneath it,
        /// including inactive ones, because pointer events go to whichever object the raycast hits.
        /// The info line is logged once per session.
        /// </summary>
        internal static void AttachDragRelay(RectTransform source, StatModuleDisplayController owner)
        {
            if (!IsSource(source)) return;
            BindRelay(source.gameObject, source, owner);
            foreach (var graphic in source.GetComponentsInChildren<Graphic>(true))
                if (graphic.raycastTarget) BindRelay(graphic.gameObject, source, owner);
            if (_loggedSource) return;
            _loggedSource = true;
            Plugin.Log.LogInfo("RecyclePlus Trash registered for module dragging; native mirror input " +
                (_installed ? "enabled." : "unavailable."));
        }
        static void BindRelay(GameObject target, RectTransform source, StatModuleDisplayController owner)
        {
            // Reuses an existing relay, so repeated attaches do not stack components; Setup only
            // rebinds source and owner.
            var relay = target.GetComponent<RecyclePlusDragRelay>();
            if (relay == null) relay = target.AddComponent<RecyclePlusDragRelay>();
            relay.Setup(source, owner);
        }
        /// <summary>
        /// Copies the look and colours of the vanilla StackAll button when it is found, and
        /// otherwise leaves Button defaults. The tooltip takes its values from delegates: one
        /// translates a key, and one reads the source's text with "Trash" as the fallback.
        /// </summary>
        internal static void StyleMirror(GameObject target, Image background, Transform source)
        {
            var vanillaStackAll = InventoryGui.instance != null ?
                InventoryGui.instance.transform.Find("root/Player/Container/StackAll") : null;
            if (vanillaStackAll != null)
                PlayerToolbarPlacementQuickControl.CopyVanillaButtonStyle(background, vanillaStackAll.gameObject);
            var button = target.AddComponent<Button>();
            button.targetGraphic = background;
            button.transition = Selectable.Transition.ColorTint;
            var nativeButton = vanillaStackAll != null ? vanillaStackAll.GetComponent<Button>() : null;
            if (nativeButton != null) button.colors = nativeButton.colors;
            // With Mode.None, keyboard or gamepad navigation cannot select the mirror button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            TooltipUtility.AddDynamic(target, "", () => LocalizationManager.Translate("$vit_trash_tooltip"),
                null, null, () => UniversalSideModuleFollower.FindText(source)?.text ?? "Trash");
        }
    }

    sealed class RecyclePlusDragRelay : MonoBehaviour,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        RectTransform _source;
        StatModuleDisplayController _owner;
        bool _dragging;

        internal void Setup(RectTransform source, StatModuleDisplayController owner)
        { _source = source; _owner = owner; }
        /// <summary>
        /// While the owner's modifier is held, the drag starts at once instead of waiting for the
        /// drag threshold.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData data)
        { if (_owner != null && _owner.ModifierHeld) data.useDragThreshold = false; }
        public void OnBeginDrag(PointerEventData data)
        {
            // Accepts only left-button drags that the owner agrees to start. Clearing
            // eligibleForClick stops the release from also firing a click on the trash.
            _dragging = data.button == PointerEventData.InputButton.Left && _owner != null &&
                        _owner.BeginSourceDrag(_source, data.position);
            if (_dragging) data.eligibleForClick = false;
        }
        public void OnDrag(PointerEventData data)
        { if (_dragging && _owner != null) _owner.UpdateDrag(data.position); }
        /// <summary>
        /// _dragging is reset whether or not a drag was active, so the next gesture starts clean.
        /// </summary>
        public void OnEndDrag(PointerEventData data)
        { if (_dragging && _owner != null) _owner.EndDrag(data.position); _dragging = false; }
    }
}
