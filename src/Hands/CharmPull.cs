/*
 * Each frame, Update reads the player's charm status and finds where the charmer is. It eases a
 * shared Grip value toward 1 while charmed and lets it fall to 0 once the charm ends. Pull and
 * BendMove take the hand's aim and the walking yaw and turn them toward Source, scaled by Grip.
 * They also record their angles and the frame number, so Update and the log can tell whether they
 * ran recently. The "charm" dev command can force the status on for a set time, either on the
 * nearest enemy or on a fake point beside the head, and Update clears it when that time runs out.
 * Colour and Tint give the charm's tint colour and strength.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using SulfurVR.Dev;
using SulfurVR.Input;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Hands
{
    // A charmed player is pulled two ways at once. The hand you shoot with is turned toward the
    // charmer, but never past it. The walk is bent the same way. The view is untouched.
    [DefaultExecutionOrder(10000)]
    internal sealed class CharmPull : MonoBehaviour
    {
        private const float GunShare = 0.5f;   // of the angle between where the gun points and the charmer
        private const float GunMax = 35f;      // and at most this much
        private const float MoveShare = 0.5f;  // the walk bend: half the angle, at most MoveMax
        private const float MoveMax = 45f;
        /// <summary>
        /// Share is full up to 150 deg off and falls linearly to zero over these last 30 deg before
        /// the charmer is straight behind.
        /// </summary>
        private const float BehindFade = 30f;
        /// <summary>
        /// Seconds for Grip to drop from 1 to 0 once the charm ends: it falls by deltaTime /
        /// Release each frame.
        /// </summary>
        private const float Release = 0.3f;

        /// <summary>
        /// Set in Began and only read by the test log and the status command.
        /// </summary>
        private static string sourceName;
        private static string sourceKind;

        /// <summary>
        /// Grip runs 0..1 and scales both the gun pull and the walk bend, so both start and end
        /// smoothly instead of snapping.
        /// </summary>
        public static bool Active { get; private set; }
        public static float Grip { get; private set; }

        /// <summary>
        /// Amount is the raw charm status; Source keeps its last value after the charm ends, so the
        /// pulls fade toward where the charmer was.
        /// </summary>
        public static float Amount { get; private set; }
        public static Vector3 Source { get; private set; }

        /// <summary>
        /// Last values computed by Pull and BendMove, kept only for the log and the status command.
        /// </summary>
        private static float gunPull;
        private static float stickBend;
        private static float stickAngle;

        // the gun's angle off the charmer, and the frame it was read in
        private static float gunAngle = -1f;
        /// <summary>
        /// Pull or BendMove counts as active if its frame stamp is within the last two frames; -1
        /// means not read since the charm began.
        /// </summary>
        private static int gunFrame = -1;
        private static int stickFrame = -1;
        /// <summary>
        /// The test log is throttled to once per half second of unscaled time, and 600 lines in
        /// all.
        /// </summary>
        private static float logAt;
        private static int logs;

        // the test charmer (charm on), and when the test charm stops
        private static Vector3? fakeSource;
        /// <summary>
        /// -1 means no test charm is running; otherwise this is the Time.time at which the
        /// command's charm is switched off.
        /// </summary>
        private static float clearAt = -1f;

        /// <summary>
        /// The previous Update's status, used to tell when the game itself ended a test charm.
        /// </summary>
        private static float lastStatus;

        /// <summary>
        /// Null when the field cannot be found; FindSource then relies on the unit that applied the
        /// status.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Transform> CharmPoint
            = FieldOrNull<Player, Transform>("charmedTransform");

        // the units that applied each status, kept private by Unit
        private static readonly AccessTools.FieldRef<Unit, Dictionary<EntityAttributes, Unit>> Appliers
            = FieldOrNull<Unit, Dictionary<EntityAttributes, Unit>>("statusApplySources");

        /// <summary>
        /// Returns null instead of throwing, so a missing field cannot break the static fields'
        /// initialisation.
        /// </summary>
        private static AccessTools.FieldRef<T, F> FieldOrNull<T, F>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); } catch { return null; }
        }

        private void Awake()
        {
            DevCommands.Register("charm", Command);
        }

        // The gun turns toward the charmer by half the angle between where it points and the
        // charmer, at most 35 deg, fading to nothing as the charmer goes behind.
        public static Quaternion Pull(Quaternion aim, Vector3 pivot)
        {
            // Without grip the aim is returned as is, so nothing is measured or recorded.
            if (Grip <= 0.001f) return aim;
            Vector3 forward = aim * Vector3.forward;
            Vector3 to = Source - pivot;
            // A charmer within 0.2 m (squared 0.04) gives no useful direction.
            if (to.sqrMagnitude < 0.04f) return aim;
            float angle = Vector3.Angle(forward, to);
            gunAngle = angle; gunFrame = Time.frameCount;
            // Example: charmer 40 deg off the barrel at full grip gives min(20, 35) *
            // clamp01(140/30) = 20 deg; at 170 deg it gives 35 * 10/30, about 11.7 deg.
            gunPull = Grip * Share(angle, GunShare, GunMax);
            if (gunPull < 0.01f) return aim;
            // RotateTowards turns the barrel at most gunPull degrees and never past the charmer.
            // The swing from the old barrel direction to the new one is applied in world space on
            // top of aim, so the rest of the grip's orientation is kept.
            return Quaternion.FromToRotation(forward,
                Vector3.RotateTowards(forward, to.normalized, gunPull * Mathf.Deg2Rad, 0f)) * aim;
        }

        // And the walk turns the same way: never past the charmer, and the whole of it gone as
        // the charmer goes behind. Takes the yaw the player meant to walk.
        public static float BendMove(float yaw, Vector3 bodyPos)
        {
            if (Grip <= 0.001f) return yaw;
            // Flattened so only the horizontal bearing counts.
            Vector3 to = Source - bodyPos; to.y = 0f;
            if (to.sqrMagnitude < 0.04f) return yaw;
            // Atan2(x, z) is the charmer's yaw in Unity's convention, 0 along +z; DeltaAngle gives
            // the signed shortest difference in -180..180.
            float off = Mathf.DeltaAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            stickAngle = off;
            // Example: walking yaw 10 with the charmer at 70 gives off = 60, bend = min(30, 45) =
            // 30 at full grip, so the result is 40. With a share of 0.5 the bend never reaches the
            // charmer's bearing.
            stickBend = Mathf.Sign(off) * Grip * Share(Mathf.Abs(off), MoveShare, MoveMax);
            stickFrame = Time.frameCount;
            return yaw + stickBend;
        }

        /// <summary>
        /// Example: angle 160 with share 0.5 and max 35 gives min(80, 35) * (20/30), about 23.3
        /// deg.
        /// </summary>
        private static float Share(float angle, float share, float max)
            => Mathf.Min(angle * share, max) * Mathf.Clamp01((180f - angle) / BehindFade);

        private void Update()
        {
            GameManager gm = StaticInstance<GameManager>.Instance;
            Unit pu = gm != null ? gm.PlayerUnit : null;
            Player p = gm != null ? gm.PlayerScript : null;
            bool onSource = false;
            float status = 0f;
            float amount = 0f;
            Vector3 src = Vector3.zero;
            string kind = null;
            Transform who = null;
            // The status is read only in VR or during a test charm, so the timer below can still
            // see it outside VR.
            if (pu != null && pu.Stats != null && (XRBoot.Active || clearAt >= 0f))
                status = pu.Stats.GetStatus(EntityAttributes.statusSlotFriendly);
            if (clearAt >= 0f)
            {
                // Without a player or stats the test charm is simply forgotten.
                if (pu == null || pu.Stats == null) { clearAt = -1f; fakeSource = null; }
                else if (Time.time >= clearAt)
                {
                    // Time is up: the command's status is zeroed, but only if it is still on.
                    clearAt = -1f; fakeSource = null;
                    if (status > 0f) pu.Stats.SetStatus(EntityAttributes.statusSlotFriendly, 0f);
                    status = 0f;
                }
                else if (status <= 0f && lastStatus > 0f)
                {
                    clearAt = -1f; fakeSource = null;  // ended by the game: stop ignoring it
                }
            }
            // Recorded after the test-charm checks, so the next frame can compare against it.
            lastStatus = status;
            // Outside VR, or with a dead player, onSource stays false and Grip releases.
            if (XRBoot.Active && pu != null && p != null && pu.IsAlive)
            {
                amount = status;
                if (amount > 0f)
                    onSource = FindSource(p, pu, out src, out kind, out who);
            }

            // Began runs only on the frame the charm starts, and the end is logged only on the
            // frame it stops.
            if (onSource && !Active) Began(who, kind);
            else if (!onSource && Active)
            {
                Plugin.Log.LogInfo("[charm] over: the gun goes back to the hand, the walk goes straight.");
            }
            Active = onSource; Amount = amount;
            if (onSource) Source = src;

            float dt = Time.deltaTime;
            if (onSource)
            {
                // the gun's own pull while it is being read, else the head's bearing off the charmer
                float already = gunFrame >= Time.frameCount - 2 && gunAngle >= 0f
                    ? Share(gunAngle, GunShare, GunMax)
                    : HeadShare();
                // Example: Grip 0 and already 20 give left = 20, so left/30 is about 0.67.
                // SmoothStep gives a rate of about 2.25 per second, and Grip rises by rate * (1 -
                // Grip) * dt. A charmer far off the aim takes hold fast (up to 3/s), while one
                // nearly straight ahead takes hold slowly (0.1/s).
                float left = (1f - Grip) * already;
                float toward = Mathf.SmoothStep(0.1f, 3f, left / 30f);
                Grip = Mathf.Min(1f, Grip + toward * (1f - Grip) * dt);
            }
            else Grip = Mathf.MoveTowards(Grip, 0f, dt / Release);

            if (onSource && TestMode.Active && Time.unscaledTime >= logAt && logs < 600)
            {
                logAt = Time.unscaledTime + 0.5f; logs++;
                // The two-frame margin keeps a reading counted whichever order the callers and
                // this late Update run in.
                bool gunOn = gunFrame >= Time.frameCount - 2, stickOn = stickFrame >= Time.frameCount - 2;
                Plugin.Log.LogInfo($"[charm] {sourceName}: grip {Grip:0.00}, " +
                    (gunOn ? $"pull {gunPull:0.0} deg on the gun ({gunAngle:0} deg from the charmer)" : "no gun pulled") + ", " +
                    (stickOn ? $"stick bent {stickBend:0.0} deg (walk {stickAngle:0} deg from the charmer)" : "stick idle") +
                    $"; status {Amount:0.00}, head {HeadAngle():0} deg from the charmer.");
            }
        }

        private static void Began(Transform who, string kind)
        {
            // sourceName and sourceKind come from the charmer found on this frame and stay until
            // the next charm begins.
            sourceName = fakeSource.HasValue ? "a fake charmer" : Name(who);
            sourceKind = kind;
            // Clears frame stamps left from an earlier charm; logAt 0 lets the first test log line
            // print at once.
            gunFrame = stickFrame = -1; logAt = 0f;
            _ = Colour;  // read the game's colour now, once, not every frame
            SteamVRInput.Haptic(VRConfig.LeftHanded, 0.25f, 0.3f, 45f, true);
            Plugin.Log.LogInfo($"[charm] charmed by {sourceName} ({kind}): the gun and the walk are pulled toward it, the view stays free.");
        }

        private static bool FindSource(Player p, Unit pu, out Vector3 src, out string kind, out Transform who)
        {
            src = Vector3.zero; kind = null; who = null;
            // A test charmer overrides everything the game reports.
            if (fakeSource != null) { src = fakeSource.Value; kind = "test charmer"; return true; }
            Transform anchor = null;
            // Failures reading the private field are swallowed and leave anchor null.
            try { anchor = CharmPoint != null ? CharmPoint(p) : null; } catch { }
            Unit charmer = null;
            try { if (!pu.TryGetUnitThatAppliedStatus(EntityAttributes.statusSlotFriendly, out charmer)) charmer = null; }
            catch { charmer = null; }
            // The game's charm point is preferred; who names the charmer when it is known, else
            // the anchor's root object.
            if (anchor != null)
            {
                src = anchor.position; kind = "its charm point";
                who = charmer != null ? charmer.transform : anchor.root;
                return true;
            }
            // With the status on but no anchor and no charmer, the player is not treated as
            // charmed.
            if (charmer == null) return false;
            who = charmer.transform;
            try { src = charmer.EyesPosition; kind = "its eyes"; }
            catch
            {
                // If EyesPosition throws, the collider's centre is used, or 1 m above the
                // charmer's position.
                src = charmer.mainCollider != null ? charmer.mainCollider.bounds.center : charmer.transform.position + Vector3.up;
                kind = "its body (no eyes)";
            }
            return true;
        }

        private static string Name(Transform t)
        {
            if (t == null) return "?";
            // Only for log text: Unity's "(Clone)" suffix is stripped from spawned objects.
            return t.name.Replace("(Clone)", "").Trim();
        }

        // The degrees the head has to turn to face the charmer (0..180).
        private static float HeadAngle()
            => Vector3.Angle(HeadRig.HeadWorldRotation * Vector3.forward, Source - HeadRig.HeadWorldPosition);

        private static float HeadShare()
            => Share(HeadAngle(), GunShare, GunMax);

        /// <summary>
        /// Example: Grip 1 and Amount 0.4 give 0.7; the status only scales the tint between half
        /// and full.
        /// </summary>
        public static float Tint => Grip * (0.5f + 0.5f * Mathf.Clamp01(Amount));

        // The charm's colour, read once from the game's charm effect material, else a rose violet.
        public static Color Colour
        {
            get
            {
                // Cached on the first read, the fallback included, and never reset, so later reads
                // cost nothing.
                if (colour != null) return colour.Value;
                Color c = new Color(0.86f, 0.32f, 0.66f);
                colourFrom = "a rose violet (the game's charm effect gave none)";
                try
                {
                    var fx = FullscreenEffects.instance;
                    Material m = fx != null ? fx.charmedEffectSettings.spriteMaterial : null;
                    if (m != null)
                    {
                        bool got = false;
                        // The first of these common shader colour names that holds a vivid colour
                        // wins.
                        foreach (string prop in new[] { "_Color", "_BaseColor", "_TintColor", "_Tint", "_MainColor" })
                            if (m.HasProperty(prop) && Vivid(m.GetColor(prop)))
                            {
                                c = m.GetColor(prop); colourFrom = "its material's " + prop; got = true; break;
                            }
                        if (!got && Average(m, out Color avg) && Vivid(avg))
                        {
                            c = avg; colourFrom = "the average of its sprites";
                        }
                    }
                }
                catch (Exception e) { colourFrom = colourFrom + " (" + e.GetType().Name + ")"; }
                // The alpha is forced to 1 whatever the source.
                c.a = 1f;
                colour = c;
                Plugin.Log.LogInfo($"[charm] tint colour {ColorUtility.ToHtmlStringRGB(c)}, from {colourFrom}.");
                return c;
            }
        }
        private static Color? colour;
        private static string colourFrom;

        private static bool Vivid(Color c)
        {
            float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Example: (0.86, 0.32, 0.66) has max 0.86 and spread 0.54/0.86 = 0.63, so it passes;
            // any grey has spread 0 and fails.
            return mx > 0.15f && (mx - mn) / mx > 0.25f;  // a hue, not a grey or a near-black
        }

        // No named, vivid property on the material: the saturated average its own sprites make.
        // Alpha-weighted, the texture scaled down to 16x16 and averaged, its brightest channel
        // scaled to 0.9 so a hot part cannot wash the hue out; false when there is no texture.
        private static bool Average(Material m, out Color avg)
        {
            avg = Color.clear;
            Texture t = m.mainTexture;
            if (t == null)
                foreach (string prop in m.GetTexturePropertyNames()) { if (m.GetTexture(prop) is Texture2D b) { t = b; break; } }
            if (t == null) return false;
            // Blit scales the whole texture into 16x16, so 256 pixels stand for it.
            var rt = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32);
            // The active render target is saved and restored in finally, so other rendering is
            // unaffected.
            var old = RenderTexture.active;
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(t, rt);
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, 16, 16), 0, 0); tex.Apply(false);
                float r = 0, g = 0, b = 0, w = 0;
                // Transparent pixels add nothing, so a sprite's empty border does not grey the
                // average.
                foreach (Color p in tex.GetPixels()) { r += p.r * p.a; g += p.g * p.a; b += p.b * p.a; w += p.a; }
                // A fully transparent texture gives no colour.
                if (w < 0.001f) return false;
                avg = new Color(r / w, g / w, b / w, 1f);
                float mx = Mathf.Max(avg.r, Mathf.Max(avg.g, avg.b));
                // Example: an average of (0.4, 0.2, 0.3) becomes (0.9, 0.45, 0.675).
                if (mx > 0.001f) avg = new Color(avg.r / mx * 0.9f, avg.g / mx * 0.9f, avg.b / mx * 0.9f, 1f);
                return true;
            }
            finally
            {
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(tex);
            }
        }

        private static string Command(string[] a)
        {
            var gm = StaticInstance<GameManager>.Instance;
            Unit pu = gm != null ? gm.PlayerUnit : null;
            // "off" ends the charm, "on" starts one, and anything else returns the status line.
            string op = a.Length > 0 ? a[0] : "";
            if (op == "off")
            {
                fakeSource = null; clearAt = -1f;
                if (pu != null) pu.Stats.SetStatus(EntityAttributes.statusSlotFriendly, 0f);
                return "charm cleared";
            }
            if (op != "on") return (Active ? $"charmed by {sourceName} ({sourceKind})" : "not charmed") +
                    $", grip {Grip:0.00}, status {Amount:0.00}, " +
                    $"gun pull {gunPull:0.0} deg, stick bend {stickBend:0.0} deg, tint {Tint:0.00}";
            if (pu == null || !pu.IsAlive) throw new Exception("no living player");
            // Arguments after "on": duration in seconds (default 8), "fake" to skip enemies, and
            // an offset in degrees (default 60). They are parsed culture-invariant, and bad
            // numbers throw.
            float dur = a.Length > 1 ? float.Parse(a[1], CultureInfo.InvariantCulture) : 8f;
            bool fake = a.Length > 2 && a[2] == "fake";
            float offDeg = a.Length > 3 ? float.Parse(a[3], CultureInfo.InvariantCulture) : 60f;

            // With "fake", or with no enemy within 30 m, a fake charmer is used.
            Unit near = fake ? null : NearestEnemy(pu.transform.position, 30f);
            string what;
            if (near == null)
            {
                // Without this, the game's recorded charmer could be found instead of the fake
                // one.
                ForgetCharmer(pu);
                // A positive yaw offset turns clockwise seen from above, which is to the player's
                // right.
                float yaw = HeadRig.HeadWorldRotation.eulerAngles.y + offDeg;
                // The point is 5 m away, level with the head.
                fakeSource = HeadRig.HeadWorldPosition + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 5f;
                what = $"a fake charmer {offDeg:0} deg right of the head's heading, 5 m away" + (fake ? "" : " (no enemy within 30 m)");
            }
            else
            {
                fakeSource = null;
                // Registering the enemy as the status's applier lets FindSource find it like a
                // real charmer.
                pu.RegisterAppliedStatus(EntityAttributes.statusSlotFriendly, near);
                what = $"{Name(near.transform)} ({Vector3.Distance(near.transform.position, pu.transform.position):0.0} m away)";
            }
            // Update picks up status 1 on its next frame; clearAt ends it after dur seconds unless
            // the game ends it first.
            pu.Stats.SetStatus(EntityAttributes.statusSlotFriendly, 1f);
            clearAt = Time.time + dur;
            return $"charmed by {what} for up to {dur:0.#} s; status {pu.Stats.GetStatus(EntityAttributes.statusSlotFriendly):0.00}";
        }

        // a previous charmer stays registered under the charm status: it is dropped before a
        // fake charmer is set, so the fake one is what the player is pulled to
        private static void ForgetCharmer(Unit pu)
        {
            try
            {
                // Only the charm status's entry is removed; failures are logged and otherwise
                // ignored.
                var appliers = Appliers != null ? Appliers(pu) : null;
                if (appliers != null && appliers.Remove(EntityAttributes.statusSlotFriendly))
                    Plugin.Log.LogInfo("[charm] the earlier charmer is unregistered: the fake charmer blocks nothing.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[charm] could not unregister the earlier charmer: " + e.GetType().Name); }
        }

        internal static Unit NearestEnemy(Vector3 from, float range)
        {
            var gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.aliveNpcs == null) return null;
            // Starting bestD at range keeps only units strictly closer than it; on ties the first
            // found is kept.
            Unit best = null; float bestD = range;
            foreach (var n in gm.aliveNpcs)
            {
                // Dead, protected and player-faction units never count as enemies.
                if (n == null || !n.IsAlive || n.IsProtectedNpc || n.IsPlayerFaction) continue;
                float d = Vector3.Distance(from, n.transform.position);
                if (d < bestD) { bestD = d; best = n; }
            }
            return best;
        }
    }
}
