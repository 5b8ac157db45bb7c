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
            for (int tier = 0; tier < 2; tier++)
                abilities.Add(new SpellSchoolAbility { AbilityGroup = Prefab($"AB_{school}_Spell{tier + 1}_AbilityGroup").Read(), Tier = tier });
            Prefab($"SpellPassive_{school}_T01");
        }

        foreach (string type in BloodTypes)
        {
            Entity blood = Prefab(type);
            DynamicBuffer<SecondaryUnitBloodTypeBuffs> buffs = EM.AddBuffer<SecondaryUnitBloodTypeBuffs>(blood);
            for (int i = 1; i <= 3; i++) buffs.Add(new SecondaryUnitBloodTypeBuffs { Buff = Buff($"Buff_{type}_Secondary_{i}").Read() });
        }

        Item("Item_Chest_T09_Dracula_Rogue", 1, EquipmentType.Chest);
        Item("Item_Boots_T09_Dracula_Rogue", 1, EquipmentType.Footgear);
        Item("Item_Weapon_Sword_T08", 1, EquipmentType.Weapon);
        Item("Item_Weapon_Sword_Legendary_T08", 1, EquipmentType.Weapon);
        Item("Item_Consumable_HealingPotion_T01", 10);
        Item("Item_Ingredient_Stone", 500);
        foreach (string potion in new[] { "Item_Consumable_BloodMerlot", "Item_Consumable_MixedBloodMerlot" })
            EM.SetComponentData(Item(potion, 1), new StoredBlood());
        DebugEventsSystem debug = world.GetExistingSystemManaged<DebugEventsSystem>();
        debug.JewelItems = Enumerable.Range(1, 4).Select(t => Item($"Item_Jewel_T0{t}", 1).Read()).ToArray();

        SeedCharacter();
        SeedThroneRoom();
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
