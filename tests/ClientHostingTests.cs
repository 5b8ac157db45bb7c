/*
 * Drives the client program through HostRun scripts and checks its log and the files it leaves
 * behind. A save without the mod's stamp is refused until its dialog is dismissed. Hosting copies
 * the BepInEx installation into BepInEx_Server and passes doorstop arguments only when winhttp.dll
 * and a dotnet folder exist. The client keeps waiting for a slow modded server. The last two tests
 * call SaveGuard and HostedServerWait directly, pointing Application.persistentDataPath at a
 * temporary folder and ageing a private start time by reflection.
 */
extern alias client;
using System.Diagnostics;
using System.Reflection;
using SaveGuard = client::DraculaTrainingRoom.Client.SaveGuard;
using HostedServerWait = client::DraculaTrainingRoom.Client.HostedServerWait;

namespace DraculaTrainingRoom.Tests;

/// Hosting from the client program: the save guard, the injection into the hosted server, the
/// hosted wait; and the Devourer's timer in the salvage menu.
public class ClientHostingTests
{
    /// A game root whose installation can inject the mod into a hosted server.
    static string ModdedRoot()
    {
        // The hosting code checks the game root for winhttp.dll and a dotnet folder. The file's
        // text matters only because a later assertion compares it after it is copied into
        // VRising_Server.
        string root = HostRun.NewRoot();
        File.WriteAllText(Path.Combine(root, "winhttp.dll"), "doorstop");
        Directory.CreateDirectory(Path.Combine(root, "dotnet"));
        return root;
    }

    [Fact]
    public void ForeignSaveIsRefusedInFrenchUntilOkAndANewSaveLaunches()
    {
        string root = HostRun.NewRoot();
        string old = Path.Combine(root, "data", "Saves", "v4", "old");
        Directory.CreateDirectory(old);
        // An empty AutoSave file is enough to make the folder a save, and with no
        // DraculaTrainingRoom.json beside it the guard treats the save as foreign.
        File.WriteAllText(Path.Combine(old, "AutoSave_1.save"), "");
        // The script picks French, tries to host the unstamped save, prints the UI, dismisses the
        // dialog with OK, then hosts a new save; splitting the output on the OK click separates
        // what happened before it from what happened after.
        HostRun run = HostRun.Start(root, "", "lang French", "host old", "ui", "click OK", "ui", "host fresh", "/wait 1");
        string[] parts = run.Output.Split("[client] clicked \"OK\"");
        // Exactly two parts means the OK click was logged once.
        Assert.Equal(2, parts.Length);
        Assert.Contains("save guard: 'old' was not made with Dracula Training Room; not starting it", parts[0]);
        Assert.Contains("Cette sauvegarde n'a pas été faite avec Dracula Training Room", parts[0]);
        // No server launch line appears before the click, so the guard stops hosting before any
        // server process starts.
        Assert.DoesNotContain("server launch:", parts[0]);
        // After OK the guard dialog is gone from the ui print, and the new save is hosted under
        // Saves/v4.
        Assert.DoesNotContain("DraculaTrainingRoomSaveGuard", parts[1]);
        Assert.Contains("[client] hosting fresh in " + Path.Combine(root, "data", "Saves", "v4", "fresh"), parts[1]);
    }

    [Fact]
    public void HostedServerGetsTheModWhenTheInstallationHasItAndRunsUnmoddedOtherwise()
    {
        string root = ModdedRoot(), bep = Path.Combine(root, "BepInEx");
        // Each BepInEx subfolder gets one file whose text is its own path, so the copies can be
        // checked for content as well as presence.
        foreach (string file in new[] { "core/BepInEx.Unity.IL2CPP.dll", "plugins/sub/p.dll", "patchers/x.dll", "unity-libs/u.dll" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(bep, file))!);
            File.WriteAllText(Path.Combine(bep, file), file);
        }
        Directory.CreateDirectory(Path.Combine(bep, "config"));
        // Both logging sections are enabled here; the server's copy must come out with only the
        // console section turned off.
        File.WriteAllText(Path.Combine(bep, "config", "BepInEx.cfg"), "[Logging.Console]\nEnabled = true\n\n[Logging.Disk]\nEnabled = true\n");
        // -hostLoadSeconds 0 lets the hosted server come up at once. The extra environment
        // variable exercises the report of which doorstop variables the server and the client
        // process each see.
        HostRun run = HostRun.Start(root, "-hostLoadSeconds 0", new Dictionary<string, string> { ["DOORSTOP_INVOKE_DLL_PATH"] = "x" }, "host fresh", "/wait 1");

        string server = Path.Combine(root, "BepInEx_Server");
        // The server is launched with doorstop enabled on its command line, targeting the IL2CPP
        // loader inside the copied BepInEx_Server tree rather than the client's BepInEx folder.
        Assert.Contains($"--doorstop-enabled true --doorstop-target-assembly \"{Path.Combine(server, "core", "BepInEx.Unity.IL2CPP.dll")}\"", run.Output);
        Assert.Contains("[client] doorstop variables: server none, client DOORSTOP_INVOKE_DLL_PATH", run.Output);
        Assert.Contains("[Info   :Dracula Training Room (server)] Dracula Training Room server plugin loaded", run.Output);
        Assert.Equal("doorstop", File.ReadAllText(Path.Combine(root, "VRising_Server", "winhttp.dll")));
        // The server folder gets its own winhttp.dll plus a doorstop_config.ini that disables it,
        // so only the command-line arguments above turn injection on.
        Assert.Equal("[General]\nenabled = false\n", File.ReadAllText(Path.Combine(root, "VRising_Server", "doorstop_config.ini")));
        foreach (string file in new[] { "core/BepInEx.Unity.IL2CPP.dll", "plugins/sub/p.dll", "patchers/x.dll", "unity-libs/u.dll" })
            Assert.Equal(file, File.ReadAllText(Path.Combine(server, file)));
        Assert.Equal(new[] { "[Logging.Console]", "Enabled = false", "", "[Logging.Disk]", "Enabled = true" },
            File.ReadAllLines(Path.Combine(server, "config", "BepInEx.cfg")));

        // A root without winhttp.dll or dotnet still hosts, with an unmodded server, and the
        // client still connects.
        HostRun bare = HostRun.Start(HostRun.NewRoot(), "-hostLoadSeconds 0", "host fresh", "/wait 1");
        Assert.Contains("server launch: doorstop (winhttp.dll) or dotnet missing in the game folder; the hosted server runs without mods", bare.Output);
        Assert.DoesNotContain("--doorstop-enabled", bare.Output);
        Assert.DoesNotContain("(server)]", bare.Output);
        Assert.Contains("[client] connected (Client_1)", bare.Output);
    }

    [Fact]
    public void ClientWaitsForTheModdedServerPastItsRetryLimit()
    {
        string root = ModdedRoot();
        // The server takes 8 seconds to load while the script waits 10, so the client must outlast
        // its usual connect retries without reporting a failure.
        HostRun run = HostRun.Start(root, "-hostLoadSeconds 8", "host fresh", "/wait 10");
        // The "still starting" note is printed exactly once, not on every retry.
        Assert.Single(run.Output.Split('\n'), l => l.Contains("hosted wait: the modded server is still starting"));
        Assert.DoesNotContain("could not connect", run.Output);
        Assert.True(run.Output.IndexOf("hosted wait:") < run.Output.IndexOf("[client] connected (Client_1)"));
        // The modded server writes an integer into hosted_ready.txt in its BepInEx_Server plugin
        // folder.
        Assert.True(int.TryParse(File.ReadAllText(Path.Combine(root, "BepInEx_Server", "DraculaTrainingRoom", "hosted_ready.txt")), out _));
    }

    [Fact]
    public void DevourerMenuShowsOneSecondWhileLoadedAndOtherStationsKeepTheirText()
    {
        // Opens the Devourer menu empty and prints it, feeds it five stones and prints again, then
        // closes it and does the same on an ordinary salvage station.
        HostRun run = HostRun.Start(HostRun.NewRoot(), "", "join", "create Bench", "/wait 1",
            "devourer", "ui", "/devour Item_Ingredient_Stone 5", "/wait 0.5", "ui", "devourer",
            "salvage TM_Salvagestation", "/put Item_Ingredient_Stone 5", "/wait 0.5", "ui");
        Assert.Contains("[client] salvage menu open on Instant Devourer", run.Output);
        Assert.Contains("[client] salvage menu closed", run.Output);
        Assert.Contains("[client] put Item_Ingredient_Stone x5: Success", run.Output);
        // Only the Devourer, while it holds items, shows the one-second timer text; its empty
        // state and the ordinary station show a bare Timer. The three lines follow the order of
        // the three ui prints.
        Assert.Equal(new[] { "Timer", "Timer \"1s\"", "Timer" },
            run.Output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Timer")));
    }

    /// <summary>
    /// An unstamped save in a CloudSaves tree and a gzipped save count as foreign. A stamped
    /// folder, or a folder holding only a settings file, does not.
    /// </summary>
    [Theory]
    [InlineData("CloudSaves/76561197960265729/v4/s", "AutoSave_1.save", false, true)]
    [InlineData("Saves/v4/s", "AutoSave_1.save.gz", false, true)]
    [InlineData("Saves/v4/s", "AutoSave_1.save", true, false)]
    [InlineData("Saves/v4/s", "ServerHostSettings.json", false, false)]
    public void ASaveIsForeignWhenAFolderHoldsSaveFilesWithoutTheStamp(string folder, string file, bool stamped, bool foreign)
    {
        string data = HostRun.NewRoot(), dir = Path.Combine(data, folder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), "");
        if (stamped) File.WriteAllText(Path.Combine(dir, "DraculaTrainingRoom.json"), "{}");
        // SaveGuard looks for saves under Application.persistentDataPath, so pointing that at the
        // temporary folder isolates the check; IsForeignSave receives only the save name.
        UnityEngine.Application.persistentDataPath = data;
        Assert.Equal(foreign, SaveGuard.IsForeignSave("s"));
    }

    [Fact]
    public void WaitingLastsWhileTheServerLivesWithoutReadyFileWithinMaxWait()
    {
        string bep = HostRun.NewRoot(), ready = HostedServerWait.ReadyFile(bep);
        using Process gone = Process.Start("true")!;
        // Starting and waiting out a short process yields the id of a process that has already
        // exited.
        gone.WaitForExit();
        // The private start time is reached by reflection so the test can age the wait without
        // sleeping.
        FieldInfo started = typeof(HostedServerWait).GetField("started", BindingFlags.NonPublic | BindingFlags.Static)!;

        // Launching receives the BepInEx folder whose ready file is watched. Launched receives the
        // server's process id, here the test's own live process.
        HostedServerWait.Launching(bep);
        HostedServerWait.Launched((uint)Environment.ProcessId);
        Assert.True(HostedServerWait.Waiting());
        // Eleven minutes back is beyond the maximum wait, so Waiting turns false even though the
        // process lives and no ready file exists.
        started.SetValue(null, DateTime.UtcNow.AddMinutes(-11));
        Assert.False(HostedServerWait.Waiting());

        // Each later Launched call names another process id; the test expects false with an exited
        // process and, further down, once the ready file exists.
        HostedServerWait.Launched((uint)gone.Id);
        Assert.False(HostedServerWait.Waiting());

        HostedServerWait.Launched((uint)Environment.ProcessId);
        // The ready file's directory has to be created before the file can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(ready)!);
        File.WriteAllText(ready, "1");
        Assert.False(HostedServerWait.Waiting());
    }
}
