/*
 * Drives the plug-in's input and dev tools through OpenVRStandIn. Tests set its button and axis
 * dictionaries, keyed under /actions/main/in/, and its device poses, then advance frames. They
 * then read the VirtualGamepad pad, HeadRig, SteamVRInput, VRConfig, the recorded haptics or the
 * BepInEx log. Dev features are reached through DevCommands.RunLine or the command file. Because
 * all tests share one booted Game, each restores what it changed, in finally blocks where an
 * assert could throw first. Dispose clears every held button and axis and runs three frames, so
 * the pad reads released before the next test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.VR;
using SulfurVR.Dev;
using SulfurVR.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Valve.VR;
using Xunit;
using Object = UnityEngine.Object;

namespace SulfurVR.Tests
{
    // The controllers as the game's gamepad, the SteamVR action layer and its manifest, the VR button
    // layout and prompts, and the dev tools, driven through the SteamVR stand-in and the dev commands.
    [Collection("game")]
    public sealed class InputDevTests : IDisposable
    {
        readonly Game game;
        public InputDevTests(Game game) => this.game = game;
        public void Dispose()
        {
            OpenVRStandIn.Buttons.Clear();
            OpenVRStandIn.Axes.Clear();
            Game.Frames(3);
        }

        static GameManager Gm => StaticInstance<GameManager>.Instance;
        static Gamepad Pad => VirtualGamepad.Pad;
        static string Shipped => Path.Combine(Application.streamingAssetsPath, "SteamVR", "actions.json");
        static void Press(string action, bool on = true) => OpenVRStandIn.Buttons["/actions/main/in/" + action] = on;
        static void Axis(string action, float x, float y = 0f) => OpenVRStandIn.Axes["/actions/main/in/" + action] = new Vector2(x, y);
        static void Untrack(OpenVRStandIn.Device d) => d.Connected = d.Tracked = false;

        // The plug-in sets the shipped manifest and every action it asks for gets its
        // handle there (a failed one is logged with its name).
        [Fact]
        public void ShippedManifestGivesEveryActionItsHandle()
        {
            // The plug-in must have handed SteamVR the actions.json that Game copied under
            // streamingAssetsPath.
            Assert.Equal(Shipped, OpenVRStandIn.ManifestPath);
            Assert.Contains("SteamVR Input ready.", game.Log);
            // A failed handle is logged with its action path, so no line naming a path under
            // /actions/main/ may appear.
            Assert.DoesNotContain("SteamVR Input: /actions/main/", game.Log);
        }

        [Fact]
        public void ControllerButtonsPressThePad()
        {
            Press("interact");
            Game.Frames(2);
            Assert.True(Pad.buttonSouth.isPressed);
            Press("interact", false);
            Game.Frames(2);
            Assert.False(Pad.buttonSouth.isPressed);
        }

        // In a menu the triggers are held back and the turn stick presses the D-pad; a trigger still
        // held on leaving the menu stays off until it is let go.
        [Fact]
        public void MenusHoldTheTriggersAndTurnTheStickIntoTheDpad()
        {
            // Outside menus, 0.8 on the aim action reaches the left trigger unchanged.
            Axis("aim", 0.8f);
            Game.Frames(2);
            Assert.Equal(0.8f, Pad.leftTrigger.ReadValue(), 3);
            Gm.PauseGame(true);
            Axis("turn", 0f, 1f);
            Game.Frames(2);
            // Paused, the same 0.8 reads as 0, and the turn stick pushed up presses the D-pad's
            // up.
            Assert.Equal(0f, Pad.leftTrigger.ReadValue());
            Assert.True(Pad.dpad.up.isPressed);
            Axis("turn", 0f);
            Gm.ResumeGame();
            Game.Frames(2);
            // After resuming, aim is still 0.8 but the trigger reads 0, because a trigger held
            // across the menu must be released first.
            Assert.Equal(0f, Pad.leftTrigger.ReadValue());
            Axis("aim", 0f);
            Game.Frames(1);
            // Only after one frame at 0 does a new pull register again.
            Axis("aim", 0.8f);
            Game.Frames(2);
            Assert.Equal(0.8f, Pad.leftTrigger.ReadValue(), 3);
        }

        /// <summary>
        /// Rows: Snap at full stick makes one 45° step, while -0.6 is too little to snap. Smooth at
        /// 0.5 turns 15° in 0.2 s, and 0.1 turns nothing. The 18 frames count as 0.2 s, so frames
        /// run at 90 a second.
        /// </summary>
        [Theory]
        [InlineData(TurnMode.Snap, 1f, 45f)]
        [InlineData(TurnMode.Snap, -0.6f, 0f)]
        [InlineData(TurnMode.Smooth, 0.5f, 15f)]
        [InlineData(TurnMode.Smooth, 0.1f, 0f)]
        public void TurnStickTurnsThePlayer(TurnMode mode, float stick, float degrees)
        {
            var cam = Gm.PlayerScript.playerCamController;
            float yaw = cam.GetCurrentYAngle();
            VRConfig.TurnMode.Value = mode;
            try
            {
                Axis("turn", stick);
                Game.Frames(18);   // 0.2 s held: one snap at most
                // DeltaAngle keeps the difference in -180..180, so a turn that wraps past 360
                // doesn't read as nearly a full circle.
                Assert.Equal(degrees, Mathf.DeltaAngle(yaw, cam.GetCurrentYAngle()), 1);
            }
            finally
            {
                VRConfig.TurnMode.Value = TurnMode.Snap;
                Axis("turn", 0f);
                Game.Frames(1);
                // Restores the starting yaw so each row and later test begins from the same
                // heading.
                cam.SetRotationAngles(0f, yaw);
            }
        }

        // The move stick follows the head's yaw, or the free hand's with MoveDirection = Controller.
        [Theory]
        [InlineData(MoveDirection.Head, 90f, 0f, 1f, 0f)]
        [InlineData(MoveDirection.Controller, 0f, 90f, 1f, 0f)]
        public void MoveStickFollowsTheHeadOrTheHand(MoveDirection mode, float head, float hand, float x, float y)
        {
            var at = Gm.PlayerUnit.transform.position;
            VRConfig.MoveDirection.Value = mode;
            // Rows, with the stick straight up at (0, 1): in Head mode the head is yawed 90°, so
            // forward becomes the pad's +x. In Controller mode the head stays at 0 and the left
            // hand at 90° gives the same x = 1.
            OpenVRStandIn.Head.Set(new Vector3(0f, 1.7f, 0f), Quaternion.Euler(0f, head, 0f));
            OpenVRStandIn.Left.Set(new Vector3(-0.2f, 1.2f, 0.3f), Quaternion.Euler(0f, hand, 0f));
            try
            {
                Axis("move", 0f, 1f);
                Game.Frames(3);
                Assert.Equal(x, Pad.leftStick.ReadValue().x, 2);
                Assert.Equal(y, Pad.leftStick.ReadValue().y, 2);
            }
            finally
            {
                VRConfig.MoveDirection.Value = MoveDirection.Head;
                OpenVRStandIn.Head.Set(new Vector3(0f, 1.7f, 0f), Quaternion.identity);
                // The left hand was given a pose above; untracking it keeps that pose from
                // steering later tests.
                Untrack(OpenVRStandIn.Left);
                Axis("move", 0f);
                Game.Frames(2);
                // Three frames of stick input moved the player, so TeleportTo puts them back where
                // they started.
                Gm.PlayerUnit.TeleportTo(at);
            }
        }

        [Fact]
        public void DuckingCrouchesAndStandingUpStands()
        {
            var walker = Gm.PlayerScript.movement;
            // Lowering the head from 1.7 m to 1.2 m must read as a duck within 10 frames.
            OpenVRStandIn.Head.Set(new Vector3(0f, 1.2f, 0f), Quaternion.identity);
            Game.Frames(10);
            Assert.True(walker.isCrouching);
            OpenVRStandIn.Head.Set(new Vector3(0f, 1.7f, 0f), Quaternion.identity);
            // 60 frames at 90 a second is about 0.67 s, past the 0.5 s wait.
            Game.Frames(60);   // the next pulse waits 0.5 s
            Assert.False(walker.isCrouching);
            // The crouch button drops the view to the game's crouch height; the next press stands.
            float stand = HeadRig.HeadWorldPosition.y;
            for (int i = 0; i < 2; i++)
            {
                Press("crouch"); Game.Frames(3);
                Press("crouch", false); Game.Frames(3);
                Assert.Equal(i == 0, walker.isCrouching);
                // Pass 0 expects a crouch and a view more than 0.3 m lower; pass 1 expects both
                // undone.
                Assert.Equal(i == 0, HeadRig.HeadWorldPosition.y < stand - 0.3f);
            }
        }

        [Fact]
        public void FastSwingWithTheBladeOutStrikes()
        {
            int before = OpenVRStandIn.Haptics.Count;
            // The dev command swaps the held weapon, and 30 frames follow before the swing.
            DevCommands.RunLine("equip MeleeWeapon");
            Game.Frames(30);
            try
            {
                bool melee = false;
                for (int i = 0; i < 20; i++)
                {
                    // Twenty frames step x from 0.3 down by 0.04 m each. At 90 frames a second
                    // that is 3.6 m/s toward the left.
                    OpenVRStandIn.Right.Set(new Vector3(0.3f - 0.04f * i, 1.3f, 0.3f), Quaternion.identity);
                    Game.Frames(1);
                    // The melee button may be down for only some of the frames, so a press on any
                    // frame of the swing counts.
                    melee |= Pad.rightShoulder.isPressed;
                }
                // The strike's pulse is picked out by its exact 0.06 s and 0.8 amplitude on the
                // right hand. Skip(before) leaves out pulses from earlier tests.
                Assert.Contains(OpenVRStandIn.Haptics.Skip(before), h => h.Hand == "right" && h.Duration == 0.06f && h.Amplitude == 0.8f);
                Assert.True(melee);
            }
            finally
            {
                Untrack(OpenVRStandIn.Right);
                // Weapon1 is equipped again so later tests hold the usual gun.
                DevCommands.RunLine("equip Weapon1");
                Game.Frames(30);
            }
        }

        [Fact]
        public void SteamVrDashboardPausesAndHoldsThePad()
        {
            // Sprint is held so the test can check it is kept off the pad's left stick button
            // while the dashboard shows.
            Press("sprint");
            OpenVRStandIn.DashboardVisible = true;
            try
            {
                Game.Frames(3);
                Assert.Equal(GameState.PauseMenu, Gm.gameState);
                Assert.False(Pad.leftStickButton.isPressed);
                Assert.Contains("SteamVR menu open: game paused, input held.", game.Log);
            }
            finally
            {
                OpenVRStandIn.DashboardVisible = false;
                // The game is resumed directly, because closing the dashboard is not relied on to
                // unpause it.
                Gm.ResumeGame();
            }
        }

        // The game's rumble: low motor to the free hand, high motor to the weapon hand, scaled by Haptics.
        [Theory]
        [InlineData(HapticsLevel.Full, 0.5f, 0f, "left", 0.5f)]
        [InlineData(HapticsLevel.Low, 0f, 0.5f, "right", 0.2f)]
        [InlineData(HapticsLevel.Off, 0.5f, 0.5f, null, 0f)]
        public void GameRumbleBuzzesTheControllers(HapticsLevel level, float low, float high, string hand, float amplitude)
        {
            // Rows: Full sends 0.5 on the low motor to the left hand unchanged; Low turns 0.5 on
            // the high motor into 0.2 on the right; Off sends nothing.
            int before = OpenVRStandIn.Haptics.Count;
            VRConfig.Haptics.Value = level;
            try
            {
                Gm.PlayerScript.rumble.Vibrate(new GamepadRumble.RumbleStereoData
                {
                    left = new GamepadRumble.RumbleData { amplitude = low, duration = 0.05f },
                    right = new GamepadRumble.RumbleData { amplitude = high, duration = 0.05f },
                }, 1f);
                Game.Frames(3);
                var pulses = OpenVRStandIn.Haptics.Skip(before).ToList();
                // Three frames of the 0.05 s rumble must give exactly three pulses, or none when
                // Off.
                Assert.Equal(hand == null ? 0 : 3, pulses.Count);
                Assert.All(pulses, h => Assert.Equal((hand, amplitude), (h.Hand, h.Amplitude)));
            }
            finally
            {
                // Five more frames pass before Haptics goes back to Full.
                Game.Frames(5);
                VRConfig.Haptics.Value = HapticsLevel.Full;
                Game.Frames(1);
            }
        }

        [Fact]
        public void RecenterButtonTakesTheHeadAsTheCentre()
        {
            // The head is 0.3 m aside, 0.2 m ahead and turned 30°; recentering must zero both the
            // offset and the yaw.
            OpenVRStandIn.Head.Set(new Vector3(0.3f, 1.7f, 0.2f), Quaternion.Euler(0f, 30f, 0f));
            Game.Frames(2);
            Assert.Equal(30f, HeadRig.HeadRotation.eulerAngles.y, 1);
            Press("recenter");
            Game.Frames(2);
            Assert.Equal(0f, HeadRig.HeadOffset.magnitude, 3);
            Assert.Equal(0f, Mathf.DeltaAngle(0f, HeadRig.HeadRotation.eulerAngles.y), 1);
            OpenVRStandIn.Head.Set(new Vector3(0f, 1.7f, 0f), Quaternion.identity);
            // Puts the head back and recenters on it, so later tests see the default centre.
            HeadRig.Instance.Recenter();
            Game.Frames(2);
        }

        // A controller read far from the head is held as a glitch for 0.3 s, then believed.
        [Fact]
        public void FarControllerIsIgnoredBriefly()
        {
            // Two metres to the right of the head, at head height, which the log reports as 2.0 m.
            OpenVRStandIn.Right.Set(new Vector3(2f, 1.7f, 0f), Quaternion.identity);
            try
            {
                Game.Frames(2);
                // RightHeld stays true while the far reading is held back.
                Assert.True(SteamVRInput.RightHeld);
                Assert.Contains("[track] right controller 2.0 m from the head", game.Log);
                // 30 more frames, about 0.33 s, pass the 0.3 s hold. The reading is then believed
                // and its x of 2 shows through.
                Game.Frames(30);
                Assert.False(SteamVRInput.RightHeld);
                Assert.Equal(2f, SteamVRInput.RightHand.Position.x, 3);
            }
            finally { Untrack(OpenVRStandIn.Right); }
        }

        [Fact]
        public void VrLayoutIsOnTheGameActionsExceptOnTheRebindPage()
        {
            var melee = Gm.InputActions.asset.FindAction("OnFoot/MeleeFire");
            // The binding is found by its authored path. The VR layout changes only effectivePath,
            // so the same index shows both.
            int i = melee.bindings.ToList().FindIndex(b => b.path == "<Gamepad>/buttonWest");
            Assert.Equal("<Gamepad>/rightShoulder", melee.bindings[i].effectivePath);
            Assert.Contains("OnFoot/MeleeFire: <Gamepad>/buttonWest-><Gamepad>/rightShoulder", DevCommands.RunLine("vrbindings"));
            Assert.Contains("VR button layout on the game's actions", game.Log);
            var options = Object.FindFirstObjectByType<OptionsScreen>(FindObjectsInactive.Include);
            // On the rebind page the authored path must show again, checked after 60 frames.
            options.ShowRebindContent(true);
            try
            {
                Game.Frames(60);
                Assert.Equal("<Gamepad>/buttonWest", melee.bindings[i].effectivePath);
            }
            finally { options.ShowRebindContent(false); }
            // Leaving the page must bring the VR layout back.
            Assert.Equal("<Gamepad>/rightShoulder", melee.bindings[i].effectivePath);
        }

        /// <summary>
        /// Rows: the first maker string, with no model, must pick ps5IconSetRef, and the second
        /// must pick xBoxIconSetRef.
        /// </summary>
        [Theory]
        [InlineData("Sony Interactive Entertainment", "", true)]
        [InlineData("HTC", "Vive", false)]
        public void HeadsetPicksThePromptIcons(string maker, string model, bool playStation)
        {
            var assets = StaticInstance<AsyncAssetLoading>.Instance;
            var strings = OpenVRStandIn.Head.Strings;
            strings[ETrackedDeviceProperty.Prop_ManufacturerName_String] = maker;
            strings[ETrackedDeviceProperty.Prop_ModelNumber_String] = model;
            try
            {
                ButtonIcons.Detect();
                // With no current set, the switcher has to choose again, and within 95 frames it
                // must land on the headset's set.
                InputIconsSwitcher.currentIconSet = null;   // switched away, as a keyboard event would
                Game.Frames(95);
                Assert.Same(playStation ? assets.ps5IconSetRef.Asset : assets.xBoxIconSetRef.Asset, InputIconsSwitcher.currentIconSet);
                // The chosen device must be the VirtualGamepad pad, not another input device.
                Assert.Same(Pad, InputIconsSwitcher.currentDevice);
            }
            finally
            {
                // Clears the maker and model, then detects and runs frames again, so later tests
                // get icons chosen with no headset strings.
                strings.Clear();
                ButtonIcons.Detect();
                Game.Frames(95);
            }
        }

        // A failing line is logged and the next ones still run; names are case-sensitive.
        [Fact]
        public void CommandFileLogsEachLine()
        {
            // The file sits in BepInEx's config folder. After 30 frames both lines must have run,
            // and neither the file nor a .reading copy may remain.
            var file = Path.Combine(Paths.ConfigPath, "SulfurVR.devcmd");
            File.WriteAllText(file, "Log one\nlog two\n");
            Game.Frames(30);
            // "Log" with a capital L is unknown, yet the lowercase line after it still runs and
            // returns its argument.
            Assert.Contains("[devcmd] failed Log one: unknown command", game.Log);
            Assert.Contains("[devcmd] done log two: two", game.Log);
            Assert.False(File.Exists(file) || File.Exists(file + ".reading"));
        }

        [Fact]
        public void BenchSpawnsAnEnemyAheadAndKillsIt()
        {
            int alive = Gm.aliveNpcs.Count;
            // "bench melee" spawns one enemy and returns its name.
            Assert.Equal("GoblinSpearman in front of you", DevCommands.RunLine("bench melee"));
            Game.Frames(2);
            Assert.Equal(alive + 1, Gm.aliveNpcs.Count);
            var offset = Gm.aliveNpcs.Last().transform.position - Gm.PlayerUnit.transform.position;
            // Only x and z are measured, so a difference in ground height doesn't count against
            // the 5.8 to 6.1 m range.
            Assert.InRange(new Vector3(offset.x, 0f, offset.z).magnitude, 5.8f, 6.1f);
            DevCommands.RunLine("bench kill");
            Game.Frames(10);
            // "bench kill" must leave no NPC alive at all, not just the one spawned here.
            Assert.Equal(0, Gm.aliveNpcs.Count);
        }

        [Fact]
        public void SpotBringsThePlayerBack()
        {
            var at = Gm.PlayerUnit.transform.position;
            try
            {
                // The saved spot is stored in SulfurVR.testspot in the config folder, which the
                // finally block deletes.
                Assert.Equal("Saved here", DevCommands.RunLine("spot save"));
                // Four metres one way and three the other moves the player 5 m away before "spot"
                // brings them back.
                Gm.PlayerUnit.TeleportTo(at + new Vector3(4f, 0f, 3f));
                Game.Frames(2);
                Assert.Equal("Back at the spot", DevCommands.RunLine("spot"));
                Assert.Equal(0f, Vector3.Distance(at, Gm.PlayerUnit.transform.position), 2);
            }
            finally { File.Delete(Path.Combine(Paths.ConfigPath, "SulfurVR.testspot")); }
        }

        // A recorded session (motion rows, an L3 + R3 marker) replays its hand poses.
        [Fact]
        public void RecordedSessionPlaysBack()
        {
            var right = new Vector3(0.3f, 1.3f, 0.4f);
            OpenVRStandIn.Right.Set(right, Quaternion.identity);
            // Recording lasts while the component exists on the plug-in's host object.
            var recorder = Plugin.Host.AddComponent<SessionRecorder>();
            try
            {
                Game.Frames(3);
                // While paused, sprint and crouch held together make the L3 + R3 marker. The log
                // shows it as flag #1, with flag-01.png saved and listed in flags.txt.
                Gm.PauseGame(true);
                Press("sprint");
                Press("crouch");
                Game.Frames(2);
                Press("sprint", false);
                Press("crouch", false);
                Gm.ResumeGame();
                // 185 frames at 90 a second is about 2.06 s.
                Game.Frames(185);   // past the 2 s flush
                Object.Destroy(recorder);
                // Single() requires exactly one session folder, so any folder left by an earlier
                // test would fail here.
                var dir = Directory.GetDirectories(Path.Combine(Paths.BepInExRootPath, "SulfurVR-sessions")).Single();
                Assert.Contains("[flag] #1", game.Log);
                Assert.True(File.Exists(Path.Combine(dir, "flag-01.png")));
                Assert.Contains("flag-01.png", File.ReadAllText(Path.Combine(dir, "flags.txt")));

                // The live hand moves to the mirrored x, so a replayed pose can be told apart from
                // the tracked one.
                OpenVRStandIn.Right.Set(new Vector3(-right.x, right.y, right.z), Quaternion.identity);
                Assert.StartsWith("loaded ", DevCommands.RunLine("replay load " + dir));
                // While the replay is held, the recorded x of 0.3 must win over the live -0.3;
                // after "replay off", -0.3 shows again.
                DevCommands.RunLine("replay hold 1");
                Game.Frames(2);
                Assert.Equal(right.x, SteamVRInput.RightHand.Position.x, 3);
                DevCommands.RunLine("replay off");
                Game.Frames(2);
                Assert.Equal(-right.x, SteamVRInput.RightHand.Position.x, 3);
            }
            finally
            {
                if (recorder != null) Object.Destroy(recorder);
                Untrack(OpenVRStandIn.Right);
                Game.Frames(1);
            }
        }

        [Fact]
        public void GalleryShootsAWeapon()
        {
            var dir = Path.Combine(game.Root, "gallery");
            DevCommands.RunLine("gallery out " + dir);
            // "gallery run" returns at once. 400 frames, about 4.4 s at 90 a second, pass before
            // the done line and the idle capture are checked.
            Assert.StartsWith("running Weapon_Snut38", DevCommands.RunLine("gallery run Weapon_Snut38 draw"));
            Game.Frames(400);
            Assert.Contains("[gallery] done Weapon_Snut38 shots=4 ok", game.Log);
            Assert.True(File.Exists(Path.Combine(dir, "Weapon_Snut38-idle-window.png")));
        }

        // The armory stays shut without the dev-safety plug-in.
        [Fact]
        public void ArmoryNeedsTheSafetyPlugin()
        {
            // The command throws instead of returning text. The empty SulfurVR.DevSafety.dll that
            // Game wrote must still count as not loaded.
            var e = Assert.Throws<Exception>(() => DevCommands.RunLine("armory on"));
            Assert.Contains("SulfurVR.DevSafety.dll is not loaded", e.Message);
        }
    }
}
