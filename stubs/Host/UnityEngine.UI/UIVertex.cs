// Stand-in for UnityEngine's UIVertex (namespace UnityEngine, kept beside the UI stand-ins that use it): one vertex of a UI mesh.
namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }
}
