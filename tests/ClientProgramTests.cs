/*
 * Runs the client program to check the session cycle of join, create, leave and rejoin, and the
 * language-dependent text renames. It also feeds the client's reply assembler raw protocol lines.
 */
extern alias client;
using ClientProtocol = client::DraculaTrainingRoom.Protocol;

namespace DraculaTrainingRoom.Tests;

public class ClientProgramTests
{
    [Fact]
    public void JoiningCreatesTheCharacterOnTheBalconyAndRejoiningStartsASecondSession()
    {
        HostRun run = HostRun.Start(HostRun.NewRoot(), "", "join", "/wait 2", "create Bench", "/wait 1", "leave", "/wait 1", "join", "/wait 2");
        Assert.Contains("Dracula Training Room client plugin loaded", run.Output);
        string[] steps = { "client world Client_1 (session 1)", "SpawnCharacter: custom=True coffin=0 -> float3(682f, 25f, -2827.5f)",
            "[client] character Bench created", "[client] at the main menu", "client world Client_2 (session 2)" };
        // Sorting the steps by where they appear and dropping any that were not printed must
        // return the list unchanged, which holds only if every step appears and in this order.
        Assert.Equal(steps, steps.OrderBy(s => run.Output.IndexOf(s, StringComparison.Ordinal)).Where(s => run.Output.Contains(s)));
    }

    [Fact]
    public void RenamedTextsFollowTheLanguage()
    {
        // Each loc command prints a renames table, and the 1.1-second waits let the language
        // switch take effect before the next print.
        HostRun run = HostRun.Start(HostRun.NewRoot(), "", "loc", "lang French", "/wait 1.1", "loc", "lang English", "/wait 1.1", "loc");
        string[] tables = run.Output.Split("renames:").Skip(1).ToArray();
        // A table line is the GUID, three separator characters, then the text; a trailing carriage
        // return is trimmed.
        string Text(string table, string guid) => table.Split('\n').First(l => l.StartsWith(guid))[(guid.Length + 3)..].TrimEnd('\r');
        const string devourer = "f8f95026-76a6-4c22-ac08-875b37497179", desc = "8aa65119-c9e0-4b76-b760-620ccaffab06", portal = "0b169ff9-c4cc-4a38-9ba6-545394e8c4d2";
        Assert.Equal(("The Instant Devourer", "Return portal"), (Text(tables[0], devourer), Text(tables[0], portal)));
        Assert.Equal(("Détruit tout ce qu'on lui donne, un objet par seconde. Rien n'est rendu.", "Portail de retour"), (Text(tables[1], desc), Text(tables[1], portal)));
        Assert.Equal("Destroys whatever it is given, one item per second. Nothing comes back.", Text(tables[2], desc));
    }

    [Fact]
    public void ClientAssemblerKeepsChunksPerIdAndRestartsOnANewTotal()
    {
        var assembler = new ClientProtocol.Assembler();
        // Reply lines carry an id, a chunk index and a chunk count, then, on the first chunk only,
        // an ok flag before the body. Id 5 starts a two-chunk answer.
        Assert.False(assembler.Feed("§DT1|r|5|0|2|1|ab", out _, out _, out _));
        Assert.False(assembler.Feed("§DT1|r|6|0|2|0|x", out _, out _, out _));
        // Id 5 arriving with a total of 3 discards its earlier chunk and restarts, while id 6
        // stays pending beside it.
        Assert.False(assembler.Feed("§DT1|r|5|0|3|1|ab", out _, out _, out _));
        // Later chunks carry only body text, and a "|" inside it is kept as text.
        Assert.False(assembler.Feed("§DT1|r|5|1|3|c|", out _, out _, out _));
        // A q line is a request, not a reply, so it is ignored.
        Assert.False(assembler.Feed("§DT1|q|5|2|3|d", out _, out _, out _));
        Assert.True(assembler.Feed("§DT1|r|5|2|3|d", out int id, out bool ok, out string body));
        Assert.Equal((5, true, "abc|d"), (id, ok, body));
        Assert.True(assembler.Feed("§DT1|r|6|1|2|y", out id, out ok, out body));
        Assert.Equal((6, false, "xy"), (id, ok, body));
    }
}
