/*
 * Watches every connected player's character ten times a second and keeps a per-player track of
 * which zone they were last in. Stepping from the balcony into the arena stores a blood snapshot;
 * defeat, leaving the arena, or a first sighting away from the balcony starts a reset coroutine.
 * That coroutine respawns a dead character, then repeatedly heals, strips fight buffs and
 * teleports until the character rests on the balcony spawn, then restores the saved blood and
 * calls Dracula.Reset. The Resetting flag shared by the track makes Update and RequestReset ignore
 * a player while their reset runs.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DraculaTrainingRoom.Server;

/// The combat pocket. Entering the arena from the balcony banks the player's blood; defeat or leaving
/// restores it and returns them to the balcony, healed and cleared of fight buffs.
internal static class Arena
{
    public static PrefabGUID WoundedBuff;

    static EntityQuery users;
    /// <summary>
    /// Keyed by PlatformId, so a player's track, including an unrestored blood snapshot, survives a
    /// new character entity or a reconnect.
    /// </summary>
    static readonly Dictionary<ulong, Track> tracks = new();

    sealed class Track
    {
        public Layout.Zone Zone;
        public BloodSnapshot? Blood;
        public bool Resetting;
    }

    public static void Start()
    {
        WoundedBuff = Core.GuidByName("Buff_General_Vampire_Wounded_Buff");
        users = Ecs.Query(EntityQueryOptions.Default, typeof(User));
        Scheduler.Start(Loop(), "arena");
    }

    static IEnumerator Loop()
    {
        while (true)
        {
            yield return new Wait(0.1f);
            // ToList takes a snapshot, so resets started during this pass do not disturb the
            // iteration; an exception for one player is logged and the others still update.
            foreach (Entity userEntity in users.ToList())
            {
                User user = userEntity.Read<User>();
                if (!user.IsConnected)
                {
                    continue;
                }
                Entity character = user.LocalCharacter._Entity;
                if (!character.Exists() || !character.Has<Translation>())
                {
                    continue;
                }
                try
                {
                    Update(userEntity, user, character);
                }
                catch (System.Exception ex)
                {
                    Core.Log.LogError($"arena update failed: {ex}");
                }
            }
        }
    }

    static void Update(Entity userEntity, User user, Entity c)
    {
        // The first sighting of a player creates the track and is the only time interact slots are
        // repaired; EnsureSetUp runs on every pass.
        bool first = !tracks.TryGetValue(user.PlatformId, out Track? t);
        if (first)
        {
            tracks[user.PlatformId] = t = new Track();
        }

        PlayerSetup.EnsureSetUp(userEntity, user, c);
        if (first)
        {
            PlayerOps.RepairInteractSlots(c);
        }

        // While a reset coroutine owns this player, zone and defeat checks are skipped entirely.
        if (t!.Resetting)
        {
            return;
        }

        if (first && !Layout.OnBalcony(c.Read<Translation>().Value))
        {
            // Continuous protection: do not wait for an edge crossing. Someone who joins away from the
            // balcony is returned and gets their blood back.
            Reset(userEntity, c, t, "joined away from the balcony");
            return;
        }

        float3 pos = c.Read<Translation>().Value;
        Layout.Zone zone = Layout.Classify(pos);
        // Example: a player tracked in the arena who is classified as balcony but still stands at
        // x >= BalconyEdgeX stays in the arena, so hovering at the front gate does not trigger a
        // reset.
        if (zone == Layout.Zone.Balcony && t.Zone == Layout.Zone.Arena && pos.x >= Layout.BalconyEdgeX)
        {
            zone = Layout.Zone.Arena; // small leave-slack back through the front gate
        }

        // Defeat is checked before the zone comparison, so a downed player is reset even if they
        // never changed zone.
        bool down = Buffs.Has(c, WoundedBuff) || c.Read<Health>().IsDead;
        if (down)
        {
            Reset(userEntity, c, t, "defeated");
            return;
        }

        if (zone == t.Zone)
        {
            return;
        }

        // Only the balcony-to-arena step records blood; any other zone change, including into
        // Elsewhere, goes to a reset.
        if (t.Zone == Layout.Zone.Balcony && zone == Layout.Zone.Arena)
        {
            t.Blood = BloodSnapshot.Of(c);
            t.Zone = zone;
            Core.Log.LogInfo($"dt-arena: {user.CharacterName} entered the arena with {t.Blood}");
            ServerChannel.Push(userEntity, "arena", "enter");
        }
        else
        {
            Reset(userEntity, c, t, zone == Layout.Zone.Elsewhere ? "left the Shadow Realm" : "left the arena");
        }
    }

    /// Brings a character back to the balcony now, unless a reset is already running for them.
    public static void RequestReset(Entity character, string reason)
    {
        // Without a PlayerCharacter the owning user cannot be found, so the request is ignored; a
        // player not yet seen by the loop gets a track here.
        if (!character.Exists() || !character.Has<PlayerCharacter>())
        {
            return;
        }
        Entity userEntity = character.Read<PlayerCharacter>().UserEntity;
        User user = userEntity.Read<User>();
        if (!tracks.TryGetValue(user.PlatformId, out Track? t))
        {
            tracks[user.PlatformId] = t = new Track();
        }

        if (!t.Resetting)
        {
            Reset(userEntity, character, t, reason);
        }
    }

    /// <summary>
    /// Resetting is set before scheduling, so calls made before the routine's first Tick do not
    /// start a second reset.
    /// </summary>
    static void Reset(Entity userEntity, Entity c, Track t, string reason)
    {
        t.Resetting = true;
        Scheduler.Start(ResetRoutine(userEntity, c, t, reason), "reset");
    }

    /// Respawns if dead. Then keeps clearing Wounded and fight buffs, healing, and teleporting to the
    /// balcony until the character stays there; finally repairs, restores blood and resets Dracula.
    static IEnumerator ResetRoutine(Entity userEntity, Entity c, Track t, string reason)
    {
        // One deadline of 5 seconds from t0 covers both the respawn wait and the settle loop
        // together.
        float t0 = Time.realtimeSinceStartup;

        if (c.Read<Health>().IsDead)
        {
            ServerBootstrapSystem bootstrap = Core.Server.GetExistingSystemManaged<ServerBootstrapSystem>();
            EntityCommandBuffer ecb = Core.Server.GetExistingSystemManaged<EndSimulationEntityCommandBufferSystem>().CreateCommandBuffer();
            // The respawn goes through the end-of-simulation command buffer, so the new or revived
            // character appears only after a later frame.
            bootstrap.RespawnCharacter(ecb, userEntity, new(Layout.BalconySpawn), c, Entity.Null, -1);
            Entity dead = c;
            while (Time.realtimeSinceStartup - t0 < 5f)
            {
                yield return new Wait(0.1f);
                Entity alive = userEntity.Read<User>().LocalCharacter._Entity;
                // Accepts the user's current LocalCharacter once it exists and is either a
                // different entity or the same entity no longer dead; after 5 seconds the old
                // entity is kept and the log reports FAILED.
                if (alive.Exists() && !(alive == dead && alive.Read<Health>().IsDead))
                {
                    c = alive;
                    break;
                }
            }
            Core.Log.LogInfo($"dt-arena: respawned dead character ({(c.Read<Health>().IsDead ? "FAILED" : "ok")})");
        }

        // Needs five consecutive settled checks 0.1 s apart, about half a second, before
        // finishing; any unsettled check restarts the count and teleports again.
        int stable = 0;
        while (stable < 5 && Time.realtimeSinceStartup - t0 < 5f)
        {
            // If the character vanishes, the routine stops with blood and zone left as they were,
            // only clearing Resetting so the player can be handled again.
            if (!c.Exists())
            {
                t.Resetting = false;
                yield break;
            }
            bool buffedDown = Buffs.Remove(c, WoundedBuff);
            RemoveFightBuffs(c);
            PlayerOps.HealFull(c);

            float3 p = c.Read<Translation>().Value;
            // A check counts as settled only if no Wounded buff had to be removed in it, the
            // character is on the balcony, and it is within 2 units horizontally of the spawn
            // point.
            bool settled = !buffedDown && Layout.OnBalcony(p) && math.distance(p.xz, Layout.BalconySpawn.xz) < 2f;
            if (settled)
            {
                stable++;
            }
            else
            {
                stable = 0;
                PlayerOps.Teleport(c, Layout.BalconySpawn);
            }
            yield return new Wait(0.1f);
        }

        // Reached after either five settled checks or the 5 s deadline, so repair and blood
        // restore happen in both cases.
        PlayerOps.RepairAll(c);
        if (t.Blood.HasValue)
        {
            PlayerOps.RestoreBlood(userEntity, c, t.Blood.Value);
        }

        t.Blood = null;
        t.Zone = Layout.Zone.Balcony;
        t.Resetting = false;
        Dracula.Reset();

        User after = userEntity.Read<User>();
        Core.Log.LogInfo($"dt-arena: {after.CharacterName} {reason}, back on the balcony after {Time.realtimeSinceStartup - t0:F1} s");
        ServerChannel.Push(userEntity, "arena", "reset|" + reason);
    }

    static void RemoveFightBuffs(Entity c)
    {
        // Matching buffs are collected first and destroyed afterwards, keeping destruction out of
        // the buffer enumeration; names come from Core.Name, so unnamed prefabs appear as hash
        // numbers and match none of the patterns.
        List<PrefabGUID> doomed = new();
        foreach (BuffBuffer buff in c.Buffer<BuffBuffer>())
        {
            string name = Core.Name(buff.PrefabGuid);
            if (name.Contains("Dracula") || name.StartsWith("Buff_InCombat") || name.Contains("EndGame"))
            {
                doomed.Add(buff.PrefabGuid);
            }
        }
        foreach (PrefabGUID buff in doomed)
        {
            Buffs.Remove(c, buff);
        }
    }
}
