/*
 * Gives the client's fixed phrases in English or French, chosen from the game's current language.
 * Phrases are looked up by key in one static table of English and French pairs. T picks the
 * language on every call, so a language change in the game takes effect the next time a phrase is
 * read. FrenchText and EnglishText ignore the setting and always give one language. Every lookup
 * gives back the key itself when the key is missing, so a misspelled key appears on screen as the
 * key text instead of failing.
 */
using System;
using System.Collections.Generic;
using Stunlock.Localization;

namespace DraculaTrainingRoom.Client;

// The few client-side phrases, in English and French like the rest of the mod.
internal static class Lang
{
  /// <summary>
  /// Reads the localization backing field directly rather than through a property. A null value, or
  /// any exception while reading, gives "", and the "" then selects English.
  /// </summary>
  public static string Current
  {
    get
    {
      // The catch covers a failed read of the field, so callers never see an exception from
      // Current and can call it from UI code at any time.
      try { return Localization._CurrentLanguage_k__BackingField ?? ""; }
      catch { return ""; }
    }
  }

  /// <summary>
  /// Case-insensitive substring test: any language name containing "french" in any case gives true.
  /// The "" from a failed read gives false, so English is the default whenever the language cannot
  /// be read.
  /// </summary>
  public static bool French
    => Current.IndexOf("french", StringComparison.OrdinalIgnoreCase) >= 0;

  /// <summary>
  /// Ordinal comparison that ignores case: "Gear" and "gear" are equal, two nulls are equal, and
  /// null never equals "".
  /// </summary>
  public static bool Same(string a, string b)
    => String.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// T("tab.gear") gives "Armour &amp; jewellery", or "Armures &amp; bijoux" when French is true;
  /// T("nope") gives "nope". Keys use the dictionary's default comparer, so they are
  /// case-sensitive: "Tab.gear" is not found and comes back unchanged. Entries such as
  /// "trait.locked" hold a {0} placeholder, which T returns unfilled; the caller must format it,
  /// e.g. with 90, to get "Needs an infusion of at least 90 % quality."
  /// </summary>
  public static string T(string key)
  {
    // French is read again here on each call rather than cached, so each call follows the game's
    // current language.
    if (!strings.TryGetValue(key, out var t)) return key;
    return French ? t.French : t.English;
  }

  /// <summary>
  /// Always French, whatever the game's language, with the same fallback: an unknown key comes back
  /// as the key.
  /// </summary>
  public static string FrenchText(string key)
    => strings.TryGetValue(key, out var t) ? t.French : key;

  /// <summary>
  /// Always English, for callers that need the English text whatever the game's language; an
  /// unknown key also comes back unchanged.
  /// </summary>
  public static string EnglishText(string key)
    => strings.TryGetValue(key, out var t) ? t.English : key;

  // Tooltips: what each control is for, never something obvious like the
  // quantity box saying how many items to get.
  private static readonly Dictionary<string, (string English, string French)> strings = new()
  {
    ["tab.appearance"]   = ("Appearance", "Apparence"),
    ["tab.gear"]         = ("Armour & jewellery", "Armures & bijoux"),
    ["tab.weapons"]      = ("Weapons", "Armes"),
    ["tab.consumables"]  = ("Consumables", "Consommables"),
    ["tab.blood"]        = ("Blood potions", "Potions de sang"),
    ["tab.jewels"]       = ("Jewels", "Joyaux"),
    ["all"]              = ("All", "Tout"),
    ["best"]             = ("Best only", "Meilleurs seulement"),
    ["quantity"]         = ("Quantity", "Quantité"),
    ["stack"]            = ("Stack", "Pile"),
    ["tier"]             = ("Tier", "Rang"),
    ["power"]            = ("Effect", "Effet"),
    ["quality"]          = ("Quality", "Qualité"),
    ["primary"]          = ("Primary blood", "Sang principal"),
    ["secondary"]        = ("Blood infusion", "Infusion de sang"),
    ["none"]             = ("None", "Aucun"),
    ["trait"]            = ("Secondary trait", "Trait secondaire"),
    ["create"]           = ("Create", "Créer"),
    ["infusion"]         = ("Infusion", "Infusion"),
    ["bonuses"]          = ("Bonuses (up to 4)", "Bonus (jusqu'à 4)"),
    ["mods"]             = ("Modifiers (up to 4)", "Modificateurs (jusqu'à 4)"),
    ["pick.weapon"]      = ("Pick a weapon. Weapons without bonuses go straight to your inventory.", "Choisissez une arme. Les armes sans bonus vont directement dans l'inventaire."),
    ["pick.jewel"]       = ("Pick a spell.", "Choisissez un sort."),
    ["received"]         = ("Received", "Reçu"),
    ["failed"]           = ("Failed", "Échec"),
    ["loading"]          = ("Reading the game data…", "Lecture des données du jeu…"),
    ["slot.Headgear"]    = ("Headgear", "Couvre-chefs"),
    ["slot.Chest"]       = ("Chest", "Torse"),
    ["slot.Gloves"]      = ("Gloves", "Gants"),
    ["slot.Legs"]        = ("Legs", "Jambes"),
    ["slot.Footgear"]    = ("Boots", "Bottes"),
    ["slot.Cloak"]       = ("Cloaks", "Capes"),
    ["slot.Jewelry"]     = ("Amulets", "Amulettes"),
    ["slot.Bag"]         = ("Bags", "Sacs"),
    ["devourer.name"]    = ("The Instant Devourer", "The Instant Devourer"),
    ["devourer.desc"]    = ("Destroys whatever it is given, one item per second. Nothing comes back.", "Détruit tout ce qu'on lui donne, un objet par seconde. Rien n'est rendu."),
    ["devourer.status"]  = ("Instant: 1 item per second", "Instantané : 1 objet par seconde"),
    ["mirror.name"]      = ("Tchern's Mirror", "Tchern's Mirror"),
    ["portal.name"]      = ("Return portal", "Portail de retour"),
    ["slot.Sets"]        = ("Sets", "Ensembles"),
    ["pieces"]           = ("pieces", "pièces"),
    ["boss"]             = ("Boss amulet", "Amulette de boss"),
    ["preview"]          = ("What you will get", "Ce que vous obtiendrez"),
    ["hint.equip"]       = ("Armour, cloaks, amulets and bags go to their slot when it is empty, else to the inventory.", "Armures, capes, amulettes et sacs vont dans leur emplacement s'il est vide, sinon dans l'inventaire."),
    ["tip.tab.appearance"] = ("Change your vampire's look, as with the 'Omen' Standing Mirror.", "Changer l'apparence du vampire, comme avec le miroir sur pied « présage »."),
    ["tip.tab.gear"]       = ("Any armour piece, armour set, cloak, hat, amulet (boss amulets included) or bag.", "N'importe quelle pièce ou ensemble d'armure, cape, chapeau, amulette (amulettes de boss comprises) ou sac."),
    ["tip.tab.weapons"]    = ("Any weapon. Legendary and artifact weapons: pick their infusion and bonuses.", "N'importe quelle arme. Armes légendaires et artefacts : choisissez l'infusion et les bonus."),
    ["tip.tab.consumables"] = ("Any consumable: potions, elixirs, coatings, food...", "N'importe quel consommable : potions, élixirs, enduits, nourriture..."),
    ["tip.tab.blood"]      = ("Blood conversion potions, plain or mixed. Drinking one gives you that blood.", "Potions de conversion sanguine, simples ou mixées. En boire une vous donne ce sang."),
    ["tip.tab.jewels"]     = ("A jewel for any spell, with the modifiers you choose.", "Un joyau pour n'importe quel sort, avec les modificateurs de votre choix."),
    ["tip.sets"]           = ("Whole armour sets: one click gives the chest, gloves, legs and boots.", "Ensembles d'armure complets : un clic donne le torse, les gants, les jambes et les bottes."),
    ["tip.best.gear"]      = ("Only the highest gear level of each slot (boss amulets are always listed).", "Seulement le plus haut niveau d'équipement de chaque emplacement (les amulettes de boss sont toujours listées)."),
    ["tip.best.weapons"]   = ("Only the highest level of each weapon type.", "Seulement le plus haut niveau de chaque type d'arme."),
    ["tip.best.consumables"] = ("Only the best tier of each consumable.", "Seulement le meilleur rang de chaque consommable."),
    ["tip.power"]          = ("How strong the modifiers are: 100 % is the best roll the game can give. Hover a modifier to read its value.", "Force des modificateurs : 100 % est le meilleur tirage possible. Survolez un modificateur pour lire sa valeur."),
    ["tip.tier.weapon"]    = ("The weapon's tier: higher tiers raise the bonuses.", "Le rang de l'arme : un rang plus élevé augmente les bonus."),
    ["tip.tier.jewel"]     = ("The jewel's tier: tier 4 is the best.", "Le rang du joyau : le rang 4 est le meilleur."),
    ["tip.quality"]        = ("Blood quality: 100 % unlocks every bonus of the blood type.", "Qualité du sang : 100 % débloque tous les bonus du type de sang."),
    ["tip.quality.secondary"] = ("Quality of the secondary blood: the strength of the trait it brings.", "Qualité du sang secondaire : la force du trait qu'il apporte."),
    ["tip.trait"]          = ("The trait of the blood infusion that the mixed potion keeps.", "Le trait de l'infusion de sang que garde la potion mixée."),
    ["trait.short"]        = ("Trait", "Trait"),
    ["trait.locked"]       = ("Needs an infusion of at least {0} % quality.", "Demande une infusion d'au moins {0} % de qualité."),
    ["infusion.bonus"]     = ("Infusion bonus:", "Bonus d'infusion :"),
    ["tip.infusion.bonus"] = ("Not chosen: added on top of the trait when the infusion's quality is 90 % or more.", "Pas à choisir : il s'ajoute au trait quand la qualité de l'infusion atteint 90 %."),
    ["blood.desc"]         = ("As with the Blood Homogenizer: the primary blood keeps all its benefits and quality, the blood infusion adds one chosen trait. Its quality decides the traits on offer, and from 90 % its infusion bonus. Potions are made here, no ingredients needed.",
                              "Comme avec l'homogénéisateur de sang : le sang principal garde tous ses bienfaits et sa qualité, l'infusion de sang ajoute un trait choisi. Sa qualité décide des traits proposés et, dès 90 %, de son bonus d'infusion. Les potions sont créées ici, sans ingrédients."),
    ["tip.quantity"]       = ("How many to receive per click.", "Combien en recevoir par clic."),
  };
}
