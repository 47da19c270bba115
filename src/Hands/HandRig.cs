/*
 * HandRig is a singleton MonoBehaviour that records which item is held and in which glove, and
 * serves that through static queries (Held, FiringWrist, FreeGlove, blade and amulet pivots) that
 * other code reads each frame. For dual pistols, UpdateDualTriggers turns the two triggers' states
 * into DualSide. Harmony patches on Weapon and StarAndWitness then apply that side at several
 * points: before trigger handling, on the shoot animation and when the barrel is set. After a
 * shot, a second patch swaps the side while both triggers stay held. Other patches call
 * PlaceBeforeAim before aiming, dispatch and clip ejection, and keep the dual barrels' rotations
 * around the outermost projectile dispatch. Awake registers dev commands and loads, once per
 * process, the judged stray-mesh names from a config file stamped with format and version;
 * SaveStrays writes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands
{
    /// <summary>
    /// Shows the held item in the player's own hands. Shots, muzzle and casings leave
    /// from the hand that holds the gun, and dual pistols fire from the side whose
    /// trigger was pulled.
    /// </summary>
    [DefaultExecutionOrder(10010)]
    sealed partial class HandRig : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static accessors below all check it for null before reading instance
        /// state.
        /// </summary>
        public static HandRig Instance { get; private set; }
        /// <summary>
        /// HandSize is a percent clamped to 50..150 in TargetLength: 120 gives 0.098 * 1.2 = 0.1176
        /// m, and 200 is held at 150, giving 0.147 m.
        /// </summary>
        const float HumanHand = 0.098f;

        // The hand's length in m, from the config: 0.098 at its default.
        static float TargetLength => HumanHand * Mathf.Clamp(VRConfig.HandSize.Value, 50f, 150f) / 100f;

        /// <summary>
        /// On by default in TestMode; handfake turns it on with any subcommand and off only with
        /// "off".
        /// </summary>
        public static bool FakeHands;                    // dev: handfake
        /// <summary>
        /// Set by the handfake subcommands left, show, aim, gunside and rightpos; handfake with no
        /// recognised subcommand resets all of them.
        /// </summary>
        static Vector3? FakeLeftPos; static bool FakeShow;
        static bool FakeGunSide;
        static Vector2 FakeAim;
        static Vector3 FakeLeftEuler, FakeRightOffset;

        internal static Vector3 FakeWeaponMove;
        internal static float FakeWeaponFlick;
        internal static Vector3? FakeSupportLocal, FakeAimWorld;
        public static float AimOffHand { get; private set; }

        /// <summary>
        /// The item currently held; while it is null, Held, BladeOut, AmuletOut, IsDual, GripWhole
        /// and FiringWrist all report nothing held.
        /// </summary>
        Holdable cached;
        Glove itemLeft, itemRight;
        /// <summary>
        /// gripLeft chooses which of itemLeft and itemRight holds the item; a free-hand item has no
        /// grip glove, so GripWhole and FiringWrist skip it.
        /// </summary>
        bool gripLeft, freeHandItem, amuletItem, dualPistols;

        Transform blade, amuletPivot, bladeHome;
        Vector3 bladeHomePos, bladeHomeScale;
        Quaternion bladeHomeRot;
        float amuletYaw;

        /// <summary>
        /// Part of StrayStamp, so raising it voids every saved stray file on the next load.
        /// </summary>
        const int StrayFormat = 2;
        /// <summary>
        /// Static so the stray file is read once per process, even if a new HandRig runs Awake
        /// again.
        /// </summary>
        static bool strayFileRead;
        int calmRun, emptyRun;
        bool handFound;
        const int StrayFrames = 10, KeepFrames = 90, CalmFrames = 10, ReleaseFrames = 90;
        const float MinSeed = 0.01f, PalmReach = 0.12f, ChainReach = 0.3f, LinkSize = 0.25f;
        const float Touching = 0.03f;
        const float StrayReach = 0.2f, NearEyes = 0.15f;

        OwnHands own;
        float nextOwnTry, ownLength;
        public static bool AmuletRaised;

        static int shotLogs;
        static Vector3 casingFrom, casingOut;
        static string casingPort;
        static bool casingMirrored;
        static float casingAimOff;
        static float sightBlend;
        static bool raised;
        static Holdable sightItem;
        const float MaxSight = 25f;
        static int aimLogs;
        bool gunPlaced, otherShown;

        const float FrontAhead = 0.03f, FrontReach = 0.4f, FrontOff = 0.14f, FrontGrace = 0.6f;
        const int FrontFrames = 10;
        static Holdable frontItem;
        static string frontKey;
        static float frontSince;
        static int frontRun;
        static bool frontGame, frontVeto;
        static Vector3 frontLocal;
        static float lookAhead, lookOff, lookDist;
        static int frontLook;

        static Holdable boxItem, boxPartsOf;
        static float boxAt;
        static bool boxOk;
        static Bounds box;
        static int boxPlain, boxBoned, boxLive, boxCarried;
        const float CarriedOffLine = 0.25f;

        Coroutine holdCycle;

        /// <summary>
        /// wasDual* hold the previous call's trigger states for press detection; dual*Down hold the
        /// current ones for DualAfterShoot.
        /// </summary>
        static bool wasDualLeft, wasDualRight, dualLeftDown, dualRightDown;
        /// <summary>
        /// A queued side change waits for DualHandleShootingUpdate; dualAllowSameFrame lets it
        /// apply in the frame it was queued, otherwise it waits until after dualPendingFrame.
        /// </summary>
        static bool dualSwapPending, dualAllowSameFrame;
        /// <summary>
        /// Counts nested DispatchProjectile calls so the dual barrels are saved and restored only
        /// around the outermost one.
        /// </summary>
        static int dispatchDepth; static bool savedBarrels;
        static Quaternion savedBarrelL, savedBarrelR;

        public static bool IsDual => Instance != null && Instance.cached != null && Instance.dualPistols;

        /// <summary>
        /// Test mode uses its own file, so judgements made in tests do not mix with play sessions.
        /// </summary>
        static string StrayFile => Path.Combine(Paths.ConfigPath, TestMode.Active ? "SulfurVR.handstrays.test" : "SulfurVR.handstrays");

        /// <summary>
        /// Gives "version 2 0.4.1 " plus the game's version; LoadStrays ignores a file whose header
        /// differs in any part.
        /// </summary>
        static string StrayStamp => "version " + StrayFormat + " 0.4.1 " + Application.version;

        public static Holdable Held => Instance != null ? Instance.cached : null;

        public static bool BladeOut => Instance != null && Instance.cached != null && Instance.blade != null;

        public static Transform Blade => BladeOut ? Instance.blade : null;

        /// <summary>
        /// The amulet counts as out only while held, outside a flashback and not stowed.
        /// </summary>
        public static bool AmuletOut => Instance != null && Instance.cached != null && Instance.amuletItem && Instance.AmuletSpeaking();

        bool AmuletSpeaking()
        {
            if (WristGear.InFlashback) return false;
            return !AmuletStow.Stowed;
        }

        public static Transform AmuletPivot => AmuletOut ? Instance.amuletPivot : null;

        public static bool AmuletOwned
        {
            get
            {
                // A missing GameManager or PlayerScript gives null here, and the check below then
                // returns false.
                Player player = StaticInstance<GameManager>.Instance?.PlayerScript;
                // Any exception from the equipment lookup is treated as no amulet.
                try
                {
                    return player != null && player.equipmentManager != null
                        && player.equipmentManager.GetItemAtSlot(InventorySlot.Amulet) != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool HeldInFreeHand => Instance != null && Instance.cached != null && Instance.freeHandItem;

        public static bool GripWhole
        {
            get
            {
                if (Instance == null || Instance.cached == null || Instance.freeHandItem) return false;
                Glove grip = Instance.gripLeft ? Instance.itemLeft : Instance.itemRight;
                return grip != null && grip.Complete;
            }
        }

        public static Transform FiringWrist
        {
            get
            {
                if (Instance == null || Instance.cached == null || Instance.freeHandItem) return null;
                // With dual pistols, the firing wrist follows DualSide, so it changes with the
                // trigger last pulled.
                if (Instance.dualPistols)
                    return DualSide == WeaponSide.Left ? Instance.itemLeft?.Wrist : Instance.itemRight?.Wrist;
                return Instance.gripLeft ? Instance.itemLeft?.Wrist : Instance.itemRight?.Wrist;
            }
        }

        public static Transform GripWrist => FiringWrist;

        /// <summary>
        /// Checked in order: for dual pistols, the off hand for the handedness setting; for a
        /// free-hand item that is not the amulet, itemLeft; then OtherGlove if shown; then the own
        /// hand opposite the dominant one, or null before own hands exist.
        /// </summary>
        public static Glove FreeGlove
        {
            get
            {
                if (Instance == null) return null;
                if (Instance.dualPistols) return VRConfig.LeftHanded ? Instance.itemRight : Instance.itemLeft;
                if (HeldInFreeHand && !Instance.amuletItem) return Instance.itemLeft;
                if (Instance.otherShown) return Instance.OtherGlove;
                if (Instance.own == null) return null;
                return VRConfig.LeftHanded ? Instance.own.Right : Instance.own.Left;
            }
        }

        public static Vector3 FiringBarrelPosition(Weapon w)
        {
            // For the held dual gun, the muzzle is the override indexed by DualSide's integer
            // value if present, then that side's barrel; any other case falls back to the weapon's
            // own BarrelPosition.
            if (IsDual && w == Instance.cached && w is StarAndWitness sw)
            {
                Transform[] overrides = sw.barrelTransformOverrides;
                int side = (int)DualSide;
                if (overrides != null && side >= 0 && side < overrides.Length && overrides[side] != null)
                    return overrides[side].position;
                Transform barrel = DualSide == WeaponSide.Left ? sw.barrelLeft : sw.barrelRight;
                if (barrel != null) return barrel.position;
            }
            return w.BarrelPosition;
        }

        public static Transform DualWrist(bool left)
        {
            if (!IsDual) return null;
            return left ? Instance.itemLeft?.Wrist : Instance.itemRight?.Wrist;
        }

        /// <summary>
        /// True only for renderers recorded in dualLeftRenderers while dual pistols are held.
        /// </summary>
        public static bool IsDualLeftPart(Renderer r) => IsDual && r != null && Instance.dualLeftRenderers.Contains(r);

        /// <summary>
        /// Resetting dualPendingFrame to -1 removes any frame gate left from a both-triggers press.
        /// </summary>
        internal static void ClearDualTriggers()
        {
            dualPendingFrame = -1; dualPendingSide = WeaponSide.Right; dualAllowSameFrame = dualSwapPending = dualRightDown = dualLeftDown = wasDualRight = wasDualLeft = false;
        }
        /// <summary>
        /// Example: right held, then left pressed gives DualSide Left and queues a swap to Left
        /// usable this frame. Both pressed in the same frame fire Right first and queue Left for a
        /// later frame. With no new press, DualSide follows a lone held trigger and stays put when
        /// both are held.
        /// </summary>
        internal static void UpdateDualTriggers(bool leftDown, bool rightDown)
        {
            bool prevEither = wasDualLeft || wasDualRight;
            bool leftPress = leftDown && !wasDualLeft, rightPress = rightDown && !wasDualRight;
            wasDualLeft = leftDown; wasDualRight = rightDown;
            dualLeftDown = leftDown; dualRightDown = rightDown;

            // A queued swap is dropped once the trigger of its side is released.
            if (dualSwapPending && !(dualPendingSide == WeaponSide.Left ? leftDown : rightDown)) dualSwapPending = false;
            if (leftPress && !rightPress) { DualSide = WeaponSide.Left; if (prevEither) { dualSwapPending = true; dualPendingSide = WeaponSide.Left; dualAllowSameFrame = true; } }
            else if (rightPress && !leftPress) { DualSide = WeaponSide.Right; if (prevEither) { dualSwapPending = true; dualPendingSide = WeaponSide.Right; dualAllowSameFrame = true; } }
            else if (leftPress && rightPress) { DualSide = WeaponSide.Right; dualSwapPending = true; dualPendingSide = WeaponSide.Left; dualAllowSameFrame = false; dualPendingFrame = Time.frameCount; }
            else if (leftDown && !rightDown) DualSide = WeaponSide.Left;
            else if (rightDown && !leftDown) DualSide = WeaponSide.Right;
        }

        void Awake()
        {
            Instance = this;
            FakeHands = TestMode.Active;
            // Any other argument, or none, clears every fake pose; "off" turns fake hands off, and
            // anything else leaves them on.
            DevCommands.Register("handfake", a =>
            {
                if (a.Length >= 7 && a[0] == "left")
                {
                    FakeLeftPos = new Vector3(float.Parse(a[1]), float.Parse(a[2]), float.Parse(a[3]));
                    FakeLeftEuler = new Vector3(float.Parse(a[4]), float.Parse(a[5]), float.Parse(a[6]));
                    FakeHands = true;
                    return "fake left hand at " + FakeLeftPos + ", " + FakeLeftEuler;
                }
                if (a.Length != 0 && a[0] == "show")
                {
                    FakeShow = true;
                    FakeHands = true;
                    return "free hand shows its back";
                }
                if (a.Length >= 3 && a[0] == "aim")
                {
                    FakeAim = new Vector2(float.Parse(a[1]), float.Parse(a[2]));
                    FakeHands = true;
                    return "fake right hand aims " + FakeAim;
                }
                if (a.Length != 0 && a[0] == "gunside")
                {
                    FakeGunSide = true; FakeHands = true; return "gun shows its side";
                }
                if (a.Length >= 4 && a[0] == "rightpos")
                {
                    FakeRightOffset = new Vector3(float.Parse(a[1]), float.Parse(a[2]), float.Parse(a[3]));
                    FakeHands = true;
                    return "fake right hand moved by " + FakeRightOffset;
                }
                FakeHands = !(a.Length > 0 && a[0] == "off");
                FakeLeftPos = null; FakeShow = false; FakeGunSide = false; FakeAim = Vector2.zero; FakeRightOffset = Vector3.zero;
                return "fake hands " + FakeHands;
            });
            DevCommands.Register("handinfo", a => Info());
            DevCommands.Register("holdcheck", HoldCheckCommand);
            // "clear" empties both name sets and deletes the file; any other call only lists what
            // is remembered.
            DevCommands.Register("handstrays", a =>
            {
                if (a.Length > 0 && a[0] == "clear")
                {
                    int n = StrayNames.Count + KeptNames.Count;
                    StrayNames.Clear(); KeptNames.Clear(); File.Delete(StrayFile);
                    return n + " forgotten, file deleted";
                }
                return (StrayNames.Count == 0 ? "none remembered" : string.Join(", ", StrayNames))
                    + "; " + KeptNames.Count + " kept with the hand";
            });

            // Remembered from earlier sessions; ResetHandStrays in the cfg forgets them.
            if (strayFileRead) return;
            // Set before loading, so a read that fails is not retried this session.
            strayFileRead = true;
            LoadStrays();
        }

        /// <summary>
        /// Checked in order: the ResetHandStrays flag deletes the file and clears itself; a missing
        /// file loads nothing; a header other than StrayStamp loads nothing. Only then are the
        /// names read.
        /// </summary>
        static void LoadStrays()
        {
            try
            {
                if (VRConfig.ResetHandStrays.Value)
                {
                    File.Delete(StrayFile);
                    VRConfig.ResetHandStrays.Value = false;
                    Plugin.Log.LogInfo("[hands] stray meshes forgotten (ResetHandStrays): a new throwable's far meshes are hidden for now until judged.");
                    return;
                }
                if (!File.Exists(StrayFile))
                {
                    Plugin.Log.LogInfo("[hands] no stray meshes remembered yet: a new throwable's far meshes are hidden for now until judged.");
                    return;
                }
                string[] lines = File.ReadAllLines(StrayFile);
                // A format or version change voids what was judged before: judged again.
                string head = Array.Find(lines, l => l.StartsWith("version "));
                // No "version " line gives null, which never equals StrayStamp, so such a file is
                // also ignored.
                if (head != StrayStamp)
                {
                    Plugin.Log.LogInfo("[hands] stray meshes from another version (" + (head ?? "none") + ", now " + StrayStamp + "): forgotten, judged again.");
                    return;
                }
                foreach (string l in lines)
                {
                    // The prefix lengths, 6 for "stray " and 5 for "kept ", are cut off to leave
                    // the mesh name.
                    if (l.StartsWith("stray ")) StrayNames.Add(l.Substring(6));
                    else if (l.StartsWith("kept ")) KeptNames.Add(l.Substring(5));
                }
                // A name listed as both stray and kept is treated as kept.
                StrayNames.ExceptWith(KeptNames);
                Plugin.Log.LogInfo("[hands] stray meshes remembered from earlier sessions: " + StrayNames.Count + " hidden at once, " + KeptNames.Count + " kept with the hand (" + StrayFile + ").");
            }
            catch (Exception e)
            {
                // A read error leaves the sets as loaded so far and is only logged.
                Plugin.Log.LogWarning("[hands] stray meshes file not read: " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file with two comment lines, the stamp, then one line per remembered
        /// name; a write error is only logged.
        /// </summary>
        static void SaveStrays()
        {
            List<string> lines = new List<string>
            {
                "# Throwables' meshes judged by the hand rig: stray = hidden at once, kept = always shown. Forgotten with another",
                "# version, with ResetHandStrays in IxleVel.SulfurVR.cfg, or by deleting this file.",
                StrayStamp,
            };
            foreach (string n in StrayNames) lines.Add("stray " + n);
            foreach (string n in KeptNames) lines.Add("kept " + n);
            try
            {
                File.WriteAllLines(StrayFile, lines);
                Plugin.Log.LogInfo("[hands] stray meshes saved: " + StrayNames.Count + " hidden at once, " + KeptNames.Count + " kept with the hand.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[hands] stray meshes not saved: " + e.Message);
            }
        }

        /// <summary>
        /// Each target is looked up by name, and a missing one is simply not patched; only aim and
        /// casing ejection log a warning.
        /// </summary>
        public static void Patch(Harmony h)
        {
            // Early: whatever UpdateBarrelAndAim reads was set before the shot: the game's
            // head direction to fire toward, aimed at the hand while the gun shows there.
            MethodInfo aim = AccessTools.Method(typeof(Weapon), "UpdateBarrelAndAim");
            if (aim != null)
                h.Patch(aim,
                    prefix: new HarmonyMethod(typeof(HandRig), nameof(BeforeAimUpdate)),
                    postfix: new HarmonyMethod(typeof(HandRig), nameof(AimFromHand)));
            else Plugin.Log.LogWarning("Weapon.UpdateBarrelAndAim not found: shots will follow the head.");

            // Placed again before a projectile leaves; a dual gun's barrels are put back
            // after the outermost dispatch.
            MethodInfo dispatch = AccessTools.Method(typeof(Weapon), "DispatchProjectile");
            if (dispatch != null)
                h.Patch(dispatch,
                    prefix: new HarmonyMethod(typeof(HandRig), nameof(BeforeDispatch)),
                    postfix: new HarmonyMethod(typeof(HandRig), nameof(LogShot)),
                    finalizer: new HarmonyMethod(typeof(HandRig), nameof(AfterDispatch)));

            // The same MuzzleAsIs prefix also serves the distance-corrected muzzle method below.
            MethodInfo muzzle = AccessTools.Method(typeof(WeaponRendering), "FOVAdjustedMuzzlePosition_DirectionalCorrect");
            if (muzzle != null) h.Patch(muzzle, prefix: new HarmonyMethod(typeof(HandRig), nameof(MuzzleAsIs)));

            // Dual pistols: before trigger handling, so DualSide matches the shot's state

            MethodInfo handleShooting = AccessTools.Method(typeof(Weapon), "HandleShootingUpdate");
            if (handleShooting != null)
                h.Patch(handleShooting, prefix: new HarmonyMethod(typeof(HandRig), nameof(DualHandleShootingUpdate)));

            // SetBarrel on the anim path, then the side swap while both triggers are held

            MethodInfo shootAnim = AccessTools.Method(typeof(Weapon), "PlayWeaponShootAnimation");
            if (shootAnim != null)
                h.Patch(shootAnim, prefix: new HarmonyMethod(typeof(HandRig), nameof(DualBeforeShootAnim)));
            // Type.EmptyTypes selects the parameterless Shoot overload.
            MethodInfo doShoot = AccessTools.Method(typeof(Weapon), "Shoot", Type.EmptyTypes);
            if (doShoot != null)
                h.Patch(doShoot, postfix: new HarmonyMethod(typeof(HandRig), nameof(DualAfterShoot)));
            MethodInfo beginBeam = AccessTools.Method(typeof(StarAndWitness), "SetToFireUpdateStatsAndSetBarrel");
            if (beginBeam != null)
                h.Patch(beginBeam, prefix: new HarmonyMethod(typeof(HandRig), nameof(DualSetToFire)));

            MethodInfo beam = AccessTools.Method(typeof(StarAndWitness), "HandleShootingUpdate");
            if (beam != null)
                h.Patch(beam, postfix: new HarmonyMethod(typeof(HandRig), nameof(DualBeamHandleShooting)));

            // Spent casings leave from the gun in the hand.
            MethodInfo eject = AccessTools.Method(typeof(Weapon), "EjectCasingAt");
            if (eject != null)
                h.Patch(eject, prefix: new HarmonyMethod(typeof(HandRig), nameof(EjectFromHand)));
            else Plugin.Log.LogWarning("Weapon.EjectCasingAt not found: casings will leave from the flat game's gun.");

            MethodInfo refire = AccessTools.Method(typeof(WeaponRendering), "FOVAdjustedMuzzlePosition_DistanceCorrect");
            if (refire != null) h.Patch(refire, prefix: new HarmonyMethod(typeof(HandRig), nameof(MuzzleAsIs)));

            MethodInfo casing = AccessTools.Method(typeof(SulfurCustomRendering), "AddCasingRenderers");
            if (casing != null) h.Patch(casing, prefix: new HarmonyMethod(typeof(HandRig), nameof(CasingAsIs)));

            // The gun is placed in the hand before its clip is ejected.
            MethodInfo termite = AccessTools.Method(typeof(Termite), "TermiteEjectClip");
            if (termite != null) h.Patch(termite, prefix: new HarmonyMethod(typeof(HandRig), nameof(PlaceBeforeAim)));
        }

        // A held hand weapon is re-placed here, so the
        // projectile and the round leave the hand gun even where
        // gameplay code runs later, in Update.
        static void BeforeAimUpdate(Weapon __instance)
        {
            // a dual gun fires from the barrel on the chosen side
            if (XRBoot.Active && IsDual && __instance == Instance.cached && __instance is StarAndWitness sw) sw.SetBarrel(DualSide);
            // Runs for every weapon, not only dual ones.
            PlaceBeforeAim(__instance);
        }

        /// <summary>
        /// The queued side is taken only for a semi-automatic, non-beam gun whose trigger is held
        /// now and was last frame, off cooldown and past hit-stop. Clearing bWasTriggerActive makes
        /// the held trigger read as not active last frame.
        /// </summary>
        static void DualHandleShootingUpdate(Weapon __instance)
        {
            if (!XRBoot.Active || !IsDual || __instance != Instance.cached) return;
            if (dualSwapPending && __instance.bIsTriggerActive && !__instance.isBeamgun && !__instance.IsFullAutoEnabled
                && (dualAllowSameFrame || Time.frameCount > dualPendingFrame)
                && __instance.bWasTriggerActive && !__instance.bIsOnCooldown && __instance.hitStopTimer <= 0f)
            {
                DualSide = dualPendingSide;
                __instance.bWasTriggerActive = false;
                dualSwapPending = false;
            }
        }

        /// <summary>
        /// PlaceBeforeAim runs on every dispatch, nested or not.
        /// </summary>
        static void BeforeDispatch(Weapon __instance)
        {
            PlaceBeforeAim(__instance);
            // dispatchDepth++ is evaluated first on every call, so all dispatches are counted, and
            // rotations are saved only when the depth was zero.
            if (dispatchDepth++ > 0 || !XRBoot.Active || !IsDual || __instance != Instance.cached || !(__instance is StarAndWitness sw)) return;
            // exact save/restore outer dispatch only
            savedBarrelL = sw.barrelLeft != null ? sw.barrelLeft.localRotation : Quaternion.identity;
            savedBarrelR = sw.barrelRight != null ? sw.barrelRight.localRotation : Quaternion.identity;
            savedBarrels = true;
        }

        /// <summary>
        /// Runs as a finalizer, so the depth is unwound and the barrels restored even when dispatch
        /// throws.
        /// </summary>
        static Exception AfterDispatch(Weapon __instance, Exception __exception)
        {
            if (dispatchDepth > 0 && --dispatchDepth == 0 && savedBarrels)
            {
                savedBarrels = false;
                if (__instance is StarAndWitness sw)
                {
                    if (sw.barrelLeft != null) sw.barrelLeft.localRotation = savedBarrelL;
                    if (sw.barrelRight != null) sw.barrelRight.localRotation = savedBarrelR;
                }
            }
            // Returning the exception unchanged lets it propagate as it would without the patch.
            return __exception;
        }

        static void DualBeforeShootAnim(Weapon __instance)
        {
            // Sets the barrel before the animation, so it plays on the side in DualSide.
            if (XRBoot.Active && IsDual && __instance == Instance.cached && __instance is StarAndWitness sw) sw.SetBarrel(DualSide);
        }

        static void DualAfterShoot(Weapon __instance)
        {
            if (!XRBoot.Active || !IsDual || __instance != Instance.cached) return;
            // With both triggers held, full-auto or beam fire alternates sides each shot: Left,
            // Right, Left.
            if (dualLeftDown && dualRightDown && (__instance.IsFullAutoEnabled || __instance.isBeamgun))
                DualSide = DualSide == WeaponSide.Left ? WeaponSide.Right : WeaponSide.Left;
        }

        // the barrel comes from the pulled trigger's side, not the game's alternation
        static bool DualSetToFire(StarAndWitness __instance)
        {
            // Returning false skips the game's own method, whose three steps are repeated below
            // with DualSide as the barrel side.
            if (!XRBoot.Active || !IsDual || __instance != Instance.cached) return true;
            __instance.SetCurrentAnimationType(WeaponState.Firing);
            __instance.UpdateStats();
            __instance.SetBarrel(DualSide);
            return false;
        }
    }
}
