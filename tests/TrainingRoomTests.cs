/*
 * Exercises the training room on the shared server fixture: the one-time player setup, the arena
 * reset after defeat, leaving or using the portal, the throne's single Dracula and the Devourer
 * eating items. Moves are sent as client commands and time is advanced with Server.Run. Arena
 * events are read from the id-0 push messages collected around an action. The tests share one
 * world, so the stray-player test restores the fixture's user at its end.
 */
using DraculaTrainingRoom.Server;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using Stunlock.Core;
using StunShared.UI;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Tests;

[Collection("server")]
public class TrainingRoomTests(ServerFixture f)
{
    /// <summary>
    /// A point on the arena floor, inside the arena.
    /// </summary>
    static readonly float3 ArenaFloor = new(710f, 15f, -2827.5f);
    Entity C => f.Server.Character;
    T Read<T>(Entity e) where T : struct => f.EM.GetComponentData<T>(e);

    void Move(float3 to, float seconds = 0.5f)
    {
        // The float text follows the current culture, so a decimal comma is turned into a point
        // for the command to parse.
        f.Server.Act($"/move {to.x} {to.y} {to.z}".Replace(',', '.'));
        f.Server.Run(seconds);
    }

    /// The pushes the server sends the player while the action runs.
    List<string> Pushes(Action action)
    {
        // Messages received before the action are skipped by index.
        int seen = f.Server.Received.Count;
        action();
        // Pushes are replies with id 0. Splitting into at most seven fields keeps any "|" inside
        // the body, which is the seventh field.
        return f.Server.Received.Skip(seen).Where(m => m.StartsWith("§DT1|r|0|")).Select(m => m.Split('|', 7)[6]).ToList();
    }

    [Fact]
    public void JoiningSetsThePlayerUpOnce()
    {
        var names = Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(Buff))).Select(b => Core.Name(Ecs.Guid(b)));
        // No spell lock buffs remain, so every spell is available.
        Assert.DoesNotContain(names, n => n.StartsWith("Buff_Progression_LockSpell"));
        // Every tutorial is marked complete: the flag set is all enum values OR-ed together.
        Assert.Equal(Enum.GetValues<TutorialObjectiveType>().Aggregate((a, b) => a | b), Read<UserTutorialProgression>(f.Server.User).CompletedTutorials);
        Assert.Equal("12/12 spellbook spells unlocked", SpellSchools.Report(f.Server.User));
        Assert.True(f.Logged("dt-setup: Bench got every spell, passive and recipe"));
        // The user's id is recorded in the mod state so the setup does not repeat.
        Assert.Contains(76561190000000001UL, ModState.Current!.PlayersSetUp);

        string root = HostRun.NewRoot();
        // On a new root the first start sets the player up, and the second start on the same root
        // finds the saved record and skips it.
        Assert.Contains("got every spell", HostRun.Start(root, "-server").Output);
        Assert.DoesNotContain("got every spell", HostRun.Start(root, "-server").Output);
    }

    [Fact]
    public void DefeatInTheArenaRestoresThePlayerOnTheBalcony()
    {
        // The blood the player has before entering is what the arena banks and later restores.
        Blood banked = Read<Blood>(C);
        Assert.Equal(new[] { "arena|enter" }, Pushes(() => Move(ArenaFloor)));
        // Inside the arena the blood is changed to Brute at 3, so the restore becomes visible.
        f.EM.SetComponentData(C, banked with { BloodType = f.Server.Content.Guid("BloodType_Brute"), Value = 3 });
        // A mirror.give request hands over the boots, and one frame lets it be processed.
        f.Server.Say(Protocol.Request(1, "mirror.give", f.Server.Content.Guid("Item_Boots_T09_Dracula_Rogue").GuidHash.ToString()));
        f.Server.Frame();
        Entity boots = LastItem();
        // The boots are worn to 10 of 1000 durability so the reset can be seen repairing them.
        f.EM.SetComponentData(boots, new Durability { Value = 10, MaxDurability = 1000 });

        // Lethal damage is applied, then six seconds pass for the defeat to reset the player.
        Assert.Equal(new[] { "arena|reset|defeated" }, Pushes(() => { f.Server.Act("/damage 100000"); f.Server.Run(6f); }));
        Health health = Read<Health>(C);
        // The player is back alive at full health, on the balcony spawn, with the banked blood and
        // the repaired boots.
        Assert.Equal((false, health.MaxHealth._Value), (health.IsDead, health.Value));
        Assert.Equal(Layout.BalconySpawn, Read<Translation>(C).Value);
        Assert.Equal((banked.BloodType, banked.Value), (Read<Blood>(C).BloodType, Read<Blood>(C).Value));
        Assert.Equal(1000, Read<Durability>(boots).Value);
    }

    Entity LastItem()
    {
        InventoryUtilities.TryGetInventoryEntity(f.EM, C, out Entity inventory);
        // Returns the item in the last inventory slot whose item entity still exists.
        return f.EM.GetBuffer<InventoryBuffer>(inventory).Last(s => f.EM.Exists(s.ItemEntity._Entity)).ItemEntity._Entity;
    }

    [Fact]
    public void LeavingTheArenaResetsButTheGateHasSlack()
    {
        Move(ArenaFloor);
        // Going far away counts as leaving the Shadow Realm.
        Assert.Equal(new[] { "arena|reset|left the Shadow Realm" }, Pushes(() => Move(new float3(100, 15, 100), 6f)));
        // The second chunk-loader point counts as entering the arena.
        Assert.Equal(new[] { "arena|enter" }, Pushes(() => Move(new float3(736f, 15f, -2987.5f))));
        Move(ArenaFloor);
        // At x = 693 the player is within the gate's slack, so a second there raises nothing; x =
        // 686 is past it and triggers a reset.
        Assert.Empty(Pushes(() => Move(new float3(693f, 25f, -2827.5f), 1f)));
        Assert.Equal(new[] { "arena|reset|left the arena" }, Pushes(() => Move(new float3(686f, 25f, -2827.5f), 6f)));
    }

    [Fact]
    public void ResetWithoutBankedBloodOrWithTheCharacterGone()
    {
        Blood before = Read<Blood>(C);
        // Taking the return portal resets the run and leaves no warp-rift activation behind.
        Assert.Equal(new[] { "arena|reset|took the return portal" }, Pushes(() => { f.Server.Act("/portal"); f.Server.Run(6f); }));
        Assert.True(f.Logged("dt-arena: end-game portal used"));
        Assert.Empty(Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(ActivateDraculaWarpRift))));
        // Nothing was banked because the player never entered, so the blood stays as it was.
        Assert.Equal(before.Value, Read<Blood>(C).Value);

        Entity user = f.Server.User;
        // Join makes Stray the fixture's current user, so the moves below act on Stray's
        // character.
        f.Server.Join("Stray", 7);
        Move(new float3(100, 15, 100), 0);
        Assert.Contains("arena|reset|joined away from the balcony", Pushes(() => f.Server.Run(6f)));
        Move(ArenaFloor);
        Move(new float3(100, 15, 100), 0.15f);
        // With the character destroyed after leaving the arena, no reset push is sent.
        f.EM.DestroyEntity(C);
        Assert.Empty(Pushes(() => f.Server.Run(6f)));
        // Stray is marked disconnected and the first user is restored, so later tests act on the
        // original player.
        f.EM.SetComponentData(f.Server.User, Read<User>(f.Server.User) with { IsConnected = false });
        f.Server.User = user;
    }

    [Fact]
    public void OnlyTheThronesDraculaStaysAndADeadOneIsSetToRespawn()
    {
        var draculas = () => Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(VBloodUnit)));
        Assert.Single(draculas());
        // A second Dracula spawned outside the throne must be removed by Reset.
        f.EM.Instantiate(f.Server.Content.DraculaPrefab);
        Dracula.Reset();
        Assert.True(f.Logged("dt-dracula: removing a Dracula the throne does not own (alive)"));
        Entity body = Assert.Single(draculas());

        // Once killed and reset, the throne is set to respawn a new Dracula.
        StatChangeUtility.KillEntity(f.EM, body, C, 0, StatChangeReason.Default, true);
        Dracula.Reset();
        Assert.Equal(Script_Dracula_SpawnerData.DraculaState.Respawning, Read<Script_Dracula_SpawnerData>(f.Server.Content.Throne).State);
        Assert.True(f.Logged("dt-dracula: the throne will seat a new Dracula"));
        // A living Dracula at 1 health is healed to full by Reset.
        f.EM.SetComponentData(body, Read<Health>(body) with { IsDead = false, Value = 1 });
        Dracula.Reset();
        Assert.Equal(Read<Health>(body).MaxHealth._Value, Read<Health>(body).Value);
    }

    [Fact]
    public void TheInstantDevourerEatsOneItemASecondAndKeepsNoLoot()
    {
        Salvagestation Station() => Read<Salvagestation>(Structures.DevourerEntity);
        int Stones() => f.EM.GetBuffer<InventoryBuffer>(Station().InputInventoryEntity._Entity).Sum(s => s.Amount);
        // Three stones go into the Devourer's input.
        f.Server.Act("/devour Item_Ingredient_Stone 3");
        f.Server.Run(0.5f);
        Assert.Equal((3, true, SalvageStatus.Work), (Stones(), Station().IsWorking, Station().Status));
        // Half a second in, the one-second eating progress is near half.
        Assert.InRange(Station().Progress, 0.3f, 0.7f);
        f.Server.Run(1f);
        Assert.Equal(2, Stones());
        // Items put straight into the output must also vanish, because the Devourer keeps no loot.
        f.Server.World.GetExistingSystemManaged<ProjectM.Scripting.ServerScriptMapper>()._ServerGameManager
            .TryAddInventoryItem(Station().OutputInventoryEntity._Entity, f.Server.Content.Guid("Item_Ingredient_Stone"), 9);
        f.Server.Run(2.5f);
        // After 2.5 more seconds the last two stones are gone and the station is idle with its
        // progress reset.
        Assert.Equal((0, false, 0f), (Stones(), Station().IsWorking, Station().Progress));
        Assert.Equal(0, f.EM.GetBuffer<InventoryBuffer>(Station().OutputInventoryEntity._Entity).Sum(s => s.Amount));
    }
}
