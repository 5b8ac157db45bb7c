/*
 * Finds the world named "Server" once and caches its prefab collection, script mapper and debug
 * events system, also pointing Ecs at that world. It builds a hash-to-name table from spawnable
 * prefab names and fills gaps with asset names, giving Name and GuidByName their lookups. A single
 * persistent host object provides Unity coroutines on demand.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Physics;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DraculaTrainingRoom.Server;

/// The ServerWorld handles and PrefabGUID naming.
internal static class Core
{
    /// <summary>
    /// Created on the first StartCoroutine call and marked DontDestroyOnLoad, so every later
    /// coroutine runs on the same host across scene loads.
    /// </summary>
    static MonoBehaviour? host;

    public static World? Server { get; private set; }
    public static EntityManager EntityManager => Server!.EntityManager;
    public static PrefabCollectionSystem PrefabCollection { get; private set; } = null!;
    public static ServerScriptMapper ScriptMapper { get; private set; } = null!;
    public static ServerGameManager GameManager => ScriptMapper._ServerGameManager;
    public static ProjectM.DebugEventsSystem DebugEvents { get; private set; } = null!;
    public static ManualLogSource Log => Plugin.LogInstance;
    public static bool Ready { get; private set; }

    /// Data folder under the BepInEx root.
    public static string DataDir => Path.Combine(Paths.BepInExRootPath, "DraculaTrainingRoom");

    static readonly Dictionary<int, string> names = new();

    public static void Initialize()
    {
        // Succeeds only once; if the Server world is missing, Ready stays false and a later call
        // can try again.
        if (Ready)
        {
            return;
        }
        foreach (World world in World.s_AllWorlds)
        {
            if (world.Name == "Server")
            {
                Server = world;
            }
        }
        if (Server == null)
        {
            Log.LogError("No Server world");
            return;
        }

        // Ecs extension methods target the server world from this point on.
        Ecs.World = Server;
        PrefabCollection = Server.GetExistingSystemManaged<PrefabCollectionSystem>();
        ScriptMapper = Server.GetExistingSystemManaged<ServerScriptMapper>();
        DebugEvents = Server.GetExistingSystemManaged<DebugEventsSystem>();

        // Spawnable names are loaded first and take priority; the asset-name pass below only fills
        // hashes still without a name.
        foreach (var entry in PrefabCollection._SpawnableNameToPrefabGuidDictionary)
        {
            names[entry.Value.GuidHash] = entry.Key;
        }
        NativeParallelHashMap<PrefabGUID, Entity> prefabMap = PrefabCollection._PrefabGuidToEntityMap;
        using NativeArray<PrefabGUID> guids = prefabMap.GetKeyArray(Allocator.Temp);
        foreach (PrefabGUID guid in guids)
        {
            if (!names.ContainsKey(guid.GuidHash) &&
                PrefabCollection._PrefabDataLookup.TryGetValue(guid, out ConvertedAssetData asset))
            {
                names[guid.GuidHash] = asset.AssetName.Value;
            }
        }

        // Ensures the data folder and its probe subfolder exist before Ready is reported.
        Directory.CreateDirectory(Path.Combine(DataDir, "probe"));
        Ready = true;
        Log.LogInfo($"Core ready: {names.Count} named prefabs");
    }

    /// <summary>
    /// Falls back to the prefab asset name, then to the hash as a decimal string, and caches
    /// whichever it finds.
    /// </summary>
    public static string Name(PrefabGUID guid)
    {
        if (names.TryGetValue(guid.GuidHash, out string? name))
        {
            return name;
        }
        name = PrefabCollection._PrefabDataLookup.TryGetValue(guid, out ConvertedAssetData asset)
            ? asset.AssetName.Value
            : guid.GuidHash.ToString();
        names[guid.GuidHash] = name;
        return name;
    }

    public static bool TryPrefab(PrefabGUID guid, out Entity prefab) =>
        PrefabCollection._PrefabGuidToEntityMap.TryGetValue(guid, out prefab);

    static Dictionary<string, int>? byName;

    /// Name (as returned by Core.Name) -> PrefabGUID.
    public static PrefabGUID GuidByName(string name)
    {
        // The reverse table is built once, on the first call, from the names known then; if two
        // hashes share a name, the last one iterated keeps it.
        if (byName == null)
        {
            byName = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var pair in names)
            {
                byName[pair.Value] = pair.Key;
            }
        }
        // An unknown name returns a PrefabGUID whose hash is 0.
        return byName.TryGetValue(name, out int hash) ? new PrefabGUID(hash) : new PrefabGUID(0);
    }

    /// Every named prefab.
    public static IEnumerable<KeyValuePair<int, string>> AllNames => names;

    /// Coroutines need a MonoBehaviour; one only, started lazily.
    public static Coroutine StartCoroutine(IEnumerator routine)
    {
        if (host == null)
        {
            GameObject holder = new("DraculaTrainingRoom");
            host = holder.AddComponent<IgnorePhysicsDebugSystem>(); // any stock MonoBehaviour works
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }
        return host!.StartCoroutine(routine.WrapToIl2Cpp());
    }
}
