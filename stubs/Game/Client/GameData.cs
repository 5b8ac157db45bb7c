// Stand-in for the game's data that the client reads about its prefabs: item levels, weapon types,
// the spell mod tables of legendary weapons and jewels, blood buffs, the managed data registry
// (names, descriptions, icons) and the spell mod blobs of the UI. Plain data; the host seeds it.
using System.Runtime.InteropServices;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace Unity.Entities
{
    /// A read-only struct in unmanaged memory, read by reference.
    public unsafe struct BlobAssetReference<T> where T : unmanaged
    {
        T* data;
        public bool IsCreated => data != null;
        public ref T Value => ref *data;
        public void* GetUnsafePtr() => data;

        public static BlobAssetReference<T> Create(T value)
        {
            BlobAssetReference<T> blob = new() { data = (T*)NativeMemory.Alloc((nuint)sizeof(T)) };
            *blob.data = value;
            return blob;
        }
    }

    /// An array inside a blob, read by reference.
    public unsafe struct BlobArray<T> where T : unmanaged
    {
        T* data;
        int length;

        /// How the host puts an array into a blob.
        public BlobArray(T[] items)
        {
            length = items.Length;
            data = (T*)NativeMemory.Alloc((nuint)(sizeof(T) * Math.Max(1, length)));
            for (int i = 0; i < length; i++) data[i] = items[i];
        }

        public int Length => length;
        public ref T this[int index] => ref data[index];
    }
}

namespace ProjectM
{
    public enum WeaponType { None, Spear, Sword, Scythe, Crossbow, Mace, Slashers, Axes, FishingPole, Rapier, Pistols, GreatSword, Longbow, Whip, Daggers, Claws, TwinBlades }

    /// The gear level an item gives: armour, weapons and amulets each have their own.
    public struct ArmorLevelSource : IComponentData { public float Level; }
    public struct WeaponLevelSource : IComponentData { public float Level; }
    public struct SpellLevelSource : IComponentData { public float Level; }

    /// A legendary weapon: the spell mod tables its stat mods and its infusion are chosen from.
    public struct LegendaryItemTemplate : IComponentData { public PrefabGUID StatModTable; public PrefabGUID InfusionTable; }

    /// On an ability group whose jewel can be made: the spell mod table of the jewel's mods.
    public struct JewelTemplate : IComponentData { public PrefabGUID SpellModTable; }

    /// A spell mod table (a prefab): one of the mods it offers.
    public struct SpellModTableEntry : IBufferElementData { public PrefabGUID SpellMod; }

    public struct JewelCraftingStation : IComponentData { }

    public enum UnitStatType
    {
        PhysicalPower, SpellPower, MaxHealth, MovementSpeed, AttackSpeed, PrimaryAttackSpeed, PhysicalCriticalStrikeChance,
        PhysicalCriticalStrikeDamage, SpellCriticalStrikeChance, SpellCriticalStrikeDamage, PhysicalLifeLeech, SpellLifeLeech,
        DamageReduction, CooldownRecoveryRate, WeaponCooldownRecoveryRate, ResourceYield, BloodDrain,
    }

    /// A stat change of a buff prefab; a blood buff's value is the one at full blood quality, in percent.
    public struct ModifyUnitStatBuff_DOTS : IBufferElementData { public UnitStatType StatType; public float Value; }

    /// The registry of the game's managed data about prefabs (names, descriptions, icons), by guid.
    public sealed class ManagedDataRegistry
    {
        readonly Dictionary<PrefabGUID, List<object>> data = new();

        /// How the host registers a prefab's data.
        public void Add(PrefabGUID guid, object item)
        {
            if (!data.TryGetValue(guid, out List<object> list)) data[guid] = list = new();
            list.Add(item);
        }

        public T GetOrDefault<T>(PrefabGUID guid, T defaultValue) where T : class
            => data.TryGetValue(guid, out List<object> list) ? list.OfType<T>().FirstOrDefault() ?? defaultValue : defaultValue;
    }

    public class ManagedDataSystem : SystemBase
    {
        public ManagedDataRegistry ManagedDataRegistry { get; } = new();
    }

    public sealed class ManagedItemData
    {
        public LocalizationKey Name;
        public LocalizationKey Description;
        public UnityEngine.Sprite Icon;
    }

    public sealed class ManagedBlueprintData
    {
        public LocalizationKey Name;
    }

    public sealed class ManagedAbilityGroupData
    {
        public LocalizationKey Name;
        public LocalizedDescription Description;
        public UnityEngine.Sprite Icon;
    }

    /// A description built against the entity it describes; here its localised text as it stands.
    public sealed class LocalizedDescription
    {
        public LocalizationKey Key;
        public BuiltDescription Build(EntityManager entityManager, Entity entity) => new() { Text = Localization.Get(Key, false) };
    }

    public struct BuiltDescription { public string Text; }

    // ----------------------------------------------------------------- spell mods in the UI

    public class SpellModCollectionSystem_UI : SystemBase
    {
        public SpellModCollection SpellModCollection = new() { SpellModBlobs = new(64, Allocator.Persistent) };
    }

    public struct SpellModCollection { public NativeParallelHashMap<PrefabGUID, BlobAssetReference<SpellModBlob_UI>> SpellModBlobs; }

    public class CurveCollectionSystem : SystemBase
    {
        public CurveCollection CurveCollection;
    }

    /// The game's curves that scale stat mods; here a mod's value is a plain line from its least to its most.
    public struct CurveCollection { }

    /// What the UI knows of a spell mod: its name, its description and its values.
    public struct SpellModBlob_UI
    {
        public LocalizationKey Name;
        public LocalizationKey Description;
        public BlobArray<SpellModBlobValue> Values;
        public BlobArray<SpellModBlobValue_UI> UIValues;

        /// The description at a power, "{0}" in it standing for the first value.
        public BuiltDescription GetBuiltDescription(ref CurveCollection curves, float power, Entity owner, Entity target)
        {
            string text = Localization.Get(Description, false);
            if (Values.Length > 0)
            {
                float value = Values[0].MinValue + (Values[0].MaxValue - Values[0].MinValue) * power;
                text = text.Replace("{0}", value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }
            return new BuiltDescription { Text = text };
        }
    }

    public struct SpellModBlobValue
    {
        public bool IsStatMod;
        public UnitStatType StatType;
        public float MinValue, MaxValue;

        public bool TryGetStatMod(out StatModValue stat)
        {
            stat = new StatModValue { StatType = StatType, MinValue = MinValue, MaxValue = MaxValue };
            return IsStatMod;
        }
    }

    public struct StatModValue
    {
        public UnitStatType StatType;
        public float MinValue, MaxValue;
        /// The value at a power from 0 to 1; caps and curves do not bend it here.
        public float Evaluate(ref VampireAttributeCaps caps, ref CurveCollection curves, float power) => MinValue + (MaxValue - MinValue) * power;
    }

    public struct SpellModBlobValue_UI
    {
        public enum ValueNumericFormat { Number, Percentage, Percentage100 }
        public ValueNumericFormat DisplayFormat;
        public int DisplayDecimals;
    }

    /// The world's vampire attribute caps (their contents are not read here).
    public struct VampireAttributeCaps : IComponentData { public BlobAssetReference<float> Caps; }
}

namespace ProjectM.Shared
{
    /// What a blood type gives as primary blood: its bonuses, in the order their quality unlocks them.
    public struct PrimaryUnitBloodTypeBuffs : IBufferElementData { public PrefabGUID Buff; }
}
