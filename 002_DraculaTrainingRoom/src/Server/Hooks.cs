/*
 * Harmony postfixes on the server bootstrap system drive the mod: every OnUpdate advances
 * Scheduler, and ServerLoadingCompleted writes a ready marker holding the process id, then starts
 * the mod. The static done flag makes the start sequence run only once per process, even if
 * loading completes again, while the marker is rewritten on every call. Command-line flags then
 * ask for one-off dumps and censuses, with the delayed census run as a Scheduler routine.
 */
using HarmonyLib;
using ProjectM;

namespace DraculaTrainingRoom.Server;

[HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUpdate))]
internal static class SchedulerTickPatch
{
    static void Postfix() => Scheduler.Tick();
}

[HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.ServerLoadingCompleted))]
internal static class InitAfterLoadPatch
{
    static bool done;

    private static System.Collections.IEnumerator CensusLater()
    {
        // Yields a Wait(60) to Scheduler before the second census, which is labelled "60s" to tell
        // it apart from the "load" census.
        yield return new Wait(60);
        Probe.Census("60s");
    }

    static void Postfix()
    {
        Core.Log.LogInfo("ServerLoadingCompleted");
        try
        {
            System.IO.Directory.CreateDirectory(Core.DataDir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Core.DataDir, "hosted_ready.txt"),
                Environment.ProcessId.ToString());
        }
        catch (Exception ex) { Core.Log.LogWarning($"hosted_ready.txt not written: {ex.Message}"); }
        if (done) return;
        done = true;
        // One try covers the whole start sequence, so a failing step skips every later step and is
        // logged instead of escaping into the game's bootstrap.
        try
        {
            Core.Initialize();
            LoadOptimizations.AnchorShadowRealm();
            Structures.Ensure();
            TestCommands.Register();
            MirrorService.Register();
            Dracula.Reset();
            Arena.Start();
            if (Plugin.ProbeMode) Probe.Run();

            var cli = Environment.GetCommandLineArgs();
            var dumpAt = Array.FindIndex(cli, a => a.Equals("-dtDump", StringComparison.OrdinalIgnoreCase));
            var dumpLiveAt = Array.FindIndex(cli, a => a.Equals("-dtDumpLive", StringComparison.OrdinalIgnoreCase));
            if (dumpLiveAt >= 0 && dumpLiveAt + 1 < cli.Length)
            {
                var live = Dracula.Find();
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Core.DataDir, "probe"));
                System.IO.File.WriteAllText(System.IO.Path.Combine(Core.DataDir, "probe", "live_dracula.txt"),
                    Probe.DumpEntityText(live));
                Core.Log.LogInfo("dt-dump: live dracula");
            }
            if (cli.Any(a => a.Equals("-dtCensus", StringComparison.OrdinalIgnoreCase)))
            {
                Probe.Census("load");
                Scheduler.Start(CensusLater(), "census");
            }
            // The argument after -dtDump is split on commas, so "-dtDump A,B" asks for the prefabs
            // named A and B.
            if (dumpAt >= 0 && dumpAt + 1 < cli.Length)
                Core.Log.LogInfo($"dt-dump: {Probe.DumpPrefabsNamed(cli[dumpAt + 1].Split(','), "cli")} prefabs");
        }
        catch (Exception ex) { Core.Log.LogError($"Initialization failed: {ex}"); }
    }
}
