using System.Text;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.UI
{
    /// <summary>
    /// Dev command "huddepth": where the world-space HUD sits and which of its depth backings
    /// write depth (the ammo card, the bracer plate, the loot lines, then every backing: the rank
    /// tag and the rosary plaque too). "hold" keeps the ammo card on its spot (the solver stops
    /// moving it) and "release" lets it move again.
    /// </summary>
    internal static class HudDepth
    {
        public static string Command(string[] a)
        {
            var sb = new StringBuilder();
            string arg = a.Length > 0 ? a[0].ToLowerInvariant() : "";
            if (arg == "hold" || arg == "release")
            {
                WeaponCard.TestHold = arg == "hold";
                sb.Append(WeaponCard.TestHold ? "ammo card spot held | " : "ammo card spot released | ");
            }

            var hud = BodyHud.Instance;
            var card = hud != null ? hud.Card : null;
            if (card == null) sb.Append("ammo card: none (the HUD is on the floating panel or not built yet)");
            else
            {
                sb.Append($"ammo card: {(card.Shown ? "shown" : "hidden")}, alpha {card.Alpha:0.00}");
                if (card.Shown) sb.Append(", " + Where(card.Root.position));
                sb.Append($", backing {Backing(card.Depth)}, wall: {card.Wall.Note}{(WeaponCard.TestHold ? ", spot held" : "")}");
            }
            sb.Append(" | bracer plate: backing " + Backing(hud != null ? hud.PlateDepth : null));

            var feed = hud != null ? hud.Feed : null;
            if (feed == null) sb.Append(" | loot lines: none yet");
            else if (!feed.Centre(out var c)) sb.Append(" | loot lines: none shown");
            else sb.Append($" | loot lines: {feed.BackingsOn} backed, alpha {feed.Alpha:0.00}, {Where(c)}, wall: {feed.Wall.Note}");

            // Every backing the plug-in made, hidden ones included.
            var all = Object.FindObjectsByType<DepthBacking>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            int on = 0;
            var list = new StringBuilder();
            foreach (var b in all)
            {
                if (!b.On) continue;
                on++;
                var s = b.transform.lossyScale * 100f;
                list.Append($"{(list.Length > 0 ? ", " : "")}{b.transform.parent.name} {s.x:0.0} x {s.y:0.0} cm");
            }
            sb.Append($" | backings: {on} of {all.Length} writing depth{(on > 0 ? " (" + list + ")" : "")}");
            return sb.ToString();
        }

        private static string Backing(DepthBacking b) => b == null ? "MISSING" : b.On ? "on" : "off";

        // Distance and angles from the eye, in the head's frame.
        private static string Where(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(HeadRig.HeadWorldRotation) * (p - HeadRig.HeadWorldPosition);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            return $"{local.magnitude:0.00} m from the eye, {yaw:0} deg right, {pitch:0} deg up";
        }
    }
}
