/*
 * Runs the client program through scripts that join, create a character and use the Mirror. Each
 * test then clicks and hovers controls by their text and reads the window from each ui print,
 * where the window's section starts at a PelvazaMirror line. Some tests add raw protocol requests
 * such as dt.itemdetails and read the server's numbered replies to see what the window produced.
 * MirrorRuleTests calls the window's private Toggle and builds a small prefab world to drive
 * Catalog.Build directly.
 */
extern alias client;
using System.Reflection;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Entities;
using Catalog = client::DraculaTrainingRoom.Client.Catalog;

namespace DraculaTrainingRoom.Tests;

/// The Mirror window in the client program: each test joins, creates the character, uses the Mirror
/// and acts on the window by the texts of its controls.
public class ClientMirrorTests
{
    /// <summary>
    /// Each step gets time to reach the server and come back before the next one; the Mirror is
    /// usable only once the character exists.
    /// </summary>
    static readonly string[] AtTheMirror = { "join", "/wait 2", "create Bench", "/wait 2", "mirror", "/wait 3" };

    /// <summary>
    /// Each run gets a new root, with the test's own lines placed after the shared opening.
    /// </summary>
    static HostRun Run(params string[] lines) => HostRun.Start(HostRun.NewRoot(), "", AtTheMirror.Concat(lines).ToArray());

    /// With -dtTest the bench joins and creates the character itself; the lines act after that.
    static HostRun Bench(params string[] lines) => HostRun.Start(HostRun.NewRoot(), "-dtTest", new[] { "/wait 20" }.Concat(lines).ToArray());

    /// The window in each `ui` print while it is open, in order.
    static string[] Screens(HostRun run) => run.Output.Split("PelvazaMirror\n").Skip(1).ToArray();

    /// <summary>
    /// A ui print shows each label as Label followed by its quoted text, so tab and item names are
    /// compared in that form.
    /// </summary>
    static string Label(string text) => $"Label \"{text}\"";

    /// <summary>
    /// Counts occurrences by splitting: n occurrences give n + 1 pieces, even when an occurrence
    /// sits at either end of the text.
    /// </summary>
    static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void TheMirrorOpensTheWindowOnTheAppearanceTabAndClosesIt()
    {
        // The second mirror command closes the window, so exactly one screen is printed between
        // the two ui lines.
        HostRun run = Run("ui", "mirror", "/wait 3", "ui");
        string open = Screens(run).Single();
        foreach (string tab in new[] { "Appearance", "Armour & jewellery", "Weapons", "Consumables", "Blood potions", "Jewels" })
            Assert.Contains(Label(tab), open);
        // Best only is a chip of the gear tabs and does not show on the Appearance tab.
        Assert.DoesNotContain(Label("Best only"), open);
        // The program tries to attach to the game's HUD and logs the failure when there is no
        // canvas; the window opens anyway.
        Assert.Contains("vanilla ui: failed: no HUD canvas", run.Output);
        // Nothing after the close is printed as part of the window.
        Assert.DoesNotContain("PelvazaMirror", run.Output[run.Output.IndexOf("mirror: closed")..]);
    }

    [Fact]
    public void GearChipsFilterTheListAndAClickGivesTheItemOrTheSet()
    {
        // Three screens are printed: the gear tab as first opened, the list after Best only and
        // the Chest chip are clicked, and the list after a tunic is clicked. The script then
        // clicks the Sets chip and a set.
        HostRun run = Run("click Armour & jewellery", "ui", "click Best only", "click Chest", "ui", "click Shadow Tunic", "/wait 1", "ui",
            "click Sets", "click Set Dracula Rogue", "/wait 1");
        string[] screens = Screens(run);
        // Best only: the top of each slot, the boss amulet below it kept.
        Assert.Contains(Label("Crown of the Night"), screens[0]);
        Assert.Contains(Label("Soul Shard of Dracula"), screens[0]);
        // The first screen is printed before any chip is clicked, so the missing Tricorn Hat shows
        // the list starts with Best only on; the click then turns it off.
        Assert.DoesNotContain(Label("Tricorn Hat"), screens[0]);
        // With Best only off and only Chest chosen, lower tunics appear and the other slots drop
        // out.
        Assert.Contains(Label("Shadow Tunic"), screens[1]);
        Assert.Contains(Label("Dracula's Tunic"), screens[1]);
        Assert.DoesNotContain(Label("Crown of the Night"), screens[1]);
        Assert.Contains(Label("Received : Shadow Tunic"), screens[2]);
        // The given item is logged by its internal name, and clicking the set gives one of each of
        // its four pieces.
        Assert.Contains("dt-mirror: gave 1 x Item_Chest_T08_Rogue", run.Output);
        foreach (string piece in new[] { "Chest", "Gloves", "Legs", "Boots" })
            Assert.Contains($"dt-mirror: gave 1 x Item_{piece}_T09_Dracula_Rogue", run.Output);
    }

    [Fact]
    public void AWeaponWithBonusesIsMadeWithItsPicksAndAPlainOneGivenAtOnce()
    {
        // Bench starts a -dtTest run whose bench has already created the character. Raw request
        // 901 asks the server to interact with the Mirror. A "#2" suffix clicks the second control
        // that carries the same text.
        HostRun run = Bench("§DT1|q|901|dt.interact|mirror", "/wait 3", "click Weapons", "ui", "click Dark Silver Mace",
            "click Sword of the Night", "click Frost Infusion", "click Critical Chance", "click Movement Speed", "click -", "click - #2", "ui",
            "click Create", "/wait 1", "§DT1|q|902|dt.itemdetails|", "/wait 1");
        Assert.StartsWith("ok AB_Interact_UseMirror_AbilityGroup", run.Reply(901));
        string[] screens = Screens(run);
        // The Weapons tab shows type entries such as Mace and Sword.
        Assert.Contains(Label("Mace"), screens[0]);
        Assert.Contains(Label("Sword"), screens[0]);
        // Three bonuses come picked; the fifth pick pushes out the first.
        Assert.Contains(Label("1. Spell Power"), screens[1]);
        Assert.Contains(Label("4. Movement Speed"), screens[1]);
        // Physical Power is shown as a plain label with no pick number.
        Assert.Contains(Label("Physical Power"), screens[1]);
        // Request 902 lists the carried items with their rolls. The plain Mace came without
        // bonuses, while the Sword carries the four picks at 0.95 and Frost Infusion at 1.00.
        string bags = run.Reply(902);
        Assert.Contains("Item_Weapon_Mace_T08", bags);
        Assert.Contains("Item_Weapon_Sword_Legendary_T08 stat[StatMod_SpellPower:0.95,StatMod_AttackSpeed:0.95,StatMod_CriticalChance:0.95," +
            "StatMod_MovementSpeed:0.95] ability[SpellMod_Weapon_FrostInfusion:1.00]", bags);
        // The server logs the crafted weapon with tier 2.
        Assert.Contains("dt-mirror: weapon Item_Weapon_Sword_Legendary_T08 tier 2", run.Output);
    }

    [Fact]
    public void ConsumablesComeInTheQuantityPicked()
    {
        // Best only is on when the tab opens, so the first screen hides the plain Healing Potion.
        // After Best only is turned off, 5 sets the quantity and Stack asks for a full stack,
        // which the assertion below expects to be ten healing potions.
        HostRun run = Run("click Consumables", "ui", "click Best only", "click 5", "click Potion of Strength", "click Stack", "click Healing Potion", "/wait 1");
        string best = Screens(run)[0];
        Assert.Contains(Label("Greater Healing Potion"), best);
        Assert.DoesNotContain(Label("Healing Potion"), best);
        Assert.Contains("dt-mirror: gave 5 x Item_Consumable_PhysicalPowerPotion_T01", run.Output);
        Assert.Contains("dt-mirror: gave 10 x Item_Consumable_HealingPotion_T01", run.Output);
    }

    [Fact]
    public void ALowerInfusionQualityLocksAndClampsTheTraitAndCreateMakesThatManyPotions()
    {
        // The second Warrior control chooses the infusion blood type. Eleven presses on the second
        // minus lower the infusion quality to the 45 % seen on the next screen. Clicking trait III
        // again must not select it.
        HostRun run = Run(new[] { "click Blood potions", "click Warrior #2", "click Warrior – Trait III", "ui" }
            .Concat(Enumerable.Repeat("click - #2", 11))
            .Concat(new[] { "click Warrior – Trait III", "click 5", "ui", "click Create ×5", "/wait 1" }).ToArray());
        string[] screens = Screens(run);
        Assert.Contains("<b>III</b>  5% Weapon Cooldown Recovery Rate", screens[0]);
        // At 45 % trait III is out of reach: the choice falls to II and stays there.
        Assert.Contains(Label("<color=#DBAD5C>Blood infusion</color>  Warrior (45 %)"), screens[1]);
        // Catalog.BonusThreshold gives 30 and 60 for its second and third steps, and 45 lies
        // between them.
        Assert.Contains(Label("<b>II</b>  2.3% Damage Reduction"), screens[1]);
        // Each of the five potions logs its own line: Rogue blood at 100 % with a Warrior
        // infusion.
        Assert.Equal(5, Count(run.Output, "dt-mirror: blood potion BloodType_Rogue 100% / BloodType_Warrior"));
    }

    [Fact]
    public void AJewelIsMadeWithItsSchoolsSpellAndMods()
    {
        // The Frost chip limits the jewels to frost spells. Clicking the already picked "2.
        // Empowered" mod unpicks it, leaving the three mods listed below.
        HostRun run = Bench("mirror", "/wait 3", "click Jewels", "click Frost", "ui", "click Frost Bat", "click 2. Empowered", "click -", "click - #2",
            "click Create", "/wait 1", "§DT1|q|901|dt.itemdetails|", "/wait 1");
        string frost = Screens(run)[0];
        Assert.Contains(Label("Frost Bat"), frost);
        Assert.DoesNotContain(Label("Blood Rite"), frost);
        // The reply lists the jewel's spell, tier and mods in pick order; the expected text stops
        // before the list closes, so anything after it is not compared.
        Assert.Contains("Item_Jewel_T03 jewel AB_Frost_Spell1_AbilityGroup tier 2 mods[SpellMod_Shared_Cooldown:0.95,SpellMod_Shared_Range:0.95," +
            "SpellMod_Frost_Chill:0.95", run.Reply(901));
    }

    [Fact]
    public void FiltersAreSavedOnTheServerAndComeBackInTheNextGame()
    {
        // Filters are set, then the client leaves and joins again as a second session and reopens
        // the Mirror on the same tab.
        HostRun run = Run("click Armour & jewellery", "click Best only", "click Chest", "/wait 2", "leave", "join", "/wait 3", "mirror", "/wait 3",
            "click Armour & jewellery", "ui");
        string again = Screens(run).Single();
        // Client_2 shows a new client world was made, and the restored Chest filter with Best only
        // off shows the choices came back from the server.
        Assert.Contains("client world Client_2", run.Output);
        Assert.Contains(Label("Shadow Tunic"), again);
        Assert.DoesNotContain(Label("Crown of the Night"), again);
    }

    [Fact]
    public void HoveringATabAChipOrAnItemShowsItsTooltip()
    {
        // Each hover is followed by a short wait so the tooltip appears before the ui print.
        HostRun run = Run("click Armour & jewellery", "hover Weapons", "/wait 0.2", "ui", "hover Best only", "/wait 0.2", "ui",
            "hover Crown of the Night", "/wait 0.2", "ui");
        // The tooltip is printed after the window's controls, so each screen is cut at
        // MirrorTextTooltip to compare its start.
        string[] tips = Screens(run).Select(s => s[s.IndexOf("MirrorTextTooltip")..]).ToArray();
        Assert.StartsWith("MirrorTextTooltip\n    Label \"Weapons\"\n    Label \"Any weapon.", tips[0]);
        Assert.StartsWith("MirrorTextTooltip\n    Label \"Best only\"\n    Label \"Only the highest", tips[1]);
        Assert.StartsWith("MirrorTextTooltip\n    Label \"Crown of the Night\"\n    Label \"Fit for a vampire lord.\"\n", tips[2]);
    }

    [Fact]
    public void FrenchRedrawsTheOpenWindowAndRebuildsTheCatalog()
    {
        // Switching language while the window is open redraws it without reopening it.
        HostRun run = Run("click Armour & jewellery", "lang French", "/wait 1", "ui");
        string french = Screens(run).Single();
        foreach (string text in new[] { "Apparence", "Armures & bijoux", "Meilleurs seulement", "Couronne de la nuit" })
            Assert.Contains(Label(text), french);
        // The catalog rebuild is logged with its language and session.
        Assert.Contains("jewels, 15 mods (French, session 1)", run.Output);
    }
}

/// The rules of the window and the catalog on data built here. In the server collection: the
/// entity store is one, and no server frame may run while these build their world.
[Collection("server")]
public class MirrorRuleTests
{
    [Fact]
    public void ToggleKeepsFourPicksPushingOutTheOldestAndUnpicks()
    {
        // Toggle is private, so it is called by reflection on a list that it changes in place.
        MethodInfo toggle = typeof(client::DraculaTrainingRoom.Client.MirrorWindow).GetMethod("Toggle", BindingFlags.NonPublic | BindingFlags.Static)!;
        List<int> picks = new() { 1, 2, 3 };
        // Trace: adding 4 to {1,2,3} gives four picks. Adding 5 pushes out the oldest, 1, leaving
        // {2,3,4,5}. Adding 3, which is already picked, removes it.
        foreach (int mod in new[] { 4, 5, 3 }) toggle.Invoke(null, new object[] { picks, mod });
        Assert.Equal(new[] { 2, 4, 5 }, picks);
    }

    [Fact]
    public void CatalogRanksGearGroupsSetsByTheirChestMarksBossAmuletsAndScalesBlood()
    {
        // The catalog logs through Plugin.LogInstance, so a manual source is assigned only if none
        // is set.
        client::DraculaTrainingRoom.Client.Plugin.LogInstance ??= new BepInEx.Logging.ManualLogSource("test");
        using World world = new("Client_rules");
        // Catalog finds prefabs through this system's name and GUID dictionaries, which the Prefab
        // helper fills by hand.
        PrefabCollectionSystem prefabs = new();
        world.AddSystem(prefabs);
        EntityManager em = world.EntityManager;
        // GUID counter: each new prefab takes the next integer, starting at 1.
        int next = 1;
        Entity Prefab(string name)
        {
            PrefabGUID guid = new(next++);
            Entity e = em.CreateEntity(ComponentType.ReadWrite<Prefab>());
            em.SetComponentData(e, guid);
            prefabs._SpawnableNameToPrefabGuidDictionary[name] = guid;
            prefabs._PrefabGuidToEntityMap[guid] = e;
            return e;
        }
        PrefabGUID Guid(string name) => prefabs._SpawnableNameToPrefabGuidDictionary[name];
        // Magic sources carry their level as a spell level. Other gear gets an armour level only
        // when the level is above zero, so bags carry none.
        void Gear(string name, EquipmentType type, float level, string set = null)
        {
            Entity e = Prefab(name);
            em.SetComponentData(e, new ItemData { MaxAmount = 1 });
            em.SetComponentData(e, new EquippableData { EquipmentType = type, EquipmentSet = set == null ? default : Guid(set) });
            if (type == EquipmentType.MagicSource) em.SetComponentData(e, new SpellLevelSource { Level = level });
            else if (level > 0) em.SetComponentData(e, new ArmorLevelSource { Level = level });
        }
        // Set prefabs must exist before the gear that names them, because Gear resolves a set name
        // to its GUID.
        Prefab("Set_A");
        Prefab("Set_B");
        Gear("Item_Bag_T05_Silk", EquipmentType.Bag, 0);
        Gear("Item_Bag_T06_Hide", EquipmentType.Bag, 0);
        Gear("Item_Chest_T08_C", EquipmentType.Chest, 80);
        Gear("Item_Gloves_T09_A", EquipmentType.Gloves, 88, "Set_A");
        Gear("Item_Chest_T09_A", EquipmentType.Chest, 88, "Set_A");
        Gear("Item_Boots_T09_B", EquipmentType.Footgear, 88, "Set_B");
        Gear("Item_MagicSource_SoulShard_X", EquipmentType.MagicSource, 60);
        Gear("Item_MagicSource_General_T09", EquipmentType.MagicSource, 88);
        Entity buff = Prefab("Buff_Secondary");
        // A blood type whose secondary buff raises Physical Power by 10.
        em.AddBuffer<ModifyUnitStatBuff_DOTS>(buff).Add(new ModifyUnitStatBuff_DOTS { StatType = UnitStatType.PhysicalPower, Value = 10 });
        em.AddBuffer<SecondaryUnitBloodTypeBuffs>(Prefab("BloodType_Test")).Add(new SecondaryUnitBloodTypeBuffs { Buff = Guid("Buff_Secondary") });

        // Build is an enumerator that works in steps, and draining it runs the whole build.
        for (var build = Catalog.Build(); build.MoveNext();) { }

        // Slots come in a fixed order, chest first and bags last. Within a slot the higher level
        // ranks first: chest 88 above 80, the general magic source above the soul shard, and the
        // two levelless bags T06 before T05.
        Assert.Equal(new[] { "Item_Chest_T09_A", "Item_Chest_T08_C", "Item_Gloves_T09_A", "Item_Boots_T09_B", "Item_MagicSource_General_T09",
            "Item_MagicSource_SoulShard_X", "Item_Bag_T06_Hide", "Item_Bag_T05_Silk" }, Catalog.Gear.Select(g => g.Internal));
        // Only the soul shard is flagged as a boss amulet.
        Assert.Equal("Item_MagicSource_SoulShard_X", Catalog.Gear.Single(g => g.Boss).Internal);
        // Set_B, whose only piece is boots, gets no set entry. Set_A's name loses its underscore,
        // and its pieces list the chest before the gloves.
        var set = Assert.Single(Catalog.Sets);
        Assert.Equal("Set A", set.Name);
        Assert.Equal(new[] { "Item_Chest_T09_A", "Item_Gloves_T09_A" }, set.Pieces.Select(p => p.Internal));
        // The secondary trait scales with quality: 10 Physical Power at 50 reads as 5%.
        Assert.Equal(new[] { "5% Physical Power" }, Catalog.SecondaryTraits(Guid("BloodType_Test").GuidHash, 50));
        // The thresholds step by 30 from 0 through index 3 and hold at 100 from index 4 on.
        Assert.Equal(new[] { 0f, 30, 60, 90, 100, 100 }, Enumerable.Range(0, 6).Select(Catalog.BonusThreshold));
    }
}
