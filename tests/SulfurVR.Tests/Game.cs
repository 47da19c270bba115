/*
 * Builds the single booted game that every test class in the "game" collection shares. It lays out
 * a plug-in folder and SteamVR files under a unique temporary Root, sets the test and VR
 * environment switches, and starts BepInEx's Chainloader. It then boots the game and drives frames
 * until the first level is playing. After that, tests advance time only through Frames and read
 * the BepInEx log and the plug-in's .cfg through Log and ConfigText. Dispose deletes Root once the
 * last test is done.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace SulfurVR.Tests
{
    // One boot for the whole run, made the way the start makes it: a dev install in a temporary
    // root, VR on, the game continued into its first level. The root goes when the run ends.
    public sealed class Game : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "SulfurVR.Tests." + Guid.NewGuid().ToString("N"));
        public readonly GameManager Manager;

        public Game()
        {
            var plugin = Path.Combine(Root, "BepInEx", "plugins", "SulfurVR");
            Directory.CreateDirectory(plugin);
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugin, "SulfurVR.dll"));
            // The file is written empty, so only its name is present. ArmoryNeedsTheSafetyPlugin
            // still expects SulfurVR.DevSafety.dll to be reported as not loaded.
            File.WriteAllText(Path.Combine(plugin, "SulfurVR.DevSafety.dll"), "");
            Environment.SetEnvironmentVariable("SULFURVR_TEST", "1");
            Environment.SetEnvironmentVariable("SULFURVR_VR", "1");
            // Set before the SteamVR copy and before Chainloader.Start, because
            // ShippedManifestGivesEveryActionItsHandle expects the manifest path under this
            // folder.
            Application.streamingAssetsPath = Path.Combine(Root, "Game_Data", "StreamingAssets");
            var steamVR = Directory.CreateDirectory(Path.Combine(Application.streamingAssetsPath, "SteamVR")).FullName;
            foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "SteamVR")))
                File.Copy(f, Path.Combine(steamVR, Path.GetFileName(f)));
            // The head starts standing at 1.7 m facing forward; tests that move it put it back to
            // this pose.
            OpenVRStandIn.RuntimeUp = true;
            OpenVRStandIn.Head.Set(new Vector3(0f, 1.7f, 0f), Quaternion.identity);

            Chainloader.Start(Root);
            Manager = GameBoot.Boot();
            UnityEngine.Object.FindFirstObjectByType<MenuManager>().LaunchGameForSlot(1, false, null, null);
            // Up to 600 frames. Whenever the game waits at a level transition it is continued, and
            // the loop stops once gameState is Playing. If that never happens, the constructor
            // still returns and the tests fail on their own asserts.
            for (int i = 0; i < 600 && Manager.gameState != GameState.Playing; i++)
            {
                if (Manager.awaitingStartLevel) Manager.ContinueFromTransition();
                Engine.RunFrame();
            }
            // Thirty more frames run after play begins, before the first test starts.
            Engine.RunFrames(30);
        }

        public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
        public string ConfigText => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"));

        public static void Frames(int n = 1) => Engine.RunFrames(n);
        public void Dispose() => Directory.Delete(Root, true);
    }

    /// <summary>
    /// xUnit creates one Game for all classes marked [Collection("game")] and disposes it after
    /// they finish. Tests in one collection do not run in parallel, which these depend on because
    /// they share static state.
    /// </summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
