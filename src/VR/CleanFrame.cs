using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SulfurVR.VR
{
    /// <summary>
    /// Clean filming mode (CleanFrameKey, F2 by default, or the VR menu): the play HUD that
    /// clutters a recording stands down (aim dot, button hints, loot lines; their owners read
    /// <see cref="HidingPlayHud"/>) and SpectatorView leaves the edge rings out of its pass. The
    /// hands, the rosary and the amulet stay.
    /// </summary>
    internal sealed class CleanFrame : MonoBehaviour
    {
        public static bool On { get; private set; }
        public static bool HidingPlayHud => On && XRBoot.Active;

        private Key cachedKey;
        private string cachedKeyName;

        private void Update()
        {
            if (!XRBoot.Active) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            string name = VRConfig.CleanFrameKey.Value;
            if (name != cachedKeyName)
            {
                cachedKeyName = name;
                // Parsed only when the setting changes; an empty or unknown name disables the key.
                cachedKey = !string.IsNullOrEmpty(name) && Enum.TryParse(name, true, out Key k) ? k : Key.None;
            }
            if (cachedKey != Key.None && kb[cachedKey].wasPressedThisFrame)
                Switch(!On, "hotkey " + cachedKey);
        }

        public static void Switch(bool on, string why)
        {
            if (on == On) return;
            On = on;
            Plugin.Log.LogInfo(on
                ? $"Clean frame ON ({why}): aim dot, button hints, loot lines and edge rings hidden; hands, rosary and amulet kept."
                : $"Clean frame OFF ({why}): the play HUD is back.");
        }
    }
}
