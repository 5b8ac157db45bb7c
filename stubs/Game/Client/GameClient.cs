// Stand-in for the game client's own types (ProjectM.UI, ProjectM.Camera, Stunlock.Localization,
// Stunlock.Network, Steamworks and the client systems): the menus and widgets as plain components
// with their fields, the localisation tables, and the systems whose updates the plug-in patches.
// The host calls the systems each frame and answers the hooks (launching a game, leaving it).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM.Camera;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stunlock.Core
{
    public readonly struct AssetGuid : IEquatable<AssetGuid>
    {
        readonly Guid value;
        AssetGuid(Guid value) => this.value = value;
        public static AssetGuid FromGuid(Il2CppSystem.Guid guid) => new(guid.Value);
        public bool Equals(AssetGuid other) => value == other.value;
        public override bool Equals(object obj) => obj is AssetGuid a && Equals(a);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }
}

namespace Stunlock.Localization
{
    public struct LocalizationKey
    {
        public AssetGuid Key;
        public LocalizationKey(AssetGuid key) => Key = key;
        public override string ToString() => Key.ToString();
    }

    /// The strings of the current language; loading a language replaces the table with a fresh copy of its file.
    public static class Localization
    {
        public static bool _Initialized_k__BackingField;
        public static string _CurrentLanguage_k__BackingField;
        public static Dictionary<AssetGuid, string> _LocalizedStrings = new();
        /// Each language's table, as its file holds it; the host fills them.
        public static readonly Dictionary<string, Dictionary<AssetGuid, string>> Languages = new(StringComparer.OrdinalIgnoreCase);

        /// The string of a key; a missing one shows its key in brackets, as in the game.
        public static string Get(LocalizationKey key, bool logMissing) => _LocalizedStrings.TryGetValue(key.Key, out string s) ? s : $"[{key.Key}]";

        public static void SetLanguage(string language) => LoadLanguage(language);

        public static void LoadLanguage(string language)
        {
            if (!Languages.TryGetValue(language, out Dictionary<AssetGuid, string> table)) return;
            _CurrentLanguage_k__BackingField = language;
            _LocalizedStrings = new(table);
        }
    }
}

namespace Stunlock.Network
{
    public sealed class ConnectAddress
    {
        public string Address;
        public ushort Port;
        public bool Steam;
        public static ConnectAddress CreateSteamIPv4(string address, ushort port) => new() { Address = address, Port = port, Steam = true };
        public static ConnectAddress CreateLidgrenIPv4(string address, ushort port) => new() { Address = address, Port = port };
    }
}

namespace Steamworks
{
    public struct CSteamID { public ulong m_SteamID; }

    public static class SteamUser
    {
        /// <summary>
        /// Returns the same fixed id on every call, while Steamworks returns the id of the user who
        /// is logged in to the Steam client.
        /// </summary>
        public static CSteamID GetSteamID() => new() { m_SteamID = 76561197960265729UL };
    }
}

namespace ProjectM.Network
{
    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 1;
        public const int EventId_CreateCharacterEvent = 2;
    }

    public struct CreateCharacterEvent : IComponentData { public FixedString64Bytes Name; }
}

namespace ProjectM.Shared
{
    /// Starts a program. No process is started here: the host plays a hosted server in its own
    /// process, so the id is this process's, and the host reads the arguments it was given and the
    /// environment it would inherit.
    public sealed class StunProcess_PInvoke
    {
        public uint ProcessId { get; private set; }
        public string FileName { get; private set; }
        public string Arguments { get; private set; }
        public Dictionary<string, string> Environment { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Start(string fileName, string arguments, string dir)
        {
            (FileName, Arguments, ProcessId) = (fileName, arguments, (uint)System.Environment.ProcessId);
            Environment = System.Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(v => (string)v.Key, v => (string)v.Value);
            return true;
        }
    }
}

namespace ProjectM.Camera
{
    public struct CameraState { public float Zoom; public float Pitch; }
    public struct ZoomSettings { public float MinZoom; public float MaxZoom; public float MinPitch; public float MaxPitch; }
}

namespace ProjectM.CodeGeneration
{
    public static class HighLevelTests_StartAndConnect
    {
        /// Raised when the routine runs: the host leaves the game (the client world goes).
        public static event Action Leaving;

        public static Il2CppSystem.Collections.IEnumerator ReturnToMainMenu() => new(Leave());

        static System.Collections.IEnumerator Leave()
        {
            Leaving?.Invoke();
            yield break;
        }
    }
}

namespace ProjectM
{
    public static class ConsoleShared
    {
        /// The connected user of the world; the host has one player.
        public static bool TryGetLocalUserInCurrentWorld(out Entity user, World world)
        {
            EntityManager em = world.EntityManager;
            user = em.CreateEntityQuery(ComponentType.ReadOnly<User>()).ToEntityArray(Allocator.Temp)
                .FirstOrDefault(e => em.GetComponentData<User>(e).IsConnected);
            return user != Entity.Null;
        }

        public static bool TryGetLocalCharacterInCurrentWorld(out Entity character, World world)
        {
            character = TryGetLocalUserInCurrentWorld(out Entity user, world) ? world.EntityManager.GetComponentData<User>(user).LocalCharacter._Entity : Entity.Null;
            if (!world.EntityManager.Exists(character)) character = Entity.Null;
            return character != Entity.Null;
        }
    }

    public struct GameConnect
    {
        public Stunlock.Network.ConnectAddress ConnectAddress;
        public bool CreateClient, ShouldHost, HostDedicated, SavePerUser;
        public FixedString512Bytes ServerSaveName;
        public int HostMaxUsers;
        public ushort HostPort, HostFallbackPort;
    }

    [Flags]
    public enum SyncedButtonInputAction : long { None = 0, Primary = 1, Jump = 2, Interact_L = 4, Interact_R = 8 }

    public struct TopdownCameraState : IComponentData
    {
        public CameraState Current;
        public CameraState Target;
        public ZoomSettings ZoomSettings;
    }

    public class TopdownCameraSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    /// Connects the client to its server; the retries it makes are counted.
    public class ClientBootstrapSystem : SystemBase
    {
        public int RetryAttempts;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    public enum BloodMixerSlot { Primary, Secondary }

    public static class BloodMixerMenuUtility
    {
        /// Puts a potion of the inventory into the blood mixer; there is no mixer here.
        public static void SendInsertPotionEvent(EntityManager entityManager, Entity inventory, int slot, BloodMixerSlot mixerSlot) { }
    }
}

namespace ProjectM.UI
{
    public enum Transition { None, ColorTint, SpriteSwap, FontSwap, Animation }
    public enum HUDMenuType { None, InventoryMenu, CharacterMenu, FullscreenMenu, JewelCraftingMenu }

    /// Shows the server's chat messages: each one read is raised, then gone.
    public class ClientChatSystem : SystemBase
    {
        EntityQuery query;
        public EntityQuery _ReceiveChatMessagesQuery => query ??= EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());

        public static event Action<string> Received;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            foreach (Entity e in _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp))
            {
                Received?.Invoke(EntityManager.GetComponentData<ChatMessageServerEvent>(e).MessageText.Value);
                EntityManager.DestroyEntity(e);
            }
        }
    }

    public static class GameHelper
    {
        /// Raised by LaunchGame: the host connects the client to a server world.
        public static event Action<GameConnect> Launching;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LaunchGame(GameConnect launchData) => Launching?.Invoke(launchData);
    }

    public static class HUDMenuManager
    {
        /// Shows or hides the menus of that type.
        public static void ToggleMenu(World world, HUDMenuType menu)
        {
            foreach (HUDMenu m in UnityEngine.Object.FindObjectsOfType<HUDMenu>(true))
                if (m.Type == menu) m.gameObject.SetActive(!m.gameObject.activeSelf);
        }
    }

    public class LocalizedText : MonoBehaviour
    {
        public LocalizedText() { }
        public LocalizedText(nint pointer) : base(pointer) { }
        public LocalizationKey LocalizationKey { get; set; }
        string text = "";
        public string GetText() => text;

        /// Sets the text, which its object's label shows.
        public void ForceSet(string value)
        {
            text = value;
            if (gameObject != null && GetComponent<TMP_Text>() is TMP_Text label) label.text = value;
        }
    }

    public class SimpleStunSelectable : Selectable
    {
        public SimpleStunSelectable() { }
        public SimpleStunSelectable(nint pointer) : base(pointer) { }
        public Il2CppReferenceArray<TargetSetting> TargetSettings;
    }

    public sealed class TargetSetting
    {
        public bool Enabled = true;
        public Transition Transition;
        public Il2CppReferenceArray<Graphic> GraphicTargets;
        public ColorBlock Colors = ColorBlock.defaultColorBlock;
        public SpriteState SpriteState;
        public FontState FontState;
    }

    public struct FontState { public TMP_FontAsset normalFont, highlightedFont, selectedFont; }

    /// The game's button: it runs its listeners on a click while interactable, and can be forced
    /// to look selected or highlighted.
    public sealed class SimpleStunButton : SimpleStunSelectable
    {
        public sealed class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
        public SimpleStunButton() { }
        public SimpleStunButton(nint pointer) : base(pointer) { }

        public ButtonClickedEvent onClick = new();
        public ButtonClickedEvent onDoubleClick = new();
        public bool ForceSelect, ForceHighlight;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }

        /// Hovering changes only the look, which is not drawn here.
        public void OnPointerEnter(PointerEventData eventData) { }
        public void OnPointerExit(PointerEventData eventData) { }

        /// Its sprite swap targets show the state's sprite.
        public void DoStateTransition(SelectionState state, bool instant)
        {
            if (TargetSettings == null) return;
            foreach (TargetSetting target in TargetSettings)
            {
                if (target == null || !target.Enabled || target.Transition != ProjectM.UI.Transition.SpriteSwap || target.GraphicTargets == null) continue;
                Sprite sprite = state switch
                {
                    SelectionState.Selected => target.SpriteState.selectedSprite,
                    SelectionState.Highlighted => target.SpriteState.highlightedSprite,
                    SelectionState.Pressed => target.SpriteState.pressedSprite,
                    SelectionState.Disabled => target.SpriteState.disabledSprite,
                    _ => null,
                };
                foreach (Graphic g in target.GraphicTargets)
                    if (g is Image image) image.overrideSprite = sprite;
            }
        }

        /// A copy starts without listeners, as in the engine.
        internal override void CopyFieldsFrom(Component source, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            base.CopyFieldsFrom(source, map);
            onClick = new();
            onDoubleClick = new();
        }
    }

    public class HUDMenu : MonoBehaviour
    {
        public HUDMenu() { }
        public HUDMenu(nint pointer) : base(pointer) { }
        public HUDMenuType Type;
    }

    public sealed class HUDMenuMapping
    {
        public HUDMenuType Menu;
        public GameObject Prefab;
    }

    /// The game's HUD canvas, with the prefabs of its menus.
    public sealed class UICanvasBase : MonoBehaviour
    {
        public UICanvasBase() { }
        public UICanvasBase(nint pointer) : base(pointer) { }
        public Il2CppReferenceArray<HUDMenuMapping> HUDMenus;
    }

    public sealed class MainMenuNewView : MonoBehaviour
    {
        public MainMenuNewView() { }
        public MainMenuNewView(nint pointer) : base(pointer) { }
    }

    public sealed class CharacterCreationScreen : MonoBehaviour
    {
        public CharacterCreationScreen() { }
        public CharacterCreationScreen(nint pointer) : base(pointer) { }
    }

    /// The appearance menu that the Mirror opens.
    public sealed class CharacterCreationMenu : MonoBehaviour
    {
        public CharacterCreationMenu() { }
        public CharacterCreationMenu(nint pointer) : base(pointer) { }
    }

    public sealed class TabButton : MonoBehaviour
    {
        public TabButton() { }
        public TabButton(nint pointer) : base(pointer) { }
        public SimpleStunButton Button;
    }

    public sealed class CharacterMenu : HUDMenu
    {
        public CharacterMenu() { }
        public CharacterMenu(nint pointer) : base(pointer) { }
        public TabButton SpellsTabButton;
    }

    public sealed class FullscreenMenuView
    {
        public HUDMenuType State;
    }

    public sealed class FullscreenMenu : HUDMenu
    {
        public FullscreenMenu() { }
        public FullscreenMenu(nint pointer) : base(pointer) { }
        public FullscreenMenuView CurrentView;
    }

    public class FullscreenMenuMapper : SystemBase
    {
        public Entity _ViewStateEntity;
    }

    public sealed class InventorySubMenu : MonoBehaviour
    {
        public InventorySubMenu() { }
        public InventorySubMenu(nint pointer) : base(pointer) { }
        public Il2CppReferenceArray<SimpleStunButton> TabButtons;
        public SimpleStunButton SelfSortButton, AllSortButton, DropAllButton;
    }

    public sealed class SpellSchoolEntry : MonoBehaviour
    {
        public SpellSchoolEntry() { }
        public SpellSchoolEntry(nint pointer) : base(pointer) { }
        public Image Icon;
        public SimpleStunButton Button;
    }

    public sealed class TierIndicator : MonoBehaviour
    {
        public TierIndicator() { }
        public TierIndicator(nint pointer) : base(pointer) { }
        public Image TierImage;
        public Il2CppReferenceArray<Sprite> TierSprites;
    }

    public sealed class SpellModEntry : MonoBehaviour
    {
        public SpellModEntry() { }
        public SpellModEntry(nint pointer) : base(pointer) { }
        public TextMeshProUGUI Text;
        public TierIndicator TierIndicator;
    }

    public sealed class SpellModEntryParent
    {
        public SpellModEntry EntryPrefab;
    }

    public sealed class JewelInfo
    {
        public SimpleStunButton Button;
        public SpellModEntryParent SpellModEntryParent;
    }

    public sealed class JewelCraftingSubMenu : MonoBehaviour
    {
        public JewelCraftingSubMenu() { }
        public JewelCraftingSubMenu(nint pointer) : base(pointer) { }
        public Il2CppReferenceArray<SpellSchoolEntry> SpellSchoolsEntries;
        public int SelectedSpellSchoolIndex;
        public GameObject RecipeEntryPrefab;
        public Transform RecipesParent;
        public JewelInfo JewelInfo;
    }

    public sealed class JewelCraftingMenu : HUDMenu
    {
        public JewelCraftingMenu() { }
        public JewelCraftingMenu(nint pointer) : base(pointer) { }
        public JewelCraftingSubMenu JewelCraftingSubMenu;
        public InventorySubMenu InventorySubMenu;
    }

    public sealed class RefinementProgress
    {
        public LocalizedText Timer;
    }

    public sealed class SalvagestationSubMenu : MonoBehaviour
    {
        public SalvagestationSubMenu() { }
        public SalvagestationSubMenu(nint pointer) : base(pointer) { }
        public RefinementProgress RefinementProgress;
    }

    /// Fills the salvage menu for the station it is open on.
    public class SalvagestationSubMenuMapper : SystemBase
    {
        public SalvagestationSubMenu _Menu;
        public Entity TargetWorkstation;
        public Entity GetTargetWorkstationEntity() => TargetWorkstation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    public sealed class BloodMixerSubMenu : MonoBehaviour
    {
        public BloodMixerSubMenu() { }
        public BloodMixerSubMenu(nint pointer) : base(pointer) { }
        public LocalizationKey LKey_PrimaryBloodType, LKey_SecondaryBloodType;
        public Il2CppReferenceArray<SimpleStunButton> SecondaryBuffButtons;
        public LocalizedText InfoHeader, InfoText;
        public Il2CppReferenceArray<TextMeshProUGUI> SecondaryBuffTierTexts;
    }

    public struct AdditionalTooltipSetting { }
    public struct ExtraItemInfo { }

    /// The game's item tooltip; here it is shown where it is put, with nothing drawn in it.
    public sealed class FakeTooltip : MonoBehaviour
    {
        public FakeTooltip() { }
        public FakeTooltip(nint pointer) : base(pointer) { }
        public GameObject ItemStats, TooltipHeader, SetItems, GearlevelFrame;
        public Component CurrentlyEquipped;
        public bool UseAdditionalTooltip;

        public void InitializeTooltip(ClientChatSystem chat, AdditionalTooltipSetting setting) { }
        public void DisableTooltip() => gameObject.SetActive(false);

        public bool SetTooltip(Vector3 position, PrefabGUID itemGuid, Il2CppSystem.Nullable_Unboxed<Entity> character, Entity itemEntity,
            UnityEngine.Object a, UnityEngine.Object b, UnityEngine.Object c, UnityEngine.Object d, UnityEngine.Object e,
            Entity inventory, bool equipped, int slot, Il2CppSystem.Nullable_Unboxed<Entity> user, bool compare,
            Il2CppSystem.Nullable<ExtraItemInfo> extra, bool hideAmount, bool hidePrice, bool crafting, float scale, bool preview)
        {
            gameObject.SetActive(true);
            transform.position = position;
            return true;
        }
    }
}
