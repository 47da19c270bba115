// Stand-in for Unity's Input System package: actions, maps, assets and bindings (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unity's enum also has PassThrough, which this stub lacks.
    /// </summary>
    public enum InputActionType { Value, Button }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionChange { ActionStarted = 4, ActionPerformed, ActionCanceled }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        // An override ("" included, which unbinds) replaces the path.
        public string effectivePath => overridePath ?? path;
        public InputBinding(string path) : this() { this.path = path; }
        public override string ToString() => effectivePath;
    }

    // Reads the controls its bindings name, once per input update; started/performed/canceled as the press point
    // (0.5) or the value changes.
    public sealed class InputAction
    {
        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        internal readonly List<InputBinding> list = new();
        public ReadOnlyArray<InputBinding> bindings => new(list.ToArray());
        public InputControl activeControl { get; private set; }
        public InputActionPhase phase { get; private set; }
        public bool enabled { get; private set; }
        object value;
        bool pressed, actuated;
        int pressedAt = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name; this.type = type;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public void AddBinding(string path) => list.Add(new InputBinding(path));

        public void Enable()
        {
            if (enabled) return;
            enabled = true; phase = InputActionPhase.Waiting;
            InputSystem.enabled.Add(this);
            Evaluate(true); // what is already held sends nothing
        }

        /// <summary>
        /// An action in progress is not canceled here and no callback fires, while Unity cancels an
        /// in-progress action when it is disabled.
        /// </summary>
        public void Disable()
        {
            if (!enabled) return;
            enabled = false; phase = InputActionPhase.Disabled;
            InputSystem.enabled.Remove(this);
            value = null; pressed = actuated = false;
        }

        /// <summary>
        /// A value of another type gives default here, and a float read of a Vector2 gives its
        /// magnitude; Unity throws InvalidOperationException when the requested type does not match
        /// the control's value.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (value is TValue v) return v;
            if (typeof(TValue) == typeof(float) && value is Vector2 p) return (TValue)(object)p.magnitude;
            return default;
        }

        public bool IsPressed() => enabled && pressed;
        public bool WasPressedThisFrame() => enabled && pressedAt == InputSystem.update;

        internal void Evaluate(bool quiet = false)
        {
            InputControl best = null; float act = 0f;
            foreach (var b in list)
            {
                var c = InputSystem.Resolve(b.effectivePath, out float a);
                if (c != null && (best == null || a > act)) { best = c; act = a; }
            }
            if (act > 0f) activeControl = best;
            object v = act > 0f ? best.ReadValueAsObject() : null;
            bool now = act >= 0.5f, moved = act > 0f;
            if (!quiet)
            {
                if (now && !pressed) pressedAt = InputSystem.update;
                if (type == InputActionType.Button)
                {
                    if (now && !pressed) { Fire(InputActionPhase.Started); Fire(InputActionPhase.Performed); }
                    else if (!now && pressed) Fire(InputActionPhase.Canceled);
                }
                else if (type == InputActionType.Value)
                {
                    if (moved && !actuated) { Fire(InputActionPhase.Started); Fire(InputActionPhase.Performed); }
                    else if (moved && !Equals(v, value)) Fire(InputActionPhase.Performed);
                    else if (!moved && actuated) Fire(InputActionPhase.Canceled);
                }
            }
            value = v; pressed = now; actuated = moved;
            if (!quiet && phase == InputActionPhase.Canceled) phase = InputActionPhase.Waiting;
        }

        void Fire(InputActionPhase p)
        {
            phase = p;
            InputSystem.Changed(this, p == InputActionPhase.Started ? InputActionChange.ActionStarted
                : p == InputActionPhase.Performed ? InputActionChange.ActionPerformed : InputActionChange.ActionCanceled);
        }

        internal void SetOverride(int bindingIndex, string path)
        {
            var b = list[bindingIndex]; b.overridePath = path; list[bindingIndex] = b;
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) => action.SetOverride(bindingIndex, path);
        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.SetOverride(bindingIndex, null);
    }

    public sealed class InputActionMap
    {
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        readonly List<InputAction> list = new();
        public bool enabled => list.Count > 0 && list.TrueForAll(a => a.enabled);
        public InputActionMap(string name = null) { this.name = name; }
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(name, type, binding) { actionMap = this };
            list.Add(a);
            return a;
        }
        /// <summary>
        /// Only names match here; Unity also accepts an action's ID.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var a = list.Find(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return a;
        }
        public void Enable() { foreach (var a in list) a.Enable(); }
        public void Disable() { foreach (var a in list) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new();
        public InputActionMap AddActionMap(string name)
        {
            var m = new InputActionMap(name) { asset = this };
            maps.Add(m);
            return m;
        }
        /// <summary>
        /// Only names match here, unlike Unity, which also accepts a map's ID.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = maps.Find(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "'");
            return m;
        }
        // "Map/Action", or an action name searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction a = null;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0) a = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else foreach (var m in maps) if ((a = m.FindAction(actionNameOrId)) != null) break;
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'");
            return a;
        }
    }
}
