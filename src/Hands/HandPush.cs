using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.World;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.UI;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands;

// Pushing the world with the hand. There is no collider of its own: each physics step a capsule per hand,
// palm to mid-fingers, is overlapped against the push layers (and swept from the last step when the hand
// moved far), and every loose prop it touches is given a velocity change towards the hand's speed, the
// controller's plus the body's walking. After both hands, the ground's friction is made up along their
// drive, except up a steep slope, while the prop is lifted or while something holds it. Off behind Body.HandPush.
internal sealed class HandPush : MonoBehaviour
{
    public static HandPush Instance { get; private set; }

    private enum Block : byte
    {
        None, NotStarted, Off, Physics, NoPlayer, GameState, Dead, Paused, Menu, Dashboard, Cutscene
    }

    private readonly Hand left = new(true), right = new(false);
    private Block block = Block.NotStarted;

    private int contacts;
    private int pushes;
    private int ticks;
    private int grips;
    private int held;
    private float gripped;
    private Rigidbody lastPushed;
    private bool testing;
    private static int testRuns;

    private static readonly Dictionary<Rigidbody, Entry> Cache = new();
    private static readonly Dictionary<Rigidbody, Touch> Pending = new();
    private static readonly Dictionary<Rigidbody, Vector3> Expected = new();
    private static readonly Dictionary<Rigidbody, Mark> Marks = new();
    private static readonly List<Contact> Contacts = new();
    private static readonly List<Rigidbody> Stale = new();
    private static readonly List<Rigidbody> Touched = new();
    private static readonly Collider[] Hits = new Collider[32];
    private static readonly Collider[] Wide = new Collider[512];
    private static readonly RaycastHit[] Down = new RaycastHit[8];

    private void Awake()
    {
        Instance = this;
        // Invariant culture, so "1.5" parses in any locale; text that is not a number throws.
        DevCommands.Register("pushables", a => List(a.Length > 0 ? Num(a[0]) : 1.5f));
        DevCommands.Register("handpush", a =>
        {
            string p = a.Length > 0 ? a[0] : "";
            if (p == "on" || p == "off") { VRConfig.HandPush.Value = p == "on"; return "HandPush " + VRConfig.HandPush.Value; }
            if (p == "test")
            {
                // One test at a time, since it takes over the fake hands.
                if (testing) return "a test is already running";
                StartCoroutine(Test(a.Length > 1 ? Num(a[1]) : 1.2f, a.Length > 2 ? Num(a[2]) : 1.2f));
                return "test started (see the [push] test line)";
            }
            return State();
        });
    }

    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private const float Radius = 0.04f;   // m, at 100% hand size
    private const float MaxSpeed = 3f;    // m/s: the most hand speed counted
    private const float PushForce = 500f; // N: the hand's force over the prop's mass
    private const float MinAccel = 15f;   // m/s2: the floor of that acceleration
    private const float MaxAccel = 250f;  // m/s2: the ceiling of it
    private const float MaxMass = 400f;   // kg: heavier than that and the hand leaves it where it is
    private const float DepthGain = 8f;      // 1/s: extra speed per metre the hand has sunk in
    private const float MaxDepthSpeed = 0.4f; // m/s: the most that depth adds
    private const float SpinShare = 0.35f;
    private const float MaxSpin = 12f;       // rad/s
    private const float MaxGrip = 1f;        // x the weight: the most ground friction made up
    private const float Rising = 0.05f;      // m/s: a prop rising this fast while not moving along is held
    private static bool loggedSetUp;
    private const float NoProgress = 0.02f; // m/s: less than this along the drive counts as not moving
    private const float MovingAgain = 0.05f; // m/s: a prop moving along faster than this is moving
    private const float HoldStuck = 0.3f;  // s: a direction refused then is refused this long
    private const float HoldClimb = 1f;    // s: a slope too steep is tested again after this
    private const float MinRise = 0.005f;  // m: contact slack, and the rise that counts as lifted
    private const float JumpSpeed = 15f;   // m/s: a tracked hand faster than this is a jump, not a motion
    private const float HapticGap = 0.08f;
    private const float MaxSweep = 0.3f;   // m: a hand that moved further than this in a step is not swept

    private static int mask = -1;
    private static string maskText = "not set up";

    private static bool Probe(bool isLeft, out Vector3 a, out Vector3 b, out float r)
    {
        a = b = Vector3.zero;
        // Hand size is clamped to 50-150%, so the radius is 2 to 6 cm.
        r = Radius * Mathf.Clamp(VRConfig.HandSize.Value, 50f, 150f) / 100f;
        if (!HandRig.HandFrame(isLeft, out Vector3 pos, out Vector3 forward, out Vector3 up, out float scale)) return false;
        a = pos + forward * (0.45f * scale) - up * (0.1f * scale);
        b = pos + forward * (1.3f * scale) - up * (0.05f * scale);
        return true;
    }

    private static bool Usable(bool isLeft)
    {
        // A hand that is not held always counts. A held one counts only under fake hands without a
        // valid real pose.
        if (!(isLeft ? SteamVRInput.LeftHeld : SteamVRInput.RightHeld)) return true;
        if (HandRig.FakeHands)
        {
            SteamVRInput.HandPose pose = isLeft ? SteamVRInput.LeftHand : SteamVRInput.RightHand;
            return !pose.Valid;
        }
        return false;
    }

    private void Update()
    {
        Track(left);
        Track(right);
    }

    // The hand's velocity each frame, smoothed: from the controller's sensors, or else from its motion in
    // the body's frame. The probes themselves run in FixedUpdate.
    private static void Track(Hand h)
    {
        if (!Usable(h.Left) || !Probe(h.Left, out Vector3 a, out Vector3 b, out _))
        {
            h.Has = false;
            h.ArmVel = Vector3.zero;
            return;
        }
        Vector3 now = (a + b) * 0.5f;
        Vector3 body = ToBody(now);
        float dt = Time.deltaTime;
        bool taken = ControllerVelocity(h.Left, now, out Vector3 v);
        // Without controller velocity, the arm's motion in the body frame is used, so walking and
        // turning don't count as arm speed. Jumps over JumpSpeed keep the last value.
        if (!taken && h.Has && dt > 0.00001f)
        {
            Vector3 arm = (body - h.LastBody) / dt;
            if (arm.sqrMagnitude <= JumpSpeed * JumpSpeed) { v = VR.HeadRig.AnchorYaw * arm; taken = true; }
        }
        // Exponential smoothing with a 30 ms time constant; at 90 Hz each frame moves about 31%
        // towards the new value.
        if (taken) h.ArmVel = Vector3.Lerp(h.ArmVel, v, 1f - Mathf.Exp(-Mathf.Max(dt, 0f) / 0.03f));
        h.LastBody = body;
        h.Has = true;
    }

    // The controller's own velocity, as its sensors measured it, with the spin about the controller added
    // for the point the hand volume is at. False where SteamVR reports no velocity.
    private static bool ControllerVelocity(bool isLeft, Vector3 at, out Vector3 v)
    {
        v = Vector3.zero;
        SteamVRInput.HandPose pose = isLeft ? SteamVRInput.LeftHand : SteamVRInput.RightHand;
        if (!pose.Valid || !pose.HasVelocity || !HandRig.ControllerPose(isLeft, out Vector3 pivot, out _)) return false;
        VR.HeadRig.TrackingToWorld(Vector3.zero, Quaternion.identity, out _, out Quaternion rigRot);
        float scale = Mathf.Max(0.1f, VRConfig.WorldScale.Value);
        Vector3 spin = rigRot * pose.AngularVelocity;
        // Rotated into the world and divided by the world scale, at least 0.1. The cross term adds
        // the point's motion from the controller's spin.
        v = rigRot * pose.Velocity / scale + Vector3.Cross(spin, at - pivot);
        return true;
    }

    // The body's walking velocity, flat.
    private static Vector3 BodyVelocity()
    {
        try
        {
            Player p = StaticInstance<GameManager>.Instance?.PlayerScript;
            Vector3 v = p != null && p.movement != null ? p.movement.GetVelocity() : Vector3.zero;
            return new Vector3(v.x, 0f, v.z);
        }
        catch { return Vector3.zero; }
    }

    // Why the hands push nothing right now, if anything stops them.
    private Block Blocked()
    {
        if (!VRConfig.HandPush.Value) return Block.Off;
        // The probes run in FixedUpdate, so they only act when physics steps there.
        if (Physics.simulationMode != SimulationMode.FixedUpdate) return Block.Physics;
        GameManager gm = StaticInstance<GameManager>.Instance;
        if (gm == null || gm.PlayerScript == null || gm.PlayerUnit == null) return Block.NoPlayer;
        if (gm.gameState != GameState.Playing) { blockState = gm.gameState; return Block.GameState; }
        if (gm.PlayerUnit.UnitState == UnitState.Dead) return Block.Dead;
        if (Time.timeScale <= 0.01f) return Block.Paused;
        if (VRUI.MenuOpen || VRMenu.Open) return Block.Menu;
        if (SteamVRInput.DashboardOpen) return Block.Dashboard;
        if (Cinema.Active) return Block.Cutscene;
        return Block.None;
    }

    private GameState blockState;

    private string BlockText() => block switch
    {
        Block.None => "active",
        Block.NotStarted => "blocked: not started",
        Block.Off => "blocked: off (Body.HandPush)",
        Block.Physics => "blocked: physics not running",
        Block.NoPlayer => "blocked: no player",
        Block.GameState => "blocked: game " + blockState,
        Block.Dead => "blocked: player dead",
        Block.Paused => "blocked: paused",
        Block.Menu => "blocked: menu open",
        Block.Dashboard => "blocked: SteamVR dashboard",
        _ => "blocked: cutscene",
    };

    // Builds the layer mask of what the hands push: the prop layers the player's body collides with, or
    // Breakable alone where it collides with none. Logs the settings once a player is there.
    private static void SetUp()
    {
        GameManager gm = StaticInstance<GameManager>.Instance;
        Collider body = gm != null && gm.PlayerUnit != null ? gm.PlayerUnit.mainCollider : null; // what the game collides the player with, so what the hand meets is what walking meets
        int bodyLayer = body != null ? body.gameObject.layer : LayerMask.NameToLayer("Player");

        int built = 0;
        StringBuilder listed = new StringBuilder();
        foreach (string name in new[] { "Breakable", "StaticDoodad" })
        {
            int layer = LayerMask.NameToLayer(name);
            if (layer < 0) { listed.Append(name).Append(" (no such layer) "); continue; }
            // With no player layer found, every listed layer that exists is pushed.
            bool push = bodyLayer < 0 || !Physics.GetIgnoreLayerCollision(bodyLayer, layer);
            if (push) built |= 1 << layer;
            listed.Append($"{name} ({layer}, the body {(push ? "pushes it" : "passes through: left out")}) ");
        }
        if (built == 0)
        {
            int b = LayerMask.NameToLayer("Breakable");
            // Without a Breakable layer the mask stays 0, and the overlaps find nothing.
            built = b >= 0 ? 1 << b : 0;
            listed.Append("- none touched by the body: Breakable alone ");
        }
        mask = built;
        maskText = $"mask 0x{built:X8} = {listed.ToString().TrimEnd()}";

        if (gm == null || gm.PlayerUnit == null || loggedSetUp) return;
        loggedSetUp = true;
        float gravity = Mathf.Abs(Physics.gravity.y);
        Plugin.Log.LogInfo("[push] hand push set up: no collider of its own (overlap queries each physics step), a capsule " +
            $"per hand r {Radius * 100:0} cm at 100% hand size, palm to mid-fingers; player layer {bodyLayer} " +
            $"({LayerMask.LayerToName(bodyLayer)}); {maskText}; pushable = non-kinematic, not frozen rigidbodies on those layers, not the player, not units except breakables no unit owns, not interactables (items on the ground, " +
            $"doors, chests), not cars, at most {MaxMass:0} kg; hand speed (controller + walking) counted up to " +
            $"{MaxSpeed:0} m/s, {PushForce:0} N over the mass ({MinAccel:0} to {MaxAccel:0} m/s2) plus the ground's friction " +
            $"(gravity {Physics.gravity.y:0.##} m/s2; made up once a step after both hands, along their drive, at most " +
            $"{MaxGrip:0.#} x the weight, none up a slope where the weight's share is over {PushForce:0} N (from the ground " +
            $"under it, read again {HoldClimb:0} s on), while the prop is lifted, or while something holds it (tested again " +
            $"{HoldStuck:0.#} s on)), lifting {PushForce:0} N only (up to " +
            $"{(gravity > 0.01f ? PushForce / gravity : MaxMass):0} kg), spin at most {MaxSpin:0} rad/s; setting HandPush " +
            $"{VRConfig.HandPush.Value}.");
    }

    // Whether a body may be pushed. What never changes for a body is worked out once and cached; the rest
    // is checked every time.
    private static Why Verdict(Rigidbody rb, out Entry e)
    {
        if (!Cache.TryGetValue(rb, out e))
        {
            e = Fixed(rb);
            // Past 4096 bodies the whole cache is dropped rather than grown.
            if (Cache.Count > 4096) Cache.Clear();
            Cache[rb] = e;
        }
        // These can change during play, so they are read every time.
        if (e.Fixed != Why.Ok) return e.Fixed;
        if (rb.isKinematic) return Why.Kinematic;
        const RigidbodyConstraints flat = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
        // Only both horizontal axes frozen refuses a body; one frozen axis still slides along the
        // other.
        if ((rb.constraints & flat) == flat) return Why.Frozen; // can't move sideways
        if (rb.mass > MaxMass) return Why.Heavy;
        if (e.Unit != null)
        {
            if (e.Unit.UnitState == UnitState.Dead) return Why.Broken;
            // A unit with no owner, or one owned by a Breakable, stays pushable.
            if (e.Unit.owner != null && e.Unit.owner is not Breakable) return Why.Owned;
        }
        return Why.Ok;
    }

    private static Why Verdict(Rigidbody rb) => Verdict(rb, out _);

    private static Entry Fixed(Rigidbody rb)
    {
        Entry e = new() { Unit = rb.GetComponentInParent<Unit>() };
        e.What = e.Unit;
        GameManager gm = StaticInstance<GameManager>.Instance;
        // && binds before ||: either a child of the player or a player unit. Breakable units pass
        // to the later checks.
        if (gm != null && gm.PlayerScript != null && rb.transform.IsChildOf(gm.PlayerScript.transform) ||
            e.Unit != null && e.Unit.isPlayer) e.Fixed = Why.Player;
        else if (e.Unit != null && e.Unit is not Breakable) e.Fixed = Why.Unit;
        else if (rb.GetComponentInParent<Interactable>() is Interactable interactable) { e.Fixed = Why.Interactable; e.What = interactable; }
        else if (rb.GetComponentInParent<PhysicsVelocityCarDamage>() != null || rb.GetComponentInParent<DriveableCar>() != null) e.Fixed = Why.Car;
        return e;
    }

    // The verdict as words, for the dev commands.
    private static string Describe(Rigidbody rb, Why why, Entry e) => why switch
    {
        Why.Ok => "PUSHABLE",
        Why.Player => "the player",
        Why.Unit => "a unit (" + (e.What != null ? e.What.GetType().Name : "?") + ")",
        Why.Interactable => "interactable (" + (e.What != null ? e.What.GetType().Name : "?") + ")",
        Why.Car => "a car",
        Why.Kinematic => "kinematic",
        Why.Frozen => "frozen in place (" + rb.constraints + ")",
        Why.Heavy => $"too heavy ({rb.mass:0} kg)",
        Why.Broken => "broken",
        _ => "owned by " + (e.Unit != null && e.Unit.owner != null ? e.Unit.owner.name : "?"),
    };

    // The shapes ClosestPoint works on: boxes, spheres, capsules and convex meshes.
    private static bool Shape(Collider c) =>
        c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (c is MeshCollider m && m.convex);

    private void FixedUpdate()
    {
        Pending.Clear();
        Block cant = Blocked();
        if (cant != Block.None)
        {
            block = cant;
            // While blocked, touches, normals, Expected and Marks are dropped, so no stale
            // expectation makes up friction when pushing resumes.
            Release(left);
            Release(right);
            Expected.Clear();
            Marks.Clear();
            return;
        }
        block = Block.None;
        // SetUp runs every step until it has logged with a player, and after that only while mask
        // is the -1 sentinel.
        if (!loggedSetUp || mask == -1) SetUp();
        Vector3 bodyVel = BodyVelocity();
        Step(left, bodyVel);
        Step(right, bodyVel);
        MakeUp();
        Expected.Clear();
        // Expected must be written after MakeUp, because Grip reads last step's values from it. It
        // holds each touched prop's velocity at the start of this step plus everything given to
        // it, which is the velocity it should still have at the next step if nothing slowed it.
        foreach (KeyValuePair<Rigidbody, Touch> x in Pending) Expected[x.Key] = x.Value.Before + x.Value.Push;
    }

    // After both hands: the ground's friction made up for every prop they drove, and the marks of props
    // no longer touched dropped.
    private void MakeUp()
    {
        Touched.Clear();
        // Keys are copied first because Pending is written inside the loop.
        foreach (KeyValuePair<Rigidbody, Touch> state in Pending) Touched.Add(state.Key);
        for (int j = 0; j < Touched.Count; j++)
        {
            Rigidbody rb = Touched[j];
            if (rb == null || !Pending.TryGetValue(rb, out Touch t)) continue;
            Vector3 extra = Grip(rb, t);
            if (extra.sqrMagnitude < 0.000001f) continue;
            rb.AddForce(extra, ForceMode.VelocityChange);
            // The make-up goes into Push, so next step's Expected counts it.
            t.Push += extra;
            Pending[rb] = t;
            grips++;
            gripped += extra.magnitude;
            lastPushed = rb;
        }
        Stale.Clear();
        foreach (Rigidbody rb in Marks.Keys) if (!Pending.ContainsKey(rb)) Stale.Add(rb);
        for (int j = 0; j < Stale.Count; j++) Marks.Remove(Stale[j]);
    }

    private static void Release(Hand h)
    {
        h.Touching.Clear();
        h.Normals.Clear();
        h.HadFixed = false; // a hand away for a stretch isn't one that moved to a new place
    }

    // A point in the body's frame and back.
    private static Vector3 ToBody(Vector3 world) =>
        Quaternion.Inverse(VR.HeadRig.AnchorYaw) * (world - VR.HeadRig.AnchorPosition);
    private static Vector3 FromBody(Vector3 body) =>
        VR.HeadRig.AnchorPosition + VR.HeadRig.AnchorYaw * body;

    // One hand's physics step: what its capsule overlaps now, and, when it moved more than its radius since
    // the last step, what lies along the way it came; then each contact is pushed.
    private void Step(Hand h, Vector3 bodyVel)
    {
        if (!Usable(h.Left) || !Probe(h.Left, out Vector3 a, out Vector3 b, out float r))
        {
            Release(h);
            return;
        }
        Vector3 now = (a + b) * 0.5f;
        Vector3 told = Vector3.ClampMagnitude(h.ArmVel + bodyVel, MaxSpeed);
        Vector3 body = ToBody(now);
        // Measured in the body's frame, so walking doesn't trigger a sweep. Between r and MaxSweep
        // it sweeps; further is taken as a jump.
        float hand = (body - h.FixedBody).sqrMagnitude;
        bool sweep = h.HadFixed && hand > r * r && hand < MaxSweep * MaxSweep;
        // Last step's body-frame point is placed with the current anchor, so the sweep follows the
        // hand's motion relative to the body.
        Vector3 was = FromBody(h.FixedBody);
        h.FixedBody = body;
        h.HadFixed = true;
        Contacts.Clear();
        int n = Physics.OverlapCapsuleNonAlloc(a, b, r, Hits, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++) Consider(h, Hits[i], a, b, r, told);
        if (sweep)
        {
            n = Physics.OverlapCapsuleNonAlloc(was, now, r, Hits, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) ConsiderSwept(h, Hits[i], was, now, told);
        }
        // Push fills TouchingNow; after the swap, Touching is this step's set and is used next
        // step to tell new contacts.
        h.TouchingNow.Clear();
        for (int i = 0; i < Contacts.Count; i++) Push(h, Contacts[i], told);
        (h.Touching, h.TouchingNow) = (h.TouchingNow, h.Touching);
        Stale.Clear();
        // Normals are kept only while a body stays touched, so pass-through detection needs
        // unbroken contact.
        foreach (Rigidbody rb in h.Normals.Keys) if (!h.Touching.Contains(rb)) Stale.Add(rb);
        for (int i = 0; i < Stale.Count; i++) h.Normals.Remove(Stale[i]);
    }

    // The closest point on the segment a-b to p.
    private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 d = b - a;
        float t = Vector3.Dot(p - a, d) / Mathf.Max(d.sqrMagnitude, 0.00000001f);
        return a + d * Mathf.Clamp01(t);
    }

    private static int IndexOf(Rigidbody rb)
    {
        for (int i = 0; i < Contacts.Count; i++) if (Contacts[i].Rb == rb) return i;
        return -1;
    }

    // One overlapped collider: the contact's normal, point and depth. A normal that flips against the one
    // this hand had last step means the hand passed through; a hand whose segment is inside the body pushes
    // along its own motion, or along the last normal. One contact per body: a passed-through one gives way
    // to another, otherwise the deeper one is kept.
    private static void Consider(Hand h, Collider col, Vector3 a, Vector3 b, float r, Vector3 vel)
    {
        if (col == null || col.attachedRigidbody is not Rigidbody rb || !Shape(col) || Verdict(rb) != Why.Ok) return;
        Contact c = new() { Rb = rb };
        // ClosestPoint returns the point itself when it is inside, so a zero distance means the
        // segment point is inside the collider. The second round refines from the surface point
        // found by the first.
        Vector3 on = OnSegment(a, b, col.bounds.center);
        Vector3 near = col.ClosestPoint(on);
        on = OnSegment(a, b, near); near = col.ClosestPoint(on);
        Vector3 d = near - on;
        float dist = d.magnitude;
        bool known = h.Normals.TryGetValue(rb, out Vector3 last);
        if (dist > 0.0001f)
        {
            // Contacts within MinRise of the surface are still taken, with a negative depth of up
            // to 5 mm. That takes up to 0.04 m/s off the target in Push.
            if (dist > r + MinRise) return;
            c.Normal = d / dist;
            c.Point = near;
            c.Depth = r - dist;
            // The normal flipped against last step's, so the hand came out the far side. The old
            // normal is kept with zero depth, and Push records it without pushing.
            if (known && Vector3.Dot(c.Normal, last) < 0f) { c.Normal = last; c.Depth = 0f; c.Through = true; }
        }
        else
        {
            // Squared speed against 0.04 asks for more than 0.2 m/s. Inside the body, the hand
            // pushes along its motion only when that motion heads towards the collider's centre.
            if (vel.sqrMagnitude > Radius && Vector3.Dot(vel, col.bounds.center - on) > 0f)
                c.Normal = vel.normalized;
            else if (known)
                c.Normal = last;
            else
                return;               // deep with nothing to say where out
            // A deep contact never pushes against the side it was last pushed from.
            if (known && Vector3.Dot(c.Normal, last) < 0f) c.Normal = last;
            c.Point = on;
            // Full depth r adds up to min(r x DepthGain, MaxDepthSpeed), which is 0.32 m/s at 100%
            // hand size.
            c.Depth = r;
        }
        int at = IndexOf(rb);
        if (at < 0) { Contacts.Add(c); return; }
        // One contact per body. Between a passed-through contact and a real one, the real one
        // wins; between two of the same kind, the deeper one is kept.
        if (c.Through != Contacts[at].Through ? !c.Through : c.Depth > Contacts[at].Depth) Contacts[at] = c;
    }

    // A body met only along the way the hand came since the last step, ahead of where it started: pushed
    // along the hand's motion.
    private static void ConsiderSwept(Hand h, Collider col, Vector3 from, Vector3 to, Vector3 vel)
    {
        // Touching here is still last step's set, so bodies already in contact are not swept
        // again.
        if (col == null || col.attachedRigidbody is not Rigidbody rb || !Shape(col) || vel.sqrMagnitude < Radius ||
            IndexOf(rb) >= 0 || h.Touching.Contains(rb) || Verdict(rb) != Why.Ok) return;
        Bounds bounds = col.bounds;
        Vector3 near = col.ClosestPoint(OnSegment(from, to, bounds.center));
        // Only what lies ahead of the start along the motion counts.
        if (Vector3.Dot(near - from, vel) <= 0f) return;
        Contacts.Add(new Contact { Rb = rb, Normal = vel.normalized, Point = near, Depth = 0f });
    }

    // One contact: the prop's surface is brought towards the hand's speed along the normal, within what
    // the push force gives its mass in a step, lifting only as far as the hand rises, and turned about
    // its centre of mass where the contact is off-centre.
    private void Push(Hand h, Contact c, Vector3 vel)
    {
        Rigidbody rb = c.Rb;
        if (rb == null) return;
        h.TouchingNow.Add(rb);
        bool begin = !h.Touching.Contains(rb);
        if (begin) contacts++;
        Vector3 n = c.Normal;
        h.Normals[rb] = n;
        // Before is taken only at the first touch in a step, so the second hand and Grip see the
        // velocity the step started with.
        if (!Pending.TryGetValue(rb, out Touch t)) { t = new Touch { Before = rb.linearVelocity }; Pending[rb] = t; }
        float toward = Vector3.Dot(vel, n);
        // A contact that is receding or passed through still enters Pending and Normals, but gets
        // no push and adds no drive.
        if (toward < -0.1f || c.Through) return;
        // The other hand's change is not yet in linearVelocity, so it is added by hand to avoid
        // pushing twice.
        Vector3 push = t.Push;   // what the other hand already gave it this step
        Vector3 v = rb.linearVelocity + push;
        float behind = Vector3.Dot(rb.GetPointVelocity(c.Point) + push, n); // the surface's own motion over the contact
        if (begin) Tick(h, toward - behind);
        // Target speed along the normal: the hand's approach plus a depth term, capped at
        // MaxSpeed, minus what the surface already does. For example, toward 1 m/s at 2 cm deep
        // gives 1.16, and behind 0.5 leaves 0.66.
        float told = Mathf.Min(MaxSpeed, Mathf.Max(0f, toward) + Mathf.Min(c.Depth * DepthGain, MaxDepthSpeed)) - behind;
        // Drive builds even when the prop already keeps pace, so its friction is still made up.
        if (toward > 0.01f && told > -0.01f)
        {
            t.Drive += new Vector3(n.x, 0f, n.z) * toward;
            Pending[rb] = t;
        }
        if (told <= 0.01f) return;
        float dt = Time.fixedDeltaTime;
        // For example, 10 kg gives 50 m/s2, which is 1 m/s at a 0.02 s step. 2 kg hits the 250
        // ceiling, and 100 kg gives 5, raised to the 15 floor.
        float assumed = PushForce / Mathf.Max(rb.mass, 0.01f);
        float change = Mathf.Min(told, Mathf.Clamp(assumed, MinAccel, MaxAccel) * dt);
        change = Mathf.Min(change, MaxSpeed - Vector3.Dot(v, n));  // never past the hand's top speed
        if (change <= 0f) return;
        Vector3 point = n * change;
        // Lifting gets no MinAccel floor, so above about 51 kg (500 N at 9.81) a step lifts less
        // than gravity takes back.
        if (point.y > 0f) point.y = Mathf.Min(point.y,
            Mathf.Min(Mathf.Max(0f, vel.y - v.y), Mathf.Min(assumed, MaxAccel) * dt)); // up only as far as the hand still rises, at most what the force lifts
        if (point.sqrMagnitude < 0.000001f) return;
        rb.AddForce(point, ForceMode.VelocityChange);
        t.Push = push + point;
        Pending[rb] = t;
        Vector3 arm = c.Point - rb.worldCenterOfMass;
        float room = MaxSpin - rb.angularVelocity.magnitude;
        if (room > 0f && arm.sqrMagnitude > 0.0001f)
        {
            // cross(arm, point) / |arm|^2 is the spin that would move the contact point with the
            // perpendicular part of the push; only SpinShare of it is applied. The clamp to room
            // keeps the total spin at or under MaxSpin.
            Vector3 spin = Vector3.Cross(arm, point) / Mathf.Max(arm.sqrMagnitude, 0.01f) * SpinShare;
            rb.AddTorque(Vector3.ClampMagnitude(spin, room), ForceMode.VelocityChange);
        }
        pushes++;
        lastPushed = rb;
    }

    // The ground's friction made up along the hands' drive, after both hands. Held back while a heavy prop
    // is driven up a slope steeper than the push can carry (and marked so for a while), while it is lifted
    // or rising, and where it has stopped moving along although a lot was asked (marked as stuck).
    private Vector3 Grip(Rigidbody rb, Touch t)
    {
        Vector3 along = new(t.Drive.x, 0f, t.Drive.z);
        if (along.sqrMagnitude < 0.0001f || !Expected.TryGetValue(rb, out Vector3 next)) return Vector3.zero;
        Vector3 axis = along.normalized;
        Vector3 v = t.Before;
        float before = v.x * axis.x + v.z * axis.z;
        float gravity = Mathf.Abs(Physics.gravity.y);
        float now = Time.fixedTime;
        bool marked = Marks.TryGetValue(rb, out Mark mark);
        bool heavy = rb.mass * gravity > PushForce;
        if (before > MovingAgain)
        {
            // v.y / before is the rise per metre of its own motion, so mass x gravity x that is
            // the weight's share along the slope. For example, 100 kg rising 0.3 m/s while moving
            // 1 m/s along gives 294 N, which is under 500 N and not held.
            if (v.y > MinRise && rb.mass * gravity * v.y / before > PushForce)
            {
                // A prop the push can lift that rises this steeply is being carried up, not slid,
                // so no friction is made up.
                if (!heavy) { held++; return Vector3.zero; }
                // With no ground found below there is no slope to test, so it is held.
                if (!Slope(rb, axis, out float rise)) { held++; return Vector3.zero; }
                if (rb.mass * gravity * rise > PushForce)
                {
                    // The climb mark is re-read from the ground after HoldClimb instead of simply
                    // expiring.
                    Marks[rb] = new Mark { Way = axis, Until = now + HoldClimb, Climb = true };
                    held++;
                    return Vector3.zero;
                }
            }
            // Moving along freely lifts any refusal.
            if (marked) Marks.Remove(rb);
        }
        else
        {
            if (v.y > Rising) { held++; return Vector3.zero; }
            if (marked)
            {
                // A mark refuses only directions within about 26 degrees (cos 0.9) of the one
                // refused, so a push from another side still works.
                bool sameWay = Vector3.Dot(axis, mark.Way) > 0.9f;
                if (now < mark.Until && sameWay) { held++; return Vector3.zero; }
                if (mark.Climb && Slope(rb, axis, out float rise) && rb.mass * gravity * rise > PushForce)
                {
                    Marks[rb] = new Mark { Way = axis, Until = now + HoldClimb, Climb = true };
                    held++;
                    return Vector3.zero;
                }
                Marks.Remove(rb);
            }
        }
        // The velocity lost along the drive since the last step: what it was given then, minus
        // what it has now. For example, 1.0 m/s expected and 0.8 m/s now means 0.2 m/s was lost to
        // friction.
        float wanted = (next.x - v.x) * axis.x + (next.z - v.z) * axis.z;
        if (wanted <= 0f) return Vector3.zero;
        // At most MaxGrip x the weight as a velocity change per step. At 9.81 m/s2 and a 0.02 s
        // step that is about 0.2 m/s.
        float limit = MaxGrip * gravity * Time.fixedDeltaTime;
        // More lost than friction can explain, with the prop barely moving along, means something
        // holds it. That direction is then refused for HoldStuck.
        if (wanted > limit + NoProgress && before < NoProgress)
        {
            Marks[rb] = new Mark { Way = axis, Until = now + HoldStuck };
            held++;
            return Vector3.zero;
        }
        return axis * Mathf.Min(wanted, limit);
    }

    // The rise per metre along a direction of the ground under a prop, from the nearest hit below it.
    private static bool Slope(Rigidbody rb, Vector3 way, out float rise)
    {
        rise = 0f;
        GameManager gm = StaticInstance<GameManager>.Instance;
        int layers = (gm != null ? gm.geometryLayer.value : 0) | mask;
        int n = Physics.RaycastNonAlloc(rb.worldCenterOfMass, Vector3.down, Down, 3f, layers, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        Vector3 normal = Vector3.up;
        for (int i = 0; i < n; i++)
        {
            // The prop's own colliders are skipped. Of the rest, the nearest hit within 3 m sets
            // the normal.
            if (Down[i].collider == null || Down[i].collider.attachedRigidbody == rb || Down[i].distance >= nearest) continue;
            nearest = Down[i].distance;
            normal = Down[i].normal;
        }
        if (nearest == float.MaxValue) return false;
        // The ground plane's rise per horizontal metre along way. A 30 degree slope facing against
        // the push gives about 0.58. A near-vertical face (normal.y 0.1 or less) counts as 10, a
        // wall.
        rise = normal.y > 0.1f ? -(normal.x * way.x + normal.z * way.z) / normal.y : 10f;
        return true;
    }

    // A haptic tick when the hand hits something, stronger the harder.
    private void Tick(Hand h, float impact)
    {
        // Unscaled time, so haptic spacing holds under slow motion. Impacts under 0.1 m/s are
        // silent.
        if (impact < 0.1f || Time.unscaledTime < h.NextHaptic) return;
        h.NextHaptic = Time.unscaledTime + HapticGap;
        // Saturates at 2.5 m/s. At 1.25 m/s the two values are 0.035 and 0.425.
        float strength = Mathf.Clamp01(impact / 2.5f);
        SteamVRInput.Haptic(h.Left, 0.02f + 0.03f * strength, 0.15f + 0.55f * strength, 120f, true);
        ticks++;
    }

    private string State()
    {
        if (mask == -1) SetUp();
        return $"HandPush {VRConfig.HandPush.Value}, {BlockText()}; {maskText}; " +
            $"left {(Usable(true) ? "tracked" : "lost")} arm {left.ArmVel.magnitude:0.00} m/s, right {(Usable(false) ? "tracked" : "lost")} " +
            $"arm {right.ArmVel.magnitude:0.00} m/s, body {BodyVelocity().magnitude:0.00} m/s; contacts {contacts}, pushes {pushes}, " +
            $"ground friction made up {grips} times ({gripped:0.0} m/s in all, gravity {Physics.gravity.y:0.##} m/s2) and " +
            $"held back {held} times (up a steep slope, lifted, or held by something), " +
            $"haptic ticks {ticks}, last pushed {(lastPushed != null ? lastPushed.name : "-")}";
    }

    // Every body near the hands (or the player) and whether it can be pushed, nearest first.
    private static string List(float radius)
    {
        if (mask == -1) SetUp();
        List<(string Who, Vector3 At)> from = new();
        foreach (bool isLeft in new[] { true, false })
            if (Probe(isLeft, out Vector3 a, out Vector3 b, out _)) from.Add((isLeft ? "left hand" : "right hand", (a + b) * 0.5f));
        GameManager gm = StaticInstance<GameManager>.Instance;
        if (from.Count == 0 && gm != null && gm.PlayerScript != null) from.Add(("player", gm.PlayerScript.transform.position));
        if (from.Count == 0) return "no hands and no player";
        HashSet<Rigidbody> seen = new();
        List<(float Dist, string Line)> lines = new();
        int pushable = 0;
        foreach ((string who, Vector3 at) in from)
        {
            // All layers, so bodies off the push mask are listed too. seen drops repeats across
            // both points and multi-collider bodies.
            int n = Physics.OverlapSphereNonAlloc(at, radius, Wide, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Rigidbody rb = Wide[i].attachedRigidbody;
                if (rb == null || !seen.Add(rb)) continue;
                int layer = Wide[i].gameObject.layer;
                string why;
                if ((mask & 1 << layer) == 0) why = "not on a push layer";
                else
                {
                    Why verdict = Verdict(rb, out Entry e);
                    if (verdict == Why.Ok) pushable++;
                    why = Describe(rb, verdict, e);
                }
                float dist = Vector3.Distance(at, rb.worldCenterOfMass);
                lines.Add((dist, $"{rb.name} [{LayerMask.LayerToName(layer)}] {rb.mass:0.##} kg{(rb.isKinematic ? " kinematic" : "")} " +
                    $"{dist:0.00} m from the {who}: {why}"));
            }
        }
        lines.Sort((x, y) => x.Dist.CompareTo(y.Dist));
        StringBuilder text = new($"{lines.Count} bodies within {radius:0.##} m, {pushable} pushable ({maskText})");
        for (int i = 0; i < lines.Count && i < 25; i++) text.Append(" | ").Append(lines[i].Line);
        if (lines.Count > 25) text.Append(" | ...");
        return text.ToString();
    }

    // The bounds of a body's own solid colliders.
    private static Bounds BodyBounds(Rigidbody rb)
    {
        bool any = false;
        // Without solid colliders the bounds are a point at the centre of mass.
        Bounds bounds = new(rb.worldCenterOfMass, Vector3.zero);
        foreach (Collider c in rb.GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger || !c.enabled || c.attachedRigidbody != rb) continue;
            if (!any) { bounds = c.bounds; any = true; }
            else bounds.Encapsulate(c.bounds);
        }
        return bounds;
    }

    // The nearest pushable prop of a handy size, searched in wider and wider spheres.
    private static Rigidbody Nearest(Vector3 at)
    {
        foreach (float range in new[] { 10f, 25f, 60f })
        {
            Rigidbody best = null;
            float bestDist = float.MaxValue;
            int n = Physics.OverlapSphereNonAlloc(at, range, Wide, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Rigidbody rb = Wide[i].attachedRigidbody;
                if (rb == null || !Shape(Wide[i]) || Verdict(rb) != Why.Ok) continue;
                Bounds b = BodyBounds(rb);
                // Only props up to 1.5 m across and 5 cm to 2 m high.
                if (b.size.x > 1.5f || b.size.z > 1.5f || b.size.y > 2f || b.size.y < 0.05f) continue;
                float dist = (rb.worldCenterOfMass - at).sqrMagnitude;
                if (dist < bestDist) { bestDist = dist; best = rb; }
            }
            if (best != null) return best;
        }
        return null;
    }

    // Whether a box holds nothing but the body itself.
    private static bool Free(Vector3 center, Vector3 extents, Rigidbody self)
    {
        // Any other collider, floor included, makes the box not free; callers shrink the box to
        // 0.9 for that.
        int n = Physics.OverlapBoxNonAlloc(center, extents, Wide, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++) if (Wide[i].attachedRigidbody != self) return false;
        return true;
    }

    private static string Mat(Collider c)
    {
        if (c == null) return "nothing found";
        PhysicsMaterial m = c.sharedMaterial;
        if (m != null) return $"{c.name}: {m.name} {m.staticFriction:0.##}/{m.dynamicFriction:0.##} {m.frictionCombine}";
        // Without a material, Unity's default 0.6 friction applies.
        return c.name + ": default 0.6/0.6";
    }

    // Unity's precedence of friction combine modes: Maximum, then Multiply, then Minimum, then Average.
    private static int Rank(PhysicsMaterial m) => (m != null ? m.frictionCombine : PhysicsMaterialCombine.Average) switch
    {
        PhysicsMaterialCombine.Maximum => 3,
        PhysicsMaterialCombine.Multiply => 2,
        PhysicsMaterialCombine.Minimum => 1,
        _ => 0,
    };

    // The static friction between two colliders, as Unity combines it.
    private static float Friction(Collider a, Collider b)
    {
        PhysicsMaterial ma = a != null ? a.sharedMaterial : null;
        PhysicsMaterial mb = b != null ? b.sharedMaterial : null;
        float fa = ma != null ? ma.staticFriction : 0.6f;
        float fb = mb != null ? mb.staticFriction : 0.6f;
        switch (Mathf.Max(Rank(ma), Rank(mb)))
        {
            case 3: return Mathf.Max(fa, fb);
            case 2: return fa * fb;
            case 1: return Mathf.Min(fa, fb);
            default: return (fa + fb) * 0.5f;
        }
    }

    private static Collider FirstCollider(Rigidbody rb)
    {
        foreach (Collider c in rb.GetComponentsInChildren<Collider>())
            if (!c.isTrigger && c.enabled && c.attachedRigidbody == rb) return c;
        return null;
    }

    // The dev test: the nearest pushable prop is put in front of the weapon hand, the faked hand moves
    // into it and back, and what the prop did is logged.
    private IEnumerator Test(float speed, float distance)
    {
        testing = true;
        int run = ++testRuns;
        string tag = $"[push] test {run}";
        bool fakeBefore = HandRig.FakeHands;
        float pitchBefore = VR.HeadRig.TestPitch;
        try
        {
            speed = Mathf.Max(0.1f, speed);
            bool weaponLeft = VRConfig.LeftHanded;
            HandRig.FakeHands = true;
            HandRig.FakeWeaponMove = Vector3.zero;
            // Two frames so the fake hands are in place before their pose is read.
            yield return null;
            yield return null;
            GameManager gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.PlayerScript == null)
            {
                Plugin.Log.LogInfo(tag + " result: not in a level.");
                yield break;
            }
            if (mask == -1) SetUp();
            Rigidbody rb = Nearest(gm.PlayerScript.transform.position);
            if (rb == null)
            {
                Plugin.Log.LogInfo(tag + " result: no pushable prop within 60 m of the player.");
                yield break;
            }
            if (!Probe(weaponLeft, out Vector3 a, out Vector3 b, out _))
            {
                Plugin.Log.LogInfo(tag + " result: no hand pose.");
                yield break;
            }
            Vector3 mid = (a + b) * 0.5f;
            Quaternion yaw = Quaternion.Euler(0f, VR.HeadRig.HeadWorldRotation.eulerAngles.y, 0f);
            Bounds bounds = BodyBounds(rb);
            Vector3 local = Vector3.forward;
            Vector3 dir = yaw * local;
            Vector3 spot = Vector3.zero;
            Collider floor = null;
            string where = "ahead (no free direction found)";
            (Vector3 Way, string Name)[] ways =
            {
                (Vector3.forward, "ahead"),
                (new Vector3(0.7071f, 0f, 0.7071f), "front-right"),
                (Vector3.right, "right"),
                (new Vector3(-0.7071f, 0f, 0.7071f), "front-left"),
            };
            for (int s = 0; s < ways.Length; s++)
            {
                Vector3 way = yaw * ways[s].Way;
                // Half the prop's width along the direction, so its near side sits 0.5 m from the
                // hand.
                float reach = Mathf.Abs(bounds.extents.x * way.x) + Mathf.Abs(bounds.extents.z * way.z);
                Vector3 p = mid + way * (0.5f + reach);
                float ground = p.y - bounds.extents.y;
                Collider under = null;
                if (Physics.Raycast(new Vector3(p.x, mid.y + 0.5f, p.z), Vector3.down, out RaycastHit hit, 4f, gm.geometryLayer, QueryTriggerInteraction.Ignore))
                {
                    ground = hit.point.y + 0.02f;
                    under = hit.collider;
                }
                Vector3 at = new(p.x, ground + bounds.extents.y, p.z);
                // The first direction is kept as the fallback if none is free.
                if (s == 0) { spot = at; floor = under; }
                Vector3 half = bounds.extents * 0.9f;
                if (Free(at, half, rb) && !Physics.BoxCast(at, half, way, Quaternion.identity, distance, -1, QueryTriggerInteraction.Ignore))
                {
                    local = ways[s].Way;
                    dir = way;
                    spot = at;
                    floor = under;
                    where = ways[s].Name;
                    break;
                }
            }
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 from = rb.position;
            // The body is moved with the transform and its position set, then synced so queries
            // see it at once.
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.transform.position += spot - bounds.center;
            rb.position = rb.transform.position;
            Physics.SyncTransforms();
            rb.WakeUp();
            Vector3 look = spot - VR.HeadRig.HeadWorldPosition;
            VR.HeadRig.TestPitch = Mathf.Clamp(Mathf.Atan2(-look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg, 0f, 70f);
            Plugin.Log.LogInfo($"{tag}: {rb.name} [{LayerMask.LayerToName(rb.gameObject.layer)}] {rb.mass:0.##} kg, size {bounds.size:F2}, " +
                $"brought from {Vector3.Distance(from, rb.position):0.0} m away to stand 0.5 m {where} of the " +
                $"{(weaponLeft ? "left" : "right")} hand at {mid:F2}; head pitched {VR.HeadRig.TestPitch:0} deg down to see it.");
            yield return new WaitForSeconds(1.2f);
            if (rb == null)
            {
                Plugin.Log.LogInfo(tag + " result: the prop went away (broken?).");
                yield break;
            }
            Collider own = FirstCollider(rb);
            float friction = Friction(own, floor);
            float gravity = Mathf.Abs(Physics.gravity.y);
            Plugin.Log.LogInfo($"{tag} prop: constraints {rb.constraints}, drag {rb.linearDamping:0.##}, " +
                (rb.IsSleeping() ? "asleep" : "awake") + ", " + (rb.useGravity ? "gravity" : "no gravity") + " " +
                $"{Physics.gravity.y:0.##} m/s2; its material {Mat(own)}, the floor's {Mat(floor)}: friction about " +
                $"{friction:0.##} x {gravity:0.#} = {friction * gravity:0.#} m/s2 (the hand alone gives " +
                $"{Mathf.Clamp(PushForce / Mathf.Max(rb.mass, 0.01f), MinAccel, MaxAccel):0.#} m/s2; friction up to " +
                $"{MaxGrip * gravity:0.#} m/s2 is made up).");
            Vector3 start = rb.position;
            // Hand height is matched to the prop's centre, within -1.6 to 0.6 m.
            float dy = Mathf.Clamp(BodyBounds(rb).center.y - mid.y, -1.6f, 0.6f);
            HandRig.FakeWeaponMove = new Vector3(0f, dy, 0f);
            yield return new WaitForSeconds(0.3f);
            // Counters are snapshotted so the result reports only this run.
            int c0 = contacts, p0 = pushes, t0 = ticks, g0 = grips, h0 = held;
            float gr0 = gripped;
            float top = 0f;
            float z = 0f;
            while (z < distance && rb != null)
            {
                z = Mathf.Min(distance, z + speed * Time.deltaTime);
                HandRig.FakeWeaponMove = new Vector3(0f, dy, 0f) + local * z;
                top = Mathf.Max(top, rb.linearVelocity.magnitude);
                yield return null;
            }
            for (float t = 0f; t < 0.4f && rb != null; t += Time.deltaTime)
            {
                top = Mathf.Max(top, rb.linearVelocity.magnitude);
                yield return null;
            }
            if (rb == null)
            {
                Plugin.Log.LogInfo(tag + " result: the prop went away (broken?).");
                yield break;
            }
            // Measured before the hand pulls back; after is measured later to show whether it came
            // back with the hand.
            Vector3 pushed = rb.position - start;
            while (z > 0f)
            {
                z = Mathf.Max(0f, z - speed * Time.deltaTime);
                HandRig.FakeWeaponMove = new Vector3(0f, dy, 0f) + local * z;
                yield return null;
            }
            yield return new WaitForSeconds(1.5f);
            if (rb == null)
            {
                Plugin.Log.LogInfo(tag + " result: the prop went away (broken?).");
                yield break;
            }
            Vector3 after = rb.position - start;
            int made = grips - g0;
            Plugin.Log.LogInfo($"{tag} result: {rb.name}, hand {speed:0.0} m/s over {distance:0.00} m {where}, HandPush " +
                $"{VRConfig.HandPush.Value}: moved {Vector3.Dot(pushed, dir):0.00} m along the push, " +
                $"{Vector3.Dot(pushed, side):0.00} m sideways, {pushed.y:0.00} m up; {Vector3.Dot(after, dir):0.00} m " +
                $"along once the hand was back; top speed {top:0.00} m/s; contacts {contacts - c0}, pushes {pushes - p0}, " +
                $"ground friction made up {made} times ({(made > 0 ? (gripped - gr0) / made : 0f):0.00} m/s each) and " +
                $"held back {held - h0} times (up a steep slope, lifted, or held by something), " +
                $"haptic ticks {ticks - t0} (none on the null headset). Expected: on, 0.3 m or more along, top speed " +
                $"about {MaxSpeed:0} m/s or less, not back with the hand; off, under 0.05 m and no pushes.");
        }
        finally
        {
            // Runs on every exit from the iterator, yield break included, restoring the fake
            // hands, pitch and testing flag.
            HandRig.FakeWeaponMove = Vector3.zero;
            HandRig.FakeHands = fakeBefore;
            VR.HeadRig.TestPitch = pitchBefore;
            testing = false;
        }
    }

    private sealed class Hand
    {
        public readonly bool Left;
        public bool Has;
        public bool HadFixed;
        public Vector3 LastBody;
        public Vector3 ArmVel;
        public Vector3 FixedBody;
        public float NextHaptic;
        /// <summary>
        /// Not readonly: Step swaps the two sets each step.
        /// </summary>
        public HashSet<Rigidbody> Touching = new();
        public HashSet<Rigidbody> TouchingNow = new();
        public readonly Dictionary<Rigidbody, Vector3> Normals = new();

        public Hand(bool left) => Left = left;
    }

    private struct Contact
    {
        public Rigidbody Rb;
        public Vector3 Point;
        public Vector3 Normal;
        public float Depth;
        public bool Through;
    }

    private struct Entry
    {
        public Why Fixed;
        public Unit Unit;
        public Component What;
    }

    private struct Mark
    {
        /// <summary>
        /// Direction refused until Until in fixed time; Climb marks a slope to re-read rather than
        /// a stuck hold.
        /// </summary>
        public Vector3 Way;
        public float Until;
        public bool Climb;
    }

    private struct Touch
    {
        /// <summary>
        /// Velocity when first touched in the step; Push is all velocity change given that step;
        /// Drive is summed horizontal normal x approach speed.
        /// </summary>
        public Vector3 Before;
        public Vector3 Push;
        public Vector3 Drive;
    }

    private enum Why : byte
    {
        Ok, Player, Unit, Interactable, Car, Kinematic, Frozen, Heavy, Broken, Owned
    }
}
