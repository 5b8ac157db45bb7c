// Stand-in for the mod loader: finds the plug-in classes of the program it plays, sets Paths,
// creates them and calls Load(); prints the BepInEx log.
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace DraculaTrainingRoom.Host;

public static class Loader
{
    public const string ClientProcess = "VRising.exe";
    public const string ServerProcess = "VRisingServer.exe";

    static readonly HashSet<string> loaded = new();
    public static readonly List<BasePlugin> Plugins = new();

    /// The program each plug-in's log belongs to.
    public static readonly Dictionary<ManualLogSource, string> Sources = new();
    /// Where a program's log goes besides the console (the server's -logFile).
    public static readonly Dictionary<string, string> LogFiles = new();

    /// Every log line so far, as printed.
    public static readonly List<string> Log = new();
    public static bool Echo = true;

    sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e)
        {
            string line = e.ToString();
            lock (Log) Log.Add(line);
            if (Echo) Console.WriteLine(line);
            if (e.Source != null && Sources.TryGetValue(e.Source, out string process) && LogFiles.TryGetValue(process, out string file))
                File.AppendAllText(file, line + Environment.NewLine);
        }
        public void Dispose() => Console.Out.Flush();
    }

    /// The game root: where BepInEx/ lies.
    public static string GameRoot(string[] args) =>
        Path.GetFullPath(Arg(args, "-gameRoot") ?? Environment.GetEnvironmentVariable("DT_GAME_ROOT") ?? "game");

    public static string Arg(string[] args, string flag)
    {
        int at = Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// Loads, once per process, the plug-ins marked for that program.
    public static void LoadPlugins(string process, string gameRoot, string bepInExFolder = "BepInEx")
    {
        if (!loaded.Add(process)) return;
        if (Logger.Listeners.Count == 0) Logger.Listeners.Add(new Listener());
        Paths.GameRootPath = gameRoot;
        string bepInEx = Path.Combine(gameRoot, bepInExFolder);
        if (Paths.DefaultRoot == "") Paths.DefaultRoot = bepInEx;
        Directory.CreateDirectory(bepInEx);
        string folder = Path.GetDirectoryName(typeof(Loader).Assembly.Location)!;
        foreach (string file in Directory.GetFiles(folder, "DraculaTrainingRoom.*.dll"))
        {
            Assembly assembly = Assembly.LoadFrom(file);
            // Only a plug-in of this program gets this loader's folder: the other program's keeps its own.
            Type[] types = assembly.GetTypes().Where(type => typeof(BasePlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null
                && type.GetCustomAttributes<BepInProcess>().Any(p => p.ProcessName.Equals(process, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (types.Length > 0) Paths.SetRoot(assembly, bepInEx);
            foreach (Type type in types)
            {
                BasePlugin plugin = (BasePlugin)Activator.CreateInstance(type)!;
                Plugins.Add(plugin);
                Sources[plugin.Log] = process;
                plugin.Load();
            }
        }
    }
}
