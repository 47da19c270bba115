using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Units.AI;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Dev;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands
{
    /// <summary>
    ///     Aim assist for the held gun in VR: a shot fired near an enemy is bent toward
    ///     that enemy's body inside a cone around the barrel. The bend is strongest near
    ///     the cone's middle and close to the muzzle, and fades toward the cone's edge and
    ///     with distance. The game's AimAssist magnet point is replaced by a point on the
    ///     bent bearing out of the VR barrel. Also registers the dev command "aimassist".
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class BarrelAssist : MonoBehaviour
    {
        // Share of the target's bounds, around its middle, that the bent shot aims into.
        private const float MagnetBox = 0.4f;

        // From the muzzle out to here the full cone and bend apply; between it and the
        // range they fade linearly to FarFactor.
        private const float FullUntil = 10f;
        /// <summary>
        /// Multiplier for both the cone and the bend at and beyond the range.
        /// </summary>
        private const float FarFactor = 0.4f;

        // Never bent by more than this share of the local cone.
        private const float MaxBendShare = 0.6f;

        // Aiming down sights or a two-hand hold widens the cone and strengthens the bend.
        private const float AimedCone = 1.5f;
        private const float AimedBend = 1.6f;

        /// <summary>
        /// Upper limit for Fraction, whatever the level and aiming.
        /// </summary>
        private const float MaxBendFraction = 0.85f;

        // Scan scoring: weight of the distance, and the preference for last pick.
        private const float DistWeight = 0.03f;
        private const float KeptLead = 0.1f;
        private const float KeptLeadOnLine = 0.3f;

        private static int scanFrame = -1;
        private static readonly List<(Unit Unit, float Score)> candidates = new List<(Unit, float)>(16);

        // The unit picked this frame, and the last one picked, which gets a small
        // preference so the pick does not flip between neighbours.
        private static Unit scanned, kept;

        // Rate-limited log of the shot decisions while the test mode runs.
        private static float shotLogAt;
        private static int shotLogs;

        // Fake hand aim for testing: degrees right of the nearest enemy's edge (x) and
        // above it (y) that the weapon hand is pointed at; null when off.
        private static Vector2? aimBeside;

        public static void Patch(Harmony h)
        {
            var m = AccessTools.Method(typeof(AimAssist), nameof(AimAssist.GetMagnetizedAimPoint));
            if (m != null)
            {
                // Prefix only; the game's method is kept and skipped per call by Magnetize's
                // return value.
                h.Patch(m, new HarmonyMethod(typeof(BarrelAssist), nameof(Magnetize)));
                return;
            }

            Plugin.Log.LogWarning("AimAssist.GetMagnetizedAimPoint not found: no aim assist in VR.");
        }

        private void Awake()
        {
            DevCommands.Register("aimassist", Command);
        }

        /// <summary>Aim assist strength: 0 is off, 2 is full (config AimAssist).</summary>
        public static float Level => Mathf.Clamp(VRConfig.AimAssist.Value, 0f, 2f);

        // Gun aimed rather than held at the hip: a two-hand hold (TwoHand) or the game's
        // aim-down-sight state or input.
        private static bool Aimed()
        {
            if (TwoHand.Braced)
            {
                return true;
            }

            var em = StaticInstance<GameManager>.Instance?.PlayerScript?.equipmentManager;
            return em != null && (em.IsAimingDownSight || em.AimingInputHeld);
        }

        // Guns only: no throwables, no melee, and only with a barrel.
        private static bool Assisted(Weapon w)
        {
            return w != null && w is not ThrowableWeapon && !w.IsMelee && w.BarrelTransform != null;
        }

        /// <summary>
        ///     The assisted bearing for a shot leaving the barrel at origin along fwd,
        ///     or fwd itself when nothing gets bent.
        /// </summary>
        public static Vector3 Bent(Weapon w, Vector3 origin, Vector3 fwd)
        {
            // Bends under 0.01 deg count as none.
            if (!XRBoot.Active || !Assisted(w) || !Find(origin, fwd, out var h) || h.Bend < 0.01f)
            {
                return fwd;
            }

            return Vector3.RotateTowards(fwd, (h.Point - origin).normalized, h.Bend * Mathf.Deg2Rad, 0f);
        }

        // Replaces the game's magnetized aim point under VR: the point reported is the
        // plain aim point, or, when a target is picked, a point on the bent bearing out
        // of the held gun's barrel at the aim point's distance (at least 1 m).
        private static bool Magnetize(Vector3 aimAtPosition, ref Vector3 __result)
        {
            // Outside VR the game's own method runs.
            if (!XRBoot.Active)
            {
                return true;
            }

            // The plain aim point is the result for every VR case where no bend applies; returning
            // false skips the game's own magnet.
            __result = aimAtPosition;
            if (HandRig.Held is not Weapon w || !Assisted(w))
            {
                return false;
            }

            var origin = HandRig.FiringBarrelPosition(w);
            var fwd = HandRig.VisibleForward(w);
            var picked = Find(origin, fwd, out var h);
            if (picked && h.Bend >= 0.01f)
            {
                var bent = Vector3.RotateTowards(fwd, (h.Point - origin).normalized, h.Bend * Mathf.Deg2Rad, 0f);
                // The point keeps the aim point's distance along the bent bearing; at least 1 m,
                // so an aim point at or near the muzzle still gives a usable direction.
                __result = origin + bent * Mathf.Max(Vector3.Distance(origin, aimAtPosition), 1f);
            }

            // In test mode every shot's decision is logged, at most every 0.2 s and
            // 400 times in all.
            if (TestMode.Active && Time.unscaledTime >= shotLogAt && shotLogs < 400)
            {
                shotLogAt = Time.unscaledTime + 0.2f;
                shotLogs++;
                Plugin.Log.LogInfo("[aimassist] shot: " + Describe(picked, h, origin, fwd, false));
            }

            return false;
        }

        /// <summary>
        /// Cone half-angle in degrees: 4 at level 1 from the hip, 6 aimed; 6 and 9 at level 2.
        /// </summary>
        private static float Cone(bool aimed) => (2f + 2f * Level) * (aimed ? AimedCone : 1f);

        /// <summary>
        /// Share of the angle to the target that a shot is bent: 0.25 at level 1 from the hip, 0.4
        /// aimed; at level 2 aimed it would be 0.8, under the 0.85 cap.
        /// </summary>
        private static float Fraction(bool aimed) => Mathf.Min(0.25f * Level * (aimed ? AimedBend : 1f), MaxBendFraction);

        /// <summary>
        ///     Overview: Returns the shooter's target range for the aim-assist scan: the
        ///     fog's end, at most 50 m, doubled when aimed.
        /// </summary>
        private static float Range(bool aimed)
        {
            var fog = RenderSettings.fogEndDistance;
            // A fog end of 1 m or less is taken as no fog, so the range is 50 m, or 100 m when
            // aimed.
            var range = Mathf.Min(50f, fog > 1f ? fog : 50f);
            return aimed ? range * 2f : range;
        }

        /// <summary>
        /// The 11 m floor keeps the fade interval from being empty when the range is 10 m or less.
        /// With range 50, 30 m gives 0.7 and anything past 50 m gives 0.4.
        /// </summary>
        private static float Far(float dist, float range) =>
            Mathf.Lerp(1f, FarFactor, Mathf.InverseLerp(FullUntil, Mathf.Max(range, 11f), dist));

        /// <summary>
        ///     Overview: Finds VR aim assist targets and hit fraction.
        /// </summary>
        private static bool Find(Vector3 origin, Vector3 fwd, out Hit h)
        {
            h = default;
            // Cleared here so the last pick does not linger while assist is off.
            if (Level <= 0f)
            {
                scanned = null;
                return false;
            }

            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.aliveNpcs == null)
            {
                return false;
            }

            var aimed = Aimed();
            var range = Range(aimed);
            // One scan per frame; later calls in the same frame reuse its pick.
            if (scanFrame != Time.frameCount)
            {
                scanFrame = Time.frameCount;
                scanned = Scan(gm, origin, fwd, aimed, range);
                if (scanned != null)
                {
                    // Kept is not cleared when nothing is picked, so the preference outlasts
                    // frames with no target.
                    kept = scanned;
                }
            }

            if (scanned == null || scanned.mainCollider == null)
            {
                return false;
            }

            if (!Measure(scanned, origin, fwd, aimed, range, out h))
            {
                return false;
            }

            // Bend share, for example at level 1, aimed and 30 m of a 50 m range: 0.4 * (1 -
            // SmoothStep(edge/cone)) * 0.7, which is 0.28 at the cone's middle and 0 at its edge.
            var fraction = Fraction(aimed) * (1f - Mathf.SmoothStep(0f, 1f, h.Edge / h.Cone)) * Far(h.Dist, range);
            // The bend follows the angle to the magnet point, not to the bounds edge, and is
            // capped at 60% of the local cone: 3.6 deg for a 6 deg cone.
            h.Bend = Mathf.Min(Vector3.Angle(fwd, h.Point - origin) * fraction, h.Cone * MaxBendShare);
            return true;
        }

        private static Unit Scan(GameManager gm, Vector3 origin, Vector3 fwd, bool aimed, float range)
        {
            // Living hostile units inside the range and the cone are scored: a body the
            // shot line actually crosses always beats one that is only near the line,
            // the nearer crossing first; otherwise the smaller share of the cone wins,
            // with a little weight on distance. The last pick gets a small preference.
            candidates.Clear();
            var range2 = range * range;
            var shot = new Ray(origin, fwd);
            foreach (var n in gm.aliveNpcs)
            {
                if (n == null || n.IsProtectedNpc || n.IsPlayerFaction || n.mainCollider == null || !n.IsAlive)
                {
                    continue;
                }

                // The range test uses a point a metre above the unit's position, while Measure
                // uses its collider.
                var at = n.transform.position + Vector3.up;
                if ((at - origin).sqrMagnitude > range2 || !Measure(n, origin, fwd, aimed, range, out var u))
                {
                    continue;
                }

                // Crossing scores fall in -2 to -1 (minus at most 0.3/range), near-line scores in
                // -0.1 to 1.03, so any crossing body wins. KeptLeadOnLine/range is worth 0.3 m of
                // crossing distance: with range 50, a kept unit at 20.2 m still beats another at
                // 20 m.
                var score = n.mainCollider.Raycast(shot, out var hit, range)
                    ? -2f + Mathf.Clamp01(hit.distance / range) - (n == kept ? KeptLeadOnLine / range : 0f)
                    : u.Edge / u.Cone + DistWeight * u.Dist / range - (n == kept ? KeptLead : 0f);
                candidates.Add((n, score));
            }

            // The best three candidates are tried in order; the first one whose aim point
            // no level geometry hides from the muzzle is taken.
            for (var pass = 0; pass < 3; pass++)
            {
                var best = -1;
                var bestScore = float.MaxValue;
                for (var i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].Score < bestScore)
                    {
                        bestScore = candidates[i].Score;
                        best = i;
                    }
                }

                if (best < 0)
                {
                    break;
                }

                var u = candidates[best].Unit;
                // A taken candidate is scored MaxValue, so it is not found again; once all are
                // taken, nothing scores below MaxValue and the loop ends early.
                candidates[best] = (u, float.MaxValue);
                Measure(u, origin, fwd, aimed, range, out var h);
                var hiddenTo = h.Point - origin;
                // Only level geometry blocks a pick; other units between muzzle and target do not.
                if (!Physics.Raycast(origin, hiddenTo.normalized, hiddenTo.magnitude, (int)gm.geometryLayer))
                {
                    return u;
                }
            }

            return null;
        }

        /// <summary>
        ///     The unit's measurements against the shot line: the point of its collider's
        ///     bounds closest to where the line passes its middle, the angle and distance to
        ///     it, the cone there, and the point in the middle box of its bounds the shot is
        ///     bent toward. False when the unit is behind the muzzle or outside the cone.
        /// </summary>
        private static bool Measure(Unit n, Vector3 origin, Vector3 fwd, bool aimed, float range, out Hit h)
        {
            h = default;
            var b = n.mainCollider.bounds;
            // Distance of the bounds' centre along the barrel; zero or less means the body is
            // beside or behind the muzzle.
            var t = Vector3.Dot(b.center - origin, fwd);
            if (t <= 0f)
            {
                return false;
            }

            // Point on the shot line nearest the bounds' centre; both the edge point and the
            // magnet point are taken closest to it.
            var at = origin + fwd * t;
            var delta = b.ClosestPoint(at) - origin;
            var dist = delta.magnitude;
            // Below 5 cm the muzzle touches the bounds and the angle to them means nothing.
            if (dist < 0.05f)
            {
                return false;
            }

            var cone = Cone(aimed) * Far(dist, range);
            var edge = Vector3.Angle(fwd, delta);
            if (edge > cone)
            {
                return false;
            }

            h.Unit = n;
            h.Edge = edge;
            h.Dist = dist;
            h.Cone = cone;
            // The magnet point stays inside the middle 40% of the bounds, so the bent shot lands
            // on the body rather than its outline.
            h.Point = new Bounds(b.center, b.size * MagnetBox).ClosestPoint(at);
            return true;
        }

        /// <summary>
        ///     Overview: Builds the report line for a probe or a shot.
        /// </summary>
        private static string Describe(bool found, Hit h, Vector3 origin, Vector3 fwd, bool probe)
        {
            var aim = $"level {Level:0.0#} ({(Aimed() ? "aimed" : "hip")})";
            var notBent = probe ? "a shot would not be bent" : "shot not bent";
            if (Level <= 0f)
            {
                return aim + ": off, " + notBent + ".";
            }

            return !found ? $"{aim}: no target within {Cone(Aimed()):0.0} deg of the barrel, {notBent}." : $"{aim}: target {Name(h.Unit)} at {h.Edge:0.0} deg from the barrel ({h.Dist:0.0} m, cone there {h.Cone:0.0} deg, "
                + $"its middle {Vector3.Angle(fwd, h.Point - origin):0.0} deg off), {(probe ? "a shot would be bent" : "shot bent")} {h.Bend:0.0} deg.";
        }

        /// <summary>
        /// Unity appends "(Clone)" to names of instantiated objects.
        /// </summary>
        private static string Name(Unit u) => u == null ? "?" : u.name.Replace("(Clone)", "").Trim();

        private static void PlaceNow()
        {
            HeadRig.Instance?.RefreshPlayerPose();
            HandRig.Instance?.Place();
        }

        private static bool LookNow(out bool found, out Hit h, out Vector3 origin, out Vector3 fwd)
        {
            found = false;
            h = default;
            origin = fwd = Vector3.zero;
            PlaceNow();
            if (HandRig.Held is not Weapon w || !Assisted(w))
            {
                return false;
            }

            origin = HandRig.FiringBarrelPosition(w);
            fwd = HandRig.VisibleForward(w);
            // Forces a fresh scan this frame, since PlaceNow has just moved the hand.
            scanFrame = -1;
            found = Find(origin, fwd, out h);
            return true;
        }

        // While the fake hand aim is on: point the weapon hand the set number of degrees
        // right of the nearest enemy's edge and above it.
        private void Update()
        {
            if (!aimBeside.HasValue)
            {
                return;
            }

            PlaceNow();
            var gm = StaticInstance<GameManager>.Instance;
            var mine = gm != null ? gm.PlayerUnit : null;
            var near = mine != null ? CharmPull.NearestEnemy(mine.transform.position, 40f) : null;
            if (near == null || near.mainCollider == null || HandRig.Held is not Weapon held || held.BarrelTransform == null)
            {
                return;
            }

            var muzzle = held.BarrelPosition;
            var b = near.mainCollider.bounds;
            var to = b.center - muzzle;
            var dist = to.magnitude;
            if (dist < 0.3f)
            {
                return;
            }

            // Angle from the bounds' centre to its widest horizontal side: a half-width of 0.5 m
            // at 10 m is about 2.9 deg.
            var edgeDeg = Mathf.Atan2(Mathf.Max(b.extents.x, b.extents.z), dist) * Mathf.Rad2Deg;
            // A positive angle around world up turns to the right.
            var axis = Quaternion.AngleAxis(edgeDeg + aimBeside.Value.x, Vector3.up) * (to / dist);
            // The axis is Cross(up, aim), which points right; a negative angle around it pitches
            // the aim up.
            axis = Quaternion.AngleAxis(-aimBeside.Value.y, Vector3.Cross(Vector3.up, axis).normalized) * axis;
            HandRig.FakeAimWorld = axis;
            HandRig.FakeHands = true;
        }

        private static string Command(string[] a)
        {
            var what = a.Length == 0 ? "" : a[0];
            switch (what)
            {
                case "probe":
                {
                    if (!LookNow(out var found, out var h, out var origin, out var fwd))
                    {
                        return "no gun held";
                    }

                    var report = "[aimassist] probe: " + Describe(found, h, origin, fwd, true);
                    Plugin.Log.LogInfo(report);
                    return report;
                }
                case "beside":
                {
                    if (a.Length > 1 && a[1] == "off")
                    {
                        aimBeside = null;
                        HandRig.FakeAimWorld = null;
                        return "fake hand aim back";
                    }

                    aimBeside = new Vector2(a.Length > 1 ? Num(a[1]) : 2f, a.Length > 2 ? Num(a[2]) : 0f);
                    return $"fake weapon hand aims {aimBeside.Value.x:0.#} deg right of the nearest enemy's edge, {aimBeside.Value.y:0.#} up";
                }
                case "hold":
                {
                    // Freeze every hostile NPC within the given distance (25 m by default)
                    // by turning its AI agent off.
                    var gm = StaticInstance<GameManager>.Instance;
                    var player = gm != null ? gm.PlayerUnit : null;
                    if (player == null || gm.aliveNpcs == null)
                    {
                        return "not in a level";
                    }

                    var nearby = a.Length > 1 ? Num(a[1]) : 25f;
                    var held = new List<string>();
                    foreach (var n in gm.aliveNpcs)
                    {
                        if (n == null || n.IsProtectedNpc || n.IsPlayerFaction ||
                            Vector3.Distance(n.transform.position, player.transform.position) > nearby)
                        {
                            continue;
                        }

                        var ai = n.AiAgent;
                        // Agents already off are skipped, so the list names only units frozen by
                        // this call.
                        if (ai == null || !ai.enabled)
                        {
                            continue;
                        }

                        ai.enabled = false;
                        held.Add($"{Name(n)} {Vector3.Distance(n.transform.position, player.transform.position):0.0} m");
                    }

                    return held.Count == 0 ? "no enemy to hold" : "holding still: " + string.Join(", ", held);
                }
                default:
                {
                    var looked = LookNow(out var found, out var h, out _, out _);
                    string target;
                    if (!looked)
                    {
                        target = "none (no gun held)";
                    }
                    else if (Level <= 0f)
                    {
                        target = "none (off)";
                    }
                    else if (found)
                    {
                        target = Name(h.Unit);
                    }
                    else
                    {
                        target = "none";
                    }

                    return $"level {Level:0.0#} (setting AimAssist), {(Aimed() ? "aimed" : "hip")}, cone {Cone(Aimed()):0.0} deg, "
                        + $"bend up to {Fraction(Aimed()):0.00} of the way; target {target}";
                }
            }
        }

        /// <summary>
        /// Throws on text that is not a number in invariant format, such as a decimal comma.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private struct Hit
        {
            public Unit Unit;
            public Vector3 Point;
            public float Edge;
            public float Dist;
            public float Cone;
            public float Bend;
        }
    }
}
