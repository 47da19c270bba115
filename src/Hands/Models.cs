/*
 * Loads the hand models from a models folder beside the plugin assembly. Each OBJ file is parsed
 * by hand into one Unity mesh per o/g group and cached by model name. Positions and normals have x
 * negated and each triangle's winding reversed to keep faces pointing outward. Named points read
 * from models.json get the same x flip, so they line up with the meshes. A point-filtered palette
 * texture is loaded once and reused.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SulfurVR.Hands
{
    /// <summary>
    /// Reads the OBJ models in models/, the palette PNG there and the named points in models.json.
    /// OBJ is read by hand, and each o/g group becomes its own mesh.
    /// </summary>
    internal static class Models
    {
        private static readonly Dictionary<string, Dictionary<string, Mesh>> cache = new Dictionary<string, Dictionary<string, Mesh>>();
        public static string Dir => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "models");

        public static Dictionary<string, Mesh> Load(string name)
        {
            // A failed or missing model is cached as null as well, so the file is not looked for
            // again.
            if (cache.TryGetValue(name, out var have)) return have;
            Dictionary<string, Mesh> parts = null;
            var path = System.IO.Path.Combine(Dir, name + ".obj");
            try
            {
                if (System.IO.File.Exists(path))
                {
                    parts = ParseObj(System.IO.File.ReadAllLines(path), name);
                    int tris = 0;
                    // Triangle count is index count divided by three. A file with no faces gives
                    // zero parts and is still cached.
                    foreach (var m in parts.Values) tris += m.triangles.Length / 3;
                    Plugin.Log.LogInfo("Model " + name + ": " + parts.Count + " parts (" + string.Join(", ", parts.Keys) + "), " + tris + " triangles.");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Model " + name + " could not be read: " + e.Message);
                parts = null;
            }
            cache[name] = parts;
            return parts;
        }


        private static Texture2D palette;
        private static bool paletteTried;
        /// <summary>Greybox palette, a PNG in models/, point-filtered and clamped; null when missing or unreadable.</summary>
        public static Texture2D Palette()
        {
            // paletteTried limits loading to a single attempt. A missing or unreadable file keeps
            // returning null without touching the disk again.
            if (palette != null || paletteTried) return palette;
            paletteTried = true;
            var path = System.IO.Path.Combine(Dir, "palette.png");
            if (!System.IO.File.Exists(path)) return null;
            // 2×2 is only a starting size; LoadImage resizes the texture to the PNG.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SulfurVR palette" };
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            if (!ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(path), false))
            {
                Plugin.Log.LogWarning("palette.png could not be read.");
                return null;
            }
            t.filterMode = FilterMode.Point;
            // Keeps the texture from being freed when unused assets are unloaded.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            palette = t;
            return palette;
        }

        /// <summary>A named point from models.json (X flipped).</summary>
        public static bool Point(string model, string name, out Vector3 p)
        {
            p = Vector3.zero;
            if (json == null)
            {
                var file = System.IO.Path.Combine(Dir, "models.json");
                // A missing file is cached as an empty string, so every later lookup returns false
                // without reading the disk.
                json = System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : "";
            }
            int m = json.IndexOf("\"" + model + "\"", System.StringComparison.Ordinal);
            if (m < 0) return false;
            // The point name is searched from the model's key onward, so the first matching name
            // at or after that key is taken. For example, "grip": [0.1, 0.2, 0.3] gives (−0.1,
            // 0.2, 0.3).
            var match = new Regex("\"" + Regex.Escape(name) + "\"\\s*:\\s*\\[\\s*([-0-9.eE+]+)\\s*,\\s*([-0-9.eE+]+)\\s*,\\s*([-0-9.eE+]+)\\s*\\]").Match(json, m);
            if (!match.Success) return false;
            p = new Vector3(-float.Parse(match.Groups[1].Value, Inv), float.Parse(match.Groups[2].Value, Inv), float.Parse(match.Groups[3].Value, Inv));
            return true;
        }

        private static string json;

        /// <summary>One Unity mesh per o/g group, with the normals as written in the file.
        /// x is mirrored.</summary>
        private static Dictionary<string, Mesh> ParseObj(string[] lines, string model)
        {
            // Faces before any o or g line go into a part named after the model.
            var cur = model;
            // pos, uv and nrm are shared by the whole file, because OBJ indices count across
            // groups. mv, muv, mn, mt and index are built per part and emptied by Finish.
            var pos = new List<Vector3>();
            var uv = new List<Vector2>();
            var nrm = new List<Vector3>();
            var parts = new Dictionary<string, Mesh>();
            var mv = new List<Vector3>();
            var muv = new List<Vector2>();
            var mn = new List<Vector3>();
            var mt = new List<int>();
            var index = new Dictionary<(int, int, int), int>();
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Blank lines, single-character lines and comments are skipped. Keywords not
                // handled below, such as usemtl or s, are ignored.
                if (line.Length < 2 || line[0] == '#') continue;
                var fields = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                switch (fields[0])
                {
                    case "o": case "g":
                        Finish(model, ref cur, pos, uv, nrm, parts, mv, muv, mn, mt, index);
                        cur = fields.Length > 1 ? fields[1] : model;
                        break;
                    case "v": pos.Add(new Vector3(F(fields[1]), F(fields[2]), F(fields[3]))); break;
                    case "vt": uv.Add(new Vector2(F(fields[1]), F(fields[2]))); break;
                    case "vn": nrm.Add(new Vector3(F(fields[1]), F(fields[2]), F(fields[3]))); break;
                    case "f":
                        int a = Corner(fields[1], pos, uv, nrm, mv, muv, mn, index);
                        // Polygons are fanned from their first corner. A quad 1 2 3 4 becomes (1,
                        // 3, 2) and (1, 4, 3) after the swap below.
                        for (int i = 2; i + 1 < fields.Length; i++)
                        {
                            int b = Corner(fields[i], pos, uv, nrm, mv, muv, mn, index);
                            int c = Corner(fields[i + 1], pos, uv, nrm, mv, muv, mn, index);
                            // Negated x flips each triangle, so the winding is swapped back here.
                            mt.Add(a); mt.Add(c); mt.Add(b);
                        }
                        break;
                }
            }
            Finish(model, ref cur, pos, uv, nrm, parts, mv, muv, mn, mt, index);
            return parts;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static float F(string s) => float.Parse(s, Inv);

        private static void Finish(string model, ref string cur, List<Vector3> pos, List<Vector2> uv, List<Vector3> nrm, Dictionary<string, Mesh> parts,
            List<Vector3> mv, List<Vector2> muv, List<Vector3> mn, List<int> mt, Dictionary<(int, int, int), int> index)
        {
            // Groups with no faces make no mesh. A group name that appears twice replaces the
            // earlier mesh with the later one.
            if (mt.Count == 0) return;
            var m = new Mesh { name = "SulfurVR " + model + " " + cur };
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices stop
            // at 65535.
            if (mv.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(mv);
            m.SetUVs(0, muv);
            m.SetNormals(mn);
            m.SetTriangles(mt, 0);
            m.RecalculateBounds();
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            parts[cur] = m;
            // index is cleared too, so no vertex is shared between two parts.
            mv.Clear(); muv.Clear(); mn.Clear(); mt.Clear(); index.Clear();
        }

        private static int Corner(string token, List<Vector3> pos, List<Vector2> uv, List<Vector3> nrm,
            List<Vector3> mv, List<Vector2> muv, List<Vector3> mn, Dictionary<(int, int, int), int> index)
        {
            var f = token.Split('/');
            int p = int.Parse(f[0], Inv);
            int t = f.Length > 1 && f[1].Length > 0 ? int.Parse(f[1], Inv) : 0;
            int n = f.Length > 2 && f[2].Length > 0 ? int.Parse(f[2], Inv) : 0;
            // Negative indices count back from the end. With 10 positions read so far, −1 becomes
            // 10.
            if (p < 0) p = pos.Count + 1 + p;
            if (t < 0) t = uv.Count + 1 + t;
            if (n < 0) n = nrm.Count + 1 + n;
            var key = (p, t, n);
            // Corners with the same position, UV and normal triple reuse one vertex; any
            // difference makes a new one.
            if (index.TryGetValue(key, out int have)) return have;
            int i = mv.Count;
            var vv = pos[p - 1];
            mv.Add(new Vector3(-vv.x, vv.y, vv.z));
            // A missing UV becomes zero, and a missing normal becomes up before the x flip.
            muv.Add(t > 0 ? uv[t - 1] : Vector2.zero);
            var vn = n > 0 ? nrm[n - 1] : Vector3.up;
            mn.Add(new Vector3(-vn.x, vn.y, vn.z));
            index[key] = i;
            return i;
        }
    }
}
