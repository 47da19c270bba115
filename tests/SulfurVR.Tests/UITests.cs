/*
 * Checks the VR panel, menus, hints and body gear by driving OpenVRStandIn's actions and
 * right-controller pose, running frames, and reading game objects, VRConfig and the log. Press and
 * Stick hold an input and then release it, each for a set number of frames. PutRight places the
 * right hand at its resting pose, and HandAt steers it until InventoryPointer's grab point reaches
 * a world point, which At finds from a dev target on the panel. Each test returns menus, config
 * values and the equipped slot to play before it ends. Dispose parks and untracks the right
 * controller.
 */
using System;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.UI;
using SulfurVR.VR;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valve.VR;
using Xunit;

namespace SulfurVR.Tests
{
    // The panel, the VR menu, the hints, the body HUD, the rosary, the amulet, the charm and the
    // inventory hand grab, driven through the SteamVR stand-in's actions and the plug-in's commands.
    [Collection("game")]
    public sealed class UITests : IDisposable
    {
        readonly Game game;
        public UITests(Game game) => this.game = game;

        static string Run(string line) => DevCommands.RunLine(line);
        static GameManager Gm => StaticInstance<GameManager>.Instance;
        static EquipmentManager Em => Gm.PlayerScript.equipmentManager;
        /// <summary>
        /// Gives the zero vector when the hand rig reports no weapon palm, so distance checks
        /// against it fail.
        /// </summary>
        static Vector3 Palm => HandRig.WeaponPalm(out var p, out _, out _, out _) ? p : Vector3.zero;

        static void Hold(string action, bool down) => OpenVRStandIn.Buttons["/actions/main/in/" + action] = down;
        /// <summary>
        /// By default the input is held for six frames, then released for six.
        /// </summary>
        static void Press(string action, int frames = 6)
        {
            Hold(action, true); Game.Frames(frames);
            Hold(action, false); Game.Frames(frames);
        }
        static void Stick(float x, float y, int frames = 6)
        {
            OpenVRStandIn.Axes["/actions/main/in/turn"] = new Vector2(x, y); Game.Frames(frames);
            OpenVRStandIn.Axes["/actions/main/in/turn"] = Vector2.zero; Game.Frames(frames);
        }

        // The right controller where the test-mode fake hand rests (0.2 m right, 0.3 m down, 0.35 m
        // ahead of the head), moved by off; once tracked, its last pose stays valid for the run.
        static OpenVRStandIn.Device Rc => OpenVRStandIn.Right;
        /// <summary>
        /// The -GripPitch pitch undoes the grip angle so the weapon sits level.
        /// AimDotLandsOnTheGroundTheBarrelPoints adds 40° on top to point it down.
        /// </summary>
        static void PutRight(Vector3 off = default) =>
            Rc.Set(OpenVRStandIn.Head.Position + new Vector3(0.2f, -0.3f, 0.35f) + off, Quaternion.Euler(-VRConfig.GripPitch.Value, 0f, 0f));
        // Moves the right controller until the hand's grab point reaches the world point (a
        // reading past arm's reach, as the panel's far side is, counts after 0.3 s).
        static void HandAt(Vector3 world)
        {
            // An untracked hand has no grab point, so it is first placed and given two frames.
            if (!Rc.Tracked) { PutRight(); Game.Frames(2); }
            // Two passes: the first move may be held back as a far reading for 0.3 s, which 30
            // frames cover, and the second takes up any error left over.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(InventoryPointer.GrabPoint(false, out Vector3 p));
                Assert.True(HandRig.ControllerPose(false, out _, out Quaternion w));
                // w * Inverse(Rc.Rotation) rotates from the controller's tracking space into
                // world. Its inverse turns the world error (world - p) into tracking space before
                // it is added to the position.
                Rc.Position += Quaternion.Inverse(w * Quaternion.Inverse(Rc.Rotation)) * (world - p);
                Game.Frames(30);
            }
        }
        // 3 cm through the panel at a dev target (item:Name, cell:free, slot:Name).
        static Vector3 At(string spec)
        {
            // Resolve turns the spec into a panel pixel; when it fails, its message becomes the
            // assert's.
            Assert.True(InventoryPointer.Instance.Resolve(spec, out Vector2 px, out string what), what);
            // Three centimetres along the panel's forward puts the point just through the panel.
            return VRUI.PixelToWorld(px) + VRUI.Panel.forward * 0.03f;
        }

        public void Dispose()
        {
            // Only a tracked right hand needs parking, so tests that never used it return at once.
            if (!Rc.Tracked) return;
            PutRight(); Game.Frames(3);
            Rc.Connected = Rc.Tracked = false;
            Game.Frames(1);
        }

        [Fact]
        public void NewOverlayCanvasIsDrawnIntoThePanel()
        {
            var go = new GameObject("Test Overlay");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var bar = new GameObject("BlackBarTop");
            bar.transform.SetParent(go.transform, false);
            var img = bar.AddComponent<Image>();
            // Fifty frames pass before the canvas is checked.
            Game.Frames(50);
            // A new overlay canvas must be switched to draw through VRUI's UI camera and moved to
            // a nonzero layer that camera draws. Its Image named BlackBarTop must be disabled.
            Assert.Equal(RenderMode.ScreenSpaceCamera, canvas.renderMode);
            Assert.Same(VRUI.UiCamera, canvas.worldCamera);
            Assert.NotEqual(0, go.layer);
            Assert.NotEqual(0, VRUI.UiCamera.cullingMask & (1 << go.layer));
            Assert.False(img.enabled);
            UnityEngine.Object.Destroy(go);
            Game.Frames(1);
        }

        [Fact]
        public void PanelHangsFartherInPlayThanInMenus()
        {
            // Flat distance: the height difference is zeroed.
            float Away() { var d = VRUI.Panel.position - HeadRig.HeadWorldPosition; d.y = 0; return d.magnitude; }
            Game.Frames(2);
            Assert.False(VRUI.MenuOpen);
            Assert.Equal(1.4f, Away(), 2);
            // The scale is metres per pixel on a canvas 1920 pixels wide: 1.9 m wide in play and
            // 1.25 m in menus.
            Assert.Equal(1.9f / 1920f, VRUI.Panel.localScale.x, 6);
            Press("menu");
            Assert.True(VRUI.MenuOpen);
            Assert.Equal(1f, Away(), 2);
            Assert.Equal(1.25f / 1920f, VRUI.Panel.localScale.x, 6);
            Press("menu");
            Assert.Equal(GameState.Playing, Gm.gameState);
            // Sixty frames each way; the inventory hangs at 1.35 m, or 0.5 m with
            // InventoryHandGrab on.
            Press("inventory", 60);
            Assert.Equal(1.35f, Away(), 2);
            VRConfig.InventoryHandGrab.Value = true;
            Game.Frames(3);
            Assert.Equal(0.5f, Away(), 2);
            VRConfig.InventoryHandGrab.Value = false;
            Press("inventory", 60);
        }

        [Fact]
        public void VrOptionsRowsChangeTheConfigFile()
        {
            // Saved and written back at the end, because the menu rows change the shared config
            // file.
            var (turn, snap, preset) = (VRConfig.TurnMode.Value, VRConfig.SnapTurnAngle.Value, VRConfig.Preset.Value);
            Press("menu");
            var pause = StaticInstance<CanvasManager>.Instance.pauseMenu;
            var vr = pause.transform.Find("SulfurVR Options");
            Assert.Equal("VR Options", vr.GetComponentInChildren<TMP_Text>().text);
            // The plug-in's row in the pause menu is clicked through its Button directly.
            vr.GetComponent<Button>().onClick.Invoke();
            Game.Frames(2);
            Assert.True(VRMenu.Open);
            Assert.False(pause.gameObject.activeSelf);

            Press("interact");                  // A on the first row, Turning
            Assert.NotEqual(turn, VRConfig.TurnMode.Value);
            // The new value must already be written to the .cfg.
            Assert.Contains("TurnMode = " + VRConfig.TurnMode.Value, game.ConfigText);
            Stick(0f, -1f);                     // down to Snap angle
            Stick(1f, 0f);                      // and one step on
            Assert.NotEqual(snap, VRConfig.SnapTurnAngle.Value);

            // A held B leaves the VR menu for the pause menu, which stays (B reaches the game only once let go).
            Press("jump");                      // B leaves the VR menu for the pause menu
            Assert.False(VRMenu.Open);
            Assert.True(pause.gameObject.activeSelf);
            (VRConfig.TurnMode.Value, VRConfig.SnapTurnAngle.Value, VRConfig.Preset.Value) = (turn, snap, preset);
            Press("menu");
            Assert.Equal(GameState.Playing, Gm.gameState);
        }

        // The first start opens the Controls page over the main menu once, 2 s after its buttons
        // show; its cards name each control's job; backing out shows the main menu again.
        [Fact]
        public void ControlsPageOpensOnceOverTheMainMenu()
        {
            // Inactive objects are included because the main menu is hidden during play.
            var main = UnityEngine.Object.FindFirstObjectByType<MenuManager>(FindObjectsInactive.Include).mainMenu;
            var shown = VRConfig.ControlsShown.Value;
            TMP_Text Card(string name) => Resources.FindObjectsOfTypeAll<TMP_Text>().First(t => t.name == name);
            main.SetActive(true);               // the main menu on view
            try
            {
                Run("controls first");
                // 240 frames at 90 a second is about 2.7 s, past the 2 s wait after the buttons
                // show.
                Game.Frames(240);
                Assert.True(VRMenu.Open);
                Assert.False(main.activeSelf);
                Assert.True(VRConfig.ControlsShown.Value);
                Assert.True(Card("Action L1").gameObject.activeInHierarchy);
                Assert.Equal("Amulet: out and back", Card("Action L1").text);
                Assert.Equal("Fire", Card("Action R2").text);
                // After two backs the main menu shows again. Another 240 frames must not reopen
                // the page, since ControlsShown is now set.
                Run("controls back"); Run("controls back");
                Assert.True(main.activeSelf);
                Game.Frames(240);
                Assert.False(VRMenu.Open);      // once
            }
            finally
            {
                Run("vrmenu close");
                main.SetActive(false);
                VRConfig.ControlsShown.Value = shown;
            }
        }

        [Fact]
        public void FirstReadyHintShowsOnceAndIsRemembered()
        {
            var seen = VRConfig.HintsShown.Value;
            Press("menu", 30);                  // leaving play ends a hint already up
            // An empty HintsShown means no hint counts as seen yet.
            VRConfig.HintsShown.Value = "";
            Press("menu", 30);
            // Polls every 9 frames, up to 1200 times, until "controls state" reports a hint.
            for (int i = 0; i < 1200 && Run("controls state").Contains("showing nothing"); i++) Game.Frames(9);
            var box = Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "SulfurVR Hint");
            Assert.Contains("take out the amulet", box.GetComponentInChildren<TextMeshProUGUI>().text);
            // 8 × 90 + 30 frames is 8 s plus a third of a second at 90 a second; the log then
            // reports the hint's time as up.
            Game.Frames(8 * 90 + 30);
            // The finished hint's name is stored so it is not shown again.
            Assert.Equal("amulet", VRConfig.HintsShown.Value);
            Assert.Contains("[hints] amulet over (its time is up): not shown again.", game.Log);
            VRConfig.HintsShown.Value = seen;
        }

        [Fact]
        public void GameWeaponHintNamesTheRosary()
        {
            var hint = StaticInstance<UIManager>.Instance.uiHints.First(h => h.name == "WeaponHint");
            // Refreshes the game's hint text so the rewritten wording can be checked.
            hint.UpdateText();
            Assert.Contains("up to choose a weapon", hint.textInstance.text);
            Assert.DoesNotContain("NextSlot", hint.textInstance.text);
        }

        // The rosary opens on the turn stick, the weapon palm picks a medallion, letting go takes
        // it (or refuses an empty one); the rank tag rides a weapon medallion, and the bracelet
        // rolls back onto the wrist.
        [Theory]
        [InlineData(-0.08f, 0.08f, "slot 2 (Weapon2) taken", InventorySlot.Weapon2)]
        [InlineData(0.12f, 0f, "slot 5 (Gadget3) is empty", InventorySlot.Weapon1)]
        public void RosaryHandsOverThePointedMedallion(float x, float y, string logged, InventorySlot after)
        {
            // Rows: moving the hand 8 cm left and 8 cm up points at slot 2, which holds a weapon
            // and is taken. Moving 12 cm right points at slot 5, which is empty, so Weapon1 stays.
            PutRight(); Game.Frames(3);
            // Holding the turn stick up for 20 frames opens the rosary; releasing it, 60 frames
            // later, hands over the medallion pointed at.
            OpenVRStandIn.Axes["/actions/main/in/turn"] = new Vector2(0f, 1f);
            Game.Frames(20);
            Assert.True(Rosary.Open);
            PutRight(new Vector3(x, y, 0f));
            Game.Frames(30);
            OpenVRStandIn.Axes["/actions/main/in/turn"] = Vector2.zero;
            Game.Frames(60);
            Assert.False(Rosary.Open);
            Assert.Equal(after, Em.CurrentInventorySlot);
            Assert.Contains("Rosary: " + logged, game.Log);
            Assert.Contains("The game's rank bar copied", game.Log);
            var bracelet = GameObject.Find("SulfurVR Rosary Bracelet");
            // The bracelet must be back within 15 cm of the weapon palm.
            Assert.True(bracelet != null && Vector3.Distance(bracelet.transform.position, Palm) < 0.15f);
            Run("equip Weapon1");
            Game.Frames(30);
        }

        // The hand carries an item to a cell; L1 sends a carried item to its first free quick slot.
        [Fact]
        public void HandGrabCarriesAnItemAndL1QuickSlotsIt()
        {
            VRConfig.InventoryHandGrab.Value = true;
            Press("inventory", 60);
            var pd = StaticInstance<UIManager>.Instance.Paperdoll;
            // Paperdoll slots carry the plug-in's number labels, checked here for Weapon1 and
            // Weapon2.
            Assert.Equal("1", pd.GetSlot(InventorySlot.Weapon1).transform.Find("SulfurVR Slot Number").GetComponent<TMP_Text>().text);
            Assert.Equal("2", pd.GetSlot(InventorySlot.Weapon2).transform.Find("SulfurVR Slot Number").GetComponent<TMP_Text>().text);
            var slot = pd.GetSlot(InventorySlot.Gadget1);
            var item = slot.itemInSlot;
            int pulses = OpenVRStandIn.Haptics.Count;

            void Carry(string from, string to)
            {
                HandAt(At(from));
                // The right grip is held for 20 frames to pick the item up before the hand moves.
                Hold("gripright", true); Game.Frames(20);
                HandAt(At(to));
                Hold("gripright", false); Game.Frames(30);
            }
            // "cell:free" resolves to an empty inventory cell. Gadget1 then empties, and a haptic
            // pulse marks the drop.
            Carry("item:Pineapple", "cell:free");
            Assert.Null(slot.itemInSlot);
            Assert.Contains("[inv] place Weapon_PineappleGrenade on cell", game.Log);
            Assert.True(OpenVRStandIn.Haptics.Count > pulses);
            HandAt(At("item:Pineapple"));
            Hold("gripright", true); Game.Frames(20);
            // L1 pressed while the item is carried sends it to its first free quick slot, here
            // Gadget1, quick slot 3.
            Press("gripleft");                  // L1
            Hold("gripright", false); Game.Frames(30);
            Assert.Same(item, slot.itemInSlot);
            Assert.Contains("[inv] assign Weapon_PineappleGrenade -> quick slot 3 (Gadget1)", game.Log);

            // Called here to park and untrack the hand before the inventory closes. When xUnit
            // calls Dispose later, it returns at once because the hand is no longer tracked.
            Dispose();
            Press("inventory", 60);
            VRConfig.InventoryHandGrab.Value = false;
            Assert.Equal(GameState.Playing, Gm.gameState);
        }

        [Fact]
        public void ItemCarriedOutOfThePanelShowsACardAndGoesBack()
        {
            VRConfig.InventoryHandGrab.Value = true;
            Press("inventory", 60);
            var slot = StaticInstance<UIManager>.Instance.Paperdoll.GetSlot(InventorySlot.Gadget1);
            var item = slot.itemInSlot;
            HandAt(At("item:Pineapple"));
            Hold("gripright", true); Game.Frames(20);
            InventoryPointer.GrabPoint(false, out Vector3 p);
            // 0.28 m back against the panel's forward from a grab point that was 3 cm through the
            // panel leaves the hand 25 cm in front of it.
            HandAt(p - VRUI.Panel.forward * 0.28f);   // 25 cm out in front of the panel
            Assert.StartsWith("card of", HeldCard.Instance.State);
            // Let go off the panel, the item must return to Gadget1 and the card must go.
            Hold("gripright", false); Game.Frames(60);
            Assert.Same(item, slot.itemInSlot);
            Assert.DoesNotContain("card of", HeldCard.Instance.State);
            Dispose();
            Press("inventory", 60);
            VRConfig.InventoryHandGrab.Value = false;
        }

        [Fact]
        public void BodyHudTakesTheGamesPiecesAndGivesThemBack()
        {
            var hud = BodyHud.Hud;
            Game.Frames(60);
            // In Wrist mode the game's health bar is moved under WristGear.Plate; Panel mode gives
            // it back to the HUD.
            Assert.True(hud.newHealthBarPrimary.transform.IsChildOf(WristGear.Plate));
            VRConfig.Hud.Value = HudMode.Panel;
            Game.Frames(60);
            Assert.True(hud.newHealthBarPrimary.transform.IsChildOf(hud.transform));
            Assert.True(hud.ammoCounter.transform.IsChildOf(hud.transform));
            Assert.Contains("HUD back on the panel.", game.Log);
            VRConfig.Hud.Value = HudMode.Wrist;
            Game.Frames(60);
            Assert.True(hud.newHealthBarPrimary.transform.IsChildOf(WristGear.Plate));
        }

        [Fact]
        public void AmmoCardSitsBesideTheGunHandAndHidesForAThrowable()
        {
            Game.Frames(60);
            var card = BodyHud.Hud.ammoCounter.GetComponentInParent<Canvas>();
            Assert.Equal(RenderMode.WorldSpace, card.renderMode);
            Assert.True(card.gameObject.activeInHierarchy);
            // The card must be 2 to 25 cm from the weapon palm and 28 to 70 cm from the head.
            Assert.InRange(Vector3.Distance(card.transform.position, Palm), 0.02f, 0.25f);
            Assert.InRange(Vector3.Distance(card.transform.position, HeadRig.HeadWorldPosition), 0.28f, 0.70f);
            // Gadget1 holds the grenade, a throwable, so the card must hide.
            Run("equip Gadget1");
            Game.Frames(90);
            Assert.False(card.gameObject.activeInHierarchy);
            Run("equip Weapon1");
            Game.Frames(60);
        }

        [Fact]
        public void AimDotLandsOnTheGroundTheBarrelPoints()
        {
            // Pitched 40° lower than the resting pose so the barrel's ray meets the ground at y =
            // 0.
            Rc.Set(OpenVRStandIn.Head.Position + new Vector3(0.2f, -0.3f, 0.35f), Quaternion.Euler(40f - VRConfig.GripPitch.Value, 0f, 0f));
            VRConfig.AimHelp.Value = AimHelper.Dot;
            Game.Frames(10);
            var barrel = ((Weapon)HandRig.Held).BarrelTransform;
            // Where the barrel's forward ray crosses y = 0: subtracting forward × (y / forward.y)
            // moves ahead, since forward.y is negative. For example, y = 1.2 and forward.y = -0.64
            // gives a point 1.875 along forward.
            var ground = barrel.position - barrel.forward * (barrel.position.y / barrel.forward.y);
            var dot = GameObject.Find("SulfurVR Aim Dot");
            Assert.NotNull(dot);
            Assert.InRange(Vector3.Distance(dot.transform.position, ground), 0f, 0.1f);
            VRConfig.AimHelp.Value = AimHelper.Off;
            Game.Frames(5);
            Assert.Null(GameObject.Find("SulfurVR Aim Dot"));
        }

        [Fact]
        public void LootLineFloatsBesideTheViewThenFades()
        {
            Run("ammohud loot Weapon_Dirk 1");
            Game.Frames(10);
            Assert.Contains("loot lines: 1 shown", Run("ammohud"));
            var root = BodyHud.Hud.pickupNotificationRoot;
            Assert.Equal(RenderMode.WorldSpace, root.GetComponentInParent<Canvas>().renderMode);
            Assert.InRange(Vector3.Distance(root.position, HeadRig.HeadWorldPosition), 0.4f, 1.3f);
            // notificationDuration seconds at 90 frames a second, plus 30 frames.
            Game.Frames((int)(BodyHud.Hud.notificationDuration * 90) + 30);
            Assert.Contains("loot lines: none shown", Run("ammohud"));
        }

        // A tap of fire on the charged amulet runs the return to its teleport; then the free grip
        // takes it out and puts it away.
        [Fact]
        public void TapOfFireRunsTheReturnAndTheAmuletPutsAwayAfter()
        {
            Run("bench amulet");
            Press("gripleft", 30);
            // A three-frame tap on fire with the amulet out; the loop then waits up to 600 frames
            // for the level transition.
            OpenVRStandIn.Axes["/actions/main/in/fire"] = Vector2.right; Game.Frames(3);
            OpenVRStandIn.Axes["/actions/main/in/fire"] = Vector2.zero;
            for (int i = 0; i < 600 && !Gm.awaitingStartLevel; i++) Game.Frames(1);
            // Continues past the transition so play resumes before the grip tests.
            Gm.ContinueFromTransition();
            Game.Frames(30);
            Press("gripleft", 30);
            Assert.True(Em.IsAmuletSelected);
            Assert.Contains("[amulet] out", game.Log);
            Game.Frames(180);                   // past its first second
            Press("gripleft", 30);
            // The stow must be logged as coming from L1.
            Assert.Contains("[amulet] stow: L1,", game.Log);
            Game.Frames(300);
            Assert.False(Em.IsAmuletSelected);
            Assert.True(HandRig.Held is Weapon);
        }

        [Fact]
        public void CharmPullsTheGunTowardTheCharmer()
        {
            float Yaw() => HandRig.Held.transform.eulerAngles.y;
            Game.Frames(5);
            float before = Yaw();
            Run("charm on 8 fake 60");
            // After 120 frames of the charm, the gun's yaw must have turned between 5° and 60°.
            Game.Frames(120);
            Assert.InRange(Mathf.DeltaAngle(before, Yaw()), 5f, 60f);
            Run("charm off");
            Game.Frames(60);
            // After "charm off" and 60 frames, the yaw must be back within 1° of where it started.
            Assert.InRange(Mathf.DeltaAngle(before, Yaw()), -1f, 1f);
        }
    }
}
