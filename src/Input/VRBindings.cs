using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Gameplay.Input;
using SulfurVR.Dev;

namespace SulfurVR.Input
{
    /// <summary>
    /// Gamepad binding overrides for playing in a headset, applied to every
    /// input action set the game builds. They are removed while the options
    /// screen's rebinding page is shown, so they are not saved into the
    /// game's controls, and applied again afterwards.
    /// </summary>
    internal sealed class VRBindings : MonoBehaviour
    {
        /// <summary>
        /// Each rule matches a binding by its original path, not its override, so it keeps finding
        /// the binding after it has been overridden. An empty target is applied as an empty
        /// override path, which leaves that binding unbound. For example, R1 moves to MeleeFire
        /// while AltJump and TurnAround lose it.
        /// </summary>
        private static readonly Rule[] Rules = new[]
        {
            new Rule("OnFoot/MeleeFire", "<Gamepad>/buttonWest", "<Gamepad>/rightShoulder"),
            new Rule("OnFoot/AltJump", "<Gamepad>/rightShoulder", ""),
            new Rule("OnFoot/TurnAround", "<Gamepad>/rightShoulder", ""),
            new Rule("OnFoot/MeleeFireAlternative", "<Gamepad>/leftShoulder", ""),
            new Rule("OnFoot/SelectAmulet", "<Gamepad>/dpad/up", "<Gamepad>/leftShoulder"),
            new Rule("OnFoot/OpenInventory", "<Gamepad>/start", "<Gamepad>/buttonWest"),
            new Rule("OnFoot/TogglePause", "<Gamepad>/select", "<Gamepad>/start"),
            new Rule("Inventory/CloseInventory", "<Gamepad>/start", "<Gamepad>/buttonWest"),
            new Rule("UI/Cancel", "<DualShockGamepad>/{Menu}", "<Gamepad>/start"),
            new Rule("Inventory/MoveItem", "<Gamepad>/buttonWest", "<Gamepad>/rightTrigger"),
            new Rule("Inventory/RotateItemAlternative", "<Gamepad>/leftShoulder", ""),
            new Rule("Loading/SaveAndExit", "<DualShockGamepad>/start", "<Gamepad>/start"),
        };

        private sealed class Rule
        {
            public string Action, From, To;

            public Rule(string action, string from, string to)
            {
                Action = action;
                From = from;
                To = to;
            }
        }

        /// <summary>
        /// Every action set the game builds, held weakly.
        /// </summary>
        private static readonly List<WeakReference> sets = new List<WeakReference>();

        /// <summary>The prior override of each changed binding, for the strip.</summary>
        private static readonly Dictionary<(InputActionAsset asset, string action, int binding), string> before =
            new Dictionary<(InputActionAsset, string, int), string>();

        private static bool stripped;

        public static void Patch(Harmony h)
        {
            // Only the parameterless constructor is patched, so sets built any other way are not
            // tracked.
            var ctor = AccessTools.Constructor(typeof(PlayerInputActions), Type.EmptyTypes);
            if (ctor != null)
                h.Patch(ctor, postfix: new HarmonyMethod(typeof(VRBindings), nameof(Created)));

            var m = AccessTools.Method(typeof(OptionsScreen), "ShowRebindContent");

            if (m != null)
            {
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(VRBindings), nameof(BeforeRebindPage)),
                    postfix: new HarmonyMethod(typeof(VRBindings), nameof(AfterRebindPage)));
            }
            else
            {
                // Without this patch the flag is never set, so the overrides stay in place during
                // rebinding.
                Plugin.Log.LogWarning("OptionsScreen.ShowRebindContent not found: the VR button layout could be saved into the game's controls.");
            }

            // the loading screen's own save and exit, logged in dev mode only
            var save = TestMode.Active ? AccessTools.Method(typeof(GameManager), "SaveAndExitFromTransition") : null;

            if (save != null)
                h.Patch(save, prefix: new HarmonyMethod(typeof(VRBindings), nameof(LogSaveAndExit)));
        }

        /// <summary>Logs the loading screen's save and exit.</summary>
        private static void LogSaveAndExit(GameManager __instance)
        {
            Plugin.Log.LogInfo($"[bindings] loading screen: Save and exit pressed (waiting {__instance.awaitingStartLevel}, " +
                (__instance.transitionExitAllowed ? "allowed" : "not allowed") + ").");
        }

        /// <summary>
        /// Tracks every action set the game builds.
        /// </summary>
        private static void Created(PlayerInputActions __instance)
        {
            lock (sets)
                sets.Add(new WeakReference(__instance));
        }

        /// <summary>
        /// The overrides are removed from every set while the rebinding page
        /// is up, so the game's own rebinding and saving see its original
        /// bindings.
        /// </summary>
        private static void BeforeRebindPage()
        {
            // The flag is set before stripping so the timer in Update does not reapply the
            // overrides while the page is up.
            stripped = true;
            ForEach(Strip);
        }

        /// <summary>
        /// Harmony passes the patched method's own state argument here. True keeps the overrides
        /// off. False reapplies them at once instead of waiting up to half a second.
        /// </summary>
        private static void AfterRebindPage(bool state)
        {
            stripped = state;
            if (!state)
                Refresh();
        }

        private void Awake()
        {
            DevCommands.Register("vrbindings", _ =>
            {
                var gm = StaticInstance<GameManager>.Instance;
                var asset = gm != null && gm.InputActions != null ? gm.InputActions.asset : null;
                if (asset == null) return "no gameplay actions";

                var sb = new System.Text.StringBuilder();
                foreach (var r in Rules)
                {
                    var a = asset.FindAction(r.Action);
                    if (a == null) continue;
                    sb.Append(r.Action).Append(':');
                    // The rule's own source path is listed even when it is not a `<Gamepad>` path.
                    foreach (var b in a.bindings)
                        if (b.path.StartsWith("<Gamepad>") || b.path == r.From)
                            sb.Append(' ').Append(b.path).Append("->").Append(b.effectivePath);
                    sb.Append("; ");
                }
                // the loading screen's save and exit state, and whether the Loading set is on
                sb.Append($"loading screen: waiting {gm.awaitingStartLevel}, save and exit {(gm.transitionExitAllowed ? "allowed" : "not allowed")}, ")
                  .Append("Loading keys ")
                  .Append(gm.InputActions.Loading.enabled ? "on" : "off");

                // The count may include sets that have been collected but not yet pruned.
                return $"{sets.Count} action sets; " + sb;
            });
        }

        /// <summary>
        /// The overrides are reapplied every half second for as long as the
        /// game runs, unless the rebinding page is up.
        /// </summary>
        private float next;

        private void Update()
        {
            if (Time.unscaledTime < next) return;
            // Unscaled time keeps the timer running while the game's time scale is zero.
            next = Time.unscaledTime + 0.5f;
            if (!stripped) Refresh();
        }

        /// <summary>
        /// The overrides are applied to every set, and the input icons
        /// refreshed only when the gameplay set's bindings changed.
        /// </summary>
        private static void Refresh()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var gameplay = gm != null && gm.InputActions != null ? gm.InputActions.asset : null;
            bool promptsChanged = false;
            // The prompts depend on GameManager's set only. When there is no gameplay set, they
            // are never refreshed.
            ForEach(asset => { if (Apply(asset) > 0 && asset == gameplay) promptsChanged = true; });

            if (promptsChanged && StaticInstance<InputIconsSwitcher>.Instance != null)
            {
                StaticInstance<InputIconsSwitcher>.Instance.RefreshInputIcons(gameplay);
                Plugin.Log.LogInfo("VR button layout on the game's actions (melee R1, amulet L1, inventory Square, pause Options, loading screen's save and exit Options); prompts refreshed.");
            }
        }

        private static void ForEach(Action<InputActionAsset> f)
        {
            lock (sets)
            {
                // Sets the game has discarded are pruned here. The weak references do not keep
                // them alive.
                sets.RemoveAll(w => !(w.Target is PlayerInputActions));
                foreach (var w in sets)
                {
                    // The target is read again because it can be collected after the prune.
                    var asset = (w.Target as PlayerInputActions)?.asset;
                    if (asset != null) f(asset);
                }
            }
        }

        /// <summary>
        /// Applies the overrides to one asset's actions; returns the number
        /// of bindings changed.
        /// </summary>
        private static int Apply(InputActionAsset asset)
        {
            int n = 0;
            foreach (var r in Rules)
            {
                var action = asset.FindAction(r.Action);
                if (action == null) continue;

                var bindings = action.bindings;
                for (int i = 0; i < bindings.Count; i++)
                {
                    // Bindings that already carry the target are skipped. Without this, the
                    // half-second refresh would change every binding each time and always refresh
                    // the prompts.
                    if (bindings[i].path != r.From || bindings[i].overridePath == r.To) continue;

                    // The key uses the binding's index in the action, so it holds only while the
                    // action's binding list keeps its order. A null value means the binding had no
                    // override before.
                    before[(asset, r.Action, i)] = bindings[i].overridePath;
                    action.ApplyBindingOverride(i, r.To);
                    n++;
                }
            }
            return n;
        }

        /// <summary>Puts the overrides back as they were.</summary>
        private static void Strip(InputActionAsset asset)
        {
            foreach (var r in Rules)
            {
                var action = asset.FindAction(r.Action);
                if (action == null) continue;

                var bindings = action.bindings;
                for (int i = 0; i < bindings.Count; i++)
                {
                    // A binding is reverted only if it still holds this mod's override. An
                    // override the player or the game set later is left alone.
                    if (bindings[i].path != r.From || bindings[i].overridePath != r.To) continue;
                    // A null or missing prior value means the binding had no override, so it is
                    // removed instead of set.
                    if (before.TryGetValue((asset, r.Action, i), out var prev) && prev != null)
                        action.ApplyBindingOverride(i, prev);
                    else
                        action.RemoveBindingOverride(i);
                }
            }
        }
    }
}
