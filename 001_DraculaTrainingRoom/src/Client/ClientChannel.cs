/*
 * Sends requests to the server as whisper chat events and receives replies on the same chat path.
 * Each request gets an id from an increasing counter, and its callback waits in a table under that
 * id. A Harmony prefix on the client chat system picks out incoming messages that the protocol
 * recognises and removes them before the game handles them. It then feeds them to one shared
 * assembler. A finished message with id 0 goes to a topic handler, and any other id goes to its
 * waiting callback, which is removed first so it runs at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace DraculaTrainingRoom.Client;

// The client end of the channel: requests go out as vampire chat events and
// come back on the same path.
internal static class ClientChannel
{
  private sealed class Pending
  {
    public Action<bool, string> Callback;
    public float SentAt;
  }

  /// <summary>
  /// Send needs both entities, for FromCharacter and for the receiver's NetworkId.
  /// </summary>
  public static bool Connected
    => Core.LocalCharacter != Entity.Null && Core.LocalUser != Entity.Null;

  private static readonly Dictionary<int, Pending> pending = new();
  /// <summary>
  /// One handler per topic, matched case-sensitively; OnPush replaces any earlier handler for the
  /// same topic.
  /// </summary>
  private static readonly Dictionary<string, Action<string>> topics = new(StringComparer.Ordinal);
  /// <summary>
  /// Shared by every incoming message, so a partly assembled message carries over between Receive
  /// calls.
  /// </summary>
  private static readonly Protocol.Assembler assembler = new();
  /// <summary>
  /// Starts at 1, so a request id is never 0, which Receive treats as an unsolicited push.
  /// </summary>
  private static int nextId = 1;

  public static void OnPush(string topic, Action<string> handler)
    => topics[topic] = handler;

  public static void Send(string command, string body, Action<bool, string> callback = null)
  {
    var id = nextId++;
    // Without a callback the id is still used, but its reply finds no pending entry and is
    // dropped.
    if (callback != null) pending[id] = new Pending { Callback = callback, SentAt = Time.realtimeSinceStartup };

    var text = Protocol.Request(id, command, body);
    var wire = Core.EntityManager.CreateEntity(
      ComponentType.ReadOnly(Il2CppType.Of<FromCharacter>()),
      ComponentType.ReadOnly(Il2CppType.Of<NetworkEventType>()),
      ComponentType.ReadOnly(Il2CppType.Of<SendNetworkEventTag>()),
      ComponentType.ReadOnly(Il2CppType.Of<ChatMessageEvent>())
    );
    Ecs.Write(wire, new FromCharacter { Character = Core.LocalCharacter, User = Core.LocalUser });
    Ecs.Write(wire, new NetworkEventType
    {
      EventId      = NetworkEvents.EventId_ChatMessageEvent,
      IsAdminEvent = false,
      IsDebugEvent = false
    });
    // The request goes out as a whisper addressed to the local user's own NetworkId, not to
    // another player.
    Ecs.Write(wire, new ChatMessageEvent
    {
      MessageText     = new FixedString512Bytes(text),
      MessageType     = ChatMessageType.Whisper,
      ReceiverEntity  = Ecs.Read<NetworkId>(Core.LocalUser)
    });
  }

  /// <summary>
  /// Holds the result, because an iterator cannot return a value; read it once the coroutine has
  /// finished.
  /// </summary>
  public sealed class Call
  {
    public bool Done;
    public bool Ok;
    public string Body;
  }

  public static IEnumerator Ask(string command, string body, Call result, float timeout = 15f)
  {
    Send(command, body, (ok, b) =>
    {
      result.Ok = ok;
      result.Body = b;
      result.Done = true;
    });
    var t0 = Time.realtimeSinceStartup;
    while (!result.Done && Time.realtimeSinceStartup - t0 < timeout) yield return null;
    if (!result.Done) { result.Ok = false; result.Body = "timeout"; }
  }

  private static void Receive(string text)
  {
    // Feed returns false until a whole message has been assembled, so parts of a message wait
    // here.
    if (!assembler.Feed(text, out var id, out var ok, out var body)) return;
    if (id == 0)
    {
      // Unsolicited push: the body is "topic|payload".
      var separator = body.IndexOf('|');
      // "stats|42" gives topic "stats" and payload "42"; "stats" alone gives payload ""; an
      // unknown topic is ignored.
      var topic = separator < 0 ? body : body[..separator];
      if (topics.TryGetValue(topic, out var handler))
        handler(separator < 0 ? "" : body[(separator + 1)..]);
      return;
    }
    if (!pending.Remove(id, out var waiting)) return;
    // A throwing callback is logged, so the other messages in the same frame are still handled.
    try { waiting.Callback(ok, body); }
    catch (Exception e) { Core.Log.LogError($"reply handler failed: {e}"); }
  }

  // The server answers on the same chat path it was asked on.
  [HarmonyPatch(typeof(ClientChatSystem), "OnUpdate")]
  private static class ChatPatch
  {
    static void Prefix(ClientChatSystem __instance)
    {
      // The prefix runs before the system's own OnUpdate, so a message destroyed here is gone
      // before the game handles it.
      Ecs.World = __instance.World;
      var entities = __instance._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
      try
      {
        foreach (var entity in entities)
        {
          if (!Ecs.Has<ChatMessageServerEvent>(entity)) continue;
          var message = Ecs.Read<ChatMessageServerEvent>(entity);
          var text = message.MessageText.Value;
          // Messages that are not ours stay for the game's normal chat handling.
          if (!Protocol.IsOurs(text)) continue;
          __instance.EntityManager.DestroyEntity(entity);
          Receive(text);
        }
      }
      finally
      {
        // The Temp array is disposed in finally, even if Receive throws.
        entities.Dispose();
      }
    }
  }
}
