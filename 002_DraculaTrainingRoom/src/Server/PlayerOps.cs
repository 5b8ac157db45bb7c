/*
 * Gathers one-step operations on a player's character and user entities, built on the Ecs helpers
 * and the game's debug event system. BloodSnapshot copies the primary and secondary fields of the
 * Blood component so that RestoreBlood can later put that blood back. The other methods teleport,
 * repair item durability, heal, unlock progression, and report or clear interact ability slots
 * whose state entity is gone; none of them keeps state between calls.
 */
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Server;

internal struct BloodSnapshot
{
    public PrefabGUID Type;
    public float Quality;
    public float Value;
    public PrefabGUID SecondaryType;
    public float SecondaryQuality;
    public byte SecondaryBuffIndex;

    /// <summary>
    /// Takes a copy of the Blood fields at call time; later changes to the character do not alter
    /// it.
    /// </summary>
    public static BloodSnapshot Of(Entity character)
    {
        var blood = Ecs.Read<Blood>(character);
        return new BloodSnapshot
        {
            Type = blood.BloodType,
            Quality = blood.Quality,
            Value = blood.Value,
            SecondaryType = blood.SecondaryBlood.Type,
            SecondaryQuality = blood.SecondaryBlood.Quality,
            SecondaryBuffIndex = blood.SecondaryBlood.BuffIndex
        };
    }

    /// <summary>
    /// Quality prints with no decimals and Value with one, so quality 87.4 and value 5.26 read as
    /// 87% (5.3).
    /// </summary>
    public override string ToString() => $"{Core.Name(Type)} {Quality:F0}% ({Value:F1}) / {Core.Name(SecondaryType)} {SecondaryQuality:F0}% #{SecondaryBuffIndex}";
}

internal static class PlayerOps
{
    public static FromCharacter From(Entity user, Entity character) => new() { User = user, Character = character };

    public static void Teleport(Entity character, float3 pos)
    {
        // Translation and LastTranslation are both set, so the previous and current positions
        // agree at the new point.
        Ecs.Write(character, new Translation { Value = pos });
        Ecs.Write(character, new LastTranslation { Value = pos });
    }

    /// <summary>wears, wields and carries: nothing the player brings in may break</summary>
    public static void RepairAll(Entity character)
    {
        var equipment = new NativeList<Entity>(Allocator.Temp);
        Ecs.Read<Equipment>(character).GetAllEquipmentEntities(equipment, includeVisuals: true);
        foreach (var item in equipment) Repair(item);
        equipment.Dispose();

        if (InventoryUtilities.TryGetInventoryEntity(Core.GameManager, character, out var inventory))
        {
            var buffer = Ecs.Buffer<InventoryBuffer>(inventory);
            // Empty inventory slots pass entities that the existence check in Repair skips.
            for (var i = 0; i < buffer.Length; i++) Repair(buffer[i].ItemEntity._Entity);
        }
    }

    static void Repair(Entity item)
    {
        if (!Ecs.Exists(item) || !Ecs.Has<Durability>(item)) return;
        var durability = Ecs.Read<Durability>(item);
        if (durability.Value >= durability.MaxDurability) return;
        durability.Value = durability.MaxDurability;
        Ecs.Write(item, durability);
    }

    public static void RestoreBlood(Entity user, Entity character, BloodSnapshot s)
    {
        var system = Core.Server.GetExistingSystemManaged<VariousMigratedDebugEventsSystem>();
        // The admin consume-blood event sets type and quality but takes a whole Amount, so Value
        // is rounded up (7.3 becomes 8) and the exact 7.3 is written back after the handler runs.
        var evt = new ConsumeBloodAdminEvent
        {
            PrimaryType = s.Type,
            PrimaryQuality = s.Quality,
            SecondaryType = s.SecondaryType,
            SecondaryQuality = s.SecondaryQuality,
            SecondaryBuffIndex = s.SecondaryBuffIndex,
            Amount = (int)math.ceil(s.Value)
        };
        system.HandleConsumeBloodEvent(evt, From(user, character));

        // Blood is read again after the handler so the handler's other changes survive; only Value
        // is overwritten.
        var blood = Ecs.Read<Blood>(character);
        blood.Value = s.Value;
        Ecs.Write(character, blood);
    }

    public static void HealFull(Entity character)
    {
        var health = Ecs.Read<Health>(character);
        // Current health and maximum recovery health are both raised to MaxHealth.
        health.Value = health.MaxHealth._Value;
        health.MaxRecoveryHealth = health.MaxHealth._Value;
        Ecs.Write(character, health);
    }

    /// <summary>the game's debug unlocks for V Bloods, research and achievements; run once per player at setup</summary>
    public static void UnlockEverything(Entity user, Entity character)
    {
        var from = From(user, character);
        Core.DebugEvents.UnlockAllVBloods(from);
        Core.DebugEvents.UnlockAllResearch(from);
        Core.DebugEvents.CompleteAllAchievements(from);
    }

    /// <summary>
    /// where each interact slot points and whether its state entity exists
    /// </summary>
    public static string InteractSlots(Entity character)
    {
        var slots = Ecs.Buffer<AbilityGroupSlotBuffer>(character);
        var found = new List<string>();
        // Only slots whose base ability group name starts with AB_Interact_ are reported, each as
        // e.g. "#3 <name> slot=ok instance=missing", joined by commas; with no matches the result
        // is an empty string.
        for (var i = 0; i < slots.Length; i++)
        {
            var base_ = Core.Name(slots[i].BaseAbilityGroupOnSlot);
            if (!base_.StartsWith("AB_Interact_")) continue;
            var slot = slots[i].GroupSlotEntity._Entity;
            // A missing slot entity, or one without AbilityGroupSlot, leaves instance as
            // Entity.Null, which prints as missing.
            var instance = Ecs.Exists(slot) && Ecs.Has<AbilityGroupSlot>(slot)
                ? Ecs.Read<AbilityGroupSlot>(slot).StateEntity._Entity
                : Entity.Null;
            found.Add($"#{i} {base_} slot={(Ecs.Exists(slot) ? "ok" : "missing")}"
                + $" instance={(Ecs.Exists(instance) ? Core.Name(Ecs.Guid(instance)) : "missing")}");
        }
        return string.Join(", ", found);
    }

    /// <summary>
    /// Empty every interact slot whose state entity no longer exists.
    /// </summary>
    public static void RepairInteractSlots(Entity character)
    {
        var slots = Ecs.Buffer<AbilityGroupSlotBuffer>(character);
        for (var i = 0; i < slots.Length; i++)
        {
            // Buffer elements are structs: the copy is edited and then assigned back to slots[i]
            // so the change takes effect.
            var slotBuffer = slots[i];
            var base_ = Core.Name(slotBuffer.BaseAbilityGroupOnSlot);
            if (!base_.StartsWith("AB_Interact_")) continue;
            var slot = slotBuffer.GroupSlotEntity._Entity;
            // Interact slots whose state entity still exists are kept; every other interact slot
            // is cleared.
            if (Ecs.Exists(slot) && Ecs.Has<AbilityGroupSlot>(slot)
                && Ecs.Exists(Ecs.Read<AbilityGroupSlot>(slot).StateEntity._Entity)) continue;

            slotBuffer.BaseAbilityGroupOnSlot = default;
            slots[i] = slotBuffer;
            // When the slot entity is gone, only the buffer entry is cleared; otherwise its
            // GroupGuid is zeroed too.
            if (Ecs.Exists(slot) && Ecs.Has<AbilityGroupSlot>(slot))
            {
                var cleared = Ecs.Read<AbilityGroupSlot>(slot);
                cleared.GroupGuid._Value = default;
                Ecs.Write(slot, cleared);
            }
            Core.Log.LogInfo($"dt-arena: freed interact slot {i} ({base_}): its ability no longer existed");
        }
    }
}
