/*
 * Gives Entity extension methods for reading, writing, adding, removing and checking components,
 * plus query helpers. Every call goes through the static World's EntityManager, so World must be
 * set first; the camera patch sets it on each update. Component types are resolved through
 * Il2CppType at each call.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Stunlock.Core;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DraculaTrainingRoom;

// Read/write component data from the client without a SystemBase. Valid on the main
// thread only (OnUpdate of whichever system owns the call).
internal static class Ecs
{
    public static World World;
    static EntityManager EM => World.EntityManager;

    public static unsafe T Read<T>(this Entity entity) where T : struct
    {
        var ct = new ComponentType(Il2CppType.Of<T>());
        // Copies the component's bytes out of its read-only raw pointer into a T; TryRead checks
        // Exists and Has before reaching this.
        return Unsafe.Read<T>(EM.GetComponentDataRawRO(entity, ct.TypeIndex));
    }

    public static unsafe void Write<T>(this Entity entity, T data) where T : struct
    {
        var ct = new ComponentType(Il2CppType.Of<T>());
        // Writes the whole struct back through the read-write pointer.
        Unsafe.Write(EM.GetComponentDataRawRW(entity, ct.TypeIndex), data);
    }

    public static bool Has<T>(this Entity entity)
        => EM.HasComponent(entity, new ComponentType(Il2CppType.Of<T>()));

    public static bool TryRead<T>(this Entity entity, out T value) where T : struct
    {
        if (entity.Exists() && entity.Has<T>()) { value = entity.Read<T>(); return true; }
        value = default;
        return false;
    }

    public static void Add<T>(this Entity entity)
        => EM.AddComponent(entity, new ComponentType(Il2CppType.Of<T>()));

    public static void Remove<T>(this Entity entity)
        => EM.RemoveComponent(entity, new ComponentType(Il2CppType.Of<T>()));

    public static DynamicBuffer<T> Buffer<T>(this Entity entity) where T : struct
        => EM.GetBuffer<T>(entity, false);

    /// <summary>
    /// Entity.Null returns false before the EntityManager is asked.
    /// </summary>
    public static bool Exists(this Entity entity) => entity != Entity.Null && EM.Exists(entity);

    /// <summary>
    /// An entity without a PrefabGUID gives guid 0.
    /// </summary>
    public static PrefabGUID Guid(this Entity entity)
        => entity.Has<PrefabGUID>() ? entity.Read<PrefabGUID>() : new PrefabGUID(0);

    // Managed convenience: build a query once, reuse via ToList.
    public static EntityQuery Query(EntityQueryOptions options, params Type[] all)
    {
        var desc = new EntityQueryBuilder(Allocator.Temp);
        foreach (var t in all)
            desc.AddAll(new ComponentType(Il2CppType.From(t), ComponentType.AccessMode.ReadOnly));
        desc.WithOptions(options);
        var q = EM.CreateEntityQuery(ref desc);
        // The builder is disposed once the query exists; the query itself is returned to the
        // caller.
        desc.Dispose();
        return q;
    }

    public static List<Entity> ToList(this EntityQuery q)
    {
        // The temporary array is copied into a managed list and disposed, so the list can be kept
        // past this frame.
        var arr = q.ToEntityArray(Allocator.Temp);
        var list = new List<Entity>(arr.Length);
        foreach (var e in arr) list.Add(e);
        arr.Dispose();
        return list;
    }
}
