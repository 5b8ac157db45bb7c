using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DraculaTrainingRoom.Server;

/// <summary>
/// Server-channel command. Replies go to the requesting client only; other players never
/// see them because they are system messages addressed to one user.
/// </summary>
internal sealed class Request
{
    public int Id;
    public string Command;
    public string Body;
    public Entity User;
    public Entity Character;
}

internal static class ServerChannel
{
    /// <summary>
    /// Command names match case-sensitively; registering an existing name replaces its handler.
    /// </summary>
    static readonly Dictionary<string, Func<Request, (bool Ok, string Text)>> handlers =
        new(StringComparer.Ordinal);

    /// <summary>Register an extra command.</summary>
    public static void Register(string command, Func<Request, (bool Ok, string Text)> handler)
        => handlers[command] = handler;

    /// <summary>Encode and send a reply to one client.</summary>
    public static void Send(Entity userEntity, int id, bool ok, string body)
    {
        var user = Ecs.Read<User>(userEntity);
        var lines = Protocol.Reply(id, ok, body);
        foreach (string text in lines)
        {
            // Each line must fit a 512-byte fixed string, so Protocol.Reply is relied on to split
            // long bodies.
            var fixedText = new Unity.Collections.FixedString512Bytes(text);
            ProjectM.ServerChatUtils.SendSystemMessageToClient(Core.EntityManager, user, ref fixedText);
        }
    }

    /// <summary>Push an update to a player's client.</summary>
    public static void Push(Entity userEntity, string topic, string payload)
        => Send(userEntity, 0, true, topic + "|" + payload);

    static void Handle(Request r)
    {
        bool ok;
        string text;
        // Unknown commands and handler exceptions both turn into a failed reply instead of
        // escaping the chat system.
        if (!handlers.TryGetValue(r.Command, out var handler)) { ok = false; text = "unknown command " + r.Command; }
        else
        {
            try { (ok, text) = handler(r); }
            catch (Exception ex)
            {
                ok = false;
                text = ex.Message;
                Core.Log.LogError($"request {r.Command} failed: {ex}");
            }
        }
        // Id 0 marks a request that expects no reply; pushes also use 0.
        if (r.Id != 0) Send(r.User, r.Id, ok, text);
    }

    /// <summary>
    /// Runs inside the game's ChatMessageSystem.OnUpdate as a prefix, so our request messages
    /// are taken out and destroyed before the game processes the chat queue.
    /// </summary>
    [HarmonyPatch(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate))]
    static class ChatPatch
    {
        static void Prefix(ChatMessageSystem __instance)
        {
            // Before the server is ready, chat is left entirely to the game.
            if (!Core.Ready) return;
            var queued = __instance._ChatMessageQuery.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var e in queued)
                {
                    var message = Ecs.Read<ChatMessageEvent>(e);
                    string text = message.MessageText.Value;
                    // Only protocol messages are consumed; normal chat stays queued for the game.
                    if (!Protocol.IsOurs(text)) continue;
                    var from = Ecs.Read<FromCharacter>(e);
                    // The message is destroyed even when parsing fails, so a malformed request
                    // never appears in chat.
                    Core.EntityManager.DestroyEntity(e);
                    if (Protocol.TryParseRequest(text, out int id, out string command, out string body))
                        Handle(new Request { Id = id, Command = command, Body = body, User = from.User, Character = from.Character });
                }
            }
            finally { queued.Dispose(); }
        }
    }
}
