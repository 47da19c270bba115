/*
 * Builds a hidden, scaled copy of one character's hand rig and poses it from tracked wrists.
 * TryBuild finds a root that holds both Hand.L and Hand.R skinned meshes, clones their shared bone
 * hierarchy, strips it down to Transforms, and binds new renderers to the cloned bones by name
 * path through Copy and Map. Once both gloves check out, it cuts the sleeves, scales the rig so
 * the left glove's wrist-to-knuckle length matches the target, and builds the finger rigs. Callers
 * then use SetLayer, Show, Near and Place, which need TryBuild to have returned an instance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace SulfurVR.Hands;

// A hidden copy of the game's hand rig, scaled to the requested wrist-to-knuckle length and posed from tracked wrists.
internal sealed class OwnHands
{
    public Glove Left, Right;
    private FingerRig leftFingers, rightFingers;
    private Transform rig;

    public float Length;

    public static OwnHands TryBuild(float targetLength)
    {
        // Pick one character that holds both hand meshes, preferring assets outside any loaded scene.
        var set = Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>()
            .Where(r => r != null && r.sharedMesh != null && (r.name == "Hand.L" || r.name == "Hand.R"))
            .GroupBy(r => r.transform.root)
            .Where(g => g.Any(r => r.name == "Hand.L") && g.Any(r => r.name == "Hand.R"))
            .OrderBy(g => g.Key.gameObject.scene.IsValid() ? 1 : 0)
            .FirstOrDefault();
        // No single root holds both hand meshes, so there is nothing to build from.
        if (set == null) return null;

        var srcL = set.First(r => r.name == "Hand.L");
        var srcR = set.First(r => r.name == "Hand.R");

        var srcTop = RigTop(srcR);
        // Both renderers must hang under the same top bone, because only that one hierarchy is
        // cloned.
        if (srcTop == null || RigTop(srcL) != srcTop) return null;

        var own = new OwnHands();

        // Copy the bone hierarchy wholesale so every bone of the source maps to the same path in the copy.
        own.rig = Object.Instantiate(srcTop.gameObject).transform;
        own.rig.name = "SulfurVR Hands";
        Object.DontDestroyOnLoad(own.rig.gameObject);

        // Only Transforms are kept, so the clone carries none of the source's scripts or
        // renderers; Copy adds fresh renderers after this loop.
        foreach (var c in own.rig.GetComponentsInChildren<Component>(true))
            if (c is not Transform) Object.Destroy(c);
        // The rig is parked far below the play area until Near moves it.
        own.rig.position = new Vector3(0, -9000, 0);
        own.rig.rotation = Quaternion.identity;

        own.Left = Glove.Find(own.rig, true, Copy(srcL, srcTop, own.rig));
        own.Right = Glove.Find(own.rig, false, Copy(srcR, srcTop, own.rig));
        if (!own.Left.Complete || !own.Right.Complete)
        {
            Object.Destroy(own.rig.gameObject);
            return null;
        }

        own.Left.CutSleeve();
        own.Right.CutSleeve();

        own.Left.Frame(true, out _, out _, out _, out var gloveLength);
        // Example: a 0.08 m glove with a 0.10 m target scales the rig by 1.25; the Max keeps a
        // zero length from dividing by zero.
        own.rig.localScale *= targetLength / Mathf.Max(gloveLength, 0.0001f);
        own.Length = targetLength;

        own.leftFingers = new FingerRig(own.Left, true);
        own.rightFingers = new FingerRig(own.Right, false);

        Plugin.Log.LogInfo($"Own hands built from {set.Key.name} (glove {gloveLength:0.000} m wrist to knuckles, scaled to {targetLength:0.000}).");
        return own;
    }

    private static Transform RigTop(SkinnedMeshRenderer r)
    {
        var bone = r.rootBone != null ? r.rootBone : r.bones.FirstOrDefault(x => x != null);
        if (bone == null) return null;
        // Climbs from the bone until its parent is the character root or null, giving the highest
        // bone below the root.
        for (var top = r.transform.root; bone.parent != null && bone.parent != top; bone = bone.parent) { }
        return bone;
    }

    private static SkinnedMeshRenderer Copy(SkinnedMeshRenderer src, Transform srcTop, Transform dstTop)
    {
        var go = new GameObject(src.name);
        go.transform.SetParent(dstTop, false);
        var copy = go.AddComponent<SkinnedMeshRenderer>();
        copy.sharedMesh = src.sharedMesh;
        copy.sharedMaterials = src.sharedMaterials;
        // Bones that cannot be found by path in the clone become null.
        copy.bones = src.bones.Select(b => Map(b, srcTop, dstTop)).ToArray();
        copy.rootBone = Map(src.rootBone, srcTop, dstTop);
        copy.updateWhenOffscreen = true;
        copy.quality = src.quality;
        copy.shadowCastingMode = ShadowCastingMode.Off;
        go.layer = src.gameObject.layer;
        return copy;
    }

    private static Transform Map(Transform b, Transform srcTop, Transform dstTop)
    {
        if (b == null) return null;
        if (b == srcTop) return dstTop;
        var path = new List<string>();
        // Example: a bone at srcTop/Spine/Arm/Hand yields "Spine/Arm/Hand", which is then looked
        // up under dstTop.
        for (var t = b; t != null && t != srcTop; t = t.parent) path.Insert(0, t.name);
        return dstTop.Find(string.Join("/", path));
    }

    public void SetLayer(int layer)
    {
        // Only the left layer is checked; the right one is set alongside it.
        if (Left.Renderer.gameObject.layer == layer) return;
        Left.Renderer.gameObject.layer = layer;
        Right.Renderer.gameObject.layer = layer;
    }

    public void Show(bool left, bool right)
    {
        if (Left.Renderer.enabled != left) Left.Renderer.enabled = left;
        if (Right.Renderer.enabled != right) Right.Renderer.enabled = right;
    }

    public void Near(Vector3 p)
    {
        // Moves only when more than 0.1 m away, since 0.01 is the squared distance.
        if ((rig.position - p).sqrMagnitude > 0.01f) rig.position = p;
    }

    public void Place(bool left, Vector3 wrist, Vector3 f, Vector3 n, float[] curls)
    {
        var glove = left ? Left : Right;
        var fingers = left ? leftFingers : rightFingers;
        // Nothing is posed when the glove's frame cannot be computed.
        if (!glove.Frame(left, out var gf, out _, out var gn, out _)) return;
        var inv = Quaternion.Inverse(glove.Wrist.rotation);
        // The glove's own forward and normal, expressed in wrist-local space; the next line
        // cancels this so those directions land on the tracked f and n.
        var yaw = Quaternion.LookRotation(inv * gn, inv * gf);
        glove.Wrist.SetPositionAndRotation(wrist, Quaternion.LookRotation(n, f) * Quaternion.Inverse(yaw));
        fingers.Apply(curls);
    }
}
