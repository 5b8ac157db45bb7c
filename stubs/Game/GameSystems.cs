// Stand-in for the game's systems and utilities that the plug-ins call or patch. Each system is a
// class whose methods the host calls (each frame, or once at boot); patched methods are never
// inlined so that Harmony's patches run. The effects are the plain ones the plug-ins rely on:
// inventories, buffs, health, blood, chat delivery, saves. No other game rule is rebuilt.
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Text;

using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Terrain;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM.Terrain
{
    public class TerrainManager
    {
        public static class SystemData
        {
            /// The flags each world initialised its terrain with.
            public static readonly Dictionary<string, InitializeTerrainFlags> Applied = new();

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void SetInitializeTerrainFlags(World world, ref InitializeTerrainFlags initializeTerrainFlags)
                => Applied[world.Name] = initializeTerrainFlags;
        }
    }
}

namespace ProjectM.Physics
{
    public class IgnorePhysicsDebugSystem : UnityEngine.MonoBehaviour
    {
        public IgnorePhysicsDebugSystem() { }
        public IgnorePhysicsDebugSystem(nint pointer) : base(pointer) { }
    }
}

namespace ProjectM.Network
{
    /// Addresses a server event to one user's client.
    public struct SendEventToUser : IComponentData { public int UserIndex; }
}

namespace ProjectM.Gameplay.Systems
{
    public class ActivateDraculaWarpRiftSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }
}

namespace ProjectM.Scripting
{
    public sealed class ServerGameManager
    {
        internal readonly World world;
        public ServerGameManager(World world) => this.world = world;

        public double ServerTime => UnityEngine.Time.time;

        /// Into a stack of the same item with room, else the first free slot; an item that does
        /// not stack gets an entity of its own, copied from its prefab.
        public AddItemResponse TryAddInventoryItem(Entity owner, PrefabGUID itemType, int amount)
        {
            EntityManager em = world.EntityManager;
            if (!InventoryUtilities.TryGetInventoryEntity(em, owner, out Entity inventory)
                || !world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap.TryGetValue(itemType, out Entity prefab)
                || !em.HasComponent<ItemData>(prefab))
                return new AddItemResponse { Result = AddItemResult.Failed_InvalidItem, Slot = -1 };

            int max = Math.Max(1, em.GetComponentData<ItemData>(prefab).MaxAmount);
            DynamicBuffer<InventoryBuffer> slots = em.GetBuffer<InventoryBuffer>(inventory);
            int free = 0;
            for (int i = 0; i < slots.Length; i++)
                free += slots[i].ItemType.GuidHash == 0 ? max : slots[i].ItemType == itemType ? max - slots[i].Amount : 0;
            if (free < amount) return new AddItemResponse { Result = AddItemResult.Failed_InventoryFull, Slot = -1 };

            AddItemResponse response = new() { Result = AddItemResult.Success, Slot = -1 };
            for (int pass = 0; pass < 2 && amount > 0; pass++)
                for (int i = 0; i < slots.Length && amount > 0; i++)
                {
                    InventoryBuffer slot = slots[i];
                    bool fits = pass == 0 ? slot.ItemType == itemType && slot.Amount < max : slot.ItemType.GuidHash == 0;
                    if (!fits) continue;
                    int put = Math.Min(amount, max - slot.Amount);
                    slot.ItemType = itemType;
                    slot.Amount += put;
                    if (max == 1)
                    {
                        slot.ItemEntity = em.Instantiate(prefab);
                        response.NewEntity = slot.ItemEntity._Entity;
                    }
                    slots[i] = slot;
                    amount -= put;
                    if (response.Slot < 0) response.Slot = i;
                }
            return response;
        }
    }

    public enum AddItemResult { Success, Failed_InventoryFull, Failed_InvalidItem }

    public struct AddItemResponse
    {
        public AddItemResult Result;
        public int Slot;
        public Entity NewEntity;
    }

    public class ServerScriptMapper : SystemBase
    {
        ServerGameManager manager;
        public ServerGameManager _ServerGameManager => manager ??= new ServerGameManager(World);
    }
}

namespace ProjectM
{
    public class PrefabCollectionSystem : SystemBase
    {
        public readonly Dictionary<string, PrefabGUID> _SpawnableNameToPrefabGuidDictionary = new();
        public NativeParallelHashMap<PrefabGUID, Entity> _PrefabGuidToEntityMap = new(64, Allocator.Persistent);
        public NativeParallelHashMap<PrefabGUID, ConvertedAssetData> _PrefabDataLookup = new(64, Allocator.Persistent);
    }

    public class ServerBootstrapSystem : SystemBase
    {
        /// The prefab a new character is copied from, and where one spawns without a position.
        public Entity CharacterPrefab;
        public float3 DefaultSpawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeServer(ServerRuntimeSettings runtimeSettings)
        {
            Entity settings = EntityManager.CreateEntity(ComponentType.ReadWrite<ServerRuntimeSettings>());
            EntityManager.SetComponentData(settings, runtimeSettings);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerLoadingCompleted() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }

        /// Copies the character prefab for the user, at the custom position, else at the coffin,
        /// else at the default spawn; the new character gets its own inventory and the spell locks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Entity SpawnCharacter(Entity userEntity, Il2CppSystem.Nullable_Unboxed<float3> customSpawnPosition, Entity coffinEntity)
        {
            EntityManager em = EntityManager;
            float3 position = customSpawnPosition.HasValue ? customSpawnPosition.Value
                : em.Exists(coffinEntity) && em.HasComponent<Translation>(coffinEntity) ? em.GetComponentData<Translation>(coffinEntity).Value
                : DefaultSpawn;
            Entity character = em.Instantiate(CharacterPrefab);
            em.SetComponentData(character, new Translation { Value = position });
            em.SetComponentData(character, new LastTranslation { Value = position });
            User user = em.GetComponentData<User>(userEntity);
            em.SetComponentData(character, new PlayerCharacter { UserEntity = userEntity, Name = user.CharacterName });

            Entity inventory = em.CreateEntity(ComponentType.ReadWrite<InventoryBuffer>());
            DynamicBuffer<InventoryBuffer> slots = em.GetBuffer<InventoryBuffer>(inventory);
            for (int i = 0; i < 36; i++) slots.Add(default);
            em.AddBuffer<InventoryInstanceElement>(character).Add(new InventoryInstanceElement { ExternalInventoryEntity = inventory });
            em.GetBuffer<BuffBuffer>(character).Clear();

            user.LocalCharacter = character;
            em.SetComponentData(userEntity, user);
            DebugEventsSystem debug = World.GetExistingSystemManaged<DebugEventsSystem>();
            FromCharacter from = new() { User = userEntity, Character = character };
            foreach (string name in new[] { "Buff_Progression_LockSpell1", "Buff_Progression_LockSpell2" })
                if (World.GetExistingSystemManaged<PrefabCollectionSystem>()._SpawnableNameToPrefabGuidDictionary.TryGetValue(name, out PrefabGUID buff))
                    debug.ApplyBuff(from, new ApplyBuffDebugEvent { BuffPrefabGUID = buff });
            return character;
        }

        /// Brings the character back to life at full health, where it is told.
        public void RespawnCharacter(EntityCommandBuffer commandBuffer, Entity userEntity, Il2CppSystem.Nullable_Unboxed<float3> customSpawnLocation,
            Entity previousCharacter, Entity fadeOutEntity, int spawnLocationIndex)
        {
            EntityManager em = EntityManager;
            Health health = em.GetComponentData<Health>(previousCharacter);
            health.Value = health.MaxHealth._Value;
            health.IsDead = false;
            em.SetComponentData(previousCharacter, health);
            if (customSpawnLocation.HasValue)
            {
                em.SetComponentData(previousCharacter, new Translation { Value = customSpawnLocation.Value });
                em.SetComponentData(previousCharacter, new LastTranslation { Value = customSpawnLocation.Value });
            }
        }
    }

    public class ChatMessageSystem : SystemBase
    {
        EntityQuery query;
        public EntityQuery _ChatMessageQuery => query ??= EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<FromCharacter>());

        /// Plain chat that is still queued: said in the world (the host hears it), then gone.
        public static event Action<Entity, string> Said;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            foreach (Entity e in _ChatMessageQuery.ToEntityArray(Allocator.Temp))
            {
                Said?.Invoke(EntityManager.GetComponentData<FromCharacter>(e).User, EntityManager.GetComponentData<ChatMessageEvent>(e).MessageText.Value);
                EntityManager.DestroyEntity(e);
            }
        }
    }

    public class UpdateSalvageSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    public class SpellSchoolProgressionEventSystem : SystemBase
    {
        EntityQuery query;
        public EntityQuery _UnlockEventQuery => query ??= EntityManager.CreateEntityQuery(ComponentType.ReadOnly<FromCharacter>(),
            ComponentType.ReadOnly<NetworkEventType>(), ComponentType.ReadOnly<ReceiveNetworkEventTag>());
    }

    public class TriggerPersistenceSaveSystem : SystemBase
    {
        /// Writes the world into a new save file of the save folder.
        public bool TriggerAutoSave(ServerRuntimeSettings settings)
        {
            string folder = settings.SaveDirectoryPath.Value;
            Directory.CreateDirectory(folder);
            int n = Directory.GetFiles(folder, "AutoSave_*.save").Length;
            // The file written here holds only a line with the count of live entities in the
            // shared store, not the world's data as a game save does.
            File.WriteAllText(Path.Combine(folder, $"AutoSave_{n + 1}.save"), $"entities {World.Store.All().Count()}\n");
            return true;
        }
    }

    public class VariousMigratedDebugEventsSystem : SystemBase
    {
        public void HandleConsumeBloodEvent(ConsumeBloodAdminEvent ev, FromCharacter fromCharacter)
        {
            EntityManager.SetComponentData(fromCharacter.Character, new Blood
            {
                BloodType = ev.PrimaryType,
                Quality = ev.PrimaryQuality,
                Value = ev.Amount,
                SecondaryBlood = new Shared.SecondaryBloodData { Type = ev.SecondaryType, Quality = ev.SecondaryQuality, BuffIndex = ev.SecondaryBuffIndex },
            });
        }
    }

    public class DebugEventsSystem : SystemBase
    {
        /// What the game's debug events did that leaves no trace in the world (unlocks, casts).
        public static event Action<string> Logged;
        /// An ability cast through the debug event, with the user and character it came from.
        public static event Action<FromCharacter, PrefabGUID> AbilityCast;

        PrefabCollectionSystem Prefabs => World.GetExistingSystemManaged<PrefabCollectionSystem>();

        Entity UserByIndex(int index) =>
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<User>()).Matching().First(u => EntityManager.GetComponentData<User>(u).Index == index);

        Entity CharacterOf(int userIndex) => EntityManager.GetComponentData<User>(UserByIndex(userIndex)).LocalCharacter._Entity;

        /// Copies the buff prefab onto the character, unless it already has that buff.
        public void ApplyBuff(FromCharacter from, ApplyBuffDebugEvent ev)
        {
            EntityManager em = EntityManager;
            if (!Prefabs._PrefabGuidToEntityMap.TryGetValue(ev.BuffPrefabGUID, out Entity prefab)) return;
            DynamicBuffer<BuffBuffer> buffs = em.GetBuffer<BuffBuffer>(from.Character);
            foreach (BuffBuffer b in buffs)
                if (b.PrefabGuid == ev.BuffPrefabGUID && em.Exists(b.Entity)) return;
            Entity buff = em.Instantiate(prefab);
            em.SetComponentData(buff, new Buff { Target = from.Character, Owner = from.Character });
            buffs.Add(new BuffBuffer { Entity = buff, PrefabGuid = ev.BuffPrefabGUID });
        }

        public void UnlockAllVBloods(FromCharacter from) => Log("unlocked all V Bloods", from);
        public void UnlockAllResearch(FromCharacter from) => Log("unlocked all research", from);
        public void CompleteAllAchievements(FromCharacter from) => Log("completed all achievements", from);

        void Log(string what, FromCharacter from) =>
            Logged?.Invoke($"{what} for {EntityManager.GetComponentData<User>(from.User).CharacterName.Value}");

        /// Changes the health of the user's character by the amount; at 0 the character is dead.
        public void ChangeHealthEvent(int userIndex, ref ChangeHealthDebugEvent ev)
        {
            Entity character = CharacterOf(userIndex);
            Health health = EntityManager.GetComponentData<Health>(character);
            health.Value = Math.Clamp(health.Value + ev.Amount, 0, health.MaxHealth._Value);
            health.IsDead = health.Value <= 0;
            EntityManager.SetComponentData(character, health);
        }

        public void CreateLegendaryWeaponEvent(int userIndex, ref CreateLegendaryWeaponDebugEvent ev)
        {
            Entity item = World.GetExistingSystemManaged<ServerScriptMapper>()._ServerGameManager
                .TryAddInventoryItem(CharacterOf(userIndex), ev.WeaponPrefabGuid, 1).NewEntity;
            if (!EntityManager.Exists(item)) return;
            LegendaryItemSpellModSetComponent mods = new() { Tier = ev.Tier };
            mods.StatMods.Add(ev.StatMod1, ev.StatMod1Power);
            mods.StatMods.Add(ev.StatMod2, ev.StatMod2Power);
            mods.StatMods.Add(ev.StatMod3, ev.StatMod3Power);
            mods.StatMods.Add(ev.StatMod4, ev.StatMod4Power);
            mods.AbilityMods0.Add(ev.InfuseSpellMod, 1f);
            EntityManager.SetComponentData(item, mods);
        }

        /// The jewel item of the tier asked, carrying the ability and its mods.
        public PrefabGUID[] JewelItems = System.Array.Empty<PrefabGUID>();

        public void CreateJewelEvent(int userIndex, ref CreateJewelDebugEventV2 ev)
        {
            if (JewelItems.Length == 0) return;
            PrefabGUID jewel = JewelItems[Math.Clamp(ev.Tier, 0, JewelItems.Length - 1)];
            Entity item = World.GetExistingSystemManaged<ServerScriptMapper>()._ServerGameManager
                .TryAddInventoryItem(CharacterOf(userIndex), jewel, 1).NewEntity;
            if (!EntityManager.Exists(item)) return;
            EntityManager.SetComponentData(item, new JewelInstance { Ability = ev.AbilityPrefabGuid, TierIndex = (byte)ev.Tier });
            SpellModSetComponent mods = default;
            mods.SpellMods.Add(ev.SpellMod1, ev.SpellMod1Power);
            mods.SpellMods.Add(ev.SpellMod2, ev.SpellMod2Power);
            mods.SpellMods.Add(ev.SpellMod3, ev.SpellMod3Power);
            mods.SpellMods.Add(ev.SpellMod4, ev.SpellMod4Power);
            EntityManager.SetComponentData(item, mods);
        }

        public void CastAbilityServerDebugEvent(int userIndex, ref CastAbilityServerDebugEvent ev, ref FromCharacter fromCharacter)
        {
            Logged?.Invoke($"cast {ev.AbilityGroup.GuidHash} by user {userIndex}");
            AbilityCast?.Invoke(fromCharacter, ev.AbilityGroup);
        }
    }

    public static class ServerChatUtils
    {
        /// A system message for one user's client.
        public static void SendSystemMessageToClient(EntityManager entityManager, User user, ref FixedString512Bytes message)
        {
            Entity e = entityManager.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>(), ComponentType.ReadWrite<SendEventToUser>());
            entityManager.SetComponentData(e, new ChatMessageServerEvent { MessageText = message, MessageType = ServerChatMessageType.System, TimeUTC = UnityEngine.Time.time });
            entityManager.SetComponentData(e, new SendEventToUser { UserIndex = user.Index });
        }
    }

    public static class InventoryUtilities
    {
        /// The owner itself when it holds slots, else its inventory of that index.
        public static bool TryGetInventoryEntity(EntityManager entityManager, Entity owner, out Entity inventory, int index = 0)
        {
            inventory = Entity.Null;
            if (!entityManager.Exists(owner)) return false;
            if (entityManager.HasComponent<InventoryBuffer>(owner)) { inventory = owner; return true; }
            if (!entityManager.HasComponent<InventoryInstanceElement>(owner)) return false;
            DynamicBuffer<InventoryInstanceElement> all = entityManager.GetBuffer<InventoryInstanceElement>(owner);
            if (index >= all.Length) return false;
            inventory = all[index].ExternalInventoryEntity._Entity;
            return entityManager.Exists(inventory);
        }

        public static bool TryGetInventoryEntity(ServerGameManager manager, Entity owner, out Entity inventory, int index = 0) =>
            TryGetInventoryEntity(manager.world.EntityManager, owner, out inventory, index);
    }

    public static class InventoryUtilitiesServer
    {
        public static void ClearInventory(EntityManager entityManager, Entity inventory)
        {
            DynamicBuffer<InventoryBuffer> slots = entityManager.GetBuffer<InventoryBuffer>(inventory);
            for (int i = 0; i < slots.Length; i++)
            {
                if (entityManager.Exists(slots[i].ItemEntity._Entity)) entityManager.DestroyEntity(slots[i].ItemEntity._Entity);
                slots[i] = default;
            }
        }

        /// Removes that item entity's slot.
        public static bool TryRemoveItem(EntityManager entityManager, Entity inventory, Entity item, int amount, bool destroyItem)
        {
            DynamicBuffer<InventoryBuffer> slots = entityManager.GetBuffer<InventoryBuffer>(inventory);
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i].ItemEntity._Entity != item) continue;
                if (destroyItem) entityManager.DestroyEntity(item);
                slots[i] = default;
                return true;
            }
            return false;
        }

        /// Takes the amount from the stacks of that item, first slots first; false when too few.
        public static bool TryRemoveItem(EntityManager entityManager, Entity inventory, PrefabGUID itemType, int amount)
        {
            DynamicBuffer<InventoryBuffer> slots = entityManager.GetBuffer<InventoryBuffer>(inventory);
            int have = 0;
            foreach (InventoryBuffer s in slots) if (s.ItemType == itemType) have += s.Amount;
            if (have < amount) return false;
            for (int i = 0; i < slots.Length && amount > 0; i++)
            {
                InventoryBuffer slot = slots[i];
                if (slot.ItemType != itemType) continue;
                int take = Math.Min(amount, slot.Amount);
                slot.Amount -= take;
                amount -= take;
                slots[i] = slot.Amount == 0 ? default : slot;
            }
            return true;
        }
    }

    public static class DestroyUtility
    {
        /// Destroys the entity; a buff also leaves its target's buff list.
        public static void Destroy(EntityManager entityManager, Entity entity, DestroyDebugReason reason = DestroyDebugReason.None, string extraInfo = null, int extraInfoValue = 0)
        {
            if (!entityManager.Exists(entity)) return;
            if (entityManager.HasComponent<Buff>(entity))
            {
                Entity target = entityManager.GetComponentData<Buff>(entity).Target;
                if (entityManager.Exists(target) && entityManager.HasComponent<BuffBuffer>(target))
                {
                    DynamicBuffer<BuffBuffer> buffs = entityManager.GetBuffer<BuffBuffer>(target);
                    for (int i = buffs.Length - 1; i >= 0; i--)
                        if (buffs[i].Entity == entity) buffs.RemoveAt(i);
                }
            }
            entityManager.DestroyEntity(entity);
        }
    }

    public static class StatChangeUtility
    {
        public static void KillEntity(EntityManager entityManager, Entity target, Entity killer, double serverTime, StatChangeReason reason, bool doVisualEffects)
        {
            Health health = entityManager.GetComponentData<Health>(target);
            health.Value = 0;
            health.IsDead = true;
            entityManager.SetComponentData(target, health);
        }
    }

    public static class DealDamageEvent
    {
        /// Takes the raw damage from the target's health at once.
        public static void CreateDealDamageEvent(EntityManager entityManager, Entity target, MainDamageType mainType, float mainFactor,
            float resourceModifier, EntityTypeModifiers modifiers, Entity spellSource, float rawDamagePercent, float rawDamage,
            float materialModifier, int dealDamageFlags)
        {
            Health health = entityManager.GetComponentData<Health>(target);
            health.Value = Math.Max(0, health.Value - rawDamage);
            health.IsDead = health.Value <= 0;
            entityManager.SetComponentData(target, health);
        }
    }

    public static class EntityDebuggingUtility
    {
        /// Each component of the entity with its field values, and each buffer with its elements.
        public static void DumpEntity(World world, Entity entity, bool fullDump, Il2CppSystem.Text.StringBuilder sb)
        {
            if (!world.EntityManager.Exists(entity)) throw new ArgumentException($"{entity} does not exist");
            sb.AppendLine($"Entity {entity.Index}:{entity.Version}");
            foreach (int typeIndex in World.Store.TypesOf(entity))
            {
                Type type = TypeManager.GetType(typeIndex);
                if (TypeManager.IsBuffer(typeIndex))
                {
                    System.Collections.IList list = (System.Collections.IList)typeof(EntityStore).GetMethod(nameof(EntityStore.Buffer))!
                        .MakeGenericMethod(type).Invoke(World.Store, new object[] { entity })!;
                    sb.AppendLine($"  {type.Name} [{list.Count}]");
                    if (fullDump) foreach (object item in list) sb.AppendLine("    " + Fields(item));
                    continue;
                }
                object value = typeof(EntityStore).GetMethod(nameof(EntityStore.Get))!.MakeGenericMethod(type).Invoke(World.Store, new object[] { entity });
                sb.AppendLine($"  {type.Name} {Fields(value)}");
            }
        }

        static string Fields(object value)
        {
            FieldInfo[] fields = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            if (fields.Length == 0 || value is FixedString512Bytes || value is FixedString64Bytes) return value.ToString();
            return "{ " + string.Join(", ", fields.Select(f => $"{f.Name} = {Fields(f.GetValue(value))}")) + " }";
        }
    }
}
