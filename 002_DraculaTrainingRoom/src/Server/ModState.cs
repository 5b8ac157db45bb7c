/*
 * Keeps the mod's per-save state as a JSON file beside the world save, and refuses to run a save
 * that lacks it. A Harmony prefix on InitializeServer records the save directory. It then loads
 * the file if it is present, exits the process when an existing save has none, or creates and
 * saves a fresh state for a new world. Current and SaveDirectory are static and stay null until
 * that prefix runs.
 */
using System.Text.Json.Serialization;

namespace DraculaTrainingRoom.Server;

using System.Text.Json;

internal sealed class ModState
{
    public const string FileName = "DraculaTrainingRoom.json";
    public const int CurrentVersion = 1;

    [JsonIgnore] public static ModState? Current;
    [JsonIgnore] public static string? SaveDirectory;

    private static string PathOf(string dir) => Path.Combine(dir, FileName);

    public static ModState Load(string dir)
    {
        // Throws if the file is missing or unreadable; a JSON null yields a fresh state instead.
        return JsonSerializer.Deserialize<ModState>(File.ReadAllText(PathOf(dir))) ?? new ModState();
    }

    public void Save()
    {
        // Saving does nothing until the InitializeServer prefix has set the directory.
        if (SaveDirectory is null) return;
        try
        {
            Directory.CreateDirectory(SaveDirectory);
            var path = PathOf(SaveDirectory);
            // Writing to a .tmp file and then moving it over the target means an interrupted write
            // leaves the previous file in place.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Core.Log.LogError($"Could not write {FileName}: {ex.Message}");
        }
    }

    public int Version { get; set; } = CurrentVersion;
    public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("o");
    public bool WorldPrepared { get; set; }
    public HashSet<ulong> PlayersSetUp { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> Filters { get; set; } = new();

    [HarmonyLib.HarmonyPatch(typeof(ProjectM.ServerBootstrapSystem), nameof(ProjectM.ServerBootstrapSystem.InitializeServer))]
    private static class InitializeServerPatch
    {
        private static void Prefix(ProjectM.ServerRuntimeSettings runtimeSettings)
        {
            var directory = runtimeSettings.SaveDirectoryPath.Value;
            var loadingExisting = runtimeSettings.SaveToLoad.HasValue;
            ModState.SaveDirectory = directory;
            var markerPath = ModState.PathOf(directory);

            Core.Log.LogInfo($"Save directory {directory}, loading existing save: {loadingExisting}");

            if (File.Exists(markerPath))
            {
                ModState.Current = ModState.Load(directory);
                Core.Log.LogInfo("DraculaTrainingRoom save recognised");
                return;
            }

            if (loadingExisting)
            {
                Core.Log.LogError("dt-guard: this save was not made with DraculaTrainingRoom; refusing to "
                    + "load it. Stopping the server.");
                // Every BepInEx log listener is disposed first, so the error above reaches the
                // logs before Exit ends the process with code 3.
                foreach (var listener in BepInEx.Logging.Logger.Listeners) listener.Dispose();
                Environment.Exit(3);
            }

            ModState.Current = new ModState();
            ModState.Current.Save();
            Core.Log.LogInfo("dt-guard: new DraculaTrainingRoom world");
        }
    }
}
