/*
 * Runs xUnit checks against one live game instance shared through the "game" collection. Each
 * check poses the head and hands through OpenVRStandIn, issues console commands through
 * DevCommands.RunLine, steps frames with Game.Frames, and then reads cameras, the player
 * rigidbody, named overlay objects and the game log. Because the game persists between checks,
 * every check puts back what it changed (head pose, turn, locks, config values, health, spectator
 * format) in its finally block, so the next check starts from the standing pose.
 */
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using SulfurVR.Dev;
using SulfurVR.VR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Valve.VR;
using Xunit;

namespace SulfurVR.Tests
{
    /// <summary>
    /// Checks in one xUnit collection share the Game fixture and never run in parallel, which the
    /// shared player and static pose state depend on.
    /// </summary>
    [Collection("game")]
    public sealed class VRTests
    {
        readonly Game game;
        public VRTests(Game game) => this.game = game;

        /// <summary>
        /// The neutral head pose. With the default recenter, a head at this height puts the camera
        /// at the 1.6 m standing eye, so a head at 1.5 m gives 1.4 m.
        /// </summary>
        static readonly Vector3 Stand = new Vector3(0f, 1.7f, 0f);
        static string Run(string line) => DevCommands.RunLine(line);
        static float Angle(Quaternion a, Quaternion b) => Quaternion.Angle(a, b);
        /// <summary>
        /// The pose stays in place after the call, so each check must reset it. The two frames let
        /// the rig read the new pose before anything is asserted.
        /// </summary>
        static void Head(Vector3 pos, Quaternion rot) { OpenVRStandIn.Head.Set(pos, rot); Game.Frames(2); }
        /// <summary>
        /// Inactive objects are included so that activeSelf can be asserted false. First throws if
        /// no object of that name exists.
        /// </summary>
        static GameObject Part(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(t => t.name == name).gameObject;

        [Fact]
        public void HeadPoseDrivesTheViewRecenterAndTurn()
        {
            var p = game.Manager.PlayerScript;
            var cam = p.playerCamera.transform;
            // Saved so that the turn command can be checked as an offset from the starting yaw.
            float yaw = p.playerCamController.GetCurrentYAngle();
            try
            {
                Assert.Equal(0.03f, p.playerCamera.nearClipPlane);
                Assert.False(p.weaponCamera.enabled);
                // The head is 20 cm low and rotated. The camera must follow both, within half a
                // degree.
                Head(new Vector3(0f, 1.5f, 0f), Quaternion.Euler(-10f, 30f, 0f));
                Assert.Equal(1.4f, cam.position.y, 2);   // the stand eye 1.6 m, 20 cm lower
                Assert.True(Angle(Quaternion.Euler(-10f, 30f, 0f), cam.rotation) < 0.5f);

                // Recenter takes the current head pose as the new reference. The 1.5 m head now
                // maps to the 1.6 m eye, and only the heading is removed.
                Run("recenter");
                Game.Frames(2);
                Assert.Equal(1.6f, cam.position.y, 2);
                Assert.True(Angle(Quaternion.Euler(-10f, 0f, 0f), cam.rotation) < 0.5f); // heading zeroed, pitch kept

                // Turning adds to the controller's yaw, and the camera then shows that yaw plus
                // the recentered head: 0 + 45 = 45 degrees.
                Run("turn 45");
                Game.Frames(2);
                Assert.Equal(yaw + 45f, p.playerCamController.GetCurrentYAngle(), 1);
                Assert.True(Angle(Quaternion.Euler(-10f, 45f, 0f), cam.rotation) < 0.5f);
            }
            finally
            {
                // The order matters: undo the turn, return the head to Stand, then recenter.
                // Recentering first would keep the lowered head as the reference for later checks.
                Run("turn -45");
                Head(Stand, Quaternion.identity);
                Run("recenter");
                Game.Frames(2);
            }
        }

        // The level's wall is 1.2 m behind the spawn, its 20 cm step 0.6 m to the left.
        [Fact]
        public void BodyFollowsALeanButNotIntoTheWallOrUpTheStep()
        {
            var p = game.Manager.PlayerScript;
            var rb = p.movement.GetComponent<Rigidbody>();
            var start = rb.position;
            try
            {
                // A 30 cm lean to the right. After 60 frames the rigidbody has followed the full
                // 30 cm, so the camera stays at the unit's eye position.
                Head(Stand + new Vector3(0.3f, 0f, 0f), Quaternion.identity);
                Game.Frames(60);
                Assert.Equal(start.x + 0.3f, rb.position.x, 2);
                Assert.Equal(start.x + 0.3f, p.playerCamera.transform.position.x, 2);
                Assert.True(Vector3.Distance(p.playerCamera.transform.position, game.Manager.PlayerUnit.EyesPosition) < 0.01f);

                // The head leans 1.35 m back, past the wall at 1.2 m. The body stops between -0.9
                // and -0.8, and the head, now outside the body, fades the view fully.
                Head(Stand + new Vector3(0f, 0f, -1.35f), Quaternion.identity);
                Game.Frames(60);
                Assert.InRange(rb.position.z, -0.9f, -0.8f);
                Assert.Equal(1f, BodyFollow.ViewFade, 2);
                Assert.True(Part("SulfurVR Fade").activeSelf);

                // An 80 cm lean left passes the 20 cm step at 0.6 m. The body stops short without
                // rising, and headbody gives the reason.
                Head(Stand + new Vector3(-0.8f, 0f, 0f), Quaternion.identity);
                Game.Frames(60);
                Assert.InRange(rb.position.x, -0.65f, -0.4f);
                Assert.Equal(start.y, rb.position.y, 3);
                Assert.Contains("blocked by a step up", Run("headbody"));
            }
            finally
            {
                Head(Stand, Quaternion.identity);
                Game.Frames(60);
            }
            // This runs only if the block above passed. It confirms the body follows the head back
            // to its start.
            Assert.Equal(start.x, rb.position.x, 2);
        }

        // Movement locked: the body stays, and a lean 30-50 cm past its side fades the view.
        [Theory]
        [InlineData(0.6f, 0f)]
        [InlineData(0.9f, 1f)]
        public void ALeanPastAStuckBodyFadesTheView(float lean, float fade)
        {
            // With movement locked, the rigidbody must not move at all. The 0.6 m lean gives no
            // fade, while 0.9 m gives full fade.
            var rb = game.Manager.PlayerScript.movement.GetComponent<Rigidbody>();
            var start = rb.position;
            game.Manager.locks.Add(GameManager.PlayerLocks.Movement);
            try
            {
                Head(Stand + new Vector3(lean, 0f, 0f), Quaternion.identity);
                Game.Frames(20);
                Assert.Equal(start, rb.position);
                Assert.Equal(fade, BodyFollow.ViewFade, 2);
                Assert.Equal(fade > 0f, Part("SulfurVR Fade").activeSelf);
            }
            finally
            {
                Head(Stand, Quaternion.identity);
                Game.Frames(30);
                // The lock is lifted only after the head has returned and 30 frames have passed,
                // so the body does not chase the lean.
                game.Manager.locks.Remove(GameManager.PlayerLocks.Movement);
            }
        }

        /// <summary>
        /// Full effects show the red ring and buzz both controllers. Reduced shows neither.
        /// </summary>
        [Theory]
        [InlineData(EffectsLevel.Full, true)]
        [InlineData(EffectsLevel.Reduced, false)]
        public void AHitFlashesTheRedRingAndBuzzesBothHands(EffectsLevel level, bool flash)
        {
            var unit = game.Manager.PlayerUnit;
            var was = VRConfig.ScreenEffects.Value;
            VRConfig.ScreenEffects.Value = level;
            // Haptic pulses from before the hit are skipped by this count. Only pulses lasting
            // 0.08 s are matched, and Distinct counts each hand once however often it buzzed.
            int pulses = OpenVRStandIn.Haptics.Count;
            try
            {
                unit.TakeDamage(10f, null);
                Game.Frames(2);
                Assert.Equal(flash, Part("SulfurVR Hurt").activeSelf);
                var buzz = OpenVRStandIn.Haptics.Skip(pulses).Where(h => Mathf.Approximately(h.Duration, 0.08f)).Select(h => h.Hand).ToList();
                Assert.Equal(flash ? 2 : 0, buzz.Distinct().Count());
            }
            finally
            {
                VRConfig.ScreenEffects.Value = was;
                // Health is restored to its maximum, and 60 frames let the hit effects settle
                // before the next check.
                unit.Stats.SetStatus(EntityAttributes.Health, unit.Stats.GetAttribute(EntityAttributes.Max_Health), false);
                Game.Frames(60);
            }
        }

        [Fact]
        public void TheVignetteNarrowsToTheLevelsHole()
        {
            var was = VRConfig.Vignette.Value;
            try
            {
                // Strength 1 at Medium is expected to size the ring to 10 × tan 36°, about 7.27,
                // compared to one decimal.
                Run("vignette 1 Medium");
                Game.Frames(80);
                var ring = Part("SulfurVR Vignette");
                Assert.True(ring.activeSelf);
                Assert.Equal(10f * Mathf.Tan(36f * Mathf.Deg2Rad), ring.transform.localScale.x, 1);
            }
            finally
            {
                VRConfig.Vignette.Value = was;
                // The config is restored, and the long wait lets the ring go inactive, which is
                // asserted after the block.
                Game.Frames(450);
            }
            Assert.False(Part("SulfurVR Vignette").activeSelf);
        }

        [Fact]
        public void TheGamesFlatHurtEffectsStayMuted()
        {
            var unit = game.Manager.PlayerUnit;
            var fx = FullscreenEffects.instance;
            try
            {
                unit.TakeDamage(10f, null);
                Game.Frames(1);
                // After a hit, the game's own hurt, low-health and overlay effects must all be
                // muted, and the player's hurt effect weight must stay at zero.
                Assert.True(fx.hurtEffect.mute && fx.lowHealthEffect.mute && fx.overlayColorEffect.mute);
                Assert.Equal(0f, game.Manager.PlayerScript.hurtEffect.weight);
            }
            finally
            {
                unit.Stats.SetStatus(EntityAttributes.Health, unit.Stats.GetAttribute(EntityAttributes.Max_Health), false);
                Game.Frames(60);
            }
        }

        // The enemy stands to the right; the body faces ahead, the head and the gun face the enemy.
        // Then it comes in at the Dirk in hand: a strike just before its attack parries it.
        [Fact]
        public void EnemiesReactToTheBarrelAndTheHeadNotTheBody()
        {
            var gm = game.Manager;
            var unit = gm.PlayerUnit;
            Npc npc = null;
            try
            {
                // The head and the gun both face right (yaw 90), and the barrel is pitched 40
                // degrees down, while the body keeps facing ahead.
                Head(Stand, Quaternion.Euler(0f, 90f, 0f));
                OpenVRStandIn.Right.Set(new Vector3(0.2f, 1.4f, 0.3f), Quaternion.Euler(-40f, 90f, 0f));
                Run("enemyreact spawn");
                npc = gm.aliveNpcs.Last();
                // The enemy is held in place so that any dodge comes from the aim rather than from
                // its pathing.
                npc.AiAgent.navMeshAgent.isStopped = true;
                var mod = npc.AiAgent.navMeshAgent.velocityModifier;
                bool dodged = false;
                // Polls up to 120 frames and stops at the first frame the velocity modifier
                // reports a dodge.
                for (int i = 0; i < 120 && !dodged; i++) { Game.Frames(1); dodged = mod.isDodging; }
                Assert.True(dodged);
                Assert.True(npc.AiAgent.playerLooking);

                // It comes in while the head looks away; the head turns to it and the Dirk strikes just
                // before it attacks: parried by the head's facing, the body turned away.
                Run("equip MeleeWeapon");
                OpenVRStandIn.Right.Set(new Vector3(0.2f, 1.2f, 0.3f), Quaternion.Euler(-80f, 0f, 0f));   // the blade up, off its line
                // The head faces away (yaw -90), so the head is not looking at the enemy while it
                // approaches.
                Head(Stand, Quaternion.Euler(0f, -90f, 0f));
                npc.AiAgent.navMeshAgent.isStopped = false;
                float hp = unit.GetCurrentHealth();
                float Away() => Vector3.Distance(npc.transform.position, unit.transform.position);
                // Waits up to 400 frames for the enemy to close to 3 m, then turns the head toward
                // it on the flat plane only.
                for (int i = 0; i < 400 && Away() > 3f; i++) Game.Frames(1);
                Vector3 to = npc.transform.position - unit.transform.position;
                Head(Stand, Quaternion.LookRotation(new Vector3(to.x, 0f, to.z)));
                for (int i = 0; i < 100 && Away() > 2.3f; i++) Game.Frames(1);
                // The fire axis is held for three frames and then released, giving a single strike
                // as the enemy closes inside 2.3 m.
                OpenVRStandIn.Axes["/actions/main/in/fire"] = new Vector2(1f, 0f);
                Game.Frames(3);
                OpenVRStandIn.Axes["/actions/main/in/fire"] = Vector2.zero;
                Game.Frames(40);
                // Unchanged health and the log line together show the attack was parried by the
                // head's facing, within the ±60 degree cone, while the body faced elsewhere.
                Assert.Equal(hp, unit.GetCurrentHealth());
                Assert.Matches(@"\[enemyreact\] parry: Melee attack by GoblinSpearman \d deg off the head's facing, \d+ deg off the body's; cone \+-60 deg \(Dirk\): parried\.", game.Log);
            }
            finally
            {
                // The large damage removes the enemy so it cannot act in later checks.
                if (npc != null) npc.TakeDamage(1e9f, null);
                Run("equip Weapon1");
                unit.Stats.SetStatus(EntityAttributes.Health, unit.Stats.GetAttribute(EntityAttributes.Max_Health), false);
                OpenVRStandIn.Right.Set(new Vector3(0.2f, 1.4f, 0.3f), Quaternion.identity);   // the hand keeps its last pose when untracked
                Game.Frames(2);
                // Marking the hand disconnected and untracked after setting its pose leaves that
                // pose in place for later checks.
                OpenVRStandIn.Right.Connected = OpenVRStandIn.Right.Tracked = false;
                Head(Stand, Quaternion.identity);
                Game.Frames(200);
            }
        }

        // The level's ladder, body 135 deg off it, head and stick toward it: the flat game's reading goes down.
        [Fact]
        public void LaddersClimbWhereTheHeadPushesTheStick()
        {
            var p = game.Manager.PlayerScript;
            var start = p.transform.position;
            float yaw = p.playerCamController.GetCurrentYAngle();
            try
            {
                // Runs the scripted ladder approach with the body 135 degrees off the ladder. The
                // log must report a climb.
                Run("ladder test 135 1");
                Game.Frames(220);
                Assert.Contains("[ladder] reached Ladder", game.Log);
                Assert.Matches(@"\[ladder\] test \d+ result: CLIMBED.*head 135 deg off the body", game.Log);
            }
            finally
            {
                // Teleporting back and restoring the yaw must leave the player off the ladder and
                // exactly at the start position.
                game.Manager.PlayerUnit.TeleportTo(start);
                p.playerCamController.SetRotationAngles(0f, yaw);
                Game.Frames(30);
            }
            Assert.False(p.isUsingLadder);
            Assert.Equal(start, p.transform.position);
        }

        [Fact]
        public void F8TogglesTheSpectatorCameraOnTheHead()
        {
            var kb = Keyboard.current;
            // Queues a keyboard state with F8 down, then an empty state, with one frame after
            // each, so the key's press and release are both seen.
            void F8() { InputSystem.QueueStateEvent(kb, new KeyboardState(Key.F8)); Game.Frames(1); InputSystem.QueueStateEvent(kb, new KeyboardState()); Game.Frames(1); }
            try
            {
                F8();
                Assert.True(SpectatorView.On);
                // When on, the spectator camera draws at depth 200 from the head position, and the
                // desktop mirror of the headset is switched off.
                Assert.Equal(200f, SpectatorView.Camera.depth);
                Assert.True(SpectatorView.Camera.enabled);
                Assert.False(UnityEngine.XR.XRSettings.showDeviceView);
                Assert.True(Vector3.Distance(HeadRig.HeadWorldPosition, SpectatorView.Camera.transform.position) < 0.01f);
                F8();
                Assert.False(SpectatorView.On);
                Assert.False(SpectatorView.Camera.enabled);
                Assert.True(UnityEngine.XR.XRSettings.showDeviceView);
                // Choosing portrait while the view is off must not enable the bar-clearing camera.
                Run("spectator format portrait");
                Assert.False(SpectatorView.ClearCamera.enabled);
            }
            finally { Run("spectator format landscape"); Run("spectator off"); }
        }

        [Theory]
        [InlineData("landscape", 1f, 76f, 0f, false)]
        [InlineData("portrait", 0.5625f / (16f / 9f), 76f, 0f, true)]
        [InlineData("portraitturned", 1f, 47.4f, 90f, false)]
        public void SpectatorFormatsFitTheWindow(string format, float width, float fov, float roll, bool bars)
        {
            try
            {
                Run("spectator on");
                Run("spectator format " + format);
                Game.Frames(2);
                var c = SpectatorView.Camera;
                Assert.Equal(width, c.rect.width, 2);
                Assert.Equal(0.5f, c.rect.center.x, 2);
                Assert.Equal(fov, c.fieldOfView, 1);
                Assert.Equal(roll, c.transform.eulerAngles.z, 1);
                Assert.Equal(bars, SpectatorView.ClearCamera.enabled);
            }
            finally
            {
                // Returns to landscape before switching off, so the next check starts from the
                // default format.
                Run("spectator format landscape");
                Run("spectator off");
            }
        }
    }
}
