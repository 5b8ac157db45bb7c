// Stand-in for the game client's own data of the seeded prefabs: the names, descriptions
// and blank icons of the Mirror's items and jewels in the managed data registry, the spell mods'
// UI blobs, and their English and French strings in the localisation tables.
using System.Security.Cryptography;
using System.Text;
using ProjectM;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;

namespace DraculaTrainingRoom.Host;

public static class ClientContent
{
    /// Prefab name, English and French name, English and French description.
    static readonly (string Prefab, string En, string Fr, string EnDesc, string FrDesc)[] Items =
    {
        ("Item_Headgear_T08_Tricorn", "Tricorn Hat", "Tricorne", "Worn by the hunters of Dunley.", "Porté par les chasseurs de Dunley."),
        ("Item_Headgear_T09_Crown", "Crown of the Night", "Couronne de la nuit", "Fit for a vampire lord.", "Digne d'un seigneur vampire."),
        ("Item_Chest_T08_Rogue", "Shadow Tunic", "Tunique d'ombre", "Light armour for quick hands.", "Une armure légère pour des mains agiles."),
        ("Item_Chest_T09_Dracula_Rogue", "Dracula's Tunic", "Tunique de Dracula", "Part of Dracula's rogue set.", "Fait partie de l'ensemble de Dracula."),
        ("Item_Gloves_T08_Rogue", "Shadow Gloves", "Gants d'ombre", "Light armour for quick hands.", "Une armure légère pour des mains agiles."),
        ("Item_Gloves_T09_Dracula_Rogue", "Dracula's Gloves", "Gants de Dracula", "Part of Dracula's rogue set.", "Fait partie de l'ensemble de Dracula."),
        ("Item_Legs_T08_Rogue", "Shadow Leggings", "Jambières d'ombre", "Light armour for quick hands.", "Une armure légère pour des mains agiles."),
        ("Item_Legs_T09_Dracula_Rogue", "Dracula's Leggings", "Jambières de Dracula", "Part of Dracula's rogue set.", "Fait partie de l'ensemble de Dracula."),
        ("Item_Boots_T08_Rogue", "Shadow Boots", "Bottes d'ombre", "Light armour for quick hands.", "Une armure légère pour des mains agiles."),
        ("Item_Boots_T09_Dracula_Rogue", "Dracula's Boots", "Bottes de Dracula", "Part of Dracula's rogue set.", "Fait partie de l'ensemble de Dracula."),
        ("Item_Cloak_T08_Crimson", "Crimson Cloak", "Cape écarlate", "A cloak the colour of blood.", "Une cape couleur de sang."),
        ("Item_Cloak_T09_Dracula", "Dracula's Cloak", "Cape de Dracula", "The Count's own cloak.", "La cape du comte lui-même."),
        ("Item_MagicSource_General_T08_Ruby", "Ruby Amulet", "Amulette de rubis", "Raises spell power.", "Augmente la puissance des sorts."),
        ("Item_MagicSource_General_T09_Emerald", "Emerald Amulet", "Amulette d'émeraude", "Raises spell power.", "Augmente la puissance des sorts."),
        ("Item_MagicSource_SoulShard_Dracula", "Soul Shard of Dracula", "Éclat d'âme de Dracula", "Holds a piece of the Count's power.", "Renferme une part du pouvoir du comte."),
        ("Item_Bag_T05_Silk", "Silk Bag", "Sac de soie", "More room in the bags.", "Plus de place dans les sacs."),
        ("Item_Bag_T06_Hide", "Hide Bag", "Sac en peau", "Much more room in the bags.", "Bien plus de place dans les sacs."),
        ("Item_Weapon_Sword_T08", "Dark Silver Sword", "Épée d'argent sombre", "A plain blade.", "Une lame ordinaire."),
        ("Item_Weapon_Sword_Legendary_T08", "Sword of the Night", "Épée de la nuit", "A legendary blade, made with its bonuses.", "Une lame légendaire, forgée avec ses bonus."),
        ("Item_Weapon_Mace_T08", "Dark Silver Mace", "Masse d'argent sombre", "A plain mace.", "Une masse ordinaire."),
        ("Item_Consumable_HealingPotion_T01", "Healing Potion", "Potion de soin", "Heals a little.", "Soigne un peu."),
        ("Item_Consumable_HealingPotion_T02", "Greater Healing Potion", "Potion de soin supérieure", "Heals a lot.", "Soigne beaucoup."),
        ("Item_Consumable_PhysicalPowerPotion_T01", "Potion of Strength", "Potion de force", "More physical power for a while.", "Plus de puissance physique un moment."),
        ("Item_Consumable_PhysicalPowerPotion_T02", "Potion of Rage", "Potion de rage", "Much more physical power for a while.", "Bien plus de puissance physique un moment."),
        ("Item_Consumable_BloodMerlot", "Blood Merlot", "Merlot de sang", "Holds one blood.", "Contient un sang."),
        ("Item_Consumable_MixedBloodMerlot", "Mixed Blood Merlot", "Merlot de sang mêlé", "Holds a blend of two bloods.", "Contient un mélange de deux sangs."),
        ("AB_Blood_BloodRite_AbilityGroup", "Blood Rite", "Rite de sang", "Drains the blood of those around you.", "Draine le sang de ceux qui vous entourent."),
        ("AB_Blood_Spell2_AbilityGroup", "Sanguine Coil", "Spirale sanguine", "A bolt that heals you.", "Un trait qui vous soigne."),
        ("AB_Frost_Spell1_AbilityGroup", "Frost Bat", "Chauve-souris de givre", "A bat of ice that chills.", "Une chauve-souris de glace qui glace."),
    };

    /// Spell mods: prefab name, names, descriptions ("{0}" for the value) and the value from least to most.
    static readonly (string Prefab, string En, string Fr, string EnDesc, string FrDesc, float Min, float Max)[] Mods =
    {
        ("StatMod_PhysicalPower", "Physical Power", "Puissance physique", "+{0}% physical power", "+{0} % de puissance physique", 5, 10),
        ("StatMod_SpellPower", "Spell Power", "Puissance des sorts", "+{0}% spell power", "+{0} % de puissance des sorts", 5, 10),
        ("StatMod_AttackSpeed", "Attack Speed", "Vitesse d'attaque", "+{0}% attack speed", "+{0} % de vitesse d'attaque", 4, 8),
        ("StatMod_CriticalChance", "Critical Chance", "Chance de critique", "+{0}% critical chance", "+{0} % de chance de critique", 5, 10),
        ("StatMod_MovementSpeed", "Movement Speed", "Vitesse de déplacement", "+{0}% movement speed", "+{0} % de vitesse de déplacement", 3, 6),
        ("StatMod_MaxHealth", "Maximum Health", "Santé maximale", "+{0} maximum health", "+{0} de santé maximale", 50, 100),
        ("SpellMod_Weapon_BloodInfusion", "Blood Infusion", "Infusion de sang", "Hits leech {0}% of their damage", "Les coups drainent {0} % des dégâts", 5, 10),
        ("SpellMod_Weapon_FrostInfusion", "Frost Infusion", "Infusion de givre", "Hits chill for {0} s", "Les coups glacent pendant {0} s", 1, 3),
        ("SpellMod_Shared_Cooldown", "Quick Recovery", "Récupération rapide", "Cooldown reduced by {0}%", "Recharge réduite de {0} %", 8, 15),
        ("SpellMod_Shared_Damage", "Empowered", "Renforcé", "+{0}% damage", "+{0} % de dégâts", 10, 20),
        ("SpellMod_Shared_Range", "Long Reach", "Longue portée", "+{0}% range", "+{0} % de portée", 10, 20),
        ("SpellMod_Blood_Leech", "Blood Leech", "Sangsue", "Heals {0}% of the damage dealt", "Soigne de {0} % des dégâts infligés", 10, 20),
        ("SpellMod_Blood_Weaken", "Weakening", "Affaiblissement", "The target deals {0}% less damage", "La cible inflige {0} % de dégâts en moins", 8, 15),
        ("SpellMod_Frost_Chill", "Deep Chill", "Froid profond", "Chills for {0} s", "Glace pendant {0} s", 1, 2),
        ("SpellMod_Frost_Shield", "Frost Shield", "Bouclier de givre", "Shields you for {0} health", "Vous protège de {0} points de santé", 40, 80),
    };

    /// Seeds a new client world's data; the strings join both languages' tables.
    public static void Seed(World world)
    {
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>()._SpawnableNameToPrefabGuidDictionary;
        ManagedDataRegistry registry = world.GetExistingSystemManaged<ManagedDataSystem>().ManagedDataRegistry;
        foreach (var (prefab, en, fr, enDesc, frDesc) in Items)
        {
            LocalizationKey name = Key(prefab + ".name", en, fr), description = Key(prefab + ".desc", enDesc, frDesc);
            // The icon is a blank sprite that carries only a name built from the prefab, where the
            // game's own data holds drawn art for each item and ability.
            UnityEngine.Sprite icon = new() { name = "Icon_" + prefab };
            registry.Add(prefabs[prefab], prefab.StartsWith("AB_")
                ? new ManagedAbilityGroupData { Name = name, Description = new LocalizedDescription { Key = description }, Icon = icon }
                : new ManagedItemData { Name = name, Description = description, Icon = icon });
        }
        var blobs = world.GetExistingSystemManaged<SpellModCollectionSystem_UI>().SpellModCollection.SpellModBlobs;
        foreach (var (prefab, en, fr, enDesc, frDesc, min, max) in Mods)
            blobs[prefabs[prefab]] = BlobAssetReference<SpellModBlob_UI>.Create(new SpellModBlob_UI
            {
                Name = Key(prefab + ".name", en, fr),
                Description = Key(prefab + ".desc", enDesc, frDesc),
                Values = new BlobArray<SpellModBlobValue>(new[] { new SpellModBlobValue { MinValue = min, MaxValue = max } }),
                UIValues = new BlobArray<SpellModBlobValue_UI>(Array.Empty<SpellModBlobValue_UI>()),
            });
    }

    /// A string's key (a stable guid of what it names) in both tables, and in the loaded one.
    static LocalizationKey Key(string what, string english, string french)
    {
        // The key is the MD5 hash of the string's name turned into a guid, so the same name always
        // gives the same key on every seed and every run, rather than a key read from the game's
        // localisation tables.
        AssetGuid key = AssetGuid.FromGuid(new Il2CppSystem.Guid(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(what))).ToString()));
        Localization.Languages["English"][key] = english;
        Localization.Languages["French"][key] = french;
        if (Localization.Languages.TryGetValue(Localization._CurrentLanguage_k__BackingField ?? "", out var current))
            Localization._LocalizedStrings[key] = current[key];
        return new LocalizationKey(key);
    }
}
