/*
 * Runs a two-handed hold of the held gun for the VR free hand. Each frame Tick reads the free
 * hand's grip, or a fake grip for dev use, and measures the free palm against the gun's support
 * point and its zone box; from these it takes, arms (pending), keeps or leaves the hold and
 * publishes Holding, NearGun and EatsGrip. While the hold is braced, Steer turns the weapon hand's
 * rotation toward the free controller, fading in by weight, and smooths the result with a one-euro
 * filter. Harmony patches then force the game's aiming, keep the base field of view and pin the
 * scope value. A "twohand" dev command drives fake hands, a stepped zone test run from LateUpdate,
 * aim steadiness sampling, gun listing and gun swaps, all sharing static state with Tick and
 * Steer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.UI;
using SulfurVR.VR;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SulfurVR.Hands
{
    // Two-handed hold of a gun: the free hand grips the held gun's front. On a gun the game
    // holds with two hands the hold braces it (aim from both hands, the game's aiming);
    // on a one-handed gun the free hand only rests on it.
    [DefaultExecutionOrder(10005)] // after HandRig
    internal sealed class TwoHand : MonoBehaviour
    {
        /// <summary>
        /// Recoil multiplier named in the braced log lines and the status text.
        /// </summary>
        public const float RecoilFactor = 0.5f;
        /// <summary>
        /// With fake hands on, Tick treats the free grip as held and places the fake support on the
        /// gun's front.
        /// </summary>
        internal static bool FakeSupport;
        /// <summary>
        /// Set by "twohand tremor" and printed in the steadiness and status text; nothing else in
        /// this class reads it.
        /// </summary>
        internal static float FakeTremor;

        // The free palm takes the gun within this distance of its front.
        private const float TakeRadius = 0.16f;
        /// <summary>
        /// Wider than TakeRadius, so a palm between 16 and 22 cm from the front counts as near
        /// without taking. A near grip press only arms a pending take.
        /// </summary>
        private const float NearRadius = 0.22f; // from the gun's front, or ZoneMargin from its meshes: the free grip belongs to the gun.
        /// <summary>
        /// Also the time in seconds over which UpdateWeight ramps weight from 0 to 1.
        /// </summary>
        private const float ZoneMargin = 0.12f;
        /// <summary>
        /// Exit margin for a pending take, larger than ZoneMargin so a palm at the box edge does
        /// not flicker between armed and cancelled.
        /// </summary>
        private const float ZoneLeave = 0.17f;
        // A weapon's meshes stick out behind its hand: the zone box is trimmed there.
        private const float RearTrim = 0.05f;
        /// <summary>
        /// Only unbraced holds end on this distance; braced holds end on the hand-distance check
        /// instead.
        /// </summary>
        private const float SupportLeave = 0.2f;
        /// <summary>
        /// Seconds the free hand may be untracked or busy before the hold ends.
        /// </summary>
        private const float StaleLeave = 0.5f;
        /// <summary>
        /// Distance from the support point at which the glint starts to show.
        /// </summary>
        private const float GlintReach = 0.45f;
        /// <summary>
        /// Grace time for a lost gun before the hold ends. It is also the length of the blend back
        /// to the hand's pose after a braced hold.
        /// </summary>
        private const float GunGoneLeave = 0.15f;
        /// <summary>
        /// The item held when the hold was taken; any other Held item ends the hold.
        /// </summary>
        private static Holdable? heldAtTake;
        public static bool Holding { get; private set; }
        // The game holds the gun with two hands (its own off-hand glove on the front); only then the hold changes anything.
        private static bool twoHandGun;
        /// <summary>
        /// takeDist is the controller distance at the take. weight is the braced steering blend,
        /// from 0 to 1.
        /// </summary>
        private static float fakeGripUntil, takeDist, weight;
        /// <summary>
        /// wasDown gives press edges. inZone fires the entry haptic once. pending means a near
        /// press is waiting for the palm to reach the front.
        /// </summary>
        private static bool wasDown, heldBraced, lineSet, inZone, pending;
        /// <summary>
        /// Direction from pivot to free controller in the weapon hand's frame, captured on the
        /// first braced frame.
        /// </summary>
        private static Vector3 lineLocal;
        /// <summary>
        /// A fake hand placed with "put" stays put. One placed by a grip press is cleared shortly
        /// after the press ends.
        /// </summary>
        private static bool fakePut;
        /// <summary>
        /// True only while a hold is on and the latest support point was a real front.
        /// </summary>
        public static bool GameGlove => Holding && twoHandGun;
        public static bool Braced => GameGlove;
        /// <summary>
        /// Computed each Tick. Requires holding and a fresh free hand.
        /// </summary>
        public static bool NearGun { get; private set; } // the free hand is near the gun: its grip belongs to the hold

        internal static string HoldText =>
            Braced ? "two hands" :
            Holding ? "one hand, the free hand resting on it (no effect)" : "one hand";

        /// <summary>
        /// True only on the frame a fake press starts while the real grip is up.
        /// </summary>
        internal static bool FakeGripPressed { get; private set; }

        /// <summary>
        /// -1 means the condition is not running; otherwise this is the unscaled time it began.
        /// </summary>
        private static float staleSince = -1f, gunGoneSince = -1f;
        /// <summary>
        /// 999 stands for unknown or far; Cm prints anything above 900 as "far".
        /// </summary>
        private static float lastDist = 999f, lastOutside = 999f;
        /// <summary>
        /// tickFrame also tells GlintTarget whether Tick ran this frame or the last.
        /// </summary>
        private static int tickFrame = -1, weightFrame = -1;
        /// <summary>
        /// Starts true so GlintTarget returns false until the first Tick.
        /// </summary>
        private static bool lastUi = true;
        /// <summary>
        /// lastOut and lastHand are the last Steer output and input. leaveOffset is the rotation
        /// between them, kept when a braced hold ends.
        /// </summary>
        private static Quaternion lastOut = Quaternion.identity, lastHand = Quaternion.identity, leaveOffset = Quaternion.identity;
        /// <summary>
        /// Routes "twohand ..." dev commands to Command.
        /// </summary>
        private void Awake() => DevCommands.Register("twohand", Command);

        // EquipmentManager.HandleAimInput: while a two-handed gun is braced with both hands it aims (ActivateADS).
        // EquipmentManager.SightWeapon: no zoom in VR. WeaponAttachmentVisual.SetScopeState: see ScopeAsIs.
        public static void Patch(Harmony h)
        {
            // Each target is looked up on its own, so a missing method skips only that patch. Only
            // the aim patch logs a warning.
            var m = AccessTools.Method(typeof(EquipmentManager), "HandleAimInput");
            if (m != null)
                h.Patch(m, prefix: new HarmonyMethod(typeof(TwoHand), nameof(AimWhileHeld)));
            else
                Plugin.Log.LogWarning("EquipmentManager.HandleAimInput not found: two hands on a gun will not aim.");
            var s = AccessTools.Method(typeof(EquipmentManager), "SightWeapon");
            if (s != null)
                h.Patch(s, postfix: new HarmonyMethod(typeof(TwoHand), nameof(NoZoom)));
            var sc = AccessTools.Method(typeof(WeaponAttachmentVisual), "SetScopeState");
            if (sc != null)
                h.Patch(sc, prefix: new HarmonyMethod(typeof(TwoHand), nameof(ScopeAsIs)));
        }

        // Whether the game hides the held gun right now.
        private static bool GunHidden()
        {
            // Without a game manager or player, the gun counts as shown.
            Player player = StaticInstance<GameManager>.Instance?.PlayerScript;
            return player != null && ComfortPatches.GameHidesHeld(player.equipmentManager);
        }

        /// <summary>
        /// ui is true while a UI has focus. It blocks holding and silently ends any hold. The steps
        /// below depend on running in order within one frame.
        /// </summary>
        public static void Tick(bool ui)
        {
            // Steer and GlintTarget read what this sets, so a second call in the same frame must
            // not redo edge detection.
            if (tickFrame == Time.frameCount) return; // the grip steps run once per frame
            tickFrame = Time.frameCount;
            FakeGripPressed = false;
            lastUi = ui;
            bool lh = VRConfig.LeftHanded;
            float now = Time.unscaledTime;
            // The free hand is the one without the gun: right when left-handed.
            var freeGrip = lh ? SteamVRInput.GripRight : SteamVRInput.GripLeft;
            // Fake free hand for tests: with fake support the grip is held; otherwise a fake grip press lasts until fakeGripUntil.
            bool fakeHands = HandRig.FakeHands && HandRig.FakeSupportLocal != null;
            // A fake grip counts only inside its press window. With FakeSupport it is held
            // continuously instead.
            bool fakeGrip = fakeHands && !FakeSupport && now < fakeGripUntil;
            // && binds tighter than ||: a real grip, or fake hands with FakeSupport, or a fake
            // grip in its window.
            bool down = freeGrip.Down || fakeHands && FakeSupport || fakeGrip;
            // Rising edge, from wasDown of the previous Tick.
            bool press = down && !wasDown;
            if (press && fakeGrip && !freeGrip.Down) FakeGripPressed = true;
            wasDown = down;
            bool gunHidden = GunHidden();
            // HoldsGun is gun-only.
            bool holding = !ui && VRConfig.TwoHandedHold.Value && HandRig.HoldsGun && !HandRig.IsDual && !gunHidden;
            // Clears the fake support so it does not outlive the hidden gun.
            if (gunHidden && HandRig.FakeSupportLocal != null) HandRig.FakeSupportLocal = null;
            // Places the fake hand on the front once per gun, while FakeSupport is on.
            if (FakeSupport && holding && HandRig.FakeSupportLocal == null && HandRig.SupportPoint(out var fp, out _))
                HandRig.SetFakeSupport(fp, "on the gun's front");
            // A fake hand from a grip press is removed 0.3 s after its window. One from "put" or
            // FakeSupport stays.
            if (!FakeSupport && !fakePut && HandRig.FakeSupportLocal != null && now >= fakeGripUntil + 0.3f)
                HandRig.FakeSupportLocal = null;
            // staleSince records when the free hand stopped being fresh. Tracking back resets it.
            bool free = FreeFresh(lh);
            if (free) staleSince = -1f; else if (staleSince < 0f) staleSince = now;
            // gunGoneSince does the same for the holding conditions. The Holding branch compares
            // it with GunGoneLeave.
            if (holding) gunGoneSince = -1f; else if (gunGoneSince < 0f) gunGoneSince = now;
            float dist = 999f, outside = 999f;
            // dist and outside stay 999 without a support point or a free palm.
            if (holding && HandRig.SupportPoint(out var fh, out bool realFront))
            {
                // Updated every frame the gun is holdable, so a hold can become braced after the
                // take.
                twoHandGun = realFront;
                if (HandRig.Palm(!lh, out var freePalm))
                {
                    dist = Vector3.Distance(freePalm, fh);
                    outside = OutsideGun(freePalm);
                }
            }
            else if (!Holding || HandRig.Held != heldAtTake)
                twoHandGun = false;
            lastDist = dist; lastOutside = outside;
            // The free hand's grip is the gun's only on its meshes or close around its front (NearRadius).
            NearGun = holding && free && (dist < NearRadius || outside < ZoneMargin);
            // Only while no hold is on; inZone drives the one-shot entry pulse.
            bool atGun = holding && dist < TakeRadius && !Holding;
            if (atGun && !inZone && free) SteamVRInput.Haptic(!lh, 0.015f, 0.2f, 200f); // entering the take radius
            inZone = atGun;

            // The first matching reason below ends the hold. An empty reason means a silent
            // retract.
            if (Holding)
            {
                string? why = null;
                if (ui) why = ""; // silently retracted
                else if (!VRConfig.TwoHandedHold.Value) why = "two-handed hold turned off";
                else if (gunHidden) why = "the game hides the gun: a shrine's flashback or the straitjacket";
                else if (HandRig.Held != heldAtTake || (!holding && now - gunGoneSince > GunGoneLeave)) why = "the gun went";
                else if (!down) why = "let go";
                else if (staleSince >= 0 && now - staleSince > StaleLeave) why = "the free hand's tracking was lost";
                else if (!Braced && dist > SupportLeave && dist < 900f) why = $"the free hand moved off the gun, {dist * 100f:0} cm from its front";
                else if (HandDistance(lh, out float d) && (d < 0.06f || Mathf.Abs(d - takeDist) > 0.3f))
                    why = $"hands pulled {(d < takeDist ? "together" : "apart")} ({d * 100f:0} cm)";
                // Returns at once so no take logic runs on the frame the hold ends.
                if (why != null) { Leave(why, lh); return; }
                // Braced can switch on after the take once twoHandGun turns true. It is announced
                // once per hold.
                if (Braced && !heldBraced)
                {
                    heldBraced = true;
                    SteamVRInput.Haptic(lh, 0.03f, 0.35f, 120f);
                    Plugin.Log.LogInfo($"[twohand] the {(heldAtTake as Object)?.name} turns out to be a two-handed gun: braced now (aim from both hands, the game's aiming, recoil x{RecoilFactor}).");
                }
                return;
            }
            // No hold yet: a press either takes at the front or arms pending near the gun.
            if (press && holding)
            {
                if (dist < TakeRadius && free) { Take(lh, dist, false); return; }
                if (NearGun)
                { // near the gun without reaching its front: taken once the hand reaches the front with the grip held
                    pending = true;
                    SteamVRInput.Haptic(!lh, 0.025f, 0.3f, 60f);
                }
                // Cm prints 999 as "far" when the palm was not measured.
                if (TestMode.Active) Plugin.Log.LogInfo($"[twohand] free grip pressed {Cm(dist)} from the gun's front, {Cm(outside)} outside its meshes: {(NearGun ? "the gun's, never the amulet (taken if the hand reaches the front with the grip held)." : "the amulet's.")}");
            }
            // Cancels pending on release, when the gun cannot be held, or when the palm is past
            // NearRadius from the front and past ZoneLeave from the meshes. && binds before ||.
            if (!down || !holding || dist >= NearRadius && outside >= ZoneLeave) { pending = false; return; }
            // A pending press completes once the held grip brings the fresh palm within
            // TakeRadius.
            if (pending && dist < TakeRadius && free) Take(lh, dist, true);
        }

        // The weapon hand gives the grip up while the free hand holds or is about to take the gun.
        public static bool EatsGrip => Holding || NearGun || pending;

        /// <summary>
        /// Metres to whole centimetres; values above 900 are the unknown marker.
        /// </summary>
        private static string Cm(float m) => m > 900f ? "far" : $"{m * 100f:0} cm";

        // The zone box in the gun's frame: the gun's meshes, without what sticks out behind RearTrim.
        private static bool ZoneBox(out Vector3 o, out Quaternion frame, out Bounds b)
        {
            // GunBox is in the gun's frame from the holding wrist: z along the barrel, negative
            // behind the wrist.
            if (!HandRig.GunBox(out o, out frame, out b)) return false;
            // Trims only a box that spans z = -RearTrim. Example: min z -0.20, max z 0.40 becomes
            // -0.05 to 0.40. A box wholly on one side is left as is.
            if (b.max.z > -RearTrim && b.min.z < -RearTrim) b.SetMinMax(new Vector3(b.min.x, b.min.y, -RearTrim), b.max);
            return true;
        }

        // How far a palm is outside the gun's zone box: 0 on its meshes, grows with
        // the distance from there.
        private static float OutsideGun(Vector3 palm)
        {
            // 999 when no gun box is available, so the zone tests fail.
            if (!ZoneBox(out Vector3 o, out Quaternion frame, out Bounds b)) return 999f;
            // The palm is moved into the box's local frame and centred on the box.
            Vector3 lp = Quaternion.Inverse(frame) * (palm - o) - b.center, e = b.extents;
            // Per axis, only the excess beyond the half extent counts. Example: extents (0.03,
            // 0.08, 0.30) and local palm (0.10, 0, 0) give 0.07 m.
            return new Vector3(Mathf.Max(0f, Mathf.Abs(lp.x) - e.x), Mathf.Max(0f, Mathf.Abs(lp.y) - e.y), Mathf.Max(0f, Mathf.Abs(lp.z) - e.z)).magnitude;
        }

        /// <summary>
        /// reached marks a take completed from a pending press.
        /// </summary>
        private static void Take(bool lh, float dist, bool reached)
        {
            // Resets per-hold state. leaveAt = -1 cancels any blend left from an earlier braced
            // hold.
            Holding = true; heldAtTake = HandRig.Held; heldBraced = Braced; pending = false; lineSet = false; weight = 0f; leaveAt = -1f; lastOut = lastHand = Quaternion.identity;
            // 0.3 m is assumed when either controller pose is missing.
            takeDist = HandDistance(lh, out float td) ? td : 0.3f;
            SteamVRInput.Haptic(!lh, 0.05f, 0.7f, 120f); // one firm pulse when the hold is taken
            if (heldBraced) SteamVRInput.Haptic(lh, 0.03f, 0.35f, 120f); // "braced": a second, quieter pulse
            var wep = heldAtTake as Weapon;
            string where = $"free palm {dist * 100f:0} cm from the front{(reached ? " (the grip pressed near the gun, the hand reached the front after)" : "")}";
            if (heldBraced)
                Plugin.Log.LogInfo($"[twohand] took the {(HandRig.Held as Object)?.name} in both hands (the game holds it with two hands: its own off-hand glove on the front), {where}, hands {takeDist * 100f:0} cm apart; aim from both hands, the game's aiming on ({(wep != null && wep.weaponDefinition != null && !wep.weaponDefinition.adsEnabled ? "this gun cannot aim: no spread bonus" : "spread halved, slower walk")}), recoil x{RecoilFactor}.");
            else
                Plugin.Log.LogInfo($"[twohand] put the free hand on the {(HandRig.Held as Object)?.name} as a support (a gun the game holds in one hand: the own glove under its front), {where}; no effect: the aim, the spread and the recoil stay the weapon hand's.");
        }

        /// <summary>
        /// Clears the hold first. The blend and messages follow.
        /// </summary>
        private static void Leave(string why, bool lh)
        {
            bool wasBraced = heldBraced;
            Holding = false; heldAtTake = null; heldBraced = false;
            // Only braced holds steered the gun, so only they need a blend back.
            if (wasBraced) // blend from the last steered pose back to the hand's over GunGoneLeave (in Steer)
            {
                // The rotation that turned the hand's pose into the last steered pose. Steer eases
                // it to identity.
                leaveOffset = lastOut * Quaternion.Inverse(lastHand);
                leaveAt = Time.unscaledTime;
            }
            // An empty reason comes from the UI retract: no pulse, no log.
            if (why.Length == 0) return; // retracted over the UI: nothing to tell, nothing felt
            SteamVRInput.Haptic(!lh, 0.03f, 0.35f, 80f); // one quieter pulse: the grip gives up
            Plugin.Log.LogInfo($"[twohand] let go of the gun ({why}).");
        }

        // The free hand counts only while its controller tracks validly and nothing is
        // otherwise held by it; without tracking, fake hands count.
        private static bool FreeFresh(bool lh)
        {
            // Valid tracking counts only if that hand holds nothing else. Without tracking, fake
            // hands stand in.
            var free = lh ? SteamVRInput.RightHand : SteamVRInput.LeftHand;
            return free.Valid ? !(lh ? SteamVRInput.RightHeld : SteamVRInput.LeftHeld) : HandRig.FakeHands;
        }

        /// <summary>
        /// Distance between the two controller positions. False, with d = 0, if either pose is
        /// missing.
        /// </summary>
        private static bool HandDistance(bool lh, out float d)
        {
            d = 0f;
            if (!HandRig.ControllerPose(lh, out Vector3 a, out _) || !HandRig.ControllerPose(!lh, out Vector3 b, out _)) return false;
            d = Vector3.Distance(a, b);
            return true;
        }

        // The glint target of a free palm near the gun: the support point with a strength
        // that rises as the palm comes within GlintReach of it, maxed within TakeRadius.
        internal static bool GlintTarget(out Vector3 point, out float strength, out bool ready)
        {
            // Outputs default to nothing shown.
            point = default; strength = 0f; ready = false;
            // Tick must have run this or the previous frame, and not over a UI; lastUi is Tick's
            // last value.
            if (Holding || lastUi || Time.frameCount - tickFrame > 1 || SteamVRInput.DashboardOpen) return false;
            if (!VRConfig.TwoHandedHold.Value || !HandRig.HoldsGun || HandRig.IsDual || GunHidden() || Cinema.Active || VRUI.MenuOpen) return false;
            bool lh = VRConfig.LeftHanded;
            // front is false when the support point is not a real front; such glints are shown at
            // half strength.
            if (!FreeFresh(lh) || !HandRig.SupportPoint(out point, out bool front) || !HandRig.Palm(!lh, out var palm)) return false;
            float dist = Vector3.Distance(palm, point);
            // Example: a palm 30.5 cm away is halfway from 16 to 45 cm. SmoothStep(0.5) is 0.5, so
            // strength is 0.5, or 0.25 off a real front.
            strength = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TakeRadius, GlintReach, dist))) * (front ? 1f : 0.5f);
            ready = dist < TakeRadius;
            // no glint where the gun is hidden in a wall
            if (strength > .001f && (HandRig.Held as Weapon) is { } g && GunWall.Hides(g, point)) return false;
            return strength > .001f;
        }

        // While braced the gun points along the line from the pivot to the free hand,
        // as set at the first frame of the hold; after a braced hold ends it blends back.
        public static Quaternion Steer(Quaternion hand, Vector3 pivot)
        {
            // Unbraced: the hand's rotation, plus any fading leave blend.
            if (!Braced)
            {
                // The filter reseeds on the next braced frame instead of sliding from an old pose.
                filterOn = false;
                if (leaveAt < 0f) return hand;
                // Example: 0.075 s after leaving, f is 0.5 and half the leave offset remains.
                float f = (Time.unscaledTime - leaveAt) / GunGoneLeave;
                if (f >= 1f) { leaveAt = -1f; return hand; }
                return Quaternion.Slerp(leaveOffset, Quaternion.identity, f) * hand;
            }
            bool lh = VRConfig.LeftHanded;
            // The weight ramp runs at most once per frame, however often Steer is called.
            UpdateWeight(lh);
            var aim = hand;
            // The anchor is the free controller's position. Without its pose the hand's rotation
            // passes through, still smoothed.
            if (HandRig.ControllerPose(!lh, out Vector3 anchor, out Quaternion _))
            {
                Vector3 d = anchor - pivot;
                float dist = d.magnitude;
                // Below 5 cm the direction to the anchor is too unstable to steer by.
                if (dist > .05f)
                {
                    d /= dist;
                    if (!lineSet)
                    { // once per hold: the anchor line relative to the hand
                        lineSet = true;
                        lineLocal = Quaternion.Inverse(hand) * d;
                    }
                    // Rotates the captured line onto the current pivot-to-anchor line, keeping the
                    // gun's roll and offset relative to that line.
                    Quaternion pointing = Quaternion.FromToRotation(hand * lineLocal, d) * hand;
                    // weight fades the steering in after the take and out while the free hand is
                    // not fresh.
                    aim = Quaternion.Slerp(hand, pointing, weight);
                }
            }
            // Stored for Leave's blend offset.
            lastHand = hand;
            lastOut = Smooth(aim);
            return lastOut;
        }

        /// <summary>
        /// -1 means no leave blend is running.
        /// </summary>
        private static float leaveAt = -1f;
        private static void UpdateWeight(bool lh)
        {
            if (weightFrame == Time.frameCount) return; // once per frame
            weightFrame = Time.frameCount;
            // Moves by 1/0.12 per second toward 1 if the free hand is fresh, else toward 0. It
            // goes from 0 to 1 in about 0.12 s.
            weight = Mathf.MoveTowards(weight, FreeFresh(lh) ? 1f : 0f, Time.unscaledDeltaTime / ZoneMargin);
        }

        // Output smoothing: a one-euro filter on the final rotation, its cutoff raised with the speed.
        private const float MinCutoff = 1.2f;
        /// <summary>
        /// Hz added per degree per second of rotation speed.
        /// </summary>
        private const float Beta = 0.05f;
        private static bool filterOn;
        private static Quaternion filterPrev, filterLast;
        private static int filterFrame = -1;
        /// <summary>
        /// Seeded with a small frame time. It is replaced on the first filtered frame.
        /// </summary>
        private static float filterDt = 0.011f;

        private static Quaternion Smooth(Quaternion raw)
        {
            // Filtering happens in tracking space, so a turn of the tracking space itself reaches
            // the output unfiltered.
            HeadRig.TrackingToWorld(Vector3.zero, Quaternion.identity, out _, out Quaternion toWorld);
            var tracked = Quaternion.Inverse(toWorld) * raw;
            // First braced call: seed both states and return the input unchanged.
            if (!filterOn)
            {
                filterOn = true;
                filterPrev = filterLast = tracked;
                filterFrame = Time.frameCount;
                return raw;
            }
            // filterPrev advances only on a new frame. Repeat calls in one frame blend from the
            // same base.
            if (filterFrame != Time.frameCount) // once per frame: several Smooth calls must not build up the cutoff
            {
                filterFrame = Time.frameCount;
                filterPrev = filterLast;
                filterDt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            }
            // Example: 1 degree in 0.011 s is about 91 deg/s, giving a cutoff of about 5.75 Hz.
            float speed = Quaternion.Angle(filterPrev, tracked) / filterDt; // deg/s
            // Capped at 30 Hz.
            float cutoff = Mathf.Min(MinCutoff + Beta * speed, 30f);
            // Standard first-order low-pass factor. With 5.75 Hz and 0.011 s, alpha is about 0.33.
            float alpha = 1f - Mathf.Exp(-6.2831855f * cutoff * filterDt);
            filterLast = Quaternion.Slerp(filterPrev, tracked, alpha);
            // Back to world space.
            return toWorld * filterLast;
        }

        /// <summary>
        /// True while this patch turned aim on, so it can turn aim off after the brace ends.
        /// </summary>
        private static bool forcedAim;

        // HandleAimInput prefix: while braced (and not in a melee action) the gun aims; when the
        // forced aim ends in toggle mode, the aim is ended as well. Dual wield does not aim.
        private static bool AimWhileHeld(EquipmentManager __instance, bool holdingMeleeAction)
        {
            // Outside VR the game's handler runs unchanged.
            if (!XRBoot.Active) return true;
            // Dual wield: any held aim is ended and the game's handler is skipped that frame.
            if (HandRig.IsDual)
            {
                forcedAim = false;
                if (__instance.AimingInputHeld) { __instance.DeactivateADS(); return false; }
                return true;
            }
            // Braced: aim is started if not on, and the handler is skipped so its own input cannot
            // cancel it.
            if (Braced && !holdingMeleeAction)
            {
                if (!__instance.AimingInputHeld)
                {
                    __instance.ActivateADS();
                    forcedAim = true;
                }
                return false;
            }
            // The first frame after a forced aim.
            if (forcedAim)
            {
                forcedAim = false;
                // In toggle mode with no toggle set, the forced aim is ended here instead of by
                // the handler.
                if (__instance.isToggleAimEnabled && !__instance.isAimingToggled && __instance.AimingInputHeld)
                {
                    __instance.DeactivateADS();
                    return false;
                }
            }
            return true;
        }

        // EquipmentManager.SightWeapon: in VR the field of view stays at its base.
        private static void NoZoom(EquipmentManager __instance)
        {
            // Postfix, so it overrides whatever target field of view the game's sighting just set.
            if (XRBoot.Active) __instance.targetFOV = __instance.baseFOV;
        }

        // WeaponAttachmentVisual.SetScopeState: in VR the value is always 1.
        private static void ScopeAsIs(ref float value)
        {
            // Prefix that replaces the incoming value before the game applies it.
            if (XRBoot.Active) value = 1f;
        }

        // Steadiness of the held gun's forward, measured over a time window ("twohand steady").
        private static float steadyUntil = -1f;
        /// <summary>
        /// Barrel forward with the head's yaw removed, so turning the body does not count as
        /// wander.
        /// </summary>
        private static readonly List<Vector3> steadySamples = new List<Vector3>();
        private static readonly List<float> steadyTimes = new List<float>();

        // Zone test: the fake free grip pressed at points around the gun, one step at a time.
        private static readonly string[] ZoneSteps = { "behind", "under", "above", "side", "muzzle", "front", "reach", "far" };
        /// <summary>
        /// zoneStep -1 means idle. zoneEnd is the step count for this run.
        /// </summary>
        private static int zoneStep = -1, zoneEnd;
        /// <summary>
        /// zoneNext is when the next step runs. zoneMoveAt is when the "reach" step's fake hand
        /// moves to the front.
        /// </summary>
        private static float zoneNext, zoneMoveAt = -1f;
        /// <summary>
        /// What the "far" slot becomes: "far" or "chest".
        /// </summary>
        private static string zoneLast = "far";

        /// <summary>
        /// Runs after the hand rig (execution order 10005), so it samples the pose shown this
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            ZoneTick();
            if (steadyUntil < 0f) return;
            if (HandRig.Held is Weapon w && w.BarrelTransform != null)
            {
                // Only the head's yaw is removed; pitch stays in the samples.
                var yaw = Quaternion.Euler(0f, HeadRig.HeadWorldRotation.eulerAngles.y, 0f);
                steadySamples.Add(Quaternion.Inverse(yaw) * HandRig.VisibleForward(w));
                steadyTimes.Add(Time.unscaledTime);
            }
            // When the window ends, the result is logged once and sampling stops.
            if (Time.unscaledTime < steadyUntil) return;
            steadyUntil = -1f;
            Plugin.Log.LogInfo("[twohand] " + Steadiness());
        }

        /// <summary>
        /// Sums the wander as the RMS angle from the normalized mean forward, and the motion as
        /// summed frame-to-frame angles over the time span.
        /// </summary>
        private static string Steadiness()
        {
            int n = steadySamples.Count;
            // Fewer than 3 samples, for example with no weapon held, give no result.
            if (n < 3) return "steadiness: no gun aimed";
            Vector3 mean = Vector3.zero;
            foreach (var s in steadySamples) mean += s;
            mean.Normalize();
            float squares = 0f, path = 0f;
            for (int i = 0; i < n; i++)
            {
                float angle = Vector3.Angle(mean, steadySamples[i]);
                squares += angle * angle;
                if (i > 0) path += Vector3.Angle(steadySamples[i - 1], steadySamples[i]);
            }
            // Floored to avoid a divide by zero when samples share a timestamp.
            float span = Mathf.Max(steadyTimes[n - 1] - steadyTimes[0], 0.001f);
            string how = Braced ? "two-handed" : Holding ? "one-handed, the free hand resting on it" : "one-handed";
            return $"steadiness over {span:0.0} s ({how}, fake tremor {FakeTremor:0.##} deg): the aim wanders {Mathf.Sqrt(squares / n):0.00} deg (RMS) around its mean, "
                + $"moves {path / span:0.0} deg/s; {n} frames.";
        }

        /// <summary>
        /// Each step places the fake free hand around the gun and presses its grip. A step runs
        /// every 1.1 s.
        /// </summary>
        private static void ZoneTick()
        {
            float now = Time.unscaledTime;
            // "reach" step: the hand moves onto the front 0.25 s into its 0.7 s press, which
            // exercises the pending take.
            if (zoneMoveAt >= 0f && now >= zoneMoveAt)
            {
                zoneMoveAt = -1f;
                if (HandRig.SupportPoint(out var front, out _))
                    HandRig.SetFakeSupport(front, "moved onto the gun's front, its grip still held");
            }
            if (zoneStep < 0 || now < zoneNext) return;
            // Ends after zoneEnd steps, or as soon as no gun box or support point exists.
            if (zoneStep >= zoneEnd || !ZoneBox(out Vector3 o, out Quaternion frame, out Bounds box) || !HandRig.SupportPoint(out Vector3 support, out _))
            {
                Plugin.Log.LogInfo(zoneStep >= zoneEnd ? "[twohand] zone test done." : "[twohand] zone test stopped: no gun held.");
                zoneStep = -1;
                return;
            }
            string step = ZoneSteps[zoneStep++];
            // The "far" slot takes zoneLast, so "chest" mode replaces it.
            if (step == "far") step = zoneLast;
            Vector3 c = box.center, e = box.extents;
            // Offsets sideways by sign: +1 when left-handed, -1 otherwise.
            float side = VRConfig.LeftHanded ? 1f : -1f;
            Vector3 local;
            switch (step)
            {
                // Offsets are in the gun's frame from the holding wrist, past the trimmed zone box
                // by a few centimetres.
                case "behind": local = new Vector3(c.x, c.y, box.min.z - 0.04f); break;
                case "under": local = new Vector3(c.x, c.y - e.y - 0.05f, c.z); break;
                case "above": local = new Vector3(c.x, c.y + e.y + 0.05f, c.z); break;
                case "side": local = new Vector3(c.x + side * (e.x + 0.08f), c.y, c.z); break;
                case "muzzle": local = new Vector3(c.x, c.y, c.z + e.z + 0.06f); break;
                // Starts where "behind" does; ZoneTick later moves it to the front.
                case "reach": local = new Vector3(c.x, c.y, box.min.z - 0.04f); break;
                // GlintReach to the side, outside any near zone.
                case "far": local = new Vector3(c.x + side * (e.x + GlintReach), c.y, c.z); break;
                case "chest": local = new Vector3(c.x, c.y, -0.35f); break;
                // "front" has no case of its own and lands here: the support point itself.
                default: local = Quaternion.Inverse(frame) * (support - o); break;
            }
            HandRig.SetFakeSupport(o + frame * local, $"put for the zone test: {step}, ({local.x * 100f:0}, {local.y * 100f:0}, {local.z * 100f:0}) cm from the holding wrist in the gun's frame");
            // The press window is longer for "reach" so the grip is still held when the hand moves
            // at 0.25 s.
            fakeGripUntil = now + (step == "reach" ? 0.7f : 0.25f);
            if (step == "reach") zoneMoveAt = now + 0.25f;
            zoneNext = now + 1.1f;
        }

        /// <summary>
        /// "put"/"grip x y z [seconds]" places the fake hand in metres from the front in the gun's
        /// frame. "eye cm" places it toward the head.
        /// </summary>
        private static string PutFake(string[] args, bool press)
        {
            // The eye form needs three arguments, the xyz form four.
            bool eye = args.Length >= 3 && args[1] == "eye";
            if (args.Length < 4 && !eye)
                return "usage: twohand " + (press ? "grip" : "put") + " <x> <y> <z> (metres from the gun's front, gun's frame) | eye <cm>";
            if (!HandRig.GunFrame(out _, out Quaternion frame) || !HandRig.SupportPoint(out Vector3 front, out _))
                return "no gun held";
            Vector3 at;
            string what;
            if (eye)
            {
                float cm = Num(args[2]);
                // Along the line from the front toward the head position.
                at = front + (HeadRig.HeadWorldPosition - front).normalized * (cm / 100f);
                what = $"put {cm:0} cm from the gun's front toward the eyes";
            }
            else
            {
                var local = new Vector3(Num(args[1]), Num(args[2]), Num(args[3]));
                at = front + frame * local;
                what = $"put {local * 100f:F0} cm from the gun's front (gun's frame)";
            }
            // Places by hand, so FakeSupport must be off or Tick would move the hand back onto the
            // front.
            HandRig.FakeHands = true;
            FakeSupport = false;
            HandRig.SetFakeSupport(at, what + (press ? ", its grip pressed" : ""));
            if (press)
            {
                fakePut = false;
                // An optional fifth argument sets the press length in seconds; eye presses always
                // last 0.25 s.
                fakeGripUntil = Time.unscaledTime + (!eye && args.Length > 4 ? Num(args[4]) : 0.25f);
            }
            else
                fakePut = true;
            return press ? "fake free grip pressed there" : "fake free hand put there";
        }

        /// <summary>
        /// The 12, 22 and 16 cm in the text are written out here, not read from ZoneMargin,
        /// NearRadius and TakeRadius.
        /// </summary>
        private static string BoxText()
        {
            if (!HandRig.GunBox(out _, out _, out Bounds mesh) || !ZoneBox(out _, out _, out Bounds zone)
                || !HandRig.SupportPoint(out Vector3 front, out bool twoHanded) || !HandRig.GunFrame(out Vector3 wrist, out Quaternion frame))
                return "no gun held";
            // The front's position in the gun's frame, relative to the holding wrist.
            Vector3 f = Quaternion.Inverse(frame) * (front - wrist);
            string text = $"[twohand] {(HandRig.Held as Object)?.name}: its meshes {mesh.size.x * 100f:0} x {mesh.size.y * 100f:0} x {mesh.size.z * 100f:0} cm (x across, y up, z along; from the holding wrist: "
                + $"x {mesh.min.x * 100f:0}..{mesh.max.x * 100f:0}, y {mesh.min.y * 100f:0}..{mesh.max.y * 100f:0}, z {mesh.min.z * 100f:0}..{mesh.max.z * 100f:0}; {HandRig.BoxSources}), "
                + $"its front at ({f.x * 100f:0}, {f.y * 100f:0}, {f.z * 100f:0}) cm; "
                + (twoHanded ? "the game holds it with two hands: braced when both hands hold it" : "the game holds it in one hand: the free hand is a support only") + "; "
                + $"the free grip is the gun's within {12f:0} cm of these meshes (from z {zone.min.z * 100f:0} cm on: not the stock behind the hand) or {22f:0} cm of the front, "
                + $"takes within {16f:0} cm of the front.";
            Plugin.Log.LogInfo(text);
            return text;
        }

        private static string Command(string[] args)
        {
            // No arguments shows the status text.
            string cmd = args.Length != 0 ? args[0] : "";
            switch (cmd)
            {
                // Clearing FakeSupportLocal lets Tick place the fake hand on the front again.
                case "on":
                    FakeSupport = true;
                    fakePut = false;
                    HandRig.FakeHands = true;
                    HandRig.FakeSupportLocal = null;
                    return "fake free hand on the gun's front, grip held";
                // Stops every fake mode, including a running zone test and the reach move.
                case "off":
                    FakeSupport = false;
                    fakePut = false;
                    fakeGripUntil = 0f;
                    zoneStep = -1;
                    zoneMoveAt = -1f;
                    HandRig.FakeSupportLocal = null;
                    return "fake free hand back";
                case "put":
                    return PutFake(args, false);
                case "grip":
                    return PutFake(args, true);
                case "box":
                    return BoxText();
                // "nofar" drops the last step; "chest" swaps the far step for a point behind the
                // weapon hand.
                case "zone":
                {
                    FakeSupport = false;
                    fakePut = false;
                    HandRig.FakeHands = true;
                    HandRig.FakeSupportLocal = null;
                    zoneStep = 0;
                    zoneNext = Time.unscaledTime;
                    string mode = args.Length > 1 ? args[1] : "";
                    zoneEnd = mode == "nofar" ? ZoneSteps.Length - 1 : ZoneSteps.Length;
                    zoneLast = mode == "chest" ? "chest" : "far";
                    return "zone test: the free grip pressed around the gun"
                        + (zoneEnd < ZoneSteps.Length ? ", not far from it" : ", last " + (zoneLast == "chest" ? "at the chest, behind the weapon hand" : "far from it") + " (the amulet's)");
                }
                case "classify":
                {
                    string text = "[twohand] classify " + HandRig.FrontReport(out int _);
                    Plugin.Log.LogInfo(text);
                    return text;
                }
                // Any second argument other than "off" turns logging on.
                case "haptics":
                    SteamVRInput.LogPulses = args.Length < 2 || args[1] != "off";
                    return "haptic pulses logged: " + SteamVRInput.LogPulses;
                // Default of 1 degree.
                case "tremor":
                    FakeTremor = args.Length > 1 ? Num(args[1]) : 1f;
                    HandRig.FakeHands = true;
                    return $"fake hand tremor {FakeTremor:0.##} deg";
                // Default window of 2 s; samples are taken in LateUpdate.
                case "steady":
                {
                    steadySamples.Clear();
                    steadyTimes.Clear();
                    float now = Time.unscaledTime;
                    steadyUntil = now + (args.Length > 1 ? Num(args[1]) : 2f);
                    return "measuring the aim's steadiness";
                }
                case "sights":
                    return HandRig.SightsInfo();
                case "recoil":
                    return GunRecoil.Info();
                case "guns":
                    return Guns();
                case "gun":
                    return SwapGun(args.Length > 1 ? args[1] : "");
            }
            // Any unknown subcommand also lands here.
            return (Braced ? $"braced with both hands (the game's glove on the front, weight {weight:0.00})" : Holding ? "the free hand resting on a one-handed gun (no effect)" : "one hand") + ", "
                + $"two-handed gun {twoHandGun}, free palm {Cm(lastDist)} from the front and {Cm(lastOutside)} outside the gun's meshes (near {NearGun}), "
                + $"setting {VRConfig.TwoHandedHold.Value}, fake {FakeSupport} tremor {FakeTremor:0.##}; {HandRig.AimInfo()}; recoil {GunRecoil.Info()}";
        }

        /// <summary>
        /// Parses with a dot decimal point regardless of locale. Text that is not a number throws
        /// FormatException.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Weapon assets usable by the player, excluding melee, utility and throwables. The first
        /// asset per id is kept.
        /// </summary>
        private static IEnumerable<WeaponSO> PlayerGuns() =>
            Resources.FindObjectsOfTypeAll<WeaponSO>()
                .Where(d => d != null && d.usableByPlayer && !d.IsMelee && d.weaponType != WeaponTypes.Utility && d.weaponType != WeaponTypes.Throwable)
                .GroupBy(d => d.id)
                .Select(g => g.First());

        /// <summary>
        /// Strongest kick over calibers; 0 with no kick entries.
        /// </summary>
        private static float MaxKick(WeaponSO d) =>
            d.kickPower != null && d.kickPower.Count != 0 ? d.kickPower.Max(k => k.KickPower) : 0f;

        /// <summary>
        /// Logs one line per gun, sorted by weapon type, then by strongest kick.
        /// </summary>
        private static string Guns()
        {
            var sb = new StringBuilder();
            int count = 0;
            foreach (WeaponSO gun in PlayerGuns().OrderBy(d => d.weaponType).ThenByDescending(MaxKick))
            {
                count++;
                // Includes inactive children of the prefab.
                Holdable holdable = gun.prefab != null ? gun.prefab.GetComponentInChildren<Holdable>(true) : null;
                string sights = holdable == null ? "no holdable" : HandRig.SightText(holdable);
                string kick = gun.kickPower == null ? "-" : string.Join(" ", gun.kickPower.Select(k => $"{k.Caliber}:{k.KickPower:0.##}"));
                // The same kicks scaled by GunRecoil.BaseScale.
                string vrKick = gun.kickPower == null ? "-" : string.Join(" ", gun.kickPower.Select(k => $"{k.KickPower * GunRecoil.BaseScale:0.##}"));
                sb.AppendLine($"[guns] {gun.id} \"{gun.displayName}\" {gun.weaponType} {gun.caliber}, {gun.rpm} rpm, mag {gun.iAmmoMax}, kick {kick} (in VR at strength 1: {vrKick}), "
                    + $"aims {(gun.adsEnabled ? "yes" : "no")}, sprint stop {gun.interuptSprintOnAds}; {sights}");
            }
            Plugin.Log.LogInfo(sb.ToString().TrimEnd());
            return $"{count} guns listed in the log";
        }

        /// <summary>
        /// what is either an ItemIds field name, or a WeaponTypes name (any case) that picks the
        /// strongest-kicking gun of that type.
        /// </summary>
        private static string SwapGun(string what)
        {
            WeaponSO gun = null;
            var field = typeof(ItemIds).GetField(what);
            if (field != null)
                gun = AssetAccess.GetAsset((ItemId)field.GetValue(null)) as WeaponSO;
            else if (Enum.TryParse(what, true, out WeaponTypes type))
                gun = PlayerGuns().Where(d => d.weaponType == type).OrderByDescending(MaxKick).FirstOrDefault();
            if (gun == null) return "no gun " + what;
            EquipmentManager equipment = StaticInstance<GameManager>.Instance?.PlayerScript?.equipmentManager;
            if (equipment == null) return "no player";
            // Whatever is in Weapon1 is removed first, so that slot is free for the new gun.
            equipment.GetItemAtSlot(InventorySlot.Weapon1)?.GetRemovedByExternalFactor("SulfurVR test: gun swap");
            ItemGrid backpack = StaticInstance<UIManager>.Instance.PlayerBackpackGrid;
            // Whether it landed in the backpack is reported as "given".
            bool added = backpack.AddItem(gun, true, true, (InventoryData)null);
            string ammo = Ammo(gun.caliber);
            // Three packs of the matching ammo when the caliber maps to an ItemIds field.
            if (ammo != null && typeof(ItemIds).GetField(ammo)?.GetValue(null) is ItemId ammoId)
            {
                for (int i = 0; i < 3; i++)
                    backpack.AddItem(AssetAccess.GetAsset(ammoId), true, true, (InventoryData)null);
            }
            // Equips the slot the new gun ended up in, else Weapon1.
            InventorySlot slot = equipment.GetItemAtSlot(InventorySlot.Weapon1)?.itemDefinition == gun ? InventorySlot.Weapon1
                : equipment.GetItemAtSlot(InventorySlot.Weapon2)?.itemDefinition == gun ? InventorySlot.Weapon2
                : InventorySlot.Weapon1;
            equipment.ChangeWeapon(slot, true, true);
            return $"{gun.id} ({gun.weaponType}, kick {MaxKick(gun):0.##}) given: {added}, in {slot}, ammo {ammo ?? "none"}";
        }

        /// <summary>
        /// ItemIds field names for each caliber's ammo. Any other caliber gets null, and no ammo is
        /// given.
        /// </summary>
        private static string Ammo(CaliberTypes caliber)
        {
            switch (caliber)
            {
                case CaliberTypes.Cal9mm: return "Ammo_9mm";
                case CaliberTypes.Cal12Ga: return "Ammo_12Ga";
                case CaliberTypes.Cal556: return "Ammo_556";
                case CaliberTypes.Cal762: return "Ammo_762";
                case CaliberTypes.Cal50BMG: return "Ammo_50BMG";
                case CaliberTypes.EnergyCell: return "Ammo_EnergyCell";
                default: return null;
            }
        }
    }
}
