using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using PerfectRandom.Sulfur.Core;
using SulfurVR.VR;
using TMPro;
using Valve.VR;

namespace SulfurVR.Input
{
    // Swaps the game's keyboard button prompts for the current headset's controller icon set, by
    // reusing InputIconsSwitcher's own machinery: its font code per pad button (Xbox PUA codes, or escaped
    // UTF-32 for the Sony set) and its iconset styled-text-image font.
    internal sealed class ButtonIcons : MonoBehaviour
    {
        // Which icon set: the headset model (OpenVR's manufacturer name or model number naming Sony or
        // PlayStation) decides it.
        public static bool PlayStation { get; private set; }

        /// <summary>
        /// Runs once the headset system is up. With no OpenVR.System it returns early, and
        /// PlayStation keeps its last value. That value starts false, so the Xbox set is the
        /// default. Any exception is logged and likewise leaves the value as it was.
        /// </summary>
        public static void Detect()
        {
            try
            {
                CVRSystem system = OpenVR.System;
                if (system == null) return;
                System.Text.StringBuilder buffer = new System.Text.StringBuilder(256);
                ETrackedPropertyError error = ETrackedPropertyError.TrackedProp_Success;
                system.GetStringTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd,
                    ETrackedDeviceProperty.Prop_ManufacturerName_String, buffer, 256u, ref error);
                string manufacturer = buffer.ToString();
                // The builder is emptied so the model read starts clean instead of continuing
                // after the manufacturer text.
                buffer.Length = 0;
                system.GetStringTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd,
                    ETrackedDeviceProperty.Prop_ModelNumber_String, buffer, 256u, ref error);
                string model = buffer.ToString();
                // These are case-insensitive substring tests. An empty manufacturer or model
                // matches nothing and selects Xbox.
                PlayStation = manufacturer.IndexOf("Sony", StringComparison.OrdinalIgnoreCase) >= 0
                           || model.IndexOf("PlayStation", StringComparison.OrdinalIgnoreCase) >= 0
                           || model.IndexOf("PS VR", StringComparison.OrdinalIgnoreCase) >= 0;
                Plugin.Log.LogInfo("Headset " + manufacturer + " " + model
                    + ": " + (PlayStation ? "PlayStation" : "Xbox") + " button icons.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Headset model unknown: " + e.Message); }
        }

        public static void Patch(Harmony h)
        {
            MethodInfo handle = AccessTools.Method(typeof(InputIconsSwitcher), "HandleDeviceChange");
            // If the method can't be found, the switcher runs unpatched, and keyboard or mouse
            // events can turn the prompts back.
            if (handle != null) h.Patch(handle, prefix: new HarmonyMethod(typeof(ButtonIcons), "KeepControllerIcons"));
            else Plugin.Log.LogWarning("InputIconsSwitcher.HandleDeviceChange not found: prompts may show keyboard keys.");
        }

        // The switcher drops its icon swap for a keyboard/mouse event. Our input is the VR controllers,
        // while the mouse stays, which sent the prompts back to keyboard keys.
        private static bool KeepControllerIcons(object __0, InputActionChange __1)
        {
            // Outside VR, or for any change other than ActionPerformed, the original
            // HandleDeviceChange runs unchanged.
            if (!XRBoot.Active || __1 != InputActionChange.ActionPerformed) return true;
            InputDevice d = (__0 as InputAction)?.activeControl?.device;
            // Returning false skips the original for keyboard and mouse devices. An action with no
            // active control gives a null device, which is neither, so the original runs.
            return !(d is Keyboard) && !(d is Mouse);
        }

        // One per-button icon glyph and its controller font: the pad path's human-readable name
        // (without the device) is looked up in the active set's font codes, and the code found gives
        // the icon to print with that set's font.
        public static string Glyph(string padPath, bool playStation, out TMP_FontAsset font)
        {
            // Assigned first so every return path, the catch included, leaves font set.
            font = null;
            try
            {
                InputIconsSwitcherData data = StaticInstance<InputIconsSwitcher>.Instance != null
                    ? StaticInstance<InputIconsSwitcher>.Instance.fontCodeMappings : null;
                InputIconsSwitcherData.StyleTagToFontCode[] map = data == null ? null
                    : (playStation ? data.PS5Mappings : data.xboxMappings);
                if (map == null) return null;
                // The human-readable name is lower-cased before comparing with inputBind, and the
                // first matching entry wins.
                string key = InputControlPath.ToHumanReadableString(padPath,
                    InputControlPath.HumanReadableStringOptions.OmitDevice, null).ToLower();
                string code = null;
                foreach (InputIconsSwitcherData.StyleTagToFontCode m in map)
                    if (m.inputBind == key) { code = m.fontCode; break; }
                string glyph = Decode(code);
                if (string.IsNullOrEmpty(glyph)) return null;
                AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
                if (assets != null)
                    font = (playStation ? assets.ps5IconSetRef : assets.xBoxIconSetRef)?.Asset as TMP_FontAsset;
                // The font is dropped when it lacks the glyph's first character, and only the
                // glyph is returned.
                if (font != null && !font.HasCharacter(glyph[0], false, true)) font = null;
                return glyph;
            }
            catch (Exception e)
            {
                // Only the first three failures are logged, counted across all pad paths.
                if (glyphWarnings++ < 3) Plugin.Log.LogWarning("Button icon for " + padPath + " not found: " + e.Message);
                return null;
            }
        }

        private static int glyphWarnings;

        // Font codes as written in the mapping asset: backslash-escaped UTF-16 ("\uE000") or UTF-32
        // ("\U000F00B1"), or literal characters.
        private static string Decode(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            for (int i = 0; i < code.Length; i++)
            {
                if (code[i] == '\\' && i + 6 <= code.Length && code[i + 1] == 'u')
                {
                    s.Append((char)Convert.ToInt32(code.Substring(i + 2, 4), 16));
                    i += 5;
                }
                else if (code[i] == '\\' && i + 10 <= code.Length && code[i + 1] == 'U')
                {
                    // A \U escape is ten characters with eight hex digits. A code point above
                    // U+FFFF comes out as a surrogate pair, two chars. Bad hex digits or an
                    // invalid code point throw, and Glyph's catch handles that.
                    s.Append(char.ConvertFromUtf32(Convert.ToInt32(code.Substring(i + 2, 8), 16)));
                    i += 9;
                }
                else s.Append(code[i]);
            }
            return s.ToString();
        }

        /// <summary>
        /// Starts at zero, so the first Update checks at once.
        /// </summary>
        private float next;

        // Re-apply, once a second, whenever the switcher's active iconset is not the headset's one:
        // compare the active iconset asset directly.
        private void Update()
        {
            // Unscaled time keeps the once-a-second check running while the game's time scale is
            // zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            AsyncAssetLoading assets = StaticInstance<AsyncAssetLoading>.Instance;
            if (assets == null || VirtualGamepad.Pad == null) return;
            TMP_FontAsset iconSet = (PlayStation ? assets.ps5IconSetRef : assets.xBoxIconSetRef)?.Asset as TMP_FontAsset;
            TMP_StyleSheet sheet = (PlayStation ? assets.playstationIconStyleSheetRef : assets.xboxIconStyleSheetRef)?.Asset as TMP_StyleSheet;
            // While the switcher already holds the headset's set nothing is done. The refresh and
            // the log run only when the set was never applied or something switched it away.
            if (iconSet == null || sheet == null || InputIconsSwitcher.currentIconSet == iconSet) return;
            InputIconsSwitcher.currentIconSet = iconSet;
            InputIconsSwitcher.currentDevice = VirtualGamepad.Pad;
            InputIconsSwitcher.SetActiveFallbackFontAsset(iconSet, sheet);
            GameManager gm = StaticInstance<GameManager>.Instance;
            if (gm != null && gm.InputActions != null && StaticInstance<InputIconsSwitcher>.Instance != null)
                StaticInstance<InputIconsSwitcher>.Instance.RefreshInputIcons(gm.InputActions.asset);
            Plugin.Log.LogInfo("Button prompts: " + (PlayStation ? "PlayStation" : "Xbox") + " icons.");
        }
    }
}
