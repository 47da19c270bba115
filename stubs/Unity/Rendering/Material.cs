// Stand-in for the Unity engine: Shader and Material, which keep the properties and keywords set on them (written from the plug-in's calls; not Unity's code).
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        // Any shader name resolves to one Shader object per name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
    }

    public class Material : Object
    {
        // Every property set, by name: a Color, a float or a texture slot. An Instantiate copy (a memberwise clone) takes its own table on first use.
        Dictionary<string, object> table = new();
        Material owner;
        Dictionary<string, object> props { get { if (!ReferenceEquals(owner, this)) { table = new(table); owner = this; } return table; } }
        int queue = 2000;
        public Shader shader { get; set; }
        public Material(Shader shader) { owner = this; this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { owner = this; shader = source.shader; name = source.name; queue = source.queue; table = new(source.props); }
        public int renderQueue { get => queue; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetInt(string name, int value) => props[name] = (float)value;
        public void SetTexture(string name, Texture value) => props[name] = new TextureSlot(value);
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) && v is TextureSlot t ? t.texture : null;
        public string[] GetTexturePropertyNames() => props.Where(p => p.Value is TextureSlot).Select(p => p.Key).ToArray();
        // A texture property holds a slot, so a property set to null still counts as declared.
        readonly struct TextureSlot { public readonly Texture texture; public TextureSlot(Texture t) { texture = t; } }
    }
}
