// Stand-in for UnityEngine's Transform, RectTransform and RectTransformUtility: the hierarchy (parent, ordered children,
// Find by path), local and world position/rotation/scale, and the 2D layout of a RectTransform (anchors, pivot,
// sizeDelta, anchoredPosition -> rect and position in its parent's rect). World units are screen pixels (one
// screen-space-overlay canvas), so a RectTransform without a RectTransform parent lays out in the 1920x1080 screen.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform m_parent;
    [NonSerialized] internal List<Transform> m_children = new List<Transform>();
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;

    public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
    internal virtual Vector3 GetLocalPosition() => m_localPosition;
    internal virtual void SetLocalPosition(Vector3 value) => m_localPosition = value;
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

    public Vector3 position
    {
        get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
        set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    /// <summary>
    /// Multiplies the scales axis by axis and ignores rotation; Unity derives lossyScale from the
    /// world matrix, so the results differ under a rotated parent with non-uniform scale.
    /// </summary>
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 local = localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
        return m_parent == null ? local : m_parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 local = m_parent == null ? position : m_parent.InverseTransformPoint(position);
        return Unscale(Quaternion.Inverse(m_localRotation) * (local - localPosition));
    }

    public Vector3 TransformVector(Vector3 vector)
    {
        Vector3 local = m_localRotation * Vector3.Scale(m_localScale, vector);
        return m_parent == null ? local : m_parent.TransformVector(local);
    }

    public Vector3 InverseTransformVector(Vector3 vector)
    {
        Vector3 local = m_parent == null ? vector : m_parent.InverseTransformVector(vector);
        return Unscale(Quaternion.Inverse(m_localRotation) * local);
    }

    private Vector3 Unscale(Vector3 v) => new Vector3(v.x / m_localScale.x, v.y / m_localScale.y, v.z / m_localScale.z);

    public Transform parent { get => m_parent; set => SetParent(value); }
    public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];
    /// <summary>
    /// Walks a copy of the children, so reparenting during a foreach still visits every child;
    /// Unity's enumerator reads the live list by index.
    /// </summary>
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

    public void SetParent(Transform parent) => SetParent(parent, true);

    /// <summary>Appends this as the last child; worldPositionStays keeps world position, rotation and scale.</summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent == null) parent = null; // a destroyed parent counts as none
        if (ReferenceEquals(parent, m_parent) || parent != null && parent.IsChildOf(this)) return;
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
        if (worldPositionStays)
        {
            rotation = worldRotation;
            m_localScale = parent == null ? worldScale : new Vector3(worldScale.x / parent.lossyScale.x, worldScale.y / parent.lossyScale.y, worldScale.z / parent.lossyScale.z);
            position = worldPosition;
        }
        Engine.Refresh(m_gameObject);
    }

    /// <summary>Path of child names separated by '/', inactive children included; null when a step is missing.</summary>
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/'))
        {
            Transform next = null;
            foreach (Transform child in t.m_children) if (child.m_gameObject.name == part) { next = child; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    /// <summary>
    /// A root always gives 0 here; Unity gives its index among the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        // A root is left as it is; Unity reorders the scene's root objects.
        if (m_parent == null) return;
        List<Transform> siblings = m_parent.m_children;
        siblings.Remove(this);
        siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
}

/// <summary>
/// Stores anchors, pivot, sizeDelta and anchoredPosition; rect and localPosition follow from them and the parent's
/// rect. The pivot sits at anchoredPosition from the point between the anchors that the pivot picks.
/// </summary>
public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }

    private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f);
    private Vector2 m_SizeDelta = new Vector2(100f, 100f), m_AnchoredPosition;

    public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
    public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
    public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
    public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
    public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }

    public Vector2 offsetMin
    {
        get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
        set { Vector2 d = value - offsetMin; m_SizeDelta -= d; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); }
    }

    public Vector2 offsetMax
    {
        get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
        set { Vector2 d = value - offsetMax; m_SizeDelta += d; m_AnchoredPosition += Vector2.Scale(d, m_Pivot); }
    }

    private Rect ParentRect => m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);
    private Vector2 AnchorPoint(Rect parentRect) => parentRect.min + Vector2.Scale(parentRect.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot));

    /// <summary>In the object's own space: the pivot is at (0, 0).</summary>
    public Rect rect
    {
        get
        {
            Vector2 size = Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
            return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
        }
    }

    internal override Vector3 GetLocalPosition()
    {
        Vector2 p = AnchorPoint(ParentRect) + m_AnchoredPosition;
        return new Vector3(p.x, p.y, m_localPosition.z);
    }

    internal override void SetLocalPosition(Vector3 value)
    {
        m_AnchoredPosition = (Vector2)value - AnchorPoint(ParentRect);
        m_localPosition.z = value.z;
    }

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        int i = (int)axis;
        Vector2 sizeDelta = m_SizeDelta;
        sizeDelta[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
        m_SizeDelta = sizeDelta;
    }

    /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        // A null or short array throws here; Unity logs an error and returns.
        Rect r = rect;
        fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
        fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
        fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
        fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
    }
}

/// <summary>Screen-space overlay: screen points are world points, whatever the camera.</summary>
public static class RectTransformUtility
{
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
        ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        // Always succeeds; Unity returns false when the screen ray misses the rectangle's plane.
        localPoint = rect.InverseTransformPoint(screenPoint);
        return true;
    }

    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
}
