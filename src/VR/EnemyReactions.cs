/*
 * Harmony transpilers rewrite three game methods (the aim dodge, the looked-at check and the parry
 * check) so that their reads of the player's camera transforms and look direction become calls to
 * static methods here. When VR is active, those methods return the held barrel's line or the
 * head's pose; otherwise they return the game's own value. The barrel line and the head pose are
 * cached once per frame from Application.onBeforeRender, and the head is stored relative to the
 * body so that later reads rebuild it from where the body now stands. The swapped methods only
 * read these caches and treat them as stale after a few frames. The "enemyreact" developer command
 * reports and probes what each enemy makes of the player, steers a fake head, turns the body,
 * tests a parry and keeps the player alive; in test mode, extra prefixes and postfixes log the
 * game's own verdicts next to these sources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Core.Units.AI;
using SulfurVR.Dev;
using SulfurVR.Hands;
using UnityEngine;

namespace SulfurVR.VR
{
    // In the flat game an enemy reads the camera in three places: the aim dodge, the looked-at
    // check and the parry cone. In VR those reads are swapped for the held barrel's line and the
    // head's pose, so that enemies react to where the player actually aims and looks.
    internal sealed class EnemyReactions : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles are looked up once. Any of them may be null when the game lacks the
        /// member; each swap matcher tests for null first, so a missing handle matches nothing and
        /// its patch is left alone.
        /// </summary>
        private static readonly FieldInfo CameraControls =
            AccessTools.Field(typeof(Player), nameof(Player.cameraControls));
        private static readonly FieldInfo CameraRoot =
            AccessTools.Field(typeof(Player), "cameraRoot");
        /// <summary>
        /// This is the overload taking one bool. GazeDirection has the matching (Player, bool)
        /// shape, so a static call to it can stand in for this instance call on an unchanged stack.
        /// </summary>
        private static readonly MethodInfo DirectionLooking =
            AccessTools.Method(typeof(Player), nameof(Player.DirectionLooking), new[] { typeof(bool) });
        private static readonly FieldInfo NavAgent =
            AccessTools.Field(typeof(AiAgent), "navMeshAgent");
        /// <summary>
        /// Command numbers are parsed with the invariant culture, so a dot is the decimal separator
        /// whatever the system locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// This is the lineFrame the aim proxy was last placed for; -1 means it has not been placed
        /// yet.
        /// </summary>
        private static int aimProxyFrame = -1;
        /// <summary>
        /// These are hidden transforms handed to the game in place of its camera transforms. Proxy
        /// creates each one on first use and recreates it if it was destroyed.
        /// </summary>
        private static Transform aimProxy;
        private static Transform gazeProxy;
        private static Transform facingProxy;

        // Test switch: reactions read the body, as in the flat game.
        internal static bool BodySources;

        // Where the barrel of the held gun points, and the frame that was. Cached before rendering.
        private static Weapon lineWeapon;
        /// <summary>
        /// Origin and unit direction of the barrel line, as written by CacheBarrel.
        /// </summary>
        private static Vector3 lineFrom, lineDir;
        /// <summary>
        /// Starting at -100 makes Barrel's "more than 3 frames old" test fail until the first cache
        /// is taken: 0 - (-100) = 100 &gt; 3.
        /// </summary>
        private static int lineFrame = -100;

        // Where the head sits and looks, relative to the body's frame, and the frame that was.
        private static Player headPlayer;
        /// <summary>
        /// This records whether the head was stored relative to BodyFollow's play frame or relative
        /// to the body's own position and yaw. HeadPose refuses the pose if the same choice is not
        /// available at read time, because the stored offsets would then be in the wrong frame.
        /// </summary>
        private static bool headInPlay;
        /// <summary>
        /// Offsets in the body's frame, not in world space; HeadPose turns them back with the
        /// body's current origin and yaw.
        /// </summary>
        private static Vector3 headLocalPos;
        /// <summary>
        /// Starts at identity so it is a valid rotation before CacheHead has ever run.
        /// </summary>
        private static Quaternion headLocalRot = Quaternion.identity;
        /// <summary>
        /// As with lineFrame, -100 makes HeadPose's five-frame test fail until CacheHead has stored
        /// a pose.
        /// </summary>
        private static int headFrame = -100;

        // Test head tracking: keeps the fake head on the nearest enemy.
        private static bool tracking;
        /// <summary>
        /// x is the number of degrees right of the enemy and y the number of degrees up; both are
        /// added to the direction toward the enemy's centre.
        /// </summary>
        private static Vector2 trackOffset;
        /// <summary>
        /// This is the frame of the last fake-head turn. Track waits until a head pose cached in or
        /// after this frame exists; -1 lets the first turn happen at once.
        /// </summary>
        private static int trackAppliedFrame = -1;

        /// <summary>
        /// Filled lazily by Name from UnitIds, mapping an id's value to the name of the field that
        /// holds it.
        /// </summary>
        private static Dictionary<ushort, string> unitNames;
        /// <summary>
        /// These are the patch names whose outcome has already been logged, so a transpiler that
        /// runs again for the same method stays quiet.
        /// </summary>
        private static readonly HashSet<string> told = new HashSet<string>();

        /// <summary>
        /// This is false while the test switch sends reactions back to the body, even with VR
        /// running.
        /// </summary>
        private static bool InVR => XRBoot.Active && !BodySources;

        // Each place is patched on its own; one that fails keeps the body's facing while the
        // others are still swapped.
        public static void Patch(Harmony h)
        {
            // In test mode, logging prefixes and postfixes are attached along with each
            // transpiler. PatchOne drops them again if they cannot be applied.
            bool test = TestMode.Active;

            // The aim dodge: an enemy sidesteps when it stays in the aim line.
            PatchOne(h, typeof(AIVelocityModifier), nameof(AIVelocityModifier.TryGetDodgeVelocity),
                "Aim dodge", nameof(DodgeFromBarrel), null, test ? nameof(LogDodge) : null);

            // The looked-at check the Wraith reacts to.
            PatchOne(h, typeof(AiAgent), nameof(AiAgent.IsPlayerLooking),
                "Looked-at check (Wraith)", nameof(LookFromHead), null, test ? nameof(LogLook) : null);

            // The parry cone: an attack inside it is parried by the held weapon.
            PatchOne(h, typeof(Unit), nameof(Unit.TryParryWithWeapon),
                "Parry cone", nameof(ParryFromHead),
                test ? nameof(ParryBefore) : null, test ? nameof(ParryAfter) : null);
        }

        // When the test logs do not fit, the patch is tried again without them.
        private static void PatchOne(Harmony h, Type type, string method, string what,
            string transpiler, string prefix, string postfix)
        {
            // Turns one of this class's method names into a HarmonyMethod, or null for a null
            // name, so Patch leaves that kind of patch out.
            HarmonyMethod Our(string name)
                => name == null ? null : new HarmonyMethod(typeof(EnemyReactions), name);

            // If the game method is missing, nothing is patched, and the game goes on reading its
            // camera there.
            var original = AccessTools.Method(type, method);
            if (original == null)
            {
                Plugin.Log.LogWarning($"{what}: game method not found, it keeps the body's facing.");
                return;
            }
            try
            {
                // The prefix, postfix and transpiler are applied in one call, so a failure in any
                // of them, such as a log hook whose parameters do not fit, throws for the whole
                // set.
                h.Patch(original, prefix: Our(prefix), postfix: Our(postfix), transpiler: Our(transpiler));
            }
            catch (Exception e)
            {
                // Without test hooks there is nothing left to drop. Otherwise the retry passes
                // nulls for both hooks, so the recursion never goes deeper than one level.
                if (prefix == null && postfix == null)
                {
                    Plugin.Log.LogWarning($"{what}: not patched, it keeps the body's facing ({e.Message}).");
                    return;
                }
                Plugin.Log.LogWarning($"{what}: test logs not patched ({e.Message}).");
                PatchOne(h, type, method, what, transpiler, null, null);
            }
        }

        /// <summary>
        /// Returns null if no method of that name exists; Apply then treats the swap as failed.
        /// </summary>
        private static MethodInfo Ours(string name) => AccessTools.Method(typeof(EnemyReactions), name);

        // One read of the body's facing to replace with a call to one of ours.
        private sealed class Swap
        {
            /// <summary>
            /// Match picks the instruction to replace. With is the static method that takes over
            /// its Player operand. Expected is the exact hit count required. Name is used only in
            /// the log.
            /// </summary>
            public Func<CodeInstruction, bool> Match;
            public MethodInfo With;
            public int Expected;
            public string Name;
        }

        /// <summary>
        /// Both reads of cameraControls in the dodge check are sent to AimLine, so the dodge
        /// follows the barrel's line.
        /// </summary>
        private static IEnumerable<CodeInstruction> DodgeFromBarrel(IEnumerable<CodeInstruction> instructions)
            => Apply(instructions, "Aim dodge", "the barrel's line",
                new Swap
                {
                    Match = i => CameraControls != null && i.LoadsField(CameraControls), With = Ours(nameof(AimLine)),
                    Expected = 2, Name = "Player.cameraControls",
                });

        /// <summary>
        /// The three cameraRoot loads go to GazeFrom and the one DirectionLooking call goes to
        /// GazeDirection. Since Apply is all-or-nothing, both swaps take effect or neither does.
        /// </summary>
        private static IEnumerable<CodeInstruction> LookFromHead(IEnumerable<CodeInstruction> instructions)
            => Apply(instructions, "Looked-at check (Wraith)", "the head's gaze",
                new Swap
                {
                    Match = i => CameraRoot != null && i.LoadsField(CameraRoot), With = Ours(nameof(GazeFrom)),
                    Expected = 3, Name = "Player.cameraRoot",
                },
                new Swap
                {
                    Match = i => DirectionLooking != null && i.Calls(DirectionLooking), With = Ours(nameof(GazeDirection)),
                    Expected = 1, Name = "Player.DirectionLooking",
                });

        /// <summary>
        /// The single cameraControls read in the parry check is sent to Facing, which returns a
        /// head-yawed, upright transform.
        /// </summary>
        private static IEnumerable<CodeInstruction> ParryFromHead(IEnumerable<CodeInstruction> instructions)
            => Apply(instructions, "Parry cone", "the head's facing",
                new Swap
                {
                    Match = i => CameraControls != null && i.LoadsField(CameraControls), With = Ours(nameof(Facing)),
                    Expected = 1, Name = "Player.cameraControls",
                });

        // Every swap has to find exactly the reads it expects, or the method is left as the game has it.
        private static IEnumerable<CodeInstruction> Apply(IEnumerable<CodeInstruction> instructions, string what,
            string source, params Swap[] swaps)
        {
            // The list is materialised so that counting and in-place editing work on the same
            // CodeInstruction objects that are returned.
            var code = instructions.ToList();
            var swapped = new List<KeyValuePair<CodeInstruction, MethodInfo>>();
            foreach (var s in swaps)
            {
                // Hits are counted over the whole method body, not only the first occurrence.
                var hits = code.Where(s.Match).ToList();
                // Edits are only gathered until every swap has passed, so a mismatch leaves the
                // method untouched. For example, if LookFromHead found three cameraRoot loads but
                // two DirectionLooking calls, nothing would be changed, not even the cameraRoot
                // loads.
                if (hits.Count != s.Expected || s.With == null)
                {
                    if (told.Add(what))
                        Plugin.Log.LogWarning(
                            $"{what}: {hits.Count} read(s) of {s.Name} where {s.Expected} were expected; left as in the flat game (body facing).");
                    return code;
                }
                foreach (var it in hits)
                    swapped.Add(new KeyValuePair<CodeInstruction, MethodInfo>(it, s.With));
            }
            foreach (var pair in swapped)
            {
                // An ldfld pops a Player and pushes the field's value. A static call taking a
                // Player and returning the same type pops and pushes the same, so the stack stays
                // balanced. Editing the existing instruction, rather than inserting a new one,
                // keeps any labels and exception blocks attached to it.
                pair.Key.opcode = OpCodes.Call;
                pair.Key.operand = pair.Value;
            }
            if (told.Add(what))
                Plugin.Log.LogInfo($"{what} in VR: from {source} ({swapped.Count} read(s) of the body's facing swapped).");
            return code;
        }

        // The line an enemy dodges along: the barrel's while a weapon is held, else the game's.
        public static Transform AimLine(Player p)
        {
            // Falls back to the game's transform outside VR, and whenever there is no fresh barrel
            // line for the weapon this player currently holds.
            if (!InVR || !Barrel(p, out Vector3 from, out Vector3 dir))
                return p.cameraControls;
            // A proxy that was destroyed is rebuilt and has to be placed again.
            if (aimProxy == null) aimProxyFrame = -1;
            // The same proxy is shared by every caller and is overwritten with the latest line.
            var t = Proxy(ref aimProxy, "SulfurVR barrel line");
            // The proxy is placed once per cached line, so repeated calls in the same frame reuse
            // the pose. CacheBarrel only stores directions that are not near zero, which keeps
            // LookRotation well defined.
            if (aimProxyFrame != lineFrame) { t.SetPositionAndRotation(from, Quaternion.LookRotation(dir)); aimProxyFrame = lineFrame; }
            return t;
        }

        // Where the eyes are and which way they look; read by the Wraith's look-at check.
        public static Transform GazeFrom(Player p)
        {
            // Falls back to the game's cameraRoot when not in VR or when no recent head pose
            // exists for this player.
            if (!UseHead(p, out Vector3 pos, out Quaternion rot)) return p.cameraRoot;
            var t = Proxy(ref gazeProxy, "SulfurVR head gaze");
            // Set on every call, since the head pose is rebuilt from the body each time it is
            // read.
            t.SetPositionAndRotation(pos, rot);
            return t;
        }

        // The head's look direction, flattened onto the ground when the game asks for it flat.
        public static Vector3 GazeDirection(Player p, bool flat)
        {
            // Falls back to the game's own method with the same flag whenever the head cannot be
            // used.
            if (!UseHead(p, out _, out Quaternion rot)) return p.DirectionLooking(flat);
            Vector3 dir = rot * Vector3.forward;
            // The flat result is not normalised here: a look 60 degrees down, forward (0, -0.87,
            // 0.5), projects to (0, 0, 0.5), which has length 0.5.
            return flat ? Vector3.ProjectOnPlane(dir, Vector3.up) : dir;
        }

        // The parry cone is measured on the ground, so the proxy is held upright and yawed to the look.
        public static Transform Facing(Player p)
        {
            // Falls back to the game's cameraControls when the head cannot be used.
            if (!UseHead(p, out Vector3 pos, out Quaternion rot)) return p.cameraControls;
            var t = Proxy(ref facingProxy, "SulfurVR head facing");
            // LookRotation with the default world up keeps the proxy upright, so only the head's
            // yaw reaches the parry cone.
            t.SetPositionAndRotation(pos, Quaternion.LookRotation(HeadFlat(rot)));
            return t;
        }

        // The head's facing on the ground plane. Looking nearly straight up or down, the top of
        // the head, turned to the front, stands in for the forward.
        internal static Vector3 HeadFlat(Quaternion head)
        {
            // The gaze direction in world space; only its horizontal part is kept next.
            Vector3 view = head * Vector3.forward;
            var f = new Vector3(view.x, 0f, view.z);
            // 0.0025 is 0.05 squared, so this case covers a gaze within about 3 degrees of
            // straight up or down.
            if (f.sqrMagnitude < 0.0025f)
            {
                // Looking up, the head's up vector tips backwards, so it is negated; looking down,
                // it tips forwards and is kept. Either way the result points where the face is
                // turned.
                Vector3 bottom = head * Vector3.up * (view.y > 0f ? -1f : 1f);
                f = new Vector3(bottom.x, 0f, bottom.z);
            }
            // Plain world forward is the last resort when even that horizontal part is too short
            // to normalise.
            return f.sqrMagnitude > 1e-8f ? f.normalized : Vector3.forward;
        }

        private static bool UseHead(Player p, out Vector3 pos, out Quaternion rot)
        {
            // The head is used only in VR with the test switch off; otherwise the outputs are zero
            // and identity, and the caller uses the body.
            if (InVR) return HeadPose(p, out pos, out rot);
            pos = Vector3.zero; rot = Quaternion.identity; return false;
        }

        // The head's place and gaze in the world, when it was drawn recently for this player's camera.
        internal static bool HeadPose(Player p, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            // The pose is refused for any other player, when it is more than 5 frames old (for
            // example, the head was not drawn), or when the body's camera transform is gone.
            if (p == null || p != headPlayer || Time.frameCount - headFrame > 5 || p.cameraControls == null) return false;
            // The pose was stored in the body's frame, so it is rebuilt from the body as it stands now.
            if (HeadFrame(p, out Vector3 origin, out Quaternion yaw) != headInPlay) return false;
            // Worked example: a stored offset of (0, 1.6, 0.2) with a body yaw of 90 degrees
            // becomes origin + (0.2, 1.6, 0), because a 90-degree turn about y maps z onto x.
            pos = origin + yaw * headLocalPos;
            rot = yaw * headLocalRot;
            return true;
        }

        /// <summary>
        /// Only the heading of cameraControls is kept; its pitch and roll are dropped.
        /// </summary>
        private static Quaternion BodyYaw(Player p) => Quaternion.Euler(0f, p.cameraControls.eulerAngles.y, 0f);

        /// <summary>
        /// Prefers BodyFollow's play frame and reports true when it is used; otherwise it uses the
        /// body's position and yaw and reports false. CacheHead and HeadPose both compare this
        /// result.
        /// </summary>
        private static bool HeadFrame(Player p, out Vector3 origin, out Quaternion yaw)
        {
            if (BodyFollow.PlayFrame(out origin, out yaw)) return true;
            origin = p.transform.position;
            yaw = BodyYaw(p);
            return false;
        }

        // The barrel's line as cached before rendering, or false when that weapon is no longer
        // the one held or the cache is stale.
        internal static bool Barrel(Player p, out Vector3 from, out Vector3 dir)
        {
            from = dir = Vector3.zero;
            // Three frames of grace; the -100 start makes this fail before the first cache is
            // taken.
            if (p == null || lineWeapon == null || Time.frameCount - lineFrame > 3) return false;
            var em = p.equipmentManager;
            // A weapon that was switched or dropped loses its line at once, even within the three
            // frames.
            if (em == null || em.CurrentHoldable != lineWeapon) return false;
            from = lineFrom;
            dir = lineDir;
            return true;
        }

        /// <summary>
        /// Proxies are created lazily. Unity's null check also catches a destroyed object, and a
        /// new one is then made.
        /// </summary>
        private static Transform Proxy(ref Transform t, string name)
        {
            if (t == null)
            {
                // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes;
                // DontDestroyOnLoad lets it outlive scene loads.
                var g = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(g);
                t = g.transform;
            }
            return t;
        }

        // ---------------------------------------------------------------------
        // Caching: once per frame, just before rendering.

        private void Awake()
        {
            // Caching runs just before rendering so that it reads the held weapon and the head as
            // they will be drawn this frame.
            Application.onBeforeRender += BeforeRender;
            DevCommands.Register("enemyreact", Command);
        }

        /// <summary>
        /// Unsubscribes so that a destroyed component leaves no handler behind. The static caches
        /// stay as they are and simply go stale.
        /// </summary>
        private void OnDestroy() => Application.onBeforeRender -= BeforeRender;

        private static void BeforeRender()
        {
            // Each cache has its own try. A throw clears only that cache, so readers fall back to
            // the body for that source alone.
            try { CacheBarrel(); }
            catch (Exception e) { lineWeapon = null; RenderFailed(e); }
            try { CacheHead(); }
            catch (Exception e) { headPlayer = null; RenderFailed(e); }
        }

        private static void RenderFailed(Exception e)
        {
            // The flag is never reset, so only the first failure is written, however many frames
            // fail afterwards.
            if (renderFailed) return;
            renderFailed = true;
            Plugin.Log.LogWarning("[enemyreact] reading the barrel or the head failed, the body is used meanwhile: " + e);
        }

        private static bool renderFailed;

        private static void CacheBarrel()
        {
            // Only a weapon the player holds in the hand has a barrel line to read.
            var w = HandRig.Held as Weapon;
            // A held weapon only counts if it has a barrel transform and belongs to the player;
            // anything else clears the line.
            if (!XRBoot.Active || w == null || w.BarrelTransform == null || w.owner == null || !w.owner.isPlayer)
            {
                lineWeapon = null;
                return;
            }
            Vector3 dir = HandRig.VisibleForward(w);
            // A direction this short cannot be normalised or turned into a LookRotation, so the
            // line is cleared instead.
            if (dir.sqrMagnitude < 1e-6f) { lineWeapon = null; return; }
            lineWeapon = w;
            lineFrom = w.BarrelPosition;
            lineDir = dir.normalized;
            // Stamping the frame lets Barrel judge how old the line is, and lets AimLine know when
            // to re-place its proxy.
            lineFrame = Time.frameCount;
        }

        // The head's place and look, kept only while the head is drawn by the player's own camera
        // and no cutscene runs.
        private static void CacheHead()
        {
            // Outside VR, gm stays null and the head cache is cleared.
            var gm = XRBoot.Active ? Gm() : null;
            var p = gm?.PlayerScript;
            // The pose is kept only while it belongs to this player's own camera and no Cinema
            // sequence is active; otherwise headPlayer is cleared and readers use the body.
            if (p == null || p.playerCamera == null || p.cameraControls == null ||
                !HeadRig.HasPose || Cinema.Active || HeadRig.RenderCamera != p.playerCamera)
            { headPlayer = null; return; }

            // Stored in the body's frame, so that a body that moves before the read carries the head along.
            headInPlay = HeadFrame(p, out Vector3 origin, out Quaternion yaw);
            // The inverse of HeadPose's rebuild: a head at origin + (0.2, 1.6, 0) with a yaw of 90
            // degrees is stored as (0, 1.6, 0.2).
            Quaternion inv = Quaternion.Inverse(yaw);
            headLocalPos = inv * (HeadRig.HeadWorldPosition - origin);
            headLocalRot = inv * HeadRig.HeadWorldRotation;
            headPlayer = p;
            // HeadPose accepts this pose for 5 frames after this stamp.
            headFrame = Time.frameCount;
        }

        // Test switch: the player is kept at full health.
        private static bool god;

        /// <summary>
        /// Each test feature switches itself off on its first exception, so a failing feature does
        /// not throw every frame.
        /// </summary>
        private void Update()
        {
            if (god)
                try { KeepAlive(); }
                catch (Exception e) { god = false; Plugin.Log.LogWarning("[enemyreact] keeping the player alive stopped: " + e.Message); }
            // Head tracking only runs after "enemyreact track" has switched it on.
            if (!tracking) return;
            try { Track(); }
            catch (Exception e) { tracking = false; Plugin.Log.LogWarning("[enemyreact] head tracking stopped: " + e.Message); }
        }

        // ---------------------------------------------------------------------
        // The developer command.

        private static string Command(string[] args)
        {
            // With no arguments the command prints the full report.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "":
                    return Report();
                case "probe":
                    // A probe needs a yaw, a pitch and a distance; fewer throws with the usage
                    // text.
                    if (args.Length < 4) throw new Exception("enemyreact probe <yaw> <pitch> <distance>");
                    return Probe(Num(args[1]), Num(args[2]), Num(args[3]));
                case "spawn":
                    // Without a unit name, "GoblinSpearman" is spawned.
                    return TestBench.Spawn(args.Length > 1 ? args[1] : "GoblinSpearman");
                case "track":
                    if (args.Length > 1 && args[1] == "off")
                    {
                        tracking = false;
                        // Zeroing both test angles puts the fake head straight ahead again.
                        HeadRig.TestYaw = HeadRig.TestPitch = 0f;
                        return "head tracking off, fake head ahead";
                    }
                    tracking = true;
                    // Resetting to -1 lets the next Update turn the head at once, without waiting
                    // for a fresh pose.
                    trackAppliedFrame = -1;
                    // Missing offsets default to 0, so "track" alone aims at the enemy's centre.
                    trackOffset = new Vector2(args.Length > 1 ? Num(args[1]) : 0f, args.Length > 2 ? Num(args[2]) : 0f);
                    return $"fake head kept on the nearest enemy, {trackOffset.x:0} deg right and {trackOffset.y:0} deg up of it";
                case "face":
                    return Face(args.Length > 1 ? Num(args[1]) : 0f);
                case "parry":
                    if (args.Length < 2) throw new Exception("enemyreact parry <deg right of the body> [open]");
                    return ParryCheck(Num(args[1]), args.Length > 2 && args[2] == "open");
                case "god":
                    // Any argument other than "off" turns this on, including none.
                    god = args.Length <= 1 || args[1] != "off";
                    return god ? "player kept at full health" : "player takes damage again";
                case "body":
                    // Only "on" turns the switch on; "body" alone or "body off" turns it off.
                    BodySources = args.Length > 1 && args[1] == "on";
                    return BodySources ? "reactions read the body (flat game's sources)" : "reactions read the barrel and the head";
                default:
                    throw new Exception("enemyreact [probe <yaw> <pitch> <m> | spawn <unit> | track <yaw> <pitch>|off | face <deg> | parry <deg> [open] | god on|off | body on|off]");
            }
        }

        /// <summary>
        /// A malformed number throws out of the command, just as the usage errors do.
        /// </summary>
        private static float Num(string s) => float.Parse(s, Inv);

        private static GameManager Gm() => StaticInstance<GameManager>.Instance;

        /// <summary>
        /// Commands that need a player fail with "no player" instead of a null reference.
        /// </summary>
        private static Player PlayerOrThrow()
        {
            var p = Gm()?.PlayerScript;
            if (p == null) throw new Exception("no player");
            return p;
        }

        // The line the aim dodge reads, and whose it is.
        private static string DodgeLine(Player p, out Vector3 from, out Vector3 dir)
        {
            // Mirrors AimLine's choice, so the reports name the same line that the patched dodge
            // check reads.
            if (InVR && Barrel(p, out from, out dir)) return "barrel";
            from = p.cameraControls.position;
            dir = p.cameraControls.forward;
            return "body";
        }

        // The ray the looked-at check reads, and whose it is.
        private static string EyeRay(Player p, out Vector3 from, out Vector3 dir)
        {
            // Mirrors GazeFrom and GazeDirection, returning the full (not flattened) look
            // direction.
            if (UseHead(p, out from, out Quaternion rot))
            {
                dir = rot * Vector3.forward;
                return "head";
            }
            from = p.cameraRoot.position;
            dir = p.DirectionLooking(false);
            return NoHead();
        }

        // The flat facing the parry cone reads, and whose it is.
        private static string FacingSource(Player p, out Vector3 flat)
        {
            // Mirrors Facing's choice of the head's yaw or the body's.
            if (UseHead(p, out _, out Quaternion rot))
            {
                flat = HeadFlat(rot);
                return "head";
            }
            flat = BodyFlat(p);
            return NoHead();
        }

        /// <summary>
        /// In VR, a body answer means no usable head pose was found.
        /// </summary>
        private static string NoHead() => InVR ? "body (no head drawn)" : "body";

        // How far a centre is from the line, measured where the feet meet it; behind the start is infinite.
        private static float OffLine(Vector3 from, Vector3 dir, Vector3 feet, Vector3 centre)
        {
            // The feet are projected onto the line to find how far along it the enemy stands; the
            // centre's distance to that point on the line is the result. Example: from the origin
            // along (0,0,1), feet at (0.5,0,4) and centre at (0.5,1,4) give along = 4 and a
            // distance of about 1.12. Feet at z = -2 give along < 0, which is infinite.
            dir = dir.normalized;
            float along = Vector3.Dot(feet - from, dir);
            return along < 0f ? float.PositiveInfinity : Vector3.Distance(centre, from + dir * along);
        }

        private static object Nav(AiAgent a)
        {
            // Reads the navMeshAgent field by reflection. The result is null when the field is
            // missing or the Unity object was destroyed.
            object agent = NavAgent?.GetValue(a);
            return agent is UnityEngine.Object o && o != null ? agent : null;
        }

        /// <summary>
        /// Looks by name on the object's runtime type, property first and then field; it returns
        /// null when neither exists.
        /// </summary>
        private static object Member(object obj, string name)
        {
            if (obj == null) return null;
            var prop = AccessTools.Property(obj.GetType(), name);
            if (prop != null) return prop.GetValue(obj);
            return AccessTools.Field(obj.GetType(), name)?.GetValue(obj);
        }

        /// <summary>
        /// Half the nav agent's height, for example 2 m giving 1 m, or 1 m when the height cannot
        /// be read as a float.
        /// </summary>
        private static float HalfHeight(AiAgent a) => Member(Nav(a), "height") is float height ? height * 0.5f : 1f;

        /// <summary>
        /// The nav agent's velocityModifier if there is one, else the first modifier among the
        /// NPC's children, including inactive ones.
        /// </summary>
        private static AIVelocityModifier Modifier(Npc n)
            => Member(Nav(n.AiAgent), "velocityModifier") as AIVelocityModifier ?? n.GetComponentInChildren<AIVelocityModifier>(true);

        private static Vector3 Centre(AiAgent a) => a.transform.position + Vector3.up * HalfHeight(a);

        private static Vector3 BodyFlat(Player p) => Flat(p.cameraControls.forward);

        /// <summary>
        /// A vertical vector has no horizontal part, and Unity's normalized then yields zero,
        /// unlike HeadFlat, which falls back.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;

        // A direction as degrees right of the body's facing and up from level.
        private static string Dir(Player p, Vector3 d)
        {
            d = d.normalized;
            // The heading is measured against the body's yaw. Example: body yaw 350 and d =
            // (1,0,0) give atan2 = 90, so DeltaAngle(350, 90) = 100, which reads as "100 deg
            // right".
            float right = Mathf.DeltaAngle(p.cameraControls.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            // The clamp guards Asin against a y just past ±1 after normalising.
            float up = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg;
            return $"{right:0} deg right, {up:0} up";
        }

        /// <summary>
        /// OffLine's infinity means the enemy stands behind the line's start.
        /// </summary>
        private static string Off(float d) => float.IsInfinity(d) ? "behind" : d.ToString("0.00", Inv) + " m";

        /// <summary>
        /// Strips Unity's "(Clone)" suffix from instantiated object names.
        /// </summary>
        private static string Clean(string s) => s.Replace("(Clone)", "").Trim();

        // A unit's name from the game's id table, else its object's name.
        private static string Name(Component c)
        {
            // An AiAgent is resolved to its owning Unit. Anything that is not a unit is named by
            // its object, or "?" when it is null.
            Unit unit = c is AiAgent agent ? agent.Owner : c as Unit;
            if (unit == null) return c != null ? Clean(c.name) : "?";
            if (unitNames == null)
            {
                unitNames = new Dictionary<ushort, string>();
                // The table is built once from the public static UnitId fields. When two fields
                // share a value, the first one met keeps it.
                foreach (var field in typeof(UnitIds).GetFields(BindingFlags.Public | BindingFlags.Static))
                    if (field.GetValue(null) is UnitId id && !unitNames.ContainsKey(id.value))
                        unitNames[id.value] = field.Name;
            }
            // Uses the unit's id name when the unit has a definition listed in the table, else its
            // cleaned object name.
            return unit.unitSO != null && unitNames.TryGetValue(unit.unitSO.id.value, out string named)
                ? named : Clean(unit.name);
        }

        private static Npc Nearest(Player p, float within)
        {
            Npc best = null;
            // Distances are compared squared: within 40 m means a squared distance below 1600, and
            // only a strictly closer NPC replaces the best.
            float bestSq = within * within;
            foreach (var n in Gm().aliveNpcs)
            {
                // Null, agentless and inactive NPCs are skipped.
                if (n == null || n.AiAgent == null || !n.gameObject.activeInHierarchy) continue;
                float sq = (n.transform.position - p.transform.position).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = n; }
            }
            return best;
        }

        // Whether a ray hits the enemy's own hitboxes within reach.
        private static bool LooksAt(AiAgent a, Vector3 from, Vector3 dir)
        {
            if (a.Owner == null) return false;
            // The ray reaches half a metre past the owner, capped at 20 m, so an enemy 30 m away
            // is never reported as looked at.
            float reach = Mathf.Min(Vector3.Distance(from, a.Owner.transform.position) + 0.5f, 20f);
            // Only the enemy's hitbox layers are cast against. At most ten hits fit the shared
            // buffer, and they are checked in the order the query returns them.
            int count = Physics.RaycastNonAlloc(new Ray(from, dir), rayHits, reach, a.hitboxMask);
            for (int i = 0; i < count; i++)
            {
                var mesh = rayHits[i].collider != null ? rayHits[i].collider.GetComponent<Hitmesh>() : null;
                // A hit counts only if the hitmesh belongs to this enemy, not to another unit in
                // the way.
                if (mesh != null && mesh.GetParentOwner() == a.Owner) return true;
            }
            return false;
        }

        private static float ParryHalf(Player p)
        {
            var weapon = p.equipmentManager != null ? p.equipmentManager.CurrentHoldable as Weapon : null;
            // Half the held weapon's parry angle, for example 120 giving ±60; with no weapon it
            // assumes 90, which gives ±45.
            return (weapon != null ? weapon.ParryAngle : 90f) * 0.5f;
        }

        private static string Sources(Player p)
        {
            var sb = new StringBuilder();
            // Names which sources are in use: VR sources, the body because of the test switch, or
            // the body because VR is off.
            sb.Append(InVR ? "sources: barrel and head" : XRBoot.Active ? "sources: body (test switch)" : "sources: body (flat)");
            if (god) sb.Append(" (player kept alive)");
            Holdable held = p.equipmentManager != null ? p.equipmentManager.CurrentHoldable : null;
            sb.Append("; held ").Append(held != null ? Clean(held.name) : "nothing");
            string line = DodgeLine(p, out _, out Vector3 aim);
            sb.Append("; aim line from the " + line + ": " + Dir(p, aim));
            // Shows how far the barrel's start sits from the body's eye, and which way it points.
            if (Barrel(p, out Vector3 barrelFrom, out Vector3 barrelDir))
                sb.Append($" (barrel {Dir(p, barrelDir)}, {Vector3.Distance(barrelFrom, p.cameraControls.position):0.00} m from the body's eye)");
            // HeadPose does not check the test switch, so the head's gaze is reported even while
            // reactions read the body.
            if (HeadPose(p, out _, out Quaternion gaze))
                sb.Append("; head gaze " + Dir(p, gaze * Vector3.forward));
            else
                sb.Append("; no head drawn");
            string eyes = EyeRay(p, out _, out Vector3 look);
            sb.Append("; looked-at ray from the " + eyes + ": " + Dir(p, look));
            string facing = FacingSource(p, out Vector3 flat);
            sb.Append($"; parry cone +-{ParryHalf(p):0} deg around the {facing}'s facing, {Dir(p, flat)}");
            // The window counts as open if the weapon can parry melee or projectiles right now.
            if (held is Weapon weapon && (weapon.CanParry(MeleeParryTypes.Melee) || weapon.CanParry(MeleeParryTypes.Projectile)))
                sb.Append(" (parry window open)");
            return sb.ToString();
        }

        private static string Report()
        {
            var p = PlayerOrThrow();
            var sb = new StringBuilder(Sources(p));
            // Only the eight nearest live, active NPCs are listed, to keep the report short.
            var nearest = Gm().aliveNpcs
                .Where(n => n != null && n.AiAgent != null && n.gameObject.activeInHierarchy)
                .OrderBy(n => (n.transform.position - p.transform.position).sqrMagnitude)
                .Take(8)
                .ToList();
            if (nearest.Count == 0) sb.Append("; no enemy alive");
            foreach (var n in nearest)
                sb.Append(" | ").Append(Enemy(p, n));
            return sb.ToString();
        }

        // What one enemy makes of the player right now: dodge, looked-at and parry, each by our
        // source and by the body's.
        private static string Enemy(Player p, Npc n)
        {
            AiAgent agent = n.AiAgent;
            Vector3 feet = agent.transform.position;
            Vector3 centre = Centre(agent);
            // Each enemy's line starts with its name, its distance to the feet, its bearing from
            // the body, and whether it targets the player.
            var sb = new StringBuilder(string.Format("{0} {1:0.0} m, {2}{3}", Name(agent),
                Vector3.Distance(p.transform.position, feet), Dir(p, centre - p.transform.position),
                agent.targetIsPlayer ? ", after you" : ""));

            var mod = Modifier(n);
            string line = DodgeLine(p, out Vector3 from, out Vector3 dir);
            float off = OffLine(from, dir, feet, centre);
            // The body's line always comes from cameraControls, for comparison with the source
            // actually in use.
            float bodyOff = OffLine(p.cameraControls.position, p.cameraControls.forward, feet, centre);
            if (mod == null)
                sb.Append(": no dodge; " + line + " line " + Off(off) + " off (body " + Off(bodyOff) + ")");
            else
            {
                // "blocked now" is only checked while dodging is enabled at all.
                sb.Append(": dodge " + (mod.canDodge ? "on" : "off") +
                    (mod.canDodge && mod.NpcBlockDodgeCriterias(n) ? " (blocked now)" : "") +
                    (mod.isDodging ? ", dodging" : ""));
                // Shows how long the enemy has been in the line against the time the dodge needs,
                // and both lines' distances against the dodge's distance limit.
                sb.Append(string.Format(", in line {0:0.00} of {1:0.00} s; {2} line {3} off, body line {4} (under {5:0.00} m)",
                    mod.sightTimer, mod.timeUntilAimDodge, line, Off(off), Off(bodyOff), mod.distanceToAimDodge));
            }

            string eyes = EyeRay(p, out Vector3 eye, out Vector3 look);
            bool seen = LooksAt(agent, eye, look);
            // The head ray is tested on its own, so it can disagree with the ray the game actually
            // uses.
            string headRay = HeadPose(p, out Vector3 head, out Quaternion gaze)
                ? (LooksAt(agent, head, gaze * Vector3.forward) ? "yes" : "no")
                : "no head drawn";
            // The body's ray uses the game's own eye and look direction, as the flat game does.
            bool bodySeen = LooksAt(agent, p.cameraRoot.position, p.DirectionLooking(false));
            // The game's last verdict is only known once LookLog has recorded it, which happens in
            // test mode.
            string last = lookLogged.TryGetValue(agent.GetInstanceID(), out bool was)
                ? "; its last check said " + (was ? "yes" : "no") : "";
            sb.Append("; looked at " + (seen ? "yes" : "no") + " by the " + eyes +
                " (head ray " + headRay + ", body ray " + (bodySeen ? "yes" : "no") + last + ")");

            // The parry test is planar: the enemy's offset is flattened before the angle to the
            // facing is measured.
            Vector3 to = centre - p.transform.position;
            to.y = 0f;
            float half = ParryHalf(p);
            string facing = FacingSource(p, out Vector3 flat);
            float angle = Vector3.Angle(flat, to);
            float bodyAngle = Vector3.Angle(BodyFlat(p), to);
            sb.Append(string.Format("; parry: {0:0} deg off the {1}'s facing ({2}), {3:0} off the body's ({4})",
                angle, facing, angle <= half ? "in" : "out", bodyAngle, bodyAngle <= half ? "in" : "out"));
            return sb.ToString();
        }

        // A made-up point in front of the eyes, checked against all three reads.
        private static string Probe(float yaw, float pitch, float dist)
        {
            // Upper-case IN makes hits stand out in the probe line.
            string In(bool inside) => inside ? "IN" : "out";

            var p = PlayerOrThrow();
            string eyes = EyeRay(p, out Vector3 eye, out Vector3 look);
            // The yaw is taken relative to the body, not to the head. Pitch is negated because
            // Unity's positive x rotation tips forward downwards. Example: yaw 0, pitch 30, dist 2
            // puts the point 2 m out along the body's heading, 30 degrees above level, from the
            // eye in use.
            Vector3 target = eye + Quaternion.Euler(-pitch, p.cameraControls.eulerAngles.y + yaw, 0f) * Vector3.forward * dist;
            // The point is treated as the centre of an enemy whose feet are 1 m below it, the same
            // half-height HalfHeight assumes by default.
            Vector3 feet = target - Vector3.up;

            string line = DodgeLine(p, out Vector3 from, out Vector3 dir);
            // The probe uses a fixed 1 m dodge distance, printed as "under 1.00 m", rather than
            // any enemy's setting.
            float off = OffLine(from, dir, feet, target);
            float bodyOff = OffLine(p.cameraControls.position, p.cameraControls.forward, feet, target);

            Vector3 bodyEye = p.cameraRoot.position;
            Vector3 bodyLook = p.DirectionLooking(false);
            float gazeAngle = Vector3.Angle(look, target - eye);
            float bodyGazeAngle = Vector3.Angle(bodyLook, target - bodyEye);
            // Passing the target as both feet and centre makes OffLine a plain perpendicular
            // distance from the gaze ray.
            float gazeOff = OffLine(eye, look, target, target);
            float bodyGazeOff = OffLine(bodyEye, bodyLook, target, target);

            Vector3 to = target - p.transform.position;
            to.y = 0f;
            float half = ParryHalf(p);
            string facing = FacingSource(p, out Vector3 flat);
            float cone = Vector3.Angle(flat, to);
            // The body's cone angle is measured the same way for comparison.
            float bodyCone = Vector3.Angle(BodyFlat(p), to);

            return string.Format("probe {0:0} deg right, {1:0} up, {2:0.0} m from the eyes: ", yaw, pitch, dist)
                + string.Format("dodge (under {0:0.00} m) {1} line {2} {3}, body line {4} {5}; ",
                    1f, line, Off(off), In(off < 1f), Off(bodyOff), In(bodyOff < 1f))
                + string.Format("gaze {0} {1:0.0} deg off it ({2}), body {3:0.0} deg ({4}); ",
                    eyes, gazeAngle, Off(gazeOff), bodyGazeAngle, Off(bodyGazeOff))
                + string.Format("parry cone +-{0:0}: {1} {2:0} deg {3}, body {4:0} deg {5}",
                    half, facing, cone, In(cone <= half), bodyCone, In(bodyCone <= half));
        }

        // Turns the fake head onto the nearest enemy, plus the chosen offset.
        private static void Track()
        {
            var p = Gm()?.PlayerScript;
            // Does nothing, without stopping tracking, while there is no player or no enemy within
            // 40 m.
            if (p == null || p.cameraControls == null) return;
            var npc = Nearest(p, 40f);
            if (npc == null) return;

            bool hasHead = HeadPose(p, out Vector3 eye, out Quaternion gaze);
            // Wait for a head pose drawn after the last turn.
            if (hasHead && headFrame < trackAppliedFrame) return;
            // Without a head pose, the direction is measured from the game's eye.
            if (!hasHead) eye = p.cameraRoot.position;

            Vector3 to = Centre(npc.AiAgent) - eye;
            // An enemy centre almost at the eye gives no usable direction, so this frame is
            // skipped.
            if (to.sqrMagnitude < 0.0001f) return;
            to.Normalize();

            float bodyYaw = p.cameraControls.eulerAngles.y;
            // The wanted yaw is relative to the body; DeltaAngle wraps it into -180..180 before
            // the offset is added.
            float yaw = Mathf.DeltaAngle(bodyYaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg) + trackOffset.x;
            float pitch = Mathf.Asin(Mathf.Clamp(to.y, -1f, 1f)) * Mathf.Rad2Deg + trackOffset.y;
            if (hasHead)
            {
                Vector3 look = gaze * Vector3.forward;
                float lookYaw = Mathf.DeltaAngle(bodyYaw, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg);
                float lookPitch = Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg;
                // The gap between the current gaze and the wanted one is added to the existing
                // test yaw, so any remaining error is corrected over later frames. DeltaAngle(0,
                // x) keeps the sum within -180..180.
                HeadRig.TestYaw = Mathf.DeltaAngle(0f, HeadRig.TestYaw + Mathf.DeltaAngle(lookYaw, yaw));
                // TestPitch takes the opposite sign to the upward pitch here, as in the branch
                // without a head, and is clamped to ±80.
                HeadRig.TestPitch = Mathf.Clamp(HeadRig.TestPitch - (pitch - lookPitch), -80f, 80f);
            }
            else
            {
                HeadRig.TestYaw = Mathf.DeltaAngle(0f, yaw);
                HeadRig.TestPitch = Mathf.Clamp(-pitch, -80f, 80f);
            }
            // If the result lands exactly on zero for both angles, the yaw is nudged by 0.01
            // degrees so the pair never equals the all-zero values that "track off" writes.
            if (HeadRig.TestYaw == 0f && HeadRig.TestPitch == 0f)
                HeadRig.TestYaw = 0.01f;
            // Stamped so the next turn waits for a head pose drawn after this one.
            trackAppliedFrame = Time.frameCount;
        }

        // Turns the body so the nearest enemy stands the given degrees right of its facing.
        private static string Face(float right)
        {
            var p = PlayerOrThrow();
            var npc = Nearest(p, 40f);
            if (npc == null) throw new Exception("no enemy within 40 m");
            Vector3 to = npc.transform.position - p.transform.position;
            // Example: body yaw 0 and an enemy's feet at (10,0,10) give a bearing of 45; with
            // right = 20 the turn is 25, after which the enemy stands 20 degrees right of the new
            // facing.
            float turn = Mathf.DeltaAngle(p.cameraControls.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg - right);
            HeadRig.Turn(turn);
            return string.Format("body turned {0:0} deg: {1} {2:0} deg right of its facing", turn, Name(npc.AiAgent), right);
        }

        // Sends a test attack at the player from the given side and reports whether it was parried.
        // With "open" a closed parry window is opened for this one check and closed again after.
        private static string ParryCheck(float right, bool open)
        {
            var p = PlayerOrThrow();
            Unit unit = Gm().PlayerUnit;
            var em = Gm().EquipmentManager;
            Weapon weapon = em != null ? em.CurrentHoldable as Weapon : null;
            if (unit == null || weapon == null) return "no weapon in hand";

            string weaponName = Clean(weapon.name);
            // Only the melee window is checked, since the test attack is a melee one.
            bool wasOpen = weapon.CanParry(MeleeParryTypes.Melee);
            int parries = weapon.currentParries;
            MeleeParryTypes types = weapon.activeParryTypes;
            // A closed window stays closed unless "open" was given.
            if (!wasOpen)
            {
                if (!open) return weaponName + ": parry window closed (\"open\" opens it for one check)";
                WeaponSO definition = weapon.weaponDefinition;
                UnityEngine.Object effect = definition == null ? null
                    : weapon.InAlternativeState ? definition.alternativeParryEffectPrefab : definition.parryEffectPrefab;
                // The weapon is not opened for parrying unless it has a parry effect for its
                // current state.
                if (effect == null) return weaponName + ": parry window closed and no parry effect (a weapon that does not parry)";
                // The window is opened for one melee parry; the saved count and types are put back
                // afterwards.
                weapon.currentParries = 1;
                weapon.activeParryTypes = MeleeParryTypes.Melee;
            }

            // The attack comes from 1.5 m out at the body's yaw plus the given degrees, 1 m up
            // from the player unit.
            Vector3 attack = unit.transform.position
                + Quaternion.Euler(0f, p.cameraControls.eulerAngles.y + right, 0f) * Vector3.forward * 1.5f
                + Vector3.up;
            bool parried;
            try
            {
                // This goes through the game's parry method, so it passes through the patched cone
                // and, in test mode, through the log hooks.
                parried = unit.TryParryWithWeapon(attack, MeleeParryTypes.Melee, null);
            }
            finally
            {
                // A window opened here is restored in finally, so it closes even if the game's
                // check throws.
                if (!wasOpen)
                {
                    weapon.currentParries = parries;
                    weapon.activeParryTypes = types;
                }
            }

            // Flattened like the game's cone, so the printed angles are the ones the cone
            // compares.
            Vector3 to = attack - unit.transform.position;
            to.y = 0f;
            string facing = FacingSource(p, out Vector3 flat);
            return string.Format("attack {0:0} deg right of the body on {1} ({2}): ", right, weaponName,
                    wasOpen ? "its parry window open" : "window opened for this check")
                + string.Format("{0:0} deg off the {1}'s facing, {2:0} off the body's; ",
                    Vector3.Angle(flat, to), facing, Vector3.Angle(BodyFlat(p), to))
                + string.Format("cone +-{0:0}: {1}", weapon.ParryAngle * 0.5f, parried ? "parried" : "not parried");
        }

        private static void KeepAlive()
        {
            // A dead player is left dead; only a living one is topped up.
            var unit = Gm()?.PlayerUnit;
            if (unit == null || unit.Stats == null || !unit.IsAlive) return;
            // Tops the player's health back up to its maximum.
            float max = unit.Stats.GetAttribute(EntityAttributes.Max_Health);
            // Health is written only when it is below a positive maximum.
            if (max > 0f && unit.GetCurrentHealth() < max)
                unit.Stats.SetStatus(EntityAttributes.Health, max, false);
        }

        // ---------------------------------------------------------------------
        // Test logs, patched in only in test mode.

        // After the first failure nothing more is written, so a faulty log cannot flood the output.
        private static bool logsFailed;

        /// <summary>
        /// Only the first failure is written; logsFailed then silences every test log for the
        /// session.
        /// </summary>
        private static void LogFailed(Exception e)
        {
            if (logsFailed) return;
            logsFailed = true;
            Plugin.Log.LogWarning("[enemyreact] test log failed, no more of them: " + e);
        }

        /// <summary>
        /// Each modifier's dodge timer at its last logged dodge, keyed by instance id.
        /// </summary>
        private static readonly Dictionary<int, float> dodgeLogged = new Dictionary<int, float>();
        /// <summary>
        /// Each agent's last looked-at verdict, used both for change-only logging and for the
        /// report's "last check".
        /// </summary>
        private static readonly Dictionary<int, bool> lookLogged = new Dictionary<int, bool>();
        /// <summary>
        /// A shared buffer for LooksAt, which allows ten hits per cast.
        /// </summary>
        private static readonly RaycastHit[] rayHits = new RaycastHit[10];

        // Postfix: a dodge the enemy just chose, checked against the aim line.
        private static void LogDodge(AIVelocityModifier __instance, AiAgent agent, bool __result)
        {
            // Harmony fills __instance and __result, and fills agent from the original method's
            // parameter of the same name.
            if (logsFailed) return;
            try { DodgeLog(__instance, agent, __result); } catch (Exception e) { LogFailed(e); }
        }

        private static void DodgeLog(AIVelocityModifier mod, AiAgent agent, bool dodging)
        {
            // One line per dodge: the dodge timer holds its value while the same dodge is answered again.
            if (!dodging || !mod.isDodging || agent == null) return;
            int id = mod.GetInstanceID();
            // Example: a dodge logged with a timer of 0.4 that is answered again at 0.4 is
            // skipped; the next dodge, with a different timer, is logged.
            if (dodgeLogged.TryGetValue(id, out float last) && last == mod.dodgeTimer) return;
            dodgeLogged[id] = mod.dodgeTimer;

            var p = Gm()?.PlayerScript;
            if (p == null) return;
            Vector3 start = agent.transform.position, aim = Centre(agent);
            string line = DodgeLine(p, out Vector3 dodgeFrom, out Vector3 dodgeDir);
            // Measured at the moment of the dodge, with the same feet-and-centre rule the report
            // uses.
            float off = OffLine(dodgeFrom, dodgeDir, start, aim);
            float bodyOff = OffLine(p.cameraControls.position, p.cameraControls.forward, start, aim);
            Plugin.Log.LogInfo(
                $"[enemyreact] dodge: {Name(agent)} sidesteps after {mod.timeUntilAimDodge:0.00} s in the aim line; " +
                $"{Off(off)} off the {line}'s line (aim {Dir(p, dodgeDir)}), {Off(bodyOff)} off the body's (under {mod.distanceToAimDodge:0.00} m dodges); " +
                "it is " + Dir(p, aim - dodgeFrom) + " of the aim's start.");
        }

        // Postfix: the game's looked-at verdict, logged when it changes, with the angles of our
        // ray and of the body's.
        private static void LogLook(AiAgent __instance, bool __result)
        {
            if (logsFailed) return;
            try { LookLog(__instance, __result); } catch (Exception e) { LogFailed(e); }
        }

        private static void LookLog(AiAgent agent, bool looked)
        {
            int id = agent.GetInstanceID();
            // The first verdict per agent is always logged; later ones only when they flip.
            if (lookLogged.TryGetValue(id, out bool was) && was == looked) return;
            lookLogged[id] = looked;
            var p = Gm()?.PlayerScript;
            if (p == null) return;
            Vector3 centre = Centre(agent);
            string eyes = EyeRay(p, out Vector3 origin, out Vector3 gaze);
            // The angle between the gaze and the enemy's centre; the game's own rule for its
            // verdict is not restated here.
            float angle = Vector3.Angle(gaze, centre - origin);
            float bodyAngle = Vector3.Angle(p.DirectionLooking(false), centre - p.cameraRoot.position);
            Plugin.Log.LogInfo(
                "[enemyreact] look: " + Name(agent) + " " + (looked ? "looked at" : "not looked at") + " by the " + eyes + ": " +
                $"its centre {angle:0} deg off the {eyes}'s gaze, {bodyAngle:0} deg off the body's facing.");
        }

        // Prefix: the attack's angle off our facing and the body's, handed to the postfix.
        private static void ParryBefore(Unit __instance, Vector3 attackingPosition, MeleeParryTypes parryType,
            Unit attackingUnit, out string __state)
        {
            // A null state tells ParryAfter to write nothing; Harmony carries __state from this
            // prefix to the postfix.
            __state = null;
            if (logsFailed) return;
            try { __state = ParryLog(__instance, attackingPosition, parryType, attackingUnit); }
            catch (Exception e) { LogFailed(e); }
        }

        private static string ParryLog(Unit unit, Vector3 attackingPosition, MeleeParryTypes parryType, Unit attackingUnit)
        {
            var gm = Gm();
            var p = gm?.PlayerScript;
            // Only attacks on the player are described, and only while the held weapon's window is
            // open for this parry type.
            if (!unit.isPlayer || p == null || gm.EquipmentManager == null) return null;
            if (!(gm.EquipmentManager.CurrentHoldable is Weapon weapon) || !weapon.CanParry(parryType)) return null;

            Vector3 to = attackingPosition - unit.transform.position;
            to.y = 0f;
            string facing = FacingSource(p, out Vector3 flat);
            float angle = Vector3.Angle(flat, to);
            float bodyAngle = Vector3.Angle(BodyFlat(p), to);
            // An attacker is named unless it is missing or is the player itself.
            string by = attackingUnit != null && attackingUnit != unit ? " by " + Name(attackingUnit) : "";
            return string.Format("{0} attack{1} {2:0} deg off the {3}'s facing, {4:0} deg off the body's; ",
                    parryType, by, angle, facing, bodyAngle)
                + string.Format("cone +-{0:0} deg ({1})", weapon.ParryAngle * 0.5f, Clean(weapon.name));
        }

        // Postfix: the game's verdict on the attack the prefix described.
        private static void ParryAfter(bool __result, string __state)
        {
            // Attacks the prefix skipped leave the state null and produce no line.
            if (__state != null)
                Plugin.Log.LogInfo("[enemyreact] parry: " + __state + ": " + (__result ? "parried" : "not parried") + ".");
        }
    }
}
