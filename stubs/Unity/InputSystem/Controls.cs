// Stand-in for Unity's Input System package: controls (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        internal readonly List<InputControl> kids = new();
        internal string usage;
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public abstract object ReadValueAsObject();
        internal abstract float Actuation { get; }
        internal virtual void Save() { }
        internal T Add<T>(string n, T c, string use = null) where T : InputControl
        {
            c.name = n; c.parent = this; c.usage = use; kids.Add(c);
            return c;
        }
        // The control a path names below this one ("dpad/up", "{Menu}"), case-insensitive.
        internal InputControl Find(string rest)
        {
            InputControl c = this;
            foreach (var part in rest.Split('/'))
            {
                if (part.Length == 0) continue;
                bool use = part.StartsWith("{");
                string key = use ? part.Trim('{', '}') : part;
                c = c.kids.Find(k => string.Equals(use ? k.usage : k.name, key, StringComparison.OrdinalIgnoreCase));
                if (c == null) return null;
            }
            return c;
        }
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    public static class InputControlPath
    {
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }
        // "dpad" -> "D-Pad", camel case words otherwise ("buttonSouth" -> "Button South").
        internal static string Display(string n)
        {
            if (n.Equals("dpad", StringComparison.OrdinalIgnoreCase)) return "D-Pad";
            var s = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                char ch = n[i];
                if (i == 0) ch = char.ToUpperInvariant(ch);
                else if (char.IsUpper(ch) || (char.IsDigit(ch) && !char.IsDigit(n[i - 1]))) s.Append(' ');
                s.Append(ch);
            }
            return s.ToString();
        }
        /// <summary>
        /// The control argument is ignored, and names come from splitting the path's camel case,
        /// where Unity uses the layouts' display names.
        /// </summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string layout = null, rest = path;
            if (path.StartsWith("<")) { int e = path.IndexOf('>'); layout = path.Substring(1, e - 1); rest = path.Substring(e + 1); }
            var parts = new List<string>();
            foreach (var p in rest.Split('/')) if (p.Length > 0) parts.Add(p.StartsWith("{") ? p.Trim('{', '}') : Display(p));
            string s = string.Join("/", parts);
            return layout == null || (options & HumanReadableStringOptions.OmitDevice) != 0 ? s : s + " [" + layout + "]";
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value, prev;
        internal Func<float> source;
        public override float ReadValue() => source != null ? source() : value;
        internal override float Actuation => Mathf.Abs(ReadValue());
        internal override void Save() => prev = ReadValue();
    }

    public class ButtonControl : AxisControl
    {
        internal const float Press = 0.5f;
        public bool isPressed => ReadValue() >= Press;
        public bool wasPressedThisFrame => isPressed && prev < Press;
        public bool wasReleasedThisFrame => !isPressed && prev >= Press;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }
        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        internal override float Actuation => ReadValue().magnitude;
        internal void Axes(Func<float> fx = null, Func<float> fy = null)
        {
            x = Add("x", new AxisControl { source = fx });
            y = Add("y", new AxisControl { source = fy });
        }
    }

    // Up, down, left and right read the stick's axes past the press point.
    public class StickControl : Vector2Control
    {
        /// <summary>
        /// Stick values are read raw here; Unity's gamepad sticks pass through a stick deadzone
        /// processor by default.
        /// </summary>
        internal StickControl Build()
        {
            Axes();
            Add("up", new ButtonControl { source = () => Mathf.Max(0f, y.value) });
            Add("down", new ButtonControl { source = () => Mathf.Max(0f, -y.value) });
            Add("left", new ButtonControl { source = () => Mathf.Max(0f, -x.value) });
            Add("right", new ButtonControl { source = () => Mathf.Max(0f, x.value) });
            return this;
        }
    }

    // The four buttons are the state; x and y follow from them.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }
        internal DpadControl Build()
        {
            up = Add("up", new ButtonControl()); down = Add("down", new ButtonControl());
            left = Add("left", new ButtonControl()); right = Add("right", new ButtonControl());
            Axes(() => right.value - left.value, () => up.value - down.value);
            return this;
        }
    }
}
