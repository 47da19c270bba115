using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands
{
    /// <summary>
    /// A gun does not shoot from behind a wall. While one of the player's guns is firing, the
    /// line from the body's eyes to the head, from the head to the muzzle and from the muzzle
    /// to the spawn point is tested; a block anywhere along it sends the shot out from the safe
    /// side of the wall instead. The AoE enchantment and the start-of-shot effects get the same
    /// test, with the barrel moved out for the call and put back afterwards.
    /// </summary>
    [DefaultExecutionOrder(10020)]
    internal sealed class GunWall : MonoBehaviour
    {
        public static GunWall Instance { get; private set; }
        static bool on = true;

        /// <summary>Whether the checks write their lines to the log.</summary>
        static bool Verbose => TestMode.Active || VRConfig.RecordSessions.Value;

        void Awake()
        {
            // The static command handlers start their coroutines on this instance.
            Instance = this;
            DevCommands.Register("gunwall", Command);
        }

        /// <summary>Puts the checks on the shot's methods.</summary>
        public static void Patch(Harmony h)
        {
            // A null target means the game moved a method this relies on; it keeps shooting
            // where it pointed and says so.
            PatchOne(h, AccessTools.Method(typeof(Weapon), "DispatchProjectile"), nameof(Begin), null,
                nameof(End), "guns shoot from behind walls");
            PatchOne(h, AccessTools.Method(typeof(ProjectileSystem), "StartProjectile"),
                nameof(BeforeProjectile), null, null, "bullets leave from behind walls");
            PatchOne(h, AccessTools.Method(typeof(RailgunSystem), "FireRailgun"),
                nameof(BeforeRay), null, null, "rays and light beams leave from behind walls");
            // Their finalizers put the barrel where it was on the way out.
            PatchOne(h, AccessTools.Method(typeof(Weapon), "DoDamageAroundYou"), nameof(AoeFrom),
                null, nameof(BarrelBack), "the AoE enchantment reaches enemies seen from a gun behind a wall");
            PatchOne(h, AccessTools.Method(typeof(Weapon), "SpawnOnStartShoot"), nameof(SpawnFrom),
                null, nameof(BarrelBack), "start-of-shot effects spawn behind walls");
            PatchOne(h, AccessTools.Method(typeof(ProjectileUtilities), "TryPlayProjectileImpactMaterialEffect"),
                nameof(Impact), null, null, "impacts are not logged");
        }

        static void PatchOne(Harmony h, MethodInfo m, string prefix, string postfix, string finalizer, string otherwise)
        {
            // With a missing target the hook is skipped with a warning. A failing patch is caught
            // so the other hooks still go in.
            if (m == null)
            {
                Plugin.Log.LogWarning($"[gunwall] patch target missing: {otherwise}.");
                return;
            }
            try
            {
                h.Patch(m,
                    prefix == null ? null : new HarmonyMethod(typeof(GunWall), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(GunWall), postfix),
                    null,
                    finalizer == null ? null : new HarmonyMethod(typeof(GunWall), finalizer));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[gunwall] patch on {m.DeclaringType?.Name}.{m.Name} failed ({e.Message}): {otherwise}.");
            }
        }

        /// <summary>
        /// The player's own guns with a barrel. Throwables stay out.
        /// </summary>
        static bool Applies(Weapon w)
            => on && XRBoot.Active && w != null && !(w is ThrowableWeapon) && w.owner != null && w.owner.isPlayer
               && w.owner.PlayerScript != null && w.BarrelTransform != null;

        /// <summary>The weapon being wall-tested while it dispatches its shot, or null for any other shot.</summary>
        static Weapon firing;

        /// <summary>How far in front of the contact a shot starts.</summary>
        const float Margin = 0.03f;

        /// <summary>How far back along the shot's line it starts.</summary>
        const float Back = 0.05f;

        static int checkedShots, blockedShots, cutSteps, shotLogs, impactLogs;

        /// <summary>What the last blocked shot hit; `gunwall` reports them.</summary>
        static Collider lastCollider;
        static int lastSegment;
        static float lastDistance;
        static bool lastCreature;

        /// <summary>The shot just taken: where it was blocked, if it was.</summary>
        static Vector3 lastPoint;
        static bool lastBlocked;

        /// <summary>Writes the checked layers into the log, once.</summary>
        static bool maskLogged;

        /// <summary>
        /// The shot the last check was made for: the pellets of one shot share a frame and a
        /// weapon, so only the first of them is logged.
        /// </summary>
        static Weapon shotWeapon;
        static int shotFrame = -1;

        /// <summary>How deep inside effects that move the barrel the calls are; only the outermost moves it.</summary>
        static int barrelDepth;

        /// <summary>The barrel moved out of a wall for an effect, and where it was.</summary>
        static Transform movedBarrel;
        static Vector3 movedFrom;

        /// <summary>The segment index for a head standing inside a creature's collider.</summary>
        const int HeadInside = 3;

        /// <summary>Whether the line from the eyes to the spawn point is blocked, and where.</summary>
        internal static bool Blocked(Weapon w, Vector3 spawn, out Vector3 point, out bool behindEyes)
        {
            point = default;
            behindEyes = false;
            if (!Applies(w)) return false;
            int mask = Mask(w);
            if (mask == 0 || !FindBlock(w, spawn, mask, out RaycastHit hit, out _, out int segment,
                out bool creature)) return false;
            point = hit.point;
            // Segment 0 means the block lies between the body's eyes and the head.
            behindEyes = segment == 0;
            return true;
        }

        /// <summary>Whether something with a collider stands between the head and that point.</summary>
        internal static bool Hides(Weapon w, Vector3 point)
        {
            if (!Applies(w)) return false;
            int mask = Mask(w);
            // Creatures are not counted as hiding the point.
            return mask != 0 && Cast(Head(w), point, mask, w.owner.PlayerScript, false, out _, out _);
        }

        /// <summary>The point a shot spawns at.</summary>
        internal static Vector3 SpawnGuess(Weapon w)
        {
            // The point is 10 cm ahead of the firing barrel, plus the owner's velocity scaled by
            // the compensation modifier.
            Vector3 spawn = HandRig.FiringBarrelPosition(w) + HandRig.VisibleForward(w) * 0.1f;
            Rigidbody rb = w.owner != null ? w.owner.Rigidbody : null;
            if (rb != null && w.equipmentManager != null)
                spawn += rb.linearVelocity * w.equipmentManager.compensationModifier; // Weapon.Shoot's term
            return spawn;
        }

        // ---- the shooting line: the weapon's own mask, the muzzle, and through the wall -------

        /// <summary>The railgun's shots keep its own collisionLayers; every other gun the projectile system's.</summary>
        static int Mask(Weapon w)
        {
            // A gun counts as a railgun when it has a positive railgun sound multiplier. With no
            // railgun system, it falls back to the projectile layers.
            if (w.ItemStats != null && w.ItemStats.GetAttribute(ItemAttributes.IdRailgun_SoundMultiplier) > 0f)
            {
                RailgunSystem rails = StaticInstance<RailgunSystem>.Instance;
                if (rails != null) return rails.collisionLayers.value;
            }
            return ProjectileMask();
        }

        /// <summary>The layers a projectile is cast against.</summary>
        static int ProjectileMask()
        {
            ProjectileSystem p = StaticInstance<ProjectileSystem>.Instance;
            return p != null ? p.collisionLayers.value : 0;
        }

        /// <summary>
        /// Where the shot is aimed from: the head when there is one, the body's eyes otherwise.
        /// </summary>
        static Vector3 Head(Weapon w)
            => HeadRig.HasPose ? HeadRig.HeadWorldPosition : BodyEye(w);

        /// <summary>The body's own eye position.</summary>
        static Vector3 BodyEye(Weapon w)
        {
            Player p = w.owner.PlayerScript;
            return p != null && p.cameraControls != null ? p.cameraControls.position : w.owner.EyesPosition;
        }

        static void PlaceNow()
        {
            HeadRig.Instance?.RefreshPlayerPose();
            HandRig.Instance?.Place();
        }

        /// <summary>
        /// The first contact along the shot's line: 0 is the body's eyes to the head, 1 the head
        /// to the muzzle, 2 the muzzle to the spawn point. A block past the head is walked again
        /// from the head with creatures included, so an enemy in front of the wall takes the
        /// shot; a head standing inside a creature is segment 3.
        /// </summary>
        static bool FindBlock(Weapon w, Vector3 spawn, int mask, out RaycastHit hit, out Vector3 dir,
            out int segment, out bool creature)
        {
            Player p = w.owner.PlayerScript;
            Vector3 body = BodyEye(w), head = Head(w), muzzle = HandRig.FiringBarrelPosition(w);
            creature = false;
            hit = default;
            dir = default;
            segment = -1;
            // Segment i runs from Point(i) to Point(i + 1). The loop stops at the first blocked
            // segment, and in this pass creatures never stop the line.
            for (int i = 0; i < 3 && segment < 0; i++)
                if (Cast(Point(i, body, head, muzzle, spawn), Point(i + 1, body, head, muzzle, spawn),
                    mask, p, false, out hit, out dir))
                    segment = i;
            if (segment < 0) return false;
            // A block between the body's eyes and the head is returned as is, with no creature
            // pass.
            if (segment == 0) return true;
            // If the head stands inside an enemy, that enemy takes the shot before any wall past
            // the head.
            if (HeadInCreature(p, head, HandRig.VisibleForward(w), mask, out RaycastHit entry))
            {
                hit = entry;
                dir = HandRig.VisibleForward(w);
                segment = HeadInside;
                creature = true;
                return true;
            }
            // This is the second walk, with creatures included. It covers the clear segments from
            // the head up to the block and then its own segment up to 1 mm short of the wall
            // contact, so it cannot find the same wall again. If nothing is found, the wall hit
            // from the first pass stays.
            for (int i = 1; i <= segment; i++)
            {
                Vector3 from = Point(i, body, head, muzzle, spawn);
                Vector3 to = i < segment ? Point(i + 1, body, head, muzzle, spawn)
                    : from + dir * Mathf.Max(0f, hit.distance - 0.001f);
                if (Cast(from, to, mask, p, true, out RaycastHit ch, out Vector3 cd))
                {
                    hit = ch;
                    dir = cd;
                    segment = i;
                    creature = Creature(ch.collider);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// The head standing inside a living enemy's collider, with a clear line from the head to
        /// where the shot enters it.
        /// </summary>
        static bool HeadInCreature(Player p, Vector3 head, Vector3 aim, int mask, out RaycastHit entry)
        {
            entry = default;
            // This gathers what touches a 2 cm sphere at the head, triggers included. Only the
            // first 16 colliders are looked at.
            int n = Physics.OverlapSphereNonAlloc(head, 0.02f, Overlaps, mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = Overlaps[i];
                if (c == null) continue;
                if (!Creature(c) || !Stops(c, p, true)) continue;
                Npc npc = c.GetComponentInParent<Npc>();
                // A collider with no Npc above it is still treated as an enemy here.
                // Player-faction and non-living Npcs are skipped.
                if (npc != null && (npc.IsPlayerFaction || npc.UnitState != UnitState.Alive)) continue;
                // Collider.Raycast does not hit from inside, so the ray starts well outside the
                // collider along -aim. Example: extents (0.3, 0.9, 0.3) have a magnitude of about
                // 0.995, giving a reach of about 2.09 m.
                float reach = c.bounds.extents.magnitude * 2f + 0.1f;
                // The entry counts only when nothing but creatures lies between the head and a
                // point 13 cm out from the entry along -aim.
                if (c.Raycast(new Ray(head - aim * reach, aim), out RaycastHit ch, reach)
                    && !Cast(head, ch.point - aim * 0.13f, mask, p, false, out _, out _))
                {
                    entry = ch;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Where a segment's end point is.</summary>
        static Vector3 Point(int i, Vector3 body, Vector3 head, Vector3 muzzle, Vector3 spawn)
            => i == 2 ? muzzle : i == 1 ? head : i == 0 ? body : spawn;

        /// <summary>What a 0-3 segment index means.</summary>
        static string SegmentName(int segment) => segment switch
        {
            2 => "muzzle-to-spawn",
            1 => "head-to-muzzle",
            0 => "body-eye-to-head",
            _ => "head-inside-it",
        };

        /// <summary>
        /// The nearest collider that stops a ray from 'from' to 'to', back faces included.
        /// </summary>
        static bool Cast(Vector3 from, Vector3 to, int mask, Player p, bool creatures, out RaycastHit best, out Vector3 dir)
        {
            best = default;
            dir = to - from;
            float length = dir.magnitude;
            // A segment shorter than 1 mm is never blocked. Without a head pose, Head returns
            // BodyEye, so the body-eye-to-head segment is empty and is skipped here.
            if (length < 0.001f)
                return false;
            dir /= length;
            // Back faces are switched on so that a segment which starts inside a wall's mesh still
            // reports that wall where it leaves it. The old value is put back in a finally because
            // this is a global physics setting shared with the rest of the game.
            bool prev = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            int n;
            try
            {
                n = Physics.RaycastNonAlloc(from, dir, Hits, length, mask, QueryTriggerInteraction.Collide);
            }
            finally { Physics.queriesHitBackfaces = prev; }
            bool any = false;
            // RaycastNonAlloc does not sort its hits and keeps at most 32 of them, so the nearest
            // stopping hit is picked by hand. Hits is shared, so callers copy what they need
            // before the next Cast.
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Hits[i];
                if (h.distance <= 0f) continue; // already inside it at 'from'
                if (any && h.distance >= best.distance) continue; // keep the nearest
                if (Stops(h.collider, p, creatures)) { best = h; any = true; }
            }
            return any;
        }

        /// <summary>
        /// Whether a collider stops the shot. The player's own colliders, water and pass-through
        /// grass do not; creatures only when asked; triggers only when they receive attacks.
        /// </summary>
        static bool Stops(Collider c, Player p, bool creatures)
        {
            // Order matters: the player's own colliders and pass-through ones are ruled out before
            // creatures, and triggers last.
            if (c == null || c == p.hitboxCollider) return false;
            // The player's own geometry is not a wall.
            Transform cg = c.transform;
            if (cg.IsChildOf(p.transform) || (p.weaponsRoot != null && cg.IsChildOf(p.weaponsRoot)))
                return false;
            Unit own = p.playerUnit;
            if (own != null && (cg.IsChildOf(own.transform)
                || (c.attachedRigidbody != null && c.attachedRigidbody == own.Rigidbody)))
                return false;
            if (PassThrough(c)) return false;
            if (Creature(c)) return creatures;
            // A solid collider always stops the shot. A trigger stops it only when it has a
            // non-Hitmesh attack receiver.
            return !c.isTrigger || Receiver(c);
        }

        /// <summary>Water and the pass-through grass.</summary>
        static bool PassThrough(Collider c)
        {
            AsyncAssetLoading aal = StaticInstance<AsyncAssetLoading>.Instance;
            DistanceLODManager lods = StaticInstance<DistanceLODManager>.Instance;
            // Without these managers or their lookup, nothing counts as pass-through.
            if (aal == null || lods == null || !lods.collisionLookup.IsCreated) return false;
            return lods.collisionLookup.TryGetValue(c.GetInstanceID(), out int slot)
                && (slot == aal.waterPhysicMaterialIndex || slot == aal.grassPassThroughPhysicMaterialIndex);
        }

        /// <summary>
        /// A collider of a unit: one the projectile system knows as a unit's, or an Npc's hitmesh.
        /// </summary>
        static bool Creature(Collider c)
        {
            ProjectileSystem projectileSystem = StaticInstance<ProjectileSystem>.Instance;
            try
            {
                // When the unit map exists and can be read, its answer is final. The Npc hitmesh
                // test is used only when the map is missing or throws.
                if (projectileSystem != null && projectileSystem.instIDToUnitData.IsCreated)
                    return projectileSystem.instIDToUnitData.ContainsKey(c.GetInstanceID());
            }
            catch (InvalidOperationException) { }
            Npc npc = c.GetComponentInParent<Npc>();
            if (npc != null) return npc.hitmeshCollider == c;
            return false;
        }

        /// <summary>An attack receiver that is not a Hitmesh.</summary>
        static bool Receiver(Collider c)
        {
            IAttackReceiver r = c.GetComponent<IAttackReceiver>();
            return r != null && !(r is Hitmesh);
        }

        /// <summary>A point on the shot's side of the contact, off the surface and back along the line.</summary>
        static Vector3 SafePoint(RaycastHit hit, Vector3 dir, float radius)
        {
            Vector3 normal = hit.normal;
            // A near-zero normal is replaced by -dir. A normal facing along the shot, as from a
            // back-face hit, is flipped so the point lands on the shooter's side.
            if (normal.sqrMagnitude < 0.5f) normal = -dir;
            else if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
            // Example: hit (0, 0, 1), dir (0, 0, 1), normal (0, 0, -1), radius 0.05. This gives
            // (0, 0, 1) - (0, 0, 0.08) - (0, 0, 0.05) = (0, 0, 0.87).
            return hit.point + normal * (radius + Margin) - dir * Back;
        }

        /// <summary>A collider's name and layer, for the log.</summary>
        static string Name(Collider c)
            => c != null ? c.name + " [" + LayerMask.LayerToName(c.gameObject.layer) + "]" : "nothing";

        static readonly RaycastHit[] Hits = new RaycastHit[32];
        static readonly Collider[] Overlaps = new Collider[16];

        /// <summary>When the next block line may be written outside test mode.</summary>
        static float nextBlockLog;

        /// <summary>Until when impacts are logged after a shot.</summary>
        static float watchUntil = -1f;

        /// <summary>The last test wall.</summary>
        static bool hasWall;
        static Vector3 wallAt, wallNormal;
        static string wallName;

        /// <summary>The enemy pinned in front of the test wall, and for how long.</summary>
        static Npc pinned;
        static float pinUntil;
        static float pinHealth;
        static bool pinActive;
        static bool pinFroze;
        static bool pinHandsWere;

        /// <summary>
        /// Puts the player in front of the nearest flat wall (near, far or with the wall on the
        /// right) and keeps it as the test wall.
        /// </summary>
        IEnumerator Place(bool side, bool far)
        {
            GameManager gm = StaticInstance<GameManager>.Instance;
            Player p = gm != null ? gm.PlayerScript : null;
            if (p == null || gm.PlayerUnit == null)
            {
                Plugin.Log.LogInfo("[gunwall] place: not in a level.");
                yield break;
            }
            int mask = gm.geometryLayer.value;
            PlaceNow();
            Vector3 foot = gm.PlayerUnit.transform.position;
            float ground = Physics.Raycast(foot + Vector3.up * 0.5f, Vector3.down, out RaycastHit f, 4f,
                mask, QueryTriggerInteraction.Ignore) ? f.point.y : foot.y;
            Vector3 head = HeadRig.HasPose ? HeadRig.HeadWorldPosition : p.cameraControls.position;
            // The eye height over the floor is clamped to 1.2–2.2 m. If no floor is found within 4
            // m below, the player's foot height stands in for the ground.
            float eye = Mathf.Clamp(head.y - ground, 1.2f, 2.2f), feet = foot.y - ground;
            // 0.45 for the wall on the side, 1.6 for the wall far off, 0.9 for the wall ahead.
            float gap = side ? 0.45f : far ? 1.6f : 0.9f;

            // The nearest flat wall on any of 36 headings, with free floor in front of it.
            bool found = false;
            float best = float.MaxValue;
            Vector3 at = default, normal = default, hit = default;
            Collider hitCollider = null;
            for (int d = 0; d < 36; d++)
            {
                // There are 36 headings, 10° apart.
                Vector3 ray = Quaternion.Euler(0f, d * 10f, 0f) * Vector3.forward;
                if (!Physics.Raycast(head, ray, out RaycastHit h, 10f, mask,
                    QueryTriggerInteraction.Ignore)) continue;
                // This skips walls closer than 30 cm and surfaces whose normal tilts more than
                // about 11.5° from horizontal.
                if (h.distance < 0.3f || Mathf.Abs(h.normal.y) > 0.2f) continue;
                Vector3 horizontal = new(h.normal.x, 0f, h.normal.z);
                Vector3 n = horizontal.normalized;
                // The standing point is at head height, gap metres out from the wall along its
                // flattened normal.
                Vector3 at0 = h.point + n * gap;
                if (!Physics.Raycast(at0, Vector3.down, out RaycastHit g, eye + 1f, mask,
                    QueryTriggerInteraction.Ignore)) continue;
                // The floor there must lie within 0.6 m of where the current eye height says it
                // should.
                if (Mathf.Abs(g.point.y + eye - at0.y) > 0.6f) continue;
                Vector3 at1 = g.point;
                // Room to stand there.
                if (Physics.CheckCapsule(at1 + Vector3.up * 0.45f, at1 + Vector3.up * (eye - Back),
                    0.25f, mask, QueryTriggerInteraction.Ignore)) continue;
                // The wall must be flush at three heights.
                bool flush = true;
                // At each height the ray back to the wall must hit within 5 cm of the first
                // contact's plane, with a normal within about 18° of it.
                foreach (float y in new[] { eye - 0.35f, eye - 0.8f, 0.25f })
                {
                    if (!Physics.Raycast(new Vector3(at0.x, at1.y + y, at0.z), -n, out RaycastHit x,
                        gap + 0.3f, mask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(Vector3.Dot(x.point - h.point, n)) > Back
                        || Vector3.Dot(x.normal, n) < 0.95f) { flush = false; break; }
                }
                if (!flush) continue;
                float dist = h.distance;
                if (dist < best) { best = dist; found = true; at = at1; normal = n; hit = h.point; hitCollider = h.collider; }
            }
            if (!found)
            {
                hasWall = false;
                Plugin.Log.LogInfo("[gunwall] place: no flat wall with free floor in front of it within 10 m.");
                yield break;
            }
            // For the side placement, the facing is turned 90° left from facing the wall, which
            // leaves the wall on the right.
            Vector3 facing = side ? Quaternion.Euler(0f, -90f, 0f) * -normal : -normal;
            float yaw = Quaternion.LookRotation(facing).eulerAngles.y;

            hasWall = true;
            wallAt = hit;
            wallNormal = normal;
            wallName = Name(hitCollider);

            TestBench.BackToGame();
            HeadRig.TestYaw = 0f;
            HeadRig.TestPitch = 0f;
            // The feet keep their height above the ground, plus 2 cm.
            gm.PlayerUnit.TeleportTo(at + Vector3.up * (feet + 0.02f));
            p.playerCamController.SetRotationAngles(0f, yaw);
            // This waits a few frames so the teleport and the head pose settle before measuring.
            for (int i = 0; i < 4; i++) yield return null;
            PlaceNow();
            // This is the head's distance to the wall plane beyond the wanted gap. Example: gap
            // 0.9 with the head at 0.95 gives off 0.05, and the player is moved 5 cm toward the
            // wall.
            float off = Vector3.Dot(HeadRig.HeadWorldPosition - wallAt, wallNormal) - gap;
            if (Mathf.Abs(off) > 0.02f)
            {
                gm.PlayerUnit.TeleportTo(gm.PlayerUnit.transform.position - wallNormal * off);
                for (int i = 0; i < 4; i++) yield return null;
            }
            PlaceNow();

            Vector3 seen = HeadRig.HeadWorldPosition;
            Plugin.Log.LogInfo($"[gunwall] placed {(side ? "with the wall on the right" : far ? "facing the wall, far" : "facing the wall")}: {wallName}, its face "
                + $"{Vector3.Dot(seen - wallAt, wallNormal) * 100f:0} cm from the head, normal {wallNormal:F2}; "
                + $"player at {gm.PlayerUnit.transform.position:F2}, yaw {yaw:0}.");
        }

        // ---- logging ------------------------------------------------------------------------

        static void LogBlocked(Weapon w, string kind, ProjectileRay projState, RaycastHit hit, int segment, bool creature,
            Vector3 start, float turned, int mask)
        {
            // Outside test mode, at most one line per 0.5 s of unscaled time. In test mode, at
            // most 60 lines with no time limit.
            if (!TestMode.Active && Time.unscaledTime < nextBlockLog) return;
            if (TestMode.Active && shotLogs >= 60) return;
            shotLogs++;
            nextBlockLog = Time.unscaledTime + 0.5f;
            Player p = w.owner.PlayerScript;
            string ahead = "nothing within 1 m";
            Vector3 velocity = projState.velocity;
            if (velocity.sqrMagnitude > 1e-8f && Cast(start, start + velocity.normalized, mask, p, true, out RaycastHit first, out _))
                ahead = $"{Name(first.collider)} at {first.distance * 100f:0} cm, {Vector3.Distance(first.point, hit.point) * 100f:0} cm from the block point";
            Vector3 head = Head(w);
            Plugin.Log.LogInfo($"[gunwall] {((Behaviour)w).name} {kind}: BLOCKED by {Name(hit.collider)}{(creature ? " (a creature in front of the wall: it takes the shot)" : "")} on the {SegmentName(segment)} line, {hit.distance * 100f:0} cm along it "
                + $"({Vector3.Distance(head, hit.point) * 100f:0} cm from the head; muzzle {Vector3.Distance(head, w.BarrelPosition) * 100f:0} cm from the head"
                + $"{WallSide(w.BarrelPosition, ", muzzle")}); the shot starts {Vector3.Distance(start, hit.point) * 100f:0} cm in front of it, turned {turned:0} deg; "
                + $"first contact ahead: {ahead}; {projState.pelletCount} pellet(s) in the shot, this line for the first.");
        }

        static void LogMask(int mask, string kind)
        {
            if (maskLogged || !Verbose) return;
            maskLogged = true;
            List<string> names = new();
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) { string n = LayerMask.LayerToName(i); names.Add(n != null && n.Length > 0 ? n : i.ToString()); }
            Plugin.Log.LogInfo($"[gunwall] guns checked from the eyes to the muzzle against the {kind} layers: {string.Join(", ", names)}.");
        }

        // ---- the hooks ------------------------------------------------------------------------

        static void Begin(Weapon __instance)
        {
            // BeforeProjectile and BeforeRay act only while this is set, that is, only for
            // projectiles started inside an applicable weapon's dispatch.
            firing = Applies(__instance) ? __instance : null;
            if (firing == null && !on && TestMode.Active && XRBoot.Active && __instance != null
                && !(__instance is ThrowableWeapon) && __instance.owner != null && __instance.owner.isPlayer
                && __instance.BarrelTransform != null)
            {
                lastBlocked = false;
                watchUntil = Time.time + 1.5f;
                if (shotLogs++ < 60)
                    Plugin.Log.LogInfo($"[gunwall] {((Behaviour)__instance).name}: check OFF, the shot leaves the barrel as is{WallSide(__instance.BarrelPosition, "; muzzle")}.");
            }
        }

        static Exception End(Exception __exception)
        {
            // This is a finalizer, so the firing weapon is cleared even when the dispatch throws;
            // a later projectile outside a dispatch is then never adjusted. The exception is
            // handed back unchanged.
            firing = null;
            return __exception;
        }

        static void BeforeProjectile(ref ProjectileRay projState)
        {
            if (firing == null) return;
            ProjectileSystem inst = StaticInstance<ProjectileSystem>.Instance;
            if (inst != null) Adjust(ref projState, inst.collisionLayers.value, "projectile");
        }

        static void BeforeRay(RailgunSystem __instance, ref ProjectileRay projState)
        {
            if (firing == null || __instance == null) return;
            Adjust(ref projState, __instance.collisionLayers.value, "ray");
        }

        static void AoeFrom(Weapon __instance)
        {
            MoveBarrel(__instance, "AoE enchantment");
        }

        static void SpawnFrom(Weapon __instance)
        {
            MoveBarrel(__instance, "start-of-shot effect");
        }

        /// <summary>
        /// Moves the barrel out of the wall for the effect the weapon fires from it. Depth-counted
        /// so only the outermost call moves it, and BarrelBack always puts it back.
        /// </summary>
        static void MoveBarrel(Weapon w, string what)
        {
            // The depth is raised before any early return or throw, so every BarrelBack finalizer
            // has a matching increment. Nested effect calls neither move the barrel again nor
            // record a second start position.
            if (barrelDepth++ > 0) return;
            try
            {
                if (!Applies(w) || w.barrelTransform == null) return;
                int mask = ProjectileMask();
                if (mask == 0) return;
                // The held gun's pose is refreshed first, so the test uses where the barrel is
                // drawn this frame.
                if (HandRig.Held == w) PlaceNow();
                Transform bt = w.barrelTransform;
                if (!FindBlock(w, bt.position, mask, out RaycastHit hit, out Vector3 dir, out _, out _)) return;
                movedBarrel = bt;
                // The local position is stored and restored, so the barrel returns to its place on
                // its parent even if the parent moved during the call.
                movedFrom = bt.localPosition;
                // Radius 0 is used: the effect's spawn point is the barrel itself.
                bt.position = SafePoint(hit, dir, 0f);
                if (Verbose) Plugin.Log.LogInfo($"[gunwall] {((Behaviour)w).name}: {what} from in front of {Name(hit.collider)}, not from the gun behind it.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[gunwall] {what}: check failed, it comes from the barrel as is: {e.Message}"); }
        }

        static Exception BarrelBack(Exception __exception)
        {
            // The depth never goes below zero. The barrel is put back only when the outermost call
            // ends.
            if (barrelDepth > 0) barrelDepth--;
            if (barrelDepth == 0 && movedBarrel != null)
            {
                movedBarrel.localPosition = movedFrom;
                movedBarrel = null;
            }
            return __exception;
        }

        // ---- the shot itself -------------------------------------------------------------

        /// <summary>
        /// Checks the player's shot and, when the line to it is blocked, starts it on the safe
        /// side of the wall, turned toward the block point. A clear shot has its step back cut
        /// short where something stands behind the spawn point.
        /// </summary>
        static void Adjust(ref ProjectileRay projState, int mask, string kind)
        {
            Weapon w = firing;
            Player p = w.owner.PlayerScript;
            // Only shots whose owner is the player's hitbox are touched. Other projectiles started
            // during the dispatch pass unchanged.
            if (p.hitboxCollider == null || projState.ownerInstID != p.hitboxCollider.GetInstanceID()) return;
            try
            {
                LogMask(mask, kind);
                checkedShots++;
                bool tell = Verbose;
                // This is true for the first pellet of a weapon in a frame, and only that pellet
                // is logged.
                bool firstPellet = Time.frameCount != shotFrame || w != shotWeapon;
                shotFrame = Time.frameCount;
                shotWeapon = w;
                Vector3 spawn = projState.position;
                Vector3 aim = projState.velocity;
                // For a sphere bullet this is its radius plus the extra hit radius; a ray counts
                // as 0. It keeps the bullet's surface off the wall.
                float bullet = projState.SphereBullet ? projState.radius + projState.extraHitRadius : 0f;
                if (FindBlock(w, spawn, mask, out RaycastHit hit, out Vector3 dir, out int segment, out bool creature))
                {
                    blockedShots++;
                    Vector3 safe = SafePoint(hit, dir, bullet);
                    Vector3 to = hit.point - safe;
                    Vector3 turn = to.normalized;
                    // The turn from the barrel's forward to the block point is applied to each
                    // pellet's own velocity, so a spread stays a spread around the new line.
                    projState.velocity = Quaternion.FromToRotation(w.BarrelTransform.forward, turn) * aim;
                    // Every stored position moves to the safe point, so the first test and the
                    // trail do not start back behind the wall.
                    for (int i = 0; i < projState.positions.Length; i++)
                        projState.positions[i] = safe;
                    projState.position = safe;
                    projState.lastPosition = safe;
                    projState.previousLastTrailPosition = safe;
                    projState.barrelPosition = safe;
                    projState.shotOrLastBounceFrom = safe;
                    // Zero means the shot gets no step back from the safe point into the wall.
                    projState.barrelLengthOffset = 0f;
                    lastBlocked = true;
                    lastPoint = hit.point;
                    lastCollider = hit.collider;
                    lastSegment = segment;
                    lastDistance = hit.distance;
                    lastCreature = creature;
                    if (tell && firstPellet)
                        LogBlocked(w, kind, projState, hit, segment, creature, safe,
                            Vector3.Angle(aim, projState.velocity), mask);
                }
                else
                {
                    lastBlocked = false;
                    // Half of barrelLengthOffset is taken as how far behind the spawn the shot's
                    // first test reaches.
                    float len = projState.barrelLengthOffset, back = len > 0f ? len * 0.5f : 0f;
                    float reach = back;
                    Collider cut = null;
                    if (back > 0.01f && aim.sqrMagnitude > 1e-8f && Cast(spawn, spawn - aim.normalized * back, mask, p, false, out RaycastHit ch, out _))
                    {
                        // The reach stops 2 cm plus the bullet's size short of what stands behind.
                        // Example: offset 0.4 gives back 0.2; a hit at 0.12 with bullet 0.03 gives
                        // reach 0.07, and the offset becomes 0.14.
                        reach = Mathf.Max(0f, ch.distance - bullet - 0.02f);
                        projState.barrelLengthOffset = reach * 2f;
                        cutSteps++;
                        cut = ch.collider;
                    }
                    if (tell)
                    {
                        if (firstPellet && TestMode.Active && shotLogs < 60)
                        {
                            shotLogs++;
                            Vector3 body = BodyEye(w), head = Head(w);
                            string handles = cut != null ? $"{back * 100f:0} cm cut to {reach * 100f:0} by {Name(cut)}" : $"{back * 100f:0} cm";
                            Plugin.Log.LogInfo($"[gunwall] {((Behaviour)w).name} {kind}: clear from the eyes to the muzzle (body eye to head {Vector3.Distance(body, head) * 100f:0} cm, "
                                + $"head to muzzle {Vector3.Distance(head, w.BarrelPosition) * 100f:0} cm, muzzle to spawn {Vector3.Distance(w.BarrelPosition, spawn) * 100f:0} cm); "
                                + $"first test reaches back {handles}; {projState.pelletCount} pellet(s){WallSide(spawn, "; spawn")}.");
                        }
                    }
                }
                if (tell) watchUntil = Time.time + 1.5f; // this shot's own impact, answered within the window
            }
            catch (Exception e)
            {
                // The failure log shares the shotLogs count with the other logs, so failures are
                // written only while that count is below 5.
                if (shotLogs++ < 5) Plugin.Log.LogWarning($"[gunwall] check failed, the shot leaves as is: {e}");
            }
        }

        /// <summary>Logs where an impact landed, shortly after a checked shot in test mode.</summary>
        static void Impact(Vector3 position)
        {
            // Impacts are logged only within 1.5 s of game time after a checked shot, and at most
            // 60 of them.
            if (!TestMode.Active || Time.time > watchUntil || impactLogs >= 60) return;
            impactLogs++;
            Vector3 head = HeadRig.HeadWorldPosition;
            Plugin.Log.LogInfo($"[gunwall] impact {Vector3.Distance(head, position) * 100f:0} cm from the head"
                + (lastBlocked ? $", {Vector3.Distance(lastPoint, position) * 100f:0} cm from the last block point" : ", last shot clear") + $"{WallSide(position, ",")}.");
        }

        static string WallSide(Vector3 point, string what)
        {
            if (!hasWall) return "";
            // Positive values are on the side the wall's normal points to, in front of its face.
            float signed = Vector3.Dot(point - wallAt, wallNormal) * 100f;
            return signed >= 0f ? $"{what} {signed:0} cm in front of the test wall" : $"{what} {-signed:0} cm behind the test wall's face";
        }

        // ---- `gunwall` -------------------------------------------------------------------------

        static string Command(string[] a)
        {
            switch (a.Length > 0 ? a[0] : "")
            {
                case "on": on = true; return "guns checked from the eyes to the muzzle";
                case "off": on = false; return "guns NOT checked (shots leave the barrel wherever it is)";
                case "place":
                {
                    if (Instance == null) return "no GunWall";
                    string where = a.Length > 1 ? a[1] : "";
                    if (where != "" && where != "side" && where != "far")
                        throw new Exception("gunwall place [side|far]");
                    Instance.StartCoroutine(Instance.Place(where == "side", where == "far"));
                    return "looking for a wall";
                }
                case "pose":
                    return Pose(a.Length > 1 ? a[1] : "ahead");
                case "pin":
                    return Pin();
                case "": return Status();
                default: throw new Exception("gunwall [on|off|place [side|far]|pose ahead|face|hip|low|into|through|off|pin]");
            }
        }

        static string Status()
        {
            string now = "no gun";
            PlaceNow();
            if (HandRig.Held is Weapon w && w.BarrelTransform != null)
                now = Blocked(w, SpawnGuess(w), out Vector3 p, out bool eyes)
                    ? $"blocked now at {Vector3.Distance(Head(w), p) * 100f:0} cm from the head{(eyes ? " (between the body's eyes and the head)" : "")}{WallSide(p, ",")}"
                    : "clear now";
            // This is "none" until a blocked shot has set the last fields.
            string last = lastCollider != null || lastSegment > 0 || lastDistance > 0f
                ? $"{Name(lastCollider)}{(lastCreature ? " (creature)" : "")} on the {SegmentName(lastSegment)} line, {lastDistance * 100f:0} cm along it" : "none";
            return $"{(on ? "on" : "OFF")}; shots checked {checkedShots}, blocked {blockedShots} (last: {last}), steps back cut {cutSteps}; {now}"
                + (hasWall ? $"; test wall {wallName}" : "");
        }

        /// <summary>
        /// Puts the barrel somewhere on purpose, for asking about it: 'ahead'/'off' undo the move,
        /// 'face', 'hip' and 'low' are held poses, 'into' and 'through' push it into the test wall.
        /// </summary>
        static string Pose(string name)
        {
            EndPin(false);
            PlaceNow();
            if (HandRig.Held is not Weapon w || w.BarrelTransform == null) return "no gun in the hand";
            HandRig.FakeHands = true;
            Quaternion turn = Quaternion.Euler(0f, HeadRig.HeadWorldRotation.eulerAngles.y, 0f);
            Vector3 move = HandRig.FakeWeaponMove;
            // FakeWeaponMove is applied in the head's yaw-only frame, so subtracting it gives the
            // barrel's unmoved position.
            Vector3 barrel = w.BarrelPosition - turn * move; // where the barrel is without the current move
            Vector3 push;
            switch (name)
            {
                case "ahead": case "off": push = Vector3.zero; break;
                case "face": push = new(-0.15f, 0.22f, -0.2f); break;
                case "hip": push = new(0.05f, -0.55f, -0.2f); break;
                case "low":
                    // 25 cm above the floor under the gun.
                    GameManager g = StaticInstance<GameManager>.Instance;
                    if (g == null || !Physics.Raycast(barrel + Vector3.up * 0.2f, Vector3.down, out RaycastHit f,
                        3f, g.geometryLayer.value, QueryTriggerInteraction.Ignore))
                        return "no floor under the gun";
                    // The barrel goes 25 cm above the floor found by a ray from 20 cm above it,
                    // and 10 cm back.
                    push = new(0f, f.point.y + 0.25f - barrel.y, -0.1f);
                    break;
                case "into": case "through":
                    if (!hasWall) return "no test wall: gunwall place first";
                    float off = name == "into" ? -0.08f : -0.45f;
                    // Each value is how directly that yaw axis points into the wall. The axis that
                    // points into it more is used.
                    Vector3 ahead = Vector3.forward; float against = -Vector3.Dot(turn * ahead, wallNormal);
                    Vector3 along = Vector3.right; float across = -Vector3.Dot(turn * along, wallNormal);
                    if (across > against) { ahead = along; against = across; }
                    // This refuses a wall more than 60° off the forward or right axis.
                    if (against < 0.5f) return "the test wall is not ahead or on the right";
                    float from = Vector3.Dot(barrel - wallAt, wallNormal);
                    // This moves along the chosen axis so the barrel ends 8 cm ('into') or 45 cm
                    // ('through') behind the wall's face. Example: from 0.5 and against 1 give a
                    // push of 0.58 for 'into'.
                    push = ahead * ((from - off) / against);
                    break;
                default: throw new Exception("pose ahead|face|hip|low|into|through|off");
            }
            HandRig.FakeWeaponMove = push;
            if (Instance != null) Instance.StartCoroutine(Instance.LogPose(name));
            return $"weapon hand moved by {push:F2}";
        }

        IEnumerator LogPose(string name)
        {
            // This waits a few frames so the hand has taken the new move before measuring.
            for (int i = 0; i < 3; i++) yield return null;
            PlaceNow();
            if (HandRig.Held is not Weapon w || w.BarrelTransform == null) yield break;
            Vector3 head = Head(w), barrel = w.BarrelPosition;
            int mask = Mask(w);
            string line = mask == 0 ? "not checked (no projectile system)"
                : FindBlock(w, SpawnGuess(w), mask, out RaycastHit hit, out _, out int segment, out bool creature)
                    ? $"BLOCKED by {Name(hit.collider)}{(creature ? " (a creature in front of the wall: it takes the shot)" : "")} on the {SegmentName(segment)} line, {Vector3.Distance(head, hit.point) * 100f:0} cm from the head"
                    : "clear";
            Plugin.Log.LogInfo($"[gunwall] pose {name}: muzzle {Vector3.Distance(head, barrel) * 100f:0} cm from the head, "
                + $"{(barrel.y - head.y) * 100f:0} cm above it{WallSide(barrel, ",")}; the line from the eyes is {line}.");
        }

        /// <summary>
        /// Puts the nearest living enemy between the head and the test wall, pauses its AI and
        /// keeps the gun pushed through it for 6 s.
        /// </summary>
        static string Pin()
        {
            if (!hasWall) return "no test wall: gunwall place far first";
            GameManager gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.npcs == null || HandRig.Held is not Weapon) return "not in a level with a gun";
            EndPin(false); // a second pin re-measures from scratch
            PlaceNow();
            Vector3 head = HeadRig.HeadWorldPosition;
            Npc target = null;
            float best = float.MaxValue;
            foreach (Npc n in gm.npcs)
            {
                if (n == null || n.hitmeshCollider == null || n.UnitState != UnitState.Alive) continue;
                if (n.IsProtectedNpc || n.IsPlayerFaction) continue;
                // Squared distance is enough to rank the enemies.
                float d2 = (n.transform.position - head).sqrMagnitude;
                if (d2 < best) { best = d2; target = n; }
            }
            if (target == null) return "no living enemy in the level (bench melee first)";
            float side = Vector3.Dot(head - wallAt, wallNormal);
            // The enemy stands at 55% of the head's distance to the wall plane, then is dropped
            // onto the floor within 3 m below.
            Vector3 at = head - wallNormal * (side * 0.55f);
            if (Physics.Raycast(at, Vector3.down, out RaycastHit f, 3f, gm.geometryLayer.value,
                QueryTriggerInteraction.Ignore)) at = f.point;
            try
            {
                if (target.AiAgent != null) target.AiAgent.TeleportTo(at);
                else target.TeleportTo(at);
            }
            catch (Exception)
            {
                // If the AI agent's teleport throws, the unit's own teleport is used.
                target.TeleportTo(at);
            }
            // Paused while it stands there.
            pinFroze = false;
            try
            {
                target.ToggleBehaviourTree(false);
                // This is set only once the behaviour tree is off, so EndPin resumes the AI only
                // for an enemy it actually paused.
                pinFroze = true;
                target.AiAgent?.StopOnCurrentPosition();
            }
            catch (Exception e) { Plugin.Log.LogInfo($"[gunwall] pin: AI not paused ({e.Message})."); }
            pinned = target;
            pinActive = true;
            pinUntil = Time.time + 6f;
            pinHealth = target.GetCurrentHealth();
            // The hand mode is kept so EndPin(true) can restore it.
            pinHandsWere = HandRig.FakeHands;
            HandRig.FakeHands = true;
            if (Instance != null) Instance.StartCoroutine(Instance.LogPin());
            return $"{((UnityEngine.Object)target).name} put {side * 55f:0} cm in front of the head; the gun goes through it for 6 s";
        }

        void Update()
        {
            if (!pinActive) return;
            // The pin ends on time-out, death, a destroyed enemy or a lost hitmesh. Each of these
            // restores the hand.
            if (pinned == null || Time.time > pinUntil || pinned.UnitState != UnitState.Alive || pinned.hitmeshCollider == null)
            {
                EndPin(true);
                return;
            }
            PinPose();
        }

        /// <summary>Ends a pin: reports the enemy's health, resumes its AI and, if asked, puts the hand back.</summary>
        static void EndPin(bool restorePose)
        {
            if (!pinActive) return;
            pinActive = false;
            Npc target = pinned;
            pinned = null;
            if (target == null) Plugin.Log.LogInfo("[gunwall] pin over: the enemy is gone.");
            else
            {
                bool ok = target.UnitState == UnitState.Alive;
                Plugin.Log.LogInfo($"[gunwall] pin over: {((UnityEngine.Object)target).name} health {pinHealth:0} -> {(ok ? target.GetCurrentHealth().ToString("0") : "dead")}.");
                if (ok && pinFroze) { try { target.ActivateBehaviour(); } catch (Exception) { } }
            }
            if (restorePose)
            {
                HandRig.FakeWeaponMove = Vector3.zero;
                HandRig.FakeHands = pinHandsWere;
            }
        }

        /// <summary>Each frame while pinned: pushes the gun 30 cm past the wall behind the enemy's middle.</summary>
        static void PinPose()
        {
            PlaceNow();
            if (HandRig.Held is not Weapon w || w.BarrelTransform == null) return;
            Vector3 head = Head(w), mid = pinned.hitmeshCollider.bounds.center;
            Vector3 want = mid - head;
            // With the middle within 10 cm of the head, the direction is not taken.
            if (want.sqrMagnitude < 0.01f) return;
            want.Normalize();
            // The wall is searched for up to 5 m beyond the enemy's middle, with creatures not
            // stopping the ray.
            if (!Cast(mid, mid + want * 5f, Mask(w), w.owner.PlayerScript, false, out RaycastHit wall, out _)) return;
            Quaternion turn = Quaternion.Euler(0f, HeadRig.HeadWorldRotation.eulerAngles.y, 0f);
            Vector3 barrel = w.BarrelPosition - turn * HandRig.FakeWeaponMove;
            // The world offset is turned into the yaw-only frame that FakeWeaponMove uses.
            HandRig.FakeWeaponMove = Quaternion.Inverse(turn) * (wall.point + want * 0.3f - barrel);
        }

        IEnumerator LogPin()
        {
            // This waits for the teleport to show before measuring.
            for (int i = 0; i < 4; i++) yield return null;
            if (pinned == null) { Plugin.Log.LogInfo("[gunwall] pin: the enemy is gone."); yield break; }
            Vector3 head = HeadRig.HeadWorldPosition;
            Plugin.Log.LogInfo($"[gunwall] pin: {((UnityEngine.Object)pinned).name} ({Name(pinned.hitmeshCollider)}), its middle {Vector3.Distance(head, pinned.hitmeshCollider.bounds.center) * 100f:0} cm from the head"
                + WallSide(pinned.hitmeshCollider.bounds.center, ",") + ".");
            yield return LogPose("pin");
        }
    }
}
