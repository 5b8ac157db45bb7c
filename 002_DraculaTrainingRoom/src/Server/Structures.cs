/*
 * Places two station entities at fixed layout positions, then uses a Harmony postfix on the
 * salvage system's update to make the placed devourer consume its input one item per interval.
 * Ensure stores the found or newly copied entities in static properties. The postfix reads
 * DevourerEntity on each tick, so it does nothing until Ensure has produced a live entity with a
 * Salvagestation component. Placement writes translation, rotation, tile position, tile bounds and
 * static-transform data together, so the copy sits consistently at the requested spot.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using ProjectM.Physics;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DraculaTrainingRoom.Server;

// ---- Devourer and mirror: spawn ------------------------------------------------

internal static class Structures
{
    public static readonly PrefabGUID Devourer = new(-1719849142);
    public static readonly PrefabGUID Mirror = new(-1400505344);

    /// <summary>
    /// Set to Entity.Null when the prefab lookup fails; readers check existence before use.
    /// </summary>
    public static Entity DevourerEntity { get; private set; }
    public static Entity MirrorEntity { get; private set; }

    private static readonly quaternion Facing =
        quaternion.RotateY(math.radians(90f));

    // Spawn if absent. FindOrPlace reuses an instance of the prefab found near
    // its position.
    public static void Ensure()
    {
        DevourerEntity = FindOrPlace(Devourer, Layout.DevourerPos);
        MirrorEntity = FindOrPlace(Mirror, Layout.MirrorPos);
    }

    // Find an existing instance (GUID + XZ within 1.5 m), else copy the prefab
    // and place it.
    public static Entity FindOrPlace(PrefabGUID guid, float3 pos)
    {
        // Disabled entities are included, so a disabled instance near the spot is reused instead
        // of duplicated.
        var query = Ecs.Query(EntityQueryOptions.IncludeDisabled,
            typeof(PrefabGUID), typeof(Translation));
        foreach (var en in Ecs.ToList(query))
        {
            if (Ecs.Guid(en).GuidHash != guid.GuidHash) continue;
            var t = Ecs.Read<Translation>(en).Value;
            // Only horizontal distance counts, so an instance at another height over the same XZ
            // spot still matches. The first match found is returned.
            if (math.distance(t.xz, pos.xz) < 1.5f) return en;
        }

        if (!Core.TryPrefab(guid, out var src))
        {
            Core.Log.LogError($"dt-structures: no prefab {guid.GuidHash}");
            return Entity.Null;
        }
        var em = Core.EntityManager;
        var copy = em.Instantiate(src);
        // The copy keeps the template's transform; write the complete transform.
        Ecs.Write(copy, new Translation { Value = pos });
        if (Ecs.Has<LastTranslation>(copy))
            Ecs.Write(copy, new LastTranslation { Value = pos });
        Ecs.Write(copy, new Rotation { Value = Facing });
        // Whole-tile snap keeps TilePosition/TileBounds in sync.
        var tile = new int2((int)math.floor(pos.x * 2f) + 6400,
            (int)math.floor(pos.z * 2f) + 6400);
        // Tile coordinates are half-metre cells offset by 6400. For pos.x = 10.3, floor(20.6) =
        // 20, giving tile x 6420. Negative values floor downward, so -0.2 gives -1 + 6400 = 6399.
        if (Ecs.Has<TilePosition>(copy))
        {
            var tp = Ecs.Read<TilePosition>(copy);
            tp.Tile = tile;
            tp.TileRotation = TileRotation.Clockwise_90;
            Ecs.Write(copy, tp);
        }
        if (Ecs.Has<TileBounds>(copy))
        {
            var tb = Ecs.Read<TileBounds>(copy);
            // Template bounds are shifted by the tile. For example, Min (-1,-1) and Max (1,1) at
            // tile (6420,6400) become (6419,6399) to (6421,6401).
            tb.Value = new BoundsMinMax { Min = tb.Value.Min + tile, Max = tb.Value.Max + tile };
            Ecs.Write(copy, tb);
        }
        if (Ecs.Has<StaticTransformCompatible>(copy))
        {
            var st = Ecs.Read<StaticTransformCompatible>(copy);
            st.NonStaticTransform_Pos = pos.xz;
            st.NonStaticTransform_Height = pos.y;
            st.NonStaticTransform_Rotation = TileRotation.Clockwise_90;
            Ecs.Write(copy, st);
        }
        Core.Log.LogInfo($"dt-structures: placed {Core.Name(guid)} at {pos}");
        return copy;
    }
}

// ---- Devourer drain -----------------------------------------------------------
//
// One input item is removed every SecondsPerItem while the station reports
// progress. Output is cleared every tick to swallow the loot.

[HarmonyPatch(typeof(UpdateSalvageSystem), nameof(UpdateSalvageSystem.OnUpdate))]
internal static class InstantDevourer
{
    public const float SecondsPerItem = 1f; // per remaining input item

    /// <summary>
    /// Accumulates frame time across ticks. It is reset after each removal and whenever the input
    /// holds nothing.
    /// </summary>
    private static float elapsed;

    private static void Postfix()
    {
        var e = Structures.DevourerEntity;
        // Returns until Core is ready and Ensure has set a live devourer that has a salvage
        // station component.
        if (!Core.Ready || !Ecs.Exists(e) || !Ecs.Has<Salvagestation>(e)) return;
        var em = Core.EntityManager;

        var s = Ecs.Read<Salvagestation>(e);
        var input = s.InputInventoryEntity._Entity;
        var output = s.OutputInventoryEntity._Entity;

        // Output is emptied before the input check, so loot is cleared even when there is nothing
        // left to drain.
        if (Ecs.Exists(output) && HasAnyItem(output))
            InventoryUtilitiesServer.ClearInventory(em, output);
        if (!Ecs.Exists(input)) return;

        var buf = Ecs.Buffer<InventoryBuffer>(input);
        int index = -1;
        // Picks the first slot with both a non-zero item type and a positive amount; empty slots
        // before it are skipped.
        for (int i = 0; i < buf.Length; i++)
            if (buf[i].ItemType.GuidHash != 0 && buf[i].Amount > 0)
            { index = i; break; }

        if (index < 0)
        {
            elapsed = 0f;
            // Writes back only when the station still shows work, which avoids a component write
            // on every idle tick.
            if (s.IsWorking || s.Progress != 0f)
            {
                s.IsWorking = false;
                s.Progress = 0f;
                Ecs.Write(e, s);
            }
            return;
        }

        var slot = buf[index];
        // With SecondsPerItem at 1 and 0.25 s frames, the fourth tick reaches 1.0, removes one
        // item and resets, so progress reads 0.25, 0.5, 0.75, then 0.
        elapsed += UnityEngine.Time.deltaTime;
        if (elapsed >= SecondsPerItem)
        {
            elapsed = 0f;
            var item = slot.ItemEntity._Entity;
            // Removes through the slot's item entity when that entity exists, otherwise by item
            // type. A failed removal is only logged, and the timer still restarts.
            if ((Ecs.Exists(item)
                    ? InventoryUtilitiesServer.TryRemoveItem(em, input, item, 1, true)
                    : InventoryUtilitiesServer.TryRemoveItem(em, input, slot.ItemType, 1)) == false)
                Core.Log.LogWarning($"dt-devourer: could not remove {Core.Name(slot.ItemType)}");
        }
        // Station state is written on every tick while draining, so the shown progress follows
        // elapsed time; right after a removal, Progress is 0.
        s.CurrentItemGuid = slot.ItemType;
        s.Progress = elapsed / SecondsPerItem;
        s.IsWorking = true;
        s.Status = SalvageStatus.Work;
        Ecs.Write(e, s);
    }

    private static bool HasAnyItem(Entity inventory)
    {
        // Unlike the input scan, any non-zero item type counts here, regardless of amount.
        foreach (var ib in Ecs.Buffer<InventoryBuffer>(inventory))
            if (ib.ItemType.GuidHash != 0) return true;
        return false;
    }
}
