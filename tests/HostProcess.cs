using System.Diagnostics;

namespace DraculaTrainingRoom.Tests;

/// Runs the host program as a child process, with typed lines on standard input.
public sealed record HostRun(int ExitCode, string Output)
{
    public static HostRun Start(string gameRoot, string args, params string[] lines) => Start(gameRoot, args, new(), lines);

    /// The same, with these variables added to the program's environment.
    public static HostRun Start(string gameRoot, string args, Dictionary<string, string> env, params string[] lines)
    {
        string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
        ProcessStartInfo info = new("dotnet", $"\"{host}\" -gameRoot \"{gameRoot}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var (name, value) in env) info.Environment[name] = value;
        using Process p = Process.Start(info)!;
        Task<string> output = p.StandardOutput.ReadToEndAsync(), errors = p.StandardError.ReadToEndAsync();
        foreach (string line in lines) p.StandardInput.WriteLine(line);
        p.StandardInput.Close();
        if (!p.WaitForExit(120_000)) p.Kill(true);
        p.WaitForExit();
        return new HostRun(p.ExitCode, output.Result + errors.Result);
    }

    public static string NewRoot() => Directory.CreateTempSubdirectory("dt-").FullName;

    /// The reply of the request with that id, reassembled from its chunks.
    public string Reply(int id)
    {
        var assembler = new Protocol.Assembler();
        foreach (string line in Output.Split('\n'))
            if (line.StartsWith("> ") && assembler.Feed(line[2..].TrimEnd('\r'), out int got, out bool ok, out string body) && got == id)
                return (ok ? "ok " : "error ") + body;
        return null;
    }
}
