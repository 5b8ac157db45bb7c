using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Shared;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Server;

// The creature the room revolves around. The vanilla throne's Script_Dracula_SpawnerData
// keeps the Entity of his body; we use it.
internal static class Dracula {
    /// <summary>
    /// Queries are built on first use and then cached; a default EntityQuery marks one not built
    /// yet.
    /// </summary>
    static EntityQuery vbloods;
    static EntityQuery thrones;

    /// <summary>
    /// Every VBlood unit whose prefab name contains "Dracula", disabled ones included, alive or
    /// dead.
    /// </summary>
    static System.Collections.Generic.List<Entity> All() {
        if (vbloods == default)
            vbloods = Ecs.Query(EntityQueryOptions.IncludeDisabled, new[] { typeof(VBloodUnit), typeof(Translation) });

        var found = new System.Collections.Generic.List<Entity>();
        foreach (var entity in Ecs.ToList(vbloods))
            if (Core.Name(Ecs.Guid(entity)).Contains("Dracula"))
                found.Add(entity);
        return found;
    }

    // The vanilla throne: the Script_Dracula_SpawnerData inside the throne room.
    static Entity Throne() {
        if (thrones == default)
            thrones = Ecs.Query(EntityQueryOptions.IncludeDisabled, new[] { typeof(Script_Dracula_SpawnerData), typeof(Translation) });

        // Only the spawner inside the throne room counts; the first match wins, and Entity.Null
        // means none is loaded.
        foreach (var entity in Ecs.ToList(thrones))
            if (Layout.InThroneRoom(Ecs.Read<Translation>(entity).Value))
                return entity;
        return Entity.Null;
    }

    public static Entity Find() {
        var throne = Throne();
        if (Ecs.Exists(throne)) {
            var body = Ecs.Read<Script_Dracula_SpawnerData>(throne).DraculaInstance;
            if (Ecs.Exists(body))
                return body;
        }

        // No throne spawner, or he has not risen yet. Prefer a live one; keep a corpse as a
        // last resort.
        var corpse = Entity.Null;
        // A live body returns at once; a corpse is only remembered, so the last corpse seen is
        // returned when none is alive.
        foreach (var entity in All()) {
            if (!Ecs.Read<Health>(entity).IsDead)
                return entity;
            corpse = entity;
        }
        return corpse;
    }

    /// <summary>
    /// Keeps only the throne's own Dracula, refills him to full health, and tells the throne to
    /// respawn him when he is missing or dead.
    /// </summary>
    public static void Reset() {
        var throne = Throne();
        if (!Ecs.Exists(throne)) {
            Core.Log.LogInfo("dt-dracula: the throne room is not loaded yet");
            return;
        }

        var spawner = Ecs.Read<Script_Dracula_SpawnerData>(throne);
        var keep = spawner.DraculaInstance;
        var oldState = spawner.State;

        // Exactly one Dracula in the room: the throne's. Anything else is removed with a real
        // destroy, not a death.
        foreach (var entity in All()) {
            // The throne's body survives even when dead; the respawn state below replaces it.
            if (entity == keep)
                continue;
            Core.Log.LogInfo($"dt-dracula: removing a Dracula the throne does not own ({(Ecs.Read<Health>(entity).IsDead ? "corpse" : "alive")})");
            DestroyUtility.Destroy(Core.EntityManager, entity);
        }

        var alive = Ecs.Exists(keep) && !Ecs.Read<Health>(keep).IsDead;
        if (alive) {
            var health = Ecs.Read<Health>(keep);
            // Health is written only when below maximum, so a full Dracula's component stays
            // untouched.
            if (health.Value < health.MaxHealth._Value) {
                health.Value = health.MaxHealth._Value;
                Ecs.Write(keep, health);
            }
        }

        // A living Dracula keeps the throne's state; a missing or dead one is set to Respawning.
        if (!alive) {
            spawner.State = Script_Dracula_SpawnerData.DraculaState.Respawning;
            Ecs.Write(throne, spawner);
        }
        Core.Log.LogInfo(alive ? $"dt-dracula: ready on his throne (was {oldState})" : "dt-dracula: the throne will seat a new Dracula");
    }

    public static string State() {
        var dracula = Find();
        if (!Ecs.Exists(dracula))
            return "{\"found\":false}";

        var health = Ecs.Read<Health>(dracula);
        var position = Ecs.Read<Translation>(dracula).Value;
        var buffs = new System.Collections.Generic.List<string>();
        foreach (var buff in Ecs.Buffer<BuffBuffer>(dracula))
            buffs.Add(Core.Name(buff.PrefabGuid));

        var throne = Throne();
        var state = Ecs.Exists(throne) ? Ecs.Read<Script_Dracula_SpawnerData>(throne).State.ToString() : "none";

        // Invariant formatting keeps the JSON numbers with a dot decimal separator whatever the
        // server culture. Buff names are joined into one string, not a JSON array.
        return System.FormattableString.Invariant(
            $"{{\"found\":true,\"count\":{All().Count},\"throne\":\"{state}\",\"health\":[{health.Value},{health.MaxHealth._Value}],\"dead\":{(health.IsDead ? "true" : "false")},\"pos\":[{position.x},{position.y},{position.z}],\"buffs\":\"{string.Join(",", buffs)}\"}}");
    }
}
