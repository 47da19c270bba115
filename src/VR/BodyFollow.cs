/*
 * Moves the player's walker Rigidbody, one physics step at a time, towards where the VR head has
 * leaned in the room, and turns the result into a camera anchor, an eye point, a view fade and a
 * stretched hitbox. The head's flat offset (HeadFlat) minus what the body has already followed
 * (absorbed) is the residual that Step sweeps the body's capsules along and checks against a
 * remembered ground reference before writing rig.position. PlayFrame and PlayAnchor place the play
 * space origin at the body minus absorbed, interpolated between physics steps, and SyncYaw keeps
 * absorbed consistent when the game camera or a carrier turns. AfterPlace runs View, which sweeps
 * a sphere from the body's axis to find the eye, sets the fade and reshapes the hitbox. Harmony
 * postfixes hand that eye to the game for the player, except while a projectile is being created.
 * Every entry point calls Bind first, which attaches to or detaches from the current player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using CMF;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using UnityEngine;

namespace SulfurVR.VR;

// The body follows the head's lean in the room: every physics step the walker's Rigidbody is
// swept towards the head with the body's own capsules, and a move is refused where the ground
// under it steps up, steps down or ends in a way its slope does not explain.
[DefaultExecutionOrder(10001)]
internal sealed class BodyFollow : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; every static accessor reads whichever instance woke last and treats a null
    /// instance as off.
    /// </summary>
    public static BodyFollow Instance { get; private set; }

    // The fade the view gets while the head is inside geometry or leans past the body. Reads
    // as 0 once the frame it was written on has passed, so a paused menu clears it without
    // an update.
    public static float ViewFade =>
        Instance != null && Instance.viewFrame >= Time.frameCount - 1 ? Instance.fade : 0f;

    // -- patches: the player's EyesPosition and aim point are the eye the view sees from.
    //    ThrowableWeapon.Throw and Weapon.SpawnOnStartShoot keep the game's own eye while
    //    they create the projectile.
    public static void Patch(Harmony h)
    {
        // AccessTools returns null for a member it cannot find, so each patch is optional and a
        // missing one is only logged.
        var eyes = AccessTools.PropertyGetter(typeof(Unit), "EyesPosition");
        var aim = AccessTools.Method(typeof(Unit), "GetPositionToAimAt");
        if (eyes != null)
        {
            // The same postfix serves both getters; it changes the result only for the player unit
            // (see PlayerEye).
            h.Patch(eyes, postfix: new HarmonyMethod(typeof(BodyFollow), nameof(PlayerEye)));
        }
        else
        {
            Plugin.Log.LogWarning("Unit.EyesPosition not found: enemies see the body, not the head.");
        }
        if (aim != null)
        {
            h.Patch(aim, postfix: new HarmonyMethod(typeof(BodyFollow), nameof(PlayerEye)));
        }
        else
        {
            Plugin.Log.LogWarning("Unit.GetPositionToAimAt not found: enemies aim at the body, not the head.");
        }
        // The prefix raises flatEyeScope and the finalizer lowers it; a Harmony finalizer also
        // runs when the original throws, so the counter cannot stay raised after a failed spawn.
        var guard = new HarmonyMethod(typeof(BodyFollow), nameof(FlatEyeOn));
        var done = new HarmonyMethod(typeof(BodyFollow), nameof(FlatEyeOff));
        // Each overload is picked by its exact parameter list: Throw with none, SpawnOnStartShoot
        // with a single int.
        MethodInfo[] spawns =
        {
            AccessTools.Method(typeof(ThrowableWeapon), "Throw", Type.EmptyTypes),
            AccessTools.Method(typeof(Weapon), "SpawnOnStartShoot", new[] { typeof(int) }),
        };
        foreach (var m in spawns)
        {
            if (m == null)
            {
                Plugin.Log.LogWarning("[headbody] a throw spawn check was not found: it sees from the head.");
                continue;
            }
            // Each spawn method is patched on its own, so a failure on one still leaves the other
            // guarded.
            try
            {
                h.Patch(m, prefix: guard, finalizer: done);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[headbody] patch on {m.Name} failed ({e.Message}): it sees from the head.");
            }
        }
    }

    /// <summary>
    /// Replaces the game's eye or aim point only for the player, only while no spawn scope is open,
    /// and only while TryEye has a recent eye; in every other case the game's value stands.
    /// </summary>
    private static void PlayerEye(Unit __instance, ref Vector3 __result)
    {
        if (__instance.isPlayer && flatEyeScope == 0 && TryEye(out var e))
        {
            __result = e;
        }
    }

    // Held across a projectile's creation, so the spawn uses the game's own eye.
    private static int flatEyeScope;

    private static void FlatEyeOn() => flatEyeScope++;

    /// <summary>
    /// Never lowers the counter below zero, and hands the exception back so Harmony rethrows it
    /// unchanged (returning null would swallow it).
    /// </summary>
    private static Exception FlatEyeOff(Exception __exception)
    {
        if (flatEyeScope > 0)
        {
            flatEyeScope--;
        }
        return __exception;
    }

    // The walker's own parts, nothing extra is placed.
    private Player player;
    private ExtendedAdvancedWalkerController walker;
    private Mover mover;
    private Rigidbody rig;
    private Transform body;
    private CapsuleCollider moveCap;
    private CapsuleCollider hitbox;
    /// <summary>
    /// Parallel lists: capMasks[i] is the collision mask for bodyCaps[i]. Attach fills them
    /// together and Unbind clears them together.
    /// </summary>
    private readonly List<CapsuleCollider> bodyCaps = new();
    private readonly List<int> capMasks = new();
    /// <summary>
    /// viewMask is what the eye sweep, the fade and the wall probes stop on; hitMask is what the
    /// hitbox can touch, used for its overlap tests.
    /// </summary>
    private int viewMask;
    private int hitMask;
    /// <summary>
    /// The largest world radius among the body's capsules, used as the distance from the axis to
    /// the body's side.
    /// </summary>
    private float bodyR;
    /// <summary>
    /// One shared result buffer for every cast in this class; a NonAlloc query returns at most its
    /// 24 entries, and each result must be read before the next cast overwrites it.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[24];
    private readonly Collider[] overlaps = new Collider[64];

    /// <summary>
    /// lastYaw is the camera yaw at which absorbed was last brought in step; lastCarrier is the
    /// carrier's flat heading at that moment.
    /// </summary>
    private Quaternion lastYaw = Quaternion.identity;
    private Quaternion lastCarrier = Quaternion.identity;
    /// <summary>
    /// absorbed is the flat world offset of the head the body has already followed; the play space
    /// origin is the body minus it. originLast is that origin at the last physics step, where the
    /// anchor's interpolation starts.
    /// </summary>
    private Vector3 absorbed;
    private Vector3 originLast;
    private bool haveYaw;
    // The surface the body rides on (null: none), and its flat heading as last seen.
    private Transform carrierT;
    /// <summary>
    /// While following is off, the camera's flat offset from the game's anchor, kept in the
    /// camera's yaw frame so it turns with the camera.
    /// </summary>
    private Vector3 offLocal;

    // -- anchor: the game's camera anchor relative to the body, and the one this placed.
    private Vector3 gameAnchorRel;
    /// <summary>
    /// The anchor last returned while following, used to keep the camera where it was when
    /// following is switched off.
    /// </summary>
    private Vector3 lastPlayAnchor;
    private bool haveGameAnchor;
    /// <summary>
    /// followOn is the dev switch; following is whether the last physics step was allowed to
    /// follow; stuck is whether that step was blocked while trying.
    /// </summary>
    private bool followOn = true;
    private bool following;
    private bool stuck;
    /// <summary>
    /// The reason the last step could not follow and the game state at that time, kept for the
    /// debug text.
    /// </summary>
    private GameState whyState;
    private Why why = Why.NoPlayer;
    private Block block;
    private Collider blockCol;
    /// <summary>
    /// The head's flat offset still not followed: HeadFlat minus absorbed, reduced by the move of
    /// the current step.
    /// </summary>
    private Vector3 residual;
    /// <summary>
    /// Counters for the debug text only.
    /// </summary>
    private int steps, moves, blockedSteps, upSteps, downSteps, ledgeSteps;
    /// <summary>
    /// The frame View last finished; -10 marks the eye and fade as stale for TryEye and ViewFade.
    /// </summary>
    private int viewFrame = -10;

    // -- ground reference: the point the body stands on, on the surface it belongs to, and
    //    that surface's slope. A height change the slopes do not explain is summed up in
    //    unexplained and may not pass MaxRise.
    private const float DeadZone = 0.015f;
    /// <summary>
    /// Metres per second. Per physics step the move is at most MaxSpeed times fixedDeltaTime, e.g.
    /// 6 × 0.02 s = 0.12 m at 50 Hz.
    /// </summary>
    private const float MaxSpeed = 6f;
    private const float Shrink = 0.01f; // sweep capsule radius is this much smaller
    private const float Skin = 0.01f;    // distance kept from what a sweep hits
    private const float MaxRise = 0.05f; // accumulated unexplained height the body rides over
    private const float StepTol = 0.02f; // unexplained height of a single move treated as nothing
    /// <summary>
    /// The lean past the body's side, in metres, over which the lean fade goes from none (0.3) to
    /// full (0.5).
    /// </summary>
    private const float LeanFadeFrom = 0.3f;
    private const float LeanFadeFull = 0.5f;
    /// <summary>
    /// Radius of the sphere swept from the body's axis to place the eye and measure the view depth.
    /// </summary>
    private const float ViewRadius = 0.12f;
    /// <summary>
    /// FadeStart and FadeFull are how deep the head sits in geometry when the fade begins (2 cm)
    /// and is full (7 cm); FadeRelease is the seconds a full fade takes to clear.
    /// </summary>
    private const float FadeStart = 0.02f;
    private const float FadeFull = 0.07f;
    private const float FadeRelease = 0.15f;
    /// <summary>
    /// How far above the eye the stretched hitbox reaches.
    /// </summary>
    private const float HeadTop = 0.12f;
    /// <summary>
    /// TeleportSq is 1.5 m squared: an origin jump larger than that is not interpolated. GameMoveSq
    /// is 1 mm squared: a game move of the body larger than that retakes the ground reference.
    /// </summary>
    private const float TeleportSq = 2.25f;
    private const float GameMoveSq = 0.001f * 0.001f;
    /// <summary>
    /// Pitch of the carrier in degrees over which FlatYaw blends from its flattened forward to the
    /// heading across its right axis.
    /// </summary>
    private const float NoseFrom = 50f;
    private const float NoseFull = 70f;
    private Collider groundRefCol;
    private Transform groundRefT; // the surface's transform, when the body rides a moving one
    /// <summary>
    /// Whether groundRefLocal is in groundRefT's local space. It stays true after that transform is
    /// destroyed, which is how Step notices the surface is gone (groundRefOnT with groundRefT
    /// reading null).
    /// </summary>
    private bool groundRefOnT;
    private Vector3 groundRefLocal;
    /// <summary>
    /// Tangent of the reference surface's slope; zero for anything steeper than the walker takes
    /// (see SlopeTan).
    /// </summary>
    private float groundRefSlope;
    /// <summary>
    /// Signed sum, in metres, of the height changes that slopes did not explain since the reference
    /// was last measured from scratch; its magnitude may not pass MaxRise.
    /// </summary>
    private float unexplained;
    /// <summary>
    /// Tangent of the walker's slope limit, capped at 45°, so at most 1.
    /// </summary>
    private float maxSlopeTan;
    /// <summary>
    /// What the last passing GroundCheck found; Step takes it as the new reference once the checked
    /// move is written.
    /// </summary>
    private Vector3 checkPoint;
    private Collider checkCol;
    private float checkSlope;
    private float checkExtra;
    private bool haveGroundRef;
    private Vector3 lastAfter; // body position after the last step
    private bool haveAfter;

    // -- view: the eye is the head pulled back towards the body's axis by a sphere sweep
    //    against geometry; the view fades while the camera is inside geometry or the lean
    //    goes past the body.
    private Vector3 eye;
    /// <summary>
    /// The head's world position at the last View, used by the wall test's log.
    /// </summary>
    private Vector3 viewHead;
    /// <summary>
    /// eyeDepth is how far the eye was pulled back towards the axis; viewDepth is how deep the real
    /// head sits in geometry and drives the fade.
    /// </summary>
    private float eyeDepth;
    private float viewDepth;
    /// <summary>
    /// Flat distance of the unfollowed head offset from the body's axis.
    /// </summary>
    private float lean;
    private float fade;
    /// <summary>
    /// Unscaled time of the last fade update, so the release rate is per second and holds while the
    /// game is paused.
    /// </summary>
    private float fadeTime;
    private bool leanCounts; // whether this frame's state counts the lean at all

    // -- hitbox: stretched up to the eye and shifted under it while the view is on.
    private float baseHeight;
    /// <summary>
    /// baseHeight and baseCenter are the game's hitbox values that RestoreHitbox puts back;
    /// writtenHeight and writtenCenter are what this last wrote, compared against the hitbox to
    /// tell whether the game has written it since.
    /// </summary>
    private float writtenHeight;
    private Vector3 baseCenter;
    private Vector3 writtenCenter;
    private bool wroteHitbox;
    private const int MaxPassing = 32; // loose ones allowed through the hitbox at once (rest are stopped)
    /// <summary>
    /// Colliders whose collision with the hitbox is switched off by this class and must be switched
    /// back on by ReleasePassing.
    /// </summary>
    private readonly List<Collider> passing = new(MaxPassing);

    // -- debug test: stages the head against the world and keeps what it did there.
    private Vector3 hitboxShift;
    private float hitboxStretch;
    /// <summary>
    /// The loose body that could not be let through when the limit was reached, shown in the debug
    /// text.
    /// </summary>
    private Collider hitboxBlocker;
    /// <summary>
    /// The running fake head animation, so a new one can stop it.
    /// </summary>
    private Coroutine headMove;
    private int testN;
    private bool tracking;
    private Vector3 camStart;
    private Vector3 testPosStart;
    private float camErr;
    private float maxFade;

    // ---- patches and debug commands ----------------------------------------

    private void Awake()
    {
        // Registers the dev commands; the latest instance also becomes Instance.
        Instance = this;
        DevCommands.Register("headpos", a =>
        {
            // Invariant culture so "0.5" parses the same whatever the system's decimal separator
            // is.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var to = new Vector3(float.Parse(a[0], inv), float.Parse(a[1], inv), float.Parse(a[2], inv));
            var s = a.Length > 3 ? float.Parse(a[3], inv) : 0f;
            MoveTestHead(to, s);
            return $"fake head offset to {to:F2} m over {s:0.0} s";
        });
        DevCommands.Register("headbody", a =>
        {
            // With no argument the command prints the full state text from Info.
            if (a.Length == 0)
            {
                return Info();
            }
            switch (a[0])
            {
                case "on":
                    if (!followOn)
                    {
                        followOn = true;
                        if (Bind())
                        {
                            // Snap now: the part of the old camera's offset from the body
                            // becomes what the body has already followed.
                            var play0 = body.position + (haveGameAnchor ? gameAnchorRel : Vector3.zero)
                                + Yaw() * offLocal;
                            var delta = rig.position + AxisOffset() - play0;
                            // Only the flat part is taken: the anchor keeps the game's height, so
                            // a vertical difference must not become followed offset.
                            absorbed = new Vector3(delta.x, 0f, delta.z);
                            // Setting originLast to the same origin stops Anchor from
                            // interpolating across the snap.
                            originLast = rig.position - absorbed;
                            lastYaw = Yaw();
                            haveYaw = true;
                            carrierT = null;
                            stuck = false;
                            haveGroundRef = false;
                        }
                        // Cleared even if Bind failed, so the off offset is never applied once
                        // following is on.
                        offLocal = Vector3.zero;
                    }
                    return "body follows the head";
                case "off":
                    if (followOn)
                    {
                        followOn = false;
                        if (Bind() && haveGameAnchor)
                        {
                            // Where the camera was last placed relative to the game's anchor;
                            // stored in the camera's yaw frame, flat, so PlayAnchor can keep the
                            // camera there while following is off.
                            var stick = lastPlayAnchor - (body.position + gameAnchorRel);
                            offLocal = Quaternion.Inverse(Yaw()) * new Vector3(stick.x, 0f, stick.z);
                        }
                        // Hitbox restored and fade cleared, and viewFrame set stale so TryEye and
                        // ViewFade stop reporting immediately.
                        RestoreHitbox();
                        fade = 0f;
                        viewFrame = -10;
                    }
                    return "body no longer follows the head (the old camera, the body's eye, no fade)";
                case "test":
                    return StartTest(a.Length > 1 ? a[1] : "lean");
                default:
                    // Any other word throws, which carries the usage text.
                    throw new Exception("headbody [on|off|test lean|step|turn|wall|recenter|wallrecenter]");
            }
        });
    }

    // -- state: the walker, the body's capsules, world space offsets ----------

    private bool Bind()
    {
        // Resolves the current player on every call: a different player is attached, a missing one
        // is detached. Returns true only with both a Rigidbody and a movement capsule.
        var gm = StaticInstance<GameManager>.Instance;
        var p = gm != null ? gm.PlayerScript : null;
        if (p == null || p.movement == null)
        {
            if (player != null)
            {
                Unbind();
            }
            why = Why.NoPlayer;
            return false;
        }
        if (p != player)
        {
            Attach(p, gm);
        }
        return rig != null && moveCap != null;
    }

    /// <summary>
    /// Restores the hitbox and the switched-off collisions first, since both need the hitbox
    /// reference cleared below.
    /// </summary>
    private void Unbind()
    {
        RestoreHitbox();
        ReleasePassing(true);
        player = null;
        walker = null;
        mover = null;
        rig = null;
        body = null;
        moveCap = null;
        hitbox = null;
        bodyCaps.Clear();
        capMasks.Clear();
        eye = Vector3.zero;
        viewFrame = -10;
        fade = 0f;
        carrierT = null;
        haveGameAnchor = false;
        groundRefT = null;
        groundRefCol = null;
    }

    /// <summary>
    /// Unbind first, so the capsule lists and any hitbox changes belong to the new player only.
    /// </summary>
    private void Attach(Player p, GameManager gm)
    {
        Unbind();
        player = p;
        walker = p.movement;
        mover = walker.Mover;
        body = walker.transform;
        rig = walker.GetComponent<Rigidbody>();
        // Falls back to any capsule on the walker when playerCollider is not set.
        moveCap = walker.playerCollider != null ? walker.playerCollider : walker.GetComponent<CapsuleCollider>();
        hitbox = walker.hitboxCollider;
        wroteHitbox = false;
        hitboxBlocker = null;
        stuck = false;
        haveGroundRef = false;
        haveAfter = false;
        block = Block.None;
        blockCol = null;
        bodyR = 0f;
        // Every solid capsule on the walker's Rigidbody sweeps, each with its own layer's mask.
        foreach (var c in body.GetComponentsInChildren<CapsuleCollider>(true))
        {
            // Skips triggers and capsules that belong to another Rigidbody, such as a hitbox on
            // its own body, so only capsules that move with rig are swept.
            if (c.isTrigger || c.GetComponentInParent<Rigidbody>() != rig)
            {
                continue;
            }
            bodyCaps.Add(c);
            capMasks.Add(CollisionMask(c.gameObject.layer));
            CapsuleWorld(c, Vector3.zero, out var v0, out var v1, out var vr);
            bodyR = Mathf.Max(bodyR, vr);
        }
        // View sweeps stop on geometry and on what blocks the enemies' sight, not on the
        // body's layer, the hitbox's layer, ignore raycast or the UI panels.
        var own = 1 << body.gameObject.layer
                  | (hitbox != null ? 1 << hitbox.gameObject.layer : 0)
                  | 1 << 2
                  | 1 << SulfurVR.UI.VRUI.PanelLayer;
        viewMask = (gm.geometryLayer.value | gm.enemyOcclusionLayers.value) & ~own;
        hitMask = hitbox != null ? CollisionMask(hitbox.gameObject.layer) : 0;
        // e.g. a slope limit of 30° gives tan ≈ 0.577; any limit above 45° is read as 45°, tan 1.
        maxSlopeTan = Mathf.Tan(Mathf.Min(walker.slopeLimit, 45f) * Mathf.Deg2Rad);
        // Reset needs player and rig, so it runs after they are set.
        Reset();
        var r = new StringBuilder("[headbody] attached: ");
        r.Append($"rigidbody interpolation {(rig != null ? rig.interpolation.ToString() : "none")}, "
                 + $"kinematic {rig != null && rig.isKinematic}, physics step {Time.fixedDeltaTime * 1000f:0.0} ms; ");
        for (int i = 0; i < bodyCaps.Count; i++)
        {
            var c = bodyCaps[i];
            CapsuleWorld(c, Vector3.zero, out var q0, out var q1, out var qr);
            r.Append($"capsule {c.name} (layer {c.gameObject.layer}) r {qr:0.00} from {Mathf.Min(q0.y, q1.y) - qr - body.position.y:0.00} "
                     + $"to {Mathf.Max(q0.y, q1.y) + qr - body.position.y:0.00} m, sweeps {Layers(capMasks[i])}; ");
        }
        r.Append($"body side {bodyR:0.00} m from the axis; ");
        if (mover != null)
        {
            var sensor = mover.sensor;
            r.Append($"ground sensor {mover.sensorType}, radius {sensor?.sphereCastRadius ?? 0f:0.00}, reach {sensor?.castLength ?? 0f:0.00} m, "
                     + $"step height ratio {mover.stepHeightRatio:0.00} of {mover.colliderHeight:0.00} m, thickness {mover.colliderThickness:0.00}, slope limit {walker.slopeLimit:0} deg; ");
        }
        if (hitbox != null)
        {
            var rb = hitbox.attachedRigidbody;
            r.Append($"hitbox {hitbox.name} (layer {hitbox.gameObject.layer}, own rigidbody {rb != null && rb != rig}, kinematic {rb != null && rb.isKinematic}, "
                     + $"trigger {hitbox.isTrigger}) r {hitbox.radius:0.00} h {hitbox.height:0.00} centre {hitbox.center:F2} dir {hitbox.direction}, "
                     + $"touches {Layers(hitMask)}; ");
        }
        r.Append($"walker heights stand {walker.heightWhenStanding:0.00} crouch {walker.heightWhenCrouching:0.00}, "
                 + $"hitbox stand {walker.hitboxHeightWhenStanding:0.00} crouch {walker.hitboxHeightWhenCrouching:0.00}; ");
        r.Append("view blocked by " + Layers(viewMask) + ".");
        Plugin.Log.LogInfo(r.ToString());
    }

    // Layers this layer collides with, read off the project's physics matrix, minus
    // layer 2 (ignore raycast).
    private static int CollisionMask(int layer)
    {
        // Bit l is set for every layer the physics matrix lets this layer collide with.
        int mask = 0;
        for (int l = 0; l < 32; l++)
        {
            if (!Physics.GetIgnoreLayerCollision(layer, l))
            {
                mask |= 1 << l;
            }
        }
        return mask & ~(1 << 2);
    }

    /// <summary>
    /// Names joined by "/", with a layer's number where it has no name; an empty mask gives an
    /// empty string.
    /// </summary>
    private static string Layers(int mask)
    {
        var names = new List<string>();
        for (int l = 0; l < 32; l++)
        {
            if ((mask & (1 << l)) != 0)
            {
                var n = LayerMask.LayerToName(l);
                names.Add(string.IsNullOrEmpty(n) ? l.ToString() : n);
            }
        }
        return string.Join("/", names);
    }

    // The player's own body: no sweep stop, no view stop, no deflection.
    private bool Own(Collider c) =>
        c != null && (c.attachedRigidbody == rig || c.transform.IsChildOf(body));

    // After the play space was recentred.
    public void Recentered()
    {
        // After a recentre the new head offset counts as already followed, so the body does not
        // walk to it.
        if (Bind())
        {
            Reset();
        }
    }

    /// <summary>
    /// absorbed is set to the current head offset, so residual becomes zero; originLast matches, so
    /// the anchor does not interpolate, and the ground is measured afresh on the next step.
    /// </summary>
    private void Reset()
    {
        if (player == null || rig == null)
        {
            return;
        }
        lastYaw = Yaw();
        haveYaw = true;
        absorbed = HeadFlat();
        originLast = rig.position - absorbed;
        residual = Vector3.zero;
        stuck = false;
        haveGroundRef = false;
    }

    // World metres of body per play space metre of the head, the rig's own scale.
    private static float Scale => Mathf.Max(0.1f, VRConfig.WorldScale.Value);

    /// <summary>
    /// Only the camera controls' yaw; pitch and roll are dropped.
    /// </summary>
    private Quaternion Yaw() => Quaternion.Euler(0f, player.cameraControls.eulerAngles.y, 0f);

    // The head's flat offset in world axes, turned by the game camera's yaw.
    private Vector3 HeadFlat()
    {
        // Height is dropped before the turn. Example: offset (0.4, 1.6, 0), scale 2, yaw 0 gives
        // (0.2, 0, 0).
        var o = HeadRig.HeadOffset;
        return Yaw() * (new Vector3(o.x, 0f, o.z) / Scale);
    }

    // The body is placed by a script (kinematic) or sits parked in a car.
    private bool Carried() =>
        rig.isKinematic || (!walker.enabled && body.parent != null && body.GetComponentInParent<DriveableCar>() != null);

    // The surface the body is riding on (null while it stands on the world).
    private Transform Carrier() => body.parent != null && Carried() ? body.parent : null;

    // The carrier's heading on the ground plane. Its forward, flattened, is used while the
    // carrier is near level; as it tips over the blend moves to the heading across its right
    // axis. Both are taken on the side of the last heading.
    private static Quaternion FlatYaw(Transform t, Quaternion last)
    {
        var ahead = last * Vector3.forward;
        var fwd = t.forward;
        fwd.y = 0f;
        var side = Vector3.Cross(t.right, Vector3.up);
        // Both candidates are flipped onto the side of the last heading, so a carrier that tips
        // past vertical does not turn the view by 180°.
        if (Vector3.Dot(fwd, ahead) < 0f)
        {
            fwd = -fwd;
        }
        if (Vector3.Dot(side, ahead) < 0f)
        {
            side = -side;
        }
        // For a unit forward the flattened length is the cosine of the carrier's pitch. Example at
        // 60°: cos 0.5 lies between cos 50° ≈ 0.643 and cos 70° ≈ 0.342 at t ≈ 0.475, and
        // SmoothStep gives w ≈ 0.46.
        var w = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
            Mathf.Cos(NoseFrom * Mathf.Deg2Rad), Mathf.Cos(NoseFull * Mathf.Deg2Rad), fwd.magnitude));
        var dir = Vector3.Lerp(fwd.sqrMagnitude > 1e-8f ? fwd.normalized : Vector3.zero,
            side.sqrMagnitude > 1e-8f ? side.normalized : Vector3.zero, w);
        // When the blend has no length the last heading is kept.
        return dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir, Vector3.up) : last;
    }

    // Keeps what was followed in step with turns of the game camera and of the carrier.
    private void SyncYaw()
    {
        // Runs before every use of absorbed, so the camera yaw and carrier heading it is expressed
        // against are current.
        var y = Yaw();
        var carrier = Carrier();
        var carrierYaw = carrier != null ? FlatYaw(carrier, lastCarrier) : Quaternion.identity;
        // A new carrier, or none, takes its current heading as the baseline, so changing carriers
        // is not read as a turn.
        if (!haveYaw || !ReferenceEquals(carrier, carrierT))
        {
            carrierT = carrier;
            lastCarrier = carrierYaw;
        }
        if (!haveYaw)
        {
            lastYaw = y;
            haveYaw = true;
            return;
        }
        // Dot of two unit quaternions near ±1 means the same rotation (q and -q both), so without
        // a carrier nothing has changed.
        if (carrier == null && Mathf.Abs(Quaternion.Dot(y, lastYaw)) > 0.9999999f)
        {
            return;
        }
        var turn = carrier != null ? carrierYaw * Quaternion.Inverse(lastCarrier) : Quaternion.identity;
        if (carrier != null)
        {
            // A carrier turn rotates what was followed with it; originLast moves by the same
            // difference so origin = body - absorbed still holds.
            var turned = turn * absorbed;
            turned.y = 0f;
            originLast -= turned - absorbed;
            absorbed = turned;
        }
        var o = HeadRig.HeadOffset;
        var flat = new Vector3(o.x, 0f, o.z) / Scale;
        // The head offset under the new yaw minus under the old yaw (turned with the carrier) is
        // added to absorbed. That leaves residual = HeadFlat - absorbed unchanged by a camera turn
        // and turned with the carrier, so turning never makes the body walk.
        var d = y * flat - turn * lastYaw * flat;
        absorbed += d;
        originLast -= d;
        lastYaw = y;
        lastCarrier = carrierYaw;
    }

    // The movement capsule's centre, flat, relative to the body.
    private Vector3 AxisOffset()
    {
        // Flat offset of the movement capsule's centre from the body's pivot; the camera anchor
        // and the axis are built on that centre.
        var c = (moveCap.transform.TransformPoint(moveCap.center) - body.position);
        return new Vector3(c.x, 0f, c.z);
    }

    // ---- camera anchor -------------------------------------------------------

    public Vector3 PlayAnchor(Vector3 anchor)
    {
        // Called with the game's camera anchor; records it relative to the body and returns the
        // anchor to use. On any failure the game's anchor is returned unchanged.
        try
        {
            if (!Bind())
            {
                return anchor;
            }
            gameAnchorRel = anchor - body.position;
            haveGameAnchor = true;
            if (!followOn)
            {
                // Following is off: the game's anchor plus the offset kept when it was switched
                // off.
                return anchor + Yaw() * offLocal;
            }
            lastPlayAnchor = Anchor(anchor);
            return lastPlayAnchor;
        }
        catch (Exception e)
        {
            Failed("camera anchor", e);
            return anchor;
        }
    }

    /// <summary>
    /// Shared by every failure site; only the first five failures are logged, the count keeps
    /// rising after that.
    /// </summary>
    private static int failures;

    private static void Failed(string what, Exception e)
    {
        if (failures++ < 5)
        {
            Plugin.Log.LogError($"[headbody] {what} failed: {e}");
        }
    }

    // The play space origin: the body minus what it has followed of the head.
    public static bool PlayFrame(out Vector3 origin, out Quaternion yaw)
    {
        // Returns false and zero values while following is off or no player is bound.
        origin = Vector3.zero;
        yaw = Quaternion.identity;
        var self = Instance;
        if (self == null || !self.followOn)
        {
            return false;
        }
        try
        {
            if (!self.Bind())
            {
                return false;
            }
            self.SyncYaw();
            // While carried, the body's transform position is used, otherwise the Rigidbody's.
            origin = (self.Carried() ? self.body.position : self.rig.position) - self.absorbed;
            yaw = self.Yaw();
            return true;
        }
        catch (Exception e)
        {
            Failed("play frame", e);
            return false;
        }
    }

    // The anchor sits on the body's axis minus what was followed, interpolated between the
    // last physics step and this one; its height stays the game's.
    private Vector3 Anchor(Vector3 anchor)
    {
        // Falls back to the game's anchor when nothing is bound.
        if (!Bind())
        {
            return anchor;
        }
        SyncYaw();
        Vector3 at;
        if (Carried())
        {
            // A carried body is not interpolated; originLast tracks it so interpolation resumes
            // from here once it is released.
            at = body.position - absorbed;
            originLast = rig.position - absorbed;
        }
        else
        {
            // A jump this far is a placement: no interpolation across it.
            var rp = rig.position - absorbed;
            if ((rp - originLast).sqrMagnitude > TeleportSq)
            {
                originLast = rp;
            }
            // t is the share of the physics step elapsed since the last fixed update. Example at
            // 50 Hz: 10 ms after it, t = 0.5 and the anchor sits halfway between the last two
            // origins.
            var t = Time.fixedDeltaTime > 0f
                ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime)
                : 1f;
            at = Vector3.Lerp(originLast, rp, t);
        }
        var axis = AxisOffset();
        // Height comes from the game's anchor above the body, added to the interpolated origin's
        // height.
        return new Vector3(at.x + axis.x, at.y + (anchor.y - body.position.y), at.z + axis.z);
    }

    // ---- physics: the head's lean is brought in step by step ---------------

    private void FixedUpdate()
    {
        try
        {
            // Any exception turns following off for this step and is logged within the failure
            // limit.
            Step();
        }
        catch (Exception e)
        {
            following = false;
            Failed("physics step", e);
        }
    }

    /// <summary>
    /// Order matters: SyncYaw first so absorbed is current; originLast is set from the position
    /// before the move, so Anchor interpolates from there to the position after it.
    /// </summary>
    private void Step()
    {
        if (!Bind())
        {
            following = false;
            return;
        }
        SyncYaw();
        var pos = rig.position;
        originLast = pos - absorbed;
        // The body's flat movement since the end of the last step; only the game moved it in
        // between, because this class records its own moves in lastAfter.
        var gameMove = haveAfter ? pos - lastAfter : Vector3.zero;
        gameMove.y = 0f;
        lastAfter = pos;
        haveAfter = true;
        why = CanFollow(out whyState);
        following = why == Why.None;
        residual = HeadFlat() - absorbed;
        // Not following: block and ground reference are dropped, so the ground is measured again
        // when following resumes.
        if (!following)
        {
            stuck = false;
            haveGroundRef = false;
            block = Block.None;
            blockCol = null;
            return;
        }
        steps++;
        // The game moved the body, or the reference surface is gone: measure from here.
        if (!haveGroundRef || gameMove.sqrMagnitude > GameMoveSq || groundRefOnT && groundRefT == null)
        {
            TakeGroundRef(mover.GetGroundPoint(), mover.GetGroundCollider(), SlopeTan(mover.GetGroundNormal()));
            unexplained = 0f;
        }
        else
        {
            var col = mover.GetGroundCollider();
            // The ground sensor now stands on another collider without the game having moved the
            // body. It is taken as the reference only if its height fits. Example: reference at y
            // 0, new point 0.2 m away at y 0.03 on flat ground: extra 0.03, accepted while
            // |unexplained + 0.03| ≤ 0.05.
            if (col != null && !ReferenceEquals(col, groundRefCol))
            {
                var p = mover.GetGroundPoint();
                var r = RefPoint();
                var slope = SlopeTan(mover.GetGroundNormal());
                var run = new Vector2(p.x - r.x, p.z - r.z).magnitude;
                var extra = Unexplained(p.y - r.y, run, slope);
                if (Mathf.Abs(unexplained + extra) <= MaxRise)
                {
                    TakeGroundRef(p, col, slope);
                    unexplained += extra;
                }
            }
        }
        // Under 1.5 cm of residual nothing moves and any block is cleared.
        if (residual.magnitude <= DeadZone)
        {
            block = Block.None;
            blockCol = null;
            stuck = false;
            return;
        }
        // At most MaxSpeed × fixedDeltaTime per step; the rest stays in residual for later steps.
        var want = Vector3.ClampMagnitude(residual, MaxSpeed * Time.fixedDeltaTime);
        var move = Sweep(pos, want, out blockCol);
        var result = blockCol != null ? Block.Wall : Block.None;
        var ground = Block.None;
        var fits = false;
        // The ground must carry the move; otherwise it is halved, twice, then dropped.
        for (int i = 0; i < 3 && move.sqrMagnitude > 1e-8f; i++)
        {
            var b = GroundCheck(pos + move, pos);
            if (b == Block.None)
            {
                fits = true;
                break;
            }
            if (ground == Block.None)
            {
                ground = b;
            }
            move = i < 2 ? move * 0.5f : Vector3.zero;
        }
        if (ground != Block.None)
        {
            result = ground;
            if (ground == Block.StepUp)
            {
                upSteps++;
            }
            else if (ground == Block.StepDown)
            {
                downSteps++;
            }
            else
            {
                ledgeSteps++;
            }
        }
        block = result;
        // stuck is set whenever something blocked, even if a shorter move was still made.
        stuck = result != Block.None;
        if (stuck)
        {
            blockedSteps++;
        }
        if (move.sqrMagnitude > 1e-8f)
        {
            // lastAfter moves with the body, so the next step does not count this move as the
            // game's and retake the reference.
            rig.position = pos + move;
            lastAfter = pos + move;
            absorbed += move;
            residual -= move;
            moves++;
            if (fits)
            {
                TakeGroundRef(checkPoint, checkCol, checkSlope);
                unexplained += checkExtra;
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one is the reason; for example a paused
    /// game reports NotRunning before a dead player is checked.
    /// </summary>
    private Why CanFollow(out GameState st)
    {
        var gm = StaticInstance<GameManager>.Instance;
        st = gm != null ? gm.gameState : default;
        if (!followOn)
        {
            return Why.Off;
        }
        if (!XRBoot.Active || !HeadRig.HasPose)
        {
            return Why.NoPose;
        }
        if (Cinema.Active)
        {
            return Why.Cutscene;
        }
        if (gm == null)
        {
            return Why.NoGame;
        }
        if (st != GameState.Playing)
        {
            return Why.NotRunning;
        }
        if (player.playerUnit != null && player.playerUnit.UnitState == UnitState.Dead)
        {
            return Why.Dead;
        }
        if (player.playerCamera == null || !player.playerCamera.isActiveAndEnabled)
        {
            return Why.CameraOff;
        }
        if (!walker.isActiveAndEnabled)
        {
            return Why.WalkerOff;
        }
        if (player.isUsingLadder)
        {
            return Why.Ladder;
        }
        if (rig.isKinematic)
        {
            return Why.Kinematic;
        }
        if (gm.HasLock(GameManager.PlayerLocks.Movement))
        {
            return Why.Locked;
        }
        if (!Grounded())
        {
            return Why.Airborne;
        }
        return Why.None;
    }

    /// <summary>
    /// Both the mover's grounded flag and an actual sensor hit are required.
    /// </summary>
    private bool Grounded() =>
        mover != null && mover.sensor != null && mover.IsGrounded() && mover.sensor.HasDetectedHit();

    // Whether a lean past the body fades the view in this state.
    private static bool LeanCounts(Why w, GameState st)
    {
        switch (w)
        {
            case Why.None:
                return true;
            case Why.NotRunning:
                return st == GameState.PauseMenu || st == GameState.Inventory;
            case Why.WalkerOff:
            case Why.Ladder:
            case Why.Kinematic:
            case Why.Locked:
            case Why.Airborne:
                return true;
            default:
                return false;
        }
    }

    private static string WhyText(Why w, GameState st)
    {
        switch (w)
        {
            case Why.Off: return "off (dev)";
            case Why.NoPlayer: return "no player";
            case Why.NoPose: return "no head pose";
            case Why.Cutscene: return "cutscene";
            case Why.NoGame: return "no game";
            case Why.NotRunning: return "game " + st;
            case Why.Dead: return "dead";
            case Why.CameraOff: return "player camera off";
            case Why.WalkerOff: return "walker off (water or car)";
            case Why.Ladder: return "ladder";
            case Why.Kinematic: return "kinematic";
            case Why.Locked: return "movement locked";
            case Why.Airborne: return "in the air";
            default: return "on";
        }
    }

    // Moves as far along want as the body's capsules go, sliding along what they hit.
    private Vector3 Sweep(Vector3 from, Vector3 want, out Collider by)
    {
        by = null;
        var done = Vector3.zero;
        var left = want;
        for (int i = 0; i < 4; i++)
        {
            var len = left.magnitude;
            if (len < 0.0001f)
            {
                break;
            }
            var dir = left / len;
            // The cast reaches Skin further than the move, so a wall just past the end still keeps
            // its distance.
            if (!Cast(from + done, dir, len + Skin, out var dist, out var normal, out var hit))
            {
                done += left;
                break;
            }
            // Skin is kept along the normal, so along the move it costs Skin divided by the
            // cosine; the cosine is floored at 0.25, so a grazing hit keeps at most 4 cm. Head on:
            // go = dist - 0.01 - 0.01, the second 0.01 making up for the shrunk cast radius.
            var facing = Mathf.Max(0.25f, -Vector3.Dot(dir, normal));
            var go = Mathf.Clamp(dist - Skin / facing - Shrink, 0f, len);
            done += dir * go;
            left -= dir * go;
            by = hit;
            var wall = new Vector3(normal.x, 0f, normal.z);
            if (wall.sqrMagnitude < 1e-6f)
            {
                break;
            }
            wall.Normalize();
            var into = Vector3.Dot(left, wall);
            // Only the part going into the wall is removed; a part leading away is kept.
            if (into < 0f)
            {
                left -= wall * into;
            }
            if (Vector3.Dot(left, want) <= 1e-6f)
            {
                break;
            }
        }
        return done;
    }

    // The nearest hit of all body capsules swept from pivot; overlaps at the start count
    // only when the way out is against the move.
    private bool Cast(Vector3 pivot, Vector3 dir, float dist, out float best, out Vector3 normal, out Collider what)
    {
        best = float.MaxValue;
        normal = Vector3.zero;
        what = null;
        // Every capsule is placed as if the body stood at pivot.
        var shift = pivot - body.position;
        for (int i = 0; i < bodyCaps.Count; i++)
        {
            var c = bodyCaps[i];
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy)
            {
                continue;
            }
            CapsuleWorld(c, shift, out var p0, out var p1, out var r);
            // Radius reduced by Shrink, floored at 1 cm, so a capsule already touching a surface
            // does not hit it at distance zero.
            var n = Physics.CapsuleCastNonAlloc(p0, p1, Mathf.Max(0.01f, r - Shrink), dir, hits, dist, capMasks[i],
                QueryTriggerInteraction.Ignore);
            for (int j = 0; j < n; j++)
            {
                var col = hits[j].collider;
                if (Own(col))
                {
                    continue;
                }
                var d = hits[j].distance;
                var nrm = hits[j].normal;
                // A cast that starts inside a collider reports distance 0 and point zero.
                // ComputePenetration gives the way out; if it lies along the move, moving frees
                // the body and the overlap is ignored, otherwise it blocks at 0 with that way out
                // as its normal.
                if (d <= 0f && hits[j].point == Vector3.zero)
                {
                    if (!Physics.ComputePenetration(c, c.transform.position + shift, c.transform.rotation,
                            col, col.transform.position, col.transform.rotation, out var outDir, out _)
                        || Vector3.Dot(outDir, dir) >= 0f)
                    {
                        continue;
                    }
                    d = 0f;
                    nrm = outDir;
                }
                // The nearest hit over all capsules wins.
                if (d < best)
                {
                    best = d;
                    normal = nrm;
                    what = col;
                }
            }
        }
        return what != null;
    }

    /// <summary>
    /// Unity's direction 0, 1, 2 is the x, y, z axis. Radius scales with the larger of the two
    /// cross axes; the segment's half length is half the scaled height minus the radius, floored at
    /// 0. Example: radius 0.5, height 2, scale 1 gives ends 0.5 m above and below the centre.
    /// </summary>
    private static void CapsuleWorld(CapsuleCollider c, Vector3 shift, out Vector3 p0, out Vector3 p1, out float radius)
    {
        var t = c.transform;
        var s = t.lossyScale;
        s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        Vector3 axis;
        float along, across;
        switch (c.direction)
        {
            case 0:
                axis = t.right;
                along = s.x;
                across = Mathf.Max(s.y, s.z);
                break;
            case 2:
                axis = t.forward;
                along = s.z;
                across = Mathf.Max(s.x, s.y);
                break;
            default:
                axis = t.up;
                along = s.y;
                across = Mathf.Max(s.x, s.z);
                break;
        }
        radius = c.radius * across;
        var half = Mathf.Max(0f, c.height * along * 0.5f - radius);
        var center = t.TransformPoint(c.center) + shift;
        p0 = center + axis * half;
        p1 = center - axis * half;
    }

    /// <summary>
    /// A collider without a Rigidbody, or on a kinematic one, keeps the point in its own space so a
    /// moving surface carries the reference with it; a point on a non-kinematic body is kept in
    /// world space.
    /// </summary>
    private void TakeGroundRef(Vector3 point, Collider col, float slope)
    {
        groundRefCol = col;
        var rb = col != null ? col.attachedRigidbody : null;
        groundRefT = col != null && (rb == null || rb.isKinematic) ? col.transform : null;
        groundRefOnT = groundRefT != null;
        groundRefLocal = groundRefOnT ? groundRefT.InverseTransformPoint(point) : point;
        groundRefSlope = slope;
        haveGroundRef = true;
    }

    /// <summary>
    /// Back in world space when the point is held in the surface's space and that surface still
    /// exists.
    /// </summary>
    private Vector3 RefPoint() =>
        groundRefOnT && groundRefT != null ? groundRefT.TransformPoint(groundRefLocal) : groundRefLocal;

    private float RefY() => RefPoint().y;

    // The part of a height change over run that neither slope explains, with its sign.
    private float Unexplained(float d, float run, float slope)
    {
        var extra = Mathf.Max(0f, Mathf.Abs(d) - run * Mathf.Min(groundRefSlope, slope));
        return d >= 0f ? extra : -extra;
    }

    // Tangent of a walkable slope; 0 for anything steeper than the walker takes.
    private float SlopeTan(Vector3 n)
    {
        // Near-vertical or upside-down normals (cosine ≤ 0.01) and slopes past maxSlopeTan give 0,
        // so they explain no height. Example: a 30° normal gives cos 0.866 and tan 0.577.
        var cos = Vector3.Dot(n.normalized, body.up);
        if (cos <= 0.01f)
        {
            return 0f;
        }
        var tan = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos)) / cos;
        return tan <= maxSlopeTan + 0.0001f ? tan : 0f;
    }

    /// <summary>
    /// Checks the ground under a proposed position: none at all is a ledge; a height change
    /// unexplained beyond 2 cm in this move, or beyond 5 cm in total, is a step whose sign picks up
    /// or down. A pass stores what Step takes as the next reference.
    /// </summary>
    private Block GroundCheck(Vector3 pivot, Vector3 from)
    {
        if (!GroundAt(pivot - body.position, out var y, out var normal, out var col))
        {
            return Block.Ledge;
        }
        var slope = SlopeTan(normal);
        var run = new Vector2(pivot.x - from.x, pivot.z - from.z).magnitude;
        var d = y - RefY();
        var extra = Unexplained(d, run, slope);
        if (Mathf.Abs(extra) > StepTol || Mathf.Abs(unexplained + extra) > MaxRise)
        {
            return d > 0f ? Block.StepUp : Block.StepDown;
        }
        checkPoint = new Vector3(pivot.x, y, pivot.z);
        checkCol = col;
        checkSlope = slope;
        checkExtra = extra;
        return Block.None;
    }

    // The walker's ground sensor, cast again from a shifted origin.
    private bool GroundAt(Vector3 shift, out float y, out Vector3 normal, out Collider col)
    {
        y = 0f;
        normal = Vector3.up;
        col = null;
        var s = mover.sensor;
        // The sensor's origin is moved by the same shift as the body, so the cast asks what the
        // walker would stand on there.
        var start = s.tr.TransformPoint(s.origin) + shift;
        var down = -s.tr.up;
        var len = s.castLength;
        var mask = s.layermask.value;
        switch (s.castType)
        {
            case Sensor.CastType.Spherecast:
            {
                var radius = s.sphereCastRadius;
                // The sweep length is shortened by the radius, floored at 0, matching the sensor's
                // total reach.
                var n = Physics.SphereCastNonAlloc(start, radius, down, hits, Mathf.Max(0f, len - radius), mask,
                    QueryTriggerInteraction.Ignore);
                var best = float.MaxValue;
                Collider bestCol = null;
                var point = Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    if (Own(hits[i].collider))
                    {
                        continue;
                    }
                    // Hits that start inside a collider carry no usable point and are skipped.
                    if (hits[i].distance <= 0f && hits[i].point == Vector3.zero)
                    {
                        continue;
                    }
                    if (hits[i].distance < best)
                    {
                        best = hits[i].distance;
                        point = hits[i].point;
                        bestCol = hits[i].collider;
                    }
                }
                if (bestCol == null)
                {
                    return false;
                }
                y = point.y;
                col = bestCol;
                // The chosen collider is raycast straight down from 1 m above the hit point, 1.5 m
                // long, for the surface normal there; if that ray misses, the normal stays up.
                if (bestCol.Raycast(new Ray(point - down, down), out var hit, 1.5f))
                {
                    normal = hit.normal;
                }
                return true;
            }
            case Sensor.CastType.RaycastArray:
            {
                // Height and normal are averaged over the rays that hit; the collider is the first
                // ray's that hit. An empty array breaks out to the single ray below, as does any
                // other cast type.
                var starts = s.raycastArrayStartPositions;
                if (starts == null || starts.Length == 0)
                {
                    break;
                }
                var sumY = 0f;
                var sumN = Vector3.zero;
                var count = 0;
                foreach (var p in starts)
                {
                    if (GroundRay(start + s.tr.TransformDirection(p), down, len, mask, out var ry, out var rn, out var rc))
                    {
                        sumY += ry;
                        sumN += rn;
                        count++;
                        if (col == null)
                        {
                            col = rc;
                        }
                    }
                }
                if (count == 0)
                {
                    return false;
                }
                y = sumY / count;
                normal = sumN.normalized;
                return true;
            }
        }
        return GroundRay(start, down, len, mask, out y, out normal, out col);
    }

    /// <summary>
    /// Nearest hit along the ray that is not the player's own; false when there is none.
    /// </summary>
    private bool GroundRay(Vector3 from, Vector3 dir, float len, int mask, out float y, out Vector3 normal, out Collider col)
    {
        y = 0f;
        normal = Vector3.up;
        col = null;
        var n = Physics.RaycastNonAlloc(from, dir, hits, len, mask, QueryTriggerInteraction.Ignore);
        var best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            if (!Own(hits[i].collider) && hits[i].distance < best)
            {
                best = hits[i].distance;
                y = hits[i].point.y;
                normal = hits[i].normal;
                col = hits[i].collider;
            }
        }
        return best < float.MaxValue;
    }

    // --------------------------------------------------------------- the view

    // The eye the game uses for the player while the view is on.
    public static bool TryEye(out Vector3 e)
    {
        // The eye counts while View ran within the last two frames, so one frame in which the game
        // asks before View has run still gets it.
        var self = Instance;
        var on = self != null && self.followOn && XRBoot.Active && HeadRig.HasPose
                 && !Cinema.Active && self.player != null
                 && self.viewFrame >= Time.frameCount - 2;
        e = on ? self.eye : Vector3.zero;
        return on;
    }

    // After the camera was placed this frame: eye, fade and hitbox from where the head is.
    public void AfterPlace()
    {
        // Errors are logged within the failure limit; eye and fade then go stale by frame count.
        try
        {
            View();
        }
        catch (Exception e)
        {
            Failed("view check", e);
        }
    }

    private void View()
    {
        // Returns without touching state; a previous eye and fade simply go stale.
        if (!Bind() || !HeadRig.HasPose || Cinema.Active)
        {
            return;
        }
        // Following off: view effects are cleared and the hitbox and loose bodies are put back
        // every frame.
        if (!followOn)
        {
            fade = 0f;
            viewFrame = -10;
            RestoreHitbox();
            ReleasePassing(false);
            TrackTest();
            return;
        }
        SyncYaw();
        var head = HeadRig.HeadWorldPosition;
        // The lean the body has not yet followed; the axis is placed at rig.position, matching the
        // physics body.
        var flat = HeadFlat() - absorbed;
        CapsuleWorld(moveCap, rig.position - body.position, out var c0, out var c1, out _);
        var axis = (c0 + c1) * 0.5f;
        var lo = Mathf.Min(c0.y, c1.y);
        var hi = Mathf.Max(c0.y, c1.y);
        lean = new Vector2(flat.x, flat.z).magnitude;

        // The eye: the lean not yet followed, at most half a metre past the body's side, at
        // the head's height, pulled out of the geometry between it and the body's axis.
        var reach = Vector3.ClampMagnitude(new Vector3(flat.x, 0f, flat.z), bodyR + 0.5f);
        var at = new Vector3(axis.x + reach.x, head.y, axis.z + reach.z);
        eye = OutOf(at, axis, lo, hi, out eyeDepth);
        viewHead = head;
        // The head itself is swept too, only to measure how deep it is in geometry.
        OutOf(head, axis, lo, hi, out viewDepth);

        var target = Smooth(FadeStart, FadeFull, viewDepth);
        var w = CanFollow(out var st);
        // A lean fades only while time runs, in a state that counts, and while the body is not
        // catching up on its own: it cannot follow, or it is stuck.
        leanCounts = Time.timeScale > 0f && LeanCounts(w, st) && (w != Why.None || stuck);
        if (leanCounts)
        {
            // Example: body side 0.3 m and lean 0.7 m give 0.4 m past the side, InverseLerp(0.3,
            // 0.5, 0.4) = 0.5, SmoothStep 0.5.
            target = Mathf.Max(target, Smooth(LeanFadeFrom, LeanFadeFull, lean - bodyR));
        }
        // Darkening is immediate, brightening takes FadeRelease.
        var now = Time.unscaledTime;
        // With no view last frame, dt is 1 s, so a stale fade clears at once. Example at 90 fps:
        // dt ≈ 0.011, a full fade drops by about 0.074 a frame.
        var dt = viewFrame >= Time.frameCount - 1 ? Mathf.Max(0f, now - fadeTime) : 1f;
        fade = target >= fade ? target : Mathf.MoveTowards(fade, target, dt / FadeRelease);
        fadeTime = now;
        viewFrame = Time.frameCount;
        // The hitbox is shifted by the eye's flat offset from the body's axis.
        UpdateHitbox(eye, new Vector3(eye.x - axis.x, 0f, eye.z - axis.z));
        TrackTest();
    }

    private static float Smooth(float from, float to, float x) =>
        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, x));

    // The point, pulled back towards the axis to where a sphere sweep from the axis stops.
    private Vector3 OutOf(Vector3 point, Vector3 axis, float lo, float hi, out float depth)
    {
        // The sweep starts on the axis at the point's height clamped to the capsule's segment.
        // depth is the part of the way the sphere could not go. Example: a point 0.6 m out with a
        // hit at 0.45 returns the point 0.45 m out and depth 0.15.
        var from = new Vector3(axis.x, Mathf.Clamp(point.y, lo, hi), axis.z);
        var off = point - from;
        var len = off.magnitude;
        depth = 0f;
        if (len < 0.0001f)
        {
            return point;
        }
        var dir = off / len;
        var n = Physics.SphereCastNonAlloc(from, ViewRadius, dir, hits, len, viewMask, QueryTriggerInteraction.Ignore);
        var best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            if (Own(hits[i].collider))
            {
                continue;
            }
            if (hits[i].distance <= 0f && hits[i].point == Vector3.zero)
            {
                continue;
            }
            best = Mathf.Min(best, hits[i].distance);
        }
        if (best == float.MaxValue)
        {
            return point;
        }
        depth = len - best;
        return from + dir * best;
    }

    // -- hitbox: an upright hitbox on its own kinematic Rigidbody is shifted under the eye
    //    and stretched up to it. Loose bodies it now overlaps are let through.

    private void UpdateHitbox(Vector3 eyeWorld, Vector3 shiftWorld)
    {
        // Only an upright hitbox on its own kinematic Rigidbody is reshaped; anything else is left
        // to the game.
        if (hitbox == null || hitbox.direction != 1)
        {
            return;
        }
        var rb = hitbox.attachedRigidbody;
        if (rb == null || rb == rig || !rb.isKinematic)
        {
            return;
        }
        // Loose bodies the hitbox no longer overlaps get their collision back before it moves.
        ReleasePassing(false);
        // The baseline is taken again when nothing is written yet or the hitbox no longer holds
        // what this wrote, i.e. the game set new values.
        if (!wroteHitbox || !Mathf.Approximately(hitbox.height, writtenHeight) || hitbox.center != writtenCenter)
        {
            baseHeight = hitbox.height;
            baseCenter = hitbox.center;
        }
        var t = hitbox.transform;
        var local = t.InverseTransformVector(shiftWorld);
        var sy = Mathf.Max(0.001f, Mathf.Abs(t.lossyScale.y));
        var top = t.TransformPoint(baseCenter + new Vector3(0f, baseHeight * 0.5f, 0f)).y;
        // Reaches HeadTop above the eye, 0 to 0.8 m in the world, then divided into local units.
        // Example: top 1.7, eye 1.75: 1.75 + 0.12 - 1.7 = 0.17 m, and the centre rises half that.
        var stretch = Mathf.Clamp(eyeWorld.y + HeadTop - top, 0f, 0.8f) / sy;
        var center = new Vector3(baseCenter.x + local.x, baseCenter.y + stretch * 0.5f, baseCenter.z + local.z);
        var height = baseHeight + stretch;
        // Changes under 3 mm (9e-6 is 0.003 squared) in the centre and the height are not written.
        if (wroteHitbox && (center - writtenCenter).sqrMagnitude < 9e-6f && Mathf.Abs(height - writtenHeight) < 0.003f)
        {
            return;
        }
        hitboxBlocker = null;
        if (!LetThrough(center, height))
        {
            // Too many loose bodies at the shifted place: the unshifted, stretched hitbox is tried
            // next, and if that fails too the game's hitbox is put back.
            var upright = new Vector3(baseCenter.x, center.y, baseCenter.z);
            if (new Vector2(local.x, local.z).sqrMagnitude > 1e-6f && LetThrough(upright, height))
            {
                center = upright;
                shiftWorld = Vector3.zero;
            }
            else
            {
                RestoreHitbox();
                return;
            }
        }
        hitboxShift = shiftWorld;
        hitboxStretch = stretch * sy;
        hitbox.center = center;
        hitbox.height = height;
        writtenCenter = hitbox.center;
        writtenHeight = hitbox.height;
        wroteHitbox = true;
    }

    /// <summary>
    /// Overlap query for a proposed local centre and height, with the capsule built from the
    /// hitbox's transform scale.
    /// </summary>
    private int OverlapHitbox(Vector3 centerLocal, float height)
    {
        var t = hitbox.transform;
        var s = t.lossyScale;
        var r = hitbox.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
        var half = Mathf.Max(0f, height * Mathf.Abs(s.y) * 0.5f - r);
        var c = t.TransformPoint(centerLocal);
        var up = t.up * half;
        return Physics.OverlapCapsuleNonAlloc(c + up, c - up, r, overlaps, hitMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// A collider on a non-kinematic Rigidbody that is not the player's own.
    /// </summary>
    private bool Loose(Collider col)
    {
        if (col == null || Own(col))
        {
            return false;
        }
        var rb = col.attachedRigidbody;
        return rb != null && !rb.isKinematic;
    }

    private static bool Live(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

    // Lets the loose bodies the hitbox would overlap there pass through it; false when
    // there are too many.
    private bool LetThrough(Vector3 centerLocal, float height)
    {
        // Passes at once when the hitbox touches nothing or is not live.
        if (hitMask == 0 || !Live(hitbox))
        {
            return true;
        }
        var n = OverlapHitbox(centerLocal, height);
        var added = false;
        var ok = true;
        for (int i = 0; i < n; i++)
        {
            var c = overlaps[i];
            if (!Loose(c) || !Live(c))
            {
                continue;
            }
            // A collider already ignored but not in passing is left alone and not counted towards
            // the limit.
            var ignored = Physics.GetIgnoreCollision(hitbox, c);
            if (passing.Contains(c))
            {
                // A collider still passing has its ignore set again if it was cleared.
                if (!ignored)
                {
                    Physics.IgnoreCollision(hitbox, c, true);
                }
            }
            else if (!ignored)
            {
                // At the limit this stops and reports failure; the colliders added before the
                // limit stay in passing.
                if (passing.Count >= MaxPassing)
                {
                    hitboxBlocker = c;
                    ok = false;
                    break;
                }
                Physics.IgnoreCollision(hitbox, c, true);
                passing.Add(c);
                added = true;
            }
        }
        if (added)
        {
            LogPassing();
        }
        return ok;
    }

    // Collides again with what passes and no longer overlaps the hitbox (all: with everything).
    private void ReleasePassing(bool all)
    {
        // Walks backwards so RemoveAt does not skip entries. With all set no overlap is queried,
        // so every live one collides again; an entry whose collider or hitbox is no longer live is
        // dropped without a call.
        if (passing.Count == 0)
        {
            return;
        }
        var live = Live(hitbox);
        var n = !all && live && hitMask != 0 ? OverlapHitbox(hitbox.center, hitbox.height) : 0;
        var changed = false;
        for (int i = passing.Count - 1; i >= 0; i--)
        {
            var c = passing[i];
            if (live && Live(c))
            {
                var still = false;
                for (int j = 0; j < n; j++)
                {
                    if (overlaps[j] == c)
                    {
                        still = true;
                        break;
                    }
                }
                if (still)
                {
                    if (!Physics.GetIgnoreCollision(hitbox, c))
                    {
                        Physics.IgnoreCollision(hitbox, c, true);
                    }
                    continue;
                }
                Physics.IgnoreCollision(hitbox, c, false);
            }
            passing.RemoveAt(i);
            changed = true;
        }
        if (changed)
        {
            LogPassing();
        }
    }

    /// <summary>
    /// Names at most six of them.
    /// </summary>
    private void LogPassing()
    {
        var r = new StringBuilder("[headbody] the hitbox passes through ").Append(passing.Count).Append(" loose thing(s)");
        for (int i = 0; i < passing.Count && i < 6; i++)
        {
            r.Append(i == 0 ? ": " : ", ").Append(passing[i] != null ? passing[i].name : "(gone)");
        }
        if (passing.Count > 6)
        {
            r.Append(", ...");
        }
        Plugin.Log.LogInfo(r.ToString());
    }

    // Puts the hitbox back, unless the game has written it since.
    private void RestoreHitbox()
    {
        if (hitbox == null || !wroteHitbox)
        {
            return;
        }
        // When the game has written the hitbox since, its values stay and only this class's record
        // is dropped.
        if (Mathf.Approximately(hitbox.height, writtenHeight) && hitbox.center == writtenCenter)
        {
            hitbox.center = baseCenter;
            hitbox.height = baseHeight;
        }
        wroteHitbox = false;
        hitboxShift = Vector3.zero;
        hitboxStretch = 0f;
    }

    // ---- debug info and tests ------------------------------------------------

    private string BlockText()
    {
        // What the last physics step was stopped by, for the debug text.
        switch (block)
        {
            case Block.Wall: return blockCol != null ? blockCol.name : "something";
            case Block.StepUp: return "a step up";
            case Block.StepDown: return "a step down";
            case Block.Ledge: return "a ledge";
            default: return "nothing";
        }
    }

    /// <summary>
    /// The full debug line for the headbody command.
    /// </summary>
    private string Info()
    {
        if (!Bind())
        {
            return "no player";
        }
        var unit = player.playerUnit;
        var eyes = unit != null ? unit.EyesPosition : Vector3.zero;
        var aim = unit != null ? unit.GetPositionToAimAt() : Vector3.zero;
        var inv = Quaternion.Inverse(Yaw());
        // ClosestPoint returns the point itself when it is inside the collider.
        var inside = hitbox != null
            ? (hitbox.ClosestPoint(eye) - eye).sqrMagnitude < 1e-6f
                ? "yes"
                : $"no ({Vector3.Distance(hitbox.ClosestPoint(eye), eye) * 100f:0.0} cm out)"
            : "no hitbox";
        var refText = haveGroundRef ? RefY().ToString("F2") : "not measured";
        var riding = carrierT != null ? carrierT.name : "nothing";
        var refOn = groundRefOnT ? groundRefT != null ? groundRefT.name : "(gone)" : "the world";
        var kept = hitboxBlocker != null ? ", kept off " + hitboxBlocker.name + " (too many)" : "";
        return $"follow {(following ? "on" : "off: " + WhyText(why, whyState))}; body {rig.position:F2}, side {bodyR * 100f:0} cm from the axis, "
               + $"crouching {walker.isCrouching}, grounded {Grounded()}, ground {refText} ({unexplained * 100f:+0.0;-0.0;0.0} cm net unexplained by slopes); "
               + $"head offset {HeadRig.HeadOffset:F2} (fake {HeadRig.TestPos:F2}); "
               + $"followed {inv * absorbed:F2}, left over {inv * residual:F2} ({residual.magnitude * 100f:0.0} cm, body frame x right z ahead), "
               + $"blocked by {BlockText()}{(stuck ? " (not catching up)" : "")}; steps {steps}, moves {moves}, blocked {blockedSteps} "
               + $"(step up {upSteps}, step down {downSteps}, ledge {ledgeSteps}); "
               + $"camera {HeadRig.HeadWorldPosition:F2} ({CameraOffAxis() * 100f:0.0} cm off the body's axis), eye {eye:F2} "
               + $"({Vector3.Distance(eye, HeadRig.HeadWorldPosition) * 100f:0.0} cm from the camera, pulled {eyeDepth * 100f:0.0} cm), "
               + $"game EyesPosition {eyes:F2} ({Vector3.Distance(eyes, eye) * 100f:0.0} cm from the eye), aim point {aim:F2}, "
               + $"flat eye {player.cameraControls.position:F2}; "
               + $"view depth {viewDepth * 100f:0.0} cm, lean {lean * 100f:0.0} cm ({(lean - bodyR) * 100f:0} past the side, "
               + $"{(leanCounts ? "counted" : "not counted")}), fade {fade:0.00}; "
               + $"eye inside the hitbox {inside}, hitbox shift {hitboxShift * 100f:F0} cm, stretch {hitboxStretch * 100f:0} cm, "
               + $"passes through {passing.Count} loose thing(s){kept}; "
               + $"riding {riding}, ground reference on {refOn} (slope {Mathf.Atan(groundRefSlope) * Mathf.Rad2Deg:0} deg)";
    }

    /// <summary>
    /// Flat distance of the camera from the movement capsule's centre placed at the Rigidbody's
    /// position.
    /// </summary>
    private float CameraOffAxis()
    {
        var axis = moveCap.transform.TransformPoint(moveCap.center) + (rig.position - body.position);
        var d = HeadRig.HeadWorldPosition - axis;
        return new Vector2(d.x, d.z).magnitude;
    }

    /// <summary>
    /// Stops a running animation first, so only one writes the fake head at a time.
    /// </summary>
    private void MoveTestHead(Vector3 to, float seconds)
    {
        if (headMove != null)
        {
            StopCoroutine(headMove);
        }
        headMove = StartCoroutine(MoveHead(to, seconds));
    }

    /// <summary>
    /// Unscaled time, so the fake head also moves while the game is paused; with zero seconds it
    /// goes straight to the target.
    /// </summary>
    private IEnumerator MoveHead(Vector3 to, float seconds)
    {
        var from = HeadRig.TestPos;
        for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
        {
            HeadRig.TestPos = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / seconds));
            yield return null;
        }
        HeadRig.TestPos = to;
        headMove = null;
    }

    /// <summary>
    /// testN numbers each run in the logs; several runs can be going at once.
    /// </summary>
    private string StartTest(string name)
    {
        if (!Bind())
        {
            throw new Exception("no player");
        }
        testN++;
        StartCoroutine(RunTest(testN, name));
        return $"test {testN} {name} started";
    }

    // Starts measuring how far the camera strays from the fake head's own motion.
    private void Track()
    {
        tracking = true;
        camErr = 0f;
        maxFade = 0f;
        camStart = HeadRig.HeadWorldPosition;
        testPosStart = HeadRig.TestPos;
    }

    /// <summary>
    /// The expected camera is its start plus the fake head's own displacement turned by yaw and
    /// scaled; the worst distance from it is kept.
    /// </summary>
    private void TrackTest()
    {
        if (!tracking)
        {
            return;
        }
        var expected = camStart + Yaw() * ((HeadRig.TestPos - testPosStart) / Scale);
        camErr = Mathf.Max(camErr, Vector3.Distance(HeadRig.HeadWorldPosition, expected));
        maxFade = Mathf.Max(maxFade, fade);
    }

    /// <summary>
    /// Waits until t seconds after start, so each wait in a test is measured from the test's start
    /// and delays do not add up.
    /// </summary>
    private static IEnumerator Until(float start, float t)
    {
        while (Time.unscaledTime - start < t)
        {
            yield return null;
        }
    }

    /// <summary>
    /// One state line for the test logs, with body movement in the body frame.
    /// </summary>
    private string Snapshot(Vector3 bodyStart)
    {
        var inv = Quaternion.Inverse(Yaw());
        var unit = player.playerUnit;
        var eyes = unit != null ? unit.EyesPosition : Vector3.zero;
        var aim = unit != null ? unit.GetPositionToAimAt() : Vector3.zero;
        var cam = HeadRig.HeadWorldPosition;
        var inside = hitbox != null
            ? (hitbox.ClosestPoint(aim) - aim).sqrMagnitude < 1e-6f
                ? "inside"
                : $"{Vector3.Distance(hitbox.ClosestPoint(aim), aim) * 100f:0.0} cm outside"
            : "no hitbox";
        return (tracking ? $"camera off the head's own motion by {camErr * 1000f:0.0} mm so far; " : "")
               + $"body moved {inv * (rig.position - bodyStart):F2} m (x right, z ahead), left over {residual.magnitude * 100f:0.0} cm, "
               + $"blocked by {BlockText()}, follow {(following ? "on" : WhyText(why, whyState))}; "
               + $"game eye {Vector3.Distance(eyes, cam) * 100f:0.0} cm from the camera (pulled {eyeDepth * 100f:0.0} cm out of geometry), "
               + $"aim point {Vector3.Distance(aim, eyes) * 100f:0.0} cm from it and {inside} the hitbox, "
               + $"flat eye {Vector3.Distance(player.cameraControls.position, cam) * 100f:0.0} cm away; "
               + $"view depth {viewDepth * 100f:0.0} cm, lean {lean * 100f:0.0} cm ({(lean - bodyR) * 100f:0} past the side), fade {fade:0.00}";
    }

    // The nearest wall around the eye, in 24 directions within 4 m.
    private bool FindWall(out Vector3 dir, out float dist, out string what)
    {
        dir = Vector3.forward;
        dist = float.MaxValue;
        what = null;
        var from = eye;
        for (int i = 0; i < 24; i++)
        {
            var d = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
            var n = Physics.RaycastNonAlloc(from, d, hits, 4f, viewMask, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < n; j++)
            {
                if (Own(hits[j].collider) || Mathf.Abs(hits[j].normal.y) > 0.3f)
                {
                    continue;
                }
                if (hits[j].distance < dist)
                {
                    dist = hits[j].distance;
                    dir = d;
                    what = hits[j].collider.name;
                }
            }
        }
        return what != null;
    }

    // Distance from the body's axis, at eye height, to the wall along dir (-1: none).
    private float WallDistance(Vector3 dir)
    {
        CapsuleWorld(moveCap, rig.position - body.position, out var c0, out var c1, out _);
        var from = (c0 + c1) * 0.5f;
        from.y = eye.y;
        var n = Physics.RaycastNonAlloc(from, dir, hits, 5f, viewMask, QueryTriggerInteraction.Ignore);
        var best = -1f;
        for (int i = 0; i < n; i++)
        {
            if (Own(hits[i].collider))
            {
                continue;
            }
            if (best < 0f || hits[i].distance < best)
            {
                best = hits[i].distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Test timelines, in seconds after start. lean: 35 cm right over 0.5 s; step: 80 cm left over
    /// 0.8 s; both are logged at 1.8 and moved back at 2. turn: lean, then turn the view 45° and
    /// back. wall: move the head 15 cm past the nearest wall over 2 s.
    /// </summary>
    private IEnumerator RunTest(int n, string name)
    {
        var start = Time.unscaledTime;
        var bodyStart = rig.position;
        var headStart = HeadRig.TestPos;
        var tag = $"[headbody] test {n} {name}";
        Plugin.Log.LogInfo($"{tag}: start, body {bodyStart:F2}, camera {HeadRig.HeadWorldPosition:F2}, fake head {headStart:F2}, "
                           + $"follow {(following ? "on" : WhyText(why, whyState))}");
        switch (name)
        {
            case "lean":
            case "step":
            {
                var to = headStart + (name == "lean" ? new Vector3(0.35f, 0f, 0f) : new Vector3(-0.8f, 0f, 0f));
                var seconds = name == "lean" ? 0.5f : 0.8f;
                yield return Until(start, 0.5f);
                Track();
                MoveTestHead(to, seconds);
                yield return Until(start, 1.8f);
                Plugin.Log.LogInfo(tag + " out: " + Snapshot(bodyStart));
                yield return Until(start, 2f);
                MoveTestHead(headStart, seconds);
                yield return Until(start, 3f);
                break;
            }
            case "turn":
            {
                yield return Until(start, 0.5f);
                MoveTestHead(headStart + new Vector3(0.35f, 0f, 0f), 0.5f);
                yield return Until(start, 1.5f);
                var cam = HeadRig.HeadWorldPosition;
                var bodyAt = rig.position;
                Track();
                HeadRig.Turn(45f);
                yield return Until(start, 2.4f);
                Plugin.Log.LogInfo($"{tag} turned: camera moved {Vector3.Distance(HeadRig.HeadWorldPosition, cam) * 100f:0.0} cm, "
                                   + $"body {Vector3.Distance(rig.position, bodyAt) * 100f:0.0} cm; {Snapshot(bodyStart)}");
                yield return Until(start, 2.5f);
                HeadRig.Turn(-45f);
                yield return Until(start, 3f);
                MoveTestHead(headStart, 0.5f);
                yield return Until(start, 4f);
                break;
            }
            case "wall":
            case "wallrecenter":
            {
                if (!FindWall(out var dir, out var dist, out var what))
                {
                    Plugin.Log.LogInfo(tag + " result: no wall within 4 m around the head");
                    yield break;
                }
                var local = Quaternion.Inverse(Yaw()) * dir;
                // The distance is scaled back to play space metres, the opposite of HeadFlat's
                // division.
                var to = headStart + new Vector3(local.x, 0f, local.z) * ((dist + 0.15f) * Scale);
                Plugin.Log.LogInfo($"{tag}: wall {what} {dist:0.00} m away along {local:F2} (body frame), head to {to:F2}");
                yield return Until(start, 0.5f);
                Track();
                MoveTestHead(to, 2f);
                yield return Until(start, 3.5f);
                var wall = WallDistance(dir);
                Plugin.Log.LogInfo($"{tag} deep: body axis {wall * 100f:0} cm from the wall (side {bodyR * 100f:0} cm), "
                                   + $"eye {Vector3.Distance(eye, viewHead) * 100f:0} cm short of the head; {Snapshot(bodyStart)}");
                if (name == "wallrecenter")
                {
                    var cam = HeadRig.HeadWorldPosition;
                    tracking = false;
                    HeadRig.TestPos = headStart;
                    HeadRig.Instance?.Recenter();
                    yield return Until(start, 4f);
                    Plugin.Log.LogInfo($"{tag} recentered: camera jumped {Vector3.Distance(HeadRig.HeadWorldPosition, cam) * 100f:0} cm "
                                       + $"back onto the body, fade {fade:0.00}; {Snapshot(bodyStart)}");
                    yield return Until(start, 4.5f);
                }
                else
                {
                    yield return Until(start, 4f);
                    MoveTestHead(headStart, 1f);
                    yield return Until(start, 5.5f);
                }
                break;
            }
            case "recenter":
            {
                yield return Until(start, 0.5f);
                MoveTestHead(headStart + new Vector3(0.5f, 0f, 0f), 0.5f);
                yield return Until(start, 1.5f);
                var cam = HeadRig.HeadWorldPosition;
                HeadRig.TestPos = headStart;
                HeadRig.Instance?.Recenter();
                yield return Until(start, 2f);
                Plugin.Log.LogInfo($"{tag} recentered: camera moved {Vector3.Distance(HeadRig.HeadWorldPosition, cam) * 100f:0.0} cm; {Snapshot(bodyStart)}");
                break;
            }
            default:
                Plugin.Log.LogInfo(tag + " result: unknown test (lean, step, turn, wall, recenter, wallrecenter)");
                yield break;
        }
        // Tracking stops here, so the closing log reports whether it ran.
        var tracked = tracking;
        tracking = false;
        Plugin.Log.LogInfo($"{tag} result: camera off the head's own motion by {(tracked ? $"{camErr * 1000f:0.0} mm" : "n/a")}, "
                           + $"darkest fade {maxFade:0.00}, fade now {fade:0.00}; {Snapshot(bodyStart)}");
    }

    /// <summary>
    /// What stopped the last step: a wall from the sweep, or the ground check's reason.
    /// </summary>
    private enum Block
    {
        None = 0,
        Wall = 1,
        StepUp = 2,
        StepDown = 3,
        Ledge = 4,
    }

    /// <summary>
    /// The first failing check in CanFollow; None means the body follows.
    /// </summary>
    private enum Why
    {
        None = 0,
        Off = 1,
        NoPlayer = 2,
        NoPose = 3,
        Cutscene = 4,
        NoGame = 5,
        NotRunning = 6,
        Dead = 7,
        CameraOff = 8,
        WalkerOff = 9,
        Ladder = 10,
        Kinematic = 11,
        Locked = 12,
        Airborne = 13,
    }
}
