using System.IO;
using UnityEngine;
using Xunit;

namespace SulfurVR.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        readonly Game game;
        public StartTests(Game game) => this.game = game;

        [Fact]
        public void BootsInVrAndRunsTheCommandFile()
        {
            var log = game.Log;
            Assert.Contains("SULFUR: Sanctum VR 0.4.1 loaded", log);
            Assert.Contains("VR started: display running True", log);
            Assert.Contains("VR rig attached to the player", log);
            Assert.Contains("Virtual gamepad added", log);
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain(log.Split('\n'), l => l.Contains("Sanctum VR]") && l.Contains("Exception"));

            var file = Path.Combine(game.Root, "BepInEx", "config", "SulfurVR.devcmd");
            File.WriteAllText(file, "state\nquit\n");
            Game.Frames(60);
            Assert.Contains("[devcmd] done state:", game.Log);
            Assert.True(Engine.QuitRequested);
            Engine.QuitRequested = false;
        }
    }
}
