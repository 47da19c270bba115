// Stand-in for Unity's Input System package: devices, state events and the input update (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal bool added;
        internal readonly List<InputControl> all = new();
        public override object ReadValueAsObject() => null;
        internal override float Actuation => 0f;
        public InputDevice() { device = this; }
        internal T Control<T>(string n, T c, string use = null) where T : InputControl
        {
            Add(n, c, use);
            Walk(c);
            return c;
        }
        void Walk(InputControl c) { c.device = this; all.Add(c); foreach (var k in c.kids) Walk(k); }
        internal virtual void Apply(object state) { }
        public virtual void MakeCurrent() { }
        internal virtual void Removed() { }
        // "<Gamepad>/dpad/up": the layout names this device's type or one it derives from ("*" any).
        internal InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return null;
            int e = path.IndexOf('>');
            if (e < 0) return null;
            string layout = path.Substring(1, e - 1);
            bool match = layout == "*";
            for (var t = GetType(); !match && t != typeof(InputControl); t = t.BaseType)
                match = string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase);
            return match ? Find(path.Substring(e + 1)) : null;
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        static readonly List<Gamepad> pads = new();
        public static ReadOnlyArray<Gamepad> all => new(pads.ToArray());
        public ButtonControl buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder,
            leftTrigger, rightTrigger, leftStickButton, rightStickButton, startButton, selectButton;
        public StickControl leftStick, rightStick;
        public DpadControl dpad;
        readonly ButtonControl[] bits;
        public Gamepad()
        {
            dpad = Control("dpad", new DpadControl().Build());
            buttonNorth = Control("buttonNorth", new ButtonControl());
            buttonEast = Control("buttonEast", new ButtonControl(), use: "Cancel");
            buttonSouth = Control("buttonSouth", new ButtonControl(), use: "Submit");
            buttonWest = Control("buttonWest", new ButtonControl());
            leftStickButton = Control("leftStickPress", new ButtonControl());
            rightStickButton = Control("rightStickPress", new ButtonControl());
            leftShoulder = Control("leftShoulder", new ButtonControl());
            rightShoulder = Control("rightShoulder", new ButtonControl());
            startButton = Control("start", new ButtonControl(), use: "Menu");
            selectButton = Control("select", new ButtonControl());
            leftTrigger = Control("leftTrigger", new ButtonControl());
            rightTrigger = Control("rightTrigger", new ButtonControl());
            leftStick = Control("leftStick", new StickControl().Build());
            rightStick = Control("rightStick", new StickControl().Build());
            // In GamepadButton's bit order.
            bits = new[] { dpad.up, dpad.down, dpad.left, dpad.right, buttonNorth, buttonEast, buttonSouth, buttonWest,
                leftStickButton, rightStickButton, leftShoulder, rightShoulder, startButton, selectButton };
        }
        public ButtonControl this[GamepadButton button] => bits[(int)button];
        internal override void Apply(object state)
        {
            if (!(state is GamepadState s)) return;
            for (int i = 0; i < bits.Length; i++) bits[i].value = (s.buttons & (1u << i)) != 0 ? 1f : 0f;
            leftStick.x.value = s.leftStick.x; leftStick.y.value = s.leftStick.y;
            rightStick.x.value = s.rightStick.x; rightStick.y.value = s.rightStick.y;
            leftTrigger.value = s.leftTrigger; rightTrigger.value = s.rightTrigger;
        }
        public override void MakeCurrent() { current = this; if (!pads.Contains(this)) pads.Add(this); }
        internal override void Removed() { pads.Remove(this); if (current == this) current = pads.Count > 0 ? pads[pads.Count - 1] : null; }
        /// <summary>
        /// The body is empty, so no rumble reaches any device; Unity's Gamepad sends a motor
        /// command to the hardware.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        readonly Dictionary<Key, ButtonControl> keys = new();
        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = Control(char.ToLowerInvariant(k.ToString()[0]) + k.ToString().Substring(1), new ButtonControl());
        }
        public ButtonControl this[Key key] => keys[key];
        internal override void Apply(object state)
        {
            if (!(state is KeyboardState s)) return;
            foreach (var kv in keys) kv.Value.value = s.keys != null && Array.IndexOf(s.keys, kv.Key) >= 0 ? 1f : 0f;
        }
        public override void MakeCurrent() => current = this;
        internal override void Removed() { if (current == this) current = null; }
    }

    /// <summary>
    /// Only position and the left button exist here; Unity's Mouse also has delta, scroll and the
    /// right and middle buttons.
    /// </summary>
    public class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }
        public Vector2Control position;
        public ButtonControl leftButton;
        public Mouse()
        {
            position = Control("position", V2());
            leftButton = Control("leftButton", new ButtonControl());
        }
        static Vector2Control V2() { var v = new Vector2Control(); v.Axes(); return v; }
        internal override void Apply(object state)
        {
            if (!(state is MouseState s)) return;
            position.x.value = s.position.x; position.y.value = s.position.y;
            leftButton.value = (s.buttons & 1) != 0 ? 1f : 0f;
        }
        public override void MakeCurrent() => current = this;
        internal override void Removed() { if (current == this) current = null; }
    }

    /// <summary>
    /// Nothing in this stub reads backgroundBehavior, so losing focus never resets or disables
    /// devices as it can in Unity.
    /// </summary>
    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    // One update per frame (Engine.InputUpdate): onBeforeUpdate, then the queued state events, then the actions.
    public static class InputSystem
    {
        public static event Action onBeforeUpdate;
        public static event Action<object, InputActionChange> onActionChange;
        public static InputSettings settings { get; set; } = new InputSettings();
        static readonly List<InputDevice> list = new();
        static readonly List<(InputDevice, object)> queue = new();
        internal static readonly List<InputAction> enabled = new();
        internal static int update;

        // A desktop has a keyboard and a mouse from the start.
        static InputSystem() { AddDevice<Keyboard>(); AddDevice<Mouse>(); }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => Engine.InputUpdate += Tick;

        /// <summary>
        /// Duplicate devices keep the bare type name here, where Unity appends a number to tell
        /// them apart.
        /// </summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var d = new TDevice { name = name ?? typeof(TDevice).Name };
            d.added = true;
            list.Add(d);
            d.MakeCurrent();
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !list.Remove(device)) return;
            device.added = false;
            device.Removed();
        }

        /// <summary>
        /// The time argument is ignored here, and the event takes effect only at the next Tick;
        /// Unity uses a given time as the event's timestamp.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            lock (queue) queue.Add((device, state));
        }

        internal static void Tick()
        {
            update++;
            onBeforeUpdate?.Invoke();
            foreach (var d in list) foreach (var c in d.all) c.Save();
            (InputDevice, object)[] events;
            lock (queue) { events = queue.ToArray(); queue.Clear(); }
            foreach (var (d, s) in events)
                if (d.added) { d.Apply(s); d.MakeCurrent(); }
            foreach (var a in enabled.ToArray()) a.Evaluate();
        }

        internal static InputControl Resolve(string path, out float actuation)
        {
            InputControl best = null; actuation = 0f;
            foreach (var d in list)
            {
                var c = d.Resolve(path);
                if (c != null && (best == null || c.Actuation > actuation)) { best = c; actuation = c.Actuation; }
            }
            return best;
        }

        internal static void Changed(InputAction a, InputActionChange change) => onActionChange?.Invoke(a, change);
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    /// <summary>
    /// Only the letter names up to Start are defined here; Unity's enum also has Select, the
    /// triggers and the North, East, South and West names.
    /// </summary>
    public enum GamepadButton { DpadUp, DpadDown, DpadLeft, DpadRight, Y, B, A, X, LeftStick, RightStick, LeftShoulder, RightShoulder, Start }

    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick, rightStick;
        public float leftTrigger, rightTrigger;
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            uint bit = 1u << (int)button;
            if (value) buttons |= bit; else buttons &= ~bit;
            return this;
        }
    }

    public struct KeyboardState : IInputStateTypeInfo
    {
        internal Key[] keys;
        public KeyboardState(params Key[] pressedKeys) { keys = pressedKeys; }
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public ushort buttons;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;
        public ReadOnlyArray(TValue[] array) { items = array; }
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(items ?? Array.Empty<TValue>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
