/*
 * Checks the boot that Game performed. The load, VR start, rig and gamepad lines must be in the
 * log, with no error lines and no exceptions from the plug-in's own source. It then runs a command
 * file ending in quit while a SessionRecorder records. The test clears QuitRequested afterwards so
 * the shared game keeps running, and deletes the session folder it made.
 */
using System.IO;
using System.Linq;
using SulfurVR.Dev;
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
            // Only lines containing "Sanctum VR]", the plug-in's own log source, are checked for
            // exceptions.
            Assert.DoesNotContain(log.Split('\n'), l => l.Contains("Sanctum VR]") && l.Contains("Exception"));

            // A recorded session: after `quit` its folder holds the log and every row.
            var recorder = Plugin.Host.AddComponent<SessionRecorder>();
            var file = Path.Combine(game.Root, "BepInEx", "config", "SulfurVR.devcmd");
            File.WriteAllText(file, "state\nquit\n");
            int frames = 0;
            // At most 60 frames; frames counts the frames run before quit was requested.
            for (; frames < 60 && !Engine.QuitRequested; frames++) Game.Frames(1);
            Assert.Contains("[devcmd] done state:", game.Log);
            Assert.True(Engine.QuitRequested);
            // Cleared so the shared game keeps running frames for the other tests.
            Engine.QuitRequested = false;
            Object.Destroy(recorder);
            Game.Frames(1);
            // Max() takes the last session folder by name.
            var dir = Directory.GetDirectories(Path.Combine(game.Root, "BepInEx", "SulfurVR-sessions")).Max();
            Assert.True(File.Exists(Path.Combine(dir, "LogOutput.log")));
            // motion.csv must hold exactly one line more than the frames counted; for example, 20
            // frames give 21 lines.
            Assert.Equal(1 + frames, File.ReadAllLines(Path.Combine(dir, "motion.csv")).Length);
            // Deleted so the Single() lookup in RecordedSessionPlaysBack still finds only its own
            // folder.
            Directory.Delete(dir, true);
        }
    }
}
