/*
 * Serves the Mirror's requests on the server. Register binds each MirrorProtocol message to a
 * handler that reads the request body, acts on the requesting user's character, and returns a
 * success flag and a reply text. Give, Weapon, Jewel and Blood parse the body as integers. Give
 * may also queue an equip event through EquipIfSlotEmpty. The filter handlers read and edit a
 * per-player dictionary kept in ModState.Current.Filters, and saving the state after a set is what
 * keeps the change.
 */
using System.Linq;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DraculaTrainingRoom.Server;

// The Mirror's server side: items, legendary weapons, jewels and blood potions for the player
// who asked, and that player's filters.
internal static class MirrorService {
    /// <summary>
    /// Keeps number parsing and platform-id keys the same whatever the server's culture is.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Only these slot types are filled automatically by Give; any other equippable stays in the
    /// bags.
    /// </summary>
    static readonly EquipmentType[] AutoEquipped = {
        EquipmentType.Weapon, EquipmentType.Headgear, EquipmentType.Chest, EquipmentType.Legs,
        EquipmentType.Footgear, EquipmentType.Cape, EquipmentType.Gloves,
    };

    public static void Register() {
        ServerChannel.Register(MirrorProtocol.Give, Give);
        ServerChannel.Register(MirrorProtocol.Weapon, Weapon);
        ServerChannel.Register(MirrorProtocol.Jewel, Jewel);
        ServerChannel.Register(MirrorProtocol.Blood, Blood);
        // Sends the player's whole filter dictionary as JSON, creating an empty one first if the
        // player has none.
        ServerChannel.Register(MirrorProtocol.FiltersGet, r => (true, System.Text.Json.JsonSerializer.Serialize(FiltersOf(r.User))));
        ServerChannel.Register(MirrorProtocol.FiltersSet, r => {
            // Body: "Boss|value". Value may be empty ("no filter").
            int bar = r.Body.IndexOf('|');
            // A result of -1 (no bar) and a result of 0 (empty boss name) are both rejected, while
            // "Boss|" is accepted and stores an empty value.
            if (bar <= 0)
                return (false, "bad filter");
            // For "Boss|abc" the key is "Boss" and the value is "abc", and a later set for the
            // same boss overwrites it.
            FiltersOf(r.User)[r.Body[..bar]] = r.Body[(bar + 1)..];
            ModState.Current?.Save();
            return (true, "");
        });
    }

    /// <summary>
    /// Keyed by platform id. A missing entry is stored before it is returned, so callers edit the
    /// live dictionary held in the mod state.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, string> FiltersOf(Entity userEntity) {
        var state = ModState.Current;
        var key = Ecs.Read<User>(userEntity).PlatformId.ToString(Inv);
        if (!state.Filters.TryGetValue(key, out var filters))
            state.Filters[key] = filters = new();
        return filters;
    }

    // Request bodies are space-separated integers.
    static int[] Ints(string body) => body.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
        .Select(s => int.Parse(s, Inv)).ToArray();

    static (bool, string) Give(Request r) {
        var v = Ints(r.Body);
        var prefab = new PrefabGUID(v[0]);
        if (!Core.TryPrefab(prefab, out var item) || !Ecs.Has<ItemData>(item))
            return (false, "not an item");
        // The amount is never below 1: the bodies "123", "123 0" and "123 -4" all give one item.
        var amount = System.Math.Max(1, v.Length > 1 ? v[1] : 1);

        // Items go in the bags, not on the ground.
        var add = Core.GameManager.TryAddInventoryItem(r.Character, prefab, amount);
        Core.Log.LogInfo($"dt-mirror: gave {amount} x {Core.Name(prefab)} ({add.Result})");
        // A failed add returns here, so no equip is attempted.
        if (add.Result != AddItemResult.Success)
            return (false, "inventory full");

        // Armor or a weapon goes onto the body when its slot is empty.
        var equipped = EquipIfSlotEmpty(r.Character, item, add.Slot);
        return (true, Core.Name(prefab) + (equipped ? " equipped" : ""));
    }

    static bool EquipIfSlotEmpty(Entity character, Entity prefab, int inventorySlot) {
        // A negative slot or a prefab without EquippableData means there is nothing to equip.
        if (inventorySlot < 0 || !Ecs.Has<EquippableData>(prefab))
            return false;
        var slot = Ecs.Read<EquippableData>(prefab).EquipmentType;
        // Equips only when the slot type is listed in AutoEquipped and the character has nothing
        // in that slot yet.
        if (System.Array.IndexOf(AutoEquipped, slot) < 0 || Ecs.Read<Equipment>(character).IsEquipped(slot))
            return false;
        var em = Core.EntityManager;
        // The entity is built in the shape of a received network event, so the game's own event
        // processing performs the equip later. A true result therefore means the event was queued.
        var evt = em.CreateEntity(
            ComponentType.ReadWrite<FromCharacter>(), ComponentType.ReadWrite<ReceiveNetworkEventTag>(),
            ComponentType.ReadWrite<NetworkEventType>(), ComponentType.ReadWrite<EquipItemEvent>());
        Ecs.Write(evt, new FromCharacter { User = Ecs.Read<PlayerCharacter>(character).UserEntity, Character = character });
        Ecs.Write(evt, new NetworkEventType { IsAdminEvent = false, IsDebugEvent = false, EventId = 0 });
        Ecs.Write(evt, new EquipItemEvent { SlotIndex = inventorySlot, IsCosmetic = false });
        Core.Log.LogInfo($"dt-mirror: equipping inventory slot {inventorySlot} ({slot})");
        return true;
    }

    static (bool, string) Weapon(Request r) {
        var v = Ints(r.Body);
        // Expects 11 integers. Powers arrive in thousandths, so 750 becomes 0.75.
        var ev = new CreateLegendaryWeaponDebugEvent {
            WeaponPrefabGuid = new PrefabGUID(v[0]),
            Tier = v[1],
            InfuseSpellMod = new PrefabGUID(v[2]),
            StatMod1 = new PrefabGUID(v[3]),
            StatMod1Power = v[4] / 1000f,
            StatMod2 = new PrefabGUID(v[5]),
            StatMod2Power = v[6] / 1000f,
            StatMod3 = new PrefabGUID(v[7]),
            StatMod3Power = v[8] / 1000f,
            StatMod4 = new PrefabGUID(v[9]),
            StatMod4Power = v[10] / 1000f,
        };
        // The weapon is created through the debug-event path under the requesting user's index.
        Core.DebugEvents.CreateLegendaryWeaponEvent(Ecs.Read<User>(r.User).Index, ref ev);
        Core.Log.LogInfo($"dt-mirror: weapon {Core.Name(ev.WeaponPrefabGuid)} tier {ev.Tier} infuse {Core.Name(ev.InfuseSpellMod)} " +
            $"mods {Core.Name(ev.StatMod1)} {Core.Name(ev.StatMod2)} {Core.Name(ev.StatMod3)} {Core.Name(ev.StatMod4)}");
        return (true, Core.Name(ev.WeaponPrefabGuid));
    }

    static (bool, string) Jewel(Request r) {
        var v = Ints(r.Body);
        // Expects 10 integers, with the same thousandths scaling as weapons. Equip is false, so
        // the jewel is not socketed.
        var ev = new CreateJewelDebugEventV2 {
            AbilityPrefabGuid = new PrefabGUID(v[0]),
            Tier = v[1],
            SpellMod1 = new PrefabGUID(v[2]), SpellMod1Power = v[3] / 1000f,
            SpellMod2 = new PrefabGUID(v[4]), SpellMod2Power = v[5] / 1000f,
            SpellMod3 = new PrefabGUID(v[6]), SpellMod3Power = v[7] / 1000f,
            SpellMod4 = new PrefabGUID(v[8]), SpellMod4Power = v[9] / 1000f,
            Equip = false,
        };
        Core.DebugEvents.CreateJewelEvent(Ecs.Read<User>(r.User).Index, ref ev);
        Core.Log.LogInfo($"dt-mirror: jewel {Core.Name(ev.AbilityPrefabGuid)} tier {ev.Tier}");
        return (true, Core.Name(ev.AbilityPrefabGuid));
    }

    static (bool, string) Blood(Request r) {
        var v = Ints(r.Body);
        var type = new PrefabGUID(v[0]);
        // The potion's blood is written onto the freshly added item.
        var item = Core.GameManager.TryAddInventoryItem(r.Character, type, 1).NewEntity;
        if (!Ecs.Exists(item) || !Ecs.Has<StoredBlood>(item))
            return (false, "inventory full");
        var blood = new StoredBlood {
            PrimaryBloodType = new PrefabGUID(v[1]),
            BloodQuality = System.Math.Clamp(v[2], 0, 100),
        };
        // A secondary blood is set only when a fourth non-zero value is sent, and then values five
        // and six must also be present.
        if (v.Length > 3 && v[3] != 0) {
            var secondary = new PrefabGUID(v[3]);
            var quality = System.Math.Clamp(v[4], 0, 100);
            // The band follows the secondary quality, clamped to the blend buffs the blood type has.
            var blendBuffs = Core.TryPrefab(secondary, out var prefab) && Ecs.Has<ProjectM.Shared.SecondaryUnitBloodTypeBuffs>(prefab)
                ? Ecs.Buffer<ProjectM.Shared.SecondaryUnitBloodTypeBuffs>(prefab).Length : 3;
            var bands = System.Math.Min(blendBuffs, 3) - 1;
            // Example: with 2 blend buffs, bands is 1, and quality 75 picks 2, which is capped to
            // 1. The Max(0, band) below stops a type with no blend buffs from giving a range of 0
            // to -1.
            var band = System.Math.Min(bands, quality >= 60 ? 2 : quality >= 30 ? 1 : 0);
            blood.SecondaryBlood = new ProjectM.Shared.SecondaryBloodData {
                Type = secondary,
                Quality = quality,
                BuffIndex = (byte)System.Math.Clamp(v[5], 0, System.Math.Max(0, band)),
            };
        }
        Ecs.Write(item, blood);
        Core.Log.LogInfo($"dt-mirror: blood potion {Core.Name(blood.PrimaryBloodType)} {blood.BloodQuality}% / {Core.Name(blood.SecondaryBlood.Type)}");
        return (true, Core.Name(type));
    }
}
