/*
 * Plays back a motion.csv written by SessionRecorder, driven by a "replay" dev command. Load
 * parses rows into a static Frame list, finding columns by header name. Seek and Update move index
 * to the last frame at or before the playback time, with no interpolation between frames. While
 * active, Head returns the recorded head pose and Apply overwrites SteamVRInput's hand poses,
 * skeletal flags and curls from the current frame. All state is static and shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SulfurVR.Input;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Dev;

/// <summary>
/// Plays a recorded session's tracking back into the game by feeding it the
/// same head, hand and curl values at the same times as the recording.
/// </summary>
internal sealed class SessionReplay : MonoBehaviour
{
    private static readonly List<Frame> frames = new List<Frame>();
    private static bool active, playing;
    /// <summary>
    /// end is float.MaxValue when no end time is given, so playback runs to the last frame and
    /// stays there.
    /// </summary>
    private static float time, end, speed = 1f;
    private static int index;

    void Awake()
        => DevCommands.Register("replay", a =>
        {
            if (a.Length == 0) throw new Exception("replay load <path> | replay <t0> [t1] [speed] | replay hold <t> | replay off");
            switch (a[0])
            {
                // The remaining arguments are rejoined with spaces so a path containing spaces
                // survives the split.
                case "load": return Load(string.Join(" ", a, 1, a.Length - 1));
                case "off": active = playing = false; HeadRig.Instance?.Recenter(); return "replay off";
                // hold seeks, then Begin activates playback with playing false, so Update never
                // advances and the same frame is fed continuously.
                case "hold":
                    Seek(Num(a[1]));
                    playing = false;
                    Begin();
                    return $"holding {time:0.00} s";
                case "info": return $"{frames.Count} frames, active {active}, playing {playing}, at {time:0.00} s";
            }
            // Any other first word is a start time. For example, "replay 12 20 0.5" plays from 12
            // s to 20 s at half speed.
            Seek(Num(a[0]));
            end = a.Length > 1 ? Num(a[1]) : float.MaxValue;
            speed = a.Length > 2 ? Num(a[2]) : 1f;
            playing = true;
            Begin();
            return $"playing from {time:0.00} s";
        });

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Begin()
    {
        if (frames.Count == 0) throw new Exception("nothing loaded");
        active = true;
        HeadRig.Instance?.Recenter();
    }

    static string Load(string path)
    {
        if (Directory.Exists(path)) path = Path.Combine(path, "motion.csv");
        frames.Clear();
        index = 0;
        using (var r = new StreamReader(path))
        {
            // The header becomes a name-to-index map, so columns are found by name rather than by
            // position.
            var head = r.ReadLine().Split(',');
            var col = new Dictionary<string, int>();
            for (int i = 0; i < head.Length; i++) col[head[i]] = i;
            // Older recordings without curl columns still load; their frames keep skeletal flags
            // false and all curls at zero.
            bool curls = col.ContainsKey("lsk");
            string line;
            while ((line = r.ReadLine()) != null)
            {
                var s = line.Split(',');
                float F(string c) => float.Parse(s[col[c]], CultureInfo.InvariantCulture);
                // Rows shorter than the header, such as a last line cut off by a crash, are
                // skipped before any field is parsed.
                if (s.Length < head.Length) continue;
                var f = new Frame
                {
                    T = F("t"), HV = s[col["hv"]] == "1", LV = s[col["lv"]] == "1", RV = s[col["rv"]] == "1",
                    H = new Vector3(F("hx"), F("hy"), F("hz")), HQ = new Quaternion(F("hqx"), F("hqy"), F("hqz"), F("hqw")),
                    L = new Vector3(F("lx"), F("ly"), F("lz")), LQ = new Quaternion(F("lqx"), F("lqy"), F("lqz"), F("lqw")),
                    R = new Vector3(F("rx"), F("ry"), F("rz")), RQ = new Quaternion(F("rqx"), F("rqy"), F("rqz"), F("rqw")),
                    LC = new float[5], RC = new float[5]
                };
                if (curls)
                {
                    f.LS = s[col["lsk"]] == "1";
                    f.RS = s[col["rsk"]] == "1";
                    for (int i = 0; i < 5; i++) { f.LC[i] = F("lc" + i); f.RC[i] = F("rc" + i); }
                }
                frames.Add(f);
            }
        }
        // Reports the frame count and the last frame's time in whole seconds.
        return $"loaded {frames.Count} frames ({(frames.Count > 0 ? frames[frames.Count - 1].T : 0f):0} s) from {path}";
    }

    static void Seek(float t)
    {
        time = t;
        index = 0;
        while (index < frames.Count - 1 && frames[index + 1].T <= t) index++;
    }

    void Update()
    {
        if (!active || !playing) return;
        // The index only moves forward here; going back in time needs Seek.
        time += Time.unscaledDeltaTime * speed;
        // Reaching end clamps time and stops playback but keeps it active, so the final frame
        // keeps being fed.
        if (time >= end) { time = end; playing = false; }
        while (index < frames.Count - 1 && frames[index + 1].T <= time) index++;
    }

    public static bool Head(out Vector3 pos, out Quaternion rot)
    {
        pos = Vector3.zero;
        rot = Quaternion.identity;
        // Returns false, with a zero position and identity rotation, when replay is off, nothing
        // is loaded, or the recorded head was invalid.
        if (!active || frames.Count == 0 || !frames[index].HV) return false;
        pos = frames[index].H;
        rot = frames[index].HQ;
        return true;
    }

    public static void Apply()
    {
        if (!active || frames.Count == 0) return;
        var f = frames[index];
        SteamVRInput.LeftHand = new SteamVRInput.HandPose { Valid = f.LV, Position = f.L, Rotation = f.LQ };
        SteamVRInput.RightHand = new SteamVRInput.HandPose { Valid = f.RV, Position = f.R, Rotation = f.RQ };
        SteamVRInput.SkeletalLeft = f.LS;
        SteamVRInput.SkeletalRight = f.RS;
        // Skeletal frame data is not recorded, so it is reset to default.
        SteamVRInput.SkelFrameLeft = default;
        SteamVRInput.SkelFrameRight = default;
        // The curls are copied into SteamVRInput's existing arrays rather than replacing those
        // arrays.
        Array.Copy(f.LC, SteamVRInput.CurlLeft, 5);
        Array.Copy(f.RC, SteamVRInput.CurlRight, 5);
    }

    private struct Frame
    {
        public float T;
        public bool HV, LV, RV, LS, RS;
        public Vector3 H, L, R;
        public Quaternion HQ, LQ, RQ;
        public float[] LC, RC;
    }
}
