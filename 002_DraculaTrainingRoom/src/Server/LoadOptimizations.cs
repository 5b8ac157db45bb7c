using ProjectM.Terrain;
using HarmonyLib;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Server;

// With OnlyChunksAroundPlayers, worlds initialize their terrain without Active and
// CreateDefault, and two chunk loaders keep the balcony and the Demise scene loaded.
internal static class LoadOptimizations {
    /// <summary>
    /// Read when worlds initialize their terrain, so it must be set before that happens.
    /// </summary>
    public static bool OnlyChunksAroundPlayers = true;

    // Strips Active and CreateDefault from every world's initial terrain flags.
    [HarmonyPatch(typeof(TerrainManager.SystemData), nameof(TerrainManager.SystemData.SetInitializeTerrainFlags))]
    static class TerrainFlagsPatch {
        static void Prefix(Unity.Entities.World world, ref InitializeTerrainFlags initializeTerrainFlags) {
            var before = initializeTerrainFlags;
            if (OnlyChunksAroundPlayers)
                initializeTerrainFlags &= ~(InitializeTerrainFlags.Active | InitializeTerrainFlags.CreateDefault);
            Plugin.LogInstance.LogInfo($"dt-load: terrain flags of {world?.Name}: {before} -> {initializeTerrainFlags}");
        }
    }

    // Two entities that load terrain around themselves: one on the balcony, one in the Demise scene.
    public static void AnchorShadowRealm() {
        // Without the flag the terrain already loads fully, so no anchors are needed.
        if (!OnlyChunksAroundPlayers)
            return;
        // The second point is the Demise scene's center, matching Layout.InDemise.
        float3[] anchors = { Layout.BalconySpawn, new(736f, 15f, -2987.5f) };
        foreach (var position in anchors) {
            // Each call adds new entities, so calling this twice leaves four loaders.
            var entity = Core.EntityManager.CreateEntity(
                ComponentType.ReadWrite(Il2CppInterop.Runtime.Il2CppType.Of<ChunkLoader>()),
                ComponentType.ReadWrite(Il2CppInterop.Runtime.Il2CppType.Of<Translation>()));
            Ecs.Write(entity, new Translation { Value = position });
        }
        Core.Log.LogInfo("dt-load: Shadow Realm anchored (chunk loaders on the balcony and the Demise scene)");
    }
}
