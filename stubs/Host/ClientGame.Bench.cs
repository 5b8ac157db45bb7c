// Stand-in for the game's frame loop under the bench (-dtTest): with no more typed lines, the
// client keeps running frames until the bench logs its end; and for what the bench reads of the
// client world: its top-down camera and the end-game portal's ability data.
using ProjectM;
using ProjectM.Camera;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;

namespace DraculaTrainingRoom.Host;

public sealed partial class ClientGame
{
    /// Game seconds the bench may take at most, so that a stuck scenario still ends.
    public float BenchLimitSeconds = 4 * 3600;

    /// The end-game portal's ability group, as the code names it.
    public const int EndGamePortalAbility = -646168524;

    static void SeedBenchData(World world)
    {
        SeedCamera(world);
        // The portal's ability is named by the portal's own text (the key the client plug-in renames).
        world.GetExistingSystemManaged<ManagedDataSystem>().ManagedDataRegistry.Add(new PrefabGUID(EndGamePortalAbility), new ManagedAbilityGroupData
        {
            Name = new LocalizationKey(AssetGuid.FromGuid(new Il2CppSystem.Guid("0b169ff9-c4cc-4a38-9ba6-545394e8c4d2"))),
        });
    }

    /// The client's camera, in the game's default view; TopdownCameraSystem runs over it. The
    /// entity store outlives the session's world, so a second session finds it there.
    static void SeedCamera(World world)
    {
        if (world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TopdownCameraState>()).CalculateEntityCount() > 0) return;
        CameraState view = new() { Zoom = 10f, Pitch = 0.9f };
        Entity camera = world.EntityManager.CreateEntity(ComponentType.ReadWrite<TopdownCameraState>());
        world.EntityManager.SetComponentData(camera, new TopdownCameraState
        {
            Current = view, Target = view,
            ZoomSettings = new ZoomSettings { MinZoom = 6f, MaxZoom = 14f, MinPitch = 0.6f, MaxPitch = 1.2f },
        });
    }

    /// Runs frames until the client plug-in's bench logs `dt-test: done` or a FATAL line (or its
    /// routine fails), or the time limit passes; true when it reached `done`.
    public bool RunBench()
    {
        int seen = 0;
        for (float t = 0; t < BenchLimitSeconds; t += ServerGame.FrameSeconds)
        {
            Frame();
            lock (Loader.Log)
                for (; seen < Loader.Log.Count; seen++)
                {
                    string line = Loader.Log[seen];
                    if (line.EndsWith("dt-test: done")) return true;
                    // A FATAL line, or the bench's routine stopped by an exception: no `done` comes.
                    if (line.Contains("dt-test: FATAL") || line.Contains("routine failed: harness:")) return false;
                }
        }
        Print($"[client] the bench did not end within {BenchLimitSeconds:F0} s");
        return false;
    }
}
