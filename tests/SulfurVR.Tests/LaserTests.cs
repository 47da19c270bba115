using System;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using SulfurVR.Dev;
using SulfurVR.Hands;
using SulfurVR.UI;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace SulfurVR.Tests
{
    // The menu laser: point a controller at the panel and pull its click.
    [Collection("game")]
    public sealed class LaserTests : IDisposable
    {
        readonly Game game;
        public LaserTests(Game game) => this.game = game;

        static OpenVRStandIn.Device R => OpenVRStandIn.Right;
        static void Click(bool on) => OpenVRStandIn.Buttons["/actions/main/in/clickright"] = on;
        static InventoryUI Ui => StaticInstance<UIManager>.Instance.InventoryUI;
        static LineRenderer Ring => Resources.FindObjectsOfTypeAll<LineRenderer>().Single(l => l.name == "SulfurVR Laser Ring");

        // Holds the right controller by the body and turns it so that its beam (the controller's
        // pose pitched by GripPitch) meets the panel at the pixel.
        static void Aim(Vector2 px) => AimAt(VRUI.PixelToWorld(px));
        static void AimAt(Vector3 target)
        {
            if (!R.Tracked) { R.Set(OpenVRStandIn.Head.Position + new Vector3(0.2f, -0.3f, 0.1f), Quaternion.identity); Game.Frames(2); }
            Assert.True(HandRig.ControllerPose(false, out Vector3 from, out Quaternion world));
            Quaternion want = Quaternion.LookRotation(target - from) * Quaternion.Inverse(Quaternion.Euler(VRConfig.GripPitch.Value, 0f, 0f));
            R.Set(R.Position, Quaternion.Inverse(world * Quaternion.Inverse(R.Rotation)) * want);
            Game.Frames(3);
        }

        public void Dispose()
        {
            OpenVRStandIn.Buttons.Clear();
            R.Connected = R.Tracked = false;
            DevCommands.RunLine("vrmenu close");
            if (Ui.IsOpened) Ui.Close();
            Game.Frames(3);
        }

        // Job: with the VR menu open, the beam on a row's right arrow and a pull of the click
        // steps that setting, and the .cfg shows it.
        [Fact]
        public void ClickOnARowArrowChangesTheSetting()
        {
            float angle = VRConfig.SnapTurnAngle.Value;
            try
            {
                DevCommands.RunLine("vrmenu");
                Game.Frames(3);
                var next = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>()
                    .Single(b => b.name == "Next" && b.transform.parent.name == "Row Snap angle");
                Aim(VRUI.PixelRect((RectTransform)next.transform).center);
                Click(true); Game.Frames(3);
                Click(false); Game.Frames(3);
                Assert.NotEqual(angle, VRConfig.SnapTurnAngle.Value);
                Assert.Contains("SnapTurnAngle = " + VRConfig.SnapTurnAngle.Value, game.ConfigText);
            }
            finally { VRConfig.SnapTurnAngle.Value = angle; }
        }

        // Job: in the pause menu the beam presses the game's own buttons (with either HUD mode) and
        // VR Options beside them; the rebind page strips the VR layout and Back puts it back.
        [Fact]
        public void BeamPressesThePauseMenusButtons()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var pause = StaticInstance<PerfectRandom.Sulfur.Gameplay.CanvasManager>.Instance.pauseMenu.transform;
            var options = UnityEngine.Object.FindFirstObjectByType<OptionsScreen>(FindObjectsInactive.Include);
            string Pause() => gm.InputActions.OnFoot.TogglePause.bindings.Single(b => b.path == "<Gamepad>/select").effectivePath;
            void Press(Transform parent, string name)
            {
                Aim(VRUI.PixelRect((RectTransform)parent.Find(name)).center);
                Click(true); Game.Frames(3);
                Click(false); Game.Frames(3);
            }
            var hud = VRConfig.Hud.Value;
            foreach (var mode in new[] { HudMode.Panel, HudMode.Wrist })
            {
                VRConfig.Hud.Value = mode;
                OpenVRStandIn.Buttons["/actions/main/in/menu"] = true; Game.Frames(6);
                OpenVRStandIn.Buttons["/actions/main/in/menu"] = false; Game.Frames(60);
                Press(pause, "Options");
                Assert.True(options.gameObject.activeSelf);
                Press(options.transform, "Controls");
                Assert.Equal("<Gamepad>/select", Pause());
                Press(options.transform, "Back");
                Assert.False(options.gameObject.activeSelf);
                Assert.Equal("<Gamepad>/start", Pause());
                Press(pause, "SulfurVR Options");
                Assert.True(VRMenu.Open);
                DevCommands.RunLine("vrmenu close"); Game.Frames(10);
                Press(pause, "Resume");
                Assert.Equal(GameState.Playing, gm.gameState);
            }
            VRConfig.Hud.Value = hud;
        }

        // Job: with the inventory open, a press on an item takes it, a release on another cell
        // places it there (the grid shows the move); the beam off the panel shows no ring.
        [Fact]
        public void PressTakesAnItemAndReleasePlacesIt()
        {
            var bag = StaticInstance<UIManager>.Instance.PlayerBackpackGrid;
            Assert.True(bag.AddItem(AssetAccess.GetAsset(ItemIds.Enchantment_Fire), false, false, null));
            var item = bag.AllItemsInGridOnly().Single(i => i.itemDefinition.name.Contains("Fire"));
            try
            {
                OpenVRStandIn.Buttons["/actions/main/in/inventory"] = true; Game.Frames(3);
                OpenVRStandIn.Buttons["/actions/main/in/inventory"] = false; Game.Frames(10);
                Assert.True(Ui.IsOpened);
                var ip = InventoryPointer.Instance;
                Vector2Int to = new Vector2Int((item.gridPosition.x + 3) % bag.gridSize.x, item.gridPosition.y);
                Assert.True(ip.Resolve("item:" + item.itemDefinition.name, out Vector2 px, out _));
                Aim(px);
                Assert.True(Ring.enabled);
                Click(true); Game.Frames(3);
                Assert.True(item.isBeingDragged);
                Assert.True(ip.Resolve($"cell:{to.x},{to.y}", out px, out _));
                Aim(px);
                Click(false); Game.Frames(10);
                Assert.False(item.isBeingDragged);
                Assert.Equal(to, item.gridPosition);
                Assert.Same(item, bag.GetSlotAt(to).ItemInSlot);
                AimAt(OpenVRStandIn.Head.Position + new Vector3(5f, 5f, 0f));
                Assert.False(Ring.enabled);
            }
            finally { item.GetRemovedByExternalFactor("test"); }
        }
    }
}
