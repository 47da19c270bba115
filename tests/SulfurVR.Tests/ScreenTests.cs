using System.Linq;
using PerfectRandom.Sulfur.Core;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.UI;
using SulfurVR.VR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Valve.VR;
using Xunit;

namespace SulfurVR.Tests
{
    // What the screen shows: Cinema, ComfortPatches, CleanFrame, DepthBacking + HudDepth.
    [Collection("game")]
    public sealed class ScreenTests : System.IDisposable
    {
        /// <summary>
        /// The game instance that xUnit passes in for the "game" collection; its Manager and Log
        /// are read by every test.
        /// </summary>
        readonly Game game;
        public ScreenTests(Game game) => this.game = game;

        /// <summary>
        /// Returns the command's reply text, which the tests match with Contains, StartsWith or
        /// Equal.
        /// </summary>
        static string Run(string line) => DevCommands.RunLine(line);
        /// <summary>
        /// Includes inactive objects so hidden parts such as the cinema screen can be found. The
        /// search is unsorted, so with two objects of the same name either may come back, and First
        /// throws if none matches.
        /// </summary>
        static GameObject Part(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(t => t.name == name).gameObject;
        // Both controllers in front of the head, the weapon hand (right) holding the gun.
        static void Hands()
        {
            // The offsets are in world axes, not turned with the head: 0.2 to each side, 0.3 down
            // and 0.35 along +Z from the head position.
            var h = OpenVRStandIn.Head.Position;
            OpenVRStandIn.Right.Set(h + new Vector3(0.2f, -0.3f, 0.35f), Quaternion.identity);
            OpenVRStandIn.Left.Set(h + new Vector3(-0.2f, -0.3f, 0.35f), Quaternion.identity);
            Game.Frames(5);
        }

        public void Dispose()
        {
            OpenVRStandIn.Right.Connected = OpenVRStandIn.Right.Tracked = false;
            OpenVRStandIn.Left.Connected = OpenVRStandIn.Left.Tracked = false;
            Game.Frames(3);
        }

        // Entering the caves plays their cutscene on the cinema screen; `skip` ends it and gives the
        // camera back. Then the game brings the amulet out and it speaks: the free grip takes its "Leave".
        // Setting off: no screen, the cutscene camera keeps its own view.
        [Fact]
        public void EnteringTheCavesPlaysItsCutsceneOnTheScreenThenTheAmuletSpeaks()
        {
            var gm = game.Manager;
            var screen = Part("SulfurVR Cinema Screen");
            // The bench command for the place, then a press of the VR interact action, with frames
            // between so each step can take effect.
            void Enter(string where) { Run("bench " + where); Game.Frames(3); Run("vrpress interact"); Game.Frames(10); }
            try
            {
                Enter("caves");
                // Kept now because the game's current camera changes once the cutscene ends, and
                // the later asserts must look at this same camera.
                var cam = gm.currentCamera;
                Assert.True(Cinema.Active);
                Assert.Same(Cinema.Theater, HeadRig.RenderCamera);
                Assert.True(Cinema.Theater.enabled && screen.activeSelf);
                // The cutscene camera renders into the screen's texture and not to either eye,
                // which is what keeps the player's own view steady.
                Assert.Same(screen.GetComponent<MeshRenderer>().sharedMaterial.mainTexture, cam.targetTexture);
                Assert.Equal(StereoTargetEyeMask.None, cam.stereoTargetEye);
                Assert.Equal(Cinema.PanelPosition, VRUI.Panel.position);

                // Exactly one cinematic must have been running.
                Assert.Contains("1 cinematic(s) skipped", Run("skip"));
                Game.Frames(2);
                Assert.False(Cinema.Active);
                Assert.Null(cam.targetTexture);
                Assert.Equal(StereoTargetEyeMask.Both, cam.stereoTargetEye);
                Assert.False(screen.activeSelf);
                Assert.Same(gm.PlayerScript.playerCamera, HeadRig.RenderCamera);

                // Sixty frames give the amulet time to come out and open its choices.
                Game.Frames(60);
                var dc = gm.PlayerScript.dialogController;
                Assert.True(dc.InChoices);
                // The labels are read in the order of the cachedButtons keys, so the order of the
                // two choices is part of the check.
                Assert.Equal(new[] { "Take me back to the church", "Leave" }, dc.cachedButtons.Keys.Select(b => b.GetComponentInChildren<TMPro.TMP_Text>().text));
                // Held for three frames and then released; the log entry names L1 as the hand that
                // took "Leave".
                OpenVRStandIn.Buttons["/actions/main/in/gripleft"] = true;
                Game.Frames(3);
                OpenVRStandIn.Buttons.Clear();
                Game.Frames(30);
                Assert.Contains("[amulet] choice \"Leave\" taken by L1", game.Log);
                Assert.False(gm.EquipmentManager.IsAmuletSelected);
                Assert.Equal(GameState.Playing, gm.gameState);

                // With the screen setting off the cutscene still runs, but its camera gets no
                // target texture and Cinema stays inactive.
                VRConfig.CinemaScreen.Value = false;
                Enter("caves");
                Assert.Equal(GameState.Cutscene, gm.gameState);
                Assert.False(Cinema.Active);
                Assert.Null(gm.currentCamera.targetTexture);
            }
            finally
            {
                // The setting is put back first, then the second cutscene is skipped, the amulet's
                // choice is taken with the same grip, and the hub is entered, so the game is back
                // in play whether or not an assert above failed.
                VRConfig.CinemaScreen.Value = true;
                Run("skip");
                Game.Frames(60);
                OpenVRStandIn.Buttons["/actions/main/in/gripleft"] = true;
                Game.Frames(3);
                OpenVRStandIn.Buttons.Clear();
                Enter("hub");
                Game.Frames(30);
            }
            // These checks run only after the finally block, so they confirm that the restore
            // itself worked.
            Assert.Equal(WorldEnvironmentIds.Church, gm.currentEnvironment.id);
            Assert.Equal(GameState.Playing, gm.gameState);
        }

        // The weapon pass stays off; the game's wish to hide the held item is kept and obeyed.
        [Fact]
        public void TheWeaponPassStaysOffAndTheGamesHideIsObeyed()
        {
            var em = game.Manager.PlayerScript.equipmentManager;
            // Saved so the finally block can restore the player's aim helper.
            var aim = VRConfig.AimHelp.Value;
            VRConfig.AimHelp.Value = AimHelper.Dot;
            var dot = Part("SulfurVR Aim Dot");
            try
            {
                Hands();
                // The free palm onto the gun's front, then its grip held.
                HandRig.SupportPoint(out var front, out _);
                HandRig.Palm(true, out var palm);
                OpenVRStandIn.Left.Set(OpenVRStandIn.Left.Position + front - palm, Quaternion.identity);
                em.weaponRenderingDisabled = false;   // the game turns its pass on behind the setter
                Game.Frames(2);
                OpenVRStandIn.Buttons["/actions/main/in/gripleft"] = true;
                Game.Frames(3);
                // The mod has switched the pass off again within the three frames the grip was
                // held.
                Assert.True(em.weaponRenderingDisabled);
                Assert.True(dot.activeSelf && TwoHand.Holding);

                em.SetWeaponRenderingDisabled(true);  // the game hides the held item (a flashback)
                Game.Frames(3);
                // The game's request is recorded, and in response the aim dot hides and the
                // two-hand hold ends.
                Assert.True(ComfortPatches.GameHidesHeld(em));
                Assert.False(dot.activeSelf || TwoHand.Holding);
                Assert.StartsWith("held item hidden by the game", Run("heldhide"));

                em.SetWeaponRenderingDisabled(false); // and shows it again
                Game.Frames(3);
                Assert.False(ComfortPatches.GameHidesHeld(em));
                // The game's "show" is obeyed for the item while the weapon pass stays off.
                Assert.True(em.weaponRenderingDisabled && dot.activeSelf);
                Assert.Equal("held item shown, weapon pass off", Run("heldhide"));
                Assert.Contains("[twohand] let go of the gun (the game hides the gun", game.Log);
            }
            finally
            {
                OpenVRStandIn.Buttons.Clear();
                VRConfig.AimHelp.Value = aim;
                Game.Frames(3);
            }
        }

        // The clean-frame key hides the aim dot, the hints and the loot lines, and keeps the hands.
        [Fact]
        public void TheCleanFrameKeyHidesThePlayHud()
        {
            // Saved for the finally block, as in the weapon test.
            var aim = VRConfig.AimHelp.Value;
            VRConfig.AimHelp.Value = AimHelper.Dot;
            var dot = Part("SulfurVR Aim Dot");
            var feed = BodyHud.Instance.Feed;
            // A press and release: one frame with F2 down, then an empty keyboard state, then 30
            // frames for the switch to settle.
            void F2() { InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(Key.F2)); Game.Frames(1);
                InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState()); Game.Frames(30); }
            try
            {
                Hands();
                // A loot line and a hint are put up so the clean frame has something to hide.
                Run("ammohud loot Ammo_9mm");
                Run("controls hint throw");
                Game.Frames(3);
                Assert.True(dot.activeSelf && feed.Root.gameObject.activeSelf);

                F2();
                Assert.True(CleanFrame.On);
                Assert.Contains("Clean frame ON (hotkey F2)", game.Log);
                Assert.False(dot.activeSelf || feed.Root.gameObject.activeSelf);
                Assert.Equal("clean frame", feed.HiddenWhy);
                Assert.Contains("[hints] throw over (the game left play)", game.Log);
                Assert.Contains("showing nothing", Run("controls state"));
                // The hands are not part of the hidden HUD: the gun stays held and the free glove
                // stays visible.
                Assert.True(HandRig.HoldsGun && HandRig.FreeGlove.Renderer.gameObject.activeInHierarchy);

                F2();
                Assert.False(CleanFrame.On);
                Assert.Contains("Clean frame OFF (hotkey F2)", game.Log);
                Assert.True(dot.activeSelf && feed.Root.gameObject.activeSelf);
            }
            finally
            {
                // Turned off directly in case an assert failed while the clean frame was on.
                CleanFrame.Switch(false, "test");
                VRConfig.AimHelp.Value = aim;
                Game.Frames(400);   // the loot line runs out
            }
        }

        // Each wrist-HUD rect has a depth backing that follows it and turns off with it;
        // huddepth reports them and holds the ammo card's spot.
        [Fact]
        public void WristHudRectsAreDepthBacked()
        {
            try
            {
                Hands();
                Game.Frames(100);   // the rosary (its plaque and rank tag) builds once the free glove exists
                Run("ammohud loot Ammo_9mm");
                Game.Frames(3);
                // Includes inactive objects because the backings of closed canvases are expected
                // to be off.
                var backs = Object.FindObjectsByType<DepthBacking>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                bool On(string parent) => backs.Any(b => b.transform.parent.name == parent && b.On);
                // Every one of these five parents must have a backing, and other backings may
                // exist besides them.
                Assert.Superset(new[] { "Plate", "SulfurVR Weapon Card", "SulfurVR Loot Feed", "Plaque", "Rank" }.ToHashSet(),
                    backs.Select(b => b.transform.parent.name).ToHashSet());
                Assert.True(On("Plate") && On("SulfurVR Weapon Card") && On("SulfurVR Loot Feed"));
                Assert.False(On("Plaque") || On("Rank"));   // hidden with their (closed) canvases
                var plate = WristGear.Plate.rect;
                // Single also checks that the plate has exactly one backing.
                var back = backs.Single(b => b.transform.parent == WristGear.Plate).transform;
                // The backing sits at the rect's lower-left corner, 12 units in front along z, and
                // is scaled to the rect's size: a 200 by 80 rect with xMin -100 and yMin -40 gives
                // position (-100, -40, 12) and scale (200, 80, 1).
                Assert.Equal(new Vector3(plate.xMin, plate.yMin, 12f), back.localPosition);
                Assert.Equal(new Vector3(plate.width, plate.height, 1f), back.localScale);
                var r = Run("huddepth");
                Assert.Contains("ammo card: shown", r);
                Assert.Contains("backing on", r);
                Assert.Contains("bracer plate: backing on | loot lines: 1 backed", r);

                // Holding the spot is reported by ammohud, and releasing it clears that report.
                Assert.StartsWith("ammo card spot held", Run("huddepth hold"));
                Assert.Contains("spot held (huddepth hold)", Run("ammohud"));
                Assert.StartsWith("ammo card spot released", Run("huddepth release"));
                Assert.DoesNotContain("spot held", Run("ammohud"));

                Run("vrmenu");   // a menu hides the card and the loot lines: their backings go off
                Game.Frames(3);
                Assert.False(On("SulfurVR Weapon Card") || On("SulfurVR Loot Feed"));
            }
            finally
            {
                // Cleared directly in case an assert failed before "huddepth release" ran.
                WeaponCard.TestHold = false;
                Run("vrmenu close");
                // Enough frames for the loot line to run out after the menu closes.
                Game.Frames(400);
            }
        }
    }
}
