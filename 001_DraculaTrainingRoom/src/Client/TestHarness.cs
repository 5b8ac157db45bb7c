/*
 * Runs an automated in-game test of the client mod. Start reads the command-line switches and,
 * only when the test switch is present, schedules Run as a coroutine. Run waits for the main menu,
 * then either hosts a dedicated server inside the bench data folder or joins a given address. It
 * creates a character if asked, runs one scenario coroutine picked by the Scenario string, and
 * finally asks the server to save. Scenarios talk to the server through ClientChannel "dt."
 * requests, drive input and camera through BenchInput and BenchCamera, and record results as
 * PASS/FAIL log lines through Expect and PNG screenshots through Capture; the static fields carry
 * settings and the failure count across all these coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.CodeGeneration;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DraculaTrainingRoom.Client;

internal static partial class TestHarness
{
    /// <summary>
    /// Start sets this when "-dtTest" is among the arguments; while it stays false, Start returns
    /// before scheduling Run, so no other member here is started by Start.
    /// </summary>
    public static bool Enabled;
    /// <summary>
    /// Default scenario name; a missing "-dtScenario" value, or any name not listed in Run's
    /// switch, ends up in the default arm, which also runs Smoke.
    /// </summary>
    public static string Scenario = "smoke";
    /// <summary>
    /// Join address used by the non-hosting path of Run and by SecondSession's reconnect; none of
    /// the switches Start reads changes it.
    /// </summary>
    public static string Address = "127.0.0.1";
    /// <summary>
    /// Replaced by "-dtPort"; ushort.Parse throws on a non-numeric value or one above 65535, and
    /// that exception leaves Start before Run is scheduled.
    /// </summary>
    public static ushort Port = 19876;

    /// <summary>
    /// Every harness line carries the "dt-test: " prefix, so the PASS, FAIL and timing lines can be
    /// filtered out of the shared plugin log.
    /// </summary>
    public static void Log(string msg) => Core.Log.LogInfo("dt-test: " + msg);

    /// <summary>
    /// Null means join an existing server. Any value from "-dtHost" makes Run host a dedicated
    /// server, and that value names both the save folder and ServerSaveName.
    /// </summary>
    public static string HostSave;

    // Point the hosted dedicated server at the bench client's data folder and log,
    // never the user's save.
    public static string RedirectHostedServer(string arguments)
    {
        // The data folder comes from this client's own "-persistentDataPath". A missing switch, or
        // one given as the last argument with no value, throws, so no argument string is returned
        // without a bench folder in it.
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.FindIndex(args, a => a.Equals("-persistentDataPath", StringComparison.Ordinal));
        if (i < 0 || i + 1 >= args.Length) throw new InvalidOperationException("bench client without -persistentDataPath");
        string dataDir = args[i + 1];
        // The log goes to a "logs" folder beside the data folder: for a data folder
        // "/x/bench/data" the server log becomes "/x/bench/logs/hosted-server.log".
        string log = Path.Combine(Path.GetDirectoryName(dataDir), "logs", "hosted-server.log");

        // Only the quoted form of each switch is matched; the pattern stops at the next double
        // quote, so the whole old quoted path is replaced and every occurrence in the string is
        // rewritten.
        arguments = System.Text.RegularExpressions.Regex.Replace(arguments,
            "-persistentDataPath \"[^\"]*\"", "-persistentDataPath \"" + dataDir + "\"");
        arguments = System.Text.RegularExpressions.Regex.Replace(arguments,
            "-logFile \"[^\"]*\"", "-logFile \"" + log + "\"");
        // If the incoming string had no quoted data-path switch, the replacement changed nothing
        // and the bench folder is absent; throwing here keeps the server from starting with its
        // own default folder.
        if (!arguments.Contains(dataDir))
            throw new InvalidOperationException("could not redirect the hosted server's data folder");
        // The test switch is passed on to the hosted server's command line as well.
        return arguments + " -dtTest";
    }

    public static void Start()
    {
        // Every argument is scanned, so a switch given twice takes its last value; a value switch
        // in the final position is ignored because it has no following argument.
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals("-dtTest", StringComparison.Ordinal)) Enabled = true;
            if (args[i].Equals("-dtScenario", StringComparison.Ordinal) && i + 1 < args.Length) Scenario = args[i + 1];
            if (args[i].Equals("-dtPort", StringComparison.Ordinal) && i + 1 < args.Length) Port = ushort.Parse(args[i + 1]);
            if (args[i].Equals("-dtHost", StringComparison.Ordinal) && i + 1 < args.Length) HostSave = args[i + 1];
        }
        if (!Enabled) return;

        // The bench client renders offscreen and may lose focus; without this the OS
        // can throttle it and the automated test stalls.
        Application.runInBackground = true;
        Scheduler.Start(Run(), "harness");
    }

    /// <summary>
    /// Three phases run in order, each with its own deadline: up to 300 s for the main menu, up to
    /// 400 s after launch for a local character, then the chosen scenario with no deadline. A FATAL
    /// log line followed by yield break ends the whole run early.
    /// </summary>
    private static IEnumerator Run()
    {
        Log("start, scenario " + Scenario);
        // t0 is reused as the start of each waiting phase; realtimeSinceStartup keeps counting
        // while the game is paused or unfocused, so the deadlines hold in the background.
        float t0 = Time.realtimeSinceStartup;
        while (UnityEngine.Object.FindObjectOfType<MainMenuNewView>() == null)
        {
            if (Time.realtimeSinceStartup - t0 > 300) { Log("FATAL no main menu"); yield break; }
            yield return new Wait(1f);
        }
        // The logged figure is time since the process started, not since t0, so it shows the total
        // boot time up to the menu.
        Log($"main menu after {Time.realtimeSinceStartup:F0} s");
        yield return new Wait(3);

        GameConnect connect;
        if (HostSave != null)
        {
            // Host the dedicated benchmark server first, then join it.
            ulong steamId = Steamworks.SteamUser.GetSteamID().m_SteamID;
            // Hosting is refused unless the data path contains a folder named exactly "bench".
            // Slashes are turned into backslashes first, so "/runs/bench/data" passes, while
            // "/runs/benchmark/data" fails because both separators are required.
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.FindIndex(args, a => a.Equals("-persistentDataPath", StringComparison.Ordinal));
            if (i < 0 || i + 1 >= args.Length || !args[i + 1].Replace('/', '\\').Contains("\\bench\\"))
            {
                Log("FATAL hosting test needs the bench -persistentDataPath (never write into the user's saves)");
                yield break;
            }
            // The world folder is <data>/CloudSaves/<Steam id>/v4/<HostSave>; it lives under the
            // bench data folder checked above.
            string serverSaves = Path.Combine(args[i + 1], "CloudSaves", steamId.ToString(), "v4", HostSave);
            // The two settings files are written only when the folder is new. An existing folder
            // keeps its files and its world, so a second hosted run continues the same save.
            if (!Directory.Exists(serverSaves))
            {
                Directory.CreateDirectory(serverSaves);
                File.WriteAllText(Path.Combine(serverSaves, "ServerHostSettings.json"),
                    "{ \"Name\": \"DraculaTrainingRoom bench\", \"MaxConnectedUsers\": 1, \"AutoSaveInterval\": 120, \"CompressSaveFiles\": false }");
                File.WriteAllText(Path.Combine(serverSaves, "ServerGameSettings.json"), "{ \"GameDifficulty\": 1, \"GameModeType\": 0, \"ClanSize\": 1 }");
            }
            Log("save folder " + serverSaves);

            // The client hosts a dedicated server for one user on the fixed HostPort and connects
            // to it over the loopback address with the same port number, while HostFallbackPort
            // provides a second port.
            connect = new GameConnect
            {
                ConnectAddress = Stunlock.Network.ConnectAddress.CreateSteamIPv4("127.0.0.1", 9876),
                CreateClient = true,
                ShouldHost = true,
                HostDedicated = true,
                ServerSaveName = new Unity.Collections.FixedString512Bytes(HostSave),
                HostMaxUsers = 1,
                HostPort = 9876,
                HostFallbackPort = 9878,
                SavePerUser = true,
            };
            Log("hosting save " + HostSave);
        }
        else
        {
            // Join path: a plain client connection to Address and Port, with no hosting.
            connect = new GameConnect
            {
                ConnectAddress = Stunlock.Network.ConnectAddress.CreateLidgrenIPv4(Address, Port),
                CreateClient = true,
                ShouldHost = false,
            };
            Log($"connecting to {Address}:{Port}");
        }

        ProjectM.UI.GameHelper.LaunchGame(connect);

        // Wait for the local character; once the character creation screen shows,
        // send the creation event a single time.
        t0 = Time.realtimeSinceStartup;
        // created makes sure the create-character event goes out once even though the loop runs
        // every second. lastShot throttles the "refused" screenshots to one per 10 s.
        bool created = false;
        float lastShot = 0f;
        while (true)
        {
            // 400 s counted from just after LaunchGame; reaching it ends the run without a
            // scenario.
            if (Time.realtimeSinceStartup - t0 > 400) { Log("FATAL no local character"); yield break; }
            // The "refused" scenario expects no game at all. It screenshots about every 10 s
            // (first at once, since lastShot starts at 0). The first shot taken after 20 s of
            // waiting, normally the third at about 20 s or the fourth at about 30 s, triggers the
            // two checks and ends the run.
            if (Scenario == "refused" && Time.realtimeSinceStartup - lastShot > 10)
            {
                lastShot = Time.realtimeSinceStartup;
                yield return Capture($"refused_{(int)(Time.realtimeSinceStartup - t0)}");
                if (Time.realtimeSinceStartup - t0 > 20)
                {
                    Expect(SaveGuard.PopupShown, "a save made without the mod is refused with an explanation");
                    Expect(Core.ClientWorld == null, "no connection attempted");
                    Log("done"); yield break;
                }
            }
            // Character and user entities are only looked at once a client world exists; before
            // that the loop just waits.
            if (Core.ClientWorld != null)
            {
                if (Core.LocalCharacter != Entity.Null) break;
                // The event needs a local user entity and the creation screen on display. The
                // extra 2 s wait comes after the screen appears and before sending, and created is
                // set straight after, so a slow server does not get a second event.
                if (!created && Core.LocalUser != Entity.Null
                    && UnityEngine.Object.FindObjectOfType<CharacterCreationScreen>() != null)
                {
                    yield return new Wait(2f);
                    SendCreateCharacter("Bench");
                    created = true;
                    Log("CreateCharacterEvent sent");
                }
            }
            // One-second polling interval for the whole character wait.
            yield return new Wait(1f);
        }
        Log($"in game after {Time.realtimeSinceStartup:F0} s");
        yield return new Wait(5);   // let the first server frames settle

        // A spawn position line and a "spawn" screenshot come before every scenario, so each run
        // has the same baseline at the start.
        LogPosition("spawn");
        yield return Capture("spawn");

        // Every scenario name maps to one coroutine. "jewelref" and "jewelref-table" both run
        // JewelRef, which reads Scenario itself to choose between its full and table-only paths.
        IEnumerator scenario = Scenario switch
        {
            "explore" => Explore(),
            "heightscan" => HeightScan(),
            "overview" => Overview(),
            "walk" => Walk(),
            "death" => Death(),
            "arena" => ArenaLoop(),
            "fight" => Fight(),
            "phases" => Phases(),
            "deathloop" => DeathLoop(),
            "victory" => Victory(),
            "names" => Names(),
            "devourer" => DevourerTest(),
            "devourerui" => DevourerUi(),
            "mirrortips" => MirrorTips(),
            "interact" => InteractTest(),
            "catalog" => CatalogTest(),
            "mirrorserver" => MirrorServerTest(),
            "mirrorui" => MirrorUiTest(),
            "clientwalk" => ClientWalk(),
            "persist" => Persist(),
            "jump" => JumpTest(),
            "icon" => IconShots(),
            "spellbook" => SpellbookShots(),
            "portal" => PortalAfterVictory(),
            "portalkey" => PortalKey(),
            "mixerui" => MixerUi(),
            "jewelref" or "jewelref-table" => JewelRef(),
            "vanillakit" => VanillaKit(),
            "mirrordump" => MirrorDump(),
            "langswitch" => LangSwitch(),
            "round3" => MirrorRound3(),
            "secondsession" => SecondSession(),
            _ => Smoke(),
        };
        // Like every nested yield in this class, the code after it relies on the yielded
        // enumerator having run to its end; here that means the save request only goes out after
        // the scenario finishes.
        yield return scenario;

        // The closing save's reply is awaited but never checked; the 2 s pause gives the server
        // time before "done" is logged.
        var save = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.save", "", save, 5);
        yield return new Wait(2);
        Log("done");
    }

    /// <summary>
    /// Logs whatever the server returns for "dt.state" under a tag, prefixing "ERROR " when the
    /// call did not succeed; nothing is parsed.
    /// </summary>
    public static IEnumerator LogState(string tag)
    {
        var call = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.state", "", call, 15);
        Log($"state {tag}: {(call.Ok ? "" : "ERROR ")}{call.Body}");
    }

    /// <summary>
    /// Generic fire-and-log request: the reply is only logged, as "ok" or "ERROR" plus the body. A
    /// null tag logs under the command name itself.
    /// </summary>
    public static IEnumerator Server(string command, string body, string tag = null)
    {
        var call = new ClientChannel.Call();
        yield return ClientChannel.Ask(command, body, call, 15);
        Log($"{tag ?? command}: {(call.Ok ? "ok" : "ERROR")} {call.Body}");
    }

    /// <summary>
    /// Running count of failed expectations; the scenario summaries print its value at their end,
    /// so a failure from an earlier phase still shows in a later summary.
    /// </summary>
    private static int fails;
    /// <summary>
    /// Turns a condition into a PASS or FAIL log line; a failure only counts, and the scenario goes
    /// on.
    /// </summary>
    public static void Expect(bool ok, string what)
    {
        if (ok) Log("PASS " + what);
        else { fails++; Log("FAIL " + what); }
    }

    /// <summary>
    /// An iterator cannot have out or ref parameters, so the parsed state comes back through
    /// element 0 of the array the caller passes in.
    /// </summary>
    public static IEnumerator GetState(JsonElement[] result)
    {
        var call = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.state", "", call, 15);
        // On a failed request, a fixed fallback state is parsed instead, with position zero,
        // health 0 of 1, no buffs and a blank blood type. Reads of pos, health, buffs and blood
        // then work and their checks simply fail: OnBalcony sees y 0, and the full-health check
        // sees 0 against 1.
        result[0] = call.Ok ? JsonDocument.Parse(call.Body).RootElement
            : JsonDocument.Parse("{\"pos\":[0,0,0],\"health\":[0,1],\"buffs\":[],\"blood\":{\"type\":\"\",\"quality\":0,\"secondary\":\"\"}}").RootElement;
        Log(call.Ok ? "state: " + call.Body : "FAIL state request: " + call.Body);
    }

    /// <summary>
    /// "pos" is an array [x, y, z] in the state JSON.
    /// </summary>
    private static float3 Pos(JsonElement s)
    {
        var p = s.GetProperty("pos");
        return new float3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle());
    }

    /// <summary>
    /// On the balcony means above height 20 and within 3 units on the ground plane of one fixed
    /// point: x 681 at the same z gives distance 1 and passes, x 686 gives 4 and fails, and a spot
    /// at height 15 fails whatever its distance.
    /// </summary>
    private static bool OnBalcony(JsonElement s) => Pos(s).y > 20 && math.distance(Pos(s).xz, new float2(682, -2827.5f)) < 3;

    /// <summary>
    /// Checks the spell unlock counts, then opens the fullscreen menu, screenshots it and logs
    /// which view and view-state entity it is showing.
    /// </summary>
    private static IEnumerator SpellbookShots()
    {
        yield return new Wait(3);
        var progression = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.progression", "", progression, 15);
        Log("progression: " + progression.Body);
        // Only the exact "54/54" prefix passes; any other pair of counts, or a failed call, is a
        // FAIL.
        Expect(progression.Ok && progression.Body.StartsWith("54/54"), "every spellbook spell is unlocked");

        var spellProbe = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.spellprobe", "", spellProbe, 15);
        Log("spellbook: " + spellProbe.Body);
        Expect(spellProbe.Ok && spellProbe.Body.Contains("passives=18"), "every spell school mastery bonus is granted");

        // The menu is opened through the HUD menu manager rather than a key press, and the 3 s
        // wait lets it finish opening before the screenshot.
        HUDMenuManager.ToggleMenu(Core.ClientWorld, HUDMenuType.FullscreenMenu);
        yield return new Wait(3);
        yield return Capture("fullscreen_default");
        var fsm = UnityEngine.Object.FindObjectOfType<FullscreenMenu>();
        Log("fullscreen menu: " + (fsm == null ? "none" : fsm.CurrentView?.State.ToString()));
        var menuMapper = Core.ClientWorld.GetExistingSystemManaged<FullscreenMenuMapper>();
        if (menuMapper != null && menuMapper._ViewStateEntity != Entity.Null)
        {
            var b = new Il2CppSystem.Text.StringBuilder();
            EntityDebuggingUtility.DumpEntity(Core.ClientWorld, menuMapper._ViewStateEntity, true, b);
            // The entity dump is flattened to one line with " | " separators and cut to 600
            // characters so it fits into a single log entry.
            string dump = b.ToString().Replace("\n", " | ");
            Log("view state entity: " + dump.Substring(0, Math.Min(600, dump.Length)));
        }
    }

    /// <summary>
    /// Three camera presets, paired by index: zoom 9 with pitch 0.8, 12 with 0.95, 16 with 1.1.
    /// Each is shot after a fresh teleport, giving icon_z9, icon_z12 and icon_z16 through the F0
    /// format.
    /// </summary>
    private static IEnumerator IconShots()
    {
        BenchCamera.Active = true;
        for (int i = 0; i < 3; i++)
        {
            float zoom = new[] { 9f, 12f, 16f }[i];
            float pitch = new[] { 0.8f, 0.95f, 1.1f }[i];
            BenchCamera.Zoom = zoom; BenchCamera.Pitch = pitch;
            yield return Server("dt.tp", "726.5 15 -2827.5", "near throne");
            yield return new Wait(3);
            yield return Capture($"icon_z{zoom:F0}");
        }
        // The balcony shot uses a fourth fixed preset, and the bench camera is released
        // afterwards.
        BenchCamera.Zoom = 14; BenchCamera.Pitch = 0.95f;
        yield return Server("dt.tp", "681 25 -2827.5", "balcony");
        yield return new Wait(3);
        yield return Capture("icon_balcony");
        BenchCamera.Active = false;
    }

    /// <summary>
    /// The handler collects every "arena" push from the server. The check after the simulated jump
    /// requires exactly one push and that it reads "enter", so an extra reset push also fails.
    /// </summary>
    private static IEnumerator JumpTest()
    {
        var pushes = new List<string>();
        ClientChannel.OnPush("arena", p => { pushes.Add(p); Log("push arena " + p); });

        yield return Server("dt.tp", "688 25 -2827.5", "balcony edge");
        yield return new Wait(2);
        yield return Server("dt.jumpsim", "", "jump");
        yield return new Wait(3);
        yield return LogState("landed");
        Expect(pushes.Count == 1 && pushes[0] == "enter", "a jump is an arena entry, nothing else");
        Log($"jump scenario: {fails} failure(s)");
    }

    /// <summary>Checks that Dracula is present, then saves the world.</summary>
    private static IEnumerator Persist()
    {
        // The 8 s wait before the census gives the world time to fill; the census only has to
        // mention the boss prefab name anywhere in its text.
        yield return new Wait(8);
        var census = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.census", "persist", census, 15);
        Log("census: " + census.Body);
        Expect(census.Body.Contains("CHAR_Vampire_Dracula_VBlood"), "Dracula present");
        yield return Server("dt.dracula", "", "dracula");
        yield return Server("dt.save", "", "save");
        yield return new Wait(5);
    }

    /// <summary>
    /// Uses real synthetic input instead of server teleports: 2 s of movement along +x with a
    /// position line every 0.5 s, then Jump held for 2 s in 0.25 s steps, with a state read at 0.5
    /// s and a screenshot at 0.75 s into the jump.
    /// </summary>
    private static IEnumerator ClientWalk()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 25f; BenchCamera.Pitch = 1.1f;
        yield return Server("dt.tp", "684 25 -2827.5", "tp hall");
        yield return new Wait(3);

        BenchInput.Move = new float2(1, 0);
        for (int i = 1; i <= 4; i++) { yield return new Wait(0.5f); LogPosition($"walk {i}"); }
        yield return Capture("edge");
        yield return LogState("at edge");

        BenchInput.Press(SyncedButtonInputAction.Jump);
        for (int i = 1; i <= 8; i++)
        {
            yield return new Wait(0.25f);
            LogPosition($"jump {i}");
            if (i == 2) yield return LogState("jump held");
            if (i == 3) yield return Capture("jumping");
        }
        // Releasing Jump and zeroing Move before the last wait leaves no input held for whatever
        // runs next.
        BenchInput.Release(SyncedButtonInputAction.Jump);
        BenchInput.Move = float2.zero;
        yield return new Wait(1);
        yield return LogState("landed");
        yield return Capture("landed");
        Log($"input calls {BenchInput.Calls}");
        BenchCamera.Active = false;
    }

    /// <summary>Finds the client entity of a prefab near a point.</summary>
    public static Entity FindClientEntity(int prefabGuid, float3 near, float radius = 3f)
    {
        // Linear scan over every client entity with a prefab and a position. Height is ignored and
        // only the ground-plane distance counts: with radius 3, an entity at x 678.5 matches a
        // point at x 680.5 with the same z (distance 2). The first match is returned; Entity.Null
        // means none was found.
        foreach (var entity in Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(PrefabGUID), typeof(Translation))))
        {
            if (Ecs.Read<PrefabGUID>(entity).GuidHash != prefabGuid) continue;
            var t = Ecs.Read<Translation>(entity);
            if (math.distance(t.Value.xz, near.xz) < radius) return entity;
        }
        return Entity.Null;
    }

    /// <summary>
    /// Opens the mirror through a server-side interaction, waits up to 10 s (40 × 0.25 s) for the
    /// window, then waits with no limit until the catalog is ready.
    /// </summary>
    private static IEnumerator MirrorUiTest()
    {
        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");

        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        Expect(MirrorWindow.IsOpen, "mirror window follows the vanilla screen");
        while (!Catalog.Ready) yield return new Wait(0.25f);
        yield return new Wait(1);

        yield return Capture("mirror_appearance");
        // One screenshot per tab, each taken 1 s after switching.
        foreach (var tab in new[] { MirrorWindow.Tab.Gear, MirrorWindow.Tab.Weapons, MirrorWindow.Tab.Consumables,
            MirrorWindow.Tab.Blood, MirrorWindow.Tab.Jewels })
        {
            MirrorWindow.Select(tab);
            yield return new Wait(1);
            yield return Capture("mirror_" + tab);
        }

        // Select, rebuild, screenshot, create.
        MirrorWindow.Select(MirrorWindow.Tab.Weapons);
        // First throws if the catalog holds no item with this exact internal name, which ends the
        // scenario at this point.
        MirrorWindow.SelectWeapon(Catalog.Weapons.First(w => w.Internal == "Item_Weapon_Sword_Legendary_T08"));
        MirrorWindow.Rebuild();
        yield return new Wait(1);
        yield return Capture("mirror_weapon_selected");
        MirrorWindow.CreateWeapon();

        MirrorWindow.Select(MirrorWindow.Tab.Jewels);
        MirrorWindow.SelectJewel(Catalog.Jewels.First());
        MirrorWindow.Rebuild();
        yield return new Wait(1);
        yield return Capture("mirror_jewel_selected");
        MirrorWindow.CreateJewel();

        MirrorWindow.Select(MirrorWindow.Tab.Blood);
        MirrorWindow.CreateBlood();

        // The chest goes straight to Give with quantity 1, without a tab switch or Rebuild.
        MirrorWindow.Give(Catalog.Gear.First(g => g.Slot == GearSlot.Chest), 1);

        yield return new Wait(2);
        var items = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.itemdetails", "", items, 15);
        // Item details come back as one string with " || " between items; each is logged on its
        // own line before the substring checks.
        foreach (var line in items.Body.Split(" || ")) Log("item: " + line);
        Expect(items.Body.Contains("Item_Weapon_Sword_Legendary_T08 stat["), "weapon from the window");
        Expect(items.Body.Contains("jewel "), "jewel from the window");
        Expect(items.Body.Contains("blood BloodType_Rogue 100"), "blood potion from the window (default filter)");
        var state = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.state", "", state, 15);
        // The chest may have been equipped rather than stored, so the state reply is searched as
        // well as the inventory details.
        Expect(items.Body.Contains("Item_Chest_T09") || state.Body.Contains("Item_Chest_T09"), "chest from the window (worn or in the inventory)");
        Log($"mirrorui scenario: {fails} failure(s)");
    }

    /// <summary>Shows the tooltip of a target and takes a screenshot of it.</summary>
    private static IEnumerator ShowTip(RectTransform target, string shot)
    {
        // ShowFor reports whether a tooltip could be registered for the target; the 0.6 s wait
        // comes before the visibility flags are read and the screenshot is taken.
        Expect(Tooltip.ShowFor(target, 2.5f), "tooltip registered for " + shot);
        yield return new Wait(0.6f);
        Log($"tooltip {shot}: item={Tooltip.ItemTooltipVisible} text={Tooltip.TextTooltipVisible} last='{Tooltip.LastShown}' shown='{Tooltip.TextShown}'");
        // The detailed item tooltip dump is only logged when the last tooltip shown was an item
        // tooltip.
        if (Tooltip.LastShown.StartsWith("item")) Log($"item tooltip: {Tooltip.ItemTooltipDebug()}");
        yield return Capture(shot);
    }

    /// <summary>
    /// Returns the first tooltip target with any text child that satisfies match, or null when none
    /// does.
    /// </summary>
    private static RectTransform TargetWithText(Func<string, bool> match)
    {
        foreach (var (target, _) in Tooltip.Targets())
        {
            foreach (var t in target.GetComponentsInChildren<TMPro.TextMeshProUGUI>())
                if (match(t.text)) return target;
        }
        return null;
    }

    /// <summary>
    /// A standard UI Button is preferred; otherwise the game's own button type is invoked, and a
    /// component with neither is left alone.
    /// </summary>
    private static void Click(Component c)
    {
        var b = c.GetComponent<UnityEngine.UI.Button>();
        if (b != null) { b.onClick.Invoke(); return; }
        c.GetComponent<SimpleStunButton>()?.onClick.Invoke();
    }

    /// <summary>
    /// Drives the mirror's server protocol directly, with catalog ids, and then checks the
    /// inventory. Weapon body: guid, max tier, first infusion, then four mod/value pairs (1000,
    /// 1000, 500, 0). The sword needs at least four stat mods and one infusion, and the jewel four
    /// mods, because indexing the shorter arrays throws.
    /// </summary>
    private static IEnumerator MirrorServerTest()
    {
        yield return Catalog.Build();
        CatalogItem chest = Catalog.Gear.First(g => g.Slot == GearSlot.Chest);
        yield return Server(MirrorProtocol.Give, $"{chest.Guid} 1", "give chest");
        CatalogItem pot = Catalog.Consumables.First(c => c.Internal.Contains("HealingPotion_T02"));
        yield return Server(MirrorProtocol.Give, $"{pot.Guid} 10", "give potions");
        CatalogItem sword = Catalog.Weapons.First(w => w.Internal == "Item_Weapon_Sword_Legendary_T08");
        int[] mods = sword.StatMods.Take(4).ToArray();
        yield return Server(MirrorProtocol.Weapon, $"{sword.Guid} {MirrorProtocol.MaxTier} {sword.Infusions[0]} {mods[0]} 1000 {mods[1]} 1000 {mods[2]} 500 {mods[3]} 0", "weapon");
        JewelAbility jewel = Catalog.Jewels.First(j => j.Internal.Contains("BloodRite"));
        int[] jm = jewel.Mods.Take(4).ToArray();
        yield return Server(MirrorProtocol.Jewel, $"{jewel.Guid} {MirrorProtocol.MaxTier} {jm[0]} 1000 {jm[1]} 1000 {jm[2]} 1000 {jm[3]} 1000", "jewel");
        BloodTypeEntry rogue = Catalog.BloodTypes.First(b => b.Internal == "BloodType_Rogue");
        BloodTypeEntry warrior = Catalog.BloodTypes.First(b => b.Internal == "BloodType_Warrior");
        // Mixed potion: the mixed merlot item, rogue 100 as primary, warrior 100 as secondary,
        // trait 2. The details check later expects it as "BloodType_Rogue 100 / BloodType_Warrior
        // 100 #2", while the plain potion's zero secondary shows as "/ 0".
        yield return Server(MirrorProtocol.Blood, $"{Catalog.MixedBloodMerlot} {rogue.Guid} 100 {warrior.Guid} 100 2", "mixed blood");
        yield return Server(MirrorProtocol.Blood, $"{Catalog.BloodMerlot} {warrior.Guid} 100 0 0 0", "blood");

        // The filter body is a section name, a pipe, then that section's JSON; reading filters
        // back only has to contain "Sword".
        yield return Server(MirrorProtocol.FiltersSet, "weapons|{\"best\":true,\"type\":\"Sword\"}", "filters set");
        yield return new Wait(1);
        var f = new ClientChannel.Call();
        yield return ClientChannel.Ask(MirrorProtocol.FiltersGet, "", f, 15);
        Log("filters: " + f.Body);
        Expect(f.Body.Contains("Sword"), "filters stored");

        var call = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.itemdetails", "", call, 15);
        foreach (var line in call.Body.Split(" || ")) Log("item: " + line);
        Expect(call.Body.Contains(chest.Internal), "chest given");
        Expect(call.Body.Contains("HealingPotion_T02"), "potions given");
        Expect(call.Body.Contains("Item_Weapon_Sword_Legendary_T08"), "legendary sword created");
        Expect(call.Body.Contains($"jewel AB_Blood_BloodRite"), "jewel created");
        Expect(call.Body.Contains("blood BloodType_Rogue 100 / BloodType_Warrior 100 #2"), "mixed blood potion");
        Expect(call.Body.Contains("blood BloodType_Warrior 100 / 0"), "plain blood potion");
        Log($"mirrorserver scenario: {fails} failure(s)");
    }

    /// <summary>Logs the whole catalog and checks its sizes.</summary>
    private static IEnumerator CatalogTest()
    {
        // Logs the whole catalog: up to three entries per gear slot, four per weapon kind, and
        // every consumable, blood type and jewel. The size floors at the end (over 50 gear, 30
        // weapons, 30 jewels) are the only check.
        yield return Catalog.Build();
        Expect(Catalog.Ready, "catalog built");
        foreach (GearSlot slot in Enum.GetValues(typeof(GearSlot)))
        {
            var items = Catalog.Gear.Where(g => g.Slot == slot).ToList();
            Log($"gear {slot}: {items.Count}, best: {string.Join(", ", items.Take(3).Select(i => $"{i.Name} ({i.Internal}, {i.Level})"))}");
        }
        foreach (var group in Catalog.Weapons.GroupBy(w => w.Weapon))
            Log($"weapon {group.Key}: {group.Count()}, best: {string.Join(", ", group.Take(4).Select(i => $"{i.Name} ({i.Internal}, {i.Level}, mods {i.StatMods.Length}/{i.Infusions.Length})"))}");
        Log($"consumables: {string.Join(", ", Catalog.Consumables.Select(c => $"{c.Name} [{c.Internal}]"))}");
        Log($"blood: {string.Join(", ", Catalog.BloodTypes.Select(b => b.Name))} merlot {Catalog.BloodMerlot} mixed {Catalog.MixedBloodMerlot}");
        Log($"jewels: {string.Join(", ", Catalog.Jewels.Select(j => $"{j.School}/{j.Name}:{j.Mods.Length}"))}");
        var weapon = Catalog.Weapons.FirstOrDefault(w => w.HasBonuses);
        // Only the first weapon flagged with bonuses, and the first jewel, have their modifier
        // names spelled out.
        if (weapon != null) Log($"mods of {weapon.Name}: {string.Join(", ", weapon.StatMods.Concat(weapon.Infusions).Select(m => Catalog.ModNames[m]))}");
        var jewel = Catalog.Jewels.FirstOrDefault();
        if (jewel != null) Log($"mods of jewel {jewel.Name}: {string.Join(", ", jewel.Mods.Select(m => Catalog.ModNames[m]))}");
        Expect(Catalog.Gear.Count > 50 && Catalog.Weapons.Count > 30 && Catalog.Jewels.Count > 30, "catalog sizes");
    }

    /// <summary>
    /// Each tuple holds a name for the server interaction, a prefab hash, that entity's position,
    /// and a teleport target 2 units further along +x, so the character stands next to the object.
    /// </summary>
    private static IEnumerator InteractTest()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 12f; BenchCamera.Pitch = 0.9f;

        foreach ((string name, int guid, float3 pos, string body) in new[]
        {
            ("mirror", -1400505344, new float3(678.5f, 25, -2823.5f), "680.5 25 -2823.5"),
            ("devourer", -1719849142, new float3(678.5f, 25, -2831.5f), "680.5 25 -2831.5"),
        })
        {
            yield return Server("dt.tp", body, "tp " + name);
            yield return new Wait(2);
            // A missing client entity is recorded as a FAIL and that object is skipped; the other
            // one is still tested.
            Entity entity = FindClientEntity(guid, pos);
            Log($"{name} client entity: {entity}");
            if (entity == Entity.Null) { Expect(false, name + " visible on client"); continue; }

            // Hold the hovered entity and the aim on it, so the interaction has a target.
            BenchInput.Hover = entity;
            BenchInput.Aim = pos;
            yield return new Wait(0.3f);
            yield return Server("dt.interact", name, "server interact " + name);
            yield return new Wait(2);
            yield return Capture("interact_" + name);
            BenchInput.Hover = Entity.Null;
            BenchInput.Aim = null;

            yield return BenchInput.Tap(SyncedButtonInputAction.Interact_L, 0.2f);
            yield return new Wait(1);
        }
        BenchCamera.Active = false;
    }

    /// <summary>
    /// Fills the Devourer with 3 stones and 2 potions and checks its progress: after about 2.5 s
    /// two stones are gone ("x1" left), and after about 6 s both input and output are empty.
    /// </summary>
    private static IEnumerator DevourerTest()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 12f; BenchCamera.Pitch = 0.9f;
        yield return Server("dt.structures", "", "structures");
        yield return new Wait(2);
        yield return Capture("structures");

        var fill = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.devourer.fill", "Item_Ingredient_Stone 3;Item_Consumable_HealingPotion_T01 2", fill, 15);
        Log("devourer filled: " + fill.Body);
        Expect(fill.Ok && fill.Body.Contains("Item_Ingredient_Stone x3"), "devourer accepts items");
        // The clock starts after the fill reply, so the logged times measure from when the items
        // were in.
        float t0 = Time.realtimeSinceStartup;
        yield return new Wait(2.5f);

        var after = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.devourer.state", "", after, 15);
        Log($"devourer after {(Time.realtimeSinceStartup - t0):F1} s: " + after.Body);
        Expect(after.Body.Contains("Item_Ingredient_Stone x1"), "two items destroyed after ~2.5 s");
        yield return new Wait(3.5f);
        after = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.devourer.state", "", after, 15);
        Log($"devourer after {(Time.realtimeSinceStartup - t0):F1} s: " + after.Body);
        Expect(after.Body.Contains("\"input\":[]") && after.Body.Contains("\"output\":[]"), "all destroyed after 6 s, no raw materials");
        BenchCamera.Active = false;
        Log($"devourer scenario: {fails} failure(s)");
    }

    /// <summary>What the player sees at the Devourer, with text on it.</summary>
    private static IEnumerator DevourerUi()
    {
        // Opens the Devourer menu with hover and aim on the station's client entity, fills it, and
        // reads the refinement timer text eight times, 0.35 s apart (about 2.8 s).
        BenchCamera.Active = true;
        BenchCamera.Zoom = 12f; BenchCamera.Pitch = 0.9f;
        float3 pos = new(678.5f, 25, -2831.5f);
        yield return Server("dt.tp", "680.5 25 -2831.5", "tp devourer");
        yield return new Wait(2);
        BenchInput.Hover = FindClientEntity(-1719849142, pos, 3f);
        BenchInput.Aim = pos;
        yield return new Wait(0.3f);
        yield return Server("dt.interact", "devourer", "open devourer");
        yield return new Wait(1.5f);

        var fill = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.devourer.fill", "Item_Chest_T09_Dracula_Rogue 1;Item_Boots_T09_Dracula_Rogue 1;Item_Ingredient_Stone 20", fill, 15);

        // worst holds the largest time in seconds seen over the samples; it starts at 0, so if
        // every sample fails to parse the check passes.
        float worst = 0;
        for (int i = 0; i < 8; i++)
        {
            yield return new Wait(0.35f);
            var menu = UnityEngine.Object.FindObjectOfType<SalvagestationSubMenu>();
            string text = menu == null ? "(no menu)" : menu.RefinementProgress.Timer.GetText();
            Log($"devourer timer {i}: '{text}'");
            // "12 s", "0:02" or "2,50 s": strip the words, keep the number.
            string digits = new string(text.Where(ch => char.IsDigit(ch) || ch == ':' || ch == '.' || ch == ',').ToArray());
            if (text.Contains(":")) worst = Math.Max(worst, 60);   // a minute of timer is a finding too
            else if (float.TryParse(digits.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float n)) worst = Math.Max(worst, n);
            if (i == 2) yield return Capture("devourer_menu");
        }
        // Any sample above 1 s, or any timer shown in minute form (counted as 60), fails this
        // check.
        Expect(worst <= 1f, $"the Devourer shows at most 1 s per item (worst {worst})");

        BenchInput.Hover = Entity.Null;
        BenchInput.Aim = null;
        BenchCamera.Active = false;
    }

    private static IEnumerator Names()
    {
        var reg = Core.ClientWorld.GetExistingSystemManaged<ProjectM.ManagedDataSystem>().ManagedDataRegistry;
        foreach (int guid in new[] { 1711288798, -1400505344, -1633556205, -1719849142 })
        {
            var data = reg.GetOrDefault<ProjectM.ManagedBlueprintData>(new PrefabGUID(guid), null);
            Log($"name {guid}: {(data == null ? "<none>" : Stunlock.Localization.Localization.Get(data.Name, false))}");
        }
        // The yield break only makes this method an iterator, so the switch in Run can treat it
        // like the other scenarios.
        yield break;
    }

    /// <summary>
    /// Kills the boss by command and checks he is dead, then watches 12 s (captures at i 1, 3, 5).
    /// It lists what is within 15 units and leaves through the exit point, then waits 20 s and
    /// expects a fresh boss alive and seated. Finally it walks back in and expects him to fight.
    /// </summary>
    private static IEnumerator Victory()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 30f; BenchCamera.Pitch = 1.2f;

        yield return Server("dt.tp", "731 15 -2827.5", "near dracula");
        yield return new Wait(3);
        yield return Server("dt.killdracula", "", "kill dracula");
        yield return new Wait(1);
        var k = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.dracula", "", k, 15);
        Expect(k.Body.Contains("\"dead\":true"), "Dracula killed");

        for (int i = 0; i < 6; i++)
        {
            yield return new Wait(2);
            yield return Server("dt.dracula", "", $"dracula dead {i}");
            LogPosition($"player {i}");
            if (i % 2 == 1) yield return Capture($"victory_{i}");
        }

        yield return Server("dt.around", "15", "around");
        yield return Server("dt.tp", "-126.75 25 -587.25", "leave");   // demise exit gateway
        for (int i = 0; i < 10; i++) { yield return new Wait(2); yield return Server("dt.dracula", "", $"dracula after {i}"); }
        var after = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.dracula", "", after, 15);
        Expect(after.Body.Contains("\"dead\":false") && after.Body.Contains("Seated"),
            "a new Dracula waits seated after a victory");

        yield return Server("dt.tp", "731 15 -2827.5", "back near dracula");
        bool fought = false;
        for (int i = 0; i < 4; i++)
        {
            yield return new Wait(1.5f);
            var d = new ClientChannel.Call();
            yield return ClientChannel.Ask("dt.dracula", "", d, 15);
            Log("dracula next attempt: " + d.Body);
            // fought becomes true as soon as any one of the four samples (about 6 s) shows combat
            // without the seated marker; it is never reset inside the loop.
            fought |= d.Body.Contains("InCombat") && !d.Body.Contains("Seated");
        }
        Expect(fought, "the new Dracula fights (and stood up)");
        Log($"victory scenario: {fails} failure(s)");
        yield return Capture("victory_next");
        BenchCamera.Active = false;
    }

    /// <summary>The end-game portal: renamed, and it leads back to the balcony.</summary>
    private static IEnumerator PortalAfterVictory()
    {
        // First checks the end-game portal's localized ability name against the mod's own text.
        // Then, in two rounds, it kills the boss, waits to arrive in the demise scene, uses the
        // portal, and expects the balcony and exactly one new seated boss.
        BenchCamera.Active = true;
        BenchCamera.Zoom = 20f; BenchCamera.Pitch = 1.1f;

        var ab = Core.ClientWorld.GetExistingSystemManaged<ProjectM.ManagedDataSystem>().ManagedDataRegistry
            .GetOrDefault<ProjectM.ManagedAbilityGroupData>(new PrefabGUID(-646168524), null);
        string name = ab == null ? "(no ability data)" : Stunlock.Localization.Localization.Get(ab.Name, false);
        Log("portal name: " + name);
        Expect(name == Lang.T("portal.name"), "the end-game portal is renamed");

        // Two victories in a row: the portal leads back to the balcony every time.
        for (int round = 0; round < 2; round++)
        {
            yield return Server("dt.dracula", "", $"dracula before {round}");
            yield return Server("dt.tp", "731 15 -2827.5", "near dracula");
            yield return new Wait(3);
            yield return Server("dt.killdracula", "", "kill dracula");
            // Waits up to 20 s for the character's z to fall to -2900 or below, which this test
            // treats as having been moved to the demise scene.
            for (int i = 0; i < 20 && Ecs.Read<Translation>(Core.LocalCharacter).Value.z > -2900; i++)
                yield return new Wait(1);
            yield return new Wait(2);
            Expect(Ecs.Read<Translation>(Core.LocalCharacter).Value.z < -2900, $"victory {round + 1} leads to the demise scene");
            if (round == 0) yield return Capture("portal_demise");

            // Up to four portal attempts; each waits up to 4 s for the height to pass 20, and a
            // failed attempt logs the character's Interact abilities. The loop stops as soon as
            // the character is up.
            for (int i = 0; i < 4 && Ecs.Read<Translation>(Core.LocalCharacter).Value.y < 20; i++)
            {
                yield return Server("dt.interact", "TM_Dracula_WarpRift_GoToDemise", $"use portal {i}");
                for (int j = 0; j < 4 && Ecs.Read<Translation>(Core.LocalCharacter).Value.y < 20; j++)
                    yield return new Wait(1);
                if (Ecs.Read<Translation>(Core.LocalCharacter).Value.y < 20)
                    yield return Server("dt.abilities", "Interact", $"abilities after attempt {i}");
            }
            float3 p = Ecs.Read<Translation>(Core.LocalCharacter).Value;
            // Back on the balcony means height above 20 and z within 10 of -2827.5: z -2830 gives
            // 2.5 and passes.
            Expect(p.y > 20 && System.Math.Abs(p.z + 2827.5f) < 10, $"the return portal leads to the balcony ({round + 1})");

            yield return new Wait(4);
            var after = new ClientChannel.Call();
            yield return ClientChannel.Ask("dt.dracula", "", after, 15);
            Log($"dracula after portal {round}: {after.Body}");
            // The trailing comma in "\"count\":1," keeps a count such as 10 or 12 from matching,
            // so a second boss left over from the first round fails the check.
            Expect(after.Body.Contains("\"count\":1,") && after.Body.Contains("\"dead\":false") && after.Body.Contains("Seated"),
                $"a single new Dracula waits seated ({round + 1})");
        }
        BenchCamera.Active = false;
    }

    /// <summary>The jewel list keeps its scroll and highlights the selection; the blood tab follows the quality.</summary>
    private static IEnumerator MirrorRound3()
    {
        // Checks the jewel catalog's school set, then the jewel list's scroll and selection
        // behaviour, then the blood tab's trait limits by quality, and last the server side of
        // mixed potions and blends.
        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");
        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        while (!Catalog.Ready) yield return new Wait(0.25f);

        // Distinct schools, sorted, must be exactly these six names; one school more or less
        // fails.
        var schools = Catalog.Jewels.Select(j => j.School).Distinct().OrderBy(x => x).ToList();
        Log($"jewels: {Catalog.Jewels.Count} in {string.Join(", ", schools)}: {string.Join(", ", Catalog.Jewels.Select(j => j.Internal))}");
        Expect(Catalog.Jewels.Count > 30 && schools.SequenceEqual(new[] { "Blood", "Chaos", "Frost", "Illusion", "Storm", "Unholy" }), "jewels only for the spells of the six schools");
        Expect(!Catalog.Jewels.Any(j => j.Internal.Contains("Weapon") || j.Internal.Contains("VeilOfShadow")), "no weapon skill jewels");
        Expect(Catalog.Jewels.Any(j => j.Internal.Contains("VeilOfBones")), "veils of the schools are kept");
        MirrorWindow.Jewels.School = "All";
        MirrorWindow.Select(MirrorWindow.Tab.Jewels);
        yield return new Wait(0.8f);

        // The jewel list is the first active ScrollRect under the mirror's host transform; without
        // one the rest of the scenario is skipped.
        var jewelList = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.ScrollRect>().FirstOrDefault(s => s.gameObject.activeInHierarchy && s.transform.IsChildOf(Tooltip.HostTransform));
        Expect(jewelList != null, "jewel list scrolls");
        if (jewelList == null) yield break;
        // Scrolls to the very bottom (normalized position 0) and records the content's y before
        // clicking the last cell, so any jump back to the top on selection shows up as a large
        // difference.
        jewelList.verticalNormalizedPosition = 0;
        yield return new Wait(0.5f);
        float scroll = jewelList.content.anchoredPosition.y;
        var cell = jewelList.content.GetChild(jewelList.content.childCount - 1);
        // Cells come in two forms, a game-style button with a Background child or a plain Image.
        // The colour or sprite is read the frame after the click, before the 0.5 s wait, which
        // checks that the selection is drawn at once.
        bool cellIsButton = cell.GetComponent<ProjectM.UI.SimpleStunButton>() != null;
        string cellName = (cell.Find("ItemName") ?? cell).GetComponentInChildren<TMPro.TextMeshProUGUI>().text;
        Click(cell);
        yield return null;
        var image = cellIsButton ? cell.Find("Background").GetComponent<UnityEngine.UI.Image>() : cell.GetComponent<UnityEngine.UI.Image>();
        var painted = image.canvasRenderer.GetColor();
        string overrideSpriteName = image.overrideSprite == null ? "none" : image.overrideSprite.name;
        bool forcedState = cellIsButton && cell.GetComponent<ProjectM.UI.SimpleStunButton>().ForceSelect;
        yield return new Wait(0.5f);
        Log($"selected {cellName}: scroll {scroll:F0} -> {jewelList.content.anchoredPosition.y:F0}, cell alive {cell != null}, color {painted}, sprite {overrideSpriteName}");
        // The scroll position may move by less than 1 unit.
        Expect(cell != null && jewelList != null && Math.Abs(jewelList.content.anchoredPosition.y - scroll) < 1, "selecting a jewel keeps the list and its scroll position");
        if (cellIsButton)
            Expect(forcedState && overrideSpriteName == "CraftingButton_Active", "the selected cell shows the game's selected background at once");
        else
            Expect(Math.Abs(painted.r - UIKit.Selected.r) < 0.05f && Math.Abs(painted.g - UIKit.Selected.g) < 0.05f, "the selected cell is painted at once (no flash)");
        yield return Capture("jewel_selected_bottom");

        // The first modifier row is found by its "1. " text prefix, and its toggle must not move
        // the list either.
        var firstMod = TargetWithText(t => t.StartsWith("1. "));
        if (firstMod != null) firstMod.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        yield return new Wait(0.3f);
        Expect(cell != null && Math.Abs(jewelList.content.anchoredPosition.y - scroll) < 1, "a modifier toggle keeps the list too");

        // After a full Rebuild the ScrollRect is looked up again, since the old one may be gone,
        // and a 2-unit tolerance applies.
        MirrorWindow.Rebuild();
        var fresh = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.ScrollRect>().FirstOrDefault(s => s.gameObject.activeInHierarchy && s.transform.IsChildOf(Tooltip.HostTransform));
        Log($"after a redraw: scroll {fresh?.content.anchoredPosition.y:F0}");
        Expect(fresh != null && Math.Abs(fresh.content.anchoredPosition.y - scroll) < 2, "a redraw keeps the scroll position");
        // The "All" school tab is checked in whichever form the window built: a game button must
        // be force-selected with an "Active" sprite, while a plain button must not start at full
        // white.
        var all = Tooltip.HostTransform.GetComponentsInChildren<ProjectM.UI.SimpleStunButton>().FirstOrDefault(b => b.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Any(t => t.text == Lang.T("all")));
        if (all != null)
        {
            var sprite = all.GetComponent<UnityEngine.UI.Image>().overrideSprite;
            Log($"'all' school tab after a redraw: forced {all.ForceSelect}, sprite {sprite?.name}");
            Expect(all.ForceSelect && sprite != null && sprite.name.Contains("Active"), "a rebuilt school tab is selected at once");
        }
        else
        {
            var chip = Tooltip.HostTransform.GetComponentsInChildren<UnityEngine.UI.Button>().FirstOrDefault(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text == Lang.T("all"));
            var color = chip == null ? UnityEngine.Color.white : chip.targetGraphic.canvasRenderer.GetColor();
            Log($"'all' chip color {color}");
            Expect(color.r < 0.9f, "rebuilt buttons do not start white");
        }
        MirrorWindow.Blood.Primary = "BloodType_Warrior"; MirrorWindow.Blood.Quality = 95;
        MirrorWindow.Blood.Secondary = "BloodType_Rogue"; MirrorWindow.Blood.SecondaryQuality = 45; MirrorWindow.Blood.Trait = 2;
        MirrorWindow.Select(MirrorWindow.Tab.Blood);
        yield return new Wait(0.8f);
        yield return Capture("blood_homogenizer_45");
        Log($"blood trait after clamp: {MirrorWindow.Blood.Trait}");
        int rogue = Catalog.BloodTypes.First(b => b.Internal == "BloodType_Rogue").Guid;
        int warrior = Catalog.BloodTypes.First(b => b.Internal == "BloodType_Warrior").Guid;
        // Trait and bonus lines are checked at both 100 % and 45 %.
        foreach (float q in new[] { 100f, 45f })
        {
            var secondary = Catalog.SecondaryTraits(rogue, q);
            var primary = Catalog.PrimaryBonuses(warrior, q);
            Log($"rogue traits at {q}: {string.Join(" | ", secondary.Select(StripTags))}");
            Log($"warrior bonuses at {q}: {string.Join(" | ", primary.Select(StripTags))} thresholds {string.Join(",", primary.Select((_, i) => Catalog.BonusThreshold(i)))}");
            // Tags are stripped and a leading sign removed, so "<color=x>+12%</color> Speed"
            // becomes "12% Speed" and starts with a digit. At least four lines are required.
            Expect(secondary.Count >= 4 && secondary.All(t => char.IsDigit(StripTags(t).TrimStart('+', '-')[0])), $"every trait starts with its value at {q} %");
            Expect(primary.Count >= 4 && primary.Take(4).All(t => t.Contains(" ")), $"primary bonuses have their values at {q} %");
        }
        Expect(MirrorWindow.Blood.Trait == 1, "an infusion at 45 % offers traits I and II only");
        // Inactive children are included so that a hidden third trait still counts toward the
        // three expected buttons.
        var traitButtons = Tooltip.HostTransform.GetComponentsInChildren<ProjectM.UI.SimpleStunButton>(true).Where(b => b.name == "Trait").ToList();
        if (traitButtons.Count > 0)
        {
            Log("traits: " + string.Join(", ", traitButtons.Select(b => $"{b.interactable}/{b.ForceSelect}")));
            Expect(traitButtons.Count == 3 && traitButtons[0].interactable && !traitButtons[0].ForceSelect
                && traitButtons[1].interactable && traitButtons[1].ForceSelect && !traitButtons[2].interactable,
                "three traits, the third locked below 60 %");
        }
        else
        {
            var traitChips = Tooltip.HostTransform.GetComponentsInChildren<UnityEngine.UI.Button>(true).Where(b => b.name == "Trait").ToList();
            Expect(traitChips.Count == 3 && traitChips[0].onClick.GetPersistentEventCount() == 0
                && traitChips[2].colors.normalColor == UIKit.Unavailable && traitChips[1].colors.normalColor == UIKit.Selected,
                "three traits, the third locked below 60 %");
        }
        // At 100 % quality trait index 2 is allowed again; Rebuild redraws with these values
        // before the screenshot.
        MirrorWindow.Blood.SecondaryQuality = 100;
        MirrorWindow.Blood.Trait = 2;
        MirrorWindow.Rebuild();
        yield return new Wait(0.8f);
        yield return Capture("blood_homogenizer_100");

        var idsBefore = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.itemdetails", "", idsBefore, 15);
        // Matching detail lines are counted before and after creating 5 potions; the difference
        // must be exactly 5.
        int mixedBefore = idsBefore.Body.Split(" || ").Count(x => x.Contains($"blood BloodType_Warrior 95 / BloodType_Rogue 100 #2"));
        MirrorWindow.Blood.Quantity = 5;
        MirrorWindow.CreateBlood();
        yield return new Wait(2);
        var idsAfter = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.itemdetails", "", idsAfter, 15);
        int mixedAfter = idsAfter.Body.Split(" || ").Count(x => x.Contains($"blood BloodType_Warrior 95 / BloodType_Rogue 100 #2"));
        Log($"mixed potions: {mixedAfter - mixedBefore}");
        Expect(mixedAfter - mixedBefore == 5, "five mixed potions with trait III");

        // Two blends set by command, infusion 95 and then 80; only the distinct blood buff names
        // from the state are logged, and nothing is checked.
        int[] blends = { 95, 80 };
        for (int round = 0; round < blends.Length; round++)
        {
            int infusion = blends[round];
            var setRes = new ClientChannel.Call();
            yield return ClientChannel.Ask("dt.blood", $"BloodType_Warrior 100 BloodType_Rogue {infusion} 0", setRes, 15);
            yield return new Wait(1.5f);
            var state = new ClientChannel.Call();
            yield return ClientChannel.Ask("dt.state", "", state, 15);
            var buffs = System.Text.RegularExpressions.Regex.Matches(state.Body, "AB_BloodBuff_[A-Za-z0-9_]*").Select(m => m.Value).Distinct();
            Log($"blood buffs with an infusion at {infusion} %: {string.Join(", ", buffs)}");
        }
        Log($"round3 scenario: {fails} failure(s)");
    }

    /// <summary>Leaves the game and joins again: the second game's mirror still has its icons and tooltips.</summary>
    private static IEnumerator SecondSession()
    {
        // Opens the mirror once so its catalog and icons exist, leaves to the main menu, joins the
        // same server again, and checks that the second game's mirror has icons and a working item
        // tooltip.
        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");
        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        while (!Catalog.Ready) yield return new Wait(0.25f);

        Log($"session {Core.Session}: {IconCount()} icons");
        // A copy of the gear list from the first game is kept so the number of its icons still
        // alive after leaving can be logged.
        var oldItems = new List<CatalogItem>(Catalog.Gear);

        // Back to the menu and into the world again.
        Log("leaving the game");
        // Leaving waits until the client world is gone and the main menu exists, for at most 120
        // s.
        Core.StartIl2CppCoroutine(HighLevelTests_StartAndConnect.ReturnToMainMenu());
        float t0 = Time.realtimeSinceStartup;
        while ((Core.ClientWorld != null || UnityEngine.Object.FindObjectOfType<MainMenuNewView>() == null)
            && Time.realtimeSinceStartup - t0 < 120) yield return new Wait(1);
        Log($"main menu after {Time.realtimeSinceStartup - t0:F0} s; old icons alive: {oldItems.Count(c => c.Icon != null)}/{oldItems.Count}");
        yield return new Wait(3);

        // The rejoin uses the join-style connection to Address and Port even if the first game was
        // hosted.
        GameHelper.LaunchGame(new GameConnect
        {
            ConnectAddress = Stunlock.Network.ConnectAddress.CreateLidgrenIPv4(Address, Port),
            CreateClient = true,
            ShouldHost = false,
        });
        t0 = Time.realtimeSinceStartup;
        while (Core.LocalCharacter == Entity.Null && Time.realtimeSinceStartup - t0 < 300)
            yield return new Wait(1);
        Log($"back in game after {Time.realtimeSinceStartup - t0:F0} s, session {Core.Session}");
        yield return new Wait(8);

        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");
        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        t0 = Time.realtimeSinceStartup;
        // The gear slot filter is set to "All" before the wait, so the first view drawn lists
        // every gear icon; the catalog gets 60 s at most.
        MirrorWindow.Gear.Slot = "All";
        MirrorWindow.Select(MirrorWindow.Tab.Gear);
        while (!Catalog.Ready && Time.realtimeSinceStartup - t0 < 60) yield return new Wait(0.25f);
        yield return new Wait(1);
        Log($"session {Core.Session}: {IconCount()} icons");
        Expect(Catalog.Ready && IconCount() > 100, "the second game's mirror has its icons");
        yield return Capture("second_session_gear");

        // Takes the first tooltip target whose second value is true; with none, the default tuple
        // gives a null target, ShowTip is skipped, and the visibility check that follows reads
        // whatever state the tooltip is in.
        var entry = Tooltip.Targets().FirstOrDefault(t => t.Item2).Item1;
        if (entry != null) yield return ShowTip(entry, "second_session_tip");
        Expect(Tooltip.ItemTooltipVisible, "the item tooltip works in the second game");
        Log($"secondsession scenario: {fails} failure(s)");
    }

    /// <summary>
    /// Max throws when the slot has no gear at all.
    /// </summary>
    internal static float BestGearLevel(GearSlot s) => Catalog.Gear.Where(g => g.Slot == s).Max(g => g.Level);

    /// <summary>
    /// Removes every &lt;...&gt; tag and trims: "&lt;b&gt;12&lt;/b&gt; %" becomes "12 %"; null
    /// becomes an empty string.
    /// </summary>
    internal static string StripTags(string t) => System.Text.RegularExpressions.Regex.Replace(t ?? "", "<[^>]+>", "").Trim();

    /// <summary>
    /// Counts gear and weapons with an icon plus jewels with an icon.
    /// </summary>
    internal static int IconCount() => Catalog.Gear.Concat(Catalog.Weapons).Count(i => i.Icon != null) + Catalog.Jewels.Count(j => j.Icon != null);

    /// <summary>
    /// Slot indices of the character's first external inventory that hold the given item: if slots
    /// 3 and 7 hold it, the result is [3, 7].
    /// </summary>
    private static List<int> InventorySlots(int itemGuid)
    {
        var slots = new List<int>();
        var items = Ecs.Buffer<InventoryBuffer>(Ecs.Buffer<InventoryInstanceElement>(Core.LocalCharacter)[0].ExternalInventoryEntity._Entity);
        for (int i = 0; i < items.Length; i++)
            if (items[i].ItemType.GuidHash == itemGuid) slots.Add(i);
        return slots;
    }

    /// <summary>
    /// Places a blood mixer, gives one rogue and one warrior potion, and tries five standing spots
    /// with an F press until the mixer menu opens. It then inserts the first two potion slots as
    /// primary and secondary and logs what the menu shows.
    /// </summary>
    private static IEnumerator MixerUi()
    {
        yield return Catalog.Build();
        yield return Server("dt.place", "TM_CraftingStation_BloodMixer 678.5 25 -2819.5", "place mixer");
        yield return Server("dt.tp", "680.5 25 -2819.5", "tp mixer");
        BloodTypeEntry rogue = Catalog.BloodTypes.First(b => b.Internal == "BloodType_Rogue");
        BloodTypeEntry warrior = Catalog.BloodTypes.First(b => b.Internal == "BloodType_Warrior");
        yield return Server(MirrorProtocol.Blood, $"{Catalog.BloodMerlot} {rogue.Guid} 100 0 0 0", "rogue potion");
        yield return Server(MirrorProtocol.Blood, $"{Catalog.BloodMerlot} {warrior.Guid} 95 0 0 0", "warrior potion");
        yield return new Wait(2);

        foreach (string spot in new[] { "680.5 25 -2819.5", "678.5 25 -2817", "678.5 25 -2822", "676.5 25 -2819.5", "680 25 -2817.5" })
        {
            yield return Server("dt.tp", spot, "stand " + spot);
            yield return new Wait(1.5f);
            BenchInput.Key(UnityEngine.InputSystem.Key.F, true);
            yield return new Wait(0.3f);
            BenchInput.Key(UnityEngine.InputSystem.Key.F, false);
            yield return new Wait(1.5f);
            var open = UnityEngine.Object.FindObjectOfType<BloodMixerSubMenu>();
            Log("mixer menu from " + spot + ": " + (open == null ? "no" : "open"));
            if (open != null) break;
        }
        yield return Capture("mixer_empty");

        // Both inserts need at least two slots holding the merlot item; with fewer, the mixer is
        // photographed and logged empty.
        var slots = InventorySlots(Catalog.BloodMerlot);
        Log("potion slots: " + string.Join(",", slots));
        Entity inventory = Ecs.Buffer<InventoryInstanceElement>(Core.LocalCharacter)[0].ExternalInventoryEntity._Entity;
        if (slots.Count >= 2)
        {
            BloodMixerMenuUtility.SendInsertPotionEvent(Core.EntityManager, inventory, slots[0], BloodMixerSlot.Primary);
            yield return new Wait(1);
            BloodMixerMenuUtility.SendInsertPotionEvent(Core.EntityManager, inventory, slots[1], BloodMixerSlot.Secondary);
            yield return new Wait(2);
        }
        yield return Capture("mixer_full");

        var menu = UnityEngine.Object.FindObjectOfType<BloodMixerSubMenu>();
        Log("mixer menu: " + (menu == null ? "none"
            : $"buttons {menu.SecondaryBuffButtons?.Count} info '{menu.InfoHeader?.GetText()}' / '{menu.InfoText?.GetText()}'"));
        if (menu != null && menu.SecondaryBuffTierTexts != null)
        {
            foreach (TMPro.TextMeshProUGUI tier in menu.SecondaryBuffTierTexts)
                Log("tier text: " + tier.text);
        }
    }

    /// <summary>
    /// A 0.2 s key press followed by 1.5 s for the game to react, about 1.7 s per call.
    /// </summary>
    private static IEnumerator Tap(UnityEngine.InputSystem.Key key)
    {
        BenchInput.Key(key, true);
        yield return new Wait(0.2f);
        BenchInput.Key(key, false);
        yield return new Wait(1.5f);
    }

    /// <summary>
    /// Lists every HUD menu type, hidden ones included, sorted by name; "*" marks those active in
    /// the hierarchy.
    /// </summary>
    private static void LogMenus(string tag)
    {
        var menus = new List<string>();
        foreach (HUDMenu menu in UnityEngine.Object.FindObjectsOfType<HUDMenu>(true))
            menus.Add(menu.GetIl2CppType().Name + (menu.gameObject.activeInHierarchy ? "*" : ""));
        menus.Sort();
        Log($"menus {tag} ({menus.Count}, * = shown): {string.Join(", ", menus)}");
    }

    /// <summary>
    /// Returns the first component of type T whose object is active in the hierarchy, or null.
    /// </summary>
    private static T Shown<T>() where T : Component
    {
        foreach (T component in UnityEngine.Object.FindObjectsOfType<T>(true))
            if (component.gameObject.activeInHierarchy) return component;
        return default;
    }

    /// <summary>
    /// Dumps a shown instance if there is one, else any hidden one; when none exists only a log
    /// line is written.
    /// </summary>
    private static void DumpAny<T>(string name) where T : Component
    {
        T component = Shown<T>();
        if (component == null)
        {
            foreach (T any in UnityEngine.Object.FindObjectsOfType<T>(true)) { component = any; break; }
        }
        if (component == null) { Log("ui dump " + name + ": no " + typeof(T).Name); return; }
        Log($"ui dump {name}: {UiDump.Path(component.transform)} shown={component.gameObject.activeInHierarchy}");
        UiDump.Write(name, component.transform, 40, 6000);
    }

    /// <summary>
    /// Collects reference screenshots and UI dumps of the game's own menus: the menu prefabs, the
    /// inventory and spells tab, a jewelcrafting table placed on a free balcony spot, and the
    /// mirror's jewel tab for comparison.
    /// </summary>
    private static IEnumerator JewelRef()
    {
        yield return Catalog.Build();
        LogMenus("start");
        foreach (string menuName in new[] { "JewelCraftingSubMenu", "JewelCraftingMenu", "CharacterMenu", "InventoryMenu", "FullscreenMenu", "ForgeSubMenu", "BloodMixerSubMenu" })
            Log("before opening: " + menuName + " " + (UnityEngine.Object.FindObjectsOfType<HUDMenu>(true).Any(m => m.GetIl2CppType().Name == menuName) ? "present" : "absent"));

        var canvas = UnityEngine.Object.FindObjectOfType<UICanvasBase>(true);
        if (canvas?.HUDMenus != null)
        {
            var prefabs = new List<string>();
            foreach (HUDMenuMapping mapping in canvas.HUDMenus)
            {
                prefabs.Add($"{mapping.Menu}={(mapping.Prefab == null ? "null" : mapping.Prefab.name + ":" + mapping.Prefab.GetIl2CppType().Name)}");
                if (mapping.Prefab == null) continue;
                string type = mapping.Prefab.GetIl2CppType().Name;
                if (type == "JewelCraftingMenu" || type == "CharacterMenu" || type == "FullscreenMenu")
                    UiDump.Write("prefab_" + type, mapping.Prefab.transform, 40, 6000);
            }
            Log($"hud menu prefabs ({prefabs.Count}): {string.Join(", ", prefabs)}");
        }
        else Log("no UICanvasBase");

        JewelAbility jewel = Catalog.Jewels.First(j => j.Internal.Contains("BloodRite"));
        int[] jm = jewel.Mods.Take(4).ToArray();
        yield return Server(MirrorProtocol.Jewel, $"{jewel.Guid} {MirrorProtocol.MaxTier} {jm[0]} 1000 {jm[1]} 1000 {jm[2]} 1000 {jm[3]} 1000", "a jewel in the inventory");
        yield return new Wait(1);

        // Only "jewelref" runs the Tab inventory part; "jewelref-table" goes straight to the
        // table.
        bool full = Scenario == "jewelref";
        if (full) yield return Tap(UnityEngine.InputSystem.Key.Tab);
        LogMenus("after Tab");
        if (full) yield return Capture("ref_inventory");
        CharacterMenu characterMenu = full ? Shown<CharacterMenu>() : null;
        if (full) DumpAny<CharacterMenu>("ref_charactermenu");
        if (characterMenu != null && characterMenu.SpellsTabButton != null && characterMenu.SpellsTabButton.Button != null)
        {
            characterMenu.SpellsTabButton.Button.onClick.Invoke();
            yield return new Wait(1.5f);
            yield return Capture("ref_inventory_spells");
            UiDump.Write("ref_charactermenu_spells", characterMenu.transform, 40, 6000);
        }
        if (full) yield return Tap(UnityEngine.InputSystem.Key.Tab);
        LogMenus("after second Tab");

        // Tables left by earlier runs are removed at two known spots before a new one is placed.
        yield return Server("dt.unplace", "TM_CraftingStation_JewelcraftingTable 678.5 -2829", "remove old table");
        yield return Server("dt.unplace", "TM_CraftingStation_JewelcraftingTable 678.5 -2819.5", "remove old table 2");

        // Find a free balcony spot: the character must land where it was sent.
        float2 tablePos = default;
        bool found = false;
        // Each candidate is tested by teleporting 2 units along +x of it. Landing above height 24
        // and within 1 unit of the target accepts it: sent to x 672, landing at 672.3 with the
        // same z gives 0.3 and is taken. Without a free spot the scenario stops.
        foreach (float2 candidate in new[] { new float2(670f, -2827.5f), new float2(684f, -2840f), new float2(684f, -2815f), new float2(665f, -2835f) })
        {
            yield return Server("dt.tp", $"{candidate.x + 2f} 25 {candidate.y}", $"probe {candidate.x},{candidate.y}");
            yield return new Wait(2);
            float3 at = Ecs.Read<Translation>(Core.LocalCharacter).Value;
            Log($"probe {candidate.x},{candidate.y}: at {at.x:F1} {at.y:F1} {at.z:F1}");
            if (at.y > 24 && math.distance(at.xz, new float2(candidate.x + 2f, candidate.y)) < 1)
            {
                tablePos = candidate;
                found = true;
                break;
            }
        }
        if (!found) { Log("FAIL no free balcony spot for the table"); yield break; }

        string place = $"{tablePos.x} 25 {tablePos.y}";
        yield return Server("dt.place", "TM_CraftingStation_JewelcraftingTable " + place, "place jewelcrafting table");
        yield return new Wait(3);
        Entity table = Entity.Null;
        // The loop does not stop at the first hit, so the last station within 3 units of the
        // chosen spot wins.
        foreach (var entity in Ecs.ToList(Ecs.Query(EntityQueryOptions.Default, typeof(JewelCraftingStation), typeof(Translation))))
        {
            if (math.distance(Ecs.Read<Translation>(entity).Value.xz, tablePos) < 3) table = entity;
        }
        Log($"table client entity: {table}");
        if (table != Entity.Null)
        {
            BenchInput.Hover = table;
            BenchInput.Aim = Ecs.Read<Translation>(table).Value;
        }

        JewelCraftingSubMenu menu = null;
        // Tries four sides of the table, pressing F on each and polling up to 2 s for the menu; a
        // server-side interaction with a 5 s poll is the fallback.
        foreach (float2 offset in new[] { new float2(2f, 0f), new float2(0f, 2.5f), new float2(0f, -2.5f), new float2(-2f, 0f) })
        {
            string spot = $"{tablePos.x + offset.x} 25 {tablePos.y + offset.y}";
            yield return Server("dt.tp", spot, "stand " + spot);
            yield return new Wait(1.5f);
            yield return Tap(UnityEngine.InputSystem.Key.F);
            for (int i = 0; i < 8 && (menu = Shown<JewelCraftingSubMenu>()) == null; i++) yield return new Wait(0.25f);
            Log("jewelcrafting menu from " + spot + ": " + (menu == null ? "no" : "open"));
            if (menu != null) break;
        }
        if (menu == null)
        {
            yield return Server("dt.interact", "TM_CraftingStation_JewelcraftingTable", "interact table");
            for (int i = 0; i < 20 && (menu = Shown<JewelCraftingSubMenu>()) == null; i++) yield return new Wait(0.25f);
            Log("jewelcrafting menu by dt.interact: " + (menu == null ? "no" : "open"));
        }
        yield return Capture("ref_jewel_opening");
        yield return new Wait(1.5f);
        Log($"jewelcrafting menu still shown: {Shown<JewelCraftingSubMenu>() != null}");
        LogMenus("table");
        yield return Capture("ref_jewel");

        // If the menu never showed, a hidden instance is still dumped for reference.
        var sub = menu ?? UnityEngine.Object.FindObjectOfType<JewelCraftingSubMenu>(true);
        if (sub != null)
        {
            Log($"jewel sub menu {UiDump.Path(sub.transform)} shown={sub.gameObject.activeInHierarchy}");
            UiDump.Write("ref_jewelcraftingsub", sub.transform, 60, 40000);
        }
        else Log("no JewelCraftingSubMenu");

        if (menu != null)
        {
            var schools = menu.SpellSchoolsEntries;
            Log($"school entries {schools?.Count}, selected {menu.SelectedSpellSchoolIndex}");
            // Clicks at most the first two spell school entries, logging the selected index after
            // each, then the first recipe.
            for (int i = 0; schools != null && i < Math.Min(2, schools.Count); i++)
            {
                if (schools[i]?.Button == null) continue;
                schools[i].Button.onClick.Invoke();
                yield return new Wait(1);
                Log($"school {i} clicked, selected {menu.SelectedSpellSchoolIndex}");
                yield return Capture($"ref_jewel_school{i}");
            }
            var recipes = menu.RecipesParent;
            if (recipes != null && recipes.transform.childCount > 0)
            {
                var first = recipes.transform.GetChild(0).GetComponentInChildren<SimpleStunButton>();
                if (first != null)
                {
                    first.onClick.Invoke();
                    yield return new Wait(1);
                }
                yield return Capture("ref_jewel_recipe");
            }
            UiDump.Write("ref_jewelcraftingsub_after", menu.transform, 60, 40000);
        }

        BenchInput.Hover = Entity.Null;
        BenchInput.Aim = null;
        // Escape closes the table menu; a second Escape follows only if the fullscreen menu is
        // still up after the table is removed.
        yield return Tap(UnityEngine.InputSystem.Key.Escape);
        LogMenus("after Escape");
        yield return Server("dt.unplace", $"TM_CraftingStation_JewelcraftingTable {tablePos.x} {tablePos.y}", "remove table");
        if (Shown<FullscreenMenu>() != null) yield return Tap(UnityEngine.InputSystem.Key.Escape);

        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");
        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        while (!Catalog.Ready) yield return new Wait(0.25f);
        yield return new Wait(1);
        yield return Capture("ref_appearance");
        DumpAny<CharacterCreationMenu>("ref_charactercreation");
        MirrorWindow.Select(MirrorWindow.Tab.Jewels);
        MirrorWindow.SelectJewel(jewel);
        MirrorWindow.Rebuild();
        yield return new Wait(1);
        yield return Capture("ref_mirror_jewels");
        UiDump.Write("ref_mirror_jewels", Tooltip.HostTransform, 40, 6000);
        Log("jewelref done");
    }

    /// <summary>
    /// Builds the window kit from the game's UI templates on a test canvas with tabs, school tabs,
    /// a scrolling jewel list, a Create button and a detail panel. It screenshots static, hover and
    /// select states, checks that tab clicks reach their callbacks, and destroys the canvas.
    /// </summary>
    private static IEnumerator VanillaKit()
    {
        yield return Catalog.Build();
        Expect(VanillaUI.Ensure(), "vanilla templates built: " + VanillaUI.Report);
        if (!VanillaUI.Ready) yield break;
        UiDump.Write("kit_templates", VanillaUI.Holder, 60, 20000);
        Expect(VanillaUI.Ensure(), "second Ensure keeps the templates");

        // A screen-space overlay with sorting order 30000 draws above canvases with lower orders.
        // Scaling follows a 1920×1080 reference and matches height (1).
        var root = new GameObject("DT_KitTest");
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 30000;
        var scaler = root.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1;
        root.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        var rootRect = root.GetComponent<RectTransform>();
        // Shared by the tab and Create callbacks; only the tab clicks are checked.
        int clicks = 0;
        // A failure while building the canvas is counted; the screenshots below still run.
        try
        {
            RectTransform window = VanillaUI.Window(rootRect, "Tchern's Mirror").Item1;
            UIKit.Place(window, 0, 1, 116, -60, 620, 925);
            RectTransform tabBar = VanillaUI.TabBar(window);
            UIKit.Place(tabBar, 0.5f, 1, 0, -56, 588, 49);
            var tabs = new List<VanillaUI.Widget>();
            foreach (string label in new[] { "Appearance", "Armour", "Weapons", "Jewels" })
                tabs.Add(VanillaUI.Tab(tabBar, label, () => clicks++));
            // The fourth tab starts selected and the second not interactable, so the screenshots
            // show both states.
            tabs[3].Selected = true;
            tabs[1].Interactable = false;

            RectTransform schoolBar = VanillaUI.SchoolBar(window);
            UIKit.Place(schoolBar, 0.5f, 1, 0, -120, 596, 50);
            var schoolTabs = new List<VanillaUI.Widget> { VanillaUI.SchoolTab(schoolBar, "All", "All", null) };
            foreach (string school in new[] { "Blood", "Chaos", "Unholy", "Illusion", "Frost", "Storm" })
                schoolTabs.Add(VanillaUI.SchoolTab(schoolBar, school, school, null));
            schoolTabs[1].Selected = true;

            var (view, content) = VanillaUI.Scroll(window, false);
            view.anchorMin = new Vector2(0, 0);
            view.anchorMax = new Vector2(1, 1);
            view.pivot = new Vector2(0.5f, 1);
            view.offsetMin = new Vector2(8, 90);
            view.offsetMax = new Vector2(-8, -172);
            var cells = new List<VanillaUI.Widget>();
            foreach (JewelAbility j in Catalog.Jewels)
                cells.Add(VanillaUI.RecipeCell(content, j.Icon, j.Name, j.School, null, false));
            // Needs at least two jewels, or the index throws and the catch counts it as a failure.
            cells[1].Selected = true;
            UIKit.Place(VanillaUI.Button(window, "Create", () => clicks++).Rect, 0.5f, 0, 0, 24, 256, 48);

            JewelAbility jewel = Catalog.Jewels.First(j => j.Internal.Contains("BloodRite"));
            RectTransform detail = VanillaUI.Window(rootRect, jewel.Name).Item1;
            UIKit.Place(detail, 1, 1, -116, -60, 620, 925);
            RectTransform column = UIKit.Column(detail, 8, 0);
            UIKit.Stretch(column, 40, 70, 40, 100);
            UIKit.Height(VanillaUI.Label(column, "Spell Modifications", 20, TMPro.TextAlignmentOptions.Left, null, true).rectTransform, 30);
            for (int i = 0; i < 4 && i < jewel.Mods.Length; i++)
                VanillaUI.ModRow(column, Catalog.ModNames[jewel.Mods[i]], i);
            UIKit.Height(VanillaUI.Image(column, "Divider_Big_02", UnityEngine.UI.Image.Type.Simple, false).rectTransform, 12);
            Log($"kit: tier sprites {VanillaUI.TierCount}, school Blood {VanillaUI.School("Blood")?.Active?.name ?? "none"}, title font {VanillaUI.TitleFont?.name}, text font {VanillaUI.TextFont?.name}");
            UiDump.Write("kit_canvas", rootRect, 60, 20000);
        }
        catch (Exception e) { Expect(false, "kit canvas: " + e); }

        yield return new Wait(1);
        yield return Capture("kit_static");

        // Hover is simulated by sending pointer enter to the first tab and the third recipe cell,
        // then exit after the screenshot.
        var pointer = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
        var buttons = root.GetComponentsInChildren<SimpleStunButton>(true);
        Log($"kit buttons: {buttons.Length}");
        var tabButtons = buttons.Where(b => b.name == "Tab").ToList();
        var cellButtons = buttons.Where(b => b.name == "Recipe").ToList();
        if (tabButtons.Count > 0) tabButtons[0].OnPointerEnter(pointer);
        if (cellButtons.Count > 2) cellButtons[2].OnPointerEnter(pointer);
        yield return new Wait(0.5f);
        yield return Capture("kit_hover");
        if (tabButtons.Count > 0) tabButtons[0].OnPointerExit(pointer);
        if (cellButtons.Count > 2) cellButtons[2].OnPointerExit(pointer);

        // UnityEvent.Invoke calls the listeners regardless of interactable, so even the disabled
        // tab adds a click; four tabs must give four clicks.
        foreach (var tab in tabButtons) tab.onClick.Invoke();
        Expect(clicks == tabButtons.Count, $"tab clicks reach the mod ({clicks}/{tabButtons.Count})");
        // Forced selection and highlight move from the fourth tab to the third to show a selection
        // change.
        if (tabButtons.Count == 4)
        {
            tabButtons[3].ForceSelect = false;
            tabButtons[3].ForceHighlight = false;
            tabButtons[2].ForceSelect = true;
            tabButtons[2].ForceHighlight = true;
        }
        yield return new Wait(0.5f);
        yield return Capture("kit_select");
        UnityEngine.Object.Destroy(root);
        Log($"vanillakit scenario: {fails} failure(s)");
    }

    /// <summary>
    /// Logs the user's completed tutorials before and after opening the mirror and dumping its
    /// tabs, so any change to tutorial progress shows in the log.
    /// </summary>
    private static IEnumerator MirrorDump()
    {
        Entity user = Core.LocalUser;
        Log("tutorials: " + (Ecs.Has<UserTutorialProgression>(user)
            ? Ecs.Read<UserTutorialProgression>(user).CompletedTutorials.ToString()
            : "no component"));

        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");
        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        while (!Catalog.Ready) yield return new Wait(0.25f);

        MirrorWindow.Select(MirrorWindow.Tab.Weapons);
        MirrorWindow.SelectWeapon(Catalog.Weapons.First(w => w.Internal == "Item_Weapon_Sword_Legendary_T08"));
        MirrorWindow.Rebuild();
        yield return new Wait(1);
        yield return Capture("dump_weapons");
        UiDump.Write("mirror_weapons", Tooltip.HostTransform, 60, 20000);

        foreach (var tab in new[] { MirrorWindow.Tab.Consumables, MirrorWindow.Tab.Blood, MirrorWindow.Tab.Jewels })
        {
            MirrorWindow.Select(tab);
            yield return new Wait(1);
            yield return Capture("dump_" + tab);
            UiDump.Write("mirror_" + tab.ToString().ToLowerInvariant(), Tooltip.HostTransform, 60, 20000);
        }

        user = Core.LocalUser;
        Log("tutorials at the end: " + (Ecs.Has<UserTutorialProgression>(user)
            ? Ecs.Read<UserTutorialProgression>(user).CompletedTutorials.ToString()
            : "no component"));
    }

    /// <summary>
    /// Switches the game to French and back to English with the mirror open, checking each time
    /// that the tab label, a catalog item name and a replaced localized text follow the language.
    /// </summary>
    private static IEnumerator LangSwitch()
    {
        yield return Server("dt.tp", "680.5 25 -2823.5", "tp mirror");
        yield return new Wait(2);
        yield return Server("dt.interact", "mirror", "open mirror");
        for (int i = 0; i < 40 && !MirrorWindow.IsOpen; i++) yield return new Wait(0.25f);
        while (!Catalog.Ready) yield return new Wait(0.25f);
        MirrorWindow.Select(MirrorWindow.Tab.Gear);
        yield return new Wait(1);

        string startLanguage = Lang.Current;
        // The first non-boss gear item is the probe; its name at start is compared after each
        // switch.
        CatalogItem probe = Catalog.Gear.First(g => !g.Boss);
        string startName = probe.Name;
        Log($"language at start: {startLanguage}, {probe.Internal} = '{startName}'");
        // A fixed localization key whose text is read after each switch and compared with the
        // mod's own text for that language.
        var descKey = AssetGuid.FromGuid(new Il2CppSystem.Guid("8aa65119-c9e0-4b76-b760-620ccaffab06"));

        foreach (string target in new[] { "French", "English" })
        {
            // SetLanguage first; if the language did not change, LoadLanguage.
            Stunlock.Localization.Localization.SetLanguage(target);
            // Up to 5 s for the reported language to change, compared without case.
            for (int i = 0; i < 20 && !Lang.Current.Equals(target, System.StringComparison.OrdinalIgnoreCase); i++)
                yield return new Wait(0.25f);
            if (!Lang.Current.Equals(target, System.StringComparison.OrdinalIgnoreCase))
            {
                Log($"SetLanguage({target}) left {Lang.Current}: LoadLanguage");
                Stunlock.Localization.Localization.LoadLanguage(target);
                for (int i = 0; i < 20 && !Lang.Current.Equals(target, System.StringComparison.OrdinalIgnoreCase); i++)
                    yield return new Wait(0.25f);
            }
            Log("language now " + Lang.Current);

            // After a switch the catalog may rebuild; up to 60 s for it to be ready, then 2.5 s
            // before reading.
            for (int i = 0; i < 240 && !Catalog.Ready; i++) yield return new Wait(0.25f);
            yield return new Wait(2.5f);

            bool french = target == "French";
            string tab = french ? Lang.FrenchText("tab.gear") : Lang.EnglishText("tab.gear");
            bool shown = IsTextShown(tab);
            string itemName = Catalog.Gear.FirstOrDefault(g => g.Guid == probe.Guid)?.Name;
            Stunlock.Localization.Localization._LocalizedStrings.TryGetValue(descKey, out string desc);
            Log($"{target}: tab '{tab}' shown {shown}, {probe.Internal} = '{itemName}', devourer desc '{desc}'");
            Expect(shown, "the mirror's tabs follow the game's language (" + target + ")");
            // In French the name must differ from the start name; in English it must equal it.
            Expect(french ? itemName != startName : itemName == startName, "the catalog's names follow the game's language (" + target + ")");
            Expect(desc == (french ? Lang.FrenchText("devourer.desc") : Lang.EnglishText("devourer.desc")), "the renamed texts follow the game's language (" + target + ")");
            yield return Capture("lang_" + target);
        }
        Log($"langswitch scenario: {fails} failure(s)");
    }

    /// <summary>
    /// Exact text match among active text elements under the mirror host.
    /// </summary>
    internal static bool IsTextShown(string s) => Tooltip.HostTransform.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Any(t => t.text == s);
    /// <summary>
    /// N prints the prefab hash of an entity when it has one, otherwise the entity itself.
    /// </summary>
    private static void LogClientInteractor(string tag)
    {
        string N(Entity e) => e == Entity.Null || !Ecs.Has<PrefabGUID>(e)
            ? e.ToString()
            : Ecs.Read<PrefabGUID>(e).GuidHash.ToString();
        Entity player = Core.LocalCharacter;
        var it = Ecs.Read<Interactor>(player);
        var input = Ecs.Read<EntityInput>(player);
        Log($"client interactor {tag}: target={N(it.Target)} ability={it.InteractAbilityGuid.GuidHash} forceRelease={it.ForceReleaseBeforeNextInteract} hovered={N(input.HoveredEntity)} down={input.State.InputsDown} pressed={input.State.InputsPressed}");
    }

    /// <summary>
    /// Reaches the demise scene twice and returns each time by holding F on the return portal, with
    /// the rift's client entity hovered and aimed. Interactor, ability and slot data are logged
    /// while the key is held.
    /// </summary>
    private static IEnumerator PortalKey()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 20f;
        BenchCamera.Pitch = 1.1f;
        yield return LogState("start");
        yield return Server("dt.dumpprefabs", "AB_Interact_WarpRift_EndGame_Exit_AbilityGroup", "dump rift ability");
        yield return Server("dt.slots", "", "interact slots at start");
        for (int round = 0; round < 2; round++)
        {
            yield return Server("dt.tp", "731 15 -2827.5", "near dracula");
            yield return new Wait(3);
            yield return Server("dt.killdracula", "", "kill dracula");
            for (int i = 0; i < 20 && Ecs.Read<Translation>(Core.LocalCharacter).Value.z > -2900; i++)
                yield return new Wait(1);
            yield return new Wait(3);
            float3 riftPos = new(731.25f, 15, -2987.75f);
            yield return Server("dt.tp", "729.25 15 -2987.75", "next to the portal");
            yield return new Wait(2);
            // The rift is searched within 5 units of its known position; a null result is only
            // logged, and the key is still pressed.
            Entity rift = FindClientEntity(-140123614, riftPos, 5);
            Log($"rift client entity: {rift}");
            yield return LogState("before the key");
            yield return Capture($"portalkey_{round}");
            BenchInput.Hover = rift; BenchInput.Aim = riftPos;
            yield return new Wait(0.5f);
            yield return Server("dt.slots", "", "interact slots before the key");
            yield return Server("dt.interactor", "", "interactor before");
            LogClientInteractor("before");
            BenchInput.Key(UnityEngine.InputSystem.Key.F, true);
            // F is held about 2.4 s (6 × 0.4 s), with interactor samples at about 0.8 s and 2 s
            // and the abilities dump at about 1.2 s.
            for (int i = 0; i < 6; i++)
            {
                yield return new Wait(0.4f);
                if (i == 1 || i == 4) { yield return Server("dt.interactor", "", "interactor held"); LogClientInteractor("held"); }
                if (i == 2) yield return Server("dt.abilities", "Interact", "abilities while held");
            }
            BenchInput.Key(UnityEngine.InputSystem.Key.F, false);
            for (int i = 0; i < 8 && Ecs.Read<Translation>(Core.LocalCharacter).Value.y < 20; i++)
                yield return new Wait(1);
            BenchInput.Hover = Entity.Null; BenchInput.Aim = null;
            float3 p = Ecs.Read<Translation>(Core.LocalCharacter).Value;
            Expect(p.y > 20 && System.Math.Abs(p.z + 2827.5f) < 10, $"holding the interact key on the return portal leads to the balcony ({round + 1})");
            // A character still below height 20 ends the scenario after logging state and
            // abilities, so the second round only runs after a successful return.
            if (p.y < 20) { yield return LogState("still in the demise"); yield return Server("dt.abilities", "", "abilities after"); yield break; }
            yield return new Wait(4);
        }
        BenchCamera.Active = false;
    }

    /// <summary>
    /// Toggles immortality on and off, then downs the character with a large negative damage value
    /// and logs the state every 0.7 s for eight samples.
    /// </summary>
    private static IEnumerator DeathLoop()
    {
        yield return Server("dt.immortal", "1", "immortal");
        yield return new Wait(1);
        yield return LogState("immortal");
        yield return Server("dt.immortal", "0", "mortal");
        yield return new Wait(1);
        yield return LogState("mortal");
        yield return Server("dt.damage", "-100000", "downed");

        for (int i = 0; i < 8; i++) { yield return new Wait(0.7f); yield return LogState($"loop {i}"); }
    }

    /// <summary>
    /// Provokes the boss and lands four hits given as fractions (0.2, 0.3, 0.2, 0.2), logging boss,
    /// buffs and player 4 s after each. It then waits 8 s for aggro to drop, downs the player, and
    /// watches the boss for 20 s.
    /// </summary>
    private static IEnumerator Phases()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 40f; BenchCamera.Pitch = 1.3f;

        yield return Server("dt.tp", "731 15 -2827.5", "near dracula");
        yield return new Wait(4);
        yield return Server("dt.dracula", "", "dracula aggro");

        foreach (float hit in new[] { 0.2f, 0.3f, 0.2f, 0.2f })
        {
            // The invariant culture keeps the fraction as "0.2" even where the system culture
            // would write "0,2".
            yield return Server("dt.hitdracula", hit.ToString(System.Globalization.CultureInfo.InvariantCulture), $"hit {hit}");
            yield return new Wait(4);
            yield return Server("dt.dracula", "", "dracula");
            yield return Server("dt.draculabuffs", "", "dracula buffs");
            yield return LogState("player");
            yield return Capture($"phase_{hit}_{Time.realtimeSinceStartup:F0}");
        }

        // Leaving combat: losing aggro alone, not killing him.
        yield return new Wait(8);
        yield return Server("dt.dracula", "", "dracula later");
        yield return Server("dt.draculabuffs", "", "dracula buffs later");
        yield return Capture("phase_later");

        yield return Server("dt.damage", "-100000", "downed");
        for (int i = 0; i < 10; i++) { yield return new Wait(2); yield return Server("dt.dracula", "", $"dracula after reset {i}"); }
        yield return Server("dt.draculabuffs", "", "dracula buffs after reset");
        yield return Capture("phase_after_reset");
        BenchCamera.Active = false;
    }

    /// <summary>
    /// Watches the boss for 18 s near him (captures at i 2, 5, 8, 11), then downs the player and
    /// watches 24 s more (captures at i 3, 7, 11, 15).
    /// </summary>
    private static IEnumerator Fight()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 30f; BenchCamera.Pitch = 1.2f;

        yield return Server("dt.dracula", "", "dracula start");
        yield return Server("dt.tp", "731 15 -2827.5", "near dracula");
        for (int i = 0; i < 12; i++)
        {
            yield return new Wait(1.5f);
            yield return Server("dt.dracula", "", $"dracula {i}");
            LogPosition($"fight {i}");
            if (i % 3 == 2) yield return Capture($"fight_{i}");
        }

        // Death inside the fight: does Dracula keep swinging at a downed player?
        yield return Server("dt.damage", "-100000", "downed");
        for (int i = 0; i < 16; i++)
        {
            yield return new Wait(1.5f);
            yield return Server("dt.dracula", "", $"dracula after {i}");
            if (i % 4 == 3) yield return Capture($"after_{i}");
        }
        BenchCamera.Active = false;
    }

    /// <summary>
    /// Full arena cycle. It checks the spawn state and unlocks, then an entry push, a defeat that
    /// must reset health, blood and gear, a second entry, and an exit through the gateway that must
    /// reset again. Each stage waits for the server's "arena" push.
    /// </summary>
    private static IEnumerator ArenaLoop()
    {
        yield return Catalog.Build();
        var st = new JsonElement[1];
        string arena = null;
        // The latest "arena" push lands in arena; the code sets it to null before each wait so an
        // earlier push cannot satisfy the next check.
        ClientChannel.OnPush("arena", p => { arena = p; Log("push arena " + p); });
        yield return new Wait(3);
        yield return GetState(st);
        Expect(OnBalcony(st[0]), "spawned on the balcony");
        var buffs = st[0].GetProperty("buffs");
        Expect(!buffs.ToString().Contains("LockSpell"), "spell slots unlocked");
        var passives = st[0].GetProperty("passives");
        Log("passives: " + passives.ToString());
        Expect(passives.GetProperty("unlocked").GetInt32() >= passives.GetProperty("total").GetInt32() && passives.GetProperty("total").GetInt32() > 0,
            "every spell passive unlocked");

        var probe = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.progression", "", probe, 15);
        Log("spellbook: " + probe.Body);
        // The reply must start with "unlocked/total", the two equal and the total above 20:
        // "54/54" passes, "53/54" fails.
        var m = System.Text.RegularExpressions.Regex.Match(probe.Body ?? "", @"^(\d+)/(\d+)");
        Expect(m.Success && m.Groups[1].Value == m.Groups[2].Value && int.Parse(m.Groups[2].Value) > 20,
            "every spellbook spell unlocked");
        yield return Capture("arena_spawn");

        yield return Server("dt.blood", "BloodType_Rogue 100 BloodType_Warrior 40 1", null);
        yield return GetState(st);
        Expect(st[0].GetProperty("blood").GetProperty("type").GetString() == "BloodType_Rogue", "blood set to rogue");

        // Entry: the balcony edge faces the ramp, so stepping off crosses the line
        yield return Server("dt.tp", "715 15 -2815", "jump");
        // Up to 5 s for the entry push, with a position line every fourth poll.
        for (int i = 0; i < 20 && arena == null; i++)
        {
            yield return new Wait(0.25f);
            if (i % 4 == 0) LogPosition("jump " + i);
        }
        Expect(arena == "enter", "arena entry detected");

        yield return Server("dt.dracula", "", "dracula");

        // Defeat: downed player resets to the balcony with health, blood and repaired gear
        yield return Server("dt.blood", "BloodType_Brute 30", null);
        // A chest is given and the gear worn down before the defeat, so the repair check below has
        // something to repair.
        yield return Server(MirrorProtocol.Give, $"{Catalog.Gear.First(g => g.Slot == GearSlot.Chest).Guid} 1", "give chest");
        yield return new Wait(0.5f);
        yield return Server("dt.wear", "0.1", "wear gear");
        arena = null;
        yield return Server("dt.damage", "-100000", "downed");
        for (int i = 0; i < 40 && arena == null; i++) yield return new Wait(0.25f);
        // The defeat push must start with "reset|defeated".
        Expect(arena != null && arena.StartsWith("reset|defeated"), "defeat resets the player");
        yield return new Wait(1.5f);
        yield return GetState(st);
        Expect(OnBalcony(st[0]), "back on the balcony after defeat");
        var hp = st[0].GetProperty("health");
        // Full health means current health within 0.5 of the maximum.
        Expect(hp[0].GetSingle() >= hp[1].GetSingle() - 0.5f, "full health after defeat");
        var b = st[0].GetProperty("blood");
        // Restored means back to the rogue 100 / warrior blood set before the first entry, not the
        // Brute 30 set just before the defeat.
        Expect(b.GetProperty("type").GetString() == "BloodType_Rogue" && b.GetProperty("quality").GetSingle() > 99, "blood type and quality restored");
        Expect(b.GetProperty("secondary").GetString() == "BloodType_Warrior", "secondary blood restored");
        Expect(!st[0].GetProperty("buffs").ToString().Contains("Wounded"), "no longer downed");
        var wear = new ClientChannel.Call();
        yield return ClientChannel.Ask("dt.wear.check", "", wear, 15);
        // The wear check replies with the number of damaged items left, which must be "0".
        Expect(wear.Ok && wear.Body == "0", "every item repaired (" + wear.Body + " damaged left)");
        yield return Capture("arena_after_defeat");

        // Second entry, then the intended exit: the gateway behind the table.
        arena = null;
        yield return Server("dt.tp", "715 15 -2815", "jump again");
        for (int i = 0; i < 20 && arena == null; i++) yield return new Wait(0.25f);
        Expect(arena == "enter", "second arena entry detected");
        arena = null;
        yield return Server("dt.tp", "-126.75 25 -587.25", "leave");
        for (int i = 0; i < 20 && arena == null; i++) yield return new Wait(0.25f);
        // Leaving through the gateway needs any push starting with "reset|".
        Expect(arena != null && arena.StartsWith("reset|"), "leaving resets the player");
        yield return new Wait(1.5f);
        yield return GetState(st);
        Expect(OnBalcony(st[0]), "back on the balcony after leaving");
        yield return Server("dt.dracula", "", "dracula");
        Log($"arena scenario: {fails} failure(s)");
    }

    /// <summary>
    /// Teleports into the arena, downs the character and logs the state every 1.5 s for 18 s, with
    /// screenshots at i 1, 4, 7 and 10.
    /// </summary>
    private static IEnumerator Death()
    {
        yield return Server("dt.tp", "715 15 -2815", "tp arena");
        yield return new Wait(3);
        yield return LogState("before");
        yield return Server("dt.damage", "-100000", "damage");
        for (int i = 1; i <= 12; i++)
        {
            yield return new Wait(1.5f);
            yield return LogState($"after {i}");
            if (i % 3 == 1) yield return Capture($"death_{i}");
        }
    }

    /// <summary>
    /// The server walks the character and sends a "walk" push when done. Positions are logged every
    /// 0.5 s for up to 7 s, after which the wait for the push has no time limit.
    /// </summary>
    private static IEnumerator Walk()
    {
        BenchCamera.Active = true;
        BenchCamera.Zoom = 25f; BenchCamera.Pitch = 1.2f;

        yield return Server("dt.tp", "684 15 -2827.5", "tp hall");
        yield return new Wait(4);
        LogPosition("before");
        yield return Capture("walk_0");

        string end = null;
        ClientChannel.OnPush("walk", p => end = p);
        yield return Server("dt.walk", "1 0 4 6", null);

        for (int i = 1; i <= 14 && end == null; i++)
        {
            yield return new Wait(0.5f);
            LogPosition($"walk {i}");
            if (i % 3 == 0) yield return Capture($"walk_{i}");
        }
        while (end == null) yield return new Wait(0.2f);
        Log("walk end " + end);
        yield return new Wait(2);
        yield return LogState("after walk");
        yield return Capture("walk_end");
        BenchCamera.Active = false;
    }

    // Screenshots of the chamber from several points at two zoom levels.
    private static IEnumerator Overview()
    {
        // Six named points at two zoom levels give twelve shots, for example "ov_center_z30"; the
        // camera settings are applied again before each teleport.
        var points = new[]
        {
            ("ov_balcony", "697 15 -2827.5"),
            ("ov_center", "720 15 -2827.5"),
            ("ov_throne", "740 15 -2827.5"),
            ("ov_north", "715 15 -2800"),
            ("ov_south", "715 15 -2855"),
            ("ov_west", "680 15 -2827.5"),
        };
        foreach (float zoom in new[] { 30f, 60f })
        {
            foreach (var (name, pos) in points)
            {
                BenchCamera.Active = true;
                BenchCamera.Zoom = zoom; BenchCamera.Pitch = 1.5f;
                yield return Server("dt.tp", pos, "tp " + name);
                yield return new Wait(4);
                yield return Capture($"{name}_z{zoom:F0}");
            }
        }
        BenchCamera.Active = false;
    }

    /// <summary>
    /// The scan parameters go to the server as one string, and the finish push is awaited for up to
    /// 500 s; a timeout only writes a FAIL line and does not count in fails.
    /// </summary>
    private static IEnumerator HeightScan()
    {
        bool done = false;
        ClientChannel.OnPush("heightscan", _ => done = true);
        yield return Server("dt.heightscan", "670 770 -2870 -2785 5 40", null);
        float t0 = Time.realtimeSinceStartup;
        while (!done && Time.realtimeSinceStartup - t0 < 500) yield return new Wait(1);
        Log(done ? "heightscan finished" : "FAIL heightscan timeout");
    }

    // Teleports to known spots and logs the state, the surroundings and a screenshot at each.
    private static IEnumerator Explore()
    {
        // A state dump, a 25-unit surroundings list and a screenshot are taken 6 s after each
        // teleport.
        yield return LogState("start");
        yield return Capture("spawned");
        yield return Server("dt.dumpself", "spawned", null);
        var spots = new[]
        {
            ("arena_center", "720 15.6 -2827.5"),
            ("balcony_guess", "697 25 -2827.5"),
            ("leavefight", "690.75 15.67 -2822.25"),
            ("castle_exitnode", "-126.75 25 -587.25"),
        };
        foreach (var (name, pos) in spots)
        {
            yield return Server("dt.tp", pos, "tp " + name);
            yield return new Wait(6);
            yield return LogState(name);
            yield return Server("dt.around", "25", "around " + name);
            yield return Capture(name);
        }
    }

    /// <summary>
    /// Default scenario: after 10 s, a census, three positions 5 s apart and a final screenshot.
    /// </summary>
    private static IEnumerator Smoke()
    {
        yield return new Wait(10);
        yield return Server("dt.census", "smoke", "census");
        for (int i = 0; i < 3; i++) { yield return new Wait(5); LogPosition($"t{i}"); }
        yield return Capture("smoke");
    }

    /// <summary>
    /// Without a local character only "no character" is logged.
    /// </summary>
    public static void LogPosition(string tag)
    {
        Entity e = Core.LocalCharacter;
        if (e == Entity.Null) { Log("pos " + tag + ": no character"); return; }
        var p = Ecs.Read<Translation>(e).Value;
        Log($"pos {tag}: {p.x:F2} {p.y:F2} {p.z:F2}");
    }

    /// <summary>
    /// The event entity carries the network event type, the send tag and the event itself; its name
    /// must fit the fixed 64-byte string.
    /// </summary>
    private static void SendCreateCharacter(string name)
    {
        EntityManager em = Core.EntityManager;
        Entity ev = em.CreateEntity(
            ComponentType.ReadOnly(Il2CppType.Of<NetworkEventType>()),
            ComponentType.ReadOnly(Il2CppType.Of<SendNetworkEventTag>()),
            ComponentType.ReadOnly(Il2CppType.Of<CreateCharacterEvent>()));
        Ecs.Write(ev, new NetworkEventType { EventId = NetworkEvents.EventId_CreateCharacterEvent, IsAdminEvent = false, IsDebugEvent = false });
        Ecs.Write(ev, new CreateCharacterEvent { Name = new Unity.Collections.FixedString64Bytes(name) });
    }

    /// <summary>
    /// The screenshot runs as its own coroutine on the plugin driver, because the screen can only
    /// be read once the frame has finished. This caller waits frame by frame until it is done, for
    /// at most 10 s, and then goes on even without a file.
    /// </summary>
    public static IEnumerator Capture(string name)
    {
        bool finished = false;
        Plugin.Driver.StartCoroutine(CaptureAtEndOfFrame(name, () => finished = true).WrapToIl2Cpp());
        float t0 = Time.realtimeSinceStartup;
        while (!finished && Time.realtimeSinceStartup - t0 < 10) yield return null;
    }

    /// <summary>
    /// Writes "&lt;name&gt;.png" into the "shots" folder under the data directory;
    /// File.WriteAllBytes overwrites an earlier shot of the same name.
    /// </summary>
    private static IEnumerator CaptureAtEndOfFrame(string name, Action done)
    {
        yield return new WaitForEndOfFrame();
        Texture2D tex = null;
        try
        {
            tex = ScreenCapture.CaptureScreenshotAsTexture();
            string shots = Path.Combine(Core.DataDir, "shots");
            Directory.CreateDirectory(shots);
            File.WriteAllBytes(Path.Combine(shots, name + ".png"), (byte[])tex.EncodeToPNG());
            Log($"shot {name} {tex.width}x{tex.height}");
        }
        catch (Exception e) { Log("shot " + name + " failed: " + e.Message); }
        finally
        {
            // The texture is destroyed and done is called whether or not the capture threw, so
            // Capture's wait always ends.
            if (tex != null) UnityEngine.Object.Destroy(tex);
            done();
        }
    }
}
