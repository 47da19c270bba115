using System;
using System.IO;
using System.Reflection;
using SulfurVR.UI;
using SulfurVR.VR;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace SulfurVR.Dev;

/// <summary>
/// Play-testing helpers: weapons and ammo into the backpack, enemies in
/// front of you, kill/amulet/teleport.
/// </summary>
internal static class TestBench
{
    // One of each class (a gun for every bullet type) and every ammo type.
    private static readonly string[] Kit =
    {
        "Weapon_Snut38", "Weapon_Dirk", "Weapon_Breacher8", "Weapon_Typhoon", "Weapon_Farsight",
        "Weapon_ThrowingKnives", "Weapon_PineappleGrenade", "Weapon_Katana",
        "Ammo_9mm", "Ammo_9mm", "Ammo_12Ga", "Ammo_556", "Ammo_762", "Ammo_50BMG"
    };

    public static void Register()
    {
        // An unknown or missing subcommand throws with the usage text.
        DevCommands.Register("bench", a =>
        {
            switch (a.Length > 0 ? a[0] : "")
            {
                case "kit": return GiveKit();
                case "melee": return Spawn("GoblinSpearman");
                case "archer": return Spawn("CorruptedGoblinArcher");
                case "kill": return KillAll();
                case "amulet": return FillAmulet();
                case "caves": return GoTo(WorldEnvironmentIds.Caves);
                case "hub": return GoTo(WorldEnvironmentIds.Church);
                default: throw new Exception("bench kit|melee|archer|kill|amulet|caves|hub");
            }
        });
    }

    private static GameManager Gm() => StaticInstance<GameManager>.Instance;

    public static string GiveKit()
    {
        if (Gm()?.PlayerScript == null) return "Not in a level";
        int put = 0;
        // Ammo_9mm is listed twice, so a complete kit is 14 additions.
        foreach (var n in Kit)
        {
            // Names resolve through ItemIds' static fields. A name this game build lacks, or one
            // whose asset isn't loaded, is skipped.
            var f = typeof(ItemIds).GetField(n);
            if (f == null) continue;
            var item = AssetAccess.GetAsset((ItemId)f.GetValue(null));
            if (item == null) continue;
            if (StaticInstance<UIManager>.Instance.PlayerBackpackGrid.AddItem(item)) put++;
        }
        // put counts only items actually added, so skipped names lower it as well as a full
        // backpack.
        return put != Kit.Length
            ? $"{put} of {Kit.Length} items (backpack full?)"
            : "Kit in the backpack";
    }

    /// <summary>
    /// A thing to shoot at or stab, a few metres ahead of where you're
    /// looking. No ground to find, so this doesn't depend on the map.
    /// </summary>
    public static string Spawn(string unitName)
    {
        var gm = Gm();
        if (gm?.PlayerScript == null) return "Not in a level";
        var f = typeof(UnitIds).GetField(unitName);
        if (f == null) return "Unknown enemy " + unitName;
        var unit = AssetAccess.GetAsset((UnitId)f.GetValue(null));
        if (unit == null) return "Enemy not loaded";
        Transform p = gm.PlayerScript.transform;
        // Body yaw plus head yaw, so "ahead" is where the head faces on the horizontal plane.
        Quaternion yaw = Quaternion.Euler(0f, gm.PlayerScript.cameraControls.eulerAngles.y
                                             + HeadRig.HeadRotation.eulerAngles.y, 0f);
        // 6 m ahead of and 0.5 m above the player's origin.
        Vector3 where = p.position + yaw * new Vector3(0f, 0.5f, 6f);
        // The unit faces back toward the player. The spawn is asynchronous, so the unit may not
        // exist yet when this returns.
        unit.SpawnUnitAsync(gm, where, Quaternion.LookRotation(-(yaw * Vector3.forward)));
        Plugin.Log.LogInfo($"Test bench: {unitName} spawned at {where:F1}.");
        return unitName + " in front of you";
    }

    public static string KillAll()
    {
        var um = StaticInstance<UnitManager>.Instance;
        if (um == null) return "Not in a level";
        um.KillAllUnits();
        return "Enemies killed";
    }

    public static string FillAmulet()
    {
        var stats = Gm()?.PlayerUnit?.Stats;
        if (stats == null) return "Not in a level";
        var amulet = AssetAccess.GetAsset(WorldResources.Amulet);
        // Falls back to 5 when the asset is missing or gives no maximum.
        int cap = amulet != null && amulet.maxAmountStored > 0 ? amulet.maxAmountStored : 5;
        // For example, cap 5 with 2 stored adds 3. At or above the cap nothing is added, yet the
        // reply still says full.
        int need = cap - stats.GetWorldResourceStash(WorldResources.Amulet);
        if (need > 0) stats.ModifyWorldResource(AssetAccess.GetAsset(WorldResources.Amulet), need, null);
        return "Amulet full";
    }

    /// <summary>
    /// Closes the VR menu and unpauses the game before leaving the level.
    /// </summary>
    public static void BackToGame()
    {
        VRMenu.Instance?.Close();
        var gm = Gm();
        // Only a paused game is resumed.
        if (gm != null && gm.gameState == GameState.PauseMenu) gm.ResumeGame();
    }

    public static string GoTo(WorldEnvironmentIds where)
    {
        var gm = Gm();
        if (gm?.PlayerScript == null) return "Not in a level";
        // The menu closes and the game unpauses before the load starts.
        BackToGame();
        // The church hub has its own call; every other place loads at level index 0.
        if (where == WorldEnvironmentIds.Church) gm.GoToChurchHub(LoadingMode.Fast);
        else gm.GoToLevel(where, 0, LoadingMode.Fast);
        return "Going to " + where;
    }
}

/// <summary>
/// Both fields are computed once per process, at first use, so a marker file or variable set later
/// needs a restart. DevInstall must stay above Active, because static fields initialise in textual
/// order and Active reads it.
/// </summary>
internal static class TestMode
{
    // Only an install that carries the dev safety plugin counts; without it a
    // marker file or the SULFURVR_TEST variable does nothing.
    public static readonly bool DevInstall =
        File.Exists(Path.Combine(BepInEx.Paths.PluginPath, "SulfurVR", "SulfurVR.DevSafety.dll"));

    /// <summary>
    /// Test mode: a dev install plus SULFURVR_TEST=1 or the marker file.
    /// </summary>
    public static readonly bool Active = DevInstall && (
        Environment.GetEnvironmentVariable("SULFURVR_TEST") == "1"
        || File.Exists(Path.Combine(BepInEx.Paths.PluginPath, "SulfurVR", "SULFURVR_TEST.txt")));
}
