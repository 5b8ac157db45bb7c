// The host program: the dedicated server with the server plug-in (-server), or the game client.
using DraculaTrainingRoom.Host;

args = Environment.GetCommandLineArgs();
string root = Loader.GameRoot(args);
bool interactive = !Console.IsInputRedirected;

if (args.Any(a => a.Equals("-server", StringComparison.OrdinalIgnoreCase)))
{
    string data = Loader.Arg(args, "-persistentDataPath") ?? Path.Combine(root, "data");
    string save = Loader.Arg(args, "-saveName") ?? "world1";
    Loader.LoadPlugins(Loader.ServerProcess, root);
    ServerGame server = new(ServerGame.SaveFolder(data, save), save);
    while (!server.Loaded) server.Frame();
    server.Join(Loader.Arg(args, "-playerName") ?? "Bench", 76561190000000001UL);
    server.Run(0.5f);
    Pump(server.Act, server.Frame);
    return 0;
}

{
    string data = Loader.Arg(args, "-persistentDataPath") ?? Path.Combine(root, "data");
    Loader.LoadPlugins(Loader.ClientProcess, root);
    ClientGame client = new(root, data)
    {
        HostLoadSeconds = float.Parse(Loader.Arg(args, "-hostLoadSeconds") ?? "3", System.Globalization.CultureInfo.InvariantCulture),
    };
    client.Frame();
    Pump(client.Act, client.Frame);
    if (args.Any(a => a.Equals("-dtTest", StringComparison.Ordinal))) return client.RunBench() ? 0 : 1;
    return 0;
}

/// Reads typed lines on a background thread and runs a frame between lines; in real time at a
/// terminal, at full speed when the lines are piped in. At the end of input, one more second runs.
void Pump(Action<string> act, Action frame)
{
    var lines = new System.Collections.Concurrent.BlockingCollection<string>();
    new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
    while (!lines.IsCompleted)
    {
        if (lines.TryTake(out string line, interactive ? 33 : Timeout.Infinite))
        {
            if (line.Trim() == "/quit") return;
            if (line.Trim().Length > 0) act(line.Trim());
        }
        frame();
    }
    for (int i = 0; i < 30; i++) frame();
}
