using System;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using ProjectM;

namespace DraculaTrainingRoom.Client;

// The modded dedicated server cannot answer until BepInEx has prepared its own
// plugin files, which takes minutes on its first launch while the normal one
// starts in seconds. While the process we launched is still being waited for,
// the client is kept retrying instead of giving up at its retry limit.
internal static partial class HostedServerWait
{
  /// <summary>
  /// Zero means no launch is being waited for, which turns RetryPatch off.
  /// </summary>
  private static uint pid;
  private static DateTime started;
  private static string readyFile;
  private static bool announced;

  // Only give up on something genuinely wrong: first-time preparation is slow.
  private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(10);

  public static string ReadyFile(string serverBep)
    => Path.Combine(serverBep, "DraculaTrainingRoom", "hosted_ready.txt");

  public static void Clear()
  {
    readyFile = null;
    pid = 0;
  }

  /// <summary>
  /// Deletes any old ready file so a previous launch's marker cannot end the wait early.
  /// </summary>
  public static void Launching(string serverBep)
  {
    readyFile = ReadyFile(serverBep);
    try { if (File.Exists(readyFile)) File.Delete(readyFile); }
    catch (Exception e) { Core.Log.LogWarning($"hosted wait: {e.Message}"); }
    pid = 0;
  }

  /// <summary>
  /// Ignored unless Launching ran first, and for a zero process id.
  /// </summary>
  public static void Launched(uint processId)
  {
    if (readyFile == null || processId == 0) return;
    pid = processId;
    started = DateTime.UtcNow;
    announced = false;
  }

  /// <summary>
  /// True while the launched server process is alive, has not written its ready file yet, and
  /// MaxWait has not passed since it was launched.
  /// </summary>
  internal static bool Waiting()
  {
    if (pid == 0 || readyFile == null) return false;
    if (DateTime.UtcNow - started > MaxWait) return false;
    if (File.Exists(readyFile)) return false;
    try
    {
      using var process = Process.GetProcessById((int)pid);
      return !process.HasExited;
    }
    // A process that is gone is no longer found, or has exited since it was looked up.
    catch (ArgumentException) { return false; }
    catch (InvalidOperationException) { return false; }
  }

  // Resetting the attempt count keeps the client retrying while the server is
  // still starting.
  [HarmonyPatch(typeof(ClientBootstrapSystem), "OnUpdate")]
  private static class RetryPatch
  {
    static void Prefix(ClientBootstrapSystem __instance)
    {
      // Resets only after at least one failed attempt, and only while Waiting() holds.
      if (pid == 0 || __instance.RetryAttempts == 0 || !Waiting()) return;
      if (!announced)
      {
        announced = true;
        Core.Log.LogInfo("hosted wait: the modded server is still starting (BepInEx prepares its files on the first launch), retrying until it is ready");
      }
      // Zeroing the count each frame keeps the retry limit from being reached.
      __instance.RetryAttempts = 0;
    }
  }
}
