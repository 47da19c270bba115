using System.Collections.Generic;
using UnityEngine;

namespace SulfurVR.Hands;

/// <summary>
/// Small procedural meshes for the rosary. Plain; the caller scales and colours them.
/// </summary>
internal static class FlatMesh
{
    /// <summary>Corners of an axis-aligned rounded rectangle in the XY plane, from <paramref name="hx"/>, <paramref name="hy"/>
    /// the half-sizes, <paramref name="r"/> the corner rounding, <paramref name="seg"/> segments to a quarter turn.</summary>
    public static List<Vector2> RoundedRect(float hx, float hy, float r, int seg)
    {
        // Points run counterclockwise seen from +Z, seg + 1 per corner, so seg = 4 gives 20
        // points. A corner's last point and the next corner's first share an angle, so the
        // straight sides are the gaps between corners; with r = 0 each such pair coincides.
        List<Vector2> outline = new();
        Vector2[] centres = { new Vector2(hx - r, hy - r), new Vector2(-hx + r, hy - r), new Vector2(-hx + r, -hy + r), new Vector2(hx - r, -hy + r) };
        for (int corner = 0; corner < 4; corner++)
        {
            for (int s = 0; s <= seg; s++)
            {
                // seg must be at least 1: at 0 the first step is 0/0 and the angle becomes NaN.
                float a = (corner * 90 + s * 90f / seg) * Mathf.Deg2Rad;
                outline.Add(centres[corner] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
        }
        return outline;
    }

    /// <summary>An outline filled as a plate, faces both ways so a copy turned round shows from behind too.</summary>
    public static Mesh Plate(List<Vector2> outline, float thick)
    {
        var builder = new Builder();
        float z0 = -thick * 0.5f, z1 = thick * 0.5f;
        // The fan is drawn from the mean of the points, so every point must be visible from there,
        // as in any convex outline. An empty outline gives a NaN centre and an empty mesh.
        Vector2 centre = Vector2.zero;
        foreach (var p in outline) centre += p;
        centre /= outline.Count;
        for (int i = 0; i < outline.Count; i++)
        {
            int j = (i + 1) % outline.Count;
            // The two caps are wound opposite ways, so with a counterclockwise outline the z0 cap
            // faces -Z, the z1 cap +Z, and the sides face outward.
            builder.Tri(V(centre, z0), V(outline[j], z0), V(outline[i], z0));
            builder.Tri(V(centre, z1), V(outline[i], z1), V(outline[j], z1));
            builder.Quad(V(outline[i], z0), V(outline[j], z0), V(outline[j], z1), V(outline[i], z1));
        }
        return builder.Mesh("SulfurVR Plate");
    }

    /// <summary>A frame between two outlines.</summary>
    public static Mesh Frame(List<Vector2> outer, List<Vector2> inner, float thick)
    {
        var builder = new Builder();
        float z0 = -thick * 0.5f, z1 = thick * 0.5f;
        // inner needs at least as many points as outer, matched index for index and running the
        // same way round. Two RoundedRect outlines with the same seg pair up corner by corner.
        int n = outer.Count;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            builder.Quad(V(outer[i], z0), V(inner[i], z0), V(inner[j], z0), V(outer[j], z0));
            builder.Quad(V(outer[j], z1), V(inner[j], z1), V(inner[i], z1), V(outer[i], z1));
            builder.Quad(V(outer[i], z0), V(outer[j], z0), V(outer[j], z1), V(outer[i], z1));
            builder.Quad(V(inner[j], z0), V(inner[i], z0), V(inner[i], z1), V(inner[j], z1));
        }
        return builder.Mesh("SulfurVR Frame");
    }

    /// <summary>A copy with its points turned by <paramref name="q"/>, so a flat shape faces another way.</summary>
    public static Mesh Turned(Mesh src, Quaternion q, Vector3 offset = default)
    {
        // Mesh.vertices and Mesh.normals return new arrays, so the source mesh keeps its own
        // points.
        Vector3[] v = src.vertices, n = src.normals;
        for (int i = 0; i < v.Length; i++)
        {
            // The offset is added after the turn, so it is given in the turned frame. A pure
            // rotation keeps each face's winding in step with its normal.
            v[i] = q * v[i] + offset;
            // A source without normals gives an empty array; its points still turn.
            if (i < n.Length) n[i] = q * n[i];
        }
        Mesh m = new Mesh { name = src.name + " turned" };
        m.SetVertices(v);
        m.SetNormals(n);
        // Only submesh 0 is carried over, UVs come back zeroed, and vertex colours are not copied.
        m.SetTriangles(src.triangles, 0);
        m.SetUVs(0, new Vector2[v.Length]);
        m.RecalculateBounds();
        // Keeps Resources.UnloadUnusedAssets from freeing a mesh that only script code holds.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>A quad facing along +Z, one unit across, white under a white colour.</summary>
    public static Mesh Quad()
    {
        Mesh m = new Mesh { name = "SulfurVR Quad" };
        m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0) };
        m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        m.RecalculateBounds();
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>A ring in the XY plane, clear at <paramref name="inner"/> and <paramref name="outer"/> and bright at
    /// <paramref name="mid"/>, its colour in the vertex alpha.</summary>
    public static Mesh SoftRing(float inner, float mid, float outer, int seg)
    {
        // rings of points: inner (clear), mid (bright), outer (clear)
        Vector3[] v = new Vector3[seg * 3];
        Color[] c = new Color[seg * 3];
        Vector2[] uv = new Vector2[seg * 3];
        // Vertex i, i + seg and i + 2·seg lie on one ray from the centre. seg = 32 gives 96 points
        // and 64 quads; seg = 0 gives an empty mesh.
        for (int i = 0; i < seg; i++)
        {
            float a = i * Mathf.PI * 2 / seg;
            Vector3 d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            v[i] = d * inner; v[i + seg] = d * mid; v[i + 2 * seg] = d * outer;
            c[i] = new Color(1, 1, 1, 0); c[i + seg] = Color.white; c[i + 2 * seg] = new Color(1, 1, 1, 0);
            // Every UV is the centre, so a texture adds one flat colour and the fade comes from
            // vertex alpha alone.
            uv[i] = uv[i + seg] = uv[i + 2 * seg] = new Vector2(0.5f, 0.5f);
        }
        var tris = new List<int>();
        for (int i = 0; i < seg; i++)
        {
            // The modulo joins the last spoke back to the first, closing the ring.
            int a = i, b = (i + 1) % seg;
            for (int ring = 0; ring < 2; ring++)
            {
                int p = a + ring * seg, q = b + ring * seg, r = a + (ring + 1) * seg, s = b + (ring + 1) * seg;
                // Two quads per spoke, inner to mid and mid to outer; alpha blends across each, so
                // both edges fade.
                tris.AddRange(new[] { p, r, q, q, r, s });
            }
        }
        Mesh m = new Mesh { name = "SulfurVR Soft Ring", vertices = v, colors = c, uv = uv };
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    static Vector3 V(Vector2 p, float z) => new Vector3(p.x, p.y, z);

    /// <summary>Builds a mesh one flat-shaded face at a time: no shared vertices, so each face keeps its own corners.</summary>
    sealed class Builder
    {
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Vector3> n = new List<Vector3>();
        readonly List<int> t = new List<int>();

        public void Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            // The normal follows the winding, so it lies on the side the triangle shows.
            Vector3 normal = Vector3.Cross(b - a, c - a);
            // Degenerate triangles, as from a zero rounding radius, are dropped, not given a zero
            // normal.
            if (normal.sqrMagnitude < 1e-12f) return;
            normal.Normalize();
            int j = v.Count;
            v.Add(a); v.Add(b); v.Add(c);
            n.Add(normal); n.Add(normal); n.Add(normal);
            t.Add(j); t.Add(j + 1); t.Add(j + 2);
        }
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Tri(a, b, c); Tri(a, c, d); }

        public Mesh Mesh(string name)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetTriangles(t, 0);
            m.SetUVs(0, new Vector2[v.Count]);
            m.RecalculateBounds();
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }
    }
}
