using System;
using System.IO;
using System.Linq;
using BepInEx;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Core.Items;
using SulfurVR.Dev;
using SulfurVR.Hands;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace SulfurVR.Tests
{
    // The hands: the held item on the controllers, shots from the hand gun, the own gloves, dual pistols,
    // the two-handed hold, recoil routing, barrel aim assist, guns in walls, hand pushes and throws.
    [Collection("game")]
    public sealed class HandsTests : IDisposable
    {
        readonly Game game;
        public HandsTests(Game game) => this.game = game;

        static OpenVRStandIn.Device L => OpenVRStandIn.Left;
        static OpenVRStandIn.Device R => OpenVRStandIn.Right;
        static EquipmentManager Em => StaticInstance<GameManager>.Instance.PlayerScript.equipmentManager;
        // A pose relative to the tracked head (x right, y up, z ahead).
        static void Put(OpenVRStandIn.Device d, float x, float y, float z, float yaw = 0f) =>
            d.Set(OpenVRStandIn.Head.Position + new Vector3(x, y, z), Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-VRConfig.GripPitch.Value, 0f, 0f));
        static void Untrack(OpenVRStandIn.Device d) => d.Connected = d.Tracked = false;
        static void Axis(string a, float v) => OpenVRStandIn.Axes["/actions/main/in/" + a] = new Vector2(v, 0f);
        static void Press(string a, bool on = true) => OpenVRStandIn.Buttons["/actions/main/in/" + a] = on;
        static float Yaw(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        public void Dispose()
        {
            OpenVRStandIn.Buttons.Clear();
            OpenVRStandIn.Axes.Clear();
            Untrack(L); Untrack(R);
            if (Em.weaponCurrentSlot != InventorySlot.Weapon1) Em.ChangeWeapon(InventorySlot.Weapon1, true, true);
            ((Weapon)Em.CurrentHoldable).iAmmoCurrent = 6; // the Snut's shots given back
            Game.Frames(3);
        }

        // Job: the held gun follows the weapon hand's controller, the glove's wrist on the hand.
        [Fact]
        public void HeldGunFollowsTheRightController()
        {
            Put(R, 0.2f, -0.3f, 0.35f);
            Game.Frames(3);
            var gun = (Weapon)HandRig.Held;
            Vector3 wrist = HandRig.GripWrist.position, fwd = gun.BarrelTransform.forward;
            Put(R, 0.3f, -0.2f, 0.35f);
            Game.Frames(3);
            Assert.True(HandRig.HoldsGun);
            Assert.Equal(0.1f, HandRig.GripWrist.position.x - wrist.x, 3);
            Assert.Equal(0.1f, HandRig.GripWrist.position.y - wrist.y, 3);
            Put(R, 0.3f, -0.2f, 0.35f, 40f);
            Game.Frames(3);
            Assert.Equal(40f, Yaw(gun.BarrelTransform.forward) - Yaw(fwd), 0);
            Assert.Contains("Hands on Snut38: held by the right glove", game.Log);
        }

        // Job: the shot leaves the hand gun's barrel along the hand, not along the head.
        [Fact]
        public void ShotLeavesTheBarrelAlongTheHand()
        {
            Put(R, 0.2f, -0.3f, 0.35f, -30f);
            Game.Frames(3);
            var gun = (Weapon)HandRig.Held;
            var shot = Fire();
            Assert.True(Vector3.Distance(gun.BarrelPosition, shot.barrelPosition) < 0.1f);
            Assert.InRange(Yaw(shot.velocity), -32f, -28f);
            Assert.Contains("[shot]", game.Log);
        }

        // Job: the own gloves follow the free controller; a new hand size rebuilds them once.
        [Fact]
        public void OwnHandsFollowTheFreeControllerAndRebuildOnce()
        {
            Put(L, -0.2f, -0.3f, 0.35f);
            Game.Frames(3);
            Vector3 wrist = HandRig.FreeGlove.Wrist.position;
            Put(L, -0.2f, -0.1f, 0.35f);
            Game.Frames(3);
            Assert.Equal(0.2f, HandRig.FreeGlove.Wrist.position.y - wrist.y, 3);
            float size = VRConfig.HandSize.Value;
            try
            {
                VRConfig.HandSize.Value = size + 20f;
                for (int i = 0; i < 250 && !game.Log.Contains("scaled to 0.118"); i++) Game.Frames(1);
                Assert.Single(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "SulfurVR Hands");
                Assert.Contains("scaled to 0.118", game.Log);
            }
            finally { VRConfig.HandSize.Value = size; Game.Frames(3); }
        }

        // A gun drawn from the free Gadget3 slot, and taken away again.
        static InventoryItem Give(ItemId id)
        {
            StaticInstance<PerfectRandom.Sulfur.Core.UI.UIManager>.Instance.InventoryUI.SpawnItemInSlot(AssetAccess.GetAsset(id), InventorySlot.Gadget3, null);
            Em.ChangeWeapon(InventorySlot.Gadget3, true, true);
            return Em.GetItemAtSlot(InventorySlot.Gadget3);
        }
        static void Take(InventoryItem item) { Em.RemoveUsableFromHands(item); item.GetRemovedByExternalFactor("test"); }

        // Pulls a trigger until a shot leaves and returns it as it started; lets go and waits out the cooldown.
        static ProjectileRay Fire(bool left = false)
        {
            var shots = StaticInstance<ProjectileSystem>.Instance._projectiles;
            int before = shots.Length;
            Axis(left ? "aim" : "fire", 1f);
            for (int i = 0; i < 10 && shots.Length == before; i++) Game.Frames(1);
            Assert.True(shots.Length > before);
            var shot = shots[before];
            Axis(left ? "aim" : "fire", 0f);
            Game.Frames(30);
            return shot;
        }

        // Job: an unbraced shot's rumble goes to the weapon hand as one pulse (the skipped camera recoil: RecoilWristTests).
        [Fact]
        public void OneHandedShotRumblesTheWeaponHand()
        {
            Put(R, 0.2f, -0.3f, 0.35f);
            Game.Frames(3);
            var player = StaticInstance<GameManager>.Instance.PlayerScript;
            player.rumble.low = 0f;
            Fire();
            Assert.Equal(0.6f, player.rumble.high);
            Assert.Equal(0f, player.rumble.low);
            Assert.Contains("all on the weapon hand", game.Log);
        }

        // Job: dual pistols fire from the side whose trigger was pulled, along that hand, the rumble on that hand.
        [Fact]
        public void DualPistolsFireFromThePulledSide()
        {
            var item = Give(ItemIds.Weapon_StarAndWitness);
            try
            {
                Put(R, 0.2f, -0.3f, 0.35f, 20f); Put(L, -0.2f, -0.3f, 0.35f, -20f);
                Game.Frames(3);
                var sw = (StarAndWitness)HandRig.Held;
                Assert.True(HandRig.IsDual);
                var rumble = StaticInstance<GameManager>.Instance.PlayerScript.rumble;
                rumble.high = 0f;
                var shot = Fire(left: true);
                Assert.Equal(WeaponSide.Left, HandRig.DualSide);
                Assert.True(Vector3.Distance(sw.barrelLeft.position, shot.barrelPosition) < 0.1f);
                Assert.InRange(Yaw(shot.velocity), -22f, -18f);
                Assert.Equal(0.6f, rumble.low);
                Assert.Equal(0f, rumble.high);
                shot = Fire();
                Assert.Equal(WeaponSide.Right, HandRig.DualSide);
                Assert.True(Vector3.Distance(sw.barrelRight.position, shot.barrelPosition) < 0.1f);
                Assert.InRange(Yaw(shot.velocity), 18f, 22f);
            }
            finally { Take(item); }
        }

        // Job: a free-grip press at the front of a two-handed gun braces it (ADS forced); letting go ends it.
        [Fact]
        public void FreeGripOnTheFrontBracesATwoHandedGun()
        {
            Em.ChangeWeapon(InventorySlot.Weapon2, true, true);
            Put(R, 0.2f, -0.3f, 0.35f); Put(L, -0.1f, -0.3f, 0.6f);
            Game.Frames(70); // the game's off-hand glove is read on the front after the draw
            for (int i = 0; i < 4; i++)
            {
                Assert.True(HandRig.SupportPoint(out Vector3 front, out _));
                Assert.True(HandRig.Palm(true, out Vector3 palm));
                L.Position += front - palm;
                Game.Frames(2);
            }
            Press("gripleft");
            Game.Frames(15);
            Assert.True(TwoHand.Braced);
            Assert.True(Em.IsAimingDownSight);
            Assert.Contains("[twohand] took the Breacher8 in both hands", game.Log);
            Press("gripleft", false);
            Game.Frames(3);
            Assert.False(TwoHand.Holding);
            Assert.Contains("[twohand] let go of the gun (let go)", game.Log);
        }

        // Job: the shot out of the barrel is bent toward an enemy inside the cone, only with aim assist on.
        [Theory]
        [InlineData(1f, true)]
        [InlineData(0f, false)]
        public void AimAssistBendsTheBarrelShotTowardAnEnemy(float level, bool bent)
        {
            Put(R, 0.2f, -0.3f, 0.35f);
            Game.Frames(3);
            var gun = (Weapon)HandRig.Held;
            var gm = StaticInstance<GameManager>.Instance;
            Vector3 target = gun.BarrelPosition + Quaternion.Euler(0f, 2.5f, 0f) * gun.BarrelTransform.forward * 10f;
            StaticInstance<AsyncAssetLoading>.Instance.units.First(u => u.name == "TargetDummy").SpawnUnitAsync(gm, target - Vector3.up * 0.9f, Quaternion.identity);
            var dummy = gm.aliveNpcs.Last();
            float was = VRConfig.AimAssist.Value, spread = gun.weaponDefinition.spread;
            try
            {
                VRConfig.AimAssist.Value = level;
                gun.weaponDefinition.spread = 0f;
                Vector3 fwd = gun.BarrelTransform.forward;
                var shot = Fire();
                float off = Vector3.Angle(fwd, shot.velocity);
                if (bent) Assert.InRange(off, 0.2f, 2.5f); else Assert.True(off < 0.05f);
            }
            finally
            {
                VRConfig.AimAssist.Value = was; gun.weaponDefinition.spread = spread;
                gm.aliveNpcs.Remove(dummy); gm.npcs.Remove(dummy);
                UnityEngine.Object.Destroy(dummy.gameObject);
            }
        }

        // Job: a muzzle pushed through a wall fires from in front of the wall, never from behind it.
        [Fact]
        public void MuzzleThroughAWallFiresFromItsFront()
        {
            Vector3 head = VR.HeadRig.HeadWorldPosition;
            var wall = new GameObject("HandsTestWall");
            wall.transform.position = head + new Vector3(0f, -0.3f, 0.4f);
            wall.AddComponent<BoxCollider>().size = new Vector3(3f, 2f, 0.05f);
            try
            {
                Put(R, 0.2f, -0.3f, 0.7f);
                Game.Frames(3);
                Assert.True(((Weapon)HandRig.Held).BarrelPosition.z > wall.transform.position.z);
                var shots = StaticInstance<ProjectileSystem>.Instance._projectiles;
                int n = shots.Length;
                var shot = Fire();
                Assert.True(shot.barrelPosition.z < wall.transform.position.z - 0.025f);
                Assert.Equal(wall.transform.position.z - 0.025f, shots[n].position.z, 3);   // lands on its front
                Assert.Contains("BLOCKED by HandsTestWall", game.Log);
            }
            finally { UnityEngine.Object.Destroy(wall); }
        }

        // Job: a hand swept low through the level's crate (ahead on the left) pushes it along, with a
        // haptic tick; it comes to rest on the ground.
        [Fact]
        public void HandSweepPushesTheCrateAndItComesToRest()
        {
            var rb = GameObject.Find("Crate").GetComponent<Rigidbody>();
            var (at, turn) = (rb.position, rb.rotation);
            int ticks = OpenVRStandIn.Haptics.Count;
            OpenVRStandIn.Head.Set(new Vector3(0f, 1.4f, 0f), Quaternion.identity);   // bent over it
            try
            {
                for (int i = 0; i < 30; i++)
                {
                    Put(L, -0.5f, -0.85f, 0.3f + i * 0.025f);
                    L.Velocity = new Vector3(0f, 0f, 2.25f);
                    Game.Frames(1);
                }
                Assert.True(rb.linearVelocity.z > 0.3f);
                Assert.True(OpenVRStandIn.Haptics.Count > ticks);
                L.Velocity = Vector3.zero;
                Untrack(L);
                Game.Frames(90);
                Assert.True(rb.IsSleeping());
                Assert.True(rb.position.z > at.z + 0.1f);
                Assert.Equal(0f, rb.GetComponent<Collider>().bounds.min.y, 1);
            }
            finally
            {
                L.Velocity = Vector3.zero;
                OpenVRStandIn.Head.Set(new Vector3(0f, 1.7f, 0f), Quaternion.identity);
                rb.transform.SetPositionAndRotation(at, turn);
                rb.linearVelocity = rb.angularVelocity = Vector3.zero;
            }
        }

        // Job: throwing by hand: trigger closes the hand, a quick forward swing and release throws the knife along the swing.
        [Fact]
        public void SwingAndReleaseThrowsTheKnife()
        {
            Em.ChangeWeapon(InventorySlot.Gadget2, true, true);
            Put(R, 0.2f, -0.3f, 0.1f);
            Game.Frames(60);
            var knives = (ThrowableWeapon)HandRig.Held;
            int stack = knives.iAmmoCurrent;
            var shots = StaticInstance<ProjectileSystem>.Instance._projectiles;
            int before = shots.Length;
            Axis("fire", 1f);
            Game.Frames(20);
            for (int i = 0; i < 12; i++)
            {
                Put(R, 0.2f, -0.3f, 0.1f + i * 0.05f);
                R.Velocity = new Vector3(0f, 0f, 4.5f);
                Game.Frames(1);
            }
            Axis("fire", 0f);
            Game.Frames(3);
            R.Velocity = Vector3.zero;
            Assert.Equal(stack - 1, knives.iAmmoCurrent);
            knives.iAmmoCurrent = stack;
            Assert.True(shots.Length > before);
            Assert.InRange(Yaw(shots[before].velocity), -20f, 20f);
        }

        // Job: the hold checks: holdcheck judges the held gun's grip, holdcheck all writes every gallery
        // weapon's; a mesh posed away from a throwable's palm is learnt as a stray, listed, and forgotten.
        [Fact]
        public void HoldChecksJudgeTheGripAndStraysAreListedAndForgotten()
        {
            Put(R, 0.2f, -0.3f, 0.35f);
            Em.ChangeWeapon(InventorySlot.Weapon2, true, true);
            Game.Frames(60);
            Assert.EndsWith("HOLD OK", DevCommands.RunLine("holdcheck"));
            var tsv = Path.Combine(game.Root, "hold.tsv");
            Assert.Contains("9 weapons (5 guns)", DevCommands.RunLine("holdcheck all " + tsv));
            Assert.Contains("Weapon_Breacher8\tBreacher 8\tShotgun\tLR", File.ReadAllText(tsv));

            Em.ChangeWeapon(InventorySlot.Gadget1, true, true);
            var grenade = (Weapon)Em.CurrentHoldable;
            var stray = new GameObject("TestStray", typeof(MeshRenderer), typeof(MeshFilter));
            stray.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * 0.05f) };
            stray.transform.SetParent(grenade.transform, false);
            stray.transform.localPosition = new Vector3(0f, 0.3f, -0.3f);
            try
            {
                Game.Frames(120);
                var file = Path.Combine(Paths.ConfigPath, "SulfurVR.handstrays.test");
                Assert.Matches("^Weapon_PineappleGrenade/.*/TestStray:", DevCommands.RunLine("handstrays"));
                Assert.Matches("stray Weapon_PineappleGrenade/.*/TestStray:", File.ReadAllText(file));
                Assert.EndsWith("forgotten, file deleted", DevCommands.RunLine("handstrays clear"));
                Assert.False(File.Exists(file));
                Assert.StartsWith("none remembered", DevCommands.RunLine("handstrays"));
            }
            finally { UnityEngine.Object.Destroy(stray); }
        }
    }
}
