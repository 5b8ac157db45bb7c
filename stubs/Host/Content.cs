// The world's content, seeded by the host in its plainest form: prefabs with the names and guids
// the plug-ins use, and the throne room's instances. Stand-in data, no art.
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Host;

/// <summary>
/// Creates the world's prefabs directly in the ECS world and registers each under its name and guid
/// in the PrefabCollectionSystem's name, guid and asset-data maps, so that later lookups by name
/// through Guid and PrefabOf find them. Seed runs the steps in a fixed order: buffs, stations whose
/// interact ability is the first entry of an InteractAbilityBuffer, spell schools, blood types with
/// their stat buffs, the item catalogue, the character prefab, then the throne room's instances.
/// The order matters. Table and the jewel templates look up spell mods and spells by name, so those
/// prefabs must already exist, and SeedThroneRoom instantiates the Dracula and servant prefabs it
/// has just created. A prefab without a fixed guid takes GuidOf's hash of its name, so the same
/// name gives the same guid on every run. CharacterPrefab, DraculaPrefab and Throne stay set as
/// public fields once Seed has run.
/// </summary>
public sealed class Content
{
    public const int DevourerGuid = -1719849142;
    public const int MirrorGuid = -1400505344;
    public const int CoffinSleepingGuid = 845443603;
    public static readonly float3 DraculaSpawn = new(736f, 15f, -2827.5f);
    public static readonly float3 ThronePosition = new(760f, 15f, -2827.5f);

    public static readonly string[] Schools = { "Blood", "Chaos", "Frost", "Illusion", "Storm", "Unholy" };
    public static readonly string[] BloodTypes = { "BloodType_Brute", "BloodType_Creature", "BloodType_Rogue", "BloodType_Scholar", "BloodType_Warrior", "BloodType_Worker" };

    readonly World world;
    EntityManager EM => world.EntityManager;
    readonly PrefabCollectionSystem prefabs;

    public Entity CharacterPrefab, DraculaPrefab, Throne;

    public Content(World world)
    {
        this.world = world;
        prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
    }

    /// A stable guid for a name (FNV-1a), for the prefabs whose guid the code does not fix.
    public static int GuidOf(string name)
    {
        uint hash = 2166136261;
        // Each UTF-16 char is XORed in whole, where the standard FNV-1a hashes bytes, so the
        // result matches byte-wise FNV-1a only for ASCII names. The uint multiply wraps modulo
        // 2^32 in an unchecked context, and the cast can give a negative guid.
        foreach (char c in name) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }

    public PrefabGUID Guid(string name) => prefabs._SpawnableNameToPrefabGuidDictionary[name];
    public Entity PrefabOf(string name) => prefabs._PrefabGuidToEntityMap[Guid(name)];

    public Entity Prefab(string name, int guid = 0)
    {
        PrefabGUID id = new(guid != 0 ? guid : GuidOf(name));
        Entity e = EM.CreateEntity(ComponentType.ReadWrite<Prefab>());
        EM.SetComponentData(e, id);
        prefabs._SpawnableNameToPrefabGuidDictionary[name] = id;
        prefabs._PrefabGuidToEntityMap[id] = e;
        prefabs._PrefabDataLookup[id] = new ConvertedAssetData { AssetName = name };
        return e;
    }

    Entity Buff(string name, int guid = 0)
    {
        Entity e = Prefab(name, guid);
        EM.SetComponentData(e, new Buff());
        return e;
    }

    public Entity Item(string name, int maxAmount, EquipmentType? slot = null)
    {
        Entity e = Prefab(name);
        EM.SetComponentData(e, new ItemData { MaxAmount = maxAmount, Weight = 1 });
        if (slot is EquipmentType type)
        {
            EM.SetComponentData(e, new EquippableData { EquipmentType = type });
            EM.SetComponentData(e, new Durability { Value = 1000, MaxDurability = 1000 });
        }
        return e;
    }

    Entity Station(string name, int guid, string interact)
    {
        Entity e = Prefab(name, guid);
        EM.SetComponentData(e, new Translation());
        EM.SetComponentData(e, new LastTranslation());
        EM.SetComponentData(e, new Rotation());
        EM.SetComponentData(e, new TilePosition());
        EM.SetComponentData(e, new TileBounds { Value = new BoundsMinMax { Min = new int2(-2, -2), Max = new int2(2, 2) } });
        EM.SetComponentData(e, new StaticTransformCompatible());
        EM.SetComponentData(e, new NetworkId { Normal_Index = guid & 0xffff });
        EM.AddBuffer<InteractAbilityBuffer>(e).Add(new InteractAbilityBuffer { Ability = new PrefabGUID(Prefab(interact).Read().GuidHash) });
        return e;
    }

    /// Prefabs, then the throne room as it stands when the world loads.
    public void Seed()
    {
        Buff("Buff_General_Vampire_Wounded_Buff");
        Buff("Buff_Progression_LockSpell1");
        Buff("Buff_Progression_LockSpell2");
        Buff("Buff_InCombat_Vampire");
        Buff("Buff_General_Coffin_Sleeping", CoffinSleepingGuid);
        Entity exit = Buff("AB_Interact_WarpRift_EndGame_Exit_Buff");
        EM.SetComponentData(exit, new ActivateDraculaWarpRift());
        Prefab("AB_Interact_WarpRift_EndGame_Exit_AbilityGroup");

        Entity devourer = Station("TM_Devourer", DevourerGuid, "AB_Interact_UseDevourer_AbilityGroup");
        EM.SetComponentData(devourer, new Salvagestation());
        Station("TM_Mirror", MirrorGuid, "AB_Interact_UseMirror_AbilityGroup");
        Station("TM_CraftingStation_BloodMixer", 0, "AB_Interact_UseBloodMixer_AbilityGroup");
        Station("TM_CraftingStation_JewelcraftingTable", 0, "AB_Interact_UseJewelcrafting_AbilityGroup");
        EM.SetComponentData(Station("TM_Salvagestation", 0, "AB_Interact_UseSalvagestation_AbilityGroup"), new Salvagestation());

        foreach (string school in Schools)
        {
            Entity asset = Prefab(school + "_SpellSchoolAsset");
            DynamicBuffer<SpellSchoolAbility> abilities = EM.AddBuffer<SpellSchoolAbility>(asset);
            // Blood's first spell keeps the game's name, Blood Rite, which the bench asks for.
            for (int tier = 0; tier < 2; tier++)
                abilities.Add(new SpellSchoolAbility { AbilityGroup = Prefab(school == "Blood" && tier == 0 ? "AB_Blood_BloodRite_AbilityGroup" : $"AB_{school}_Spell{tier + 1}_AbilityGroup").Read(), Tier = tier });
            Prefab($"SpellPassive_{school}_T01");
        }

        // A blood type's bonuses as primary blood, then its three traits and its infusion bonus as
        // secondary blood: stat changes at full quality.
        for (int t = 0; t < BloodTypes.Length; t++)
        {
            string type = BloodTypes[t];
            Entity blood = Prefab(type);
            DynamicBuffer<PrimaryUnitBloodTypeBuffs> bonuses = EM.AddBuffer<PrimaryUnitBloodTypeBuffs>(blood);
            DynamicBuffer<SecondaryUnitBloodTypeBuffs> buffs = EM.AddBuffer<SecondaryUnitBloodTypeBuffs>(blood);
            for (int i = 1; i <= 4; i++)
            {
                var (stat, value) = BloodStats[t][(i - 1) % 3];
                if (i <= 3) bonuses.Add(new PrimaryUnitBloodTypeBuffs { Buff = StatBuff($"Buff_{type}_Primary_{i}", stat, value).Read() });
                buffs.Add(new SecondaryUnitBloodTypeBuffs { Buff = StatBuff($"Buff_{type}_Secondary_{i}", stat, value / 2).Read() });
            }
        }

        SeedCatalogue();
        Item("Item_Ingredient_Stone", 500);
        foreach (string potion in new[] { "Item_Consumable_BloodMerlot", "Item_Consumable_MixedBloodMerlot" })
            EM.SetComponentData(Item(potion, 1), new StoredBlood());
        DebugEventsSystem debug = world.GetExistingSystemManaged<DebugEventsSystem>();
        debug.JewelItems = Enumerable.Range(1, 4).Select(t => Item($"Item_Jewel_T0{t}", 1).Read()).ToArray();

        SeedCharacter();
        SeedThroneRoom();
    }

    Entity StatBuff(string name, UnitStatType stat, float value)
    {
        Entity e = Buff(name);
        EM.AddBuffer<ModifyUnitStatBuff_DOTS>(e).Add(new ModifyUnitStatBuff_DOTS { StatType = stat, Value = value });
        return e;
    }

    static readonly (UnitStatType, float)[][] BloodStats =
    {
        new[] { (UnitStatType.PhysicalPower, 10f), (UnitStatType.MaxHealth, 10f), (UnitStatType.PhysicalLifeLeech, 6f) },
        new[] { (UnitStatType.MovementSpeed, 10f), (UnitStatType.DamageReduction, 8f), (UnitStatType.MaxHealth, 8f) },
        new[] { (UnitStatType.PhysicalCriticalStrikeChance, 12f), (UnitStatType.PhysicalCriticalStrikeDamage, 20f), (UnitStatType.MovementSpeed, 6f) },
        new[] { (UnitStatType.SpellPower, 10f), (UnitStatType.SpellLifeLeech, 6f), (UnitStatType.CooldownRecoveryRate, 10f) },
        new[] { (UnitStatType.PhysicalPower, 8f), (UnitStatType.DamageReduction, 10f), (UnitStatType.WeaponCooldownRecoveryRate, 10f) },
        new[] { (UnitStatType.ResourceYield, 30f), (UnitStatType.MaxHealth, 6f), (UnitStatType.BloodDrain, 10f) },
    };

    /// The Mirror's catalogue: gear of each slot at two levels (the T09 rogue pieces are a set with
    /// their chest, the soul shard a boss amulet), weapons of two kinds (the legendary one with its
    /// stat mod and infusion tables), consumables of two families over two tiers, and jewel
    /// templates on spells of two schools.
    static readonly (string Name, EquipmentType Slot, float Level)[] Gear =
    {
        ("Item_Headgear_T08_Tricorn", EquipmentType.Headgear, 80), ("Item_Headgear_T09_Crown", EquipmentType.Headgear, 88),
        ("Item_Chest_T08_Rogue", EquipmentType.Chest, 80), ("Item_Chest_T09_Dracula_Rogue", EquipmentType.Chest, 88),
        ("Item_Gloves_T08_Rogue", EquipmentType.Gloves, 80), ("Item_Gloves_T09_Dracula_Rogue", EquipmentType.Gloves, 88),
        ("Item_Legs_T08_Rogue", EquipmentType.Legs, 80), ("Item_Legs_T09_Dracula_Rogue", EquipmentType.Legs, 88),
        ("Item_Boots_T08_Rogue", EquipmentType.Footgear, 80), ("Item_Boots_T09_Dracula_Rogue", EquipmentType.Footgear, 88),
        ("Item_Cloak_T08_Crimson", EquipmentType.Cape, 80), ("Item_Cloak_T09_Dracula", EquipmentType.Cape, 88),
        ("Item_MagicSource_General_T08_Ruby", EquipmentType.MagicSource, 80), ("Item_MagicSource_General_T09_Emerald", EquipmentType.MagicSource, 88),
        ("Item_MagicSource_SoulShard_Dracula", EquipmentType.MagicSource, 80),
        ("Item_Bag_T05_Silk", EquipmentType.Bag, 0), ("Item_Bag_T06_Hide", EquipmentType.Bag, 0),
    };
    static readonly (string Name, WeaponType Type, float Level)[] Weapons =
    {
        ("Item_Weapon_Sword_T08", WeaponType.Sword, 84), ("Item_Weapon_Sword_Legendary_T08", WeaponType.Sword, 88), ("Item_Weapon_Mace_T08", WeaponType.Mace, 84),
    };
    static readonly string[] StatMods = { "StatMod_PhysicalPower", "StatMod_SpellPower", "StatMod_AttackSpeed", "StatMod_CriticalChance", "StatMod_MovementSpeed", "StatMod_MaxHealth" };
    static readonly string[] Infusions = { "SpellMod_Weapon_BloodInfusion", "SpellMod_Weapon_FrostInfusion" };
    static readonly string[] JewelMods = { "SpellMod_Shared_Cooldown", "SpellMod_Shared_Damage", "SpellMod_Shared_Range" };
    static readonly (string School, string[] Mods, string[] Spells)[] Jewels =
    {
        ("Blood", new[] { "SpellMod_Blood_Leech", "SpellMod_Blood_Weaken" }, new[] { "AB_Blood_BloodRite_AbilityGroup", "AB_Blood_Spell2_AbilityGroup" }),
        ("Frost", new[] { "SpellMod_Frost_Chill", "SpellMod_Frost_Shield" }, new[] { "AB_Frost_Spell1_AbilityGroup" }),
    };

    Entity Table(string name, IEnumerable<string> mods)
    {
        Entity table = Prefab(name);
        DynamicBuffer<SpellModTableEntry> entries = EM.AddBuffer<SpellModTableEntry>(table);
        foreach (string mod in mods) entries.Add(new SpellModTableEntry { SpellMod = Guid(mod) });
        return table;
    }

    void SeedCatalogue()
    {
        PrefabGUID set = Prefab("Set_Dracula_Rogue").Read();
        foreach (var (name, slot, level) in Gear)
        {
            Entity e = Item(name, 1, slot);
            if (name.Contains("_T09_Dracula_Rogue")) EM.SetComponentData(e, new EquippableData { EquipmentType = slot, EquipmentSet = set });
            if (slot == EquipmentType.MagicSource) EM.SetComponentData(e, new SpellLevelSource { Level = level });
            else if (level > 0) EM.SetComponentData(e, new ArmorLevelSource { Level = level });
        }
        foreach (string mod in StatMods.Concat(Infusions).Concat(JewelMods).Concat(Jewels.SelectMany(j => j.Mods))) Prefab(mod);
        LegendaryItemTemplate legendary = new() { StatModTable = Table("SpellModTable_Weapon_StatMods", StatMods).Read(), InfusionTable = Table("SpellModTable_Weapon_Infusions", Infusions).Read() };
        foreach (var (name, type, level) in Weapons)
        {
            Entity e = Item(name, 1, EquipmentType.Weapon);
            EM.SetComponentData(e, new EquippableData { EquipmentType = EquipmentType.Weapon, WeaponType = type });
            EM.SetComponentData(e, new WeaponLevelSource { Level = level });
            if (name.Contains("Legendary")) EM.SetComponentData(e, legendary);
        }
        foreach (var (school, mods, spells) in Jewels)
        {
            JewelTemplate template = new() { SpellModTable = Table($"SpellModTable_Jewel_{school}", JewelMods.Concat(mods)).Read() };
            foreach (string spell in spells) EM.SetComponentData(PrefabOf(spell), template);
        }
        foreach (string potion in new[] { "HealingPotion_T01", "HealingPotion_T02", "PhysicalPowerPotion_T01", "PhysicalPowerPotion_T02" })
            Item("Item_Consumable_" + potion, potion.StartsWith("Healing") ? 10 : 5);
    }

    void SeedCharacter()
    {
        Entity c = CharacterPrefab = Prefab("CHAR_VampireMale");
        EM.SetComponentData(c, new PlayerCharacter());
        EM.SetComponentData(c, new Health { Value = 500, MaxHealth = 500, MaxRecoveryHealth = 500 });
        EM.SetComponentData(c, new Blood { BloodType = Guid("BloodType_Worker"), Quality = 10, Value = 10 });
        EM.SetComponentData(c, new Equipment());
        EM.SetComponentData(c, new Translation());
        EM.SetComponentData(c, new LastTranslation());
        EM.SetComponentData(c, new Rotation());
        EM.SetComponentData(c, new Interactor());
        EM.SetComponentData(c, new EntityInput());
        EM.SetComponentData(c, new AbilityBar_Shared());
        EM.SetComponentData(c, new Immortal());
        EM.SetComponentData(c, new JumpFromCliffs { AllowJump = true, MaxDot = 0.5f });
        EM.SetComponentData(c, new Height { Value = 0, ServerHeightLevel = 0 });
        EM.SetComponentData(c, new NetworkId { Normal_Index = 1 });
        EM.AddBuffer<BuffBuffer>(c);
        EM.AddBuffer<UnlockedPassivesBuffer>(c);
        EM.AddBuffer<AbilityGroupSlotBuffer>(c).Add(new AbilityGroupSlotBuffer { BaseAbilityGroupOnSlot = Prefab("AB_Vampire_Unarmed_Primary_AbilityGroup").Read(), ShowOnBar = true });
    }

    Entity Unit(Entity prefab, float3 at)
    {
        Entity e = EM.Instantiate(prefab);
        EM.SetComponentData(e, new Translation { Value = at });
        return e;
    }

    void SeedThroneRoom()
    {
        Entity d = DraculaPrefab = Prefab("CHAR_Vampire_Dracula_VBlood");
        EM.SetComponentData(d, new VBloodUnit());
        EM.SetComponentData(d, new Health { Value = 5000, MaxHealth = 5000, MaxRecoveryHealth = 5000 });
        EM.SetComponentData(d, new UnitLevel { Level = 91 });
        EM.SetComponentData(d, new AggroConsumer());
        EM.SetComponentData(d, new Translation());
        EM.AddBuffer<BuffBuffer>(d);

        Entity servant = Prefab("CHAR_Vampire_Dracula_Servant");
        EM.SetComponentData(servant, new Health { Value = 800, MaxHealth = 800 });
        EM.SetComponentData(servant, new UnitLevel { Level = 80 });
        EM.SetComponentData(servant, new AggroConsumer());
        EM.SetComponentData(servant, new Translation());

        Throne = EM.CreateEntity();
        EM.SetComponentData(Throne, Prefab("TM_Dracula_Throne").Read());
        EM.SetComponentData(Throne, new Translation { Value = ThronePosition });
        EM.SetComponentData(Throne, new Script_Dracula_SpawnerData
        {
            DraculaInstance = Unit(d, DraculaSpawn),
            State = Script_Dracula_SpawnerData.DraculaState.Spawned,
            VictoryChunk = new ChunkCoordinate { X = 9, Y = 4 },
        });

        Entity chain = EM.CreateEntity();
        EM.SetComponentData(chain, Prefab("Chain_ThroneRoom_Servants").Read());
        EM.SetComponentData(chain, new Translation { Value = new float3(740, 15, -2840) });
        for (int i = 0; i < 2; i++)
            EM.SetComponentData(Unit(servant, new float3(740, 15, -2840 + 25 * i)), new SpawnChainChild { SpawnChain = chain, SpawnChainElementIndex = i });

        Entity portal = Unit(Station("TM_Dracula_WarpRift_GoToDemise", 0, "AB_Interact_WarpRift_GoToDemise_AbilityGroup"), new float3(700, 15, -2850));
        EM.SetComponentData(portal, new ChunkPortal
        {
            FromChunk = new ChunkCoordinate { X = 9, Y = 4 }, ToChunk = new ChunkCoordinate { X = 9, Y = 3 },
            FromChunkPortalIndex = 0, ToChunkPortalIndex = 1, InPositionOffset = new float3(0, 0, 2),
        });
    }
}

static class EntityExtensions
{
    public static PrefabGUID Read(this Entity prefab) => World.Store.Get<PrefabGUID>(prefab);
}
