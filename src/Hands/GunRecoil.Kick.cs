using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using SulfurVR.Dev;
using SulfurVR.VR;

namespace SulfurVR.Hands
{
    internal static partial class GunRecoil
    {
        // One shot of the game's camera recoil, turned into a climb of the firing gun's hand.
        // The kick is what the game would lift the view by x BaseScale x Strength, halved
        // while braced with both hands; the speeds follow the game's recoil settings.
        static void Kick(CameraRecoil recoil, float recoilAmount, bool continuous)
        {
            // The left gun of a dual pair sits in the left hand and climbs on its own channel;
            // anything else is the weapon hand's, on the right channel.
            bool dualLeft = HandRig.IsDual && HandRig.DualSide == WeaponSide.Left;
            bool hapticLeft = HandRig.IsDual ? dualLeft : VRConfig.LeftHanded;
            bool braced = !HandRig.IsDual && TwoHand.Braced;
            ref Channel ch = ref (dualLeft ? ref left : ref right);

            if (recoil != null)
            {
                climbSpeed = recoil.climbSpeed;
                decaySpeed = recoil.decaySpeed;
                fullDecay = recoil.fullDecay;
            }

            float k = recoilAmount * BaseScale * Strength * (braced ? TwoHand.RecoilFactor : 1f);
            // Within the cap: what is already up plus what is still to come stays under MaxClimb.
            float add = Mathf.Min(k, Mathf.Max(0f, MaxClimb - ch.Climb - ch.ToApply));
            ch.ToApply += add;
            ch.ToDecay += add;
            ch.DecayTimer = 0f;   // the settle clock starts again with every shot

            float now = Time.unscaledTime;
            if (burstShots == 0)
            {
                burstStart = now;
                burstGun = (HandRig.Held as UnityEngine.Object)?.name ?? "no gun";
            }
            burstShots++;
            if (braced) burstTwo++;
            burstKick += add;
            burstClimbSum += ch.Climb;
            lastKickAt = now;

            // The shot in the hand: the thump follows the kick as configured (a light pulse even at 0).
            Thump(ref ch, k, continuous, braced, hapticLeft);

            if (TestMode.Active && shotLogs++ < 200)
                Plugin.Log.LogInfo($"[recoil] {burstGun} {(continuous ? "continuous" : "shot")}: the game's {recoilAmount:0.00} -> kick {add:0.00} deg " +
                    $"(x{BaseScale:0.##} x{Strength:0.##}{(braced ? $" x{TwoHand.RecoilFactor:0.##} braced" : "")}{(add < k ? ", capped" : "")}) on the {(dualLeft ? "left" : "right")} channel, " +
                    $"lift {ch.Climb:0.0} deg with {ch.ToApply:0.0} to come; game climb speed {climbSpeed:0.##}, settling {decaySpeed:0.##} over {fullDecay:0.##} s.");
        }
    }
}
