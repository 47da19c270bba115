using System.Collections.Generic;
using UnityEngine;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Input;
using SulfurVR.VR;

namespace SulfurVR.Hands;

internal sealed partial class HandRig : MonoBehaviour
{
    /// <summary>
    /// The point the free hand holds the gun by, in world space. Once the game's own off-hand
    /// glove has sat on the gun's front for ten frames in a row (outside reloads, inspections
    /// and the first moments after a draw), that spot is learned for the gun and used from then
    /// on; until then a default point a little ahead of and under the holding wrist is used.
    /// gameGlove is true when the learned point is returned.
    /// </summary>
    internal static bool SupportPoint(out Vector3 point, out bool gameGlove)
    {
        point = Vector3.zero;
        gameGlove = false;
        var inst = Instance;
        if (!GunFrame(out var origin, out var frame))
            return false;
        // Keyed by the held item.
        if (frontItem != inst.cached)
        {
            frontItem = inst.cached;
            frontKey = GunKey(inst.cached);
            frontSince = Time.unscaledTime;
            frontRun = 0;
            frontLook = 0;
            frontVeto = OneHandedGun(inst.cached);
            // A vetoed gun ignores any stored point. On a miss, TryGetValue leaves frontLocal at
            // zero until a point is learned.
            frontGame = !frontVeto && FrontByGun.TryGetValue(frontKey, out frontLocal);
        }
        var fwd = frame * Vector3.forward;
        var up = frame * Vector3.up;
        // Distances are divided by this scale so the limits stay in human-hand units. With a hand
        // drawn twice as long as HumanHand, a glove 0.4 m ahead reads as 0.2.
        var scale = TargetLength / HumanHand;
        // Runs once per frame, so the glove is read and frontRun counts frames, not calls, when
        // SupportPoint is called several times in a frame.
        if (frontFrame != Time.frameCount)
        {
            frontFrame = Time.frameCount;
            var glove = inst.OtherGlove;
            var busy = inst.cached is Weapon { isReloading: true } or { IsInspecting: true }
                || Time.unscaledTime - frontSince < FrontGrace;
            if (glove is { Complete: true } && glove.Frame(
                !VRConfig.LeftHanded, out var ahead, out var dir, out var grip, out var len))
            {
                var at = glove.Wrist.position + ahead * (0.5f * len)
                    - grip * (NearEyes * len) - origin;
                // the glove's place is kept once a frame for the report, whether or not it counts
                lookAhead = Vector3.Dot(at, fwd) / scale;
                dir = Vector3.ProjectOnPlane(at, fwd);
                lookOff = dir.magnitude / scale;
                lookDist = at.magnitude / scale;
                frontLook = busy ? 2 : 1;
                // busy frames are looked at but not counted
                if (!busy)
                {
                    if (lookAhead > FrontAhead && lookDist < FrontReach && lookOff < FrontOff)
                    {
                        // Capped at 10, so the count cannot grow without end on a long hold.
                        if (frontRun < FrontFrames) frontRun++;
                        // Before anything is learned, ten frames in a row are needed. Once a gun
                        // is known as two-handed, every qualifying frame refreshes the point at
                        // once. A vetoed gun never learns.
                        if (!frontVeto && (frontRun >= FrontFrames || frontGame))
                        {
                            // Kept in the gun's frame so the point follows the gun as it turns.
                            frontLocal = Quaternion.Inverse(frame) * at;
                            if (!frontGame)
                            {
                                Plugin.Log.LogInfo($"[twohand] {inst.cached.name}: the game holds it with two hands (its off-hand glove on the front, {at.magnitude * 100f:0} cm ahead of the holding wrist).");
                                // Makes GunBox measure again on its next call rather than keep the
                                // box from before the gun counted as two-handed.
                                boxAt = 0f;
                            }
                            frontGame = true;
                            FrontByGun[frontKey] = frontLocal;
                        }
                    }
                    else
                        frontRun = 0;
                }
            }
            else
                frontLook = 0;
        }
        // The learned point first.
        if (frontGame)
        {
            point = origin + frame * frontLocal;
            gameGlove = true;
            return true;
        }
        // otherwise a default point ahead of and a little under the holding wrist
        point = origin + fwd * (FrontOff * scale) - up * (0.03f * scale);
        return true;
    }

    /// <summary>
    /// What the two-hand logic makes of the held gun right now, as a sentence for the log.
    /// kind: 0 one-handed, 1 braced (learned two-handed), 2 one-handed but the glove is ahead
    /// and only somewhat past the limits, 3 one-handed by the gun's type, -1 no gun held.
    /// </summary>
    internal static string FrontReport(out int kind)
    {
        kind = -1;
        var inst = Instance;
        if (inst == null || !HoldsGun) return "no gun held";
        string rig = "?";
        // Left at "?" when the held item is not a weapon or its definition cannot be read.
        try { rig = GunTypeText(((Weapon)inst.cached).weaponDefinition); } catch { }
        string look = frontLook == 0
            ? "its off-hand glove not seen (none, or not whole)"
            : $"its off-hand glove {lookAhead * 100f:0} cm ahead of the holding wrist, "
              + $"{lookOff * 100f:0} cm off the gun's line, "
              + $"{lookDist * 100f:0} cm from it{(frontLook == 2 ? " (busy: reload, inspection or draw)" : "")}, {frontRun} frames in a row";
        // Near means within 0.3 m past the reach limit and 0.15 m past the offset limit, while
        // failing at least one of them.
        bool near = frontLook > 0 && lookAhead > FrontAhead
            && lookDist < FrontReach + 0.3f && lookOff < FrontOff + 0.15f
            && (lookDist >= FrontReach || lookOff >= FrontOff);
        string plan;
        // The type veto is checked first, so a vetoed gun reports kind 3 even with its glove on
        // the front.
        if (frontVeto)
        {
            kind = 3;
            plan = $"one-handed: the game plans one hand for its type, never braced"
                   + (frontRun >= FrontFrames ? " (its glove is on the front all the same)" : "");
        }
        else if (frontGame)
        {
            kind = 1;
            plan = "braced when both hands hold it (the game holds it with two hands)";
        }
        else if (near)
        {
            kind = 2;
            plan = $"one-handed, TO CHECK: its glove is ahead but past the limits "
                   + $"({FrontReach * 100f:0} cm from the wrist, {FrontOff * 100f:0} cm off the line)";
        }
        else
        {
            kind = 0;
            plan = "one-handed (the free hand only rests on it)";
        }
        return $"{inst.cached.name} ({rig}): {look}; {plan}.";
    }

    /// <summary>
    /// The holding wrist and the frame the gun is drawn in. False with no gun held, or before
    /// the holding glove is whole.
    /// </summary>
    internal static bool GunFrame(out Vector3 origin, out Quaternion frame)
    {
        origin = Vector3.zero;
        frame = Quaternion.identity;
        var inst = Instance;
        if (inst == null || !HoldsGun) return false;
        var glove = inst.gripLeft ? inst.itemLeft : inst.itemRight;
        if (glove == null || !glove.Complete) return false;
        origin = glove.Wrist.position;
        frame = Quaternion.LookRotation(
            Drawn(inst.cached.transform, Vector3.forward),
            Drawn(inst.cached.transform, Vector3.up));
        return true;
    }

    /// <summary>
    /// The gun's drawable parts, boxed in the frame GunFrame gives. The measure is kept for half
    /// a second, or a twentieth of one while skinned parts are still waiting to be readable.
    /// False when nothing measurable, or with no gun.
    /// </summary>
    internal static bool GunBox(out Vector3 origin, out Quaternion frame, out Bounds b)
    {
        b = default;
        if (!GunFrame(out origin, out frame)) return false;
        var held = Instance.cached;
        // Measured again when the held item changes or the timer runs out.
        if (boxItem != held || Time.unscaledTime >= boxAt)
        {
            boxItem = held;
            boxOk = MeasureBox(held, origin, frame, out box, out var waiting);
            // Example: with a skinned part waiting, the box is redone 0.05 s later, otherwise
            // after 0.5 s.
            boxAt = Time.unscaledTime + (waiting ? 0.05f : 0.5f);
        }
        b = box;
        return boxOk;
    }

    /// <summary>
    /// The last measure's source counts, for logging: where the gun's box comes from.
    /// </summary>
    internal static string BoxSources =>
        $"{boxPlain} plain meshes, {boxBoned} skinned by bone, {boxLive} skinned by drawn bounds, "
        + $"{boxCarried} parts left out (on the off-hand glove)";

    /// <summary>
    /// The held gun's drawable parts: every mesh or skinned mesh renderer under it except those
    /// named as hands, arms or capsules.
    /// </summary>
    private static void FindBoxParts(Holdable held)
    {
        boxPartsOf = held;
        boxPartList.Clear();
        // Inactive children are included. Whether a part is active is checked at measure time
        // instead.
        foreach (var r in held.GetComponentsInChildren<Renderer>(true))
        {
            if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            var n = r.name;
            if (n.StartsWith("Hand") || n.StartsWith("Arm") || n.StartsWith("Capsule")) continue;
            var part = new BoxPart { R = r };
            if (r is SkinnedMeshRenderer sk)
            {
                part.S = sk;
                part.Bones = sk.bones;
                part.Set = BonesOf(sk.sharedMesh);
            }
            else
            {
                var filter = r.GetComponent<MeshFilter>();
                part.Mesh = filter != null ? filter.sharedMesh : null;
                if (part.Mesh == null) continue;
            }
            boxPartList.Add(part);
        }
    }

    /// <summary>
    /// The mesh's vertices boxed by the first bone each is tied to, in bone space. null on an
    /// unreadable or unweighted mesh; asked once and kept.
    /// </summary>
    private static BoneBoxes BonesOf(Mesh mesh)
    {
        // Returns before the cache, so an unreadable mesh is checked again on every call.
        if (mesh == null || !mesh.isReadable) return null;
        if (BoneBoxCache.TryGetValue(mesh, out var got)) return got;
        got = null;
        try
        {
            var binds = mesh.bindposes;
            var verts = mesh.vertices;
            var weights = mesh.boneWeights;
            // Needs one weight per vertex. Otherwise the mesh gets no boxes.
            if (binds != null && binds.Length > 0 && weights != null && weights.Length == verts.Length)
            {
                got = new BoneBoxes { Boxes = new Bounds[binds.Length], Has = new bool[binds.Length] };
                for (int i = 0; i < verts.Length; i++)
                {
                    // Only the first bone index is used, whatever the other weights are.
                    int bo = weights[i].boneIndex0;
                    if (bo < 0 || bo >= binds.Length) continue;
                    // The bindpose takes the vertex from mesh space into its bone's space.
                    var p = binds[bo].MultiplyPoint3x4(verts[i]);
                    if (got.Has[bo]) got.Boxes[bo].Encapsulate(p);
                    else { got.Boxes[bo] = new Bounds(p, Vector3.zero); got.Has[bo] = true; got.Count++; }
                }
                if (got.Count == 0) got = null;
            }
        }
        catch { got = null; }
        BoneBoxCache[mesh] = got;
        return got;
    }

    /// <summary>
    /// Turns offscreen updating back off on the skinned parts that were switched on for measuring.
    /// </summary>
    private static void RestoreBoxOffscreen()
    {
        foreach (var s in boxOffscreen)
            if (s != null) s.updateWhenOffscreen = false;
        boxOffscreen.Clear();
    }

    /// <summary>
    /// Boxes the gun's parts in its own frame: plain meshes by their mesh bounds, skinned parts
    /// by their per-bone boxes, and skinned parts without readable bones by their drawn bounds
    /// (after switching them to update offscreen, which makes the caller measure again soon).
    /// Parts under the off-hand glove are counted as carried and left out.
    /// </summary>
    private static bool MeasureBox(Holdable held, Vector3 origin, Quaternion frame,
        out Bounds b, out bool waiting)
    {
        b = default;
        waiting = false;
        bool any = false;
        var acc = new Bounds();
        // The part list is only rebuilt when the held item changes.
        if (boxPartsOf != held) FindBoxParts(held);
        var inv = Quaternion.Inverse(frame);
        var glove = Instance.OtherGlove;
        Transform other = glove != null && glove.Complete ? glove.Wrist : null;
        var braced = frontItem == held && frontGame && !frontVeto;
        bool Vet(Vector3 w)
        {
            if (!Inside(w)) return false;
            var d = inv * (w - origin);
            if (!any) { acc = new Bounds(d, Vector3.zero); any = true; }
            else acc.Encapsulate(d);
            return true;
        }
        // Vet's window test, without adding the point to the box
        bool Inside(Vector3 w)
        {
            var d = inv * (w - origin);
            // Only points inside this window around the wrist, in meters in the gun's frame,
            // count. Anything further is taken as not part of the gun.
            return !(d.x < -0.35f || d.x > 0.25f || d.y < -0.22f || d.y > 0.5f
                || d.z < -0.8f || d.z > 0.9f);
        }
        // the eight corners of a box carried by a matrix
        void VetMatrixBox(Matrix4x4 mtx, Bounds mesh)
        {
            var c = mesh.center;
            var e = mesh.extents;
            // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 gives (+x, -y,
            // +z).
            for (int i = 0; i < 8; i++)
                Vet(mtx.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        }
        boxCarried = 0; boxLive = 0; boxBoned = 0; boxPlain = 0;
        foreach (var part in boxPartList)
        {
            var r = part.R;
            if (r == null || !r.enabled || r.forceRenderingOff
                || !r.gameObject.activeInHierarchy || Hidden.Contains(r)) continue;
            if (part.Mesh != null)
            {
                // a part on the other glove is the other hand, not the weapon
                if (other != null && r.transform.IsChildOf(other))
                {
                    var cm = r.localToWorldMatrix.MultiplyPoint3x4(part.Mesh.bounds.center);
                    // Counted as carried only when its centre lies inside the window. Otherwise it
                    // falls through and is boxed like any other part.
                    if (Inside(cm)) { boxCarried++; continue; }
                }
                VetMatrixBox(r.localToWorldMatrix, part.Mesh.bounds);
                boxPlain++;
            }
            else if (part.Set != null)
            {
                // Guards against the bindpose count and the renderer's bone list differing in
                // length.
                int n = Mathf.Min(part.Set.Boxes.Length, part.Bones.Length);
                int mine = 0;
                for (int i = 0; i < n; i++)
                {
                    var bone = part.Bones[i];
                    if (!part.Set.Has[i] || bone == null) continue;
                    if (other != null && bone.IsChildOf(other))
                    {
                        var m = bone.localToWorldMatrix;
                        if (Inside(m.MultiplyPoint3x4(part.Set.Boxes[i].center))) continue;
                    }
                    VetMatrixBox(bone.localToWorldMatrix, part.Set.Boxes[i]);
                    mine++;
                }
                // A skinned part with no bone left after the glove check is counted as carried.
                if (mine > 0) boxBoned++;
                else boxCarried++;
            }
            else if (!part.S.updateWhenOffscreen)
            {
                // The first time a part is seen, offscreen updating is switched on and it is left
                // out. Setting waiting brings the next measure within 0.05 s, when its drawn
                // bounds should be current.
                part.S.updateWhenOffscreen = true;
                boxOffscreen.Add(part.S);
                waiting = true;
            }
            else
            {
                var bounds = r.bounds;
                // drawn bounds this large are not a gun part
                if (bounds.size.sqrMagnitude > 2.25f) continue;
                var bone = part.S.rootBone != null ? part.S.rootBone : r.transform;
                if (other != null && bone.IsChildOf(other) && Inside(bounds.center))
                    boxCarried++;
                else
                {
                    // Drawn bounds are already in world space, so no matrix is applied.
                    VetMatrixBox(Matrix4x4.identity, bounds);
                    boxLive++;
                }
            }
        }
        b = acc;
        // False when no point fell inside the window, even if parts were found.
        return any;
    }

    /// <summary>
    /// The named hand's palm: half a hand along the fingers from the wrist, a little off the
    /// palm's face.
    /// </summary>
    internal static bool Palm(bool left, out Vector3 palm)
    {
        palm = Vector3.zero;
        var len = TargetLength;
        if (!HandTarget(left, len, out var wrist, out var f, out var n))
            return false;
        // The same palm formula is used by WeaponPalm and by the glove point in SupportPoint.
        palm = wrist + f * (0.5f * len) - n * (NearEyes * len);
        return true;
    }

    /// <summary>
    /// Fakes the free hand's controller so that its palm lands on `point`, kept in the weapon
    /// hand's frame.
    /// </summary>
    internal static void SetFakeSupport(Vector3 point, string what = "on the gun's front")
    {
        bool left = VRConfig.LeftHanded;
        FakePose(left, false, out var p, out var q);
        var inv = Quaternion.Inverse(q);
        FakeSupportLocal = inv * (point - p);
        // less the free hand's own palm offset
        if (Palm(!left, out var palm))
            FakeSupportLocal = (FakeSupportLocal ?? default) - inv * (palm - point);
        Plugin.Log.LogInfo($"[twohand] fake free hand {what}, its controller {FakeSupportLocal!.Value * 100f:F0} cm from the weapon hand's (in its frame).");
    }

    /// <summary>
    /// The off-hand glove, shown while the gun is held with two hands and the game's glove is
    /// on it, or during a reload while that glove is near the holding wrist; hidden otherwise.
    /// </summary>
    private bool ShowOther(Holdable held)
    {
        var glove = OtherGlove;
        var on = false;
        if (TwoHand.Holding && gunPlaced && glove != null && glove.Complete
            && glove.Renderer != null)
        {
            var scale = TargetLength / HumanHand;
            on = TwoHand.GameGlove
                || (held is Weapon { isReloading: true }
                    && GripWrist != null
                    && (glove.Wrist.position - GripWrist.position).sqrMagnitude < 0.16f * scale * scale);
        }
        // The hidden set only changes when showing flips, not every frame.
        if (on != otherShown)
        {
            otherShown = on;
            if (on)
            {
                glove.CutSleeve();
                Hidden.Remove(glove.Renderer);
            }
            else if (glove?.Renderer != null)
                Hidden.Add(glove.Renderer);
        }
        // Forced on every frame the glove should show, not only when the state changes.
        if (on && !glove.Renderer.enabled) glove.Renderer.enabled = true;
        return on;
    }

    private bool SupportPose(bool left, out Vector3 wrist, out Vector3 f, out Vector3 n)
    {
        wrist = n = f = Vector3.zero;
        if (cached == null || !SupportPoint(out var point, out _)) return false;
        // The free hand reaches the support point from its own side of the gun.
        var q = AimFrame(cached);
        var fwd = q * Vector3.forward;
        var up = q * Vector3.up;
        var right = q * Vector3.right;
        // The free hand comes from its own side. For a left free hand, the fingers point forward
        // and to the right.
        var dir = left ? right : -right;
        // 0.8 and 0.6 give a unit vector before any normalizing, so the fingers lean about 37° off
        // the gun's line.
        var f2 = (fwd * 0.8f + dir * 0.6f).normalized;
        var n2 = Vector3.ProjectOnPlane(-up * 0.8f - dir * 0.6f, f2).normalized;
        var len = own.Length;
        // This reverses the palm formula, so the palm, half a hand along the fingers, lands on the
        // point.
        wrist = point - f2 * (0.5f * len) + n2 * (NearEyes * len);
        f = f2;
        n = n2;
        return true;
    }

    private void BuildOwn()
    {
        // A failed build is not retried for 2 seconds.
        nextOwnTry = Time.unscaledTime + 2f;
        var old = own;
        own = OwnHands.TryBuild(TargetLength);
        if (own != null) ownLength = TargetLength;
        // A rebuild replaces the old hands: a blade on them goes back first.
        if (own != null && old != null) { GiveBladeBack(); Destroy(old.Right.Wrist.root.gameObject); }
    }

    private bool PlaceOwn(bool left)
    {
        // The free hand goes to the support pose while the gun is held with two hands and the
        // game's off-hand glove is not shown.
        if (left != VRConfig.LeftHanded && TwoHand.Holding && gunPlaced && !otherShown
            && SupportPose(left, out var wrist, out var f2, out var n2))
        {
            own.Place(left, wrist, f2, n2, SupportCurls);
            return true;
        }
        if (!HandTarget(left, own.Length, out var hand, out var f, out var n))
            return false;
        var curl = Curls(left);
        // The weapon hand holding a blade closes into a fist.
        if (blade != null && cached != null && left == VRConfig.LeftHanded)
        {
            // Floors of 0.55 for the thumb and 0.8 for the others. Max keeps any tracked curl that
            // is already tighter.
            for (int i = 0; i < 5; i++)
                fist[i] = Mathf.Max(curl[i], i == 0 ? 0.55f : 0.8f);
            curl = fist;
        }
        own.Place(left, hand, f, n, curl);
        return true;
    }

    /// <summary>
    /// The named hand's finger curls: the tracked finger curls where the skeleton is available,
    /// otherwise made from the grip squeeze and the aim or fire trigger.
    /// </summary>
    private static float[] Curls(bool left)
    {
        if (left ? SteamVRInput.SkeletalLeft : SteamVRInput.SkeletalRight)
            return left ? SteamVRInput.CurlLeft : SteamVRInput.CurlRight;
        // The left index follows Aim and the right index follows Fire.
        var squeeze = left ? SteamVRInput.Aim : SteamVRInput.Fire;
        var grip = left ? SteamVRInput.SqueezeLeft : SteamVRInput.SqueezeRight;
        // thumb, index, middle, ring, little
        curlBuf[0] = 0.35f + 0.5f * grip;                // thumb
        curlBuf[1] = 0.15f + 0.85f * squeeze;            // index on the trigger
        // Example: at full grip the thumb is 0.85 and the other three are 1.0. With no grip they
        // are 0.35 and 0.2. The buffer is shared, so callers must not keep it across calls.
        curlBuf[2] = curlBuf[3] = curlBuf[4] = 0.2f + 0.8f * grip;
        return curlBuf;
    }

    /// <summary>
    /// The weapon hand's palm and axes, and the hand length used.
    /// </summary>
    public static bool WeaponPalm(out Vector3 palm, out Vector3 f, out Vector3 n, out float len)
    {
        len = TargetLength;
        palm = Vector3.zero;
        if (!HandTarget(VRConfig.LeftHanded, len, out var wrist, out f, out n))
            return false;
        palm = wrist + f * (0.5f * len) - n * (NearEyes * len);
        return true;
    }

    /// <summary>
    /// The wrist and the two hand axes (f into the fingers, n across the palm) for the named
    /// hand, and the hand length used.
    /// </summary>
    internal static bool HandFrame(bool left, out Vector3 wrist, out Vector3 f, out Vector3 n, out float len)
    {
        len = TargetLength;
        return HandTarget(left, len, out wrist, out f, out n);
    }

    private static bool HandTarget(bool left, float len,
        out Vector3 wrist, out Vector3 f, out Vector3 n)
    {
        wrist = f = n = Vector3.zero;
        // The tracked hand skeleton's wrist and axes, where the runtime gives them.
        var skel = left ? SteamVRInput.SkelFrameLeft : SteamVRInput.SkelFrameRight;
        if (skel.Valid)
        {
            // LookRotation puts N on forward and F on up, and the next two lines read them back.
            HeadRig.TrackingToWorld(skel.Wrist, Quaternion.LookRotation(skel.N, skel.F),
                out wrist, out var q);
            f = q * Vector3.up;
            n = q * Vector3.forward;
            return true;
        }
        if (!Controller(left, out var c, out var r)) return false;
        // The fingers' axis is the controller's forward pitched by GripPitch degrees about its x
        // axis.
        f = r * Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f) * Vector3.forward;
        n = r * (left ? Vector3.left : Vector3.right);
        // The offsets are in MinSeed units, with the sideways one mirrored for the left hand.
        var at = new Vector3(VRConfig.GripRight.Value * (left ? -MinSeed : MinSeed),
            VRConfig.GripUp.Value * MinSeed, VRConfig.GripForward.Value * MinSeed);
        var grip = c + r * at;
        // The wrist sits 0.45 of a hand back along the fingers from the grip point and PalmReach
        // of a hand along n.
        wrist = grip - f * (0.45f * len) + n * (PalmReach * len);
        return true;
    }
}
