/*
 * Checks server start-up. Separate -server runs cover how the world guard stamps and refuses
 * saves. The shared server fixture covers terrain loading, the placed structures and where a
 * joining player appears.
 */
using DraculaTrainingRoom.Server;
using ProjectM;
using ProjectM.Terrain;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Tests;

public class WorldGuardTests
{
    [Fact]
    public void NewWorldIsMarkedThenRecognisedAndForeignSaveStopsTheServer()
    {
        string root = HostRun.NewRoot();
        string save = Path.Combine(root, "data", "Saves", "v4", "world1");
        // A first -server start on an empty root creates world1 and writes the
        // DraculaTrainingRoom.json stamp into it.
        HostRun first = HostRun.Start(root, "-server");
        Assert.Contains("dt-guard: new DraculaTrainingRoom world", first.Output);
        Assert.True(File.Exists(Path.Combine(save, "DraculaTrainingRoom.json")));

        // Once a save file is present, the stamp is what lets the second start recognise the world
        // and exit normally.
        File.WriteAllText(Path.Combine(save, "AutoSave_1.save"), "");
        HostRun again = HostRun.Start(root, "-server");
        Assert.Contains("DraculaTrainingRoom save recognised", again.Output);
        Assert.Equal(0, again.ExitCode);

        string foreign = Path.Combine(root, "data", "Saves", "v4", "foreign");
        Directory.CreateDirectory(foreign);
        File.WriteAllText(Path.Combine(foreign, "AutoSave_7.save"), "");
        // An unstamped save chosen with -saveName makes the server refuse it and exit with code 3.
        HostRun refused = HostRun.Start(root, "-server -saveName foreign");
        Assert.Contains("dt-guard: this save was not made with DraculaTrainingRoom", refused.Output);
        Assert.Equal(3, refused.ExitCode);
    }
}

[Collection("server")]
public class ServerStartTests(ServerFixture f)
{
    [Fact]
    public void TerrainLoadsOnlyAroundPlayersWithTwoAnchors()
    {
        // The default terrain flags are cleared, so terrain loads only where chunk loaders stand.
        Assert.True(f.Logged("dt-load: terrain flags of Server: Active, CreateDefault -> None"));
        Assert.Equal(InitializeTerrainFlags.None, TerrainManager.SystemData.Applied["Server"]);
        // Two chunk loaders keep terrain loaded around the balcony spawn and a second fixed point.
        var anchors = f.EM.CreateEntityQuery(ComponentType.ReadOnly<ChunkLoader>()).Matching()
            .Select(e => f.EM.GetComponentData<Translation>(e).Value).ToList();
        Assert.Equal(new[] { Layout.BalconySpawn, new float3(736f, 15f, -2987.5f) }, anchors);
    }

    [Fact]
    public void StructuresStandOnTheBalconyOnce()
    {
        Assert.Equal(Layout.DevourerPos, f.EM.GetComponentData<Translation>(Structures.DevourerEntity).Value);
        Assert.Equal(Layout.MirrorPos, f.EM.GetComponentData<Translation>(Structures.MirrorEntity).Value);
        // Asking to place the Mirror one unit away returns the existing Mirror instead of placing
        // another.
        Assert.Equal(Structures.MirrorEntity, Structures.FindOrPlace(Structures.Mirror, Layout.MirrorPos + new float3(1, 0, 0)));
        // Only one salvage station exists in the world, and the Devourer's entity is read as one
        // in TrainingRoomTests.
        Assert.Single(Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(Salvagestation))));
    }

    [Fact]
    public void JoiningPlayerSpawnsOnTheBalcony()
    {
        Assert.True(f.Logged("SpawnCharacter: custom=True"));
        // A short run lets the spawn settle before the position is read.
        f.Server.Run(0.3f);
        Assert.True(Layout.OnBalcony(f.EM.GetComponentData<Translation>(f.Server.Character).Value));
    }
}
