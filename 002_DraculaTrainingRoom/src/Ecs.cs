/*
 * Thin extension layer over the Unity ECS EntityManager of one static World, which Core sets to
 * the server world. Components are read and written as raw struct copies through their IL2CPP type
 * index. Queries are built from plain .NET types, and results are returned as managed lists so
 * callers can iterate them while changing entities.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace DraculaTrainingRoom;

/// Ergonomic access to IL2CPP ECS. Components are small structs (position, health, ids), so copying one out
/// and writing it back is the idiom; buffers are read through DynamicBuffer.
internal static class Ecs
{
    /// <summary>
    /// Must be assigned before any extension here is used, because EM reads World.EntityManager on
    /// every call.
    /// </summary>
    public static World World;
    static EntityManager EM => World.EntityManager;

    /// <summary>
    /// Resolves T to its ECS type index and copies the struct out of the component's read-only
    /// memory; editing the returned copy changes nothing until it is passed to Write.
    /// </summary>
    public static unsafe T Read<T>(this Entity entity) where T : struct
    {
        ComponentType type = new(Il2CppType.Of<T>());
        return Unsafe.Read<T>(EM.GetComponentDataRawRO(entity, type.TypeIndex));
    }

    /// <summary>
    /// Overwrites the component's memory in place with the given struct, so a typical edit is Read,
    /// change fields, Write.
    /// </summary>
    public static unsafe void Write<T>(this Entity entity, T data) where T : struct
    {
        ComponentType type = new(Il2CppType.Of<T>());
        Unsafe.Write(EM.GetComponentDataRawRW(entity, type.TypeIndex), data);
    }

    public static bool Has<T>(this Entity entity) =>
        EM.HasComponent(entity, new ComponentType(Il2CppType.Of<T>()));

    /// Read only if both the entity and the component exist.
    public static bool TryRead<T>(this Entity entity, out T value) where T : struct
    {
        // Existence is checked first so Has is never asked about Entity.Null or a destroyed
        // entity; on failure value is default(T).
        if (entity.Exists() && entity.Has<T>())
        {
            value = entity.Read<T>();
            return true;
        }
        value = default;
        return false;
    }


    /// Add a (zeroed or default) component if missing.
    public static void Add<T>(this Entity entity) =>
        EM.AddComponent(entity, new ComponentType(Il2CppType.Of<T>()));

    public static void Remove<T>(this Entity entity) =>
        EM.RemoveComponent(entity, new ComponentType(Il2CppType.Of<T>()));

    public static DynamicBuffer<T> Buffer<T>(this Entity entity) where T : struct =>
        EM.GetBuffer<T>(entity);

    /// <summary>
    /// Entity.Null is rejected before the EntityManager lookup.
    /// </summary>
    public static bool Exists(this Entity entity) => entity != Entity.Null && EM.Exists(entity);

    /// <summary>
    /// Entities without a PrefabGUID yield default rather than throwing.
    /// </summary>
    public static PrefabGUID Guid(this Entity entity) =>
        entity.Has<PrefabGUID>() ? entity.Read<PrefabGUID>() : default;

    public static EntityQuery Query(EntityQueryOptions options, params Type[] all)
    {
        // The builder holds each requested type with Allocator.Temp and is disposed as soon as the
        // query exists; the query itself stays valid for reuse.
        EntityQueryBuilder builder = new(Allocator.Temp);
        foreach (Type type in all)
        {
            builder.AddAll(new ComponentType(Il2CppType.From(type)));
        }
        builder.WithOptions(options);
        EntityQuery query = EM.CreateEntityQuery(ref builder);
        builder.Dispose();
        return query;
    }

    public static List<Entity> ToList(this EntityQuery q)
    {
        // Copies the matching entities into a managed list and frees the temporary array, so the
        // list is a snapshot of the moment it was taken.
        NativeArray<Entity> all = q.ToEntityArray(Allocator.Temp);
        List<Entity> list = new(all.Length);
        foreach (Entity entity in all)
        {
            list.Add(entity);
        }
        all.Dispose();
        return list;
    }
}
