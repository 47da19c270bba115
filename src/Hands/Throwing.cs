using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.Input;
using UnityEngine;
using UnityEngine.SceneManagement;
using CMF;

namespace SulfurVR.Hands {
  // Thrown weapons by hand. The trigger closes the hand around the throwable, and
  // letting go throws it with the speed, direction and spin the hand had at the
  // release, scaled against the game's own throw of that item. A thrown physics body
  // (grenade-like) gets its velocity set after the game spawns it; a projectile
  // (knife-like) gets its velocity written when the game starts it.
  internal sealed class Throwing : MonoBehaviour {
    const float MinThrowSpeed = 1f;
    const float MinClosed = 0.12f;
    const float QuickThrowSpeed = 2.5f;
    const float Exponent = 1.3f;
    const float ProjectileFullShare = 0.7f;
    const float ProjectileFloor = 0.4f;
    const float Window = 0.06f;
    const float MaxWindow = 0.12f;
    const float LookBack = 0.12f;
    const float Recent = 0.05f;
    const float MaxTurn = 60f;
    const float DriverSpan = 0.02f;
    const float KnifeSpinMin = 4f;
    const float KnifeSpinMax = 30f;
    const float BodySpinMin = 3f;
    const float BodySpinMax = 20f;
    const float AssistFrom = 10f;
    const float AssistTo = 35f;
    const float BreakImpactSq = 140f;
    const float DropHeight = 1.5f;
    const float WallBack = 0.3f;

    ThrowableWeapon bound;
    Kind kind;
    HandState state;
    bool wasTrigger;
    bool pending;
    bool hidden;
    bool broken;
    bool blockLogged;
    float boundAt;
    float pressAt;
    float closedAt;
    float emptySince;
    int restHash;
    static string lastThrowItem;
    static float lastThrowAt = -10f;

    public static Throwing Instance { get; private set; }

    // Whether the hand holds a throwable closed, ready to throw.
    public static bool HandClosed => Instance != null && (object)Instance.bound != null
        && Instance.state == HandState.Closed;

    public static bool HandAtRest {
      get {
        if (Instance == null) return false;
        if (!(HandRig.Held is ThrowableWeapon current) || Instance.broken) return false;
        if (Instance.kind == Kind.Unknown) return false;
        return Instance.bound == current
            && Instance.state == HandState.Open
            && Instance.restHash != 0
            && Instance.AtRest(current.Animator, Time.unscaledTime);
      }
    }

    public static bool HoldsThrowable {
      get {
        if (Instance == null || Instance.broken) return false;
        if (!(HandRig.Held is ThrowableWeapon current)) return false;
        if (current.owner == null || !current.owner.isPlayer) return false;
        // Also true for a throwable not bound yet, since Drive binds it on its next Update.
        return Instance.bound != current || Instance.kind != Kind.Unknown;
      }
    }

    // Press and release details are logged in test mode or while sessions are recorded.
    private static bool Verbose => TestMode.Active || VRConfig.RecordSessions.Value;

    private void SetState(HandState to, string why) {
      if (Verbose && to != state)
        Plugin.Log.LogInfo($"[throw] hand {state} -> {to}: {why}.");
      state = to;
    }

    public static void Patch(Harmony h) {
      // ThrowableWeapon.Update and Weapon.HandleShootingUpdate are private, so they are
      // named as strings; when a target is missing the game's own behaviour stays.
      PatchOne(h, AccessTools.Method(typeof(ThrowableWeapon), "Update"), nameof(DriveFromGame), null,
        "throwables keep the game's throw (from the head)");
      PatchOne(h, AccessTools.Method(typeof(Weapon), "HandleShootingUpdate"), nameof(NoGunShot), null,
        "a throwable could be fired like a gun");
      PatchOne(h, AccessTools.Method(typeof(ProjectileSystem), "StartProjectile"), nameof(StartVelocity), nameof(StartCaught),
        "thrown knives may leave along the head");
      PatchOne(h, AccessTools.Method(typeof(ProjectileSystem), "Update"), null, nameof(SpinKnives),
        "knives fly without spin");
      PatchOne(h, AccessTools.Method(typeof(ProjectileSystem), "DeactivateProjectile"), nameof(KnifeStops), null,
        "spun knives may stick sideways");
      PatchOne(h, AccessTools.Method(typeof(Unit), "Spawn"), null, nameof(BodySpawned),
        "thrown grenades are found another way");
    }

    /// <summary>
    /// A missing or failing target is only logged, and the game keeps its own behaviour there.
    /// </summary>
    static void PatchOne(Harmony h, MethodInfo m, string prefix, string postfix, string otherwise) {
      if (m == null) {
        Plugin.Log.LogWarning($"[throw] patch target missing: {otherwise}.");
        return;
      }
      try {
        h.Patch(m, prefix: prefix == null ? null : new HarmonyMethod(typeof(Throwing), prefix),
          postfix: postfix == null ? null : new HarmonyMethod(typeof(Throwing), postfix));
      } catch (Exception e) {
        Plugin.Log.LogWarning($"[throw] patch on {m.DeclaringType?.Name}.{m.Name} failed ({e.Message}): {otherwise}.");
      }
    }

    // Takes over ThrowableWeapon.Update for the player's throwable; an error turns
    // throwing by hand off and gives the weapon the game's own throw back.
    static bool DriveFromGame(ThrowableWeapon __instance) {
      if (Instance == null || !VR.XRBoot.Active) return true;
      // True from Drive means it was handled, so the game's Update is skipped.
      try { return !Instance.Drive(__instance); } catch (Exception e) {
        // This frame still skips the game's Update. From the next frame on, broken makes Drive
        // return false and the game's Update runs.
        Instance.Fail(e); __instance.bWasTriggerActive = __instance.bIsTriggerActive; return false;
      }
    }

    static bool NoGunShot(Weapon __instance) {
      if (__instance is not ThrowableWeapon t || Instance == null
        || Instance.broken || !VR.XRBoot.Active) return true;
      if (Instance.bound != t || Instance.kind == Kind.Unknown) return true;
      // The game's shoot path must not fire the item; the press path above does.
      if (t.bIsTriggerActive && !t.bWasTriggerActive && Verbose) Plugin.Log.LogInfo("[throw] the gun shot path would have fired the throwable (press after its Update): blocked.");
      // The trigger is copied into the last-trigger flag so the shoot path finds no press edge.
      // Returning false skips it.
      t.bWasTriggerActive = t.bIsTriggerActive;
      return false;
    }

    // The projectile's whole velocity with the hand's motion added, written while
    // this throw starts the projectile.
    static bool throwing;
    static bool overrideProjectile;
    static Vector3 projectileVelocity;
    // Where the projectile leaves from.
    static Vector3 projectileFrom;
    static bool projectileStarted;
    static ProjectileSystem.ID projectileId;
    static Transform projectileVisual;

    static void StartVelocity(ref ProjectileRay projState) {
      if (!throwing || !overrideProjectile) return;
      projState.velocity = projectileVelocity;
      projectileFrom = projState.barrelPosition;
      // The game's own barrel offset would push the launch further out along the
      // aim line; the throw is placed at the hand by the caller instead.
      projState.barrelLengthOffset = 0f;
    }

    static void StartCaught(ProjectileSystem __instance,
        ProjectileSystem.ID __result) {
      if (!throwing || !overrideProjectile) return;
      projectileStarted = true;
      projectileId = __result;
      // The visual the game added for THIS launch (the last added one, checked
      // against the returned index).
      var vv = __instance._customVisuals;
      var vm = __instance._customVisualMappings;
      // Taken only when the last mapping matches the returned index. Otherwise the knife flies
      // without spin.
      projectileVisual = vv.Count > 0 && vm[vm.Count - 1] == (short)__result.index
        ? vv[vv.Count - 1] : null;
    }

    // The body thrown by this throw (the game spawns it while the throw call runs).
    static Breakable spawned;

    static void BodySpawned(Unit __instance) {
      if (!throwing) return;
      // The last Breakable spawned during Throw is taken.
      if (__instance is Breakable b) spawned = b;
    }

    // A thrown knife's visual spins end over end while its projectile flies.
    struct Spinner {
      public Transform Visual;
      public short Index;
      public Vector3 Axis;
      public float Rate;
      public float Start;
      // The visual's rotation at the last pass, to spin on top of it each pass.
      public Quaternion LastBase;
      public bool Applied;
    }
    static readonly List<Spinner> spinners = new();

    static void SpinKnives(ProjectileSystem __instance) {
      if (spinners.Count == 0 || !__instance._projectiles.IsCreated) return;
      var visuals = __instance._customVisuals;
      var map = __instance._customVisualMappings;
      for (int k = spinners.Count - 1; k >= 0; k--) {
        var s = spinners[k];
        // Looked up by reference each pass, since positions in the visual list can shift.
        int index = s.Visual != null ? visuals.IndexOf(s.Visual) : -1;
        // A spinner is dropped when its visual is gone or its slot now maps to another projectile
        // index.
        if (index < 0 || map[index] != s.Index) { spinners.RemoveAt(k); continue; }
        var ray = __instance._projectiles[s.Index];
        Vector3 v = ray.velocity;
        if (ray.dyingStartTime > 0f || v.sqrMagnitude <= 1e-8f) {
          // Dying or stopped: put the game's own rotation back on this visual.
          if (s.Applied) s.Visual.localRotation = s.LastBase;
          continue;
        }
        // The spin applies relative to whatever rotation the game last left on the visual.
        var baseRot = s.Visual.localRotation;
        // The angle is the rate times the time since launch, laid on the rotation the game last
        // set. For example, 20 rad/s turns about 1146 degrees per second.
        s.Visual.localRotation = baseRot *
            Quaternion.AngleAxis(s.Rate * (Time.time - s.Start), s.Axis);
        s.LastBase = baseRot;
        s.Applied = true;
        spinners[k] = s;
      }
    }

    static void KnifeStops(ProjectileSystem.ID id) {
      // The game's rotation is put back before the projectile stops, so the knife rests in its own
      // pose.
      for (int k = spinners.Count - 1; k >= 0; k--) if (spinners[k].Index == id.index) {
        var s = spinners[k];
        if (s.Visual != null && s.Applied) s.Visual.localRotation = s.LastBase;
        spinners.RemoveAt(k);
      }
    }

    private void Awake() {
      Instance = this;
      // A new scene drops the spinners of the old one.
      SceneManager.sceneLoaded += (_, _) => spinners.Clear();
      DevCommands.Register("throw", args => {
        if (args.Length == 0 || args[0] == "info") return Info();
        if (args[0] == "list") return ListThrowables();
        // Scripted throw for verification: the weapon hand moves at a hand speed
        // (vx vy vz, in the head's yaw frame per second) while the trigger is held.
        if (args[0] == "sim" && args.Length >= 4) {
          var v = new Vector3(Num(args[1]), Num(args[2]), Num(args[3]));
          float flick = args.Length > 4 ? Num(args[4]) : 0f;
          float hold = args.Length > 5 ? Num(args[5]) : 0.5f;
          float back = args.Length > 6 ? Num(args[6]) : 0f;
          float stop = args.Length > 7 ? Num(args[7]) : 0f;
          float rebound = args.Length > 8 ? Num(args[8]) : 0f;
          float swing = args.Length > 9 ? Num(args[9]) : SimMove;
          StartSimulation(v, flick, hold, back, stop, rebound, swing);
          return $"simulated throw: trigger held {hold:0.00} s{(back > 0f ? $", a backswing at {back:0.0} m/s for {SimBack:0.00} s" : "")}, "
            + $"then the weapon hand moves at {v} m/s (head's yaw frame) for {simMove:0.00} s, turning {flick:0} degrees/s"
            + (stop > 0f ? $", stops{(rebound > 0f ? $" (a rebound at {rebound:0.0} m/s for {Mathf.Min(SimRebound, stop):0.00} s)" : "")}"
              + $" and stays still {stop:0.00} s" : "")
            + ", and lets go";
        }
        throw new Exception("throw [info] | throw list | throw sim <vx> <vy> <vz> [flick degrees/s] [hold s] [backswing m/s] [stop s] [rebound m/s] [swing s]");
      });
    }

    /// <summary>
    /// Invariant culture so "0.5" parses the same in every locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    private void Update() {
      // This is a reference check, so a destroyed bound item still reaches Unbind.
      if ((object)bound == null) return;
      var em = GameManager.Instance?.PlayerScript?.equipmentManager;
      var current = em != null ? em.CurrentHoldable : null;
      // Unbinds when the item is destroyed, disabled or no longer the current holdable.
      if (bound == null || !bound.isActiveAndEnabled || current != (Holdable)bound) Unbind();
    }

    void Bind(ThrowableWeapon w) {
      Unbind();
      bound = w;
      boundAt = Time.unscaledTime;
      state = HandState.Open;
      pending = false;
      restHash = 0;
      wasTrigger = w.bIsTriggerActive;
      // No barrel means Unknown. A prefab to throw means Body. Anything else is a Projectile.
      kind = w.BarrelTransform == null ? Kind.Unknown
        : w.prefabToThrow != null ? Kind.Body : Kind.Projectile;
      itemMeshes.Clear();
      foreach (var r in w.GetComponentsInChildren<Renderer>(true))
        if (r.name != "Hand.L" && r.name != "Hand.R" && !r.name.StartsWith("Arm.")
          && !r.name.StartsWith("Capsule") && !HandRig.Hidden.Contains(r)) itemMeshes.Add(r);
      // The same item bound right after a throw is the next one of the stack: the
      // hand stays empty until the throw animation ends.
      if (Time.unscaledTime - lastThrowAt < DropHeight && Name(w) == lastThrowItem) {
        state = HandState.Empty;
        emptySince = lastThrowAt;
        Hide(true);
      }
      Plugin.Log.LogInfo($"[throw] in hand: {Name(w)}, {KindText()}, {w.iAmmoCurrent} in this stack, {itemMeshes.Count} renderer(s)"
        + (state == HandState.Empty ? ", the next stack, empty hand until the throw animation ends" : "")
        + $"; {GameThrowText(w)}.");
    }

    void Unbind() {
      Hide(false);
      itemMeshes.Clear();
      bound = null;
      state = HandState.Open;
      pending = false;
    }

    void Hide(bool on) {
      // Repeated calls with the same value do nothing.
      if (hidden == on) return;
      hidden = on;
      foreach (var r in itemMeshes) {
        // Showing removes the renderers from the hidden set even when destroyed.
        if (!on) { HandRig.Hidden.Remove(r); continue; }
        if (r == null) continue;
        HandRig.Hidden.Add(r);
        r.enabled = false;
      }
    }

    void Fail(Exception e) {
      broken = true;
      throwing = false;
      overrideProjectile = false;
      Hide(false);
      // Both a reference and a live Unity object are required.
      if ((object)bound != null && bound != null) {
        // Restore the game's own behaviour.
        bound.ignoreThrowing = true;
        bound.isCharged = false;
        if (bound.Animator != null) bound.Animator.SetBool("Charge", false);
      }
      Plugin.Log.LogError("[throw] throwing by hand is off until the game restarts (the game's own throw is back): " + e);
    }

    // Runs in place of the throwable's Update: a trigger press closes the hand once
    // the game is running, nothing is locked and the weapon is off cooldown; letting
    // go while closed throws; a lock or a stopped game keeps the item in the hand.
    bool Drive(ThrowableWeapon w) {
      // Returning false lets the game's own Update run, for items the player does not own.
      if (broken || w.owner == null || !w.owner.isPlayer) return false;
      if (w != bound) Bind(w);
      // An item without a barrel keeps the game's own throw.
      if (kind == Kind.Unknown) return false;
      float now = Time.unscaledTime;
      var gm = GameManager.Instance;
      bool game = gm != null && gm.gameState == GameState.Playing;
      string locked = Locked(gm, w);
      bool trigger = w.bIsTriggerActive;
      var anim = w.Animator;
      LearnRest(anim, now);
      if (trigger != wasTrigger && Verbose) Plugin.Log.LogInfo($"[throw] game trigger {(trigger ? "down" : "up")}: hand {state}, weapon cooldown {w.bIsOnCooldown}, "
        + $"item at rest {AtRest(anim, now)}, game running {game}, locked {locked ?? "no"}"
        + (state == HandState.Closed ? $", closed for {now - closedAt:0.00} s" : "") + ".");
      if (state != HandState.Closed) {
        // A press is remembered until the hand can close. Letting go before then drops it.
        if (trigger && !wasTrigger) { pending = true; pressAt = now; blockLogged = false; }
        if (!trigger) pending = false;
      }
      switch (state) {
        case HandState.Empty:
          if (ReadyAgain(anim, now)) {
            SetState(HandState.Open, $"the next one is in the hand, {now - emptySince:0.00} s after the throw");
            Hide(false);                       // the next item appears
          }
          break;
        case HandState.Open:
          if (pending) {
            if (game && locked == null && !w.bIsOnCooldown) Close(w, now, AtRest(anim, now) ? "at rest" : "still moving");
            else if (!blockLogged && Verbose) {
              blockLogged = true;
              Plugin.Log.LogInfo($"[throw] the press waits: game running {game}, locked {locked ?? "no"}, weapon cooldown {w.bIsOnCooldown}.");
            }
          }
          break;
        case HandState.Closed:
          if (!game) Cancel(w, "the game stopped");
          else if (locked != null) Cancel(w, locked);
          else if (!trigger) Release(w, now);
          break;
      }
      // The weapon's last-trigger flag follows the trigger, so the game's own code sees no fresh
      // press.
      wasTrigger = trigger;
      w.bWasTriggerActive = trigger;
      return true;
    }

    static string Locked(GameManager gm, ThrowableWeapon w) {
      if (gm == null) return null;
      if (gm.HasLock(GameManager.PlayerLocks.WeaponStowed)) return "the game locked the weapon";
      if (gm.PlayerControllerLocked) return "the game locked the player";
      var em = w.owner != null && w.owner.PlayerScript != null ? w.owner.PlayerScript.equipmentManager : null;
      if (em != null && em.shootingPrevented) return "the game prevents shooting";
      return null;
    }

    // The item's resting pose: the looping state it shows outside transitions,
    // not read while closed or in the first moments after a throw.
    void LearnRest(Animator anim, float now) {
      if (anim == null || !anim.isActiveAndEnabled || state == HandState.Closed) return;
      // The pose is not learnt in the first 0.25 s after a throw.
      if (state == HandState.Empty && now - emptySince < 0.25f) return;
      if (anim.IsInTransition(0)) return;
      var info = anim.GetCurrentAnimatorStateInfo(0);
      if (info.loop) restHash = info.fullPathHash;
    }

    bool AtRest(Animator anim, float now) {
      // Without an animator, the item counts as at rest 0.3 s after binding.
      if (anim == null || !anim.isActiveAndEnabled) return now - boundAt >= WallBack;
      // Never ready in transit.
      if (anim.IsInTransition(0)) return false;
      // Until a rest pose is known, the item is at rest 0.6 s after binding.
      if (restHash == 0) return now - boundAt >= 0.6f;
      return anim.GetCurrentAnimatorStateInfo(0).fullPathHash == restHash;
    }

    // When the next item shows after a throw: once the item is back at rest, not
    // before 0.25 s and at the latest after 1.8 s.
    bool ReadyAgain(Animator anim, float now) {
      float since = now - emptySince;
      // Until a rest pose is known, the next item shows 0.7 s after the throw.
      if (restHash == 0) return since >= 0.7f;
      return (since >= 0.25f && AtRest(anim, now)) || since >= 1.8f;
    }

    // Closes the hand around the item: the game's own charge and a haptic pulse.
    void Close(ThrowableWeapon w, float now, string how) {
      w.ChargeThrow();
      SetState(HandState.Closed, $"the hand closes on {Name(w)} ({how}, {now - pressAt:0.00} s after the press)");
      closedAt = now;
      pending = false;
      SteamVRInput.Haptic(VRConfig.LeftHanded, 0.025f, WallBack, BreakImpactSq, true);
    }

    // Keeps the item in the hand: the charge is cancelled and the item goes back to
    // its resting pose.
    void Cancel(ThrowableWeapon w, string why) {
      w.isCharged = false;
      var anim = w.Animator;
      if (anim != null) {
        anim.SetBool("Charge", false);
        if (restHash != 0) anim.Play(restHash, 0, 0f);
      }
      w.ignoreThrowing = true;
      SetState(HandState.Open, $"kept: {why}");
      pending = false;
      SteamVRInput.Haptic(VRConfig.LeftHanded, 0.02f, 0.15f, 60f, true);
      lastSummary = $"{Name(w)} kept in the hand: {why}";
      Plugin.Log.LogInfo($"[throw] {lastSummary}.");
    }

    // Letting go: a hand that barely moved, or let go right after closing without a
    // quick motion, keeps the item; otherwise it is thrown.
    void Release(ThrowableWeapon w, float now) {
      if (!Estimate(out var est)) {
        Cancel(w, "no hand motion measured");
        return;
      }
      float held = now - closedAt;
      // Within 0.12 s of closing, only a hand at 2.5 m/s or more throws.
      if (held < MinClosed && est.Speed < QuickThrowSpeed) {
        Cancel(w, $"let go {held:0.00} s after closing the hand ({est.Speed:0.00} m/s)");
        return;
      }
      if (est.Speed < MinThrowSpeed) {
        Cancel(w, $"hand nearly still ({est.Speed:0.00} m/s){(est.Note != null ? "; " + est.Note : "")}");
        return;
      }
      Throw(w, est, now);
    }

    // Share of the game's full throw for a hand speed; projectiles reach it earlier
    // and never fall below a floor.
    float Strength(float handSpeed) {
      // The full-throw speed is kept within 2.5 to 9 m/s, so it is never below the quick-throw
      // speed.
      float full = Mathf.Clamp(VRConfig.ThrowFullSpeed.Value, QuickThrowSpeed, 9f);
      // Example with full = 6 m/s and a hand at 3 m/s: a body gets (0.5)^1.3 ≈ 0.41. A projectile
      // gets (3 / 4.2)^1.3 ≈ 0.65 and reaches 1 from 4.2 m/s. It never gets less than 0.4.
      if (kind != Kind.Projectile) return Mathf.Clamp01(Mathf.Pow(handSpeed / full, Exponent));
      float share = Mathf.Clamp01(Mathf.Pow(handSpeed / (full * ProjectileFullShare), Exponent));
      return Mathf.Max(ProjectileFloor, share);
    }

    // The player's horizontal movement, carried by the thrown item.
    static Vector3 BodyVelocity(Player p) {
      try {
        var v = p != null && p.movement != null ? ((Controller)p.movement).GetVelocity() : Vector3.zero;
        // Only horizontal movement is carried. The player's vertical speed is dropped.
        return new Vector3(v.x, 0f, v.z);
      } catch {
        return Vector3.zero;
      }
    }

    void Throw(ThrowableWeapon w, ReleaseEstimate est, float now) {
      bool left = VRConfig.LeftHanded;
      var gm = GameManager.Instance;
      var player = w.owner.PlayerScript;
      // The poses are refreshed first so the palm is read for this frame.
      VR.HeadRig.Instance?.RefreshPlayerPose();
      HandRig.Instance?.Place();
      var barrel = w.BarrelTransform;
      var from = HandRig.WeaponPalm(out var palm, out _, out _, out _) ? palm : barrel.position;
      var yaw = VR.HeadRig.AnchorYaw;
      // The hand velocity is turned from the head's yaw frame to world space.
      var dir = (yaw * est.V).normalized;
      // Aim assist: a hand pointing close to the throw direction pulls the throw
      // towards where it points.
      float assisted = 0f;
      if (HandRig.ControllerPose(left, out _, out var ctrlRot)) {
        var pointing = ctrlRot * Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f) * Vector3.forward;
        float off = Vector3.Angle(dir, pointing);
        // The assist is the full setting within 10 degrees, zero beyond 35 degrees, and eased
        // between them. At 22.5 degrees it is half the setting.
        float share = Mathf.Clamp01(VRConfig.ThrowAimAssist.Value)
          * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(AssistFrom, AssistTo, off)));
        if (share > 0f) {
          var aimed = Vector3.Slerp(dir, pointing, share).normalized;
          assisted = Vector3.Angle(dir, aimed);
          dir = aimed;
        }
      }
      float strength = Strength(est.Speed);
      var body = BodyVelocity(player);
      var spin = yaw * est.W;
      int stackBefore = w.iAmmoCurrent;
      w.InitiateThrow();
      float forceAtInitiate = w.throwForceAtInitiate;
      // A zero throw force falls back to the force at initiate.
      float force = w.throwForce > 0.0001f ? w.throwForce : forceAtInitiate;
      // The game's extra force at initiate (a jump bonus) applies in full only to a full throw.
      float jumpMax = Mathf.Max(1f, forceAtInitiate / Mathf.Max(0.0001f, force));
      float jump = 1f + (jumpMax - 1f) * strength * strength;
      // This is the same factor GameThrowText uses, so the logged game throw and the throw by hand
      // agree. For example, throwDirectionMod 0.5 gives 1.118.
      float lift = Mathf.Sqrt(1f + w.throwDirectionMod * w.throwDirectionMod);
      float torque = w.throwTorque;
      var barrelLocal = barrel.localPosition;
      float full = 0f;
      var velocity = Vector3.zero;
      bool handSpin = false;
      overrideProjectile = kind == Kind.Projectile;
      if (kind == Kind.Projectile) {
        // This is the game's full throw speed, impulse over mass. For example, force 20, lift 1
        // and mass 2 give 10 m/s.
        full = force * lift / Mathf.Max(0.0001f, w.throwMass);
        velocity = dir * (strength * full * jump) + body;
        projectileVelocity = velocity;
        // The game's Throw below runs with a force matching the hand velocity (speed × mass). The
        // finally block restores the old value.
        w.throwForceAtInitiate = velocity.magnitude * w.throwMass;
      } else {
        handSpin = spin.magnitude >= BodySpinMin;
        // With the hand's spin used, the game's torque is zeroed so its tumble does not add to it.
        // The body's velocity is set after Throw returns, so no launch force is given here.
        if (handSpin) w.throwTorque = 0f;
        w.throwForceAtInitiate = 0f;
      }
      from = OnOurSide(player, from);
      var effects = gm != null ? gm.effectRoot : null;
      int childrenBefore = effects != null ? effects.childCount : 0;
      // The patches StartVelocity, StartCaught and BodySpawned act only while this flag is set,
      // which is only inside w.Throw().
      throwing = true;
      spawned = null;
      projectileStarted = false;
      projectileVisual = null;
      // Preset so the summary still has a start point when StartVelocity never runs, as for a
      // body.
      projectileFrom = from;
      try {
        // The barrel is moved so the game spawns the item at the hand. The finally block puts it
        // back in local space even if Throw fails.
        barrel.position = from;
        w.Throw();
      } finally {
        throwing = false;
        overrideProjectile = false;
        if (barrel != null) barrel.localPosition = barrelLocal;
        w.throwTorque = torque;
        w.throwForceAtInitiate = forceAtInitiate;
        w.ignoreThrowing = true;
      }
      // These are set before BindReplacement, because the Bind it may call reads them to start the
      // next item empty. Hide(true) further down then hides that new item's meshes.
      lastThrowAt = now;
      lastThrowItem = Name(w);
      state = HandState.Empty;
      emptySince = now;
      pending = false;
      try {
        var leftFrom = projectileFrom;
        string spinText = "none";
        if (kind == Kind.Body) {
          if (spawned == null) spawned = FindSpawned(effects, childrenBefore);
          var rb = spawned != null ? spawned.Rigidbody : null;
          if (rb != null) {
            full = force * lift / Mathf.Max(0.0001f, rb.mass);
            velocity = dir * (strength * full * jump) + body;
            // A body that breaks on impact is kept slow enough to survive a fall from the hand.
            if (spawned.TakeDamageOnCollision && !spawned.isInvulnerable) {
              float gravity = Mathf.Abs(Physics.gravity.y);
              // Caps the speed so the body lands gently enough after a drop from the hand: v² +
              // 2·g·DropHeight must stay within BreakImpactSq. With g = 9.81 this gives sqrt(140 −
              // 29.4) ≈ 10.5 m/s, and never less than 5 m/s.
              float safe = Mathf.Sqrt(Mathf.Max(25f, BreakImpactSq - 2f * gravity * DropHeight));
              // Only hand speeds above both the game's full throw and the safe speed are cut, so a
              // full throw by hand still reaches the game's own speed.
              velocity = Vector3.ClampMagnitude(velocity, Mathf.Max(full * jump, safe));
            }
            rb.linearVelocity = velocity;
            if (handSpin) rb.angularVelocity = Vector3.ClampMagnitude(spin, BodySpinMax);
            spinText = handSpin ? $"{Mathf.Min(spin.magnitude, BodySpinMax):0.0} rad/s about {spin.normalized:F2} (hand)" : "the game's tumble";
            leftFrom = spawned.transform.position;
            IgnorePlayer(spawned, player);
          } else Plugin.Log.LogWarning("[throw] the thrown body was not found: it drops from the hand without speed.");
        } else if (projectileStarted && projectileVisual != null && spin.magnitude >= KnifeSpinMin) {
          float rate = Mathf.Min(spin.magnitude, KnifeSpinMax);
          var flight = velocity.normalized;
          // A flight within about 2.6 degrees of vertical uses forward as the up hint, since up
          // along the look direction gives no defined rotation.
          var look = Quaternion.LookRotation(flight, Mathf.Abs(Vector3.Dot(flight, Vector3.up)) < 0.999f ? Vector3.up : Vector3.forward);
          spinners.Add(new Spinner { Visual = projectileVisual, Index = projectileId.index,
            Axis = Quaternion.Inverse(look) * spin.normalized, Rate = rate * Mathf.Rad2Deg, Start = Time.time });
          spinText = $"{rate:0.0} rad/s about {spin.normalized:F2} (end over end in flight)";
        }
        int stackAfter = w.iAmmoCurrent;
        BindReplacement(w);
        if (Verbose) Plugin.Log.LogInfo($"[throw] hand Closed -> Empty: let go {now - closedAt:0.00} s after closing.");
        Hide(true);
        // Pulse strength, length and frequency grow linearly with throw strength.
        SteamVRInput.Haptic(left, 0.03f + 0.09f * strength, 0.25f + 0.7f * strength, 80f + 100f * strength, true);
        lastSummary = $"{Name(w)}: hand {est.Speed:0.00} m/s ({est.Source}, {est.Samples} samples, {est.PeakAge * 1000f:0} ms before release"
          + (est.Turned > 0 ? $", {est.Turned} faster moment(s) going another way ignored" : "")
          + $"{(est.Note != null ? "; " + est.Note : "")}) -> {strength * 100f:0}% of the game's "
          + $"{full:0.0} m/s{(jump > 1.01f ? $" x{jump:0.00} jump" : "")}, body +{body.magnitude:0.00} m/s, assist {assisted:0.0} degrees; "
          + $"from {leftFrom:F2}, velocity {velocity:F2}, speed {velocity.magnitude:0.0} m/s, spin {spinText}; stack {stackBefore} -> {stackAfter}";
        Plugin.Log.LogInfo($"[throw] {lastSummary}.");
      } catch (Exception e) {
        Plugin.Log.LogWarning("[throw] after the throw: " + e);
      }
    }

    // The game may hand over a new instance of the same item after a throw.
    void BindReplacement(ThrowableWeapon thrown) {
      var em = GameManager.Instance?.PlayerScript?.equipmentManager;
      if (em == null) return;
      // Rebinds only to a different instance with the same item name.
      if (em.CurrentHoldable is ThrowableWeapon next && next != thrown && Name(next) == Name(thrown)) Bind(next);
    }

    // The newest breakable added under the effect root since the throw started.
    static Breakable FindSpawned(Transform root, int before) {
      if (root == null) return null;
      // Only children added since the throw began are searched, newest first.
      for (int k = root.childCount - 1; k >= before && k >= 0; k--) {
        var b = root.GetChild(k).GetComponent<Breakable>();
        if (b != null) return b;
      }
      return null;
    }

    /// <summary>
    /// The buffer holds 16 hits. Any further hits are not seen.
    /// </summary>
    static readonly RaycastHit[] wallHits = new RaycastHit[16];

    // A hand reaching through a wall throws from the player's side of it.
    static Vector3 OnOurSide(Player p, Vector3 spawn) {
      var ps = ProjectileSystem.Instance;
      if (p == null || p.cameraControls == null || ps == null) return spawn;
      var eye = p.cameraControls.position;
      var toSpawn = spawn - eye;
      float dist = toSpawn.magnitude;
      if (dist < 0.001f) return spawn;
      toSpawn /= dist;
      int hits = Physics.RaycastNonAlloc(eye, toSpawn, wallHits, dist, ps.collisionLayers, QueryTriggerInteraction.Ignore);
      float nearest = float.MaxValue;
      string wall = null;
      for (int k = 0; k < hits; k++) {
        var c = wallHits[k].collider;
        // The hits come in no set order, so the nearest is found by hand. The player's own
        // colliders and weapons are skipped.
        if (c == null || wallHits[k].distance >= nearest || c.transform.IsChildOf(p.transform)) continue;
        if (p.weaponsRoot != null && c.transform.IsChildOf(p.weaponsRoot)) continue;
        nearest = wallHits[k].distance;
        wall = c.name;
      }
      if (wall == null) return spawn;
      // The throw starts 0.3 m before the wall, along the line from the eye, and never behind the
      // eye.
      var back = eye + toSpawn * Mathf.Max(0f, nearest - WallBack);
      Plugin.Log.LogInfo($"[throw] the hand is through {wall}: the throw starts {Vector3.Distance(back, spawn) * 100f:0} cm back, on the player's side.");
      return back;
    }

    // The thrown body ignores the player's colliders for a moment after leaving the hand.
    void IgnorePlayer(Breakable thrown, Player p) {
      if (p == null) return;
      var own = thrown.GetComponentsInChildren<Collider>();
      var theirs = new List<Collider>();
      foreach (var c in p.GetComponentsInChildren<Collider>())
        if (!c.isTrigger) theirs.Add(c);
      // A weapons root outside the player's hierarchy is added separately.
      if (p.weaponsRoot != null && !p.weaponsRoot.IsChildOf(p.transform))
        foreach (var c in p.weaponsRoot.GetComponentsInChildren<Collider>())
          if (!c.isTrigger) theirs.Add(c);
      if (own.Length == 0 || theirs.Count == 0) return;
      foreach (var a in own)
        foreach (var b in theirs) Physics.IgnoreCollision(a, b, true);
      // The collisions come back after 0.3 s.
      StartCoroutine(RestoreCollisions(own, theirs, 0.3f));
    }

    static IEnumerator RestoreCollisions(Collider[] own, List<Collider> theirs, float after) {
      yield return new WaitForSeconds(after);
      foreach (var a in own)
        foreach (var b in theirs)
          if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
    }

    // The release: from the hand's motion over the last sampled moments, the one
    // that counts. A fast motion at the release is used unless it went backward or
    // across after a clearly faster forward one; a slow release falls back to the
    // forward motion just before it; a faster moment within MaxTurn of it replaces
    // it, and faster ones going elsewhere are counted as ignored.
    bool Estimate(out ReleaseEstimate r) {
      r = default;
      if (count < 2) return false;
      float release = At(0).T;
      int nm = 0;
      for (int e = 0; e < count; e++) {
        float age = release - At(e).T;
        // Moments older than MaxWindow (0.12 s) before the newest sample are not read.
        if (age > MaxWindow + 0.0001f) break;
        if (MomentAt(e, out var m)) { m.Age = age; moments[nm++] = m; }
      }
      if (nm == 0) return false;
      var releaseMoment = moments[0];                    // age 0: what is happening right now
      float rel = releaseMoment.V.magnitude;
      int iFwd = -1, iHeld = -1;
      for (int e = 0; e < nm; e++) {
        if (!Forward(moments[e].V)) continue;
        float sq = moments[e].V.sqrMagnitude;
        if (iFwd < 0 || sq > moments[iFwd].V.sqrMagnitude) iFwd = e;
        if (moments[e].Age <= Recent + 0.0001f) {
          if (iHeld < 0 || sq > moments[iHeld].V.sqrMagnitude) iHeld = e;
        }
      }
      bool pin = false;
      Moment chosen;
      string rule;
      if (rel >= MinThrowSpeed) {
        chosen = releaseMoment; rule = "rule 1: along the motion at the release";
        // Follow-through needs a forward moment faster than rel / 0.7. At 3 m/s backward, a
        // forward moment above about 4.3 m/s counts.
        if (!Forward(releaseMoment.V) && SpeedOf(iFwd) > rel / ProjectileFullShare) {
          chosen = moments[iFwd]; rule = $"rule 1, follow-through: the motion at the release went {(Backward(releaseMoment.V) ? "backward" : "down or across")} "
            + $"({rel:0.0} m/s), the throw ahead {chosen.Age * 1000:0} ms before counts";
        }
      } else if (SpeedOf(iHeld) >= MinThrowSpeed) {
        chosen = moments[iHeld]; rule = $"rule 2: slowing at the release ({rel:0.0} m/s), along the forward motion {chosen.Age * 1000:0} ms before";
      } else if (SpeedOf(iFwd) >= QuickThrowSpeed) {
        chosen = moments[iFwd]; rule = $"rule 2: stopped at the release ({rel:0.0} m/s), the throw {chosen.Age * 1000:0} ms before counts";
      } else {
        // Pinned: the speed is held just under MinThrowSpeed below, so Release keeps the item.
        chosen = releaseMoment; pin = true;
        rule = $"rule 2: still at the release ({rel:0.0} m/s) with no forward throw before it";
      }
      var m2 = chosen; int turned = 0;
      if (!pin) {
        bool fwdK = Forward(chosen.V);
        for (int e = 0; e < nm; e++) {
          // A faster moment within 60 degrees of the chosen one replaces it. This is measured
          // against the first choice, not the running one. A forward choice is never replaced by a
          // backward one.
          if (moments[e].V.sqrMagnitude <= m2.V.sqrMagnitude) continue;
          if (Vector3.Angle(moments[e].V, chosen.V) <= MaxTurn
            && !(fwdK && Backward(moments[e].V))) { m2 = moments[e]; continue; }
          turned++;
        }
      }
      r.V = m2.V; r.W = m2.W;
      // Example: a still release at 0.4 m/s reports 0.4. One at 1.2 m/s reports 0.99, under the
      // throw threshold.
      r.Speed = pin ? Mathf.Min(rel, MinThrowSpeed - 0.01f) : m2.V.magnitude;
      r.PeakAge = m2.Age;
      r.Samples = m2.Samples;
      r.Turned = turned;
      r.Source = m2.Driver ? "controller's own velocity" : "palm positions";
      r.Note = rule;
      return true;
    }

    /// <summary>
    /// Age 0 is the newest sample. Adding Cap keeps the index non-negative.
    /// </summary>
    HandSample At(int age) => ring[(newest - age + Cap) % Cap];

    public static void Sample() => Instance?.TakeSample();

    // One hand pose per frame while sampling: the weapon palm's position in the head's
    // yaw frame, the controller's rotation, and, where the device reports it, the
    // controller's own velocity moved to the palm.
    void TakeSample() {
      // At most one sample per frame, however often Sample is called.
      if (sampledFrame == Time.frameCount) return;
      sampledFrame = Time.frameCount;
      StepSimulation();
      bool left = VRConfig.LeftHanded;
      if (!VR.HeadRig.HasPose || !HandRig.WeaponPalm(out var palmW, out _, out _, out _)
        || !HandRig.ControllerPose(left, out var ctrlW, out var rotW)) {
        // No reading: the stale samples go, so they are not read as motion after the break.
        count = 0; return;
      }
      // Positions are multiplied by the world scale, never less than 0.1, so speeds are in the
      // player's own metres.
      float scale = Mathf.Max(0.1f, VRConfig.WorldScale.Value);
      var inv = Quaternion.Inverse(VR.HeadRig.AnchorYaw);
      var origin = VR.HeadRig.AnchorPosition;
      var sample = new HandSample { T = Time.unscaledTime,
        P = inv * (palmW - origin) * scale, R = inv * rotW };
      SteamVRInput.HandPose hand = left ? SteamVRInput.LeftHand : SteamVRInput.RightHand;
      if (hand.Valid && hand.HasVelocity) {
        VR.HeadRig.TrackingToWorld(Vector3.zero, Quaternion.identity, out _, out var rot);
        var frame = inv * rot;
        var at = inv * (ctrlW - origin) * scale;
        sample.W = frame * hand.AngularVelocity;
        // The palm's velocity is the controller's velocity plus ω × (palm − controller), as for a
        // point on a rigid body.
        sample.V = frame * hand.Velocity + Vector3.Cross(sample.W, sample.P - at);
        sample.HasV = true;
      }
      if (count > 0) {
        var prev = At(0);
        float dt = sample.T - prev.T;
        // A second sample with no time step is dropped, since it would divide by zero.
        if (dt <= 0.00001f) return;
        // A jump no hand makes is a tracking pop: start over.
        if ((sample.P - prev.P).magnitude / dt > 30f) count = 0;
      }
      newest = (newest + 1) % Cap;
      ring[newest] = sample;
      if (count < Cap) count++;
    }

    // Motion at sample index e: the controller's own velocity averaged over nearby
    // readings, or else the slope of the least-squares line through the palm
    // positions covering Window before it (at least two), plus the hand's turn rate
    // between the two ends.
    bool MomentAt(int e, out Moment m) {
      m = default;
      var s = At(e);
      if (s.HasV) {
        var v = Vector3.zero;
        var w = Vector3.zero;
        int n = 0;
        // Averages readings within ±4 samples and DriverSpan (0.02 s). The sample itself always
        // counts, so n is at least 1.
        for (int o = Mathf.Max(0, e - 4); o < count && o <= e + 4; o++) {
          var so = At(o);
          if (!so.HasV || Mathf.Abs(so.T - s.T) > DriverSpan) continue;
          v += so.V;
          w += so.W;
          n++;
        }
        m = new Moment { V = v / n, W = w / n, Samples = n, Driver = true };
        return true;
      }
      // Last sample of the window, going back until Window is reached.
      int n0 = e;
      while (n0 + 1 < count) {
        float span = s.T - At(n0 + 1).T;
        // The window grows until it spans more than 0.06 s with at least 3 samples, or more than
        // 0.12 s. At 90 Hz, 0.06 s is about 6 samples.
        if (span > MaxWindow || (span > Window && n0 - e + 1 >= 3)) break;
        n0++;
      }
      int count0 = n0 - e + 1;
      if (count0 < 2) return false;
      float mt = 0; var ms = Vector3.zero;
      for (int k = e; k <= n0; k++) { mt += At(k).T; ms += At(k).P; }
      mt /= count0; ms /= count0;
      // This is the least-squares slope: Σ(t − t̄)(p − p̄) / Σ(t − t̄)².
      float vt = 0; var dx = Vector3.zero;
      for (int k = e; k <= n0; k++) {
        float dtK = At(k).T - mt;
        vt += dtK * dtK;
        dx += dtK * (At(k).P - ms);
      }
      // Samples that all share one time give no slope.
      if (vt < 1e-9f) return false;
      var old = At(n0);
      float dur = s.T - old.T;
      float deg; Vector3 axis;
      (s.R * Quaternion.Inverse(old.R)).ToAngleAxis(out deg, out axis);
      // ToAngleAxis returns 0 to 360 degrees. Above 180 is taken as the shorter turn the other
      // way.
      if (deg > 180f) deg -= 360f;
      bool noAxis = float.IsNaN(axis.x) || float.IsInfinity(axis.x) || axis.sqrMagnitude <= 1e-6f;
      var rate = dur > 0.0001f & !noAxis && Mathf.Abs(deg) > 0.01f ? axis.normalized * (deg * Mathf.Deg2Rad / dur) : Vector3.zero;
      m = new Moment { V = dx / vt, W = rate, Samples = count0 };
      return true;
    }

    const float SimMove = 0.12f;
    const float SimBack = 0.08f;
    const float SimRebound = 0.04f;
    bool simOn;
    bool simFakeBefore;
    float simStart;
    float simHold;
    float simFlick;
    float simBack;
    float simStop;
    float simRebound;
    float simMove;
    Vector3 simV;
    Vector3 simDir;

    // Scripted hand motion for checking a throw end to end (console: throw sim):
    // the trigger is held for hold seconds (with an optional backswing at back m/s),
    // the weapon hand then moves at the given speed and turns at flick degrees/s,
    // optionally stops for stop seconds with a rebound at rebound m/s, and lets go.
    void StartSimulation(Vector3 vMeters, float flick, float hold, float back, float stop, float rebound, float forward) {
      // The fake-hands setting is saved only on the first start, so overlapping runs restore the
      // setting from before them.
      if (!simOn) simFakeBefore = HandRig.FakeHands;
      simOn = true;
      simStart = Time.unscaledTime;
      simV = vMeters;
      simFlick = flick;
      simBack = Mathf.Max(0f, back);
      simStop = Mathf.Max(0f, stop);
      simRebound = Mathf.Max(0f, rebound);
      // The trigger is held at least 0.23 s.
      simHold = Mathf.Max(0.23f, hold);
      // A speed under 5 cm/s gives no move phase.
      simMove = vMeters.sqrMagnitude > 0.0025f ? Mathf.Clamp(forward, DriverSpan, 0.5f) : 0f;
      simDir = vMeters.sqrMagnitude > 0.0025f ? vMeters.normalized : Vector3.forward;
      HandRig.FakeHands = true;
      VirtualGamepad.HoldFire(simHold + simMove + simStop);
    }

    void StepSimulation() {
      if (!simOn) return;
      float t = Time.unscaledTime - simStart;
      float scale = Mathf.Max(0.1f, VRConfig.WorldScale.Value);
      float along = Mathf.Clamp(t - simHold, 0f, simMove);
      // The motion is centred on the hand's rest position.
      var rest = simV * (-simMove * 0.5f);
      var motion = rest + simV * along;
      if (simBack > 0f && t < simHold) {
        motion = rest + simDir * (simBack * Mathf.Clamp(simHold - t, 0f, SimBack));
      }
      if (simRebound > 0f) motion -= simDir * (simRebound * Mathf.Clamp(t - simHold - simMove, 0f, Mathf.Min(SimRebound, simStop)));
      // Divided by the scale, since samples multiply it back in.
      HandRig.FakeWeaponMove = motion / scale;
      HandRig.FakeWeaponFlick = simFlick * along;
      // The run ends 0.8 s after the motion stops.
      if (t >= simHold + simMove + simStop + 0.8f) {
        simOn = false;
        HandRig.FakeWeaponMove = Vector3.zero;
        HandRig.FakeWeaponFlick = 0f;
        HandRig.FakeHands = simFakeBefore;
      }
    }

    // The head's forward direction on the ground plane.
    static Vector3 LookFlat() {
      var f = VR.HeadRig.HeadRotation * Vector3.forward;
      var flat = new Vector3(f.x, 0f, f.z);
      return flat.sqrMagnitude < 0.0001f ? Vector3.forward : flat.normalized;
    }
    static bool Forward(Vector3 v) {
      float m = v.magnitude;
      // The horizontal part along the look must be at least 0.3 of the full speed.
      return m > 0.0001f && Vector3.Dot(new Vector3(v.x, 0f, v.z), LookFlat()) >= 0.3f * m;
    }
    // A backward read must be by a margin, and a mostly vertical motion is never backward.
    static bool Backward(Vector3 v) {
      var flat = new Vector3(v.x, 0f, v.z);
      // 0.09 is 0.3 squared: motion that is less than 30% horizontal counts as vertical.
      if (flat.sqrMagnitude < 0.09f * v.sqrMagnitude) return false;  // vertical
      return Vector3.Dot(flat.normalized, LookFlat()) < -0.3f;
    }
    float SpeedOf(int i) => i >= 0 ? moments[i].V.magnitude : 0f;

    static string Name(ThrowableWeapon w) {
      try {
        return w.weaponDefinition != null ? w.weaponDefinition.name : w.name;
      } catch {
        return w.name;
      }
    }

    string KindText() {
      switch (kind) {
        case Kind.Body: return "a physics body (grenade-like)";
        case Kind.Projectile: return "a projectile (knife-like)";
        default: return "unknown kind: the game's own throw";
      }
    }

    static string GameThrowText(ThrowableWeapon w) {
      float lift = Mathf.Sqrt(1f + w.throwDirectionMod * w.throwDirectionMod);
      if (w.prefabToThrow != null) {
        var rb = w.prefabToThrow.GetComponent<Rigidbody>();
        if (rb == null) rb = w.prefabToThrow.GetComponentInChildren<Rigidbody>(true);
        float mass = rb != null ? rb.mass : 1f;
        return $"throws {w.prefabToThrow.name} (body {mass:0.##} kg) with force {w.throwForce:0.##}, torque {w.throwTorque:0.##}: "
          + $"the game's full throw {w.throwForce * lift / Mathf.Max(0.0001f, mass):0.0} m/s";
      }
      return $"projectile {(w.customVisuals != null ? w.customVisuals.name : "without visual")}, force {w.throwForce:0.##}, mass {w.throwMass:0.##}, "
        + $"drag {w.throwDrag:0.##}, sticks {w.throwStickToGeometry}: the game's full throw {w.throwForce * lift / Mathf.Max(0.0001f, w.throwMass):0.0} m/s";
    }

    string Info() {
      string held = (object)bound != null && bound != null
        ? $"{Name(bound)}, {KindText()}, {bound.iAmmoCurrent} in this stack, hand {state}"
        : "no throwable in hand";
      int withVelocity = 0;
      for (int k = 0; k < count; k++) if (At(k).HasV) withVelocity++;
      return $"{held}; rest state {(restHash != 0 ? "known" : "not learnt yet")}, {count} hand samples ({withVelocity} with the controller's own velocity), "
        + $"full throw at {VRConfig.ThrowFullSpeed.Value:0.0} m/s, aim assist {VRConfig.ThrowAimAssist.Value:0.00}; last: {lastSummary}";
    }

    // Every item that is a throwable (a ThrowableWeapon on its prefab, or a weapon
    // marked throwable), with the game's throw values, written to the log.
    static string ListThrowables() {
      var sb = new StringBuilder();
      int found = 0;
      sb.AppendLine($"physics gravity {Physics.gravity.y:0.0} m/s2, projectile gravity {ProjectileRay.GRAVITY.y:0.0} m/s2, jump bonus x1.75");
      foreach (var field in typeof(ItemIds).GetFields(BindingFlags.Public | BindingFlags.Static)) {
        if (field.FieldType != typeof(ItemId)) continue;
        ItemDefinition def;
        // Items whose asset fails to load are skipped.
        try { def = AssetAccess.GetAsset((ItemId)field.GetValue(null)); } catch { continue; }
        if (def == null) continue;
        var weapon = def as WeaponSO;
        ThrowableWeapon t = null;
        try { t = def.prefab != null ? def.prefab.GetComponentInChildren<ThrowableWeapon>(true) : null; } catch { }
        if (t == null && (weapon == null || !weapon.IsThrowable)) continue;
        found++;
        sb.Append(field.Name).Append(" \"").Append(def.displayName).Append("\" type ")
          .Append(weapon != null ? weapon.weaponType.ToString() : "-");
        if (def.deprecated) sb.Append(" (deprecated)");
        if (t == null) sb.AppendLine(": no ThrowableWeapon on its prefab");
        else sb.Append(": ").Append(GameThrowText(t)).AppendLine();
      }
      Plugin.Log.LogInfo($"[throw list] {found} throwable item(s)\n{sb}");
      return $"{found} throwable item(s), listed in the log";
    }

    readonly List<Renderer> itemMeshes = new();
    string lastSummary = "none yet";

    const int Cap = 64;
    readonly HandSample[] ring = new HandSample[Cap];
    int newest = -1;
    int count;
    int sampledFrame = -1;
    readonly Moment[] moments = new Moment[Cap];

    struct HandSample {
      public float T;
      public Vector3 P;
      public Quaternion R;
      public bool HasV;
      public Vector3 V;
      public Vector3 W;
    }

    enum HandState { Open, Closed, Empty }

    enum Kind { Unknown, Body, Projectile }

    struct Moment {
      public Vector3 V;
      public Vector3 W;
      public float Age;
      public int Samples;
      public bool Driver;
    }

    struct ReleaseEstimate {
      public Vector3 V;
      public Vector3 W;
      public float Speed;
      public float PeakAge;
      public int Samples;
      public int Turned;
      public string Source;
      public string Note;
    }
  }
}
