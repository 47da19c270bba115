using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;

namespace SulfurVR.Dev;

// Put down a mark where you are, walk off, play a bit, then "back to the spot" —
// so a test doesn't stop with a long walk back in between. The spot is remembered
// per level, in its own file. Kept across a restart.
internal static class TestSpot
{
    private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "SulfurVR.testspot");

    /// <summary>
    /// Numbers are written and read with the invariant culture, so the decimal point stays a dot; a
    /// comma-decimal locale would otherwise misread the file.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register()
    {
        // Any argument other than "save", or none, returns to the spot.
        DevCommands.Register("spot", a => a.Length > 0 && a[0] == "save" ? Save() : Go());
    }

    private static string Where(GameManager gm) =>
        gm.currentEnvironment != null ? $"{gm.currentEnvironment.id}:{gm.currentLevelIndex}" : "";

    public static string Save()
    {
        var gm = StaticInstance<GameManager>.Instance;
        var player = gm?.PlayerScript;
        if (player == null || gm.PlayerUnit == null) return "Not in a level";
        Vector3 p = gm.PlayerUnit.transform.position;
        float heading = player.cameraControls.eulerAngles.y;
        File.WriteAllText(FilePath, string.Join(";",
            Where(gm), p.x.ToString(Inv), p.y.ToString(Inv), p.z.ToString(Inv), heading.ToString(Inv)));
        Plugin.Log.LogInfo($"Test spot saved: {Where(gm)} {p:F1}, heading {heading:0}.");
        return "Saved here";
    }

    public static string Go()
    {
        var gm = StaticInstance<GameManager>.Instance;
        var player = gm?.PlayerScript;
        if (player == null || gm.PlayerUnit == null) return "Not in a level";
        if (!File.Exists(FilePath)) return "No spot saved";
        var f = File.ReadAllText(FilePath).Split(';');
        // Fewer than five fields counts as no spot.
        if (f.Length < 5) return "No spot saved";
        // The key is environment id plus level index, so another level, or another index in the
        // same environment, is refused.
        if (f[0] != Where(gm)) return "Saved in another level";
        var p = new Vector3(float.Parse(f[1], Inv), float.Parse(f[2], Inv), float.Parse(f[3], Inv));
        TestBench.BackToGame();
        gm.PlayerUnit.TeleportTo(p);
        player.playerCamController.SetRotationAngles(0f, float.Parse(f[4], Inv));
        Plugin.Log.LogInfo($"Back to the test spot {p:F1}.");
        return "Back at the spot";
    }
}
