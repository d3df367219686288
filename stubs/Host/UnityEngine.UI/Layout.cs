// Stand-in for UnityEngine.UI's LayoutElement, HorizontalLayoutGroup, VerticalLayoutGroup and LayoutRebuilder: a layout
// group lays its active direct children in a row or column from its top-left corner, each sized from its LayoutElement:
// along the row its preferred size (no less than min) plus a share of the spare room by flexible (at least 1 when the
// group forces expansion); across it, its preferred size, or the group's full size when flexible or forced. Groups lay out on ForceRebuildLayoutImmediate and every frame before the canvases render.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        private static readonly HashSet<HorizontalOrVerticalLayoutGroup> s_Enabled = new HashSet<HorizontalOrVerticalLayoutGroup>();

        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        protected abstract bool IsVertical { get; }

        protected override void OnEnable()
        {
            s_Enabled.Add(this);
            CanvasUpdate.Hook();
        }

        protected override void OnDisable() => s_Enabled.Remove(this);

        // Outer groups go first, so inner groups lay out inside the size they were just given.
        internal static void LayoutAll()
        {
            var groups = new List<HorizontalOrVerticalLayoutGroup>();
            foreach (var group in s_Enabled) if (group != null && group.IsActive()) groups.Add(group);
            groups.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (var group in groups) group.SetLayout();
        }

        private static int Depth(Transform t) { int depth = 0; for (; t.parent != null; t = t.parent) depth++; return depth; }

        private static void Sizes(LayoutElement e, bool vertical, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            min = e == null ? 0f : Mathf.Max(0f, vertical ? e.minHeight : e.minWidth);
            preferred = Mathf.Max(min, e == null ? 0f : vertical ? e.preferredHeight : e.preferredWidth);
            flexible = e == null ? 0f : Mathf.Max(0f, vertical ? e.flexibleHeight : e.flexibleWidth);
            if (forceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        internal void SetLayout()
        {
            var self = transform as RectTransform;
            if (self == null) return;
            var children = new List<RectTransform>();
            for (int i = 0; i < self.childCount; i++)
                if (self.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy) children.Add(child);
            bool vertical = IsVertical;
            Rect area = self.rect;
            float along = vertical ? area.height : area.width, across = vertical ? area.width : area.height;
            bool expandAlong = vertical ? childForceExpandHeight : childForceExpandWidth;
            bool expandAcross = vertical ? childForceExpandWidth : childForceExpandHeight;
            float totalPreferred = spacing * Mathf.Max(0, children.Count - 1), totalFlexible = 0f;
            foreach (RectTransform child in children)
            {
                Sizes(child.GetComponent<LayoutElement>(), vertical, expandAlong, out _, out float preferred, out float flexible);
                totalPreferred += preferred;
                totalFlexible += flexible;
            }
            float spare = Mathf.Max(0f, along - totalPreferred), position = 0f;
            foreach (RectTransform child in children)
            {
                var element = child.GetComponent<LayoutElement>();
                Sizes(element, vertical, expandAlong, out _, out float preferred, out float flexible);
                float size = preferred + (totalFlexible > 0f ? spare * flexible / totalFlexible : 0f);
                Sizes(element, !vertical, expandAcross, out float crossMin, out float crossPreferred, out float crossFlexible);
                float crossSize = Mathf.Clamp(across, crossMin, crossFlexible > 0f ? across : crossPreferred);
                Place(child, vertical ? 0f : position, vertical ? position : 0f, vertical ? crossSize : size, vertical ? size : crossSize);
                position += size + spacing;
            }
        }

        // Anchors the child to the group's top-left corner and puts its top-left at (x, y) below and right of it.
        private static void Place(RectTransform child, float x, float y, float width, float height)
        {
            child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = new Vector2(width, height);
            child.anchoredPosition = new Vector2(x + width * child.pivot.x, -y - height * (1f - child.pivot.y));
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool IsVertical => false; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool IsVertical => true; }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            // Parents come before their children, so each group lays out inside its new size.
            foreach (var group in layoutRoot.GetComponentsInChildren<HorizontalOrVerticalLayoutGroup>(false))
                if (group.IsActive()) group.SetLayout();
        }
    }
}
