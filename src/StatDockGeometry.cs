/*
 * Supplies the geometry and saved settings for a stat panel docked against a window.
 * FlagRailLayout places a panel against either the window's right side or its bottom edge and
 * picks whichever lands nearer to where it was wanted, keeping the previous choice when the two
 * are close. StatDockPositionCodec packs an edge and slot index into an integer-valued
 * StatDockPosition and converts it to and from text through a converter registered with BepInEx's
 * TOML config. StatModuleBackgroundRotation turns a background image's mesh a quarter turn.
 * StatModuleContentOffset shifts content down while the panel sits on the bottom and puts it back
 * afterwards.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus;

internal static class FlagRailLayout
{
    /// <summary>
    /// Returns the panel centre. Overlap is clamped to between zero and half the smaller side minus
    /// one, so a 40x20 panel overlaps at most 9. The bottom case hangs the panel below yMin; the
    /// side case puts it past xMax.
    /// </summary>
    internal static Vector2 Project(Rect window, Vector2 size, float overlap, Vector2 wanted, bool bottom)
    {
        overlap = Mathf.Clamp(overlap, 0f, Mathf.Max(0f, Mathf.Min(size.x, size.y) * .5f - 1f));
        if (bottom) return new(ClampAlong(wanted.x, window.xMin, window.xMax, size.x), window.yMin - size.y * .5f + overlap);
        return new(window.xMax + size.x * .5f - overlap, ClampAlong(wanted.y, window.yMin, window.yMax, size.y));
    }
    /// <summary>
    /// Compares squared distances from the wanted point to both projections. A gap of at most 1
    /// keeps the previous choice, so the panel does not flip back and forth. A negative
    /// bottomOverlap reuses overlap.
    /// </summary>
    internal static bool ChooseBottom(Rect window, Vector2 size, float overlap, Vector2 wanted, bool previous, float bottomOverlap = -1f)
    {
        float side = (Project(window, size, overlap, wanted, false) - wanted).sqrMagnitude;
        float bottom = (Project(window, size, bottomOverlap >= 0f ? bottomOverlap : overlap, wanted, true) - wanted).sqrMagnitude;
        return Mathf.Abs(side - bottom) <= 1f ? previous : bottom < side;
    }
    private static float ClampAlong(float wanted, float min, float max, float size)
    {
        // Keeps the panel inside the span. With min 0, max 100, size 20 and wanted 95, the result
        // is 90. A span shorter than the panel centres it.
        return max - min >= size ? Mathf.Clamp(wanted, min + size * .5f, max - size * .5f) : (min + max) * .5f;
    }
}

/// <summary>
/// Slots 0–6 on the bottom encode as 1–7 and slots 0–2 on the right as 8–10. Larger slots become
/// 100000+index on the bottom and 200000+index on the right. Decode accepts both forms.
/// </summary>
internal static class StatDockPositionCodec
{
    private const int AddressRange = 100000;
    private static bool _registered;
    internal static void Register()
    {
        // The flag takes AddConverter's result, so a refused registration is tried again on the
        // next call.
        if (_registered) return;
        _registered = TomlTypeConverter.AddConverter(typeof(StatDockPosition), new()
        {
            ConvertToString = (value, type) => Format((StatDockPosition)value),
            ConvertToObject = (value, type) => Parse(value)
        });
    }
    internal static StatDockPosition Encode(StatDockEdge edge, int index)
    {
        // A negative or too-large index falls back to Default. For example, Right slot 5 encodes
        // as 200005.
        if (index < 0 || index >= AddressRange) return StatDockPosition.Default;
        if (edge == StatDockEdge.Bottom && index < 7) return (StatDockPosition)(index + 1);
        if (edge == StatDockEdge.Right && index < 3) return (StatDockPosition)(index + 8);
        return (StatDockPosition)((edge == StatDockEdge.Bottom ? 1 : 2) * AddressRange + index);
    }
    internal static bool Decode(StatDockPosition position, out StatDockEdge edge, out int index)
    {
        int raw = (int)position;
        edge = StatDockEdge.Bottom; index = -1;
        if (raw >= 1 && raw <= 7) { index = raw - 1; return true; }
        if (raw >= 8 && raw <= 10) { edge = StatDockEdge.Right; index = raw - 8; return true; }
        if (raw >= AddressRange && raw < 200000) { index = raw - AddressRange; return true; }
        if (raw >= 200000 && raw < 300000) { edge = StatDockEdge.Right; index = raw - 200000; return true; }
        return false;
    }
    /// <summary>
    /// A free position carries its own bottom flag instead of an encoded edge.
    /// </summary>
    internal static bool IsBottom(StatDockPosition position) { if (position.IsFree) return position.FreeBottom; return Decode(position, out var edge, out _) && edge == StatDockEdge.Bottom; }
    internal static string Format(StatDockPosition position)
    {
        // Free positions write "Free(x;y;anchor;Bottom|Side)", with "R" giving round-trippable
        // floats and the anchor letters taken from each component being above zero. Docked
        // positions write a 1-based name, such as Right slot 0 as "Right1".
        if (position.IsFree) return "Free(" + position.FreeOffset.x.ToString("R", CultureInfo.InvariantCulture) + ";" + position.FreeOffset.y.ToString("R", CultureInfo.InvariantCulture) + ";" + (position.FreeAnchor.y > 0f ? "T" : "B") + (position.FreeAnchor.x > 0f ? "R" : "L") + ";" + (position.FreeBottom ? "Bottom" : "Side") + ")";
        return Decode(position, out var edge, out var index) ? edge + (index + 1).ToString(CultureInfo.InvariantCulture) : "Default";
    }
    internal static StatDockPosition Parse(string value)
    {
        if (value != null && value.StartsWith("Free(", System.StringComparison.OrdinalIgnoreCase) && value.EndsWith(")"))
        {
            // Strips the "Free(" prefix and the closing bracket.
            string[] parts = value.Substring(5, value.Length - 6).Split(';');
            // All four fields must be valid and finite, or the result is Default. The anchor
            // letters map back to 0 or 1 on each axis.
            if (parts.Length == 4 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) && !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(y) && !float.IsInfinity(y) && (parts[2] == "BL" || parts[2] == "BR" || parts[2] == "TL" || parts[2] == "TR") && (parts[3] == "Bottom" || parts[3] == "Side")) return new(new(x, y), new(parts[2][1] == 'R' ? 1f : 0f, parts[2][0] == 'T' ? 1f : 0f), parts[3] == "Bottom");
            return StatDockPosition.Default;
        }
        // Matches a 1-based edge name, so "Bottom3" becomes Encode(Bottom, 2), which is 3.
        // NumberStyles.None rejects signs and spaces, and "Bottom0" gives index -1 and therefore
        // Default.
        foreach (StatDockEdge edge in System.Enum.GetValues(typeof(StatDockEdge)))
        {
            string prefix = edge.ToString();
            if (value != null && value.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase) && int.TryParse(value.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int human)) return Encode(edge, human - 1);
        }
        // As a last resort a raw integer is accepted, but only if it decodes to a slot.
        StatDockPosition position = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw) ? (StatDockPosition)raw : StatDockPosition.Default;
        return Decode(position, out _, out _) ? position : StatDockPosition.Default;
    }
}

internal sealed class StatModuleBackgroundRotation : BaseMeshEffect
{
    private bool _quarterTurn;
    internal bool QuarterTurn => _quarterTurn;
    /// <summary>
    /// Dirtying the vertices makes the graphic rebuild, so ModifyMesh runs again with the new
    /// setting.
    /// </summary>
    internal void SetQuarterTurn(bool value) { if (_quarterTurn == value) return; _quarterTurn = value; if (graphic != null) graphic.SetVerticesDirty(); }

    /// <summary>
    /// Maps the offset (dx, dy) to (dy, -dx) around the centre, which is a clockwise turn when y
    /// points up.
    /// </summary>
    internal static Vector3 RotateClockwise(Vector3 point, Vector2 center) => new(center.x + (point.y - center.y), center.y - (point.x - center.x), point.z);
    internal static Vector3 RotateToRect(Vector3 point, Rect rect)
    {
        // A zero-sized rect would divide by zero.
        if (rect.width <= 0f || rect.height <= 0f) return point;
        var center = rect.center;
        // In a 100x50 rect centred at the origin, the point (50,25) rotates to (25,-50) and scales
        // to (50,-25).
        var rotated = RotateClockwise(point, center);
        // Preserve the same centre while making the rotated bitmap fill the
        // requested rectangle.
        return new(
            center.x + (rotated.x - center.x) * rect.width / rect.height,
            center.y + (rotated.y - center.y) * rect.height / rect.width,
            point.z);
    }
    public override void ModifyMesh(VertexHelper vertices)
    {
        if (!IsActive() || !_quarterTurn || graphic == null) return;
        var rect = graphic.GetPixelAdjustedRect();
        UIVertex vertex = default;
        for (int index = 0; index < vertices.currentVertCount; index++)
        {
            vertices.PopulateUIVertex(ref vertex, index);
            vertex.position = RotateToRect(vertex.position, rect);
            vertices.SetUIVertex(vertex, index);
        }
    }
    /// <summary>
    /// Prefers a direct child named "bkg" that has an Image. Otherwise it searches all descendants,
    /// inactive ones included, by name.
    /// </summary>
    internal static Image FindBackground(RectTransform source)
    {
        var named = source ? source.Find("bkg") : null;
        if (named && named.GetComponent<Image>()) return named.GetComponent<Image>();
        if (!source) return null;
        foreach (var image in source.GetComponentsInChildren<Image>(true))
        {
            string n = image.name.ToLowerInvariant();
            if (n == "background" || n.EndsWith("_bkg") || n.EndsWith("_background")) return image;
        }
        return null;
    }
    internal static StatModuleBackgroundRotation Attach(Image image)
    {
        if (image == null) return null;
        var existing = image.GetComponent<StatModuleBackgroundRotation>();
        // Reuses an existing effect so an image never gets two.
        return existing != null ? existing : image.gameObject.AddComponent<StatModuleBackgroundRotation>();
    }
}

internal sealed class StatModuleContentOffset
{
    internal const float VerticalInset = 3f;
    internal const float BottomContentInset = 8f;
    private RectTransform _rect;
    private Vector2 _original;
    private Vector2 _applied;
    private bool _moved;

    internal void Update(RectTransform rect, bool bottom)
    {
        if (_rect != rect) { Restore(); _rect = rect; }
        if (_rect == null) return;
        if (!bottom) { Restore(); return; }
        // If something else has moved the rect since the last shift, its current position becomes
        // the new original.
        if (!_moved || (_rect.anchoredPosition - _applied).sqrMagnitude > .001f) _original = _rect.anchoredPosition;
        _applied = _original + Vector2.down * BottomContentInset;
        _rect.anchoredPosition = _applied;
        _moved = true;
    }

    internal void Restore()
    {
        // Restores only if the rect still sits where this code put it, so a later external move is
        // kept. The moved flag clears either way.
        if (_rect != null && _moved && (_rect.anchoredPosition - _applied).sqrMagnitude <= .001f) _rect.anchoredPosition = _original;
        _moved = false;
    }
}
