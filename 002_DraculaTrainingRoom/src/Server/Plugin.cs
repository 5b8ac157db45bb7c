/*
 * BepInEx entry point for the dedicated server process. Load turns the -dtProbe and -dtTest
 * command-line flags into static switches, sends Scheduler routine errors to the log, and applies
 * every Harmony patch in the assembly; Unload removes them again.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace DraculaTrainingRoom.Server;

[BepInPlugin(Guid, "Dracula Training Room (server)", ModInfo.Version)]
[BepInProcess("VRisingServer.exe")]
public class Plugin : BasePlugin
{
    public const string Guid = "Altalix.VRising.DraculaTrainingRoom.Server";

    internal static ManualLogSource? LogInstance;
    internal static Harmony? Harmony;
    internal static bool ProbeMode;

    public override void Load()
    {
        LogInstance = Log;
        var cliArgs = Environment.GetCommandLineArgs();
        ProbeMode = cliArgs.Any(a => a.Equals("-dtProbe", StringComparison.OrdinalIgnoreCase));
        TestCommands.Enabled = cliArgs.Any(a => a.Equals("-dtTest", StringComparison.OrdinalIgnoreCase));

        Scheduler.OnError = message => Log.LogError($"routine failed: {message}");

        Harmony = new Harmony(Guid);
        // PatchAll picks up the [HarmonyPatch] classes, including the bootstrap hooks and the save
        // guard.
        Harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("Dracula Training Room server plugin loaded");
    }

    public override bool Unload()
    {
        Harmony?.UnpatchSelf();
        return true;
    }
}
