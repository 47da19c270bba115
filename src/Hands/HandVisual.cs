/*
 * Glove finds one side of a glove model's bones by their name suffix, gives the hand's frame from
 * the wrist and knuckles, and can collapse the sleeve mesh into the wrist. FingerRig takes the
 * pose at construction as rest, recording each finger's bone rotations and angles, and its bend
 * axis, in the wrist's frame. Apply then sets the finger bones from five 0..1 curl values,
 * relative to the wrist's current rotation, so curls follow the hand. If the glove lacks the bones
 * Frame needs, FingerRig records nothing and Apply leaves the fingers alone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SulfurVR.Hands
{
    // One side of a glove model: its arm and finger bones, found by their ".L"/".R" names,
    // and the cut that pins its sleeve into the wrist.
    internal sealed class Glove
    {
        /// <summary>
        /// The side whose suffix the bones were looked up with.
        /// </summary>
        public readonly bool ModelLeft;
        public Transform Wrist;
        public Transform Fore;
        public Transform Upper;
        public Transform Index1;
        public Transform Middle1;
        public Transform Middle2;
        public Transform Little1;
        public SkinnedMeshRenderer Renderer;
        /// <summary>
        /// CutSleeve works only once per glove.
        /// </summary>
        private bool cut;
        // thumb, index, middle, ring, little: the bones each has, root first
        public readonly Transform[][] Fingers = new Transform[5][];

        private Glove(bool left)
        {
            ModelLeft = left;
        }

        /// <summary>
        /// The bones Frame needs; fingers and arm bones may be missing.
        /// </summary>
        public bool Complete => Wrist != null && Index1 != null && Middle1 != null && Little1 != null;

        public static Glove Find(Transform root, bool left, SkinnedMeshRenderer renderer)
        {
            string suffix = left ? ".L" : ".R";
            var g = new Glove(left) { Renderer = renderer };
            var byName = new Dictionary<string, Transform>();
            // Looks up a base name plus this side's suffix; null when absent.
            Transform B(string n) => byName.TryGetValue(n + suffix, out Transform found) ? found : null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.EndsWith(suffix) && !byName.ContainsKey(t.name)) byName[t.name] = t;
            g.Wrist = B("Wrist");
            g.Fore = B("ForeArm");
            g.Upper = B("UpperArm");
            g.Index1 = B("Index.01");
            g.Middle1 = B("Middle.01");
            g.Middle2 = B("Middle.02");
            g.Little1 = B("Little.01");
            // Chain drops missing bones, so a finger's array may be short or empty but never null.
            g.Fingers[0] = Chain(B("Thumb.01"), B("Thumb.02"), B("Thumb.03"));
            g.Fingers[1] = Chain(B("Index.01"), B("Index.02"), B("Index.03"));
            g.Fingers[2] = Chain(B("Middle.01"), B("Middle.02"), B("Middle.03"));
            g.Fingers[3] = Chain(B("Ring.01"), B("Ring.02"), B("Ring.03"));
            g.Fingers[4] = Chain(B("Little.01"), B("Little.02"), B("Little.03"));
            return g;
        }

        private static Transform[] Chain(params Transform[] t)
        {
            var list = new List<Transform>();
            foreach (Transform x in t) if (x != null) list.Add(x);
            return list.ToArray();
        }

        // The hand's own frame: f from the wrist to the middle knuckle, s across the knuckles,
        // n the palm's normal (mirrored for the left hand), L the wrist-to-knuckle length.
        public bool Frame(bool visualLeft, out Vector3 f, out Vector3 s, out Vector3 n, out float L)
        {
            f = s = n = Vector3.zero;
            L = 0f;
            if (!Complete) return false;
            Vector3 wrist = Wrist.position;
            f = Middle1.position - wrist;
            L = f.magnitude;
            // Wrist and middle knuckle at one point give no direction.
            if (L < 1e-05f) return false;
            f /= L;
            s = (Index1.position - Little1.position).normalized;
            // The cross order is swapped by side, so n keeps the same relation to the palm on both
            // hands.
            n = (visualLeft ? Vector3.Cross(f, s) : Vector3.Cross(s, f)).normalized;
            // s is rebuilt from n and f, so the three axes are orthonormal. On both sides this
            // gives the index-to-little direction with its part along f removed.
            s = Vector3.Cross(n, f) * (visualLeft ? 1f : -1f);
            return true;
        }

        private bool IsSleeveBone(Transform b)
        {
            // The wrist and anything below it are never cut; every ancestor of the wrist always
            // is.
            if (b == Wrist || b.IsChildOf(Wrist)) return false;
            if (Wrist.IsChildOf(b)) return true;
            string nm = b.name;
            // Other bones are judged by name: finger names are kept, and arm-like names are cut.
            if (nm.StartsWith("Wrist") || nm.StartsWith("Thumb") || nm.StartsWith("Index") || nm.StartsWith("Middle")
                || nm.StartsWith("Ring") || nm.StartsWith("Little")) return false;
            return nm.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("shoulder", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("clav", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("elbow", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("sleeve", StringComparison.OrdinalIgnoreCase) >= 0
                || nm.IndexOf("bicep", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Every arm bone of the renderer is swapped for a tiny pin at the wrist, so the sleeve
        // collapses into it and only the hand is drawn.
        public void CutSleeve()
        {
            if (cut || Renderer == null || Wrist == null) return;
            cut = true;
            Transform pin = new GameObject("SulfurVR sleeve pin").transform;
            pin.SetParent(Wrist, false);
            pin.localPosition = Vector3.zero;
            pin.localRotation = Quaternion.identity;
            // Vertices weighted to a near-zero-scale pin shrink to a point at the wrist.
            pin.localScale = Vector3.one * 1e-05f;
            Transform[] bones = Renderer.bones;
            int pinned = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                Transform b = bones[i];
                if (b == null || !IsSleeveBone(b)) continue;
                bones[i] = pin;
                pinned++;
            }
            // The edited array has to be assigned back for the renderer to use it.
            Renderer.bones = bones;
            Plugin.Log.LogInfo($"Sleeve cut on {Renderer.name} ({pinned} arm bone(s) pinned into the wrist).");
        }
    }

    // Curls a glove's fingers: each finger bends about one axis in the wrist's frame, from its
    // rest pose toward a fist, the thumb less far.
    internal sealed class FingerRig
    {
        private readonly Glove g;
        private readonly Vector3[] axis = new Vector3[5];
        private readonly Quaternion[][] rest = new Quaternion[5][];
        private readonly float[][] restAngle = new float[5][];

        public FingerRig(Glove glove, bool visualLeft)
        {
            g = glove;
            // If the frame fails, rest stays null and Apply skips every finger.
            if (!g.Frame(visualLeft, out Vector3 f, out _, out Vector3 n, out _)) return;
            // Rest rotations, directions and axes are stored wrist-local, so they stay valid as
            // the wrist moves.
            Quaternion toWrist = Quaternion.Inverse(g.Wrist.rotation);
            Vector3 forward = toWrist * f;
            Vector3 palm = toWrist * -n;
            for (int i = 0; i < 5; i++)
            {
                Transform[] bones = g.Fingers[i];
                rest[i] = new Quaternion[bones.Length];
                restAngle[i] = new float[bones.Length];
                if (bones.Length == 0) continue;
                var dir = new Vector3[bones.Length];
                for (int j = 0; j < bones.Length; j++)
                {
                    // A bone's direction points to the next bone. The last bone carries the
                    // previous direction through the rotation between the two bones, and a lone
                    // bone uses the hand's forward.
                    if (j + 1 < bones.Length)
                        dir[j] = toWrist * (bones[j + 1].position - bones[j].position).normalized;
                    else if (j > 0)
                        dir[j] = toWrist * (bones[j].rotation * (Quaternion.Inverse(bones[j - 1].rotation) * (g.Wrist.rotation * dir[j - 1])));
                    else
                        dir[j] = forward;
                    rest[i][j] = toWrist * bones[j].rotation;
                }
                // The thumb bends about its own root direction; the other fingers bend about the
                // hand's forward.
                Vector3 along = i == 0 ? dir[0] : forward;
                Vector3 ax = Vector3.Cross(along, palm).normalized;
                // A 10 deg test turn decides the sign, so a positive angle always bends toward the
                // palm.
                if (Vector3.Dot(Quaternion.AngleAxis(10f, ax) * along, palm) < Vector3.Dot(along, palm)) ax = -ax;
                axis[i] = ax;
                for (int j = 0; j < bones.Length; j++)
                    restAngle[i][j] = i == 0 ? 0f
                        : Vector3.SignedAngle(Vector3.ProjectOnPlane(forward, ax), Vector3.ProjectOnPlane(dir[j], ax), ax);
            }
        }

        // curls: thumb, index, middle, ring, little, each 0 (open) to 1 (fist)
        public void Apply(float[] curls)
        {
            Quaternion wrist = g.Wrist.rotation;
            for (int i = 0; i < 5; i++)
            {
                Transform[] bones = g.Fingers[i];
                if (bones.Length == 0 || rest[i] == null) continue;
                float curl = Mathf.Clamp01(curls[i]);
                float bend = 0f;
                // Bends add up along the finger, and subtracting the rest angle turns each bone
                // from its own rest pose. Example: index at curl 0.5 gives 40, then 40 + 51.5 =
                // 91.5, then 91.5 + 34 = 125.5 deg. At curl 0 the fingers keep a slight 8 deg per
                // joint.
                for (int j = 0; j < bones.Length && j < 3; j++)
                {
                    bend += Mathf.Lerp(i == 0 ? 0f : 8f, MaxBend[i][j], curl);
                    float turn = bend - restAngle[i][j];
                    // Rotations are rebuilt from the wrist's current rotation every call, so
                    // nothing accumulates between frames.
                    bones[j].rotation = wrist * (Quaternion.AngleAxis(turn, axis[i]) * rest[i][j]);
                }
            }
        }

        /// <summary>
        /// Degrees each joint bends at a full fist, thumb first, root joint first.
        /// </summary>
        private static readonly float[][] MaxBend =
        {
            new[] { 25f, 40f, 30f },
            new[] { 72f, 95f, 60f },
            new[] { 75f, 98f, 62f },
            new[] { 75f, 98f, 62f },
            new[] { 72f, 95f, 60f },
        };
    }
}
