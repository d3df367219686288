/*
 * Holds where a stat module docks. The value is either an integer address, made through the
 * explicit int conversion, or a free placement built from an offset, an anchor and a bottom flag,
 * which is marked internally by the address -1. Equality and hashing cover all four fields, and
 * the string form comes from StatDockPositionCodec.
 */
using System;
using UnityEngine;

namespace VanillaInventoryPlus
{
    // Zero is the legacy/default anchor.
    readonly struct StatDockPosition : IEquatable<StatDockPosition>
    {
        readonly int _address;
        internal readonly Vector2 FreeOffset, FreeAnchor;
        internal readonly bool FreeBottom;
        internal bool IsFree => _address == -1;
        /// <summary>
        /// Address-only values zero the free fields, so two values with the same address always
        /// compare equal.
        /// </summary>
        StatDockPosition(int address) { _address = address; FreeOffset = FreeAnchor = Vector2.zero; FreeBottom = false; }
        internal StatDockPosition(Vector2 offset, Vector2 anchor, bool bottom)
        { _address = -1; FreeOffset = offset; FreeAnchor = anchor; FreeBottom = bottom; }
        public bool Equals(StatDockPosition other)
        { return _address == other._address && FreeOffset.Equals(other.FreeOffset) && FreeAnchor.Equals(other.FreeAnchor) && FreeBottom == other.FreeBottom; }
        public override bool Equals(object other) { return other is StatDockPosition value && Equals(value); }
        /// <summary>
        /// XOR combines the same four fields that Equals compares, so equal values hash equally.
        /// </summary>
        public override int GetHashCode() { return _address ^ FreeOffset.GetHashCode() ^ FreeAnchor.GetHashCode() ^ FreeBottom.GetHashCode(); }
        public override string ToString() => StatDockPositionCodec.Format(this);
        public static bool operator ==(StatDockPosition a, StatDockPosition b) => a.Equals(b);
        public static bool operator !=(StatDockPosition a, StatDockPosition b) => !a.Equals(b);
        /// <summary>
        /// For a free position this yields -1, and casting -1 back gives an address-only value that
        /// has lost its offset, anchor and bottom flag.
        /// </summary>
        public static explicit operator int(StatDockPosition position) => position._address;
        public static explicit operator StatDockPosition(int address) => new StatDockPosition(address);
        internal static readonly StatDockPosition Default = new StatDockPosition(0);
    }
}
