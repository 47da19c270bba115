/*
 * A developer console command, "gallery", equips one player weapon at a time at a fixed spot in a
 * level, plays it through timed phases (draw, fire, reload, aim, inspect, gun-side pose), takes
 * screenshots and logs, every frame, where the offhand sits against the weapon's mesh. Command
 * dispatches to Begin, End and Launch. Launch runs Sequence under Guard: Sequence runs Load and
 * then one phase body after another. Each phase builds a Timeline whose Run fires actions and
 * shots on unscaled time, samples the hold each frame and logs a summary at the end. "out" must
 * come before begin, load or run, and begin needs a live level. Every run ends with Finish, which
 * releases held inputs and appends a "done" line to a request file that Update keeps flushing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.Hands;
using SulfurVR.Input;
using SulfurVR.VR;
using UnityEngine;
using UnityEngine.XR;
using Time = UnityEngine.Time;

namespace SulfurVR.Dev;

/// <summary>
/// A MonoBehaviour so it can own coroutines and get Update; it registers its command on Awake.
/// </summary>
internal sealed class WeaponGallery : MonoBehaviour
{
    /// <summary>
    /// Thrown as the error text whenever the verb or its arguments don't fit.
    /// </summary>
    private const string Usage = "gallery list [tsv] | out <dir> | begin [x y z yaw [pitch]] | end | load <id> | run <id> [phases] | stop | hold";

    /// <summary>
    /// Absolute folder set by "out"; while null, begin, load and run are refused.
    /// </summary>
    private string outDir;
    /// <summary>
    /// True between begin and end. While it is set, Update does the per-frame upkeep of the held
    /// weapon; while it is clear, Update watches level loading instead.
    /// </summary>
    private bool active;
    /// <summary>
    /// The spot from begin, reapplied by every Load so each weapon is shot from the same place and
    /// view.
    /// </summary>
    private bool spotSet;
    /// <summary>
    /// Set while a charged melee swing is held; Update keeps pushing the melee cooldown ahead for
    /// as long as it stays set.
    /// </summary>
    private bool meleeHold;
    /// <summary>
    /// Set while the side phase has the gun-side pose on, so that Release can put "handfake on"
    /// back if the phase is cut short.
    /// </summary>
    private bool gunSide;
    /// <summary>
    /// Set by Load only after the weapon has landed in its slot; when it is false, Sequence stops
    /// before any phase.
    /// </summary>
    private bool loaded;
    private Vector3 spotPos;
    private float spotYaw, spotPitch;

    // Null while idle.
    private Coroutine running;
    /// <summary>
    /// Tag of the current run, reported by Abort in its "aborted" line.
    /// </summary>
    private string runningId;
    /// <summary>
    /// Counts launches. Guard compares it with its own serial so a run only clears the running
    /// handle while it is still the latest run.
    /// </summary>
    private int runSerial;
    /// <summary>
    /// The serial of the last run that ended, whether it completed or was aborted.
    /// </summary>
    private int finishedSerial;
    /// <summary>
    /// Reset by Sequence, counted by TakeShot and reported by Finish.
    /// </summary>
    private int shotsTaken;
    /// <summary>
    /// Start time of the current Timeline, so that TakeShot can log each shot's offset into the
    /// phase.
    /// </summary>
    private float shotStart;

    /// <summary>
    /// Slot that Load put the weapon into; Draw switches the hands to it.
    /// </summary>
    private InventorySlot currentSlot = InventorySlot.Weapon1;

    /// <summary>
    /// Request file in the BepInEx config folder; Flush appends lines to it.
    /// </summary>
    private static string CapReqPath => Path.Combine(Paths.ConfigPath, "SulfurVR.capreq");
    /// <summary>
    /// Lines waiting to be written to the request file, kept in order.
    /// </summary>
    private readonly List<string> capQueue = new List<string>();
    private float nextMenuCheck;
    /// <summary>
    /// Time the main menu was first seen, or -1 while it is absent.
    /// </summary>
    private float menuSince = -1f;
    private float readySince = -1f;
    private bool menuLogged;
    private bool awaitingLogged;
    /// <summary>
    /// Set when a level load starts and cleared once "level ready" is logged, so each load is
    /// logged once.
    /// </summary>
    private bool levelArmed;

    // Filled on first use.
    private static Dictionary<ushort, string> idNames;

    private void Awake()
    {
        // Every "gallery ..." line typed at the dev console arrives in Command as its words.
        DevCommands.Register("gallery", Command);
        Plugin.Log.LogInfo("[gallery] commands ready (v2)");
    }

    private string Command(string[] args)
    {
        // args[0] is the verb. The returned string is the reply, and a thrown exception's message
        // becomes the error reply.
        if (args.Length == 0) throw new Exception(Usage);
        // The remaining words rejoined with single spaces, so a path containing spaces, such as
        // "out D:\My Shots", survives as one argument.
        var rest = string.Join(" ", args.Skip(1));
        switch (args[0])
        {
            case "list":
                // With no further words no TSV is written; otherwise the rest is the TSV path.
                return List(rest.Length > 0 ? rest : null);
            case "out":
            {
                if (rest.Length == 0) throw new Exception("gallery out <dir>");
                // Only rooted paths are accepted, so the folder does not depend on the game's
                // working directory.
                if (!Path.IsPathRooted(rest)) throw new Exception("gallery out needs an absolute folder: " + rest);
                Directory.CreateDirectory(rest);
                outDir = rest;
                return "shots go to " + outDir;
            }
            case "begin":
                return Begin(args.Skip(1).ToArray());
            case "end":
                return End();
            case "load":
            case "run":
            {
                if (args.Length < 2) throw new Exception(Usage);
                var which = args[1];
                try
                {
                    // This check sits inside the try, so a refused run still puts a "done <id>
                    // failed" line in the request file, the same as a run that ended, before the
                    // exception is rethrown as the reply.
                    if (outDir == null) throw new Exception("no output folder: gallery out <dir> first");
                    var w = Find(which);
                    var loadOnly = args[0] == "load";
                    // "load" runs no phases. For "run", the remaining words are phase names, and
                    // none means DefaultPhases.
                    var phases = loadOnly ? Array.Empty<string>() : args.Skip(2).ToArray();
                    Launch(w, phases, loadOnly, which);
                    return loadOnly
                        ? "loading " + IdName(w)
                        : "running " + IdName(w) + " (" + string.Join(",", phases.Length > 0 ? phases : DefaultPhases(w)) + ")";
                }
                catch (Exception e)
                {
                    Request("done " + which + " failed");
                    Plugin.Log.LogWarning("[gallery] done " + which + " shots=0 failed: " + e.Message);
                    throw;
                }
            }
            case "stop":
                // Abort does nothing when no run is active; "stopped" is returned either way.
                Abort();
                return "stopped";
            case "hold":
                // A single measurement of whatever is in hand right now, in the same format as the
                // per-shot log.
                return HoldText(Measure());
            default:
                throw new Exception(Usage);
        }
    }

    private static ItemDatabase Db()
    {
        // The database hangs off the async asset loader, so it is missing until the game has
        // loaded its assets. Until then, list, load and run fail with this message.
        var load = StaticInstance<AsyncAssetLoading>.Instance;
        var db = load != null ? load.itemDatabase : null;
        if (db == null) throw new Exception("no item database yet");
        return db;
    }

    // Expendables, pistol belt, harness and the like are ScriptableItems, not weapons. Only the
    // weapon definitions say how to hold it and fire it, which is all this measures.
    //
    // A definition can be filed under Weapons and still not be one the player can use; those are
    // reported as skipped with the reason.
    internal static List<WeaponSO> Weapons(List<string> skipped)
    {
        // The reasons are tested in the order written and only the first that applies is reported.
        // A deprecated weapon that is also not usable by the player is listed as "not usable by
        // the player".
        var all = new List<WeaponSO>();
        foreach (var item in Db().GetRawList())
            if (item is WeaponSO w)
            {
                var why = !w.usableByPlayer ? "not usable by the player"
                        : w.deprecated ? "deprecated"
                        : !w.AllowedInGame ? "not in the build"
                        : w.prefab == null ? "no prefab"
                        : IsUnused(w) ? "unused"
                        : null;
                // skipped may be null, in which case the reasons are dropped.
                if (why != null) skipped?.Add(IdName(w) + " \"" + w.displayName + "\" (" + why + ")");
                else all.Add(w);
            }
        // Sorted by numeric id, so the n column of list keeps the same order from one call to the
        // next.
        return all.OrderBy(w => w.id.value).ToList();
    }

    // Obsolete definitions are named ZZ_OLD_<name>, or carry NOT_USED / NotUse in their name.
    private static bool IsUnused(WeaponSO w)
    {
        // Null or empty names are never marked; all three tests ignore case.
        bool Marked(string s) => !string.IsNullOrEmpty(s)
            && (s.IndexOf("NOT_USED", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("NotUse", StringComparison.OrdinalIgnoreCase) >= 0
                || s.StartsWith("ZZ_OLD_", StringComparison.OrdinalIgnoreCase));
        // The prefab's name counts too, so an obsolete prefab under a live-looking definition is
        // still caught.
        return Marked(IdName(w)) || Marked(w.name) || Marked(w.displayName)
            || (w.prefab != null && Marked(w.prefab.name));
    }

    // One name, three ways in: the id name (Weapon_CZPistol_Badger), the short name
    // (CZPistol_Badger), or the numeric id.
    private static WeaponSO Find(string s)
    {
        // Searches every WeaponSO in the raw list, not just the ones Weapons() keeps; the first
        // match in list order wins.
        foreach (var item in Db().GetRawList())
            if (item is WeaponSO w)
            {
                var n = IdName(w);
                // "CZPistol_Badger" matches through the "Weapon_" prefix. The numeric form has to
                // be the plain decimal value.
                if (string.Equals(n, s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, "Weapon_" + s, StringComparison.OrdinalIgnoreCase)
                    || w.id.value.ToString(Inv) == s) return w;
            }
        throw new Exception("no weapon " + s);
    }

    // The name of the ItemIds constant that holds the definition's id, read by reflection;
    // a def without one falls back to its asset name.
    internal static string IdName(ItemDefinition d)
    {
        // The table is built once from every public static ItemId field of ItemIds. When two
        // constants share a value, the first field reflection returns keeps the name.
        if (idNames == null)
        {
            idNames = new Dictionary<ushort, string>();
            foreach (var f in typeof(ItemIds).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.FieldType == typeof(ItemId))
                {
                    var id = (ItemId)f.GetValue(null);
                    if (!idNames.ContainsKey(id.value)) idNames[id.value] = f.Name;
                }
        }
        return idNames.TryGetValue(d.id.value, out var name) ? name : d.name;
    }

    /// <summary>
    /// The order here is both the column order of the list TSV and the order of Info's key=value
    /// text.
    /// </summary>
    private static List<KeyValuePair<string, string>> Fields(WeaponSO w)
    {
        // baseAttributes is what authoring set; attributes also counts the runtime modifiers.
        bool auto = w.baseAttributes != null
            && w.baseAttributes.Any(c => c.attribute == ItemAttributes.FULLY_AUTOMATIC && c.value > 0f);
        // Null values become empty strings, so the TSV never gets a gap in its columns.
        KeyValuePair<string, string> F(string k, string v) => new KeyValuePair<string, string>(k, v ?? "");
        string local;
        // Any exception from the localized lookup leaves the name empty instead of failing the
        // whole list.
        try { local = w.LocalizedDisplayName ?? ""; } catch { local = ""; }
        return new List<KeyValuePair<string, string>>
        {
            F("id", IdName(w)),
            F("value", w.id.value.ToString(Inv)),
            F("name", w.displayName),
            F("local", local),
            F("type", w.weaponType.ToString()),
            F("slot", w.slotType.ToString()),
            F("caliber", w.caliber.ToString()),
            F("ammo", w.usesResource.ToString()),
            F("mag", w.iAmmoMax.ToString(Inv)),
            F("rpm", w.rpm.ToString(Inv)),
            F("auto", B(auto)),
            F("ads", B(w.adsEnabled)),
            F("reloadbtn", B(w.reloadWithButton)),
            F("shells", B(w.keepLoadingIfRoom)),
            F("trigger", B(w.firesByTrigger)),
            F("startsempty", B(w.startsEmpty)),
            F("class", w.weightClass.ToString()),
            F("prefab", w.prefab != null ? w.prefab.name : "-"),
        };
    }

    /// <summary>
    /// The name, local and prefab values are quoted with their inner double quotes turned into
    /// single ones; a display name of Big "B" logs as name="Big 'B'".
    /// </summary>
    private static string Info(WeaponSO w) =>
        string.Join(" ", Fields(w).Select(f => f.Key + "=" + (Quoted.Contains(f.Key)
            ? "\"" + f.Value.Replace("\"", "'") + "\"" : f.Value)));

    private static string List(string tsv)
    {
        var skipped = new List<string>();
        var ws = Weapons(skipped);
        var sb = new StringBuilder();
        int n = 0;
        foreach (var w in ws)
        {
            var fields = Fields(w);
            // The header row is written just before the first weapon, so with no weapons the TSV
            // is empty.
            if (n == 0) sb.Append("n\t").Append(string.Join("\t", fields.Select(f => f.Key))).Append('\n');
            n++;
            Plugin.Log.LogInfo(I($"[gallery] weapon n={n} {Info(w)}"));
            // Tabs inside values become spaces, keeping every row to the header's columns.
            sb.Append(n.ToString(Inv)).Append('\t').Append(string.Join("\t", fields.Select(f => f.Value.Replace('\t', ' ')))).Append('\n');
        }
        foreach (var s in skipped) Plugin.Log.LogInfo("[gallery] skipped " + s);
        if (tsv != null)
        {
            var dir = Path.GetDirectoryName(tsv);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(tsv, sb.ToString(), new UTF8Encoding(false));
        }
        return $"{ws.Count} player weapons, {skipped.Count} skipped" + (tsv != null ? ", written to " + tsv : "");
    }

    // --- runs ---------------------------------------------------------------

    private string Begin(string[] a)
    {
        // Refuses to start unless both the player script and the player unit exist, i.e. a level
        // is running.
        var gm = Gm();
        var p = gm != null ? gm.PlayerScript : null;
        if (p == null || gm.PlayerUnit == null) throw new Exception("not in a level");
        if (outDir == null) throw new Exception("no output folder: gallery out <dir> first");
        Directory.CreateDirectory(outDir);
        active = true;
        // The player cannot die during the run; End turns this back off.
        gm.PlayerUnit.SetInvulnerable(true);
        // Stays -1 when coordinates are given, and is logged as open_m=-1.0.
        float open = -1f;
        // With at least four numbers the player is teleported to x y z facing yaw, with an
        // optional pitch. Otherwise the current position is kept and OpenYaw picks the facing.
        if (a.Length >= 4)
        {
            // Parsed with the invariant culture, so decimals must use a dot.
            spotPos = new Vector3(Num(a[0]), Num(a[1]), Num(a[2]));
            spotYaw = Num(a[3]);
            spotPitch = a.Length > 4 ? Num(a[4]) : 0f;
            gm.PlayerUnit.TeleportTo(spotPos);
        }
        else
        {
            spotPos = gm.PlayerUnit.transform.position;
            spotYaw = OpenYaw(gm, spotPos, out open);
            spotPitch = 0f;
        }
        spotSet = true;
        // The argument order is pitch first, then yaw.
        p.playerCamController.SetRotationAngles(spotPitch, spotYaw);
        Plugin.Log.LogInfo(I($"[gallery] begin mode={Mode} xr={XRBoot.Active} xrsettings={XRSettings.enabled} ") +
            I($"xrdevice=\"{XRSettings.loadedDeviceName}\" handrig={HandRig.Instance != null} screen={Screen.width}x{Screen.height} out=\"{outDir}\""));
        Plugin.Log.LogInfo(I($"[gallery] spot pos={V(spotPos)} yaw={spotYaw:0} pitch={spotPitch:0} open_m={open:0.0}"));
        return I($"gallery on ({Mode}) at {V(spotPos)}, yaw {spotYaw:0}");
    }

    // The open direction near the spot, so the first phases don't fire into the geometry.
    private static float OpenYaw(GameManager gm, Vector3 feet, out float open)
    {
        // Rays start 1.4 above the feet.
        var eye = feet + Vector3.up * 1.4f;
        // 24 rays in 15-degree steps, each up to 40 against the geometry mask with triggers
        // ignored; a miss counts as the full 40.
        var hits = new float[24];
        for (int i = 0; i < 24; i++)
        {
            var dir = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
            hits[i] = Physics.Raycast(eye, dir, out var h, 40f, gm.geometryMask, QueryTriggerInteraction.Ignore) ? h.distance : 40f;
        }
        int best = 0; open = -1f;
        for (int i = 0; i < 24; i++)
        {
            // Each direction scores the shortest of its own distance and its two neighbours', so a
            // slot between walls loses to a wide opening. A 40 hit at 90 degrees next to a 2 at 75
            // degrees scores 2.
            float span = Mathf.Min(hits[i], Mathf.Min(hits[(i + 23) % 24], hits[(i + 1) % 24]));
            // The strict comparison keeps the lowest index on ties, so open space in every
            // direction gives yaw 0.
            if (span > open) { open = span; best = i; }
        }
        return best * 15f;
    }

    private string End()
    {
        // Abort runs first, so an active run's release and "done" line happen before
        // invulnerability is lifted.
        Abort();
        active = false;
        spotSet = false;
        var gm = Gm();
        if (gm != null && gm.PlayerUnit != null) gm.PlayerUnit.SetInvulnerable(false);
        // Pushes out any request lines the file refused earlier.
        Flush();
        return "gallery off";
    }

    private void Launch(WeaponSO w, string[] phases, bool loadOnly, string tag)
    {
        // Only one run exists at a time; any earlier run is stopped and reported as aborted.
        Abort();
        var serial = ++runSerial;
        runningId = tag;
        var c = StartCoroutine(Guard(Sequence(w, phases, loadOnly), tag, serial));
        // StartCoroutine runs Guard up to its first yield. If a run fails at once, for instance
        // Load throwing before its first wait, Guard has already finished and set finishedSerial.
        // Its handle is then not stored, so a later Abort won't report it a second time.
        if (finishedSerial != serial) running = c;
    }

    private void Abort()
    {
        if (running == null) return;
        StopCoroutine(running);
        running = null;
        // Records the stopped run as ended before Finish reports it.
        finishedSerial = runSerial;
        Finish(runningId, "aborted");
    }

    // Coroutine-in-coroutine flattened with a stack, so a dying inner coroutine skips its own phase
    // instead of killing the sequence.
    private IEnumerator Guard(IEnumerator root, string id, int serial)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(root);
        int errors = 0;
        while (stack.Count > 0)
        {
            // The top of the stack is the innermost enumerator that is still running.
            var it = stack.Peek();
            bool next; object cur = null;
            // An exception at any depth pops only that enumerator and releases held inputs, and
            // its parent carries on. If Fire throws, Sequence moves to the next phase. If the root
            // throws, the stack empties and the run ends with errors=1.
            try { next = it.MoveNext(); if (next) cur = it.Current; }
            catch (Exception e)
            {
                errors++;
                Plugin.Log.LogWarning($"[gallery] error id={id}: {e.GetType().Name}: {e.Message}");
                stack.Pop();
                Release();
                continue;
            }
            // A finished enumerator is popped and its parent resumes in the same frame, without
            // yielding.
            if (!next) { stack.Pop(); continue; }
            // A nested IEnumerator is entered on the spot instead of as a separate coroutine. Any
            // other yielded value, including null, is handed to Unity.
            if (cur is IEnumerator sub) stack.Push(sub);
            else yield return cur;
        }
        // Clears the handle only while this run is still the latest, so an older run cannot wipe a
        // newer one's handle.
        if (serial == runSerial) running = null;
        finishedSerial = serial;
        Finish(id, errors == 0 ? "ok" : "errors=" + errors);
    }

    private void Finish(string id, string how)
    {
        // Release comes first, so the done line is only written once the inputs are let go.
        Release();
        Request("done " + id);
        Plugin.Log.LogInfo($"[gallery] done {id} shots={shotsTaken} {how}");
    }

    // Whatever a phase left pulled: the trigger, the melee wind-up, the virtual fire button,
    // the gun-side hand pose, a zoom.
    private void Release()
    {
        var em = Em();
        // Each step has its own catch, so one failing call does not stop the rest of the cleanup.
        try { if (em != null) em.ReleaseTrigger(); } catch { }
        if (meleeHold)
        {
            meleeHold = false;
            if (em != null) em.meleeInputCooldown = 0f;
        }
        if (Vr)
        {
            // HoldFire(0) ends any held virtual fire.
            try { VirtualGamepad.HoldFire(0f); } catch { }
            if (gunSide)
            {
                gunSide = false;
                Cmd("handfake on");
            }
        }
        try { if (em != null && em.IsAimingDownSight) em.UnsightWeapon(false); } catch { }
    }

    // --- phases -------------------------------------------------------------

    private enum Kind { Gun, Throwable, Melee }

    private static Kind KindOf(WeaponSO w) =>
        w.slotType == SlotType.Melee ? Kind.Melee
            : w.IsThrowable ? Kind.Throwable : Kind.Gun;

    private static string[] DefaultPhases(WeaponSO w)
    {
        // Every default list starts with draw. A flat-mode gun with a reload button, a 30-round
        // magazine and ADS gets draw,fire,reload,ads,inspect. The same gun in VR gets
        // draw,fire,reload,inspect,side.
        var list = new List<string> { "draw" };
        switch (KindOf(w))
        {
            case Kind.Melee: if (Vr) list.Add("side"); list.Add("fire"); break;
            case Kind.Throwable: list.Add("inspect"); if (Vr) list.Add("side"); list.Add("fire"); break;
            default:
                list.Add("fire");
                if (!w.IsMelee && w.reloadWithButton && w.iAmmoMax > 0) list.Add("reload");
                if (!Vr && !w.IsMelee && w.adsEnabled) list.Add("ads");
                list.Add("inspect");
                if (Vr) list.Add("side");
                break;
        }
        return list.ToArray();
    }

    private IEnumerator Sequence(WeaponSO w, string[] phases, bool loadOnly)
    {
        var id = IdName(w);
        shotsTaken = 0;
        loaded = false;
        Plugin.Log.LogInfo("[gallery] info " + Info(w));
        // Load runs for both load and run. If it throws, Guard pops it and loaded stays false.
        yield return Load(w);
        // Ends here after a load-only request or a failed load.
        if (!loaded || loadOnly) yield break;
        var list = phases.Length > 0 ? phases : DefaultPhases(w);
        Plugin.Log.LogInfo($"[gallery] start id={id} mode={Mode} kind={KindOf(w)} phases={string.Join(",", list)}");
        foreach (var ph in list)
        {
            // Each phase is preceded by a 0.3 s pause.
            yield return Wait(0.3f);
            switch (ph)
            {
                case "draw": yield return Draw(w); break;
                case "fire": yield return Fire(w); break;
                case "reload": yield return Reload(w); break;
                case "ads": yield return Ads(w); break;
                case "inspect": yield return Inspect(w); break;
                case "side": yield return Side(w); break;
                // Unknown phase names are logged and skipped; the rest of the list still runs.
                default: Plugin.Log.LogWarning("[gallery] unknown phase " + ph); break;
            }
        }
    }

    // Removes whatever sits in the weapon's paperdoll slot and spawns the weapon there through the
    // inventory, then makes it whole and loaded.
    // Unused definitions don't reach here: they're filtered out of Weapons().
    private IEnumerator Load(WeaponSO def)
    {
        var gm = Gm();
        var player = gm.PlayerScript;
        var em = gm.EquipmentManager;
        var ui = StaticInstance<UIManager>.Instance;
        var pd = ui.Paperdoll;
        // The paperdoll slot UI for the weapon's slot type; its exactSlot is the inventory slot
        // that receives the item.
        var slotUi = pd.GetSlotOfType(def.slotType);
        if (slotUi == null) throw new Exception("no paperdoll slot for " + def.slotType);
        var slot = slotUi.exactSlot;
        // Clears anything the previous run left held before the weapon is swapped.
        Release();
        if (spotSet)
        {
            gm.PlayerUnit.TeleportTo(spotPos);
            player.playerCamController.SetRotationAngles(spotPitch, spotYaw);
        }
        if (em.weaponCurrentSlot != InventorySlot.Weapon1)
            em.ChangeWeapon(InventorySlot.Weapon1, true, false);
        yield return Wait(0.25f);
        var had = slotUi.itemInSlot;
        if (had != null)
        {
            em.RemoveUsableFromHands(had);
            had.GetRemovedByExternalFactor("weapon gallery");
            // Two frames pass after the removal before a new item is spawned into the same slot.
            yield return null;
            yield return null;
        }
        ui.InventoryUI.SpawnItemInSlot(def, slot, null);
        // The spawn is checked by reading the slot back. A mismatch throws, which ends the run
        // with loaded still false.
        var given = pd.GetSlot(slot).itemInSlot;
        if (given == null || given.itemDefinition != def)
            throw new Exception(IdName(def) + " did not land in " + slot);
        // When the spawned weapon's slot is the active one, the hands move to Weapon1. Draw
        // switches to currentSlot later.
        if (em.weaponCurrentSlot == slot)
            em.ChangeWeapon(InventorySlot.Weapon1, true, false);
        var instance = em.GetInstancedInventoryItem(given);
        var holdable = instance != null ? instance.GetComponent<Holdable>() : null;
        var wep = holdable as Weapon;
        if (wep != null) wep.firstTimeEquip = true;
        FullDurability(given);
        var res = given.UsesResource;
        // A non-zero resource gets 9999 added to the player's world stock so reloads have
        // something to draw from.
        if (res != 0) gm.PlayerUnit.Stats.ModifyWorldResource(res, 9999);
        Fill(wep);
        currentSlot = slot;
        loaded = true;
        Plugin.Log.LogInfo($"[gallery] loaded id={IdName(def)} slot={slot} holdable={(holdable != null ? holdable.name.Replace(' ', '_') : "-")} " +
            $"resource={res} " +
            $"stored={(wep != null ? wep.GetStoredAmmo() : 0)} mag={(wep != null ? wep.iAmmoCurrent + "/" + wep.iAmmoMax : "-")} " +
            $"durability={given.DurabilityCurrent}/{given.DurabilityMax}");
        // A 0.3 s settle before the first phase.
        yield return Wait(0.3f);
    }

    private static void FullDurability(InventoryItem item)
    {
        // Durability goes to one below its maximum.
        try
        {
            if (!item.HasDurability) return;
            float stat = item.stats.GetAttribute(ItemAttributes.Durability);
            // A maximum of 100 asks for 99; a maximum of 1 asks for 1, because of the floor.
            // Durability already at or above that is left alone.
            float want = Mathf.Max(1, item.DurabilityMax - 1);
            if (stat >= want) return;
            item.stats.SetAttributeBaseValue(ItemAttributes.Durability, want);
            // Notifies with the new value first and the old value second.
            item.OnDurabilityChange(want, stat);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[gallery] durability not set: " + e.Message);
        }
    }

    // A magazine is filled to its maximum; a throwable gets at least three.
    private static void Fill(Weapon w)
    {
        if (w == null || w.IsMelee) return;
        if (w is ThrowableWeapon)
        {
            // A throwable below three is set to exactly three; one at or above three is untouched.
            if (w.iAmmoCurrent < 3) { w.iAmmoCurrent = 3; Refresh(w); }
            return;
        }
        // A weapon without a magazine (maximum of 0 or less), or one that is already full, is left
        // as is.
        if (w.iAmmoMax <= 0 || w.iAmmoCurrent >= w.iAmmoMax) return;
        w.iAmmoCurrent = w.iAmmoMax;
        Refresh(w);
    }

    // Keeps a magazine from running dry mid-phase: it is refilled once down to its last round,
    // or once empty for a magazine of two rounds or fewer.
    private static void TopUp(Weapon w)
    {
        if (w == null || w is ThrowableWeapon || w.IsMelee || w.isReloading || w.iAmmoMax <= 0) return;
        // A 30-round magazine is refilled when it reaches 1; a 2-round one when it reaches 0.
        // Nothing is refilled mid-reload, so the reload phase can watch the reload run.
        if (w.iAmmoCurrent <= (w.iAmmoMax > 2 ? 1 : 0)) { w.iAmmoCurrent = w.iAmmoMax; Refresh(w); }
    }

    private static void Refresh(Weapon w)
    {
        try { w.UpdateAmmo(); } catch (Exception e) { Plugin.Log.LogWarning("[gallery] ammo display: " + e.Message); }
    }

    private static Weapon CurrentWeapon()
    {
        var em = Em();
        var h = em != null ? em.CurrentHoldable as Weapon : null;
        // Null when the holdable is not a Weapon or is inactive, so the callers' null checks also
        // cover a holstered weapon.
        return h != null && h.gameObject.activeInHierarchy ? h : null;
    }

    // --- phase bodies -------------------------------------------------------

    private IEnumerator Draw(WeaponSO def)
    {
        var em = Em();
        var t = new Timeline(this, IdName(def), "draw", 3.0f)
            .Shot(0.12f, "draw-a").Shot(0.35f, "draw-b").Shot(0.7f, "draw-c").Shot(2.6f, "idle");
        if (KindOf(def) == Kind.Melee)
            t.At(0f, () => { em.ChargeBasicMelee(); HoldMelee(true); });
        else
            t.At(0f, () => em.ChangeWeapon(currentSlot, true, false));
        if (Vr)
            t.At(2.8f, () => HandInfo(def, "draw"));
        yield return t.Run();
    }

    private IEnumerator Fire(WeaponSO def)
    {
        var em = Em();
        var id = IdName(def);
        var tl = new Timeline(this, id, "fire", 2.8f)
            .Shot(0.06f, "fire-a").Shot(0.25f, "fire-b").Shot(0.7f, "fire-c")
            .Shot(1.45f, "fire-d").Shot(2.4f, "fire-e");
        switch (KindOf(def))
        {
            case Kind.Melee:
                // When the swing is not already held, for instance because draw was left out of
                // the phase list, it is charged here with 0.8 s of wind-up. The timeline then
                // releases it at 0.
                if (!meleeHold)
                {
                    em.ChargeBasicMelee();
                    HoldMelee(true);
                    yield return Wait(0.8f);
                }
                tl.At(0f, () => HoldMelee(false));
                break;
            case Kind.Throwable:
                if (Vr)
                    tl.At(0f, () => Cmd("throw sim 0 0.8 4 0 1.0"));
                else
                    tl.At(0f, () => em.PullTrigger()).At(1.1f, () => em.ReleaseTrigger());
                break;
            default:
                // Filled before the burst, because the previous phase may have left the magazine
                // low.
                Fill(CurrentWeapon());
                if (Vr)
                    tl.At(0f, () => VirtualGamepad.HoldFire(1.2f));
                else
                    tl.At(0f, () => em.PullTrigger()).At(1.2f, () => em.ReleaseTrigger());
                // Keeps the magazine from running dry through the burst.
                tl.EachFrame = t => TopUp(CurrentWeapon());
                break;
        }
        if (Vr) tl.At(2.6f, () => HandInfo(def, "fire"));
        yield return tl.Run();
    }

    private IEnumerator Reload(WeaponSO def)
    {
        var em = Em();
        var id = IdName(def);
        var w = CurrentWeapon();
        if (w == null) { Plugin.Log.LogWarning("[gallery] reload skipped id=" + id + ": no weapon in hand"); yield break; }
        // Waits out a reload that is already running, for at most 5 s, then empties the magazine
        // so that Reload has work to do.
        yield return WhileReloading(w, 5f);
        w.iAmmoCurrent = 0;
        Refresh(w);
        yield return null;
        yield return null;
        float started = -1f, took = -1f;
        var tl = new Timeline(this, id, "reload", 3.2f)
            .At(0f, () => { em.Reload(); started = Time.unscaledTime; })
            .Shot(0.30f, "reload-a").Shot(0.9f, "reload-b").Shot(1.6f, "reload-c").Shot(2.6f, "reload-d");
        // Ignores the first 0.1 s. After that, the first frame the weapon is no longer reloading
        // gives the duration; a reload that ends 2.1 s in logs took_s≈2.10.
        tl.EachFrame = t => { if (started >= 0 && took < 0 && t > 0.1f && !w.isReloading) took = Time.unscaledTime - started; };
        yield return tl.Run();
        // Gives a reload longer than the timeline up to 8 s more. If the end was still not seen,
        // the time until now is used.
        var until = Time.unscaledTime + 8f;
        while (w != null && w.isReloading && Time.unscaledTime < until) yield return null;
        if (took < 0 && started >= 0) took = Time.unscaledTime - started;
        Plugin.Log.LogInfo(I($"[gallery] reload id={id} took_s={took:0.00} mag={(w != null ? w.iAmmoCurrent : -1)}/{(w != null ? w.iAmmoMax : -1)}"));
    }

    private IEnumerator Ads(WeaponSO def)
    {
        var em = Em();
        var id = IdName(def);
        var w = CurrentWeapon();
        // Skipped without aiming support; this is logged as info rather than as a warning.
        if (w == null || !w.AimingPossible)
        {
            Plugin.Log.LogInfo("[gallery] ads skipped id=" + id + ": " + (w == null ? "no weapon in hand" : "no aiming"));
            yield break;
        }
        yield return WhileReloading(w, 8f);
        Fill(w);
        // Sights in at 0, fires one tap between 0.80 and 0.90 with a shot in between, and sights
        // out at 1.6.
        var tl = new Timeline(this, id, "ads", 2.0f)
            .At(0f, () => em.SightWeapon())
            .Shot(0.12f, "ads-in")
            .Shot(0.60f, "ads")
            .At(0.80f, () => em.PullTrigger()).Shot(0.86f, "ads-fire")
            .At(0.90f, () => em.ReleaseTrigger())
            .At(1.60f, () => em.UnsightWeapon(true));
        tl.EachFrame = t => TopUp(w);
        yield return tl.Run();
    }

    private IEnumerator Inspect(WeaponSO def)
    {
        var em = Em();
        var w = CurrentWeapon();
        if (w != null) yield return WhileReloading(w, 8f);
        var id = IdName(def);
        var tl = new Timeline(this, id, "inspect", 3.0f)
            .At(0f, () => em.InspectWeapon())
            .Shot(0.6f, "inspect-a").Shot(1.4f, "inspect-b").Shot(2.4f, "inspect-c");
        yield return tl.Run();
    }

    // VR only: the gun-side hand pose, shot once and then put back.
    private IEnumerator Side(WeaponSO def)
    {
        if (!Vr) yield break;
        var id = IdName(def);
        var tl = new Timeline(this, id, "side", 1.4f)
            .At(0f, () => { gunSide = true; Cmd("handfake gunside"); })
            .Shot(0.8f, "side")
            .At(1.2f, () => { gunSide = false; Cmd("handfake on"); });
        yield return tl.Run();
    }

    private static IEnumerator WhileReloading(Weapon w, float max)
    {
        // Bounded by max seconds of unscaled time; a null weapon ends at once.
        var until = Time.unscaledTime + max;
        while (w != null && w.isReloading && Time.unscaledTime < until) yield return null;
    }

    private static IEnumerator Wait(float s)
    {
        // Unscaled time, so waits are not stretched or frozen by the game's time scale.
        var until = Time.unscaledTime + s;
        while (Time.unscaledTime < until) yield return null;
    }

    private void HoldMelee(bool on)
    {
        meleeHold = on;
        var em = Em();
        // Holding pushes the cooldown 0.5 s ahead on game time, and Update renews it every frame
        // while meleeHold is set; releasing sets it to 0.
        if (em != null) em.meleeInputCooldown = on ? Time.time + 0.5f : 0f;
    }

    private void HandInfo(WeaponSO def, string phase) =>
        Plugin.Log.LogInfo("[gallery] handinfo id=" + IdName(def) + " phase=" + phase + ": " + Cmd("handinfo"));

    private static string Cmd(string line)
    {
        // Never throws: a failing command is logged and its message is returned prefixed with
        // "failed: ".
        try { return DevCommands.RunLine(line); }
        catch (Exception e) { Plugin.Log.LogWarning($"[gallery] {line} failed: {e.Message}"); return "failed: " + e.Message; }
    }

    private void TakeShot(string id, string phase, string shot)
    {
        float t = Time.unscaledTime - shotStart;
        // Named id-shot-mode, such as Weapon_X-fire-a-flat.png in flat mode or ...-window.png in
        // VR.
        var file = id + "-" + shot + "-" + (Vr ? "window" : "flat") + ".png";
        // In VR the listed shots are also asked for as headset captures through the request file.
        ScreenCapture.CaptureScreenshot(Path.Combine(outDir, file));
        // Counted when the capture is requested; the file itself is not checked.
        shotsTaken++;
        if (Vr && HeadsetShots.Contains(shot)) Request("capture " + id + "-" + shot);
        // Each shot logs the hold as measured at the moment of the request.
        Plugin.Log.LogInfo(I($"[gallery] hold id={id} phase={phase} shot={shot} t={t:0.00} {HoldText(Measure())}"));
    }

    // --- measurement --------------------------------------------------------

    private struct Hold
    {
        /// <summary>
        /// Ok means the grip glove was found. State is one of nohold, nogloves, nooff, noparts, on,
        /// near or off.
        /// </summary>
        public bool Ok, OffVisible, OnScreen;
        public string Grip, HandSet, State, Clip;
        /// <summary>
        /// PalmCm is measured from the offhand palm's centre to the nearest weapon part, and
        /// WristCm from the offhand wrist.
        /// </summary>
        public float PalmCm, WristCm;
        /// <summary>
        /// The offhand palm relative to the grip hand, in the view camera's axes.
        /// </summary>
        public Vector3 RelCm;
    }

    // One entry per mesh part of the weapon (not the hand meshes on it). A skinned part is judged
    // by its bones, each as a segment to its parent bone; a part without usable bones by its mesh
    // bounds. Anything under the offhand wrist is left out.
    private sealed class Part { public Renderer R; public bool HasBox; public Bounds Box; public Transform[] Bones, Parents; }
    /// <summary>
    /// Parts are cached for rigFor and rebuilt only when the held object changes.
    /// </summary>
    private readonly List<Part> parts = new List<Part>();
    private Holdable rigFor;
    /// <summary>
    /// grip and off are the left and right gloves as assigned to grip hand and offhand; off is null
    /// when that glove is incomplete.
    /// </summary>
    private Glove gloveL, gloveR, grip, off;
    private string sId, sPhase;
    /// <summary>
    /// Per-phase counters, reset by BeginSampling and summed up by EndSampling.
    /// </summary>
    private int sFrames, sOk, sOn, sNear, sVis, sScreen, sNoOff;
    private float sClosest;
    private string sGrip = "-", sHands = "-";
    private readonly List<string> sClips = new List<string>();

    private void Rig(Holdable h)
    {
        if (rigFor == h) return; // weapons are rebuilt whole, so identity is the whole key
        rigFor = h; parts.Clear();
        SkinnedMeshRenderer handL = null, handR = null;
        // The hand meshes are found by their exact names, Hand.L and Hand.R.
        foreach (var s in h.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (s.name == "Hand.L") handL = s; else if (s.name == "Hand.R") handR = s;
        gloveL = Glove.Find(h.transform, true, handL);
        gloveR = Glove.Find(h.transform, false, handR);
        bool l0 = gloveL.Complete, r0 = gloveR.Complete;
        // With no complete glove, grip and off are null and no parts are collected, so Measure
        // reports nogloves.
        if (!l0 && !r0) { grip = off = null; return; }
        bool gunHeld = HandRig.IsGun(h);
        // GripsLeft decides which glove is the grip hand; its extra outputs are discarded.
        grip = HandRig.GripsLeft(h, gloveL, gloveR, gunHeld, out _, out _, out _) ? gloveL : gloveR;
        off = grip == gloveL ? (r0 ? gloveR : null) : (l0 ? gloveL : null);
        foreach (var r in h.GetComponentsInChildren<Renderer>(true))
        {
            if (!IsPart(r)) continue; // hand, arm or the grip capsule
            // Anything under the offhand wrist belongs to the hand, not the weapon.
            if (off != null && r.transform.IsChildOf(off.Wrist)) continue;
            var p = new Part { R = r };
            if (r is SkinnedMeshRenderer s)
            {
                // Hand bones (.L/.R) and the offhand wrist subtree belong to the hands, not the weapon.
                var bones = (s.bones ?? new Transform[0]).Where(b => b != null && !b.name.EndsWith(".L") && !b.name.EndsWith(".R")
                    && (off == null || !b.IsChildOf(off.Wrist))).ToArray();
                var set = new HashSet<Transform>(bones);
                p.Bones = bones;
                // A bone whose parent survived the filter is stored as a segment to that parent;
                // any other bone is stored as a single point.
                p.Parents = bones.Select(b => b.parent != null && set.Contains(b.parent) ? b.parent : null).ToArray();
                // A skinned mesh left with no weapon bones falls back to its mesh bounds.
                if (bones.Length == 0 && s.sharedMesh != null) { p.HasBox = true; p.Box = s.sharedMesh.bounds; }
            }
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                // Renderers without a mesh are dropped entirely.
                if (mf == null || mf.sharedMesh == null) continue;
                p.HasBox = true; p.Box = mf.sharedMesh.bounds;
            }
            parts.Add(p);
        }
    }

    // Mesh and skinned renderers only; the hand, arm and grip-capsule renderers are excluded by name.
    private static bool IsPart(Renderer r) => (r is MeshRenderer || r is SkinnedMeshRenderer)
        && !r.name.StartsWith("Hand") && !r.name.StartsWith("Arm") && !r.name.StartsWith("Capsule");

    private float PartDistance(Vector3 p)
    {
        // The renderer's mesh is judged in the renderer's own space, so the test vector is carried
        // through that renderer's TRS rather than assumed to be in the holdable's.
        float d = float.MaxValue;
        // Returns float.MaxValue when no part is enabled and active; Measure treats that as
        // noparts.
        foreach (var pt in parts)
        {
            var r = pt.R;
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (pt.HasBox)
            {
                var lp = r.transform.InverseTransformPoint(p);
                // Bounds.ClosestPoint on the local box, carried back to world space. A rotated
                // part is therefore judged by its own oriented box, not by a world-aligned one.
                var c = pt.Box.ClosestPoint(lp);
                d = Mathf.Min(d, Vector3.Distance(r.transform.TransformPoint(c), p));
            }
            if (pt.Bones != null)
                for (int j = 0; j < pt.Bones.Length; j++)
                {
                    var b = pt.Bones[j];
                    if (b == null) continue;
                    var end = b.position;
                    var par = pt.Parents[j];
                    // Each bone adds its distance either to the segment from its parent or to the
                    // bone alone.
                    d = Mathf.Min(d, par != null ? SegmentDistance(p, par.position, end)
                                                 : Vector3.Distance(p, end));
                }
        }
        return d;
    }

    private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float len = ab.sqrMagnitude;
        // Clamping to 0..1 keeps the closest point on the segment. For p=(1,1,0), a=origin and
        // b=(2,0,0): t=0.5, the closest point is (1,0,0) and the distance is 1. A zero-length
        // segment measures to a.
        float t = len > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : 0f;
        return Vector3.Distance(p, a + ab * t);
    }

    private Camera ViewCamera()
    {
        var gm = Gm();
        var pl = gm != null ? gm.PlayerScript : null;
        if (pl == null) return null;
        var em = Em();
        // Weapon camera while it's actually rendering, the player camera otherwise.
        if (!Vr && em != null && em.weaponCamera != null && em.weaponCamera.isActiveAndEnabled) return em.weaponCamera;
        return pl.playerCamera;
    }

    private Hold Measure()
    {
        var m = new Hold { Grip = "-", HandSet = "-", State = "nohold", Clip = "-" };
        var em = Em();
        Holdable h = em != null ? em.CurrentHoldable : null;
        if (h == null || !h.gameObject.activeInHierarchy) return m;
        m.Clip = Clip(h);
        Rig(h);
        bool gl = gloveL.Complete, gr = gloveR.Complete;
        m.HandSet = gl && gr ? "L+R" : gl ? "L" : gr ? "R" : "-";
        if (grip == null || grip.Wrist == null || grip.Middle1 == null) { m.State = "nogloves"; return m; }
        m.Ok = true;
        m.Grip = grip == gloveL ? "L" : "R";
        if (off == null || off.Wrist == null || off.Middle1 == null) { m.State = "nooff"; return m; }
        // Centimetres, scaled by the grip hand's wrist-to-middle-knuckle span taken as 9.8 cm.
        float span = Vector3.Distance(grip.Wrist.position, grip.Middle1.position);
        // The span is read as 9.8 cm. A measured span of 0.049 gives a scale of 200, so a 0.02 gap
        // reads as 4 cm.
        float scale = 9.8f / Mathf.Max(span, 1e-5f);
        // The offhand's palm centre is taken as the midpoint between its wrist and its middle
        // knuckle.
        var mid = (off.Wrist.position + off.Middle1.position) * 0.5f;
        // No usable part: nothing to measure against.
        var bd = PartDistance(mid);
        if (bd == float.MaxValue) { m.State = "noparts"; return m; }
        m.PalmCm = bd * scale;
        m.WristCm = PartDistance(off.Wrist.position) * scale;
        // Visibility is read off the renderer, not the geometry.
        m.OffVisible = off.Renderer != null && off.Renderer.enabled
            && off.Renderer.gameObject.activeInHierarchy && !HandRig.Hidden.Contains(off.Renderer);
        var cam = ViewCamera();
        if (cam != null)
        {
            var vp = cam.WorldToViewportPoint(mid);
            // On screen only when in front of the camera and inside the 0..1 viewport on both
            // axes.
            m.OnScreen = vp.z > 0f && vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f;
            var g = (grip.Wrist.position + grip.Middle1.position) * 0.5f;
            m.RelCm = (cam.transform.InverseTransformPoint(mid) - cam.transform.InverseTransformPoint(g)) * scale;
        }
        // 3.5 cm or less is on, up to 12 cm is near, anything further is off; PalmCm 5 reads near.
        m.State = m.PalmCm <= 3.5f ? "on" : m.PalmCm <= 12f ? "near" : "off";
        return m;
    }

    // State of the held weapon's animator: the current clip and its normalized time.
    private static string Clip(Holdable h)
    {
        try
        {
            var an = h.Animator;
            if (an == null || !an.isActiveAndEnabled || an.runtimeAnimatorController == null) return "-";
            var info = an.GetCurrentAnimatorClipInfo(0);
            var st = an.GetCurrentAnimatorStateInfo(0);
            return (info.Length > 0 && info[0].clip != null ? info[0].clip.name.Replace(' ', '_') : "?") + "@" + st.normalizedTime.ToString("0.00", Inv);
        }
        catch { return "-"; }
    }

    /// <summary>
    /// Three forms: no grip, grip without a distance (nooff or noparts), or the full line with
    /// distances.
    /// </summary>
    private static string HoldText(Hold m) => !m.Ok
        ? "grip=- hands=" + m.HandSet + " state=" + m.State + " clip=" + m.Clip
        : m.State == "nooff" || m.State == "noparts"
            ? "grip=" + m.Grip + " hands=" + m.HandSet + " state=" + m.State + " clip=" + m.Clip
            : I($"grip={m.Grip} hands={m.HandSet} palm_cm={m.PalmCm:0.0} wrist_cm={m.WristCm:0.0} ") +
                I($"state={m.State} offvisible={B(m.OffVisible)} onscreen={B(m.OnScreen)} rel_cm=({m.RelCm.x:0},{m.RelCm.y:0},{m.RelCm.z:0}) clip={m.Clip}");

    private void BeginSampling(string id, string phase)
    {
        sId = id; sPhase = phase;
        sGrip = sHands = "-";
        sFrames = sOk = sOn = sNear = sVis = sScreen = sNoOff = 0;
        sClosest = float.MaxValue; sClips.Clear();
    }

    private void Sample()
    {
        var m = Measure();
        sFrames++;
        // The clip name without its time is kept, in first-seen order, up to eight distinct names
        // per phase.
        if (m.Clip != "-") { var c = m.Clip.Split('@')[0]; if (!sClips.Contains(c) && sClips.Count < 8) sClips.Add(c); }
        if (!m.Ok) return;
        sGrip = m.Grip; sHands = m.HandSet;
        // The counts from here on only include frames with both gloves and at least one part.
        if (m.State == "nooff") { sNoOff++; return; }
        if (m.State == "noparts") return;
        sOk++;
        if (m.State == "on") sOn++; else if (m.State == "near") sNear++;
        if (m.OffVisible) sVis++;
        if (m.OnScreen) sScreen++;
        sClosest = Mathf.Min(sClosest, m.PalmCm);
    }

    private void EndSampling(int sampleErrors)
    {
        int on = Pct(sOn, sOk);
        // With 100 full frames, 70 on gives two-hand, 20 on gives partial, and 5 on with the
        // closest at 10 cm gives one-hand-near.
        var verdict = sOk == 0 ? (sNoOff > 0 ? "no-off-glove" : "none")
            : on >= 60 ? "two-hand" : on >= 15 ? "partial" : sClosest <= 12f ? "one-hand-near" : "one-hand";
        Plugin.Log.LogInfo(I($"[gallery] phase id={sId} phase={sPhase} done frames={sFrames} offhand_on={on}% near={Pct(sNear, sOk)}% ") +
            I($"closest_cm={(sOk > 0 ? sClosest : -1f):0.0} grip={sGrip} hands={sHands} offvisible={Pct(sVis, sOk)}% onscreen={Pct(sScreen, sOk)}% mode={verdict} ") +
            I($"clips={(sClips.Count > 0 ? string.Join(",", sClips) : "-")} sample_errors={sampleErrors}"));
    }

    /// <summary>
    /// A zero or negative total gives 0% instead of dividing by it.
    /// </summary>
    private static int Pct(int n, int of) => of <= 0 ? 0 : Mathf.RoundToInt(100f * n / of);

    private void Request(string line)
    {
        // Queued first, so a line the file refuses now goes out on a later Flush in the same
        // order.
        capQueue.Add(line);
        Flush();
    }

    // Queued lines are appended to the request file; while the file is busy they stay queued.
    private void Flush()
    {
        if (capQueue.Count == 0) return;
        try
        {
            // Opened for append with read, write and delete sharing, so another process can hold
            // the file while lines are added.
            using (var fs = new FileStream(CapReqPath, FileMode.Append, FileAccess.Write, FileShare.Delete | FileShare.ReadWrite))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                foreach (var line in capQueue) sw.Write(line + "\n");
            }
            // The queue is cleared only after every line was written; an IOException leaves all of
            // it queued for the next frame.
            capQueue.Clear();
        }
        catch (IOException) { }
    }

    // --- driving ------------------------------------------------------------

    private void Update()
    {
        // Every frame retries the request lines that are still queued.
        Flush();
        // Logs once when the main menu has been up for five seconds; checked every half second.
        if (!menuLogged && Time.unscaledTime >= nextMenuCheck)
        {
            nextMenuCheck = Time.unscaledTime + 0.5f;
            // Any check without the menu resets the five-second count.
            if (FindFirstObjectByType<MenuManager>() == null) menuSince = -1f;
            else if (menuSince < 0f) menuSince = Time.unscaledTime;
            else if (Time.unscaledTime - menuSince >= 5f)
            {
                menuLogged = true;
                Plugin.Log.LogInfo("[gallery] main menu ready");
            }
        }
        // Level loading is only watched while no gallery session is active.
        if (!active) WatchLoading();
        if (!active) return;
        var em = Em();
        if (em == null) return;
        // Keeps the idle stance from kicking in during a run.
        em.ResetIdleTimer();
        if (meleeHold)
        {
            // Keeps pushing the melee cooldown ahead so the charged swing stays held.
            em.meleeInputCooldown = Time.time + 0.5f;
        }
    }

    // Logs when a level load starts and when the level has been ready for two seconds.
    private void WatchLoading()
    {
        var gm = Gm();
        if (gm == null) return;
        if (gm.awaitingStartLevel)
        {
            // Logged once per load. This also arms the ready check and resets its timer.
            if (!awaitingLogged) { awaitingLogged = true; levelArmed = true; readySince = -1f; Plugin.Log.LogInfo("[gallery] awaiting start"); }
            return;
        }
        awaitingLogged = false;
        if (!levelArmed) return;
        bool ready = gm.PlayerScript != null && gm.PlayerUnit != null
            && (gm.gameState == GameState.Playing || gm.gameState == GameState.Cutscene);
        if (!ready) { readySince = -1f; return; }
        if (readySince < 0f) { readySince = Time.unscaledTime; return; }
        if (Time.unscaledTime - readySince >= 2f)
        {
            levelArmed = false;
            Plugin.Log.LogInfo("[gallery] level ready (state " + gm.gameState + ")");
        }
    }

    private static bool Vr => XRBoot.Active;
    private static string Mode => Vr ? "vr" : "flat";
    private static GameManager Gm() => StaticInstance<GameManager>.Instance;
    private static EquipmentManager Em()
    {
        var g = Gm();
        return g != null ? g.EquipmentManager : null;
    }
    /// <summary>
    /// A malformed number throws, and the message becomes begin's error reply.
    /// </summary>
    private static float Num(string s) => float.Parse(s, Inv);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Only these shots are also requested as headset captures in VR.
    /// </summary>
    private static readonly HashSet<string> HeadsetShots = new HashSet<string> { "draw-b", "idle", "fire-a", "fire-c", "fire-d", "reload-b", "inspect-b", "side" };
    private static readonly HashSet<string> Quoted = new HashSet<string> { "name", "local", "prefab" };
    private static string B(bool b) => b ? "1" : "0";
    private static string V(Vector3 v) => string.Format(Inv, "({0:0.00},{1:0.00},{2:0.00})", v.x, v.y, v.z);
    /// <summary>
    /// Formats interpolated numbers with the invariant culture, so logs always use a dot for
    /// decimals.
    /// </summary>
    private static string I(FormattableString s) => s.ToString(Inv);

    // A sequence of actions and screenshots on one clock; the hold is measured every frame while
    // it runs and summed up at the end.
    private sealed class Timeline
    {
        private readonly WeaponGallery g;
        private readonly string id, phase;
        private readonly float length;
        private readonly List<Ev> events = new List<Ev>();

        public Timeline(WeaponGallery g, string id, string phase, float length)
        { this.g = g; this.id = id; this.phase = phase; this.length = length; }

        /// <summary>
        /// Returns the same timeline, so events can be chained; the order they are added in does
        /// not matter.
        /// </summary>
        public Timeline At(float t, Action a) { events.Add(new Ev { T = t, A = a }); return this; }
        /// <summary>
        /// A shot is an event flagged Shot, which TakeShot runs with this phase and name.
        /// </summary>
        public Timeline Shot(float t, string name) { events.Add(new Ev { T = t, A = () => g.TakeShot(id, phase, name), Shot = true }); return this; }

        // Called every frame with the time since the start.
        public Action<float> EachFrame;

        public IEnumerator Run()
        {
            // Sorted by time; OrderBy keeps the order of addition for equal times.
            var ev = events.OrderBy(e => e.T).ToList();
            int next = 0;
            int sampleErrors = 0;
            var t0 = Time.unscaledTime;
            // Shared with TakeShot, which logs each shot's offset from this start.
            g.shotStart = t0;
            // One measurement per rendered frame.
            g.BeginSampling(id, phase);
            while (true)
            {
                var t = Time.unscaledTime - t0;
                bool shot = false;
                while (next < ev.Count && ev[next].T <= t)
                {
                    // At most one shot per frame; a later shot waits for the next frame.
                    if (ev[next].Shot & shot) break;
                    var e = ev[next++];
                    if (e.Shot) shot = true;
                    // A failing action is logged with its time, and the remaining events still
                    // run.
                    try { e.A(); } catch (Exception ex) { Plugin.Log.LogWarning(I($"[gallery] error id={id} phase={phase} t={e.T:0.00}: {ex.GetType().Name}: {ex.Message}")); }
                }
                // EachFrame runs after that frame's events, with the same t.
                try { EachFrame?.Invoke(t); } catch (Exception ex) { Plugin.Log.LogWarning("[gallery] error id=" + id + " phase=" + phase + ": " + ex.Message); }
                // Every sampling error is counted but only the first is logged; the count is
                // reported in the summary.
                try { g.Sample(); } catch (Exception ex) { if (sampleErrors++ == 0) Plugin.Log.LogWarning("[gallery] error id=" + id + " phase=" + phase + " sample: " + ex.GetType().Name + ": " + ex.Message); }
                // Runs until the length is over and every event has fired.
                if (t >= length && next >= ev.Count) break;
                yield return null;
            }
            // Logs the phase summary; a run stopped mid-phase never gets here.
            g.EndSampling(sampleErrors);
        }
        private sealed class Ev { public float T; public Action A; public bool Shot; }
    }
}
