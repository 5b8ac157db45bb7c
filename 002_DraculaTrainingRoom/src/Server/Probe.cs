/*
 * Writes diagnostic text files from live entity data into a probe folder under the data directory.
 * Run writes three things: a name-sorted table of every named prefab with its component types; a
 * distance-sorted table and full dumps of the entities near the first V Blood whose name contains
 * a given part; and full dumps of entities matched by name. It then schedules Later as a coroutine
 * to record chunk portals 30 seconds afterwards. Census, DumpPrefabsNamed and DumpEntityText are
 * separate public entry points. Every full dump goes through EntityDebuggingUtility.DumpEntity,
 * and when it throws, the exception message is written in place of the dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DraculaTrainingRoom.Server;

/// <summary>
/// Developer probes: dumps of prefab and entity data, around a V Blood boss and by name,
/// written to the data directory. Nothing here acts on server logic.
/// </summary>
internal static class Probe
{
    public static void Run()
    {
        string dir = Path.Combine(Core.DataDir, "probe");
        Directory.CreateDirectory(dir);
        DumpPrefabs(Path.Combine(dir, "prefabs.tsv"));
        DumpAround("Dracula", 150f,
            Path.Combine(dir, "around_dracula.tsv"),
            Path.Combine(dir, "around_dracula_full.txt"));
        DumpNamed(new[] { "WarpRift", "Dracula", "ChunkPortal" },
            Path.Combine(dir, "named_full.txt"));
        Core.StartCoroutine(Later(dir));
    }

    /// <summary>
    /// After a 30-second wait, logs fresh counts of V Blood and leveled units without writing them
    /// to a file. It then writes one tab-separated line per chunk portal with its position, source
    /// and target chunk coordinates, portal indices and position offset.
    /// </summary>
    static IEnumerator Later(string dir)
    {
        yield return new WaitForSeconds(30f);
        var vbloods = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled,
            typeof(VBloodUnit), typeof(PrefabGUID)));
        var units = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled,
            typeof(UnitLevel), typeof(PrefabGUID)));
        Core.Log.LogInfo($"dt-probe: after 30 s, {vbloods.Count} vbloods, {units.Count} units");

        var portals = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled, typeof(ChunkPortal)));
        var sb = new StringBuilder();
        foreach (var e in portals)
        {
            var p = Ecs.Read<ChunkPortal>(e);
            // A portal without Translation is written at the origin rather than skipped.
            float3 pos = Ecs.Has<Translation>(e) ? Ecs.Read<Translation>(e).Value : float3.zero;
            sb.AppendLine(
                $"{Core.Name(Ecs.Guid(e))}\t{pos}\tfrom {p.FromChunk.X},{p.FromChunk.Y}#{p.FromChunkPortalIndex}" +
                $"\tto {p.ToChunk.X},{p.ToChunk.Y}#{p.ToChunkPortalIndex}\toffset {p.InPositionOffset}");
        }
        // The file has no header row and is overwritten each time this runs.
        File.WriteAllText(Path.Combine(dir, "chunk_portals.tsv"), sb.ToString());

        Core.Log.LogInfo("dt-probe: done");
    }

    /// <summary>
    /// The AI population (the units dt.census counts) grouped by prefab name, with each group's
    /// count and its first unit's position, written to census_&lt;tag&gt;.tsv.
    /// </summary>
    public static void Census(string tag)
    {
        // Only units carrying level, aggro and position components are counted, disabled ones
        // included.
        var units = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled,
            typeof(UnitLevel), typeof(AggroConsumer), typeof(Translation)));
        var sb = new StringBuilder();
        sb.AppendLine("name\tcount\tx\ty\tz");
        // Ordinal ordering is case-sensitive and byte-wise, so an uppercase name such as "Zombie"
        // sorts before a lowercase "bat".
        var groups = units.GroupBy(u => Core.Name(Ecs.Guid(u))).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        foreach (var g in groups)
        {
            // The position shown is that of the group's first unit in query order, not an average.
            float3 p = Ecs.Read<Translation>(g.First()).Value;
            sb.AppendLine($"{g.Key}\t{g.Count()}\t{p.x:F2}\t{p.y:F2}\t{p.z:F2}");
        }
        string dir = Path.Combine(Core.DataDir, "probe");
        Directory.CreateDirectory(dir);
        // The tag is used in the file name unchanged, so a repeated tag overwrites the earlier
        // census.
        File.WriteAllText(Path.Combine(dir, "census_" + tag + ".tsv"), sb.ToString());
        Core.Log.LogInfo($"dt-probe: census {tag}: {units.Count} AI units in {groups.Count} kinds");
    }

    /// <summary>All loaded entities whose prefab name matches, dumped with components.</summary>
    static void DumpNamed(string[] parts, string path)
    {
        var sb = new StringBuilder();
        var all = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled, typeof(PrefabGUID)));
        int n = 0;
        foreach (var e in all)
        {
            string name = Core.Name(Ecs.Guid(e));
            // Matching here is case-sensitive, unlike DumpPrefabsNamed. A name that contains a
            // part but starts with AB_, Buff or Chain_ is still skipped.
            if (!parts.Any(name.Contains) || name.StartsWith("AB_") ||
                name.StartsWith("Buff") || name.StartsWith("Chain_")) continue;
            var native = new Il2CppSystem.Text.StringBuilder();
            // A failing dump leaves its exception message in the text, so one bad entity does not
            // stop the rest of the file.
            try { EntityDebuggingUtility.DumpEntity(Core.Server, e, true, native); }
            catch (Exception ex) { native.Append(ex.Message); }
            string pos = Ecs.Has<Translation>(e) ? Ecs.Read<Translation>(e).Value.ToString() : "-";
            sb.AppendLine($"==== {name} {e.Index}:{e.Version} pos={pos}");
            sb.AppendLine(native.ToString());
            n++;
        }
        File.WriteAllText(path, sb.ToString());
        Core.Log.LogInfo($"dt-probe: {n} named entities dumped");
    }

    /// <summary>Dump every prefab entity whose name contains any part.</summary>
    public static int DumpPrefabsNamed(string[] parts, string tag)
    {
        var sb = new StringBuilder();
        int n = 0;
        // Iterates a snapshot of the name map rather than the live map.
        foreach (var kv in Core.AllNames.ToList())
        {
            // Parts match case-insensitively anywhere in the name.
            if (!parts.Any(p => kv.Value.Contains(p, StringComparison.OrdinalIgnoreCase))) continue;
            // Names with no prefab entity are skipped silently and are not counted in the returned
            // total.
            if (!Core.TryPrefab(new PrefabGUID(kv.Key), out var e)) continue;
            var native = new Il2CppSystem.Text.StringBuilder();
            try { EntityDebuggingUtility.DumpEntity(Core.Server, e, true, native); }
            catch (Exception ex) { native.Append(ex.Message); }
            sb.AppendLine($"==== {kv.Value} {kv.Key}");
            sb.AppendLine(native.ToString());
            n++;
        }
        string dir = Path.Combine(Core.DataDir, "probe");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prefab_" + tag + ".txt"), sb.ToString());
        return n;
    }

    public static string DumpEntityText(Entity e)
    {
        var native = new Il2CppSystem.Text.StringBuilder();
        try { EntityDebuggingUtility.DumpEntity(Core.Server, e, true, native); }
        catch (Exception ex) { native.Append(ex.Message); }
        return native.ToString();
    }

    static string Components(Entity e)
    {
        var em = Core.EntityManager;
        // The Temp-allocated array is read into managed strings and disposed before the sort.
        // Ordinal sorting gives the same column text for the same component set on every run.
        var types = em.GetComponentTypes(e, Allocator.Temp);
        var names = new List<string>(types.Length);
        foreach (var t in types) names.Add(t.ToString());
        types.Dispose();
        names.Sort(StringComparer.Ordinal);
        return string.Join(",", names);
    }

    static void DumpPrefabs(string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine("guid\tname\tcomponents");
        // Prefabs are listed by name; a name without a prefab entity still gets a row, marked <no
        // entity>.
        foreach (var kv in Core.AllNames.OrderBy(k => k.Value, StringComparer.Ordinal))
        {
            if (!Core.TryPrefab(new PrefabGUID(kv.Key), out var e))
            {
                sb.AppendLine($"{kv.Key}\t{kv.Value}\t<no entity>");
                continue;
            }
            sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\t').AppendLine(Components(e));
        }
        File.WriteAllText(path, sb.ToString());
    }

    static void DumpAround(string vbloodNamePart, float radius, string tsv, string full)
    {
        var vbloods = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled,
            typeof(VBloodUnit), typeof(PrefabGUID)));
        float3 center = float3.zero;
        bool found = false;
        var centers = new StringBuilder();
        foreach (var v in vbloods)
        {
            string name = Core.Name(Ecs.Guid(v));
            float3 p = Ecs.Has<Translation>(v) ? Ecs.Read<Translation>(v).Value : float3.zero;
            centers.AppendLine($"# vblood {name} {p}");
            // The first V Blood in query order whose name contains the part becomes the center. If
            // none matches, the center stays at the origin with found=false, and the radius is
            // measured from there.
            if (!found && name.Contains(vbloodNamePart)) { center = p; found = true; }
        }
        centers.AppendLine($"# center {center} found={found}");

        // The # lines are kept as the head of the table file, above the column header.
        var sb = centers;
        sb.AppendLine("dist\tname\tguid\tx\ty\tz\tentity\tcomponents");
        var native = new StringBuilder();
        var with3d = Ecs.ToList(Ecs.Query(EntityQueryOptions.IncludeDisabled,
            typeof(Translation), typeof(PrefabGUID)));
        var rows = new List<(float Dist, string Row, Entity E)>();
        foreach (var e in with3d)
        {
            float3 p = Ecs.Read<Translation>(e).Value;
            // Distance is horizontal only, on x and z; for example, p=(3, 50, 4) with the center
            // at the origin gives d=5, whatever the height.
            float d = math.distance(p.xz, center.xz);
            // The bound is inclusive, so an entity exactly at the radius is kept.
            if (d > radius) continue;
            var guid = Ecs.Guid(e);
            string name = Core.Name(guid);
            rows.Add((d, $"{d:F1}\t{name}\t{guid.GuidHash}\t{p.x:F2}\t{p.y:F2}\t{p.z:F2}\t{e.Index}:{e.Version}\t{Components(e)}", e));
        }
        foreach (var row in rows.OrderBy(r => r.Dist)) sb.AppendLine(row.Row);
        File.WriteAllText(tsv, sb.ToString());

        // Full component dumps are limited to the nearest 400 entities, while the table lists
        // every entity in range.
        foreach (var r in rows.OrderBy(r => r.Dist).Take(400))
        {
            var dump = new Il2CppSystem.Text.StringBuilder();
            try { EntityDebuggingUtility.DumpEntity(Core.Server, r.E, true, dump); }
            catch (Exception ex) { dump.Append(ex.Message); }
            native.AppendLine($"==== {Core.Name(Ecs.Guid(r.E))} {r.E.Index}:{r.E.Version} d={r.Dist:F1}");
            native.AppendLine(dump.ToString());
        }
        File.WriteAllText(full, native.ToString());
        // The logged count covers all rows in range, not just the 400 dumped.
        Core.Log.LogInfo($"dt-probe: {vbloods.Count} vbloods, {rows.Count} entities within {radius} m of {vbloodNamePart} at {center}");
    }
}
