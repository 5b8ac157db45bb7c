// Stand-in for the game's interop assemblies (ProjectM, Stunlock, StunShared): the component,
// buffer and event structs the plug-ins read and write, with the fields they use. Plain data only.
using Il2CppSystem;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Stunlock.Core
{
    public struct PrefabGUID : System.IEquatable<PrefabGUID>
    {
        public int GuidHash;
        public PrefabGUID(int guidHash) => GuidHash = guidHash;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a.GuidHash == b.GuidHash;
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => a.GuidHash != b.GuidHash;
        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID g && Equals(g);
        public override int GetHashCode() => GuidHash;
        public override string ToString() => $"PrefabGuid({GuidHash})";
    }
}

namespace Unity.Transforms
{
    public struct Translation : IComponentData { public float3 Value; }
    public struct LastTranslation : IComponentData { public float3 Value; }
    public struct Rotation : IComponentData { public quaternion Value; }
}

namespace StunShared.UI
{
    [System.Flags]
    public enum TutorialObjectiveType : long
    {
        None = 0, Move = 1, Attack = 2, Interact = 4, Craft = 8, Build = 16, Feed = 32, Spellbook = 64, Servants = 128,
    }
}

namespace ProjectM.Tiles
{
    public enum TileRotation : byte { None = 0, Clockwise_90 = 1, Clockwise_180 = 2, Clockwise_270 = 3 }
}

namespace ProjectM.Terrain
{
    [System.Flags]
    public enum InitializeTerrainFlags { None = 0, Active = 1, CreateDefault = 2, LoadFromSave = 4 }

    /// Keeps the terrain chunks around it loaded.
    public struct ChunkLoader : Unity.Entities.IComponentData { public float Radius; }
}

namespace ProjectM.Network
{
    public struct NetworkedEntity
    {
        public Entity _Entity;
        public static implicit operator NetworkedEntity(Entity e) => new() { _Entity = e };
        public override string ToString() => _Entity.ToString();
    }

    public struct NetworkId : IComponentData
    {
        public int Normal_Index;
        public override string ToString() => $"NetworkId({Normal_Index})";
    }

    public struct User : IComponentData
    {
        public int Index;
        public ulong PlatformId;
        public bool IsConnected;
        public bool IsAdmin;
        public NetworkedEntity LocalCharacter;
        public FixedString64Bytes CharacterName;
    }

    public struct FromCharacter : IComponentData { public Entity User; public Entity Character; }
    public struct NetworkEventType : IComponentData { public bool IsAdminEvent; public bool IsDebugEvent; public int EventId; }
    public struct ReceiveNetworkEventTag : IComponentData { }
    public struct SendNetworkEventTag : IComponentData { }

    public enum ChatMessageType : byte { Global, Local, Team, Whisper, System }
    public enum ServerChatMessageType : byte { System, Global, Local, Team, Whisper, Lore }

    public struct ChatMessageEvent : IComponentData
    {
        public FixedString512Bytes MessageText;
        public ChatMessageType MessageType;
        public NetworkId ReceiverEntity;
    }

    public struct ChatMessageServerEvent : IComponentData
    {
        public FixedString512Bytes MessageText;
        public ServerChatMessageType MessageType;
        public int FromUser;
        public int FromCharacter;
        public double TimeUTC;
    }

    public struct EquipItemEvent : IComponentData { public int SlotIndex; public bool IsCosmetic; }
    public struct ApplyBuffDebugEvent : IComponentData { public PrefabGUID BuffPrefabGUID; }
    public struct ChangeHealthDebugEvent : IComponentData { public int Amount; }

    public struct CreateLegendaryWeaponDebugEvent : IComponentData
    {
        public PrefabGUID WeaponPrefabGuid;
        public int Tier;
        public PrefabGUID InfuseSpellMod;
        public PrefabGUID StatMod1; public float StatMod1Power;
        public PrefabGUID StatMod2; public float StatMod2Power;
        public PrefabGUID StatMod3; public float StatMod3Power;
        public PrefabGUID StatMod4; public float StatMod4Power;
    }

    public struct CreateJewelDebugEventV2 : IComponentData
    {
        public PrefabGUID AbilityPrefabGuid;
        public int Tier;
        public PrefabGUID SpellMod1; public float SpellMod1Power;
        public PrefabGUID SpellMod2; public float SpellMod2Power;
        public PrefabGUID SpellMod3; public float SpellMod3Power;
        public PrefabGUID SpellMod4; public float SpellMod4Power;
        public bool Equip;
    }

    public struct ConsumeBloodAdminEvent : IComponentData
    {
        public PrefabGUID PrimaryType;
        public float PrimaryQuality;
        public PrefabGUID SecondaryType;
        public float SecondaryQuality;
        public byte SecondaryBuffIndex;
        public int Amount;
    }

    public struct CastAbilityServerDebugEvent : IComponentData
    {
        public PrefabGUID AbilityGroup;
        public NetworkId Who;
        public Nullable_Unboxed<float3> AimPosition;
    }
}

namespace ProjectM.Shared
{
    public struct SecondaryBloodData { public PrefabGUID Type; public float Quality; public byte BuffIndex; }
    public struct SecondaryUnitBloodTypeBuffs : IBufferElementData { public PrefabGUID Buff; }
}

namespace ProjectM.Gameplay.Scripting
{
    public struct ChunkCoordinate { public int X; public int Y; }

    public struct Script_Dracula_SpawnerData : IComponentData
    {
        public enum DraculaState { None, Respawning, Spawned, InCombat, Defeated }
        public Entity DraculaInstance;
        public DraculaState State;
        public ChunkCoordinate VictoryChunk;
    }
}

namespace ProjectM
{
    using ProjectM.Gameplay.Scripting;
    using ProjectM.Shared;
    using ProjectM.Tiles;

    public struct ModifiableFloat { public float _Value; public static implicit operator ModifiableFloat(float v) => new() { _Value = v }; }
    public struct ModifiableBool { public bool _Value; public static implicit operator ModifiableBool(bool v) => new() { _Value = v }; }
    public struct ModifiableInt { public int _Value; public static implicit operator ModifiableInt(int v) => new() { _Value = v }; }
    public struct ModifiablePrefabGUID { public PrefabGUID _Value; }

    public struct Health : IComponentData
    {
        public float Value;
        public ModifiableFloat MaxHealth;
        public float MaxRecoveryHealth;
        public bool IsDead;
    }

    public struct Blood : IComponentData
    {
        public PrefabGUID BloodType;
        public float Quality;
        public float Value;
        public SecondaryBloodData SecondaryBlood;
    }

    public struct StoredBlood : IComponentData
    {
        public PrefabGUID PrimaryBloodType;
        public float BloodQuality;
        public SecondaryBloodData SecondaryBlood;
    }

    public struct PlayerCharacter : IComponentData { public Entity UserEntity; public FixedString64Bytes Name; }
    public struct BuffBuffer : IBufferElementData { public Entity Entity; public PrefabGUID PrefabGuid; }
    public struct Buff : IComponentData { public Entity Target; public Entity Owner; }
    public struct ActivateDraculaWarpRift : IComponentData { }
    public struct VBloodUnit : IComponentData { }
    public struct UnitLevel : IComponentData { public ModifiableInt Level; }
    public struct AggroConsumer : IComponentData { public Entity AggroTarget; public bool Active; }
    public struct SpawnChainChild : IComponentData { public Entity SpawnChain; public int SpawnChainElementIndex; }

    public struct ChunkPortal : IComponentData
    {
        public ChunkCoordinate FromChunk;
        public int FromChunkPortalIndex;
        public ChunkCoordinate ToChunk;
        public int ToChunkPortalIndex;
        public float3 InPositionOffset;
    }

    public enum EquipmentType { Weapon, Headgear, Chest, Legs, Footgear, Cape, Gloves, Bag, MagicSource, Grimoire }

    public struct EquippableData : IComponentData { public EquipmentType EquipmentType; public WeaponType WeaponType; public PrefabGUID EquipmentSet; }
    public struct ItemData : IComponentData { public int MaxAmount; public float Weight; }
    public struct Durability : IComponentData { public float Value; public float MaxDurability; }

    public struct InventoryBuffer : IBufferElementData
    {
        public PrefabGUID ItemType;
        public int Amount;
        public NetworkedEntity ItemEntity;
        public int MaxAmountOverride;
    }

    /// Where the character's inventory lives.
    public struct InventoryInstanceElement : IBufferElementData { public NetworkedEntity ExternalInventoryEntity; }

    public struct Equipment : IComponentData
    {
        public NetworkedEntity WeaponSlot, HeadgearSlot, ChestSlot, LegsSlot, FootgearSlot, CapeSlot, GlovesSlot, BagSlot, MagicSourceSlot, GrimoireSlot;
        public NetworkedEntity CloakVisual, ChestVisual;

        public NetworkedEntity this[EquipmentType type]
        {
            get => type switch
            {
                EquipmentType.Weapon => WeaponSlot, EquipmentType.Headgear => HeadgearSlot, EquipmentType.Chest => ChestSlot,
                EquipmentType.Legs => LegsSlot, EquipmentType.Footgear => FootgearSlot, EquipmentType.Cape => CapeSlot,
                EquipmentType.Gloves => GlovesSlot, EquipmentType.Bag => BagSlot, EquipmentType.MagicSource => MagicSourceSlot,
                _ => GrimoireSlot,
            };
            set
            {
                switch (type)
                {
                    case EquipmentType.Weapon: WeaponSlot = value; break;
                    case EquipmentType.Headgear: HeadgearSlot = value; break;
                    case EquipmentType.Chest: ChestSlot = value; break;
                    case EquipmentType.Legs: LegsSlot = value; break;
                    case EquipmentType.Footgear: FootgearSlot = value; break;
                    case EquipmentType.Cape: CapeSlot = value; break;
                    case EquipmentType.Gloves: GlovesSlot = value; break;
                    case EquipmentType.Bag: BagSlot = value; break;
                    case EquipmentType.MagicSource: MagicSourceSlot = value; break;
                    default: GrimoireSlot = value; break;
                }
            }
        }

        public bool IsEquipped(EquipmentType type) => this[type]._Entity != Entity.Null;

        public void GetAllEquipmentEntities(NativeList<Entity> entities, bool includeVisuals = false)
        {
            foreach (EquipmentType type in System.Enum.GetValues<EquipmentType>())
                if (IsEquipped(type)) entities.Add(this[type]._Entity);
            if (!includeVisuals) return;
            if (CloakVisual._Entity != Entity.Null) entities.Add(CloakVisual._Entity);
            if (ChestVisual._Entity != Entity.Null) entities.Add(ChestVisual._Entity);
        }
    }

    public enum SalvageStatus { Idle, Work, Blocked }

    public struct Salvagestation : IComponentData
    {
        public NetworkedEntity InputInventoryEntity;
        public NetworkedEntity OutputInventoryEntity;
        public bool IsWorking;
        public float Progress;
        public PrefabGUID CurrentItemGuid;
        public SalvageStatus Status;
    }

    public struct SpellMod { public PrefabGUID Id; public float Power; }

    public struct SpellModSet
    {
        public SpellMod Mod0, Mod1, Mod2, Mod3, Mod4, Mod5, Mod6, Mod7;
        public byte Count;

        public void Add(PrefabGUID id, float power)
        {
            if (id.GuidHash == 0 || Count >= 8) return;
            SpellMod mod = new() { Id = id, Power = power };
            switch (Count)
            {
                case 0: Mod0 = mod; break; case 1: Mod1 = mod; break; case 2: Mod2 = mod; break; case 3: Mod3 = mod; break;
                case 4: Mod4 = mod; break; case 5: Mod5 = mod; break; case 6: Mod6 = mod; break; default: Mod7 = mod; break;
            }
            Count++;
        }
    }

    public struct LegendaryItemSpellModSetComponent : IComponentData
    {
        public SpellModSet StatMods;
        public SpellModSet AbilityMods0;
        public SpellModSet AbilityMods1;
        public int Tier;
    }

    public struct SpellModSetComponent : IComponentData { public SpellModSet SpellMods; }
    public struct JewelInstance : IComponentData { public PrefabGUID Ability; public PrefabGUID OverrideAbilityType; public byte TierIndex; }

    public struct ProgressionMapper : IComponentData { public NetworkedEntity ProgressionEntity; }
    public struct UnlockedSpellBookAbility : IBufferElementData { public PrefabGUID Ability; public int Tier; }
    public struct UnlockedSpellPointPassives : IBufferElementData { public PrefabGUID Passive; }
    public struct UnlockedPassivesBuffer : IBufferElementData { public PrefabGUID PrefabGuid; }
    public struct SpellSchoolAbility : IBufferElementData { public PrefabGUID AbilityGroup; public int Tier; }
    public struct UserTutorialProgression : IComponentData { public StunShared.UI.TutorialObjectiveType CompletedTutorials; }

    public struct AbilityGroupSlotBuffer : IBufferElementData
    {
        public PrefabGUID BaseAbilityGroupOnSlot;
        public NetworkedEntity GroupSlotEntity;
        public bool ShowOnBar;
    }

    public struct AbilityGroupSlot : IComponentData { public NetworkedEntity StateEntity; public ModifiablePrefabGUID GroupGuid; public int SlotId; }
    public struct AbilityGroupState : IComponentData { public int SlotIndex; }
    public struct AbilityCooldownState : IComponentData { public double CooldownEndTime; }
    public struct EntityOwner : IComponentData { public Entity Owner; }
    public struct InteractAbilityBuffer : IBufferElementData { public PrefabGUID Ability; }

    public struct Interactor : IComponentData
    {
        public Entity Target;
        public Entity PreviousTarget;
        public NetworkId TargetNetworkId;
        public PrefabGUID InteractAbilityGuid;
        public bool ForceReleaseBeforeNextInteract;
    }

    [System.Flags]
    public enum InputFlag : long { None = 0, Interact = 1, Jump = 2, Ability1 = 4 }
    public struct EntityInputState { public InputFlag InputsDown; public InputFlag InputsPressed; }

    public struct EntityInput : IComponentData
    {
        public float3 Movement;
        public EntityInputState State;
        public Entity HoveredEntity;
        public float3 AimPosition;
    }

    public enum AbilityBarFrameState { None, Casting, Channeling }
    public struct AbilityBar_Shared : IComponentData { public PrefabGUID CastGroupPrefabGuid; public AbilityBarFrameState ThisFrameState; }
    public struct Immortal : IComponentData { public bool IsImmortal; }

    public struct JumpFromCliffs : IComponentData
    {
        public bool CanJumpDown;
        public bool IsInJump;
        public ModifiableBool AllowJump;
        public ModifiableBool BlockJump;
        public ModifiableFloat MaxDot;
    }

    public struct Height : IComponentData { public float Value; public int ServerHeightLevel; }

    public struct BoundsMinMax { public int2 Min; public int2 Max; }
    public struct TilePosition : IComponentData { public int2 Tile; public TileRotation TileRotation; }
    public struct TileBounds : IComponentData { public BoundsMinMax Value; }

    public struct StaticTransformCompatible : IComponentData
    {
        public float2 NonStaticTransform_Pos;
        public float NonStaticTransform_Height;
        public TileRotation NonStaticTransform_Rotation;
    }

    public struct ServerRuntimeSettings : IComponentData
    {
        public FixedString512Bytes SaveDirectoryPath;
        public Nullable_Unboxed<FixedString64Bytes> SaveToLoad;
    }

    public struct ConvertedAssetData { public FixedString512Bytes AssetName; }

    public enum MainDamageType { Physical, Spell, Holy, Silver, Garlic, Sun, Fire }
    public struct EntityTypeModifiers { public float Player; public float Unit; }
    public enum StatChangeReason { Default, DealDamageSystem_0, KillEntity }
    public enum DestroyDebugReason { None, TryRemoveBuff, ByScript }
}
