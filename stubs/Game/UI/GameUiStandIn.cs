// Stand-in for the game: builds its menus, HUD and inventory screens in their plainest form (written from the plug-in's calls; not the game's code).
using System;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Desc = PerfectRandom.Sulfur.Core.UI.ItemDescription.ItemDescription;

namespace PerfectRandom.Sulfur.Core.UI
{
    /// <summary>
    /// Builds the menu and level interfaces from plain GameObjects, once each. menuRoot and
    /// levelRoot are kept across scenes, and later calls to BuildMenu or BuildLevelUi only switch
    /// the main menu and the level root on or off against each other. Both reuse an existing
    /// UIManager instance or add one, and add a DialogController only if none exists yet. The
    /// helpers build canvases scaled from a 1920 by 1080 reference and place rects at anchored
    /// positions from the parent's bottom-left corner, so the numbers in the build methods are
    /// positions in that reference space.
    /// </summary>
    public static class GameUiStandIn
    {
        static GameObject menuRoot, levelRoot;
        static Sprite blank;

        // The main menu (UI/Canvas/MainMenu/ButtonsContainer/Options), pause menu, options screen, hints, sounds, icons.
        public static void BuildMenu()
        {
            if (levelRoot != null) levelRoot.SetActive(false);
            if (menuRoot != null) { Find(menuRoot, "Canvas/MainMenu").SetActive(true); return; }
            if (EventSystem.current == null) UnityEngine.Object.DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule)));
            menuRoot = new GameObject("UI");
            UnityEngine.Object.DontDestroyOnLoad(menuRoot);
            var uim = StaticInstance<UIManager>.Instance;
            if (uim == null) uim = menuRoot.AddComponent<UIManager>();
            var canvas = NewCanvas("Canvas", 0);
            canvas.transform.SetParent(menuRoot.transform, false);

            var options = Rect("OptionsScreen", canvas.transform).gameObject.AddComponent<OptionsScreen>();
            Stretch((RectTransform)options.transform);
            options.rebindContent = Text("RebindContent", options.transform, "Controls", 30f).gameObject;
            MenuButton("Controls", options.transform, 700f, () => options.ShowRebindContent(true));
            MenuButton("Back", options.transform, 600f, () => { options.ShowRebindContent(false); options.gameObject.SetActive(false); });
            options.gameObject.SetActive(false);

            var main = Rect("MainMenu", canvas.transform);
            Stretch(main);
            var menu = main.gameObject.AddComponent<MenuManager>();
            menu.mainMenu = main.gameObject;
            var buttons = Rect("ButtonsContainer", main);
            Stretch(buttons);
            buttons.gameObject.AddComponent<ButtonColumn>();
            MenuButton("Continue", buttons, 640f, () => menu.LaunchGameForSlot(1, false, null, null));
            MenuButton("NewGame", buttons, 560f, () => menu.LaunchGameForSlot(0, true, null, null));
            MenuButton("Options", buttons, 480f, options.Open);
            MenuButton("Quit", buttons, 400f, Application.Quit);

            var pause = Rect("PauseMenu", canvas.transform).gameObject.AddComponent<PauseMenu>();
            Stretch((RectTransform)pause.transform);
            pause.gameObject.AddComponent<ButtonColumn>().top = 600f;
            MenuButton("Resume", pause.transform, 600f, () => StaticInstance<GameManager>.Instance?.PauseGame(false));
            pause.optionsButton = MenuButton("Options", pause.transform, 520f, options.Open).gameObject;
            pause.gameObject.SetActive(false);
            options.transform.SetAsLastSibling();
            menuRoot.AddComponent<CanvasManager>().pauseMenu = pause;
            if (UnityEngine.Object.FindFirstObjectByType<DialogController>() == null) menuRoot.AddComponent<DialogController>();

            var hints = Rect("Hints", canvas.transform);
            Stretch(hints);
            uim.uiHints.Add(Hint("InventoryHint", hints, new Vector2(960f, 120f), "OnFoot/OpenInventory", "Inventory"));
            uim.uiHints.Add(Hint("WeaponHint", hints, new Vector2(1600f, 200f), "OnFoot/NextSlot", "Next weapon",
                "OnFoot/PreviousSlot", "Previous weapon", "OnFoot/LastUsedSlot", "Last weapon"));

            var bank = menuRoot.AddComponent<SoundBankUI>();
            bank.audioSource = menuRoot.AddComponent<AudioSource>();
            var names = Enum.GetNames(typeof(UISounds));
            bank.flatClipList = new AudioClip[names.Length][];
            for (int i = 1; i < names.Length; i++) bank.flatClipList[i] = new[] { AudioClip.Create(names[i], 4410, 1, 44100, false) };
            var icons = menuRoot.AddComponent<InputIconsSwitcher>();
            icons.fontCodeMappings = ScriptableObject.CreateInstance<InputIconsSwitcherData>();
            string[] pad = { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder", "leftTrigger",
                             "rightTrigger", "leftStick", "rightStick", "leftStickPress", "rightStickPress", "start", "select", "dpad" };
            var map = new InputIconsSwitcherData.StyleTagToFontCode[pad.Length];
            for (int i = 0; i < pad.Length; i++)
                map[i] = new InputIconsSwitcherData.StyleTagToFontCode
                {
                    inputBind = InputControlPath.ToHumanReadableString("<Gamepad>/" + pad[i], InputControlPath.HumanReadableStringOptions.OmitDevice).ToLower(),
                    fontCode = "\\u" + (0xE000 + i).ToString("X4")
                };
            icons.fontCodeMappings.xboxMappings = map;
            icons.fontCodeMappings.PS5Mappings = map;
        }

        // The level's HUD and inventory (kept across levels, like the player's items).
        public static void BuildLevelUi()
        {
            if (menuRoot != null) Find(menuRoot, "Canvas/MainMenu").SetActive(false);
            if (levelRoot != null) { levelRoot.SetActive(true); return; }
            var uim = StaticInstance<UIManager>.Instance;
            levelRoot = new GameObject("LevelUI");
            UnityEngine.Object.DontDestroyOnLoad(levelRoot);
            if (uim == null) uim = levelRoot.AddComponent<UIManager>();
            BuildHud();
            uim.InventoryUI = BuildInventory();
            if (UnityEngine.Object.FindFirstObjectByType<DialogController>() == null) levelRoot.AddComponent<DialogController>();
        }

        static void BuildHud()
        {
            var canvas = NewCanvas("HUDCanvas", 0);
            canvas.transform.SetParent(levelRoot.transform, false);
            canvas.gameObject.SetActive(false);
            var hud = canvas.gameObject.AddComponent<PlayerHUD>();
            hud.canvasGroup = canvas.gameObject.AddComponent<CanvasGroup>();

            var health = Rect("HealthBar", canvas.transform);
            Place(health, new Vector2(260f, 60f), new Vector2(400f, 30f));
            Stretch(Img("Back", health, new Color(0.1f, 0.1f, 0.1f, 0.8f)).rectTransform);
            hud.newHealthBarPrimary = Img("Fill", health, new Color(0.7f, 0.1f, 0.1f));
            hud.newHealthBarPrimary.type = Image.Type.Filled;
            Stretch(hud.newHealthBarPrimary.rectTransform);

            hud.moneyAmount = Text("MoneyAmount", canvas.transform, "0", 32f);
            Place(hud.moneyAmount.rectTransform, new Vector2(1780f, 1020f), new Vector2(200f, 50f));
            var popup = Rect("MoneyPopup", canvas.transform);
            Place(popup, new Vector2(1660f, 1020f), new Vector2(48f, 48f));
            Stretch(Img("Coin", popup, new Color(1f, 0.8f, 0.2f)).rectTransform);
            hud.moneyPopup = popup.gameObject;

            hud.crosshair = Img("Crosshair", canvas.transform, Color.white).rectTransform;
            Place(hud.crosshair, new Vector2(960f, 540f), new Vector2(8f, 8f));

            var slots = Rect("WeaponSlots", canvas.transform);
            Place(slots, new Vector2(1700f, 200f), new Vector2(400f, 160f));
            hud.weaponSlot0 = WeaponSlot("WeaponSlot0", slots, 100f);
            hud.weaponSlot1 = WeaponSlot("WeaponSlot1", slots, 20f);

            var ammo = Rect("AmmoCounter", canvas.transform).gameObject.AddComponent<AmmoCounter>();
            Place((RectTransform)ammo.transform, new Vector2(1700f, 80f), new Vector2(400f, 60f));
            ammo.bulletRoot = Rect("Bullets", ammo.transform);
            Place(ammo.bulletRoot, new Vector2(300f, 30f), new Vector2(300f, 30f));
            ammo.storageText = Text("Storage", ammo.transform, "", 28f);
            Place(ammo.storageText.rectTransform, new Vector2(360f, 30f), new Vector2(80f, 40f));
            ammo.ammoTypeIcon = Img("AmmoType", ammo.transform, Color.white);
            Place(ammo.ammoTypeIcon.rectTransform, new Vector2(390f, 30f), new Vector2(24f, 24f));
            hud.ammoCounter = ammo;

            hud.pickupNotificationRoot = Rect("PickupNotifications", canvas.transform);
            Place(hud.pickupNotificationRoot, new Vector2(1500f, 600f), new Vector2(400f, 300f));
            var note = Rect("PickupNotification", canvas.transform).gameObject.AddComponent<PickupNotification>();
            Place((RectTransform)note.transform, new Vector2(200f, 20f), new Vector2(400f, 36f));
            note.name = Text("Name", note.transform, "", 26f);
            Place(note.name.rectTransform, new Vector2(150f, 18f), new Vector2(300f, 36f));
            note.amount = Text("Amount", note.transform, "", 26f);
            Place(note.amount.rectTransform, new Vector2(350f, 18f), new Vector2(100f, 36f));
            note.gameObject.SetActive(false);
            hud.notificationTemplate = note;
            canvas.gameObject.SetActive(true);
        }

        static WeaponSlot WeaponSlot(string name, Transform parent, float y)
        {
            var s = Img(name, parent, new Color(0f, 0f, 0f, 0.5f)).gameObject.AddComponent<WeaponSlot>();
            Place((RectTransform)s.transform, new Vector2(200f, y + 30f), new Vector2(400f, 60f));
            s.rankText = Text("RankText", s.transform, "", 22f);
            Place(s.rankText.rectTransform, new Vector2(80f, 40f), new Vector2(140f, 30f));
            var bar = Img("RankBar", s.transform, new Color(0.2f, 0.2f, 0.2f));
            Place(bar.rectTransform, new Vector2(280f, 40f), new Vector2(200f, 8f));
            s.rankProgress = Img("RankProgress", bar.transform, new Color(0.9f, 0.7f, 0.3f));
            s.rankProgress.type = Image.Type.Filled;
            Stretch(s.rankProgress.rectTransform);
            return s;
        }

        static InventoryUI BuildInventory()
        {
            var canvas = NewCanvas("InventoryCanvas", 10);
            canvas.transform.SetParent(levelRoot.transform, false);
            var ui = Rect("Inventory", canvas.transform).gameObject.AddComponent<InventoryUI>();
            Stretch((RectTransform)ui.transform);
            ui.panel = Img("Panel", ui.transform, new Color(0.05f, 0.04f, 0.03f, 0.92f)).rectTransform;
            Place(ui.panel, new Vector2(960f, 540f), new Vector2(1600f, 900f));

            var bag = Rect("Backpack", ui.panel).gameObject.AddComponent<ItemGrid>();
            Place(bag.RectTransform, new Vector2(760f, 250f), Vector2.zero, Vector2.zero);
            bag.Setup(new Vector2Int(10, 6), new Vector2(64f, 64f));
            ui.bagSpaceItemGrid = ui.NavigationCurrentGrid = bag;

            ui.paperdoll = Rect("Paperdoll", ui.panel).gameObject.AddComponent<Paperdoll>();
            Place((RectTransform)ui.paperdoll.transform, new Vector2(340f, 450f), new Vector2(520f, 760f));
            int n = 0;
            foreach (InventorySlot s in Enum.GetValues(typeof(InventorySlot)))
            {
                if (s == InventorySlot.Unassigned) continue;
                var slot = Img(s.ToString(), ui.paperdoll.transform, new Color(1f, 1f, 1f, 0.12f)).gameObject.AddComponent<PaperdollSlot>();
                slot.exactSlot = s;
                slot.slotType = SlotTypeOf(s);
                var big = slot.slotType == SlotType.Weapon;
                Place(slot.RectTransform, new Vector2(n % 2 == 0 ? 130f : 390f, 700f - 110f * (n / 2)), big ? new Vector2(240f, 100f) : new Vector2(100f, 100f));
                int quick = s == InventorySlot.Gadget1 ? 3 : s == InventorySlot.Gadget2 ? 4 : s == InventorySlot.Gadget3 ? 5 : 0;
                if (quick > 0)
                {
                    var label = Text("Number", slot.transform, quick.ToString(), 18f);
                    Place(label.rectTransform, new Vector2(90f, 14f), new Vector2(30f, 24f));
                }
                ui.paperdoll.slots.Add(slot);
                n++;
            }

            var desc = Rect("ItemDescription", ui.panel).gameObject.AddComponent<Desc>();
            desc.panelObject = Img("Panel", desc.transform, new Color(0f, 0f, 0f, 0.85f)).gameObject;
            Place((RectTransform)desc.panelObject.transform, new Vector2(160f, 0f), new Vector2(320f, 200f), new Vector2(0f, 0.5f));
            desc.title = Text("Title", desc.panelObject.transform, "", 24f);
            Stretch(desc.title.rectTransform);
            desc.panelObject.SetActive(false);

            ui.gamepadLegend = Text("GamepadLegend", ui.panel, "Move  Use  Drop  Rotate  Close", 22f).gameObject;
            Place((RectTransform)ui.gamepadLegend.transform, new Vector2(800f, 30f), new Vector2(1200f, 40f));
            ui.gamepadLegend.SetActive(false);
            var top = Rect("TopLayer", ui.panel);
            Stretch(top);
            ui.topLayer = top;
            ui.navigationIndicator = Img("NavigationIndicator", top, new Color(1f, 0.8f, 0.3f, 0.35f)).rectTransform;
            ui.navigationIndicator.GetComponent<Image>().raycastTarget = false;
            ui.navigationIndicator.gameObject.SetActive(false);
            ui.panel.gameObject.SetActive(false);
            return ui;
        }

        static SlotType SlotTypeOf(InventorySlot s)
        {
            string n = s.ToString();
            return n.StartsWith("Weapon") ? SlotType.Weapon : n.StartsWith("Gadget") ? SlotType.Gadget : n.StartsWith("Melee") ? SlotType.Melee
                : Enum.TryParse(n, out SlotType t) ? t : SlotType.Utility;
        }

        static UiHint Hint(string name, Transform parent, Vector2 pos, params string[] terms)
        {
            var h = Rect(name, parent).gameObject.AddComponent<UiHint>();
            Place((RectTransform)h.transform, pos, new Vector2(360f, 60f));
            h.panelObject = Img("Panel", h.transform, new Color(0f, 0f, 0f, 0.7f)).gameObject;
            Stretch((RectTransform)h.panelObject.transform);
            h.textInstance = Text("Text", h.panelObject.transform, "", 24f);
            Stretch(h.textInstance.rectTransform);
            h.terms = new UiHint.Term[terms.Length / 2];
            for (int i = 0; i < h.terms.Length; i++) h.terms[i] = new UiHint.Term { inputActionName = terms[2 * i], description = terms[2 * i + 1] };
            h.UpdateText();
            h.panelObject.SetActive(false);
            return h;
        }

        // --- helpers ---

        static GameObject Find(GameObject root, string path) => root.transform.Find(path).gameObject;

        internal static Canvas NewCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            go.AddComponent<GraphicRaycaster>();
            ((RectTransform)go.transform).sizeDelta = new Vector2(1920f, 1080f);
            return c;
        }

        internal static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        internal static Image Img(string name, Transform parent, Color color)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        internal static TMP_Text Text(string name, Transform parent, string text, float size)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.raycastTarget = false;
            return t;
        }

        static Sprite Blank()
        {
            if (blank == null) blank = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            return blank;
        }

        // A menu button: frame image PanelMain, a label, a hover sound trigger.
        internal static Button NewButton(string name, Transform parent, string label)
        {
            var img = Img(name, parent, new Color(1f, 1f, 1f, 0.05f));
            var b = img.gameObject.AddComponent<Button>();
            var frame = Img("PanelMain", img.transform, Color.white);
            frame.sprite = Blank();
            frame.type = Image.Type.Sliced;
            frame.raycastTarget = false;
            Stretch(frame.rectTransform);
            Stretch(Text("Label", img.transform, label, 28f).rectTransform);
            var trigger = img.gameObject.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => StaticInstance<SoundBankUI>.Instance?.PlayClip(UISounds.BUTTON_BUTTON_DOWN));
            trigger.triggers.Add(enter);
            return b;
        }

        static Button MenuButton(string name, Transform parent, float y, UnityEngine.Events.UnityAction click)
        {
            var b = NewButton(name, parent, name);
            Place((RectTransform)b.transform, new Vector2(960f, y), new Vector2(360f, 64f));
            b.onClick.AddListener(click);
            return b;
        }

        internal static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        // At pos from the parent's bottom-left corner.
        internal static void Place(RectTransform r, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = pivot ?? new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = pos;
        }

        // Cells pos .. pos + size of a grid whose cell 0,0 sits at its bottom-left corner.
        internal static void Cell(RectTransform r, Vector2 pos, Vector2 size, Vector2 tile) =>
            Place(r, Vector2.Scale(pos + size * 0.5f, tile), Vector2.Scale(size, tile));

        // The camera a canvas is seen through (none for an overlay canvas).
        internal static Camera Cam(Component c)
        {
            var canvas = c.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        internal static bool Contains(RectTransform r, Vector2 screen) => RectTransformUtility.RectangleContainsScreenPoint(r, screen, Cam(r));
    }

    // A menu's buttons, laid out top-down in their order, 80 px apart (the inactive ones take no row).
    sealed class ButtonColumn : MonoBehaviour
    {
        public float top = 640f;
        void LateUpdate()
        {
            float y = top;
            foreach (RectTransform r in transform)
                if (r.gameObject.activeSelf) { r.anchoredPosition = new Vector2(r.anchoredPosition.x, y); y -= 80f; }
        }
    }
}
