// Stand-in for the game client's part at the Mirror and on the screen's controls: using
// the Mirror opens the game's appearance menu (a CharacterCreationMenu in a canvas) and using it
// again closes it; a cast of the Mirror's interact ability (dt.interact mirror) opens it, and one
// of the Devourer's opens the Devourer's salvage menu (dt.interact devourer); the
// player clicks or hovers the control whose label reads a text; a chat line of the player (a
// request starting with §) goes to the server, and the server's answer to it is printed.
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DraculaTrainingRoom.Host;

public sealed partial class ClientGame
{
    GameObject appearance;
    bool watching;
    /// The ids of the requests the player typed, whose answers are printed.
    readonly HashSet<string> asked = new();

    partial void SeedClientData(World world)
    {
        ClientContent.Seed(world);
        // The appearance menu of the last session went with its world.
        if (appearance != null) UnityEngine.Object.Destroy(appearance);
        if (watching) return;
        watching = true;
        DebugEventsSystem.AbilityCast += Cast;
        Engine.LateUpdate += PrintAnswers;
    }

    partial void MirrorAct(string act, string rest, ref bool done)
    {
        done = true;
        switch (act)
        {
            case "mirror":
                if (InGame()) Appearance(appearance == null || !appearance.activeSelf);
                break;
            case "click":
                if (Control(rest) is Selectable control)
                {
                    if (control is Button button) button.OnPointerClick(new PointerEventData(EventSystem.current));
                    else if (control is SimpleStunButton stun) stun.OnPointerClick(new PointerEventData(EventSystem.current));
                    Print($"[client] clicked \"{rest}\"");
                }
                break;
            case "hover":
                if (Control(rest) is Selectable target)
                {
                    Il2CppStructArray<Vector3> c = new(4);
                    ((RectTransform)target.transform).GetWorldCorners(c);
                    Mouse.current.WarpCursorPosition((c[0] + c[2]) / 2);
                }
                break;
            default:
                if (!act.StartsWith("§DT1|q|") || World == null) { done = false; break; }
                asked.Add(act.Split('|')[2]);
                Server.Say(rest.Length > 0 ? act + " " + rest : act);
                break;
        }
    }

    /// Shows the appearance menu, or hides it.
    void Appearance(bool show)
    {
        if (appearance == null)
        {
            appearance = Screen("AppearanceCanvas");
            GameObject menu = new("CharacterCreationMenu");
            menu.AddComponent<RectTransform>().SetParent(appearance.transform, false);
            menu.AddComponent<CharacterCreationMenu>();
            Label(menu, "Appearance");
        }
        appearance.SetActive(show);
    }

    /// The Mirror's interact ability was cast: the appearance menu opens. The Devourer's: its
    /// salvage menu opens, as the typed `devourer` opens it, and stays open if it already is.
    void Cast(FromCharacter from, PrefabGUID ability)
    {
        if (World == null) return;
        if (Interact(Content.MirrorGuid) == ability) Appearance(true);
        else if (Interact(Content.DevourerGuid) == ability) ToggleSalvage(Content.DevourerGuid, "Instant Devourer", false, keepOpen: true);
    }

    /// The interact ability of the station prefab.
    PrefabGUID Interact(int prefab) => Server.World.EntityManager.GetBuffer<InteractAbilityBuffer>(
        Server.World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap[new PrefabGUID(prefab)])[0].Ability;

    /// The active control whose label reads the text; "TEXT #N" takes the Nth of those that do.
    Selectable Control(string text)
    {
        Match nth = Regex.Match(text, @"^(.*) #(\d+)$");
        int index = nth.Success ? int.Parse(nth.Groups[2].Value) - 1 : 0;
        if (nth.Success) text = nth.Groups[1].Value;
        List<Selectable> found = new();
        foreach (GameObject root in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null && g.GetComponent<Canvas>() != null))
            foreach (Selectable s in root.GetComponentsInChildren<Selectable>())
                if (s.interactable && s.GetComponentsInChildren<TMP_Text>().Any(l => Regex.Replace(l.text, "<[^>]+>", "") == text)) found.Add(s);
        if (index < found.Count) return found[index];
        Print($"[client] no control reads \"{text}\"" + (nth.Success ? $" #{index + 1}" : ""));
        return null;
    }

    /// The server's answers to the typed requests, read before the client's chat takes them.
    void PrintAnswers()
    {
        if (World == null || asked.Count == 0) return;
        EntityManager em = World.EntityManager;
        foreach (Entity e in em.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>()).ToEntityArray(Allocator.Temp))
        {
            string text = em.GetComponentData<ChatMessageServerEvent>(e).MessageText.Value;
            string[] parts = text.Split('|');
            if (parts.Length > 2 && parts[1] == "r" && asked.Contains(parts[2])) Print("> " + text);
        }
    }
}
