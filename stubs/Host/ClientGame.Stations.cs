// Stand-in for the game client's station menus: the salvage menu opened on the Instant Devourer or
// on another salvage station (built by the player when none stands), items put into the open
// station, and the Devourer's act of the server program.
using ProjectM;
using ProjectM.CodeGeneration;
using ProjectM.Scripting;
using ProjectM.UI;
using Stunlock.Core;
using TMPro;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace DraculaTrainingRoom.Host;

public sealed partial class ClientGame
{
    /// <summary>
    /// Builds the salvage menu from new objects when a line is typed (or when the Devourer's
    /// interact ability is cast), and points the menu mapper at the station. A station the player
    /// builds is copied from the server's prefab three units beside the character and takes no
    /// resources, unlike the game, where building a station costs materials.
    /// </summary>
    GameObject salvageMenu;

    partial void StationAct(string act, string rest, ref bool done)
    {
        done = true;
        switch (act)
        {
            case "devourer":
                ToggleSalvage(Content.DevourerGuid, "Instant Devourer", false);
                break;
            case "salvage":
                if (InGame() && Server.World.GetExistingSystemManaged<PrefabCollectionSystem>()._SpawnableNameToPrefabGuidDictionary.TryGetValue(rest, out PrefabGUID guid))
                    ToggleSalvage(guid.GuidHash, rest, true);
                else Print($"[client] no station {rest}");
                break;
            case "/devour":
                if (InGame()) Server.Act(act + " " + rest);
                break;
            case "/put":
                PutIntoOpenStation(rest);
                break;
            default:
                done = false;
                break;
        }
    }

    bool InGame()
    {
        if (World != null && !connecting) return true;
        Print("[client] not in a game");
        return false;
    }

    SalvagestationSubMenuMapper SalvageMapper => World.GetExistingSystemManaged<SalvagestationSubMenuMapper>();

    /// Opens the salvage menu on the placed station of that prefab, or closes it when it is open
    /// there (unless keepOpen: then it stays open).
    void ToggleSalvage(int prefab, string name, bool build, bool keepOpen = false)
    {
        if (!InGame()) return;
        EntityManager em = World.EntityManager;
        Entity station = em.CreateEntityQuery(ComponentType.ReadOnly<Salvagestation>()).Matching()
            .FirstOrDefault(e => em.GetComponentData<PrefabGUID>(e).GuidHash == prefab);
        bool open = salvageMenu != null && SalvageMapper.TargetWorkstation == station && station != Entity.Null;
        if (open && keepOpen) return;
        CloseSalvage();
        if (open) { Print("[client] salvage menu closed"); return; }
        if (station == Entity.Null && build) station = Build(prefab, name);
        if (station == Entity.Null) { Print($"[client] no salvage station {name} stands here"); return; }

        salvageMenu = Screen("SalvageMenuCanvas");
        GameObject sub = new("SalvagestationSubMenu");
        sub.AddComponent<RectTransform>().SetParent(salvageMenu.transform, false);
        Label(sub, name);
        GameObject timer = new("Timer");
        timer.AddComponent<RectTransform>().SetParent(sub.transform, false);
        timer.AddComponent<TextMeshProUGUI>();
        SalvagestationSubMenu menu = sub.AddComponent<SalvagestationSubMenu>();
        menu.RefinementProgress = new RefinementProgress { Timer = timer.AddComponent<LocalizedText>() };
        SalvageMapper._Menu = menu;
        SalvageMapper.TargetWorkstation = station;
        HighLevelTests_StartAndConnect.Leaving -= CloseSalvage;
        HighLevelTests_StartAndConnect.Leaving += CloseSalvage;
        Print($"[client] salvage menu open on {name}");
    }

    /// The player builds the station beside the character; the server gives it its inventories.
    Entity Build(int prefab, string name)
    {
        EntityManager em = World.EntityManager;
        Entity source = Server.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap[new PrefabGUID(prefab)];
        if (!em.HasComponent<Salvagestation>(source) || !em.Exists(Server.Character)) return Entity.Null;
        Entity placed = em.Instantiate(source);
        em.SetComponentData(placed, new Translation { Value = em.GetComponentData<Translation>(Server.Character).Value + new float3(3, 0, 0) });
        Print($"[client] built {name}");
        return placed;
    }

    void CloseSalvage()
    {
        if (salvageMenu != null) UnityEngine.Object.Destroy(salvageMenu);
        salvageMenu = null;
        if (World == null) return;
        SalvageMapper._Menu = null;
        SalvageMapper.TargetWorkstation = Entity.Null;
    }

    /// ITEM COUNT into the input of the station whose salvage menu is open.
    void PutIntoOpenStation(string rest)
    {
        if (!InGame()) return;
        if (salvageMenu == null) { Print("[client] no salvage menu is open"); return; }
        string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Entity input = World.EntityManager.GetComponentData<Salvagestation>(SalvageMapper.TargetWorkstation).InputInventoryEntity._Entity;
        AddItemResponse added = Server.World.GetExistingSystemManaged<ServerScriptMapper>()._ServerGameManager
            .TryAddInventoryItem(input, Server.Content.Guid(a[0]), int.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture));
        Print($"[client] put {a[0]} x{a[1]}: {added.Result}");
    }
}
