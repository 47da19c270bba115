/*
 * Runs a VR weapon wheel on the weapon hand, driven from outside by Tick on every frame while the
 * wheel chord is held. Begin copies the five equipment slots into medallions and fixes the wheel's
 * centre and facing relative to the head anchor. LateUpdate then springs the cross and medallions
 * out, picks the medallion the palm points at, and places the glow, halo, flash, name plaque and
 * rank tag. On release, Choose asks the game's equipment manager to change slot, or to take the
 * last used weapon, and the take and deny animations keep running after the wheel has closed. The
 * scene parts are built lazily from loaded models, with drawn meshes wherever a model is missing,
 * and the build is retried after a failure.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.UI;
using SulfurVR.VR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurVR.Hands
{
    /// Changing equipment by hand. Hold the weapon hand up and push its stick forward to spread a
    /// rosary of five medallions: weapons 1 and 2, the thrown weapon, and the consumables above and
    /// below it. Point at a medallion and release and the game changes to it; release without
    /// pointing and the rosary folds back. A quick push and release without reaching out takes the
    /// weapon last used.
    [DefaultExecutionOrder(10020)]
    internal sealed class Rosary : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. The static Open and Out read through it, so both report false until an
        /// instance exists.
        /// </summary>
        public static Rosary Instance { get; private set; }
        /// True while the rosary is out, the equipment rows are to stay where they are.
        public static bool Open => Instance != null && Instance.open;
        /// True while the rosary is out or is folding back on the wrist.
        public static bool Out => Instance != null && (Instance.open || Instance.closing);

        /// <summary>
        /// The slots in medallion order. An index into this array is the medallion index held by
        /// hover, current, taken and denied, and it also indexes Angles.
        /// </summary>
        private static readonly InventorySlot[] Slots =
        {
            InventorySlot.Weapon1, InventorySlot.Weapon2, InventorySlot.Gadget1,
            InventorySlot.Gadget2, InventorySlot.Gadget3,
        };
        /// <summary>
        /// Bearing of each medallion in degrees, clockwise from straight up in the wheel's plane.
        /// Pick measures the palm with Atan2(x, y), so 0 is up, -90 is left and 90 is right.
        /// Medallion i fans out to (sin a, cos a) * Radius, so index 3 at 45 degrees sits at about
        /// (1.31, 1.31).
        /// </summary>
        private static readonly float[] Angles = { -90f, -45f, 0f, 45f, 90f };
        /// <summary>
        /// Distances here are in hand lengths, because the root is scaled by len.
        /// </summary>
        private const float Radius = 1.85f;
        private const float Size = 1.3f;
        /// <summary>
        /// Seconds after opening within which a release still counts as a quick push, provided the
        /// palm also stayed within 0.45 hand lengths of the centre.
        /// </summary>
        private const float QuickFlick = 0.35f;
        /// <summary>
        /// Hysteresis for Pick. A medallion is entered beyond 0.55 hand lengths and within 38
        /// degrees of it. It is kept until the palm drops under 0.38 or strays past 50 degrees.
        /// Sticky is how much nearer another medallion must be before the held one is given up.
        /// </summary>
        private const float EnterR = 0.55f, LeaveR = 0.38f, EnterAngle = 38f, LeaveAngle = 50f, Sticky = 10f;
        /// <summary>
        /// Durations in animated seconds for the flight into the palm, the flash after it, and the
        /// refusal shake.
        /// </summary>
        private const float FlyTime = 0.13f, FlashTime = 0.45f, ShakeTime = 0.28f;
        /// <summary>
        /// Dev-command multiplier on every animation step, clamped to 0.02 to 1. Deadlines are
        /// divided by it, so slowed animations also hold longer.
        /// </summary>
        private static float animSpeed = 1f;

        private readonly Medallion[] medallions = new Medallion[5];
        private readonly LineRenderer[] strands = new LineRenderer[5];
        /// <summary>
        /// Replaced by the slot model's TagTop point when the modelled medallions are used.
        /// </summary>
        private float tagTop = 0.46f;     // the tag's top point, in medallion widths
        /// <summary>
        /// -1 until Build or SyncLayer records the glove's layer.
        /// </summary>
        private int meshLayer = -1;
        private readonly List<GameObject> meshParts = new();
        /// <summary>
        /// The hover value the plaque was last filled for. -3 never equals a real hover value, so
        /// the first PlacePlaque after Begin always refills the plaque.
        /// </summary>
        private int plaqueFor = -3;
        /// <summary>
        /// The medallion the rank tag was last placed over, -1 for none.
        /// </summary>
        private int rankFor = -1;
        /// <summary>
        /// For each medallion, a row of bead transforms, or null when the bead model is missing and
        /// a line strand is drawn instead.
        /// </summary>
        private readonly Transform[][] beads = new Transform[5][];
        /// <summary>
        /// armed blocks a new Begin until the stick has dropped back. home is true once everything
        /// has folded onto the wrist.
        /// </summary>
        private bool open, closing, armed = true, home = true;
        private float openedAt, maxReach;
        private float len = 0.098f;
        /// <summary>
        /// hover is -2 when nothing has been pointed at since opening, -1 for the cross at the
        /// centre, and 0 to 4 for a medallion. current is the medallion in hand at Begin. taken and
        /// denied are the medallions of the last take and refusal, or -1.
        /// </summary>
        private int hover = -2, current = -1, taken = -1, denied = -1;
        /// <summary>
        /// The wheel's centre and facing relative to the head anchor's position and yaw, fixed at
        /// Begin. The wheel stays put against the anchor while the palm moves to pick.
        /// </summary>
        private Vector3 localCenter;
        private Quaternion localRot;
        /// <summary>
        /// takenT runs from 0 to 1 through the flight, and flash runs from 1 to 0 after it. Until
        /// holdUntil, the medallions stay spread so a refusal can shake.
        /// </summary>
        private float takenT, flash, shakeT, holdUntil;
        private Vector3 takenFrom;
        private float takenScale;
        /// <summary>
        /// Spring position and velocity of the cross: 0 folded at the hand, 1 at the centre.
        /// </summary>
        private float crossP, crossV;

        private Transform root, cross, glow, halo, flashQuad;
        private Material gold, teal, tealLit, tealDark, tarnished, glowMat, haloMat, flashMat, metal;
        private bool built;
        /// <summary>
        /// Unscaled time of the next build attempt.
        /// </summary>
        private float nextBuild;
        private RosaryBracelet bracelet;
        private RectTransform plaque, plaqueBorder, plaqueBack;
        private CanvasGroup plaqueGroup;
        private TextMeshProUGUI plaqueName, plaqueDetail;
        private float plaquePop;
        private const float NameSize = 118f;
        private const float DetailSize = 90f;
        private const float NameLine = 140f;
        private const float DetailLine = 105f;
        private RankTag rankTag;
        private float rankLift, rankX, rankPop;
        /// <summary>
        /// Scale from model units to medallion units; it also multiplies model points such as
        /// TagTop.
        /// </summary>
        private const float M = 10.204082f;
        private Material palette, dim;
        /// <summary>
        /// Bead spacing along a thread, in root units.
        /// </summary>
        private float beadStep;
        private float nextLabel;
        /// <summary>
        /// The localizer's GetTranslation, looked up once by reflection. translateTried stops the
        /// lookup from being repeated even when nothing was found.
        /// </summary>
        private static MethodInfo translate;
        private static bool translateTried;
        private float nextTrace;

        private void Awake()
        {
            Instance = this;
            // The wheel lives on its own object kept across scene loads, inactive until Begin
            // shows it.
            var go = new GameObject("SulfurVR Rosary");
            DontDestroyOnLoad(go);
            root = go.transform;
            go.SetActive(false);
            // "rosary deny N" refuses medallion N, counted from 1. "rosary slow X" sets the
            // animation speed. Any other arguments return the state report from Info.
            DevCommands.Register("rosary", a =>
            {
                if (a.Length >= 2 && a[0] == "deny") return TestDeny(int.Parse(a[1]) - 1);
                if (a.Length >= 2 && a[0] == "slow")
                {
                    // Parsed with the invariant culture so "0.25" reads the same under any system
                    // locale.
                    animSpeed = Mathf.Clamp(float.Parse(a[1], CultureInfo.InvariantCulture), 0.02f, 1f);
                    return "animations at " + animSpeed + "x";
                }
                return Info();
            });
            DevCommands.Register("rosarybracelet", a =>
            {
                // Any first argument other than "off" turns the bracelet on, and so does no
                // argument.
                RosaryBracelet.Enabled = a.Length == 0 || a[0] != "off";
                return "bracelet " + RosaryBracelet.Enabled;
            });
            DevCommands.Register("rosarycue", a =>
            {
                // The cue name is matched without regard to case. The optional second argument is
                // a medallion number counted from 1.
                var c = (RosaryFeedback.Cue)System.Enum.Parse(typeof(RosaryFeedback.Cue), a[0], true);
                // Played at the weapon palm, or at the head when the palm pose is not available.
                var at = HandRig.WeaponPalm(out var p, out _, out _, out _) ? p : HeadRig.HeadWorldPosition;
                RosaryFeedback.Play(c, at, a.Length > 1 ? int.Parse(a[1]) - 1 : -1);
                return "cue " + c;
            });
        }

        private void Update()
        {
            // Ticked before the XR check, so feedback keeps running even when XR is inactive.
            RosaryFeedback.Tick();
            if (!XRBoot.Active) return;
            // TryBuild moves nextBuild forward, so a missing glove is retried at most once a
            // second.
            if (!built && Time.unscaledTime >= nextBuild) TryBuild();
            // Slot numbers are checked once a second. After an error the check waits 30 seconds
            // and logs a warning.
            if (Time.unscaledTime >= nextLabel)
            {
                nextLabel = Time.unscaledTime + 1f;
                try { LabelWeaponSlots(); }
                catch (System.Exception e) { nextLabel = Time.unscaledTime + 30f; Plugin.Log.LogWarning("Weapon slot numbers: " + e.Message); }
            }
        }

        /// The two weapon slots are the only reached panel slots without their number beside them; the
        /// gadget slot has one already, so this copies its style onto the other two.
        private static void LabelWeaponSlots()
        {
            // Without a paperdoll, or with it hidden, there is nothing to label this time.
            var pd = StaticInstance<UIManager>.Instance?.Paperdoll;
            if (pd == null || !pd.isActiveAndEnabled) return;
            var chest = pd.GetSlot(InventorySlot.Gadget1);
            TMP_Text model = null;
            // The style model is the text under the Gadget1 slot that reads "3", searched
            // including inactive children.
            if (chest != null)
                foreach (var t in chest.GetComponentsInChildren<TMP_Text>(true))
                    if (t.text != null && t.text.Trim() == "3") { model = t; break; }
            for (int i = 0; i < 2; i++)
            {
                var slot = pd.GetSlot(i == 0 ? InventorySlot.Weapon1 : InventorySlot.Weapon2);
                // A slot that already has the named label is skipped, so the once-a-second call
                // adds at most one label per slot.
                if (slot == null || slot.transform.Find("SulfurVR Slot Number") != null) continue;
                TMP_Text label;
                if (model != null)
                {
                    // A copy of the model, with its anchors, pivot, position and size, gives the
                    // weapon numbers the same placement and look as the gadget number.
                    label = Object.Instantiate(model, slot.transform, false);
                    var a = (RectTransform)model.transform;
                    var r = (RectTransform)label.transform;
                    r.anchorMin = a.anchorMin; r.anchorMax = a.anchorMax; r.pivot = a.pivot;
                    r.anchoredPosition = a.anchoredPosition; r.sizeDelta = a.sizeDelta;
                }
                else
                {
                    // Without a model, a small label is drawn in the slot's bottom-right corner,
                    // on the slot's layer.
                    var go = new GameObject("label", typeof(RectTransform)) { layer = slot.gameObject.layer };
                    var r = (RectTransform)go.transform;
                    r.SetParent(slot.transform, false);
                    r.pivot = new Vector2(1, 0);
                    r.anchorMin = r.anchorMax = new Vector2(1, 0);
                    r.anchoredPosition = new Vector2(-6, 4);
                    r.sizeDelta = new Vector2(40, 30);
                    label = go.AddComponent<TextMeshProUGUI>();
                    if (BodyHud.GameFont != null) label.font = BodyHud.GameFont;
                    label.fontSize = 18;
                    label.alignment = TextAlignmentOptions.BottomRight;
                    label.color = new Color(0.8f, 0.62f, 0.32f, 1f);
                }
                label.name = "SulfurVR Slot Number";
                label.text = (i + 1).ToString();
                label.raycastTarget = false;
                // As the last sibling it draws over the slot's other children.
                label.transform.SetAsLastSibling();
                Plugin.Log.LogInfo("Inventory: weapon slot " + (i + 1) + " numbered" + (model != null ? " like the gadget slots" : "") + ".");
            }
        }

        /// Runs every frame while the wheel chord is held, however far the stick has moved. simUp
        /// counts as a push.
        public bool Tick(Vector2 stick, bool simUp)
        {
            var can = CanOpen();
            // A push is the stick forward past 0.65 and within 0.6 sideways, or the wheel button,
            // or the simulated push, and only while CanOpen holds. For example, (0.5, 0.8) pushes,
            // but (0.7, 0.7) does not, because it is too far sideways.
            bool pushed = can && ((stick.y > 0.65f && Mathf.Abs(stick.x) < 0.6f) || SteamVRInput.Wheel.Down || simUp);
            if (!open)
            {
                // Begin clears armed, so a held push opens the wheel only once.
                if (pushed && armed) Begin();
                // Re-arms only when the stick falls under 0.3 with no button or simulated push, so
                // a stick still held forward after a close does not reopen the wheel at once.
                if (stick.y < 0.3f && !SteamVRInput.Wheel.Down && !simUp) armed = true;
                // While closed, returns whether the stick is forward past 0.5.
                return stick.y > 0.5f;
            }
            // If the game stops allowing the wheel, it is hidden at once, with no choice made.
            if (!can)
            {
                Trace("closed: no longer possible");
                Close(false);
                return false;
            }
            // Release is under 0.4, between the 0.3 re-arm and the 0.65 push, so a stick hovering
            // near one value neither reopens nor releases.
            if (stick.y < 0.4f && !SteamVRInput.Wheel.Down && !simUp)
            {
                if (TestMode.Active) Trace("released (stick " + stick.y.ToString("F2") + ")");
                Release();
                return false;
            }
            return true;
        }

        private static bool CanOpen()
        {
            // Requires XR, a player with an equipment manager, a living unit state, the Playing
            // state, and no cinema or VR menu.
            var gm = StaticInstance<GameManager>.Instance;
            var p = gm != null ? gm.PlayerScript : null;
            return XRBoot.Active && p != null && p.equipmentManager != null
                && gm.PlayerUnit != null && gm.PlayerUnit.UnitState != PerfectRandom.Sulfur.Core.Units.UnitState.NULL
                && gm.gameState == GameState.Playing && !Cinema.Active && !VRMenu.Open;
        }

        private void Begin()
        {
            // Cleared first, so a push whose palm pose or build fails still needs the stick to
            // come back before the next try.
            armed = false;
            // The palm pose also yields len, the hand length that scales the whole wheel.
            if (!HandRig.WeaponPalm(out var palm, out var across, out var along, out len)) return;
            if (!built) TryBuild();
            // Without built parts the wheel does not open.
            if (!built) return;
            var em = StaticInstance<GameManager>.Instance.PlayerScript.equipmentManager;
            var font = BodyHud.GameFont;

            // The two weapon slots, the thrown weapon, and the consumables above and below it.
            current = -1;
            for (int i = 0; i < Slots.Length; i++)
            {
                InventoryItem item = null;
                // A slot read that throws leaves the medallion empty.
                try { item = em.GetItemAtSlot(Slots[i]); } catch { }
                var m = medallions[i];
                m.Item = item;
                Describe(em, item, out m.Name, out m.Detail, out m.Warn);
                bool empty = item == null;
                // current stays -1 when the slot in hand is none of the five, or is empty.
                bool here = !empty && em.CurrentInventorySlot == Slots[i];
                if (here) current = i;
                var sprite = !empty && item.itemDefinition != null ? item.itemDefinition.artwork : null;
                m.Icon.sprite = sprite;
                m.Icon.enabled = sprite != null;
                m.Backing.enabled = !empty;
                if (m.Digit != null)
                {
                    // Filled slots get a warm digit, empty ones a dimmer grey.
                    m.Digit.color = !empty ? new Color(1f, 0.82f, 0.45f, 1f) : new Color(0.55f, 0.50f, 0.42f, 0.8f);
                    if (font != null && m.Digit.font != font) m.Digit.font = font;
                }
                if (m.DigitMesh != null) m.DigitMesh.sharedMaterial = !empty ? palette : dim;
                foreach (var r in m.Metal) r.sharedMaterial = empty ? tarnished : metal;
                if (m.Face != null) m.Face.sharedMaterial = here ? tealLit : (empty ? tealDark : teal);
                // While the previous wheel is still folding, the springs keep their values, so the
                // new wheel unfolds from where the old one is rather than from the nest.
                if (!closing) { m.P = m.PV = 0; }
                m.Grow = m.GrowV = 0;
            }
            if (!closing) { crossP = crossV = 0; }

            // Local means on the hand, so the thread holds the same length and angle across the chest.
            var head = HeadRig.HeadWorldPosition;
            // The wheel faces along head to palm. When the palm is within 1 cm of the head
            // (squared distance 1e-4), the head's forward is used instead.
            var outward = palm - head;
            if (outward.sqrMagnitude < 1e-4f) outward = HeadRig.HeadWorldRotation * Vector3.forward;
            var outwardRot = Quaternion.LookRotation(outward.normalized, Vector3.up);
            var inverse = Quaternion.Inverse(HeadRig.AnchorYaw);
            // Stored in the anchor's yaw frame, so LateUpdate rebuilds the world pose each frame
            // from wherever the anchor has moved.
            localCenter = inverse * (palm - HeadRig.AnchorPosition);
            localRot = inverse * outwardRot;

            open = true;
            closing = false;
            home = false;
            taken = denied = -1;
            flash = 0;
            holdUntil = 0;
            openedAt = Time.unscaledTime;
            hover = -2;
            maxReach = 0;
            // Reset so the plaque refills for the first medallion pointed at.
            plaqueFor = -3;
            root.gameObject.SetActive(true);
            // The opening cue plays at the palm.
            RosaryFeedback.Play(RosaryFeedback.Cue.Open, palm);
            if (TestMode.Active)
                Trace($"opened at {palm:F2}, hand length {len:F3}, in hand {(current < 0 ? "-" : (current + 1).ToString())}");
        }

        /// Chooses, and folds the rosary back afterwards even when choosing fails.
        private void Release()
        {
            // Any exception in Choose is logged, and finally still folds the wheel.
            try { Choose(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Rosary: the release failed: " + e); }
            finally { Close(true); }
        }

        private void Choose()
        {
            var em = StaticInstance<GameManager>.Instance?.PlayerScript?.equipmentManager;
            // Quick means released within 0.35 s with the palm never beyond 0.45 hand lengths.
            // Released at 0.2 s with a reach of 0.3, it is quick; with a reach of 0.5, it is not.
            var quick = Time.unscaledTime - openedAt < QuickFlick && maxReach < 0.45f;
            // Where the cues play: the palm if its pose is known, else the wheel's root.
            var at = HandRig.WeaponPalm(out var pp, out _, out _, out _) ? pp : root.position;
            // A medallion under the palm wins over the quick push.
            if (em != null && hover >= 0)
            {
                var m = medallions[hover];
                var slot = Slots[hover];
                // An empty slot is refused without asking the game.
                if (m.Item == null)
                {
                    Deny(hover, at);
                    Plugin.Log.LogInfo($"Rosary: slot {hover + 1} ({slot}) is empty.");
                    return;
                }
                // The change is asked for only when the slot is not already in hand. The slot is
                // then read back, so a change the game does not make shows as a refusal.
                if (em.CurrentInventorySlot != slot) em.ChangeWeapon(slot, false, false);
                if (em.CurrentInventorySlot == slot)
                {
                    Take(hover, at);
                    // Only what is not a weapon in hand gets the item's own sound.
                    if (em.SelectedConsumable != null || em.CurrentHoldable is not Weapon)
                        RosaryFeedback.ItemSound(m.Item);
                    Plugin.Log.LogInfo($"Rosary: slot {hover + 1} ({slot}) taken, {m.Item.itemDefinition?.displayName}.");
                }
                else
                {
                    Deny(hover, at);
                    Plugin.Log.LogInfo($"Rosary: slot {hover + 1} ({slot}) refused by the game (in hand: {em.CurrentInventorySlot}).");
                }
                return;
            }
            // The palm is on the cross or never left the centre, and the push was quick.
            if (em != null && quick && hover < 0)
            {
                var was = em.CurrentInventorySlot;
                // Compares the slot in hand before and after. A change to one of the five slots
                // flies that medallion into the palm, a change to another slot plays only the
                // quick cue, and no change plays the refusal cue.
                em.SelectLastUsedWeapon();
                var got = System.Array.IndexOf(Slots, em.CurrentInventorySlot);
                if (em.CurrentInventorySlot != was && got >= 0) Take(got, at, true);
                else if (em.CurrentInventorySlot != was) RosaryFeedback.Play(RosaryFeedback.Cue.Quick, at);
                else RosaryFeedback.Play(RosaryFeedback.Cue.Denied, at);
                Plugin.Log.LogInfo($"Rosary: quick push, last used weapon ({was} -> {em.CurrentInventorySlot}).");
                return;
            }
            // Anything else is a cancel, with no change asked for.
            RosaryFeedback.Play(RosaryFeedback.Cue.Cancel, at);
            Trace("cancelled");
        }

        private void Take(int i, Vector3 at, bool quick = false)
        {
            var m = medallions[i];
            taken = i;
            takenT = 0;
            // The flight starts from wherever the spring has the medallion now.
            takenFrom = m.T.localPosition;
            // The starting scale is at least 0.78, so a medallion caught still small is visible as
            // it flies.
            takenScale = Mathf.Max(m.T.localScale.x, 1f * 0.78f);
            RosaryFeedback.Play(quick ? RosaryFeedback.Cue.Quick : RosaryFeedback.Cue.Take, at, i);
        }

        private void Deny(int i, Vector3 at)
        {
            denied = i;
            shakeT = 0;
            // LateUpdate keeps the medallions spread until holdUntil, after Close has cleared
            // open, so the shake is seen in place.
            holdUntil = Time.unscaledTime + ShakeTime / animSpeed;
            RosaryFeedback.Play(RosaryFeedback.Cue.Denied, at, i);
        }

        private void Close(bool animate)
        {
            open = false;
            // Animated, closing stays set and LateUpdate folds everything. Otherwise the wheel
            // hides at once and the bracelet rolls back.
            closing = animate;
            if (!animate)
            {
                root.gameObject.SetActive(false);
                home = true;
                if (bracelet != null) bracelet.RollIn();
            }
        }

        /// Shows a refusal on a medallion of the open rosary and folds it back, for "rosary deny".
        private string TestDeny(int i)
        {
            // Throws when the wheel is closed.
            if (!open) throw new System.Exception("the rosary is not open");
            var at = HandRig.WeaponPalm(out var pp, out _, out _, out _) ? pp : root.position;
            // The index is clamped to 0 to 4, so any number lands on a medallion.
            Deny(Mathf.Clamp(i, 0, 4), at);
            Close(true);
            return "denied on medallion " + (Mathf.Clamp(i, 0, 4) + 1);
        }

        // What a medallion says, from the game's own hands: the displayed name, and below it the
        // ammunition of a weapon (or the fact that it is broken, or how many of a stack there are).
        private static void Describe(EquipmentManager em, InventoryItem item, out string name, out string detail, out bool warn)
        {
            name = null; detail = null; warn = false;
            // An empty slot gets the localized "Empty" name and no detail.
            if (item == null) { name = GameText("ItemDescriptions/Label_EmptySlot", "Empty"); return; }
            try
            {
                var def = item.itemDefinition;
                // Without an item definition, the item's object name is used.
                name = def != null ? def.LocalizedDisplayName : item.name;
                Weapon w = null;
                // The Weapon component comes from the game's instanced object for this item, when
                // one exists.
                if (em.instancedItems.TryGetValue(item, out var obj) && obj != null)
                    w = obj.GetComponent<Weapon>();
                // Broken wins over ammunition. warn tints the detail red in FillPlaque.
                if (item.IsBroken)
                {
                    detail = GameText("ItemDescriptions/ItemDurability_Broken", "Broken");
                    warn = true;
                }
                else if (w != null && !w.IsMelee && w.iAmmoMax > 1)
                {
                    detail = $"{w.iAmmoCurrent} / {w.iAmmoMax}";
                    warn = w.iAmmoCurrent <= 0;
                }
                else if (item.quantity > 1) detail = "x" + item.quantity;
            }
            catch (System.Exception e) { Trace("describe: " + e.Message); }
            // A null or empty name shows as "?".
            if (string.IsNullOrEmpty(name)) name = "?";
        }

        /// The game's own words for what the medallion holds, so the rosary reads in the language
        /// the game is in; English when the localizer is not there.
        private static string GameText(string term, string fallback)
        {
            try
            {
                if (!translateTried)
                {
                    translateTried = true;
                    // Looked up by assembly-qualified name; Type.GetType returns null when the
                    // assembly or type is not loaded.
                    var t = System.Type.GetType("I2.Loc.LocalizationManager, I2AsmDef");
                    if (t != null)
                        foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        {
                            var pa = m.GetParameters();
                            // Takes the first public static GetTranslation whose first parameter
                            // is a string.
                            if (m.Name == "GetTranslation" && pa.Length >= 1 && pa[0].ParameterType == typeof(string)) { translate = m; break; }
                        }
                    if (translate == null) Plugin.Log.LogWarning("Rosary: the game's translations were not found; English labels.");
                }
                if (translate == null) return fallback;
                // The first argument is the term, and every other parameter gets its declared
                // default or null, so the overload found can be invoked whatever its length.
                var args = new object[translate.GetParameters().Length];
                args[0] = term;
                for (int i = 1; i < args.Length; i++) args[i] = translate.GetParameters()[i].HasDefaultValue ? translate.GetParameters()[i].DefaultValue : null;
                var s = translate.Invoke(null, args) as string;
                // An empty result, or the term echoed back, counts as untranslated and gives the
                // fallback.
                return string.IsNullOrEmpty(s) || s == term ? fallback : s;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// flat is the palm's position in the wheel's plane, in hand lengths from the centre.
        /// </summary>
        private int Pick(Vector2 flat)
        {
            float mag = flat.magnitude;
            bool on = hover >= 0;
            // Inside the inner circle (0.38 while on a medallion, 0.55 otherwise), the result is
            // the cross (-1) once a medallion has been pointed at. It stays -2 if nothing has been
            // pointed at since opening.
            if (mag < (on ? LeaveR : EnterR)) return hover == -2 ? -2 : -1;
            // Bearing clockwise from up: a palm at (0.5, 0.5) bears 45 degrees, which is medallion
            // index 3.
            float bearing = Mathf.Atan2(flat.x, flat.y) * Mathf.Rad2Deg;
            int nearest = -1;
            float nearestD = 999;
            for (int i = 0; i < Angles.Length; i++)
            {
                // DeltaAngle wraps around, so -170 and 170 are 20 degrees apart.
                float d = Mathf.Abs(Mathf.DeltaAngle(bearing, Angles[i]));
                if (d < nearestD) { nearestD = d; nearest = i; }
            }
            if (on)
            {
                float held = Mathf.Abs(Mathf.DeltaAngle(bearing, Angles[hover]));
                // The held medallion is kept within 50 degrees unless another is more than 10
                // degrees nearer. On index 2 (0 degrees) at bearing 25, held is 25 against 20 for
                // index 3, so index 2 stays. At bearing 30, held is 30 against 15, so index 3
                // takes over.
                if (held <= LeaveAngle && held < nearestD + Sticky) return hover;
            }
            // Farther than 38 degrees from every medallion, for example bearing 150 below the
            // wheel (60 from index 4), nothing is picked.
            return nearestD <= EnterAngle ? nearest : (hover == -2 ? -2 : -1);
        }

        private void Hover(int now, Vector3 at)
        {
            // Cues play only on a change: a weapon cue for indices 0 and 1, a gadget cue for 2 to
            // 4, the empty cue for empty slots, and the cross cue when leaving a medallion for the
            // centre.
            if (now == hover) return;
            int was = hover;
            hover = now;
            if (now >= 0) RosaryFeedback.Play(medallions[now].Item == null ? RosaryFeedback.Cue.HoverEmpty
                : now < 2 ? RosaryFeedback.Cue.HoverWeapon : RosaryFeedback.Cue.HoverGadget, at, now);
            else if (was >= 0) RosaryFeedback.Play(RosaryFeedback.Cue.HoverCross, at);
        }

        // ------------------------------------------------------------------ animation

        private void LateUpdate()
        {
            // The game's state decides whether the rosary is still out; without this a lost chord, a
            // death, or a cinema while the wheel is open would leave it bound to the head. Re-checked
            // here, after the game has written the frame, so the check is not a frame stale.
            if (open && !CanOpen())
            {
                Trace("closed: no longer possible");
                Close(false);
            }
            // The frame time is capped at 50 ms so a hitch cannot fling the springs, then scaled
            // by animSpeed.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f) * animSpeed;
            bool live = open || closing;
            // The bracelet is placed every frame once built, whether the rosary is out or not.
            if (built)
            {
                SyncLayer();
                // The bracelet shows only while everything is home and BraceletWanted holds.
                if (bracelet != null) bracelet.Place(home && BraceletWanted(), meshLayer, dt);
            }
            if (!live) return;
            // Out but not built: everything is reset and hidden.
            if (!built) { open = closing = false; root.gameObject.SetActive(false); return; }

            // The world pose is rebuilt each frame from the anchor, using the values stored at
            // Begin.
            var center = HeadRig.AnchorPosition + HeadRig.AnchorYaw * localCenter;
            var rot = HeadRig.AnchorYaw * localRot;
            root.SetPositionAndRotation(center, rot);
            // Scaled by the hand length, so local units are hand lengths.
            root.localScale = Vector3.one * len;
            var inverse = Quaternion.Inverse(rot);
            // Maps a world point into root-local hand lengths: the inverse rotation undoes the
            // facing, and dividing by len undoes the uniform scale.
            Vector3 Local(Vector3 world) => inverse * (world - center) / len;

            bool palmOk = HandRig.WeaponPalm(out var palm, out var across, out var along, out _);
            var palmL = palmOk ? Local(palm) : Vector3.zero;
            // Folded, everything gathers beside the weapon hand, toward the body.
            var nestL = palmOk ? Local(palm - across * (EnterR * len) + along * (0.15f * len)) : Vector3.zero;
            var headL = Local(HeadRig.HeadWorldPosition);

            if (open && palmOk)
            {
                var flat = new Vector2(palmL.x, palmL.y);
                // The farthest the palm has been from the centre since opening, used by the
                // quick-push test.
                maxReach = Mathf.Max(maxReach, flat.magnitude);
                if (TestMode.Active && Time.unscaledTime >= nextTrace)
                {
                    nextTrace = Time.unscaledTime + 0.5f;
                    Trace($"hand at {flat.x:F2},{flat.y:F2} hand lengths, hover {hover}");
                }
                // Pointing changes only while the wheel is open and the palm pose is known.
                Hover(Pick(flat), palm);
            }
            // Take and deny run on their own clock, so the animation continues after the chord has
            // folded and the game has changed the weapon.
            if (taken >= 0 && takenT < 1)
            {
                // takenT reaches 1 after FlyTime of animated time, and that same frame starts the
                // flash at full.
                takenT = Mathf.MoveTowards(takenT, 1, dt / FlyTime);
                if (takenT >= 1) flash = 1;
            }
            else if (flash > 0) flash = Mathf.MoveTowards(flash, 0, dt / FlashTime);
            if (denied >= 0) shakeT = Mathf.MoveTowards(shakeT, 1, dt / ShakeTime);
            // reach is the spread target: open, or still holding for a shake.
            bool reach = open || Time.unscaledTime < holdUntil;
            // Animated seconds since opening, used for the stagger below.
            var elapsedAnim = (Time.unscaledTime - openedAt) * animSpeed;

            // The cross leaves first, exactly as the game's quick wheel does.
            Spring(ref crossP, ref crossV, reach ? 1 : 0, reach ? 22 : 30, reach ? 0.62f : 1f, dt);
            var crossAt = Vector3.LerpUnclamped(nestL, Vector3.zero, crossP);
            cross.localPosition = crossAt;
            cross.localRotation = Face(crossAt, headL);
            // The cross grows with its spring, and by a quarter while the palm rests on it.
            cross.localScale = Vector3.one * (Size * Mathf.Max(0, crossP) * (open && hover == -1 ? 1.25f : 1));
            bool someoneOut = crossP > 0.001f;

            for (int i = 0; i < medallions.Length; i++)
            {
                var m = medallions[i];
                bool empty = m.Item == null;
                // Stagger: the centre medallion starts at once, its neighbours 0.025 s later, and
                // the ends at 0.05 s.
                float lag = Mathf.Abs(i - 2) * 0.025f;
                // Each medallion's unfold spring uses the same out and back constants as the
                // cross.
                Spring(ref m.P, ref m.PV, reach && elapsedAnim >= lag ? 1 : 0, reach ? 22 : 30, reach ? 0.62f : 1f, dt);
                Spring(ref m.Grow, ref m.GrowV, open && hover == i ? 1f : 0, 34, FlashTime, dt);
                float a = Angles[i] * Mathf.Deg2Rad;
                var fanned = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0) * Radius;
                // Empty medallions sit 0.12 farther along the wheel's forward, away from the eye.
                if (empty) fanned += Vector3.forward * 0.12f;
                if (open && hover == i && palmOk)
                    fanned += Vector3.ClampMagnitude(new Vector3(palmL.x - fanned.x, palmL.y - fanned.y, 0) * 0.15f, 0.30f);
                // Unclamped, so spring overshoot carries a medallion past its fanned place. Grow
                // pulls it up to 0.12 toward the eye.
                var at = Vector3.LerpUnclamped(nestL, fanned, m.P) + Vector3.back * (0.12f * m.Grow);
                // A filled medallion at full grow is 1.3 * 1.28 = 1.664. An empty one is 0.82 of
                // size and grows only 10%. All others shrink to 0.92 while one is pointed at.
                var scale = Size * Mathf.Max(0, m.P) * (empty ? 0.82f : 1) * (1 + (empty ? 0.10f : 0.28f) * m.Grow)
                          * (open && hover >= 0 && hover != i ? 0.92f : 1);

                if (i == taken)
                {
                    // Quadratic ease into the palm, shrinking toward 40%, then gone at the end. At
                    // takenT 0.5 it is a quarter of the way there, at 0.85 of its starting scale.
                    float e = takenT * takenT;
                    at = Vector3.Lerp(takenFrom, palmL, e);
                    scale = takenT >= 1 ? 0 : takenScale * (1 - 0.6f * e);
                }
                if (i == denied && shakeT < 1)
                    at += Vector3.right * (Mathf.Sin(shakeT * Mathf.PI * 6) * (1 - shakeT) * 0.14f);

                // Scales under 0.002 hide the medallion. Active state is toggled only on change,
                // and the scale is floored at 0.001 so it is never zero.
                bool shown = scale > 0.002f;
                if (m.T.gameObject.activeSelf != shown) m.T.gameObject.SetActive(shown);
                m.T.localPosition = at;
                m.T.localRotation = Face(at, headL);
                m.T.localScale = Vector3.one * Mathf.Max(scale, 0.001f);
                // Stays true while any medallion shows or its spring is not yet settled at 0.
                someoneOut |= shown || m.P > 0.001f;

                // The thread runs from the cross to just below the medallion; with the medallion
                // hidden it shrinks into the cross.
                var hang = shown ? at + m.T.localRotation * Vector3.down * (0.32f * scale)
                                 : crossAt;
                // Beads when the bead model was loaded, else a straight line.
                if (beads[i] != null) Thread(beads[i], crossAt, hang);
                else
                {
                    var sl = strands[i];
                    // The strand draws in world space, so both points are converted out of the
                    // root.
                    sl.SetPosition(0, root.TransformPoint(crossAt));
                    sl.SetPosition(1, root.TransformPoint(hang));
                    sl.endWidth = sl.startWidth = 0.022f * len;
                    // The strand hides once shorter than 0.1 hand lengths.
                    sl.enabled = (hang - crossAt).sqrMagnitude > 0.01f;
                }
            }
            PlaceGlow();
            PlaceHalo();
            PlaceFlash(palmL, headL);
            PlacePlaque(headL, dt);
            PlaceRank(headL, dt);

            // Closed, no hold, and everything folded: this marks home and rolls the bracelet in,
            // once per fold.
            if (!open && !reach && !someoneOut && !home)
            {
                home = true;
                if (bracelet != null) bracelet.RollIn();
                Trace("rolled back onto the wrist");
            }
            // The root hides only after the flight and flash are done, so a take keeps playing
            // after the wheel has folded.
            if (home && flash <= 0 && (taken < 0 || takenT >= 1))
            {
                closing = false;
                root.gameObject.SetActive(false);
            }
        }

        private void PlaceGlow()
        {
            // The glow follows a medallion in flight, or else the one pointed at while open.
            int focus = taken >= 0 && takenT < 1 ? taken : (open ? hover : -1);
            bool on = focus >= 0 && medallions[focus].T.gameObject.activeSelf;
            if (glow.gameObject.activeSelf != on) glow.gameObject.SetActive(on);
            if (!on) return;
            var m = medallions[focus];
            glow.localPosition = m.T.localPosition + m.T.localRotation * (Vector3.forward * 0.05f);
            glow.localRotation = m.T.localRotation;
            // Larger and brighter gold for a take, softer gold for a filled medallion, and a faint
            // grey for an empty one.
            glow.localScale = Vector3.one * ((focus == taken ? 1.5f : 1.25f) * m.T.localScale.x);
            glowMat.color = focus == taken ? new Color(1f, 0.85f, 0.45f, 0.85f)
                : m.Item != null ? new Color(1f, 0.80f, 0.40f, 0.55f) : new Color(0.6f, 0.6f, 0.6f, 0.20f);
        }

        private void PlaceHalo()
        {
            // The slot in hand stays outlined, so it is clear which one is in the hand.
            bool on = current >= 0 && current != taken && medallions[current].T.gameObject.activeSelf && medallions[current].P > 0.2f;
            if (halo.gameObject.activeSelf != on) halo.gameObject.SetActive(on);
            if (!on) return;
            var m = medallions[current];
            halo.localPosition = m.T.localPosition + m.T.localRotation * (Vector3.forward * 0.04f);
            halo.localRotation = m.T.localRotation;
            halo.localScale = Vector3.one * m.T.localScale.x;
            // Pulses at 2.2 radians per second, about 2.9 s a beat, with alpha between 0.55 and
            // 0.75.
            float beat = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f);
            haloMat.color = new Color(1f, 0.78f, 0.35f, 0.55f + 0.20f * beat);
        }

        private void PlaceFlash(Vector3 palmL, Vector3 headL)
        {
            bool on = flash > 0;
            if (flashQuad.gameObject.activeSelf != on) flashQuad.gameObject.SetActive(on);
            if (!on) return;
            // Set 0.25 hand lengths from the palm toward the eye. It grows from 1.1 to 2.4 as it
            // fades.
            var inward = (headL - palmL).normalized;
            var at = palmL + inward * 0.25f;
            flashQuad.localPosition = at;
            flashQuad.localRotation = Face(at, headL);
            flashQuad.localScale = Vector3.one * (1.1f + 1.3f * (1 - flash));
            flashMat.color = new Color(1f, 0.82f, 0.40f, 0.8f * flash);
        }

        /// A medallion's name, drawn the way the game's own tooltips are: light text on a dark panel
        /// with an orange border. Only for the medallion the pointer is on.
        private void PlacePlaque(Vector3 headL, float dt)
        {
            int focus = open ? hover : -1;
            bool on = focus >= 0 && medallions[focus].T.gameObject.activeSelf;
            if (plaque.gameObject.activeSelf != on) plaque.gameObject.SetActive(on);
            // Refilled only when the pointed medallion changes, which also restarts the fade-in.
            if (focus != plaqueFor)
            {
                plaqueFor = focus;
                if (focus >= 0)
                {
                    FillPlaque(medallions[focus]);
                    // The plaque rises above its medallion, drawn over the wheel, on whichever
                    // side of the ring the medallion is on.
                    plaque.pivot = new Vector2(0.5f - 0.45f * Mathf.Sin(Angles[focus] * Mathf.Deg2Rad), 0);
                    plaquePop = 0f;
                    plaqueGroup.alpha = 0;
                }
            }
            if (!on) return;
            var m = medallions[focus];
            if (plaquePop < 1)
            {
                // Fades in over 0.08 animated seconds.
                plaquePop = Mathf.MoveTowards(plaquePop, 1, dt / 0.08f);
                plaqueGroup.alpha = plaquePop;
            }
            // One margin above the medallion's drawn top; at its pivot the plaque then grows only upwards.
            var up = m.T.localRotation * Vector3.up;
            // Placed over the tag's top with 0.05 margin, and 0.10 toward the eye so it draws in
            // front of the medallion.
            var at = m.T.localPosition + up * (tagTop * m.T.localScale.y + 0.05f) + Vector3.back * 0.10f;
            plaque.localPosition = at;
            plaque.localRotation = Face(at, headL);
            // 0.001 puts 1000 canvas units in a hand length. The plaque pops from 85% to full
            // size.
            plaque.localScale = Vector3.one * (0.001f * (0.85f + 0.15f * plaquePop));
        }

        /// The weapon's rank, the same RankTag the HUD draws, over the weapon medallion under the
        /// pointer, or else over the weapon in hand, while the rosary is out.
        private void PlaceRank(Vector3 headL, float dt)
        {
            if (rankTag == null) return;
            var hud = BodyHud.Hud;
            // Only with the HUD setting at 0.
            int focus = -1;
            // The medallion pointed at is preferred, else the weapon in hand.
            if (open && hud != null && (int)VRConfig.Hud.Value == 0)
            {
                if (RankOn(hover, hud)) focus = hover;
                else if (RankOn(current, hud)) focus = current;
            }
            bool on = focus >= 0;
            if (rankTag.Root.gameObject.activeSelf != on) rankTag.Root.gameObject.SetActive(on);
            if (focus != rankFor)
            {
                rankFor = focus;
                // A lift of -1 makes the next frame jump straight to its target instead of
                // sliding.
                rankLift = -1;
                rankPop = 0;
                if (on)
                    Trace($"rank \"{rankTag.Text}\" ({rankTag.Fill:0.00} toward the next) over medallion {focus + 1}{(focus == hover ? " (pointed at)" : " (in hand)")}");
            }
            if (!on) return;
            var m = medallions[focus];
            // Above the name when the name shows above this medallion, else above the medallion.
            float liftWant = tagTop * m.T.localScale.y + 0.05f;
            float xWant = 0;
            bool aboveName = plaqueFor == focus && plaque.gameObject.activeSelf;
            if (aboveName)
            {
                // Adds the plaque's height in root units plus 0.03. xWant centres the tag over the
                // plaque's off-centre body: with pivot 0.95 and width 1000, that is (0.5 - 0.95) *
                // 1000 * 0.001 = -0.45.
                liftWant += plaque.sizeDelta.y * plaque.localScale.y + 0.03f;
                xWant = (0.5f - plaque.pivot.x) * plaque.sizeDelta.x * plaque.localScale.x;
            }
            if (rankLift < 0) { rankLift = liftWant; rankX = xWant; }
            else
            {
                // Smoothing with a 0.05 s time constant that does not depend on frame rate: at dt
                // 0.011, k is about 0.20 per frame.
                float k = 1 - Mathf.Exp(-dt / 0.05f);
                rankLift = Mathf.Lerp(rankLift, liftWant, k);
                rankX = Mathf.Lerp(rankX, xWant, k);
            }
            rankPop = Mathf.MoveTowards(rankPop, 1, dt / 0.08f);
            var up = m.T.localRotation * Vector3.up;
            var across = m.T.localRotation * Vector3.right;
            var at = m.T.localPosition + up * (rankLift + 0.125f) + across * rankX + Vector3.back * 0.10f;
            rankTag.Root.localPosition = at;
            rankTag.Root.localRotation = Face(at, headL);
            rankTag.Root.localScale = Vector3.one * (0.001f * (0.85f + 0.15f * rankPop));
            // Fades in with the pop and as the medallion unfolds from 0.5 to 0.9, and dims to 0.55
            // while another medallion is pointed at.
            rankTag.Alpha = rankPop * Mathf.InverseLerp(0.5f, 0.9f, m.P) * (hover >= 0 && hover != focus ? 0.55f : 1f);
        }

        /// True while it is this medallion's own rank in the air; reads the game's HUD fields fresh, so
        /// a grant of XP turns the numbers over on its own.
        private bool RankOn(int i, PlayerHUD hud)
        {
            // Only weapon medallions 0 and 1, and never the one in flight.
            if (i != 0 && i != 1 || i == taken) return false;
            var m = medallions[i];
            return m.Item != null && m.T.gameObject.activeSelf && m.P > 0.5f
                && rankTag.Refresh(i == 0 ? hud.weaponSlot0 : hud.weaponSlot1);
        }

        /// Fits the plaque to one medallion: its name, then below it the ammunition or the
        /// durability when there is one, sized to the wider of the two.
        private void FillPlaque(Medallion m)
        {
            var font = BodyHud.GameFont;
            // Both texts follow the game font whenever it is available.
            if (font != null && plaqueName.font != font) { plaqueName.font = font; plaqueDetail.font = font; }
            var empty = m.Item == null;
            plaqueName.text = m.Name ?? "";
            plaqueName.color = empty ? new Color(0.62f, 0.6f, 0.56f, 1f) : new Color(1f, 0.82f, 0.45f, 1f);
            bool hasDetail = !string.IsNullOrEmpty(m.Detail);
            plaqueDetail.gameObject.SetActive(hasDetail);
            plaqueDetail.text = m.Detail ?? "";
            plaqueDetail.color = m.Warn ? new Color(0.95f, 0.42f, 0.32f, 1f) : new Color(0.93f, 0.89f, 0.80f, 1f);
            // Width is at least 300 canvas units and grows to fit the wider text. If measuring
            // throws, it is 900.
            float width = 300;
            try
            {
                width = Mathf.Max(width, plaqueName.GetPreferredValues(plaqueName.text).x);
                if (hasDetail) width = Mathf.Max(width, plaqueDetail.GetPreferredValues(plaqueDetail.text).x);
            }
            catch { width = 900; }
            // A 110 margin is added and the width is capped at 2400. A 520-wide name gives 630.
            width = Mathf.Min(width + 110, 2400);
            // Height is 190, plus a 105 line when there is a detail.
            float h = 190 + (hasDetail ? DetailLine : 0);
            plaque.sizeDelta = new Vector2(width, h);
            plaqueBorder.sizeDelta = new Vector2(width, h);
            // The back is inset 8 on each side, leaving an 8-unit orange rim from the border.
            plaqueBack.sizeDelta = new Vector2(width - 16, h - 16);
            // Laid out from the top. With a detail, h is 295 and nameY 122.5, so the name centres
            // at 52.5 and the detail at 122.5 - 140 - 52.5 + 8 = -62.
            float nameY = h * 0.5f - 25f;
            plaqueName.rectTransform.anchoredPosition = new Vector2(0, nameY - 70);
            plaqueName.rectTransform.sizeDelta = new Vector2(width, NameLine);
            plaqueDetail.rectTransform.anchoredPosition = new Vector2(0, nameY - NameLine - DetailLine * 0.5f + 8);
            plaqueDetail.rectTransform.sizeDelta = new Vector2(width, DetailLine);
            // 1000 canvas units are a hand length, so width / 1000 * len * 100 gives centimetres.
            if (TestMode.Active) Trace($"plaque \"{plaqueName.text}\"{(hasDetail ? " \"" + plaqueDetail.text + "\"" : "")}, {width / 1000f * len * 100:0.0} cm wide");
        }

        /// The rotation that turns a local object so its face points at the eye.
        private static Quaternion Face(Vector3 pos, Vector3 eye)
        {
            var d = pos - eye;
            // Forward points from the eye through the object, so the side facing -z is toward the
            // viewer. The guard avoids LookRotation on a zero vector.
            return d.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(d, Vector3.up) : Quaternion.identity;
        }

        /// <summary>
        /// A damped spring toward target: omega is its angular frequency and zeta its damping
        /// ratio.
        /// </summary>
        private static void Spring(ref float p, ref float v, float target, float omega, float zeta, float dt)
        {
            // Semi-implicit Euler keeps a stiff spring from running away at a 90 Hz frame; fixed
            // sub-steps also stop the overshoot from depending on how often the game renders.
            int n = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
            float h = dt / n;
            for (int i = 0; i < n; i++)
            {
                v += (omega * omega * (target - p) - 2 * zeta * omega * v) * h;
                p += v * h;
            }
            // A runaway value snaps to the target at rest.
            if (float.IsNaN(p) || float.IsInfinity(p) || float.IsNaN(v)) { p = target; v = 0; }
            // Close enough to folded, it settles.
            if (target <= 0f && p <= 0.02f) { p = 0; v = 0; }
        }

        /// True when the bracelet may be shown on the wrist: nothing else owning the scene.
        private static bool BraceletWanted()
        {
            // Also needs the head pose and the player camera active and enabled.
            var p = StaticInstance<GameManager>.Instance?.PlayerScript;
            return XRBoot.Active && HeadRig.HasPose && !Cinema.Active
                && p != null && p.playerCamera != null && p.playerCamera.isActiveAndEnabled;
        }

        /// Puts the built parts on whatever layer the game's glove is on right now.
        private void SyncLayer()
        {
            var smr = HandRig.FreeGlove?.Renderer;
            // Nothing changes until the glove renderer exists. After that, layers are rewritten
            // only when the glove's layer moves.
            if (smr == null) return;
            var to = smr.gameObject.layer;
            if (to == meshLayer) return;
            meshLayer = to;
            foreach (var go in meshParts) if (go != null) go.layer = to;   // child objects only; root keeps its own
        }

        private void TryBuild()
        {
            // Retried a second later by default, or 30 s after a failure. A failure destroys the
            // root's children and clears meshParts, so the next attempt starts empty.
            nextBuild = Time.unscaledTime + 1f;
            try { Build(); }
            catch (System.Exception e)
            {
                nextBuild = Time.unscaledTime + 30f;
                for (int i = root.childCount - 1; i >= 0; i--) Object.Destroy(root.GetChild(i).gameObject);
                meshParts.Clear();
                Plugin.Log.LogWarning("Rosary could not be built: " + e);
            }
        }

        private void Build()
        {
            var smr = HandRig.FreeGlove?.Renderer;
            // Returns without marking built when the glove renderer or its material is missing, so
            // Update retries.
            if (smr == null || smr.sharedMaterial == null) return;
            // Meshes go on the glove's layer, and canvases and overlays on the panel layer.
            int layer = smr.gameObject.layer, uiLayer = VRUI.PanelLayer;
            meshLayer = layer;
            // Every material is a tinted or textured copy of the glove's own material.
            gold = WristGear.Tinted(smr.sharedMaterial, new Color(0.86f, 0.64f, 0.28f));
            teal = WristGear.Tinted(smr.sharedMaterial, new Color(0.08f, 0.20f, 0.21f));
            tealLit = WristGear.Tinted(smr.sharedMaterial, new Color(0.16f, 0.36f, 0.36f));
            tealDark = WristGear.Tinted(smr.sharedMaterial, new Color(0.04f, 0.09f, 0.10f));
            tarnished = WristGear.Tinted(smr.sharedMaterial, new Color(0.36f, 0.31f, 0.24f));
            glowMat = WristGear.Overlay("SulfurVR Rosary Glow");
            glowMat.mainTexture = WristGear.RadialTexture();
            haloMat = WristGear.Overlay("SulfurVR Rosary Halo");
            flashMat = WristGear.Overlay("SulfurVR Rosary Flash");
            flashMat.mainTexture = glowMat.mainTexture;
            var font = BodyHud.GameFont;

            // The points, the numbers, the Cross, the beads and the palette come from the models.
            var slotParts = Models.Load("slot");
            var digits = Models.Load("digits");
            var cross = Models.Load("cross");
            var beadParts = Models.Load("bead");
            var atlas = Models.Palette();
            if (atlas != null)
            {
                palette = WristGear.Textured(smr.sharedMaterial, atlas, "palette");
                dim = WristGear.Tinted(smr.sharedMaterial, new Color(0.42f, 0.36f, 0.27f));
            }
            // The modelled medallions need both the palette and the slot model's Frame part.
            bool modeled = palette != null && slotParts != null && slotParts.ContainsKey("Frame");
            metal = modeled ? palette : gold;
            // The model's tag-top point, scaled by M, replaces the default tag height.
            if (modeled && Models.Point("slot", "TagTop", out var topPoint)) tagTop = topPoint.y * M;

            // Drawn medallions, for when the model is missing.
            var frameMesh = FlatMesh.Frame(FlatMesh.RoundedRect(0.30f, 0.30f, 0.080f, 3), FlatMesh.RoundedRect(0.235f, 0.235f, 0.050f, 3), 0.06f);
            var plateMesh = FlatMesh.Plate(FlatMesh.RoundedRect(0.24f, 0.24f, 0.050f, 3), 0.02f);
            var tagMesh = FlatMesh.Frame(FlatMesh.RoundedRect(0.100f, 0.085f, 0.030f, 2), FlatMesh.RoundedRect(0.07f, 0.055f, 0.020f, 2), 0.04f);
            var tagFace = FlatMesh.Plate(FlatMesh.RoundedRect(0.075f, 0.06f, 0.020f, 2), 0.015f);

            for (int i = 0; i < 5; i++)
            {
                // One stem per medallion under the root, moved and scaled by LateUpdate.
                var stem = new GameObject("Medallion " + (i + 1)) { layer = layer }.transform;
                stem.SetParent(root.transform, false);
                var m = medallions[i] = new Medallion { T = stem };
                Vector3 iconAt = new Vector3(0, 0, -0.035f);
                Vector3 digitAt = new Vector3(0, 0.372f, -0.035f);
                float digitSize = 400f;
                if (modeled)
                {
                    // The model is one piece.
                    var body = Holder(stem, layer);
                    // With the model, frame and tag take the palette, and the face starts teal
                    // until Begin picks its shade.
                    m.Metal.Add(Part("Frame", slotParts["Frame"], palette, layer, body, Vector3.zero).GetComponent<Renderer>());
                    if (slotParts.TryGetValue("Tag", out var tag))
                        m.Metal.Add(Part("Tag", tag, palette, layer, body, Vector3.zero).GetComponent<Renderer>());
                    if (slotParts.TryGetValue("Face", out var face))
                        m.Face = Part("Face", face, teal, layer, body, Vector3.zero).GetComponent<Renderer>();
                    if (Models.Point("slot", "IconCenter", out var iconPoint))
                        iconAt = Flip * (iconPoint * M) + new Vector3(0, 0, -0.004f);
                    digitSize = 346.93878f;
                    if (Models.Point("slot", "DigitAnchor", out var digitPoint))
                    {
                        digitAt = Flip * (digitPoint * M) + new Vector3(0, 0, -0.004f);
                        if (digits != null && digits.TryGetValue("Digit" + (i + 1), out var digit))
                            m.DigitMesh = Part("Digit", digit, palette, layer, body, digitPoint).GetComponent<Renderer>();
                    }
                }
                else
                {
                    // The drawn fallback puts a gold frame, a teal face and a tag at 0.37 above
                    // centre.
                    m.Metal.Add(Part("Frame", frameMesh, gold, layer, stem, Vector3.zero).GetComponent<Renderer>());
                    m.Face = Part("Face", plateMesh, teal, layer, stem, new Vector3(0, 0, 0.012f)).GetComponent<Renderer>();
                    m.Metal.Add(Part("Tag", tagMesh, gold, layer, stem, new Vector3(0, 0.37f, 0f)).GetComponent<Renderer>());
                    Part("TagFace", tagFace, teal, layer, stem, new Vector3(0, 0.37f, 0.006f));
                }

                var canvasGo = new GameObject("Canvas", typeof(RectTransform)) { layer = uiLayer };
                var panel = (RectTransform)canvasGo.transform;
                panel.SetParent(stem, false);
                panel.localPosition = iconAt;
                // 1/1000 scale puts 1000 canvas units in one medallion unit.
                panel.localScale = Vector3.one * (1f / 1000);
                panel.sizeDelta = new Vector2(600, 900);
                var canvas = canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                canvas.sortingOrder = 12;

                // The backing is 8% larger than the icon.
                m.Backing = UiChild<Image>(panel, "Backing", Vector2.zero, new Vector2(digitSize * 1.08f, digitSize * 1.08f));
                m.Backing.color = new Color(0.13f, 0.30f, 0.31f, 1f);
                m.Backing.raycastTarget = false;
                m.Icon = UiChild<Image>(panel, "Icon", Vector2.zero, new Vector2(digitSize, digitSize));
                m.Icon.preserveAspect = true;
                m.Icon.raycastTarget = false;
                if (m.DigitMesh == null)
                {
                    // Drawn digits where the model has none.
                    var t = UiChild<TextMeshProUGUI>(panel, "Digit", new Vector2(0, (digitAt.y - iconAt.y) * 1000), new Vector2(160, NameLine));
                    if (font != null) t.font = font;
                    t.text = (i + 1).ToString();
                    t.fontSize = 110;
                    t.alignment = TextAlignmentOptions.Center;
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    t.raycastTarget = false;
                    m.Digit = t;
                }

                // Beads on a thread between the cross and the medallion; without the bead model, a
                // gold line instead.
                if (palette != null && beadParts != null && beadParts.Count > 0)
                {
                    Mesh bp = null;
                    // The first mesh in the bead model is used for every bead.
                    foreach (var kv in beadParts) { bp = kv.Value; break; }
                    beadStep = 0.12755102f;
                    // Fourteen beads per thread, parented to the root rather than the stem,
                    // because Thread places them in root space.
                    beads[i] = new Transform[14];
                    for (int b = 0; b < beads[i].Length; b++)
                    {
                        var o = Part("Bead", bp, palette, layer, root.transform, Vector3.zero);
                        o.localScale = Vector3.one * M;
                        beads[i][b] = o;
                    }
                }
                else
                {
                    // The line strand goes into meshParts so SyncLayer moves it with the meshes.
                    var s = new GameObject("Strand " + (i + 1)) { layer = layer };
                    s.transform.SetParent(root.transform, false);
                    meshParts.Add(s);
                    var ln = s.AddComponent<LineRenderer>();
                    ln.sharedMaterial = gold;
                    ln.useWorldSpace = true;
                    ln.positionCount = 2;
                    ln.numCapVertices = 2;
                    ln.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    strands[i] = ln;
                }
            }

            // The field needs "this." because the local cross holds the loaded model parts.
            this.cross = new GameObject("Cross") { layer = layer }.transform;
            this.cross.SetParent(root.transform, false);
            if (palette != null && cross != null && cross.Count > 0)
            {
                // The modelled cross.
                var cb = Holder(this.cross, layer);
                foreach (var p in cross) Part(p.Key, p.Value, palette, layer, cb, Vector3.zero);
            }
            else
            {
                var armV = FlatMesh.Plate(FlatMesh.RoundedRect(0.035f, 0.14f, 0.012f, 1), 0.05f);
                var armH = FlatMesh.Plate(FlatMesh.RoundedRect(0.100f, 0.035f, 0.012f, 1), 0.05f);
                Part("Upright", armV, gold, layer, this.cross, new Vector3(0, -0.02f, 0));
                Part("Arm", armH, gold, layer, this.cross, new Vector3(0, 0.04f, 0));
            }

            // Overlays on the panel layer, sorted: halo 10, glow 11, flash 13, plaque 14.
            glow = Overlay("Glow", FlatMesh.Quad(), glowMat, uiLayer, 11);
            halo = Overlay("Halo", FlatMesh.SoftRing(0.32f, 0.42f, 0.54f, 48), haloMat, uiLayer, 10);
            flashQuad = Overlay("Flash", FlatMesh.Quad(), flashMat, uiLayer, 13);

            BuildPlaque(uiLayer, font);
            // The bracelet takes the same bead and cross; where either is missing, small drawn ones
            // in gold stand in.
            Mesh b2 = null;
            // The bracelet reuses the model's first bead mesh and cross parts, but only with the
            // palette.
            if (palette != null && beadParts != null) foreach (var kv in beadParts) { b2 = kv.Value; break; }
            var cr = new List<KeyValuePair<string, Mesh>>();
            if (palette != null && cross != null) cr.AddRange(cross);
            var strap = palette;
            // If the bead or the cross is missing, both are replaced with small drawn ones in
            // gold, so the bracelet never mixes models with drawn parts.
            if (b2 == null || cr.Count == 0)
            {
                strap = gold;
                b2 = FlatMesh.Turned(FlatMesh.Plate(FlatMesh.RoundedRect(0.0042f, 0.0042f, 0.0042f, 2), 0.0065f), Quaternion.Euler(0, 90, 0), default);
                cr.Clear();
                cr.Add(new KeyValuePair<string, Mesh>("Upright", FlatMesh.Plate(FlatMesh.RoundedRect(0.0022f, 0.0125f, 0.0008f, 1), 0.004f)));
                cr.Add(new KeyValuePair<string, Mesh>("Arm", FlatMesh.Turned(FlatMesh.Plate(FlatMesh.RoundedRect(0.008f, 0.0022f, 0.0008f, 1), 0.004f), Quaternion.identity, new Vector3(0, 0.004f, 0))));
            }
            // The same strap material serves the beads and the cross.
            bracelet = new RosaryBracelet(b2, strap, cr, strap, Flip);
            // Set last, so an exception anywhere above leaves it false and TryBuild retries.
            built = true;
            Plugin.Log.LogInfo("Rosary built (weapon wheel on the weapon hand, bracelet on the wrist), "
                + (modeled ? "Blender medallions" : "drawn medallions")
                + (beads[0] != null ? ", bead strands" : "")
                + (medallions[0].DigitMesh != null ? ", 3D digits" : "") + ".");
        }

        private Transform Overlay(string name, Mesh mesh, Material mat, int layer, int order)
        {
            var go = new GameObject(name) { layer = layer };
            var t = go.transform;
            t.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.sortingOrder = order;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Overlays start hidden. PlaceGlow, PlaceHalo and PlaceFlash toggle them.
            go.SetActive(false);
            return t;
        }

        private void BuildPlaque(int uiLayer, TMP_FontAsset font)
        {
            var go = new GameObject("Plaque", typeof(RectTransform)) { layer = uiLayer };
            plaque = (RectTransform)go.transform;
            plaque.SetParent(root.transform, false);
            // A starting size that FillPlaque replaces for each medallion.
            plaque.sizeDelta = new Vector2(900, 300);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 14;
            // The group carries the fade-in alpha and passes no input through.
            plaqueGroup = go.AddComponent<CanvasGroup>();
            plaqueGroup.interactable = false;
            plaqueGroup.blocksRaycasts = false;
            var border = UiChild<Image>(plaque, "Border", Vector2.zero, new Vector2(900, 300));
            border.color = new Color(0.98f, 0.66f, 0.25f, 1f);
            border.raycastTarget = false;
            plaqueBorder = border.rectTransform;
            var back = UiChild<Image>(plaque, "Back", Vector2.zero, new Vector2(884, 284));
            back.color = new Color(0.07f, 0.17f, 0.18f, 0.96f);
            back.raycastTarget = false;
            plaqueBack = back.rectTransform;
            plaqueName = PlaqueText("Name", NameSize, font);
            plaqueDetail = PlaqueText("Detail", DetailSize, font);
            DepthBacking.Add(plaque, plaqueBorder, 14, 12f);
            go.SetActive(false);
            // The rank tag is built under the root on the panel layer with sorting order 13.
            rankTag = new RankTag(root.transform, uiLayer, 13);
        }

        private TextMeshProUGUI PlaqueText(string name, float size, TMP_FontAsset font)
        {
            // One line only: the box is 1.2 times the font size, with no wrap and overflow
            // allowed, while FillPlaque widens the plaque to the measured text.
            var t = UiChild<TextMeshProUGUI>(plaque, name, Vector2.zero, new Vector2(900, size * 1.2f));
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            return t;
        }

        private static Transform Holder(Transform parent, int layer)
        {
            var h = new GameObject("Model") { layer = layer }.transform;
            h.SetParent(parent, false);
            // Half a turn about up and scaled by M, so model parts line up with the medallion's
            // axes.
            h.localRotation = Flip;
            h.localScale = Vector3.one * M;
            return h;
        }

        /// <summary>
        /// Shared by the Holder, the model points and the bracelet.
        /// </summary>
        private static readonly Quaternion Flip = Quaternion.Euler(0, 180, 0);

        /// Spreads a row of beads evenly along the thread between two points, as many as fit.
        private void Thread(Transform[] row, Vector3 from, Vector3 to)
        {
            var dir = to - from;
            float len2 = dir.magnitude;
            // Turns each bead's x axis along the thread.
            var rot = len2 > 1e-5f ? Quaternion.FromToRotation(Vector3.right, dir / len2) : Quaternion.identity;
            // floor(length / step) + 1, at most 14. A thread of 0.6 fits floor(4.70) + 1 = 5
            // beads, centred at 0.1, 0.3, 0.5, 0.7 and 0.9 of the way, which is 0.06, 0.18, 0.30,
            // 0.42 and 0.54.
            int want = Mathf.Min(row.Length, Mathf.FloorToInt(len2 / beadStep) + 1);
            for (int i = 0; i < row.Length; i++)
            {
                // A thread shorter than one step shows no beads.
                bool on = i < want && len2 > beadStep;
                if (row[i].gameObject.activeSelf != on) row[i].gameObject.SetActive(on);
                if (on)
                {
                    row[i].localPosition = from + dir * ((i + 0.5f) / want);
                    row[i].localRotation = rot;
                }
            }
        }

        private Transform Part(string name, Mesh mesh, Material mat, int layer, Transform parent, Vector3 pos)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Every mesh part is recorded so SyncLayer can move it and a failed build can clear
            // the list.
            meshParts.Add(go);
            return go.transform;
        }

        private static T UiChild<T>(RectTransform parent, string name, Vector2 pos, Vector2 size) where T : Component
        {
            // The child takes its parent's layer.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return go.AddComponent<T>();
        }

        private static void Trace(string msg)
        {
            // Logged only in test mode.
            if (TestMode.Active) Plugin.Log.LogInfo("[rosary] " + msg);
        }

        private string Info()
        {
            var sb = new StringBuilder();
            // A one-line state report for the "rosary" dev command.
            sb.Append($"open {open}, closing {closing}, active {root.gameObject.activeSelf}, at {root.position:F2}, hover {hover} ({(hover < 0 ? (hover == -1 ? "the cross" : "nothing yet") : "medallion " + (hover + 1))}), reach {maxReach:F2}, built {built}");
            sb.Append($", in hand {(current < 0 ? "-" : (current + 1).ToString())}, taken {(taken < 0 ? "-" : (taken + 1).ToString())}, denied {(denied < 0 ? "-" : (denied + 1).ToString())}");
            if (bracelet != null) sb.Append(", bracelet " + (bracelet.Shown ? "on the wrist" : "hidden"));
            if (built)
            {
                var r = medallions[0].T.GetComponentInChildren<Renderer>(true);
                var cam = HeadRig.RenderCamera;
                sb.Append($", medallion 1 at {medallions[0].T.position:F2} scale {medallions[0].T.lossyScale.x:F3} unrolled {medallions[0].P:F2}");
                if (r != null) sb.Append($", {r.name} layer {r.gameObject.layer} visible {r.isVisible} bounds {r.bounds.size:F3} mat {r.sharedMaterial?.shader?.name}");
                // Tests the layer's bit in the camera's culling mask.
                if (cam != null && r != null) sb.Append($", camera sees layer {(cam.cullingMask >> r.gameObject.layer & 1) == 1}, head {cam.transform.position:F2}");
                if (plaque != null && plaque.gameObject.activeSelf) sb.Append($", plaque \"{plaqueName.text}\" \"{(plaqueDetail.gameObject.activeSelf ? plaqueDetail.text : "")}\" width {plaque.sizeDelta.x:0}");
                if (rankTag != null && rankTag.Root.gameObject.activeSelf && rankFor >= 0)
                    sb.Append($", rank \"{rankTag.Text}\" ({rankTag.Fill:0.00} toward the next, {(rankTag.BarShown ? "its bar shown" : "NO BAR")}) over medallion {rankFor + 1} ({(rankFor == hover ? "pointed at" : "in hand")}){(plaqueFor == rankFor ? " above its plaque" : "")}, "
                        + $"{0.56f * len * 100:0.0} x {0.25f * len * 100:0.0} cm, "
                        + $"words {rankTag.CapDegrees(HeadRig.HeadWorldPosition):0.00} deg tall, alpha {rankTag.Alpha:0.00}");
                else if (rankTag != null) sb.Append(", no rank shown");
            }
            var em = StaticInstance<GameManager>.Instance?.PlayerScript?.equipmentManager;
            if (em != null)
            {
                sb.Append($", current {em.CurrentInventorySlot}");
                foreach (var s in Slots)
                {
                    InventoryItem item = null;
                    // Read the same way as in Begin: a throwing slot counts as empty.
                    try { item = em.GetItemAtSlot(s); } catch { }
                    Describe(em, item, out var nm, out var det, out var warn);
                    sb.Append($"; {s}: {(item != null ? nm + (det != null ? " (" + det + ")" : "") : "-")}");
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------

        private sealed class Medallion
        {
            /// <summary>
            /// The stem transform that LateUpdate moves, faces to the eye and scales.
            /// </summary>
            public Transform T;
            public Image Icon, Backing;
            public TMP_Text Digit;
            public Renderer DigitMesh;
            public Renderer Face;
            /// <summary>
            /// The item copied at Begin. Choose, Hover and LateUpdate read this, not the live slot.
            /// </summary>
            public InventoryItem Item;
            public string Name, Detail;
            public bool Warn;
            /// <summary>
            /// P and PV are the unfold spring, and Grow and GrowV the pointed-at growth spring.
            /// </summary>
            public float P, PV, Grow, GrowV;
            /// <summary>
            /// Metal renderers, swapped to tarnished when the slot is empty.
            /// </summary>
            public readonly List<Renderer> Metal = new();
        }
    }
}
