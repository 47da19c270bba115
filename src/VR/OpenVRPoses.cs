/*
 * Fetches device poses from the OpenVR compositor's GetLastPoses into two static arrays and caches
 * them per Unity frame, so any number of queries in one frame cost a single compositor call. Get
 * and GetVelocity both call Refresh first and then read only the render-pose array at the given
 * device index. They convert OpenVR's right-handed values to Unity's left-handed axes by negating
 * z terms. Head is Get for device index 0.
 */
using Valve.VR;
using UnityEngine;

namespace SulfurVR.VR
{
    // Side channel to the SteamVR compositor: last-frame device poses, refreshed at most
    // once per Unity frame.
    internal static class OpenVRPoses
    {
        private static readonly TrackedDevicePose_t[] render = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
        private static readonly TrackedDevicePose_t[] game = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
        /// <summary>
        /// Starts at -1 so the first Refresh always fetches, because Time.frameCount is never
        /// negative.
        /// </summary>
        private static int lastFrame = -1;

        public static bool Refresh()
        {
            if (lastFrame == Time.frameCount) return true;

            var comp = OpenVR.Compositor;
            // On a null compositor or any error, lastFrame is left unchanged, so the next call in
            // the same frame tries again instead of returning stale cached data.
            if (comp == null || comp.GetLastPoses(render, game) != EVRCompositorError.None) return false;

            lastFrame = Time.frameCount;
            return true;
        }

        // Device to AbsoluteTracking converted to Unity.
        public static bool Get(uint index, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            // The index bound is checked before indexing. On any failure the outputs stay zero and
            // identity.
            if (index >= OpenVR.k_unMaxTrackedDeviceCount || !Refresh()) return false;

            var p = render[index];
            if (!p.bPoseIsValid) return false;

            ToUnity(p.mDeviceToAbsoluteTracking, out pos, out rot);
            return true;
        }

        public static bool GetVelocity(uint index, out Vector3 velocity, out Vector3 angular)
        {
            velocity = angular = Vector3.zero;
            if (index >= OpenVR.k_unMaxTrackedDeviceCount || !Refresh()) return false;

            var p = render[index];
            if (!p.bPoseIsValid) return false;

            velocity = new Vector3(p.vVelocity.v0, p.vVelocity.v1, -p.vVelocity.v2);
            // Mirroring z negates the z part of a linear vector but the x and y parts of an
            // angular (axial) vector.
            angular = new Vector3(-p.vAngularVelocity.v0, -p.vAngularVelocity.v1, p.vAngularVelocity.v2);
            return true;
        }

        public static bool Head(out Vector3 pos, out Quaternion rot) => Get(0, out pos, out rot);

        public static void ToUnity(HmdMatrix34_t p, out Vector3 pos, out Quaternion rot)
        {
            // m3, m7 and m11 are the translation column. The forward vector is the negated third
            // basis column, because OpenVR looks down -Z. The up vector is the second column. All
            // three then get their z mirrored.
            pos = new Vector3(p.m3, p.m7, -p.m11);
            var fwd = new Vector3(-p.m2, -p.m6, p.m10);
            var up = new Vector3(p.m1, p.m5, -p.m9);
            // A degenerate basis falls back to identity.
            rot = fwd.sqrMagnitude > 0f && up.sqrMagnitude > 0f
                ? Quaternion.LookRotation(fwd, up)
                : Quaternion.identity;
        }
    }
}
