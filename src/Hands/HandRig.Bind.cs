/*
 * Binds a newly held item to the VR hands and keeps track of its stray meshes. Bind first undoes
 * every change made for the previous item. It then sorts the new item into one of several cases
 * (dual pistols, free-hand, left-grip, amulet, melee or plain right-hand) from its gloves, type
 * and names, and hides renderers through the shared Hidden set. It also derives itemScale from the
 * holding glove's wrist-to-finger length. For dual pistols, CollectLeftBones sorts the rig's bones
 * into the left gun by barrel ownership or by distance (CloserToLeft), and forces those skinned
 * meshes to update offscreen; the old flags are kept for RestoreDualOffscreen. Renderers not yet
 * known as strays are registered by StartWatch, and FindStrays, called repeatedly, judges them at
 * most once per frame after the wrist has stayed calm long enough.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Input;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands;

internal sealed partial class HandRig : MonoBehaviour {
    /// <summary>
    /// Binds a held item to the hands: undoes everything the previous item set up, then finds
    /// the item's gloves, arm meshes, blade, amulet pivot and stray renderers, and works out the
    /// scale that brings its glove to the player's hand length.
    /// </summary>
    private void Bind(Holdable held) {
        // The previous item's glove renderers leave Hidden here, while itemLeft and itemRight
        // still point at them; once those fields are nulled below, the renderers could no longer
        // be found and would stay hidden.
        foreach (Glove glove in new[] { itemLeft, itemRight }) {
            if (glove?.Renderer != null) Hidden.Remove(glove.Renderer);
        }
        // Puts back the updateWhenOffscreen values that KeepOffscreen recorded for the previous
        // pair of pistols.
        RestoreDualOffscreen();
        GiveBladeBack();
        cached = held;
        arms.Clear();
        ClearBezierArms();
        StopWatching();
        RestoreBoxOffscreen();
        boxPartsOf = null;
        boxItem = null;
        frontItem = null;
        foreach (Renderer r in strays) {
            Hidden.Remove(r);
        }
        strays.Clear();
        remembered.Clear();
        // Both run counters start from zero so that calm frames counted for the previous item
        // don't carry over into FindStrays for this one.
        calmRun = emptyRun = 0;
        handFound = false;
        // Unity's overloaded == makes destroyed renderers compare equal to null, so this drops
        // entries whose objects were destroyed while hidden.
        Hidden.RemoveWhere(r => r == null);
        itemLeft = itemRight = null;
        freeHandItem = gripLeft = amuletItem = otherShown = dualPistols = false;
        leftBones.Clear();
        dualLeftRenderers.Clear();
        leftBarrelLocal = rightBarrelLocal = Quaternion.identity;
        DualSide = WeaponSide.Right;
        ClearDualTriggers();
        GunRecoil.Reset();
        blade = amuletPivot = null;
        itemLayer = -1;
        // With nothing held, the amulet is lowered and reported gone, and every per-item field
        // stays in its cleared state.
        if (held == null) {
            AmuletRaised = false;
            AmuletStow.Gone(null);
            return;
        }

        SkinnedMeshRenderer leftHand = null;
        SkinnedMeshRenderer rightHand = null;
        // Inactive children are included. Meshes named "Arm." something are hidden for good. The
        // hand meshes must match "Hand.L" or "Hand.R" exactly, and the last match of each wins.
        foreach (SkinnedMeshRenderer skinned in held.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            if (skinned.name.StartsWith("Arm.")) {
                arms.Add(skinned);
                Hidden.Add(skinned);
            } else if (skinned.name == "Hand.L") {
                leftHand = skinned;
            } else if (skinned.name == "Hand.R") {
                rightHand = skinned;
            }
        }
        itemLeft = Glove.Find(held.transform, true, leftHand);
        itemRight = Glove.Find(held.transform, false, rightHand);
        bool leftComplete = itemLeft.Complete;
        bool rightComplete = itemRight.Complete;
        StarAndWitness pair = held as StarAndWitness;
        // Dual mode needs all of these: a StarAndWitness, both gloves complete, and both barrels
        // assigned.
        dualPistols = pair != null && leftComplete && rightComplete
            && pair.barrelLeft != null && pair.barrelRight != null;
        // A free-hand item has only its left glove complete, for example left complete and right
        // incomplete on a non-dual item.
        freeHandItem = !dualPistols && !rightComplete && leftComplete;
        bool gun = IsGun(held);
        bool leftGrip = GripsLeft(held, itemLeft, itemRight, gun, out int leftCount, out int rightCount, out bool byFront);
        // A left grip counts only when neither dual nor free-hand mode applies; GripsLeft's counts
        // and byFront are used only in the log line at the end.
        gripLeft = !dualPistols && leftGrip && !freeHandItem;
        // Example: not free-hand and no left grip gives main = itemRight, other = itemLeft; dual
        // mode also lands here but treats both gloves alike.
        Glove main = freeHandItem || gripLeft ? itemLeft : itemRight;
        Glove other = ReferenceEquals(main, itemLeft) ? itemRight : itemLeft;

        // Both gloves stay visible. When both have renderers, itemLayer ends up as the right
        // glove's layer, since the right glove is visited last.
        if (dualPistols) {
            foreach (Glove glove in new[] { itemLeft, itemRight }) {
                if (glove.Renderer != null) {
                    glove.CutSleeve();
                    itemLayer = glove.Renderer.gameObject.layer;
                }
            }
        } else {
            if (main.Renderer != null) {
                main.CutSleeve();
                itemLayer = main.Renderer.gameObject.layer;
            }
            // In single-hand modes the unused glove is hidden.
            if (other.Renderer != null) Hidden.Add(other.Renderer);
        }

        // Capsule meshes are hidden for every item, whatever its kind.
        foreach (MeshRenderer mesh in held.GetComponentsInChildren<MeshRenderer>(true)) {
            if (mesh.name.StartsWith("Capsule")) Hidden.Add(mesh);
        }

        amuletItem = held.name.IndexOf("HoldableAmulet", StringComparison.OrdinalIgnoreCase) >= 0;
        // Any non-amulet item lowers the amulet and passes the new item to AmuletStow.Gone.
        if (!amuletItem) {
            AmuletRaised = false;
            AmuletStow.Gone(held);
        }
        if (amuletItem) {
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true)) {
                Hidden.Add(r);
            }
            foreach (Transform t in held.GetComponentsInChildren<Transform>(true)) {
                // AmuletHangingPivot overwrites whatever was found before it, while AmuletRootBone
                // is taken only while nothing has been found yet, so the hanging pivot wins
                // whenever it exists.
                if (t.name == "AmuletHangingPivot" || amuletPivot == null && t.name == "AmuletRootBone") {
                    amuletPivot = t;
                }
            }
            // The head's yaw at the moment the amulet comes out is kept in amuletYaw.
            amuletYaw = HeadRig.HeadWorldRotation.eulerAngles.y;
            AmuletStow.TakenOut(held);
            SteamVRInput.Haptic(!VRConfig.LeftHanded, 0.07f, 0.55f, 70f, true);
            // buzzAt is set 0.18 s ahead in unscaled time, so a changed time scale does not shift
            // it.
            buzzAt = Time.unscaledTime + 0.18f;
        }

        // A melee weapon's blade is the first non-capsule mesh under the holding glove's wrist.
        Weapon weapon = held as Weapon;
        if (weapon != null && weapon.IsMelee && main.Wrist != null) {
            foreach (MeshRenderer mesh in held.GetComponentsInChildren<MeshRenderer>(true)) {
                if (!mesh.name.StartsWith("Capsule") && mesh.transform.IsChildOf(main.Wrist)) {
                    blade = mesh.transform;
                    break;
                }
            }
        }
        // With a blade, both gloves are hidden, and the blade's parent and local pose are saved;
        // GiveBladeBack runs at the start of the next Bind.
        if (blade != null) {
            foreach (Glove glove in new[] { itemLeft, itemRight }) {
                if (glove?.Renderer != null) Hidden.Add(glove.Renderer);
            }
            bladeHome = blade.parent;
            bladeHomePos = blade.localPosition;
            bladeHomeRot = blade.localRotation;
            bladeHomeScale = blade.localScale;
        }

        // Renderers already known as strays are hidden at once; the rest are watched.
        if (!amuletItem && (blade != null || main.Complete)) {
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true)) {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (IsRigBodyName(r.name)) continue;
                if (blade != null && r.transform.IsChildOf(blade)) continue;
                string key = StrayKey(held, r);
                if (StrayNames.Contains(key)) {
                    strays.Add(r);
                    remembered.Add(r);
                    Hidden.Add(r);
                } else {
                    StartWatch(r, key);
                }
            }
        }

        Transform weaponsRoot = StaticInstance<GameManager>.Instance.PlayerScript.weaponsRoot;
        // The length is measured in weaponsRoot's local space, from the wrist to the middle
        // finger's first joint; it is 0 when the main glove is incomplete.
        float gloveLength = main.Complete
            ? Vector3.Distance(weaponsRoot.InverseTransformPoint(main.Middle1.position), weaponsRoot.InverseTransformPoint(main.Wrist.position))
            : 0f;
        float rootScale = weaponsRoot.parent != null ? Mathf.Abs(weaponsRoot.parent.lossyScale.x) : 1f;
        // Example: a glove length of 0.05 under a parent with x scale 2 is 0.1 in world terms, so
        // itemScale = TargetLength / 0.1. A length of 1e-5 or less leaves the scale at 1 instead
        // of dividing by nearly zero.
        itemScale = gloveLength > 1e-05f ? TargetLength / (gloveLength * rootScale) : 1f;
        // This must come after itemScale and blade are set, because CacheBezierArms widens lines
        // by the scale and treats every arm as arm-like when there is a blade.
        CacheBezierArms(held);

        if (dualPistols) {
            ScaleRoot(weaponsRoot, false);
            ItemDefinition definition = pair.weaponDefinition;
            StarAndWitness prefab = definition?.prefab != null
                ? definition.prefab.GetComponentInChildren<StarAndWitness>(true)
                : null;
            // Each barrel's resting rotation comes from the prefab's StarAndWitness when the
            // definition gives one, and otherwise from the live instance's barrel.
            rightBarrelLocal = prefab != null && prefab.barrelRight != null ? prefab.barrelRight.localRotation : pair.barrelRight.localRotation;
            leftBarrelLocal = prefab != null && prefab.barrelLeft != null ? prefab.barrelLeft.localRotation : pair.barrelLeft.localRotation;
            CollectLeftBones(held, pair);
            // Starts on the right barrel, matching DualSide, which the reset set to Right.
            pair.SetBarrel(WeaponSide.Right);
            Plugin.Log.LogInfo(string.Format("Hands on {0}: dual pistols (left + right gloves, scale {1:0.00}), ", held.name, itemScale)
                + string.Format("bound {0} left bone(s) [{1}].", leftBones.Count,
                    string.Join(", ", leftBones.ConvertAll(b => b != null ? b.name : "?"))));
            return;
        }

        // Builds the log description; the cases are tested in the same order of priority the
        // binding uses: amulet, melee, free hand, left grip, right glove.
        string holding = amuletItem ? "the amulet, floating in front"
            : blade != null ? "melee, its " + blade.name + " in the own weapon hand"
            : freeHandItem ? "held by the free hand"
            : gripLeft ? "held by the left glove (mirrored into the weapon hand)"
            : "held by the right glove";
        string gunNote = gun && !freeHandItem
            ? " (a gun: its trigger hand" + (byFront ? "; the meshes on the wrists alone would have given the left glove, the one on its front" : "") + ")"
            : "";
        Plugin.Log.LogInfo("Hands on " + held.name + ": " + holding + gunNote + ", "
            + string.Format("meshes on the left wrist {0}, right wrist {1}, glove {2:0.000} m, scale {3:0.00}", leftCount, rightCount, gloveLength * rootScale, itemScale)
            + (strays.Count > 0 ? ", hidden as found away from the hand before: " + StrayList() : "")
            + ".");
    }

    private void ClearBezierArms() {
        foreach (HeldBezierArm held in bezierArms) {
            // Only lines that CacheBezierArms widened get their recorded base width back; the
            // others were never changed.
            if (held.Scaled && held.Line != null) {
                held.Line.widthMultiplier = held.BaseWidth;
            }
        }
        bezierArms.Clear();
    }

    /// <summary>
    /// Records every BezierArm of the held item; a world-space line is widened by the item's
    /// scale, and its base width kept so ClearBezierArms can put it back.
    /// </summary>
    private void CacheBezierArms(Holdable held) {
        // The absolute value keeps a mirrored (negative) scale from giving a negative line width.
        float scale = Mathf.Abs(itemScale);
        foreach (BezierArm arm in held.GetComponentsInChildren<BezierArm>(true)) {
            if (arm == null) continue;
            LineRenderer line = arm.lineRenderer;
            // Only world-space lines are widened by hand. A LineRenderer in local space already
            // follows its transform's scale.
            bool scaled = line != null && line.useWorldSpace;
            float baseWidth = line != null ? line.widthMultiplier : 0f;
            if (scaled) {
                line.widthMultiplier = baseWidth * scale;
            }
            // Every bezier arm counts as an arm when the item has a blade; otherwise the arm's or
            // its line's name must contain "arm", in any case.
            bool armLike = blade != null
                || arm.name.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0
                || line != null && line.name.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0;
            Plugin.Log.LogInfo(string.Format("[hands] {0}: bezier line {1}/{2} width {3:0.000}, {4}.",
                held.name, arm.name, line != null ? line.name : "-", baseWidth, armLike ? "hidden as an arm" : "kept"));
            bezierArms.Add(new HeldBezierArm { Arm = arm, Line = line, BaseWidth = baseWidth, Scaled = scaled, ArmLike = armLike });
        }
    }

    private void UpdateBezierArms() {
        foreach (HeldBezierArm held in bezierArms) {
            BezierArm arm = held.Arm;
            // UpdateArm runs only when the arm is active and has its line and all three points.
            if (arm != null && arm.isActiveAndEnabled && arm.lineRenderer != null
                && arm.point1 != null && arm.point2 != null && arm.point3 != null) {
                arm.UpdateArm();
            }
        }
    }

    /// <summary>
    /// Collects the bones of the dual pistols' left gun: the left wrist plus those children of
    /// the rig root (and its parent) that carry the left barrel or sit nearer the left side.
    /// </summary>
    private void CollectLeftBones(Holdable held, StarAndWitness sw) {
        leftBones.Clear();
        HashSet<Transform> seen = new HashSet<Transform>();
        // The seen set makes each bone enter leftBones once, however many routes reach it.
        void AddBone(Transform bone) {
            if (bone != null && seen.Add(bone)) {
                leftBones.Add(bone);
            }
        }

        AddBone(itemLeft.Wrist);
        // The rig root is the left upper arm's parent; when the left glove has no upper arm, it is
        // the first transform named RootBone.
        Transform rootBone = itemLeft.Upper != null ? itemLeft.Upper.parent : null;
        if (rootBone == null) {
            foreach (Transform t in held.GetComponentsInChildren<Transform>(true)) {
                if (t.name == "RootBone") {
                    rootBone = t;
                    break;
                }
            }
        }
        // The root's parent is searched too, unless that parent is the item's own transform.
        Transform rigParent = rootBone != null && rootBone.parent != held.transform ? rootBone.parent : null;
        Renderer[] renderers = held.GetComponentsInChildren<Renderer>(true);
        List<(SkinnedMeshRenderer, Transform, Vector3)> skinnedLinks = new List<(SkinnedMeshRenderer, Transform, Vector3)>();
        foreach (Renderer r in renderers) {
            if (r is SkinnedMeshRenderer skinned && !IsRigBodyName(r.name)) {
                if (DominantBoneTransform(skinned, out Transform bone, out Vector3 point)) {
                    skinnedLinks.Add((skinned, bone, point));
                } else if (skinned.rootBone != null) {
                    // Skinned meshes without a dominant bone are sampled at their bounds centre
                    // when the extents' squared length is at most 1; otherwise they are sampled at
                    // the root bone. Example: extents (0.6, 0.6, 0.6) give 1.08, so the root
                    // bone's position is used.
                    Vector3 at = skinned.bounds.extents.sqrMagnitude <= 1f ? skinned.bounds.center : skinned.rootBone.position;
                    skinnedLinks.Add((skinned, skinned.rootBone, at));
                }
            }
        }

        List<Transform> parents = new List<Transform>(2);
        if (rootBone != null) parents.Add(rootBone);
        if (rigParent != null && rigParent != rootBone) parents.Add(rigParent);
        foreach (Transform parent in parents) {
            for (int i = 0; i < parent.childCount; i++) {
                Transform child = parent.GetChild(i);
                // Skipped: the root itself, both wrists, arm and IK rig bones, and leaf objects
                // that are just a renderer.
                if (child == rootBone || child == itemLeft.Wrist || child == itemRight.Wrist) continue;
                string name = child.name;
                if (name.StartsWith("UpperArm.") || name.StartsWith("IK") || name.StartsWith("FK")
                    || name.StartsWith("PoleVector") || name.StartsWith("Arm.") || name.StartsWith("Hand.")) continue;
                if (child.GetComponent<Renderer>() != null && child.childCount == 0) continue;
                // The right barrel is tested first, so a child holding both barrels stays with the
                // right gun.
                if (sw.barrelRight != null && (sw.barrelRight == child || sw.barrelRight.IsChildOf(child))) continue;
                if (sw.barrelLeft != null && (sw.barrelLeft == child || sw.barrelLeft.IsChildOf(child))) {
                    AddBone(child);
                    continue;
                }
                if (CloserToLeft(child, sw, renderers, skinnedLinks)) {
                    AddBone(child);
                }
            }
        }

        // The left glove's skinned mesh keeps updating offscreen so it keeps following its bones,
        // which are moved apart from the right gun.
        if (itemLeft.Renderer != null) {
            KeepOffscreen(itemLeft.Renderer);
        }
        dualLeftRenderers.Clear();
        // A skinned mesh belongs to the left gun when its linked bone is a left bone or sits under
        // one; those meshes also get offscreen updates.
        foreach ((SkinnedMeshRenderer, Transform, Vector3) link in skinnedLinks) {
            if (link.Item2 == null) continue;
            for (int i = 0; i < leftBones.Count; i++) {
                if (link.Item2 == leftBones[i] || link.Item2.IsChildOf(leftBones[i])) {
                    KeepOffscreen(link.Item1);
                    dualLeftRenderers.Add(link.Item1);
                    break;
                }
            }
        }
        // This second pass adds mesh and skinned renderers whose own transform sits under a left
        // bone, whatever bone the mesh is skinned to.
        foreach (Renderer r in renderers) {
            if (r == null || IsRigBodyName(r.name)) continue;
            if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
            for (int i = 0; i < leftBones.Count; i++) {
                if (r.transform == leftBones[i] || r.transform.IsChildOf(leftBones[i])) {
                    dualLeftRenderers.Add(r);
                    break;
                }
            }
        }
    }

    private void KeepOffscreen(SkinnedMeshRenderer skinned) {
        if (skinned == null) return;
        // When a renderer is already recorded, the first original value is kept, so repeated calls
        // cannot overwrite it with the forced true.
        foreach ((SkinnedMeshRenderer, bool) kept in dualOffscreen) {
            if (kept.Item1 == skinned) return;
        }
        dualOffscreen.Add((skinned, skinned.updateWhenOffscreen));
        skinned.updateWhenOffscreen = true;
    }

    private void RestoreDualOffscreen() {
        foreach ((SkinnedMeshRenderer, bool) kept in dualOffscreen) {
            if (kept.Item1 != null) {
                kept.Item1.updateWhenOffscreen = kept.Item2;
            }
        }
        dualOffscreen.Clear();
    }

    private static bool IsRigBodyName(string name) {
        // A case-sensitive prefix test, so "Hand.L", "Arm.Upper" and "Capsule (1)" all match.
        return name.StartsWith("Hand") || name.StartsWith("Arm") || name.StartsWith("Capsule");
    }

    private static float SideDist(Vector3 point, Transform barrel, Transform wrist) {
        // The distance is to whichever of barrel and wrist is nearer; with both null it stays
        // float.MaxValue.
        float best = float.MaxValue;
        if (barrel != null) best = Mathf.Min(best, Vector3.Distance(point, barrel.position));
        if (wrist != null) best = Mathf.Min(best, Vector3.Distance(point, wrist.position));
        return best;
    }

    /// <summary>
    /// Whether the meshes under a bone sit nearer the left gun than the right one, judged on
    /// the visible meshes when there are any and on all of them otherwise.
    /// </summary>
    private bool CloserToLeft(Transform candidate, StarAndWitness sw, Renderer[] allRenderers,
        List<(SkinnedMeshRenderer, Transform, Vector3)> skinnedLinks) {
        int activeCount = 0;
        int anyCount = 0;
        float activeDiff = 0f;
        float anyDiff = 0f;
        void Sample(Vector3 point, bool active) {
            // A negative diff means nearer the left gun. Example: 0.1 m from the left barrel and
            // 0.3 m from the right wrist gives -0.2.
            float diff = SideDist(point, sw.barrelLeft, itemLeft.Wrist) - SideDist(point, sw.barrelRight, itemRight.Wrist);
            anyCount++;
            anyDiff += diff;
            if (active) {
                activeCount++;
                activeDiff += diff;
            }
        }

        foreach ((SkinnedMeshRenderer, Transform, Vector3) link in skinnedLinks) {
            if (link.Item2 != null && (link.Item2 == candidate || link.Item2.IsChildOf(candidate))) {
                Sample(link.Item3, link.Item1.gameObject.activeInHierarchy && link.Item1.enabled);
            }
        }
        foreach (Renderer r in allRenderers) {
            // Plain renderers under the candidate are sampled at their mesh bounds centre in world
            // space, or at their transform when they have no mesh.
            if (r == null || IsRigBodyName(r.name) || r is SkinnedMeshRenderer || !r.transform.IsChildOf(candidate)) continue;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            Vector3 center = filter != null && filter.sharedMesh != null
                ? r.transform.TransformPoint(filter.sharedMesh.bounds.center)
                : r.transform.position;
            Sample(center, r.gameObject.activeInHierarchy && r.enabled);
        }
        // Visible samples decide when there are any. Otherwise all samples decide, and a candidate
        // with no samples is not left.
        if (activeCount > 0) return activeDiff < 0f;
        return anyCount > 0 && anyDiff < 0f;
    }

    private static string StrayKey(Holdable held, Renderer r) {
        string itemName = held.name;
        // Any exception while reading the weapon definition is swallowed, and the item's own name
        // is used instead.
        try {
            Weapon weapon = held as Weapon;
            if (weapon != null && weapon.weaponDefinition != null) {
                itemName = weapon.weaponDefinition.name;
            }
        } catch {
        }
        Transform parent = r.transform.parent;
        // Example: weapon "Pistol", parent "Body", renderer "Sight" as third sibling gives
        // "Pistol/Body/Sight:2". A renderer without a parent gets an empty middle part.
        return string.Format("{0}/{1}/{2}:{3}", itemName, parent != null ? parent.name : "", r.name, r.transform.GetSiblingIndex());
    }

    private string StrayList() {
        return string.Join(", ", strays.ConvertAll(r => r != null ? r.name : "?"));
    }

    private Watch StartWatch(Renderer r, string key) {
        // Since records the frame the watch starts. A skinned mesh is forced to update offscreen,
        // with its old flag kept in Offscreen, and is located by its root bone; a plain mesh keeps
        // its shared mesh for Posed.
        Watch watch = new Watch { R = r, Key = key, Since = Time.frameCount };
        Transform anchor = r.transform;
        if (r is SkinnedMeshRenderer skinned) {
            watch.Offscreen = skinned.updateWhenOffscreen;
            skinned.updateWhenOffscreen = true;
            watch.Bones = skinned.bones;
            if (skinned.rootBone != null) anchor = skinned.rootBone;
        } else {
            MeshFilter filter = r.GetComponent<MeshFilter>();
            watch.Mesh = filter != null ? filter.sharedMesh : null;
        }
        // With dual pistols, sitting under either wrist counts as on the wrist; otherwise only the
        // holding wrist does.
        if (dualPistols) {
            watch.OnWrist = itemLeft?.Wrist != null && anchor.IsChildOf(itemLeft.Wrist)
                || itemRight?.Wrist != null && anchor.IsChildOf(itemRight.Wrist);
        } else {
            Transform wrist = HoldingWrist();
            watch.OnWrist = wrist != null && anchor.IsChildOf(wrist);
        }
        watched.Add(watch);
        return watch;
    }

    /// <summary>
    /// The world-space bounds of a watched mesh as posed: its bone positions for a skinned
    /// mesh, its mesh bounds transformed for a plain one.
    /// </summary>
    private static bool Posed(Watch w, out Bounds bounds) {
        bounds = default(Bounds);
        // A non-null bone array always takes this path, even when it is empty; all-null or empty
        // bones give false.
        if (w.Bones != null) {
            bool any = false;
            foreach (Transform bone in w.Bones) {
                if (bone == null) continue;
                // The first live bone starts a zero-size box, and each later bone widens it.
                if (any) {
                    bounds.Encapsulate(bone.position);
                } else {
                    bounds = new Bounds(bone.position, Vector3.zero);
                    any = true;
                }
            }
            return any;
        }
        if (w.Mesh == null) return false;
        Matrix4x4 m = w.R.transform.localToWorldMatrix;
        Bounds local = w.Mesh.bounds;
        Vector3 e = local.extents;
        // Each world extent is the sum of the local extents weighted by the absolute matrix
        // entries, giving an axis-aligned box around the transformed mesh box; for example, a 90°
        // turn about Y swaps the x and z extents.
        Vector3 extents = new Vector3(
            Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
            Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
            Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
        bounds = new Bounds(m.MultiplyPoint3x4(local.center), 2f * extents);
        return true;
    }

    private void FindStrays(Holdable held, bool placed) {
        int frame = Time.frameCount;
        Transform wrist = HoldingWrist();
        // Throwables count only when they sit in the weapon hand, not the free hand and not as a
        // blade.
        bool throwable = held is ThrowableWeapon && !freeHandItem && blade == null;
        if (throwable && wrist != null) {
            HideForNow(held, wrist.position);
        }
        // Judging goes on while any watch is open, or while remembered strays exist and the hand
        // has not yet been found.
        if (watched.Count > 0 || remembered.Count > 0 && !handFound) {
            // judgedFrame limits judging to once per frame, so calmRun counts frames rather than
            // calls.
            if (frame != judgedFrame) {
                judgedFrame = frame;
                // Calm requires a wrist and a placed hand, and for throwables a hand at rest; a
                // frame that isn't calm resets the run and passes Vector3.zero instead of a wrist
                // position.
                bool calm = wrist != null && placed && (!throwable || Throwing.HandAtRest);
                calmRun = calm ? calmRun + 1 : 0;
                // The final flag turns true only once CalmFrames calm frames have run in a row.
                Judge(held, calm ? wrist.position : Vector3.zero, throwable, calm && calmRun >= CalmFrames, frame);
            }
        }
        // Every call adds the known strays back to Hidden, skipping any that were destroyed.
        foreach (Renderer r in strays) {
            if (r != null) Hidden.Add(r);
        }
    }
}
