// Stand-in for UnityEngine.UI's VertexHelper and BaseMeshEffect: the mesh a Graphic builds before it is drawn, and the
// components that change it (Graphic calls ModifyMesh on each of them when it rebuilds).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();

        public int currentVertCount => Vertices.Count;

        public void Clear() { Vertices.Clear(); Indices.Clear(); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = Vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => Vertices[i] = vertex;
        public void AddVert(UIVertex vertex) => Vertices.Add(vertex);
        public void AddTriangle(int idx0, int idx1, int idx2) { Indices.Add(idx0); Indices.Add(idx1); Indices.Add(idx2); }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);

        // Turning an effect on or off changes the mesh, so the graphic rebuilds at the next render.
        protected override void OnEnable() { if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); }
    }
}
