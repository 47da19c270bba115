/*
 * Backs the dev console's hold checks. A command dispatcher routes to one of four things: a live
 * report on the held item, a sweep over every gallery weapon prefab, or starting or stopping a
 * coroutine cycle whose handle lives in holdCycle. Both reports find a weapon's trigger and
 * measure the glove index fingertips against it. Trigger bones are searched by name first, then
 * trigger-named meshes, and the glove palm is estimated from the hand frame. The live report also
 * compares glove palms with the player's controller palm and grades the hold. Skinned meshes are
 * reduced to per-bone boxes in bind space and cached per mesh in skinBoxes; trigger finding and
 * the weapon extent measure both use those boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SulfurVR.Hands;

// The hold checks of the dev console: 'holdcheck' reports the held item,
// 'holdcheck all [file]' reads every weapon of the gallery (and writes a TSV when
// given a file), 'holdcheck cycle [seconds]' holds each gun in turn (test runs
// only), 'holdcheck stop' ends that cycle.
internal sealed partial class HandRig : MonoBehaviour
{
    /// <summary>
    /// Dispatches on the first argument; an empty argument list or any unknown word falls to the
    /// default live report, which is also logged. For 'all', the remaining arguments are joined
    /// with spaces back into one path, so a path containing spaces survives tokenising; with no
    /// path, null means no TSV is written.
    /// </summary>
    private string HoldCheckCommand(string[] args)
    {
        string sub = args.Length != 0 ? args[0] : "";
        switch (sub)
        {
            case "all":
                return HoldAll(args.Length > 1 ? string.Join(" ", args.Skip(1)) : null);
            case "cycle":
                if (!SulfurVR.Dev.TestMode.Active)
                    return "holdcheck cycle: test runs only (it replaces the weapons in the slots)";
                // Stopping a running cycle first means a second 'cycle' replaces the first rather
                // than leaving it running with its handle overwritten.
                if (holdCycle != null) StopCoroutine(holdCycle);
                // The optional seconds per gun are parsed with the invariant culture, so '1.5'
                // reads the same under any locale; the default is 2.5 s.
                float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 2.5f;
                // Unlike HoldAll, no list is passed for the gallery's skipped entries; only
                // weapons that IsGunType accepts are cycled.
                List<WeaponSO> guns = SulfurVR.Dev.WeaponGallery.Weapons(null).Where(IsGunType).ToList();
                holdCycle = StartCoroutine(HoldCycle(guns, seconds));
                return string.Format("checking {0} guns, {1:0.0} s each", guns.Count, seconds);
            case "stop":
                // With no cycle running this only clears the already-null handle.
                if (holdCycle != null) StopCoroutine(holdCycle);
                holdCycle = null;
                return "hold check cycle stopped";
            default:
                string report = HoldReport(out _);
                Plugin.Log.LogInfo(report);
                return report;
        }
    }

    /// <summary>
    /// Estimates a glove's palm centre and index fingertip in world space, plus the hand length
    /// that Frame reports. It returns false with zeroed outputs when the glove is null or
    /// incomplete, or when Frame fails. Both HoldReport and HoldAll measure index-to-trigger
    /// distances through it.
    /// </summary>
    private static bool GlovePalm(Glove g, out Vector3 palm, out Vector3 index,
                                  out float len)
    {
        palm = index = Vector3.zero;
        len = 0;
        if (g == null || !g.Complete) return false;
        // The side given to Frame flips when the wrist's world matrix has a negative determinant,
        // i.e. is mirrored: a left model under a mirroring scale is framed as right, and a right
        // one as left.
        bool l = g.ModelLeft != (g.Wrist.localToWorldMatrix.determinant < 0);
        // the palm halfway along the hand, pushed back from its top by NearEyes of the hand:
        if (!g.Frame(l, out Vector3 f, out _, out Vector3 up, out len)) return false;
        // Worked example: with len 0.1 m, the palm sits 5 cm along f from the wrist, and NearEyes
        // times 10 cm against up.
        palm = g.Wrist.position + f * (0.5f * len) - up * NearEyes * len;
        // The index fingertip, else its first knuckle:
        Transform[] fi = g.Fingers[1];
        // Fingers[1] is the index chain; its last element is taken as the tip.
        index = fi.Length > 0 ? fi[fi.Length - 1].position : g.Index1.position;
        return true;
    }

    // A skinned mesh's vertices under the bones they're bound to, a box per bone,
    // cached by mesh.
    private static SkinBoxes BoxesOf(Mesh mesh)
    {
        // Null meshes and meshes whose CPU data can't be read return null before the cache is
        // touched, so they are not stored.
        if (mesh == null || !mesh.isReadable) return null;
        // A cached null still counts as a hit: a mesh that failed or had no usable skinning is
        // stored as null and not rebuilt.
        if (skinBoxes.TryGetValue(mesh, out SkinBoxes boxes)) return boxes;
        boxes = null;
        try
        {
            Matrix4x4[] bindposes = mesh.bindposes;
            Vector3[] vertices = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            // Requires bind poses and exactly one bone weight per vertex; a mesh that fails this
            // is cached as null.
            if (bindposes != null && bindposes.Length != 0 && weights != null && weights.Length == vertices.Length)
            {
                boxes = new SkinBoxes { Boxes = new Bounds[bindposes.Length], Count = new int[bindposes.Length] };
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Only the strongest weight, boneIndex0, assigns a vertex to a bone, so each
                    // vertex lands in at most one box.
                    int bone = weights[i].boneIndex0;
                    if (bone < 0 || bone >= bindposes.Length) continue;
                    // The bind pose carries the mesh-space vertex into that bone's local space, so
                    // a box can later be placed in the world by the bone's current transform and
                    // follows the animated pose.
                    Vector3 p = bindposes[bone].MultiplyPoint3x4(vertices[i]);
                    // The first vertex of a bone seeds a zero-size box at itself; encapsulating
                    // into a default Bounds would also take in the origin. Count doubles as the
                    // per-bone vertex tally that DominantBoneTransform compares.
                    if (boxes.Count[bone]++ == 0)
                        boxes.Boxes[bone] = new Bounds(p, Vector3.zero);
                    else
                        boxes.Boxes[bone].Encapsulate(p);
                }
            }
        }
        catch
        {
            // Any exception while reading the mesh data leaves null, which is cached like the
            // other failures.
            boxes = null;
        }
        skinBoxes[mesh] = boxes;
        return boxes;
    }

    /// <summary>
    /// Bones whose names end in .L or .R are treated as hand bones and left out of both the
    /// dominant-bone choice and the extent measure.
    /// </summary>
    private static bool IsHandBone(Transform t)
    {
        return t.name.EndsWith(".L") || t.name.EndsWith(".R");
    }

    // The bone (not a hand's) most of the mesh's vertices hang on, and its box's middle.
    private static bool DominantBoneTransform(SkinnedMeshRenderer s, out Transform bone, out Vector3 point)
    {
        bone = null;
        point = Vector3.zero;
        SkinBoxes boxes = BoxesOf(s.sharedMesh);
        Transform[] bones = s.bones;
        if (boxes == null || bones == null) return false;
        // Ties keep the lower bone index, since only a strictly larger count replaces best. The
        // loop stops at the shorter of the box and bone arrays, so extra boxes without a bone are
        // ignored.
        int best = -1;
        for (int i = 0; i < boxes.Count.Length && i < bones.Length; i++)
        {
            if (boxes.Count[i] > 0 && bones[i] != null && !IsHandBone(bones[i]))
            {
                if (best < 0 || boxes.Count[i] > boxes.Count[best]) best = i;
            }
        }
        if (best < 0) return false;
        bone = bones[best];
        // The box centre is in the bone's local bind space, so TransformPoint puts it where the
        // bone now is in the world.
        point = bone.TransformPoint(boxes.Boxes[best].center);
        return true;
    }

    private static bool DominantBone(SkinnedMeshRenderer s, out Vector3 point, out string bone)
    {
        if (DominantBoneTransform(s, out Transform t, out point))
        {
            bone = t.name;
            return true;
        }
        bone = null;
        return false;
    }

    /// <summary>
    /// The match is case-insensitive: 'TriggerBone' matches, but 'TriggerGuard' and 'trigger_guard'
    /// do not, because any name that also contains 'guard' is excluded.
    /// </summary>
    private static bool IsTriggerName(string n)
    {
        return n.IndexOf("trigger", StringComparison.OrdinalIgnoreCase) >= 0
            && n.IndexOf("guard", StringComparison.OrdinalIgnoreCase) < 0;
    }

    // Trigger bones first; without any, the trigger meshes.
    private static bool FindTrigger(Holdable h, float handLen, bool live, out Vector3 point, out string desc,
                                    out bool several, List<Vector3> allPoints = null)
    {
        // Only a name equal to 'Trigger' in any case counts as exact, and exact spots win over the
        // first one found.
        static bool IsExact(string n) => string.Equals(n, "Trigger", StringComparison.OrdinalIgnoreCase);

        point = Vector3.zero;
        desc = "no trigger found";
        several = false;
        var spots = new List<TriggerSpot>();
        foreach (Transform t in h.GetComponentsInChildren<Transform>(true))
        {
            // A bone here is a trigger-named transform with neither a renderer nor a collider, so
            // trigger meshes and trigger colliders are not taken as bones.
            if (IsTriggerName(t.name) && t.GetComponent<Renderer>() == null && t.GetComponent<Collider>() == null)
                spots.Add(new TriggerSpot { P = t.position, Name = t.name, Source = "bone", Exact = IsExact(t.name) });
        }
        // Meshes are searched only when no bone matched at all.
        if (spots.Count == 0)
        {
            foreach (Renderer r in h.GetComponentsInChildren<Renderer>(true))
            {
                if (!IsTriggerName(r.name)) continue;
                if (r is SkinnedMeshRenderer s)
                {
                    // A skinned trigger mesh is placed at the centre of the box of the non-hand
                    // bone that most of its vertices follow.
                    if (DominantBone(s, out Vector3 p, out string bone))
                    {
                        spots.Add(new TriggerSpot { P = p, Name = r.name, Source = "skinned mesh, by its bone " + bone, Exact = IsExact(r.name) });
                    }
                    else
                    {
                        // Drawn bounds are used only in the live report, only for an enabled
                        // renderer on an active object, and only when their half-diagonal is under
                        // half a hand. For example, handLen 0.18 m allows extents up to 0.09 m.
                        if (live && r.enabled && r.gameObject.activeInHierarchy
                            && s.bounds.extents.magnitude < 0.5f * handLen)
                        {
                            spots.Add(new TriggerSpot { P = s.bounds.center, Name = r.name, Source = "skinned mesh, its drawn bounds", Exact = IsExact(r.name) });
                            continue;
                        }
                        // Otherwise the mesh's local bounds are carried through its root bone
                        // under the same half-hand limit. No root bone, or bounds that are too
                        // big, gives no spot from this mesh.
                        if (s.rootBone != null
                            && s.rootBone.TransformVector(s.localBounds.extents).magnitude < 0.5f * handLen)
                            spots.Add(new TriggerSpot { P = s.rootBone.TransformPoint(s.localBounds.center), Name = r.name, Source = "skinned mesh, its own bounds", Exact = IsExact(r.name) });
                    }
                }
                else if (r is MeshRenderer)
                {
                    // A plain mesh gives the centre of its mesh bounds, carried into world space
                    // by the renderer's transform.
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null)
                        spots.Add(new TriggerSpot { P = r.transform.TransformPoint(filter.sharedMesh.bounds.center), Name = r.name, Source = "mesh", Exact = IsExact(r.name) });
                }
            }
        }
        if (spots.Count == 0) return false;
        // allPoints gathers every candidate; the dual-pistol report measures each index to its
        // nearest trigger from these.
        if (allPoints != null)
        {
            foreach (TriggerSpot spot in spots) allPoints.Add(spot.P);
        }
        // FirstOrDefault yields null when no spot is exact, so ?? falls back to the first spot in
        // hierarchy order.
        TriggerSpot best = spots.FirstOrDefault(x => x.Exact) ?? spots[0];
        // Spots more than half a hand from the chosen one mark several triggers; with handLen 0.18
        // m that threshold is 9 cm. Nearer spots don't count, and names are deduplicated for the
        // description.
        List<string> others = spots.Where(x => Vector3.Distance(x.P, best.P) > 0.5f * handLen)
                                   .Select(x => x.Name).Distinct().ToList();
        several = others.Count > 0;
        point = best.P;
        // Example: three spots with an exact bone chosen and none far from it read '"Trigger"
        // (bone, 3 found)'.
        desc = "\"" + best.Name + "\" (" + best.Source
             + (spots.Count > 1 ? string.Format(", {0} found", spots.Count) : "") + ")"
             + (several ? ", and " + string.Join(", ", others) + " more than half a hand from it: several triggers" : "");
        return true;
    }

    // The weapon's meshes (not its hands or arms) that hang under the glove's wrist.
    private static string WristMeshes(Holdable h, Glove g)
    {
        // '-' marks an unusable glove, and 'none' a usable glove with no weapon mesh under its
        // wrist.
        if (g == null || !g.Complete) return "-";
        var names = new List<string>();
        foreach (Renderer r in h.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers are skipped by name prefix, so anything named starting with Hand or Arm is
            // left out.
            if (r.name.StartsWith("Hand") || r.name.StartsWith("Arm")) continue;
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            var s = r as SkinnedMeshRenderer;
            // A skinned mesh is placed by its root bone when it has one, because its vertices
            // follow the bones; any other mesh is placed by its own transform.
            Transform t = s != null && s.rootBone != null ? s.rootBone : r.transform;
            // IsChildOf is true for the wrist itself as well as for its descendants.
            if (t.IsChildOf(g.Wrist)) names.Add(r.name);
        }
        return names.Count != 0 ? string.Join("+", names) : "none";
    }

    // How far the drawn weapon reaches behind and ahead of a point along a direction.
    private static bool Extent(Holdable h, Vector3 from, Vector3 fwd, out float rear, out float front)
    {
        // lo and hi start at 0, so the reference point always counts: rear and front are never
        // negative, even when the whole weapon lies on one side of it.
        float lo = 0f, hi = 0f;
        bool any = false;

        // Bits 0, 1 and 2 of o choose the sign of x, y and z, so o from 0 to 7 walks all eight box
        // corners; o = 5 gives (1, -1, 1).
        Vector3 Corner(int o) => new Vector3((o & 1) == 0 ? -1 : 1, (o & 2) == 0 ? -1 : 1, (o & 4) == 0 ? -1 : 1);

        void Point(Vector3 p)
        {
            // The signed distance of p along fwd from the reference point; it is in metres when
            // fwd has unit length.
            float d = Vector3.Dot(p - from, fwd);
            lo = Mathf.Min(lo, d);
            hi = Mathf.Max(hi, d);
            any = true;
        }

        void Box(Transform t, Bounds b)
        {
            for (int o = 0; o < 8; o++)
                Point(t.TransformPoint(b.center + Vector3.Scale(b.extents, Corner(o))));
        }

        // Only renderers on active objects are searched. Of those, a renderer is skipped if it is
        // disabled, forced off, listed in Hidden, or named starting with Hand, Arm or Capsule.
        foreach (Renderer r in h.GetComponentsInChildren<Renderer>(false))
        {
            if (!r.enabled || r.forceRenderingOff || Hidden.Contains(r)
                || r.name.StartsWith("Hand") || r.name.StartsWith("Arm") || r.name.StartsWith("Capsule"))
                continue;
            if (r is SkinnedMeshRenderer s)
            {
                SkinBoxes boxes = BoxesOf(s.sharedMesh);
                Transform[] bones = s.bones;
                // Per-bone boxes follow the current pose, and hand bones are left out so the
                // glove's own bones don't stretch the weapon's reach.
                if (boxes != null && bones != null)
                {
                    for (int i = 0; i < boxes.Count.Length && i < bones.Length; i++)
                    {
                        if (boxes.Count[i] > 0 && bones[i] != null && !IsHandBone(bones[i]))
                            Box(bones[i], boxes.Boxes[i]);
                    }
                }
                else if (s.bounds.extents.magnitude < 0.5f)
                {
                    Bounds b = s.bounds;
                    for (int o = 0; o < 8; o++)
                        Point(b.center + Vector3.Scale(b.extents, Corner(o)));
                }
            }
            else if (r is MeshRenderer)
            {
                Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                // Mesh bounds are local, so each of the eight corners goes through the renderer's
                // transform before it is projected.
                if (mesh != null) Box(r.transform, mesh.bounds);
            }
        }
        // rear is how far the rearmost point lies behind from, and front how far the foremost lies
        // ahead; any is false when no renderer added a point.
        rear = -lo;
        front = hi;
        return any;
    }

    /// <summary>
    /// Builds the live report for the held item, cached, and grades the hold. The verdict stays
    /// NotGun for empty hands and for non-guns, which return before grading.
    /// </summary>
    private string HoldReport(out HoldVerdict verdict)
    {
        // Formats a distance in centimetres with one decimal: 0.0234 m gives '2.3'.
        string Cm(Vector3 a, Vector3 b) => string.Format("{0:0.0}", Vector3.Distance(a, b) * 100f);

        verdict = HoldVerdict.NotGun;
        if (cached == null) return "[hold] nothing held";
        bool gun = IsGun(cached);
        bool leftHanded = VRConfig.LeftHanded;
        // Here the wrist counts and oldLeft only feed the report text; which glove holds the item
        // is decided from freeHandItem and gripLeft.
        GripsLeft(cached, itemLeft, itemRight, gun, out int wristLeft, out int wristRight, out bool oldLeft);
        Glove holding = freeHandItem || gripLeft ? itemLeft : itemRight;
        // The first matching kind wins, so an item that is both an amulet and a gun reports as an
        // amulet.
        string kind = amuletItem ? "amulet"
                    : blade != null ? "melee"
                    : cached is ThrowableWeapon ? "throwable"
                    : dualPistols ? "dual pistols"
                    : gun ? "gun" : "item";
        var sb = new StringBuilder(string.Format("[hold] {0} ({1}, {2}-handed, hand size {3:0.0} cm): ",
            cached.name, kind, leftHanded ? "left" : "right", TargetLength * 100f));
        sb.Append(dualPistols ? "held by both gloves (left pistol in left hand, right pistol in right hand)"
                : freeHandItem ? "held by the free hand"
                : gripLeft ? "held by the game's left glove (mirrored into the weapon hand)"
                : "held by the game's right glove");
        if (dualPistols)
        {
            if (itemLeft?.Renderer == null || itemRight?.Renderer == null)
                sb.Append(" (missing glove mesh)");
        }
        else if (holding?.Renderer == null)
        {
            sb.Append(" (no mesh for it: no glove drawn)");
        }
        sb.Append(string.Format("; meshes on the wrists: left {0} ({1}), right {2} ({3})",
            wristLeft, WristMeshes(cached, itemLeft), wristRight, WristMeshes(cached, itemRight)));
        if (gun && !dualPistols && oldLeft)
            sb.Append(", the old rule (meshes) would have taken the left glove");

        // scale is the player's hand length over HumanHand, so the distance limits below grow with
        // hand size. A hand equal to HumanHand gives scale 1 and a 10 cm index limit.
        float scale = TargetLength / HumanHand;
        // The left flag is set only for a single weapon in left-handed play. Dual pistols request
        // the palm with the flag unset and fetch the left palm separately.
        bool hasPalm = Palm(!dualPistols && leftHanded, out Vector3 palm);
        Vector3 leftPalm = Vector3.zero;
        bool hasLeftPalm = dualPistols && Palm(true, out leftPalm);
        bool right = GlovePalm(itemRight, out Vector3 rightGlovePalm, out Vector3 rightIndex, out _);
        bool left = GlovePalm(itemLeft, out Vector3 leftGlovePalm, out Vector3 leftIndex, out _);
        if (dualPistols)
        {
            if (hasPalm)
                sb.Append("; right glove's palm " + (right ? Cm(palm, rightGlovePalm) + " cm" : "-") + " from player's right palm");
            if (hasLeftPalm)
                sb.Append(", left glove's palm " + (left ? Cm(leftPalm, leftGlovePalm) + " cm" : "-") + " from player's left palm");
            if (!hasPalm && !hasLeftPalm)
                sb.Append("; no player palms (no controller pose)");
        }
        else if (hasPalm)
        {
            sb.Append("; from the player's palm (the controller's grip point): the game's right glove's palm "
                + (right ? Cm(palm, rightGlovePalm) + " cm" : "-") + ", left glove's palm "
                + (left ? Cm(palm, leftGlovePalm) + " cm" : "-"));
        }
        else
        {
            sb.Append("; no player palm (no controller pose)");
        }

        // Only dual pistols collect every trigger point, since each index is measured to its own
        // nearest trigger.
        List<Vector3> triggers = dualPistols ? new List<Vector3>() : null;
        bool found = FindTrigger(cached, TargetLength, true, out Vector3 trigger, out string triggerDesc, out bool several, triggers);
        // Infinity marks an unmeasured index, so a missing glove never comes out nearer in the
        // comparisons below.
        float rightDist = float.PositiveInfinity;
        float leftDist = float.PositiveInfinity;
        if (found)
        {
            if (dualPistols)
            {
                foreach (Vector3 t in triggers)
                {
                    if (right) rightDist = Mathf.Min(rightDist, Vector3.Distance(rightIndex, t));
                    if (left) leftDist = Mathf.Min(leftDist, Vector3.Distance(leftIndex, t));
                }
                sb.Append("; trigger " + triggerDesc + ": right index "
                    + (right ? string.Format("{0:0.0} cm", rightDist * 100f) : "-") + ", left index "
                    + (left ? string.Format("{0:0.0} cm", leftDist * 100f) : "-") + " from nearest trigger");
            }
            else
            {
                if (right) rightDist = Vector3.Distance(rightIndex, trigger);
                if (left) leftDist = Vector3.Distance(leftIndex, trigger);
                // A tie in distance reports the right index as nearer, because the test is
                // rightDist <= leftDist.
                sb.Append("; trigger " + triggerDesc + ": the right index "
                    + (right ? string.Format("{0:0.0} cm", rightDist * 100f) : "-") + ", the left index "
                    + (left ? string.Format("{0:0.0} cm", leftDist * 100f) : "-") + " from it"
                    + (hasPalm ? ", the player's palm " + Cm(palm, trigger) + " cm" : "")
                    + " (" + (rightDist <= leftDist ? "right" : "left") + " index nearer)");
            }
        }
        else
        {
            sb.Append("; no trigger found");
        }

        if (hasPalm && cached is Weapon weapon)
        {
            Vector3 fwd = VisibleForward(weapon);
            // Worked example: rear 0.12 m and front 0.36 m read 12 cm, 36 cm and 25 % from the
            // rear. The 1 mm floor keeps the percentage from dividing by a near-zero length.
            if (Extent(cached, palm, fwd, out float rear, out float front) && rear + front > 0.001f)
                sb.Append(string.Format("; along the gun: the palm {0:0} cm from its rear, {1:0} cm from its front ({2:0} % from the rear)",
                    rear * 100f, front * 100f, 100f * rear / (rear + front)));
            if (weapon.BarrelTransform != null)
                sb.Append(string.Format(", muzzle {0:0} cm ahead", Vector3.Dot(weapon.BarrelPosition - palm, fwd) * 100f));
            // For a single gun, the offset from the palm to the support point is split into its
            // reach along fwd and its distance off the gun's line.
            if (gun && !dualPistols && SupportPoint(out Vector3 support, out bool gameGlove))
            {
                Vector3 toSupport = support - palm;
                sb.Append("; the free hand's front: "
                    + (gameGlove ? "the game's off-hand glove" : "the own glove, just ahead (the game's off-hand glove is not on the front)")
                    + ", "
                    + string.Format("{0:0} cm ahead of the palm, {1:0} cm off the gun's line",
                        Vector3.Dot(toSupport, fwd) * 100f, Vector3.ProjectOnPlane(toSupport, fwd).magnitude * 100f));
            }
        }

        // holdGap is -1 when it is not measured: for dual pistols, with no player palm, or when
        // the holding glove is unusable. That keeps both this line and the far-palm note out of
        // the report.
        float holdGap = !dualPistols && hasPalm && GlovePalm(holding, out Vector3 holdPalm, out _, out _)
            ? Vector3.Distance(palm, holdPalm) : -1f;
        if (holdGap >= 0f)
            sb.Append(string.Format("; the holding glove's palm {0:0.0} cm from the player's", holdGap * 100f));
        // Non-guns end here with the verdict still NotGun.
        if (!gun)
        {
            sb.Append('.');
            return sb.ToString();
        }

        string reason = null;
        // The branches run in order and the first one that applies sets the verdict, so a missing
        // mesh outranks a missing trigger, which in turn outranks distance.
        if (dualPistols)
        {
            if (itemRight.Renderer == null || itemLeft.Renderer == null)
            {
                verdict = HoldVerdict.Check;
                reason = "missing Hand.L or Hand.R mesh";
            }
            else if (!found)
            {
                verdict = HoldVerdict.Unverified;
                reason = "no trigger found";
            }
            else if (rightDist > 0.1f * scale || leftDist > 0.1f * scale)
            {
                verdict = HoldVerdict.Check;
                reason = string.Format("index far from trigger (right {0:0} cm, left {1:0} cm)", rightDist * 100f, leftDist * 100f);
            }
            else
            {
                verdict = HoldVerdict.Ok;
            }
        }
        else if (freeHandItem || gripLeft)
        {
            verdict = HoldVerdict.Check;
            reason = "held by the left glove";
        }
        else if (itemRight.Renderer == null)
        {
            verdict = HoldVerdict.Check;
            reason = "no Hand.R mesh: no weapon hand drawn";
        }
        else if (!found)
        {
            verdict = HoldVerdict.Unverified;
            reason = "no trigger found";
        }
        else if (several)
        {
            verdict = HoldVerdict.Unverified;
            reason = "several triggers";
        }
        else if (leftDist < rightDist)
        {
            verdict = HoldVerdict.Check;
            reason = "the left index is nearer the trigger";
        }
        else if (rightDist > 0.1f * scale)
        {
            verdict = HoldVerdict.Check;
            reason = string.Format("the right index is {0:0} cm from the trigger", rightDist * 100f);
        }
        else
        {
            verdict = HoldVerdict.Ok;
        }
        sb.Append(verdict == HoldVerdict.Ok ? ". HOLD OK"
                : verdict == HoldVerdict.Unverified ? ". HOLD UNVERIFIED (" + reason + ")"
                : ". HOLD CHECK (" + reason + ")");
        // The far-palm note triggers at 6 cm times scale; it is appended only after a gun verdict,
        // and a holdGap of -1 never triggers it.
        if (holdGap > 0.06f * scale)
            sb.Append(" (note: the holding glove's palm is far from the player's)");
        return sb.ToString();
    }

    // Every weapon of the gallery, from its prefab's saved pose: the old and the new
    // glove pick side by side, and the indices' distances from the trigger.
    private static string HoldAll(string tsv)
    {
        // Each gallery weapon is read from its prefab rather than a live instance, so every
        // position comes from the saved pose; Listed turns an empty name list into 'none'.
        string Listed(List<string> names) => names.Count > 0 ? string.Join(", ", names) : "none";

        var skipped = new List<string>();
        // The gallery fills skipped with the entries it left out; only their count reaches the
        // summary.
        List<WeaponSO> weapons = SulfurVR.Dev.WeaponGallery.Weapons(skipped);
        // The header's twelve columns match, in order, the twelve fields of each row added below.
        var rows = new List<string>
        {
            "id\tname\tkind\tgloves\twrist_l\twrist_r\told\tnow\tchanged\ttrigger\tr_index_cm\tl_index_cm"
        };
        int count = 0;
        int changed = 0;
        int guns = 0;
        var changedNames = new List<string>();
        var noRightGlove = new List<string>();
        var leftNearer = new List<string>();
        var noTrigger = new List<string>();
        foreach (WeaponSO w in weapons)
        {
            Holdable h = w.prefab != null ? w.prefab.GetComponentInChildren<Holdable>(true) : null;
            string id = SulfurVR.Dev.WeaponGallery.IdName(w);
            // A weapon without a Holdable is logged and left out of the count, the summary lists
            // and the TSV.
            if (h == null)
            {
                Plugin.Log.LogInfo("[holdcheck] " + id + ": no holdable in its prefab");
                continue;
            }
            count++;
            bool isGun = IsGunType(w);
            // A gun reports its weapon type. Otherwise the kind is Throwable, then Melee by flag
            // or slot, and anything else is its type marked as not a gun.
            string kind = isGun ? w.weaponType.ToString()
                        : w.IsThrowable ? "Throwable"
                        : w.IsMelee || w.slotType == SlotType.Melee ? "Melee"
                        : string.Format("{0} (not a gun)", w.weaponType);
            if (isGun) guns++;

            SkinnedMeshRenderer handL = null;
            SkinnedMeshRenderer handR = null;
            // Glove meshes are found by exact name; if several share a name, the last one found
            // wins.
            foreach (SkinnedMeshRenderer s in h.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (s.name == "Hand.L") handL = s;
                else if (s.name == "Hand.R") handR = s;
            }
            Glove gl = Glove.Find(h.transform, true, handL);
            Glove gr = Glove.Find(h.transform, false, handR);

            // Maps a left or right choice onto the gloves present. Neither glove whole gives
            // 'none', a missing right glove gives 'L(free hand)', and otherwise the choice stands.
            // So the two rules can only differ when the right glove is whole.
            string Pick(bool leftPick)
            {
                if (!gl.Complete && !gr.Complete) return "none";
                if (!gr.Complete) return "L(free hand)";
                return leftPick ? "L" : "R";
            }

            bool nowLeft = GripsLeft(h, gl, gr, isGun, out int wristLeft, out int wristRight, out bool oldLeft);
            // Example: 'LR(no Hand.R mesh)' means both gloves are whole but no mesh is named
            // Hand.R.
            string gloves = (gl.Complete ? "L" : "") + (gr.Complete ? "R" : "")
                + (handL == null && gl.Complete ? "(no Hand.L mesh)" : "")
                + (handR == null && gr.Complete ? "(no Hand.R mesh)" : "");
            string oldPick = Pick(oldLeft);
            string nowPick = Pick(nowLeft);
            bool isChanged = oldPick != nowPick;
            if (isChanged)
            {
                changed++;
                changedNames.Add(id);
            }
            // A gun with no whole right glove is listed plainly, and one that has the glove but no
            // Hand.R mesh is listed with a note.
            if (isGun && !gr.Complete)
                noRightGlove.Add(id);
            else if (isGun && handR == null)
                noRightGlove.Add(id + " (no Hand.R mesh: no weapon hand drawn)");

            string triggerDesc = "none";
            string rightCm = "-";
            string leftCm = "-";
            // The hand length is taken from the right glove if it is whole, else the left,
            // measured from the middle knuckle to the wrist. It is 0 when neither glove is whole,
            // which skips the trigger search.
            Glove measured = gr.Complete ? gr : gl;
            float handLen = measured.Complete ? Vector3.Distance(measured.Middle1.position, measured.Wrist.position) : 0f;
            // live is false, so a skinned trigger mesh without bone boxes is placed only by its
            // local bounds through the root bone, never by drawn bounds.
            if (handLen > 1e-06f && FindTrigger(h, handLen, false, out Vector3 trigger, out string desc, out bool several, null))
            {
                triggerDesc = desc;
                // Distances are scaled to a 9.8 cm hand, so prefab scale doesn't change the
                // figures: with handLen 0.196, a gap of 0.05 becomes 2.5 cm.
                float toCm = 9.8f / handLen;
                float rightDist = GlovePalm(gr, out _, out Vector3 rightIndex, out _) ? Vector3.Distance(rightIndex, trigger) * toCm : -1f;
                float leftDist = GlovePalm(gl, out _, out Vector3 leftIndex, out _) ? Vector3.Distance(leftIndex, trigger) * toCm : -1f;
                if (rightDist >= 0f) rightCm = string.Format("{0:0.0}", rightDist);
                if (leftDist >= 0f) leftCm = string.Format("{0:0.0}", leftDist);
                // A gun counts toward leftNearer only when it has a single trigger, both indices
                // were measured, and the left is strictly nearer.
                if (isGun && !several && rightDist >= 0f && leftDist >= 0f && leftDist < rightDist)
                    leftNearer.Add(id);
            }
            else if (isGun)
            {
                noTrigger.Add(id);
            }

            Plugin.Log.LogInfo(string.Format("[holdcheck] {0} \"{1}\" {2}: gloves {3}, wrist meshes left {4} ({5}) right {6} ({7}); ",
                    id, w.displayName, kind, gloves, wristLeft, WristMeshes(h, gl), wristRight, WristMeshes(h, gr))
                + "old rule " + oldPick + ", now " + nowPick + (isChanged ? " CHANGED" : "")
                + "; trigger " + triggerDesc + ", saved pose: right index " + rightCm + " cm, left index " + leftCm + " cm from it");
            rows.Add(string.Join("\t", new[]
            {
                id, w.displayName, kind, gloves,
                string.Format("{0} {1}", wristLeft, WristMeshes(h, gl)),
                string.Format("{0} {1}", wristRight, WristMeshes(h, gr)),
                oldPick, nowPick, isChanged ? "1" : "0", triggerDesc, rightCm, leftCm
            }));
        }

        string summary = string.Format("[holdcheck] {0} weapons ({1} guns), {2} skipped; changed by the gun rule: {3} ({4}); ",
                count, guns, skipped.Count, changed, Listed(changedNames))
            + "guns without a whole, drawn right glove: " + Listed(noRightGlove)
            + "; guns with no trigger found: " + Listed(noTrigger)
            + "; guns whose left index is nearer the trigger in the saved pose: " + Listed(leftNearer);
        Plugin.Log.LogInfo(summary);
        // The TSV is written only for a non-empty path, and File.WriteAllLines replaces any
        // existing file there.
        if (!string.IsNullOrEmpty(tsv))
        {
            File.WriteAllLines(tsv, rows);
            summary = summary + "; written to " + tsv;
        }
        return summary;
    }
}
