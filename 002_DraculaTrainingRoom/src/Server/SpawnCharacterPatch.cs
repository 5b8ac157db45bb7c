using System;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using BepInEx.Logging;
using HarmonyLib;

namespace DraculaTrainingRoom.Server;

/// <summary>
/// Every character spawn would end at a coffin. On the server we redirect it to the balcony
/// spawn point and drop the coffin.
/// </summary>
[HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.SpawnCharacter))]
static class SpawnCharacterPatch
{
    static void Prefix(ref Il2CppSystem.Nullable_Unboxed<float3> customSpawnPosition, ref Entity coffinEntity)
    {
        // Logs the requested spawn before it is overwritten.
        Core.Log.LogInfo($"SpawnCharacter: custom={customSpawnPosition.HasValue} coffin={coffinEntity.Index} -> {Layout.BalconySpawn}");
        // Every spawn, with or without a custom position, is forced to the balcony point.
        customSpawnPosition = new Il2CppSystem.Nullable_Unboxed<float3>(Layout.BalconySpawn);
        // With no coffin entity, the spawn does not end at a coffin.
        coffinEntity = Entity.Null;
    }
}
