/*
 * Looks up buffs on a character by scanning its BuffBuffer for a matching PrefabGUID hash whose
 * buff entity still exists. Removal destroys that buff entity, and application is sent as a debug
 * event on behalf of a user and character.
 */
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace DraculaTrainingRoom.Server;

/// Buff helpers. A buff is removed by destroying its buff entity through DestroyUtility.
internal static class Buffs
{
    public static readonly PrefabGUID CoffinSleeping = new(845443603);

    public static bool TryGet(Entity character, PrefabGUID buff, out Entity buffEntity)
    {
        buffEntity = Entity.Null;
        if (!character.Has<BuffBuffer>())
        {
            return false;
        }
        foreach (BuffBuffer entry in character.Buffer<BuffBuffer>())
        {
            // Entries whose buff entity no longer exists are skipped, and the first live match
            // wins.
            if (entry.PrefabGuid.GuidHash == buff.GuidHash && entry.Entity.Exists())
            {
                buffEntity = entry.Entity;
                return true;
            }
        }
        return false;
    }

    public static bool Has(Entity character, PrefabGUID buff) => TryGet(character, buff, out _);

    public static bool Remove(Entity character, PrefabGUID buff)
    {
        if (!TryGet(character, buff, out Entity entity))
        {
            return false;
        }
        // Only the first matching buff entity is destroyed; false means the buff was not present.
        DestroyUtility.Destroy(Core.EntityManager, entity, DestroyDebugReason.TryRemoveBuff, "", 0);
        return true;
    }

    /// Applies a buff through the debug events system.
    public static void Apply(Entity user, Entity character, PrefabGUID buff)
    {
        // FromCharacter pairs the user entity with the character the buff should land on.
        FromCharacter fromCharacter = new() { User = user, Character = character };
        Core.DebugEvents.ApplyBuff(fromCharacter, new ProjectM.Network.ApplyBuffDebugEvent { BuffPrefabGUID = buff });
    }
}
