using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Scripting;
using Stunlock.Core;
using UnityEngine;

namespace DraculaTrainingRoom.Client;

// A piece of gear from the game's data, with the game's own numbers.
sealed class CatalogItem
{
    public int Guid;
    public string Internal = null!;
    public string Name = null!;
    public Sprite? Icon;
    public float Level;
    public int Tier, MaxStack;
    public GearSlot Slot;
    public WeaponType Weapon;           // None for armour
    public string Family = null!;
    public string? Set;
    public int EquipmentSet;
    public bool Boss;
    /// <summary>
    /// These default to empty arrays, so they are never null.
    /// </summary>
    public int[] StatMods = Array.Empty<int>();
    public int[] Infusions = Array.Empty<int>();

    /// <summary>
    /// Only stat mods count as bonuses. An item with infusions alone reports false.
    /// </summary>
    public bool HasBonuses => StatMods.Length > 0;
}

sealed class GearSet
{
    public string Key = null!;
    public string Name = null!;
    public Sprite? Icon;
    public float Level;
    /// <summary>
    /// This stays null when no chest piece is recorded for the set.
    /// </summary>
    public CatalogItem? Chest;
    public bool NamedByGame;
    /// <summary>
    /// The list is readonly, so the set keeps one list that is filled in place.
    /// </summary>
    public readonly List<CatalogItem> Pieces = new();
}

// A jewel ability with its school and mods.
sealed class JewelAbility
{
    public int Guid;
    public string Internal = null!;
    public string Name = null!;
    public Sprite? Icon;
    public string School = null!;
    public int[] Mods = Array.Empty<int>();
}
// A blood type.
sealed class BloodTypeEntry
{
    public int Guid;
    public string Internal = null!;
    public string Name = null!;
    public Sprite? Icon;
}
