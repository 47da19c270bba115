using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SulfurVR.Hands;

/// <summary>
/// A wooden rosary worn as a bracelet at the weapon hand: 21 small beads as one mesh on a circle, and a cross where the
/// 22nd bead would be. It sits at the heel of the palm, faces down the hand's length and is scaled to the hand's breadth;
/// a roll-in lets the beads appear one after another.
/// </summary>
internal sealed class RosaryBracelet
{
    const int Count = 22;
    const float BeadScale = 0.75f;
    const float CrossScale = 0.8f;
    const float RS = 0.03528f;          // the bead circle's radius along Y, in metres
    const float RN = 0.028419998f;      // and along Z
    readonly Transform root, cross, singles;
    readonly GameObject combined;
    readonly Transform[] beads;                      // each single bead for the roll-in, home orientations in place
    readonly List<GameObject> parts;

    /// <summary>The beads share one mesh and material; the cross is given in parts that share one material.
    /// <paramref name="crossFlip"/> turns the cross model.</summary>
    public RosaryBracelet(Mesh bead, Material beadMat, IEnumerable<KeyValuePair<string, Mesh>> crossParts, Material crossMat, Quaternion crossFlip)
    {
        parts = new List<GameObject>();
        appear = 1f;
        // Values no real input matches, so the first Place always sets the layer, the cross's turn
        // and the scale.
        layer = -1;
        crossHand = -1;
        unit = -1f;
        GameObject rootGo = new GameObject("SulfurVR Rosary Bracelet");
        Object.DontDestroyOnLoad(rootGo);
        root = rootGo.transform;
        singles = new GameObject("Beads appearing").transform;
        singles.SetParent(root, false);
        // beads[0] stays null: its place belongs to the cross, and every loop over beads starts at
        // 1.
        beads = new Transform[Count];
        // 21 small beads in one mesh; the place of bead 0 is left for the cross
        var combine = new CombineInstance[Count - 1];
        for (int i = 1; i < Count; i++)
        {
            float a = i * Mathf.PI * 2 / Count;
            Vector3 p = new Vector3(0, Mathf.Cos(a) * RS, Mathf.Sin(a) * RN);
            // This is the ellipse's tangent at a; the bead's X axis is laid along it, so each bead
            // follows the string.
            Vector3 outward = new Vector3(0, -Mathf.Sin(a) * RS, Mathf.Cos(a) * RN).normalized;
            Quaternion turn = Quaternion.FromToRotation(Vector3.right, outward);
            Transform t = Part("Bead", bead, beadMat, singles);
            t.localPosition = p;
            t.localRotation = turn;
            t.localScale = Vector3.one * BeadScale;
            beads[i] = t;
            // Same position, turn and scale as the single bead, so swapping between the two shows
            // no jump.
            combine[i - 1] = new CombineInstance { mesh = bead, transform = Matrix4x4.TRS(p, turn, Vector3.one * BeadScale) };
        }
        var all = new Mesh { name = "SulfurVR Bracelet Beads" };
        // Submeshes merge into one because the renderer carries a single material.
        all.CombineMeshes(combine, true, true);
        all.RecalculateBounds();
        all.hideFlags = HideFlags.DontUnloadUnusedAsset;
        combined = Part("Beads", all, beadMat, root).gameObject;
        cross = new GameObject("Cross").transform;
        cross.SetParent(root, false);
        cross.localPosition = new Vector3(0, 0.03724f, 0);   // just past the bead circle, where bead 0 would be
        Transform model = new GameObject("Model").transform;
        model.SetParent(cross, false);
        model.localRotation = crossFlip;
        foreach (var part in crossParts) Part(part.Key, part.Value, crossMat, model);
        // Built whole, then hidden until Place shows it.
        Settle();
        rootGo.SetActive(false);
    }

    Transform Part(string name, Mesh mesh, Material mat, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        // Every renderer is listed here so a layer change in Place reaches them all.
        parts.Add(go);
        return go.transform;
    }

    /// <summary>Starts the roll-in: the single beads show and appear one after another, the cross growing with them.</summary>
    public void RollIn()
    {
        appear = 0;
        combined.SetActive(false);
        singles.gameObject.SetActive(true);
    }

    /// <summary>Back to the whole rosary: the one bead mesh shown and the cross at full size.</summary>
    void Settle()
    {
        appear = 1;
        singles.gameObject.SetActive(false);
        combined.SetActive(true);
        cross.localScale = Vector3.one * CrossScale;
    }

    /// <summary>Whether the bracelet was shown on the last <see cref="Place"/>.</summary>
    public bool Shown { get; private set; }
    int layer, crossHand;
    float appear, unit;

    /// <summary>Shows the bracelet at the weapon hand's palm when wanted, on the hand's layer, and runs the roll-in.</summary>
    public void Place(bool want, int handLayer, float dt)
    {
        // These starting values only satisfy definite assignment: when want or Enabled is false
        // the call is skipped, and show is then false, so nothing reads them.
        Vector3 mid = Vector3.zero, side = Vector3.forward, along = Vector3.up;
        float diameter = 0.098f;
        var show = want && Enabled && HandRig.WeaponPalm(out mid, out side, out along, out diameter);
        Shown = show;
        if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
        if (!show) return;
        // A negative layer keeps the last one.
        if (handLayer != layer && handLayer >= 0)
        {
            layer = handLayer;
            foreach (var p in parts) if (p != null) p.layer = layer;
        }
        bool left = VRConfig.LeftHanded;
        // the ring's up stands square to the palm, so the hand's twist carries the cross round
        Vector3 normal = (left ? Vector3.Cross(along, side) : Vector3.Cross(side, along)).normalized;
        // at the heel of the palm, a little past its edge
        Vector3 heel = mid - side * (0.5f * diameter) + along * (0.15f * diameter);
        // In all, the root sits 0.57 diameters back along side and 0.15 along the hand: for a
        // 0.098 m hand, 55.9 mm and 14.7 mm. Local Z runs along the hand and local Y along the
        // normal, the plane the beads lie in.
        root.SetPositionAndRotation(heel - side * (0.07f * diameter), Quaternion.LookRotation(along, normal));
        // Scale 1 at a breadth of 0.098 m, the size the radii and cross offset are set for; 0.0882
        // m gives 0.9.
        float tp = diameter / 0.098f;
        if (!Mathf.Approximately(tp, unit)) { unit = tp; root.localScale = Vector3.one * tp; }
        int side2 = left ? 1 : 0;
        if (side2 != crossHand)
        {
            crossHand = side2;
            // The cross looks down toward the ring's centre, its top to -X for a right hand and +X
            // for a left one. Set again only when handedness changes.
            cross.localRotation = Quaternion.LookRotation(Vector3.down, new Vector3(left ? 1 : -1, 0, 0));
        }

        // The roll-in advances only while shown, so a hidden bracelet resumes where it stopped.
        if (appear >= 1) return;
        // A full roll-in takes 0.22 s of dt.
        appear = Mathf.MoveTowards(appear, 1, dt / 0.22f);
        if (appear >= 1) { Settle(); return; }
        // Bead i starts at appear = i/33 and grows over 0.133 more; bead 21 is full near 0.77,
        // about 0.17 s in. The rest holds still until Settle swaps in the combined mesh.
        for (int i = 1; i < Count; i++)                      // each bead grows in after the one before it
            beads[i].localScale = Vector3.one * (BeadScale * Mathf.Clamp01((appear * 1.5f - (float)i / Count) * 5));
        // Full at appear 0.25, about 55 ms in.
        cross.localScale = Vector3.one * (CrossScale * Mathf.Clamp01(appear * 4));
    }

    /// <summary>Whether the bracelet may show at all.</summary>
    public static bool Enabled = true;
}
