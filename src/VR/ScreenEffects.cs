using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using UnityEngine;

namespace SulfurVR.VR
{
    // Mutes the game's full-screen effects (hurt, low health, death, wet, burning...)
    // while VR is active and unmutes them again when it is not.
    [DefaultExecutionOrder(10030)]
    sealed class ScreenEffects : MonoBehaviour
    {
        // effects muted by us, so OFF unmutes exactly these and leaves any effect the game
        // muted for its own reasons untouched.
        private readonly HashSet<FullscreenEffects.EffectBase> mutedByUs =
            new HashSet<FullscreenEffects.EffectBase>();

        // Mute while VR is on and restore on the way off.
        private void LateUpdate()
        {
            var fx = FullscreenEffects.instance;
            bool vr = XRBoot.Active;

            // While the instance is null, recorded effects stay in mutedByUs until it returns.
            if (fx != null)
            {
                // Fields are re-read every frame, so an effect object the game swaps in is muted
                // on the next frame.
                var list = new[]
                {
                    fx.hurtEffect, fx.lowHealthEffect, fx.deathEffect, fx.wetEffect, fx.oilyEffect, fx.frozenEffect,
                    fx.burningEffect, fx.poisonEffect, fx.electrocutedEffect, fx.charmedEffect, fx.soulHurtEffect,
                    fx.overlayColorEffect
                };
                // With VR off this only unmutes effects listed in mutedByUs.
                foreach (var e in list) Set(e, vr);
            }

            // The player's own hurt and low-health effects are zeroed every frame in VR.
            if (!vr) return;
            var player = GameManager.Instance?.PlayerScript;
            if (player != null)
            {
                if (player.hurtEffect != null) player.hurtEffect.weight = 0f;
                if (player.lowHealthVignetteEffect != null) player.lowHealthVignetteEffect.weight = 0f;
            }
        }

        private void Set(FullscreenEffects.EffectBase e, bool mute)
        {
            if (e == null) return;
            if (mute)
            {
                e.mute = true;
                // A HashSet, so muting the same effect every frame adds it only once.
                mutedByUs.Add(e);
            }
            else if (mutedByUs.Remove(e))
            {
                e.mute = false;
            }
        }
    }
}
