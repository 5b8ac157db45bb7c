/*
 * Registers named server commands on ServerChannel that read or change the requesting character,
 * its user, nearby entities and game state. Each handler returns a success flag with a text reply,
 * which is often JSON. Handlers get a request exposing Body, Character and User, and parse space-,
 * comma- or semicolon-separated arguments from Body with the invariant culture. They either answer
 * at once or start a coroutine through Scheduler that later pushes its result to the user. Several
 * handlers also write text dumps into the probe folder under Core.DataDir. Nothing is registered
 * unless Enabled is already true when Register runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;

namespace DraculaTrainingRoom.Server
{
    /// <summary>
    /// Server-side commands for headless probing via dt/1. Only registered when Enabled is set.
    /// Each command moves or inspects the requesting character in a specific way so that the test
    /// is deterministic.
    /// </summary>
    internal static class TestCommands
    {
        /// <summary>
        /// Read only by Register, so setting it after Register has run adds nothing, and clearing
        /// it later does not remove commands already registered.
        /// </summary>
        public static bool Enabled;
        /// <summary>
        /// Used for every float parse and number format below, so "1.5" parses the same on any
        /// server locale and is never read with a comma decimal.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Adds every handler in one pass; each lambda returns (ok, reply). A body with too few
        /// tokens or a non-numeric token makes the parse or array index throw inside that handler
        /// instead of producing a false reply.
        /// </summary>
        public static void Register()
        {
            // Returning here leaves the channel without any dt.* commands.
            if (!Enabled) return;

            ServerChannel.Register("dt.state", r => (true, State(r.Character)));
            ServerChannel.Register("dt.tp", r =>
            {
                // Body is "x y z", e.g. "10 5.5 -20" gives float3(10, 5.5, -20); any extra tokens
                // must still parse as numbers but are ignored.
                var p = r.Body.Split(' ').Select(s => float.Parse(s, Inv)).ToArray();
                Teleport(r.Character, new float3(p[0], p[1], p[2]));
                return (true, "");
            });
            // The success flag is whatever Buffs.Remove returns for the coffin-sleep buff, so the
            // reply reflects that call rather than always being true.
            ServerChannel.Register("dt.wake", r => (Buffs.Remove(r.Character, Buffs.CoffinSleeping), ""));
            // Body is a comma-separated name list passed to DumpPrefabsNamed, and the same text
            // with commas turned into underscores is its second argument, e.g. "a,b" becomes
            // "a_b".
            ServerChannel.Register("dt.dumpprefabs", r =>
                (true, Probe.DumpPrefabsNamed(r.Body.Split(','), r.Body.Replace(',', '_')).ToString()));
            ServerChannel.Register("dt.dumpself", r =>
            {
                // writes a full dump of the character entity
                if (!TryProbePath("self_" + r.Body + ".txt", out var selfPath)) return (false, "bad name");
                // Reached only when TryProbePath accepted the name, so selfPath lies directly in
                // the probe folder; an existing file of that name is overwritten.
                File.WriteAllText(selfPath, Probe.DumpEntityText(r.Character));
                return (true, "");
            });

            // --- heightmap probe. Drop the character over a grid and read Translation and Height
            // at each stop. Reveals where the walkable surface is per (x,z).
            ServerChannel.Register("dt.heightscan", r =>
            {
                // Body is "x0 x1 z0 z1 step dropY" in that order, matching HeightScan's grid
                // bounds, spacing and release height.
                var p = r.Body.Split(' ').Select(s => float.Parse(s, Inv)).ToArray();
                // Replies "started" at once; the result arrives later as a "heightscan" push after
                // the TSV file is written.
                Scheduler.Start(HeightScan(r.User, r.Character, p[0], p[1], p[2], p[3], p[4], p[5]), "heightscan");
                return (true, "started");
            });
            ServerChannel.Register("dt.walk", r =>
            {
                // Body is "dx dz speed seconds"; Walk normalizes the direction, so "3 4 2 5" moves
                // along (0.6, 0.8) at 2 units per second for 5 seconds.
                var p = r.Body.Split(' ').Select(s => float.Parse(s, Inv)).ToArray();
                Scheduler.Start(Walk(r.User, r.Character, new float2(p[0], p[1]), p[2], p[3]), "walk");
                return (true, "started");
            });
            ServerChannel.Register("dt.damage", r =>
            {
                // The debug event is addressed by the user's Index, not by the character entity.
                var u = Ecs.Read<User>(r.User);
                // Body must be a single integer; any other text makes int.Parse throw.
                var c = new ChangeHealthDebugEvent { Amount = int.Parse(r.Body, Inv) };
                Core.DebugEvents.ChangeHealthEvent(u.Index, ref c);
                return (true, "");
            });
            ServerChannel.Register("dt.blood", r =>
            {
                // Body is "primaryType quality [secondaryType [secondaryQuality [buffIndex]]]";
                // type tokens are resolved by name through Core.GuidByName, and each omitted
                // optional token falls back to default, 0 or byte 0.
                var a = r.Body.Split(' ');
                var pre = new BloodSnapshot
                {
                    Type = Core.GuidByName(a[0]),
                    Quality = float.Parse(a[1], Inv),
                    SecondaryType = a.Length > 2 ? Core.GuidByName(a[2]) : default,
                    SecondaryQuality = a.Length > 3 ? float.Parse(a[3], Inv) : 0,
                    SecondaryBuffIndex = a.Length > 4 ? byte.Parse(a[4]) : (byte)0,
                    // keep the current fill so it reads as a type change and not a blood loss
                    Value = Ecs.Read<Blood>(r.Character).Value
                };
                // Reading BloodSnapshot.Of after RestoreBlood reports what the component actually
                // holds, which can differ from what was requested.
                PlayerOps.RestoreBlood(r.User, r.Character, pre);
                // return the real post-state
                var post = BloodSnapshot.Of(r.Character);
                return (true, post.ToString());
            });

            // --- DRACULA VICTORY KIT ---
            ServerChannel.Register("dt.dracula", r => (true, Dracula.State()));
            // Body is a fraction of maximum durability, e.g. "0.25" sets an item with
            // MaxDurability 1000 to 250. Body is parsed once per item, so with no durable items a
            // non-numeric body still replies "0".
            ServerChannel.Register("dt.wear", r =>
            {
                int n = 0;
                // The Temp list is disposed right after its entries are copied into the managed
                // list.
                var eq = new NativeList<Entity>(Allocator.Temp);
                // True is passed here, while State passes false to the same call.
                Ecs.Read<Equipment>(r.Character).GetAllEquipmentEntities(eq, true);
                // worn items and everything in the bag
                var all = new List<Entity>();
                foreach (var e in eq) all.Add(e);
                eq.Dispose();
                // If no inventory entity is found at index 0, only the equipment entities are
                // processed.
                if (InventoryUtilities.TryGetInventoryEntity(Core.GameManager, r.Character, out var inv, 0))
                    foreach (var it in Ecs.Buffer<InventoryBuffer>(inv)) all.Add(it.ItemEntity._Entity);
                // Entities that fail Ecs.Exists or lack Durability are skipped and not counted in
                // the reply.
                foreach (var e in all)
                    if (Ecs.Exists(e) && Ecs.Has<Durability>(e))
                    {
                        var d = Ecs.Read<Durability>(e);
                        d.Value = d.MaxDurability * float.Parse(r.Body, Inv);
                        Ecs.Write(e, d);
                        n++;
                    }
                return (true, n.ToString());
            });
            // Gathers the same equipment-plus-bag list as dt.wear and counts durable items below
            // their maximum. With the same items present and positive maxima, it replies 0 right
            // after "dt.wear 1".
            ServerChannel.Register("dt.wear.check", r =>
            {
                int broken = 0;
                var eq = new NativeList<Entity>(Allocator.Temp);
                Ecs.Read<Equipment>(r.Character).GetAllEquipmentEntities(eq, true);
                var all = new List<Entity>();
                foreach (var e in eq) all.Add(e);
                eq.Dispose();
                if (InventoryUtilities.TryGetInventoryEntity(Core.GameManager, r.Character, out var inv, 0))
                    foreach (var it in Ecs.Buffer<InventoryBuffer>(inv)) all.Add(it.ItemEntity._Entity);
                foreach (var e in all)
                    if (Ecs.Exists(e) && Ecs.Has<Durability>(e)
                        && Ecs.Read<Durability>(e).Value < Ecs.Read<Durability>(e).MaxDurability) broken++;
                return (true, broken.ToString());
            });

            // --- teleport the character along a jump arc ---
            ServerChannel.Register("dt.jumpsim", r => { Scheduler.Start(JumpSim(r.Character), "jumpsim"); return (true, ""); });

            // --- the spell school progression entity and its unlock query ---
            ServerChannel.Register("dt.progression", r =>
            {
                // walk UP: User -> ProgressionMapper is one hop here, not two
                var progEnt = Ecs.Read<ProgressionMapper>(r.User).ProgressionEntity._Entity;
                // The progression entity dump overwrites probe/progression.txt on each call; the
                // reply comes from SpellSchools.Report for the user.
                File.WriteAllText(Path.Combine(Core.DataDir, "probe", "progression.txt"), Probe.DumpEntityText(progEnt));
                return (true, SpellSchools.Report(r.User));
            });
            ServerChannel.Register("dt.spellprobe", r =>
            {
                // Reads the unlock event query off the live spell-school progression system so
                // that its component filters can be listed.
                var q = Core.Server.GetExistingSystemManaged<SpellSchoolProgressionEventSystem>()._UnlockEventQuery;
                var d = q.GetEntityQueryDesc();
                var progEnt = Ecs.Read<ProgressionMapper>(r.User).ProgressionEntity._Entity;
                // Entries are removed from the end, so the first three stay; a book with three or
                // fewer entries is untouched, and any other Body only reports.
                if (r.Body == "reset")
                {
                    // trim the book back to the stock 3 so the probe can be repeated
                    var book = Ecs.Buffer<UnlockedSpellBookAbility>(progEnt);
                    while (book.Length > 3) book.RemoveAt(book.Length - 1);
                }
                // Lists the query's All, None and Any component types, plus both buffer lengths
                // read after any reset, e.g. book=3 right after "reset" on a longer book.
                return (true,
                    $"all=[{ComponentNames(d.All)}] none=[{ComponentNames(d.None)}] any=[{ComponentNames(d.Any)}] " +
                    $"book={Ecs.Buffer<UnlockedSpellBookAbility>(progEnt).Length} " +
                    $"passives={Ecs.Buffer<UnlockedSpellPointPassives>(progEnt).Length}");
            });

            // --- the abilities owned by the character ---
            ServerChannel.Register("dt.abilities", r =>
            {
                var lines = new List<string>();
                // Full-world scan of owned prefab entities, disabled ones included, keeping only
                // those whose owner is the requesting character.
                foreach (var e in Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled, typeof(EntityOwner), typeof(PrefabGUID))))
                {
                    if (Ecs.Read<EntityOwner>(e).Owner != r.Character) continue;
                    var n = Core.Name(Ecs.Guid(e));
                    // An empty Body keeps every owned entity; otherwise the prefab name must
                    // contain Body as a case-sensitive substring.
                    if (r.Body != "" && !n.Contains(r.Body)) continue;
                    // Slot index and cooldown end time are appended only when those components
                    // exist. Disabled entities are marked " disabled", which the IncludeDisabled
                    // query lets through.
                    var extra = Ecs.Has<AbilityGroupState>(e) ? $" slot={Ecs.Read<AbilityGroupState>(e).SlotIndex}" : "";
                    if (Ecs.Has<AbilityCooldownState>(e)) extra += $" cd={Ecs.Read<AbilityCooldownState>(e).CooldownEndTime:F1}";
                    lines.Add(n + extra + (Ecs.Has<Disabled>(e) ? " disabled" : ""));
                }
                // Server time leads the reply so each cd end time can be read against the same
                // moment.
                return (true, $"t={Core.GameManager.ServerTime:F1} " + string.Join(", ", lines));
            });

            // --- put a structure where a client has to see it ---
            ServerChannel.Register("dt.place", r =>
            {
                // Body is "prefabName x y z"; an Entity.Null result from FindOrPlace is reported
                // as failure.
                var a = r.Body.Split(' ');
                var e = Structures.FindOrPlace(Core.GuidByName(a[0]),
                    new float3(float.Parse(a[1], Inv), float.Parse(a[2], Inv), float.Parse(a[3], Inv)));
                return (e != Entity.Null, e.ToString());
            });

            ServerChannel.Register("dt.unplace", r =>
            {
                // Body is "prefabName x z"; every entity of that prefab whose horizontal position
                // lies within 1.5 units of (x, z) is destroyed, whatever its height.
                var a = r.Body.Split(' ');
                var gd = Core.GuidByName(a[0]);
                var xz = new float2(float.Parse(a[1], Inv), float.Parse(a[2], Inv));
                int n = 0;
                foreach (var e in Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled,
                    typeof(PrefabGUID), typeof(Translation))))
                {
                    if (Ecs.Guid(e).GuidHash != gd.GuidHash) continue;
                    // Distance uses only xz, e.g. an entity at (10, 50, 11) is 1.0 away from "10
                    // 12" and is removed.
                    if (math.distance(Ecs.Read<Translation>(e).Value.xz, xz) > 1.5f) continue;
                    DestroyUtility.Destroy(Core.EntityManager, e);
                    n++;
                }
                // Every match is counted, so "removed 0" means nothing of that prefab stood within
                // range.
                return (true, $"removed {n}");
            });

            // --- the interactor system's inputs and state ---
            ServerChannel.Register("dt.slots", r => (true, PlayerOps.InteractSlots(r.Character)));
            ServerChannel.Register("dt.interactor", r =>
            {
                // Reads interactor, raw input and ability bar state from the character without
                // writing anything back.
                var it = Ecs.Read<Interactor>(r.Character);
                var inp = Ecs.Read<EntityInput>(r.Character);
                var bar = Ecs.Read<AbilityBar_Shared>(r.Character);
                // what each ability slot is bound to
                var slots = new List<string>();
                // Each slot is shown by its base ability group name, in buffer order.
                foreach (var b in Ecs.Buffer<AbilityGroupSlotBuffer>(r.Character))
                    slots.Add(Core.Name(b.BaseAbilityGroupOnSlot));
                // EName prints the raw entity text for targets that no longer exist, so a stale or
                // null target still shows something.
                return (true, $"target={EName(it.Target)} prev={EName(it.PreviousTarget)} ability={Core.Name(it.InteractAbilityGuid)} " +
                    $"forceRelease={it.ForceReleaseBeforeNextInteract} " +
                    $"hovered={EName(inp.HoveredEntity)} down={inp.State.InputsDown} pressed={inp.State.InputsPressed} " +
                    $"cast={Core.Name(bar.CastGroupPrefabGuid)} state={bar.ThisFrameState} " +
                    $"slots=[{string.Join(",", slots)}]");
            });

            // --- the throne spawner ---
            ServerChannel.Register("dt.throne", r =>
            {
                var lines = new List<string>();
                // Visits every Dracula spawner, disabled ones included; all are reported, but only
                // those in the throne room can be changed.
                foreach (var e in Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled, typeof(ProjectM.Gameplay.Scripting.Script_Dracula_SpawnerData))))
                {
                    var d = Ecs.Read<ProjectM.Gameplay.Scripting.Script_Dracula_SpawnerData>(e);
                    // Body "set N" writes N as the state, e.g. "set 2" stores state value 2;
                    // spawners outside Layout.InThroneRoom are only reported.
                    if (r.Body.StartsWith("set ") && Layout.InThroneRoom(Ecs.Read<Translation>(e).Value))
                    {
                        // Substring(4) drops the "set " prefix, and any integer is accepted and
                        // cast to DraculaState.
                        d.State = (ProjectM.Gameplay.Scripting.Script_Dracula_SpawnerData.DraculaState)int.Parse(r.Body.Substring(4));
                        Ecs.Write(e, d);
                    }
                    var t = Ecs.Read<Translation>(e).Value;
                    var i = d.DraculaInstance;
                    // The reported state is the one after any write; the instance's Health is read
                    // only when Ecs.Exists confirms it, otherwise " none" is printed.
                    lines.Add($"{e} @{t.x:F0},{t.z:F0} state={d.State} instance={i}" +
                        (Ecs.Exists(i) ? (Ecs.Read<Health>(i).IsDead ? " dead" : " alive") : " none") +
                        $" victoryChunk={d.VictoryChunk.X},{d.VictoryChunk.Y}");
                }
                return (true, string.Join(" | ", lines));
            });
            // --- the spawn chains in the throne room and demise areas ---
            ServerChannel.Register("dt.chain", r =>
            {
                // Groups spawn-chain children by their SpawnChain entity, so each chain appears
                // once with all of its members.
                var chains = new Dictionary<Entity, List<string>>();
                foreach (var e in Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled, typeof(SpawnChainChild))))
                {
                    var c = Ecs.Read<SpawnChainChild>(e);
                    // Children without Translation are treated as sitting at the origin, and are
                    // then kept only if the origin lies in the throne room or demise area.
                    var t = Ecs.Has<Translation>(e) ? Ecs.Read<Translation>(e).Value : float3.zero;
                    if (!Layout.InThroneRoom(t) && !Layout.InDemise(t)) continue;
                    // Creates the member list the first time a chain is seen; the chained
                    // assignment stores the same list both in the dictionary and in l.
                    if (!chains.TryGetValue(c.SpawnChain, out var l)) chains[c.SpawnChain] = l = new List<string>();
                    l.Add($"{Core.Name(Ecs.Guid(e))}#{c.SpawnChainElementIndex}@{t.x:F0},{t.z:F0}" + (Ecs.Has<Health>(e) && Ecs.Read<Health>(e).IsDead ? " dead" : ""));
                }
                // also dump every chain entity found
                var sb = new System.Text.StringBuilder();
                // Each distinct chain entity is dumped in full once into the text buffer.
                foreach (var kv in chains)
                {
                    sb.AppendLine($"==== chain {kv.Key} {Core.Name(Ecs.Guid(kv.Key))}");
                    sb.AppendLine(Probe.DumpEntityText(kv.Key));
                }
                // The file name comes from Body. A name resolving outside the probe folder fails
                // the command after the scan but before any file is written.
                if (!TryProbePath("chain_" + r.Body + ".txt", out var chainPath)) return (false, "bad name");
                File.WriteAllText(chainPath, sb.ToString());
                // Each chain is listed with members as "name#elementIndex@x,z", plus " dead" when
                // its Health says so.
                return (true, string.Join(" | ", chains.Select(kv => $"{kv.Key} {Core.Name(Ecs.Guid(kv.Key))}: {string.Join(", ", kv.Value)}")));
            });
            ServerChannel.Register("dt.save", r =>
            {
                // Uses the first ServerRuntimeSettings entity found; First throws if none exists.
                var settings = Ecs.Read<ServerRuntimeSettings>(Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(ServerRuntimeSettings))).First());
                // The reply flag is TriggerAutoSave's own return value.
                return (Core.Server.GetExistingSystemManaged<TriggerPersistenceSaveSystem>().TriggerAutoSave(settings), "");
            });

            // the AI population, grouped by prefab name
            ServerChannel.Register("dt.census", r =>
            {
                // Probe.Census receives Body. The reply is built separately from entities that
                // carry a level, an aggro consumer and a position.
                Probe.Census(r.Body);
                var xs = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled, typeof(UnitLevel), typeof(AggroConsumer), typeof(Translation)));
                // Groups by prefab name, and each entry shows the count and the xz of the group's
                // first member only.
                var g = xs.GroupBy(u => Core.Name(Ecs.Guid(u)))
                    .Select(x => $"{x.Key} x{x.Count()} @{Ecs.Read<Translation>(x.First()).Value.xz}");
                return (true, $"{xs.Count} AI units: " + string.Join(", ", g));
            });

            ServerChannel.Register("dt.devourer.fill", r =>
            {
                // The devourer's Salvagestation component supplies the input inventory that items
                // are added to.
                var st = Ecs.Read<Salvagestation>(Structures.DevourerEntity);
                var inv = st.InputInventoryEntity._Entity;
                // Body is "name amount;name amount", e.g. "A 5;B 2" adds 5 of A and 2 of B. Each
                // TryAddInventoryItem result is ignored, so the returned state shows what actually
                // arrived.
                foreach (var item in r.Body.Split(';'))
                {
                    var kv = item.Split(' ');
                    Core.GameManager.TryAddInventoryItem(inv, Core.GuidByName(kv[0]), int.Parse(kv[1]));
                }
                return (true, DevourerState());
            });
            ServerChannel.Register("dt.devourer.state", r => (true, DevourerState()));

            // --- INTERACTION PROBE. Point the client's interaction system at a given station and
            // fire the ability it offers directly, no UI, no hover, no distance.
            ServerChannel.Register("dt.interact", r =>
            {
                // Body "mirror" picks the mirror, while "devourer" or an empty Body picks the
                // devourer; any other Body is treated as an exact prefab name.
                var station = r.Body == "mirror" ? Structures.MirrorEntity : r.Body == "devourer" || r.Body == "" ? Structures.DevourerEntity : Entity.Null;
                if (station == Entity.Null)
                {
                    // arbitrary prefab name: find the nearest live entity and use it directly
                    var at = Ecs.Read<Translation>(r.Character).Value;
                    // Among entities that offer interact abilities and whose name equals Body, the
                    // nearest by full 3D distance to the character wins.
                    float best = float.MaxValue;
                    foreach (var e in Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(InteractAbilityBuffer), typeof(Translation))))
                    {
                        if (Core.Name(Ecs.Guid(e)) != r.Body) continue;
                        var d = math.distance(at, Ecs.Read<Translation>(e).Value);
                        if (d < best) { best = d; station = e; }
                    }
                    if (station == Entity.Null) return (false, "no " + r.Body);
                }
                var buf = Ecs.Buffer<InteractAbilityBuffer>(station);
                // Only the first interact ability of the station is used, and a station with an
                // empty buffer makes buf[0] throw.
                var group = buf[0].Ability;
                // remove every slot that already holds this group
                var slots = Ecs.Buffer<AbilityGroupSlotBuffer>(r.Character);
                // Iterates backwards so RemoveAt does not shift entries still to be visited; each
                // removed slot's group-slot entity is destroyed if it still exists.
                for (int i = slots.Length - 1; i >= 0; i--)
                    if (slots[i].BaseAbilityGroupOnSlot == group)
                    {
                        var slot = slots[i].GroupSlotEntity._Entity; slots.RemoveAt(i);
                        if (Ecs.Exists(slot)) DestroyUtility.Destroy(Core.EntityManager, slot);
                    }
                var pos = Ecs.Read<Translation>(station).Value;
                var tag = $"{station} @{pos.x:F1},{pos.z:F1}";
                // point the client's own interactor at the station
                var it = Ecs.Read<Interactor>(r.Character);
                // Both Target and TargetNetworkId are set on the interactor before the cast event
                // is raised.
                it.Target = station;
                it.TargetNetworkId = Ecs.Read<ProjectM.Network.NetworkId>(station);
                Ecs.Write(r.Character, it);
                // The cast is aimed at the station's position and attributed to the character's
                // network id.
                var cast = new CastAbilityServerDebugEvent
                {
                    AbilityGroup = group,
                    Who = Ecs.Read<ProjectM.Network.NetworkId>(r.Character),
                    AimPosition = new Il2CppSystem.Nullable_Unboxed<float3>(Ecs.Read<Translation>(station).Value)
                };
                // The value from PlayerOps.From is passed by ref with the cast, and the event is
                // addressed by the user's Index, as in dt.damage.
                var fc = PlayerOps.From(r.User, r.Character); Core.DebugEvents.CastAbilityServerDebugEvent(Ecs.Read<ProjectM.Network.User>(r.User).Index, ref cast, ref fc);
                return (true, Core.Name(group) + " on " + tag);
            });

            // --- the whole inventory. Dump every item entity's full component set keyed by prefab
            // name, with its legendary, jewel, spell-mod and blood components.
            ServerChannel.Register("dt.itemdetails", r =>
            {
                // A single inventory walk builds both the full dump file and a short
                // one-entry-per-item reply.
                var dump = new StringBuilder();
                var names = new List<string>();
                if (InventoryUtilities.TryGetInventoryEntity(Core.GameManager, r.Character, out var inv, 0))
                    foreach (var it in Ecs.Buffer<InventoryBuffer>(inv))
                    {
                        var e = it.ItemEntity._Entity;
                        // Slots with ItemType hash 0 hold no item and are skipped in both outputs.
                        if (it.ItemType.GuidHash == 0) continue;
                        var n = Core.Name(it.ItemType);
                        // Items without a live entity still appear in the reply by name but are
                        // left out of the dump file.
                        if (Ecs.Exists(e))
                        {
                            if (Ecs.Has<LegendaryItemSpellModSetComponent>(e))
                            {
                                var l = Ecs.Read<LegendaryItemSpellModSetComponent>(e);
                                // ModList prints only the first Count mods of each set, so an
                                // empty set shows as [].
                                n += $" stat[{ModList(l.StatMods)}] ability[{ModList(l.AbilityMods0)}]";
                            }
                            if (Ecs.Has<JewelInstance>(e)) { var j = Ecs.Read<JewelInstance>(e); n += $" jewel {Core.Name(j.Ability)} tier {j.TierIndex}"; }
                            if (Ecs.Has<SpellModSetComponent>(e))
                                n += " mods[" + ModList(Ecs.Read<SpellModSetComponent>(e).SpellMods) + "]";
                            if (Ecs.Has<StoredBlood>(e))
                            {
                                var sb = Ecs.Read<StoredBlood>(e);
                                n += $" blood {Core.Name(sb.PrimaryBloodType)} {sb.BloodQuality} / {Core.Name(sb.SecondaryBlood.Type)} {sb.SecondaryBlood.Quality} #{sb.SecondaryBlood.BuffIndex}";
                            }
                            dump.AppendLine("==== " + n).AppendLine(Probe.DumpEntityText(e));
                        }
                        names.Add(n);
                    }
                // probe/items.txt is overwritten on every call, and is written empty when no
                // inventory is found.
                File.WriteAllText(Path.Combine(Core.DataDir, "probe", "items.txt"), dump.ToString());
                return (true, string.Join(" || ", names));
            });

            ServerChannel.Register("dt.structures", r =>
            {
                var s = new List<string>();
                // Reports the devourer and the mirror in that fixed order, with "missing" in place
                // of one that does not exist.
                foreach (var e in new[] { Structures.DevourerEntity, Structures.MirrorEntity })
                    s.Add(Ecs.Exists(e) ? $"{Core.Name(Ecs.Guid(e))} @ {Ecs.Read<Translation>(e).Value}" : "missing");
                return (true, string.Join(" | ", s));
            });

            ServerChannel.Register("dt.hitdracula", r =>
            {
                var d = Dracula.Find();
                // Body is parsed as a float and passed at its fixed position in
                // CreateDealDamageEvent, with Dracula.Find as target and the character as source.
                DealDamageEvent.CreateDealDamageEvent(Core.EntityManager, d, default(MainDamageType), 1f, 1f,
                    default(EntityTypeModifiers), r.Character, 0f, float.Parse(r.Body, Inv), 1f, 0);
                return (true, "");
            });
            ServerChannel.Register("dt.killdracula", r =>
            {
                // The character is passed as the killer, with the current server time.
                StatChangeUtility.KillEntity(Core.EntityManager, Dracula.Find(), r.Character,
                    Core.GameManager.ServerTime, StatChangeReason.Default, true);
                return (true, "");
            });
            ServerChannel.Register("dt.immortal", r =>
            {
                var im = Ecs.Read<Immortal>(r.Character);
                var was = im.IsImmortal;
                // Only "1" turns immortality on; any other Body, including empty, turns it off,
                // and the reply gives the previous flag so a test can restore it.
                im.IsImmortal = r.Body == "1";
                Ecs.Write(r.Character, im);
                return (true, $"was {was}");
            });
            ServerChannel.Register("dt.draculabuffs", r =>
            {
                var d = Dracula.Find();
                var names = new List<string>();
                // Lists the buff prefab names on whatever Dracula.Find returns, in buffer order.
                foreach (var b in Ecs.Buffer<BuffBuffer>(d))
                    names.Add(Core.Name(b.PrefabGuid));
                return (true, string.Join(",", names));
            });
            // Body is a radius; the reply is Around's JSON list.
            ServerChannel.Register("dt.around", r => (true, Around(r.Character, float.Parse(r.Body, Inv))));
            Core.Log.LogInfo("dt-test commands registered");
        }

        // resolves a file name inside the probe folder; false if it would land anywhere else
        static bool TryProbePath(string name, out string path)
        {
            // Both paths are normalized with GetFullPath, so ".." segments are resolved before
            // comparing.
            var dir = Path.GetFullPath(Path.Combine(Core.DataDir, "probe"));
            path = Path.GetFullPath(Path.Combine(dir, name));
            // The parent folder must equal the probe folder exactly (ordinal, case-sensitive,
            // trailing separators trimmed). A Body of "a/b" gives "self_a/b.txt", whose parent is
            // probe/self_a, so it is refused.
            return string.Equals(Path.GetDirectoryName(path),
                dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.Ordinal);
        }

        /// <summary>
        /// Prints the prefab name for an existing entity and the raw entity text otherwise, e.g.
        /// for Entity.Null.
        /// </summary>
        internal static string EName(Entity e) => Ecs.Exists(e) ? Core.Name(Ecs.Guid(e)) : e.ToString();
        /// <summary>
        /// A null array gives an empty string, so a query with no None or Any filter prints as [].
        /// </summary>
        internal static string ComponentNames(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<ComponentType> a)
        {
            var l = new List<string>();
            if (a != null) foreach (var c in a) l.Add(c.ToString());
            return string.Join(",", l);
        }

        /// <summary>
        /// Every move in this file goes through here except Walk, which writes only Translation.
        /// </summary>
        public static void Teleport(Entity character, float3 pos)
        {
            // write both the current and the last position
            Ecs.Write(character, new Translation { Value = pos });
            Ecs.Write(character, new LastTranslation { Value = pos });
        }

        public static string State(Entity c)
        {
            // Nested dictionaries and lists serialize as nested JSON objects and arrays, e.g. pos
            // becomes [x,y,z].
            var o = new Dictionary<string, object>();
            var p = Ecs.Read<Translation>(c).Value;
            o["pos"] = new float[] { p.x, p.y, p.z };
            var h = Ecs.Read<Health>(c);
            o["health"] = new float[] { h.Value, h.MaxHealth._Value };
            o["dead"] = h.IsDead;
            var b = Ecs.Read<Blood>(c);
            o["blood"] = new Dictionary<string, object> { ["type"] = Core.Name(b.BloodType), ["quality"] = b.Quality, ["value"] = b.Value, ["secondary"] = Core.Name(b.SecondaryBlood.Type), ["secondaryQuality"] = b.SecondaryBlood.Quality };
            var buffs = new List<string>();
            foreach (var x in Ecs.Buffer<BuffBuffer>(c)) buffs.Add(Core.Name(x.PrefabGuid));
            o["buffs"] = buffs;
            var equipment = new List<object>();
            var eq = Ecs.Read<Equipment>(c);
            var all = new NativeList<Entity>(Allocator.Temp);
            // False is passed here, unlike the true in dt.wear; entities failing Ecs.Exists are
            // left out of the list.
            eq.GetAllEquipmentEntities(all, false);
            foreach (var e in all) if (Ecs.Exists(e))
                {
                    var d = new Dictionary<string, object> { ["item"] = Core.Name(Ecs.Guid(e)) };
                    if (Ecs.Has<Durability>(e)) { var x = Ecs.Read<Durability>(e); d["durability"] = new float[] { x.Value, x.MaxDurability }; }
                    equipment.Add(d);
                }
            all.Dispose();
            o["equipment"] = equipment;
            o["inventory"] = Inventory(c);
            var unlocked = new HashSet<string>();
            // A character without UnlockedPassivesBuffer reports zero unlocked.
            if (Ecs.Has<UnlockedPassivesBuffer>(c)) foreach (var x in Ecs.Buffer<UnlockedPassivesBuffer>(c)) unlocked.Add(Core.Name(x.PrefabGuid));
            // The total counts distinct names from Core.AllNames that start with "SpellPassive_",
            // and missing shows at most ten of those not unlocked, in enumeration order.
            var passives = Core.AllNames.Select(kv => kv.Value).Where(n => n.StartsWith("SpellPassive_")).Distinct().ToList();
            o["passives"] = new Dictionary<string, object>
            {
                ["unlocked"] = unlocked.Count(n => n.StartsWith("SpellPassive_")),
                ["total"] = passives.Count,
                ["missing"] = passives.Where(n => !unlocked.Contains(n)).Take(10).ToList()
            };
            var j = Ecs.Read<JumpFromCliffs>(c);
            // Wrapper fields are read through _Value and flattened into a single string.
            o["cliff"] = $"canJumpDown={j.CanJumpDown} inJump={j.IsInJump} allow={j.AllowJump._Value} block={j.BlockJump._Value} maxDot={j.MaxDot._Value}";
            var i = Ecs.Read<EntityInput>(c);
            o["input"] = $"move={i.Movement} down={i.State.InputsDown} pressed={i.State.InputsPressed}";
            return System.Text.Json.JsonSerializer.Serialize(o);
        }

        static IEnumerator JumpSim(Entity c)
        {
            // 8.5m out and 10m down over one second, with a 3m arc on top
            var from = new float3(689.5f, 25.0f, -2827.5f);
            var to   = new float3(698f, 15f, -2827.5f);
            // Uses real time, not server ticks, so the arc lasts one wall-clock second whatever
            // the frame rate.
            float t0 = UnityEngine.Time.realtimeSinceStartup;
            while (true)
            {
                // saturate clamps t to [0, 1], so a late final frame still lands exactly on "to".
                float t = math.saturate((UnityEngine.Time.realtimeSinceStartup - t0) / 1.0f);
                var p = math.lerp(from, to, t);
                // At t = 0.5 the straight line is at y 20 and the sine adds 3, giving 23; both
                // ends get (near) zero lift.
                p.y += 3.0f * math.sin(t * math.PI);
                Teleport(c, p);
                // The loop breaks only after writing the t = 1 position, so the final teleport
                // always happens.
                if (t >= 1) yield break;
                yield return null;
            }
        }

        static string ModList(SpellModSet s)
        {
            // Packs the eight fixed mod fields into an array and keeps the first Count, e.g. Count
            // 2 prints Mod0 and Mod1 as "name:power" with two decimals.
            var m = new[] { s.Mod0, s.Mod1, s.Mod2, s.Mod3, s.Mod4, s.Mod5, s.Mod6, s.Mod7 };
            return string.Join(",", m.Take(s.Count).Select(x => $"{Core.Name(x.Id)}:{x.Power:F2}"));
        }

        static string DevourerState()
        {
            var ent = Structures.DevourerEntity;
            // A missing devourer gives a fixed JSON object rather than throwing on the component
            // read.
            if (!Ecs.Exists(ent)) return "{\"found\":false}";
            var d = Ecs.Read<Salvagestation>(ent);
            return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["status"] = d.Status.ToString(),
                ["progress"] = d.Progress,
                ["working"] = d.IsWorking,
                ["input"] = Items(d.InputInventoryEntity._Entity),
                ["output"] = Items(d.OutputInventoryEntity._Entity)
            });
        }
        static List<object> Items(Entity inv)
        {
            var l = new List<object>();
            // A missing inventory entity gives an empty list; each non-empty slot becomes "name
            // xAmount".
            if (!Ecs.Exists(inv)) return l;
            foreach (var x in Ecs.Buffer<InventoryBuffer>(inv))
                if (x.ItemType.GuidHash != 0) l.Add($"{Core.Name(x.ItemType)} x{x.Amount}");
            return l;
        }

        // every non-empty inventory slot with its item and amount
        public static List<object> Inventory(Entity owner)
        {
            var l = new List<object>();
            if (!InventoryUtilities.TryGetInventoryEntity(Core.GameManager, owner, out var inv, 0)) return l;
            var b = Ecs.Buffer<InventoryBuffer>(inv);
            // Slot numbers are buffer positions and are kept even when earlier empty slots are
            // skipped, e.g. items in slots 0 and 3 report slot 0 and slot 3.
            for (int i = 0; i < b.Length; i++)
            {
                var s = b[i];
                if (s.ItemType.GuidHash == 0) continue;
                l.Add(new Dictionary<string, object>
                {
                    ["slot"] = i,
                    ["item"] = Core.Name(s.ItemType),
                    ["amount"] = s.Amount,
                });
            }
            return l;
        }

        // --- the walks. These are coroutines; pushes go to the user that asked

        // drop the character at each grid point, wait for it to settle and record where it ends up
        static IEnumerator HeightScan(Entity user, Entity c, float x0, float x1, float z0, float z1, float step, float dropY)
        {
            // The header's five tab-separated columns match each appended row.
            var sb = new StringBuilder("x\tz\ty\theight\tserverLevel\n");
            // The 0.01 slack keeps the far edge in the grid despite float accumulation, e.g. x0 0,
            // x1 1, step 0.1 still visits a point near 1.0.
            for (float z = z0; z <= z1 + 0.01f; z += step)
                for (float x = x0; x <= x1 + 0.01f; x += step)
                {
                    // Each point drops the character from dropY and waits 0.6 s before reading, so
                    // the row records where it came to rest.
                    Teleport(c, new float3(x, dropY, z));
                    yield return new Wait(0.6f);
                    var p = Ecs.Read<Translation>(c).Value;
                    var h = Ecs.Read<Height>(c);
                    sb.Append(string.Format(Inv, "{0}\t{1}\t{2:F2}\t{3:F2}\t{4}\n", x, z, p.y, h.Value, h.ServerHeightLevel));
                }
            // The file is written before the "done" push, so a client reacting to the push finds
            // the finished TSV.
            File.WriteAllText(Path.Combine(Core.DataDir, "probe", "heightscan.tsv"), sb.ToString());
            ServerChannel.Push(user, "heightscan", "done");
        }

        // move the character each frame along a direction at a given speed and leave a trail in the
        // server log
        static IEnumerator Walk(Entity user, Entity c, float2 dir, float speed, float seconds)
        {
            // Lets the direction have any nonzero length; a zero vector gives NaN components.
            dir = math.normalize(dir);
            // last holds the previous frame's time, so each step moves speed times the elapsed
            // frame time.
            float t0 = UnityEngine.Time.realtimeSinceStartup, last = t0;
            var trace = new StringBuilder();
            while (UnityEngine.Time.realtimeSinceStartup - t0 < seconds)
            {
                // Yields first, so the first move happens on the next frame with a nonzero time
                // delta.
                yield return null;
                float now = UnityEngine.Time.realtimeSinceStartup;
                var p = Ecs.Read<Translation>(c).Value;
                // dir.y drives the z axis; e.g. speed 2 over a 0.05 s frame moves 0.1 units along
                // dir.
                p.x += dir.x * speed * (now - last);
                p.z += dir.y * speed * (now - last);
                last = now;
                // Only Translation is written, and y keeps whatever the current read returned.
                Ecs.Write(c, new Translation { Value = p });
                trace.Append(string.Format(Inv, "{0:F2},{1:F2},{2:F2};", p.x, p.y, p.z));
            }
            var f = Ecs.Read<Translation>(c).Value;
            // The whole per-frame trace goes to the server log, while the push carries only the
            // final position.
            Core.Log.LogInfo("dt-walk trace: " + trace);
            ServerChannel.Push(user, "walk", string.Format(Inv, "{0:F2} {1:F2} {2:F2}", f.x, f.y, f.z));
        }

        // everything within `radius` of the character, for "does this entity get seen" diagnostics
        static string Around(Entity c, float radius)
        {
            // Excludes the character itself and anything farther than radius by full 3D distance.
            var me = Ecs.Read<Translation>(c).Value;
            var q = Ecs.Query(EntityQueryOptions.Default, typeof(Translation), typeof(PrefabGUID));
            var l = new List<object>();
            foreach (var e in Ecs.ToList(q))
            {
                var p = Ecs.Read<Translation>(e).Value;
                if (math.distance(p, me) > radius) continue;
                if (e == c) continue;
                l.Add($"{Core.Name(Ecs.Guid(e))} {p.x:F1} {p.y:F1} {p.z:F1}");
            }
            // Each entry is "name x y z" with one decimal, serialized as a JSON array of strings.
            return System.Text.Json.JsonSerializer.Serialize(l);
        }
    }
}
