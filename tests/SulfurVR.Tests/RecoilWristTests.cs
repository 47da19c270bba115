using System;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay.Items;
using SulfurVR.Dev;
using SulfurVR.Hands;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace SulfurVR.Tests
{
    // A shot kicks the gun up in the hand (GunRecoil.Kick); the gear on the
    // free forearm (WristGear): bracer, HUD plate, the amulet's medallion, shrine/flashback state.
    [Collection("game")]
    public sealed class RecoilWristTests : IDisposable
    {
        readonly Game game;
        public RecoilWristTests(Game game) => this.game = game;

        static OpenVRStandIn.Device L => OpenVRStandIn.Left;
        static OpenVRStandIn.Device R => OpenVRStandIn.Right;
        static Player P => StaticInstance<GameManager>.Instance.PlayerScript;
        static EquipmentManager Em => P.equipmentManager;
        static void Put(OpenVRStandIn.Device d, float x, float y, float z) =>
            d.Set(OpenVRStandIn.Head.Position + new Vector3(x, y, z), Quaternion.identity);
        static void Untrack(OpenVRStandIn.Device d) => d.Connected = d.Tracked = false;
        static void Press(string a, bool on) => OpenVRStandIn.Buttons["/actions/main/in/" + a] = on;
        static void Grip()
        {
            Press("gripleft", true);
            Game.Frames(3);
            Press("gripleft", false);
            Game.Frames(40);
        }
        static Transform Named(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(t => t.name == name);

        public void Dispose()
        {
            OpenVRStandIn.Buttons.Clear();
            OpenVRStandIn.Axes.Clear();
            Untrack(L); Untrack(R);
            if (Em.IsAmuletSelected) Em.SelectLastUsedWeapon();
            if (Em.weaponCurrentSlot != InventorySlot.Weapon1) Em.ChangeWeapon(InventorySlot.Weapon1, true, true);
            Game.Frames(30);
        }

        // One trigger pull of the held gun; returns the peak lift of the placed weaponsRoot over
        // the next frames (degrees, up positive), the lift left a second and a half later, and
        // the peak of the game's camera recoil over those frames.
        (float peak, float after, float view) Shot()
        {
            var gun = (Weapon)HandRig.Held;
            int ammo = gun.iAmmoCurrent;
            gun.iAmmoCurrent = Math.Max(ammo, 1);
            Vector3 fwd = P.weaponsRoot.forward;
            float Lift() => Vector3.Angle(P.weaponsRoot.forward, fwd) * Mathf.Sign(P.weaponsRoot.forward.y - fwd.y + 1e-6f);
            OpenVRStandIn.Axes["/actions/main/in/fire"] = new Vector2(1f, 0f);
            float peak = 0f, view = 0f;
            for (int i = 0; i < 30; i++)
            {
                Game.Frames(1);
                if (i == 2) OpenVRStandIn.Axes["/actions/main/in/fire"] = Vector2.zero;
                peak = Mathf.Max(peak, Lift());
                view = Mathf.Max(view, P.cameraRecoil.toApply + P.cameraRecoil.applied);
            }
            Game.Frames(120);
            gun.iAmmoCurrent = ammo;
            return (peak, Lift(), view);
        }

        // The job: the shot lifts the gun in the hand and settles, thumps the weapon
        // hand, and the game's view stays still; RecoilStrength 0 kicks nothing.
        [Fact]
        public void AShotKicksTheGunUpInTheHandNotTheView()
        {
            Put(R, 0.2f, -0.3f, 0.35f);
            Game.Frames(10);
            int pulses = OpenVRStandIn.Haptics.Count;
            var (peak, after, view) = Shot();
            Assert.InRange(peak, 1.2f, 1.45f);   // the game's 2 x 0.7
            Assert.Equal(0f, after, 2);
            Assert.Contains(OpenVRStandIn.Haptics.Skip(pulses), h => h.Hand == "right" && h.Frequency == 90f);
            Assert.Equal(0f, view);
            Assert.Contains("[recoil] Snut38", game.Log);

            float was = VRConfig.RecoilStrength.Value;
            try
            {
                VRConfig.RecoilStrength.Value = 0f;
                Assert.Equal(0f, Shot().peak, 2);
            }
            finally { VRConfig.RecoilStrength.Value = was; }
        }

        // The rule: a two-handed gun braced with both hands kicks half as high.
        [Fact]
        public void BothHandsOnATwoHandedGunHalveTheKick()
        {
            Em.ChangeWeapon(InventorySlot.Weapon2, true, true);
            Put(R, 0.2f, -0.3f, 0.35f); Put(L, -0.1f, -0.3f, 0.6f);
            Game.Frames(70);   // the game's off-hand glove is read on the front after the draw
            for (int i = 0; i < 4; i++)   // the free palm onto the front, then its grip held
            {
                HandRig.SupportPoint(out Vector3 front, out _);
                HandRig.Palm(true, out Vector3 palm);
                L.Position += front - palm;
                Game.Frames(2);
            }
            Press("gripleft", true);
            Game.Frames(15);
            Assert.True(TwoHand.Braced);
            Assert.Equal(0.7f, Shot().peak, 1);
        }

        // The bracer and its plate ride the free forearm with BodyHud's rows on it; the
        // medallion flies to the amulet and back home; shrine and flashback states follow the game.
        [Fact]
        public void TheWristGearRidesTheFreeForearmAndTheMedallionFliesOutAndHome()
        {
            int log = game.Log.Length;
            Put(L, -0.2f, -0.3f, 0.35f);
            Game.Frames(5);
            Transform gear = Named("SulfurVR Wrist Gear");
            Vector3 at = gear.position;
            Put(L, -0.2f, -0.1f, 0.35f);
            Game.Frames(3);
            Assert.True(WristGear.Visible);
            Assert.Equal(0.2f, gear.position.y - at.y, 2);
            var plate = WristGear.Plate;
            Assert.True(plate.gameObject.activeInHierarchy && plate.IsChildOf(gear));
            Assert.True(plate.Find("Health").childCount > 0);
            DevCommands.RunLine("bench amulet");
            Game.Frames(2);
            Assert.Equal("Return ready", plate.Find("Charge").GetComponent<TMPro.TMP_Text>().text);
            Assert.NotEmpty(plate.Find("Coins/Count").GetComponent<TMPro.TMP_Text>().text);

            // Out: the medallion leaves the wrist for the amulet's pivot.
            Transform medallion = Named("SulfurVR Medallion");
            Grip();
            Assert.True(HandRig.AmuletOut);
            Assert.True(Vector3.Distance(medallion.position, HandRig.AmuletPivot.position) < 0.01f);
            Assert.True(Vector3.Distance(medallion.position, plate.position) > 0.1f);

            var helper = Em.CurrentHoldable.GetComponent<AmuletHelper>();
            helper.StartFlashback();
            Game.Frames(30);
            Assert.True(WristGear.InFlashback);
            helper.EndFlashback();
            Game.Frames(100);
            Assert.False(WristGear.InFlashback);

            // The free grip puts it away: the medallion lands back on the bracer.
            Grip();
            Assert.False(Em.IsAmuletSelected);
            Assert.Matches(@"medallion back on the wrist \(clac\), \+0\.3\d s after the stow", game.Log.Substring(log));   // its 0.3 s flight
            Assert.True(Vector3.Distance(medallion.position, plate.position) < 0.1f);

            // The level's shrine, one snap turn right: used, the game raises the amulet and refills it;
            // the free grip leaves it up until the game lowers it.
            OpenVRStandIn.Axes["/actions/main/in/turn"] = new Vector2(1f, 0f);
            Game.Frames(3);
            OpenVRStandIn.Axes.Clear();
            Press("interact", true);
            Game.Frames(3);
            Press("interact", false);
            Game.Frames(30);
            try
            {
                Assert.True(WristGear.AtShrine && Em.IsAmuletSelected);
                Grip();
                Assert.True(Em.IsAmuletSelected);
                Assert.Contains("[amulet] L1: a shrine's refill, the amulet stays up.", game.Log);
                Game.Frames(270);
                Assert.False(WristGear.AtShrine || Em.IsAmuletSelected);
            }
            finally { DevCommands.RunLine("turn -45"); }
        }
    }
}
