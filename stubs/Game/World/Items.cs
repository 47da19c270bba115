// Stand-in for the game (PerfectRandom.Sulfur.Core.Items, .Stats): item ids, item definitions, stats and resources (written from the plug-in's calls; not the game's code).
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>
    /// Defines the item, unit and enchantment ids, which compare by their ushort value, along with
    /// fixed id tables, item, enchantment and resource definitions, and attribute and stat stores
    /// kept in dictionaries, where a missing key reads as zero. AssetAccess resolves an id by
    /// searching the lists on the AsyncAssetLoading instance, and it gives null when no instance is
    /// loaded or no entry matches. Carried resources are keyed by enum and clamped to between zero
    /// and the matching definition's maxAmountStored, or int.MaxValue when there is none. Stashed
    /// resources take the definition itself and clamp to its limit.
    /// </summary>
    public enum InventorySlot { Unassigned, Weapon1, Weapon2, MeleeWeapon, Gadget1, Gadget2, Gadget3, Amulet }

    public struct ItemId : IEquatable<ItemId>
    {
        public ushort value;
        public ItemId(ushort v) { value = v; }
        public bool Equals(ItemId o) => value == o.value;
        public override bool Equals(object o) => o is ItemId i && i.value == value;
        public override int GetHashCode() => value;
        public static bool operator ==(ItemId a, ItemId b) => a.value == b.value;
        public static bool operator !=(ItemId a, ItemId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    public struct UnitId : IEquatable<UnitId>
    {
        public ushort value;
        public UnitId(ushort v) { value = v; }
        public bool Equals(UnitId o) => value == o.value;
        public override bool Equals(object o) => o is UnitId i && i.value == value;
        public override int GetHashCode() => value;
        public static bool operator ==(UnitId a, UnitId b) => a.value == b.value;
        public static bool operator !=(UnitId a, UnitId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    public struct EnchantmentId { public ushort value; }

    public static class ItemIds
    {
        public static readonly ItemId
            Weapon_Snut38 = new ItemId(1), Weapon_Dirk = new ItemId(2), Weapon_Breacher8 = new ItemId(3), Weapon_Typhoon = new ItemId(4),
            Weapon_Farsight = new ItemId(5), Weapon_ThrowingKnives = new ItemId(6), Weapon_PineappleGrenade = new ItemId(7),
            Weapon_Katana = new ItemId(8), Weapon_StarAndWitness = new ItemId(9),
            Ammo_9mm = new ItemId(20), Ammo_12Ga = new ItemId(21), Ammo_556 = new ItemId(22), Ammo_762 = new ItemId(23),
            Ammo_50BMG = new ItemId(24), Ammo_EnergyCell = new ItemId(25),
            Attachment_Insurance = new ItemId(30), Attachment_RedDot = new ItemId(31), Attachment_Silencer = new ItemId(32),
            Enchantment_Fire = new ItemId(40), Enchantment_Vampiric = new ItemId(41),
            Consumable_Bandage = new ItemId(50), Amulet_Holdable = new ItemId(60);
    }

    public static class UnitIds
    {
        public static readonly UnitId GoblinSpearman = new UnitId(1), CorruptedGoblinArcher = new UnitId(2), TargetDummy = new UnitId(3);
    }

    // The game's asset lookup, over the loaded item database.
    public static class AssetAccess
    {
        static AsyncAssetLoading Assets => StaticInstance<AsyncAssetLoading>.Instance;
        public static ItemDefinition GetAsset(ItemId id) => Assets != null ? Assets.itemDatabase.Get(id) : null;
        public static UnitSO GetAsset(UnitId id) => Assets != null ? Assets.units.Find(u => u.id == id) : null;
        public static EnchantmentDefinition GetAsset(EnchantmentId id) => Assets != null ? Assets.enchantments.Find(e => e.id.value == id.value) : null;
        public static WorldResource GetAsset(WorldResources r) => Assets != null ? Assets.resources.Find(x => x.resource == r) : null;
    }

    public class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        public ItemDatabase itemDatabase;
        public List<UnitSO> units = new List<UnitSO>();
        public List<EnchantmentDefinition> enchantments = new List<EnchantmentDefinition>();
        public List<WorldResource> resources = new List<WorldResource>();
        public int waterPhysicMaterialIndex = 1, grassPassThroughPhysicMaterialIndex = 2;
        public UnityEngine.AddressableAssets.AssetReference xBoxIconSetRef, ps5IconSetRef, xboxIconStyleSheetRef, playstationIconStyleSheetRef;
    }

    public class ItemDatabase : ScriptableObject
    {
        public List<ItemDefinition> items = new List<ItemDefinition>();
        public List<ItemDefinition> GetRawList() => items;
        public ItemDefinition Get(ItemId id) => items.Find(i => i != null && i.id == id);
    }
}

namespace PerfectRandom.Sulfur.Core.Items
{
    public enum SlotType { Utility, Weapon, Melee, Gadget, Attachment, Insurance, Amulet }
    public enum UseType { None, Consumable, RepairKit, Enchantment }
    public enum CaliberTypes { None, Cal9mm, Cal12Ga, Cal556, Cal762, Cal50BMG, EnergyCell }

    public class ItemDefinition : ScriptableObject
    {
        public ItemId id;
        public string displayName;
        public Sprite artwork;
        public SlotType slotType;
        public UseType useType;
        public GameObject prefab;
        public CaliberTypes modifiesCaliber;
        public EnchantmentId appliesEnchantment;
        public float maxDurability;
        public bool deprecated, HasRank, usableByPlayer = true;
        public Vector2Int inventorySize = new Vector2Int(1, 1);
        public string LocalizedDisplayName => displayName;
        public bool IsEnchantment => useType == UseType.Enchantment;
        public void PlayInventorySoundUp() => SoundBankUI.Instance?.PlayClip(UISounds.ITEM_DESELECT);
    }

    public class EnchantmentDefinition : ScriptableObject
    {
        public EnchantmentId id;
        public bool IsElemental;
    }

    public struct AttributeValue { public ItemAttributes attribute; public float value; }

    // An item's attributes: base values by name.
    public class ItemStats
    {
        readonly Dictionary<ItemAttributes, float> values = new Dictionary<ItemAttributes, float>();
        public float GetAttribute(ItemAttributes a) => values.TryGetValue(a, out var v) ? v : 0f;
        public void SetAttributeBaseValue(ItemAttributes a, float v) => values[a] = v;
    }
}

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum ItemAttributes { None, Durability, MaxDurability, Experience, FULLY_AUTOMATIC, IdRailgun_SoundMultiplier }
    public enum EntityAttributes { None, Health, Max_Health, statusSlotFriendly }
    public enum WorldResources
    {
        None, Money, Amulet, BossSoulFragments, Resource_Ammo_9mm, Resource_Ammo_12Ga, Resource_Ammo_556, Resource_Ammo_762,
        Resource_Ammo_50BMG, Resource_Ammo_EnergyCell
    }

    public class WorldResource : ScriptableObject
    {
        public WorldResources resource;
        public int maxAmountStored = 9999;
    }

    // A unit's attributes (base values), statuses (timed values) and carried world resources (with a stash).
    public class Stats
    {
        readonly Dictionary<EntityAttributes, float> attributes = new Dictionary<EntityAttributes, float>();
        readonly Dictionary<EntityAttributes, float> statuses = new Dictionary<EntityAttributes, float>();
        readonly Dictionary<WorldResources, int> carried = new Dictionary<WorldResources, int>(), stash = new Dictionary<WorldResources, int>();

        public float GetAttribute(EntityAttributes a) => attributes.TryGetValue(a, out var v) ? v : 0f;
        public void SetAttribute(EntityAttributes a, float v) => attributes[a] = v;
        public float GetStatus(EntityAttributes a) => statuses.TryGetValue(a, out var v) ? v : 0f;
        public void SetStatus(EntityAttributes a, float value, bool notify = true) => statuses[a] = value;

        public int GetWorldResource(WorldResources r) => carried.TryGetValue(r, out var v) ? v : 0;
        public int GetWorldResourceStash(WorldResources r) => stash.TryGetValue(r, out var v) ? v : 0;
        public void ModifyWorldResource(WorldResources r, int amount, string reason = null)
        {
            var def = AssetAccess.GetAsset(r);
            carried[r] = Mathf.Clamp(GetWorldResource(r) + amount, 0, def != null ? def.maxAmountStored : int.MaxValue);
        }
        public void ModifyWorldResource(WorldResource r, int amount, string reason)
        {
            if (r == null) return;
            stash[r.resource] = Mathf.Clamp(GetWorldResourceStash(r.resource) + amount, 0, r.maxAmountStored);
        }
    }
}
