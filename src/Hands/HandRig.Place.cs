/*
 * Places the player's held item in the VR hand each frame, and hooks the game's weapon code so
 * that aim, muzzle effects and casings follow that placement. LateUpdate steps recoil and amulet
 * stowing, then calls Place. Place builds the arm copy when needed, rebinds when the held item
 * changes, updates the sight blend, places the item by its kind, and then hides renderers and
 * shows gloves. The static hooks use Harmony-style __instance and __result parameters:
 * PlaceBeforeAim re-places the gun before its aim is read, AimFromHand rewrites the aim fields
 * from VisibleForward, and EjectFromHand records casing state that CasingAsIs logs and clears. The
 * static fields sightItem, sightBlend, raised, Hidden, reloadHidden and spectatorOff tie the
 * sight, hiding and spectator passes together.
 */
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands
{
    internal sealed partial class HandRig : MonoBehaviour
    {
        /// <summary>A dual beam gun fires from the barrel on the side the pair is on.</summary>
        private static void DualBeamHandleShooting(StarAndWitness __instance)
        {
            // Only the rig's bound gun, and only when it is a beam gun held as a dual pair, has
            // its barrel switched; every other case keeps the barrel the game chose.
            if (XRBoot.Active && IsDual && __instance == Instance.cached && __instance.isBeamgun)
            {
                __instance.SetBarrel(DualSide);
            }
        }

        /// <summary>Places the held gun from the current pose before the game reads its aim.</summary>
        private static void PlaceBeforeAim(Weapon __instance)
        {
            // Any weapon other than the bound one (cached), including guns not held by this rig,
            // is left exactly as the game placed it.
            if (!XRBoot.Active || Instance == null || __instance == null || __instance != Instance.cached)
            {
                return;
            }
            // The head pose is refreshed first so that Place works from this moment's head rather
            // than from the pose of the last LateUpdate.
            HeadRig.Instance?.RefreshPlayerPose();
            Instance.Place();
        }

        private static void LogShot(Weapon __instance)
        {
            // Logs only in test mode, and only for a player-owned gun that has a barrel transform.
            if (!TestMode.Active || !XRBoot.Active || __instance.owner == null || !__instance.owner.isPlayer || __instance.BarrelTransform == null)
            {
                return;
            }
            // The post-increment lets old values 0 through 400 pass, so at most 401 shot lines are
            // written; after that the counter keeps rising.
            if (shotLogs++ > 400)
            {
                return;
            }
            // The three lines compared are the aim direction (the same one AimFromHand writes),
            // the muzzle's own forward, and the full unblended sight line of the gun.
            Vector3 shot = VisibleForward(__instance);
            Vector3 barrel = __instance.BarrelTransform.forward;
            Vector3 sight = Drawn(__instance.transform, SightLocal(__instance) * Vector3.forward);
            // After AimFromHand has run, aimPosition sits 0.1 m ahead of the barrel, so the
            // distance term reads about 10 cm.
            Plugin.Log.LogInfo($"[shot] {__instance.name}: leaves {Vector3.Angle(shot, barrel):0.0} degrees off the barrel's axis, from {Vector3.Distance(__instance.aimPosition, __instance.BarrelPosition) * 100f:0} cm of the muzzle; " +
                $"barrel axis {shot:F2}, head forward {HeadRig.HeadWorldRotation * Vector3.forward:F2}; " +
                $"{Vector3.Angle(sight, barrel):0.0} degrees off the sight line (sights {sightBlend:0.00}{(__instance.bIsAimingDownSight ? ", game aiming" : "")}{(raised ? ", raised to the eye" : "")}), " +
                $"{AimOffHand:0.0} off the hand's aim ({TwoHand.HoldText}, recoil {(IsDual ? GunRecoil.ClimbFor(DualSide) : GunRecoil.Climb):0.0}), spread {__instance.computedSpread:0.00}.");
        }

        /// <summary>The muzzle effects stay where the muzzle is, unscaled.</summary>
        private static bool MuzzleAsIs(Vector3 muzzlePos, ref float scaleFactor, ref Vector3 __result)
        {
            // Returning true outside VR lets the game's own muzzle position and scaling run.
            if (!XRBoot.Active)
            {
                return true;
            }
            // In VR the scale is pinned to 1 and the result to the muzzle point; returning false
            // skips the original computation, as in a Harmony prefix.
            scaleFactor = 1f;
            __result = muzzlePos;
            return false;
        }

        /// <summary>Casings leave the ejection port of the gun as it sits in the hand: the gun is placed first, and a
        /// direction given in the port's old frame is carried over to where the port is now.</summary>
        private static void EjectFromHand(Weapon __instance, Transform ejectTransform, ref Vector3 ejectDirection, Quaternion ejectRotation, Vector3 positionOffset)
        {
            // Cleared first so that an early return never leaves an older shot's port for
            // CasingAsIs to log.
            casingPort = null;
            if (!XRBoot.Active || Instance == null || __instance == null || __instance != Instance.cached || ejectTransform == null)
            {
                return;
            }
            // The port's world-to-local matrix is captured before PlaceBeforeAim moves the gun, so
            // a direction computed in the old pose can be carried into the new one.
            Matrix4x4 before = ejectTransform.worldToLocalMatrix;
            PlaceBeforeAim(__instance);
            // With no direction given, the port's drawn forward after placement is used.
            if (ejectDirection.sqrMagnitude == 0f)
            {
                ejectDirection = Drawn(ejectTransform, Vector3.forward);
            }
            else if (Quaternion.Dot(ejectRotation, ejectRotation) <= 0f)
            {
                // A zero-length ejectRotation (dot with itself not above 0) marks the direction as
                // computed in the port's old world frame. It is mapped into port-local space and
                // back out through the new pose. For example, if placement turns the port 90
                // degrees about up, the old port forward becomes the new port forward. When
                // ejectRotation is nonzero, the direction is left untouched.
                ejectDirection = ejectTransform.localToWorldMatrix.MultiplyVector(before.MultiplyVector(ejectDirection)).normalized;
            }
            // Everything below only records state for the test-mode casing log in CasingAsIs.
            if (!TestMode.Active)
            {
                return;
            }
            casingFrom = ejectTransform.position + positionOffset;
            casingOut = ejectDirection;
            casingPort = __instance.name + "/" + ejectTransform.name;
            // A negative determinant means an odd number of negatively scaled axes, so the gun is
            // drawn mirrored.
            casingMirrored = ejectTransform.localToWorldMatrix.determinant < 0f;
            casingAimOff = Vector3.Angle(VisibleForward(__instance), Drawn(__instance.transform, Vector3.forward));
        }

        /// <summary>A local direction as drawn in the world, through the transform's full matrix.</summary>
        private static Vector3 Drawn(Transform t, Vector3 local)
        {
            // Uses the full matrix rather than TransformDirection, so non-uniform and negative
            // scale bend the result before it is normalized. A direction that maps to zero stays
            // zero.
            return t.localToWorldMatrix.MultiplyVector(local).normalized;
        }

        /// <summary>
        /// In VR this returns false after restoring the shell's original scale; outside VR, or with
        /// no shell, it returns true so the game's code runs.
        /// </summary>
        private static bool CasingAsIs(PerfectRandom.Sulfur.Core.Effects.BulletShellDrop shell)
        {
            if (!XRBoot.Active || shell == null)
            {
                return true;
            }
            shell.transform.localScale = shell.originalScale;
            // Logs once per recorded ejection: casingPort is nulled afterwards, so further shells
            // report nothing until EjectFromHand records again.
            if (TestMode.Active && casingPort != null)
            {
                // Multiplying by the inverse head rotation expresses the port's offset and
                // out-direction in head space.
                Quaternion inv = Quaternion.Inverse(HeadRig.HeadWorldRotation);
                Transform w = GripWrist;
                // Writes "?" when no gripping wrist is known.
                string hand = w != null ? (Vector3.Distance(casingFrom, w.position) * 100f).ToString("0") : "?";
                Plugin.Log.LogInfo($"[casing] {casingPort}: leaves {Vector3.Distance(shell.transform.position, casingFrom) * 100f:0} cm from the ejection port, " + $"{hand} cm from the holding wrist; " +
                    $"port {inv * (casingFrom - HeadRig.HeadWorldPosition):F2}, out along {inv * casingOut:F2} (head frame: x right, y up, z ahead); " +
                    $"gun drawn {(casingMirrored ? "mirrored" : "as modelled")}, its forward {casingAimOff:0.0} degrees off the aim.");
                casingPort = null;
            }
            return false;
        }

        public static Vector3 VisibleForward(Weapon w)
        {
            // Uses DualSide, the side the pair is currently on.
            return VisibleForwardFor(w, DualSide);
        }

        /// <summary>The pointing of either of a shown rifle's barrels: each has its own line.</summary>
        public static Vector3 VisibleForwardFor(Weapon w, WeaponSide side)
        {
            // The per-barrel frame is used only when a dual pair is held and w is that bound
            // StarAndWitness; anything else uses AimFrame, which carries the sight blend.
            return (IsDual && w == Instance.cached && w is StarAndWitness sw ? DualAimFrame(sw, side) : AimFrame(w)) *
                   Vector3.forward;
        }

        /// <summary>The up of the held item's aim; on a dual pair, read off the barrel its own side sits on.</summary>
        public static Vector3 VisibleUp(Holdable h)
        {
            return VisibleUpFor(h, DualSide);
        }

        public static Vector3 VisibleUpFor(Holdable h, WeaponSide side)
        {
            // Same choice as VisibleForwardFor, read along up instead of forward.
            return (IsDual && h == Instance.cached && h is StarAndWitness sw
                       ? DualAimFrame(sw, side)
                       : AimFrame(h)) * Vector3.up;
        }

        // The barrel turns on its kept local pose against its holding socket, so that socket and the pose fix what
        // the barrel points along, wrist-twist included.
        private static Quaternion DualAimFrame(StarAndWitness sw, WeaponSide side)
        {
            // A missing barrel yields identity, so forward falls back to world forward.
            Transform bt = side == WeaponSide.Left ? sw.barrelLeft : sw.barrelRight;
            if (bt == null) return Quaternion.identity;
            // With a parent, the rotation is the socket's rotation times the stored local pose for
            // that side rather than the barrel's live rotation; without a parent, the live
            // rotation is used.
            Quaternion holder = bt.parent != null
                ? bt.parent.rotation * (side == WeaponSide.Left ? Instance.leftBarrelLocal : Instance.rightBarrelLocal)
                : bt.rotation;
            // Rebuilding from forward and up gives a pure rotation even if the product drifted.
            return Quaternion.LookRotation(holder * Vector3.forward, holder * Vector3.up);
        }

        /// <summary>The rotation between the gun's straight-ahead and its sight line, dropped where the iron
        /// sights turn further than <see cref="MaxSight"/>.</summary>
        internal static Quaternion SightLocal(Holdable h)
        {
            // FromToRotation keeps only where the sight line points and drops any roll about it.
            // Past MaxSight degrees, the plain forward (identity) is used instead.
            Vector3 fwd = SightAimed(h) * Vector3.forward;
            return Vector3.Angle(Vector3.forward, fwd) > MaxSight
                       ? Quaternion.identity
                       : Quaternion.FromToRotation(Vector3.forward, fwd);
        }

        /// <summary>The aimed sight offset: the per-weapon aimed override, or the weapon's aimed offset.</summary>
        private static Quaternion SightAimed(Holdable h)
        {
            // A per-weapon override counts only if it is not exactly the zero vector; otherwise
            // the weapon's own aimed offset is used. The inverse turns the aimed rotation into the
            // sight line as seen in the gun's frame.
            Vector3 ads = h.overrideWeaponOffsetADSRotation != Vector3.zero ? h.overrideWeaponOffsetADSRotation : h.weaponOffsetADSRotation;
            return Quaternion.Inverse(Quaternion.Euler(ads));
        }

        private static Quaternion AimFrame(Holdable h)
        {
            // Only the sight item with a positive blend is turned. A blend of 0.5 gives half of
            // SightLocal's rotation, and a blend of 1 gives all of it.
            Quaternion local = h == sightItem && sightBlend > 0f ? Quaternion.Slerp(Quaternion.identity, SightLocal(h), sightBlend) : Quaternion.identity;
            // Both axes go through Drawn, so a mirrored or scaled gun model still yields its
            // visible pointing.
            return Quaternion.LookRotation(Drawn(h.transform, local * Vector3.forward), Drawn(h.transform, local * Vector3.up));
        }

        /// <summary>The iron sights' state for the held gun this frame; runs once per frame.</summary>
        private static void UpdateSights(Holdable held)
        {
            // Guards on the frame count, so extra calls in the same frame (Place can run from
            // hooks and from LateUpdate) change nothing.
            if (sightFrame == Time.frameCount)
            {
                return;
            }
            sightFrame = Time.frameCount;
            // A newly held item starts at the hip, with no blend and not raised.
            if (held != sightItem)
            {
                sightItem = held;
                sightBlend = 0f;
                raised = false;
            }
            // Dual pairs never use iron sights.
            if (IsDual)
            {
                sightBlend = 0f;
                raised = false;
                return;
            }
            Weapon w = held as Weapon;
            // The previous raised state is passed in so that RaisedToEye can apply its looser
            // staying limits.
            raised = w != null && RaisedToEye(w, raised);
            bool ads = w != null && held.bIsAimingDownSight;
            // The blend moves toward 1 while aiming or raised and toward 0 otherwise, at
            // 1/NearEyes per second of unscaled time, so a full swing takes NearEyes seconds
            // whatever the time scale.
            sightBlend = Mathf.MoveTowards(sightBlend, ads || raised ? 1f : 0f, Time.unscaledDeltaTime / NearEyes);
        }

        /// <summary>Whether the pointed gun is raised to the eye: its muzzle close ahead of the eye along the aim,
        /// near that line, with the aim near the head's forward; once raised, looser limits keep it so.</summary>
        private static bool RaisedToEye(Weapon w, bool was)
        {
            // Dual pairs, guns without a barrel, and frames with no head pose are never raised.
            if (IsDual || w.BarrelTransform == null || !HeadRig.HasPose)
            {
                return false;
            }
            Vector3 eye = HeadRig.HeadWorldPosition;
            Vector3 fwd = VisibleForward(w);
            Vector3 muzzle = w.BarrelPosition;
            Transform wrist = GripWrist;
            // The muzzle turns about the wrist with the sight blend already applied to the aim.
            if (wrist != null && w == sightItem && sightBlend > 0f)
            {
                // hold is the gun's unblended drawn frame, so AimFrame times its inverse is the
                // extra turn the blend adds; the wrist-to-muzzle offset is swung by that turn so
                // the muzzle matches the aim.
                Quaternion hold = Quaternion.LookRotation(Drawn(w.transform, Vector3.forward), Drawn(w.transform, Vector3.up));
                muzzle = wrist.position + AimFrame(w) * Quaternion.Inverse(hold) * (muzzle - wrist.position);
            }
            // along is how far the muzzle sits ahead of the eye on the aim line; off is its
            // perpendicular distance from that line, since fwd has unit length.
            float along = Vector3.Dot(muzzle - eye, fwd);
            float off = Vector3.Cross(eye - muzzle, fwd).magnitude;
            float tilt = Vector3.Angle(fwd, HeadRig.HeadWorldRotation * Vector3.forward);
            // Hysteresis: entering needs 5 to 80 cm ahead, within 9 cm of the line and within 20
            // degrees of head forward, while staying allows 0 to 90 cm, 13 cm and 30 degrees. A
            // muzzle 60 cm ahead, 11 cm off and 25 degrees tilted stays raised but would not
            // become raised.
            return was
                ? along > 0f && along < 0.9f && off < 0.13f && tilt < 30f
                : along > 0.05f && along < 0.8f && off < 0.09f && tilt < 20f;
        }

        /// <summary>The held item's iron sight offsets as text: the sight line's angles, its aimed roll, and the
        /// hip and aimed turns.</summary>
        internal static string SightText(Holdable h)
        {
            Quaternion ads = SightAimed(h);
            Vector3 fwd = ads * Vector3.forward, up = ads * Vector3.up;
            // 57.29578 is degrees per radian; asin of the y part gives the line's elevation, and
            // atan2 of x over z gives its yaw.
            float upHalf = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * 57.29578f;
            float rightHalf = Mathf.Atan2(fwd.x, fwd.z) * 57.29578f;
            // Roll is the signed angle about the sight line from world up, flattened onto the
            // plane across the line, to the aimed up.
            float roll = Vector3.SignedAngle(Vector3.ProjectOnPlane(Vector3.up, fwd), up, fwd);
            float off = Vector3.Angle(Vector3.forward, fwd);
            Vector3 aim = h.overrideWeaponOffsetADSRotation != Vector3.zero ? h.overrideWeaponOffsetADSRotation : h.weaponOffsetADSRotation;
            Vector3 hipUp = Quaternion.Euler(h.weaponOffsetRotation) * Vector3.up;
            // Hip roll is measured the same way for the hip turn, about the gun's forward.
            double hipRoll = Vector3.SignedAngle(Vector3.up, Vector3.ProjectOnPlane(hipUp, Vector3.forward), Vector3.forward);
            // Lines beyond 25 degrees are flagged in the text.
            return $"sight line {off:0.0} deg off its forward (up {upHalf:0.0}, right {rightHalf:0.0}{(off > 25f ? ", too far: not used" : "")}), " +
                $"aimed roll {roll:0.0}, hip roll {hipRoll:0.0}; hip turn {h.weaponOffsetRotation:F1}, aimed turn {aim:F1}";
        }

        /// <summary>The live truth about the iron sights: the held gun's sight line, and where each side's line sits.</summary>
        internal static string SightsInfo()
        {
            Weapon w = Held as Weapon;
            if (w == null)
            {
                return "no gun held";
            }
            Player p = GameManager.Instance?.PlayerScript;
            // The full sight line, independent of the current blend.
            Vector3 sight = Drawn(w.transform, SightLocal(w) * Vector3.forward);
            // Writes "?" when there is no player or weapons root.
            string toRoot = p != null && p.weaponsRoot != null
                ? $"{Vector3.Angle(Drawn(p.weaponsRoot, Vector3.forward), sight):0.0}"
                : "?";
            string l = $"[sights] {w.name}: {SightText(w)}; now {(w.bIsAimingDownSight ? "aimed by the game" : "at the hip")}{(raised ? ", raised to the eye" : "")}, sights {sightBlend:0.00}: " +
                $"the shots go {Vector3.Angle(VisibleForward(w), sight):0.0} deg off the sight line; the weapons root (the flat camera's line) is {toRoot} deg off it.";
            // Written to the log and also returned to the caller.
            Plugin.Log.LogInfo(l); return l;
        }

        internal static string AimInfo() =>
            $"sights {sightBlend:0.00}{(raised ? " raised to the eye" : "")}, aim {AimOffHand:0.0} deg off the hand";

        /// <summary>Points the player's gun's aim along its visible forward from the barrel, after the game's weapon
        /// code has run.</summary>
        private static void AimFromHand(Weapon __instance)
        {
            // Only player-owned guns with a barrel transform are redirected.
            if (!XRBoot.Active || __instance.owner == null || !__instance.owner.isPlayer || __instance.BarrelTransform == null)
            {
                return;
            }
            // Where the iron sights (when it comes to them) point it.
            Vector3 fwd = VisibleForward(__instance);
            // The aim starts 0.1 m ahead of the barrel and targets a point 60 m out along the
            // visible forward; the geometry aim point is set to that same target.
            __instance.aimPosition = __instance.BarrelPosition + fwd * 0.1f;
            __instance.aimRotation = fwd;
            __instance.aimAtPosition = __instance.BarrelPosition + fwd * 60f;
            __instance.AimAtGeometryPosition = __instance.aimAtPosition;
            // Test-mode log, limited to the first three aims.
            if (aimLogs < 3 && TestMode.Active)
            {
                aimLogs++;
                Plugin.Log.LogInfo($"[hands] {__instance.name} aims from the barrel along {fwd:F2} (head forward {HeadRig.HeadWorldRotation * Vector3.forward:F2}).");
            }
        }

        private void HideReloadProps(Holdable held)
        {
            Weapon w = held as Weapon;
            // While a gun reloads, its reload props are judged and hidden; otherwise the ones hidden are given back.
            bool ownReload = w != null && held is not ThrowableWeapon && w.isReloading;
            // Outside a reload, each renderer this method hid is removed from Hidden and
            // re-enabled, and destroyed ones are skipped.
            if (!ownReload)
            {
                if (reloadHidden.Count == 0)
                {
                    return;
                }
                foreach (Renderer r in reloadHidden)
                {
                    if (r != null)
                    {
                        Hidden.Remove(r);
                        r.enabled = true;
                    }
                }
                reloadHidden.Clear();
                return;
            }
            // A fake prop, or a shown one close to the eye but away from both hands.
            Vector3 eye = HeadRig.HeadWorldPosition;
            // The true argument includes inactive children, so props that switch on partway
            // through a reload are also found.
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned renderers are judged; hand, arm and capsule meshes are
                // skipped, as is anything already hidden. A renderer another pass put in Hidden
                // therefore never joins reloadHidden and is not re-enabled here.
                if (r == null || !(r is MeshRenderer or SkinnedMeshRenderer) || r.name.StartsWith("Hand") || r.name.StartsWith("Arm") || r.name.StartsWith("Capsule") || reloadHidden.Contains(r) || Hidden.Contains(r))
                {
                    continue;
                }
                // A name containing "Fake", in any case, is always hidden.
                bool fake = r.name.IndexOf("Fake", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool far = false;
                // Only enabled, non-fake renderers are measured; disabled ones are left alone.
                if (!fake && r.enabled)
                {
                    Vector3 c = r.bounds.center;
                    float atEye = Vector3.Distance(c, eye), nearHand = float.MaxValue;
                    foreach (Glove g in new[] { itemLeft, itemRight })
                    {
                        if (g != null && g.Complete)
                        {
                            nearHand = Mathf.Min(nearHand, Vector3.Distance(c, g.Wrist.position));
                        }
                    }
                    // For example, a centre 0.3 m from the eye and 0.4 m from the nearest complete
                    // glove's wrist is hidden. With no complete glove, nearHand stays at MaxValue,
                    // so any prop within 0.5 m of the eye is hidden.
                    far = atEye < 0.5f && nearHand > 0.25f;
                }
                if (fake || far)
                {
                    reloadHidden.Add(r);
                    Hidden.Add(r);
                }
            }
            // Disables only this method's own entries among Hidden.
            foreach (Renderer r in Hidden)
            {
                if (r != null && r.enabled && reloadHidden.Contains(r))
                {
                    r.enabled = false;   // enforce only ours
                }
            }
        }

        /// <summary>Keeps the hidden renderers off, and the lines of our arm-like generated arms too.</summary>
        internal static void EnforceHidden()
        {
            // Renderers re-enabled by the game since the last pass are switched off again.
            foreach (Renderer r in Hidden)
            {
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                }
            }
            HandRig rig = Instance;
            if (rig == null)
            {
                return;
            }
            // Only arm-like lines are turned off; other generated arms keep drawing.
            foreach (HeldBezierArm ba in rig.bezierArms)
            {
                if (ba.ArmLike && ba.Line != null && ba.Line.enabled)
                {
                    ba.Line.enabled = false;
                }
            }
        }

        /// <summary>For the spectator view: forces off the hidden renderers, the held item's arm and fake meshes and
        /// our arm-like lines, each remembered so it is restored when the pass ends.</summary>
        internal static void SpectatorPass(bool on)
        {
            // Ending the pass restores exactly the renderers recorded in spectatorOff.
            if (!on)
            {
                foreach (Renderer r in spectatorOff)
                {
                    if (r != null)
                    {
                        r.forceRenderingOff = false;
                    }
                }
                spectatorOff.Clear();
                return;
            }
            // Disables first, then sets forceRenderingOff, so the renderers stay hidden in the
            // spectator render too.
            EnforceHidden();
            foreach (Renderer r in Hidden)
            {
                ForceOff(r);
            }
            Holdable cached = Instance != null ? Instance.cached : null;
            if (cached == null)
            {
                return;
            }
            // The held item's arm and fake meshes are forced off even when they are not in Hidden.
            foreach (Renderer r in cached.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }
                string nm = r.name;
                if (nm.StartsWith("Arm") || nm.IndexOf("Fake", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ForceOff(r);
                }
            }
            if (Instance != null)
            {
                foreach (HeldBezierArm ba in Instance.bezierArms)
                {
                    if (ba.ArmLike && ba.Line != null)
                    {
                        ForceOff(ba.Line);
                    }
                }
            }
        }

        private static void ForceOff(Renderer r)
        {
            // A renderer already forced off is not recorded, so ending the pass never clears a
            // flag set elsewhere and the list holds no duplicates.
            if (r == null || r.forceRenderingOff)
            {
                return;
            }
            r.forceRenderingOff = true;
            spectatorOff.Add(r);
        }

        private void LateUpdate()
        {
            // Recoil and amulet stowing step before each frame's placement.
            GunRecoil.Step();
            AmuletStow.Tick();
            Place();
        }

        public void Place()
        {
            // Without VR or a head pose, nothing is placed.
            if (!XRBoot.Active || !HeadRig.HasPose)
            {
                return;
            }
            // Built on demand, retried after a wait, and rebuilt when the wanted arm length changes.
            if (own == null || Mathf.Abs(ownLength - TargetLength) > 0.0001f)
            {
                // nextOwnTry delays another attempt; the copy is rebuilt when the target arm
                // length differs by more than 0.0001.
                if (Time.unscaledTime >= nextOwnTry)
                {
                    BuildOwn();
                }
            }
            GameManager gm = GameManager.Instance;
            Player p = gm != null ? gm.PlayerScript : null;
            // Playing requires an active player camera and no cinema view.
            bool playing = p != null && p.playerCamera != null && p.playerCamera.isActiveAndEnabled && !Cinema.Active;
            // When not playing this is null, so Bind(null) releases the item held before.
            Holdable held = playing && p.equipmentManager != null && p.weaponsRoot != null ? p.equipmentManager.CurrentHoldable : null;
            if (held != cached)
            {
                Bind(held);
            }
            bool left = VRConfig.LeftHanded;
            bool showLeft = !Cinema.Active;
            bool showRight = showLeft;
            // Reset every frame; HoldsGun reads this value.
            gunPlaced = false;
            if (held != null)
            {
                bool placed = false;
                UpdateSights(held);
                // In the normal gun case for a right-handed player (left false), showRight turns
                // false, so only the copy's left hand is drawn beside the gun.
                if (amuletItem)
                {
                    PlaceFloatingAmulet(p);
                }
                else if (freeHandItem)
                {
                    placed = PlaceFreeHandItem(p.weaponsRoot, left);
                    if (left) showRight = false; else showLeft = false;
                }
                else
                {
                    if (blade != null)
                    {
                        ScaleRoot(p.weaponsRoot, false);
                        // The blade case only solves the hand target here; the blade itself is
                        // placed after the copy's hands, further down.
                        placed = HandTarget(left, TargetLength, out _, out _, out _);
                    }
                    else if (dualPistols)
                    {
                        placed = PlaceDual(p.weaponsRoot, held);
                        showLeft = false;
                        showRight = false;
                        gunPlaced = placed;
                    }
                    else
                    {
                        placed = held is ThrowableWeapon ? PlaceInPalm(p.weaponsRoot, held, left) : PlaceItem(p.weaponsRoot, held, left);
                        if (left) showLeft = false; else showRight = false;
                        // Only a placed, non-throwable weapon counts as a held gun.
                        gunPlaced = placed && held is Weapon && held is not ThrowableWeapon;
                        // The outputs are discarded.
                        if (gunPlaced) SupportPoint(out _, out _);
                    }
                }
                // The generated arms are updated only when something was placed, or for the
                // amulet.
                if (placed || amuletItem)
                {
                    UpdateBezierArms();
                }
                // When ShowOther is true, the copy's other hand is hidden too.
                if (!dualPistols && ShowOther(held))
                {
                    if (left) showRight = false; else showLeft = false;
                }
                // Stray and reload props are added to Hidden before the hiding pass runs.
                FindStrays(held, placed);
                HideReloadProps(held);
                EnforceHidden();
                foreach (Renderer r in Hidden)
                {
                    if (r != null && r.enabled)
                    {
                        r.enabled = false;
                    }
                }
                // Both gloves of a dual pair are kept drawn, even if the hiding pass turned them
                // off.
                if (dualPistols)
                {
                    if (itemLeft?.Renderer != null && !itemLeft.Renderer.enabled)
                    {
                        itemLeft.Renderer.enabled = true;
                    }
                    if (itemRight?.Renderer != null && !itemRight.Renderer.enabled)
                    {
                        itemRight.Renderer.enabled = true;
                    }
                }
                else
                {
                    // The glove kept drawn is the left one for free-hand items or a left grip, and
                    // the right one otherwise; the amulet and the blade keep none.
                    Glove kept = freeHandItem || gripLeft ? itemLeft : itemRight;
                    if (!amuletItem && blade == null && kept?.Renderer != null && !kept.Renderer.enabled)
                    {
                        kept.Renderer.enabled = true;
                    }
                }
            }
            if (own != null)
            {
                // Uses the held item's layer while playing and when that layer is valid; otherwise
                // the UI panel layer.
                own.SetLayer(playing && itemLayer >= 0 ? itemLayer : UI.VRUI.PanelLayer);
                own.Near(HeadRig.HeadWorldPosition);
                // A side whose copy hand fails to place is hidden.
                if (showLeft)
                {
                    showLeft = PlaceOwn(true);
                }
                if (showRight)
                {
                    showRight = PlaceOwn(false);
                }
                own.Show(showLeft, showRight);
                // The blade rides our copies' hands: placed once they are.
                if (blade != null && held != null)
                {
                    PlaceBlade(left);
                }
            }
            // A buzzAt of -1 means no pulse is pending; a pending pulse fires once when its time
            // arrives, with !left as the hand argument.
            if (buzzAt >= 0f && Time.unscaledTime >= buzzAt)
            {
                buzzAt = -1f;
                Input.SteamVRInput.Haptic(!left, 0.07f, 0.55f, 70f, true);
            }
            // These follow the hands so that they use this frame's poses.
            WristGear.Instance?.Place();
            UI.AimDot.Instance?.Place();
            GripGlint.Place();
        }

        /// <summary>Whether a gun was placed in the hand this frame.</summary>
        public static bool HoldsGun => Instance != null && Instance.gunPlaced && Instance.cached is Weapon;

        /// <summary>
        /// The glove that is not gripping the item.
        /// </summary>
        private Glove OtherGlove => gripLeft ? itemRight : itemLeft;
        /// <summary>
        /// Returns the definition's name, or the object's name when the item has no definition or
        /// reading it throws.
        /// </summary>
        private static string GunKey(Holdable h)
        {
            try
            {
                if (h is Weapon w && w.weaponDefinition != null)
                {
                    return w.weaponDefinition.name;
                }
            }
            catch { }
            return h.name;
        }

        /// <summary>Whether the game holds the held item one-handed: the pistol types and the small weight class.</summary>
        internal static bool OneHandedGun(Holdable h)
        {
            // Any exception while reading the definition yields false.
            try
            {
                return h is Weapon w && OneHandedGun(w.weaponDefinition);
            }
            catch
            {
                return false;
            }
        }

        internal static bool OneHandedGun(WeaponSO d)
        {
            // A missing definition is never one-handed; either Peacemaker type, or the Small
            // weight class, is.
            return d != null && (d.weaponType is WeaponTypes.Peacemaker1 or WeaponTypes.Peacemaker2 ||
                                 d.weightClass == HoldableWeightClass.Small);
        }

        /// <summary>
        /// Text for logs, or "no definition" when d is null.
        /// </summary>
        internal static string GunTypeText(WeaponSO d) =>
            d != null ? $"{d.weaponType}, weight {d.weightClass}" : "no definition";
    }
}
