/*
 * Keeps the player toolbar placed against the player inventory panel every frame. Setup stores the
 * toolbar and parent rects and the side, looks up the "Bkg" background child and the player grid,
 * and positions once. LateUpdate skips while the toolbar is being dragged, retries any lookup that
 * came back null, and repositions. Vertical sides hang off a background corner. Horizontal sides
 * sit on the background's bottom edge, with x taken from the grid's last declared row, or align to
 * that row alone when there is no background. TryGetDockBounds runs the same layout with a trial
 * side, placement and size, measures it, and restores everything.
 */
using UnityEngine;

namespace VanillaInventoryPlus;

internal sealed class PlayerToolbarFollower : MonoBehaviour
{
    private RectTransform? _toolbarRect;
    private RectTransform? _parentRect;
    private RectTransform? _playerBackgroundRect;
    private global::InventoryGrid? _playerGrid;
    private Transform? _gridRoot;
    private PlayerToolbarSide _side;
    /// <summary>
    /// When set, overrides the configured placement; only TryGetDockBounds sets it, and it restores
    /// the old value.
    /// </summary>
    private ToolbarPlacement? _previewPlacement;
    /// <summary>
    /// The placement actually applied by the horizontal layout after any fallback from Inside to
    /// OnBorder.
    /// </summary>
    private ToolbarPlacement _effectivePlacement;

    /// <summary>
    /// Shared buffer for GetWorldCorners (bottom-left, top-left, top-right, bottom-right); each
    /// call overwrites it, so corners must be read before the next call.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];

    internal void Setup(RectTransform toolbarRect, RectTransform parentRect, PlayerToolbarSide side)
    {
        _toolbarRect = toolbarRect;
        _parentRect = parentRect;
        _side = side;

        FindPlayerBackground();
        FindGrid();
        UpdatePosition();
    }

    private void LateUpdate()
    {
        // Skipping while dragging keeps the per-frame layout from fighting the user's drag.
        if (ToolbarDragController.IsDraggingToolbar(_toolbarRect)) return;

        if (_parentRect == null || _toolbarRect == null) return;

        // The UI may not exist yet when Setup runs, so missing references are looked up again each
        // frame until found.
        if (_playerBackgroundRect == null)
        {
            FindPlayerBackground();
        }

        if (_playerGrid == null || _gridRoot == null)
        {
            FindGrid();
        }

        UpdatePosition();
    }

    internal bool TryGetDockBounds(ToolbarSide side, ToolbarPlacement placement, Vector2 size, out Rect bounds)
    {
        bounds = default;
        if (_toolbarRect == null || _parentRect == null) return false;
        if (_playerBackgroundRect == null) FindPlayerBackground();
        if (_playerBackgroundRect == null) return false;
        if (_playerGrid == null || _gridRoot == null) FindGrid();

        // The finally block restores rect, side and placements even on the early false return, so
        // a trial measurement never moves the visible toolbar.
        ToolbarRectSnapshot original = new ToolbarRectSnapshot(_toolbarRect);
        PlayerToolbarSide previousSide = _side;
        ToolbarPlacement? previousPlacement = _previewPlacement;
        ToolbarPlacement previousEffectivePlacement = _effectivePlacement;

        try
        {
            _side = ToolbarLayout.ToPlayerToolbarSide(side);
            _previewPlacement = placement;
            _toolbarRect.sizeDelta = size;
            UpdatePosition();

            // Horizontal sides fail when the requested placement could not be honoured, e.g.
            // Inside fell back to OnBorder; vertical layouts ignore placement.
            if (!ToolbarLayout.IsVertical(side) && _effectivePlacement != placement) return false;
            return StatModuleDockLayout.TryBounds(_toolbarRect, _parentRect, out bounds);
        }
        finally
        {
            _side = previousSide;
            _previewPlacement = previousPlacement;
            _effectivePlacement = previousEffectivePlacement;
            original.Restore(_toolbarRect);
        }
    }

    private void FindPlayerBackground()
    {
        if (_parentRect == null)
        {
            _playerBackgroundRect = null;
            return;
        }

        // With no "Bkg" child, horizontal layout falls back to the grid path and vertical layout
        // anchors on the parent itself.
        Transform? bkg = _parentRect.transform.Find("Bkg");
        _playerBackgroundRect = bkg != null ? bkg.GetComponent<RectTransform>() : null;
    }

    private void FindGrid()
    {
        InventoryGui? gui = InventoryGui.instance;
        if (gui == null)
        {
            _playerGrid = null;
            _gridRoot = null;
            return;
        }

        try
        {
            // Any reflection failure is swallowed and leaves the grid null, which disables the
            // grid-based anchors.
            _playerGrid = HarmonyLib.Traverse.Create(gui).Field<global::InventoryGrid>("m_playerGrid").Value;
        }
        catch
        {
            _playerGrid = null;
        }

        if (_playerGrid == null)
        {
            _gridRoot = null;
            return;
        }

        // Private native field, must be accessed via Traverse.
        try
        {
            // The field value may be a GameObject, a Transform or another Component; each is
            // reduced to its transform, and any other value leaves the root null.
            object? root = HarmonyLib.Traverse.Create(_playerGrid).Field("m_gridRoot").GetValue();
            if (root is GameObject go)
            {
                _gridRoot = go.transform;
                return;
            }
            if (root is Transform t)
            {
                _gridRoot = t;
                return;
            }
            if (root is Component c)
            {
                _gridRoot = c.transform;
                return;
            }
        }
        catch
        {
            // ignored
        }

        _gridRoot = null;
    }

    private void UpdatePosition()
    {
        if (_toolbarRect == null || _parentRect == null) return;

        if (ToolbarLayout.IsVertical(_side))
        {
            UpdateVerticalPosition(_playerBackgroundRect != null ? _playerBackgroundRect : _parentRect);
            return;
        }

        if (_playerBackgroundRect != null)
        {
            UpdatePositionFromBackground();
            return;
        }

        UpdatePositionFromGrid();
    }

    private void UpdateVerticalPosition(RectTransform background)
    {
        if (background == null) return;
        background.GetWorldCorners(_corners);
        // The pivot is put on the edge facing the panel, so the toolbar extends outward and
        // downward or upward from the chosen corner.
        bool left = _side == PlayerToolbarSide.LeftTop || _side == PlayerToolbarSide.LeftDown;
        bool down = _side == PlayerToolbarSide.LeftDown || _side == PlayerToolbarSide.RightDown;
        ToolbarSide side = ToolbarLayout.ToToolbarSide(_side);
        // Each side takes its matching background corner, e.g. LeftTop uses the top-left corner
        // and the default RightDown the bottom-right.
        Vector3 corner = side switch
        {
            ToolbarSide.LeftTop => _corners[1],
            ToolbarSide.RightTop => _corners[2],
            ToolbarSide.LeftDown => _corners[0],
            _ => _corners[3]
        };
        Vector3 localCorner = _parentRect!.InverseTransformPoint(corner);
        float offsetX = ModConfig.PlayerToolbarOffsetX?.Value ?? 0f;
        float offsetY = ModConfig.PlayerToolbarOffsetY?.Value ?? 0f;
        // The top sides start at the top corner, with RightTop pulled down by the edge margin. The
        // down sides are raised, LeftDown by the margin and RightDown by 6 plus 7 screen pixels
        // converted to local units.
        float y = side switch
        {
            ToolbarSide.RightTop => localCorner.y
                - ToolbarLayout.GetVerticalEdgeMargin() + offsetY + 1f,
            ToolbarSide.LeftTop => localCorner.y + offsetY + 1f,
            ToolbarSide.LeftDown => localCorner.y
                + ToolbarLayout.GetVerticalEdgeMargin() + offsetY + 1f,
            _ => localCorner.y + (6f + ToolbarLayout.ScreenPixelsToLocalUnits(_parentRect, 7f, true)) + offsetY + 1f
        };
        Rect bridge = default;
        // Only right sides consider the extra-slots bridge; when one exists, the toolbar's bottom
        // (down) or top edge snaps to the bridge's matching edge.
        bool keepBridge = !left && ExtraSlotsWindowDock.TryGetBridge(_parentRect, out bridge);
        if (keepBridge) y = (down ? bridge.yMin : bridge.yMax) + offsetY;
        _toolbarRect!.anchorMin = _toolbarRect.anchorMax = new Vector2(0.5f, 0.5f);
        _toolbarRect.pivot = new Vector2(left ? 1f : 0f, down ? 0f : 1f);
        float x = localCorner.x + (left ? -1f : 1f) * ToolbarLayout.GetVerticalOutsideGap() + offsetX;
        // With pivot x 0 this centres the toolbar on the bridge, e.g. bridge centre 100 and width
        // 40 at scale 1 gives x 80, spanning 80 to 120.
        if (keepBridge) x = bridge.center.x - _toolbarRect.rect.width * Mathf.Abs(_toolbarRect.localScale.x) * 0.5f + offsetX;
        _toolbarRect.localPosition = new Vector3(x, y, 0f);
    }

    private void UpdatePositionFromBackground()
    {
        _playerBackgroundRect!.GetWorldCorners(_corners);
        Vector3 cornerWorld;
        // DownLeft pins the toolbar's left-middle to the bottom-left corner and other sides its
        // right-middle to the bottom-right, so it extends inward and is centred on the bottom
        // edge.
        if (_side == PlayerToolbarSide.DownLeft)
        {
            cornerWorld = _corners[0];
            _toolbarRect!.pivot = new Vector2(0f, 0.5f);
        }
        else
        {
            cornerWorld = _corners[3];
            _toolbarRect!.pivot = new Vector2(1f, 0.5f);
        }

        // The x is replaced by the last grid row's outer edge, so the toolbar lines up with the
        // slots rather than the background border.
        if (TryGetGridHorizontalAnchor(out float anchorWorldX))
        {
            cornerWorld.x = anchorWorldX;
        }

        Vector3 cornerLocal = _parentRect!.InverseTransformPoint(cornerWorld);
        float toolbarHeight = _toolbarRect.rect.height;

        // Placement comes from the preview first, then config, then OnBorder.
        ToolbarPlacement placement = _previewPlacement ?? ModConfig.PlayerToolbarPlacement?.Value ?? ToolbarPlacement.OnBorder;
        float localY = cornerLocal.y;
        if (placement == ToolbarPlacement.Inside)
        {
            if (!(ModConfig.ExtendPlayerBackground != null && ModConfig.ExtendPlayerBackground.Value)
                || !TryGetGridBottomAnchor(out Vector3 bottomWorld))
            {
                placement = ToolbarPlacement.OnBorder;
            }
            else
            {
                Vector3 bottomLocal = _parentRect.InverseTransformPoint(bottomWorld);
                float freeSpan = bottomLocal.y - cornerLocal.y;
                // Inside needs room between the background bottom and the last row bottom, e.g.
                // span 40, height 24 and padding 8 fits, giving y at corner plus 20 plus bias.
                // Otherwise it degrades to OnBorder.
                if (freeSpan >= toolbarHeight + PlayerSortToolbarLayout.GetInsideRequiredPadding())
                {
                    localY = cornerLocal.y + freeSpan * 0.5f + PlayerSortToolbarLayout.GetInsideVerticalBias();
                }
                else
                {
                    placement = ToolbarPlacement.OnBorder;
                }
            }
        }

        if (placement == ToolbarPlacement.Outside)
        {
            // Centres the toolbar half its height plus a gap below the bottom edge, so its top
            // sits one gap below the panel.
            localY = cornerLocal.y - toolbarHeight * 0.5f - PlayerSortToolbarLayout.GetOutsideGap();
        }
        else if (placement == ToolbarPlacement.OnBorder)
        {
            localY += PlayerSortToolbarLayout.GetOnBorderLift();
        }
        // Recorded so TryGetDockBounds can tell whether the requested placement survived.
        _effectivePlacement = placement;

        float offsetX = ModConfig.PlayerToolbarOffsetX?.Value ?? 0f;
        float offsetY = ModConfig.PlayerToolbarOffsetY?.Value ?? 0f;
        // User offsets are added last, on top of every placement.
        _toolbarRect!.localPosition = new Vector3(cornerLocal.x + offsetX, localY + offsetY, 0f);
    }

    private bool TryGetGridBottomAnchor(out Vector3 worldPoint)
    {
        worldPoint = Vector3.zero;
        if (_playerGrid == null || _gridRoot == null) return false;

        Player? player = Player.m_localPlayer;
        if (player == null) return false;
        Inventory? playerInventory = player.GetInventory();
        if (playerInventory is null) return false;

        int width = playerInventory.GetWidth();
        if (width <= 0) return false;
        // Declared rows only (base + backpack), ignoring the attached extra-slot rows,
        // which would otherwise push the bottom anchor out of the player background.
        if (!ExtraSlotsCompatibility.TryGetRegularInventoryHeight(playerInventory, out int totalRows, logFailure: true)
            || totalRows <= 0)
        {
            return false;
        }

        // Cells are indexed row-major, e.g. width 8 and 4 rows gives 24 for the last row's first
        // cell, or 31 for DownRight.
        int lastRowStart = (totalRows - 1) * width;
        int index = lastRowStart;
        if (_side == PlayerToolbarSide.DownRight) index += width - 1;
        // A grid with fewer children than the declared rows yields no anchor rather than an
        // out-of-range child lookup.
        if (index < 0 || index >= _gridRoot.childCount) return false;

        RectTransform? cell = _gridRoot.GetChild(index).GetComponent<RectTransform>();
        if (cell == null) return false;

        cell.GetWorldCorners(_corners);
        worldPoint = _side == PlayerToolbarSide.DownLeft ? _corners[0] : _corners[3];
        return true;
    }

    private void UpdatePositionFromGrid()
    {
        // Fallback when PlayerBackground is absent (e.g. partially initialized UI):
        // keep the legacy behaviour of aligning to the vanilla grid X.
        if (_playerGrid == null || _gridRoot == null) return;

        Player? player = Player.m_localPlayer;
        if (player == null) return;
        Inventory? playerInventory = player.GetInventory();
        if (playerInventory == null) return;

        int width = playerInventory.GetWidth();
        if (width <= 0) return;
        // Declared rows only (base + backpack), ignoring the attached extra-slot rows,
        // which would otherwise push the bottom anchor out of the player background.
        if (!ExtraSlotsCompatibility.TryGetRegularInventoryHeight(playerInventory, out int totalRows, logFailure: true)
            || totalRows <= 0)
        {
            return;
        }

        int lastRowStart = (totalRows - 1) * width;
        int index = lastRowStart;
        if (_side == PlayerToolbarSide.DownRight) index += width - 1;

        if (index < 0 || index >= _gridRoot.childCount) return;

        RectTransform? cell = _gridRoot.GetChild(index).GetComponent<RectTransform>();
        if (cell == null) return;

        cell.GetWorldCorners(_corners);
        Vector3 worldPoint;
        if (_side == PlayerToolbarSide.DownLeft)
        {
            worldPoint = _corners[0]; // bottom-left
            // Pivot y 1 hangs the toolbar from the cell's bottom corner, shifted by the layout's
            // grid offset.
            _toolbarRect!.pivot = new Vector2(0f, 1f);
        }
        else
        {
            worldPoint = _corners[3]; // bottom-right
            _toolbarRect!.pivot = new Vector2(1f, 1f);
        }

        Vector3 localPoint = _parentRect!.InverseTransformPoint(worldPoint);
        _toolbarRect.localPosition = new Vector3(localPoint.x, localPoint.y + PlayerSortToolbarLayout.GetLegacyGridOffset(), 0f);
    }

    private bool TryGetGridHorizontalAnchor(out float worldX)
    {
        worldX = 0f;
        if (_playerGrid == null || _gridRoot == null) return false;

        Player? player = Player.m_localPlayer;
        if (player == null) return false;
        Inventory? playerInventory = player.GetInventory();
        if (playerInventory is null) return false;

        int width = playerInventory.GetWidth();
        if (width <= 0) return false;
        // Declared rows only (base + backpack), ignoring the attached extra-slot rows,
        // which would otherwise push the bottom anchor out of the player background.
        if (!ExtraSlotsCompatibility.TryGetRegularInventoryHeight(playerInventory, out int totalRows, logFailure: true)
            || totalRows <= 0)
        {
            return false;
        }

        int lastRowStart = (totalRows - 1) * width;
        int index = lastRowStart;
        if (_side == PlayerToolbarSide.DownRight) index += width - 1;
        if (index < 0 || index >= _gridRoot.childCount) return false;

        RectTransform? cell = _gridRoot.GetChild(index).GetComponent<RectTransform>();
        if (cell == null) return false;

        cell.GetWorldCorners(_corners);
        // Only the x of the same last-row cell is used; the background still supplies y.
        worldX = _side == PlayerToolbarSide.DownLeft ? _corners[0].x : _corners[3].x;
        return true;
    }
}
