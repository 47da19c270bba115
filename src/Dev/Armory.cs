using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using SulfurVR.VR;
using UnityEngine;

namespace SulfurVR.Dev
{
    /// <summary>
    /// Development builds only (the safety plugin must be loaded): every
    /// weapon of the game, one each, laid out on the floor around the player.
    /// Picking one up through the game's own pickup (a Harmony prefix on
    /// InteractionManager.ExecutePickup) puts it straight into its slot,
    /// filled up, and lays it out again a moment later. While the armory is
    /// on the player cannot be hurt and the ammo is topped up. Loading a new
    /// level leaves the rack behind; "armory off" puts it away and makes the
    /// player vulnerable again.
    /// </summary>
    internal sealed class Armory : MonoBehaviour
    {
        const string SafetyGuid = "IxleVel.SulfurVR.DevSafety";
        // Rings every 2.4 m from 2.4 m out to 12 m, then the rings halfway
        // between; points on a ring about 1.3 m apart.
        const float FirstRing = 2.4f;
        const float RingStep = 2.4f;
        const float Spacing = 1.3f;
        const float MaxRadius = 12f;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        const string Usage = "armory [status] | on | off | list | next | prev | give <id|n> | take <id|n> | face <id|n> | dummy | ammo";

        static Armory instance;
        static bool patched;
        static Dictionary<ushort, string> unitNames;

        bool on;
        Coroutine worker;
        Coroutine laying;
        Vector3 center;
        float nextTick;
        bool wasLoading;
        // The weapons laid out, in list order (N = 1..count).
        readonly List<Spot> rack = new List<Spot>();
        // The rack's pickups, to find the spot of a pickup from the prefix.
        readonly Dictionary<Pickup, Spot> byPickup = new Dictionary<Pickup, Spot>();
        // Items handed over by the armory: when one is replaced it is removed,
        // any other item is dropped on the floor.
        readonly HashSet<InventoryItem> ours = new HashSet<InventoryItem>();
        /// <summary>
        /// Weapons waiting to be handed over, each with the reason shown in the log.
        /// </summary>
        readonly Queue<KeyValuePair<WeaponSO, string>> pending = new Queue<KeyValuePair<WeaponSO, string>>();
        // Ammo level right after the last top-up, per resource: topped up again
        // once it is half gone.
        readonly Dictionary<WorldResources, int> filledTo = new Dictionary<WorldResources, int>();
        List<WorldResources> ammoTypes;
        int cursor = -1; // list index of the last weapon handed over, -1 = none yet

        sealed class Spot
        {
            public WeaponSO Def;
            public int N;
            public Vector3 Home;
            public Pickup Pickup;
        }

        internal const string MenuHint = "Development builds only. Every weapon of the game, laid out around you on the floor: take one as usual and it goes straight to your hand, loaded. Nothing can hurt you while the armory is out.";

        internal static readonly (string Label, Func<string> Run)[] MenuActions =
        {
            ("Lay out every weapon",
             () => FromMenu(() => Get().On())),
            ("Put them away",   () => Get().Off()),
            ("Refill ammo",     () => Get().Ammo(true)),
            ("Previous weapon", () => FromMenu(() => Get().Step(-1))),
            ("Next weapon",     () => FromMenu(() => Get().Step(1))),
            ("Target dummy",    () => Get().Dummy()),
        };

        internal static bool Available =>
            Chainloader.PluginInfos.ContainsKey(SafetyGuid);

        public static void Register()
        {
            DevCommands.Register("armory", Command);
        }

        /// <summary>
        /// The armory object, with its pickup patch in place. Throws when the
        /// safety plugin is not loaded.
        /// </summary>
        static Armory Get()
        {
            // Everything the armory does goes through here, so nothing runs without the safety
            // plugin.
            if (!Available)
                throw new Exception("development builds only (SulfurVR.DevSafety.dll is not loaded)");
            // Also true once the component has been destroyed, which adds a new one.
            if (instance == null)
                instance = Plugin.Host.AddComponent<Armory>();
            if (!patched)
            {
                // Set before patching, so a Patch that throws is not tried again on the next call.
                patched = true;
                new Harmony("IxleVel.SulfurVR.armory").Patch(
                    AccessTools.Method(typeof(InteractionManager), nameof(InteractionManager.ExecutePickup)),
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(Armory), nameof(ExecutePickupPrefix))));
                Plugin.Log.LogInfo("[armory] the game's pickup now hands the armory's weapons straight to the hand");
            }
            return instance;
        }

        internal static string Status()
        {
            return instance != null && instance.on ? instance.StatusText() : "The armory is put away.";
        }

        static string FromMenu(Func<string> run)
        {
            // Needs a level with a player; the game view is brought back before the action runs.
            var gm = Gm();
            if (gm == null || gm.PlayerScript == null || gm.PlayerUnit == null)
                return "Not in a level";
            TestBench.BackToGame();
            return run();
        }

        static string Command(string[] a)
        {
            var sub = a.Length > 0 ? a[0] : "status";
            var arg = a.Length > 1 ? a[1] : null;
            switch (sub)
            {
                case "status":
                    return Status() + " " + Near();
                case "on":
                    return Get().On();
                case "off":
                    return Get().Off();
                case "list":
                    return List();
                case "next":
                    return Get().Step(1);
                case "prev":
                    return Get().Step(-1);
                case "give":
                    return Get().Give(Need(arg));
                case "take":
                    return Get().TakeCommand(Need(arg));
                case "face":
                    return Get().Face(Need(arg));
                case "dummy":
                    return Get().Dummy();
                case "ammo":
                    return Get().Ammo(true);
                default:
                    throw new Exception(Usage);
            }
        }

        static string Need(string arg)
        {
            return arg ?? throw new Exception(Usage);
        }

        // Order of the weapon kinds on the rack; kinds not listed come between
        // the conversion kits and the explosives.
        static int KindRank(WeaponSO w)
        {
            switch (w.weaponType)
            {
                case WeaponTypes.Pistol: return 0;
                case WeaponTypes.Revolver: return 1;
                case WeaponTypes.Smg: return 2;
                case WeaponTypes.Shotgun: return 3;
                case WeaponTypes.SniperRifle: return 4;
                case WeaponTypes.LightMachineGun: return 5;
                case WeaponTypes.AssaultRifle: return 6;
                case WeaponTypes.GrenadeLauncher: return 7;
                case WeaponTypes.ConversionKit: return 8;
                case WeaponTypes.Explosive: return 10;
                case WeaponTypes.CloseRange: return 11;
                // Unlisted kinds rank 9, between the conversion kits (8) and the explosives (10).
                default: return 9;
            }
        }

        static List<WeaponSO> Weapons(List<string> skipped = null)
        {
            // The id tie-break keeps the numbering N the same between calls when kind and name
            // match.
            return WeaponGallery.Weapons(skipped)
                .OrderBy(KindRank)
                .ThenBy(w => w.displayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(w => w.id.value)
                .ToList();
        }

        static string Id(ItemDefinition d)
        {
            return WeaponGallery.IdName(d);
        }

        // A number is the list position, a name an ItemSO name: the id with or
        // without its "Weapon_" prefix, matched case-insensitively.
        static WeaponSO Find(List<WeaponSO> all, string s, out int n)
        {
            // A number out of range is not an error; it is then tried as a name before the "no
            // weapon" throw.
            if (int.TryParse(s, NumberStyles.Integer, Inv, out n))
            {
                if (n >= 1 && n <= all.Count)
                    return all[n - 1];
            }
            for (var i = 0; i < all.Count; i++)
            {
                var name = Id(all[i]);
                if (string.Equals(name, s, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Weapon_" + s, StringComparison.OrdinalIgnoreCase))
                {
                    n = i + 1;
                    return all[i];
                }
            }
            throw new Exception("no weapon " + s);
        }

        static string List()
        {
            var skipped = new List<string>();
            var all = Weapons(skipped);
            for (var i = 0; i < all.Count; i++)
            {
                var d = all[i];
                Plugin.Log.LogInfo(string.Format(
                    "[armory] weapon n={0} id={1} name=\"{2}\" type={3} slot={4} ammo={5} mag={6}",
                    i + 1, Id(d), d.displayName, d.weaponType, d.slotType, d.usesResource, d.iAmmoMax));
            }
            foreach (var m in skipped)
                Plugin.Log.LogInfo("[armory] skipped " + m);
            return string.Format("{0} weapons, {1} skipped", all.Count, skipped.Count);
        }

        string On()
        {
            var gm = Gm();
            if (gm == null || gm.PlayerScript == null || gm.PlayerUnit == null)
                return "Not in a level";
            var all = Weapons();
            if (all.Count == 0)
                return "No weapons in the item database";
            // Already on: the current rack is taken away before the new one is laid out.
            if (on)
                ClearRack("laid out again");
            on = true;
            gm.PlayerUnit.SetInvulnerable(true);
            var ammo = Ammo(false);
            Plugin.Log.LogInfo("[armory] on: invulnerable, ammo " + ammo);
            if (laying != null) StopCoroutine(laying);
            laying = StartCoroutine(LayOut(all));
            return string.Format("Laying out {0} weapons around you", all.Count);
        }

        string Off()
        {
            // Only when neither on nor any rack is left.
            if (!on && rack.Count == 0)
                return "The armory is already put away";
            var taken = ClearRack("put away");
            on = false;
            if (laying != null)
            {
                StopCoroutine(laying);
                laying = null;
            }
            var gm = Gm();
            if (gm != null && gm.PlayerUnit != null)
                gm.PlayerUnit.SetInvulnerable(false);
            Plugin.Log.LogInfo(string.Format("[armory] off: {0} pickup(s) taken away, invulnerability off (the weapons in hand stay)", taken));
            return string.Format("Put away ({0} weapons). You can be hurt again.", taken);
        }

        /// <summary>
        /// Empties the rack: the weapons still lying on it go with the game's
        /// own RemovePickup; a pickup already handed away or destroyed some
        /// other way is left alone.
        /// </summary>
        int ClearRack(string why)
        {
            var taken = 0;
            var im = StaticInstance<InteractionManager>.Instance;
            foreach (var s in rack)
            {
                // Dropped from the spot before the checks, so even skipped spots end up with no
                // pickup.
                var p = s.Pickup;
                s.Pickup = null;
                // A destroyed pickup compares equal to null here. Skipped too: a pickup the armory
                // no longer tracks, or one no longer carrying this spot's weapon.
                if (p == null || im == null || !byPickup.ContainsKey(p) ||
                    p.ItemSO != s.Def)
                {
                    continue;
                }
                Forget(im, p);
                im.RemovePickup(p);
                taken++;
            }
            rack.Clear();
            byPickup.Clear();
            Plugin.Log.LogInfo(string.Format("[armory] rack cleared ({0}): {1} pickup(s) removed", why, taken));
            return taken;
        }

        /// <summary>
        /// Takes the pickup out of the interaction manager's own lists, so it
        /// is no longer offered for interaction.
        /// </summary>
        static void Forget(InteractionManager im, Pickup p)
        {
            // Removed from all three lists and the list marked dirty, so the pickup is no longer
            // offered for interaction.
            im._activeInteractables.Remove(p);
            im._allInteractables.Remove(p);
            im._movingPickups.Remove(p);
            im._interactionListDirty = true;
        }

        IEnumerator LayOut(List<WeaponSO> all)
        {
            yield return Wait(0.3f);
            var gm = Gm();
            var im = StaticInstance<InteractionManager>.Instance;
            if (gm == null || gm.PlayerUnit == null || im == null)
            {
                Plugin.Log.LogWarning("[armory] lay out: no level any more");
                laying = null;
                yield break;
            }
            center = gm.PlayerUnit.transform.position;
            // Where you look: the camera rig's yaw plus the headset's.
            var yaw = gm.PlayerScript.cameraControls.eulerAngles.y + HeadRig.HeadRotation.eulerAngles.y;
            var spots = Spots(gm, center, yaw, all.Count, out var rings);
            var missing = new List<string>();
            for (var i = 0; i < all.Count; i++)
            {
                var s = new Spot { Def = all[i], N = i + 1 };
                // A weapon without a spot stays off the rack, but next, prev and give still hand
                // it over.
                if (i >= spots.Count)
                    missing.Add(Id(all[i]));
                else
                {
                    s.Home = spots[i];
                    rack.Add(s);
                }
            }
            var spawned = 0;
            var failed = 0;
            for (var i = 0; i < rack.Count; i++)
            {
                if (Place(im, rack[i])) spawned++; else failed++;
                // Four spawns per frame.
                if (i % 4 == 3) yield return null;
            }
            foreach (var s in rack)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[armory] rack n={0} id={1} type={2} at {3} {4:0.0} m {5:0} deg{6}",
                    s.N, Id(s.Def), s.Def.weaponType, V(s.Home), Dist(s.Home), Bearing(s.Home, yaw),
                    s.Pickup == null ? " NOT SPAWNED" : ""));
            }
            Plugin.Log.LogInfo(string.Format(
                "[armory] laid out {0} of {1} weapons around {2} facing {3:0} deg on {4} ring(s)",
                spawned, all.Count, V(center), Mathf.Repeat(yaw, 360f), rings)
                + (failed > 0 ? string.Format(", {0} refused by the game", failed) : "")
                + (missing.Count > 0
                    ? string.Format(", no room for {0}: {1} (next / prev hand them over)", missing.Count, string.Join(" ", missing))
                    : ""));
            laying = null;
        }

        float Dist(Vector3 p)
        {
            var d = p - center;
            // Ground distance only; height is ignored.
            d.y = 0;
            return d.magnitude;
        }

        float Bearing(Vector3 p, float yaw)
        {
            var d = p - center;
            // Atan2(x, z) is the Unity yaw of the offset (0 = +z); the result is −180..180
            // relative to the facing.
            return Mathf.DeltaAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Up to <paramref name="need"/> spread-out spots of clear floor around
        /// the feet, starting straight ahead, nearest rings first (the rings
        /// halfway between come after them). A point counts when there is floor
        /// within 0.6 m of the feet' height, a clear line to it from chest
        /// height, room above it, and no other spot close by.
        /// </summary>
        static List<Vector3> Spots(GameManager gm, Vector3 feet, float yaw, int need, out int rings)
        {
            var l = new List<Vector3>();
            var mask = gm.geometryMask;
            var eye = feet + Vector3.up * 1.2f;
            var radii = new List<float>();
            // The 0.01 m margin keeps the 12 m ring despite float error from adding 2.4 five
            // times. Radii: 2.4, 4.8, 7.2, 9.6, 12, then 3.6, 6, 8.4, 10.8.
            for (var r = FirstRing; r <= MaxRadius + 0.01f; r += RingStep)
                radii.Add(r);
            for (var r = FirstRing + RingStep / 2; r <= MaxRadius + 0.01f; r += RingStep)
                radii.Add(r);
            rings = 0;
            foreach (var radius in radii)
            {
                if (l.Count >= need) break;
                // Points fitting 1.3 m apart on the circle: 2.4 m gives floor(15.08 / 1.3) = 11,
                // 12 m gives 57. With these constants the floor of 6 is never the one used.
                var count = Mathf.Max(6, Mathf.FloorToInt(2 * Mathf.PI * radius / Spacing));
                var step = 360f / count;
                var had = l.Count;
                for (var i = 0; i < count && l.Count < need; i++)
                {
                    var dir = Quaternion.Euler(0f, yaw + i * step, 0f) * Vector3.forward;
                    // The ray starts 1 m above the ring point and reaches 1 m below it, so only
                    // floor within 1 m either way is found.
                    if (!Physics.Raycast(feet + dir * radius + Vector3.up * 1f, Vector3.down, out var hit, 2f, mask, QueryTriggerInteraction.Ignore))
                        continue;
                    if (Mathf.Abs(hit.point.y - feet.y) > 0.6f)
                        continue;
                    // Anything between the chest and a point 0.6 m above the floor means a wall or
                    // obstacle in between.
                    if (Physics.Linecast(eye, hit.point + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                        continue;
                    // Checks 0.25 to 0.85 m above the floor, around where the pickup is spawned
                    // 0.4 m up.
                    if (Physics.CheckSphere(hit.point + Vector3.up * 0.55f, 0.3f, mask, QueryTriggerInteraction.Ignore))
                        continue;
                    var crowded = false;
                    foreach (var k in l)
                    {
                        // 0.8 × 1.3 = 1.04 m; mostly keeps points of the in-between rings off
                        // those already taken.
                        if ((k - hit.point).sqrMagnitude < (Spacing * 0.8f) * (Spacing * 0.8f))
                        {
                            crowded = true;
                            break;
                        }
                    }
                    if (!crowded)
                        l.Add(hit.point);
                }
                // Counts only rings that gave at least one spot.
                if (l.Count > had) rings++;
            }
            return l;
        }

        bool Place(InteractionManager im, Spot s, float delay = 0f)
        {
            Pickup p;
            try
            {
                // a little above the floor; the delay is handed to the
                // game's spawn
                p = im.SpawnPickup(s.Home + Vector3.up * 0.4f, false, s.Def, null, null, null, delay);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[armory] " + Id(s.Def) + " not laid out: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
            // null means the game would not spawn this item.
            if (p == null)
            {
                Plugin.Log.LogWarning("[armory] " + Id(s.Def) + " refused by the game (not allowed in game)");
                return false;
            }
            s.Pickup = p;
            byPickup[p] = s;
            return true;
        }

        IEnumerator Respawn(Spot s)
        {
            // lay the weapon out again on its spot once the game is done with
            // the pickup just taken
            yield return Wait(0.8f);
            var im = StaticInstance<InteractionManager>.Instance;
            // Nothing is laid out once the armory is off, the rack was cleared (off, on again, new
            // level) or the spot already has its pickup back.
            if (!on || im == null || !rack.Contains(s) || s.Pickup != null)
                yield break;
            if (Place(im, s, 0.5f))
                Plugin.Log.LogInfo("[armory] back on the rack: " + Id(s.Def));
        }

        /// <summary>
        /// Harmony prefix on InteractionManager.ExecutePickup: a weapon of the
        /// rack goes straight to the hand, every other pickup is left to the
        /// game untouched.
        /// </summary>
        static bool ExecutePickupPrefix(Pickup pickup, ref bool __result)
        {
            try
            {
                var a = instance;
                // The item check keeps a pickup object that now carries some other item out of the
                // armory's hands. Returning true lets the game's ExecutePickup run; false skips it
                // and __result becomes its return value.
                if (a == null || !a.on || pickup == null || !a.byPickup.TryGetValue(pickup, out var s) ||
                    pickup.ItemSO != s.Def)
                {
                    return true;
                }
                __result = a.Take(pickup, s);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[armory] pickup left to the game: " + e.GetType().Name + ": " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Takes the pickup away with the game's own RemovePickup, hands the
        /// weapon over and puts it back on the rack a moment later.
        /// </summary>
        bool Take(Pickup p, Spot s)
        {
            var d = Dist(p.transform.position);
            // Unlinked before RemovePickup: Respawn only lays out again while s.Pickup is null,
            // and ClearRack no longer counts this pickup as lying on the rack.
            byPickup.Remove(p);
            s.Pickup = null;
            StaticInstance<InteractionManager>.Instance.RemovePickup(p);
            Plugin.Log.LogInfo(string.Format("[armory] taken from the rack: {0} (n={1}) at {2:0.0} m from the centre", Id(s.Def), s.N, d));
            // next and prev carry on from the weapon just taken.
            cursor = s.N - 1;
            Hand(s.Def, "rack");
            StartCoroutine(Respawn(s));
            return true;
        }

        void Hand(WeaponSO def, string why)
        {
            pending.Enqueue(new KeyValuePair<WeaponSO, string>(def, why));
            if (worker == null)
                worker = StartCoroutine(Work());
        }

        IEnumerator Work()
        {
            while (pending.Count > 0)
            {
                var job = pending.Dequeue();
                var one = Equip(job.Key, job.Value);
                // C# allows no yield inside a try that has a catch, so the inner enumerator is
                // stepped by hand: a throw in Equip is logged and ends only that job, and the
                // queue goes on with the next one.
                while (true)
                {
                    object cur;
                    try
                    {
                        if (!one.MoveNext()) break;
                        cur = one.Current;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[armory] " + Id(job.Key) + " not handed over: " + e.GetType().Name + ": " + e.Message);
                        break;
                    }
                    yield return cur;
                }
            }
            // Cleared once the queue is empty, so the next Hand starts a fresh worker; jobs never
            // run side by side, always in the order queued.
            worker = null;
        }

        /// <summary>
        /// Puts the weapon into a slot of its type through the game's own
        /// inventory (InventoryUI.SpawnItemInSlot), fills it up and draws it.
        /// The item that held that slot before is removed when the armory
        /// handed it over, dropped on the floor otherwise. A blade is not
        /// drawn: the weapon held before comes back to the hand.
        /// </summary>
        IEnumerator Equip(WeaponSO def, string why)
        {
            var gm = Gm();
            if (gm == null || gm.PlayerScript == null || gm.PlayerUnit == null)
                throw new Exception("not in a level");
            var em = gm.EquipmentManager;
            var ui = StaticInstance<UIManager>.Instance;
            var pd = ui.Paperdoll;
            var held = em.weaponCurrentSlot;
            var slot = InventorySlot.Unassigned;
            // Slot choice: the slot in hand when it takes this weapon's slot type, else a free
            // slot of that type, else the paperdoll's slot of that type, whose item is then
            // replaced.
            var heldSlot = held == InventorySlot.Unassigned ? null : pd.GetSlot(held);
            if (heldSlot != null && heldSlot.slotType == def.slotType)
                slot = held;
            if (slot == InventorySlot.Unassigned)
                slot = em.GetFreeSlotOfType(def.slotType);
            // no free slot of its type: the paperdoll's slot of that type
            if (slot == InventorySlot.Unassigned)
            {
                var typeSlot = pd.GetSlotOfType(def.slotType);
                if (typeSlot != null)
                    slot = typeSlot.exactSlot;
            }
            var slotUi = slot == InventorySlot.Unassigned ? null : pd.GetSlot(slot);
            if (slotUi == null)
                throw new Exception("no paperdoll slot for " + def.slotType);
            var blade = def.slotType == SlotType.Melee;
            // The weapon in hand is put away first.
            if (held == slot)
            {
                // the weapon in hand is put away first
                em.ChangeWeapon(InventorySlot.Unassigned);
                yield return Wait(0.25f);
            }
            var old = slotUi.itemInSlot;
            var replaced = "-";
            if (old != null)
            {
                replaced = Id(old.itemDefinition);
                em.RemoveUsableFromHands(old);
                // One of ours: removed, the rack has its own. Any other item is dropped.
                if (ours.Remove(old))
                {
                    // one of ours: removed, the rack has its own
                    old.GetRemovedByExternalFactor("armory");
                    replaced += " (back on the rack)";
                }
                else
                {
                    old.DropFromPlayer();
                    // the game may refuse to let it leave the slot
                    if (slotUi.itemInSlot == old)
                        throw new Exception(string.Format("{0} cannot leave {1} (locked slot)", replaced, slot));
                    replaced += " (dropped on the floor)";
                }
                yield return null;
                yield return null;
            }
            ui.InventoryUI.SpawnItemInSlot(def, slot);
            var item = pd.GetSlot(slot).itemInSlot;
            if (item == null || item.itemDefinition != def)
                throw new Exception(string.Format("{0} did not land in {1}", Id(def), slot));
            // Entries that now compare equal to null are dropped, so the set does not grow with
            // destroyed items.
            ours.RemoveWhere(x => x == null);
            ours.Add(item);
            FullDurability(item);
            var instanced = em.GetInstancedInventoryItem(item);
            var holdable = instanced != null ? instanced.GetComponent<Holdable>() : null;
            var w = holdable as Weapon;
            Fill(w);
            var res = item.UsesResource;
            if (res != WorldResources.None)
                TopUp(gm, res, true);
            if (!blade && em.weaponCurrentSlot != slot)
                em.ChangeWeapon(slot);
            // a blade is not drawn: the weapon held before comes back to the
            // hand
            if (blade && em.weaponCurrentSlot == InventorySlot.Unassigned && held != InventorySlot.Unassigned && held != slot)
            {
                var back = em.GetItemAtSlot(held);
                if (back != null)
                    em.ChangeWeapon(held);
            }
            // A failing pickup note does not stop the handover.
            try { ui.PlayerBackpackGrid.PlayPickupNote(def); } catch { }
            Plugin.Log.LogInfo(string.Format(
                "[armory] in hand ({0}): {1} \"{2}\" slot={3} replaced={4} ",
                why, Id(def), def.displayName, slot, replaced)
                + string.Format("holdable={0} drawn={1} resource={2} ",
                    holdable != null ? holdable.name.Replace(' ', '_') : "-", em.weaponCurrentSlot == slot ? 1 : 0, res)
                + string.Format("stored={0} mag={1} ",
                    w != null ? w.GetStoredAmmo() : 0, w != null ? w.iAmmoCurrent + "/" + w.iAmmoMax : "-")
                + string.Format("durability={0}/{1}", item.DurabilityCurrent, item.DurabilityMax));
        }

        /// <summary>
        /// Raises the durability of a fresh weapon to one below its maximum.
        /// Only ever raises the current value, so a weapon that is in better
        /// shape keeps its own.
        /// </summary>
        static void FullDurability(InventoryItem item)
        {
            try
            {
                if (!item.HasDurability)
                    return;
                var cur = item.stats.GetAttribute(ItemAttributes.Durability);
                // Example: a maximum of 100 gives 99; a maximum of 1 or 0 gives 1.
                var top = Mathf.Max(1, item.DurabilityMax - 1);
                if (cur >= top)
                    return;
                item.stats.SetAttributeBaseValue(ItemAttributes.Durability, top);
                item.OnDurabilityChange(top, cur);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[armory] durability not set: " + e.Message);
            }
        }

        /// <summary>
        /// Fills the magazine: a throwable weapon gets its maximum, at least 3
        /// and no more than 10 beyond that, any other gun a full magazine. A
        /// gun already holding that much stays as it is.
        /// </summary>
        static void Fill(Weapon w)
        {
            if (w == null || w.IsMelee)
                return;
            // Throwables: maximum 1 gives 3, 5 gives 5, 20 gives 10.
            var top = w is ThrowableWeapon
                ? Mathf.Max(3, Mathf.Min(w.iAmmoMax, 10))
                : w.iAmmoMax;
            // Never lowers a count, and a weapon with no magazine size is left alone.
            if (top <= 0 || w.iAmmoCurrent >= top)
                return;
            w.iAmmoCurrent = top;
            try { w.UpdateAmmo(); }
            catch (Exception e) { Plugin.Log.LogWarning("[armory] ammo display: " + e.Message); }
        }

        string Step(int d)
        {
            var all = Weapons();
            if (all.Count == 0)
                return "No weapons in the item database";
            // A stored cursor outside the current list falls back to the weapon in hand.
            var cur = cursor >= 0 && cursor < all.Count ? cursor : HeldIndex(all);
            // With no start, next begins at the first weapon and prev at the last. The double
            // modulo wraps negatives: cur 0, d −1, 50 weapons gives 49.
            var i = cur < 0 ? (d > 0 ? 0 : all.Count - 1) : ((cur + d) % all.Count + all.Count) % all.Count;
            cursor = i;
            Hand(all[i], d > 0 ? "next" : "prev");
            return string.Format("{0} ({1} of {2})", all[i].displayName, i + 1, all.Count);
        }

        string Give(string s)
        {
            var all = Weapons();
            int n;
            var def = Find(all, s, out n);
            cursor = n - 1;
            Hand(def, "give");
            return string.Format("{0} ({1} of {2}) on its way to the hand", Id(def), n, all.Count);
        }

        static int HeldIndex(List<WeaponSO> all)
        {
            var em = Gm()?.EquipmentManager;
            // -1 when nothing is in hand or the held item is not in the list.
            if ((em != null ? em.CurrentHoldable : null) == null)
                return -1;
            var item = em.GetItemAtSlot(em.weaponCurrentSlot);
            if (item == null)
                return -1;
            for (var i = 0; i < all.Count; i++)
            {
                if (all[i] == item.itemDefinition)
                    return i;
            }
            return -1;
        }

        Spot RackSpot(string s)
        {
            var all = Weapons();
            int n;
            var def = Find(all, s, out n);
            var r = rack.FirstOrDefault(x => x.Def == def);
            if (r == null)
                throw new Exception(Id(def) + " is not on the rack (armory on first, or no room for it)");
            if (r.Pickup == null)
                throw new Exception(Id(def) + " is not back on the rack yet");
            return r;
        }

        string TakeCommand(string s)
        {
            var r = RackSpot(s);
            var im = StaticInstance<InteractionManager>.Instance;
            var p = r.Pickup;
            // The game's own pickup, which the prefix catches.
            var ok = im.ExecutePickup(p);
            // ExecutePickup is caught by the prefix, which already called RemovePickup; this also
            // drops the pickup from the interaction lists.
            if (ok)
                Forget(im, p);
            return ok ? Id(r.Def) + " taken through the game's pickup"
                      : "the game kept " + Id(r.Def) + " on the floor";
        }

        /// <summary>
        /// Puts the player 1.4 m short of a weapon on the rack, on the line
        /// from the rack's centre, facing it.
        /// </summary>
        string Face(string s)
        {
            var r = RackSpot(s);
            var gm = Gm();
            var at = r.Pickup.transform.position;
            var dir = at - center;
            dir.y = 0;
            // A weapon at the centre itself gets a forward direction instead of a zero vector.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            var stand = at - dir * 1.4f;
            stand.y = center.y;
            // Stands on the floor found below; without one, at the centre's height.
            if (Physics.Raycast(stand + Vector3.up * 1f, Vector3.down, out var hit, 2f, gm.geometryMask, QueryTriggerInteraction.Ignore))
                stand.y = hit.point.y;
            var yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            gm.PlayerUnit.TeleportTo(stand);
            // Level pitch, yaw towards the weapon.
            gm.PlayerScript.playerCamController.SetRotationAngles(0f, yaw);
            return string.Format("facing {0} (n={1}) from 1.4 m, yaw {2:0}", Id(r.Def), r.N, Mathf.Repeat(yaw, 360f));
        }

        /// <summary>
        /// Spawns the game's target dummy in front of you, a goblin spearman
        /// when that fails.
        /// </summary>
        string Dummy()
        {
            var d = TestBench.Spawn("TargetDummy");
            // Success is read from the reply's wording.
            if (!d.EndsWith("in front of you"))
                d = TestBench.Spawn("GoblinSpearman") + " (no target dummy: " + d + ")";
            Plugin.Log.LogInfo("[armory] target: " + d);
            return d;
        }

        /// <summary>
        /// The player's health and the living units within 20 m, nearest
        /// first (ten at most).
        /// </summary>
        static string Near()
        {
            var gm = Gm();
            if (gm == null || gm.PlayerUnit == null || gm.aliveNpcs == null)
                return "Units: no level.";
            var pu = gm.PlayerUnit;
            var pl = string.Format(Inv, "Player {0:0} hp, invulnerable {1}.",
                pu.Stats != null ? pu.Stats.GetStatus(EntityAttributes.Health) : -1f,
                pu.isInvulnerable ? "yes" : "no");
            if (unitNames == null)
            {
                unitNames = new Dictionary<ushort, string>();
                // Built once. For an id held by several fields, the first field found keeps the
                // name.
                foreach (var f in typeof(UnitIds).GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (f.GetValue(null) is UnitId u && !unitNames.ContainsKey(u.value))
                        unitNames[u.value] = f.Name;
                }
            }
            var from = gm.PlayerUnit.transform.position;
            var l = new List<KeyValuePair<float, string>>();
            foreach (var n in gm.aliveNpcs)
            {
                if (n == null || !n.gameObject.activeInHierarchy)
                    continue;
                var dist = Vector3.Distance(n.transform.position, from);
                if (dist > 20f)
                    continue;
                string name;
                var nm = n.unitSO != null && unitNames.TryGetValue(n.unitSO.id.value, out name)
                    ? name : n.name.Replace("(Clone)", "").Trim();
                var hp = n.Stats != null ? n.Stats.GetStatus(EntityAttributes.Health) : -1f;
                l.Add(new KeyValuePair<float, string>(dist, string.Format(Inv, "{0} {1:0.0} m {2:0} hp", nm, dist, hp)));
            }
            return pl + (l.Count == 0 ? " Units within 20 m: none." : " Units within 20 m: " + string.Join(", ", l.OrderBy(x => x.Key).Take(10).Select(x => x.Value)) + ".");
        }

        string Ammo(bool log)
        {
            var gm = Gm();
            if (gm == null || gm.PlayerUnit == null)
                return "Not in a level";
            var l = new List<string>();
            foreach (var r in AmmoTypes())
            {
                var name = r.ToString().Replace("Resource_Ammo_", "").Replace("Resource_", "");
                try { l.Add(string.Format("{0}={1}", name, TopUp(gm, r, true))); }
                catch (Exception e)
                {
                    l.Add(name + "=failed");
                    Plugin.Log.LogWarning(string.Format("[armory] {0} not filled: {1}: {2}", r, e.GetType().Name, e.Message));
                }
            }
            var msg = string.Join(" ", l);
            if (log)
                Plugin.Log.LogInfo("[armory] ammo refilled: " + msg);
            return log ? "Ammo full: " + msg : msg;
        }

        /// <summary>
        /// Every ammo type of the game: the Resource_Ammo_* values, plus any
        /// resource a weapon of the database uses. Kept once the database
        /// could be read.
        /// </summary>
        List<WorldResources> AmmoTypes()
        {
            if (ammoTypes != null)
                return ammoTypes;
            var s = new HashSet<WorldResources>();
            foreach (WorldResources r in Enum.GetValues(typeof(WorldResources)))
            {
                if (r.ToString().StartsWith("Resource_Ammo_"))
                    s.Add(r);
            }
            try
            {
                foreach (var w in WeaponGallery.Weapons(null))
                {
                    if (w.usesResource != WorldResources.None)
                        s.Add(w.usesResource);
                }
                ammoTypes = s.OrderBy(r => (int)r).ToList();
                return ammoTypes;
            }
            catch
            {
                // Not cached: the database may fill in later.
                return s.OrderBy(r => (int)r).ToList(); // not cached: the database may fill in later
            }
        }

        /// <summary>
        /// Fills a resource to the top when forced, otherwise only once it has
        /// fallen below half of the last fill.
        /// </summary>
        int TopUp(GameManager gm, WorldResources res, bool force)
        {
            var stats = gm.PlayerUnit.Stats;
            var now = stats.GetWorldResource(res);
            filledTo.TryGetValue(res, out var prev);
            // prev is 0 for a resource never filled, so the unforced check never fills it; the
            // forced fill in Ammo sets the mark first. Example: filled to 120, it is refilled once
            // it reads 59 (118 < 120), not at 60.
            if (!force && now * 2 >= prev)
                return now;
            stats.ModifyWorldResource(res, 9999);
            // Read back after the request, so the mark is what the stats actually hold, not 9999.
            now = stats.GetWorldResource(res);
            filledTo[res] = now;
            return now;
        }

        void Update()
        {
            if (!on)
                return;
            var gm = Gm();
            if (gm == null)
                return;
            var loading = gm.gameState == GameState.Loading;
            // Loading a new level: the rack stays behind, invulnerability and
            // the ammo top-up stay on.
            if (loading && !wasLoading && rack.Count > 0)
            {
                rack.Clear();
                byPickup.Clear();
                if (laying != null)
                {
                    StopCoroutine(laying);
                    laying = null;
                }
                Plugin.Log.LogInfo("[armory] new level: the rack stays behind (still on: invulnerable, ammo topped up; lay out again to have it here)");
            }
            wasLoading = loading;
            if (loading || gm.PlayerUnit == null)
                return;
            // Set again every frame, so a player unit of a new level is made invulnerable too.
            if (!gm.PlayerUnit.isInvulnerable)
                gm.PlayerUnit.SetInvulnerable(true);
            // Unscaled time: the top-up runs once a second even at time scale 0.
            if (Time.unscaledTime < nextTick)
                return;
            nextTick = Time.unscaledTime + 1f;
            try
            {
                foreach (var r in AmmoTypes())
                    TopUp(gm, r, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[armory] ammo top-up: " + e.Message);
                // After a failure the top-up waits 30 s instead of 1 s.
                nextTick = Time.unscaledTime + 30f;
            }
        }

        string StatusText()
        {
            var reachable = rack.Count(s => s.Pickup != null);
            var em = Gm()?.EquipmentManager;
            var inHand = em != null && em.weaponCurrentSlot != InventorySlot.Unassigned
                ? em.GetItemAtSlot(em.weaponCurrentSlot)
                : null;
            var now = inHand != null ? inHand.itemDefinition.displayName : "nothing";
            if (rack.Count == 0)
                return "Out, nothing laid out in this level. In hand: " + now + ". You cannot be hurt.";
            return string.Format(
                "Out: {0} of {1} weapons on the floor around you. In hand: {2}. You cannot be hurt.",
                reachable, rack.Count, now);
        }

        static IEnumerator Wait(float s)
        {
            // Unscaled, so waits also end while the game's time is paused or slowed.
            var until = Time.unscaledTime + s;
            while (Time.unscaledTime < until)
                yield return null;
        }

        static GameManager Gm()
        {
            return StaticInstance<GameManager>.Instance;
        }

        static string V(Vector3 v)
        {
            return string.Format(Inv, "({0:0.00},{1:0.00},{2:0.00})", v.x, v.y, v.z);
        }
    }
}
