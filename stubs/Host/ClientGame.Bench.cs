// Stand-in for the game's frame loop under the bench (-dtTest): with no more typed lines, the
// client keeps running frames until the bench logs its end.
namespace DraculaTrainingRoom.Host;

public sealed partial class ClientGame
{
    /// Game seconds the bench may take at most, so that a stuck scenario still ends.
    public float BenchLimitSeconds = 4 * 3600;

    /// Runs frames until the client plug-in's bench logs `dt-test: done` or a FATAL line, or the
    /// time limit passes; true when it reached `done`.
    public bool RunBench()
    {
        int seen = 0;
        for (float t = 0; t < BenchLimitSeconds; t += ServerGame.FrameSeconds)
        {
            Frame();
            lock (Loader.Log)
                for (; seen < Loader.Log.Count; seen++)
                {
                    string line = Loader.Log[seen];
                    if (line.EndsWith("dt-test: done")) return true;
                    if (line.Contains("dt-test: FATAL")) return false;
                }
        }
        Print($"[client] the bench did not end within {BenchLimitSeconds:F0} s");
        return false;
    }
}
