/*
 * Blocks hosting a save folder that lacks the mod's marker file. A Harmony prefix on
 * GameHelper.LaunchGame checks hosted launches only: if any cloud or local copy of the named save
 * holds save files but no marker, it cancels the launch and shows a modal refusal popup. Folders
 * are looked up from the persistent data path, which is taken from a -persistentDataPath
 * command-line argument when one is given and from Unity's default otherwise. The popup is built
 * once and then shown or hidden by toggling its active state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DraculaTrainingRoom.Client;

/// Refuses to host a save that was not made with the mod, i.e. whose folder lacks the mod's stamp.
internal static class SaveGuard
{
    /// <summary>
    /// Only the presence of this file name in a save folder is checked; its contents are never
    /// read.
    /// </summary>
    private const string Marker = "DraculaTrainingRoom.json";
    /// <summary>
    /// Created on the first refusal and kept across scene loads; afterwards it is hidden, never
    /// destroyed.
    /// </summary>
    private static GameObject popup;

    private static string PersistentDataPath()
    {
        string[] args = Environment.GetCommandLineArgs();
        // The flag is matched case-insensitively and its value is the next argument. For example,
        // [..., "-persistentDataPath", "D:\data"] gives "D:\data". If the flag is the last
        // argument, Unity's path is used instead.
        int i = Array.FindIndex(args, a => a.Equals("-persistentDataPath", StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : Application.persistentDataPath;
    }

    /// A save is foreign when any of its folders (cloud copies or local) holds save files but no stamp.
    public static bool IsForeignSave(string saveName)
    {
        // A null or empty name counts as not foreign, so that launch goes ahead.
        if (string.IsNullOrEmpty(saveName)) return false;
        string data = PersistentDataPath();
        var candidates = new List<string>();
        string cloud = Path.Combine(data, "CloudSaves");
        if (Directory.Exists(cloud))
            candidates.AddRange(Directory.GetDirectories(cloud).Select(d => Path.Combine(d, "v4", saveName)));
        candidates.Add(Path.Combine(data, "Saves", "v4", saveName));

        foreach (string dir in candidates)
        {
            if (!Directory.Exists(dir)) continue;
            // Both plain .save and compressed .save.gz files count. A folder with no save files is
            // ignored even if it has no marker.
            bool hasSave = Directory.GetFiles(dir, "*.save").Length != 0 || Directory.GetFiles(dir, "*.save.gz").Length != 0;
            // One unstamped copy is enough: if the local copy has the marker but one cloud copy
            // does not, the save is foreign.
            if (hasSave && !File.Exists(Path.Combine(dir, Marker))) return true;
        }
        return false;
    }

    public static bool PopupShown => popup != null && popup.activeSelf;

    private static void ShowRefusal()
    {
        if (popup != null) { popup.SetActive(true); return; }
        UIKit.EnsureFont();

        popup = new GameObject("DraculaTrainingRoomSaveGuard");
        UnityEngine.Object.DontDestroyOnLoad(popup);
        var canvas = popup.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above screen-space canvases that use lower
        // orders.
        canvas.sortingOrder = 31000;
        var scaler = popup.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        popup.AddComponent<GraphicRaycaster>();

        UIKit.Image(UIKit.Stretch(UIKit.Rect("Shade", popup.transform)), new Color(0, 0, 0, 0.7f));
        var box = UIKit.Place(UIKit.Rect("Box", popup.transform), 0.5f, 0.5f, 0, 0, 900, 300);
        UIKit.Image(box, UIKit.Panel);
        UIKit.Place(UIKit.Label(box, "Dracula Training Room", 30, TextAlignmentOptions.Center, UIKit.Gold).rectTransform,
            0.5f, 1, 0, -24, 860, 44);
        UIKit.Place(UIKit.Label(box,
            Lang.French
                ? "Cette sauvegarde n'a pas été faite avec Dracula Training Room : elle ne peut pas être chargée tant que le mod est installé.\nCréez une nouvelle partie pour vous entraîner contre Dracula."
                : "This save was not made with Dracula Training Room: it cannot be loaded while the mod is installed.\nCreate a new game to train against Dracula.",
            22, TextAlignmentOptions.Center).rectTransform, 0.5f, 0.5f, 0, 10, 820, 140);
        // OK only deactivates the popup; the next refusal reactivates the same object instead of
        // building a new one.
        UIKit.Place(UIKit.Chip(box, "OK", () => popup.SetActive(false), 160, 44, 22).Rect, 0.5f, 0, 0, 24, 160, 44);
    }

    [HarmonyPatch(typeof(GameHelper), nameof(GameHelper.LaunchGame))]
    private static class LaunchPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip LaunchGame. Launches that do not host, such as
        /// joining a server, are never checked.
        /// </summary>
        private static bool Prefix(ProjectM.GameConnect launchData)
        {
            try
            {
                if (launchData.ShouldHost)
                {
                    string name = launchData.ServerSaveName.Value;
                    if (IsForeignSave(name))
                    {
                        Core.Log.LogWarning($"save guard: '{name}' was not made with Dracula Training Room; not starting it");
                        ShowRefusal();
                        return false;
                    }
                }
            }
            catch (Exception e) { Core.Log.LogError($"save guard: {e}"); }
            // Any exception while checking is logged and the launch proceeds.
            return true;
        }
    }
}
