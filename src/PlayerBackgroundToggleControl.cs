/*
 * Places an invisible click target near the bottom-left corner of the player or storage inventory
 * background. Clicking it flips the matching "extend background" config bool and saves the config.
 * Build creates the object at most once per parent and mode, and Initialize assembles a
 * transparent hit image, a button, and a hover-only layer holding a plate and a two-stroke
 * chevron. SetWindowVisible decides whether the control can be seen and clicked at all, while
 * pointer enter and exit fade the chevron layer in and out. LateUpdate then keeps the control
 * pinned to the background corner and turns or recolors the chevron whenever the config changes.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VanillaInventoryPlus;

internal sealed class PlayerBackgroundToggleControl : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// These names both label the created object and let Build detect an existing one, so player
    /// and storage toggles can share a parent without duplicating.
    /// </summary>
    internal const string ObjectName = "VIT_PlayerBackgroundToggle";
    internal const string StorageObjectName = "VIT_StorageBackgroundToggle";
    private const float ArrowSizePixels = 8f;
    private const float CornerInsetPixels = 4f;

    private GameObject _buttonTemplate;
    private RectTransform _rect;
    private RectTransform _parentRect;
    private RectTransform _background;
    private RectTransform _arrowRect;
    private RectTransform[] _arrowStrokes;
    private CanvasGroup _canvasGroup;
    private CanvasGroup _visualGroup;
    private bool _storage;
    private bool _windowVisible;
    private bool _pointerInside;
    /// <summary>
    /// Reused buffer for GetWorldCorners, so the per-frame geometry pass allocates nothing; index 0
    /// is the bottom-left corner.
    /// </summary>
    private readonly Vector3[] _backgroundCorners = new Vector3[4];
    /// <summary>
    /// Starts false, matching the chevron's initial zero rotation, so a collapsed state needs no
    /// rotation on the first update.
    /// </summary>
    private bool _lastExpanded;
    /// <summary>
    /// Forces the first UpdateArrowState call to apply a color even if it equals the default Color
    /// value.
    /// </summary>
    private bool _hasArrowColor;
    private Color _lastArrowColor;

    internal static void Build(Transform parent, GameObject buttonTemplate, bool storage = false)
    {
        string objectName = storage ? StorageObjectName : ObjectName;
        // A null parent, or a child already carrying this name, makes Build a no-op, so calling it
        // repeatedly is harmless.
        if (parent == null || parent.Find(objectName) != null)
        {
            return;
        }

        GameObject toggle = new(objectName, typeof(RectTransform), typeof(CanvasGroup));
        toggle.transform.SetParent(parent, false);
        PlayerBackgroundToggleControl control = toggle.AddComponent<PlayerBackgroundToggleControl>();
        control._buttonTemplate = buttonTemplate;
        control._storage = storage;
        control.Initialize(parent);
        // Last sibling renders on top and is hit first by UI raycasts.
        toggle.transform.SetAsLastSibling();
    }

    private void Initialize(Transform parent)
    {
        _rect = GetComponent<RectTransform>();
        _parentRect = parent as RectTransform;
        _background = _storage ? InventoryUiBuilder.FindStorageBackground(parent) : InventoryUiBuilder.FindPlayerBackground(parent);
        // With both anchors at one point, sizeDelta is the real size, so the 24x32 set in
        // UpdateGeometry is exact.
        _rect.anchorMin = _rect.anchorMax = Vector2.zero;
        _rect.pivot = new Vector2(0.5f, 0.5f);

        _canvasGroup = GetComponent<CanvasGroup>();
        // Hidden and unclickable until SetWindowVisible(true) is called.
        _canvasGroup.alpha = 0f;
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;

        // A separate CanvasGroup lets hover fade only the plate and chevron while the root's hit
        // image keeps receiving pointer events.
        GameObject visual = new("ArrowVisual", typeof(RectTransform), typeof(CanvasGroup));
        visual.transform.SetParent(transform, false);
        RectTransform visualRect = visual.GetComponent<RectTransform>();
        visualRect.anchorMin = Vector2.zero;
        visualRect.anchorMax = Vector2.one;
        visualRect.offsetMin = Vector2.zero;
        visualRect.offsetMax = Vector2.zero;
        _visualGroup = visual.GetComponent<CanvasGroup>();
        _visualGroup.alpha = 0f;
        _visualGroup.interactable = false;
        _visualGroup.blocksRaycasts = false;

        CreateVanillaButtonPlate();

        // Alpha zero but raycastTarget true: nothing is drawn, yet clicks and hover still register
        // on the full rect.
        Image hitImage = gameObject.AddComponent<Image>();
        hitImage.color = new Color(1f, 1f, 1f, 0f);
        hitImage.raycastTarget = true;

        Button button = gameObject.AddComponent<Button>();
        button.targetGraphic = hitImage;
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(ToggleBackground);

        GameObject arrow = new("Chevron", typeof(RectTransform));
        arrow.transform.SetParent(visual.transform, false);
        _arrowRect = arrow.GetComponent<RectTransform>();
        _arrowRect.anchorMin = _arrowRect.anchorMax = new Vector2(0.5f, 0.5f);
        _arrowRect.pivot = new Vector2(0.5f, 0.5f);
        _arrowStrokes = new RectTransform[2];
        for (int i = 0; i < _arrowStrokes.Length; i++)
        {
            GameObject stroke = new("Stroke" + i, typeof(RectTransform), typeof(Image));
            stroke.transform.SetParent(_arrowRect, false);
            RectTransform strokeRect = stroke.GetComponent<RectTransform>();
            strokeRect.anchorMin = strokeRect.anchorMax = new Vector2(0.5f, 0.5f);
            strokeRect.pivot = new Vector2(0.5f, 0.5f);
            Image image = stroke.GetComponent<Image>();
            image.color = GetArrowColor();
            image.raycastTarget = false;
            _arrowStrokes[i] = strokeRect;
        }

        UpdateArrowState();
        UpdateGeometry();
    }

    private void LateUpdate()
    {
        // While the window is flagged visible, the storage toggle re-reads the external window
        // state every frame, hiding and reshowing with it.
        if (_storage && _windowVisible)
        {
            // Keep the storage-background toggle tied to the external storage window
            ApplyWindowVisibility(_windowVisible && UniversalSideModuleMirror.IsStorageWindowOpen());
        }
        UpdateGeometry();
        UpdateArrowState();
    }

    private void UpdateGeometry()
    {
        if (_parentRect == null)
        {
            return;
        }
        // Only reattach if the live background disappeared entirely
        if (_background == null)
        {
            _background = _storage ? InventoryUiBuilder.FindStorageBackground(transform.parent) : InventoryUiBuilder.FindPlayerBackground(transform.parent);
        }
        // An inactive background leaves the toggle at its last position rather than snapping
        // elsewhere.
        if (_background == null || !_background.gameObject.activeInHierarchy)
        {
            return;
        }

        _background.GetWorldCorners(_backgroundCorners);
        Vector3 bottomLeft = _parentRect.InverseTransformPoint(_backgroundCorners[0]);
        // Insets are given in screen pixels (4 vertical, 7 horizontal) and converted to parent
        // local units, with true used for the vertical axis, so the gap stays the same on screen
        // whatever the canvas scale.
        float insetY = ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, CornerInsetPixels, true);
        float insetX = ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, 7f, false);
        // The pivot is centered, so the control's center sits at the background's bottom-left
        // corner plus the inset.
        _rect.localPosition = new Vector3(bottomLeft.x + insetX, bottomLeft.y + insetY, 0f);
        _rect.sizeDelta = new Vector2(24f, 32f);

        float width = ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, ArrowSizePixels, false);
        float height = ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, ArrowSizePixels, true);
        _arrowRect.sizeDelta = new Vector2(width, height);
        // Each stroke spans offsetX horizontally and 2*offsetY vertically. For an 8x8 arrow:
        // offsets 2.72, leg sqrt(2.72² + 4·2.72²) ≈ 6.08, angle atan2(5.44, 2.72) ≈ 63.4°,
        // thickness 1.6.
        float offsetX = width * 0.340f;
        float offsetY = height * 0.340f;
        float legLength = Mathf.Sqrt((offsetX * offsetX) + (4f * offsetY * offsetY));
        float angle = Mathf.Atan2(2f * offsetY, offsetX) * Mathf.Rad2Deg;
        float thickness = height * 0.2f;
        for (int i = 0; i < _arrowStrokes.Length; i++)
        {
            RectTransform strokeRect = _arrowStrokes[i];
            if (strokeRect == null)
            {
                continue;
            }
            strokeRect.sizeDelta = new Vector2(legLength, thickness);
            // Stroke 0 sits at -offsetX/2 turned -angle, and stroke 1 at +offsetX/2 turned +angle;
            // their lower ends meet at (0, -offsetY), forming a downward V.
            strokeRect.anchoredPosition = new Vector2(i == 0 ? -offsetX * 0.5f : offsetX * 0.5f, 0f);
            strokeRect.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -angle : angle);
        }
    }

    private void CreateVanillaButtonPlate()
    {
        GameObject plate = new("VanillaButtonPlate", typeof(RectTransform), typeof(Image));
        plate.transform.SetParent(_visualGroup.transform, false);
        RectTransform rect = plate.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // A 14x14 plate centered inside the 24x32 control, styled from the template button.
        rect.sizeDelta = new Vector2(14f, 14f);
        Image image = plate.GetComponent<Image>();
        PlayerToolbarPlacementQuickControl.CopyVanillaButtonStyle(image, _buttonTemplate);
        image.raycastTarget = false;
    }

    internal void SetWindowVisible(bool visible)
    {
        _windowVisible = visible;
        // _windowVisible keeps the requested state for LateUpdate and hover, while shown is what
        // actually applies now.
        bool shown = visible;
        if (_storage)
        {
            // The storage background toggle is only shown while the storage window is open
            shown = visible && UniversalSideModuleMirror.IsStorageWindowOpen();
        }
        ApplyWindowVisibility(shown);
        // Clearing hover on hide keeps a stale hover from showing the chevron the next time the
        // window opens.
        if (!visible)
        {
            _pointerInside = false;
        }
        UpdateVisualVisibility();
    }

    private void ApplyWindowVisibility(bool visible)
    {
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.interactable = visible;
            _canvasGroup.blocksRaycasts = visible;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _pointerInside = true;
        UpdateVisualVisibility();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _pointerInside = false;
        UpdateVisualVisibility();
    }

    private void UpdateVisualVisibility()
    {
        if (_visualGroup != null)
        {
            // The chevron layer appears only when the window is visible and the pointer is over
            // the control.
            _visualGroup.alpha = (_windowVisible && _pointerInside) ? 1f : 0f;
        }
    }

    private void ToggleBackground()
    {
        ConfigEntry<bool> entry = _storage ? ModConfig.ExtendStorageBackground : ModConfig.ExtendPlayerBackground;
        // With no config entry the click does nothing.
        if (entry == null)
        {
            return;
        }
        entry.Value = !entry.Value;
        ModConfig.Save();
        // Refreshing here turns the chevron in the same frame instead of waiting for LateUpdate.
        UpdateArrowState();
    }

    private void UpdateArrowState()
    {
        ConfigEntry<bool> entry = _storage ? ModConfig.ExtendStorageBackground : ModConfig.ExtendPlayerBackground;
        bool expanded = entry != null && entry.Value;
        // Rotation is applied only on change; 180° flips the downward V so it points up when
        // expanded.
        if (_lastExpanded != expanded && _arrowRect != null)
        {
            _arrowRect.localRotation = Quaternion.Euler(0f, 0f, expanded ? 180f : 0f);
        }
        _lastExpanded = expanded;
        Color color = GetArrowColor();
        // Strokes are recolored only the first time or when the color changes, which avoids
        // GetComponent calls every frame.
        if (!_hasArrowColor || _lastArrowColor != color)
        {
            if (_arrowStrokes != null)
            {
                foreach (RectTransform strokeRect in _arrowStrokes)
                {
                    if (strokeRect == null)
                    {
                        continue;
                    }
                    Image image = strokeRect.GetComponent<Image>();
                    if (image != null)
                    {
                        image.color = color;
                    }
                }
            }
            _lastArrowColor = color;
            _hasArrowColor = true;
        }
    }

    private static Color GetArrowColor()
    {
        // Fallback color used when the IconColor config entry is null.
        return ModConfig.IconColor != null ? ModConfig.IconColor.Value : new Color32(255, 161, 61, 255);
    }
}
