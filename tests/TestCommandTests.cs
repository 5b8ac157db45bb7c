/*
 * Starts -server -dtTest runs fed with numbered protocol requests. It checks the replies, the
 * world changes they make and the files they write under the probe folder. The last test instead
 * starts the server with probe flags and waits for the files those produce.
 */
using System.Text.Json;

namespace DraculaTrainingRoom.Tests;

public class TestCommandTests
{
    static string Probe(string root, string file) => Path.Combine(root, "BepInEx", "DraculaTrainingRoom", "probe", file);

    /// <summary>
    /// A request's id is its position plus one, counting /wait lines too, so replies after a wait
    /// are numbered past it. The first word is the command and the rest, if any, is its body.
    /// </summary>
    static HostRun Bench(string root, params string[] requests) =>
        HostRun.Start(root, "-server -dtTest", requests.Select((r, i) => r.StartsWith('/') ? r : Protocol.Request(i + 1, r.Split(' ', 2)[0], r.Contains(' ') ? r.Split(' ', 2)[1] : "")).ToArray());

    [Fact]
    public void InspectionCommandsAnswerFromTheWorld()
    {
        string root = HostRun.NewRoot();
        HostRun run = Bench(root, "dt.state", "dt.dracula", "dt.census tag", "dt.progression", "dt.throne set 4", "dt.structures", "dt.around 15");
        // Replies start with "ok " or "error ", so skipping three characters leaves the JSON body.
        JsonElement state = JsonDocument.Parse(run.Reply(1)![3..]).RootElement;
        Assert.Equal("[682,25,-2827.5]", state.GetProperty("pos").GetRawText());
        Assert.False(state.GetProperty("dead").GetBoolean());
        Assert.StartsWith("ok {\"found\":true,\"count\":1,", run.Reply(2));
        // The census groups AI units by prefab with a count and a position, and writes the counts
        // to census_tag.tsv in the probe folder.
        Assert.Equal("ok 3 AI units: CHAR_Vampire_Dracula_VBlood x1 @float2(736f, -2827.5f), CHAR_Vampire_Dracula_Servant x2 @float2(740f, -2840f)", run.Reply(3));
        Assert.Contains("CHAR_Vampire_Dracula_Servant\t2", File.ReadAllText(Probe(root, "census_tag.tsv")));
        Assert.Equal("ok 12/12 spellbook spells unlocked", run.Reply(4));
        Assert.Contains("state=Defeated", run.Reply(5));
        Assert.Contains("TM_Mirror @ float3(678.5f, 25f, -2823.5f)", run.Reply(6));
        Assert.Equal("ok [\"TM_Devourer 678.5 25.0 -2831.5\",\"TM_Mirror 678.5 25.0 -2823.5\"]", run.Reply(7));
    }

    [Fact]
    public void ActingCommandsChangeTheWorldAndBadBodiesFail()
    {
        string root = HostRun.NewRoot();
        // The /wait after dt.walk takes position 6, so dt.place is request 7 and dt.unplace is
        // request 8.
        HostRun run = Bench(root, "dt.tp 710 15 -2827.5", "dt.damage -100", "dt.tp x", "dt.state", "dt.walk 0 1 2 1", "/wait 1.5",
            "dt.place TM_CraftingStation_BloodMixer 678.5 25 -2819.5", "dt.unplace TM_CraftingStation_BloodMixer 678.5 -2819.5",
            "dt.killdracula", "dt.dracula", "dt.save");
        // A body that fails to parse is answered with the exception's message as an error.
        Assert.Equal("error The input string 'x' was not in a correct format.", run.Reply(3));
        JsonElement state = JsonDocument.Parse(run.Reply(4)![3..]).RootElement;
        Assert.Equal("[710,15,-2827.5]", state.GetProperty("pos").GetRawText());
        Assert.Equal("[400,500]", state.GetProperty("health").GetRawText());
        // Walking sends id-0 pushes that report the character's position as it moves.
        Assert.Contains("> §DT1|r|0|0|1|1|walk|710.00 15.00 -2825.", run.Output);
        Assert.Equal("ok removed 1", run.Reply(8));
        Assert.Contains("\"dead\":true", run.Reply(10));
        // dt.save writes exactly one save file into world1.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "data", "Saves", "v4", "world1"), "*.save"));
    }

    [Fact]
    public void DumpsStayInTheProbeFolder()
    {
        string root = HostRun.NewRoot();
        // Names with a path part or a leading slash are refused for dumpself and chain, so dumps
        // land only directly in the probe folder.
        HostRun run = Bench(root, "dt.dumpprefabs Dracula", "dt.dumpself x", "dt.dumpself ../x", "dt.dumpself sub/x", "dt.chain /x");
        // dumpprefabs answers with the number of matching prefabs it wrote.
        Assert.Equal("ok 11", run.Reply(1));
        Assert.Contains("==== CHAR_Vampire_Dracula_VBlood", File.ReadAllText(Probe(root, "prefab_Dracula.txt")));
        Assert.Contains("PlayerCharacter", File.ReadAllText(Probe(root, "self_x.txt")));
        Assert.Equal(new[] { "error bad name", "error bad name", "error bad name" }, new[] { run.Reply(3), run.Reply(4), run.Reply(5) });
        // The name becomes part of the file name, self_<name>.txt, and nothing is written in the
        // folder above the probe folder.
        Assert.False(File.Exists(Path.Combine(root, "BepInEx", "DraculaTrainingRoom", "self_x.txt")));
    }

    [Fact]
    public void ProbesRunAtStart()
    {
        string root = HostRun.NewRoot();
        // Probe flags run at start, and the 61-second wait lets the 60-second census be written.
        HostRun run = HostRun.Start(root, "-server -dtProbe -dtCensus -dtDump Dracula,Devourer -dtDumpLive x", "/wait 61");
        foreach (string file in new[] { "prefabs.tsv", "around_dracula.tsv", "around_dracula_full.txt", "named_full.txt", "chunk_portals.tsv",
                     "prefab_cli.txt", "live_dracula.txt", "census_load.tsv", "census_60s.tsv" })
            Assert.True(File.Exists(Probe(root, file)), file);
        Assert.Contains("TM_Dracula_WarpRift_GoToDemise", File.ReadAllText(Probe(root, "chunk_portals.tsv")));
        // The start-up dump for Dracula and Devourer covers 13 prefabs.
        Assert.Contains("dt-dump: 13 prefabs", run.Output);
    }
}
