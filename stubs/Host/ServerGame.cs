// Stand-in for the game's dedicated server: boots the "Server" world on a save folder, seeds it,
// lets a player join, runs the systems each frame and carries the player's acts and messages.
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Terrain;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DraculaTrainingRoom.Host;

public sealed class ServerGame
{
    public const float FrameSeconds = 1f / 30f;

    public World World { get; }
    public Content Content { get; }
    public string SaveDirectory { get; }
    public bool Loaded { get; private set; }
    public Entity User { get; set; }
    public Entity Character => EM.GetComponentData<User>(User).LocalCharacter._Entity;

    /// Messages the server sent the player, in order; the server program prints them.
    public readonly List<string> Received = new();
    /// Set by the server program: messages are printed and consumed rather than left for a client.
    public bool ConsumeMessages = true;
    public Action<string> Print = Console.WriteLine;

    readonly float loadAt;
    EntityManager EM => World.EntityManager;
    T System<T>() where T : ComponentSystemBase => World.GetExistingSystemManaged<T>();

    /// The save folder the real server derives from its arguments.
    public static string SaveFolder(string persistentDataPath, string saveName) =>
        Path.Combine(persistentDataPath, "Saves", "v4", saveName);

    public static bool HoldsSave(string folder) =>
        Directory.Exists(folder) && (Directory.GetFiles(folder, "*.save").Length > 0 || Directory.GetFiles(folder, "*.save.gz").Length > 0);

    public ServerGame(string saveDirectory, string saveName, float loadSeconds = 0)
    {
        SaveDirectory = saveDirectory;
        World = new World("Server");
        foreach (ComponentSystemBase system in new ComponentSystemBase[]
        {
            new PrefabCollectionSystem(), new ServerScriptMapper(), new DebugEventsSystem(), new ServerBootstrapSystem(),
            new ChatMessageSystem(), new UpdateSalvageSystem(), new ActivateDraculaWarpRiftSystem(),
            new EndSimulationEntityCommandBufferSystem(), new VariousMigratedDebugEventsSystem(),
            new SpellSchoolProgressionEventSystem(), new TriggerPersistenceSaveSystem(),
        })
            World.AddSystem(system);

        bool existing = HoldsSave(saveDirectory);
        System<ServerBootstrapSystem>().InitializeServer(new ServerRuntimeSettings
        {
            SaveDirectoryPath = saveDirectory,
            SaveToLoad = existing ? new Il2CppSystem.Nullable_Unboxed<FixedString64Bytes>(saveName) : default,
        });
        Content = new Content(World);
        Content.Seed();
        ServerBootstrapSystem bootstrap = System<ServerBootstrapSystem>();
        bootstrap.CharacterPrefab = Content.CharacterPrefab;
        bootstrap.DefaultSpawn = new float3(-1500f, 10f, -1500f);
        InitializeTerrainFlags flags = InitializeTerrainFlags.Active | InitializeTerrainFlags.CreateDefault | (existing ? InitializeTerrainFlags.LoadFromSave : 0);
        TerrainManager.SystemData.SetInitializeTerrainFlags(World, ref flags);
        ChatMessageSystem.Said += (user, text) => Print($"[chat] {EM.GetComponentData<User>(user).CharacterName.Value}: {text}");
        DebugEventsSystem.Logged += text => Print("[game] " + text);
        loadAt = UnityEngine.Time.time + loadSeconds;
        UnityEngine.Engine.BeforeUpdate += Update;
    }

    void Update()
    {
        if (!Loaded && UnityEngine.Time.time >= loadAt)
        {
            Loaded = true;
            System<ServerBootstrapSystem>().ServerLoadingCompleted();
        }
        System<ServerBootstrapSystem>().OnUpdate();
        System<ChatMessageSystem>().OnUpdate();
        GiveStationsInventories();
        System<UpdateSalvageSystem>().OnUpdate();
        System<ActivateDraculaWarpRiftSystem>().OnUpdate();
        if (ConsumeMessages) DeliverMessages();
    }

    /// A placed station gets its own input and output inventories, as the game gives them.
    void GiveStationsInventories()
    {
        foreach (Entity e in EM.CreateEntityQuery(ComponentType.ReadOnly<Salvagestation>()).Matching())
        {
            Salvagestation s = EM.GetComponentData<Salvagestation>(e);
            if (EM.Exists(s.InputInventoryEntity._Entity)) continue;
            s.InputInventoryEntity = NewInventory(8);
            s.OutputInventoryEntity = NewInventory(8);
            EM.SetComponentData(e, s);
        }
    }

    Entity NewInventory(int slots)
    {
        Entity inventory = EM.CreateEntity(ComponentType.ReadWrite<InventoryBuffer>());
        for (int i = 0; i < slots; i++) EM.GetBuffer<InventoryBuffer>(inventory).Add(default);
        return inventory;
    }

    void DeliverMessages()
    {
        foreach (Entity e in EM.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<SendEventToUser>()).Matching())
        {
            string text = EM.GetComponentData<ChatMessageServerEvent>(e).MessageText.Value;
            Received.Add(text);
            Print("> " + text);
            EM.DestroyEntity(e);
        }
    }

    public void Frame() => UnityEngine.Engine.Frame(FrameSeconds);

    public void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += FrameSeconds) Frame();
    }

    /// The player joins: a user with its progression, then the character the game spawns for it.
    public Entity Join(string name, ulong platformId)
    {
        AddUser(name, platformId);
        return SpawnCharacter();
    }

    /// A user with its progression, and no character yet.
    public Entity AddUser(string name, ulong platformId)
    {
        Entity progression = EM.CreateEntity();
        DynamicBuffer<UnlockedSpellBookAbility> book = EM.AddBuffer<UnlockedSpellBookAbility>(progression);
        foreach (SpellSchoolAbility stock in EM.GetBuffer<SpellSchoolAbility>(Content.PrefabOf("Blood_SpellSchoolAsset")))
            book.Add(new UnlockedSpellBookAbility { Ability = stock.AbilityGroup, Tier = stock.Tier });
        EM.AddBuffer<UnlockedSpellPointPassives>(progression);

        User = EM.CreateEntity();
        EM.SetComponentData(User, new User { Index = 1, PlatformId = platformId, IsConnected = true, CharacterName = name });
        EM.SetComponentData(User, new UserTutorialProgression());
        EM.SetComponentData(User, new ProgressionMapper { ProgressionEntity = progression });
        EM.SetComponentData(User, new NetworkId { Normal_Index = 100 });
        return User;
    }

    /// The game asks to spawn the character at the coffin's spawn point.
    public Entity SpawnCharacter()
    {
        Entity character = System<ServerBootstrapSystem>().SpawnCharacter(User,
            new Il2CppSystem.Nullable_Unboxed<float3>(new float3(-1500f, 10f, -1500f)), Entity.Null);
        for (int i = 0; i < 2; i++)
        {
            Entity ability = EM.CreateEntity();
            EM.SetComponentData(ability, Content.Prefab($"AB_Vampire_Ability{i + 1}_AbilityGroup_State").Read());
            EM.SetComponentData(ability, new EntityOwner { Owner = character });
            EM.SetComponentData(ability, new AbilityGroupState { SlotIndex = i + 1 });
            EM.SetComponentData(ability, new AbilityCooldownState { CooldownEndTime = 0 });
        }
        return character;
    }

    /// A chat line of the player, as the client sends it.
    public void Say(string text)
    {
        Entity e = EM.CreateEntity(ComponentType.ReadWrite<FromCharacter>(), ComponentType.ReadWrite<NetworkEventType>(),
            ComponentType.ReadWrite<ReceiveNetworkEventTag>(), ComponentType.ReadWrite<ChatMessageEvent>());
        EM.SetComponentData(e, new FromCharacter { User = User, Character = Character });
        EM.SetComponentData(e, new ChatMessageEvent { MessageText = text, MessageType = ChatMessageType.Local });
    }

    /// One typed line: a player's act when it starts with '/', else a chat line.
    public void Act(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var inv = global::System.Globalization.CultureInfo.InvariantCulture;
        switch (a.FirstOrDefault())
        {
            case "/move":
                float3 to = new(float.Parse(a[1], inv), float.Parse(a[2], inv), float.Parse(a[3], inv));
                EM.SetComponentData(Character, new Translation { Value = to });
                EM.SetComponentData(Character, new LastTranslation { Value = to });
                break;
            case "/damage":
                Health health = EM.GetComponentData<Health>(Character);
                health.Value = Math.Max(0, health.Value - float.Parse(a[1], inv));
                health.IsDead = health.Value <= 0;
                EM.SetComponentData(Character, health);
                break;
            case "/portal":
                System<DebugEventsSystem>().ApplyBuff(new FromCharacter { User = User, Character = Character },
                    new ApplyBuffDebugEvent { BuffPrefabGUID = Content.Guid("AB_Interact_WarpRift_EndGame_Exit_Buff") });
                break;
            case "/devour":
                Entity devourer = EM.CreateEntityQuery(ComponentType.ReadOnly<Salvagestation>()).Matching()
                    .First(e => EM.GetComponentData<PrefabGUID>(e).GuidHash == Content.DevourerGuid);
                Entity input = EM.GetComponentData<Salvagestation>(devourer).InputInventoryEntity._Entity;
                AddItemResponse added = System<ServerScriptMapper>()._ServerGameManager.TryAddInventoryItem(input, Content.Guid(a[1]), int.Parse(a[2], inv));
                Print($"[game] devourer: {a[1]} x{a[2]} {added.Result}");
                break;
            case "/wait":
                Run(float.Parse(a[1], inv));
                break;
            default:
                Say(line);
                break;
        }
    }
}
