/*
 * Teaches the VR controls in two ways, polled four times a second from Update with unscaled time.
 * FirstStart opens the once-only Controls page over the main menu, and Tick shows at most one
 * entry of All at a time in a copy of one of the game's hint boxes. EnsureBox builds that box, Fit
 * sizes it, and End hides it, may record the id in VRConfig.HintsShown and starts the pause before
 * the next one. A Harmony postfix on UiHint.UpdateText rewrites the game's slot-switching lines
 * into turning-stick instructions. The "controls" dev command can force hints, reset what was seen
 * and report state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.Input;
using SulfurVR.VR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurVR.UI
{
    // The small hint boxes in VR: one line, shown while what it teaches can be done, taken away after a
    // few seconds or as soon as it has been done, not shown again once seen (VRConfig.HintsShown), and
    // never while one of the game's own hints is up. The game's weapon-switching hints are rewritten
    // into what the controllers do.
    internal sealed class ControlHints : MonoBehaviour
    {
        /// <summary>
        /// A hint that is not done is taken down after this many seconds, and it still counts as
        /// seen.
        /// </summary>
        const float Duration = 8.0f;
        // A hint up at least this long counts as seen when play ends; also the wait before the
        // first-start page opens over the main menu.
        const float SeenAfter = 2.0f;
        // The wait after play starts before the first hint.
        const float Settle = 3.0f;
        // The pause between two hints.
        const float Gap = 6.0f;

        // When more than one is ready, the first in this order is shown.
        static readonly Hint[] All =
        {
            new Hint("throw",
                () => Throwing.HoldsThrowable,
                () => !Throwing.HoldsThrowable,
                () => "Hold " + Key(WeaponTrigger, "the trigger") + ", swing and let go to throw"),
            new Hint("twohand",
                () => VRConfig.TwoHandedHold.Value && HandRig.HoldsGun && !HandRig.IsDual
                    && HandRig.Held is Weapon twoWeapon && !twoWeapon.IsMelee
                    && !(twoWeapon is ThrowableWeapon) && !HandRig.OneHandedGun(twoWeapon)
                    && !TwoHand.Holding,
                () => TwoHand.Holding,
                () => "Press " + Key(FreeGrip, "the free grip") + " on the gun's front to hold it with both hands"),
            new Hint("amulet",
                () => HandRig.AmuletOwned && !HandRig.AmuletRaised && !HandRig.AmuletOut
                    && !HandRig.HeldInFreeHand,
                () => HandRig.AmuletRaised || HandRig.AmuletOut,
                () => "Press " + Key(FreeGrip, "the free grip") + " to take out the amulet"),
            new Hint("rosary",
                () => RosaryItems() >= 2 && HandRig.Held is Weapon && !Rosary.Out,
                () => Rosary.Open,
                () => "Hold " + Key(TurnStick, "the turning stick") + " up to choose a weapon"),
            new Hint("blade",
                () => HandRig.HoldsGun && !HandRig.BladeOut,
                () => HandRig.BladeOut,
                () => "Hold " + Key(WeaponGrip, "the grip") + " and swing to strike"),
        };

        // The slots the rosary chooses between; the rosary hint waits for two filled ones.
        static readonly InventorySlot[] RosarySlots =
        {
            InventorySlot.Weapon1,
            InventorySlot.Weapon2,
            InventorySlot.Gadget1,
            InventorySlot.Gadget2,
            InventorySlot.Gadget3,
        };

        // The game's weapon-switching actions, named in its hint text as style tags.
        static readonly string[] SwitchActions =
        {
            "OnFoot/NextSlot",
            "OnFoot/PreviousSlot",
            "OnFoot/SelectSlotScroll",
            "OnFoot/Slot1",
            "OnFoot/Slot2",
            "OnFoot/Slot3",
            "OnFoot/Slot4",
            "OnFoot/Slot5",
        };

        /// <summary>
        /// Set in Awake; the latest instance to wake replaces any earlier one.
        /// </summary>
        public static ControlHints Instance { get; private set; }

        /// <summary>
        /// Control paths passed to ButtonIcons.Glyph. With VRConfig.LeftHanded the weapon hand is
        /// the left, so the trigger, grip and stick swap sides, and the free grip stays on the
        /// opposite side to the weapon grip.
        /// </summary>
        static string WeaponTrigger => VRConfig.LeftHanded ? "<Gamepad>/leftTrigger" : "<Gamepad>/rightTrigger";
        static string WeaponGrip => VRConfig.LeftHanded ? "<Gamepad>/leftShoulder" : "<Gamepad>/rightShoulder";
        static string FreeGrip => VRConfig.LeftHanded ? "<Gamepad>/rightShoulder" : "<Gamepad>/leftShoulder";
        static string TurnStick => VRConfig.LeftHanded ? "<Gamepad>/leftStick" : "<Gamepad>/rightStick";

        // The glyph for a pad button, or the words where there is none.
        static string Key(string pad, string words)
        {
            TMP_FontAsset font;
            // The PlayStation glyph set is always asked for, and the font it comes back with is
            // not used; a null glyph falls back to the words.
            return ButtonIcons.Glyph(pad, ButtonIcons.PlayStation, out font) ?? words;
        }

        /// <summary>
        /// Counts the filled RosarySlots, or 0 without a game manager, player or equipment manager;
        /// a gun in Weapon1 and a grenade in Gadget1 give 2, enough for the rosary hint.
        /// </summary>
        static int RosaryItems()
        {
            var equipment = StaticInstance<GameManager>.Instance?.PlayerScript?.equipmentManager;
            if (equipment == null) return 0;
            int count = 0;
            foreach (var slot in RosarySlots)
                if (equipment.GetItemAtSlot(slot) != null) count++;
            return count;
        }

        // Test runs open the first-start page only on request ("controls first").
        bool firstArmed = !TestMode.Active;

        // When the buttons on the main menu have been seen, for the once-only first page.
        float menuSince = -1.0f;
        // When play began; hints wait Settle after it.
        float playSince = -1.0f;

        /// <summary>
        /// Update does nothing before this time, which holds the polling to once every 0.25 s.
        /// </summary>
        float next;
        // The hint on screen; forced ones (from the command) are never marked seen.
        Hint showing;
        /// <summary>
        /// Set by Show; Duration, SeenAfter and State measure from it.
        /// </summary>
        float shownAt;
        /// <summary>
        /// Set by End to now plus Gap; Tick starts no new hint before it.
        /// </summary>
        float nextAllowed;
        /// <summary>
        /// While true, Done is not checked and End marks nothing seen, so a forced hint ends only
        /// on its time, on leaving play, when hints are turned off or when it is replaced.
        /// </summary>
        bool forced;

        // The copy of the game's hint boxes that the hint is shown in.
        GameObject box;
        /// <summary>
        /// The copy's counterpart of the game's panelObject; it is the object switched on and off,
        /// while box, the copy's root, stays active.
        /// </summary>
        GameObject boxPanel;
        TextMeshProUGUI boxText;
        /// <summary>
        /// Both are measured once in EnsureBox, and Fit sizes from them on every show.
        /// </summary>
        Vector2 baseText;
        Vector2 margin;
        /// <summary>
        /// EnsureBox makes no new attempt before this time; the "hint" command sets it to 0 to try
        /// at once.
        /// </summary>
        float nextBoxTry;

        /// <summary>
        /// Counts every failure but logs only the first five; it is never reset, so later errors
        /// pass silently.
        /// </summary>
        int failures;

        /// <summary>
        /// Routes the "controls" dev command to Command.
        /// </summary>
        void Awake()
        {
            Instance = this;
            DevCommands.Register("controls", Command);
            if (TestMode.Active)
                Plugin.Log.LogInfo("[controls] test run: the first-start Controls page opens only with \"controls first\".");
        }

        /// <summary>
        /// The postfix is added only when the private UpdateText is found; without it the game's
        /// hints keep their own text.
        /// </summary>
        public static void Patch(Harmony h)
        {
            var update = AccessTools.Method(typeof(UiHint), "UpdateText");
            if (update != null)
                h.Patch(update, postfix: new HarmonyMethod(typeof(ControlHints), nameof(VRHintText)));
            else
                Plugin.Log.LogWarning("UiHint.UpdateText not found: the game's weapon-switching hints keep their d-pad icon in VR.");
        }

        /// <summary>
        /// Unscaled time keeps the polling running while the game's time scale is 0.
        /// </summary>
        void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;

            // Each step has its own try, so an exception in FirstStart does not stop Tick.
            try { FirstStart(); }
            catch (Exception e) { Failed("first start", e); }

            try { Tick(); }
            catch (Exception e) { Failed("hints", e); }
        }

        void Failed(string what, Exception e)
        {
            if (failures++ < 5) Plugin.Log.LogError("[controls] " + what + " failed: " + e);
        }

        // The once-only Controls page, opened over the main menu a moment after the menu's buttons show.
        void FirstStart()
        {
            // Once disarmed, whether by opening the page or because it was already shown, this
            // stays off until "controls first".
            if (!firstArmed) return;
            if (VRConfig.ControlsShown.Value) { firstArmed = false; return; }
            var menu = VRMenu.Instance;
            // Any tick on which the menu is not usable resets the wait, so the buttons must be
            // shown without a break.
            if (menu == null || VRMenu.Open || VRUI.UiCamera == null || !VRMenu.MainMenuShown)
            {
                menuSince = -1.0f;
                return;
            }
            float now = Time.unscaledTime;
            // The first usable tick only records the time. With the 0.25 s polling, the page opens
            // between 2.0 and 2.25 s later.
            if (menuSince < 0.0f) { menuSince = now; return; }
            if (now - menuSince < SeenAfter) return;
            // If the menu refuses to open the page, the whole wait starts again.
            if (!menu.OpenControlsAtMainMenu()) { menuSince = -1.0f; return; }
            VRConfig.ControlsShown.Value = true;
            firstArmed = false;
            Plugin.Log.LogInfo("[controls] first VR start: the Controls page opened over the main menu (once; VR Options > Controls shows it again).");
        }

        void Tick()
        {
            float now = Time.unscaledTime;
            if (showing != null && (box == null || boxPanel == null)) { showing = null; forced = false; } // a scene change killed the box
            var gm = StaticInstance<GameManager>.Instance;
            // Menus, cinematics and a hidden play HUD all count as out of play, as does any state
            // other than Playing.
            bool inPlay = gm != null && gm.PlayerScript != null && gm.gameState == GameState.Playing
                && !VRUI.MenuOpen && !Cinema.Active && !CleanFrame.HidingPlayHud;
            if (!inPlay)
            {
                playSince = -1.0f;
                // A hint up at least SeenAfter counts as seen. One shown at 10.0 with play left at
                // 11.5 has been up 1.5 s, is not marked, and comes back later.
                if (showing != null) End(now - shownAt >= SeenAfter, "the game left play");
                return;
            }
            // playSince is cleared on every exit from play, so Settle applies again after each
            // return, for example after a menu closes.
            if (playSince < 0.0f) playSince = now;

            if (showing != null)
            {
                if (!VRConfig.ControlHints.Value) { End(false, "hints turned off"); return; }
                bool done = !forced && Check(showing.Done);
                // Both ways of ending mark the hint seen; only the reason in the log differs.
                if (done || now - shownAt >= Duration)
                    End(true, done ? "done" : "its time is up");
                return;
            }

            // Never while one of the game's own hints is up.
            if (!VRConfig.ControlHints.Value || now - playSince < Settle || now < nextAllowed
                || GameHintShown()) return;
            // The order of All is the priority. The other ready hints wait for a later tick, after
            // the Gap that End starts.
            foreach (var hint in All)
            {
                if (Seen(hint.Id) || !Check(hint.Ready)) continue;
                Show(hint, false);
                return;
            }
        }

        /// <summary>
        /// A check that throws counts as false and toward the failures limit, so a faulty lambda
        /// never shows or ends a hint.
        /// </summary>
        bool Check(Func<bool> f)
        {
            try { return f(); }
            catch (Exception e) { Failed("a hint's check", e); return false; }
        }

        static bool Seen(string id)
        {
            return SeenList().Contains(id);
        }

        // Re-read on every check: "controls reset" (and a config edit) must not have to meet a stale copy.
        static List<string> SeenList()
        {
            // A null setting reads as empty; " throw, ,blade" gives ["throw", "blade"].
            return (VRConfig.HintsShown.Value ?? "").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// A duplicate id is skipped. Otherwise the whole list is written back, which also drops
        /// the spaces and empty entries from a hand-edited value.
        /// </summary>
        static void MarkSeen(string id)
        {
            var ids = SeenList();
            if (ids.Contains(id)) return;
            ids.Add(id);
            VRConfig.HintsShown.Value = string.Join(",", ids);
        }

        /// <summary>
        /// Returns false with nothing changed while there is no box, so Tick tries again on a later
        /// tick (the box itself at most every 2 s) and the "hint" command reports the failure.
        /// </summary>
        bool Show(Hint h, bool force)
        {
            if (!EnsureBox()) return false;
            // The line is built at show time, so glyphs and sides follow the current handedness.
            string line = h.Line();
            // The text is fitted before the panel is shown, so it never appears at the previous
            // hint's size.
            Fit(line);
            boxPanel.SetActive(true);
            showing = h;
            forced = force;
            shownAt = Time.unscaledTime;
            var rect = (RectTransform)boxPanel.transform;
            Plugin.Log.LogInfo("[hints] " + h.Id + (force ? " (forced)" : "") + ": \"" + Readable(line)
                + "\", box " + rect.rect.width.ToString("0") + "x" + rect.rect.height.ToString("0")
                + (boxText.textWrappingMode == TextWrappingModes.NoWrap ? ", one line" : ", wrapped") + ".");
            return true;
        }

        /// <summary>
        /// Does nothing when no hint is up. Otherwise the Gap starts on every end, forced or not,
        /// seen or not.
        /// </summary>
        void End(bool seen, string why)
        {
            if (showing == null) return;
            if (boxPanel != null) boxPanel.SetActive(false);
            if (seen && !forced)
                MarkSeen(showing.Id);
            Plugin.Log.LogInfo("[hints] " + showing.Id + " over (" + why + ")"
                + (seen && !forced ? ": not shown again" : (forced ? "" : ": it comes back later")) + ".");
            showing = null;
            forced = false;
            nextAllowed = Time.unscaledTime + Gap;
        }

        // Whether one of the game's own hint boxes is up.
        static bool GameHintShown()
        {
            // Only boxes active in the hierarchy count; null entries and hints without a panel are
            // skipped.
            var ui = StaticInstance<UIManager>.Instance;
            if (ui == null || ui.uiHints == null) return false;
            foreach (var g in ui.uiHints)
                if (g != null && g.panelObject != null && g.panelObject.activeInHierarchy) return true;
            return false;
        }

        // A copy of one of the game's hint boxes (UIManager.uiHints, InventoryHint where there is one),
        // made once and tried again at most every two seconds.
        bool EnsureBox()
        {
            // Once made, the box is reused; Tick clears showing if a scene change destroyed it,
            // and the next Show makes a new one.
            if (box != null && boxPanel != null && boxText != null) return true;
            if (Time.unscaledTime < nextBoxTry) return false;
            // The retry time is set before any check, so every failed attempt waits 2 s.
            nextBoxTry = Time.unscaledTime + 2.0f;
            var ui = StaticInstance<UIManager>.Instance;
            if (ui == null || ui.uiHints == null) return false;
            UiHint original = null;
            // The first usable hint is taken, unless one named InventoryHint exists, which
            // replaces it.
            foreach (var h in ui.uiHints)
                if (h != null && h.panelObject != null && h.GetComponentInChildren<TextMeshProUGUI>(true) != null)
                    if (original == null || h.name == "InventoryHint") original = h;
            // The copy is placed beside the original, so the original needs a parent.
            if (original == null || original.transform.parent == null) return false;
            // The panel's path inside the hint: "" when the panel is the hint itself, null when it
            // is not under it.
            string path = PathFrom(original.transform, original.panelObject.transform);
            if (path == null) return false;
            // The copy is made under this inactive object so that it stays inactive while the
            // game's scripts are stripped; the finally destroys it once the copy has moved out, or
            // with a failed copy still inside.
            var park = new GameObject("SulfurVR hint (being made)");
            park.SetActive(false);
            try
            {
                var copy = UnityEngine.Object.Instantiate(original.gameObject, park.transform, false);
                // The copy keeps only Unity's own components (the graphics TextMeshPro needs): the game's
                // scripts and any localization would hide it or rewrite its text. The path was taken
                // before the copy could change shape.
                foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Graphics and TextMeshPro sub-meshes are kept; other scripts are removed only
                    // when they are the game's or their type name contains "Locali".
                    if (behaviour == null || behaviour is Graphic || behaviour is TMP_SubMeshUI) continue;
                    var type = behaviour.GetType();
                    if ((type.Namespace != null && type.Namespace.StartsWith("PerfectRandom"))
                        || type.Name.IndexOf("Locali", StringComparison.OrdinalIgnoreCase) >= 0)
                        UnityEngine.Object.DestroyImmediate(behaviour);
                }
                copy.name = "SulfurVR Hint";
                var tForm = path.Length == 0 ? copy.transform : copy.transform.Find(path);
                var text = tForm != null ? tForm.GetComponentInChildren<TextMeshProUGUI>(true) : null;
                if (text == null) { UnityEngine.Object.Destroy(copy); return false; }
                // As the next sibling of the original it sits under the same canvas and is drawn
                // after it.
                copy.transform.SetParent(original.transform.parent, false);
                copy.transform.SetSiblingIndex(original.transform.GetSiblingIndex() + 1);
                box = copy;
                boxPanel = tForm.gameObject;
                boxText = text;
                boxPanel.SetActive(false);
                box.SetActive(true);
                // The panel's margin around the text, kept when it is resized.
                var panel = (RectTransform)boxPanel.transform;
                // For a 400x60 panel around 380x40 text, the margin is 20x20.
                baseText = boxText.rectTransform.rect.size;
                margin = panel.rect.size - baseText;
                Plugin.Log.LogInfo("[hints] hint box: a copy of the game's " + original.name
                    + " (" + panel.rect.width.ToString("0") + "x" + panel.rect.height.ToString("0")
                    + ", text " + baseText.x.ToString("0") + "x" + baseText.y.ToString("0")
                    + ", font " + (boxText.font != null ? boxText.font.name : "none") + ") at " + DevCommands.PathOf(box.transform) + ".");
                return true;
            }
            finally
            {
                UnityEngine.Object.Destroy(park);
            }
        }

        /// <summary>
        /// Walks up from t. For a panel at InventoryHint/Panel/Inner under the InventoryHint root,
        /// this gives "Panel/Inner".
        /// </summary>
        static string PathFrom(Transform root, Transform t)
        {
            var parts = new List<string>();
            while (t != null && t != root) { parts.Insert(0, t.name); t = t.parent; }
            return t == root ? string.Join("/", parts) : null;
        }

        // Sets the text and sizes the box for it: one line up to 640 wide, wrapped at that width beyond it.
        void Fit(string line)
        {
            // Size and wrapping are reset on every show, since a previous long line may have
            // switched on wrapping.
            boxText.fontSize = 26;
            boxText.textWrappingMode = TextWrappingModes.NoWrap;
            boxText.text = line;
            // The one-line width plus 6 of slack is clamped between the original text width and
            // 640. With a base of 250, 300 stays 300. At 900 the width becomes 640, the text
            // wraps, and the height is its wrapped height plus 4, never below the base height.
            float preferred = boxText.GetPreferredValues(line).x + 6.0f;
            float width = Mathf.Clamp(preferred, baseText.x, 640.0f);
            float height = baseText.y;
            if (preferred > 640.0f)
            {
                boxText.textWrappingMode = TextWrappingModes.Normal;
                height = Mathf.Max(baseText.y, boxText.GetPreferredValues(line, width, 0.0f).y + 4.0f);
            }
            var text = boxText.rectTransform;
            if (text.anchorMin == text.anchorMax)   // relative-sized texts keep the layout's own sizing
            {
                text.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                text.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }
            var panel = (RectTransform)boxPanel.transform;
            // The panel is resized when it is a child of the box, or when it is the root and not
            // stretched by its anchors; a stretched root is left to its parent.
            if (panel != box.transform || panel.anchorMin == panel.anchorMax)
            {
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width + margin.x);
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height + margin.y);
            }
        }

        // Postfix on the game's hint text: lines naming a weapon-switching action are rewritten into what
        // the controllers do, and a rewritten line that repeats an earlier one is dropped.
        static void VRHintText(UiHint __instance)
        {
            // Exceptions are caught and logged, so a failed rewrite leaves the text as it was and
            // does not reach the game's UpdateText caller.
            try
            {
                var text = __instance != null ? __instance.textInstance : null;
                // Only texts containing a style tag can name an action, so the rest are left
                // untouched without splitting.
                if (text == null || string.IsNullOrEmpty(text.text)
                    || text.text.IndexOf("<style=", StringComparison.OrdinalIgnoreCase) < 0) return;
                string original = text.text;

                var sb = new StringBuilder();
                var switchLines = new HashSet<string>();   // the rewritten lines already written
                bool changed = false;
                foreach (string line in original.Split('\n'))
                {
                    string vr = VRLine(line);
                    if (vr != null)
                    {
                        changed = true;
                        // NextSlot and PreviousSlot lines both become the same stick line, so only
                        // the first is kept; lines not rewritten are always kept, even when they
                        // repeat.
                        if (!switchLines.Add(vr)) continue;
                    }
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(vr ?? line);
                }
                // When no line was rewritten, the text is not reassigned and nothing is logged.
                if (!changed) return;
                text.text = sb.ToString();
                Plugin.Log.LogInfo("[hints] the game's hint " + __instance.name + ": weapon switching shown as the rosary (\"" + Readable(original) + "\" became \"" + Readable(text.text) + "\").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[hints] a game hint was left as it was: " + e.Message);
            }
        }

        // The VR text for a line naming a weapon-switching action, or null for any other line (left as it is).
        static string VRLine(string line)
        {
            // LastUsedSlot is checked first and has its own wording; it is not among
            // SwitchActions.
            if (HasAction(line, "OnFoot/LastUsedSlot"))
                return "Flick " + Key(TurnStick, "the turning stick") + " up for your last weapon";
            foreach (var action in SwitchActions)
            {
                if (!HasAction(line, action)) continue;
                return "Hold " + Key(TurnStick, "the turning stick") + " up to choose a weapon";
            }
            return null;
        }

        static bool HasAction(string line, string action)
        {
            // Case-insensitive match of the full tag, for example "<style=font/OnFoot/Slot1>".
            return line.IndexOf("<style=font/" + action + ">", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// For the log only: newlines become " / ", and characters from U+E000 to U+F8FF, where the
        /// glyphs are, are written as their codes.
        /// </summary>
        static string Readable(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\n') sb.Append(" / ");
                else if (c >= 0xE000 && c <= 0xF8FF) sb.Append("[U+" + ((int)c).ToString("X4") + "]");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        string Command(string[] a)
        {
            // With no argument, the command opens the page.
            string sub = a.Length > 0 ? a[0].ToLowerInvariant() : "open";
            var menu = VRMenu.Instance;
            switch (sub)
            {
                case "open":
                    if (menu == null) throw new Exception("no VR menu");
                    // Away from the main menu, the page is opened the ordinary way.
                    if (!menu.OpenControlsAtMainMenu()) menu.OpenControls(null, false);
                    return menu.ControlsReport();

                case "first":
                    // Re-arms the first-start page even in test runs; the wait starts fresh.
                    VRConfig.ControlsShown.Value = false;
                    firstArmed = true;
                    menuSince = -1.0f;
                    return "first-start opening armed: the page opens " + SeenAfter + " s after the main menu's buttons show";

                case "back":
                    if (menu == null) throw new Exception("no VR menu");
                    return menu.ControlsBack();

                case "reset":
                    VRConfig.ControlsShown.Value = false;
                    // firstArmed is not touched here, so a page disarmed in this session opens
                    // only at the next start, or after "controls first".
                    VRConfig.HintsShown.Value = "";
                    return "the Controls page and every hint as never seen (the page opens at the next start, outside test runs)";

                case "icons":
                {
                    string arg = a.Length > 1 ? a[1].ToLowerInvariant() : "auto";
                    // "ps" forces PlayStation icons, "xbox" forces Xbox icons, and anything else
                    // returns to automatic.
                    VRMenu.ControlsIconsOverride = arg == "ps" ? true : (arg == "xbox" ? false : (bool?)null);
                    menu?.RefreshControls();
                    return menu != null ? menu.ControlsReport() : "icons " + arg;
                }

                case "hint":
                {
                    if (a.Length < 2) throw new Exception("controls hint <" + string.Join("|", All.Select(h => h.Id).ToArray()) + ">");
                    // The argument is lowercased, and every id in All is lowercase.
                    var hint = All.FirstOrDefault(h => h.Id == a[1].ToLowerInvariant());
                    if (hint == null) throw new Exception("no hint " + a[1]);
                    if (!VRConfig.ControlHints.Value) throw new Exception("button hints are off (vrset ControlHints true)");
                    // Replacing a hint ends it unseen; the Gap this starts has no effect on a
                    // forced show.
                    if (showing != null) End(false, "replaced");
                    nextBoxTry = 0.0f;
                    if (!Show(hint, true)) throw new Exception("no hint box (none of the game's hints found)");
                    return State();
                }

                case "hints":
                    return GameHints() + " " + State();

                case "state":
                    return State() + (menu != null ? " " + menu.ControlsReport() : "");

                default:
                    throw new Exception("controls [open|first|back|reset|icons ps|xbox|auto|hint <id>|hints|state]");
            }
        }

        string State()
        {
            // Calls each hint's Ready for hints not yet seen, which may count failures like Tick's
            // checks.
            string seen = string.Join(", ", All.Select(h => h.Id + " " + (Seen(h.Id) ? "seen" : (Check(h.Ready) ? "ready" : "not yet"))).ToArray());
            return "[controls] aim helper " + VRConfig.AimHelp.Value
                + "; first-start page " + (VRConfig.ControlsShown.Value ? "shown" : "not shown") + (firstArmed ? " (armed)" : "") + "; "
                + "hints " + (VRConfig.ControlHints.Value ? "on" : "off") + ", seen \"" + VRConfig.HintsShown.Value + "\"; "
                + "showing " + (showing != null ? showing.Id + (forced ? " (forced)" : "") + " for " + (Time.unscaledTime - shownAt).ToString("0.0")
                    + " s: \"" + Readable(boxText.text) + "\"" : "nothing") + "; "
                + "box " + (box != null ? DevCommands.PathOf(box.transform) : "not made") + "; a game hint up: " + GameHintShown()
                + "; " + seen + ".";
        }

        /// <summary>
        /// Rebuilding each text runs the postfix too, so the report shows the rewritten lines.
        /// </summary>
        static string GameHints()
        {
            var ui = StaticInstance<UIManager>.Instance;
            if (ui == null || ui.uiHints == null) return "no game hints (no UIManager)";
            // The text rebuild is private, so it is called through reflection.
            var update = AccessTools.Method(typeof(UiHint), "UpdateText");
            var sb = new StringBuilder("" + ui.uiHints.Count + " game hints: ");
            foreach (var h in ui.uiHints)
            {
                if (h == null) continue;
                if (h.textInstance != null && update != null)
                {
                    // Invoke wraps the method's exception, so the inner message is the useful one.
                    try { update.Invoke(h, null); }
                    catch (Exception e) { sb.Append("(" + h.name + ": its text not rebuilt, " + (e.InnerException?.Message ?? e.Message) + ") "); }
                }
                bool up = h.panelObject != null && h.panelObject.activeInHierarchy;
                string terms = h.terms == null ? "" : string.Join(",", h.terms.Where(x => x != null).Select(x => x.inputActionName).ToArray());
                string text = h.textInstance != null ? Readable(h.textInstance.text ?? "") : "(no text yet)";
                sb.Append(h.name + " [" + (up ? "UP" : "hidden") + "; " + terms + "] \"" + text + "\"; ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Ready gates the showing, Done ends the hint early, and Line builds the text when it is
        /// shown.
        /// </summary>
        sealed class Hint
        {
            public readonly string Id;
            public readonly Func<bool> Ready;
            public readonly Func<bool> Done;
            public readonly Func<string> Line;

            public Hint(string id, Func<bool> ready, Func<bool> done, Func<string> line)
            {
                Id = id;
                Ready = ready;
                Done = done;
                Line = line;
            }
        }
    }
}
