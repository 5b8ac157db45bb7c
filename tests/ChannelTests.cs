/*
 * Checks the chat-borne request protocol on its own, by parsing requests and chunking and
 * reassembling replies, and then through a shared running server. Over that server the tests cover
 * the Mirror's give, weapon, jewel and blood-potion commands, saved filters, and what happens to
 * test commands when the flag is off. The server tests share one ServerFixture through the
 * "server" xUnit collection, so they run one at a time against the same world, character and
 * inventory. Each test must therefore leave that state usable for the others.
 */
using System.Text.Json;
using DraculaTrainingRoom.Server;
using ProjectM;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;

namespace DraculaTrainingRoom.Tests;

public class ProtocolTests
{
    [Fact]
    public void RequestsParseOnlyWhenWellFormed()
    {
        // Only the first three fields split off: the body keeps its own pipes, so "a|b" comes back
        // whole.
        Assert.True(Protocol.TryParseRequest("§DT1|q|7|cmd|a|b", out int id, out string command, out string body));
        Assert.Equal((7, "cmd", "a|b"), (id, command, body));
        // Each of these is refused: an id that is not a number, the reply kind "r" instead of the
        // request kind "q", a line with no command field, and a line without the protocol prefix.
        Assert.False(Protocol.TryParseRequest("§DT1|q|x|cmd|", out _, out _, out _));
        Assert.False(Protocol.TryParseRequest("§DT1|r|7|cmd|", out _, out _, out _));
        Assert.False(Protocol.TryParseRequest("§DT1|q|7", out _, out _, out _));
        Assert.False(Protocol.TryParseRequest("hello", out _, out _, out _));
        // Request throws on this 250-character non-ASCII body instead of building a line.
        Assert.Throws<ArgumentException>(() => Protocol.Request(1, "c", new string('é', 250)));
    }

    [Fact]
    public void RepliesChunkAndReassembleInAnyOrder()
    {
        // A 760-character body is split into three chunks.
        List<string> chunks = Protocol.Reply(3, true, new string('x', 760));
        Assert.Equal(3, chunks.Count);
        // An empty body still gives exactly one chunk, so the reader always gets a reply.
        Assert.Single(Protocol.Reply(4, false, ""));
        var assembler = new Protocol.Assembler();
        // Chunks arrive out of order here, and Feed reports nothing complete until every part of
        // reply 3 is in.
        Assert.False(assembler.Feed(chunks[2], out _, out _, out _));
        Assert.False(assembler.Feed(chunks[0], out _, out _, out _));
        // A line for the same id with a different chunk layout must neither complete nor spoil the
        // reply that is being reassembled.
        Assert.False(assembler.Feed("§DT1|r|3|x|3|zz", out _, out _, out _));
        // The middle chunk is the last one missing, so this Feed completes the reply and restores
        // the full 760 characters.
        Assert.True(assembler.Feed(chunks[1], out int id, out bool ok, out string body));
        Assert.Equal((3, true, 760), (id, ok, body.Length));
    }
}

/// <summary>
/// Every class in the "server" collection shares one fixture, and xUnit does not run them in
/// parallel.
/// </summary>
[Collection("server")]
public class ChannelTests(ServerFixture f)
{
    [Fact]
    public void RequestsAreAnsweredAndOnlyPlainChatReachesTheGame()
    {
        // An unknown command is still answered: the reply is an error that names the command.
        Assert.Equal("error unknown command nope", f.Ask("nope"));
        int seen = f.Server.Received.Count;
        // A line with the protocol prefix but no valid request, and a plain chat line, are both
        // sent through the game's chat path.
        f.Server.Say("§DT1|garbled");
        f.Server.Say("hello there");
        f.Server.Frame();
        // Neither line makes the server send the player a message, so the count of received
        // messages does not change.
        Assert.Equal(seen, f.Server.Received.Count);
        Assert.Contains("hello there", f.Chat);
        // The plain line reaches the game's chat, but nothing carrying the protocol prefix does,
        // even when it is garbled.
        Assert.DoesNotContain(f.Chat, c => c.StartsWith(Protocol.Prefix));
    }

    [Fact]
    public void FiltersAreKeptSavedAndLongRepliesComeInChunks()
    {
        // At 400 characters the stored filter is too long for one reply chunk, which the get below
        // relies on.
        string value = new('v', 400);
        Assert.Equal("ok ", f.Ask("mirror.filters.set", "Gear|" + value));
        // A filter without a "name|value" bar is rejected.
        Assert.Equal("error bad filter", f.Ask("mirror.filters.set", "nobar"));
        int seen = f.Server.Received.Count;
        string reply = f.Ask("mirror.filters.get");
        // More than one message arrived for a single get, which shows the reply was sent in
        // chunks.
        Assert.True(f.Server.Received.Count - seen > 1);
        // The first three characters, "ok ", are cut off; the rest is a JSON object from filter
        // name to value.
        Assert.Equal(value, JsonSerializer.Deserialize<Dictionary<string, string>>(reply[3..])!["Gear"]);
        // The filter is written to the mod's state file in the save folder, not only kept in
        // memory.
        Assert.Contains(value, File.ReadAllText(Path.Combine(f.Server.SaveDirectory, ModState.FileName)));
    }
}

[Collection("server")]
public class MirrorServiceTests(ServerFixture f)
{
    int Guid(string name) => f.Server.Content.Guid(name).GuidHash;

    /// <summary>
    /// Finds the last inventory slot that holds the named item, which is the item the last command
    /// just gave.
    /// </summary>
    Entity Newest(string name)
    {
        InventoryUtilities.TryGetInventoryEntity(f.EM, f.Server.Character, out Entity inventory);
        return f.EM.GetBuffer<InventoryBuffer>(inventory).Last(s => s.ItemType.GuidHash == Guid(name)).ItemEntity._Entity;
    }

    [Fact]
    public void GiveEquipsIntoAnEmptySlotAndRefusesNonItems()
    {
        // The chest slot is empty, so giving this chest equips it and the reply says so.
        Assert.Equal("ok Item_Chest_T09_Dracula_Rogue equipped", f.Ask("mirror.give", $"{Guid("Item_Chest_T09_Dracula_Rogue")}"));
        // Equipping goes through an EquipItemEvent entity rather than changing the equipment
        // directly.
        Assert.NotEmpty(f.EM.CreateEntityQuery(ComponentType.ReadOnly<ProjectM.Network.EquipItemEvent>()).Matching());
        // A consumable with an amount goes into the inventory, and the reply carries only its
        // name.
        Assert.Equal("ok Item_Consumable_HealingPotion_T01", f.Ask("mirror.give", $"{Guid("Item_Consumable_HealingPotion_T01")} 5"));
        // A buff prefab has no item data, so give refuses it.
        Assert.Equal("error not an item", f.Ask("mirror.give", $"{Guid("Buff_InCombat_Vampire")}"));
    }

    [Fact]
    public void GiveIntoAFullInventoryFails()
    {
        InventoryUtilities.TryGetInventoryEntity(f.EM, f.Server.Character, out Entity inventory);
        ServerGameManager game = f.Server.World.GetExistingSystemManaged<ServerScriptMapper>()._ServerGameManager;
        // Adds stone in stacks of 500 until an add stops succeeding, which leaves the inventory
        // full.
        while (game.TryAddInventoryItem(inventory, new PrefabGUID(Guid("Item_Ingredient_Stone")), 500).Result == AddItemResult.Success) { }
        try
        {
            Assert.Equal("error inventory full", f.Ask("mirror.give", $"{Guid("Item_Weapon_Sword_T08")}"));
        }
        finally
        {
            // Every stone is removed again, even when the assertion fails, because later tests
            // share this character's inventory.
            InventoryUtilitiesServer.TryRemoveItem(f.EM, inventory, new PrefabGUID(Guid("Item_Ingredient_Stone")),
                f.EM.GetBuffer<InventoryBuffer>(inventory).Where(s => s.ItemType.GuidHash == Guid("Item_Ingredient_Stone")).Sum(s => s.Amount));
        }
    }

    [Fact]
    public void WeaponAndJewelCarryTheirTierAndMods()
    {
        int a = Guid("SpellPassive_Blood_T01"), b = Guid("SpellPassive_Frost_T01");
        Assert.Equal("ok Item_Weapon_Sword_Legendary_T08",
            f.Ask("mirror.weapon", $"{Guid("Item_Weapon_Sword_Legendary_T08")} 2 {b} {a} 750 {b} 1000 0 0 0 0"));
        var weapon = f.EM.GetComponentData<LegendaryItemSpellModSetComponent>(Newest("Item_Weapon_Sword_Legendary_T08"));
        // The 750 given for the first stat mod comes back as power 0.75, and the ability mod keeps
        // the other guid.
        Assert.Equal((2, 2, a, 0.75f, b), (weapon.Tier, (int)weapon.StatMods.Count, weapon.StatMods.Mod0.Id.GuidHash, weapon.StatMods.Mod0.Power, weapon.AbilityMods0.Mod0.Id.GuidHash));

        int ability = Guid("AB_Frost_Spell1_AbilityGroup");
        // Asks for a tier-index-3 jewel on Frost's first spell, with one mod at 500.
        Assert.Equal("ok AB_Frost_Spell1_AbilityGroup", f.Ask("mirror.jewel", $"{ability} 3 {a} 500 0 0 0 0 0 0"));
        // Tier index 3 gives the Item_Jewel_T04 item, so the index counts from zero.
        Entity jewel = Newest("Item_Jewel_T04");
        Assert.Equal((ability, (byte)3), (f.EM.GetComponentData<JewelInstance>(jewel).Ability.GuidHash, f.EM.GetComponentData<JewelInstance>(jewel).TierIndex));
        // The 500 given comes back as a mod power of 0.5.
        Assert.Equal(0.5f, f.EM.GetComponentData<SpellModSetComponent>(jewel).SpellMods.Mod0.Power);
    }

    [Fact]
    public void BloodPotionClampsTheSecondaryTraitToItsQuality()
    {
        string potion = "Item_Consumable_BloodMerlot";
        // The primary blood is asked for at quality 150 and the secondary at quality 45 with trait
        // 2.
        Assert.Equal("ok " + potion, f.Ask("mirror.blood", $"{Guid(potion)} {Guid("BloodType_Rogue")} 150 {Guid("BloodType_Warrior")} 45 2"));
        StoredBlood blood = f.EM.GetComponentData<StoredBlood>(Newest(potion));
        // A primary quality of 150 is stored as 100.
        Assert.Equal((Guid("BloodType_Rogue"), 100f), (blood.PrimaryBloodType.GuidHash, blood.BloodQuality));
        // At secondary quality 45 the requested trait 2 comes back as trait 1.
        Assert.Equal((Guid("BloodType_Warrior"), 45f, (byte)1), (blood.SecondaryBlood.Type.GuidHash, blood.SecondaryBlood.Quality, blood.SecondaryBlood.BuffIndex));
        // The same request with secondary quality 90 keeps trait 2, as the next assertion shows.
        Assert.Equal("ok " + potion, f.Ask("mirror.blood", $"{Guid(potion)} {Guid("BloodType_Rogue")} 50 {Guid("BloodType_Warrior")} 90 2"));
        Assert.Equal(2, f.EM.GetComponentData<StoredBlood>(Newest(potion)).SecondaryBlood.BuffIndex);
    }
}

[Collection("server")]
public class TestCommandsOffTests(ServerFixture f)
{
    [Fact]
    public void WithoutTheFlagTestCommandsAreUnknown() => Assert.Equal("error unknown command dt.state", f.Ask("dt.state"));
}
