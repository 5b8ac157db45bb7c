/*
 * Client-side BepInEx entry point for V Rising. On load it applies the assembly's Harmony patches,
 * routes scheduler errors to the log, attaches the scheduler driver component and starts the
 * client routines. One of those routines keeps five localized strings overridden: once
 * localization has initialized, it compares each entry with its translated value every second and
 * rewrites it when it differs.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Logging;
using HarmonyLib;
using BepInEx.Unity.IL2CPP;
using System.Collections;

namespace DraculaTrainingRoom.Client;

[BepInPlugin(Guid, "Dracula Training Room (client)", ModInfo.Version)]
[BepInProcess("VRising.exe")]
public class Plugin : BasePlugin
{
    public const string Guid = "Altalix.VRising.DraculaTrainingRoom.Client";
    internal static ManualLogSource LogInstance;
    internal static Harmony Harmony;

    internal static SchedulerDriver Driver;

    public override void Load()
    {
        LogInstance = Log;
        Harmony = new Harmony(Guid);
        // PatchAll scans the whole assembly, so every class marked [HarmonyPatch] in it is applied
        // here.
        Harmony.PatchAll(typeof(Plugin).Assembly);

        Scheduler.OnError = m => Log.LogError($"routine failed: {m}");
        Driver = AddComponent<SchedulerDriver>();

        Scheduler.Start(Renames.Apply(), "renames");
        Scheduler.Start(MirrorWindow.Watch(), "mirror");
        TestHarness.Start();
        Log.LogInfo("Dracula Training Room client plugin loaded");
    }

    public override bool Unload()
    {
        // Null-conditional because Unload can run without Load having created the Harmony
        // instance.
        Harmony?.UnpatchSelf();
        return true;
    }
}

internal static class Renames
{
    /// <summary>
    /// Each pair maps a game asset GUID to the key that Lang.T turns into the replacement text.
    /// </summary>
    private static readonly (string guid, string key)[] Overrides =
    {
        ("f8f95026-76a6-4c22-ac08-875b37497179", "devourer.name"),
        ("8aa65119-c9e0-4b76-b760-620ccaffab06", "devourer.desc"),
        ("f1f8d77b-d5a1-41d8-b71b-7a0ed27a975a", "devourer.status"),
        ("f12a7b26-715f-4752-a3cb-4fbacd0431d7", "mirror.name"),
        ("0b169ff9-c4cc-4a38-9ba6-545394e8c4d2", "portal.name"),
    };

    public static IEnumerator Apply()
    {
        // Polls every half second until localization reports it has initialized, and only then
        // touches the string table.
        while (!Stunlock.Localization.Localization._Initialized_k__BackingField)
            yield return new Wait(0.5f);

        int applied = 0;
        // Never ends, so any later change the game makes to one of these entries is reverted
        // within about a second.
        while (true)
        {
            int ok = 0, changed = 0;
            foreach (var (guid, key) in Overrides)
            {
                try
                {
                    var asset = Stunlock.Core.AssetGuid.FromGuid(new Il2CppSystem.Guid(guid));
                    string value = Lang.T(key);
                    // Writes only when the entry is missing or differs, so changed counts real
                    // writes; once all five match, changed stays 0.
                    if (!Stunlock.Localization.Localization._LocalizedStrings.TryGetValue(asset, out string current) || current != value)
                    {
                        Stunlock.Localization.Localization._LocalizedStrings[asset] = value;
                        changed++;
                    }
                    ok++;
                }
                catch (System.Exception e)
                {
                    // A failing entry is skipped with a warning and does not stop the others; ok
                    // counts only the entries that succeeded.
                    Core.Log.LogWarning($"renames: {guid}: {e.Message}");
                }
            }

            // Short-circuit means applied grows only on passes that changed something, and the
            // post-increment caps this info line at 20 lines (applied 0 to 19).
            if (changed > 0 && applied++ < 20)
                Core.Log.LogInfo($"renames: {changed}/{Overrides.Length} strings overridden ({ok} ok)");

            yield return new Wait(1);
        }
    }
}
