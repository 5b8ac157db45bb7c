using DraculaTrainingRoom.Host;
using Unity.Entities;

namespace DraculaTrainingRoom.Tests;

/// One stand-in server with the server plug-in, booted in this process as the host boots it; the
/// plug-in loads once per process, so the tests that use it share it and run one after another.
public sealed class ServerFixture
{
    public readonly ServerGame Server;
    public readonly string Root = HostRun.NewRoot();
    public readonly List<string> Chat = new();
    int nextId = 100;

    public ServerFixture()
    {
        Loader.Echo = false;
        Loader.LoadPlugins(Loader.ServerProcess, Root);
        Server = new ServerGame(ServerGame.SaveFolder(Path.Combine(Root, "data"), "world1"), "world1") { Print = _ => { } };
        ProjectM.ChatMessageSystem.Said += (_, text) => Chat.Add(text);
        while (!Server.Loaded) Server.Frame();
        Server.Join("Bench", 76561190000000001UL);
        Server.Run(0.5f);
    }

    public EntityManager EM => Server.World.EntityManager;

    /// Sends a request as the player's client does and returns "ok …" or "error …".
    public string Ask(string command, string body = "")
    {
        int id = nextId++;
        int seen = Server.Received.Count;
        Server.Say(Protocol.Request(id, command, body));
        Server.Frame();
        var assembler = new Protocol.Assembler();
        foreach (string line in Server.Received.Skip(seen))
            if (assembler.Feed(line, out int got, out bool ok, out string reply) && got == id) return (ok ? "ok " : "error ") + reply;
        return null;
    }

    public bool Logged(string text) => Loader.Log.Any(l => l.Contains(text));
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
