/*
 * Declares the data types used to place a stat module and a toolbar, namely the enumerations for
 * edges, display modes and placements, the structs that carry positions and rectangles, and a set
 * of shared float constants. It holds no logic of its own.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal enum StatDockEdge
    {
        Bottom,
        Right
    }

    internal enum StatDisplayMode
    {
        Original,
        MirrorInside,
        Hidden
    }

    /// <summary>
    /// Pairs a cell's column and row with its center point.
    /// </summary>
    internal struct DockCellCenter
    {
        internal int Column;
        internal int Row;
        internal Vector2 Center;
    }

    /// <summary>
    /// Cell and Module are separate Unity rectangles, so one target carries both the cell and the
    /// module bounds.
    /// </summary>
    internal struct StatDockTarget
    {
        internal StatDockPosition Position;
        internal Rect Cell;
        internal Rect Module;
        internal bool RightSide;
        internal bool Available;
    }

    internal struct StatDockGeometry
    {
        internal Vector2 Size;
        internal Vector2 CenterOffset;
        internal float AttachmentTop;
        internal float AttachmentLeft;
    }

    internal struct ToolbarDockTarget
    {
        internal ToolbarSide Side;
        internal ToolbarPlacement Placement;
        internal Rect Bounds;
        internal bool Available;
    }

    internal enum ToolbarPlacement
    {
        Inside,
        OnBorder,
        Outside
    }

    /// <summary>
    /// Const fields are copied into the code that reads them at compile time, so any code that uses
    /// them must be rebuilt after a value changes.
    /// </summary>
    internal static class StatModuleDockStyle
    {
        internal const float Separation = 3f;
        internal const float ModuleOverlapAllowance = 12f;
        internal const float CollapsedOptionsOffsetY = 34f;
        internal const float StableTolerance = 0.5f;
    }
}
