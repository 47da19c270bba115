// Stand-in for the game: its input actions, input reader and button-icon switcher (written from the plug-in's calls; not the game's code).
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PerfectRandom.Sulfur.Gameplay.Input
{
    // The game's action set, gamepad bindings as the game ships them (the plug-in overrides some in VR).
    public class PlayerInputActions
    {
        static readonly string[] Layout =
        {
            "OnFoot/Move=<Gamepad>/leftStick", "OnFoot/Look=<Gamepad>/rightStick", "OnFoot/Fire=<Gamepad>/rightTrigger",
            "OnFoot/Aim=<Gamepad>/leftTrigger", "OnFoot/Jump=<Gamepad>/buttonEast", "OnFoot/AltJump=<Gamepad>/rightShoulder",
            "OnFoot/Crouch=<Gamepad>/rightStickPress", "OnFoot/Sprint=<Gamepad>/leftStickPress", "OnFoot/Interact=<Gamepad>/buttonSouth",
            "OnFoot/Reload=<Gamepad>/buttonSouth", "OnFoot/MeleeFire=<Gamepad>/buttonWest", "OnFoot/MeleeFireAlternative=<Gamepad>/leftShoulder",
            "OnFoot/TurnAround=<Gamepad>/rightShoulder", "OnFoot/SelectAmulet=<Gamepad>/dpad/up", "OnFoot/OpenInventory=<Gamepad>/start",
            "OnFoot/TogglePause=<Gamepad>/select", "OnFoot/LastUsedSlot=<Gamepad>/buttonNorth", "OnFoot/NextSlot=<Gamepad>/dpad/right",
            "OnFoot/PreviousSlot=<Gamepad>/dpad/left",
            "Inventory/CloseInventory=<Gamepad>/start", "Inventory/MoveItem=<Gamepad>/buttonWest", "Inventory/RotateItem=<Gamepad>/rightShoulder",
            "Inventory/RotateItemAlternative=<Gamepad>/leftShoulder", "Inventory/Use=<Gamepad>/buttonSouth",
            "Inventory/DropOrAlternativeUse=<Gamepad>/buttonNorth", "Inventory/Cancel=<Gamepad>/buttonEast", "Inventory/Navigate=<Gamepad>/dpad",
            "UI/Navigate=<Gamepad>/dpad", "UI/Submit=<Gamepad>/buttonSouth", "UI/Cancel=<DualShockGamepad>/{Menu}", "UI/Cancel=<Gamepad>/buttonEast",
            "Loading/SaveAndExit=<DualShockGamepad>/start", "Loading/Continue=<Gamepad>/buttonSouth",
        };

        public InputActionAsset asset { get; }
        public readonly OnFootActions OnFoot;
        public readonly InventoryActions Inventory;
        public readonly UIActions UI;
        public readonly LoadingActions Loading;

        public PlayerInputActions()
        {
            asset = ScriptableObject.CreateInstance<InputActionAsset>();
            foreach (var line in Layout)
            {
                int slash = line.IndexOf('/'), eq = line.IndexOf('=');
                string map = line.Substring(0, slash), name = line.Substring(slash + 1, eq - slash - 1);
                var m = asset.FindActionMap(map) ?? asset.AddActionMap(map);
                bool value = name == "Move" || name == "Look" || name == "Navigate";
                var a = m.FindAction(name) ?? m.AddAction(name, value ? InputActionType.Value : InputActionType.Button);
                a.AddBinding(line.Substring(eq + 1));
            }
            OnFoot = new OnFootActions(asset.FindActionMap("OnFoot"));
            Inventory = new InventoryActions(asset.FindActionMap("Inventory"));
            UI = new UIActions(asset.FindActionMap("UI"));
            Loading = new LoadingActions(asset.FindActionMap("Loading"));
        }

        // A map and its actions, each InputAction field filled from the action of the same name.
        public abstract class Actions
        {
            readonly InputActionMap map;
            protected Actions(InputActionMap m)
            {
                map = m;
                foreach (var f in GetType().GetFields())
                    if (f.FieldType == typeof(InputAction)) f.SetValue(this, m.FindAction(f.Name));
            }
            public bool enabled => map.enabled;
            public void Enable() => map.Enable();
            public void Disable() => map.Disable();
        }

        public sealed class OnFootActions : Actions
        {
            public InputAction Move, Look, Fire, Aim, Jump, Crouch, Interact, Reload, MeleeFire,
                SelectAmulet, OpenInventory, TogglePause, LastUsedSlot, NextSlot, PreviousSlot;
            public OnFootActions(InputActionMap m) : base(m) { }
        }

        public sealed class InventoryActions : Actions
        {
            public InputAction CloseInventory, MoveItem, RotateItem, RotateItemAlternative, Use, DropOrAlternativeUse, Cancel, Navigate;
            public InventoryActions(InputActionMap m) : base(m) { }
        }

        public sealed class UIActions : Actions
        {
            public InputAction Cancel;
            public UIActions(InputActionMap m) : base(m) { }
        }

        public sealed class LoadingActions : Actions
        {
            public InputAction SaveAndExit, Continue;
            public LoadingActions(InputActionMap m) : base(m) { }
        }
    }

    // Which kind of device the player used last.
    public class InputReader
    {
        public bool GamepadUsed;

        public InputReader()
        {
            InputSystem.onActionChange += (o, change) =>
            {
                if (change == InputActionChange.ActionPerformed && o is InputAction a && a.activeControl != null)
                    GamepadUsed = a.activeControl.device is Gamepad;
            };
        }
    }
}

namespace PerfectRandom.Sulfur.Core
{
    public class InputIconsSwitcherData : ScriptableObject
    {
        [Serializable]
        public class StyleTagToFontCode
        {
            public string inputBind, fontCode;
        }

        public StyleTagToFontCode[] xboxMappings = new StyleTagToFontCode[0], PS5Mappings = new StyleTagToFontCode[0];
    }

    // Swaps the button prompts' icon font for the device in use.
    public class InputIconsSwitcher : StaticInstance<InputIconsSwitcher>
    {
        public static TMP_FontAsset currentIconSet;
        public static InputDevice currentDevice;
        public InputIconsSwitcherData fontCodeMappings;

        void OnEnable() => InputSystem.onActionChange += HandleDeviceChange;
        void OnDisable() => InputSystem.onActionChange -= HandleDeviceChange;

        public static void SetActiveFallbackFontAsset(TMP_FontAsset font, TMP_StyleSheet sheet) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleDeviceChange(object obj, InputActionChange change)
        {
            if (change != InputActionChange.ActionPerformed) return;
            var device = (obj as InputAction)?.activeControl?.device;
            if (device == null || device == currentDevice) return;
            currentDevice = device;
            var assets = StaticInstance<AsyncAssetLoading>.Instance;
            if (assets != null && device is Gamepad)
            {
                currentIconSet = assets.xBoxIconSetRef?.Asset as TMP_FontAsset;
                SetActiveFallbackFontAsset(currentIconSet, assets.xboxIconStyleSheetRef?.Asset as TMP_StyleSheet);
            }
            RefreshInputIcons((obj as InputAction)?.actionMap?.asset);
        }

        // Prompts are rebuilt with the current icons.
        public void RefreshInputIcons(InputActionAsset asset)
        {
            var ui = StaticInstance<UI.UIManager>.Instance;
            if (ui == null) return;
            foreach (var h in ui.uiHints)
                if (h != null) h.UpdateText();
        }
    }
}
