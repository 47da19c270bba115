// Stand-in for the Unity engine: Mesh (vertex data, sub-meshes, bounds, combining) and MeshFilter (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    /// <summary>
    /// Only the first bone index exists here; Unity's BoneWeight also has indices 1 to 3 and four
    /// weights.
    /// </summary>
    public struct BoneWeight
    {
        public int boneIndex0;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector2[] uvs = Array.Empty<Vector2>();
        Color[] cols = Array.Empty<Color>();
        Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        BoneWeight[] weights = Array.Empty<BoneWeight>();
        List<int[]> subs = new() { Array.Empty<int>() };
        public Mesh() { }
        /// <summary>
        /// The format is only stored: nothing here limits the vertex count to 65535 under UInt16 as
        /// Unity does.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here; in Unity a mesh imported without Read/Write enabled reports false.
        /// </summary>
        public bool isReadable => true;
        public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(Array.Empty<int>()); if (value < subs.Count) subs.RemoveRange(value, subs.Count - value); } }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value?.Clone() ?? Array.Empty<Vector3>(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value?.Clone() ?? Array.Empty<Vector3>(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value?.Clone() ?? Array.Empty<Vector2>(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value?.Clone() ?? Array.Empty<Color>(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])value?.Clone() ?? Array.Empty<Matrix4x4>(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value?.Clone() ?? Array.Empty<BoneWeight>(); }
        // All sub-meshes' triangles; setting it makes one sub-mesh and recalculates the bounds.
        public int[] triangles { get => subs.SelectMany(t => t).ToArray(); set { subs = new() { Check(value) }; RecalculateBounds(); } }
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        /// <summary>
        /// Only channel 0 is stored and other channels are dropped here, while Unity keeps up to
        /// eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) this.uvs = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = (int[])Check(triangles).Clone();
            if (calculateBounds) RecalculateBounds();
        }
        int[] Check(int[] t)
        {
            t ??= Array.Empty<int>();
            if (t.Length % 3 != 0 || t.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Failed setting triangles: indices out of bounds or not a multiple of 3.");
            return t;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            norms = n.Select(v => v.normalized).ToArray();
        }
        public void Clear() { verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); uvs = Array.Empty<Vector2>(); cols = Array.Empty<Color>(); weights = Array.Empty<BoneWeight>(); subs = new() { Array.Empty<int>() }; bounds = default; }
        // Appends the meshes (moved by their matrices when useMatrices); one sub-mesh when mergeSubMeshes, else one per instance.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var c = new List<Color>(); var s = new List<int[]>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int o = v.Count; var m = useMatrices ? ci.transform : Matrix4x4.identity;
                v.AddRange(ci.mesh.verts.Select(p => m.MultiplyPoint3x4(p)));
                n.AddRange(ci.mesh.norms.Length == ci.mesh.verts.Length ? ci.mesh.norms.Select(d => m.MultiplyVector(d).normalized) : new Vector3[ci.mesh.verts.Length]);
                u.AddRange(ci.mesh.uvs.Length == ci.mesh.verts.Length ? ci.mesh.uvs : new Vector2[ci.mesh.verts.Length]);
                c.AddRange(ci.mesh.cols.Length == ci.mesh.verts.Length ? ci.mesh.cols : Enumerable.Repeat(Color.white, ci.mesh.verts.Length));
                s.Add(ci.mesh.subs[Mathf.Clamp(ci.subMeshIndex, 0, ci.mesh.subs.Count - 1)].Select(i => i + o).ToArray());
            }
            verts = v.ToArray(); norms = n.ToArray(); uvs = u.ToArray(); cols = c.ToArray();
            subs = mergeSubMeshes ? new() { s.SelectMany(t => t).ToArray() } : s.Count > 0 ? s : new() { Array.Empty<int>() };
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
