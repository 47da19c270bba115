/*
 * Records a VR play session into a folder under the BepInEx root named by the local start time.
 * Each Update appends one motion.csv row with head, hand, stick, trigger, button and finger-curl
 * state. About once a second a perf.csv row records frame rate, worst frame time and OpenVR
 * compositor timing. Holding sprint and crouch together adds a numbered flag: a screenshot, a line
 * of game state and VR settings in flags.txt, a scene dump text and the VR UI texture. Any
 * exception in Start or Update goes through Fail, which closes both writers and ends recording; on
 * quit the writers are closed and BepInEx's log is copied in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using SulfurVR.Hands;
using SulfurVR.Input;
using SulfurVR.UI;
using SulfurVR.VR;
using Valve.VR;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace SulfurVR.Dev;

/// <summary>
/// The whole session: motion at full rate, a frame profile once a second,
/// and L3 + R3 drops a marker with a screenshot and the settings at that
/// moment. Stops recording if a file can't be written.
/// </summary>
internal sealed class SessionRecorder : MonoBehaviour
{
    /// <summary>
    /// Every number goes through this culture so decimals always use '.', which never collides with
    /// the ',' column separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private string dir;
    private StreamWriter motion;
    private StreamWriter perf;
    private float start;
    private float nextPerf;
    private float nextFlush;
    private int frames;
    /// <summary>
    /// Numbers the flags; the two-digit format keeps flag-01, flag-02 and so on in name order.
    /// </summary>
    private int flags;
    private float worstDt;
    /// <summary>
    /// Set only by Fail and never cleared, so one write error ends recording for the rest of the
    /// session.
    /// </summary>
    private bool failed;
    private bool boundsShown;
    private float nextBounds;
    /// <summary>
    /// Starts ten seconds back so the very first flag passes the one-second gap check in Update.
    /// </summary>
    private float lastFlag = -10f;

    void Start()
    {
        try
        {
            dir = Path.Combine(Paths.BepInExRootPath, "SulfurVR-sessions",
                              DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            Directory.CreateDirectory(dir);
            // No byte-order mark, so SessionReplay reads the first header name as plain "t". The
            // large buffer suits one row per frame; Update flushes every two seconds to bound what
            // a crash can lose.
            motion = new StreamWriter(Path.Combine(dir, "motion.csv"), false, new UTF8Encoding(false), 64 * 1024);
            // The column order must match the order Update appends values in; SessionReplay looks
            // columns up by these names.
            motion.WriteLine("t,dt,state,held,"
                             + "hv,hx,hy,hz,hqx,hqy,hqz,hqw,"
                             + "lv,lx,ly,lz,lqx,lqy,lqz,lqw,"
                             + "rv,rx,ry,rz,rqx,rqy,rqz,rqw,"
                             + "mx,my,tx,ty,fire,aim,buttons,"
                             + "lsk,lc0,lc1,lc2,lc3,lc4,rsk,rc0,rc1,rc2,rc3,rc4,lheld,rheld");
            // GPU time, dropped and mispresented frames come from OpenVR's frame timing;
            // Unity only sees the CPU side.
            perf = new StreamWriter(Path.Combine(dir, "perf.csv"), false, new UTF8Encoding(false), 4096);
            perf.WriteLine("t,fps,worst_ms,gpu_ms,dropped_total,mispresented_total,state");
            start = Time.unscaledTime;
            // The first perf row lands one second in; nextFlush starts at zero, so the first
            // Update also flushes both header lines.
            nextPerf = start + 1f;
            Plugin.Log.LogInfo($"Session recording to {dir} (L3 + R3 marks a moment).");
        }
        catch (Exception e) { Fail(e); }
    }

    void Fail(Exception e)
    {
        failed = true;
        Plugin.Log.LogWarning("Session recorder stopped: " + e.Message);
        // Disposal errors are swallowed so Fail cannot throw out of the catch blocks that call it.
        try { motion?.Dispose(); perf?.Dispose(); } catch { }
        motion = perf = null;
    }

    void Update()
    {
        // motion is null if Start failed before opening it or after the writers were closed on
        // quit.
        if (failed || motion == null) return;
        try
        {
            // Unscaled time keeps the timeline running while the game is paused or time is slowed.
            float t = Time.unscaledTime - start;
            float dt = Time.unscaledDeltaTime;
            var gm = StaticInstance<GameManager>.Instance;
            string state = gm != null ? gm.gameState.ToString() : "-";
            var held = HandRig.Held;

            var sb = new StringBuilder(320);
            // Commas in the held object's name become spaces so the row keeps its column count.
            sb.Append(F(t)).Append(',').Append(F(dt)).Append(',').Append(state).Append(',')
              .Append(held != null ? held.name.Replace(",", " ") : "-");
            bool hv = OpenVRPoses.Head(out var hp, out var hq);
            // Each Pose call fills one header group (hv..hqw, lv..lqw, rv..rqw) in that order.
            Pose(sb, hv, hp, hq);
            Pose(sb, SteamVRInput.LeftHand.Valid, SteamVRInput.LeftHand.Position, SteamVRInput.LeftHand.Rotation);
            Pose(sb, SteamVRInput.RightHand.Valid, SteamVRInput.RightHand.Position, SteamVRInput.RightHand.Rotation);
            sb.Append(',').Append(F(SteamVRInput.Move.x)).Append(',').Append(F(SteamVRInput.Move.y))
              .Append(',').Append(F(SteamVRInput.Turn.x)).Append(',').Append(F(SteamVRInput.Turn.y))
              .Append(',').Append(F(SteamVRInput.Fire)).Append(',').Append(F(SteamVRInput.Aim))
              .Append(',').Append(Buttons());
            Curls(sb, SteamVRInput.SkeletalLeft, SteamVRInput.CurlLeft);
            Curls(sb, SteamVRInput.SkeletalRight, SteamVRInput.CurlRight);
            sb.Append(',').Append(SteamVRInput.LeftHeld ? '1' : '0').Append(',')
              .Append(SteamVRInput.RightHeld ? '1' : '0');
            motion.WriteLine(sb.ToString());
            WatchBounds(t);

            // frames and worstDt accumulate over the current one-second window and are reset by
            // WritePerf.
            frames++;
            worstDt = Mathf.Max(worstDt, dt);
            if (Time.unscaledTime >= nextPerf) WritePerf(t, state);
            if (Time.unscaledTime >= nextFlush)
            {
                nextFlush = Time.unscaledTime + 2f;
                motion.Flush();
                perf.Flush();
            }

            // Both buttons must be down and at least one must report Pressed, so holding the pair
            // does not flag every frame; the one-second gap also stops a second flag straight
            // after the first.
            if (SteamVRInput.Sprint.Down && SteamVRInput.Crouch.Down
                && (SteamVRInput.Sprint.Pressed || SteamVRInput.Crouch.Pressed)
                && Time.unscaledTime - lastFlag > 1f)
                Flag(t, state, gm, held);
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 1.23456 becomes 1.2346 and 2.0 becomes 2.
    /// </summary>
    static string F(float v) => v.ToString("0.####", Inv);

    /// <summary>
    /// Eight columns: the validity flag, position x, y, z, then rotation x, y, z, w. Values are
    /// written even when the flag is 0.
    /// </summary>
    static void Pose(StringBuilder sb, bool valid, Vector3 p, Quaternion q)
    {
        sb.Append(',').Append(valid ? '1' : '0');
        sb.Append(',').Append(F(p.x)).Append(',').Append(F(p.y)).Append(',').Append(F(p.z));
        sb.Append(',').Append(F(q.x)).Append(',').Append(F(q.y)).Append(',').Append(F(q.z)).Append(',').Append(F(q.w));
    }

    /// <summary>
    /// Six columns: the skeletal flag, then c[0] to c[4], so the array must hold at least five
    /// entries.
    /// </summary>
    static void Curls(StringBuilder sb, bool valid, float[] c)
    {
        sb.Append(',').Append(valid ? '1' : '0');
        for (int i = 0; i < 5; i++) sb.Append(',').Append(F(c[i]));
    }

    /// <summary>
    /// Packs held buttons into a bitmask in array order, Interact as bit 0 up to GripRight as bit
    /// 13. For example, Interact and Sprint held give 1 + 64 = 65. Reordering the array changes the
    /// meaning of older recordings.
    /// </summary>
    static int Buttons()
    {
        int n = 0, bit = 0;
        foreach (var b in new SteamVRInput.Button[]
        {
            SteamVRInput.Interact, SteamVRInput.Reload, SteamVRInput.Jump, SteamVRInput.Crouch,
            SteamVRInput.Inventory, SteamVRInput.Drop, SteamVRInput.Sprint, SteamVRInput.Wheel,
            SteamVRInput.Menu, SteamVRInput.Recenter, SteamVRInput.ClickLeft, SteamVRInput.ClickRight,
            SteamVRInput.GripLeft, SteamVRInput.GripRight
        })
        {
            if (b.Down) n |= 1 << bit;
            bit++;
        }
        return n;
    }

    void WritePerf(float t, string state)
    {
        // The window began at nextPerf minus one second, which is when the last row was written.
        // For example, 90 frames over 1.011 s give about 89. The 0.001 floor rules out division by
        // zero.
        float fps = frames / Mathf.Max(0.001f, Time.unscaledTime - (nextPerf - 1f));
        // These stay empty when the compositor or its timing is unavailable, leaving blank CSV
        // fields.
        string gpu = "", dropped = "", mispres = "";
        var comp = OpenVR.Compositor;
        if (comp != null)
        {
            // OpenVR expects m_nSize to be set to the struct size before GetFrameTiming fills it
            // in.
            var ft = new Compositor_FrameTiming { m_nSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Compositor_FrameTiming)) };
            if (comp.GetFrameTiming(ref ft, 0))
            {
                gpu = F(ft.m_flTotalRenderGpuMs);
                dropped = ft.m_nNumDroppedFrames.ToString(Inv);
                mispres = ft.m_nNumMisPresented.ToString(Inv);
            }
        }
        perf.WriteLine($"{F(t)},{F(fps)},{F(worstDt * 1000f)},{gpu},{dropped},{mispres},{state}");
        frames = 0;
        worstDt = 0f;
        // Rescheduled from now rather than from the old deadline, so a long frame shifts the
        // schedule instead of causing a burst of rows.
        nextPerf = Time.unscaledTime + 1f;
    }

    void Flag(float t, string state, GameManager gm, Holdable held)
    {
        lastFlag = Time.unscaledTime;
        flags++;
        string shot = $"flag-{flags:00}.png";
        // Unity writes the screenshot at the end of the frame, not during this call.
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, shot));
        var player = gm != null ? gm.PlayerScript : null;
        string where = gm != null && gm.currentEnvironment != null
            ? $"{gm.currentEnvironment.id} level {gm.currentLevelIndex}" : "menu";
        string note = $"#{flags} at {TimeSpan.FromSeconds(t):hh\\:mm\\:ss} ({DateTime.Now:HH:mm:ss}), "
                    + $"{state}, {where}, "
                    + $"player {(player != null ? player.transform.position.ToString("F1") : "-")}, "
                    + $"held {(held != null ? held.name : "-")}, "
                    + $"head {HeadRig.HeadRotation.eulerAngles:F0}, VR menu {(VRMenu.Open ? "open" : "closed")}, "
                    + $"settings: preset {VRConfig.Preset.Value}, turn {VRConfig.TurnMode.Value} "
                    + $"{VRConfig.SnapTurnAngle.Value}/{VRConfig.SmoothTurnSpeed.Value}, "
                    + $"vignette {VRConfig.Vignette.Value}, effects {VRConfig.ScreenEffects.Value}, "
                    + $"hand {VRConfig.DominantHand.Value}, "
                    + $"grip {VRConfig.GripPitch.Value}, hud {VRConfig.Hud.Value}, scale {VRConfig.WorldScale.Value}; "
                    + $"screenshot {shot}";
        // Appending opens and closes the file per flag, so earlier notes are already on disk if
        // the game crashes.
        File.AppendAllText(Path.Combine(dir, "flags.txt"), note + Environment.NewLine);
        Plugin.Log.LogInfo("[flag] " + note);
        // A failed dump is only logged, so the buzz still happens and recording goes on; other
        // errors in Flag reach Update's catch and stop recording.
        try { Scene(Path.Combine(dir, $"flag-{flags:00}")); }
        catch (Exception e) { Plugin.Log.LogWarning($"Flag scene dump failed: {e.Message}"); }
        // A buzz in both hands confirms the flag without looking at the screen.
        SteamVRInput.Haptic(true, 0.12f, 0.7f, 120f);
        SteamVRInput.Haptic(false, 0.12f, 0.7f, 120f);
    }

    /// <summary>
    /// Write down when SteamVR's play-area bounds appear and go, so a session
    /// can be checked for them.
    /// </summary>
    void WatchBounds(float t)
    {
        // Polls at most twice a second and logs only when visibility changes.
        if (Time.unscaledTime < nextBounds) return;
        nextBounds = Time.unscaledTime + 0.5f;
        bool on = Bounds();
        if (on == boundsShown) return;
        boundsShown = on;
        Plugin.Log.LogInfo($"[bounds] {TimeSpan.FromSeconds(t):hh\\:mm\\:ss} "
                           + $"SteamVR play-area bounds {(on ? "shown" : "hidden")}.");
    }

    static bool Bounds()
    {
        // Any exception from the Chaperone interface counts as bounds hidden.
        try { return OpenVR.Chaperone != null && OpenVR.Chaperone.AreBoundsVisible(); }
        catch { return false; }
    }

    /// <summary>
    /// What was on screen at that moment: every camera, every overlay canvas,
    /// every renderer near the head or on the panel layer in view, and the VR
    /// UI render target as its own image.
    /// </summary>
    static void Scene(string basePath)
    {
        var sb = new StringBuilder();
        var headPos = HeadRig.HeadWorldPosition;
        var forward = HeadRig.HeadWorldRotation * Vector3.forward;
        sb.AppendLine($"bounds visible {Bounds()}, dashboard {SteamVRInput.DashboardOpen}, "
                      + $"head {headPos:F2} forward {forward:F2}");
        foreach (var cam in Camera.allCameras)
            sb.AppendLine($"camera {DevCommands.PathOf(cam.transform)} depth {cam.depth} mask {cam.cullingMask:X} "
                          + $"eye {cam.stereoTargetEye} target {(cam.targetTexture ? cam.targetTexture.name : "-")} "
                          + $"ortho {cam.orthographic} far {cam.farClipPlane:0.#} at {cam.transform.position:F1}");
        foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        {
            // Only active root canvases in screen-space overlay mode are listed, since these draw
            // to the monitor only.
            if (!canvas.isRootCanvas || canvas.renderMode != RenderMode.ScreenSpaceOverlay
                || !canvas.isActiveAndEnabled) continue;
            sb.AppendLine($"overlay canvas (monitor only) {DevCommands.PathOf(canvas.transform)} "
                          + $"sort {canvas.sortingOrder}");
        }
        int panelLayer = VRUI.PanelLayer;
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
            var to = r.bounds.center - headPos;
            float dist = to.magnitude;
            // A renderer is listed if its bounds centre is within 0.6 m of the head, or if it sits
            // on the panel layer within 70 degrees of gaze; "near" wins the label when both hold.
            bool near = dist < 0.6f;
            bool panel = r.gameObject.layer == panelLayer
                         && (dist < 0.01f || Vector3.Angle(forward, to) < 70f);
            if (!near && !panel) continue;
            sb.AppendLine($"{(near ? "near" : "panel layer")} {DevCommands.PathOf(r.transform)} layer {r.gameObject.layer} "
                          + $"{dist:0.00} m, {Vector3.Angle(forward, to):0} deg off gaze, "
                          + $"size {r.bounds.size:F2}, visible {r.isVisible}, "
                          + $"material {(r.sharedMaterial ? r.sharedMaterial.name : "-")}");
        }
        File.WriteAllText(basePath + ".txt", sb.ToString());

        var tex = VRUI.Texture;
        if (tex == null) return;
        // ReadPixels reads from RenderTexture.active, so the UI target is made active for the copy
        // and the previous one is restored.
        var prev = RenderTexture.active;
        RenderTexture.active = tex;
        var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
        copy.Apply();
        RenderTexture.active = prev;
        File.WriteAllBytes(basePath + "-ui.png", copy.EncodeToPNG());
        // The temporary texture is destroyed after encoding so no copy is left behind per flag.
        UnityEngine.Object.Destroy(copy);
    }

    void OnApplicationQuit()
    {
        try
        {
            // The writers are nulled after disposal so a later Update returns early.
            motion?.Flush();
            perf?.Flush();
            motion?.Dispose();
            perf?.Dispose();
            motion = perf = null;
            // Copy BepInEx's log so it sits with the session.
            string log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            // dir is null if Start failed before the folder path was set, and then nothing is
            // copied.
            if (dir != null && File.Exists(log))
                using (var src = new FileStream(log, FileMode.Open, FileAccess.Read,
                                                FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var dst = File.Create(Path.Combine(dir, "LogOutput.log")))
                    src.CopyTo(dst);
        }
        catch { }
    }
}
