using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Scripting;
using ProjectM.Shared;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DraculaTrainingRoom.Client;

/// <summary>
/// What the mirror offers, read from the client world's game data: gear by slot, armour sets,
/// weapons with their mods, consumables, blood types and jewels, named in the game's language.
/// It is built once per session and language; a new session or a language change clears it,
/// and whoever reads Ready next builds it again.
/// </summary>
internal static class Catalog
{
    public static List<CatalogItem> Gear { get; private set; } = new();
    public static List<GearSet> Sets { get; private set; } = new();
    public static List<CatalogItem> Weapons { get; private set; } = new();
    public static List<CatalogItem> Consumables { get; private set; } = new();
    public static List<BloodTypeEntry> BloodTypes { get; private set; } = new();
    public static List<JewelAbility> Jewels { get; private set; } = new();
    /// <summary>Every stat mod, infusion and jewel mod of the catalog, by guid.</summary>
    public static Dictionary<int, string> ModNames { get; private set; } = new();
    /// <summary>The blood potion of a single blood, and the one of a mixed blood.</summary>
    public static int BloodMerlot { get; private set; }
    public static int MixedBloodMerlot { get; private set; }

    /// <summary>Raised when the catalog is dropped, so nothing keeps pointing into it.</summary>
    public static event Action Cleared;

    // The six spell schools whose spells a jewel can carry, in their display order.
    private static readonly string[] Schools = { "Blood", "Chaos", "Frost", "Illusion", "Storm", "Unholy" };
    // The blood quality each primary bonus needs, in order; later bonuses need full quality.
    private static readonly float[] Thresholds = { 0, 30, 60, 90, 100 };
    private static readonly Dictionary<EquipmentType, GearSlot> Slots = new()
    {
        [EquipmentType.Headgear] = GearSlot.Headgear, [EquipmentType.Chest] = GearSlot.Chest,
        [EquipmentType.Gloves] = GearSlot.Gloves, [EquipmentType.Legs] = GearSlot.Legs,
        [EquipmentType.Footgear] = GearSlot.Footgear, [EquipmentType.Cape] = GearSlot.Cloak,
        [EquipmentType.MagicSource] = GearSlot.Jewelry, [EquipmentType.Bag] = GearSlot.Bag,
    };
    private static readonly Regex TierTag = new(@"_T(\d+)(?=_|$)");

    private static bool ready, building;
    private static float stepAt;
    private static int session = -1;
    private static string language;
    // Internal prefab names of the world the catalog was read from.
    private static Dictionary<int, string> names = new();

    public static bool Ready
    {
        get
        {
            // Reading the client world first lets Core notice a new session.
            _ = Core.ClientWorld;
            if (ready && (Core.Session != session || !Lang.Same(language, Lang.Current))) Clear();
            return ready;
        }
    }

    private static void Clear()
    {
        ready = false;
        Gear = new(); Sets = new(); Weapons = new(); Consumables = new();
        BloodTypes = new(); Jewels = new(); ModNames = new(); names = new();
        BloodMerlot = MixedBloodMerlot = 0;
        Core.Log.LogInfo("catalog: cleared");
        Cleared?.Invoke();
    }

    /// <summary>
    /// Reads the catalog off the client world, a slice of prefabs per frame. It waits for the
    /// world, and for a build already under way rather than running a second one.
    /// </summary>
    public static IEnumerator Build()
    {
        // A build that has not moved for two seconds was dropped with its routine.
        while (building && Time.realtimeSinceStartup - stepAt < 2f) yield return null;
        if (Ready) yield break;
        building = true;
        stepAt = Time.realtimeSinceStartup;
        try
        {
            World world;
            while ((world = Core.ClientWorld) == null || world.GetExistingSystemManaged<PrefabCollectionSystem>() == null)
            {
                stepAt = Time.realtimeSinceStartup;
                yield return new Wait(0.5f);
            }
            var builtSession = Core.Session;
            var builtLanguage = Lang.Current;
            var em = world.EntityManager;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();

            // Spawnable names first; asset names fill the guids still unnamed.
            var found = new Dictionary<int, string>();
            foreach (var entry in prefabs._SpawnableNameToPrefabGuidDictionary) found[entry.Value.GuidHash] = entry.Key;
            var guids = prefabs._PrefabGuidToEntityMap.GetKeyArray(Allocator.Temp);
            foreach (var guid in guids)
                if (!found.ContainsKey(guid.GuidHash) && prefabs._PrefabDataLookup.TryGetValue(guid, out var asset))
                    found[guid.GuidHash] = asset.AssetName.Value;
            names = found;

            var gear = new List<CatalogItem>();
            var weapons = new List<CatalogItem>();
            var consumables = new List<CatalogItem>();
            var blood = new List<BloodTypeEntry>();
            var jewels = new List<JewelAbility>();
            int merlot = 0, mixed = 0;
            for (var i = 0; i < guids.Length; i++)
            {
                if (i % 256 == 255)
                {
                    stepAt = Time.realtimeSinceStartup;
                    yield return null;
                }
                var guid = guids[i].GuidHash;
                if (!prefabs._PrefabGuidToEntityMap.TryGetValue(guids[i], out var prefab) || !em.Exists(prefab)) continue;
                var name = found.TryGetValue(guid, out var n) ? n : guid.ToString();

                if (em.HasComponent<ItemData>(prefab))
                {
                    if (em.HasComponent<EquippableData>(prefab))
                    {
                        var equip = em.GetComponentData<EquippableData>(prefab);
                        if (equip.EquipmentType == EquipmentType.Weapon) weapons.Add(Weapon(em, prefab, guid, name, equip));
                        else if (Slots.TryGetValue(equip.EquipmentType, out var slot)) gear.Add(Piece(em, prefab, guid, name, equip, slot));
                    }
                    // The blood potions carry the blood they give; they have a tab of their own.
                    else if (em.HasComponent<StoredBlood>(prefab))
                    {
                        if (name.Contains("Mixed")) mixed = guid; else merlot = guid;
                    }
                    else if (name.StartsWith("Item_Consumable_")) consumables.Add(Consumable(em, prefab, guid, name));
                }
                else if (em.HasComponent<JewelTemplate>(prefab))
                {
                    var jewel = Jewel(em, prefab, guid, name);
                    if (jewel != null) jewels.Add(jewel);
                }
                // A blood type carries the buffs it gives as primary or as secondary blood.
                else if (em.HasComponent<PrimaryUnitBloodTypeBuffs>(prefab) || em.HasComponent<SecondaryUnitBloodTypeBuffs>(prefab))
                    blood.Add(new BloodTypeEntry { Guid = guid, Internal = name, Name = Pretty(name) });
            }
            guids.Dispose();

            var sets = gear.Where(g => g.EquipmentSet != 0).GroupBy(g => g.EquipmentSet)
                .Select(g => Set(g.ToList())).Where(s => s != null)
                .OrderByDescending(s => s.Level).ThenBy(s => s.Name).ToList();
            var mods = new Dictionary<int, string>();
            foreach (var mod in weapons.SelectMany(w => w.StatMods.Concat(w.Infusions)).Concat(jewels.SelectMany(j => j.Mods)))
                if (!mods.ContainsKey(mod)) mods[mod] = ModName(world, mod);

            Gear = gear.OrderBy(g => g.Slot).ThenByDescending(Rank).ThenBy(g => g.Name).ToList();
            Sets = sets;
            Weapons = weapons.OrderBy(w => w.Weapon.ToString()).ThenByDescending(Rank).ThenBy(w => w.Name).ToList();
            Consumables = consumables.OrderBy(c => c.Family).ThenByDescending(c => c.Tier).ThenBy(c => c.Name).ToList();
            BloodTypes = blood.OrderBy(b => b.Name).ToList();
            Jewels = jewels.OrderBy(j => Array.IndexOf(Schools, j.School)).ThenBy(j => j.Name).ToList();
            ModNames = mods;
            BloodMerlot = merlot;
            MixedBloodMerlot = mixed;
            session = builtSession;
            language = builtLanguage;
            ready = true;
            Core.Log.LogInfo($"catalog: {Gear.Count} gear, {Sets.Count} sets, {Weapons.Count} weapons, {Consumables.Count} consumables, {BloodTypes.Count} blood types, {Jewels.Count} jewels, {ModNames.Count} mods ({language}, session {session})");
        }
        finally { building = false; }
    }

    private static float Rank(CatalogItem i) => i.Level > 0 ? i.Level : i.Tier;

    /// <summary>The fields every item shares: names, icon, stack size and the tier of its name.</summary>
    private static CatalogItem Item(EntityManager em, Entity prefab, int guid, string name)
    {
        var tier = TierTag.Match(name);
        return new CatalogItem
        {
            Guid = guid,
            Internal = name,
            Name = ItemName(guid),
            Icon = ItemIcon(guid),
            MaxStack = Math.Max(1, em.GetComponentData<ItemData>(prefab).MaxAmount),
            Tier = tier.Success ? int.Parse(tier.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
        };
    }

    /// <summary>Armour, cloaks, amulets and bags, at their gear level. The soul shards are the boss amulets.</summary>
    private static CatalogItem Piece(EntityManager em, Entity prefab, int guid, string name, EquippableData equip, GearSlot slot)
    {
        var item = Item(em, prefab, guid, name);
        item.Slot = slot;
        item.Family = slot.ToString();
        if (em.HasComponent<ArmorLevelSource>(prefab)) item.Level = em.GetComponentData<ArmorLevelSource>(prefab).Level;
        else if (em.HasComponent<SpellLevelSource>(prefab)) item.Level = em.GetComponentData<SpellLevelSource>(prefab).Level;
        item.Boss = slot == GearSlot.Jewelry && name.Contains("SoulShard");
        item.EquipmentSet = equip.EquipmentSet.GuidHash;
        if (item.EquipmentSet != 0) item.Set = names.TryGetValue(item.EquipmentSet, out var set) ? set : item.EquipmentSet.ToString();
        return item;
    }

    /// <summary>A weapon with its type and level; a legendary one with the stat mods and infusions it can be made with.</summary>
    private static CatalogItem Weapon(EntityManager em, Entity prefab, int guid, string name, EquippableData equip)
    {
        var item = Item(em, prefab, guid, name);
        item.Weapon = equip.WeaponType;
        item.Family = equip.WeaponType.ToString();
        if (em.HasComponent<WeaponLevelSource>(prefab)) item.Level = em.GetComponentData<WeaponLevelSource>(prefab).Level;
        if (em.HasComponent<LegendaryItemTemplate>(prefab))
        {
            var template = em.GetComponentData<LegendaryItemTemplate>(prefab);
            item.StatMods = Table(em.World, template.StatModTable);
            item.Infusions = Table(em.World, template.InfusionTable);
        }
        return item;
    }

    /// <summary>A consumable; its family is its name without the tier, so the tiers of one potion group together.</summary>
    private static CatalogItem Consumable(EntityManager em, Entity prefab, int guid, string name)
    {
        var item = Item(em, prefab, guid, name);
        item.Family = TierTag.Replace(name.Substring("Item_Consumable_".Length), "");
        return item;
    }

    /// <summary>A spell of one of the six schools, which its name carries (AB_Frost_…), with the mods its jewel can have.</summary>
    private static JewelAbility Jewel(EntityManager em, Entity prefab, int guid, string name)
    {
        var parts = name.Split('_');
        if (parts.Length < 3 || parts[0] != "AB" || !Schools.Contains(parts[1])) return null;
        var data = Data<ManagedAbilityGroupData>(guid);
        return new JewelAbility
        {
            Guid = guid,
            Internal = name,
            Name = (data != null ? Text(data.Name) : null) ?? Pretty(name),
            Icon = data?.Icon,
            School = parts[1],
            Mods = Table(em.World, em.GetComponentData<JewelTemplate>(prefab).SpellModTable),
        };
    }

    /// <summary>A set of armour, shown by its chest piece; a set without a chest is left out.</summary>
    private static GearSet Set(List<CatalogItem> pieces)
    {
        var chest = pieces.FirstOrDefault(p => p.Slot == GearSlot.Chest);
        if (chest == null) return null;
        var set = new GearSet { Key = chest.Set, Name = Pretty(chest.Set), Icon = chest.Icon, Level = chest.Level, Chest = chest };
        set.Pieces.AddRange(pieces.OrderBy(p => p.Slot));
        return set;
    }

    /// <summary>The spell mods of a table prefab; none for an unknown table.</summary>
    private static int[] Table(World world, PrefabGUID table)
    {
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (table.GuidHash == 0 || !prefabs._PrefabGuidToEntityMap.TryGetValue(table, out var entity)
            || !world.EntityManager.HasComponent<SpellModTableEntry>(entity)) return Array.Empty<int>();
        return world.EntityManager.GetBuffer<SpellModTableEntry>(entity).Select(e => e.SpellMod.GuidHash).ToArray();
    }

    /// <summary>A mod's name from the game's spell mod data, its prefab name made readable otherwise.</summary>
    private static string ModName(World world, int mod)
    {
        var collection = world.GetExistingSystemManaged<SpellModCollectionSystem_UI>();
        if (collection != null && collection.SpellModCollection.SpellModBlobs.TryGetValue(new PrefabGUID(mod), out var blob) && blob.IsCreated)
        {
            var text = Text(blob.Value.Name);
            if (text != null) return text;
        }
        return Pretty(names.TryGetValue(mod, out var name) ? name : mod.ToString());
    }

    // ------------------------------------------------------------------ names and texts

    /// <summary>A prefab name made readable: "Item_Weapon_GreatSword_T08" gives "Weapon Great Sword T08".</summary>
    public static string Pretty(string name)
    {
        if (string.IsNullOrEmpty(name)) return name ?? "";
        var s = Regex.Replace(name, @"^(Item|AB|BloodType|SpellMod|StatMod)_|_AbilityGroup$", "");
        s = Regex.Replace(s.Replace('_', ' '), @"(?<=[a-z])(?=[A-Z])", " ");
        return s.Trim();
    }

    /// <summary>The game's data of a prefab, from the client world's registry; null without one.</summary>
    private static T Data<T>(int guid) where T : class
        => Core.ClientWorld?.GetExistingSystemManaged<ManagedDataSystem>()?.ManagedDataRegistry.GetOrDefault<T>(new PrefabGUID(guid), null);

    /// <summary>A localised string, or null when the game has none: it marks a missing string with brackets.</summary>
    private static string Text(LocalizationKey key)
    {
        var s = Localization.Get(key, false);
        return string.IsNullOrWhiteSpace(s) || s.StartsWith("[") ? null : s;
    }

    public static string ItemName(int guid)
    {
        var data = Data<ManagedItemData>(guid);
        return (data != null ? Text(data.Name) : null) ?? Pretty(names.TryGetValue(guid, out var name) ? name : guid.ToString());
    }

    public static string ItemDescription(int guid)
    {
        var data = Data<ManagedItemData>(guid);
        return data != null ? Text(data.Description) : null;
    }

    public static Sprite ItemIcon(int guid) => Data<ManagedItemData>(guid)?.Icon;

    // ------------------------------------------------------------------ blood

    /// <summary>The blood quality that unlocks the primary bonus of this index.</summary>
    public static float BonusThreshold(int i) => Thresholds[Math.Min(i, Thresholds.Length - 1)];

    /// <summary>What a blood type gives as primary blood, a line per bonus, each with its value at this quality.</summary>
    public static List<string> PrimaryBonuses(int guid, float quality) => BuffLines<PrimaryUnitBloodTypeBuffs>(guid, quality, b => b.Buff);

    /// <summary>The traits a blood type brings as secondary blood, the infusion bonus last, each line starting with its value at this quality.</summary>
    public static List<string> SecondaryTraits(int guid, float quality) => BuffLines<SecondaryUnitBloodTypeBuffs>(guid, quality, b => b.Buff);

    /// <summary>The bonuses or the traits of a blood type as one text, for its tooltip.</summary>
    public static string BloodBuffs(int guid, bool primary, float quality)
        => string.Join("\n", (primary ? PrimaryBonuses(guid, quality) : SecondaryTraits(guid, quality)).Select(l => "• " + l));

    private static List<string> BuffLines<T>(int guid, float quality, Func<T, PrefabGUID> buff) where T : struct
    {
        var lines = new List<string>();
        var world = Core.ClientWorld;
        if (world == null) return lines;
        var em = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (!prefabs._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(guid), out var type) || !em.HasComponent<T>(type)) return lines;
        foreach (var element in em.GetBuffer<T>(type))
        {
            var id = buff(element);
            var stats = new List<string>();
            // A buff's stat changes are given at full quality and scale with it.
            if (prefabs._PrefabGuidToEntityMap.TryGetValue(id, out var prefab) && em.HasComponent<ModifyUnitStatBuff_DOTS>(prefab))
                foreach (var stat in em.GetBuffer<ModifyUnitStatBuff_DOTS>(prefab))
                    stats.Add($"{(stat.Value * quality / 100f).ToString("0.#", CultureInfo.InvariantCulture)}% {Pretty(stat.StatType.ToString())}");
            lines.Add(stats.Count > 0 ? string.Join(", ", stats) : Pretty(names.TryGetValue(id.GuidHash, out var name) ? name : id.GuidHash.ToString()));
        }
        return lines;
    }
}

// A piece of gear from the game's data, with the game's own numbers.
sealed class CatalogItem
{
    public int Guid;
    public string Internal = null!;
    public string Name = null!;
    public Sprite? Icon;
    public float Level;
    public int Tier, MaxStack;
    public GearSlot Slot;
    public WeaponType Weapon;           // None for armour
    public string Family = null!;
    public string? Set;
    public int EquipmentSet;
    public bool Boss;
    /// <summary>
    /// These default to empty arrays, so they are never null.
    /// </summary>
    public int[] StatMods = Array.Empty<int>();
    public int[] Infusions = Array.Empty<int>();

    /// <summary>
    /// Only stat mods count as bonuses. An item with infusions alone reports false.
    /// </summary>
    public bool HasBonuses => StatMods.Length > 0;
}

sealed class GearSet
{
    public string Key = null!;
    public string Name = null!;
    public Sprite? Icon;
    public float Level;
    /// <summary>
    /// This stays null when no chest piece is recorded for the set.
    /// </summary>
    public CatalogItem? Chest;
    public bool NamedByGame;
    /// <summary>
    /// The list is readonly, so the set keeps one list that is filled in place.
    /// </summary>
    public readonly List<CatalogItem> Pieces = new();
}

// A jewel ability with its school and mods.
sealed class JewelAbility
{
    public int Guid;
    public string Internal = null!;
    public string Name = null!;
    public Sprite? Icon;
    public string School = null!;
    public int[] Mods = Array.Empty<int>();
}
// A blood type.
sealed class BloodTypeEntry
{
    public int Guid;
    public string Internal = null!;
    public string Name = null!;
    public Sprite? Icon;
}
