/*
 * Gathers the abilities listed on each prefab whose name ends in SpellSchoolAsset and compares
 * them with the spellbook buffer on a user's progression entity. From that comparison it either
 * reports how many are unlocked or appends the missing ones. A spell counts as unlocked when its
 * ability group hash is in that buffer. The gathered list is deduplicated by ability group, so
 * each group is counted or added only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Server;

/// <summary>
/// Whether a player's spellbook is complete, and unlocking the spells it lacks.
/// </summary>
internal static class SpellSchools
{
    public static List<ProjectM.SpellSchoolAbility> AllSchoolAbilities()
    {
        var found = new List<ProjectM.SpellSchoolAbility>();
        foreach (var kv in Core.AllNames.ToList())
        {
            if (!kv.Value.EndsWith("SpellSchoolAsset")) continue;
            if (!Core.TryPrefab(new Stunlock.Core.PrefabGUID(kv.Key), out var e)) continue;
            if (!Ecs.Has<ProjectM.SpellSchoolAbility>(e)) continue;
            // The linear check keeps the first entry seen for each ability group, including that
            // entry's tier.
            foreach (var a in Ecs.Buffer<ProjectM.SpellSchoolAbility>(e))
                if (!found.Any(x => x.AbilityGroup == a.AbilityGroup)) found.Add(a);
        }
        return found;
    }

    static Entity ProgressionEntity(Entity userEntity)
    {
        return Ecs.Read<ProgressionMapper>(userEntity).ProgressionEntity._Entity;
    }

    static System.Collections.Generic.HashSet<int> Unlocked(Entity userEntity)
    {
        var have = new System.Collections.Generic.HashSet<int>();
        var progression = ProgressionEntity(userEntity);
        // A missing progression entity or spellbook buffer gives an empty set, so Report then
        // lists every spell as missing.
        if (Ecs.Exists(progression) && Ecs.Has<UnlockedSpellBookAbility>(progression))
            foreach (var b in Ecs.Buffer<UnlockedSpellBookAbility>(progression))
                have.Add(b.Ability.GuidHash);
        return have;
    }

    public static void UnlockAll(Entity userEntity, Entity character)
    {
        var progression = ProgressionEntity(userEntity);
        if (!Ecs.Exists(progression) || !Ecs.Has<UnlockedSpellBookAbility>(progression))
        { Core.Log.LogWarning("dt-setup: no spellbook on the progression entity"); return; }
        var have = Unlocked(userEntity);
        // Entries are appended straight into the entity's dynamic buffer, each carrying the
        // ability group and tier from its school entry.
        var buffer = Ecs.Buffer<UnlockedSpellBookAbility>(progression);
        int added = 0;
        foreach (var spec in AllSchoolAbilities())
        {
            // Groups already present are skipped, so a repeated call adds nothing; the log then
            // reports 0.
            if (have.Contains(spec.AbilityGroup.GuidHash)) continue;
            buffer.Add(new UnlockedSpellBookAbility { Ability = spec.AbilityGroup, Tier = spec.Tier });
            added++;
        }
        Core.Log.LogInfo($"dt-setup: unlocked {added} spellbook spells");
    }

    public static string Report(Entity userEntity)
    {
        var all = AllSchoolAbilities().Select(a => a.AbilityGroup).ToList();
        var have = Unlocked(userEntity);
        var missing = all.Where(a => !have.Contains(a.GuidHash)).Select(Core.Name).ToList();
        // At most eight missing names are listed; for example, 30 spells with 12 missing reads
        // "18/30 spellbook spells unlocked; missing" followed by the first 8 names.
        return $"{all.Count - missing.Count}/{all.Count} spellbook spells unlocked" +
               (missing.Count > 0 ? "; missing " + string.Join(",", missing.Take(8)) : "");
    }
}
