/*
 * Runs the host with a test flag and the "jump" scenario, then checks that the bench's progress
 * lines appear in order and that it writes a complete PNG shot.
 */
namespace DraculaTrainingRoom.Tests;

public class BenchTests
{
    [Fact]
    public void TheBenchRunsAScenarioToDoneAndWritesItsShots()
    {
        string root = HostRun.NewRoot();
        // The arguments switch on the test mode and pick the scenario by name; the run must finish
        // with exit code 0.
        HostRun run = HostRun.Start(root, "-dtTest -dtScenario jump");
        Assert.Equal(0, run.ExitCode);
        string[] steps = { "dt-test: main menu after", "dt-test: in game after", "dt-test: pos spawn: 682.00 25.00 -2827.50",
            "dt-test: shot spawn 1920x1080", "dt-test: PASS a jump is an arena entry, nothing else", "dt-test: done" };
        // Each expected line is sorted by where it first appears in the output, and lines that
        // never appear are dropped. The result equals the list only when every line is present and
        // in this order. If "dt-test: done" were missing, the filtered list would be one line
        // short and the assertion would fail.
        Assert.Equal(steps, steps.OrderBy(s => run.Output.IndexOf(s, StringComparison.Ordinal)).Where(s => run.Output.Contains(s)));
        Assert.DoesNotContain("dt-test: FAIL", run.Output);
        byte[] png = File.ReadAllBytes(Path.Combine(root, "BepInEx", "DraculaTrainingRoom", "shots", "spawn.png"));
        // These eight bytes are the standard PNG file signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        // In a finished PNG the last 12 bytes are the IEND chunk: a 4-byte length, the 4-byte type
        // "IEND" and a 4-byte CRC. The type therefore starts 8 bytes before the end, so a
        // truncated file fails this check.
        Assert.Equal("IEND", System.Text.Encoding.ASCII.GetString(png, png.Length - 8, 4));
    }
}
