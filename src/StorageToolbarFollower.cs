/*
 * Keeps a toolbar attached to the edge of the storage panel's background every frame, or to the
 * panel itself when no background child exists. The side chosen in Setup selects one of several
 * placements: beside the panel near its top or bottom, or along the bottom edge with an inside,
 * on-border or outside vertical placement. Configured X/Y offsets are added in every case.
 * TryGetDockBounds temporarily applies a trial side, placement and size, measures the result and
 * then restores all state. Setup must run before LateUpdate does anything, and dragging the
 * toolbar pauses the following.
 */
using UnityEngine;

namespace VanillaInventoryPlus;

/// <summary>
/// A higher execution order makes this LateUpdate run after components with lower orders, so it
/// positions against their final layout for the frame.
/// </summary>
[DefaultExecutionOrder(900)]
internal sealed class StorageToolbarFollower : MonoBehaviour
{
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills it as bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    private RectTransform _toolbarRect;
    private RectTransform _parentRect;
    private RectTransform _storageBackgroundRect;
    private ToolbarSide _side;
    /// <summary>
    /// When set, overrides the configured placement; only TryGetDockBounds sets it, and it is
    /// restored afterward.
    /// </summary>
    private ToolbarPlacement? _previewPlacement;
    /// <summary>
    /// The placement actually used after an Inside request falls back to OnBorder.
    /// </summary>
    private ToolbarPlacement _effectivePlacement;

    internal void Setup(RectTransform toolbarRect, RectTransform parentRect, ToolbarSide side)
    {
        _toolbarRect = toolbarRect;
        _parentRect = parentRect;
        _side = side;
        FindStorageBackground();
        UpdatePosition();
    }

    private void LateUpdate()
    {
        // Leaves the toolbar alone while it is being dragged, so the drag position is not snapped
        // back every frame.
        if (ToolbarDragController.IsDraggingToolbar(_toolbarRect))
            return;

        if (_toolbarRect == null || _parentRect == null)
            return;

        // Searches again when the background was not found yet or fell back to the parent, in case
        // the background child appears later.
        if (_storageBackgroundRect == null || _storageBackgroundRect == _parentRect)
        {
            FindStorageBackground();
        }

        UpdatePosition();
    }

    internal bool TryGetDockBounds(ToolbarSide side,
        ToolbarPlacement placement,
        Vector2 size,
        out Rect bounds)
    {
        bounds = default;
        if (_toolbarRect == null || _parentRect == null) return false;
        if (_storageBackgroundRect == null) FindStorageBackground();
        if (_storageBackgroundRect == null) return false;

        // Everything changed below is captured here and put back in the finally block, so a trial
        // measurement never moves the real toolbar.
        var original = new ToolbarRectSnapshot(_toolbarRect);
        var originalSide = _side;
        var originalPreview = _previewPlacement;
        var originalEffective = _effectivePlacement;
        try
        {
            _side = side;
            _previewPlacement = placement;
            _toolbarRect.sizeDelta = size;
            if (ToolbarLayout.IsVertical(side))
                ToolbarLayout.PositionVertical(_toolbarRect, side);
            UpdatePosition();
            // A horizontal trial counts only if its placement survived; an Inside request that
            // fell back to OnBorder returns false.
            return (ToolbarLayout.IsVertical(side) || _effectivePlacement == placement) &&
                   StatModuleDockLayout.TryBounds(_toolbarRect, _parentRect, out bounds);
        }
        finally
        {
            _side = originalSide;
            _previewPlacement = originalPreview;
            _effectivePlacement = originalEffective;
            original.Restore(_toolbarRect);
        }
    }

    private void FindStorageBackground()
    {
        if (_parentRect == null)
        {
            _storageBackgroundRect = null;
            return;
        }

        var bkg = _parentRect.transform.Find("Bkg");
        if (bkg == null)
        {
            bkg = _parentRect.transform.Find("Background");
        }

        if (bkg != null)
        {
            _storageBackgroundRect = bkg.GetComponent<RectTransform>();
            if (_storageBackgroundRect != null)
            {
                return;
            }
        }

        // Falls back to the parent itself, so later calls still have edges to follow.
        _storageBackgroundRect = _parentRect;
    }

    private void UpdatePosition()
    {
        if (_toolbarRect == null || _parentRect == null || _storageBackgroundRect == null)
            return;

        _storageBackgroundRect.GetWorldCorners(_corners);

        if (_side == ToolbarSide.RightTop)
        {
            PositionTopRight();
        }
        else if (_side == ToolbarSide.LeftDown)
        {
            PositionBottomLeft();
        }
        else if (_side == ToolbarSide.LeftTop)
        {
            PositionVerticalX(true);
        }
        else if (_side == ToolbarSide.LeftDown || _side == ToolbarSide.RightDown)
        {
            PositionBottomVertical();
        }
        else
        {
            // Horizontal positions along the bottom edge
            // Corner 0: BottomLeft, 1: TopLeft, 2: TopRight, 3: BottomRight
            var corner = _side == ToolbarSide.DownLeft ? _corners[0] : _corners[3];

            // The pivot sits on the edge nearest the chosen corner, and the vertical centre is
            // used so y offsets are measured from the toolbar's middle.
            _toolbarRect.pivot = new Vector2(_side == ToolbarSide.DownLeft ? 0f : 1f, 0.5f);

            // Calculate local position relative to parent
            var parentLocal = _parentRect.InverseTransformPoint(corner);

            var extraX = ModConfig.ContainerToolbarOffsetX != null ? ModConfig.ContainerToolbarOffsetX.Value : 0f;
            var extraY = ModConfig.ContainerToolbarOffsetY != null ? ModConfig.ContainerToolbarOffsetY.Value : 0f;
            var height = _toolbarRect.rect.height;
            ToolbarPlacement placement;
            placement = _previewPlacement ?? (ModConfig.StorageToolbarPlacement != null
                ? ModConfig.StorageToolbarPlacement.Value
                : ToolbarPlacement.Outside);

            var y = parentLocal.y;
            if (placement == ToolbarPlacement.Inside)
            {
                var extendBackground = ModConfig.ExtendStorageBackground != null &&
                                       ModConfig.ExtendStorageBackground.Value;
                var topY = _parentRect.InverseTransformPoint(_corners[1]).y;
                const float paddingUnits = 6f;
                const float paddingPixels = 7f;
                // Inside needs the extend-background option and a footer strip tall enough for the
                // toolbar plus padding of 6 units and 7 screen pixels; if either is missing it is
                // downgraded to OnBorder.
                if (!extendBackground || !ToolbarLayout.TryGetStorageFooterCenterY(
                        parentLocal.y,
                        topY,
                        height,
                        paddingUnits + ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, paddingPixels, true),
                        out var fittedY))
                {
                    placement = ToolbarPlacement.OnBorder;
                }
                else
                {
                    y = fittedY;
                }
            }

            if (placement == ToolbarPlacement.Outside)
            {
                // With the centre pivot, subtracting half the height places the toolbar's top edge
                // at the panel's bottom before the gap; a bottom at -200 and height 40 gives -220
                // minus the gap.
                y = parentLocal.y - height * 0.5f - ToolbarLayout.GetOutsideGap();
            }
            else if (placement == ToolbarPlacement.OnBorder)
            {
                y += ToolbarLayout.GetOnBorderLift();
            }

            _effectivePlacement = placement;

            var edgeMargin = ToolbarLayout.GetHorizontalEdgeMargin();
            if (_side == ToolbarSide.DownLeft || _side == ToolbarSide.DownRight)
            {
                // The two bottom sides get another 9 screen pixels of inset from the corner.
                edgeMargin += ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, 9f, false);
            }

            // The margin moves the toolbar inward from its corner: right for DownLeft and left for
            // the others, plus a small fixed nudge.
            var x = parentLocal.x + (_side == ToolbarSide.DownLeft ? edgeMargin : -edgeMargin) +
                    (_side == ToolbarSide.DownLeft ? -4f : -1f) + extraX;
            _toolbarRect.localPosition = new Vector3(x, y + extraY + 1f, 0f);
        }
    }

    private void PositionBottomVertical()
    {
        var left = _side == ToolbarSide.LeftDown;
        var corner = _corners[left ? 0 : 3];
        var local = _parentRect.InverseTransformPoint(corner);
        // The gap above the bottom edge is 7 screen pixels converted to local units, plus 6 units.
        var footerGap = ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, 7f, true) + 6f;
        var extraY = ModConfig.ContainerToolbarOffsetY != null ? ModConfig.ContainerToolbarOffsetY.Value : 0f;
        // Anchors and pivot are set to the bottom so the y value is the toolbar's lower edge;
        // PositionVerticalX then sets x and the horizontal pivot.
        _toolbarRect.anchorMin = new Vector2(0.5f, 0f);
        _toolbarRect.anchorMax = new Vector2(0.5f, 0f);
        _toolbarRect.pivot = new Vector2(left ? 0f : 1f, 0f);
        _toolbarRect.localPosition = new Vector3(
            _toolbarRect.localPosition.x,
            local.y + footerGap + extraY + 1f,
            _toolbarRect.localPosition.z);
        PositionVerticalX(left);
    }

    private void PositionTopRight()
    {
        var parentLocal = _parentRect.InverseTransformPoint(_corners[2]);
        var extraY = ModConfig.ContainerToolbarOffsetY != null ? ModConfig.ContainerToolbarOffsetY.Value : 0f;

        _toolbarRect.anchorMin = _toolbarRect.anchorMax = new Vector2(0.5f, 0.5f);
        // With a top-left pivot the toolbar hangs down from just below the panel's top edge, moved
        // down by the vertical edge margin.
        _toolbarRect.pivot = new Vector2(0f, 1f);
        _toolbarRect.localPosition = new Vector3(
            _toolbarRect.localPosition.x,
            parentLocal.y - ToolbarLayout.GetVerticalEdgeMargin() + extraY + 1f,
            0f);
        PositionVerticalX(false);
    }

    private void PositionBottomLeft()
    {
        var parentLocal = _parentRect.InverseTransformPoint(_corners[0]);
        var extraY = ModConfig.ContainerToolbarOffsetY != null ? ModConfig.ContainerToolbarOffsetY.Value : 0f;

        _toolbarRect.anchorMin = _toolbarRect.anchorMax = new Vector2(0.5f, 0.5f);
        // With a bottom-right pivot the toolbar rises from just above the panel's bottom edge;
        // PositionVerticalX then puts it outside the left side.
        _toolbarRect.pivot = new Vector2(1f, 0f);
        _toolbarRect.localPosition = new Vector3(
            _toolbarRect.localPosition.x,
            parentLocal.y + ToolbarLayout.GetVerticalEdgeMargin() + extraY + 1f,
            0f);
        PositionVerticalX(true);
    }

    private void PositionVerticalX(bool leftSide)
    {
        var corner = _corners[leftSide ? 0 : 3];
        var local = _parentRect.InverseTransformPoint(corner);
        var extraX = ModConfig.ContainerToolbarOffsetX != null ? ModConfig.ContainerToolbarOffsetX.Value : 0f;
        // Only the horizontal anchor and pivot are changed here; the vertical ones set by the
        // caller are kept.
        _toolbarRect.anchorMin = new Vector2(0.5f, _toolbarRect.anchorMin.y);
        _toolbarRect.anchorMax = new Vector2(0.5f, _toolbarRect.anchorMax.y);
        // A pivot of 1 on the left side makes the toolbar's right edge the reference, so the gap
        // separates it from the panel on either side.
        _toolbarRect.pivot = new Vector2(leftSide ? 1f : 0f, _toolbarRect.pivot.y);
        var position = _toolbarRect.localPosition;
        position.x = local.x + (leftSide ? -1f : 1f) * ToolbarLayout.GetVerticalOutsideGap() + extraX;
        _toolbarRect.localPosition = position;
    }
}
