/*
 * Injects the mod into the dedicated server that the client spawns when hosting. A Harmony prefix
 * on StunProcess_PInvoke.Start recognises VRisingServer.exe, may let the test harness rewrite the
 * arguments, appends the doorstop options built by Prepare, and removes DOORSTOP_ variables from
 * the client's environment; the postfix reports the process id and restores those variables.
 * Prepare finds the server folder, copies the doorstop winhttp.dll there with a config written as
 * disabled, and mirrors core, plugins, patchers and unity-libs into a sibling BepInEx_Server
 * folder whose console logging is turned off. The appended command-line flags enable doorstop for
 * that launch only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using ProjectM.Shared;

namespace DraculaTrainingRoom.Client;

/// Gets the mod into the server process the main menu spawns when the player hosts. The server
/// folder receives the game's doorstop, and the installation's BepInEx and plugins are mirrored
/// into a separate BepInEx folder at every launch.
internal static class ServerLaunch
{
    /// <summary>
    /// Written only when the server folder has no doorstop_config.ini; an existing file is never
    /// overwritten.
    /// </summary>
    private const string DisabledIni = "[General]\nenabled = false\n";

    public static bool IsServerExe(string fileName)
        => Path.GetFileName(fileName ?? "").Equals("VRisingServer.exe", StringComparison.OrdinalIgnoreCase);

    /// The running server's own folder, whatever it is called: the installer does not force the name.
    private static string ServerDir(string fileName, string dir)
    {
        // Candidates in order: the directory of fileName, that directory combined with dir, then
        // <game>/VRising_Server; the first that holds VRisingServer.exe wins. For example,
        // "VRising_Server\VRisingServer.exe" with dir "C:\Game" resolves through the second
        // candidate to C:\Game\VRising_Server unless the relative path already resolves from the
        // working directory.
        foreach (string cand in new[]
        {
            Path.GetDirectoryName(fileName),
            string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, Path.GetDirectoryName(fileName) ?? ""),
            Path.Combine(BepInEx.Paths.GameRootPath, "VRising_Server"),
        })
        {
            if (!string.IsNullOrEmpty(cand) && File.Exists(Path.Combine(cand, "VRisingServer.exe")))
                return Path.GetFullPath(cand);
        }
        // Used even when no VRisingServer.exe exists there.
        return Path.Combine(BepInEx.Paths.GameRootPath, "VRising_Server");
    }

    /// Returns what the caller must append to the server's command line, or an empty string when
    /// the injection cannot be set up (the server then keeps running without the mod).
    public static string Prepare(string fileName, string dir)
    {
        string serverDir = ServerDir(fileName, dir);
        string winhttp = Path.Combine(BepInEx.Paths.GameRootPath, "winhttp.dll");
        string coreclr = Path.Combine(BepInEx.Paths.GameRootPath, "dotnet");
        // Both must exist in the game root; otherwise nothing is copied and the arguments are left
        // unchanged.
        if (!File.Exists(winhttp) || !Directory.Exists(coreclr))
        {
            Core.Log.LogError("server launch: doorstop (winhttp.dll) or dotnet missing in the game folder; the hosted server runs without mods");
            return "";
        }

        string srvWinhttp = Path.Combine(serverDir, "winhttp.dll");
        // The server copy is replaced when it is absent or its size differs from the game's copy.
        if (!File.Exists(srvWinhttp) ||
            new FileInfo(srvWinhttp).Length != new FileInfo(winhttp).Length)
            File.Copy(winhttp, srvWinhttp, true);

        string srvConfig = Path.Combine(serverDir, "doorstop_config.ini");
        if (!File.Exists(srvConfig)) File.WriteAllText(srvConfig, DisabledIni);

        string srvBepinex = PrepareServerBepInEx();
        // Runs before the process exists; the postfix later supplies its id through Launched.
        HostedServerWait.Launching(srvBepinex);
        string target = Path.Combine(srvBepinex, "core", "BepInEx.Unity.IL2CPP.dll");
        // The leading space lets the result be appended directly to the existing arguments, and
        // paths are quoted in case they contain spaces.
        return $" --doorstop-enabled true --doorstop-target-assembly \"{target}\"" +
               $" --doorstop-clr-corlib-dir \"{coreclr}\" --doorstop-clr-runtime-coreclr-path \"{Path.Combine(coreclr, "coreclr.dll")}\"";
    }

    private static string PrepareServerBepInEx()
    {
        string mainRoot = BepInEx.Paths.BepInExRootPath;
        // A sibling of the main root, for example <game>/BepInEx becomes <game>/BepInEx_Server.
        string serverRoot = Path.Combine(Path.GetDirectoryName(mainRoot), "BepInEx_Server");
        Directory.CreateDirectory(serverRoot);

        // The config folder is not mirrored, and subfolders missing from the main root are
        // skipped.
        foreach (string sub in new[] { "core", "plugins", "patchers", "unity-libs" })
        {
            string src = Path.Combine(mainRoot, sub);
            if (Directory.Exists(src)) Mirror(src, Path.Combine(serverRoot, sub));
        }

        // The server's BepInEx runs without a console window.
        string srvConfigDir = Path.Combine(serverRoot, "config");
        Directory.CreateDirectory(srvConfigDir);
        string srvBepCfg = Path.Combine(srvConfigDir, "BepInEx.cfg");
        string mainBepCfg = Path.Combine(mainRoot, "config", "BepInEx.cfg");
        // Generated only once. Later changes to the main BepInEx.cfg do not reach the server copy,
        // and hand edits to the server copy are kept.
        if (!File.Exists(srvBepCfg) && File.Exists(mainBepCfg))
        {
            var lines = File.ReadAllLines(mainBepCfg).ToList();
            bool inConsole = false;
            for (int i = 0; i < lines.Count; i++)
            {
                // Section headers set inConsole, which is true only inside exactly
                // [Logging.Console]. Every line there that starts with Enabled becomes "Enabled =
                // false". Lines are matched as written, without trimming leading spaces.
                if (lines[i].StartsWith("[")) inConsole = lines[i].Trim() == "[Logging.Console]";
                else if (inConsole && lines[i].StartsWith("Enabled")) lines[i] = "Enabled = false";
            }
            File.WriteAllLines(srvBepCfg, lines);
        }

        return serverRoot;
    }

    /// Copies whatever is missing or different (size + timestamp), never deleting what remains.
    private static void Mirror(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (string f in Directory.GetFiles(src))
        {
            string to = Path.Combine(dst, Path.GetFileName(f));
            var from = new FileInfo(f);
            if (File.Exists(to))
            {
                var target = new FileInfo(to);
                // Skipped only when sizes match and the target is not older. For example, a file
                // of the same size with a newer source timestamp is copied again.
                if (target.Length == from.Length && target.LastWriteTimeUtc >= from.LastWriteTimeUtc) continue;
            }
            File.Copy(f, to, true);
        }
        // Recurses into subdirectories with the same rules; files that exist only in dst are left
        // alone.
        foreach (string d in Directory.GetDirectories(src))
            Mirror(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// Doorstop's own variables are hidden from the spawned server, which inherits the client's
    /// environment, and restored once it has started.
    private static readonly Dictionary<string, string> savedEnv = new();

    [HarmonyPatch(typeof(StunProcess_PInvoke), nameof(StunProcess_PInvoke.Start))]
    private static class StartPatch
    {
        private static void Prefix(string fileName, ref string arguments, string dir)
        {
            if (!IsServerExe(fileName)) return;
            // Cleared before the test harness or Prepare runs, so the wait state starts fresh for
            // this launch.
            HostedServerWait.Clear();
            if (TestHarness.Enabled)
            {
                try
                {
                    arguments = TestHarness.RedirectHostedServer(arguments);
                }
                catch (Exception e)
                {
                    TestHarness.Log("FATAL hosted server not redirected to the bench: " + e.Message);
                    // On failure the server is given arguments that make it quit at once, and no
                    // injection is attempted.
                    arguments = "-batchMode -nographics -quit";
                    return;
                }
            }
            try
            {
                // An empty result from Prepare leaves the arguments unchanged, but the variables
                // below are still removed.
                arguments += Prepare(fileName, dir);
                savedEnv.Clear();
                foreach (System.Collections.DictionaryEntry v in Environment.GetEnvironmentVariables())
                {
                    string key = (string)v.Key;
                    if (!key.StartsWith("DOORSTOP_", StringComparison.OrdinalIgnoreCase)) continue;
                    savedEnv[key] = (string)v.Value;
                    // A null value deletes the variable, so the child inherits no DOORSTOP_
                    // settings and relies on the appended flags.
                    Environment.SetEnvironmentVariable(key, null);
                }
                Core.Log.LogInfo($"server launch: {fileName} {arguments}");
            }
            catch (Exception e) { Core.Log.LogError($"server launch: could not prepare the modded server: {e}"); }
        }

        private static void Postfix(StunProcess_PInvoke __instance, string fileName)
        {
            if (!IsServerExe(fileName)) return;
            HostedServerWait.Launched(__instance.ProcessId);
            // Puts back every variable removed by the prefix, including those removed before a
            // failure in it.
            foreach (var kv in savedEnv) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            savedEnv.Clear();
        }
    }
}
