using System;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.VR;

namespace SulfurVR.Hands
{
    // Feel: every shot kicks. In VR the game's camera recoil is replaced by a climb per
    // hand: the shot adds to the hand's climb, the aim is tipped up by it (Lift), it rises
    // quickly after the shot and settles once the gun has gone quiet, and the shooting
    // hand gets a haptic thump. The shot's own rumble is routed to the gun's hand.
    internal static partial class GunRecoil
    {
        /// <summary>
        /// Kicks add up in HapticSum and come out as one pulse at most every 45 ms (80 ms when
        /// continuous). A kick inside the gap waits for the next pulse. Example: a sum of 2 gives
        /// amplitude 0.39 for 0.04 s. The amplitude is full from a sum of about 7.1, and the length
        /// caps at 0.08 s from 6. With two hands, the other hand gets 60%.
        /// </summary>
        static void Thump(ref Channel ch, float k, bool continuous, bool two, bool hapticLeft)
        {
            float now = Time.unscaledTime;
            ch.HapticSum += k;
            if (now < ch.HapticAt) return;
            float sum = ch.HapticSum; ch.HapticSum = 0f;
            ch.HapticAt = now + (continuous ? 0.08f : 0.045f);
            if (continuous) sum *= 4f;
            float amp = Mathf.Clamp01(0.15f + 0.12f * sum);
            float dur = Mathf.Clamp(0.02f + 0.01f * sum, 0.02f, 0.08f);
            SteamVRInput.Haptic(hapticLeft, dur, amp, 90f, true);
            if (two) SteamVRInput.Haptic(!hapticLeft, dur, amp * 0.6f, 90f, true);
        }

        // The aim tipped up by a hand's climb, about the aim's own right axis.
        public static Quaternion Lift(Quaternion aim) => LiftBy(aim, right.Climb);
        public static Quaternion LiftLeft(Quaternion aim) => LiftBy(aim, left.Climb);
        static Quaternion LiftBy(Quaternion aim, float climb)
        {
            // The test is negated so a NaN climb also leaves the aim alone.
            if (!(climb > 0.001f)) return aim;
            // A negative turn about the aim's right axis pitches the forward up.
            return Quaternion.AngleAxis(-climb, aim * Vector3.right) * aim;
        }

        // One channel per hand: the climb, what is still to come and to settle, the
        // settle clock and the haptic pacing.
        struct Channel
        {
            /// <summary>
            /// Climb is the present lift in degrees; ToApply is kick still to rise, and ToDecay is
            /// lift still to settle.
            /// </summary>
            public float Climb, ToApply, ToDecay, DecayTimer, HapticAt, HapticSum;
            public void Reset() { Climb = ToApply = ToDecay = DecayTimer = HapticAt = HapticSum = 0f; }
        }
        static Channel right, left;

        public const float BaseScale = 0.7f;
        public static float Climb => right.Climb;
        public static float ClimbLeft => left.Climb;
        const float MaxClimb = 35f;   // cap on a hand's climb
        /// <summary>
        /// Below zero, climbSpeed adds nothing in StepChannel, and only the crawl moves the climb.
        /// </summary>
        static float climbSpeed = -1f, decaySpeed = 1f, fullDecay = 0.75f;
        public static float LastShot { get; private set; } = -10f;
        public static float ClimbFor(WeaponSide side) => side == WeaponSide.Left ? left.Climb : right.Climb;

        static int stepFrame = -1;
        public static void Patch(Harmony h)
        {
            MethodInfo ro = AccessTools.Method(typeof(CameraRecoil), "Recoil");
            // In VR the prefix returns false, so the game's camera recoil never runs there.
            if (ro != null) h.Patch(ro, prefix: new HarmonyMethod(typeof(GunRecoil), nameof(OnRecoil)));
            else Plugin.Log.LogWarning("CameraRecoil.Recoil not found: guns will not kick in VR.");
            MethodInfo cro = AccessTools.Method(typeof(CameraRecoil), "RecoilContinuous");
            if (cro != null) h.Patch(cro, prefix: new HarmonyMethod(typeof(GunRecoil), nameof(OnRecoilContinuous)));

            // Every shot rumbles through GamepadRumble.Vibrate, which plays it across the pad,
            // so in VR it reaches both hands. The firing weapon is picked up around
            // Weapon.Shoot, and its attack rumble goes to the gun's hand only.
            MethodInfo sh = AccessTools.Method(typeof(Weapon), nameof(Weapon.Shoot), Type.EmptyTypes);
            MethodInfo vib = AccessTools.Method(typeof(GamepadRumble), nameof(GamepadRumble.Vibrate),
                new[] { typeof(GamepadRumble.RumbleStereoData), typeof(float) });
            if (sh != null && vib != null)
            {
                // The finalizer runs even when Shoot throws, so shooting never outlives the call.
                // Returning the exception passes it on unchanged.
                h.Patch(sh, prefix: new HarmonyMethod(typeof(GunRecoil), nameof(ShootStart)),
                    finalizer: new HarmonyMethod(typeof(GunRecoil), nameof(ShootEnd)));
                h.Patch(vib, prefix: new HarmonyMethod(typeof(GunRecoil), nameof(ShotRumble)));
            }
            else Plugin.Log.LogWarning("Weapon.Shoot or GamepadRumble.Vibrate not found: a shot's rumble reaches both hands.");
        }

        // The weapon doing its work on this frame (set for the Shoot call only, the
        // finalizer clears it on any exit): a Vibrate carrying its attack rumble during
        // this window is that shot's, and belongs to the gun's hand.
        static Weapon shooting;
        static int shootingFrame = -1;
        static void ShootStart(Weapon __instance)
        {
            shooting = __instance;
            // The frame stamp keeps a Vibrate on a later frame from claiming this shot.
            shootingFrame = Time.frameCount;
        }
        static Exception ShootEnd(Exception __exception)
        {
            shooting = null;
            return __exception;
        }

        // One hand's shot as one pulse: the stronger motor, lasting as long as the
        // longer of the motors that run.
        static GamepadRumble.RumbleData CombineMotors(GamepadRumble.RumbleStereoData data)
        {
            GamepadRumble.RumbleData low = data.left, high = data.right;
            // On a tie the high motor's data is kept.
            GamepadRumble.RumbleData one = low.amplitude > high.amplitude ? low : high;
            // Example: low 0.5 for 0.2 s and high 0.8 for 0.1 s give 0.8 for 0.2 s. A silent
            // motor's duration does not count.
            one.duration = Mathf.Max(low.amplitude > 0f ? low.duration : 0f,
                                     high.amplitude > 0f ? high.duration : 0f);
            return one;
        }

        static int shotLogs;
        static int rumbleLogs;
        static void ShotRumble(GamepadRumble __instance, ref GamepadRumble.RumbleStereoData data, float multiplier)
        {
            if (!XRBoot.Active) return;
            if (__instance == null || shooting == null || shootingFrame != Time.frameCount) return;
            Weapon w = shooting;
            // Only the held weapon's own attack rumble is rerouted; every other rumble
            // stays wherever the game put it.
            if (w != HandRig.Held || !HandRig.HoldsGun || w.weaponDefinition == null ||
                !Same(data, w.weaponDefinition.rumbleAttack)) return;
            // A second Vibrate inside the same Shoot is left as the game sends it.
            shooting = null; // one shot, one call

            if (HandRig.IsDual)   // a dual pair: the one shot rides the gun that made it
            {
                bool leftGun = HandRig.DualSide == WeaponSide.Left,
                     routeLeft = leftGun != VRConfig.LeftHanded;
                GamepadRumble.RumbleData one = CombineMotors(data); // one pulse for a dual pair too
                // data is passed by ref, so the game's Vibrate plays the rerouted pair.
                if (routeLeft) { data.left = one; data.right.amplitude = 0f; }
                else { data.right = one; data.left.amplitude = 0f; }
                if (TestMode.Active && rumbleLogs++ < 200)
                    Plugin.Log.LogInfo($"[haptic] {w.name} fired ({HandRig.DualSide}): dual shot rumble routed to {(leftGun ? "left" : "right")} hand.");
                return;
            }

            // Braced with the free hand, the rumble stays as the game sends it (low motor to
            // the free hand); otherwise it all goes to the weapon hand as one pulse.
            bool braced = TwoHand.Braced;
            // A silent low motor means the rumble is already all on the right, and nothing
            // changes.
            bool allOnRight = !braced && data.left.amplitude > 0f;
            if (TestMode.Active)
                if (rumbleLogs++ < 200)
                    Plugin.Log.LogInfo($"[haptic] {w.name} fired: the game's shot rumble, low motor {data.left.amplitude * multiplier:0.00} for {data.left.duration:0.00} s, " +
                        $"high {data.right.amplitude * multiplier:0.00} for {data.right.duration:0.00} s -> " +
                        (braced ? "as the game sends it (low to the free hand, which braces the gun)." :
                         allOnRight ? "all on the weapon hand (the free hand does not hold the gun), the stronger motor." : "the weapon hand's already."));
            if (!allOnRight) return;
            data.right = CombineMotors(data);
            data.left.amplitude = 0f;
        }

        /// <summary>
        /// Exact float match: a rumble the game scales or alters on the way does not count as the
        /// attack rumble.
        /// </summary>
        static bool Same(GamepadRumble.RumbleStereoData a, GamepadRumble.RumbleStereoData b) =>
            a.left.amplitude == b.left.amplitude && a.left.duration == b.left.duration &&
            a.right.amplitude == b.right.amplitude && a.right.duration == b.right.duration;

        // In VR the camera recoil is skipped and the shot goes to the climb instead.
        static bool OnRecoil(CameraRecoil __instance, float recoilAmount)
        {
            if (!XRBoot.Active) return true;
            // Only single shots stamp LastShot; continuous fire does not.
            LastShot = Time.unscaledTime;
            Kick(__instance, recoilAmount, false);
            return false;
        }
        static bool OnRecoilContinuous(CameraRecoil __instance, float recoilAmount)
        {
            if (!XRBoot.Active) return true;
            Kick(__instance, recoilAmount, true);
            return false;
        }

        /// <summary>
        /// Config values outside 0..2 are clamped.
        /// </summary>
        static float Strength => Mathf.Clamp(VRConfig.RecoilStrength.Value, 0f, 2f);

        static float lastKickAt = -1f;

        // Per-frame recovery: the climb moves toward what is still to come, then, once the
        // settle clock has run, eases away what is to settle.
        static void StepChannel(ref Channel ch, float dt)
        {
                if (ch.ToApply > 0f)
                {
                    // The rate grows from 1x to 40x climbSpeed as ToApply goes from 0 to 90
                    // degrees; at 45 degrees it is 20.5x.
                    float rate = Mathf.Max(climbSpeed, 0f) * Mathf.Lerp(1f, 40f, ch.ToApply / 90f) * dt;
                    // With 1 degree still to come, the crawl is 60 degrees a second.
                    float crawl = (30f + 30f * ch.ToApply) * dt;             // a least speed, so a small kick still arrives quickly
                    // Never moves past what is still to come.
                    float move = Mathf.Min(Mathf.Max(rate, crawl), ch.ToApply);
                    ch.Climb += move; ch.ToApply -= move;
                }
                // Settle: once nothing is left to come, the climb eases away, faster as the settle clock runs
                if (ch.ToApply <= 0f && ch.ToDecay > 0f)
                {
                    // This is 0 while DecayTimer is 0 and 1 once it reaches fullDecay. The settle
                    // rate scales with it, so nothing settles at 0.
                    float settledTime = Mathf.Clamp01(ch.DecayTimer / fullDecay);
                    // The floor is 6 degrees a second plus 4 per degree to settle. With 5 degrees
                    // left and the clock full, that gives 26 degrees a second.
                    float rate = Mathf.Max(decaySpeed * Mathf.Lerp(1f, 40f, ch.ToDecay / 90f), 6f + 4f * ch.ToDecay) * settledTime;
                    float move = Mathf.Min(rate * dt, ch.ToDecay);
                    ch.Climb -= move; ch.ToDecay -= move;
                }
                if (ch.DecayTimer < fullDecay) ch.DecayTimer += dt;
                // A remainder under 0.001 snaps the climb to zero, which also drops any climb not
                // held in ToDecay.
                if (ch.ToApply <= 0f && ch.ToDecay <= 0.001f) { ch.Climb = 0f; ch.ToDecay = 0f; }
                // A hand's climb never exceeds 35 degrees.
                ch.Climb = Mathf.Clamp(ch.Climb, 0f, MaxClimb);
        }

        public static void Reset()
        {
            right.Reset(); left.Reset();
            EndBurst();
        }
        public static void Step()    // advance both channels, once per frame
        {
            // Both channels step once per frame, however many callers there are.
            if (stepFrame == Time.frameCount) return;
            stepFrame = Time.frameCount;
            // Scaled time: at a time scale of 0 the climb holds still.
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            StepChannel(ref right, dt);
            StepChannel(ref left, dt);
            if (burstShots > 0)
            {
                burstMaxClimb = Mathf.Max(burstMaxClimb, Mathf.Max(right.Climb, left.Climb));
                // A burst ends 0.6 s of unscaled time after its last kick.
                if (Time.unscaledTime - lastKickAt > 0.6f) EndBurst();
            }
        }
        static void EndBurst()
        {
            // Logged only in test mode; the counts are cleared either way.
            if (burstShots > 0 && TestMode.Active)
            {
                Plugin.Log.LogInfo(string.Format("[recoil] burst of {0}: {1} kick(s) in {2:0.00} s, {3}; kicks {4:0.0} deg in all, " +
                    "the aim rose up to {5:0.0} deg above the hand, {6:0.0} deg on average at the shots.",
                    burstGun, burstShots, lastKickAt - burstStart,
                    burstTwo == burstShots ? "two-handed" : burstTwo == 0 ? "one-handed" : $"{burstTwo} two-handed",
                    burstKick, burstMaxClimb, burstClimbSum / burstShots));
            }
            burstShots = burstTwo = 0;
            burstClimbSum = burstMaxClimb = burstKick = 0f;
            burstGun = null;
        }
        static int burstShots, burstTwo;
        static float burstStart, burstKick, burstMaxClimb, burstClimbSum;
        static string burstGun;
        public static string Info() => !HandRig.IsDual
            ? $"lift {right.Climb:0.0} deg (coming {right.ToApply:0.0}, to settle {right.ToDecay:0.0}), strength {Strength:0.##} (base x{BaseScale:0.##} of the flat kick), game climb speed {climbSpeed:0.##}, settling {decaySpeed:0.##} over {fullDecay:0.##} s"
            : $"right lift {right.Climb:0.0} deg (coming {right.ToApply:0.0}, settle {right.ToDecay:0.0}), left lift {left.Climb:0.0} deg (coming {left.ToApply:0.0}, settle {left.ToDecay:0.0}), strength {Strength:0.##}";
    }
}
