// Stand-in for the Unity engine: Renderer and its kinds (mesh, skinned mesh, line); they keep their settings, and their bounds come from the mesh and the transform (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        // Materials this renderer copied for itself (an instantiated copy of the renderer makes its own again).
        [NonSerialized] HashSet<Material> own;
        Bounds? boundsSet;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value?.Clone() ?? Array.Empty<Material>(); }
        public Material material { get => Own(0); set { sharedMaterial = value; (own ??= new()).Add(value); } }
        Material Own(int i)
        {
            if (i >= mats.Length || mats[i] == null) return null;
            own ??= new();
            if (!own.Contains(mats[i])) { mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" }; own.Add(mats[i]); }
            return mats[i];
        }

        // The mesh's box in the renderer's own space, unless set.
        public Bounds localBounds { get => boundsSet ?? MeshBounds ?? default; set => boundsSet = value; }
        internal virtual Bounds? MeshBounds => null;
        internal virtual Transform BoundsSpace => transform;
        // The world box around localBounds in its space; a renderer with nothing to draw has an empty box at its position.
        public virtual Bounds bounds => boundsSet == null && MeshBounds == null ? new Bounds(transform.position, Vector3.zero) : WorldBox(localBounds, BoundsSpace.localToWorldMatrix);
        internal static Bounds WorldBox(Bounds b, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(b.center); var e = b.extents;
            var x = new Vector3(Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, x * 2f);
        }
        // Seen by an enabled camera whose mask holds its layer and whose view holds its box's centre or corners.
        public bool isVisible
        {
            get
            {
                if (!enabled || forceRenderingOff || gameObject == null || !gameObject.activeInHierarchy) return false;
                var b = bounds;
                foreach (var cam in Camera.allCameras)
                {
                    if ((cam.cullingMask >> gameObject.layer & 1) == 0) continue;
                    if (b.Contains(cam.transform.position)) return true;
                    for (int i = 0; i < 9; i++)
                    {
                        var p = i == 8 ? b.center : b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1));
                        var v = cam.WorldToViewportPoint(p);
                        if (v.z >= cam.nearClipPlane && v.z <= cam.farClipPlane && v.x >= 0 && v.x <= 1 && v.y >= 0 && v.y <= 1) return true;
                    }
                }
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? MeshBounds { get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : null; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = Array.Empty<Transform>();
        Mesh mesh;
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])value?.Clone() ?? Array.Empty<Transform>(); }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
        internal override Bounds? MeshBounds => mesh != null ? mesh.bounds : null;
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    }
    public enum SkinQuality { Auto }


    public class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        // The width curve's two ends, scaled by widthMultiplier.
        float curveStart = 1f, curveEnd = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get => curveStart * widthMultiplier; set => curveStart = widthMultiplier != 0 ? value / widthMultiplier : value; }
        public float endWidth { get => curveEnd * widthMultiplier; set => curveEnd = widthMultiplier != 0 ? value / widthMultiplier : value; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        // The box around its points in the world, grown by half its widest width.
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var w = points.Select(p => useWorldSpace ? p : transform.TransformPoint(p)).ToArray();
                var b = new Bounds(w[0], Vector3.zero);
                foreach (var p in w) b.Encapsulate(p);
                b.Expand(Math.Max(startWidth, endWidth));
                return b;
            }
        }
    }
}
