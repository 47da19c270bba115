/*
 * Turns laser and hand input over the VR inventory panel into the game's own drag events and
 * gamepad navigation state, and reports back a LaserView of rings and snap points for drawing.
 * Each frame, Tick runs TickInventory, which prepares the panel, senses both hands, and then gives
 * control to exactly one path: a hand carrying an item, a new hand grab, a finger pointing, the
 * laser holding an item, or the laser pointing. Taking an item sends a begin-drag event, moving
 * sends drag events, and dropping sends an end-drag event, after which the outcome is read back
 * from where the game put the item. The Harmony prefixes registered in Patch read the shared
 * static Instance and its held field, so that the game's buttons defer to this class while
 * something is carried. The dev commands resolve text targets to panel pixels and drive posed
 * debug hands through coroutines.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.Input;
using SulfurVR.VR;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using PerfectRandom.Sulfur.Core.Weapons;
using UIManager = PerfectRandom.Sulfur.Core.UI.UIManager;

namespace SulfurVR.UI
{
    // Drag & drop of game items by the laser. Pressing picks the item under the ray, dragging
    // moves the game's own drag ghost, releasing drops somewhere: into a grid cell, into a
    // paperdoll slot, or nowhere (the item is then put back where it came from). A short tap
    // keeps the item on the laser until the next press.
    //
    // The frame: while the laser points at something, the game's own gamepad frame is kept on
    // it (a grid cell, or a paperdoll slot), so the game's own buttons act where we point.
    // While an item is held, the game's Cross, Triangle and cancel are answered by us.
    //
    // The drop: the drag ends with the game's own end-drag event, and whatever was asked, the
    // result is read from where the item actually ended up.
    //
    // L1 sends the item (held or pointed at) to the next quick slot of its range: weapons, or
    // gadgets and food. Triangle throws the held item away.
    //
    // Stiction: inside a grid the held item snaps to the cells and sticks to its cell until
    // the laser is well past it (0.62 of a cell), so it doesn't flicker between neighbours.
    //
    // The hand grab: a hand reaching into the panel points there, its grip takes the item
    // under it, carries it and drops it or puts it back. Carried out of the panel the item
    // follows in the held card instead; let go at the weapon in the other hand, it is applied
    // to that weapon (oil, scroll, attachment, repair kit), or refused with the reason.
    internal sealed class InventoryPointer : MonoBehaviour
    {
        /// <summary>
        /// SlotMagnet is the starting best distance in SlotAt and SingleCell, so a slot up to 16 px
        /// outside its rectangle still counts as hit. When the laser is on a button, exact mode
        /// starts the search at 0 instead, and only a point inside the rectangle counts.
        /// </summary>
        private const float SlotMagnet = 16f;          // px; quick slots are big, the magnet can be wide
        /// <summary>
        /// OnGrid accepts points up to 0.45 of a cell beyond each edge. A grid 6 cells wide accepts
        /// cont.x from -0.45 to 6.45, and FindTarget then clamps the floor of that value back into
        /// 0..5.
        /// </summary>
        private const float GridMagnet = 0.45f;        // cells
        private const float Hysteresis = 0.12f;

        /// <summary>
        /// ScanGrids rebuilds this list at most every 0.5 s through nextScan. Between scans an
        /// entry can become a destroyed Unity object, which is why every reader checks it for null
        /// and for isActiveAndEnabled again.
        /// </summary>
        private readonly List<ItemGrid> grids = new List<ItemGrid>();
        private float nextScan;

        /// <summary>
        /// Edge detector for the panel opening and closing. TickInventory resets hover state once
        /// when the panel closes, and forces a rescan and a resync once when it opens.
        /// </summary>
        private bool wasOpen;
        private Target hover;                 // what the laser is pointing at
        private InventoryItem hoverItem;
        /// <summary>
        /// SyncFrame runs whenever forceSync is set, synced is false, or the target differs from
        /// syncedTarget. Any code that changes the game's frame behind this class sets forceSync so
        /// that the frame is put back under the laser.
        /// </summary>
        private bool synced;
        private bool forceSync;
        private float quietUntil;             // after a drag ends, hover sounds stay quiet until then
        /// <summary>
        /// Throttles exception logging in Tick to one warning every 5 s, while the put-back
        /// recovery still runs on every failure.
        /// </summary>
        private float nextErrorLog;
        private Target syncedTarget;          // where the game's frame was last told to be
        /// <summary>
        /// Used to turn L1 into a rising edge: l1Pressed holds for only one frame per press.
        /// </summary>
        private bool lastL1;

        // --- held item ----------------------------------------------------------------------
        private InventoryItem held;
        /// <summary>
        /// Which controller took the item. Feedback sounds and haptics for the whole carry go to
        /// that side.
        /// </summary>
        private bool heldLeft;
        private bool sticky;                  // tap-to-take: the drag stays until one more press
        /// <summary>
        /// Set by RequestDrop. TickHeld then waits for the game to register the hover before Drop
        /// runs, and a second request is ignored while one is pending.
        /// </summary>
        private bool dropPending;
        private bool heldRotated;             // the game turned the item: the grab offset resets
        /// <summary>
        /// The frame number of the drop request. TickHeld runs Drop no sooner than the next frame
        /// and no later than 6 frames after it.
        /// </summary>
        private int dropFrame;
        /// <summary>
        /// pressTime and pressPixel decide the tap: a release within 0.3 s and 24 px of the press
        /// leaves the item sticky instead of dropping it.
        /// </summary>
        private float pressTime;
        private Vector2 pressPixel;
        /// <summary>
        /// The last pixel sent to the drag ghost through drag events. Drop, PutBack and Refuse use
        /// it as the place to show words, and the next drag event's delta is measured from it.
        /// </summary>
        private Vector2 lastSent;
        private Vector2 grabOffset;    // pixels: the laser holds the drag where the item was picked up
        private Vector2 lastLaser;     // last laser position over the panel
        /// <summary>
        /// The target from the last TickHeld, and whether Valid accepted it. Drop reads both
        /// because the laser may have moved since.
        /// </summary>
        private Target heldTarget;
        private bool heldValid;
        /// <summary>
        /// Stiction anchor. It is only meaningful while lastGrid is the grid under the item, and
        /// HeldTarget resets lastGrid to null whenever the item leaves every grid.
        /// </summary>
        private Vector2Int lastBottomLeft;    // stiction anchor on lastGrid
        private ItemGrid lastGrid;

        // where the held item stood before it was taken; only ever compared against where it
        // landed, never decided with
        private ItemGrid originGrid;
        /// <summary>
        /// originCell and originSize describe the rectangle FreeSpot keeps clear, and the cell Drop
        /// compares to decide whether the item went home.
        /// </summary>
        private Vector2Int originCell;
        private PaperdollSlot originSlot;
        private Vector2Int originSize;    // its size at that moment, a turned item's already exchanged

        // --- hand grab -----------------------------------------------------------------------
        private bool handsOn;         // hand grab on and the panel within reach
        private bool byHand;          // what is carried follows the hand, not the ray
        private bool outside;         // carried by hand out of the panel
        private bool gunNear;         // near enough to the weapon in hand to apply the item to it
        /// <summary>
        /// Index into reach, matching the laser convention used in TickInventory.
        /// </summary>
        private int heldHand;         // which hand carries it (0 right, 1 left)
        private PaperdollSlot gunSlot;          // the slot the next release applies to
        private string gunRefusal;              // why that slot is refused (null: it is not)
        private Vector3 gunPoint;               // the point of the gun closest to the hand

        /// <summary>
        /// Enter and Exit bands form a hysteresis on the hand's signed distance from the panel
        /// plane. A hand enters between -3 cm and 15 cm, but once it is in, it leaves only past -7
        /// cm or 22 cm. A hand at -5 cm therefore stays in if it was in, and stays out if it was
        /// out.
        /// </summary>
        private const float EnterFront = -0.03f;     // m from the panel plane, hand in front of it
        private const float EnterBack = 0.15f;       // m past it
        private const float ExitFront = -0.07f;
        private const float ExitBack = 0.22f;
        private const float ClaimFront = -0.06f;     // claimed a little further out
        /// <summary>
        /// The same hysteresis, applied to the pixel margin around the panel: a hand must come
        /// within 60 px of the edge to enter, but only leaves beyond 160 px. ClaimMargin widens the
        /// band in which a grip press is claimed to 180 px.
        /// </summary>
        private const float EnterMargin = 60f;       // px off the panel's edge, to come back in
        private const float ExitMargin = 160f;       // px off the edge before it counts as away
        private const float ClaimMargin = 180f;
        /// <summary>
        /// TryHandGrab only takes an item if the grip is still down and was pressed within the last
        /// 0.35 s. A grip held while the hand slides into an item therefore does not grab it.
        /// </summary>
        private const float GrabWindow = 0.35f;      // s from the grip press to the grab
        /// <summary>
        /// Hysteresis for being near the gun: the hand counts as near within 11 cm, and stops
        /// counting only beyond 16 cm.
        /// </summary>
        private const float GunEnter = 0.11f;        // m from the gun
        private const float GunExit = 0.16f;
        /// <summary>
        /// TickHand keeps the carry alive for this long while the carrying hand is unsensed, then
        /// puts the item back.
        /// </summary>
        private const float LostGrace = 0.25f;       // s a carrying hand may go unsensed
        /// <summary>
        /// Yaw passed to the left debug hand by ApplyPose. Rest sets it.
        /// </summary>
        private float leftYaw;
        private Coroutine handScript;

        /// <summary>
        /// Per-hand sensing, index 0 right and 1 left, rewritten by SenseHands every frame.
        /// </summary>
        private readonly Reach[] reach = new Reach[2];
        private readonly bool[] fakeGrip = new bool[2];    // debug hands: grip held by a command
        private readonly bool[] fakePosed = new bool[2];   // debug hands: posed by a command
        /// <summary>
        /// Negative while the carrying hand is sensed. TickHand stamps it when the hand is first
        /// lost, so the grace period is measured from that moment.
        /// </summary>
        private float handLostAt = -1f;
        /// <summary>
        /// Pairs of kind (oil, scroll, attachment) and item definition name, recorded by Give.
        /// GivenName finds the first one still present, and Give skips names already in the list.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> given = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Debug hand positions in head-yaw space, one per hand. PoseAt corrects them iteratively
        /// and ApplyPose sends them to the handfake command.
        /// </summary>
        private readonly Vector3[] posed = { Vector3.zero, new Vector3(-0.2f, -0.3f, 0.35f) };

        private static readonly InventorySlot[] WeaponSlots = { InventorySlot.Weapon1, InventorySlot.Weapon2 };
        private static readonly InventorySlot[] GadgetSlots = { InventorySlot.Gadget1, InventorySlot.Gadget2, InventorySlot.Gadget3 };
        /// <summary>
        /// Static per-hand latch for GripClaimed. padGripDown holds last frame's grip, and
        /// padGripKept holds whether the current press was claimed by the panel.
        /// </summary>
        private static readonly bool[] padGripDown = new bool[2];
        private static readonly bool[] padGripKept = new bool[2];
        /// <summary>
        /// Indexed by rank 0..5. SetRank writes the entry for the wanted rank plus one as the
        /// weapon's experience.
        /// </summary>
        private static readonly float[] RankExperience = { 0f, 50f, 125f, 312.5f, 781.25f, 1953.125f };

        // --- geometry ------------------------------------------------------------------------

        private enum Kind { None, Cell, Slot }

        /// <summary>
        /// A place under a pointer. Kind decides which fields matter: Grid and Cell for Cell, Slot
        /// for Slot, none for None.
        /// </summary>
        private struct Target
        {
            public Kind Kind;
            public ItemGrid Grid;
            public Vector2Int Cell;
            public PaperdollSlot Slot;

            /// <summary>
            /// The item occupying the target right now, read live from the slot or the grid cell,
            /// so it can change while the target stays the same.
            /// </summary>
            public InventoryItem Item => Kind == Kind.Slot ? Slot.itemInSlot
                                       : Kind == Kind.Cell ? Grid.GetSlotAt(Cell)?.ItemInSlot : null;

            /// <summary>
            /// Field-by-field equality. Cell and Slot keep their defaults on the other Kind, so
            /// equal kinds compare cleanly.
            /// </summary>
            public bool Same(Target o) =>
                Kind == o.Kind && Grid == o.Grid && Cell == o.Cell && Slot == o.Slot;
        }

        /// <summary>
        /// What SenseHands knows about one hand this frame. Valid means the grab point was sensed;
        /// In means it is inside the panel band; Claim means a grip pressed now would belong to the
        /// panel; Owned means the current grip does; Used means this press already tried a grab;
        /// Raw is the unsmoothed pixel, and Pixel is the smoothed one.
        /// </summary>
        private struct Reach
        {
            public bool Valid;
            public bool In;
            public bool Claim;
            public bool Owned;
            public bool Used;
            public bool Grip;
            public bool Pressed;
            public float PressAt;
            public Vector3 World;
            public float Depth;
            public Vector2 Raw;
            public Vector2 Pixel;
            public Target Hover;
            public InventoryItem HoverItem;
        }

        // --- publics -------------------------------------------------------------------------

        public static InventoryPointer Instance { get; private set; }

        /// <summary>
        /// Read by the Harmony prefixes. It is false when no instance exists, so the game's
        /// handlers then run untouched.
        /// </summary>
        public static bool Holding => Instance != null && Instance.held != null;

        /// <summary>
        /// Sets the static Instance the patches rely on, adds the feedback component, and registers
        /// the inv, invslot and invgrab dev commands; RegisterHandCommands also adds the HeldCard.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            gameObject.AddComponent<InventoryFeedback>();
            DevCommands.Register("inv", a => State());
            DevCommands.Register("invslot", _ => QuickSlotCommand());
            RegisterHandCommands();
        }

        // --- game patches --------------------------------------------------------------------
        //
        // Each answers a keypress of the game for the duration of a drag: while something is
        // carried, only what we decided may apply.

        public static void Patch(Harmony h)
        {
            // Patches one method with a prefix named in this class. A missing method only logs a
            // warning, so the other patches still apply.
            void Pre(Type t, string method, string prefix)
            {
                var original = AccessTools.Method(t, method);
                if (original != null)
                    h.Patch(original, prefix: new HarmonyMethod(typeof(InventoryPointer), prefix));
                else
                    Plugin.Log.LogWarning(t.Name + "." + method +
                                          " not found: the VR inventory may misbehave there.");
            }

            // Cross while holding: the drop belongs to the drag, never to a shortcut
            Pre(typeof(InventoryUI), "NavigateUse", nameof(CrossWhileHolding));
            // Triangle while holding: throws the item away
            Pre(typeof(InventoryUI), "NavigateDropOrAlternativeUse", nameof(TriangleWhileHolding));
            // cancel while holding: put the item back but keep the panel open
            Pre(typeof(InventoryUI), "NavigateCancel", nameof(CancelWhileHolding));
            // the stick does not move the frame while an item is held
            Pre(typeof(InventoryUI), "Navigate", nameof(StickWhileHolding));
            // the gamepad legend always shows
            Pre(typeof(InventoryUI), "ToggleGamepadLegend", nameof(ControllerLegend));
            // Moves that refuse don't set the item on the floor: they put it back
            Pre(typeof(InventoryItem), "HandleDropOutside", nameof(NeverOnTheFloor));

            // The description panel stays within the panel's right edge.
            var desc = AccessTools.Method(typeof(ItemDescription), "LateUpdate");
            // A postfix, so it runs after the game's own LateUpdate has placed the description,
            // and its correction is the one that holds for the frame.
            if (desc != null)
                h.Patch(desc, postfix: new HarmonyMethod(typeof(InventoryPointer),
                                                         nameof(KeepDescriptionOnPanel)));
        }

        // Cross while holding: the drop belongs to the drag (a held item is never equipped by it)
        private static bool CrossWhileHolding()
        {
            // A Harmony prefix returning false skips the game's method, and returning true lets it
            // run, which is what every patch here does when nothing is held.
            if (Holding) { Instance.RequestDrop("Cross"); return false; }
            return true;
        }

        // Triangle while holding: throw it away, as the game's own keybinding does
        private static bool TriangleWhileHolding()
        {
            if (Holding) { Instance.ThrowAway(); return false; }
            return true;
        }

        // cancel while holding: put the item back but keep the panel open. An item taken at the
        // game's own frame is put back the same way; anything else closes the panel, as the
        // game does.
        private static bool CancelWhileHolding(InventoryUI __instance)
        {
            // The frame-taken case applies when the game itself is dragging an item but this class
            // holds nothing. The game handles the cancel when the panel is closed, inspect lock is
            // on, or a dialog is up.
            if (Holding) { Instance.PutBack("cancelled"); return false; }
            var item = __instance.draggingItem;
            if (item == null || !__instance.IsOpened || __instance.InspectGamepadLock ||
                Uim.informationDialogsActive.Count > 0) return true;
            item.DroppedOnInvalid();
            // If that did not end the drag, end it the game's own way.
            if (__instance.draggingItem == item) item.GenericDragEnd();
            // Instance can be null here, in which case feedback goes to the right side and no
            // resync is forced.
            InventoryFeedback.Place(Instance != null && Instance.heldLeft);
            Log(Name(item) + " taken at the frame, cancelled: put back (" + Where(item) + ").");
            if (Instance != null) Instance.forceSync = true;
            return false;
        }

        /// <summary>
        /// Returning false while holding swallows stick navigation, so the frame stays where the
        /// laser put it.
        /// </summary>
        private static bool StickWhileHolding()
        {
            return !Holding;
        }

        /// <summary>
        /// Overwrites the argument before the game's method runs, so the legend is always toggled
        /// on.
        /// </summary>
        private static void ControllerLegend(ref bool state)
        {
            state = true;
        }

        // The game wants to set a held item down on the floor: put it back instead
        private static bool NeverOnTheFloor(InventoryItem __instance)
        {
            // Only the item this class holds is redirected; any other item falls through to the
            // game's floor drop.
            if (Instance == null || Instance.held != __instance) return true;
            Plugin.Log.LogInfo("[inv] " + Name(__instance) +
                               " let go off the inventory: put back.");
            __instance.DroppedOnInvalid();
            return false;
        }

        // The description panel grows to the right: when it reaches past the panel's edge,
        // pull it back, with room left for the pointer.
        private static void KeepDescriptionOnPanel(ItemDescription __instance)
        {
            var t = __instance.transform;
            // over is how far the description's x plus 160 px times its scale reaches past
            // VRUI.Width. With a scale of 1.5, the panel is moved left until x + 240 stays at or
            // inside the width.
            var over = t.position.x + 160f * __instance.currentScale - VRUI.Width;
            if (over > 0f) t.position -= new Vector3(over, 0f, 0f);
        }

        private static UIManager Uim => StaticInstance<UIManager>.Instance;

        /// <summary>
        /// ui is set whenever the manager exists, even when this returns false, so the caller can
        /// still see that the panel is open under a menu or dialog.
        /// </summary>
        private static bool Open(out InventoryUI ui)
        {
            ui = Uim != null ? Uim.InventoryUI : null;
            return ui != null && ui.IsOpened && !VRMenu.Open && Uim.informationDialogsActive.Count == 0;
        }

        // --- tick ----------------------------------------------------------------------------

        public LaserView Tick(LaserInput input)
        {
            // Any exception from a tick is caught here, so one failure does not break the laser
            // for later frames.
            try
            {
                return TickInventory(input);
            }
            catch (Exception e)
            {
                if (Time.unscaledTime >= nextErrorLog)
                {
                    nextErrorLog = Time.unscaledTime + 5f;
                    Plugin.Log.LogWarning("[inv] " + e);
                }

                // Never strand the drag: put the item back, and let go
                if ((object)held != null)
                {
                    try
                    {
                        if (held != null && held.isBeingDragged && held.paperdollSlot == null)
                            held.DroppedOnInvalid();
                    }
                    catch (Exception ie) { Plugin.Log.LogWarning("[inv] put back: " + ie.Message); }
                    EndHold();
                }

                return default;
            }
        }

        /// <summary>
        /// Runs one frame. It ends holds when the panel is not usable, then lets exactly one of
        /// these drive the panel, in order: a hand carry, a new hand grab, a finger, the laser
        /// holding, or the laser pointing.
        /// </summary>
        private LaserView TickInventory(LaserInput input)
        {
            InventoryUI ui;
            if (!Open(out ui))
            {
                // The panel may still be open under the VR menu or a dialog. A live drag is
                // returned to its place before the hold ends.
                if (held != null && ui != null && ui.IsOpened && held.isBeingDragged)
                    held.DroppedOnInvalid();
                if ((object)held != null) EndHold();
                if (wasOpen)
                {
                    wasOpen = false;
                    hover = default;
                    hoverItem = null;
                    synced = false;
                    InventoryFeedback.Caption(false, default);
                }
                HandsAway();
                return default;
            }

            // On opening, the grid scan runs at once and the frame resyncs. lastL1 is seeded, so
            // an L1 already down when the panel opens does not count as a press.
            if (!wasOpen)
            {
                wasOpen = true;
                nextScan = 0f;
                forceSync = true;
                lastL1 = L1Down();
            }

            Prepare(ui);
            if (input.HasPixel) lastLaser = input.Pixel;

            bool l1 = L1Down();
            bool l1Pressed = l1 && !lastL1;
            lastL1 = l1;

            // The game can end a drag on its own (a dialog, the item consumed, a different
            // dragging item). The hold is then dropped without touching the item.
            if ((object)held != null && (held == null || ui.draggingItem != held || !held.isBeingDragged))
            {
                Log(Name(held) + " is no longer held (the game ended the drag).");
                EndHold();
            }

            // Hands are sensed before anything decides, so both grab and finger pointing read this
            // frame's positions.
            SenseHands();
            // -1 means no laser, 1 the left laser, 0 the right laser, matching reach indices.
            int laserHand = input.NoLaser ? -1 : input.Left ? 1 : 0;

            // A hand carry has priority over the laser. L1 is passed through so it can still send
            // the carried item to a quick slot.
            if (held != null && byHand)
                return Carrying(TickHand(ui, l1Pressed), laserHand);
            if (held == null && TryHandGrab(ui))
                return Carrying(TickHand(ui, false), laserHand);

            int touching = held == null ? TouchingHand(laserHand) : -1;
            // A finger beats the laser when it belongs to the laser's own hand, when there is no
            // laser, or when the laser is off the panel. Otherwise the laser keeps control and the
            // finger only gets a ring.
            if (touching >= 0 && (touching == laserHand || laserHand < 0 || !input.HasPixel))
                return FingerPointing(ui, touching, laserHand, l1Pressed);

            LaserView view = held != null ? TickHeld(ui, input, l1Pressed) : TickPointing(ui, input, l1Pressed);
            if (held == null) OtherHandRing(ref view, laserHand);
            return view;
        }

        private static bool L1Down() =>
            VirtualGamepad.Pad != null && VirtualGamepad.Pad.leftShoulder.isPressed;

        /// <summary>
        /// Per-frame setup. It rescans grids every 0.5 s, keeps the game in its gamepad mode with a
        /// 1:1 pixel mapping, makes sure a grid is navigated, and positions the caption.
        /// </summary>
        private void Prepare(InventoryUI ui)
        {
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                ScanGrids();
            }

            // The ray's pixels are the canvas's own: no conversion ratio.
            if (Uim.inventoryCanvasConversionRatio != Vector2.one)
                Uim.inventoryCanvasConversionRatio = Vector2.one;

            // The panel keeps its gamepad behaviour (frame, legend) while the laser drives it.
            var input = StaticInstance<GameManager>.Instance?.InputReader;
            // Switching the game into gamepad mode can reset its frame, so a resync is forced in
            // the same frame.
            if (input != null && !input.GamepadUsed)
            {
                input.GamepadUsed = true;
                forceSync = true;
            }

            if (ui.NavigationCurrentGrid == null)
                ui.NavigationCurrentGrid = ui.bagSpaceItemGrid;

            // The caption is shown 22 px beyond the yMax edge of the Gadget1 slot, and hidden when
            // that slot is not shown.
            var anchor = ui.paperdoll != null ? ui.paperdoll.GetSlot(InventorySlot.Gadget1) : null;
            if (anchor != null && anchor.isActiveAndEnabled)
            {
                var r = VRUI.PixelRect(anchor.RectTransform);
                InventoryFeedback.Caption(true, new Vector2(r.xMin, r.yMax + 22f));
            }
            else
                InventoryFeedback.Caption(false, default);
        }

        /// <summary>
        /// Keeps only grids that are active, set up, and have slots and a RectTransform, so the
        /// geometry code can use them without further setup checks.
        /// </summary>
        private void ScanGrids()
        {
            grids.Clear();
            foreach (var grid in FindObjectsByType<ItemGrid>(FindObjectsSortMode.None))
            {
                if (grid != null && grid.isActiveAndEnabled && grid.gridSetup && grid.slots != null &&
                    grid.RectTransform != null)
                    grids.Add(grid);
            }
        }

        // --- pointing (not carrying) ---------------------------------------------------------

        private LaserView TickPointing(InventoryUI ui, LaserInput input, bool l1Pressed)
        {
            var view = new LaserView { Active = true };
            Target target = input.HasPixel ? FindTarget(input.Pixel, hover, input.OnButton) : default;

            // Feedback plays only when the target changes. A different item plays the item sound;
            // any other target plays the cell sound; and both stay silent for 0.2 s after a hold
            // ends.
            if (!target.Same(hover))
            {
                InventoryItem item = target.Kind != Kind.None ? target.Item : null;
                bool quiet = Time.unscaledTime < quietUntil;
                if (item != null && item != hoverItem)
                {
                    if (!quiet) InventoryFeedback.Item(input.Left);
                }
                else if (target.Kind != Kind.None && !quiet)
                    InventoryFeedback.Cell(input.Left);
                hover = target;
                hoverItem = item;
                if (TestMode.Active)
                    Log("pointing at " + Describe(target) + (item != null ? " (" + Name(item) + ")" : ""));
            }

            // SyncFrame is skipped while the description is locked for inspection, so the frame
            // does not move away from the item being inspected.
            if (input.HasPixel && !ui.InspectGamepadLock &&
                (forceSync || !synced || !target.Same(syncedTarget)))
                SyncFrame(ui, target);

            if (input.HasPixel) FeedMouse(input.Pixel);

            InventoryItem pointed = target.Kind != Kind.None ? target.Item : null;

            // L1 first serves an item the game's own frame is dragging, then the item under the
            // laser.
            if (l1Pressed)
            {
                if (ui.draggingItem != null) QuickSlot(ui.draggingItem, input.Left);
                else if (pointed != null) QuickSlot(pointed, input.Left);
                else
                {
                    InventoryFeedback.Invalid(input.Left);
                    Log("L1 with nothing pointed at.");
                }
            }

            // The press goes to the first case that applies: unlock the inspect view, place the
            // game's frame drag, take the pointed item, or take at the frame when the laser is off
            // the panel. Otherwise the press is left to others.
            if (input.Pressed)
            {
                view.ConsumedPress = true;
                if (ui.InspectGamepadLock) ui.ToggleLockItemDescription();
                else if (ui.draggingItem != null) FrameDrop(ui, input.Left);
                else if (pointed != null) BeginHold(ui, target, pointed, input);
                else if (target.Kind == Kind.None && !input.HasPixel && ui.IsNavigating) FrameTake(ui, input.Left);
                else view.ConsumedPress = false;
            }

            view.OnTarget = target.Kind != Kind.None;
            if (target.Kind != Kind.None)
            {
                view.HasSnap = true;
                // Inside a grid the ring snaps to the item's centre rather than the hovered cell,
                // so a multi-cell item shows one steady ring wherever on it the laser sits.
                view.SnapPixel = pointed != null && target.Kind == Kind.Cell ? Center(pointed.RectTransform) : TargetCenter(target);
                view.RingPixels = pointed != null ? 20f : 14f;
                view.RingColor = pointed != null ? InventoryFeedback.Gold : new Color(0.98f, 0.76f, 0.36f, 0.6f);
            }
            return view;
        }

        // --- the game's frame ------------------------------------------------------------------

        private void SyncFrame(InventoryUI ui, Target t)
        {
            synced = true;
            forceSync = false;
            syncedTarget = t;
            LeaveSpecialFrames(ui);

            if (t.Kind == Kind.Cell)
            {
                ui.NavigatingPaperdoll = false;
                ui.NavigationPointerPaperdoll = null;
                ui.NavigationCurrentGrid = t.Grid;
                ui.IsNavigating = true;
                ui.SetPointerOnGridPosition(t.Cell);
                return;
            }

            if (t.Kind == Kind.Slot)
            {
                // Moving to an empty slot would otherwise leave the previously hovered grid item
                // highlighted.
                if (t.Slot.itemInSlot == null && ui.NavigatedCurrentItem != null)
                {
                    ui.NavigatedCurrentItem.OnNavigateExit();
                    ui.NavigatedCurrentItem = null;
                }
                ui.NavigationPointerPaperdoll = t.Slot;
                ui.NavigatingPaperdoll = true;
                ui.NavigationItemHovered = t.Slot.itemInSlot;
                ui.IsNavigating = true;
                ui.UpdateNavigationIndicator();
                return;
            }

            // While the game's frame drags an item, switching navigation off would lose where that
            // drag is meant to land.
            if (ui.draggingItem != null) return;
            if (ui.NavigatedCurrentItem != null)
            {
                ui.NavigatedCurrentItem.OnNavigateExit();
                ui.NavigatedCurrentItem = null;
            }
            ui.NavigationItemHovered = null;
            ui.IsNavigating = false;
            ui.UpdateNavigationIndicator();
        }

        /// <summary>
        /// Leaves the recipe book, info tab, resources and service button states, because those
        /// take the game's navigation away from grids and slots.
        /// </summary>
        private static void LeaveSpecialFrames(InventoryUI ui)
        {
            if (ui.NavigatingRecipeBook)
            {
                ui.NavigatingRecipeBook = false;
                if (ui.currentServiceStation != null) ui.currentServiceStation.OnNavigateAway();
            }
            ui.NavigatingInfoTab = false;
            if (ui.NavigatingResources)
            {
                if (ui.CurrentResource != null) ui.CurrentResource.OnNavigateExit();
                ui.NavigatingResources = false;
            }
            if (ui.serviceButtonSelected != null)
            {
                ui.serviceButtonSelected = null;
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            }
            if (ui.NavigationCurrentGrid == null)
                ui.NavigationCurrentGrid = ui.bagSpaceItemGrid;
        }

        /// <summary>
        /// Moves the game's mouse position and marks the input as gamepad use, so hover code runs
        /// while the game stays in gamepad mode.
        /// </summary>
        private static void FeedMouse(Vector2 pixel)
        {
            Uim.UpdateMousePosition(pixel);
            Uim.InventoryUI.ReportGamepadUse();
        }

        // A press with no laser on the panel takes at the game's own frame
        private void FrameTake(InventoryUI ui, bool left)
        {
            // NavigateSubmit is the game's own take. Success is confirmed only when the game then
            // reports this item as the one dragging.
            var item = ui.NavigationItemHovered;
            if (item == null) return;
            ui.NavigateSubmit();
            if (ui.draggingItem == item)
            {
                InventoryFeedback.Take(left);
                Log("take " + Name(item) + " at the gamepad frame.");
            }
        }

        // An item the game's frame holds is placed where the frame is
        private void FrameDrop(InventoryUI ui, bool left)
        {
            var item = ui.draggingItem;
            // A wrong paperdoll slot is refused before submitting, so the game never gets the
            // chance to swap or drop the item there.
            if (ui.NavigatingPaperdoll && ui.NavigationPointerPaperdoll != null && !Fits(item, ui.NavigationPointerPaperdoll))
            {
                Refuse("Wrong slot", Center(ui.NavigationPointerPaperdoll.RectTransform), left, true);
                Log(string.Format("{0} does not go in {1}.", Name(item), ui.NavigationPointerPaperdoll.exactSlot));
                return;
            }
            ui.NavigateSubmit();
            forceSync = true;
            // The drop is counted as placed only when the game is no longer dragging that item.
            if (ui.draggingItem != item)
            {
                InventoryFeedback.Place(left);
                Log("place " + Name(item) + " at the gamepad frame: " + Where(item) + ".");
            }
        }

        // --- holding -------------------------------------------------------------------------

        private void BeginHold(InventoryUI ui, Target t, InventoryItem item, LaserInput input, string by = null)
        {
            // Items in locked paperdoll slots are never taken.
            if (item.paperdollSlot != null && item.paperdollSlot.lockedSlot)
            {
                Refuse("Locked", input.Pixel, input.Left, true);
                return;
            }

            // The source is described before the drag starts, because afterwards the item no
            // longer sits in that cell or slot.
            string from = Describe(t);
            if (ui.NavigatedCurrentItem != null)
            {
                ui.NavigatedCurrentItem.OnNavigateExit();
                ui.NavigatedCurrentItem = null;
            }
            ui.NavigationItemHovered = null;
            ui.NavigatingPaperdoll = false;
            ui.NavigationPointerPaperdoll = null;

            // A grid item starts its drag at its own centre and a slot item starts at the laser,
            // so the ghost does not jump at the start. grabOffset keeps that gap: an item centred
            // at 500,300 taken with the laser at 480,310 gets offset 20,-10, and the laser at
            // 600,400 later sends the ghost to 620,390.
            Vector2 start = item.paperdollSlot != null ? input.Pixel : Center(item.RectTransform);
            FeedMouse(start);
            ExecuteEvents.Execute(item.gameObject, Ped(start, Vector2.zero), ExecuteEvents.beginDragHandler);

            // The take is confirmed by the game's state, not assumed. If the game half-started the
            // drag (the item is dragging, or it was moved to the top layer), it is put back before
            // the refusal.
            if (ui.draggingItem != item || !item.isBeingDragged)
            {
                if (ui.draggingItem == item || item.transform.parent == ui.topLayer)
                    item.DroppedOnInvalid();
                Refuse("Can't take", input.Pixel, input.Left, true);
                Log("could not take " + Name(item) + " from " + from + ".");
                return;
            }

            held = item;
            heldLeft = input.Left;
            sticky = false;
            dropPending = false;
            heldRotated = item.IsRotated;
            pressTime = Time.unscaledTime;
            pressPixel = input.Pixel;
            lastSent = start;
            grabOffset = start - input.Pixel;
            heldTarget = default;
            heldValid = true;
            lastGrid = null;
            // Origin snapshot: the slot it was dragged from, or its grid, cell and current size.
            // Drop and FreeSpot compare against this.
            originSlot = item.draggedFromPaperdollSlot;
            originGrid = item.ContainingGrid;
            originCell = item.gridPosition;
            originSize = item.InventorySize;

            ui.IsNavigating = false;
            ui.UpdateNavigationIndicator();
            InventoryFeedback.Take(input.Left);
            Log("take " + Name(item) + " from " + from + (by != null ? " " + by : "") + ".");
        }

        /// <summary>
        /// One frame of a laser or hand hold. It finishes a pending drop, follows rotation, moves
        /// the ghost toward HeldTarget, and turns release or a second press into a drop request.
        /// </summary>
        private LaserView TickHeld(InventoryUI ui, LaserInput input, bool l1Pressed)
        {
            var view = new LaserView { Active = true, Holding = true, ConsumedPress = input.Pressed, OnTarget = true };
            ui.IsNavigating = false;
            ui.NavigationItemHovered = null;

            // the drop waits a frame for the game to see the item where it was sent
            if (dropPending)
            {
                // A drop requested at frame 100 runs at frame 101 at the earliest, if the game
                // already reports the hover, and at frame 107 at the latest, whether it does or
                // not.
                if (Time.frameCount > dropFrame && (GameSees(ui, heldTarget) || Time.frameCount > dropFrame + 6))
                    Drop(ui);
                view.HasSnap = true;
                view.SnapPixel = lastSent;
                view.RingPixels = 22f;
                view.RingColor = heldValid ? InventoryFeedback.Good : InventoryFeedback.Bad;
                return view;
            }

            // The game can rotate the held item. The old offset no longer matches the new
            // footprint, so the ghost re-centres on the laser.
            if (held.IsRotated != heldRotated)
            {
                heldRotated = held.IsRotated;
                grabOffset = Vector2.zero;
                InventoryFeedback.Turn(heldLeft);
                Log(string.Format("turn {0} ({1}x{2}).", Name(held), held.InventorySize.x, held.InventorySize.y));
            }

            // When the laser leaves the panel, the last laser position keeps the target steady
            // instead of jumping to nothing.
            Vector2 laser = input.HasPixel ? input.Pixel : lastLaser;
            Vector2 to;
            Target target = HeldTarget(laser, out to);
            bool valid = Valid(target);
            if (!target.Same(heldTarget))
            {
                if (target.Kind != Kind.None) InventoryFeedback.Cell(heldLeft);
                if (TestMode.Active)
                    Log(Name(held) + " over " + Describe(target) + " (" + (valid ? "fits" : "does not fit") + ").");
            }
            heldTarget = target;
            heldValid = valid;

            // A drag event is sent only on movement, with the delta from the last position sent,
            // so a still laser adds no events.
            if (to != lastSent)
            {
                ExecuteEvents.Execute(held.gameObject, Ped(to, to - lastSent), ExecuteEvents.dragHandler);
                lastSent = to;
            }
            FeedMouse(to);

            if (l1Pressed)
            {
                QuickSlot(held, heldLeft);
                return view;
            }

            // On release, a tap leaves the item on the laser until the next press, and a longer or
            // wider move drops it. A hand carry is never a tap.
            if (!sticky)
            {
                if (!input.Held)
                {
                    bool tap = !byHand && Time.unscaledTime - pressTime < 0.3f && (laser - pressPixel).magnitude < 24f;
                    if (tap)
                    {
                        sticky = true;
                        Log(Name(held) + " stays on the laser (tap): press again to place it.");
                    }
                    else
                        RequestDrop("release");
                }
            }
            else if (input.Pressed)
                RequestDrop("press");

            view.HasSnap = true;
            view.SnapPixel = target.Kind != Kind.None ? to : laser;
            view.RingPixels = 22f;
            view.RingColor = target.Kind == Kind.None || !valid ? InventoryFeedback.Bad : InventoryFeedback.Good;
            return view;
        }

        // Where the held item would go: a slot under the laser, a grid under the laser (or
        // under the item's grab point), or nowhere; `to` is where the drag ghost is sent.
        private Target HeldTarget(Vector2 laser, out Vector2 to)
        {
            // A paperdoll slot under the laser wins over any grid, and the ghost is sent to the
            // slot's centre.
            var slot = SlotAt(laser);
            if (slot != null)
            {
                to = Center(slot.RectTransform);
                lastGrid = null;
                return new Target { Kind = Kind.Slot, Slot = slot };
            }

            Vector2 free = laser + grabOffset;
            Vector2 unused;
            // The grid under the laser wins. Otherwise a grid under the item's grab point (laser
            // plus offset) is used, except for single-item grids, which only count under the laser
            // itself.
            ItemGrid grid = grids.FirstOrDefault(x => x != null && x.isActiveAndEnabled && OnGrid(x, laser, false, out unused))
                         ?? grids.FirstOrDefault(x => x != null && x.isActiveAndEnabled && !(x is SingleItemPerSlotGrid) &&
                                                      OnGrid(x, free, false, out unused));

            if (grid != null)
            {
                if (grid is SingleItemPerSlotGrid)
                {
                    // Single-item grids snap to the nearest slot visual. The held item's size
                    // plays no part there.
                    var cell = SingleCell(grid, laser);
                    var single = new Target { Kind = Kind.Cell, Grid = grid, Cell = cell };
                    to = TargetCenter(single);
                    lastGrid = grid;
                    return single;
                }

                // corner is the item's bottom-left corner in cells, taken from the grab point. For
                // a 2x3 item with the point at 4.3,5.1 cells, the corner is 3.3,3.6, and rounding
                // gives bottom-left 3,4.
                var size = new Vector2(held.InventorySize.x, held.InventorySize.y);
                Vector2 corner = Local(grid, free) / grid.tileSize - size * 0.5f;
                var bottomLeft = new Vector2Int(Mathf.FloorToInt(corner.x + 0.5f), Mathf.FloorToInt(corner.y + 0.5f));
                // Stiction on each axis. With lastBottomLeft.x 3 and corner.x 3.55, rounding alone
                // would give 4, but the item stays on 3 until corner.x reaches 3.62.
                if (grid == lastGrid)
                {
                    if (Mathf.Abs(corner.x - lastBottomLeft.x) < 0.62f) bottomLeft.x = lastBottomLeft.x;
                    if (Mathf.Abs(corner.y - lastBottomLeft.y) < 0.62f) bottomLeft.y = lastBottomLeft.y;
                }
                // The footprint is kept inside the grid. Max with 0 stops the range from going
                // negative when the item is larger than the grid.
                bottomLeft.x = Mathf.Clamp(bottomLeft.x, 0, Mathf.Max(0, grid.gridSize.x - held.InventorySize.x));
                bottomLeft.y = Mathf.Clamp(bottomLeft.y, 0, Mathf.Max(0, grid.gridSize.y - held.InventorySize.y));
                lastGrid = grid;
                lastBottomLeft = bottomLeft;
                // The ghost goes to the pixel centre of the snapped footprint, not to the laser.
                to = Pixel(grid, (new Vector2(bottomLeft.x, bottomLeft.y) + size * 0.5f) * grid.tileSize);
                return new Target { Kind = Kind.Cell, Grid = grid, Cell = bottomLeft };
            }

            lastGrid = null;
            // Over no grid, the ghost follows the grab point, clamped to the panel's pixel bounds.
            to = new Vector2(Mathf.Clamp(free.x, 0f, VRUI.Width), Mathf.Clamp(free.y, 0f, VRUI.Height));
            return default;
        }

        /// <summary>
        /// Whether dropping at the target could work. Grids that do not belong to the player (shop,
        /// stash) are left to the game; player grids need room, or an item underneath that the held
        /// item upgrades.
        /// </summary>
        private bool Valid(Target t)
        {
            if (t.Kind == Kind.None) return false;
            if (t.Kind == Kind.Slot) return Fits(held, t.Slot);

            var grid = t.Grid;
            if (!PlayerGrid(grid)) return true;
            var single = grid as SingleItemPerSlotGrid;
            if (single != null)
                return single.PassesFilter(held) && grid.HasRoomFor(t.Cell, held.InventorySize, held);
            return grid.HasRoomFor(t.Cell, held.InventorySize, held) || UpgradeTarget(grid, t.Cell) != null;
        }

        // The item under the held one that it can be used on (caliber, repair, enchantment)
        private InventoryItem UpgradeTarget(ItemGrid g, Vector2Int bottomLeft)
        {
            // The probe cell is bottom-left plus half the size in integer division: a 2x3 item at
            // 3,4 probes 4,5.
            var under = g.GetSlotAt(bottomLeft + held.InventorySize / 2)?.ItemInSlot;
            if (under == null || under == held) return null;
            if (held.IsCaliberModifier && under.CanRecieveCaliberMod(held.itemDefinition.modifiesCaliber)) return under;
            if (held.IsRepairKit && under.IsRepairable) return under;
            if (held.IsEnchantment && under.IsEnchantmentCompatible(held.itemDefinition)) return under;
            return null;
        }

        /// <summary>
        /// A grid belongs to the player when its owner is set and is the player.
        /// </summary>
        private static bool PlayerGrid(ItemGrid g) => g.owner != null && g.owner.isPlayer;

        /// <summary>
        /// An item fits a slot of its own slot type, or a gadget slot when it is consumable.
        /// Otherwise only a player-owned item that is used on the slot's contents and draws no
        /// refusal fits.
        /// </summary>
        private static bool Fits(InventoryItem item, PaperdollSlot slot)
        {
            if (item == null || slot == null || slot.lockedSlot) return false;
            var def = item.itemDefinition;
            if (slot.slotType == def.slotType || slot.slotType == SlotType.Gadget && def.useType == UseType.Consumable)
                return true;
            if (!item.OwnedByPlayer) return false;
            return UsedOnSlot(item, slot) && Refusal(item, slot) == null;
        }

        // The item is not equipped in that slot but used on what the slot holds
        private static bool UsedOnSlot(InventoryItem item, PaperdollSlot slot)
        {
            if (item == null || slot == null || !item.OwnedByPlayer) return false;
            var def = item.itemDefinition;
            if (slot.slotType == def.slotType || slot.slotType == SlotType.Gadget && def.useType == UseType.Consumable)
                return false;
            if (item.IsWeaponUpgrade && slot.slotType == SlotType.Weapon) return true;
            if (def.id == ItemIds.Attachment_Insurance && slot.slotType == SlotType.Insurance) return true;
            return item.IsRepairKit;
        }

        private void RequestDrop(string how)
        {
            // Duplicate requests, for example release and press in quick succession, collapse into
            // one drop.
            if (held == null || dropPending) return;
            dropPending = true;
            dropFrame = Time.frameCount;
            if (TestMode.Active) Log("drop " + Name(held) + " (" + how + ").");
        }

        /// <summary>
        /// Ends a laser or in-panel hand hold. It refuses by the local checks, or sends the
        /// end-drag event and judges by where the game left the item.
        /// </summary>
        private void Drop(InventoryUI ui)
        {
            // Fields are copied before EndHold clears them.
            var item = held;
            var target = heldTarget;
            bool left = heldLeft;
            string where = Describe(target);
            dropPending = false;

            // The first matching reason wins. A player-grid drop with no room but with an upgrade
            // target counts as valid, so it reaches the game.
            string reason = target.Kind == Kind.None ? "nothing there"
                : !heldValid && target.Kind == Kind.Slot ? "wrong slot"
                : !heldValid && PlayerGrid(target.Grid) ? "no room"
                : !GameSees(ui, target) ? "the game did not see it there"
                : null;

            if (reason != null)
            {
                // A wrong slot where the item would be used on the slot's contents gets the
                // specific reason, for example "Already on it", instead of "Wrong slot".
                string refusal = reason == "wrong slot" && UsedOnSlot(item, target.Slot) ? Refusal(item, target.Slot) : null;
                item.DroppedOnInvalid();
                EndHold();
                string word = target.Kind == Kind.None ? "Put back"
                    : reason == "wrong slot" ? refusal ?? "Wrong slot"
                    : reason == "no room" ? "No room" : "Try again";
                // The word shows where the ghost was last sent if that is on the panel, otherwise
                // at the item's restored position.
                Refuse(word, OnPanel(lastSent) ? lastSent : Center(item.RectTransform), left, false);
                Log("place " + Name(item) + " on " + where + ": " + reason + (refusal != null ? " (" + refusal + ")" : "") +
                    ", put back (" + Where(item) + ").");
                return;
            }

            // DoneWord and the upgraded item are worked out before the end-drag event, because the
            // game may consume the item.
            string done = DoneWord(item);
            // upgraded is set only when the item had no room on a player multi-cell grid, which
            // means the drop was a use on the item underneath, and the word shows at that item.
            InventoryItem upgraded = target.Kind == Kind.Cell && PlayerGrid(target.Grid) && !(target.Grid is SingleItemPerSlotGrid) &&
                                     !target.Grid.HasRoomFor(target.Cell, item.InventorySize, item)
                ? UpgradeTarget(target.Grid, target.Cell) : null;
            Vector2 wordAt = upgraded != null ? Center(upgraded.RectTransform)
                : target.Kind == Kind.Slot ? Center(target.Slot.RectTransform) : lastSent;

            ExecuteEvents.Execute(item.gameObject, Ped(lastSent, Vector2.zero), ExecuteEvents.endDragHandler);
            EndHold();

            // what the game did decides, not what was asked
            bool gone = Gone(item);
            // Success means the item was used up, or it landed on the asked grid or slot without
            // falling back home, unless home was what was asked. Example: asked for another cell
            // of the same grid but returned to its origin cell, landed and home are both true and
            // askedHome is false, so it is refused.
            bool landed = !gone && (target.Kind == Kind.Slot
                ? item.paperdollSlot == target.Slot
                : item.paperdollSlot == null && item.ContainingGrid == target.Grid);
            bool home = !gone && (item.paperdollSlot != null
                ? item.paperdollSlot == originSlot
                : originSlot == null && item.ContainingGrid == originGrid && item.gridPosition == originCell);
            bool askedHome = target.Kind == Kind.Slot
                ? target.Slot == originSlot
                : originSlot == null && target.Grid == originGrid && target.Cell == originCell;

            if (gone || landed && (!home || askedHome))
            {
                InventoryFeedback.Place(left);
                if (gone) InventoryFeedback.Say(done, wordAt, InventoryFeedback.Good, 28f);
                Log("place " + (gone ? "(used up)" : Name(item)) + " on " + where + ": done" +
                    (gone ? " (" + done + ")" : " (" + Where(item) + ")") + ".");
                return;
            }

            Refuse(target.Kind == Kind.Slot ? "Wrong slot" : "Can't go there", lastSent, left, false);
            Log("place " + Name(item) + " on " + where + ": refused by the game (" + Where(item) + ").");
        }

        // Whether the game's own drag handling sees the held item over the target
        private bool GameSees(InventoryUI ui, Target t)
        {
            if (t.Kind == Kind.Slot)
                return ui.paperdoll != null && ui.paperdoll.hoveredSlot == t.Slot;
            if (t.Kind != Kind.Cell) return true;

            var grid = t.Grid;
            // The item must be dragged within that grid, and no paperdoll slot may be hovered,
            // because a hovered slot would take the drop instead.
            if (held.ContainingGrid != grid || grid.draggingItem != held) return false;
            if (ui.paperdoll != null && ui.paperdoll.hoveredSlot != null) return false;
            if (grid is SingleItemPerSlotGrid)
                return grid.HoveredSlot != null && grid.HoveredSlot.GridPosition == t.Cell;

            // For a multi-cell grid over an empty probe cell, the game must hover the bottom-left
            // cell. Over an occupied one, it must hover the item there.
            var under = grid.GetSlotAt(t.Cell + held.InventorySize / 2)?.ItemInSlot;
            if (under == null)
                return grid.HoveredSlot != null && grid.HoveredSlot.GridPosition == t.Cell;
            return grid.HoveredItem == under;
        }

        /// <summary>
        /// Returns the held item to its place the game's way and ends the hold. Values are captured
        /// first, because EndHold clears them.
        /// </summary>
        private void PutBack(string why)
        {
            var item = held;
            Vector2 at = lastSent;
            bool left = heldLeft;
            bool wasOutside = outside;
            item.DroppedOnInvalid();
            EndHold();
            // A carry outside the panel, or a ghost off the panel, shows the word at the item's
            // restored spot, and the card flies back there.
            if (wasOutside || !OnPanel(at)) at = Center(item.RectTransform);
            if (wasOutside) HeldCard.Instance?.FlyTo(VRUI.PixelToWorld(at));
            InventoryFeedback.Place(left);
            Log(Name(item) + " " + why + ": put back (" + Where(item) + ").");
            InventoryFeedback.Say("Put back", at, InventoryFeedback.Gold, 26f);
        }

        private static bool OnPanel(Vector2 px) =>
            px.x >= 0f && px.y >= 0f && px.x <= VRUI.Width && px.y <= VRUI.Height;

        private void ThrowAway()
        {
            var item = held;
            bool left = heldLeft;
            var station = Uim.InventoryUI.CurrentServiceStation;
            // Items not owned by the player, or stations that disallow dropping, get a put-back
            // instead.
            if (!item.OwnedByPlayer || station != null && station.DisableItemDrop)
            {
                PutBack("cannot be thrown away here");
                return;
            }
            string name = Name(item);
            item.DropFromPlayer();
            // DropFromPlayer may end or destroy the drag. Unity's null check skips the drag end in
            // that case.
            if (item != null && item.isBeingDragged) item.GenericDragEnd();
            EndHold();
            InventoryFeedback.Place(left);
            Log(name + " thrown away (Triangle).");
        }

        /// <summary>
        /// Clears every piece of hold state and forces a frame resync. It does not touch the game's
        /// drag, so callers end or abandon that first. Hover sounds stay quiet for 0.2 s after.
        /// </summary>
        private void EndHold()
        {
            held = null;
            byHand = false;
            outside = false;
            gunNear = false;
            gunSlot = null;
            handLostAt = -1f;
            HeldCard.Instance?.Hide();
            sticky = false;
            dropPending = false;
            lastGrid = null;
            heldTarget = default;
            forceSync = true;
            hover = default;
            hoverItem = null;
            quietUntil = Time.unscaledTime + 0.2f;
        }

        // Used up: in no slot, not dragged, and not where its grid says it is
        private static bool Gone(InventoryItem item)
        {
            // A destroyed item is gone. An item in a slot or still dragged is not. A grid item
            // whose grid cell holds a different item, or no item, counts as used up.
            if (item == null) return true;
            if (item.paperdollSlot != null || item.isBeingDragged) return false;
            if (item.ContainingGrid == null) return true;
            return item.ContainingGrid.GetSlotAt(item.gridPosition)?.ItemInSlot != item;
        }

        // --- quick slots ---------------------------------------------------------------------

        public static int QuickNumber(InventorySlot s)
        {
            // Weapon1 and Weapon2 give 1 and 2, Gadget1 to Gadget3 give 3 to 5, and every other
            // slot gives 0.
            int weapon = Array.IndexOf(WeaponSlots, s);
            if (weapon >= 0) return weapon + 1;
            int gadget = Array.IndexOf(GadgetSlots, s);
            return gadget < 0 ? 0 : gadget + 3;
        }

        // Sends the item to the next quick slot of its range (the first empty one when it is
        // in none of them yet)
        private void QuickSlot(InventoryItem item, bool left)
        {
            var ui = Uim.InventoryUI;
            var doll = ui.paperdoll;
            Vector2 at = WordPixel(item);
            var def = item.itemDefinition;

            // Weapons cycle the two weapon slots; gadgets and consumables cycle the three gadget
            // slots; everything else is refused.
            InventorySlot[] range = def.slotType == SlotType.Weapon ? WeaponSlots
                : def.slotType == SlotType.Gadget || def.useType == UseType.Consumable ? GadgetSlots : null;
            if (range == null)
            {
                Refuse("Not for the rosary", at, left, true);
                Log("L1: " + Name(item) + " is not a weapon, gadget or food.");
                return;
            }
            if (!item.OwnedByPlayer)
            {
                Refuse("Buy it first", at, left, true);
                Log("L1: " + Name(item) + " is not the player's.");
                return;
            }

            // Slots that are missing, hidden or locked are left out of the cycle.
            List<PaperdollSlot> slots = range.Select(k => doll.GetSlot(k))
                                             .Where(s => s != null && s.isActiveAndEnabled && !s.lockedSlot)
                                             .ToList();
            // An item being dragged no longer sits in a slot, so the slot it came from counts as
            // its current one.
            PaperdollSlot current = item.paperdollSlot != null ? item.paperdollSlot : item.draggedFromPaperdollSlot;
            int index = current != null ? slots.IndexOf(current) : -1;
            // Not yet in the range, the item goes to the first empty slot, or the first slot when
            // all are full. In the range, it moves to the next slot cyclically: from index 2 of
            // three gadget slots it goes to index 0.
            PaperdollSlot next = index < 0
                ? slots.FirstOrDefault(s => s.itemInSlot == null) ?? slots.FirstOrDefault()
                : slots[(index + 1) % slots.Count];

            // With a single usable slot the item is already in, the cycle lands on the same slot.
            if (next == null || next == item.paperdollSlot)
            {
                Refuse("No quick slot", at, left, true);
                Log("L1: no other quick slot for " + Name(item) + ".");
                return;
            }
            if (item.paperdollSlot != null && item.paperdollSlot.lockedSlot)
            {
                Refuse("Locked", at, left, true);
                return;
            }

            string name = Name(item);
            var previous = next.itemInSlot;
            // Only a hand carry outside the panel shows the held card flying to where the item
            // went.
            bool fly = held == item && byHand && outside;

            // A dragged item is dropped on the chosen slot by the game's own drop handler, after
            // making that slot the hovered one.
            if (held == item || ui.draggingItem == item)
            {
                doll.SetHoveredSlot(next);
                item.HandleDropOnPaperdollSlot();
                if (ui.draggingItem == item) item.GenericDragEnd();
                if (held == item) EndHold();
                forceSync = true;
            }
            else if (ui.draggingItem == null)
            {
                if (ui.NavigatedCurrentItem != null)
                {
                    ui.NavigatedCurrentItem.OnNavigateExit();
                    ui.NavigatedCurrentItem = null;
                }
                ui.SetDraggingItem(item);
                item.OnNavigateBeginDrag();
                if (item.paperdollSlot != null) item.UnregisterAtPaperdollSlot();
                else item.UnregisterAtItemGrid();
                doll.SetHoveredSlot(next);
                item.HandleDropOnPaperdollSlot();
                // If the game is still dragging the item after the drop, the navigate drag is
                // ended, which returns it.
                if (item != null && ui.draggingItem == item) item.OnNavigateEndDrag();
                forceSync = true;
            }
            else
            {
                Refuse("Busy", at, left, true);
                return;
            }

            int number = QuickNumber(next.exactSlot);
            // When the slot held another item, the game may swap or move it. The log reports where
            // that item ended up.
            if (item != null && item.paperdollSlot == next)
            {
                InventoryFeedback.Assign(left);
                InventoryFeedback.Say(number.ToString(), Center(next.RectTransform), InventoryFeedback.Gold, 64f);
                if (fly) HeldCard.Instance?.FlyTo(VRUI.PixelToWorld(Center(next.RectTransform)));
                Log(string.Format("assign {0} -> quick slot {1} ({2}){3}.", name, number, next.exactSlot,
                    previous != null && previous != item ? ", " + Name(previous) + " moved to " + Where(previous) : ""));
                return;
            }

            // When a carried card flies back, the refusal word follows to the item's restored
            // spot.
            Vector2 now = item != null ? Center(item.RectTransform) : at;
            if (fly && OnPanel(now))
            {
                at = now;
                HeldCard.Instance?.FlyTo(VRUI.PixelToWorld(at));
            }
            Refuse("No room", at, left, true);
            Log(string.Format("assign {0} -> quick slot {1}: refused by the game ({2}).", name, number,
                item == null ? "-" : Where(item)));
        }

        // Where words about the item are shown
        private Vector2 WordPixel(InventoryItem item)
        {
            Vector2 center = Center(item.RectTransform);
            if (OnPanel(center)) return center;
            if (byHand && held == item)
            {
                Vector2 hand = reach[heldHand].Raw;
                return new Vector2(Mathf.Clamp(hand.x, 120f, 1800f), Mathf.Clamp(hand.y, 40f, 1040f));
            }
            return new Vector2(960f, 540f);
        }

        // --- geometry ------------------------------------------------------------------------

        private Target FindTarget(Vector2 px, Target previous, bool onButton)
        {
            var slot = SlotAt(px, onButton);
            if (slot != null) return new Target { Kind = Kind.Slot, Slot = slot };

            foreach (var grid in grids)
            {
                Vector2 cont;
                if (grid == null || !grid.isActiveAndEnabled || !OnGrid(grid, px, onButton, out cont)) continue;

                Vector2Int cell;
                if (grid is SingleItemPerSlotGrid)
                {
                    cell = SingleCell(grid, px, onButton);
                    if (cell.x < 0) continue;
                }
                else
                {
                    // Cell is the floor of the cell coordinate, clamped into the grid. Points in
                    // the magnet band outside the edges map to the border cells.
                    cell = new Vector2Int(Mathf.Clamp(Mathf.FloorToInt(cont.x), 0, grid.gridSize.x - 1),
                                          Mathf.Clamp(Mathf.FloorToInt(cont.y), 0, grid.gridSize.y - 1));
                    // stiction: stay on the previous cell until well past it
                    if (previous.Kind == Kind.Cell && previous.Grid == grid && cell != previous.Cell &&
                        Mathf.Abs(cont.x - (previous.Cell.x + 0.5f)) < 0.62f &&
                        Mathf.Abs(cont.y - (previous.Cell.y + 0.5f)) < 0.62f)
                        cell = previous.Cell;
                    // still on the same item: keep the cell
                    var item = grid.GetSlotAt(cell)?.ItemInSlot;
                    // Crossing the cells of one multi-cell item keeps the same cell, so the target
                    // and its sound stay put across the whole item.
                    if (item != null && previous.Kind == Kind.Cell && previous.Grid == grid &&
                        grid.GetSlotAt(previous.Cell)?.ItemInSlot == item)
                        cell = previous.Cell;
                }

                if (grid.GetSlotAt(cell) != null)
                    return new Target { Kind = Kind.Cell, Grid = grid, Cell = cell };
            }
            return default;
        }

        /// <summary>
        /// The nearest slot whose rectangle lies within the starting distance. Because the test is
        /// &lt;=, a later slot at an equal distance replaces an earlier one.
        /// </summary>
        private static PaperdollSlot SlotAt(Vector2 px, bool exact = false)
        {
            var doll = Uim?.InventoryUI?.paperdoll;
            if (doll == null || !doll.isActiveAndEnabled) return null;
            PaperdollSlot best = null;
            float bestDistance = exact ? 0f : SlotMagnet;
            foreach (var slot in doll.GetSlots())
            {
                if (slot == null || !slot.isActiveAndEnabled || slot.RectTransform == null) continue;
                float d = Distance(VRUI.PixelRect(slot.RectTransform), px);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = slot;
                }
            }
            return best;
        }

        // cont: the point in cells of the grid
        private static bool OnGrid(ItemGrid g, Vector2 px, bool exact, out Vector2 cont)
        {
            cont = default;
            if (g is SingleItemPerSlotGrid) return SingleCell(g, px, exact).x >= 0;
            if (g.tileSize.x <= 0f || g.tileSize.y <= 0f) return false;
            cont = Local(g, px) / g.tileSize;
            float magnet = exact ? 0f : GridMagnet;
            return cont.x >= -magnet && cont.y >= -magnet &&
                   cont.x <= g.gridSize.x + magnet && cont.y <= g.gridSize.y + magnet;
        }

        /// <summary>
        /// Returns -1,-1 when no slot visual is within reach. FindTarget skips the grid in that
        /// case.
        /// </summary>
        private static Vector2Int SingleCell(ItemGrid g, Vector2 px, bool exact = false)
        {
            var best = new Vector2Int(-1, -1);
            float bestDistance = exact ? 0f : SlotMagnet;
            for (int x = 0; x < g.gridSize.x; x++)
            {
                for (int y = 0; y < g.gridSize.y; y++)
                {
                    var visual = g.GetSlotAt(x, y)?.visual;
                    if (visual == null) continue;
                    float d = Distance(VRUI.PixelRect((RectTransform)visual.transform), px);
                    if (d <= bestDistance)
                    {
                        bestDistance = d;
                        best = new Vector2Int(x, y);
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Distance from a point to a rectangle: zero inside. For a rectangle spanning x 0..100 and
        /// a point at 110,50, dx is 10 and dy is 0, so the result is 10.
        /// </summary>
        private static float Distance(Rect r, Vector2 p)
        {
            float dx = Mathf.Max(r.xMin - p.x, 0f, p.x - r.xMax);
            float dy = Mathf.Max(r.yMin - p.y, 0f, p.y - r.yMax);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Converts a panel pixel to the grid's local space through the UI camera. Pixel below does
        /// the inverse.
        /// </summary>
        private static Vector2 Local(ItemGrid g, Vector2 px)
        {
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(g.RectTransform, px, VRUI.UiCamera, out local);
            return local;
        }

        private static Vector2 Pixel(ItemGrid g, Vector2 local) =>
            VRUI.UiCamera.WorldToScreenPoint(g.RectTransform.TransformPoint(local));

        private static Vector2 Center(RectTransform rt) => VRUI.PixelRect(rt).center;

        /// <summary>
        /// Prefers the cell's visual. Without one, it computes the cell's centre from tile size,
        /// assuming the grid's local origin is the bottom-left of cell 0,0.
        /// </summary>
        private static Vector2 TargetCenter(Target t)
        {
            if (t.Kind == Kind.Slot) return Center(t.Slot.RectTransform);
            if (t.Kind != Kind.Cell) return default;
            var visual = t.Grid.GetSlotAt(t.Cell)?.visual;
            if (visual != null) return Center((RectTransform)visual.transform);
            return Pixel(t.Grid, (new Vector2(t.Cell.x, t.Cell.y) + Vector2.one * 0.5f) * t.Grid.tileSize);
        }

        /// <summary>
        /// A synthetic left-button drag event. pressPosition equals position, so the game sees no
        /// travel since the press.
        /// </summary>
        private static PointerEventData Ped(Vector2 position, Vector2 delta) =>
            new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left,
                position = position,
                delta = delta,
                pressPosition = position,
                dragging = true
            };

        /// <summary>
        /// The haptic always plays; sound is optional, because some callers have already played the
        /// place sound.
        /// </summary>
        private static void Refuse(string word, Vector2 at, bool left, bool sound = true)
        {
            InventoryFeedback.Invalid(left);
            if (sound) InventoryFeedback.InvalidSound();
            InventoryFeedback.Say(word, at, InventoryFeedback.Bad, 28f);
        }

        // --- log -----------------------------------------------------------------------------

        private static void Log(string msg) => Plugin.Log.LogInfo("[inv] " + msg);

        private static string Name(InventoryItem item)
        {
            if (item == null) return "-";
            return item.itemDefinition != null ? item.itemDefinition.name : item.name;
        }

        /// <summary>
        /// Describe and Where only produce log and dev-command text; nothing decides on their
        /// strings.
        /// </summary>
        private static string Describe(Target t)
        {
            if (t.Kind == Kind.Cell)
                return string.Format("cell {0},{1} of {2}", t.Cell.x, t.Cell.y, t.Grid.name);
            if (t.Kind == Kind.Slot)
            {
                int quick = QuickNumber(t.Slot.exactSlot);
                return string.Format("slot {0}{1}", t.Slot.exactSlot, quick > 0 ? " (quick " + quick + ")" : "");
            }
            return "nothing";
        }

        private static string Where(InventoryItem item)
        {
            if (Gone(item)) return "gone";
            if (item.paperdollSlot != null) return "in slot " + item.paperdollSlot.exactSlot;
            if (item.ContainingGrid != null && item.gridPosition.x >= 0)
                return string.Format("at {0},{1} of {2}", item.gridPosition.x, item.gridPosition.y, item.ContainingGrid.name);
            return item.isBeingDragged ? "still held" : "nowhere";
        }

        // --- dev targets ---------------------------------------------------------------------

        // cell:x,y[,grid] / cell:free[,grid] / slot:Name / item:Id / px:x,y
        public bool Resolve(string spec, out Vector2 px, out string what)
        {
            px = default;
            what = spec;
            InventoryUI ui;
            if (!Open(out ui))
            {
                what = "the inventory is closed";
                return false;
            }
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                ScanGrids();
            }

            // Without a colon the whole spec is the kind and the argument is empty. "slot:Weapon1"
            // gives kind "slot" and argument "Weapon1".
            int colon = spec.IndexOf(':');
            string kind = colon > 0 ? spec.Substring(0, colon).ToLowerInvariant() : spec.ToLowerInvariant();
            string arg = colon > 0 ? spec.Substring(colon + 1) : "";
            string[] parts = arg.Split(',');
            var inv = CultureInfo.InvariantCulture;

            switch (kind)
            {
                case "px":
                    px = new Vector2(float.Parse(parts[0], inv), float.Parse(parts[1], inv));
                    return true;

                case "slot":
                {
                    InventorySlot slotName;
                    if (!Enum.TryParse(arg, true, out slotName))
                    {
                        what = "no slot " + arg;
                        return false;
                    }
                    var slot = ui.paperdoll?.GetSlot(slotName);
                    if (slot == null)
                    {
                        what = "no slot " + arg;
                        return false;
                    }
                    px = Center(slot.RectTransform);
                    return true;
                }

                case "item":
                {
                    var items = AllItems(ui).Where(i => i.itemDefinition != null).ToList();
                    // An exact definition name is preferred, then the first name containing the
                    // argument, checked across grids first and paperdoll slots after.
                    var item = items.FirstOrDefault(i => string.Equals(i.itemDefinition.name, arg, StringComparison.OrdinalIgnoreCase))
                            ?? items.FirstOrDefault(i => i.itemDefinition.name.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (item == null)
                    {
                        what = "no item " + arg;
                        return false;
                    }
                    px = Center(item.RectTransform);
                    what = Name(item) + " " + Where(item);
                    return true;
                }

                case "cell":
                {
                    // "cell:2,3,bag" names the grid in the third part; "cell:free,stash" names it
                    // in the second; otherwise the backpack grid is used.
                    ItemGrid grid = parts.Length > 2 ? GridNamed(ui, parts[2])
                                  : parts[0] == "free" && parts.Length > 1 ? GridNamed(ui, parts[1])
                                  : ui.bagSpaceItemGrid;
                    if (grid == null)
                    {
                        what = "no such grid";
                        return false;
                    }
                    if (parts[0] == "free")
                    {
                        // Searches for room for the held item's footprint, or for one cell when
                        // nothing is held, and aims at the centre of that footprint.
                        Vector2Int size = held != null ? held.InventorySize : Vector2Int.one;
                        Vector2Int spot = FreeSpot(grid, size);
                        if (spot.x < 0)
                        {
                            what = "no free spot in " + grid.name;
                            return false;
                        }
                        px = Pixel(grid, (new Vector2(spot.x, spot.y) + new Vector2(size.x, size.y) * 0.5f) * grid.tileSize);
                        what = string.Format("free spot {0},{1} of {2}", spot.x, spot.y, grid.name);
                        return true;
                    }
                    var cell = new Vector2Int(int.Parse(parts[0]), int.Parse(parts[1]));
                    if (grid.GetSlotAt(cell) == null)
                    {
                        what = string.Format("no cell {0} in {1} ({2}x{3})", cell, grid.name, grid.gridSize.x, grid.gridSize.y);
                        return false;
                    }
                    px = TargetCenter(new Target { Kind = Kind.Cell, Grid = grid, Cell = cell });
                    what = string.Format("cell {0},{1} of {2}", cell.x, cell.y, grid.name);
                    return true;
                }

                default:
                    what = "unknown target " + spec + " (cell:x,y / cell:free / slot:Name / item:Id / px:x,y)";
                    return false;
            }
        }

        // The top-most free spot, not overlapping where the held item came from
        private Vector2Int FreeSpot(ItemGrid g, Vector2Int size)
        {
            RectInt origin = held != null && originSlot == null && originGrid == g
                ? new RectInt(originCell, originSize)
                : new RectInt(-100, -100, 0, 0);
            for (int y = g.gridSize.y - size.y; y >= 0; y--)
            {
                for (int x = 0; x + size.x <= g.gridSize.x; x++)
                {
                    if (!origin.Overlaps(new RectInt(x, y, size.x, size.y)) &&
                        g.HasRoomFor(new Vector2Int(x, y), size, held))
                        return new Vector2Int(x, y);
                }
            }
            return new Vector2Int(-1, -1);
        }

        private ItemGrid GridNamed(InventoryUI ui, string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "bag":
                case "backpack":
                    return ui.bagSpaceItemGrid;
                case "service":
                case "shop":
                case "craft":
                {
                    var station = ui.CurrentServiceStation;
                    // The reference comparison yields null only when no station object exists at
                    // all.
                    return (object)station == null ? null : station.Grid;
                }
                case "stash":
                {
                    if (ui.InStashUI) return ui.StashInventoryItemGrid;
                    var station = ui.CurrentServiceStation;
                    return (object)station == null ? null : station.Grid;
                }
                default:
                    // Any other name matches the first scanned grid whose name contains it,
                    // ignoring case.
                    return grids.FirstOrDefault(g => g != null && g.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>
        /// A lazy sequence of grid items from every scanned grid, then items in paperdoll slots.
        /// Callers that filter or search run it anew each time.
        /// </summary>
        private IEnumerable<InventoryItem> AllItems(InventoryUI ui)
        {
            foreach (var grid in grids)
            {
                if (grid == null) continue;
                foreach (var item in grid.AllItemsInGridOnly())
                    if (item != null) yield return item;
            }
            if (ui.paperdoll != null)
            {
                foreach (var slot in ui.paperdoll.GetSlots())
                    if (slot != null && slot.itemInSlot != null) yield return slot.itemInSlot;
            }
        }

        private string QuickSlotCommand()
        {
            InventoryUI ui;
            if (!Open(out ui)) return "the inventory is closed";
            // Uses the held item, else the item under the laser hover.
            var item = held != null ? held : hover.Kind != Kind.None ? hover.Item : null;
            if (item == null) return "nothing pointed at or held";
            QuickSlot(item, heldLeft);
            return "quick slot asked for " + Name(item) + ": " + Where(item);
        }

        /// <summary>
        /// One-line summary for the inv dev command: hover, hold, the game's drag and frame, the
        /// five quick slots, and the scanned grids.
        /// </summary>
        private string State()
        {
            InventoryUI ui;
            if (!Open(out ui)) return "inventory closed";

            var sb = new StringBuilder();
            sb.Append("pointing at " + Describe(hover) + " (" + Name(hover.Kind != Kind.None ? hover.Item : null) + "); ");
            sb.Append(held != null
                ? "holding " + Name(held) + (sticky ? " (tap)" : "") + " over " + Describe(heldTarget) + " (" +
                  (heldValid ? "fits" : "does not fit") + "); "
                : "holding nothing; ");

            string frame;
            if (!ui.IsNavigating)
                frame = "off";
            else if (!ui.NavigatingPaperdoll)
                frame = string.Format("cell {0},{1} of {2}", ui.NavigationPointerGrid.x, ui.NavigationPointerGrid.y,
                                      ui.NavigationCurrentGrid?.name);
            else
            {
                var slot = ui.NavigationPointerPaperdoll;
                frame = "slot " + ((object)slot == null ? "" : slot.exactSlot.ToString());
            }
            sb.Append("game drag " + Name(ui.draggingItem) + "; frame " + frame + ", frame item " +
                      Name(ui.NavigationItemHovered) + "; ");

            sb.Append("quick slots:");
            foreach (var s in WeaponSlots.Concat(GadgetSlots))
            {
                var slot = ui.paperdoll?.GetSlot(s);
                sb.Append(string.Format(" {0}={1}", QuickNumber(s), slot == null ? "?" : Name(slot.itemInSlot)));
            }
            sb.Append("; grids: " + string.Join(", ", grids.Where(g => g != null)
                .Select(g => string.Format("{0} {1}x{2}", g.name, g.gridSize.x, g.gridSize.y))));
            return sb.ToString();
        }

        // --- hand grab -----------------------------------------------------------------------

        public static bool InventoryOpen =>
            !VRMenu.Open && Uim != null && Uim.InventoryUI != null && Uim.InventoryUI.IsOpened;

        /// <summary>
        /// distance is the configured reach clamped to 0.35..1 m, 0.5 m when unset. The return
        /// value says whether hand grab is enabled and the inventory is open.
        /// </summary>
        public static bool ReachPanel(out float distance)
        {
            distance = VRConfig.InventoryReach != null ? Mathf.Clamp(VRConfig.InventoryReach.Value, 0.35f, 1f) : 0.5f;
            return VRConfig.InventoryHandGrab != null && VRConfig.InventoryHandGrab.Value && InventoryOpen;
        }

        // A grip pressed while the hand claims the panel belongs to the panel until released
        public static bool GripClaimed(bool left)
        {
            int i = left ? 1 : 0;
            var grip = left ? SteamVRInput.GripLeft : SteamVRInput.GripRight;
            bool down = grip.Down;
            if (!down)
                padGripKept[i] = false;
            else if (!padGripDown[i])
                padGripKept[i] = Instance != null && Instance.handsOn && Instance.reach[i].Claim;
            padGripDown[i] = down;
            return padGripKept[i];
        }

        // The point between the fingers the hand grabs with
        internal static bool GrabPoint(bool left, out Vector3 p)
        {
            p = default;
            Vector3 origin, forward, up;
            float size;
            if (!HandRig.HandFrame(left, out origin, out forward, out up, out size)) return false;
            // A point 0.6 hand sizes forward and 0.18 down from the hand frame's origin, scaled so
            // that it stays between the fingers for any hand size.
            p = origin + forward * (0.6f * size) - up * (0.18f * size);
            return true;
        }

        private static bool PadGrip(int i) =>
            i == 1 ? SteamVRInput.GripLeft.Down : SteamVRInput.GripRight.Down;

        /// <summary>
        /// A debug hand counts only while fake hands are on and the real controller on that side is
        /// not tracked.
        /// </summary>
        private static bool FakeHand(int i)
        {
            if (!HandRig.FakeHands) return false;
            return !(i == 1 ? SteamVRInput.LeftHand : SteamVRInput.RightHand).Valid;
        }

        private static string Side(int i) => i == 1 ? "left" : "right";

        private static bool Inside(Vector2 px, float margin) =>
            px.x >= -margin && px.y >= -margin && px.x <= VRUI.Width + margin && px.y <= VRUI.Height + margin;

        /// <summary>
        /// Updates both Reach entries: grip edges, depth and pixel, the In and Claim bands with
        /// hysteresis, grip ownership, and logs of crossings.
        /// </summary>
        private void SenseHands()
        {
            float distance;
            bool on = ReachPanel(out distance) && VRUI.Panel != null;
            if (on && !handsOn)
                Log("hand grab on: a hand reaching into the panel points there, its grip takes.");
            handsOn = on;

            bool laserHolds = held != null && !byHand;
            var panel = VRUI.Panel;
            float now = Time.unscaledTime;

            for (int i = 0; i < 2; i++)
            {
                ref Reach r = ref reach[i];
                bool pad = PadGrip(i);
                bool grip = pad || fakeGrip[i];
                // Pressed is true only on the first frame of the grip.
                r.Pressed = grip && !r.Grip;
                r.Grip = grip;
                if (!grip) r.Used = false;

                bool wasIn = r.In;
                bool carrying = held != null && byHand && heldHand == i;

                Vector3 p = default;
                // A debug hand is sensed only after a command has posed it, so an unposed fake
                // hand never reaches into the panel.
                bool sensed = on && (fakePosed[i] || !FakeHand(i)) && GrabPoint(i == 1, out p);
                if (!sensed)
                {
                    r.Valid = false;
                    // The carrying hand keeps In and Claim while unsensed, so TickHand's LostGrace
                    // can run instead of dropping at once.
                    if (!(on && carrying))
                    {
                        r.In = false;
                        r.Claim = false;
                        r.Hover = default;
                        r.HoverItem = null;
                    }
                    OwnGrip(ref r, i, pad, now);
                    continue;
                }

                r.Valid = true;
                r.World = p;
                // Signed distance along the panel's forward: negative in front of the plane,
                // positive through it, matching the band constants.
                r.Depth = Vector3.Dot(p - panel.position, panel.forward);
                Vector3 local = panel.InverseTransformPoint(p);
                // Panel-local x and y shifted by 960,540, so the panel's local origin maps to
                // pixel 960,540.
                r.Raw = new Vector2(local.x + 960f, local.y + 540f);

                bool depthIn = wasIn ? r.Depth > ExitFront && r.Depth < ExitBack
                                     : r.Depth > EnterFront && r.Depth < EnterBack;
                r.In = depthIn && Inside(r.Raw, wasIn ? ExitMargin : EnterMargin);
                if (r.In)
                {
                    // Exponential smoothing with a 0.03 s time constant. At 90 fps, dt is about
                    // 0.011 s and t about 0.31, so the pixel covers about a third of the gap each
                    // frame. A fresh entry jumps straight to the raw point.
                    float t = 1f - Mathf.Exp(-Mathf.Max(Time.unscaledDeltaTime, 0.0001f) / 0.03f);
                    r.Pixel = wasIn ? Vector2.Lerp(r.Pixel, r.Raw, t) : r.Raw;
                }
                else
                {
                    r.Hover = default;
                    r.HoverItem = null;
                }

                // While the laser holds an item, no hand claims the panel. Otherwise the claim
                // band reaches a little in front of the enter band and 180 px off the edges.
                r.Claim = !laserHolds && (r.In || carrying ||
                                          r.Depth > ClaimFront && r.Depth < ExitBack && Inside(r.Raw, ClaimMargin));
                OwnGrip(ref r, i, pad, now);

                if (r.In != wasIn)
                {
                    if (r.In && !carrying) InventoryFeedback.Cell(i == 1);
                    Log(string.Format("hand ({0}) {1}: {2:0} cm ", Side(i), r.In ? "in the panel" : "out of the panel",
                            Mathf.Abs(r.Depth) * 100f) +
                        string.Format("{0}, at {1:0},{2:0}{3}.", r.Depth >= 0f ? "through it" : "in front",
                            r.Raw.x, r.Raw.y, carrying ? ", carrying " + Name(held) : ""));
                }
            }
        }

        /// <summary>
        /// A real grip is owned as GripClaimed latched it. A debug grip takes ownership from Claim
        /// at the press. Without a grip, nothing is owned.
        /// </summary>
        private void OwnGrip(ref Reach r, int i, bool pad, float now)
        {
            bool claimed = GripClaimed(i == 1);
            if (pad) r.Owned = claimed;
            else if (!fakeGrip[i]) r.Owned = false;
            else if (r.Pressed) r.Owned = r.Claim;

            // A fresh press re-arms the grab and restarts the GrabWindow clock.
            if (r.Pressed)
            {
                r.Used = false;
                r.PressAt = now;
            }
        }

        /// <summary>
        /// Clears per-hand sensing when the panel is closed or unusable. The held card is hidden
        /// only if nothing is held.
        /// </summary>
        private void HandsAway()
        {
            for (int i = 0; i < 2; i++)
            {
                reach[i].In = reach[i].Claim = reach[i].Owned = false;
                reach[i].Valid = false;
                reach[i].Hover = default;
                reach[i].HoverItem = null;
            }
            handsOn = false;
            if ((object)held == null) HeldCard.Instance?.Hide();
        }

        // The hand in the panel that points: the laser's own hand first, else the deeper one
        private int TouchingHand(int laserHand)
        {
            if (!handsOn) return -1;
            if (laserHand >= 0 && reach[laserHand].Valid && reach[laserHand].In) return laserHand;
            int best = -1;
            for (int i = 0; i < 2; i++)
            {
                if (reach[i].Valid && reach[i].In && (best < 0 || reach[i].Depth > reach[best].Depth))
                    best = i;
            }
            return best;
        }

        /// <summary>
        /// Runs the laser's pointing logic at the finger's smoothed pixel. Buttons are hit-tested
        /// so exact mode applies to them. The press is consumed only on a target, and the other
        /// hand still gets its ring.
        /// </summary>
        private LaserView FingerPointing(InventoryUI ui, int i, int laserHand, bool l1Pressed)
        {
            Vector2 px = reach[i].Pixel;
            var view = TickPointing(ui, new LaserInput { HasPixel = true, Pixel = px, Left = i == 1, OnButton = LaserPointer.ButtonAt(px) },
                                    l1Pressed);
            view.FingerPoints = true;
            view.FingerPixel = px;
            view.HideBeam = i == laserHand || laserHand < 0;
            view.ConsumedPress = view.OnTarget;
            // This hand's own ring comes from TickPointing, so its per-hand hover is cleared to
            // keep OtherHandRing from sounding on it later.
            reach[i].Hover = default;
            reach[i].HoverItem = null;
            OtherHandRing(ref view, i);
            return view;
        }

        /// <summary>
        /// While a hand carries, the press is always consumed. When the beam stays visible, the
        /// snap ring moves to the hand ring, so the beam's end is not mistaken for the carry.
        /// </summary>
        private LaserView Carrying(LaserView v, int laserHand)
        {
            v.ConsumedPress = true;
            v.FingerPoints = false;
            v.OnTarget = false;
            v.HideBeam = heldHand == laserHand || laserHand < 0;
            if (!v.HideBeam && v.HasSnap)
            {
                v.HandRing = true;
                v.HandRingPixel = v.SnapPixel;
                v.HandRingPixels = v.RingPixels;
                v.HandRingColor = v.RingColor;
                v.HasSnap = false;
            }
            return v;
        }

        // The ring of the other hand in the panel, on what it points at
        private void OtherHandRing(ref LaserView view, int exclude)
        {
            if (!handsOn) return;
            for (int i = 0; i < 2; i++)
            {
                if (i == exclude) continue;
                ref Reach r = ref reach[i];
                if (!r.Valid || !r.In) continue;

                Target t = FindTarget(r.Pixel, r.Hover, false);
                InventoryItem item = t.Kind != Kind.None ? t.Item : null;
                if (!t.Same(r.Hover))
                {
                    if (item != null && item != r.HoverItem) InventoryFeedback.Item(i == 1);
                    else if (t.Kind != Kind.None) InventoryFeedback.Cell(i == 1);
                    r.Hover = t;
                    r.HoverItem = item;
                }

                view.HandRing = true;
                if (t.Kind != Kind.None)
                {
                    view.HandRingPixel = item != null && t.Kind == Kind.Cell ? Center(item.RectTransform) : TargetCenter(t);
                    view.HandRingPixels = item != null ? 20f : 14f;
                    view.HandRingColor = item != null ? InventoryFeedback.Gold : new Color(0.98f, 0.76f, 0.36f, 0.6f);
                    return;
                }
                view.HandRingPixel = r.Pixel;
                view.HandRingPixels = 8f;
                view.HandRingColor = new Color(0.98f, 0.66f, 0.25f, 0.5f);
                return;
            }
        }

        /// <summary>
        /// Grabs only with a hand that is in the panel, owns a grip pressed within GrabWindow, and
        /// has not used that press yet. Used is set first, so a failed grab does not retry every
        /// frame.
        /// </summary>
        private bool TryHandGrab(InventoryUI ui)
        {
            if (!handsOn) return false;
            for (int i = 0; i < 2; i++)
            {
                ref Reach r = ref reach[i];
                if (!r.In || !r.Owned || r.Used || !r.Grip || Time.unscaledTime - r.PressAt > GrabWindow) continue;

                r.Used = true;
                bool left = i == 1;
                Target t = FindTarget(r.Pixel, default, false);
                InventoryItem item = t.Kind != Kind.None ? t.Item : null;
                // A grip slightly off an item still takes the nearest item within 48 px.
                if (item == null) item = ItemNear(ui, r.Pixel, 48f, out t);

                if (item == null)
                    Log(string.Format("hand ({0}) closes on nothing at {1:0},{2:0}.", Side(i), r.Pixel.x, r.Pixel.y));
                else if (ui.draggingItem != null)
                {
                    Refuse("Busy", r.Pixel, left, true);
                    Log("hand (" + Side(i) + ") closes on " + Name(item) + ", but the game's frame holds " +
                        Name(ui.draggingItem) + ".");
                }
                else
                {
                    // Inspect lock would hold the frame, so it is released before the take.
                    if (ui.InspectGamepadLock) ui.ToggleLockItemDescription();
                    BeginHold(ui, t, item, new LaserInput { HasPixel = true, Pixel = r.Pixel, Left = left },
                              "with the " + Side(i) + " hand");
                    // BeginHold can refuse, for example for a locked slot. The carry is marked as
                    // by hand only after it succeeded.
                    if (held == item)
                    {
                        byHand = true;
                        heldHand = i;
                        outside = false;
                        gunNear = false;
                        gunSlot = null;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The item whose rectangle is nearest to the pixel, within the radius. The target is
        /// rebuilt from where the item sits, so BeginHold describes the right source.
        /// </summary>
        private InventoryItem ItemNear(InventoryUI ui, Vector2 px, float radius, out Target t)
        {
            t = default;
            InventoryItem best = null;
            float bestDistance = radius;
            foreach (var item in AllItems(ui))
            {
                if (item.RectTransform == null || !item.isActiveAndEnabled) continue;
                float d = Distance(VRUI.PixelRect(item.RectTransform), px);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = item;
                }
            }
            if (best != null)
                t = best.paperdollSlot != null
                    ? new Target { Kind = Kind.Slot, Slot = best.paperdollSlot }
                    : new Target { Kind = Kind.Cell, Grid = best.ContainingGrid, Cell = best.gridPosition };
            return best;
        }

        // The item carried by hand: in the panel like the laser, out of it in the held card
        private LaserView TickHand(InventoryUI ui, bool l1Pressed)
        {
            int i = heldHand;
            bool left = i == 1;
            ref Reach r = ref reach[i];

            // During the grace period the carry shows as holding with no ring. After it, the item
            // is put back.
            if (!r.Valid)
            {
                if (handLostAt < 0f) handLostAt = Time.unscaledTime;
                if (handsOn && Time.unscaledTime - handLostAt < LostGrace)
                    return new LaserView { Active = true, Holding = true };
                PutBack(string.Format("dropped (the {0} hand was lost for {1:0.00} s)", Side(i), LostGrace));
                return new LaserView { Active = true };
            }
            handLostAt = -1f;

            // A pending drop finishes through TickHeld even if the hand has already left the
            // panel.
            if (dropPending || r.In)
            {
                if (outside)
                {
                    outside = false;
                    gunNear = false;
                    gunSlot = null;
                    HeldCard.Instance?.Hide();
                    InventoryFeedback.Cell(left);
                    Log(Name(held) + " back in the panel (" + Side(i) + " hand).");
                }
                return TickHeld(ui, new LaserInput { HasPixel = true, Pixel = r.Pixel, Held = r.Grip, Left = left }, l1Pressed);
            }

            var view = new LaserView { Active = true, Holding = true };
            if (!outside)
            {
                outside = true;
                Park();
                HeldCard.Instance?.Show(held, left);
                InventoryFeedback.Leave(left);
                Log(Name(held) + " out of the panel in the " + Side(i) + " hand.");
            }
            // The parked pixel is fed each frame so the game's hover stays off every grid and
            // slot.
            FeedMouse(lastSent);

            if (l1Pressed)
            {
                QuickSlot(held, heldLeft);
                return view;
            }

            UpdateGun(i);
            // Letting go outside either applies the item to the gun or puts it back.
            if (!r.Grip) LetGoOutside(ui);
            return view;
        }

        // The drag ghost goes off the panel while the item is carried outside
        private void Park()
        {
            var away = new Vector2(-600f, -600f);
            ExecuteEvents.Execute(held.gameObject, Ped(away, away - lastSent), ExecuteEvents.dragHandler);
            lastSent = away;
            FeedMouse(away);
            heldTarget = default;
            heldValid = false;
            lastGrid = null;
        }

        // The weapon in the gun hand and its slot
        private static InventoryItem GunItem(out PaperdollSlot slot)
        {
            slot = null;
            Holdable holdable = HandRig.Held;
            if (holdable == null || HandRig.HeldInFreeHand || HandRig.AmuletOut || holdable.inventoryItem == null)
                return null;
            slot = holdable.inventoryItem.paperdollSlot;
            return holdable.inventoryItem;
        }

        // The gun from the palm to the barrel
        private static bool GunSegment(Holdable h, out Vector3 a, out Vector3 b)
        {
            Vector3 palm, forward, up;
            float size;
            a = HandRig.WeaponPalm(out palm, out forward, out up, out size) ? palm : h.transform.position;
            var weapon = h as Weapon;
            if (weapon != null && weapon.BarrelTransform != null)
                b = weapon.BarrelPosition;
            else
                b = h.transform.position + (weapon != null ? HandRig.VisibleForward(weapon) : h.transform.forward) * 0.2f;
            return true;
        }

        /// <summary>
        /// Projects p onto the segment and clamps to its ends. With a at 0, b at 1,0,0 and p at
        /// 0.3,0.5,0, the result is 0.3,0,0. A degenerate segment returns a.
        /// </summary>
        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }

        /// <summary>
        /// Only the hand that is not the gun hand checks the gun: with left-handed off, the left
        /// hand (left true) does. Entering the near band, or changing slot, recomputes the refusal
        /// and signals it once; leaving signals once.
        /// </summary>
        private void UpdateGun(int i)
        {
            bool left = i == 1;
            bool leftHanded = VRConfig.LeftHanded;
            PaperdollSlot slot = null;
            float distance = float.MaxValue;
            InventoryItem gun = left != leftHanded ? GunItem(out slot) : null;
            Vector3 a, b;
            if (gun != null && slot != null && GunSegment(HandRig.Held, out a, out b))
            {
                gunPoint = ClosestOnSegment(a, b, reach[i].World);
                distance = Vector3.Distance(gunPoint, reach[i].World);
            }

            // With the hand 13 cm from the gun, near stays true if it was near (under 16 cm) and
            // stays false if not (over 11 cm).
            bool near = slot != null && distance < (gunNear ? GunExit : GunEnter);
            if (near && (!gunNear || slot != gunSlot))
            {
                // The item's specific refusal when it is used on the slot. Otherwise a generic
                // reason by what the item is.
                gunRefusal = UsedOnSlot(held, slot) ? Refusal(held, slot)
                    : held.IsWeaponUpgrade ? "Not for this weapon"
                    : held.itemDefinition.slotType == SlotType.Weapon ? "Swap it in the panel"
                    : "Not for a weapon";
                gunSlot = slot;
                bool ok = gunRefusal == null;
                InventoryFeedback.Near(left, leftHanded, ok);
                HeldCard.Instance?.Mark(ok ? InventoryFeedback.Good : InventoryFeedback.Bad);
                Log(string.Format("{0} at the gun in the {1} hand ({2}, {3}, ", Name(held), leftHanded ? "left" : "right",
                        Name(gun), slot.exactSlot) +
                    string.Format("{0:0} cm): {1}.", distance * 100f, ok ? "it would take it" : gunRefusal));
            }
            else if (!near && gunNear)
            {
                HeldCard.Instance?.Mark(InventoryFeedback.Gold);
                gunSlot = null;
                Log(Name(held) + " away from the gun.");
            }
            gunNear = near;
        }

        /// <summary>
        /// Without a gun nearby, the item goes back. A known refusal puts it back with the reason
        /// shown at the gun's slot. Otherwise Anoint applies it.
        /// </summary>
        private void LetGoOutside(InventoryUI ui)
        {
            var item = held;
            bool left = heldLeft;
            if (!gunNear || gunSlot == null)
            {
                PutBack("let go out of the panel");
                return;
            }

            var slot = gunSlot;
            var gun = slot.itemInSlot;
            Vector2 at = Center(slot.RectTransform);
            if (gunRefusal != null)
            {
                string refusal = gunRefusal;
                item.DroppedOnInvalid();
                EndHold();
                HeldCard.Instance?.FlyTo(VRUI.PixelToWorld(Center(item.RectTransform)));
                Refuse(refusal, at, left, false);
                Log(string.Format("anoint {0} ({1}) with {2} by hand: refused ({3}), put back ({4}).",
                    Name(gun), slot.exactSlot, Name(item), refusal, Where(item)));
                return;
            }
            Anoint(ui, item, slot, left);
        }

        // Applies the item to the weapon in the slot the game's own way
        private void Anoint(InventoryUI ui, InventoryItem item, PaperdollSlot slot, bool left)
        {
            var gun = slot.itemInSlot;
            string name = Name(item);
            string done = DoneWord(item);
            Vector3 point = gunPoint;
            Vector2 at = Center(slot.RectTransform);

            // The slot is made the hovered one first, because the game's drop handler places by
            // the hovered slot.
            ui.paperdoll.SetHoveredSlot(slot);
            item.HandleDropOnPaperdollSlot();
            if (item != null && ui.draggingItem == item) item.GenericDragEnd();
            EndHold();

            if (Gone(item))
            {
                HeldCard.Instance?.Into(point);
                InventoryFeedback.Anointed(VRConfig.LeftHanded);
                InventoryFeedback.Place(left);
                InventoryFeedback.Say(done, at, InventoryFeedback.Good, 30f);
                Log(string.Format("anoint {0} ({1}) with {2} by hand: done ({3}; {4}).",
                    Name(gun), slot.exactSlot, name, done, GunInfo(gun)));
                return;
            }

            if (item != null && item.isBeingDragged) item.DroppedOnInvalid();
            if (item != null) HeldCard.Instance?.FlyTo(VRUI.PixelToWorld(Center(item.RectTransform)));
            Refuse("Can't go there", at, left, false);
            Log(string.Format("anoint {0} ({1}) with {2} by hand: refused by the game ({3}).",
                Name(gun), slot.exactSlot, name, Where(item)));
        }

        // Why the item can't be used on what the slot holds (null: it can)
        private static string Refusal(InventoryItem item, PaperdollSlot slot)
        {
            var gun = slot != null ? slot.itemInSlot : null;
            if (item == null || gun == null) return "Nothing there";
            if (slot.lockedSlot) return "Locked";
            if (!item.OwnedByPlayer) return "Buy it first";

            var def = item.itemDefinition;
            try
            {
                if (def.id == ItemIds.Attachment_Insurance && slot.slotType == SlotType.Insurance)
                    return AttachmentRefusal(gun, def);

                if (item.IsWeaponUpgrade && slot.slotType == SlotType.Weapon)
                {
                    if (item.IsAttachment) return AttachmentRefusal(gun, def);
                    if (item.IsEnchantment)
                    {
                        EnchantmentDefinition enchantment = AssetAccess.GetAsset(def.appliesEnchantment);
                        if (enchantment == null) return "Doesn't fit";
                        if (!gun.itemDefinition.HasRank) return "No oil slots";
                        // No empty enchantment slot at rank 0 reads as "Rank too low", and at a
                        // higher rank as "No free slot".
                        if (gun.EmptyEnchantmentSlots() <= 0) return gun.GetRankLevel() == 0 ? "Rank too low" : "No free slot";
                        if (enchantment.IsElemental && gun.HasElementalEnchantment) return "One scroll per weapon";
                        if (gun.HasEnchantment(enchantment)) return "Already on it";
                        return null;
                    }
                    if (item.IsCaliberModifier)
                        return gun.CanRecieveCaliberMod(def.modifiesCaliber) ? null
                             : gun.CurrentCaliber == def.modifiesCaliber ? "Already on it" : "Doesn't fit";
                    if (item.IsItemConsumable)
                        return gun.itemDefinition.slotType == SlotType.Weapon ? null : "Not for this";
                    return "Doesn't fit";
                }

                if (item.IsRepairKit) return gun.IsRepairable ? null : "Not damaged";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[inv] checking " + Name(item) + " on " + Name(gun) + ": " + e.Message);
                return "Doesn't fit";
            }
            return "Not for a weapon";
        }

        /// <summary>
        /// Already attached comes first, then compatible. An attachment listed for the gun but not
        /// currently compatible reads as "Slot taken"; one not listed reads as "Doesn't fit".
        /// </summary>
        private static string AttachmentRefusal(InventoryItem gun, ItemDefinition def)
        {
            if (gun.HasAttachment(def)) return "Already on it";
            if (gun.IsAttachmentCompatible(def)) return null;
            if (gun.compatibleAttachments == null || !gun.compatibleAttachments.Any(a => a != null && a.id == def.id))
                return "Doesn't fit";
            return "Slot taken";
        }

        /// <summary>
        /// Elemental enchantments read as a bound scroll and other enchantments as anointed. Other
        /// item kinds have their own word, and the default is "Applied".
        /// </summary>
        private static string DoneWord(InventoryItem item)
        {
            if (item == null || item.itemDefinition == null) return "Applied";
            if (item.IsEnchantment)
            {
                EnchantmentDefinition enchantment = AssetAccess.GetAsset(item.itemDefinition.appliesEnchantment);
                return enchantment != null && enchantment.IsElemental ? "Scroll bound" : "Anointed";
            }
            if (item.IsAttachment) return "Attached";
            if (item.IsCaliberModifier) return "Rechambered";
            if (item.IsRepairKit) return "Repaired";
            return "Applied";
        }

        /// <summary>
        /// For log lines: rank, number and names of enchantments (scrolls marked), and free slots,
        /// floored at 0.
        /// </summary>
        private static string GunInfo(InventoryItem gun)
        {
            if (gun == null || gun.itemDefinition == null) return "-";
            if (!gun.itemDefinition.HasRank) return "no rank";
            var names = gun.enchantments.Where(e => e != null)
                                        .Select(e => e.name + (e.IsElemental ? " (scroll)" : ""));
            return string.Format("rank {0}, {1} on it ({2}), {3} free", gun.GetRankLevel(), gun.enchantments.Count,
                                 string.Join(", ", names), Mathf.Max(0, gun.EmptyEnchantmentSlots()));
        }

        // --- dev commands for the hand grab --------------------------------------------------

        private void RegisterHandCommands()
        {
            if (GetComponent<HeldCard>() == null) gameObject.AddComponent<HeldCard>();
            DevCommands.Register("invgrab", HandCommand);
        }

        /// <summary>
        /// Any side starting with l, in any case, is the left hand; everything else is the right
        /// hand.
        /// </summary>
        private static int SideOf(string s) => s.StartsWith("l", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        /// <summary>
        /// Dispatches invgrab subcommands. Integer arguments are parsed directly, so a non-number
        /// throws out of the command.
        /// </summary>
        private string HandCommand(string[] a)
        {
            if (a.Length == 0 || a[0] == "state") return HandState();
            switch (a[0])
            {
                case "hand":
                {
                    if (a.Length < 3)
                        return "invgrab hand <left|right> <item:Id|cell:x,y|slot:Name|px:x,y|given[:kind]|gunslot> [cm] | out [cm] | high | gun | rest";
                    string result;
                    PoseHand(SideOf(a[1]), a.Skip(2).ToArray(), out result);
                    return result;
                }
                case "grip":
                {
                    if (a.Length < 2) return "invgrab grip <left|right> [on|off]";
                    int i = SideOf(a[1]);
                    fakeGrip[i] = a.Length < 3 || a[2] != "off";
                    return Side(i) + " grip " + (fakeGrip[i] ? "down" : "up");
                }
                case "give":
                    return Give(a.Length > 1 ? a[1] : "oil", a.Length > 2 ? int.Parse(a[2]) : 1);
                case "rank":
                    return SetRank(a.Length > 1 ? int.Parse(a[1]) : 5, false);
                case "free":
                    return SetRank(a.Length > 1 ? int.Parse(a[1]) : 1, true);
                case "away":
                case "drag":
                case "anoint":
                    return Script(a);
                default:
                    return "invgrab [state] | hand | grip | give | rank | free | anoint | away | drag";
            }
        }

        /// <summary>
        /// One-line status: the config switch, each hand's band, depth, pixel and grip ownership,
        /// what is held and where, the gun in hand, and the held card state.
        /// </summary>
        private string HandState()
        {
            var sb = new StringBuilder();
            sb.Append("hand grab " + (VRConfig.InventoryHandGrab.Value ? "on" : "off") +
                      (handsOn ? " (panel within reach)" : " (not active)") + "; ");
            for (int i = 0; i < 2; i++)
            {
                Reach r = reach[i];
                sb.Append(Side(i) + ": " + (!r.Valid ? "not sensed" : r.In ? "in the panel" : "away"));
                if (r.Valid)
                    sb.Append(string.Format(" ({0:0} cm, at {1:0},{2:0})", r.Depth * 100f, r.Raw.x, r.Raw.y));
                sb.Append(", grip " + (r.Grip ? "down" : "up") + " " + ((r.Grip ? r.Owned : r.Claim) ? "claimed" : "free") + "; ");
            }
            sb.Append(held != null
                ? "holding " + Name(held) + " " +
                  (byHand
                      ? "in the " + Side(heldHand) + " hand, " +
                        (outside ? "out of the panel" + (gunNear ? ", at the gun: " + (gunRefusal ?? "it would take it") : "")
                                 : "in the panel")
                      : "on the laser") + "; "
                : "holding nothing; ");
            PaperdollSlot slot;
            var gun = GunItem(out slot);
            sb.Append(gun != null
                ? "gun in the " + (VRConfig.LeftHanded ? "left" : "right") + " hand: " + Name(gun) + " (" +
                  (slot != null ? slot.exactSlot.ToString() : "no slot") + "), " + GunInfo(gun) + "; "
                : "no gun in hand; ");
            sb.Append(HeldCard.Instance != null ? HeldCard.Instance.State : "no card");
            return sb.ToString();
        }

        /// <summary>
        /// "rest" goes to the rest pose. Anything else resolves to a world point and poses the hand
        /// there.
        /// </summary>
        private bool PoseHand(int i, string[] a, out string result)
        {
            if (a.Length == 0)
            {
                result = "no target";
                return false;
            }
            if (a[0] == "rest")
            {
                result = Rest(i);
                return true;
            }
            Vector3 world;
            string what;
            if (!HandTarget(i, a, out world, out what))
            {
                result = what;
                return false;
            }
            result = PoseAt(i, world) + " (" + what + ")";
            return true;
        }

        // Where a debug hand should go: gun, high, out [cm], gunslot, given[:kind] or a Resolve target [cm]
        private bool HandTarget(int i, string[] a, out Vector3 world, out string what)
        {
            world = default;
            what = a[0];
            var panel = VRUI.Panel;
            if (panel == null)
            {
                what = "no panel";
                return false;
            }
            // NaN marks a missing cm, and each target picks its own default.
            float cm = a.Length > 1 ? float.Parse(a[1], CultureInfo.InvariantCulture) : float.NaN;

            if (a[0] == "gun")
            {
                // The gun hand cannot be posed at its own gun.
                if ((i == 1) == VRConfig.LeftHanded)
                {
                    what = "that hand holds the gun";
                    return false;
                }
                var holdable = HandRig.Held;
                PaperdollSlot unused;
                Vector3 from, to;
                if (holdable == null || GunItem(out unused) == null || !GunSegment(holdable, out from, out to))
                {
                    what = "no gun in hand";
                    return false;
                }
                Vector3 middle = (from + to) * 0.5f;
                // 3 cm from the gun's midpoint toward the head, near enough for GunEnter.
                world = middle + (HeadRig.HeadWorldPosition - middle).normalized * 0.03f;
                what = "at the gun " + holdable.name;
                return true;
            }

            if (a[0] == "high")
            {
                // 12 cm above the panel's top-centre pixel and 10 cm in front of the plane, which
                // is outside every band.
                world = VRUI.PixelToWorld(new Vector2(960f, 1080f)) + panel.up * 0.12f - panel.forward * 0.1f;
                what = "above the panel";
                return true;
            }

            if (a[0] == "out")
            {
                float distance = float.IsNaN(cm) ? 20f : cm;
                // Straight out from the hand's current pixel if that is on the panel, else from
                // 960,540. The default is 20 cm, which is beyond ExitFront.
                Vector2 px = reach[i].Valid && Inside(reach[i].Raw, 0f) ? reach[i].Raw : new Vector2(960f, 540f);
                world = VRUI.PixelToWorld(px) - panel.forward * (distance / 100f);
                what = string.Format("{0:0} cm in front of the panel", distance);
                return true;
            }

            string spec = a[0];
            if (spec == "gunslot")
            {
                PaperdollSlot slot;
                GunItem(out slot);
                if (slot == null) slot = WeaponInSlots()?.paperdollSlot;
                if (slot == null)
                {
                    what = "no weapon in the slots";
                    return false;
                }
                spec = "slot:" + slot.exactSlot;
            }
            else if (spec.StartsWith("given"))
            {
                string name = GivenName(spec.Length > 6 ? spec.Substring(6) : null);
                if (name == null)
                {
                    what = "nothing given is left (" + spec + ")";
                    return false;
                }
                spec = "item:" + name;
            }

            Vector2 pixel;
            if (!Resolve(spec, out pixel, out what)) return false;
            // Panel targets default to 3 cm past the plane, inside the 0..15 cm enter band.
            world = VRUI.PixelToWorld(pixel) + panel.forward * ((float.IsNaN(cm) ? 3f : cm) / 100f);
            return true;
        }

        // Moves the debug hand until its grab point reaches the target
        private string PoseAt(int i, Vector3 world)
        {
            bool left = i == 1;
            Quaternion yaw = Quaternion.Euler(0f, HeadRig.HeadWorldRotation.eulerAngles.y, 0f);
            Vector3 p = default;
            for (int step = 0; step < 3; step++)
            {
                ApplyPose(i);
                if (!GrabPoint(left, out p)) return "no hand frame (fake hands off?)";
                Vector3 miss = world - p;
                if (miss.sqrMagnitude < 1e-06f) break;
                posed[i] += Quaternion.Inverse(yaw) * miss;
            }
            ApplyPose(i);
            GrabPoint(left, out p);
            return string.Format("{0} hand's fingers {1:0.0} cm from the target", Side(i), Vector3.Distance(p, world) * 100f);
        }

        /// <summary>
        /// Marks the hand as posed, which lets SenseHands sense it, and sends the pose to the
        /// handfake command with up to four decimals. The left hand also gets the grip pitch and
        /// leftYaw.
        /// </summary>
        private void ApplyPose(int i)
        {
            fakePosed[i] = true;
            var culture = CultureInfo.CurrentCulture;
            string F(float v) => v.ToString("0.####", culture);
            Vector3 p = posed[i];
            if (i == 0)
            {
                DevCommands.Run("handfake", new[] { "rightpos", F(p.x), F(p.y), F(p.z) });
                return;
            }
            DevCommands.Run("handfake", new[] { "left", F(p.x), F(p.y), F(p.z), F(-VRConfig.GripPitch.Value), F(leftYaw), "0" });
        }

        /// <summary>
        /// The gun hand rests across the chest with a turned aim or yaw; the other hand rests low
        /// and away from the panel.
        /// </summary>
        private string Rest(int i)
        {
            bool gunHand = (i == 1) == VRConfig.LeftHanded;
            if (i == 0)
            {
                DevCommands.Run("handfake", new[] { "aim", gunHand ? "-60" : "0", "0" });
                posed[0] = gunHand ? new Vector3(-0.05f, 0.08f, -0.12f) : new Vector3(0.05f, -0.15f, -0.15f);
            }
            else
            {
                leftYaw = gunHand ? 60f : 0f;
                posed[1] = gunHand ? new Vector3(-0.15f, -0.22f, 0.23f) : new Vector3(-0.25f, -0.45f, 0.2f);
            }
            ApplyPose(i);
            return Side(i) + " hand at rest (" +
                   (gunHand ? "the gun across the chest, in front of the panel" : "low, away from the panel") + ")";
        }

        // The first given item (of that kind) still in the inventory
        private string GivenName(string kind)
        {
            InventoryUI ui;
            if (!Open(out ui)) return null;
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                ScanGrids();
            }
            var present = new HashSet<string>(AllItems(ui).Where(x => x.itemDefinition != null)
                                                          .Select(x => x.itemDefinition.name));
            foreach (var g in given)
            {
                if ((kind == null || g.Key == kind) && present.Contains(g.Value)) return g.Value;
            }
            return null;
        }

        /// <summary>
        /// The first item in Weapon1 or Weapon2, used when no gun is in hand.
        /// </summary>
        private static InventoryItem WeaponInSlots()
        {
            var doll = Uim?.InventoryUI?.paperdoll;
            if (doll == null) return null;
            foreach (var s in WeaponSlots)
            {
                var slot = doll.GetSlot(s);
                if (slot != null && slot.itemInSlot != null) return slot.itemInSlot;
            }
            return null;
        }

        // Puts oils, scrolls or attachments for the weapon into the backpack
        private string Give(string kind, int n)
        {
            if (kind != "oil" && kind != "scroll" && kind != "attachment")
                return "invgrab give oil|scroll|attachment [n]";
            if (Uim == null || Uim.PlayerBackpackGrid == null) return "no backpack";

            PaperdollSlot slot;
            InventoryItem gun = GunItem(out slot) ?? WeaponInSlots();
            bool attachment = kind == "attachment";
            var gave = new List<string>();

            var ids = typeof(ItemIds).GetFields(BindingFlags.Public | BindingFlags.Static)
                                     .Where(f => f.FieldType == typeof(ItemId) &&
                                                 f.Name.StartsWith(attachment ? "Attachment_" : "Enchantment_"))
                                     .OrderBy(f => f.Name);
            foreach (FieldInfo field in ids)
            {
                if (gave.Count >= n) break;

                ItemDefinition def;
                try { def = AssetAccess.GetAsset((ItemId)field.GetValue(null)); }
                catch { continue; }
                if (def == null || given.Any(x => x.Value == def.name)) continue;

                try
                {
                    if (attachment)
                    {
                        if (gun == null || !gun.IsAttachmentCompatible(def)) continue;
                    }
                    else
                    {
                        if (!def.IsEnchantment) continue;
                        EnchantmentDefinition enchantment = AssetAccess.GetAsset(def.appliesEnchantment);
                        if (enchantment == null || enchantment.IsElemental != (kind == "scroll")) continue;
                        if (gun != null && gun.HasEnchantment(enchantment)) continue;
                    }
                }
                catch { continue; }

                // The first item without room stops the command, and the report names what was
                // given before it.
                if (!Uim.PlayerBackpackGrid.AddItem(def, true, true, null))
                    return "no room for " + def.name + " (gave " + string.Join(", ", gave) + ")";
                given.Add(new KeyValuePair<string, string>(kind, def.name));
                gave.Add(def.name);
            }

            // Zero makes the next tick rescan grids, so the new items are found at once.
            nextScan = 0f;
            return string.Format("gave {0} {1}(s): {2} (for {3})", gave.Count, kind, string.Join(", ", gave), Name(gun));
        }

        // Sets the weapon's rank (free: enough for n free enchantment slots)
        private string SetRank(int n, bool free)
        {
            PaperdollSlot slot;
            InventoryItem gun = GunItem(out slot) ?? WeaponInSlots();
            if (gun == null) return "no weapon";
            if (!gun.itemDefinition.HasRank) return Name(gun) + " has no rank";
            if (free) n = gun.enchantments.Count + n;
            n = Mathf.Clamp(n, 0, 5);
            int before = gun.GetRankLevel();
            gun.stats.SetAttributeBaseValue(ItemAttributes.Experience, n == 0 ? 0f : RankExperience[n] + 1f);
            if (gun.GetRankLevel() > before) gun.OnRankUp();
            return string.Format("{0}: rank {1} -> {2}, {3}", Name(gun), before, gun.GetRankLevel(), GunInfo(gun));
        }

        /// <summary>
        /// Starts a scripted grab and stops any running script first. The fake grip is released so
        /// the next grab is a fresh press.
        /// </summary>
        private string Script(string[] a)
        {
            if (a.Length < 3)
                return "invgrab " + a[0] + " <left|right> <target>" + (a[0] == "drag" ? " <to>" : "");
            int i = SideOf(a[1]);
            if (handScript != null) StopCoroutine(handScript);
            fakeGrip[i] = false;

            switch (a[0])
            {
                case "drag":
                    handScript = StartCoroutine(DragScript(i, a[2], a.Length > 3 ? a[3] : "cell:free"));
                    break;
                case "anoint":
                    handScript = StartCoroutine(TakeOutScript(i, a[2], true, new[] { "out", "20" }));
                    break;
                default:
                {
                    string[] outPose;
                    if (a.Length > 3)
                    {
                        float cm;
                        // A number after the target means "out" at that many cm; other words are
                        // passed on as a pose; no fourth argument means "high".
                        outPose = float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out cm)
                            ? new[] { "out", a[3] }
                            : a.Skip(3).ToArray();
                    }
                    else
                        outPose = new[] { "high" };
                    handScript = StartCoroutine(TakeOutScript(i, a[2], false, outPose));
                    break;
                }
            }
            return a[0] + " with the " + Side(i) + " hand from " + a[2] +
                   (a[0] == "drag" && a.Length > 3 ? " to " + a[3] : "");
        }

        private bool ScriptPose(int i, params string[] a)
        {
            string result;
            bool ok = PoseHand(i, a, out result);
            Log("hand script (" + Side(i) + "): " + string.Join(" ", a) + ": " + result);
            return ok;
        }

        private bool HoldsByHand(int i) => held != null && byHand && heldHand == i;

        /// <summary>
        /// Poses the hand at the item, waits, then presses the grip. The second 0.25 s wait stays
        /// inside GrabWindow, so TryHandGrab sees the press. If nothing was taken, the grip is
        /// released.
        /// </summary>
        private IEnumerator Grab(int i, string from)
        {
            if (!ScriptPose(i, from)) yield break;
            yield return new WaitForSecondsRealtime(0.25f);
            fakeGrip[i] = true;
            yield return new WaitForSecondsRealtime(0.25f);
            if (!HoldsByHand(i))
            {
                fakeGrip[i] = false;
                Log("hand script (" + Side(i) + "): nothing taken at " + from + ".");
            }
        }

        /// <summary>
        /// Grab, pose out of the panel, optionally go to the gun and wait, then release the grip.
        /// The release is what triggers LetGoOutside or the anointing.
        /// </summary>
        private IEnumerator TakeOutScript(int i, string from, bool toGun, string[] outPose)
        {
            yield return StartCoroutine(Grab(i, from));
            if (!HoldsByHand(i))
            {
                handScript = null;
                yield break;
            }
            ScriptPose(i, outPose);
            yield return new WaitForSecondsRealtime(0.3f);
            if (toGun)
            {
                if (!ScriptPose(i, "gun"))
                {
                    fakeGrip[i] = false;
                    handScript = null;
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.6f);
            }
            fakeGrip[i] = false;
            yield return new WaitForSecondsRealtime(0.3f);
            Log("hand script (" + Side(i) + "): " + (toGun ? "brought to the gun and let go" : "let go out of the panel") + ".");
            handScript = null;
        }

        /// <summary>
        /// Grab, then move in eight steps from the grab point to the target, two frames apart so
        /// SenseHands smooths along. Finally hold still and release, which drops through TickHeld.
        /// </summary>
        private IEnumerator DragScript(int i, string from, string to)
        {
            yield return StartCoroutine(Grab(i, from));
            if (!HoldsByHand(i))
            {
                handScript = null;
                yield break;
            }
            Vector3 end, start;
            string what;
            if (!HandTarget(i, new[] { to }, out end, out what) || !GrabPoint(i == 1, out start))
            {
                Log("hand script (" + Side(i) + "): no " + to + " (" + what + ").");
                fakeGrip[i] = false;
                handScript = null;
                yield break;
            }
            for (int step = 1; step <= 8; step++)
            {
                PoseAt(i, Vector3.Lerp(start, end, step / 8f));
                yield return null;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            fakeGrip[i] = false;
            yield return new WaitForSecondsRealtime(0.3f);
            Log("hand script (" + Side(i) + "): carried from " + from + " to " + what + " and let go.");
            handScript = null;
        }
    }
}
