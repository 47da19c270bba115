using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;

namespace SulfurVR.VR
{
    /// <summary>
    /// The game draws the held item in a separate weapon pass; in VR the main camera draws it in the
    /// hand, so that pass stays off (EquipmentManager.weaponRenderingDisabled true). The game also
    /// uses the same switch to hide the held item (a shrine flashback, for example): what it asks for
    /// is remembered here, so the hand's own jobs (two-handed hold, aim dot) can stand down meanwhile.
    /// </summary>
    internal static class ComfortPatches
    {
        // The equipment whose game last asked for its held item to be hidden; a destroyed one (a
        // new level) compares equal to null, so nothing stale stays hidden.
        private static EquipmentManager hides;

        public static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(EquipmentManager), "SetWeaponRenderingDisabled", new[] { typeof(bool) });
            if (m != null) h.Patch(m, prefix: new HarmonyMethod(typeof(ComfortPatches), nameof(KeepPassOff)));
            else Plugin.Log.LogWarning("EquipmentManager.SetWeaponRenderingDisabled not found: the weapon pass is only kept off each frame, and a held item the game hides stays in the hand.");
        }

        // The game's setter runs as the game asked, except that the pass stays off; the wish (hide
        // when it asked for the pass off) is kept. The argument is bound by position.
        private static void KeepPassOff(EquipmentManager __instance, ref bool __0)
        {
            if (!XRBoot.Active) return;
            Wish(__instance, __0);
            __0 = true;
        }

        private static void Wish(EquipmentManager em, bool hide)
        {
            if (em == null || hide == GameHidesHeld(em)) return;
            hides = hide ? em : null;
            Plugin.Log.LogInfo(hide
                ? "[heldhide] the game hides the held item: the two-handed hold and the aim dot stand down (its weapon pass stays off)."
                : "[heldhide] the game shows the held item again.");
        }

        /// <summary>Turns the game's weapon pass off by its field, past the patched setter.</summary>
        public static void ForceWeaponPassOff(EquipmentManager em)
        {
            if (em != null) em.weaponRenderingDisabled = true;
        }

        /// <summary>The game switched its pass back on past the setter: it wants the held item shown.</summary>
        public static void GameShowsHeld(EquipmentManager em) => Wish(em, false);

        /// <summary>Whether the game wants the held item hidden right now.</summary>
        public static bool GameHidesHeld(EquipmentManager em) => em != null && hides != null && hides == em;

        // Dev command "heldhide": the state; "on" / "off" call the game's own setter, as the game
        // does when it hides or shows the held item.
        public static string HeldHideCommand(string[] a)
        {
            var em = StaticInstance<GameManager>.Instance?.PlayerScript?.equipmentManager;
            if (em == null) return "heldhide: no player";
            if (a.Length > 0 && (a[0] == "on" || a[0] == "off"))
                em.SetWeaponRenderingDisabled(a[0] == "on");
            return $"held item {(GameHidesHeld(em) ? "hidden by the game (two-handed hold and aim dot stand down)" : "shown")}, "
                + $"weapon pass {(em.weaponRenderingDisabled ? "off" : "ON")}";
        }
    }
}
