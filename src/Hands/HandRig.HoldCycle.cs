/*
 * Swaps each given gun into the player's hands in turn and logs how each one is held and whether
 * it is braced with both hands. HoldCycle runs as a coroutine: for each gun it puts the current
 * weapon away, removes the item in that gun's paperdoll slot, spawns the gun there and draws it.
 * It pauses between these steps, then waits the dwell time before CycleCheck and FrontReport judge
 * the pose. Two summaries are logged at the end. The helpers return an error string or null, and
 * the cycle stops working on a gun at the first error. The rest of the file holds grip and axis
 * span helpers, per-mesh box caches and the wiki handgun list.
 */
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace SulfurVR.Hands
{
    internal sealed partial class HandRig : MonoBehaviour
    {
        public static Quaternion HandAim { get; private set; } = Quaternion.identity;

        /// <summary>
        /// Initially Right; pending changes are kept in dualPendingFrame and dualPendingSide.
        /// </summary>
        public static WeaponSide DualSide { get; private set; } = WeaponSide.Right;
        private static int dualPendingFrame = -1;
        private static WeaponSide dualPendingSide = WeaponSide.Right;
        /// <summary>
        /// Static, so every HandRig shares one set.
        /// </summary>
        public static readonly HashSet<Renderer> Hidden = new HashSet<Renderer>();
        private Quaternion leftBarrelLocal = Quaternion.identity;
        private Quaternion rightBarrelLocal = Quaternion.identity;
        private readonly List<Transform> leftBones = new List<Transform>();
        private readonly HashSet<Renderer> dualLeftRenderers = new HashSet<Renderer>();
        private readonly List<(SkinnedMeshRenderer, bool)> dualOffscreen = new List<(SkinnedMeshRenderer, bool)>();

        /// <summary>
        /// Each gun ends in exactly one of three outcomes: counted as OK, listed as unverified, or
        /// listed in check. A gun that fails to equip goes to check as "(not equipped)", skips the
        /// dwell and the two-hand classification, and does not count toward done.
        /// </summary>
        private System.Collections.IEnumerator HoldCycle(List<PerfectRandom.Sulfur.Core.Items.WeaponSO> guns, float dwell)
        {
            var check = new List<string>();
            var unverified = new List<string>();
            var braced = new List<string>();
            var nearMiss = new List<string>();
            var vetoed = new List<string>();
            var vetoNotWiki = new List<string>();
            var wikiMissed = new List<string>();
            var wikiSeen = new HashSet<string>();
            int okCount = 0, done = 0, oneHanded = 0;
            foreach (var def in guns)
            {
                string id;
                // If IdName throws, the asset name stands in, or "?" for a null definition.
                try { id = SulfurVR.Dev.WeaponGallery.IdName(def); }
                catch { id = def != null ? def.name : "?"; }
                // Compares the veto with the wiki list in both directions. A vetoed gun missing
                // from the list goes to vetoNotWiki, and a wiki handgun the veto lets through goes
                // to wikiMissed with a warning.
                bool veto = OneHandedGun(def);
                bool onWiki = WikiHandguns.Contains(id);
                if (onWiki) wikiSeen.Add(id);
                if (veto) { vetoed.Add(id + " (" + GunTypeText(def) + ")"); if (!onWiki) vetoNotWiki.Add(id + " (" + GunTypeText(def) + ")"); }
                else if (onWiki) { wikiMissed.Add(id + " (" + GunTypeText(def) + ")"); Plugin.Log.LogWarning("[twohand] classify " + id + ": the wiki calls it a pistol or a revolver, but the veto does not catch it (" + GunTypeText(def) + ")."); }
                string err = PutAway();
                var slot = PerfectRandom.Sulfur.Core.InventorySlot.Weapon1;
                if (err == null)
                {
                    // The short real-time wait comes after the weapon change and before the slot
                    // is emptied, and the frame yields that follow give each step a frame to take
                    // effect.
                    yield return Pause(0.25f);
                    err = RemoveOld(def, out slot);
                }
                if (err == null) { yield return null; yield return null; err = Spawn(def, slot); }
                if (err == null) { yield return null; err = Draw(slot); }
                if (err != null)
                {
                    Plugin.Log.LogWarning("[hold] cycle " + id + ": " + err);
                    check.Add(id + " (not equipped)");
                    continue;
                }
                // Lets the drawn gun settle in the hand for dwell seconds before the pose is
                // judged.
                yield return Pause(dwell);
                var v = CycleCheck(def, id, dwell);
                done++;
                if (v == HoldVerdict.Ok) okCount++;
                else if (v == HoldVerdict.Unverified) unverified.Add(id);
                else check.Add(id);
                // A failed classification is logged and the loop moves on, so one bad gun does not
                // end the cycle.
                try
                {
                    // kind sorts the gun: 1 means braced, 2 means a near miss (reported as past the
                    // limits), 0 means one-handed. Any other value lands in no list.
                    string c = FrontReport(out var kind);
                    Plugin.Log.LogInfo("[twohand] classify " + id + ": " + c);
                    if (kind == 1) braced.Add(id);
                    else if (kind == 2) nearMiss.Add(id);
                    else if (kind == 0) oneHanded++;
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("[twohand] classify " + id + ": failed: " + e.Message); }
            }
            Plugin.Log.LogInfo("[hold] cycle done: " + done + " guns checked, " + okCount + " HOLD OK, "
                + unverified.Count + " unverified (" + (unverified.Count > 0 ? string.Join(", ", unverified) : "none") + "); "
                + "to check: " + (check.Count > 0 ? string.Join(", ", check) : "none"));
            // Wiki handguns never met in the loop are added to wikiMissed, so the list also shows
            // handguns that were not tested.
            foreach (var wn in WikiHandguns) if (!wikiSeen.Contains(wn)) wikiMissed.Add(wn + " (not among the player's guns)");
            Plugin.Log.LogInfo("[twohand] classify done: " + braced.Count + " braced with both hands (" + JoinOrNone(braced)
                + "), " + oneHanded + " one-handed; " + vetoed.Count + " kept one-handed by the veto (" + JoinOrNone(vetoed)
                + "); wiki handguns the veto misses: " + JoinOrNone(wikiMissed) + "; vetoed but not a wiki handgun: " + JoinOrNone(vetoNotWiki)
                + "; off-hand glove ahead but past the limits, to check: " + JoinOrNone(nearMiss) + ".");
            // This line is reached only after the loop finishes.
            holdCycle = null;
        }

        /// <summary>One gun's pass inside the cycle.</summary>
        private HoldVerdict CycleCheck(PerfectRandom.Sulfur.Core.Items.WeaponSO def, string id, float dwell)
        {
            // Any exception inside the check counts as Check and not as a failure of the whole
            // cycle.
            try
            {
                var now = cached as Weapon;
                // The gun counts as in hand only when the cached weapon's definition id matches
                // the requested one. If the draw has not finished within the dwell, the result is
                // Check.
                if (now == null || now.weaponDefinition == null || now.weaponDefinition.id.value != def.id.value)
                {
                    Plugin.Log.LogInfo("[hold] cycle " + id + ": not in hand after " + dwell.ToString("0.0") + " s");
                    return HoldVerdict.Check;
                }
                string rep = HoldReport(out var verdict);
                // A report shorter than seven characters makes Substring throw, and the catch
                // below then returns Check.
                Plugin.Log.LogInfo("[hold] cycle " + id + " " + rep.Substring(7));
                // NotGun becomes Check, so the cycle only ever sees Ok, Unverified or Check.
                return verdict == HoldVerdict.NotGun ? HoldVerdict.Check : verdict;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[hold] cycle " + id + ": check failed: " + e.Message);
                return HoldVerdict.Check;
            }
        }

        private static System.Collections.IEnumerator Pause(float s)
        {
            // Uses unscaled time, so the wait still ends when Time.timeScale is zero. With s at or
            // below zero it ends without yielding a frame.
            float until = Time.unscaledTime + s;
            while (Time.unscaledTime < until) yield return null;
        }

        /// <summary>Puts away whatever is out. Returns an error or null.</summary>
        private static string PutAway()
        {
            try
            {
                var eq = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.GameManager>.Instance?.EquipmentManager;
                // The null-conditional covers a missing GameManager as well as a missing
                // EquipmentManager.
                if (eq == null) return "no player";
                if (eq.weaponCurrentSlot != PerfectRandom.Sulfur.Core.InventorySlot.Weapon1)
                    eq.ChangeWeapon(PerfectRandom.Sulfur.Core.InventorySlot.Weapon1, true, false);
                return null;
            }
            catch (System.Exception e) { return e.Message; }
        }

        /// <summary>Removes the item in the gun's paperdoll slot from the hands and the inventory.
        /// Returns an error or null.</summary>
        private static string RemoveOld(PerfectRandom.Sulfur.Core.Items.WeaponSO def, out PerfectRandom.Sulfur.Core.InventorySlot slot)
        {
            // Set before the try, so the out value is Weapon1 even when an error string is
            // returned.
            slot = PerfectRandom.Sulfur.Core.InventorySlot.Weapon1;
            try
            {
                var eq = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.GameManager>.Instance.EquipmentManager;
                var ps = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.UI.UIManager>.Instance.Paperdoll.GetSlotOfType(def.slotType);
                if (ps == null) return "no paperdoll slot for " + def.slotType;
                slot = ps.exactSlot;
                var item = ps.itemInSlot;
                // An empty slot is not an error. An occupied one is taken out of the hands before
                // the item is removed, so nothing is left holding it.
                if (item != null)
                {
                    eq.RemoveUsableFromHands(item);
                    item.GetRemovedByExternalFactor("SulfurVR hold check");
                }
                return null;
            }
            catch (System.Exception e) { return e.Message; }
        }

        /// <summary>
        /// Spawns the gun into the slot and checks it by reading the slot back. The definition is
        /// compared by reference, so a different item in the slot counts as "did not land".
        /// </summary>
        private static string Spawn(PerfectRandom.Sulfur.Core.Items.WeaponSO def, PerfectRandom.Sulfur.Core.InventorySlot slot)
        {
            try
            {
                var ui = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.UI.UIManager>.Instance;
                ui.InventoryUI.SpawnItemInSlot(def, slot, null);
                var item = ui.Paperdoll.GetSlot(slot).itemInSlot;
                if (item == null || item.itemDefinition != def) return "did not land in " + slot;
                return null;
            }
            catch (System.Exception e) { return e.Message; }
        }

        private static string Draw(PerfectRandom.Sulfur.Core.InventorySlot slot)
        {
            try
            {
                var eq = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.GameManager>.Instance.EquipmentManager;
                // Changes weapon only when the slot is not already current.
                if (eq.weaponCurrentSlot != slot) eq.ChangeWeapon(slot, true, false);
                return null;
            }
            catch (System.Exception e) { return e.Message; }
        }

        private readonly List<Renderer> arms = new List<Renderer>();
        private float buzzAt = -1f;
        private float itemScale = 1f;
        private readonly List<HeldBezierArm> bezierArms = new List<HeldBezierArm>();
        private readonly List<Watch> watched = new List<Watch>();
        /// <summary>
        /// CycleCheck turns NotGun into Check before the cycle counts it.
        /// </summary>
        private enum HoldVerdict { NotGun, Ok, Check, Unverified }

        private readonly List<Renderer> strays = new List<Renderer>();
        private readonly List<Renderer> remembered = new List<Renderer>();
        private int judgedFrame = -1;

        private sealed class Watch
        {
            public Renderer R;
            public string Key;
            public int Since;
            public int Hits;
            public int Seen;
            public int Away;
            public bool Offscreen;
            public bool Ok;
            public bool InHand;
            public bool Seed, Done, ForNow, Home;
            public bool Logged;
            public bool OnWrist;
            public Transform[] Bones;
            public Mesh Mesh;
            public Bounds B;
        }

        /// <summary>
        /// inv rotates world offsets from origin into grip space. acc grows from grip-space points,
        /// and any says whether acc holds a first point yet.
        /// </summary>
        private struct GripSpan
        {
            public bool braced;
            public Quaternion inv;
            public Vector3 origin;
            public bool any;
            public Bounds acc;
        }

        private struct AxisSpan
        {
            public Vector3 from;
            public Vector3 fwd;
            public bool any;
            public float lo;
            public float hi;
        }

        /// <summary>
        /// An unbraced span always counts as outside. Otherwise the centre's distance from the
        /// grip's local z axis is measured in grip space. For example, l = (0.2, 0.2, 0.5) gives a
        /// radius of about 0.283, which is over 0.25, so it is outside.
        /// </summary>
        private static bool OutsideRim(Vector3 centre, ref GripSpan a)
        {
            if (!a.braced) return true;
            var l = a.inv * (centre - a.origin);
            return new Vector2(l.x, l.y).magnitude > 0.25f;
        }

        private static void AddCorners(Matrix4x4 w, Bounds lb, ref GripSpan a)
        {
            // Every corner of the bounds, in grip space, that lies within 1.2 m of the grip.
            for (int c = 0; c < 8; c++)
            {
                // The three low bits of c pick the sign on each axis. For example, c = 5 sets bits
                // 1 and 4, giving (+1, −1, +1).
                var corner = lb.center + Vector3.Scale(lb.extents,
                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                var l = a.inv * (w.MultiplyPoint3x4(corner) - a.origin);
                // 1.44 is 1.2 squared, so corners beyond 1.2 from the grip are skipped.
                if (l.sqrMagnitude > 1.44f) continue;
                // The first kept corner starts a zero-size box at that point. Encapsulating into a
                // default Bounds would also pull in the grip-space origin.
                if (!a.any) { a.acc = new Bounds(l, Vector3.zero); a.any = true; }
                else a.acc.Encapsulate(l);
            }
        }

        internal static bool IsTrigger(string n) => string.Equals(n, "Trigger", System.StringComparison.OrdinalIgnoreCase);
        private static void Stretch(Vector3 p, ref AxisSpan a)
        {
            // Position of p along fwd, measured from the span's start point. For example, from =
            // 0, fwd = (0, 0, 1), p = (1, 2, 3) gives 3. lo and hi keep the smallest and largest
            // values seen.
            var al = Vector3.Dot(p - a.from, a.fwd);
            if (!a.any) { a.lo = a.hi = al; a.any = true; }
            else { a.lo = Mathf.Min(a.lo, al); a.hi = Mathf.Max(a.hi, al); }
        }

        /// <summary>
        /// bb is in t's local space; each corner is moved to world space before it is projected.
        /// </summary>
        private static void StretchBox(Transform t, Bounds bb, ref AxisSpan a)
        {
            // Every corner of the box, not one face.
            for (int c = 0; c < 8; c++)
                Stretch(t.TransformPoint(bb.center + Vector3.Scale(bb.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))), ref a);
        }
        internal static string JoinOrNone(List<string> l) => l.Count <= 0 ? "none" : string.Join(", ", l);


        private sealed class BoxPart { public Renderer R; public Mesh Mesh; public SkinnedMeshRenderer S; public Transform[] Bones; public BoneBoxes Set; }
        private static readonly List<BoxPart> boxPartList = new List<BoxPart>();
        private static readonly HashSet<SkinnedMeshRenderer> boxOffscreen = new HashSet<SkinnedMeshRenderer>();
        /// <summary>
        /// Keyed by Mesh, so each mesh's per-bone boxes are built once and shared by every rig.
        /// </summary>
        private static readonly Dictionary<Mesh, BoneBoxes> BoneBoxCache = new Dictionary<Mesh, BoneBoxes>();
        private sealed class BoneBoxes { public Bounds[] Boxes; public bool[] Has; public int Count; }

        private sealed class SkinBoxes { public Bounds[] Boxes; public int[] Count; }
        private static readonly float[] SupportCurls = new[] { 0.45f, 0.55f, 0.65f, 0.7f, 0.75f };
        private static readonly float[] fist = new float[5];
        private static readonly float[] curlBuf = new float[5];
        private static readonly Dictionary<Mesh, SkinBoxes> skinBoxes = new Dictionary<Mesh, SkinBoxes>();

        private sealed class TriggerSpot
        {
            public Vector3 P;
            public string Name;
            public string Source;
            public bool Exact;
        }
        private readonly HashSet<Renderer> reloadHidden = new HashSet<Renderer>();

        private static int frontFrame = -1;
        private static readonly Dictionary<string, Vector3> FrontByGun = new Dictionary<string, Vector3>();

        private static readonly HashSet<string> StrayNames = new HashSet<string>();
        private static readonly HashSet<string> KeptNames = new HashSet<string>();
        private static int sightFrame = -1;
        private static readonly List<Renderer> spectatorOff = new List<Renderer>();

        private int itemLayer = -1;

        /// <summary>
        /// The weapons the wiki calls pistols or revolvers, by id.
        /// </summary>
        private static readonly HashSet<string> WikiHandguns = new HashSet<string>
        {
            "Weapon_Dirk", "Weapon_Socom9", "Weapon_StarAndWitness", "Weapon_Gravekeeper", "Weapon_Beck",
            "Weapon_Salamander", "Weapon_Bronco", "Weapon_FlickerZip", "Weapon_Unknown", "Weapon_HellnBack",
            "Weapon_Cavalier", "Weapon_TerrierURB", "Weapon_KleinBauer", "Weapon_Snut38", "Weapon_PalehorseTopclipper",
            "Weapon_Balthazar", "Weapon_WyattPulsar", "Weapon_Blackwater", "Weapon_DeathsToll"
        };

        private struct HeldBezierArm { public PerfectRandom.Sulfur.Core.BezierArm Arm; public LineRenderer Line; public float BaseWidth; public bool Scaled, ArmLike; }
    }
}
