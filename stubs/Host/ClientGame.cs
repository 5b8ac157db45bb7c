// Stand-in for the game client: the main menu, connecting to a server world in this same process
// (joined, or hosted through the launch the game makes), the character creation screen, the client
// world of each session and its systems, the localisation, and the player's typed acts.
using BepInEx;
using ProjectM;
using ProjectM.CodeGeneration;
using ProjectM.Network;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace DraculaTrainingRoom.Host;

public sealed partial class ClientGame
{
    public const int MaxRetries = 5;
    public const ulong PlatformId = 76561197960265729UL;

    public readonly string Root, DataPath;
    /// Seconds a hosted server takes to load (a host setting, so that the client's wait shows).
    public float HostLoadSeconds;
    public ServerGame Server { get; private set; }
    public World World { get; private set; }
    public Action<string> Print = Console.WriteLine;

    GameObject mainMenu, creation;
    bool connecting;
    float nextAttempt;
    int sessions;

    public ClientGame(string root, string dataPath)
    {
        Root = root;
        DataPath = dataPath;
        Application.persistentDataPath = dataPath;
        SeedLocalization();
        GameHelper.Launching += Launch;
        HighLevelTests_StartAndConnect.Leaving += Leave;
        Engine.BeforeUpdate += Update;
        ShowMainMenu();
    }

    public void Frame() => Engine.Frame(ServerGame.FrameSeconds);

    public void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += ServerGame.FrameSeconds) Frame();
    }

    static GameObject Screen(string name)
    {
        GameObject go = new(name);
        go.AddComponent<RectTransform>();
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return go;
    }

    void ShowMainMenu()
    {
        if (mainMenu != null) return;
        mainMenu = Screen("MainMenuCanvas");
        mainMenu.AddComponent<MainMenuNewView>();
        Label(mainMenu, "Main menu");
    }

    static void Label(GameObject parent, string text)
    {
        GameObject label = new(text);
        label.AddComponent<RectTransform>().SetParent(parent.transform, false);
        label.AddComponent<TextMeshProUGUI>().text = text;
    }

    /// The game's launch: hosting starts the dedicated server first; both then connect.
    void Launch(GameConnect launch)
    {
        if (launch.ShouldHost) Host(launch);
        else Server ??= BootServer(ServerGame.SaveFolder(Path.Combine(Root, "server"), "world1"), "world1", 0, "BepInEx");
        if (Server == null) return;
        sessions++;
        World = new World($"Client_{sessions}");
        foreach (ComponentSystemBase system in new ComponentSystemBase[]
        {
            new ClientBootstrapSystem(), new ClientChatSystem(), new TopdownCameraSystem(), new SalvagestationSubMenuMapper(),
            new FullscreenMenuMapper(), new ManagedDataSystem(), new CurveCollectionSystem(), new SpellModCollectionSystem_UI(),
            new PrefabCollectionSystem(),
        })
            World.AddSystem(system);
        PrefabCollectionSystem shared = Server.World.GetExistingSystemManaged<PrefabCollectionSystem>(), own = World.GetExistingSystemManaged<PrefabCollectionSystem>();
        own._PrefabGuidToEntityMap = shared._PrefabGuidToEntityMap;
        own._PrefabDataLookup = shared._PrefabDataLookup;
        foreach (var (name, guid) in shared._SpawnableNameToPrefabGuidDictionary) own._SpawnableNameToPrefabGuidDictionary[name] = guid;
        SeedClientData(World);
        connecting = true;
        nextAttempt = Time.time + 1f;
        Print($"[client] connecting to {launch.ConnectAddress?.Address}:{launch.ConnectAddress?.Port}");
    }

    ServerGame BootServer(string saveFolder, string saveName, float loadSeconds, string bepInExFolder)
    {
        Loader.LoadPlugins(Loader.ServerProcess, Root, bepInExFolder);
        return new ServerGame(saveFolder, saveName, loadSeconds) { ConsumeMessages = false, Print = Print };
    }

    /// As the game does: the dedicated server's arguments, its start, then its world on the save
    /// folder that those arguments name.
    void Host(GameConnect launch)
    {
        string save = launch.ServerSaveName.Value;
        string log = Path.Combine(DataPath, "Logs", "VRisingServer.log");
        string serverDir = Path.Combine(Root, "VRising_Server");
        Directory.CreateDirectory(serverDir);
        StunProcess_PInvoke process = new();
        process.Start(Path.Combine(serverDir, "VRisingServer.exe"), $"-persistentDataPath \"{DataPath}\" -saveName \"{save}\" -logFile \"{log}\"", serverDir);
        string args = process.Arguments;
        string data = Quoted(args, "-persistentDataPath") ?? DataPath;
        string folder = launch.SavePerUser
            ? Path.Combine(data, "CloudSaves", Steamworks.SteamUser.GetSteamID().m_SteamID.ToString(), "v4", save)
            : ServerGame.SaveFolder(data, save);
        if (Quoted(args, "-logFile") is string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            Loader.LogFiles[Loader.ServerProcess] = file;
        }
        Print($"[client] hosting {save} in {folder}");
        Print($"[client] doorstop variables: server {Doorstop(process.Environment.Keys)}, client {Doorstop(Environment.GetEnvironmentVariables().Keys.Cast<string>())}");
        // Doorstop starts the BepInEx whose core holds the target assembly.
        string target = args.Contains("--doorstop-enabled true") ? Quoted(args, "--doorstop-target-assembly") : null;
        Server = target != null ? BootServer(folder, save, HostLoadSeconds, Path.GetDirectoryName(Path.GetDirectoryName(target)))
            : new ServerGame(folder, save, HostLoadSeconds) { ConsumeMessages = false, Print = Print };
    }

    static string Doorstop(IEnumerable<string> variables) =>
        variables.Where(v => v.StartsWith("DOORSTOP_", StringComparison.OrdinalIgnoreCase)).Order().ToList() is { Count: > 0 } names ? string.Join(",", names) : "none";

    static string Quoted(string args, string flag)
    {
        var m = System.Text.RegularExpressions.Regex.Match(args ?? "", flag + " \"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    void Update()
    {
        if (World == null) return;
        if (connecting)
        {
            ClientBootstrapSystem bootstrap = World.GetExistingSystemManaged<ClientBootstrapSystem>();
            bootstrap.OnUpdate();
            if (Time.time >= nextAttempt)
            {
                nextAttempt = Time.time + 1f;
                if (Server.Loaded) Connected();
                else if (++bootstrap.RetryAttempts >= MaxRetries)
                {
                    Print("[client] could not connect: the server did not answer");
                    Leave();
                }
            }
            return;
        }
        CreateCharacters();
        World.GetExistingSystemManaged<ClientChatSystem>().OnUpdate();
        World.GetExistingSystemManaged<TopdownCameraSystem>().OnUpdate();
        SalvagestationSubMenuMapper salvage = World.GetExistingSystemManaged<SalvagestationSubMenuMapper>();
        if (salvage._Menu != null) salvage.OnUpdate();
    }

    void Connected()
    {
        connecting = false;
        EntityManager em = World.EntityManager;
        if (Server.User == Entity.Null || !em.Exists(Server.User)) Server.AddUser("", PlatformId);
        em.SetComponentData(Server.User, em.GetComponentData<User>(Server.User) with { IsConnected = true });
        UnityEngine.Object.Destroy(mainMenu);
        Print($"[client] connected ({World.Name})");
        if (!em.Exists(em.GetComponentData<User>(Server.User).LocalCharacter._Entity))
        {
            creation = Screen("CharacterCreationCanvas");
            creation.AddComponent<CharacterCreationScreen>();
            Label(creation, "Create your character");
        }
    }

    /// The server's part: a character creation event spawns the character of the user.
    void CreateCharacters()
    {
        EntityManager em = World.EntityManager;
        foreach (Entity e in em.CreateEntityQuery(ComponentType.ReadOnly<CreateCharacterEvent>()).ToEntityArray(Allocator.Temp))
        {
            string name = em.GetComponentData<CreateCharacterEvent>(e).Name.Value;
            em.DestroyEntity(e);
            em.SetComponentData(Server.User, em.GetComponentData<User>(Server.User) with { CharacterName = name });
            Server.SpawnCharacter();
            if (creation != null) UnityEngine.Object.Destroy(creation);
            Print($"[client] character {name} created");
        }
    }

    /// Back to the main menu: the client world goes, the server stays.
    void Leave()
    {
        connecting = false;
        if (World == null) return;
        if (Server.User != Entity.Null)
            Server.World.EntityManager.SetComponentData(Server.User, Server.World.EntityManager.GetComponentData<User>(Server.User) with { IsConnected = false });
        World.Dispose();
        World = null;
        if (creation != null) UnityEngine.Object.Destroy(creation);
        ShowMainMenu();
        Print("[client] at the main menu");
    }

    /// One typed line: the player's act.
    public void Act(string line)
    {
        string[] a = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = a.Length > 1 ? a[1] : "";
        switch (a[0])
        {
            case "join":
                GameHelper.LaunchGame(new GameConnect { ConnectAddress = Stunlock.Network.ConnectAddress.CreateLidgrenIPv4("127.0.0.1", 9876), CreateClient = true });
                break;
            case "host":
                GameHelper.LaunchGame(new GameConnect
                {
                    ConnectAddress = Stunlock.Network.ConnectAddress.CreateSteamIPv4("127.0.0.1", 9876), CreateClient = true,
                    ShouldHost = true, HostDedicated = true, ServerSaveName = rest, HostMaxUsers = 1, HostPort = 9876,
                });
                break;
            case "create":
                Entity ev = World.EntityManager.CreateEntity(ComponentType.ReadWrite<NetworkEventType>(), ComponentType.ReadWrite<SendNetworkEventTag>(), ComponentType.ReadWrite<CreateCharacterEvent>());
                World.EntityManager.SetComponentData(ev, new CreateCharacterEvent { Name = rest });
                break;
            case "leave":
                for (var leave = HighLevelTests_StartAndConnect.ReturnToMainMenu().Managed; leave.MoveNext();) { }
                break;
            case "/wait":
                Run(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "lang":
                Localization.SetLanguage(rest);
                break;
            case "loc":
                foreach (var (key, text) in Localization._LocalizedStrings.OrderBy(p => p.Key.ToString())) Print($"{key} = {text}");
                break;
            case "ui":
                foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null && g.GetComponent<Canvas>() != null))
                    Tree(go.transform, 0);
                break;
            default:
                if (!MoreActs(a[0], rest)) Print("[client] unknown act: " + a[0]);
                break;
        }
    }

    /// The acts of the Mirror and the controls, and those of the stations (their own parts).
    partial void MirrorAct(string act, string rest, ref bool done);
    partial void StationAct(string act, string rest, ref bool done);

    bool MoreActs(string act, string rest)
    {
        bool done = false;
        MirrorAct(act, rest, ref done);
        if (!done) StationAct(act, rest, ref done);
        return done;
    }

    void Tree(Transform t, int depth)
    {
        if (!t.gameObject.activeSelf) return;
        string text = t.GetComponent<TMP_Text>() is TMP_Text label && label.text.Length > 0 ? $" \"{label.text}\"" : "";
        string state = t.GetComponent<Selectable>() is Selectable s ? (s.interactable ? " [control]" : " [control, off]") : "";
        Print(new string(' ', depth * 2) + t.name + text + state);
        for (int i = 0; i < t.childCount; i++) Tree(t.GetChild(i), depth + 1);
    }

    /// The strings of both languages, as the game's tables hold them.
    void SeedLocalization()
    {
        var english = new Dictionary<AssetGuid, string>();
        var french = new Dictionary<AssetGuid, string>();
        foreach (var (guid, en, fr) in LocalizedTexts)
        {
            AssetGuid key = AssetGuid.FromGuid(new Il2CppSystem.Guid(guid));
            english[key] = en;
            french[key] = fr;
        }
        Localization.Languages["English"] = english;
        Localization.Languages["French"] = french;
        Localization.LoadLanguage("English");
        Localization._Initialized_k__BackingField = true;
    }

    /// The texts the client shows of the seeded world: the stations' and the portal's own names.
    static readonly (string Guid, string English, string French)[] LocalizedTexts =
    {
        ("f8f95026-76a6-4c22-ac08-875b37497179", "Devourer", "Dévoreur"),
        ("8aa65119-c9e0-4b76-b760-620ccaffab06", "Breaks items down into their parts.", "Décompose les objets en leurs composants."),
        ("f1f8d77b-d5a1-41d8-b71b-7a0ed27a975a", "Salvaging", "Récupération"),
        ("f12a7b26-715f-4752-a3cb-4fbacd0431d7", "Mirror", "Miroir"),
        ("0b169ff9-c4cc-4a38-9ba6-545394e8c4d2", "Portal", "Portail"),
    };

    /// The client's own data of the seeded prefabs (names, descriptions, icons, levels): its part.
    partial void SeedClientData(World world);
}
