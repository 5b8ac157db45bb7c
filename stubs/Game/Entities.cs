// Stand-in for Unity.Entities and Unity.Collections. Entities live in one EntityStore that both the
// client and the server World share (standing in for replication). Component data sits in
// unmanaged memory, one block per entity and type, so raw reads and writes work as in the engine;
// buffers are managed lists per entity.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Entities
{
    public interface IComponentData { }
    public interface IBufferElementData { }

    /// Marks a prefab: left out of queries unless asked for, dropped by Instantiate.
    public struct Prefab : IComponentData { }
    /// Marks a disabled entity: left out of queries unless asked for.
    public struct Disabled : IComponentData { }

    [Flags]
    public enum EntityQueryOptions { Default = 0, IncludePrefab = 1, IncludeDisabled = 2, IncludeDisabledEntities = 2, FilterWriteGroup = 4, IgnoreComponentEnabledState = 8 }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static readonly Entity Null = default;
        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    /// Type indexes, sizes and kinds of the component types seen so far.
    public static class TypeManager
    {
        static readonly List<Type> types = new() { null };
        static readonly List<int> sizes = new() { 0 };
        static readonly Dictionary<Type, int> indexes = new();

        public static int GetTypeIndex(Type type)
        {
            lock (indexes)
            {
                if (indexes.TryGetValue(type, out int index)) return index;
                index = types.Count;
                types.Add(type);
                sizes.Add((int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf))!.MakeGenericMethod(type).Invoke(null, null)!);
                indexes[type] = index;
                return index;
            }
        }

        public static int GetTypeIndex<T>() => GetTypeIndex(typeof(T));
        public static Type GetType(int typeIndex) => types[typeIndex];
        public static int GetSize(int typeIndex) => sizes[typeIndex];
        public static bool IsBuffer(int typeIndex) => typeof(IBufferElementData).IsAssignableFrom(types[typeIndex]);
    }

    public struct ComponentType : IEquatable<ComponentType>
    {
        public enum AccessMode { ReadWrite, ReadOnly, Exclude }

        public int TypeIndex;
        public AccessMode AccessModeType;

        public ComponentType(Il2CppSystem.Type type, AccessMode accessMode = AccessMode.ReadWrite)
        {
            TypeIndex = TypeManager.GetTypeIndex(type.Managed);
            AccessModeType = accessMode;
        }

        public static ComponentType ReadWrite<T>() => new(Il2CppInterop.Runtime.Il2CppType.Of<T>());
        public static ComponentType ReadOnly<T>() => new(Il2CppInterop.Runtime.Il2CppType.Of<T>(), AccessMode.ReadOnly);
        public static ComponentType ReadWrite(Il2CppSystem.Type type) => new(type);
        public static ComponentType ReadOnly(Il2CppSystem.Type type) => new(type, AccessMode.ReadOnly);

        /// <summary>
        /// Equality and the hash here use only the type index, so ReadOnly and ReadWrite of one
        /// type compare equal; Unity's ComponentType also compares the access mode.
        /// </summary>
        public bool Equals(ComponentType other) => TypeIndex == other.TypeIndex;
        public override bool Equals(object obj) => obj is ComponentType c && Equals(c);
        public override int GetHashCode() => TypeIndex;
        public override string ToString() => TypeManager.GetType(TypeIndex)?.Name ?? "None";
    }

    /// The entities of every world, with their components and buffers.
    public sealed class EntityStore
    {
        internal sealed class Slot
        {
            public int Version = 1;
            public bool Alive;
            public readonly Dictionary<int, IntPtr> Components = new();
            public readonly Dictionary<int, IList> Buffers = new();
        }

        /// Indexes are not reused, so entities come in the order they were created.
        internal readonly List<Slot> slots = new() { new Slot() };

        internal Slot Get(Entity e) =>
            e.Index > 0 && e.Index < slots.Count && slots[e.Index].Alive && slots[e.Index].Version == e.Version
                ? slots[e.Index] : null;

        internal Slot Require(Entity e) => Get(e) ?? throw new ArgumentException($"{e} does not exist");

        /// <summary>
        /// Every entity gets a new index at version 1 in this stub, whereas Unity reuses a
        /// destroyed entity's index with a higher version.
        /// </summary>
        public Entity Create()
        {
            int index = slots.Count;
            slots.Add(new Slot { Alive = true });
            return new Entity { Index = index, Version = slots[index].Version };
        }

        public unsafe void Destroy(Entity e)
        {
            Slot slot = Get(e);
            if (slot == null) return;
            foreach (IntPtr memory in slot.Components.Values) NativeMemory.Free((void*)memory);
            slot.Components.Clear();
            slot.Buffers.Clear();
            slot.Alive = false;
        }

        public unsafe void Add(Entity e, int typeIndex)
        {
            Slot slot = Require(e);
            if (TypeManager.IsBuffer(typeIndex))
            {
                if (!slot.Buffers.ContainsKey(typeIndex))
                    slot.Buffers[typeIndex] = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(TypeManager.GetType(typeIndex)))!;
                return;
            }
            if (slot.Components.ContainsKey(typeIndex)) return;
            int size = Math.Max(1, TypeManager.GetSize(typeIndex));
            void* memory = NativeMemory.AllocZeroed((nuint)size);
            slot.Components[typeIndex] = (IntPtr)memory;
        }

        public unsafe void Remove(Entity e, int typeIndex)
        {
            Slot slot = Require(e);
            if (slot.Components.Remove(typeIndex, out IntPtr memory)) NativeMemory.Free((void*)memory);
            slot.Buffers.Remove(typeIndex);
        }

        public bool Has(Entity e, int typeIndex)
        {
            Slot slot = Get(e);
            return slot != null && (slot.Components.ContainsKey(typeIndex) || slot.Buffers.ContainsKey(typeIndex));
        }

        public unsafe void* Raw(Entity e, int typeIndex) =>
            Require(e).Components.TryGetValue(typeIndex, out IntPtr memory)
                ? (void*)memory
                : throw new ArgumentException($"{e} has no {TypeManager.GetType(typeIndex).Name}");

        public unsafe T Get<T>(Entity e) where T : struct => Unsafe.Read<T>(Raw(e, TypeManager.GetTypeIndex<T>()));

        public unsafe void Set<T>(Entity e, T value) where T : struct
        {
            int typeIndex = TypeManager.GetTypeIndex<T>();
            Add(e, typeIndex);
            Unsafe.Write(Raw(e, typeIndex), value);
        }

        public List<T> Buffer<T>(Entity e) where T : struct
        {
            int typeIndex = TypeManager.GetTypeIndex<T>();
            Slot slot = Require(e);
            if (!slot.Buffers.TryGetValue(typeIndex, out IList list))
                throw new ArgumentException($"{e} has no buffer {typeof(T).Name}");
            return (List<T>)list;
        }

        public unsafe Entity Copy(Entity source)
        {
            Slot from = Require(source);
            Entity copy = Create();
            Slot to = slots[copy.Index];
            foreach (var (typeIndex, memory) in from.Components)
            {
                int size = Math.Max(1, TypeManager.GetSize(typeIndex));
                void* target = NativeMemory.Alloc((nuint)size);
                System.Buffer.MemoryCopy((void*)memory, target, size, size);
                to.Components[typeIndex] = (IntPtr)target;
            }
            foreach (var (typeIndex, list) in from.Buffers)
            {
                IList clone = (IList)Activator.CreateInstance(list.GetType())!;
                foreach (object item in list) clone.Add(item);
                to.Buffers[typeIndex] = clone;
            }
            return copy;
        }

        public IEnumerable<int> TypesOf(Entity e)
        {
            Slot slot = Require(e);
            return slot.Components.Keys.Concat(slot.Buffers.Keys).OrderBy(t => t);
        }

        public IEnumerable<Entity> All()
        {
            for (int i = 1; i < slots.Count; i++)
                if (slots[i].Alive) yield return new Entity { Index = i, Version = slots[i].Version };
        }
    }

    public class World : IDisposable
    {
        public static readonly List<World> s_AllWorlds = new();
        /// The store that every world shares.
        public static EntityStore Store = new();

        readonly Dictionary<Type, ComponentSystemBase> systems = new();

        public string Name { get; }
        public bool IsCreated { get; private set; } = true;
        public EntityManager EntityManager => new(this);

        public World(string name)
        {
            Name = name;
            s_AllWorlds.Add(this);
        }

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase =>
            systems.TryGetValue(typeof(T), out ComponentSystemBase system) ? (T)system : null;

        public T AddSystem<T>(T system) where T : ComponentSystemBase
        {
            system.World = this;
            systems[system.GetType()] = system;
            return system;
        }

        /// <summary>
        /// Only the flag and the world list change here; the world's entities stay in the shared
        /// store and its systems stay registered. Unity's Dispose destroys the world's systems and
        /// entities.
        /// </summary>
        public void Dispose()
        {
            IsCreated = false;
            s_AllWorlds.Remove(this);
        }

        public override string ToString() => Name;
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
    }

    public abstract class SystemBase : ComponentSystemBase { }

    public readonly struct EntityManager
    {
        readonly World world;
        public EntityManager(World world) => this.world = world;
        public World World => world;
        static EntityStore Store => World.Store;

        public Entity CreateEntity(params ComponentType[] types)
        {
            Entity e = Store.Create();
            foreach (ComponentType type in types) Store.Add(e, type.TypeIndex);
            return e;
        }

        public void DestroyEntity(Entity e) => Store.Destroy(e);
        public bool Exists(Entity e) => Store.Get(e) != null;
        public bool HasComponent(Entity e, ComponentType type) => Store.Has(e, type.TypeIndex);
        public bool HasComponent<T>(Entity e) => Store.Has(e, TypeManager.GetTypeIndex<T>());
        public bool AddComponent(Entity e, ComponentType type) { bool had = Store.Has(e, type.TypeIndex); Store.Add(e, type.TypeIndex); return !had; }
        public bool AddComponent<T>(Entity e) => AddComponent(e, ComponentType.ReadWrite<T>());
        public bool RemoveComponent(Entity e, ComponentType type) { bool had = Store.Has(e, type.TypeIndex); Store.Remove(e, type.TypeIndex); return had; }
        public bool RemoveComponent<T>(Entity e) => RemoveComponent(e, ComponentType.ReadWrite<T>());
        public unsafe void* GetComponentDataRawRO(Entity e, int typeIndex) => Store.Raw(e, typeIndex);
        public unsafe void* GetComponentDataRawRW(Entity e, int typeIndex) => Store.Raw(e, typeIndex);
        public T GetComponentData<T>(Entity e) where T : struct => Store.Get<T>(e);
        /// <summary>
        /// A component the entity lacks is added here before the write, whereas Unity's
        /// SetComponentData throws when the entity does not have it.
        /// </summary>
        public void SetComponentData<T>(Entity e, T value) where T : struct => Store.Set(e, value);
        public void AddComponentData<T>(Entity e, T value) where T : struct => Store.Set(e, value);
        public DynamicBuffer<T> GetBuffer<T>(Entity e, bool isReadOnly = false) where T : struct => new(Store.Buffer<T>(e));
        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : struct
        {
            Store.Add(e, TypeManager.GetTypeIndex<T>());
            return GetBuffer<T>(e);
        }

        /// Copies the entity's components and buffers; the copy of a prefab is no prefab.
        public Entity Instantiate(Entity source)
        {
            Entity copy = Store.Copy(source);
            Store.Remove(copy, TypeManager.GetTypeIndex<Prefab>());
            return copy;
        }

        public NativeArray<ComponentType> GetComponentTypes(Entity e, Allocator allocator = Allocator.Temp) =>
            new(Store.TypesOf(e).Select(t => new ComponentType { TypeIndex = t }).ToArray());

        public EntityQuery CreateEntityQuery(ref EntityQueryBuilder builder) => new(builder.All.ToArray(), builder.Options);
        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new(types, EntityQueryOptions.Default);
    }

    public struct DynamicBuffer<T> : IEnumerable<T> where T : struct
    {
        readonly List<T> items;
        public DynamicBuffer(List<T> items) => this.items = items;
        public int Length => items.Count;
        public bool IsCreated => items != null;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Add(T item) { items.Add(item); return items.Count - 1; }
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Insert(int index, T item) => items.Insert(index, item);
        public void Clear() => items.Clear();
        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public struct EntityQueryBuilder : IDisposable
    {
        internal List<ComponentType> All;
        internal EntityQueryOptions Options;
        public EntityQueryBuilder(Allocator allocator) { All = new(); Options = default; }
        public EntityQueryBuilder AddAll(ComponentType type) { All.Add(type); return this; }
        public EntityQueryBuilder WithOptions(EntityQueryOptions options) { Options = options; return this; }
        public void Dispose() { }
    }

    public sealed class EntityQueryDesc
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<ComponentType> All = new ComponentType[0];
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<ComponentType> Any = new ComponentType[0];
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<ComponentType> None = new ComponentType[0];
        public EntityQueryOptions Options;
    }

    public sealed class EntityQuery
    {
        readonly ComponentType[] all;
        readonly EntityQueryOptions options;

        public EntityQuery(ComponentType[] all, EntityQueryOptions options)
        {
            this.all = all;
            this.options = options;
        }

        public IEnumerable<Entity> Matching()
        {
            int prefab = TypeManager.GetTypeIndex<Prefab>(), disabled = TypeManager.GetTypeIndex<Disabled>();
            EntityStore store = World.Store;
            foreach (Entity e in store.All().ToList())
            {
                if (!all.All(t => t.AccessModeType == ComponentType.AccessMode.Exclude ? !store.Has(e, t.TypeIndex) : store.Has(e, t.TypeIndex))) continue;
                // A query that requires Prefab in its component list still skips prefabs here
                // unless IncludePrefab is set. The same holds for Disabled without
                // IncludeDisabled. Unity matches such entities when the query names the tag
                // itself.
                if (!options.HasFlag(EntityQueryOptions.IncludePrefab) && store.Has(e, prefab)) continue;
                if (!options.HasFlag(EntityQueryOptions.IncludeDisabled) && store.Has(e, disabled)) continue;
                yield return e;
            }
        }

        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(Matching().ToArray());
        public int CalculateEntityCount() => Matching().Count();

        public EntityQueryDesc GetEntityQueryDesc() => new()
        {
            All = all.Where(t => t.AccessModeType != ComponentType.AccessMode.Exclude).ToArray(),
            None = all.Where(t => t.AccessModeType == ComponentType.AccessMode.Exclude).ToArray(),
            Options = options,
        };
    }

    /// Records structural changes; here each change is made at once.
    public sealed class EntityCommandBuffer
    {
        public void DestroyEntity(Entity e) => World.Store.Destroy(e);
        public void AddComponent<T>(Entity e, T value) where T : struct => World.Store.Set(e, value);
        public void SetComponent<T>(Entity e, T value) where T : struct => World.Store.Set(e, value);
    }

    public class EntityCommandBufferSystem : SystemBase
    {
        public EntityCommandBuffer CreateCommandBuffer() => new();
    }

    public sealed class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        readonly T[] items;
        public NativeArray(T[] items) => this.items = items;
        public NativeArray(int length, Allocator allocator) => items = new T[length];
        public int Length => items.Length;
        public bool IsCreated => items != null;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        /// <summary>
        /// Does nothing in this stub, as do the other Dispose methods in this namespace, so
        /// IsCreated stays true and the items stay readable. Unity frees the memory, after which
        /// IsCreated is false.
        /// </summary>
        public void Dispose() { }
        public T[] ToArray() => (T[])items.Clone();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        readonly List<T> items;
        public NativeList(Allocator allocator) => items = new();
        public NativeList(int capacity, Allocator allocator) => items = new(capacity);
        public int Length => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
        public void Dispose() { }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public struct NativeParallelHashMap<TKey, TValue> : IDisposable, IEnumerable<KeyValuePair<TKey, TValue>>
        where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        readonly Dictionary<TKey, TValue> map;
        public NativeParallelHashMap(int capacity, Allocator allocator) => map = new(capacity);
        public int Count() => map.Count;
        public bool TryGetValue(TKey key, out TValue value) => map.TryGetValue(key, out value);
        public bool ContainsKey(TKey key) => map.ContainsKey(key);
        public TValue this[TKey key] { get => map[key]; set => map[key] = value; }
        public bool TryAdd(TKey key, TValue value) => map.TryAdd(key, value);
        public NativeArray<TKey> GetKeyArray(Allocator allocator) => new(map.Keys.ToArray());
        public void Dispose() { }
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => map.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => map.GetEnumerator();
    }

    /// UTF-8 text in a fixed number of bytes, as the fixed strings hold it.
    static unsafe class FixedText
    {
        public static string Get(byte* bytes, ushort length) => System.Text.Encoding.UTF8.GetString(bytes, length);

        public static ushort Set(byte* bytes, int capacity, string value)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(value ?? "");
            if (data.Length > capacity) throw new ArgumentException($"text over {capacity} bytes");
            Marshal.Copy(data, 0, (IntPtr)bytes, data.Length);
            return (ushort)data.Length;
        }
    }

    public unsafe struct FixedString512Bytes
    {
        ushort length;
        /// <summary>
        /// Up to 510 bytes of text fit here, whereas Unity's FixedString512Bytes holds at most 509
        /// and keeps a byte for a null terminator.
        /// </summary>
        fixed byte bytes[510];
        public FixedString512Bytes(string text) { length = 0; Value = text; }
        public string Value
        {
            get { fixed (byte* b = bytes) return FixedText.Get(b, length); }
            set { fixed (byte* b = bytes) length = FixedText.Set(b, 510, value); }
        }
        public int Length => length;
        public static implicit operator FixedString512Bytes(string text) => new(text);
        public override string ToString() => Value;
    }

    public unsafe struct FixedString64Bytes
    {
        ushort length;
        /// <summary>
        /// Up to 62 bytes of text fit here, whereas Unity's FixedString64Bytes holds at most 61.
        /// </summary>
        fixed byte bytes[62];
        public FixedString64Bytes(string text) { length = 0; Value = text; }
        public string Value
        {
            get { fixed (byte* b = bytes) return FixedText.Get(b, length); }
            set { fixed (byte* b = bytes) length = FixedText.Set(b, 62, value); }
        }
        public int Length => length;
        public static implicit operator FixedString64Bytes(string text) => new(text);
        public override string ToString() => Value;
    }
}
