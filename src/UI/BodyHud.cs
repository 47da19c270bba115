/*
 * Puts parts of the game's own player HUD onto the VR forearm plate and hands them back when they
 * are no longer wanted there. Each LateUpdate finds the active PlayerHUD and, in VR with the wrist
 * HUD mode and a plate present, builds its own plate pieces: a health slot, an amulet charge line,
 * a coin row and a hidden put-away slot. It then reparents game pieces: the health bar into the
 * health slot, the weapon squares into the put-away slot, the loot root into the loot feed, and
 * ammo counters into the weapon card. Before its first move, each piece's parent, sibling index,
 * anchors, pivot, size, transform and layer are saved, and RestoreAll writes them back as soon as
 * any of those conditions fails. A dev command, "ammohud", adds test hooks and a status report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.VR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Player = PerfectRandom.Sulfur.Core.Units.Player;

namespace SulfurVR.UI
{
    /// <summary>
    /// VR on-body HUD. The game's own <see cref="PlayerHUD"/> pieces, laid out on the plate of the
    /// forearm gear (see <see cref="WristGear"/>): the health bar, an amulet charge line and the coin
    /// count with the game's own coin picture. The ammo counters go onto the <see cref="WeaponCard"/>,
    /// the loot lines into the <see cref="LootFeed"/>, the weapon and gadget squares are put away.
    /// Everything moved is handed back to the panel when the body HUD is off.
    /// </summary>
    [DefaultExecutionOrder(10040)]
    internal sealed class BodyHud : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake is the one the static accessors read.
        /// </summary>
        public static BodyHud Instance { get; private set; }

        /// The game's own HUD text font.
        public static TMP_FontAsset GameFont { get; private set; }

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed instance gives null just like an unset
        /// one.
        /// </summary>
        public static PlayerHUD Hud => Instance ? Instance.hud : null;

        internal WeaponCard Card => card;
        internal LootFeed Feed => feed;
        internal DepthBacking PlateDepth => plateDepth;

        /// <summary>
        /// Each moved game element, keyed by itself, with the layout it had before it was first
        /// moved. Remember only adds missing keys, so later moves never overwrite the original
        /// home.
        /// </summary>
        private readonly Dictionary<RectTransform, Moved> moved = new Dictionary<RectTransform, Moved>();
        /// <summary>
        /// For each counter, the text-length signature seen at its last Refit. When the signature
        /// is unchanged, the refit is skipped.
        /// </summary>
        private readonly Dictionary<RectTransform, string> fitKey = new Dictionary<RectTransform, string>();
        /// <summary>
        /// Canvas groups faded to zero inside moved counters, kept so RestoreAll can undo them.
        /// mutedSet holds their transforms for IsMuted lookups and to avoid muting twice.
        /// </summary>
        private readonly List<Muted> muted = new List<Muted>();
        private readonly HashSet<Transform> mutedSet = new HashSet<Transform>();
        private static readonly Color Gold = new Color(0.98f, 0.66f, 0.25f, 1f);

        /// <summary>
        /// int.MinValue means no reading yet, so the first reading writes the text without a pop.
        /// BuildPlate resets it.
        /// </summary>
        private int coinCount = int.MinValue;
        /// <summary>
        /// -1 makes UpdateCharge write the label on its first call after a rebuild.
        /// </summary>
        private int shownCharge = -1, shownMax = -1;

        /// <summary>
        /// Unscaled time at which LogOnce writes its report. -1 means none is pending.
        /// </summary>
        private float reportAt = -1f;

        private PlayerHUD hud;

        private RectTransform healthSlot, coinRow, putAway;
        private TMP_Text charge, coins;
        private Image coinIcon;
        /// <summary>
        /// 1 right after a coin gain, eased down to 0. The coin row grows with its square.
        /// </summary>
        private float coinPop;

        private WeaponCard card;
        private LootFeed feed;
        /// <summary>
        /// The last counter that was moved while inactive. It is measured again once the card next
        /// refreshes. A second inactive counter replaces the first.
        /// </summary>
        private RectTransform pendingFit;
        /// <summary>
        /// Unscaled-time gates for the half-second scan and the once-a-second scene search.
        /// </summary>
        private float nextScan, nextFind;
        /// <summary>
        /// The held item the pending report belongs to.
        /// </summary>
        private Holdable reportFor;
        private DepthBacking plateDepth;

        /// <summary>
        /// Registers the dev commands. "ammohud" goes to Command.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            DevCommands.Register("ammohud", Command);
            DevCommands.Register("huddepth", HudDepth.Command);
        }

        /// <summary>
        /// With execution order 10040, this runs after scripts of default order, so it sees the
        /// game HUD's state for the frame. The frame goes: find the HUD, restore everything and
        /// leave if the wrist plate can't be used, otherwise build, scan, sync alpha and texts,
        /// then show or hide the weapon card.
        /// </summary>
        private void LateUpdate()
        {
            // A HUD that is missing or disabled is looked up again; an active one is kept.
            if (hud == null || !hud.isActiveAndEnabled)
            {
                // The top of the HUD stack first; a scene search at most once a second.
                hud = PlayerHUD.instances.Count > 0 ? PlayerHUD.instances.Peek() : null;
                if (hud == null && Time.unscaledTime >= nextFind)
                {
                    nextFind = Time.unscaledTime + 1f;
                    hud = FindFirstObjectByType<PlayerHUD>();
                }
            }

            bool vr = XRBoot.Active;
            // GameFont follows the money text's font every frame, so other code gets whatever font
            // the game currently uses.
            if (hud != null && hud.moneyAmount != null && hud.moneyAmount.font != null)
            {
                GameFont = hud.moneyAmount.font;
            }
            // Re-applied every frame while in VR.
            if (hud != null && vr && hud.crosshair != null)
            {
                // The game's flat crosshair is hidden in VR.
                hud.crosshair.localScale = Vector3.zero;
            }

            // Any one of these hands everything back: not in VR, no HUD, a HUD mode other than
            // Wrist, or no plate. RestoreAll returns at once when nothing is moved, so calling it
            // every frame costs little. The card is hidden with a reason and released.
            if (!vr || hud == null || VRConfig.Hud.Value != HudMode.Wrist
                || WristGear.Plate == null)
            {
                ShowPlate(false);
                RestoreAll();
                if (card != null)
                {
                    card.Hide(!vr ? "not in VR" : "the HUD is on the floating panel");
                    card.Release();
                }
                return;
            }

            // BuildPlate makes all plate pieces together, so a null health slot means the plate
            // pieces don't exist yet or were destroyed with the plate.
            if (healthSlot == null)
            {
                BuildPlate();
            }

            ShowPlate(true);

            // The card and feed are made once, on the panel layer, and kept through later
            // switches.
            if (card == null)
            {
                card = new WeaponCard(VRUI.PanelLayer);
            }
            if (feed == null)
            {
                feed = new LootFeed(VRUI.PanelLayer);
            }
            // Every half second, orphans are dropped first so dead entries are gone before
            // anything is moved again. The move helpers return early for pieces already in place,
            // so repeated scans only pick up pieces the game has made or reparented since. Refit
            // is cheap when text lengths are unchanged.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                DropOrphans();
                if (hud.newHealthBarPrimary != null)
                {
                    // The bar's parent is moved, so the bar and its siblings under that parent
                    // travel together.
                    Move(hud.newHealthBarPrimary.transform.parent as RectTransform, healthSlot);
                }
                if (hud.weaponSlot0 != null)
                {
                    // Weapon slot 0's parent is put away, taking every square under that parent
                    // with it.
                    PutAway(hud.weaponSlot0.transform.parent as RectTransform);
                }
                if (hud.pickupNotificationRoot != null)
                {
                    MoveLoot(hud.pickupNotificationRoot);
                }
                foreach (AmmoCounter counter in hud.GetComponentsInChildren<AmmoCounter>(true))
                {
                    MoveCounter(counter.transform as RectTransform);
                }
                for (int i = 0; i < card.Ammo.childCount; i++)
                {
                    Refit(card.Ammo.GetChild(i) as RectTransform);
                }
            }
            // The last active counter is checked every frame, so a newly shown counter reaches the
            // card without waiting for the next scan.
            AmmoCounter active = hud._lastActiveAmmoCounter;
            if (active != null && active.transform.parent != card.Ammo)
            {
                MoveCounter(active.transform as RectTransform);
            }

            // The game's HUD fade is mirrored onto the plate. A HUD with no canvas group counts as
            // fully shown.
            float alpha = hud.canvasGroup != null ? hud.canvasGroup.alpha : 1f;
            if (WristGear.PlateGroup != null)
            {
                WristGear.PlateGroup.alpha = alpha;
            }
            UpdateCharge();
            UpdateCoins();

            // The loot root is passed to the feed only while it actually sits under the feed's
            // root; otherwise the feed gets null.
            RectTransform lootEl = hud.pickupNotificationRoot;
            feed.Tick(lootEl != null && lootEl.parent == feed.Root ? lootEl : null, alpha,
                LootHidden(alpha));

            // A non-null reason hides the card and ends the frame, skipping refresh, placement and
            // the report.
            string cardState = CardHidden(alpha);
            if (cardState != null)
            {
                card.Hide(cardState);
                return;
            }
            EquipmentManager gear = StaticInstance<GameManager>.Instance.EquipmentManager;
            // Melee counts when melee is pressed, charging, or the melee slot is current.
            bool melee = gear != null && (gear.meleePressed || gear.isInMeleeCharge || gear.weaponCurrentSlot == InventorySlot.MeleeWeapon);
            // Only when Refresh returns true is the pending counter measured and the card placed.
            if (card.Refresh(hud, alpha, melee))
            {
                if (pendingFit != null)
                {
                    // A counter that was inactive when it was moved: its digits are measured now.
                    Refit(pendingFit);
                    pendingFit = null;
                }
                card.Place();
            }
            // No report is scheduled while in melee.
            if (!melee)
            {
                LogOnce();
            }
        }

        public void PlaceCard()
        {
            card?.Place();
        }

        /// <summary>
        /// Returns why the card must be hidden, or null when it may show. The first matching reason
        /// wins. A HUD alpha under 0.02 counts as the game hiding its HUD.
        /// </summary>
        private static string CardHidden(float alpha)
        {
            GameManager gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.PlayerScript == null)
            {
                return "no player";
            }
            if (Cinema.Active) return "a cinematic plays";
            if (VRUI.MenuOpen)
            {
                return "a menu, the inventory or a dialogue is open";
            }
            if (Rosary.Out)
            {
                return Rosary.Open ? "the rosary is open" : "the rosary is rolling back";
            }
            if (HandRig.AmuletOut)
            {
                return "the amulet speaks";
            }
            return alpha < 0.02f ? "the game hides its HUD" : null;
        }

        /// <summary>
        /// The same checks as CardHidden, except there is no amulet check, so loot lines stay up
        /// while the amulet is out. A clean frame is checked before the alpha test.
        /// </summary>
        private static string LootHidden(float alpha)
        {
            GameManager gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.PlayerScript == null)
            {
                return "no player";
            }
            if (Cinema.Active) return "a cinematic plays";
            if (VRUI.MenuOpen)
            {
                return "a menu, the inventory or a dialogue is open";
            }
            if (Rosary.Out)
            {
                return Rosary.Open ? "the rosary is open" : "the rosary is rolling back";
            }
            return CleanFrame.HidingPlayHud ? "clean frame" : alpha < 0.02f ? "the game hides its HUD" : null;
        }

        /// <summary>
        /// Runs only in test mode or when sessions are recorded. Any change of held item, including
        /// to nothing, rearms the timer. Example: an item taken at t=10 sets reportAt to 11; at
        /// t≥11 the report is logged once and reportAt goes back to -1, so holding the same item
        /// logs nothing more.
        /// </summary>
        private void LogOnce()
        {
            if (!TestMode.Active && !VRConfig.RecordSessions.Value)
            {
                return;
            }
            // One report per held item, a second after it came into the hand.
            Holdable held = HandRig.Held;
            if (held != reportFor)
            {
                reportFor = held;
                reportAt = Time.unscaledTime + 1f;
            }
            if (reportAt > 0f && Time.unscaledTime >= reportAt)
            {
                reportAt = -1f;
                Plugin.Log.LogInfo("[ammohud] " + Report());
            }
        }

        /// <summary>
        /// Three cases: no card yet, a card but nothing moved, or the full card, plate and feed
        /// report.
        /// </summary>
        private string Report()
        {
            if (card == null)
            {
                return "nothing on the body (the HUD is on the floating panel or not found yet)";
            }
            if (moved.Count == 0)
            {
                return "nothing on the body: the game's HUD is whole on the floating panel; " + card.Report();
            }
            return card.Report() + " | " + PlateReport()
                   + " | " + (feed != null ? feed.Report() : "no loot lines yet");
        }

        /// <summary>
        /// Subcommands are "xp", "look", "money" and "loot", each needing at least one argument.
        /// Anything else returns the status report.
        /// </summary>
        private string Command(string[] args)
        {
            if (args.Length >= 2 && args[0] == "xp")
            {
                // Rank progress for testing: "xp 40" adds 40 experience to the held weapon's item;
                // "xp next" brings it just past the next rank.
                Holdable held = HandRig.Held;
                InventoryItem item = held != null ? held.inventoryItem : null;
                if (item == null)
                {
                    return "nothing held";
                }
                int before = item.GetRankLevel();
                if (before >= 5 && args[1] == "next")
                {
                    return held.name + ": already rank 5";
                }
                // With "next", the amount is 50·2.5^rank minus the current experience plus 0.01.
                // Example: at rank 2 with 200 experience, that is 312.5 − 200 + 0.01 = 112.51. Any
                // other argument is parsed as a float, and float.Parse throws on text it can't
                // read.
                float add = args[1] == "next"
                    ? 50f * Mathf.Pow(2.5f, before) - item.GetExperience() + 0.01f
                    : float.Parse(args[1], CultureInfo.InvariantCulture);
                item.AddExperience(add);
                return string.Format("{0}: rank {1} -> {2}, {3:0.00} toward the next",
                    held.name, before, item.GetRankLevel(), item.GetRankLevelProgressNormalized());
            }
            if (args.Length >= 2 && args[0] == "look")
            {
                // Any value other than "on" turns the test look off.
                WeaponCard.TestLook = args[1] == "on";
                return "weapon card judged " + (WeaponCard.TestLook ? "with the eyes on it" : "with the head's own gaze");
            }
            if (args.Length >= 2 && args[0] == "money")
            {
                // Changes the player's coins through their own stats, as a pickup does.
                Unit unit = StaticInstance<GameManager>.Instance?.PlayerUnit;
                if (unit == null)
                {
                    return "no player";
                }
                int before = unit.Stats.GetWorldResource(WorldResources.Money);
                // A negative amount takes coins away. Non-integer text makes int.Parse throw.
                unit.Stats.ModifyWorldResource(WorldResources.Money, int.Parse(args[1], CultureInfo.InvariantCulture), "ammohud");
                string native = hud != null && hud.moneyAmount != null ? hud.moneyAmount.text : "?";
                return string.Format("coins {0} -> {1} (the game's own HUD text says {2})",
                    before, unit.Stats.GetWorldResource(WorldResources.Money), native);
            }
            if (args.Length >= 2 && args[0] == "loot")
            {
                // A made-up pickup, queued the way the game queues its own loot lines.
                Player player = StaticInstance<GameManager>.Instance?.PlayerScript;
                if (player == null)
                {
                    return "no player";
                }
                // Type.GetField looks up a public field by its exact, case-sensitive name.
                FieldInfo field = typeof(ItemIds).GetField(args[1]);
                if (field == null)
                {
                    return "unknown item id " + args[1];
                }
                ItemDefinition def = AssetAccess.GetAsset((ItemId)field.GetValue(null));
                if (def == null)
                {
                    return "no item definition for " + args[1];
                }
                // Defaults to one line. A count of zero or less queues nothing.
                int count = args.Length >= 3 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 1;
                for (int i = 0; i < count; i++)
                {
                    player.recentlyAddedPickups.Enqueue(new Player.PickupNote(def, 0, false));
                }
                // Reports 4 s when no HUD is found.
                return string.Format("loot line for {0} queued {1}x (the game shows it next frame, for {2:0.0} s)",
                    args[1], count, hud != null ? hud.notificationDuration : 4f);
            }
            return Report();
        }

        // ---- the plate ------------------------------------------------

        private void BuildPlate()
        {
            // Plate layout in the plate's units: health at y=118, charge at 8 and coins at -118,
            // all 570 wide. The put-away slot has zero scale and a non-interactive canvas group at
            // alpha 0, so whatever is parked there is neither seen nor clicked. With no game font,
            // the labels keep their default font.
            RectTransform plate = WristGear.Plate;
            TMP_FontAsset font = hud != null && hud.moneyAmount != null ? hud.moneyAmount.font : null;
            healthSlot = Slot(plate, "Health", new Vector2(0f, 118f), new Vector2(570f, 110f));
            charge = Label(plate, "Charge", new Vector2(0f, 8f), new Vector2(570f, 100f), font, 68f,
                TextAlignmentOptions.Center);
            coinRow = Slot(plate, "Coins", new Vector2(0f, -118f), new Vector2(570f, 100f));
            coinIcon = Slot(coinRow, "Coin", Vector2.zero, new Vector2(86f, 86f)).gameObject.AddComponent<Image>();
            coinIcon.preserveAspect = true;
            coinIcon.raycastTarget = false;
            coinIcon.enabled = false;
            coins = Label(coinRow, "Count", Vector2.zero, new Vector2(400f, 100f), font, 80f,
                TextAlignmentOptions.MidlineLeft);
            coins.rectTransform.pivot = new Vector2(0f, 0.5f);
            putAway = Slot(plate, "Put away", Vector2.zero, new Vector2(10f, 10f));
            putAway.localScale = Vector3.zero;
            CanvasGroup parked = putAway.gameObject.AddComponent<CanvasGroup>();
            parked.alpha = 0f;
            parked.interactable = false;
            parked.blocksRaycasts = false;
            if (plateDepth == null)
            {
                // The depth backing is added once and kept across rebuilds.
                plateDepth = DepthBacking.Add(plate, plate, 10, 12f);
            }
            // Reset so the new labels get written on the next update.
            coinCount = int.MinValue;
            shownCharge = shownMax = -1;
        }

        /// <summary>
        /// Toggles the plate only when its own active state differs.
        /// </summary>
        private static void ShowPlate(bool on)
        {
            RectTransform plate = WristGear.Plate;
            if (plate != null && plate.gameObject.activeSelf != on)
            {
                plate.gameObject.SetActive(on);
            }
        }

        /// <summary>
        /// The child takes its parent's layer. It is parented with worldPositionStays false, so pos
        /// and size are set in the parent's space.
        /// </summary>
        private static RectTransform Slot(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            GameObject child = new GameObject(name, typeof(RectTransform))
            {
                layer = parent.gameObject.layer
            };
            RectTransform rt = (RectTransform)child.transform;
            rt.SetParent(parent, false);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// Makes a gold, single-line, non-wrapping text that overflows its rect and ignores
        /// raycasts.
        /// </summary>
        private static TMP_Text Label(RectTransform parent, string name, Vector2 pos, Vector2 size,
            TMP_FontAsset font, float fontSize, TextAlignmentOptions align)
        {
            TextMeshProUGUI tmp = Slot(parent, name, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                tmp.font = font;
            }
            tmp.fontSize = fontSize;
            tmp.color = Gold;
            tmp.alignment = align;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Shows the stored amulet resource against its storage maximum, falling back to 5 when
        /// there is no definition or its maximum isn't positive. It writes only on a change.
        /// Example: 3 of 5 gives "Amulet 3/5" in grey; 5 of 5 gives "Return ready" in a warmer
        /// gold.
        /// </summary>
        private void UpdateCharge()
        {
            Unit player = StaticInstance<GameManager>.Instance?.PlayerUnit;
            if (player == null || charge == null)
            {
                return;
            }
            int stored = player.Stats.GetWorldResourceStash(WorldResources.Amulet);
            WorldResource def = AssetAccess.GetAsset(WorldResources.Amulet);
            int ceiling = def != null && def.maxAmountStored > 0 ? def.maxAmountStored : 5;
            if (stored == shownCharge && ceiling == shownMax)
            {
                return;
            }
            shownCharge = stored;
            shownMax = ceiling;
            charge.text = stored >= ceiling ? "Return ready" : string.Format("Amulet {0}/{1}", stored, ceiling);
            charge.color = stored >= ceiling
                ? new Color(1f, 0.85f, 0.45f, 1f)
                : new Color(0.73f, 0.69f, 0.64f, 1f);
        }

        /// <summary>
        /// Retries FindCoin every frame until a picture is found. A pop starts only on an increase
        /// after the first reading. The easing step of dt/0.6 takes the pop from 1 to 0 in 0.6 s;
        /// the scale is 1 + 0.22·p², so 1.22 at p=1 and 1.055 at p=0.5.
        /// </summary>
        private void UpdateCoins()
        {
            Unit player = StaticInstance<GameManager>.Instance?.PlayerUnit;
            if (player == null || coins == null)
            {
                return;
            }
            if (!coinIcon.enabled)
            {
                FindCoin();
            }
            int now = player.Stats.GetWorldResource(WorldResources.Money);
            if (now != coinCount)
            {
                if (coinCount != int.MinValue && now > coinCount)
                {
                    coinPop = 1f;
                }
                coinCount = now;
                coins.text = now.ToString(CultureInfo.InvariantCulture);
                LayoutCoins();
            }
            if (hud.moneyAmount != null)
            {
                // The game's numeral colour is followed with alpha forced to 1; the plate's group
                // alpha handles the fade.
                Color numeral = hud.moneyAmount.color;
                numeral.a = 1f;
                coins.color = numeral;
            }
            if (coinPop > 0f)
            {
                coinPop = Mathf.MoveTowards(coinPop, 0f, Time.unscaledDeltaTime / 0.6f);
            }
            coinRow.localScale = Vector3.one * (1f + 0.22f * coinPop * coinPop);
        }

        /// The coin's own picture, taken from the game's money popup: the image named "Coin", else the
        /// first roughly square one.
        private void FindCoin()
        {
            if (hud.moneyPopup == null)
            {
                return;
            }
            Image found = null;
            foreach (Image image in hud.moneyPopup.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite == null)
                {
                    continue;
                }
                if (image.name == "Coin")
                {
                    found = image;
                    break;
                }
                Rect rect = image.rectTransform.rect;
                if (found == null && rect.width > 1f && rect.width <= rect.height * 1.5f)
                {
                    found = image;
                }
            }
            if (found == null)
            {
                return;
            }
            coinIcon.sprite = found.sprite;
            Color tint = found.color;
            tint.a = 1f;
            coinIcon.color = tint;
            coinIcon.enabled = true;
            LayoutCoins();
        }

        /// Centres the coin picture and the count together on the row.
        private void LayoutCoins()
        {
            float textWidth = 60f;
            try
            {
                textWidth = coins.GetPreferredValues(coins.text).x;
            }
            catch
            {
                textWidth = 48f * Mathf.Max(1, coins.text.Length);
            }
            float iconWidth = coinIcon.enabled ? 104f : 0f;
            float total = iconWidth + textWidth;
            coinIcon.rectTransform.anchoredPosition = new Vector2(-total * 0.5f + 43f, 0f);
            coins.rectTransform.sizeDelta = new Vector2(Mathf.Max(textWidth, 10f), 100f);
            coins.rectTransform.anchoredPosition = new Vector2(-total * 0.5f + iconWidth, 0f);
        }

        /// <summary>
        /// Measures the moved health bar in world space. GetWorldCorners gives bottom-left,
        /// top-left, top-right, bottom-right, so 0→3 is the width, 0→1 the height and 0/2 the
        /// diagonal for the centre. Sizes are world units ×100 as cm, and the width is also given
        /// as the angle it spans from the eye. A health fill of -1 means no bar. The facing angle
        /// is measured between the eye direction and the plate's back.
        /// </summary>
        private string PlateReport()
        {
            StringBuilder sb = new StringBuilder("plate: ");
            Vector3 eye = HeadRig.HeadWorldPosition;
            RectTransform plate = WristGear.Plate;
            if (plate == null)
            {
                return "plate: none";
            }
            float health = hud != null && hud.newHealthBarPrimary != null ? hud.newHealthBarPrimary.fillAmount : -1f;
            Vector3[] corners = new Vector3[4];
            if (healthSlot != null && healthSlot.childCount > 0)
            {
                ((RectTransform)healthSlot.GetChild(0)).GetWorldCorners(corners);
                Vector3 centre = (corners[0] + corners[2]) * 0.5f;
                sb.Append(string.Format("health {0:0.00} full, bar {1:0.0} x {2:0.0} cm ({3:0.0} deg wide from the eye, {4:0.00} m)",
                    health,
                    Vector3.Distance(corners[0], corners[3]) * 100f,
                    Vector3.Distance(corners[0], corners[1]) * 100f,
                    Vector3.Angle(corners[0] - eye, corners[3] - eye),
                    Vector3.Distance(eye, centre)));
            }
            else
            {
                sb.Append("health bar not moved yet");
            }
            sb.Append(string.Format("; charge \"{0}\" capitals {1:0.00} deg",
                charge != null ? charge.text : "", WeaponCard.DigitDegrees(charge, eye)));
            sb.Append(string.Format("; coins \"{0}\" {1}, digits {2:0.00} deg",
                coins != null ? coins.text : "",
                coinIcon != null && coinIcon.enabled ? "with the game's coin" : "no coin picture found",
                WeaponCard.DigitDegrees(coins, eye)));
            int parked = putAway != null ? putAway.childCount : 0;
            float facing = Vector3.Angle(eye - plate.position, -plate.forward);
            sb.Append(string.Format("; weapon and gadget squares {0}; plate {1}, alpha {2:0.00}",
                parked > 0 ? "put away" : "NOT put away",
                WristGear.Visible ? string.Format("facing the eyes within {0:0} deg", facing) : "not shown",
                WristGear.PlateGroup != null ? WristGear.PlateGroup.alpha : 1f));
            return sb.ToString();
        }

        // ---- moving the game's pieces and handing them back ------------------------------------------------

        private void Remember(RectTransform el)
        {
            if (moved.ContainsKey(el))
            {
                return;
            }
            moved[el] = new Moved
            {
                Rect = el,
                Parent = (RectTransform)el.parent,
                Sibling = el.GetSiblingIndex(),
                AnchorMin = el.anchorMin,
                AnchorMax = el.anchorMax,
                Pivot = el.pivot,
                SizeDelta = el.sizeDelta,
                Position = el.localPosition,
                Scale = el.localScale,
                Rotation = el.localRotation,
                Layer = el.gameObject.layer
            };
        }

        /// <summary>
        /// Reparents without keeping the world pose, centres the anchors and resets rotation, scale
        /// and position. The layer is set on the whole subtree to match the new parent. Callers
        /// then set their own scale and position.
        /// </summary>
        private void Attach(RectTransform el, RectTransform parent)
        {
            el.SetParent(parent, false);
            el.anchorMin = el.anchorMax = new Vector2(0.5f, 0.5f);
            el.localRotation = Quaternion.identity;
            el.localScale = Vector3.one;
            el.localPosition = Vector3.zero;
            SetLayer(el, parent.gameObject.layer);
        }

        /// <summary>
        /// Skips a piece already moved into this slot. Otherwise it scales the piece uniformly to
        /// fit its drawn rects inside the slot, with drawn sizes floored at 1. Example: a 570×110
        /// slot and an 800×60 drawing give min(0.7125, 1.83) = 0.7125. The offset puts the drawn
        /// centre on the slot's centre.
        /// </summary>
        private void Move(RectTransform el, RectTransform slot)
        {
            if (el == null || slot == null)
            {
                return;
            }
            if (moved.ContainsKey(el) && el.parent == slot)
            {
                return;
            }
            Remember(el);
            Attach(el, slot);
            bool textMissing;
            Bounds drawn = GraphicBounds(el, false, out textMissing);
            float scale = Mathf.Min(slot.rect.width / Mathf.Max(drawn.size.x, 1f),
                slot.rect.height / Mathf.Max(drawn.size.y, 1f));
            el.localScale = new Vector3(scale, scale, 1f);
            el.localPosition = -new Vector3(drawn.center.x, drawn.center.y, 0f) * scale;
            Plugin.Log.LogInfo(string.Format("HUD on the body: {0} on {1} (drawn size {2:0}x{3:0}, scale {4:0.000}).",
                el.name, slot.name, drawn.size.x, drawn.size.y, scale));
        }

        /// <summary>
        /// Parked without fitting; the zero-scale, transparent slot keeps it out of sight.
        /// </summary>
        private void PutAway(RectTransform el)
        {
            if (el == null || putAway == null)
            {
                return;
            }
            if (moved.ContainsKey(el) && el.parent == putAway)
            {
                return;
            }
            Remember(el);
            Attach(el, putAway);
            Plugin.Log.LogInfo("HUD on the body: " + el.name + " put away (the rosary shows the weapons and gadgets).");
        }

        /// <summary>
        /// The rect's size is read before Attach centres the anchors. With coinciding anchors,
        /// sizeDelta equals the size, so writing the old size back keeps the same width and height.
        /// </summary>
        private void MoveLoot(RectTransform el)
        {
            if (el == null || feed == null)
            {
                return;
            }
            if (moved.ContainsKey(el) && el.parent == feed.Root)
            {
                return;
            }
            Vector2 size = el.rect.size;
            Remember(el);
            Attach(el, feed.Root);
            el.sizeDelta = size;
            Plugin.Log.LogInfo(string.Format("HUD on the body: {0} ({1} lines made, {2:0}x{3:0}) to the loot feed.",
                el.name, el.childCount, size.x, size.y));
        }

        /// <summary>
        /// Hides the counter's storage text and ammo-type icon, then clears its fit key so Refit
        /// measures it afresh. An inactive counter can't show its digits yet, so it is marked for
        /// measuring again later.
        /// </summary>
        private void MoveCounter(RectTransform el)
        {
            if (el == null || card == null)
            {
                return;
            }
            if (moved.ContainsKey(el) && el.parent == card.Ammo)
            {
                return;
            }
            Remember(el);
            Attach(el, card.Ammo);
            AmmoCounter counter = el.GetComponent<AmmoCounter>();
            if (counter != null)
            {
                Mute(counter.storageText, el);
                Mute(counter.ammoTypeIcon, el);
            }
            fitKey.Remove(el);
            Refit(el);
            if (!el.gameObject.activeInHierarchy)
            {
                pendingFit = el;
            }
        }

        /// <summary>
        /// Skips nulls, the owner itself (fading it would hide the whole counter) and anything
        /// already muted. An existing canvas group has its alpha remembered; otherwise a new one is
        /// added and marked so RestoreAll destroys it. Alpha 0 hides the whole subtree.
        /// </summary>
        private void Mute(Component c, Transform owner)
        {
            if (c == null || c.transform == owner || mutedSet.Contains(c.transform))
            {
                return;
            }
            CanvasGroup group = c.GetComponent<CanvasGroup>();
            Muted entry = new Muted
            {
                Group = group,
                Added = group == null,
                Alpha = group != null ? group.alpha : 1f
            };
            if (entry.Added)
            {
                entry.Group = c.gameObject.AddComponent<CanvasGroup>();
                entry.Group.interactable = false;
                entry.Group.blocksRaycasts = false;
            }
            entry.Group.alpha = 0f;
            muted.Add(entry);
            mutedSet.Add(c.transform);
        }

        /// <summary>
        /// Walks from t up to top, inclusive, and reports whether any transform on the way is
        /// muted. Muted transforms above top don't count. If top isn't an ancestor, the walk goes
        /// to the root.
        /// </summary>
        private bool IsMuted(Transform t, Transform top)
        {
            for (; t != null; t = t.parent)
            {
                if (mutedSet.Contains(t))
                {
                    return true;
                }
                if (t == top)
                {
                    break;
                }
            }
            return false;
        }

        /// Scales a counter into the weapon card's counter area, again only when its texts changed length.
        private void Refit(RectTransform el)
        {
            bool active = el.gameObject.activeInHierarchy;
            if (!active && card.Fitted.ContainsKey(el))
            {
                return;
            }
            StringBuilder key = new StringBuilder();
            foreach (TMP_Text text in el.GetComponentsInChildren<TMP_Text>(true))
            {
                if (!IsMuted(text.transform, el))
                {
                    key.Append(text.text != null ? text.text.Length : 0).Append('|');
                }
            }
            if (!active)
            {
                key.Append('~');
            }
            string fit = key.ToString();
            string last;
            if (fitKey.TryGetValue(el, out last) && last == fit)
            {
                return;
            }
            fitKey[el] = fit;
            bool textMissing;
            Bounds drawn = GraphicBounds(el, true, out textMissing);
            Vector2 area = WeaponCard.CounterArea;
            float scale = Mathf.Min(area.x / Mathf.Max(drawn.size.x, 1f), area.y / Mathf.Max(drawn.size.y, 1f));
            el.localScale = new Vector3(scale, scale, 1f);
            el.localPosition = -new Vector3(drawn.center.x, drawn.center.y, 0f) * scale;
            card.Fitted[el] = new Vector2(drawn.size.x * scale, drawn.size.y * scale);
            Plugin.Log.LogInfo(string.Format("[ammohud] {0} on the weapon card: drawn size {1:0}x{2:0}{3}, scale {4:0.00}.",
                el.name, drawn.size.x, drawn.size.y, textMissing ? " (its digits not drawn yet)" : "", scale));
        }

        /// The drawn extent of an element's graphics in its own space; with textBounds, texts count by
        /// their glyphs instead of their rects.
        private Bounds GraphicBounds(RectTransform el, bool textBounds, out bool textMissing)
        {
            textMissing = false;
            Vector3[] corners = new Vector3[4];
            Bounds bounds = default(Bounds);
            bool any = false;

            void Add(Vector3 world)
            {
                Vector3 local = el.InverseTransformPoint(world);
                if (!any)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    any = true;
                    return;
                }
                bounds.Encapsulate(local);
            }

            foreach (Graphic graphic in el.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic is TMP_SubMeshUI || IsMuted(graphic.transform, el))
                {
                    continue;
                }
                if (textBounds)
                {
                    TMP_Text text = graphic as TMP_Text;
                    if (text != null)
                    {
                        if (string.IsNullOrEmpty(text.text))
                        {
                            continue;
                        }
                        if (!text.gameObject.activeInHierarchy)
                        {
                            textMissing = true;
                            continue;
                        }
                        text.ForceMeshUpdate(false, false);
                        Bounds glyphs = text.textBounds;
                        if (glyphs.size.x < 0.5f)
                        {
                            textMissing = true;
                            continue;
                        }
                        RectTransform rt = text.rectTransform;
                        Add(rt.TransformPoint(new Vector3(glyphs.min.x, glyphs.min.y, 0f)));
                        Add(rt.TransformPoint(new Vector3(glyphs.min.x, glyphs.max.y, 0f)));
                        Add(rt.TransformPoint(new Vector3(glyphs.max.x, glyphs.min.y, 0f)));
                        Add(rt.TransformPoint(new Vector3(glyphs.max.x, glyphs.max.y, 0f)));
                        continue;
                    }
                }
                Rect rect = graphic.rectTransform.rect;
                if (rect.width >= 1f && rect.height >= 1f)
                {
                    graphic.rectTransform.GetWorldCorners(corners);
                    foreach (Vector3 corner in corners)
                    {
                        Add(corner);
                    }
                }
            }
            if (!any)
            {
                bounds = new Bounds(Vector3.zero, new Vector3(el.rect.width, el.rect.height, 0f));
            }
            return bounds;
        }

        /// <summary>
        /// Sets the layer on t and, recursively, on every descendant.
        /// </summary>
        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            foreach (Transform child in t)
            {
                SetLayer(child, layer);
            }
        }

        /// Pieces whose original parent is gone have no home to go back to: they are destroyed.
        private void DropOrphans()
        {
            List<RectTransform> orphans = null;
            foreach (KeyValuePair<RectTransform, Moved> pair in moved)
            {
                if (pair.Value.Parent != null)
                {
                    continue;
                }
                if (pair.Key != null)
                {
                    Destroy(pair.Key.gameObject);
                }
                if (orphans == null)
                {
                    orphans = new List<RectTransform>();
                }
                orphans.Add(pair.Key);
            }
            if (orphans == null)
            {
                return;
            }
            foreach (RectTransform el in orphans)
            {
                moved.Remove(el);
                fitKey.Remove(el);
                card?.Fitted.Remove(el);
            }
            muted.RemoveAll(m => m.Group == null);
            mutedSet.RemoveWhere(t => t == null);
        }

        /// <summary>
        /// Does nothing when nothing is moved. The feed is released first, then mutes are undone:
        /// added groups are destroyed and existing ones get their alpha back. Then each piece is
        /// reparented and given its saved layout. The sibling index is set after SetParent, which
        /// puts the piece last. Pieces whose parent is gone are destroyed, and all bookkeeping is
        /// cleared.
        /// </summary>
        private void RestoreAll()
        {
            if (moved.Count == 0)
            {
                return;
            }
            feed?.Release();
            foreach (Muted entry in muted)
            {
                if (entry.Group == null)
                {
                    continue;
                }
                if (entry.Added)
                {
                    Destroy(entry.Group);
                }
                else
                {
                    entry.Group.alpha = entry.Alpha;
                }
            }
            muted.Clear();
            mutedSet.Clear();
            foreach (Moved m in moved.Values)
            {
                if (m.Rect == null)
                {
                    continue;
                }
                if (m.Parent == null)
                {
                    Destroy(m.Rect.gameObject);
                    continue;
                }
                m.Rect.SetParent(m.Parent, false);
                m.Rect.SetSiblingIndex(m.Sibling);
                m.Rect.anchorMin = m.AnchorMin;
                m.Rect.anchorMax = m.AnchorMax;
                m.Rect.pivot = m.Pivot;
                m.Rect.sizeDelta = m.SizeDelta;
                m.Rect.localPosition = m.Position;
                m.Rect.localScale = m.Scale;
                m.Rect.localRotation = m.Rotation;
                SetLayer(m.Rect, m.Layer);
            }
            moved.Clear();
            fitKey.Clear();
            card?.Fitted.Clear();
            Plugin.Log.LogInfo("HUD back on the panel.");
        }

        /// <summary>
        /// The layout a piece had before its first move; RestoreAll applies every field.
        /// </summary>
        private sealed class Moved
        {
            public RectTransform Rect;
            public RectTransform Parent;
            public int Sibling;
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 SizeDelta;
            public Vector3 Position;
            public Vector3 Scale;
            public Quaternion Rotation;
            public int Layer;
        }

        /// <summary>
        /// A faded canvas group. Added is true when Mute created the group, and Alpha holds the
        /// previous alpha of a group that already existed.
        /// </summary>
        private sealed class Muted
        {
            public CanvasGroup Group;
            public bool Added;
            public float Alpha;
        }
    }
}
