/*
 * Checks VRConfig's rules on files written for it: a file with an older ConfigVersion is migrated
 * when bound and ends at version 4, and the comfort preset tracks the three comfort settings. Each
 * test binds a fresh file under the shared Game root. Dispose rebinds the plug-in's own
 * ConfigFile, so later tests in the "game" collection read and write the real settings again.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace SulfurVR.Tests
{
    // The settings' rules: the migrations of older .cfg files and the comfort presets. Each test binds
    // VRConfig to a file of its own, then back to the plug-in's.
    [Collection("game")]
    public sealed class ConfigTests : IDisposable
    {
        readonly Game game;
        public ConfigTests(Game game) => this.game = game;
        /// <summary>
        /// Runs after every test. Without it, VRConfig would stay bound to a temporary file, and
        /// settings changed by later tests would not reach the .cfg that Game.ConfigText reads.
        /// </summary>
        public void Dispose() => VRConfig.Bind(Chainloader.PluginInfos[Plugin.Guid].Instance.Config);

        void BindFile(string text)
        {
            // A new GUID name on each call keeps every test on its own file, so no test reads
            // values another wrote. The files sit under Root and are deleted with it.
            var path = Path.Combine(game.Root, Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, text);
            // The asserts read values right after Bind returns, so any migration has already run
            // by the end of this call.
            VRConfig.Bind(new ConfigFile(path, true, null));
        }

        /// <summary>
        /// Traced rows: version 1 turns AimHelper Laser into Off and GripPitch 30 into 43; version
        /// 2 still turns Laser into Off but keeps 30; version 3 keeps both. Every row ends at
        /// version 4.
        /// </summary>
        [Theory]
        [InlineData(1, AimHelper.Laser, AimHelper.Off, 43f)]
        [InlineData(2, AimHelper.Laser, AimHelper.Off, 30f)]
        [InlineData(3, AimHelper.Laser, AimHelper.Laser, 30f)]
        public void OldFilesAreMigrated(int version, AimHelper written, AimHelper loaded, float grip)
        {
            // The \n-separated text lays out the [General], [Body] and [Hands] sections the way a
            // written .cfg does.
            BindFile($"[General]\nConfigVersion = {version}\n\n[Body]\nAimHelper = {written}\n\n[Hands]\nGripPitch = 30\n");
            Assert.Equal(loaded, VRConfig.AimHelp.Value);
            Assert.Equal(grip, VRConfig.GripPitch.Value);
            Assert.Equal(4, VRConfig.ConfigVersion.Value);
        }

        [Fact]
        public void PresetsFollowTheirSettings()
        {
            // An empty file gives every setting its default before the preset is applied.
            BindFile("");
            VRConfig.ApplyPreset(ComfortPreset.Comfort);
            Assert.Equal((TurnMode.Snap, VignetteLevel.Strong, EffectsLevel.Reduced, ComfortPreset.Comfort),
                (VRConfig.TurnMode.Value, VRConfig.Vignette.Value, VRConfig.ScreenEffects.Value, VRConfig.Preset.Value));

            // ComfortChanged is called after each hand edit because the test expects Preset to be
            // recomputed there. One setting off Comfort's values must read as Custom.
            VRConfig.TurnMode.Value = TurnMode.Smooth;
            VRConfig.ComfortChanged();
            Assert.Equal(ComfortPreset.Custom, VRConfig.Preset.Value);

            // Smooth turning with the vignette off and full screen effects is the combination
            // expected to read as Veteran.
            VRConfig.Vignette.Value = VignetteLevel.Off;
            VRConfig.ScreenEffects.Value = EffectsLevel.Full;
            VRConfig.ComfortChanged();
            Assert.Equal(ComfortPreset.Veteran, VRConfig.Preset.Value);
        }
    }
}
