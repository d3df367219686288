// Stand-in for UnityEngine.UI's Graphic and Image: the drawn UI elements. No renderer: when the canvases render, a graphic
// marked dirty or whose rect changed rebuilds its mesh (a quad over its rect in its colour, then every BaseMeshEffect on
// its GameObject).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private static readonly HashSet<Graphic> s_Enabled = new HashSet<Graphic>();
        [System.NonSerialized] private bool m_Dirty;
        [System.NonSerialized] private Rect m_BuiltRect;
        private Color m_Color = Color.white;

        public Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        public void SetVerticesDirty() => m_Dirty = true;

        protected override void OnEnable() { s_Enabled.Add(this); m_Dirty = true; CanvasUpdate.Hook(); }
        // A disabled graphic draws nothing.
        protected override void OnDisable() => s_Enabled.Remove(this);

        // A graphic rebuilds when marked dirty or when its rect changed since the last build.
        internal static void RebuildAll()
        {
            foreach (Graphic graphic in new List<Graphic>(s_Enabled))
                if (graphic != null && graphic.IsActive() && (graphic.m_Dirty || graphic.GetPixelAdjustedRect() != graphic.m_BuiltRect)) graphic.UpdateGeometry();
        }

        private void UpdateGeometry()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (BaseMeshEffect effect in GetComponents<BaseMeshEffect>()) effect.ModifyMesh(vh);
            m_Dirty = false;
            m_BuiltRect = GetPixelAdjustedRect();
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c32 = color;
            vh.Clear();
            vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMin, 0f), color = c32 });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMax, 0f), color = c32 });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMax, 0f), color = c32 });
            vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMin, 0f), color = c32 });
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    // Each frame before the canvases render: layout groups first, then the graphics inside the rects they were given.
    internal static class CanvasUpdate
    {
        // Added again each time, so the update runs at the next render even after the canvas handlers were reset.
        internal static void Hook()
        {
            Canvas.willRenderCanvases -= PerformUpdate;
            Canvas.willRenderCanvases += PerformUpdate;
        }

        private static void PerformUpdate()
        {
            HorizontalOrVerticalLayoutGroup.LayoutAll();
            Graphic.RebuildAll();
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        private Sprite m_OverrideSprite;
        private float m_FillAmount = 1f, m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get; set; }
        // Reads back the sprite shown: the override when one is set, else the sprite.
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : sprite; set => m_OverrideSprite = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
        // The sprite's pixels per unit over the canvas's reference pixels per unit (100).
        public float pixelsPerUnit => (overrideSprite != null ? overrideSprite.pixelsPerUnit : 100f) / 100f;
    }
}
