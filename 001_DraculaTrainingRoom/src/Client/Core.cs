using System.Collections;
using System.IO;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Physics;
using Unity.Entities;
using UnityEngine;

using UCollections = BepInEx.Unity.IL2CPP.Utils.Collections;

namespace DraculaTrainingRoom.Client;

/// <summary>
/// Lazily finds the client world and the local player entities, and owns the coroutine host.
/// </summary>
internal static class Core
{
  public static ManualLogSource Log => Plugin.LogInstance;
  public static string DataDir
    => Path.Combine(BepInEx.Paths.BepInExRootPath, "DraculaTrainingRoom");

  private static World client;
  public static int Session { get; private set; }

  public static World ClientWorld
  {
    get
    {
      // A world destroyed with its session fails IsCreated and starts a new search.
      if (client != null && client.IsCreated) return client;
      // Only one client world lives at a time: it dies with the session and a
      // new one appears on the next load, so a found world is never stale.
      client = null;
      var all = World.s_AllWorlds;
      for (var i = 0; i < all.Count; i++)
      {
        var w = all[i];
        // The first created world whose name starts with "Client" is used.
        if (!w.Name.StartsWith("Client") || !w.IsCreated) continue;
        client = w;
        break;
      }
      if (client != null)
      {
        // New session: per-session state elsewhere must rebuild itself.
        Ecs.World = client;
        // Counts only on finding a world, so Session goes up once per new client world.
        Session++;
        Log.LogInfo($"client world {client.Name} (session {Session})");
      }
      return client;
    }
  }

  public static EntityManager EntityManager => ClientWorld.EntityManager;

  /// <summary>
  /// Entity.Null whenever there is no client world or no local character yet.
  /// </summary>
  public static Entity LocalCharacter
    => ClientWorld is { } w && ConsoleShared.TryGetLocalCharacterInCurrentWorld(out var c, w) ? c : Entity.Null;
  public static Entity LocalUser
    => ClientWorld is { } w && ConsoleShared.TryGetLocalUserInCurrentWorld(out var u, w) ? u : Entity.Null;

  private static MonoBehaviour host;

  /// <summary>
  /// Il2Cpp routines skip the wrapping but still need host.
  /// </summary>
  public static Coroutine StartIl2CppCoroutine(Il2CppSystem.Collections.IEnumerator routine)
  {
    // An empty routine first makes sure the host behaviour exists.
    StartCoroutine(Empty());
    return host.StartCoroutine(routine);
  }

  private static IEnumerator Empty() { yield break; }

  public static Coroutine StartCoroutine(IEnumerator routine)
  {
    if (host == null)
    {
      var bootstrap = new GameObject("DraculaTrainingRoom.Client");
      // Any MonoBehaviour can host coroutines; this component type is only a carrier.
      host = bootstrap.AddComponent<IgnorePhysicsDebugSystem>();
      // Keeps the host, and so the running coroutines, alive across scene loads.
      UnityEngine.Object.DontDestroyOnLoad(bootstrap);
    }
    return host.StartCoroutine(UCollections.CollectionExtensions.WrapToIl2Cpp(routine));
  }
}
