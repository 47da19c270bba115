using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.World;
using SulfurVR.Dev;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace SulfurVR.VR;

// Ladder.Update reads the move stick once and the player's facing twice. In VR
// the body's facing is not where the player looks, so these reads are swapped
// for the move stick's heading: the stick is turned by how far that heading is
// turned off the body, and the facing becomes the heading itself. Outside VR,
// or with the swap switched off, both reads are left as in the flat game.
// Each ladder use is logged, and the `ladder` dev command shows the state,
// lists the level's ladders and runs a climb test.
internal sealed class LadderClimb : MonoBehaviour
{
    /// <summary>
    /// This is read every frame, so the `ladder vr` command takes effect at once.
    /// </summary>
    internal static bool On = true;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Player.DirectionLooking(bool): the body's facing, whatever the head does.
    private static readonly MethodInfo DirectionLooking =
        AccessTools.Method(typeof(Player), nameof(Player.DirectionLooking), [typeof(bool)]);
    /// <summary>
    /// This is true only when Transpile rewrote Ladder.Update.
    /// </summary>
    private static bool patched;
    private static Use? use; // the ladder climb in progress, if any
    private static int trackFailures;
    private static Use? last; // the last climb, for the climb test's result line
    private static LadderClimb? instance;
    /// <summary>
    /// This counter numbers the climb tests in the log.
    /// </summary>
    private static int tests;

    public static void Patch(Harmony h)
    {
        MethodInfo target = AccessTools.Method(typeof(Ladder), "Update")!;
        // AccessTools returns null when the method is missing; the ! only quiets the compiler, so
        // this check still runs.
        if (target == null)
        {
            Plugin.Log.LogWarning("[ladder] Ladder.Update not found: ladders keep the body's facing.");
            return;
        }
        try
        {
            h.Patch(target, transpiler: new HarmonyMethod(typeof(LadderClimb), nameof(Transpile)));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[ladder] not patched, ladders keep the body's facing: {ex.Message}");
        }
    }

    // A call that reads a vector off the move keys or the stick.
    private static bool ReadsStick(CodeInstruction i)
    {
        return (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) &&
               i.operand is MethodInfo m && m.Name == nameof(InputAction.ReadValue) &&
               m.DeclaringType == typeof(InputAction) && m.IsGenericMethod &&
               m.GetGenericArguments()[0] == typeof(Vector2);
    }

    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        List<CodeInstruction> sticks = code.Where(ReadsStick).ToList();
        List<CodeInstruction> looks = code.Where(i =>
            DirectionLooking != null && i.Calls(DirectionLooking)).ToList();
        MethodInfo forStick = AccessTools.Method(typeof(LadderClimb), nameof(Stick))!;
        MethodInfo forLook = AccessTools.Method(typeof(LadderClimb), nameof(Look))!;
        // The counts must match exactly. If Ladder.Update has a different shape, Transpile hands
        // back the untouched code rather than rewriting only some of the calls. When
        // DirectionLooking was not found, looks is empty, so that case falls here too.
        if (sticks.Count != 1 || looks.Count != 2 || forStick == null || forLook == null)
        {
            Plugin.Log.LogWarning($"[ladder] Ladder.Update reads the stick {sticks.Count} time(s) and the facing {looks.Count} time(s) " +
                                  "where 1 and 2 were expected: left as in the flat game (the body's facing).");
            return code;
        }
        // Each call is replaced by loading the ladder and calling Stick or Look,
        // which take the original call's arguments followed by the ladder.
        for (int i = code.Count - 1; i >= 0; i--)
        {
            bool isStick = ReadsStick(code[i]);
            // DirectionLooking is known to be non-null here, because the count check above needs
            // two matches.
            if (!isStick && !code[i].Calls(DirectionLooking)) continue;
            // The call is rewritten in place rather than removed, so any label or exception block
            // on it stays on the same instruction. At this point the call's own arguments are
            // already on the stack; ldarg_0 then adds the ladder (this in Ladder.Update), which
            // matches the parameter order of Stick and Look.
            code[i].opcode = OpCodes.Ldarg_0;
            code[i].operand = null;
            // ReadValue<Vector2> on an InputAction makes Stick(action, ladder).
            // DirectionLooking(flat) on a player makes Look(player, flat, ladder).
            code.Insert(i + 1, new CodeInstruction(OpCodes.Call, isStick ? forStick : forLook));
        }
        patched = true;
        Plugin.Log.LogInfo("[ladder] ladders read the facing from the move stick's heading (the head, or the hand holding it), and the stick in it.");
        return code;
    }

    // The move stick's heading and how far it is turned off the body, or false
    // when the ladder should read as in the flat game: switched off, outside VR,
    // or no stick heading this frame.
    private static bool Reading(out float yaw, out float turned)
    {
        yaw = turned = 0f;
        if (!On || !XRBoot.Active || !Input.VirtualGamepad.MoveFrameOk) return false;
        yaw = Input.VirtualGamepad.MoveYaw;
        turned = Input.VirtualGamepad.MoveTurned;
        return true;
    }

    // The move stick as the ladder reads it, turned back by how far the move
    // stick's heading is turned off the body, so that together with Look it
    // points the way the player is pushing.
    public static Vector2 Stick(InputAction action, Ladder ladder)
    {
        Vector2 read = action.ReadValue<Vector2>();
        Vector2 v = read;
        // At exactly zero the rotation would change nothing, so the read is passed on as it is.
        if (Reading(out float yaw, out float turned) && turned != 0f)
        {
            // This turns the push back by turned degrees about the vertical. For example, with
            // turned 90 a forward push (0, 1) becomes (-1, 0).
            Vector3 flat = Quaternion.Euler(0f, -turned, 0f) *
                           new Vector3(read.x, 0f, read.y);
            v = new Vector2(flat.x, flat.z);
        }
        // Recording the climb never changes what the ladder is given.
        try { Track(ladder, read, v); }
        catch (Exception ex) { if (trackFailures++ < 3) Plugin.Log.LogWarning($"[ladder] trace failed: {ex.Message}"); }
        return v;
    }

    // The facing the ladder reads: for the flat facing, the move stick's
    // heading when it is known; otherwise the body's facing as before.
    public static Vector3 Look(Player p, bool flat, Ladder ladder)
    {
        // Only the flat facing is replaced; a call with flat false always gets the body's facing.
        if (!flat || !Reading(out float yaw, out float turned)) return p.DirectionLooking(flat);
        // Yaw 0 gives world +z and yaw 90 gives +x, the same convention as Heading.
        return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
    }

    // How a way of going reads against the ladder: looking along its face the
    // forward push climbs, looking along its side the sideways push climbs too.
    // Both together with the same sign climb faster; with opposite signs the
    // forward push wins.
    private static float Vertical(Ladder l, Vector3 look, Vector2 v)
    {
        look.y = 0f;
        // A look straight up or down flattens to the zero vector. Normalize leaves it at zero, so
        // neither branch matches and the result is 0.
        look.Normalize();
        Vector3 face = l.transform.forward;
        face.y = 0f;
        face.Normalize();
        float toFace = Vector3.Dot(look, face);
        float toSide = Vector3.Dot(look, l.transform.right);
        float up = Mathf.Abs(v.y), side = Mathf.Abs(v.x);
        float sign = 0f;
        float sideways = 0f;
        // 0.7 is below the square root of one half, so near 45 degrees both branches can match. In
        // that case the side branch below sets sign again without the facing sign s.
        if (Mathf.Abs(toFace) > 0.7f) // looking along its face
        {
            float s = toFace < 0 ? -1 : 1;
            sign = v.y > 0 ? up * l.climbSpeedUp * s : v.y < 0 ? -up * l.climbSpeedDown * s : 0f;
        }
        if (Mathf.Abs(toSide) > 0.7f) // looking to one of its sides
        {
            if (v.y > 0) sign = up * l.climbSpeedUp;
            else if (v.y < 0) sign = -up * l.climbSpeedDown;
            sideways = Mathf.Sign(toSide) > 0 ? (v.x < 0 ? side * l.climbSpeedUp : v.x > 0 ? -side * l.climbSpeedDown : 0f)
                                              : (v.x > 0 ? side * l.climbSpeedUp : v.x < 0 ? -side * l.climbSpeedDown : 0f);
        }
        if (sign != 0f && sideways != 0f)
            return Mathf.Sign(sign) != Mathf.Sign(sideways) ? sign : (sign + sideways) * 1.5f;
        return sign + sideways;
    }

    // Up (1), down (-1) or neither (0).
    private static int Kind(float vertical) =>
        vertical > 0.01f ? 1 : vertical < -0.01f ? -1 : 0;

    // One climb test's state: the player and the ladder, the height reached,
    // when the player got on and how often it let go.
    private sealed class Run
    {
        public int N;
        public float Off, Secs, OldYaw;
        public float Height, Y0, YMax, T0, Since;
        public int LetGo;
        public bool WasOn;
        /// <summary>
        /// This is measured in seconds from the start of the push and is set once.
        /// </summary>
        public float OnAt = -1f; // on the ladder, seconds in
        public Player? P;
        public Ladder? L;
    }

    // One climb, from the moment the player reaches a ladder until they leave
    // it: the heights reached and how the stick and the body's facing would
    // each have read.
    private sealed class Use
    {
        public Ladder Ladder = null!;
        public float Start, Last, Y0, YMin, YMax;
        public int Pushed, LetGo, Differ;
        public readonly int[] Read = new int[3]; // down, none, up, off the stick
        public readonly int[] Flat = new int[3]; // the same, off the body's facing
        public bool WasOn;
        public float OnSince = -1f;
    }

    // Records a ladder use. Another ladder read within 0.3 s of the last read
    // is ignored; a new ladder after that, or 0.3 s with no read, ends the last
    // use and starts this one.
    private static void Track(Ladder l, Vector2 pad, Vector2 read)
    {
        Player? p = StaticInstance<GameManager>.Instance?.PlayerScript;
        if (p == null) return;
        float now = Time.unscaledTime;
        float y = p.transform.position.y;
        // Within the 0.3 s window a second ladder is ignored rather than allowed to end the use.
        // Without this, overlapping ladders that each read the stick in the same frame would keep
        // splitting the climb.
        if (use != null && use.Ladder != l && now - use.Last <= 0.3f) return;
        if (use != null && (use.Ladder != l || now - use.Last > 0.3f)) End();
        if (use == null)
        {
            use = new Use { Ladder = l, Start = now, Y0 = y, YMin = y, YMax = y };
            Plugin.Log.LogInfo($"[ladder] reached {Describe(l)} at y {y:0.00}: {Facings(p, l)}; reading from the " +
                               (Reading(out _, out _) ? "stick's heading (VR)" : "body's facing (flat)") + ".");
        }
        use.Last = now;
        use.YMin = Mathf.Min(use.YMin, y);
        use.YMax = Mathf.Max(use.YMax, y);
        bool on = p.isUsingLadder;
        // OnSince is measured in seconds from Start and is set only once per use.
        if (on && use.OnSince < 0) use.OnSince = now - use.Start;
        if (use.WasOn && !on) { use.LetGo++; }
        use.WasOn = on;
        // A squared length of 0.04 is a stick length of 0.2.
        if (pad.sqrMagnitude < 0.04f) return; // the stick is at rest
        use.Pushed++;
        Vector3 headed = Reading(out float yaw, out _)
            ? Quaternion.Euler(0f, yaw, 0f) * Vector3.forward // the move stick's heading
            : p.DirectionLooking(true); // the body's facing
        int got = Kind(Vertical(l, headed, read));
        int flat = Kind(Vertical(l, p.DirectionLooking(true), pad));
        // Kind's -1, 0 and 1 map to the indices 0, 1 and 2.
        use.Read[got + 1]++; use.Flat[flat + 1]++;
        if (got != flat) use.Differ++;
    }

    private static void End()
    {
        Use? u = use;
        // use is cleared before logging, so a second call returns at once.
        use = null;
        if (u == null) return;
        // Unity's == also reports a ladder destroyed during the use as null.
        string l = u.Ladder != null ? u.Ladder.name : "(gone)";
        Plugin.Log.LogInfo($"[ladder] left {l} after {u.Last - u.Start:0.0} s: rose {u.YMax - u.Y0:0.00} m " +
                           $"(lowest {u.YMin - u.Y0:+0.00;-0.00}), " +
                           $"on the ladder {(u.OnSince < 0 ? "never" : $"from {u.OnSince:0.00} s")}, let go within its reach {u.LetGo} time(s); " +
                           $"stick pushed {u.Pushed} frame(s), read up {u.Read[2]}, down {u.Read[0]}, none {u.Read[1]}; " +
                           $"the body's facing would have read up {u.Flat[2]}, down {u.Flat[0]}, none {u.Flat[1]} ({u.Differ} frame(s) differ).");
        last = u;
    }

    // A ladder for the log: its name, facing, climb speeds and the size of its
    // trigger.
    private static string Describe(Ladder l)
    {
        Collider? c = Trigger(l);
        string reach = c != null ? $"{c.bounds.size.x:0.0} x {c.bounds.size.y:0.0} x {c.bounds.size.z:0.0} m" : "no trigger";
        return $"{l.name} (faces {Heading(l.transform.forward):0} deg, up {l.climbSpeedUp:0.#} m/s, down {l.climbSpeedDown:0.#} m/s, reach {reach})";
    }

    // How far the body's facing and, when known, the move stick's heading (the
    // head or the hand holding the stick) are turned off the ladder.
    private static string Facings(Player p, Ladder l)
    {
        float to = Heading(l.transform.forward);
        string turned = $"body facing {Mathf.DeltaAngle(to, Heading(p.cameraControls.forward)):0} deg off the ladder";
        if (!Input.VirtualGamepad.MoveFrameOk) return turned + ", no stick heading";
        string was = VRConfig.MoveDirection.Value == MoveDirection.Controller ? "stick's hand" : "head";
        return turned + $", the {was} {Mathf.DeltaAngle(to, Input.VirtualGamepad.MoveYaw):0} deg off it";
    }

    // A direction on the floor, where 0 is the world's +z.
    private static float Heading(Vector3 f) => Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;

    // The ladder's reach: its first enabled trigger collider.
    private static Collider? Trigger(Ladder l) =>
        l.GetComponents<Collider>().FirstOrDefault(c => c.isTrigger && c.enabled);

    private void Awake()
    {
        instance = this;
        DevCommands.Register("ladder", Command);
    }

    // A ladder not read for 0.3 s ends its use even if no other ladder is
    // reached.
    private void Update()
    {
        // Track runs only while some ladder reads the stick, so without this a use would never end
        // after the player leaves every ladder.
        if (use != null && Time.unscaledTime - use.Last > 0.3f) End();
    }

    // ladder [vr on|off | find | level <n> | test <degrees off the body> [seconds]]:
    // with nothing, shows the state; `vr` switches between the move stick's
    // heading (on) and the body's facing (off); `find` logs the level's
    // ladders; `level` goes to that level of the caves; `test` puts the player
    // at the foot of the nearest ladder with room, the head turned the given
    // degrees off the body, and pushes the stick forward.
    private static string Command(string[] a)
    {
        // With no arguments, the command shows the state.
        string sub = a.Length > 0 ? a[0] : "";
        switch (sub)
        {
            case "":
            {
                return Info();
            }
            case "vr":
            {
                // Any word other than "off" switches the stick's heading on; with no word, On is
                // only reported.
                if (a.Length > 1) On = a[1] != "off";
                return On
                    ? "ladders read the stick's heading (VR)"
                    : "ladders read the body's facing (flat game)";
            }
            case "find":
            {
                return Find();
            }
            case "level":
            {
                GameManager? g = StaticInstance<GameManager>.Instance;
                Player? player = g?.PlayerScript;
                if (player == null) return "Not in a level";
                // With no level number the command goes to level 1; a non-number throws
                // FormatException.
                int l = a.Length > 1 ? int.Parse(a[1], Inv) : 1;
                TestBench.BackToGame();
                g!.GoToLevel(WorldEnvironmentIds.Caves, l, LoadingMode.False, "");
                return $"going to Act_01_Caves level {l}";
            }
            case "test":
            {
                float off = a.Length > 1 ? float.Parse(a[1], Inv) : 0f;
                float secs = a.Length > 2 ? float.Parse(a[2], Inv) : 3f;
                if (instance == null) throw new Exception("no ladder component");
                int n = ++tests;
                instance.StartCoroutine(instance.Test(n, off, secs));
                return $"test {n}: head {off:0} deg off the body's yaw, stick forward {secs:0.#} s";
            }
            default:
            {
                throw new Exception("ladder [vr on|off | find | level <n> | test <degrees off the body> [seconds]]");
            }
        }
    }

    // The current state: whether the patch is in, which reading is on, whether
    // the player is on a ladder, what the walker moves along and the nearest
    // ladder.
    private static string Info()
    {
        Player? p = StaticInstance<GameManager>.Instance?.PlayerScript;
        string how = $"patched {patched}, reading from the {(On ? "stick's heading (VR)" : "body's facing (flat)")}";
        if (p == null) return how + ", no player";
        Ladder? l = Ladders(p.transform.position).FirstOrDefault();
        string near = l == null
            ? "no ladder in this level"
            : $"nearest {Describe(l)}, {Vector3.Distance(l.transform.position, p.transform.position):0.0} m away; {Facings(p, l)}";
        Transform? body = p.movement != null && p.movement.cameraTransform != null ? p.movement.cameraTransform : null;
        return how + $"; on a ladder {p.isUsingLadder}; walker moves along " +
               $"{(body != null ? body.name : "its own transform")}; " +
               $"stick turned {Input.VirtualGamepad.MoveTurned:0} deg into it; {near}";
    }

    // The level's ladders, nearest the given spot first. UnityEngine.Object's
    // == is the real test for one whose life ends between here and the call.
    private static IEnumerable<Ladder> Ladders(Vector3 from) =>
        FindObjectsByType<Ladder>(FindObjectsSortMode.None)
            .Where(l => l != null && l.isActiveAndEnabled)
            .OrderBy(l => (l.transform.position - from).sqrMagnitude);

    // Logs the nearest eight ladders in the level: where each is, how it is
    // climbed and whether there is room to stand at its foot, or why not.
    private static string Find()
    {
        Player? p = StaticInstance<GameManager>.Instance?.PlayerScript;
        if (p == null) return "Not in a level";
        List<Ladder> found = Ladders(p.transform.position).ToList();
        foreach (Ladder l in found.Take(8))
        {
            Plugin.Log.LogInfo($"[ladder] {DevCommands.PathOf(l.transform)}: {Describe(l)}, " +
                               $"{Vector3.Distance(l.transform.position, p.transform.position):0.0} m away, " +
                               (Spot(l, p, out _, out string why) ? "room to stand at its foot" : why) + ".");
        }
        return $"{found.Count} ladder(s) in this level";
    }

    // Whether there is ground to stand on in front of the ladder's foot, tried
    // at three distances out from its trigger, with room for the player's
    // capsule above it; spot is the ground found.
    private static bool Spot(Ladder l, Player p, out Vector3 spot, out string? why)
    {
        spot = Vector3.zero;
        why = null;
        Collider? trigger = Trigger(l);
        if (trigger == null) { why = "no trigger"; return false; }
        GameManager? g = StaticInstance<GameManager>.Instance;
        Bounds b = trigger.bounds;
        Vector3 facing = l.transform.forward;
        facing.y = 0;
        if (facing.sqrMagnitude < 1e-4f) { why = "no flat facing"; return false; }
        facing.Normalize();
        float r = p.movement != null && p.movement.playerCollider != null
            ? p.movement.playerCollider.radius
            : 0.5f;
        // The trigger's half-width along the ladder's facing.
        float across = Mathf.Abs(facing.x) * b.extents.x + Mathf.Abs(facing.z) * b.extents.z;
        Vector3 footCenter = new(b.center.x, 0f, b.center.z);
        foreach (float extra in new[] { 0.4f, 0.7f, 1.0f })
        {
            // Each try moves out from the trigger's centre, against the ladder's forward, by the
            // half-width, the player's radius and the extra. For example, with 0.25, 0.5 and 0.4
            // the point is 1.15 m out.
            Vector3 at = footCenter - facing * (across + r + extra);
            // The ray starts 1.5 m above the trigger's bottom and reaches 4 m down. Ground counts
            // only from 1 m below to 1.2 m above that bottom.
            if (!Physics.Raycast(new Vector3(at.x, b.min.y + 1.5f, at.z), Vector3.down,
                    out RaycastHit hit, 4f, g!.geometryMask, QueryTriggerInteraction.Ignore)
                || hit.point.y > b.min.y + 1.2f || hit.point.y < b.min.y - 1f)
            {
                // why keeps the reason from the last distance tried.
                why = $"no ground at its foot";
            }
            else
            {
                Vector3 foot = hit.point;
                // The capsule starts 0.1 m above the ground with 0.9 of the player's radius, so
                // touching the floor does not count as blocked.
                if (Physics.CheckCapsule(foot + Vector3.up * (r + 0.1f), foot + Vector3.up * 1.8f, r * 0.9f,
                        g.geometryMask, QueryTriggerInteraction.Ignore))
                {
                    why = "no room at its foot";
                }
                else
                {
                    spot = foot;
                    return true;
                }
            }
        }
        return false;
    }

    // The climb test: puts the player at a ladder's foot, pushes the move
    // stick forward for secs seconds after 0.6 s, watches the climb, logs the
    // result and puts the fake head's yaw back.
    private System.Collections.IEnumerator Test(int n, float off, float secs)
    {
        Run? r = null;
        try { r = Begin(n, off, secs); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[ladder] test {n} result: failed to start ({ex.GetType().Name}: {ex.Message})."); }
        if (r == null) yield break;
        // The wait lets the teleport and the turn settle before the push starts.
        yield return new WaitForSeconds(0.6f);
        try
        {
            r.Y0 = r.YMax = r.P.transform.position.y;
            r.WasOn = r.P.isUsingLadder;
            // The stick argument uses the current culture, not the invariant one.
            DevCommands.Run("vrmove", ["0", "1", secs.ToString(CultureInfo.CurrentCulture)]);
            r.T0 = Time.time;
            // use.Last is in unscaled time, so Finish compares it against this clock; the loop
            // below times itself in scaled time.
            r.Since = Time.unscaledTime;
        }
        catch (Exception ex)
        {
            // Once Begin has succeeded, every way out of Test puts the fake head's yaw back.
            HeadRig.TestYaw = r.OldYaw;
            Plugin.Log.LogWarning($"[ladder] test {n} result: failed to push the stick ({ex.GetType().Name}: {ex.Message}).");
            yield break;
        }
        while (Time.time - r.T0 < secs + 0.5f)
        {
            yield return null;
            // Unity's == also ends the watch early if the player is destroyed.
            if (r.P == null) break;
            r.YMax = Mathf.Max(r.YMax, r.P.transform.position.y);
            bool on = r.P.isUsingLadder;
            if (on && r.OnAt < 0) r.OnAt = Time.time - r.T0;
            if (r.WasOn && !on) { r.LetGo++; }
            r.WasOn = on;
        }
        try
        {
            Finish(r);
            // The finally still runs after this yield break, so the yaw is restored after a result
            // as well.
            yield break;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[ladder] test {n} result: failed ({ex.GetType().Name}: {ex.Message}).");
        }
        finally
        {
            HeadRig.TestYaw = r.OldYaw;
        }
    }

    // Finds the nearest ladder with room at its foot, goes back to the game and
    // puts the player there with the body turned off the ladder by off and the
    // fake head turned back by off, so the head faces the ladder.
    private static Run? Begin(int n, float off, float secs)
    {
        GameManager? g = StaticInstance<GameManager>.Instance;
        Player? p = g?.PlayerScript;
        if (p == null || g!.PlayerUnit == null) { Plugin.Log.LogInfo($"[ladder] test {n} result: not in a level."); return null; }
        Ladder? l = null;
        Vector3 spot = Vector3.zero;
        foreach (Ladder candidate in Ladders(p.transform.position))
        {
            if (Spot(candidate, p, out spot, out _)) { l = candidate; break; }
        }
        if (l == null) { Plugin.Log.LogInfo($"[ladder] test {n} result: no ladder with room at its foot in this level."); return null; }
        // Spot returns true only after finding a trigger, so this is never null here.
        Bounds reach = Trigger(l)!.bounds;
        float to = Heading(l.transform.forward);
        Run r = new()
        {
            N = n, Off = off, Secs = secs,
            OldYaw = HeadRig.TestYaw, Height = reach.size.y,
            P = p, L = l,
        };
        TestBench.BackToGame();
        // The 0.05 m lift keeps the player from starting inside the ground.
        g.PlayerUnit!.TeleportTo(spot + Vector3.up * 0.05f);
        // The body turned off the ladder by off and the fake head turned back
        // by off, so the head, and with it the move stick's heading, faces the
        // ladder.
        p.playerCamController!.SetRotationAngles(0f, to - off);
        HeadRig.TestYaw = off;
        Vector3 from = new(spot.x, 0f, spot.z);
        Vector3 toward = new(l.transform.position.x, 0f, l.transform.position.z);
        Plugin.Log.LogInfo($"[ladder] test {n} plan: {DevCommands.PathOf(l.transform)}, {Describe(l)}; placed at {spot:F2} " +
                           $"({Vector3.Distance(from, toward):0.00} m from it, its reach from y {reach.min.y:0.00}); " +
                           $"body yaw {Mathf.DeltaAngle(0f, to - off):0} ({-off:0} deg off the ladder), the fake head turned {off:0} deg " +
                           $"from the body (facing the ladder); stick forward {secs:0.#} s from 0.6 s; reading from the " +
                           (On ? "stick's heading (VR)" : "body's facing (flat)") + ".");
        return r;
    }

    // Logs one climb test's result: whether the body rose at least half the
    // ladder's reach (at most 1 m), when it got on, how often it let go and
    // what the ladder read during the test.
    private static void Finish(Run r)
    {
        float rose = r.YMax - r.Y0;
        // For example, a reach of 1.5 m needs 0.75 m, and a reach of 4 m needs 1 m.
        float need = Mathf.Min(1f, r.Height * 0.5f);
        // The climb may still be in progress or may have ended during the extra 0.5 s. The
        // same-ladder check and the time check keep an older climb from being reported.
        Use? u = use ?? last;
        string read = u != null && u.Ladder == r.L && u.Last >= r.Since
            ? $"; stick read up {u.Read[2]}, down {u.Read[0]}, none {u.Read[1]} frame(s), the body's facing would have read " +
              $"up {u.Flat[2]}, down {u.Flat[0]}, none {u.Flat[1]}"
            : "; the ladder never read the stick";
        Plugin.Log.LogInfo($"[ladder] test {r.N} result: {(rose >= need ? "CLIMBED" : "DID NOT CLIMB")}, rose {rose:0.00} m " +
                           $"(needed {need:0.00}; reach {r.Height:0.00} m), on the ladder {(r.OnAt < 0 ? "never" : $"from {r.OnAt:0.00} s")}, " +
                           $"let go {r.LetGo} time(s), still on it {r.P != null && r.P.isUsingLadder}, " +
                           $"head {r.Off:0} deg off the body, " +
                           "reading from the " + (On ? "stick's heading (VR)" : "body's facing (flat)") + read + ".");
    }
}
