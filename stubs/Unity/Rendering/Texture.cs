// Stand-in for the Unity engine: textures that keep their pixels, render textures, sprites, Graphics.Blit, PNG encoding and decoding, screenshots (written from the plug-in's calls; not Unity's code).
using System;
using System.IO;
using System.IO.Compression;
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        // Pixels bottom row first, as Unity keeps them; null means all of clearColor.
        internal Color[] px;
        internal Color clearColor;
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal Color Pixel(int x, int y) => px == null || w <= 0 || h <= 0 ? clearColor : px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        internal Color[] Pixels() { if (px == null) { px = new Color[w * h]; if (clearColor != default) Array.Fill(px, clearColor); } return px; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture holds one Color per pixel
        /// and has no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { w = width; h = height; px = new Color[w * h]; }
        public bool Reinitialize(int width, int height) { w = width; h = height; px = new Color[w * h]; return true; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        /// <summary>
        /// A shorter array fills only the first pixels here, whereas Unity reports an error for an
        /// array smaller than the texture.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, px, Math.Min(colors.Length, px.Length));
        public Color[] GetPixels() => (Color[])px.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, px.Length); i++) px[i] = colors[i]; }
        public Color32[] GetPixels32() { var r = new Color32[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = px[i]; return r; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Does nothing here, since pixels live only in px; makeNoLongerReadable is ignored, so
        /// GetPixels keeps working afterwards.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Copies a rectangle of the active render texture (or the screen, which holds no drawn pixels) into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt != null ? rt.Pixel((int)source.x + x, (int)source.y + y) : Color.black);
        }
        public byte[] EncodeToPNG() => Png.Encode(this);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.format = format; }
        public bool Create() => true;
        public void Release() => px = null;
        /// <summary>
        /// Always makes a new texture, whereas Unity reuses pooled ones of the same size and
        /// format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { var t = new RenderTexture(width, height, depthBuffer, format); t.Create(); return t; }
        /// <summary>
        /// Destroys the texture instead of returning it to a pool as Unity does, so the caller must
        /// not use it afterwards.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp == null) return; temp.Release(); DestroyImmediate(temp); }
        // A camera's clear: the whole texture becomes one colour (nothing else is drawn).
        internal void Clear(Color c) { px = null; clearColor = c; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector2[] vertices { get; private set; }
        public ushort[] triangles { get; private set; }
        public Vector2[] uv { get; private set; }
        // A full-rect quad: vertices in units around the pivot (given in pixels of the rect), uv in the texture.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            var p = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            Vector2 V(float x, float y) => new((x - p.x) / pixelsPerUnit, (y - p.y) / pixelsPerUnit);
            Vector2 U(float x, float y) => new((rect.x + x) / texture.width, (rect.y + y) / texture.height);
            return new Sprite
            {
                texture = texture, name = texture != null ? texture.name : "",
                vertices = new[] { V(0, 0), V(0, rect.height), V(rect.width, rect.height), V(rect.width, 0) },
                uv = new[] { U(0, 0), U(0, rect.height), U(rect.width, rect.height), U(rect.width, 0) },
                triangles = new ushort[] { 0, 1, 2, 2, 3, 0 },
            };
        }
    }

    public static class Graphics
    {
        // Copies the source into the destination, sampling the nearest source pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            var d = dest.Pixels();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    d[y * dest.width + x] = source.Pixel(x * source.width / dest.width, y * source.height / dest.height);
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG into the texture, which takes the image's size.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => Png.Decode(data, tex);
    }

    public static class ScreenCapture
    {
        // Writes the screen (its size, no drawn pixels: black) as a PNG.
        public static void CaptureScreenshot(string filename)
        {
            // The file is written at once, during the call, whereas Unity writes it at the end of
            // the frame.
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            Array.Fill(t.px, Color.black);
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(filename, Png.Encode(t));
            Object.DestroyImmediate(t);
        }
    }

    // PNG: 8-bit RGBA out (zlib through System.IO.Compression); 8-bit grey, grey+alpha, RGB, RGBA and palette in, not interlaced.
    internal static class Png
    {
        static readonly uint[] crcTable = MakeTable();
        static uint[] MakeTable() { var t = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; } return t; }
        static uint Crc(byte[] b, int o, int n) { uint c = 0xFFFFFFFFu; for (int i = o; i < o + n; i++) c = crcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFFu; }
        static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint Be(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        static void Chunk(Stream s, string type, byte[] data)
        {
            Be(s, (uint)data.Length);
            var buf = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) buf[i] = (byte)type[i];
            data.CopyTo(buf, 4);
            s.Write(buf); Be(s, Crc(buf, 0, buf.Length));
        }
        internal static byte[] Encode(Texture t)
        {
            int w = t.width, h = t.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = t.Pixel(x, y); raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) { raw.Position = 0; raw.CopyTo(zs); }
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new MemoryStream(); Be(ihdr, (uint)w); Be(ihdr, (uint)h); ihdr.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(o, "IHDR", ihdr.ToArray()); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", Array.Empty<byte>());
            return o.ToArray();
        }
        internal static bool Decode(byte[] d, Texture2D tex)
        {
            if (d == null || d.Length < 33 || d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71) return false;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0; byte[] pal = null, trns = null; var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int n = (int)Be(d, p); string ty = System.Text.Encoding.ASCII.GetString(d, p + 4, 4); int o = p + 8;
                if (o + n > d.Length) return false;
                if (ty == "IHDR") { w = (int)Be(d, o); h = (int)Be(d, o + 4); depth = d[o + 8]; type = d[o + 9]; interlace = d[o + 12]; }
                else if (ty == "PLTE") pal = d[o..(o + n)];
                else if (ty == "tRNS") trns = d[o..(o + n)];
                else if (ty == "IDAT") idat.Write(d, o, n);
                else if (ty == "IEND") break;
                p = o + n + 4;
            }
            int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || depth != 8 || ch == 0 || interlace != 0 || type == 3 && pal == null) return false;
            byte[] raw;
            try { idat.Position = 0; using var zs = new ZLibStream(idat, CompressionMode.Decompress); var m = new MemoryStream(); zs.CopyTo(m); raw = m.ToArray(); }
            catch (InvalidDataException) { return false; }
            int stride = w * ch;
            if (raw.Length < (stride + 1) * h) return false;
            var cur = new byte[stride]; var prev = new byte[stride];
            tex.Reinitialize(w, h);
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)], s = y * (stride + 1) + 1;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0, x = raw[s + i];
                    int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                    cur[i] = (byte)(f switch { 1 => x + a, 2 => x + b, 3 => x + (a + b) / 2, 4 => x + (pa <= pb && pa <= pc ? a : pb <= pc ? b : c), _ => x });
                }
                for (int x = 0; x < w; x++)
                {
                    int i = x * ch; Color32 px;
                    if (type == 3) { int k = cur[i]; px = new Color32(pal[k * 3], pal[k * 3 + 1], pal[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); }
                    else if (ch <= 2) px = new Color32(cur[i], cur[i], cur[i], ch == 2 ? cur[i + 1] : (byte)255);
                    else px = new Color32(cur[i], cur[i + 1], cur[i + 2], ch == 4 ? cur[i + 3] : (byte)255);
                    tex.px[(h - 1 - y) * w + x] = px;
                }
                (cur, prev) = (prev, cur);
            }
            return true;
        }
    }
}
