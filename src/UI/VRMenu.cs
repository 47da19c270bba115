/*
 * Runs a VR options overlay: a camera-space canvas with a main settings page and sub-pages for
 * weapons, controls and the spectator camera, plus a test bench and an armory when those are
 * enabled at build time. Update scans twice a second to add a cloned "VR Options" button to the
 * game's main and pause menus, and copies each Options button's active state onto its clone every
 * frame. The canvas is built lazily on the first open. Every shown value comes from a refresher
 * delegate that reads VRConfig, and any change reruns all of them through Refresh. The game's font
 * and button frame are taken while buttons are injected, so only a menu built after that gets the
 * game's look.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Gameplay;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.VR;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SulfurVR.UI
{
    // An options panel reachable from the in-game main menu and the pause menu, built in the
    // game's own font and button frame.
    //
    // The "VR Options" buttons are copies of the game's Options button, cut free of everything
    // that points back at it: localisation, event triggers and click listeners are dropped, so
    // a press opens this panel and nothing else.
    internal sealed class VRMenu : MonoBehaviour
    {
        /// <summary>
        /// Used both as the controls page's object name and as the label of the button that opens
        /// it.
        /// </summary>
        private const string ControlsPageName = "Controls";
        /// <summary>
        /// Name given to every clone. AddButton looks for it under the Options button's parent, so
        /// each half-second scan reuses the clone already there instead of adding another.
        /// </summary>
        private const string ButtonName = "SulfurVR Options";

        /// <summary>
        /// Controls page pieces: controlsBack is selected on entry, and controlsButton gets the
        /// selection back when the page's own Back is pressed.
        /// </summary>
        private GameObject controlsPage;
        private Button controlsButton;
        private Button controlsBack;
        /// <summary>
        /// When set, forces PlayStation (true) or Xbox (false) naming on the controls page,
        /// whatever ButtonIcons detects. Null follows detection, and ControlsReport marks a set
        /// value as "(forced)".
        /// </summary>
        internal static bool? ControlsIconsOverride;

        /// <summary>
        /// The canvas object. It stays null until Build runs on the first OpenMenu, and its
        /// activeSelf is what Open reports.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Font, material, sprite, slicing type and pixels-per-unit are filled by TakeStyle. Text
        /// and MakeButton read them at creation time, so widgets made before they are set keep TMP
        /// defaults and plain boxes.
        /// </summary>
        private TMP_FontAsset font;
        private Material fontMat;
        private Sprite buttonSprite;
        private Image.Type buttonType;
        private float buttonPpu = 1f;
        /// <summary>
        /// The game menu deactivated while this one is open. Close(true) reactivates it, and every
        /// Close clears it.
        /// </summary>
        private GameObject hidden;
        /// <summary>
        /// Whatever the EventSystem had selected at open time, restored by Close(true).
        /// </summary>
        private GameObject returnTo;
        /// <summary>
        /// Each Options button paired with its clone, so Update can mirror visibility frame by
        /// frame.
        /// </summary>
        private GameObject mainOptionsObj;
        private GameObject mainVrButton;
        private GameObject pauseOptionsObj;
        private GameObject pauseVrButton;
        /// <summary>
        /// Together with hadMenu, this picks which check in Update decides that the source menu has
        /// gone away.
        /// </summary>
        private bool fromPause;
        private bool hadMenu;
        /// <summary>
        /// Time of the next button scan, in unscaled time so the scan keeps running while the game
        /// is paused.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// The Turning row: selected on open, and on return from any sub-page other than Weapons or
        /// Spectator.
        /// </summary>
        private Button firstRow;
        /// <summary>
        /// shownPage null means the main page is the one on view.
        /// </summary>
        private GameObject mainPage;
        private GameObject shownPage;
        private Button weaponsButton;
        private Button spectatorButton;
        /// <summary>
        /// Shared arrow sprite, created once and reused by every arrow.
        /// </summary>
        private static Sprite triangle;

        /// <summary>
        /// Each delegate rewrites one piece of text or styling from the current settings, and
        /// Refresh runs them in order of registration. Entries are added while pages are built and
        /// never removed.
        /// </summary>
        private readonly List<Action> refreshers = new List<Action>();
        /// <summary>
        /// Index i holds the button that applies (ComfortPreset)i. The preset highlight refresher
        /// relies on that match.
        /// </summary>
        private readonly List<Button> presetButtons = new List<Button>();
        /// <summary>
        /// Every sub-page, switched by ShowPage. The main page is kept apart in mainPage.
        /// </summary>
        private readonly List<GameObject> pages = new List<GameObject>();

        private static readonly Color Gold = Hex("FAA940");
        private static readonly Color Title = Hex("DC9B39");
        private static readonly Color Ink = Hex("F2E9D8");
        private static readonly Color Dim = Hex("B9B1A2");
        /// <summary>
        /// Dark panel fill behind every page, nearly opaque.
        /// </summary>
        private static readonly Color Back = new Color(0.106f, 0.165f, 0.18f, 0.97f);

        /// <summary>
        /// Set in Awake, so the last instance to wake is the one reached.
        /// </summary>
        public static VRMenu Instance { get; private set; }

        /// <summary>
        /// True only once the canvas exists and is active.
        /// </summary>
        public static bool Open => Instance != null && Instance.root != null && Instance.root.activeSelf;

        // ---- colour control-mapping page -----------------------------------------------
        // The mapping is fixed, so this page only shows it. One control of the pad: which
        // hand, where it sits, its input path and its name on PlayStation and Xbox pads.
        private sealed class Control
        {
            /// <summary>
            /// True for controls drawn in the left column and worded as the left hand.
            /// </summary>
            public readonly bool Left;
            public readonly Place Place;
            /// <summary>
            /// Input path handed to ButtonIcons.Glyph to find an icon.
            /// </summary>
            public readonly string Pad;
            /// <summary>
            /// PlayStation and Xbox names, shown when no glyph is found. The PlayStation name is
            /// also built into each card's object names.
            /// </summary>
            public readonly string Ps;
            public readonly string Xbox;
            public Control(bool left, Place place, string pad, string ps, string xbox)
            {
                Left = left; Place = place; Pad = pad; Ps = ps; Xbox = xbox;
            }
        }

        /// <summary>
        /// Where a control sits. It picks both the Where label and the wording from Role.
        /// </summary>
        private enum Place
        {
            Trigger,
            Grip,
            Lower,
            Upper,
            Stick,
            Click,
            Menu
        }

        // A settings row: left and right on the pad step the value instead of leaving the row.
        internal sealed class RowButton : Button
        {
            /// <summary>
            /// Receives -1 or +1. Row sets it to run the setting change followed by Refresh.
            /// </summary>
            public Action<int> Change;

            /// <summary>
            /// Pad left and right are consumed here, so horizontal input never moves focus off a
            /// row. Up and down fall through to the base, which follows the vertical-only
            /// navigation that Row sets.
            /// </summary>
            public override void OnMove(AxisEventData e)
            {
                if (e.moveDir == UnityEngine.EventSystems.MoveDirection.Left) { Change?.Invoke(-1); return; }
                if (e.moveDir == UnityEngine.EventSystems.MoveDirection.Right) { Change?.Invoke(1); return; }
                base.OnMove(e);
            }
        }

        // Listed hand by hand: trigger, grip, lower and upper button, stick and its click; the
        // menu button last. The page shows one column per hand.
        private static readonly Control[] PadControls =
        {
            new Control(true,  Place.Trigger, "<Gamepad>/leftTrigger",  "L2",      "LT"),
            new Control(true,  Place.Grip,    "<Gamepad>/leftShoulder", "L1",      "LB"),
            new Control(true,  Place.Lower,   "<Gamepad>/buttonWest",   "Square",  "X"),
            new Control(true,  Place.Upper,   "<Gamepad>/buttonNorth",  "Triangle","Y"),
            new Control(true,  Place.Stick,   "<Gamepad>/leftStick",    "L stick", "LS"),
            new Control(true,  Place.Click,   "<Gamepad>/leftStickPress","L3",     "LS"),
            new Control(false, Place.Trigger, "<Gamepad>/rightTrigger", "R2",      "RT"),
            new Control(false, Place.Grip,    "<Gamepad>/rightShoulder","R1",      "RB"),
            new Control(false, Place.Lower,   "<Gamepad>/buttonSouth",  "Cross",   "A"),
            new Control(false, Place.Upper,   "<Gamepad>/buttonEast",   "Circle",  "B"),
            new Control(false, Place.Stick,   "<Gamepad>/rightStick",   "R stick", "RS"),
            new Control(false, Place.Click,   "<Gamepad>/rightStickPress","R3",    "RS"),
            new Control(false, Place.Menu,    "<Gamepad>/start",        "Options", "Menu"),
        };

        /// <summary>
        /// An explicit override beats detection. For example, with ControlsIconsOverride false,
        /// Xbox names are shown even on a detected PlayStation pad.
        /// </summary>
        private static bool ControlsPlayStation =>
            ControlsIconsOverride ?? ButtonIcons.PlayStation;

        /// <summary>
        /// Registers the dev commands. "vrmenu close" closes, "vrmenu preset &lt;name&gt;" applies
        /// a preset, and anything else opens the menu with no game menu hidden and not from pause.
        /// In that last case hadMenu is false, so Update's "menu gone" check can never close it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            DevCommands.Register("vrmenu", args =>
            {
                if (args.Length != 0 && args[0] == "close")
                {
                    Close(true);
                    return "closed";
                }
                if (args.Length != 0 && args[0] == "preset")
                {
                    // Parsed with ignoreCase true, so "veteran" matches the Veteran member.
                    // Refresh then updates the preset highlight and every row.
                    VRConfig.ApplyPreset((ComfortPreset)Enum.Parse(typeof(ComfortPreset), args[1], true));
                    Refresh();
                    return "preset " + VRConfig.Preset.Value;
                }
                OpenMenu(null, false);
                return "opened";
            });
            TestSpot.Register();
            TestBench.Register();
            Armory.Register();
            DevCommands.Register("vrset", args =>
            {
                // Finds a field of VRConfig by its exact name through reflection and, if it holds
                // a config entry, sets it from its serialized string form; for example "vrset
                // WorldScale 1.1". Refresh makes an open menu show the new value.
                ConfigEntryBase entry = typeof(VRConfig).GetField(args[0])?.GetValue(null) as ConfigEntryBase;
                if (entry == null) throw new Exception("no setting " + args[0]);
                entry.SetSerializedValue(args[1]);
                Refresh();
                return string.Format("{0} = {1}", args[0], entry.BoxedValue);
            });
        }

        /// <summary>
        /// Prefixes the '#' that TryParseHtmlString expects. The parse result is ignored and the
        /// out colour is returned as it is.
        /// </summary>
        private static Color Hex(string h)
        {
            ColorUtility.TryParseHtmlString("#" + h, out Color color);
            return color;
        }

        private void Update()
        {
            // One scan every 0.5 seconds of real time. InjectButtons is cheap to repeat because
            // AddButton returns an existing clone.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                InjectButtons();
            }
            // Runs every frame, so a clone appears and disappears in step with the Options button
            // it copies.
            SyncButtonVisibility(mainOptionsObj, mainVrButton);
            SyncButtonVisibility(pauseOptionsObj, pauseVrButton);
            if (!Open) return;

            GameManager gm = StaticInstance<GameManager>.Instance;
            // When the game state equals value 1, the menu closes and the game menu it hid is
            // shown again.
            if (gm != null && gm.gameState == (GameState)1)
            {
                Close(true);
                return;
            }
            // The menu it was opened from has gone away underneath it.
            if (fromPause ? gm == null || gm.gameState != (GameState)2 : hadMenu && hidden == null)
            {
                Close(false);
                return;
            }
            // Jump acts as Back, one level per press: a sub-page goes back to the main page, and
            // the main page closes the menu. The return keeps a single press from doing both.
            if (SteamVRInput.Jump.Pressed)
            {
                if (shownPage != null)
                {
                    ShowPage(null);
                    return;
                }
                Close(true);
            }
        }

        /// <summary>
        /// Writes only on a change, so SetActive is not called on every frame.
        /// </summary>
        private static void SyncButtonVisibility(GameObject source, GameObject clone)
        {
            if (source != null && clone != null && clone.activeSelf != source.activeSelf)
                clone.SetActive(source.activeSelf);
        }

        /// <summary>
        /// Tries both menus on every scan. The pause clone opens with the pause menu hidden and
        /// fromPause set. The main-menu clone hides the object two levels above the Options button,
        /// the MainMenu object in the searched path.
        /// </summary>
        private void InjectButtons()
        {
            CanvasManager cm = StaticInstance<CanvasManager>.Instance;
            if (cm != null && cm.pauseMenu != null && cm.pauseMenu.optionsButton != null)
            {
                pauseOptionsObj = cm.pauseMenu.optionsButton;
                pauseVrButton = AddButton(pauseOptionsObj, () => OpenMenu(cm.pauseMenu.gameObject, true));
            }
            GameObject mainOptions = GameObject.Find("UI/Canvas/MainMenu/ButtonsContainer/Options");
            if (mainOptions != null)
            {
                mainOptionsObj = mainOptions;
                // The lambda captures mainOptions, so each clone keeps a reference to the button
                // it was made from.
                mainVrButton = AddButton(mainOptions, () => OpenMenu(mainOptions.transform.parent.parent.gameObject, false));
            }
        }

        // A copy of the game's Options button placed right after it, or the copy already there.
        private GameObject AddButton(GameObject options, Action open)
        {
            Transform parent = options.transform.parent;
            // Without a parent there is no row to join, so no clone is made and the caller stores
            // null.
            if (parent == null) return null;
            Transform existing = parent.Find(ButtonName);
            // The name check stops duplicates from being added on later scans.
            if (existing != null) return existing.gameObject;

            GameObject clone = Instantiate(options, parent);
            clone.name = ButtonName;
            // Places the clone directly after the original in the parent's layout order.
            clone.transform.SetSiblingIndex(options.transform.GetSiblingIndex() + 1);

            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Removes every behaviour whose type name contains "Locali", in any case, so
                // localisation cannot rewrite the label. Destroy takes effect at the end of the
                // frame.
                if (behaviour != null && behaviour.GetType().Name.IndexOf("Locali", StringComparison.OrdinalIgnoreCase) >= 0)
                    Destroy(behaviour);
            }
            foreach (EventTrigger trigger in clone.GetComponentsInChildren<EventTrigger>(true))
                trigger.triggers.Clear();

            TMP_Text label = clone.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = "VR Options";
            Button button = clone.GetComponent<Button>();
            if (button != null)
            {
                // A fresh event drops the persistent listeners copied from the original, so a
                // press runs only open.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => open());
            }

            // Component type names on the clone's root go into the log line.
            List<string> kinds = new List<string>();
            foreach (Component component in clone.GetComponents<Component>())
                kinds.Add(component.GetType().Name);
            Plugin.Log.LogInfo("VR menu: \"VR Options\" added after " + DevCommands.PathOf(options.transform) +
                               " (" + string.Join(",", kinds) + ").");
            // TakeStyle ignores every call after the font is found, so only the first clone's
            // original supplies the style.
            TakeStyle(options);
            return clone;
        }

        // The game's font and button frame, taken once from its Options button.
        private void TakeStyle(GameObject options)
        {
            // Keeps the first style found. If the original had no label, font stays null and a
            // later call tries again.
            if (font != null) return;
            TMP_Text label = options.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                font = label.font;
                fontMat = label.fontSharedMaterial;
            }
            foreach (Image img in options.GetComponentsInChildren<Image>(true))
            {
                // Only a child image named PanelMain that has a sprite counts as the button frame.
                // The first match wins.
                if (img.name == "PanelMain" && img.sprite != null)
                {
                    buttonSprite = img.sprite;
                    buttonType = img.type;
                    buttonPpu = img.pixelsPerUnitMultiplier;
                    return;
                }
            }
        }

        public void OpenMenu(GameObject gameMenu, bool pause)
        {
            // Order matters. The menu is built if needed and the source menu recorded. The current
            // selection is saved before the game menu is hidden, so Close(true) can restore it.
            // Refresh fills in current values, and ShowPage(null) makes every open start on the
            // main page. Only then is the canvas shown and the Turning row selected.
            if (root == null) Build();
            hidden = gameMenu;
            hadMenu = gameMenu != null;
            fromPause = pause;
            returnTo = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (hidden != null) hidden.SetActive(false);
            Refresh();
            ShowPage(null);
            root.SetActive(true);
            if (EventSystem.current != null && firstRow != null)
                EventSystem.current.SetSelectedGameObject(firstRow.gameObject);
            Plugin.Log.LogInfo("VR menu opened.");
        }

        public void Close(bool showGameMenu = true)
        {
            // A no-op while closed, so it is harmless from the dev command or a second Jump press.
            if (!Open) return;
            root.SetActive(false);
            // showGameMenu false is used when the source menu is already gone or the game state
            // changed underneath. Neither the menu nor the old selection is restored then.
            if (showGameMenu && hidden != null) hidden.SetActive(true);
            if (showGameMenu && returnTo != null && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(returnTo);
            // returnTo is left as it is; the next OpenMenu overwrites it.
            hidden = null;
            Plugin.Log.LogInfo("VR menu closed.");
        }

        private void Refresh()
        {
            // Each refresher reads settings afresh, so calling this after any change keeps every
            // page consistent, including pages not on view.
            foreach (Action refresh in refreshers) refresh();
        }

        private void Build()
        {
            // Layer 5 is Unity's built-in UI layer. DontDestroyOnLoad keeps the built menu across
            // scene loads, so Build runs once per canvas.
            root = new GameObject("SulfurVR Menu", typeof(RectTransform)) { layer = 5 };
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            // Drawn half a unit in front of VRUI.UiCamera. Sorting order 30000 puts it above the
            // game's canvases.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = VRUI.UiCamera;
            canvas.planeDistance = 0.5f;
            canvas.sortingOrder = 30000;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            // All positions below are in a 1920x1080 reference space centred on the screen, scaled
            // half by width and half by height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();
            RectTransform rt = (RectTransform)root.transform;

            // Eight units larger than the frame drawn over it, which leaves a 4-unit gold edge
            // showing.
            Box(rt, "Border", Vector2.zero, new Vector2(1768f, 948f), Gold);
            RectTransform frame = Box(rt, "Frame", Vector2.zero, new Vector2(1760f, 940f), Back);
            Text(frame, "Title", new Vector2(0f, 405f), new Vector2(1400f, 80f), "VR OPTIONS", 58f, Gold, TextAlignmentOptions.Center);
            Text(frame, "Hint", new Vector2(0f, 352f), new Vector2(1500f, 40f),
                "A preset sets turning, vignette and screen effects at once. Everything below can be changed on its own.",
                24f, Dim, TextAlignmentOptions.Center);
            Text(frame, "PresetLabel", new Vector2(-620f, 272f), new Vector2(360f, 70f), "Comfort preset", 34f, Gold, TextAlignmentOptions.Left);

            string[] presetNames = { "Comfort", "Standard", "Veteran" };
            // Button i applies (ComfortPreset)i, so the names must follow the enum's order. They
            // sit at x = -200, 100 and 400.
            for (int i = 0; i < 3; i++)
            {
                // A copy made per iteration, so each lambda applies its own preset and not the
                // loop's last value.
                ComfortPreset preset = (ComfortPreset)i;
                Button button = MakeButton(frame, "Preset" + presetNames[i], new Vector2(-200f + i * 300f, 272f),
                    new Vector2(270f, 72f), presetNames[i], 34f, () =>
                    {
                        VRConfig.ApplyPreset(preset);
                        Refresh();
                    });
                // The fill is moved behind the label and is not a raycast target, so presses still
                // reach the button.
                RectTransform fill = Box((RectTransform)button.transform, "Fill", Vector2.zero, new Vector2(258f, 60f),
                    new Color(Gold.r, Gold.g, Gold.b, 0.18f));
                fill.SetAsFirstSibling();
                fill.GetComponent<Image>().raycastTarget = false;
                presetButtons.Add(button);
            }
            TMP_Text custom = Text(frame, "Custom", new Vector2(700f, 272f), new Vector2(160f, 70f), "", 26f, Dim, TextAlignmentOptions.Center);
            // Lights the button whose index equals the current preset and dims the others. Under
            // Custom no index matches, so all three dim and "(custom)" shows beside them.
            refreshers.Add(() =>
            {
                for (int i = 0; i < presetButtons.Count; i++)
                {
                    bool on = (int)VRConfig.Preset.Value == i;
                    Image img = presetButtons[i].targetGraphic as Image;
                    if (img != null) img.color = on ? Gold : new Color(Gold.r, Gold.g, Gold.b, 0.3f);
                    Transform fill = presetButtons[i].transform.Find("Fill");
                    if (fill != null) fill.gameObject.SetActive(on);
                    TMP_Text label = presetButtons[i].GetComponentInChildren<TMP_Text>();
                    if (label != null) label.color = on ? Gold : Dim;
                }
                custom.text = VRConfig.Preset.Value == ComfortPreset.Custom ? "(custom)" : "";
            });

            Text(frame, "HeadLeft", new Vector2(-435f, 175f), new Vector2(800f, 50f), "TURNING AND MOVING", 30f, Title, TextAlignmentOptions.Left);
            Text(frame, "HeadRight", new Vector2(435f, 175f), new Vector2(800f, 50f), "BODY AND INTERFACE", 30f, Title, TextAlignmentOptions.Left);

            // Rows are 74 units apart. The left column runs down from 101: 101, 27, -47, -121,
            // -195, -269, -343.
            float y = 101f;
            // The only row registered as first, so it becomes firstRow. Two-valued rows like this
            // one ignore d and flip either way. ComfortChanged is called after turning, vignette
            // and screen-effect changes.
            Row(frame, -435f, y, "Turning", () => VRConfig.TurnMode.Value == TurnMode.Snap ? "Snap" : "Smooth", d =>
            {
                VRConfig.TurnMode.Value = VRConfig.TurnMode.Value != TurnMode.Snap ? TurnMode.Snap : TurnMode.Smooth;
                VRConfig.ComfortChanged();
            }, true);
            y -= 74f;
            // Cycle snaps to the nearest step before moving. For example, 40 is nearest to 45
            // (index 2), so d = +1 gives 60.
            Row(frame, -435f, y, "Snap angle", () => string.Format("{0:0.#} degrees", VRConfig.SnapTurnAngle.Value),
                d => VRConfig.SnapTurnAngle.Value = Cycle(VRConfig.SnapTurnAngle.Value, new[] { 22.5f, 30f, 45f, 60f, 90f }, d));
            y -= 74f;
            Row(frame, -435f, y, "Smooth turn speed", () => string.Format("{0:0} degrees/s", VRConfig.SmoothTurnSpeed.Value),
                d => VRConfig.SmoothTurnSpeed.Value = Cycle(VRConfig.SmoothTurnSpeed.Value, new[] { 60f, 90f, 120f, 150f, 180f, 240f, 300f }, d));
            y -= 74f;
            Row(frame, -435f, y, "Move toward",
                () => VRConfig.MoveDirection.Value == MoveDirection.Head ? "Where I look" : "Where the hand points",
                d => VRConfig.MoveDirection.Value = VRConfig.MoveDirection.Value != MoveDirection.Head
                    ? MoveDirection.Head
                    : MoveDirection.Controller);
            y -= 74f;
            // Step moves through the enum's values in order, wrapping at both ends.
            Row(frame, -435f, y, "Comfort vignette", () => VRConfig.Vignette.Value.ToString(), d =>
            {
                VRConfig.Vignette.Value = Step(VRConfig.Vignette.Value, d);
                VRConfig.ComfortChanged();
            });
            y -= 74f;
            Row(frame, -435f, y, "Screen effects", () => VRConfig.ScreenEffects.Value.ToString(), d =>
            {
                VRConfig.ScreenEffects.Value = Step(VRConfig.ScreenEffects.Value, d);
                VRConfig.ComfortChanged();
            });
            y -= 74f;
            Row(frame, -435f, y, "Cutscenes", () => VRConfig.CinemaScreen.Value ? "Cinema screen" : "Inside the scene",
                d => VRConfig.CinemaScreen.Value = !VRConfig.CinemaScreen.Value);

            y = 101f;
            Row(frame, 435f, y, "Weapon hand", () => VRConfig.DominantHand.Value.ToString(),
                d => VRConfig.DominantHand.Value = VRConfig.DominantHand.Value != WeaponHand.Right ? WeaponHand.Right : WeaponHand.Left);
            y -= 74f;
            // Rounds first, then moves 2 degrees, clamped to 0..70. For example, 69.4 rounds to
            // 69, plus 2 gives 71, clamped to 70.
            Row(frame, 435f, y, "Gun angle", () => string.Format("{0:0} degrees", VRConfig.GripPitch.Value),
                d => VRConfig.GripPitch.Value = Mathf.Clamp(Mathf.Round(VRConfig.GripPitch.Value) + 2f * d, 0f, 70f));
            y -= 74f;
            Row(frame, 435f, y, "Vibration", () => VRConfig.Haptics.Value.ToString(),
                d => VRConfig.Haptics.Value = Step(VRConfig.Haptics.Value, d));
            y -= 74f;
            Row(frame, 435f, y, "Health and ammo",
                () => VRConfig.Hud.Value == HudMode.Wrist ? "On the wrist and gun" : "Floating panel",
                d => VRConfig.Hud.Value = VRConfig.Hud.Value != HudMode.Wrist ? HudMode.Wrist : HudMode.Panel);
            y -= 74f;
            // Moves 0.05, snaps to a multiple of 0.05 and clamps to 0.7..1.3. For example, 1.02 +
            // 0.05 = 1.07, times 20 is 21.4, rounded to 21, giving 1.05.
            Row(frame, 435f, y, "World scale", () => string.Format("{0:0.00}x", VRConfig.WorldScale.Value),
                d => VRConfig.WorldScale.Value = Mathf.Clamp(Mathf.Round((VRConfig.WorldScale.Value + 0.05f * d) * 20f) / 20f, 0.7f, 1.3f));
            y -= 74f;
            // Drawn at y - 74, one slot below Hand size, which takes slot y. Moves 0.1 with the
            // same snap, clamped to 0.5..1.2; for example, 0.73 + 0.1 = 0.83, giving 8.3, rounded
            // to 8, giving 0.8. XRBoot.ApplyRenderScale then applies the new value.
            Row(frame, 435f, y - 74f, "Render quality", () => string.Format("{0:0}%", VRConfig.RenderScale.Value * 100f), d =>
            {
                VRConfig.RenderScale.Value = Mathf.Clamp(Mathf.Round((VRConfig.RenderScale.Value + 0.1f * d) * 10f) / 10f, 0.5f, 1.2f);
                XRBoot.ApplyRenderScale();
            });
            // Moves 5 percent, clamped to 70..130.
            Row(frame, 435f, y, "Hand size", () => string.Format("{0:0}%", VRConfig.HandSize.Value),
                d => VRConfig.HandSize.Value = Mathf.Clamp(VRConfig.HandSize.Value + 5f * d, 70f, 130f));

            // Set before the sub-page builders, which place their entry buttons on this frame.
            mainPage = frame.gameObject;
            BuildWeapons(rt, frame);
            BuildControls(rt, frame);
            BuildSpectator(rt, frame);
            // Both checks run only at build time, so later changes to these settings neither add
            // nor remove the pages.
            if (VRConfig.RecordSessions.Value) BuildBench(rt, frame);
            if (Armory.Available) BuildArmory(rt, frame);

            MakeButton(frame, "Recenter", new Vector2(-220f, -405f), new Vector2(380f, 74f), "Recenter view", 34f,
                () => HeadRig.Instance?.Recenter());
            MakeButton(frame, "Back", new Vector2(220f, -405f), new Vector2(320f, 74f), "Back", 36f, () => Close(true));

            // Parented to the root, not the frame, so this strip stays visible on every page, 500
            // units below centre.
            RectTransform credit = Box(rt, "Credit", new Vector2(0f, -500f), new Vector2(980f, 46f), Back);
            Text(credit, "Text", Vector2.zero, new Vector2(960f, 46f),
                "SULFUR: Sanctum VR 0.4.1  ·  by Ash Moreland  ·  vrmods.example/ashmoreland", 24f, Dim, TextAlignmentOptions.Center);

            // Built hidden; OpenMenu shows it.
            root.SetActive(false);
            Plugin.Log.LogInfo("VR menu built (font " + (font != null ? font.name : "TMP default") +
                               ", frame sprite " + (buttonSprite != null ? buttonSprite.name : "none") + ").");
        }

        /// <summary>
        /// A full-size page on the root, hidden until opened. Nine actions are laid out three to a
        /// row: x = -560 + (i % 3) * 560 and y = 230 - (i / 3) * 130, so i = 4 sits at (0, 100).
        /// Each action's returned text goes to the status line. A thrown exception shows its
        /// message after "Failed:" and does not escape the click.
        /// </summary>
        private void BuildBench(RectTransform rt, RectTransform frame)
        {
            RectTransform bench = Box(rt, "Bench", Vector2.zero, new Vector2(1760f, 940f), Back);
            Text(bench, "Title", new Vector2(0f, 405f), new Vector2(1400f, 80f), "TEST BENCH", 58f, Gold, TextAlignmentOptions.Center);
            Text(bench, "Hint", new Vector2(0f, 352f), new Vector2(1500f, 40f),
                "Headset testing: everything here acts at once. Shown only while session recording is on.",
                24f, Dim, TextAlignmentOptions.Center);
            TMP_Text status = Text(bench, "Status", new Vector2(0f, -330f), new Vector2(1400f, 50f), "", 30f, Ink, TextAlignmentOptions.Center);

            (string, Func<string>)[] actions =
            {
                ("Weapons kit", TestBench.GiveKit),
                ("Melee enemy", () => TestBench.Spawn("GoblinSpearman")),
                ("Archer enemy", () => TestBench.Spawn("CorruptedGoblinArcher")),
                ("Kill enemies", TestBench.KillAll),
                ("Fill amulet", TestBench.FillAmulet),
                ("Caves, level 1", () => TestBench.GoTo((WorldEnvironmentIds)3)),
                ("Church hub", () => TestBench.GoTo((WorldEnvironmentIds)1)),
                ("Save test spot", TestSpot.Save),
                ("Go to test spot", TestSpot.Go),
            };
            // act is a copy made per iteration, so each button's lambda runs its own action.
            for (int i = 0; i < actions.Length; i++)
            {
                (string, Func<string>) act = actions[i];
                Vector2 pos = new Vector2(-560f + i % 3 * 560f, 230f - i / 3 * 130f);
                MakeButton(bench, act.Item1, pos, new Vector2(500f, 96f), act.Item1, 36f, () =>
                {
                    try { status.text = act.Item2(); }
                    catch (Exception e) { status.text = "Failed: " + e.Message; }
                });
            }
            MakeButton(bench, "Back", new Vector2(0f, -405f), new Vector2(320f, 74f), "Back", 36f, () => ShowPage(null));
            bench.gameObject.SetActive(false);
            // The status is cleared on entry, so an old result never shows on arrival.
            MakeButton(frame, "Bench", new Vector2(-660f, -405f), new Vector2(300f, 60f), "Test bench", 28f, () =>
            {
                status.text = "";
                ShowPage(bench.gameObject);
            });
            pages.Add(bench.gameObject);
        }

        /// <summary>
        /// The same three-column grid as the bench, starting at y = 190. The actions come from
        /// Armory.MenuActions, and the status is seeded from Armory.Status on each entry and wraps
        /// over up to 100 units of height.
        /// </summary>
        private void BuildArmory(RectTransform rt, RectTransform frame)
        {
            RectTransform page = Box(rt, "Armory", Vector2.zero, new Vector2(1760f, 940f), Back);
            Text(page, "Title", new Vector2(0f, 405f), new Vector2(1400f, 80f), "ARMORY", 58f, Gold, TextAlignmentOptions.Center);
            Hint(page, "Hint", new Vector2(0f, 335f), new Vector2(1500f, 80f),
                "Development builds only. Every weapon of the game, laid out around you on the floor: take one as usual and it goes straight to your hand, loaded. Nothing can hurt you while the armory is out.",
                24f, Dim, TextAlignmentOptions.Center);
            TMP_Text status = Text(page, "Status", new Vector2(0f, -250f), new Vector2(1500f, 100f), "", 30f, Ink, TextAlignmentOptions.Center);
            // Status text may be long, so wrapping is turned back on after Text turned it off.
            status.textWrappingMode = TextWrappingModes.Normal;

            (string, Func<string>)[] actions = Armory.MenuActions;
            for (int i = 0; i < actions.Length; i++)
            {
                (string, Func<string>) act = actions[i];
                Vector2 pos = new Vector2(-560f + i % 3 * 560f, 190f - i / 3 * 130f);
                MakeButton(page, act.Item1, pos, new Vector2(500f, 96f), act.Item1, 36f, () =>
                {
                    try { status.text = act.Item2(); }
                    catch (Exception e) { status.text = "Failed: " + e.Message; }
                });
            }
            MakeButton(page, "Back", new Vector2(0f, -405f), new Vector2(320f, 74f), "Back", 36f, () => ShowPage(null));
            page.gameObject.SetActive(false);
            MakeButton(frame, "ArmoryPage", new Vector2(700f, 410f), new Vector2(260f, 56f), "Armory", 28f, () =>
            {
                status.text = Armory.Status();
                ShowPage(page.gameObject);
            });
            pages.Add(page.gameObject);
        }

        /// <summary>
        /// A single column of rows at x = 0, each with a wrapped hint underneath.
        /// </summary>
        private void BuildWeapons(RectTransform rt, RectTransform frame)
        {
            RectTransform page = Box(rt, "Weapons", Vector2.zero, new Vector2(1760f, 940f), Back);
            Text(page, "Title", new Vector2(0f, 405f), new Vector2(1400f, 80f), "WEAPONS", 58f, Gold, TextAlignmentOptions.Center);
            Text(page, "Hint", new Vector2(0f, 352f), new Vector2(1500f, 40f),
                "How guns sit in the hands and find their mark. The view never moves with a gun.",
                24f, Dim, TextAlignmentOptions.Center);

            // Kept so the entry button can select it, which puts pad focus inside this page and
            // not on the hidden main page.
            RowButton first = Row(page, 0f, 265f, "Two-handed hold", () => VRConfig.TwoHandedHold.Value ? "On" : "Off",
                d => VRConfig.TwoHandedHold.Value = !VRConfig.TwoHandedHold.Value);
            Hint(page, "TwoHandHint", new Vector2(0f, 190f), new Vector2(1300f, 80f),
                "On: the free hand's grip on a gun's front holds it: steadier and aimed on rifles, only a rest on pistols. Off: that grip only works the amulet.",
                26f, Dim, TextAlignmentOptions.Center);

            // Zero or less shows "Off". Otherwise the factor shows as a percentage, for example
            // 1.5 as 150%.
            Row(page, 0f, 105f, "Recoil",
                () => VRConfig.RecoilStrength.Value <= 0f ? "Off" : string.Format("{0:0}%", VRConfig.RecoilStrength.Value * 100f),
                d => VRConfig.RecoilStrength.Value = Cycle(VRConfig.RecoilStrength.Value, new[] { 0f, 0.5f, 1f, 1.5f, 2f }, d));
            Hint(page, "RecoilHint", new Vector2(0f, 30f), new Vector2(1300f, 80f),
                "How far each shot kicks the gun up in the hand: 100% is a bit gentler than the game's own kick, half of it with both hands on a rifle.",
                26f, Dim, TextAlignmentOptions.Center);

            Row(page, 0f, -55f, "Aim assist",
                () => VRConfig.AimAssist.Value <= 0f ? "Off" : string.Format("{0:0}%", VRConfig.AimAssist.Value * 100f),
                d => VRConfig.AimAssist.Value = Cycle(VRConfig.AimAssist.Value, new[] { 0f, 0.5f, 1f, 1.5f, 2f }, d));
            Hint(page, "AimAssistHint", new Vector2(0f, -130f), new Vector2(1300f, 80f),
                "Shots bend a little toward an enemy just off the barrel, more when aiming or with both hands on a rifle. The gun never moves. 100% is soft; it replaces the game's own aim assist in VR.",
                26f, Dim, TextAlignmentOptions.Center);

            Row(page, 0f, -215f, "Aim helper", () => VRConfig.AimHelp.Value.ToString(),
                d => VRConfig.AimHelp.Value = Step(VRConfig.AimHelp.Value, d));
            Hint(page, "AimHelperHint", new Vector2(0f, -290f), new Vector2(1300f, 80f),
                "Shows where the gun points: a gold dot on what it aims at, or a faint laser from the barrel. Off: nothing, the gun alone.",
                26f, Dim, TextAlignmentOptions.Center);

            MakeButton(page, "Back", new Vector2(0f, -405f), new Vector2(320f, 74f), "Back", 36f, () => ShowPage(null));
            page.gameObject.SetActive(false);
            Button open = MakeButton(frame, "WeaponsPage", new Vector2(660f, -405f), new Vector2(300f, 60f), "Weapons", 28f, () =>
            {
                ShowPage(page.gameObject);
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(first.gameObject);
            });
            pages.Add(page.gameObject);
            // ShowPage reselects this button when leaving a page named "Weapons".
            weaponsButton = open;
        }

        // The same buttons in the same places on every controller; only the glyphs differ.
        private void BuildControls(RectTransform rt, RectTransform frame)
        {
            RectTransform page = Box(rt, ControlsPageName, Vector2.zero, new Vector2(1760f, 940f), Back);

            Text(page, "Title", new Vector2(0f, 405f), new Vector2(1400f, 80f), "CONTROLS", 58f, Gold, TextAlignmentOptions.Center);
            Text(page, "Hint", new Vector2(0f, 352f), new Vector2(1600f, 40f),
                "The same buttons in the same places on every controller. " +
                "In menus, point with either hand and pull the trigger.", 24f, Dim, TextAlignmentOptions.Center);

            // Column origins for the left and right hands. Control cards line up under these x
            // values.
            Vector2[] pos = { new Vector2(-440f, 290f), new Vector2(440f, 290f) };
            TMP_Text[] heads =
            {
                Text(page, "HeadLeft",  pos[0], new Vector2(800f, 50f), "", 30f, Title, TextAlignmentOptions.Left),
                Text(page, "HeadRight", pos[1], new Vector2(800f, 50f), "", 30f, Title, TextAlignmentOptions.Left)
            };

            // Headings are rewritten on each refresh, since the weapon hand can change while the
            // menu exists.
            refreshers.Add(() =>
            {
                heads[0].text = Head("LEFT HAND",  VRConfig.LeftHanded);
                heads[1].text = Head("RIGHT HAND", !VRConfig.LeftHanded);
            });

            // One counter per hand. Cards stack 76 units apart from y = 222 in PadControls order,
            // so the left column's six cards end at -158 and the right column's seven at -234.
            int[] listed = { 0, 0 };
            foreach (Control c in PadControls)
            {
                int n = c.Left ? listed[0]++ : listed[1]++;
                ControlRow(page, pos[c.Left ? 0 : 1].x, 222f - 76f * n, c);
            }

            // Headsets without PlayStation-style pads put some buttons elsewhere: the note says so.
            TMP_Text note = Text(page, "Note", new Vector2(0f, -290f), new Vector2(1600f, 34f),
                "", 22f, Dim, TextAlignmentOptions.Center);
            // Empty under PlayStation naming. The note appears only when Xbox-style naming is in
            // use.
            refreshers.Add(() => note.text =
                ControlsPlayStation
                    ? ""
                    : "Quest, Rift, Pico: the menu button is on the left controller. " +
                      "Index: click the left trackpad. Steam Frame: X and Y are on the right.");

            Row(page, 0f, -345f, "Button hints", () => VRConfig.ControlHints.Value ? "On" : "Off",
                d => VRConfig.ControlHints.Value = !VRConfig.ControlHints.Value);
            // After ShowPage(null) selects firstRow, this handler overrides that and selects the
            // Controls button, so the pad returns to the button that led here.
            controlsBack = MakeButton(page, "Back", new Vector2(0f, -420f), new Vector2(320f, 66f),
                "Back", 34f, () =>
                {
                    ShowPage(null);
                    if (EventSystem.current != null && controlsButton != null)
                        EventSystem.current.SetSelectedGameObject(controlsButton.gameObject);
                });
            page.gameObject.SetActive(false);

            pages.Add(page.gameObject);
            controlsPage = page.gameObject;
            // Clicking runs ShowControls, so the page is refreshed before it shows.
            controlsButton = MakeButton(frame, "ControlsPage", new Vector2(-680f, 405f), new Vector2(300f, 60f),
                ControlsPageName, 28f, ShowControls);
        }

        // A column heading: the hand, and whether it holds the weapon.
        private static string Head(string hand, bool weapon) =>
            hand + "   <size=24><color=#" + ColorUtility.ToHtmlStringRGB(Dim) + ">" +
            (weapon ? "the weapon hand" : "the free hand") + "</color></size>";

        // One card: the key, what it does, where it sits, and a line of detail.
        private void ControlRow(RectTransform page, float x, float y, Control c)
        {
            // Card background: gold at quarter alpha. It is hidden once a glyph replaces it.
            Color trim = new Color(Gold.r, Gold.g, Gold.b, 0.25f);
            RectTransform key = Box(page, "Key " + c.Ps, new Vector2(x - 365f, y), new Vector2(84f, 60f), trim);
            Image keyImg = key.GetComponent<Image>();
            keyImg.raycastTarget = false;
            // The game's button frame, when one was taken.
            if (buttonSprite != null) { keyImg.sprite = buttonSprite; keyImg.type = buttonType; keyImg.pixelsPerUnitMultiplier = buttonPpu; }
            TMP_Text icon = Text(key, "Icon", Vector2.zero, new Vector2(84f, 76f), "", 60f, Gold, TextAlignmentOptions.Center);
            // The text font and material as first set. They are kept so the refresher can switch
            // back after showing a glyph font.
            TMP_FontAsset textFont = icon.font;
            Material textMat = icon.fontSharedMaterial;

            TMP_Text action = Text(page, "Action " + c.Ps, new Vector2(x - 70f, y + 15f),
                new Vector2(480f, 42f), "", 32f, Ink, TextAlignmentOptions.Left);
            TMP_Text where = Text(page, "Where " + c.Ps, new Vector2(x + 290f, y + 15f),
                new Vector2(220f, 36f), Where(c.Place), 22f, Dim, TextAlignmentOptions.Right);
            TMP_Text detail = Text(page, "Detail " + c.Ps, new Vector2(x + 45f, y - 21f),
                new Vector2(710f, 34f), "", 24f, Dim, TextAlignmentOptions.Left);
            // Long wording shrinks to fit rather than overflowing the card.
            foreach (var w in new[] { action, where, detail })
            {
                // The size Text gave becomes the maximum, and 70% of it the minimum. For example,
                // a 32-point action line can shrink to 22.4.
                w.enableAutoSizing = true;
                w.fontSizeMax = w.fontSize;
                w.fontSizeMin = w.fontSize * 0.7f;
            }

            // Wording depends on handedness: the same trigger fires or aims, the sticks swap.
            refreshers.Add(() =>
            {
                // Role is recomputed on every refresh, so wording follows handedness and the
                // settings it reads.
                var (name, detailText) = Role(c);
                action.text = name;
                detail.text = detailText;
                // The glyph when the controller's icon font has one, with no frame around it;
                // otherwise the button's name inside the frame.
                bool play = ControlsPlayStation;
                // Returns the glyph text and, through out, the font that contains it. Both must be
                // present for the glyph path.
                string glyph = ButtonIcons.Glyph(c.Pad, play, out TMP_FontAsset glyphFont);
                if (glyph != null && glyphFont != null)
                {
                    // The font is assigned only on a change, so repeated refreshes leave an
                    // unchanged font as it is.
                    if (icon.font != glyphFont) icon.font = glyphFont;
                    icon.fontSize = 60f;
                    icon.text = glyph;
                    keyImg.enabled = false;
                }
                else
                {
                    // The text font and material are restored only when coming back from a glyph
                    // font.
                    if (icon.font != textFont)
                    {
                        icon.font = textFont;
                        if (textMat != null) icon.fontSharedMaterial = textMat;
                    }
                    string letter = play ? c.Ps : c.Xbox;
                    // Names longer than three characters get the smaller size. For example,
                    // "Square" (6) is set at 18 and "L2" at 26.
                    icon.fontSize = letter.Length > 3 ? 18f : 26f;
                    icon.text = letter;
                    keyImg.enabled = true;
                }
            });
        }

        /// <summary>
        /// Any place not listed, which is only Menu, reads "menu button".
        /// </summary>
        private static string Where(Place p)
        {
            switch (p)
            {
                case Place.Trigger: return "trigger";
                case Place.Grip:    return "grip";
                case Place.Lower:   return "lower button";
                case Place.Upper:   return "upper button";
                case Place.Stick:   return "stick";
                case Place.Click:   return "stick click";
                default:            return "menu button";
            }
        }

        // Two lines per control, taken from the settings that drive them.
        private static (string, string) Role(Control c)
        {
            // True when the control belongs to the weapon hand. Right-handed (LeftHanded false)
            // with the right trigger (Left false) gives "Fire". The Lower, Upper and Click cases
            // test c.Left directly, so their wording stays on the same physical hand whatever the
            // handedness.
            bool weaponHand = c.Left == VRConfig.LeftHanded;
            switch (c.Place)
            {
                case Place.Trigger:
                    return weaponHand
                        ? ("Fire", "Throwables: hold, swing and let go.")
                        : ("Aim", "Tighter shots, slower steps.");
                case Place.Grip:
                    return weaponHand
                        ? ("Blade", "Hold to draw it, swing to strike.")
                        : ("Amulet: out and back",
                           VRConfig.TwoHandedHold.Value ? "On a gun's front: hold it with both hands." : "");
                case Place.Stick:
                    return weaponHand
                        ? ("Turn", "Hold up: choose a weapon. Flick up: the last one.")
                        : ("Move", VRConfig.MoveDirection.Value == MoveDirection.Head
                            ? "Toward where you look."
                            : "Toward where this hand points.");
                case Place.Lower:
                    return c.Left
                        ? ("Inventory", VRConfig.InventoryHandGrab.Value
                            ? "Inside: reach in, squeeze the grip on an item."
                            : "Inside: point and pull the trigger.")
                        : ("Interact, pick up, reload", "Menus: confirm.");
                case Place.Upper:
                    return c.Left ? ("Discard", "In the inventory: throw the item away.") : ("Jump", "Menus: back.");
                case Place.Click:
                    return c.Left
                        ? ("Sprint", "")
                        : ("Crouch", VRConfig.PhysicalCrouch.Value ? "Or crouch for real." : "");
                default:
                    return ("Pause", "Hold: recenter the view.");
            }
        }

        private void ShowControls()
        {
            // Does nothing until BuildControls has run, which only happens inside Build.
            if (controlsPage == null) return;
            // Refreshes before showing, so names, glyphs and wording match the current icon set
            // and settings.
            Refresh();
            ShowPage(controlsPage);
            // Keep the pad in the page: left, it would carry the cursor into the list behind it.
            if (EventSystem.current != null && controlsBack != null)
                EventSystem.current.SetSelectedGameObject(controlsBack.gameObject);
        }

        // Opens the menu on the control-mapping page, adding the menu buttons first.
        public void OpenControls(GameObject gameMenu, bool pause)
        {
            // Buttons are injected first so the style can be taken before OpenMenu builds the
            // canvas. ShowControls must come after OpenMenu, because OpenMenu resets to the main
            // page.
            InjectButtons();
            OpenMenu(gameMenu, pause);
            ShowControls();
        }

        // Opens the control-mapping page over the main menu, which stays hidden until the menu
        // closes. False when the main menu is not showing.
        public bool OpenControlsAtMainMenu()
        {
            // Requires the main menu's Options button to be active in the hierarchy and to have
            // two ancestors. The upper one is the menu that gets hidden.
            GameObject options = GameObject.Find("UI/Canvas/MainMenu/ButtonsContainer/Options");
            if (options == null || !options.activeInHierarchy ||
                options.transform.parent == null || options.transform.parent.parent == null) return false;
            OpenControls(options.transform.parent.parent.gameObject, false);
            return true;
        }

        // Whether the main menu is the screen on view.
        public static bool MainMenuShown
        {
            get
            {
                // Looks up the same path as the button injection. Active in the hierarchy means
                // every parent is active too.
                GameObject options = GameObject.Find("UI/Canvas/MainMenu/ButtonsContainer/Options");
                return options != null && options.activeInHierarchy;
            }
        }

        // Updates every value shown in the menu.
        internal void RefreshControls() => Refresh();

        /// <summary>
        /// Follows the same steps as Jump in Update, one level per call, and returns text
        /// describing what happened.
        /// </summary>
        internal string ControlsBack()
        {
            if (!Open) return "the VR menu is not open";
            if (shownPage != null) { ShowPage(null); return "back to the VR Options page"; }
            Close();
            return "closed";
        }

        // The icon set and the action with which each control is shown. Pure read-out, not
        // part of the menu.
        internal string ControlsReport()
        {
            // Built from the same Role and Glyph calls as the page, so it matches what a refresh
            // would show. For example, right-handed with PlayStation naming and no glyph, the
            // right trigger reads "R trigger (no icon, name "R2"): Fire / Throwables: hold, swing
            // and let go.".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool play = ControlsPlayStation;
            sb.Append("page " + ((Open && shownPage == controlsPage && controlsPage != null) ? "open" : "closed") +
                      ", " + (play ? "PlayStation" : "Xbox") + " icons" +
                      (ControlsIconsOverride.HasValue ? " (forced)" : "") + ", " +
                      (VRConfig.LeftHanded ? "left" : "right") + " weapon hand; ");
            foreach (Control c in PadControls)
            {
                var (name, detailText) = Role(c);
                string glyph = ButtonIcons.Glyph(c.Pad, play, out TMP_FontAsset font);
                // The first character of a found glyph is printed as four or more hex digits after
                // "U+", with the name of its font.
                string shown = glyph != null && font != null
                    ? string.Format("icon U+{0:X4} from {1}", (int)glyph[0], font.name)
                    : "no icon, name \"" + (play ? c.Ps : c.Xbox) + "\"";
                sb.Append((c.Left ? "L" : "R") + " " + Where(c.Place) + " (" + shown + "): " +
                          name + (detailText != "" ? " / " + detailText : "") + "; ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rows 84 units apart, from y = 248 down to -256.
        /// </summary>
        private void BuildSpectator(RectTransform rt, RectTransform frame)
        {
            RectTransform page = Box(rt, "Spectator", Vector2.zero, new Vector2(1760f, 940f), Back);
            Text(page, "Title", new Vector2(0f, 405f), new Vector2(1400f, 80f), "SPECTATOR VIEW", 58f, Gold, TextAlignmentOptions.Center);
            Text(page, "Hint", new Vector2(0f, 352f), new Vector2(1500f, 40f),
                "Smooth, level desktop camera for recording and streaming. Press F8 to toggle live, F2 for clean frame.",
                24f, Dim, TextAlignmentOptions.Center);

            float y = 248f;
            // Reads its state from SpectatorView.On, not from config. It then writes the inverse
            // to config and asks any live SpectatorView to switch, tagged "menu".
            RowButton first = Row(page, 0f, y, "Spectator view", () => SpectatorView.On ? "On" : "Off", d =>
            {
                bool on = !SpectatorView.On;
                VRConfig.SpectatorEnabled.Value = on;
                SpectatorView.Instance?.Switch(on, "menu");
            });
            y -= 84f;
            Row(page, 0f, y, "Format", () => FormatLabel(VRConfig.SpectatorFormat.Value),
                d => VRConfig.SpectatorFormat.Value = Step(VRConfig.SpectatorFormat.Value, d));
            y -= 84f;
            Row(page, 0f, y, "Field of view", () => string.Format("{0:0} degrees", VRConfig.SpectatorFov.Value),
                d => VRConfig.SpectatorFov.Value = Cycle(VRConfig.SpectatorFov.Value, new[] { 60f, 68f, 76f, 82f, 88f, 95f }, d));
            y -= 84f;
            Row(page, 0f, y, "Smoothing", () => SmoothLabel(VRConfig.SpectatorSmoothing.Value),
                d => VRConfig.SpectatorSmoothing.Value = Cycle(VRConfig.SpectatorSmoothing.Value, new[] { 0f, 0.12f, 0.22f, 0.35f, 0.5f }, d));
            y -= 84f;
            // The format puts a sign on non-zero values, for example "+4 degrees". Rounds, moves 2
            // and clamps to -14..10.
            Row(page, 0f, y, "Camera tilt", () => string.Format("{0:+0;-0;0} degrees", VRConfig.SpectatorTilt.Value),
                d => VRConfig.SpectatorTilt.Value = Mathf.Clamp(Mathf.Round(VRConfig.SpectatorTilt.Value) + 2f * d, -14f, 10f));
            y -= 84f;
            Row(page, 0f, y, "Hide vignette in capture", () => VRConfig.SpectatorHideVignette.Value ? "On" : "Off",
                d => VRConfig.SpectatorHideVignette.Value = !VRConfig.SpectatorHideVignette.Value);
            y -= 84f;
            // Toggles CleanFrame directly and reads its live state. No config value is touched
            // here.
            Row(page, 0f, y, "Clean frame (F2)", () => CleanFrame.On ? "On" : "Off",
                d => CleanFrame.Switch(!CleanFrame.On, "menu"));

            Hint(page, "FootHint", new Vector2(0f, -330f), new Vector2(1460f, 60f),
                "Off by default (zero GPU cost). Portrait turned fills a 1080p window sideways for crisp 1080x1920 Shorts: rotate 90 deg in OBS.",
                23f, Dim, TextAlignmentOptions.Center);
            MakeButton(page, "Back", new Vector2(0f, -405f), new Vector2(320f, 74f), "Back", 36f, () => ShowPage(null));
            page.gameObject.SetActive(false);

            // Shifted left and narrowed when the armory button shares the top corner.
            float x = Armory.Available ? 430f : 680f;
            float width = Armory.Available ? 240f : 300f;
            spectatorButton = MakeButton(frame, "SpectatorPage", new Vector2(x, 405f), new Vector2(width, 56f), "Spectator", 28f, () =>
            {
                ShowPage(page.gameObject);
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(first.gameObject);
            });
            pages.Add(page.gameObject);
        }

        /// <summary>
        /// Any value other than the two portrait formats reads as landscape.
        /// </summary>
        private static string FormatLabel(SpectatorFormat f)
        {
            switch (f)
            {
                case SpectatorFormat.Portrait:       return "Portrait 9:16";
                case SpectatorFormat.PortraitTurned: return "Portrait turned";
                default:                             return "Landscape 16:9";
            }
        }

        /// <summary>
        /// Each threshold sits between neighbouring Cycle steps, so 0, 0.12, 0.22, 0.35 and 0.5
        /// read Off, Low, Medium, High and Cinema.
        /// </summary>
        private static string SmoothLabel(float s)
        {
            if (s <= 0.01f) return "Off";
            if (s <= 0.15f) return "Low";
            if (s <= 0.26f) return "Medium";
            if (s <= 0.4f) return "High";
            return "Cinema";
        }

        private void Hint(RectTransform parent, string name, Vector2 pos, Vector2 size, string text, float fontSize, Color color, TextAlignmentOptions align)
        {
            // Same as Text, with wrapping turned on so a long hint fills its box in several lines.
            Text(parent, name, pos, size, text, fontSize, color, align).textWrappingMode = TextWrappingModes.Normal;
        }

        // Null shows the main page. Coming back from a sub-page selects the button that led to it.
        private void ShowPage(GameObject page)
        {
            // Does nothing before Build has set mainPage.
            if (mainPage == null) return;
            GameObject previous = shownPage;
            // Every listed page is shown only if it is the requested one, so at most one sub-page
            // is ever on view.
            foreach (GameObject p in pages)
            {
                if (p != null) p.SetActive(p == page);
            }
            mainPage.SetActive(page == null);
            shownPage = page;
            if (page == null && previous != null && EventSystem.current != null)
            {
                // The return target is chosen by the page object's name. Any other page, Controls
                // included, falls back to firstRow; the Controls page's own Back then overrides
                // that.
                Button select = previous.name == "Weapons" ? weaponsButton
                    : previous.name == "Spectator" ? spectatorButton
                    : firstRow;
                if (select != null) EventSystem.current.SetSelectedGameObject(select.gameObject);
            }
        }

        // The step nearest the value, moved d places along, wrapping round.
        private static float Cycle(float value, float[] steps, int d)
        {
            // Ties keep the earlier step, since the comparison is strict.
            int nearest = 0;
            for (int i = 0; i < steps.Length; i++)
            {
                if (Mathf.Abs(steps[i] - value) < Mathf.Abs(steps[nearest] - value)) nearest = i;
            }
            // Adding the length keeps the index non-negative for d = -1. For example, 22.5 is
            // index 0, so d = -1 gives (0 - 1 + 5) % 5 = 4, which is 90.
            return steps[(nearest + d + steps.Length) % steps.Length];
        }

        private static T Step<T>(T value, int d) where T : Enum
        {
            // Enum.GetValues returns the values sorted by numeric value, so stepping follows that
            // order and wraps at both ends.
            T[] values = (T[])Enum.GetValues(typeof(T));
            int index = Array.IndexOf(values, value);
            return values[(index + d + values.Length) % values.Length];
        }

        private RowButton Row(RectTransform parent, float x, float y, string label, Func<string> value, Action<int> change, bool first = false)
        {
            // The gold box shows only through the ColorBlock tint. Its normal alpha is 0, so a row
            // is invisible until highlighted (0.16) or pressed (0.26).
            RectTransform box = Box(parent, "Row " + label, new Vector2(x, y), new Vector2(820f, 66f), new Color(Gold.r, Gold.g, Gold.b, 1f));
            RowButton row = box.gameObject.AddComponent<RowButton>();
            row.targetGraphic = box.GetComponent<Image>();
            row.colors = Tint(0f, 0.16f, 0.26f);
            // Pad left and right from RowButton.OnMove land here.
            row.Change = d =>
            {
                change(d);
                Refresh();
            };
            // A click or confirm steps forward, the same as the right arrow.
            row.onClick.AddListener(() =>
            {
                change(1);
                Refresh();
            });
            Navigation nav = row.navigation;
            // Vertical-only navigation, so the pad moves only between rows; left and right change
            // the value instead.
            nav.mode = Navigation.Mode.Vertical;
            row.navigation = nav;
            // Later calls with first set would replace the stored row. In this code only the
            // Turning row passes true.
            if (first) firstRow = row;

            Text(box, "Label", new Vector2(-200f, 0f), new Vector2(400f, 60f), label, 32f, Ink, TextAlignmentOptions.Left);
            TMP_Text shown = Text(box, "Value", new Vector2(215f, 0f), new Vector2(300f, 60f), "", 32f, Gold, TextAlignmentOptions.Center);
            // Arrows at x = 40 and 390 flank the value text, which spans 65..365 around its centre
            // at 215.
            Arrow(box, new Vector2(40f, 0f), false, () =>
            {
                change(-1);
                Refresh();
            });
            Arrow(box, new Vector2(390f, 0f), true, () =>
            {
                change(1);
                Refresh();
            });
            // The value text is filled only by Refresh, so it stays empty until the first refresh.
            refreshers.Add(() => shown.text = value());
            return row;
        }

        /// <summary>
        /// Navigation None keeps pad focus off the arrows. They respond to pointer clicks only.
        /// </summary>
        private void Arrow(RectTransform row, Vector2 pos, bool right, Action click)
        {
            Button button = MakeButton(row, right ? "Next" : "Previous", pos, new Vector2(56f, 56f), "", 36f, click);
            Navigation nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            RectTransform shape = Box((RectTransform)button.transform, "Triangle", Vector2.zero, new Vector2(22f, 26f), Gold);
            Image img = shape.GetComponent<Image>();
            img.sprite = Triangle();
            img.raycastTarget = false;
            // The left arrow is the same right-pointing sprite mirrored by a negative x scale.
            if (!right) shape.localScale = new Vector3(-1f, 1f, 1f);
        }

        // A white right-pointing triangle, drawn once.
        private static Sprite Triangle()
        {
            // Drawn once and cached in a static, so every instance and every arrow share one
            // texture.
            if (triangle != null) return triangle;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "SulfurVR Arrow" };
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float fromMiddle = Mathf.Abs(y + 0.5f - 32f);
                    // Alpha is the half-distance from the right edge minus the distance from the
                    // middle row, plus half a pixel, clamped to 0..1. The left column is nearly
                    // full height, and the shape narrows to a point at the right, with a one-pixel
                    // soft edge. At pixel centre x = 32.5: 15.75 + 0.5 = 16.25, so rows up to
                    // 15.25 from the middle are opaque.
                    float alpha = Mathf.Clamp01((64f - (x + 0.5f)) * 0.5f - fromMiddle + 0.5f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // No mipmaps. The second argument makes the texture no longer readable, which frees
            // its CPU-side pixel copy.
            tex.Apply(false, true);
            // Keeps the texture and sprite from being freed by Resources.UnloadUnusedAssets across
            // scene changes.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            triangle = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            triangle.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return triangle;
        }

        private static ColorBlock Tint(float normal, float highlighted, float pressed)
        {
            // White tints that vary only in alpha. The Button multiplies them with the graphic's
            // own colour, so only opacity changes between states.
            ColorBlock block = ColorBlock.defaultColorBlock;
            block.normalColor = new Color(1f, 1f, 1f, normal);
            block.highlightedColor = new Color(1f, 1f, 1f, highlighted);
            block.selectedColor = new Color(1f, 1f, 1f, highlighted);
            block.pressedColor = new Color(1f, 1f, 1f, pressed);
            block.disabledColor = new Color(1f, 1f, 1f, 0f);
            block.fadeDuration = 0.08f;
            return block;
        }

        private Button MakeButton(RectTransform parent, string name, Vector2 pos, Vector2 size, string label, float fontSize, Action click)
        {
            // Gold at quarter alpha, replaced by the game's frame sprite when one was taken.
            RectTransform box = Box(parent, name, pos, size, new Color(Gold.r, Gold.g, Gold.b, 0.25f));
            Image img = box.GetComponent<Image>();
            if (buttonSprite != null)
            {
                img.sprite = buttonSprite;
                img.type = buttonType;
                img.pixelsPerUnitMultiplier = buttonPpu;
            }
            Button button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = img;
            ColorBlock colors = ColorBlock.defaultColorBlock;
            // A highlight multiplier above 1 brightens the frame when selected or pointed at, and
            // pressing darkens it to 80%.
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            button.colors = colors;
            // Wrapped in a lambda, so the given Action is what runs on each press.
            button.onClick.AddListener(() => click());
            Text(box, "Text", Vector2.zero, size, label, fontSize, Ink, TextAlignmentOptions.Center);
            return button;
        }

        private static RectTransform Box(RectTransform parent, string name, Vector2 pos, Vector2 size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            RectTransform rect = (RectTransform)go.transform;
            // worldPositionStays false makes anchoredPosition act in the parent's space. With
            // default centre anchors, every pos is an offset from the parent's centre.
            rect.SetParent(parent, false);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            // Every Box carries an Image, which callers fetch for recolouring, sprites or raycast
            // settings.
            go.AddComponent<Image>().color = color;
            return rect;
        }

        private TMP_Text Text(RectTransform parent, string name, Vector2 pos, Vector2 size, string text, float fontSize, Color color, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            // Uses the game's font only when TakeStyle found one, so text made before that keeps
            // the TMP default.
            if (font != null)
            {
                tmp.font = font;
                if (fontMat != null) tmp.fontSharedMaterial = fontMat;
            }
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.alignment = align;
            // Text never blocks clicks meant for the button or row beneath it. Wrapping is off and
            // text overflows its box unless Hint or a caller enables wrapping afterwards.
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            return tmp;
        }
    }
}
