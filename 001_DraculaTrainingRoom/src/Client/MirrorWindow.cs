using System.Collections;
using System.Text.RegularExpressions;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BepInEx.Core.Logging.Interpolation;
using ProjectM;
using ProjectM.UI;
using Stunlock.Localization;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

namespace DraculaTrainingRoom.Client;

/// <summary>
/// The mirror window: it opens with the character's appearance menu and adds tabs for gear, weapons,
/// consumables, blood potions and jewels, each asking the server to grant what is picked.
/// </summary>
internal static class MirrorWindow
{
    public enum Tab { Appearance, Gear, Weapons, Consumables, Blood, Jewels }

    private static GameObject root;
    private static RectTransform content;
    private static RectTransform tabBar;
    private static string tabBarLanguage;
    private static TextMeshProUGUI status;
    private static bool filtersLoaded, filtersLoading;
    private static readonly Tab[] Tabs = (Tab[])Enum.GetValues(typeof(Tab));
    private static readonly Dictionary<Tab, UIKit.ChipButton> tabChips = new();
    private static readonly Dictionary<Tab, VanillaUI.Widget> tabWidgets = new();
    private static int tabBarSession = -1;
    public static Tab Current { get; private set; } = Tab.Appearance;
    private static int openedSession = -1;

    // live parts of the tab being built, looked up afresh by the redraw routines
    private static RectTransform rightPanel;
    private static Action<RectTransform> rightBuilder;
    private static TextMeshProUGUI rightTitle;
    private static VanillaUI.Widget createButton;
    private static Tab builtTab = (Tab)(-1);

    private const float SideMargin = 80f;
    private const float WindowWidth = 620f;

    // filters and selection
    private static readonly List<(Action<bool>, Func<bool>)> cells = new();
    public static GearFilter Gear = new();
    public static WeaponFilter Weapons = new();
    public static ConsumableFilter Consumables = new();
    public static BloodFilter Blood = new();
    public static JewelFilter Jewels = new();
    private const float FilterWidth = 280f;
    private const string SetsFilter = "Sets";
    private static RectTransform detailWindow;
    private static Action createAction;
    private static CatalogItem selectedWeapon;
    private static int selectedInfusion;
    private static readonly List<int> selectedStatMods = new();
    private static JewelAbility selectedJewel;
    private static readonly List<int> selectedJewelMods = new();

    private static BloodMixerSubMenu mixerMenu;
    private static int mixerMenuSession = -1;

    // the secondary quality each trait tier needs; the player reads them as I, II, III and IV
    private static readonly int[] TraitQuality = [0, 30, 60, 90];
    private static readonly string[] Roman = ["I", "II", "III", "IV", "V"];
    /// <summary>The order of the schools in the jewel school bar; schools not listed follow it.</summary>
    private static readonly string[] SchoolOrder = ["Blood", "Chaos", "Unholy", "Illusion", "Frost", "Storm"];

    private static readonly UnityEngine.Color PanelText = new(0.7f, 0.7f, 0.7f, 1f);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static float saveAt = -1f;

    public static bool IsOpen => root != null && root.activeSelf;

    /// <summary>Watches the vanilla appearance menu and opens the mirror while it is up.</summary>
    public static IEnumerator Watch()
    {
        CharacterCreationMenu menu = null;
        var nextSearch = 0f;

        while (true)
        {
            // The check polls about seven times a second rather than every frame.
            yield return new Wait(0.15f);
            var open = false;

            try
            {
                if (Core.LocalCharacter != Entity.Null)
                {
                    // FindObjectOfType is costly, so a missing menu is searched for at most every
                    // two seconds.
                    if (menu == null && Time.realtimeSinceStartup >= nextSearch)
                    {
                        menu = UnityEngine.Object.FindObjectOfType<CharacterCreationMenu>(true);
                        nextSearch = Time.realtimeSinceStartup + 2f;
                    }

                    open = menu != null && menu.gameObject.activeInHierarchy;
                }
                else menu = null;
            }
            catch
            {
                // the menu object died between two checks - search again next round
                open = false;
                menu = null;
            }

            if (open && !IsOpen) Open();
            else if (!open && IsOpen) Close();
            else if (IsOpen && !Lang.Same(tabBarLanguage, Lang.Current)) LanguageChanged();
        }
    }

    public static void Open()
    {
        if (root == null) Build();

        // A new session resets the filters and the selection. The catalog and the saved filters
        // belong to the world, so the last world's picks would point at stale entries.
        if (Core.ClientWorld != null && openedSession != Core.Session)
        {
            openedSession = Core.Session;
            filtersLoaded = false;
            Gear = new GearFilter();
            Weapons = new WeaponFilter();
            Consumables = new ConsumableFilter();
            Blood = new BloodFilter();
            Jewels = new JewelFilter();
            ForgetSelection();
        }

        // a language toggle can land before the world, or in another one: the bar still carries
        // the language it was drawn for
        if (Core.ClientWorld != null && (tabBarSession != Core.Session || !Lang.Same(tabBarLanguage, Lang.Current)))
            BuildTabBar();

        root.SetActive(true);
        // The catalog build runs as a coroutine. Rebuild shows a loading label until Catalog.Ready
        // is true.
        if (!Catalog.Ready) Scheduler.Start(Catalog.Build(), "catalog");
        if (!filtersLoaded && !filtersLoading) LoadFilters();
        // Opening always lands on the appearance tab, where the vanilla menu stays usable.
        Select(Tab.Appearance);
        Core.Log.LogInfo("mirror: opened");
    }

    public static void Close()
    {
        Tooltip.Hide();
        if (root != null) root.SetActive(false);
        Core.Log.LogInfo("mirror: closed");
    }

    private static void Build()
    {
        // This is subscribed once, when the window is first built, so a cleared catalog drops any
        // weapon or jewel that pointed into it.
        Catalog.Cleared += ForgetSelection;

        // the filter controls are text, and with no globals loaded there is no font
        UIKit.EnsureFont(UnityEngine.Object.FindObjectOfType<CharacterCreationMenu>()?.gameObject);

        root = new GameObject("PelvazaMirror");
        // The window survives scene loads. It is hidden and shown again, not rebuilt.
        UnityEngine.Object.DontDestroyOnLoad(root);

        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 30000;    // over the vanilla menus

        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f;

        root.AddComponent<GraphicRaycaster>();

        var canvasRect = root.GetComponent<RectTransform>();

        // the screen scene, full size
        content = UIKit.Stretch(UIKit.Rect("Content", canvasRect), 0, 0, 0, 0);
        UIKit.Image(content, new Color(0.02f, 0.02f, 0.025f, 1f), true);

        status = UIKit.Label(content, "", 20, TextAlignmentOptions.Center, UIKit.Gold);
        UIKit.Place(status.rectTransform, 0.5f, 0, 0, 10, 1400, 30);

        Tooltip.Attach(canvasRect);
    }

    private static string TabName(Tab tab) => Lang.T($"tab.{tab.ToString().ToLowerInvariant()}");

    private static void BuildTabBar()
    {
        tabBarSession = Core.Session;
        tabBarLanguage = Lang.Current;
        // A new bar replaces the old one whole. The chip dictionaries are cleared so PaintTabs
        // never touches destroyed widgets.
        if (tabBar != null) UnityEngine.Object.Destroy(tabBar.gameObject);
        tabChips.Clear();
        tabWidgets.Clear();

        var canvasRect = root.GetComponent<RectTransform>();

        // the vanilla tab bar when its art is found, plain chips otherwise
        if (VanillaUI.Ensure())
        {
            tabBar = VanillaUI.TabBar(canvasRect);
            UIKit.Place(tabBar, 0.5f, 1f, 0f, -12f, 0f, 49f);

            // the same serif as the title — the vanilla labels' own font
            if (VanillaUI.TextFont != null)
            {
                status.font = VanillaUI.TextFont;
                status.fontSharedMaterial = VanillaUI.TextMaterial;
                UIKit.Font = VanillaUI.TextFont;
            }

            foreach (var tab in Tabs)
            {
                // Each closure gets its own copy of the loop value.
                var t = tab;
                var chip = VanillaUI.Tab(tabBar, TabName(tab), () => Select(t));
                tabWidgets[tab] = chip;
                Tooltip.Text(chip.Rect, TabName(tab), Lang.T($"tip.tab.{tab.ToString().ToLowerInvariant()}"));
            }
        }
        else
        {
            tabBar = UIKit.Row(canvasRect, 8f, false);
            UIKit.Place(tabBar, 0.5f, 1f, 0f, -14f, 1240, 44);

            foreach (var tab in Tabs)
            {
                var t = tab;
                tabChips[tab] = UIKit.Chip(tabBar, TabName(tab), () => Select(t), 0, 42, 20);
                Tooltip.Text(tabChips[tab].Rect, TabName(tab), Lang.T($"tip.tab.{tab.ToString().ToLowerInvariant()}"));
            }
        }
        PaintTabs();
    }

    /// <summary>A language change while the window is open redraws the tab bar and the page.</summary>
    private static void LanguageChanged()
    {
        Core.Log.LogInfo($"mirror: language {tabBarLanguage} -> {Lang.Current}");
        BuildTabBar();
        if (!Catalog.Ready) Scheduler.Start(Catalog.Build(), "catalog");
        SetStatus("");
        Select(Current);
    }

    private static void PaintTabs()
    {
        foreach (var pair in tabChips)
            pair.Value.Selected = pair.Key == Current;

        foreach (var pair in tabWidgets)
            pair.Value.Selected = pair.Key == Current;
    }

    public static void Select(Tab tab)
    {
        Current = tab;
        PaintTabs();

        // the vanilla appearance menu is its own tab and stays interactive there; the mirror lives on
        // the others
        content.gameObject.SetActive(tab != Tab.Appearance);
        if (tab == Tab.Appearance) return;

        Rebuild();
    }

    private static void SetStatus(string s)
    {
        if (status != null) status.text = s;
    }

    /// <summary>Draws the active tab again — after a filter change, a selection, or new catalog data.</summary>
    public static void Rebuild()
    {
        if (content == null || Current == Tab.Appearance) return;
        Tooltip.Hide();

        // a redraw of the same tab keeps the scroll position of every list
        var scrolls = new List<float>();
        if (builtTab == Current)
            foreach (var scroll in content.GetComponentsInChildren<ScrollRect>())
                scrolls.Add(scroll.content.anchoredPosition.y);

        // Everything but the status line is destroyed. Every reference into the old page is
        // dropped below, so no callback reaches a dead object.
        UIKit.DestroyChildren(content, status.transform);
        cells.Clear();
        rightPanel = null;
        rightBuilder = null;
        rightTitle = null;
        createButton = null;
        createAction = null;
        detailWindow = null;
        builtTab = Current;

        if (!Catalog.Ready)
        {
            // builtTab is set to an invalid tab so the first real draw does not restore offsets
            // taken from the loading label.
            builtTab = (Tab)(-1);
            UIKit.Stretch(UIKit.Label(content, Lang.T("loading"), 24, TextAlignmentOptions.Center, UIKit.Dim).rectTransform);
            Scheduler.Start(RebuildWhenReady(), "mirror-wait");
            return;
        }

        switch (Current)
        {
            case Tab.Gear: BuildGear(); break;
            case Tab.Weapons: BuildWeapons(); break;
            case Tab.Consumables: BuildConsumables(); break;
            case Tab.Blood: BuildBlood(); break;
            case Tab.Jewels: BuildJewels(); break;
        }

        // The right panel is filled only after the page builder has set both the panel and its
        // builder.
        if (rightPanel != null && rightBuilder != null) rightBuilder(rightPanel);
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        var all = content.GetComponentsInChildren<ScrollRect>();
        for (var i = 0; i < all.Length && i < scrolls.Count; i++)
        {
            var scroll = all[i];
            LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
            // The restored offset is clamped to the new content height. A list that got shorter
            // would otherwise scroll past its end.
            var max = Mathf.Max(0f, scroll.content.rect.height - scroll.viewport.rect.height);
            var pos = scroll.content.anchoredPosition;
            pos.y = Mathf.Clamp(scrolls[i], 0f, max);
            scroll.content.anchoredPosition = pos;
        }
    }

    /// <summary>Draws the selection panel only, so the lists keep their scroll.</summary>
    private static void RebuildRight()
    {
        if (rightPanel == null || rightBuilder == null)
        {
            // With no panel, for instance after a tab change reset them, a full redraw is the only
            // way to draw the selection.
            Rebuild();
            return;
        }
        Tooltip.Hide();

        // the panel's builder enables the create button again once something is choosable
        if (createButton != null && detailWindow != null) createButton.Interactable = false;

        UIKit.DestroyChildren(rightPanel);
        rightBuilder(rightPanel);
        LayoutRebuilder.ForceRebuildLayoutImmediate(rightPanel);
    }

    /// <summary>Marks every cell of the list as selected or not — without redrawing the list.</summary>
    private static void RefreshCells()
    {
        foreach (var (paint, selected) in cells) paint(selected());
    }

    /// <summary>A click on a list that changes the side without changing the list: refresh both.
    /// Redrawing the list itself would throw away its scroll.</summary>
    private static void SelectionChanged()
    {
        RefreshCells();
        RebuildRight();
    }

    private static IEnumerator RebuildWhenReady()
    {
        while (!Catalog.Ready) yield return new Wait(0.2f);
        Rebuild();
    }

    // ----------------------------------------------------------------------------- layout

    /// <summary>A window standing on one side of the screen, from the tab bar down to the status line.</summary>
    private static void SideWindow(RectTransform win, bool right)
    {
        win.anchorMin = new Vector2(right ? 1 : 0, 0);
        win.anchorMax = new Vector2(right ? 1 : 0, 1);
        win.pivot = new Vector2(right ? 1 : 0, 1);
        win.offsetMin = new Vector2(right ? -700 : SideMargin, 50);
        win.offsetMax = new Vector2(right ? -80 : 700, -100);
    }

    /// <summary>The vanilla <c>Window_Box</c> sprite, sliced and darkened, behind a plain column;
    /// a flat panel colour when the sprite is missing.</summary>
    private static void PanelBack(RectTransform rt)
    {
        var sprite = VanillaUI.Ready ? VanillaUI.Sprite("Window_Box") : null;
        if (sprite == null) { UIKit.Image(rt, UIKit.Panel); return; }

        var image = rt.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.color = new Color(0.45f, 0.45f, 0.45f, 1f);
        if (VanillaUI.UiMaterial != null) image.material = VanillaUI.UiMaterial;
    }

    /// <summary>The page layout with the vanilla art: one window holding the filter column and the
    /// list, and a detail window on the right when the page has one.</summary>
    ///
    /// <returns>The filter column, the list area, and the right panel if there is one. The right
    /// panel is filled by <see cref="rightBuilder"/> and redrawn in place (<see cref="RebuildRight"/>).</returns>
    private static (RectTransform left, RectTransform center, RectTransform right) Columns(bool withRight)
    {
        if (!VanillaUI.Ready) return PlainColumns(withRight);

        var window = VanillaUI.Window(content, TabName(Current)).win;
        window.anchorMin = Vector2.zero;
        window.anchorMax = Vector2.one;
        window.pivot = new Vector2(0, 1);
        window.offsetMin = new Vector2(SideMargin, 50);
        // With a right window the main window stops 740 px from the right edge. That leaves room
        // for the 620 px detail window placed by SideWindow (700 to 80 px in) plus a gap.
        window.offsetMax = new Vector2(withRight ? -740 : -80, -100);

        var left = UIKit.Column(window, 8f, padding: 0);
        left.anchorMin = new Vector2(0, 0);
        left.anchorMax = new Vector2(0, 1);
        left.pivot = new Vector2(0, 1);
        left.offsetMin = new Vector2(28, 28);
        left.offsetMax = new Vector2(308, -72);

        var center = UIKit.Rect("Center", window);
        center.anchorMin = Vector2.zero;
        center.anchorMax = Vector2.one;
        // The list starts after the 280 px filter column plus its 28 px inset and a 16 px gap.
        center.offsetMin = new Vector2(FilterWidth + 44, 24);
        center.offsetMax = new Vector2(-8, -72);

        RectTransform rightList = null;
        if (withRight)
        {
            // the detail window, with the vanilla button at its foot
            var dw = VanillaUI.Window(content, TabName(Current));
            var win = dw.win;
            SideWindow(win, right: true);
            detailWindow = win;
            rightTitle = dw.title;

            // the scrolling view sits between the title and the button
            var scroll = VanillaUI.Scroll(win, caption: true);
            var view = scroll.outer;
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.pivot = new Vector2(0.5f, 1);
            view.offsetMin = new Vector2(16, 92);
            view.offsetMax = new Vector2(-16, -68);
            rightList = scroll.content;

            // The button calls whatever createAction the panel builder last set. While there is
            // none, a click does nothing.
            createButton = VanillaUI.Button(win, Lang.T("create"), () => createAction?.Invoke());
            UIKit.Place(createButton.Rect, 0.5f, 0, 0, 28, 256, 48);
            createButton.Interactable = false;
        }

        rightPanel = rightList;
        return (left, center, rightList);
    }

    /// <summary>A list of cells in the vanilla grid: 255×58 cells in a scrolling view.</summary>
    private static RectTransform ListGrid(RectTransform area)
    {
        if (!VanillaUI.Ready) return UIKit.Scroll(area, 160, 132, 8);

        var scroll = VanillaUI.Scroll(area, caption: false);
        var view = scroll.outer;
        view.anchorMin = Vector2.zero;
        view.anchorMax = Vector2.one;
        view.pivot = new Vector2(0.5f, 1);
        view.offsetMin = view.offsetMax = Vector2.zero;

        var grid = scroll.content.GetComponent<GridLayoutGroup>();
        if (grid != null)
        {
            grid.cellSize = new Vector2(255, 58);
            grid.constraint = GridLayoutGroup.Constraint.Flexible;
        }
        return scroll.content;
    }

    /// <summary>A one-column list in the same frame.</summary>
    private static RectTransform ListColumn(RectTransform area)
    {
        if (!VanillaUI.Ready) return UIKit.Scroll(area, 0, 0, 8);

        var scroll = VanillaUI.Scroll(area, caption: true);
        var view = scroll.outer;
        view.anchorMin = Vector2.zero;
        view.anchorMax = Vector2.one;
        view.pivot = new Vector2(0.5f, 1);
        view.offsetMin = view.offsetMax = Vector2.zero;
        return scroll.content;
    }

    /// <summary>With the vanilla art the window's own title names the page; the plain layout gets a title line.</summary>
    private static void PageTitle(Transform parent, string text)
    {
        if (!VanillaUI.Ready) Title(parent, text);
    }

    /// <summary>The detail window's name is its heading when it has one, a title line otherwise.</summary>
    private static void DetailTitle(Transform parent, string text)
    {
        if (rightTitle != null) rightTitle.text = text;
        else Title(parent, text);
    }

    /// <summary>The create button: the detail window's own button when there is one, a chip otherwise.</summary>
    private static void Create(Transform parent, string text, Action act)
    {
        if (createButton != null && detailWindow != null)
        {
            // The single vanilla button is reused. Each redraw of the panel rebinds its action and
            // label.
            createAction = act;
            if (createButton.Label != null) createButton.Label.text = text;
            createButton.Interactable = true;
        }
        else UIKit.Chip(parent, text, act, 0, 44, 22);
    }

    /// <summary>The page layout without the vanilla art: a filter column on the left, the list in
    /// the middle and a detail column on the right when the page has one.</summary>
    private static (RectTransform left, RectTransform center, RectTransform right) PlainColumns(bool withRight)
    {
        var canvas = content;
        var left = UIKit.Column(canvas, 8f, 10);
        UIKit.Place(left, 0, 1, 0, 0, 300, 0);
        left.anchorMin = new Vector2(0, 0);
        left.anchorMax = new Vector2(0, 1);
        left.offsetMin = new Vector2(30, 44);
        left.offsetMax = new Vector2(30 + 300, -70);
        PanelBack(left);

        var detailWidth = withRight ? 520 : 0;
        var center = UIKit.Rect("Center", canvas);
        center.anchorMin = Vector2.zero;
        center.anchorMax = Vector2.one;
        center.offsetMin = new Vector2(340, 44);
        // The center stops 40 px before the 520 px detail column when there is one, and 30 px from
        // the edge when there is not.
        center.offsetMax = new Vector2(-(detailWidth + (withRight ? 40 : 30)), -70);

        RectTransform right = null;
        if (withRight)
        {
            right = UIKit.Column(canvas, 8f, 12);
            right.anchorMin = new Vector2(1, 0);
            right.anchorMax = new Vector2(1, 1);
            right.offsetMin = new Vector2(-detailWidth - 30, 44);
            right.offsetMax = new Vector2(-30, -70);
            PanelBack(right);
        }
        rightPanel = right;
        return (left, center, right);
    }

    private static void Title(Transform parent, string text)
    {
        var t = VanillaUI.Ready
            ? VanillaUI.Label(parent, text, 20, TextAlignmentOptions.Left, new Color(0.9f, 0.9f, 0.9f, 1f), true)
            : UIKit.Label(parent, text, 20, TextAlignmentOptions.Left, UIKit.Gold);
        UIKit.Height(t.rectTransform, 28);
    }

    // ------------------------------------------------------------------------ filter row

    private static RectTransform FilterChip(Transform parent, string text, bool selected, Action onClick, string tip = null, Action redraw = null)
    {
        var grid = parent.GetComponent<GridLayoutGroup>();
        // A filter click applies the change, queues a save, then redraws. By default the whole
        // page is redrawn; mod chips pass a panel-only redraw.
        Action clicked = () => { onClick(); SaveFilters(); (redraw ?? Rebuild)(); };
        RectTransform rect;

        // SmallButton may return null when its art is missing, and the code then falls back to a
        // chip.
        var button = VanillaUI.Ready ? VanillaUI.SmallButton(parent, text, clicked, 0, grid != null ? grid.cellSize.y : 36f) : null;
        if (button != null) { button.Selected = selected; rect = button.Rect; }
        else
        {
            var chip = UIKit.Chip(parent, text, clicked, grid != null ? grid.cellSize.x : 0, 32, 17);
            chip.Selected = selected;
            rect = chip.Rect;
        }
        if (tip != null) Tooltip.Text(rect, text, tip);
        return rect;
    }

    /// <summary>A filter chip carrying a modifier, with its name and its description at the given
    /// percentage as the tooltip. A click redraws the selection panel only.</summary>
    private static RectTransform ModChip(Transform parent, string text, bool selected, Action onClick, int mod, Func<int> percent)
    {
        var button = FilterChip(parent, text, selected, onClick, redraw: () => RebuildRight());
        Tooltip.Text(button, () => (Catalog.ModNames[mod], ModLine(mod, percent())));
        return button;
    }

    /// <summary>A gem's modifiers, the picked ones numbered in their order: chips without the vanilla
    /// art, vanilla modifier rows with it.</summary>
    private static void ModList(Transform parent, IEnumerable<int> mods, List<int> chosen, Func<int> percent)
    {
        if (!VanillaUI.Ready)
        {
            var list = Flow(parent, 490);
            foreach (var m in mods)
            {
                var mod = m;
                // Picked mods carry their 1-based place in the pick order. Unpicked ones have
                // index -1 and no prefix.
                var order = chosen.IndexOf(mod);
                ModChip(list, (order >= 0 ? $"{order + 1}. " : "") + Catalog.ModNames[mod], order >= 0,
                    () => Toggle(chosen, mod), mod, percent);
            }
            return;
        }

        var column = UIKit.Column(parent, 6f, 0);
        column.GetComponent<VerticalLayoutGroup>().padding = UIKit.Pad(44, 0, 0, 0);
        // All rows share one tier mark, worked out from the power when the list is built.
        var tier = TierMark(percent());

        foreach (var m in mods)
        {
            var mod = m;
            var order = chosen.IndexOf(mod);
            var row = VanillaUI.ModRow(column, (order >= 0 ? $"{order + 1}. " : "") + Catalog.ModNames[mod], tier, order >= 0, () =>
            {
                Toggle(chosen, mod);
                SaveFilters();
                RebuildRight();
            });
            Tooltip.Text(row.Rect, () => (Catalog.ModNames[mod], ModLine(mod, percent())));
        }
    }

    /// <summary>Vanilla's own description of a mod at a level, or a placeholder when there is none.</summary>
    private static string ModLine(int mod, int percent)
        => Tooltip.ModDescription(mod, percent / 100f) ?? (Lang.French ? "(description indisponible)" : "(no description)");

    private static void Preview(Transform parent, IEnumerable<int> mods, int percent)
    {
        // Mod 0 stands for an empty slot, here the weapon's default infusion, and gets no preview
        // line.
        var lines = mods.Where(m => m != 0).Select(m => "• " + ModLine(m, percent)).ToList();
        if (lines.Count == 0) return;

        Title(parent, Lang.T("preview"));
        var text = UIKit.Label(parent, string.Join("\n", lines), 16, TextAlignmentOptions.TopLeft);
        text.richText = true;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>Puts a stepper's own value readout under a hover telling what it does.</summary>
    private static void StepperTip(TextMeshProUGUI value, string title, string tip)
        => Tooltip.Text(value.transform.parent.GetComponent<RectTransform>(), title, tip);

    // ------------------------------------------------------------------------ item grid

    private static RectTransform Flow(Transform parent, float cellW = 136)
    {
        var flow = UIKit.Row(parent, 6f, true);
        flow.GetComponent<GridLayoutGroup>().cellSize = new Vector2(cellW, VanillaUI.Ready ? 36 : 32);
        return flow;
    }

    private static RectTransform ItemCell(Transform grid, Sprite icon, string name, string sub,
        Func<bool> selected, Action onClick)
    {
        if (VanillaUI.Ready)
        {
            // a vanilla recipe cell
            var recipe = VanillaUI.RecipeCell(grid, icon, name, sub, onClick);
            if (selected != null)
            {
                recipe.Selected = selected();
                // Each selectable cell registers a painter and a test, so RefreshCells can repaint
                // the selection without rebuilding the list.
                cells.Add((sel => recipe.Selected = sel, selected));
            }
            return recipe.Rect;
        }

        var cell = UIKit.Rect("Item", grid);

        // the whole cell is a button
        var image = UIKit.Image(cell, Color.white);
        var button = cell.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        UIKit.Paint(button, selected != null && selected());
        // The null check covers a button destroyed by a later rebuild before the list is cleared.
        if (selected != null) cells.Add((sel => { if (button != null) UIKit.Paint(button, sel); }, selected));
        button.onClick.AddListener((Action)(() => onClick()));

        if (icon != null)
        {
            var picture = UIKit.Image(UIKit.Place(UIKit.Rect("Icon", cell), 0.5f, 1, 0, -8, 64, 64), Color.white, false);
            picture.sprite = icon;
            picture.preserveAspect = true;
        }

        // names grow down from under the icon; the sub line sits at the bottom
        UIKit.Stretch(UIKit.Label(cell, name, 15, TextAlignmentOptions.Top).rectTransform, left: 4, right: 4, bottom: sub == null ? 4 : 20, top: 76);
        if (sub != null) UIKit.Stretch(UIKit.Label(cell, sub, 13, TextAlignmentOptions.Bottom, UIKit.Dim).rectTransform, left: 4, right: 4, bottom: 3, top: 100);

        return cell;
    }

    private static string Level(CatalogItem i) =>
        i.Level > 0 ? $"{Lang.T("tier")} {Mathf.RoundToInt(i.Level)}" : i.Tier > 0 ? $"T{i.Tier:00}" : null;

    private static float Rank(CatalogItem i) => i.Level > 0 ? i.Level : i.Tier;

    // ------------------------------------------------------------------------ gear

    private static void BuildGear()
    {
        var (left, center, _) = Columns(withRight: false);

        PageTitle(left, Lang.T("tab.gear"));

        var slots = Flow(left);
        FilterChip(slots, Lang.T("all"), Gear.Slot == "All", () => Gear.Slot = "All");
        FilterChip(slots, Lang.T("slot.Sets"), Gear.Slot == SetsFilter, () => Gear.Slot = SetsFilter, Lang.T("tip.sets"));
        foreach (GearSlot s in Enum.GetValues(typeof(GearSlot)))
        {
            var name = s.ToString();
            FilterChip(slots, Lang.T($"slot.{name}"), Gear.Slot == name, () => Gear.Slot = name);
        }
        FilterChip(left, Lang.T("best"), Gear.Best, () => Gear.Best = !Gear.Best, Lang.T("tip.best.gear"));
        UIKit.Height(UIKit.Label(left, Lang.T("hint.equip"), 15, TextAlignmentOptions.TopLeft, UIKit.Dim).rectTransform, 64);

        var list = ListGrid(center);

        if (Gear.Slot == SetsFilter)
        {
            IEnumerable<GearSet> sets = Catalog.Sets;
            // Best on sets keeps only the sets at the highest level. The Count check avoids Max
            // throwing on an empty list.
            if (Gear.Best && Catalog.Sets.Count > 0)
            {
                var top = Catalog.Sets.Max(x => x.Level);
                sets = sets.Where(x => x.Level >= top);
            }
            foreach (var set in sets)
            {
                // the game's own name for the set, once it is found
                if (!set.NamedByGame)
                {
                    var named = Tooltip.SetName(set.Chest.Guid);
                    if (named != null) { set.Name = named; set.NamedByGame = true; }
                }
                var cell = ItemCell(list, set.Icon, set.Name, $"{set.Pieces.Count} {Lang.T("pieces")} · {Lang.T("tier")} {Mathf.RoundToInt(set.Level)}", null, () =>
                {
                    foreach (var piece in set.Pieces) Give(piece, 1);
                });
                Tooltip.Item(cell, set.Chest.Guid);
            }
            return;
        }

        IEnumerable<CatalogItem> gear = Catalog.Gear;
        if (Gear.Slot != "All") gear = gear.Where(i => i.Slot.ToString() == Gear.Slot);
        if (Gear.Best)
        {
            // the top of each slot; boss items always stay
            var best = Catalog.Gear.Where(i => !i.Boss).GroupBy(i => i.Slot).ToDictionary(g => g.Key, g => g.Max(Rank));
            gear = gear.Where(i => i.Boss || Rank(i) >= best[i.Slot]);
        }

        foreach (var item in gear)
        {
            var cell = ItemCell(list, item.Icon, item.Name, item.Boss ? Lang.T("boss") : Level(item), null, () => Give(item, 1));
            Tooltip.Item(cell, item.Guid);
        }
    }

    // ------------------------------------------------------------------------ weapons

    private static void BuildWeapons()
    {
        var (left, center, _) = Columns(withRight: true);

        PageTitle(left, Lang.T("tab.weapons"));

        var types = Flow(left);
        FilterChip(types, Lang.T("all"), Weapons.Type == "All", () => Weapons.Type = "All");
        // The type chips come from the weapons in the catalog, sorted by name, so only kinds that
        // exist appear.
        foreach (var kind in Catalog.Weapons.Select(w => w.Weapon).Distinct().OrderBy(w => w.ToString()))
        {
            var name = kind.ToString();
            FilterChip(types, Catalog.Pretty(name), Weapons.Type == name, () => Weapons.Type = name);
        }
        FilterChip(left, Lang.T("best"), Weapons.Best, () => Weapons.Best = !Weapons.Best, Lang.T("tip.best.weapons"));

        var list = ListGrid(center);
        IEnumerable<CatalogItem> weapons = Catalog.Weapons;
        if (Weapons.Type != "All") weapons = weapons.Where(w => w.Weapon.ToString() == Weapons.Type);
        if (Weapons.Best)
        {
            // the top rank of each kind
            var best = Catalog.Weapons.GroupBy(i => i.Weapon).ToDictionary(g => g.Key, g => g.Max(Rank));
            weapons = weapons.Where(i => Rank(i) >= best[i.Weapon]);
        }
        foreach (var weapon in weapons)
        {
            var cell = ItemCell(list, weapon.Icon, weapon.Name, Level(weapon), () => selectedWeapon == weapon,
                () =>
                {
                    // a weapon without bonuses is given as it stands
                    if (!weapon.HasBonuses) { Give(weapon, 1); return; }
                    SelectWeapon(weapon);
                    SelectionChanged();
                });
            Tooltip.Item(cell, weapon.Guid);
        }

        // The shown list is captured so the detail panel can tell when the chosen weapon has been
        // filtered out.
        var shown = weapons.ToList();
        rightBuilder = r => WeaponDetail(r, shown);
    }

    private static void WeaponDetail(RectTransform right, List<CatalogItem> shown)
    {
        // A selection hidden by the current filters shows the prompt instead of its details, but
        // it is not cleared.
        if (selectedWeapon == null || !shown.Contains(selectedWeapon))
        {
            if (rightTitle != null) rightTitle.text = TabName(Tab.Weapons);
            UIKit.Height(UIKit.Label(right, Lang.T("pick.weapon"), 18, TextAlignmentOptions.Left, UIKit.Dim).rectTransform, 80);
            return;
        }

        var w = selectedWeapon;
        DetailTitle(right, w.Name);

        // with the vanilla art the infusions form a column on the left, the bonuses one on the right
        var column = right;
        var second = right;
        if (VanillaUI.Ready && w.Infusions.Length > 0)
        {
            var row = UIKit.Row(right, 16, false);
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            column = UIKit.Column(row, 6, 0);
            column.gameObject.AddComponent<LayoutElement>().preferredWidth = 170;
            second = UIKit.Column(row, 6, 0);
            second.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
        }

        if (w.Infusions.Length > 0)
        {
            Title(column, Lang.T("infusion"));
            var box = Flow(column, right == column ? 160 : 170);
            foreach (var infusion in w.Infusions)
            {
                var id = infusion;
                ModChip(box, Catalog.ModNames[id], selectedInfusion == id, () => selectedInfusion = id, id, () => Weapons.Power);
            }
        }

        Title(second, Lang.T("bonuses"));
        ModList(second, w.StatMods, selectedStatMods, () => Weapons.Power);
        StepperTip(Stepper(right, Lang.T("power"), () => Weapons.Power, v => { Weapons.Power = v; SaveFilters(); RebuildRight(); }, 0, 100, 5, " %"),
            Lang.T("power"), Lang.T("tip.power"));

        // The tier is stored 0 to 3 and shown 1 to 4. No panel redraw is needed because nothing
        // else on the panel depends on it.
        StepperTip(Stepper(right, Lang.T("tier"), () => Weapons.Tier + 1, v => { Weapons.Tier = v - 1; SaveFilters(); }, 1, 4, 1),
            Lang.T("tier"), Lang.T("tip.tier.weapon"));

        // The infusion is previewed with the bonuses. An infusion of 0, meaning none, is skipped
        // by Preview.
        Preview(right, new[] { selectedInfusion }.Concat(selectedStatMods), Weapons.Power);
        Create(right, Lang.T("create"), CreateWeapon);
    }

    /// <summary>Marks a weapon as chosen, with its first three bonuses and its first infusion.</summary>
    public static void SelectWeapon(CatalogItem w)
    {
        selectedWeapon = w;
        selectedInfusion = w.Infusions.FirstOrDefault();
        selectedStatMods.Clear();
        // Take already stops at the array length. Math.Min only makes the limit of three explicit.
        selectedStatMods.AddRange(w.StatMods.Take(Math.Min(3, w.StatMods.Length)));
    }

    /// <summary>Adds a mod to a selection, or removes it when it is already in; four at most, the oldest goes first.</summary>
    private static void Toggle(List<int> list, int id)
    {
        // A click on a picked mod unpicks it. At four picks, a new pick pushes out the oldest, so
        // [a, b, c, d] plus e becomes [b, c, d, e].
        if (list.Remove(id)) return;
        if (list.Count >= 4) list.RemoveAt(0);
        list.Add(id);
    }

    /// <summary>The power sent for a percentage, in thousandths.</summary>
    private static string Power(int percent) => (percent * 1000 / 100).ToString();

    public static void CreateWeapon()
    {
        if (selectedWeapon == null) return;

        // The server always gets exactly four mod slots. Missing picks are padded with 0, so two
        // picks [a, b] become [a, b, 0, 0], and each 0 slot goes out with power "0".
        var mods = selectedStatMods.Concat(Enumerable.Repeat(0, 4)).Take(4).ToArray();
        var power = Power(Weapons.Power);
        var body = $"{selectedWeapon.Guid} {Weapons.Tier} " +
                   $"{selectedInfusion} " +
                   string.Join(" ", mods.Select(m => $"{m} {(m == 0 ? "0" : power)}"));

        Request(MirrorProtocol.Weapon, body, selectedWeapon.Name);
    }

    // --------------------------------------------------------------------- consumables

    private static void BuildConsumables()
    {
        var (left, center, _) = Columns(withRight: false);

        PageTitle(left, Lang.T("tab.consumables"));
        FilterChip(left, Lang.T("best"), Consumables.Best, () => Consumables.Best = !Consumables.Best, Lang.T("tip.best.consumables"));

        Title(left, Lang.T("quantity"));
        var quantities = Flow(left, 64);
        // Quantity 0 means a full stack, and Give gets the item's MaxStack.
        foreach (var q in new[] { 1, 5, 10, 0 })
        {
            var amount = q;
            FilterChip(quantities, amount == 0 ? Lang.T("stack") : amount.ToString(), Consumables.Quantity == amount, () => Consumables.Quantity = amount, Lang.T("tip.quantity"));
        }

        var list = ListGrid(center);
        IEnumerable<CatalogItem> consumables = Catalog.Consumables;
        if (Consumables.Best)
        {
            // Best keeps, within each family, the items at that family's highest tier.
            var best = Catalog.Consumables.GroupBy(i => i.Family).ToDictionary(g => g.Key, g => g.Max(i => i.Tier));
            consumables = consumables.Where(i => i.Tier >= best[i.Family]);
        }
        foreach (var item in consumables)
        {
            var cell = ItemCell(list, item.Icon, item.Name, item.Tier > 0 ? $"T{item.Tier:00}" : null, null,
                () => Give(item, Consumables.Quantity == 0 ? item.MaxStack : Consumables.Quantity));
            Tooltip.Item(cell, item.Guid);
        }
    }

    // ------------------------------------------------------------------------ blood

    /// <summary>The highest trait tier a secondary quality reaches: 0 to 2.</summary>
    private static int MaxTrait(int quality)
    {
        // Quality 60 or more gives tier index 2 and 30 or more gives 1. The fourth threshold, 90,
        // is the infusion bonus and never a choosable trait.
        if (quality >= TraitQuality[2]) return 2;
        return quality >= TraitQuality[1] ? 1 : 0;
    }

    private static void ClampTrait()
    {
        Blood.Trait = Math.Clamp(Blood.Trait, 0, MaxTrait(Blood.SecondaryQuality));
    }

    /// <summary>A label of the vanilla blood mixer, in the game's own language; our text when the
    /// menu or its string is missing.</summary>
    private static string MixerText(Func<BloodMixerSubMenu, LocalizationKey> key, string fallback)
    {
        try
        {
            // The mixer menu is looked up again once per session, because the old one may be gone.
            // A null result is cached too, so there is no repeat search until the next session.
            if (mixerMenuSession != Core.Session)
            {
                mixerMenuSession = Core.Session;
                mixerMenu = null;
                foreach (var menu in UnityEngine.Object.FindObjectsOfType<BloodMixerSubMenu>(true))
                {
                    mixerMenu = menu;
                    break;
                }
            }

            if (mixerMenu != null)
            {
                var text = Stunlock.Localization.Localization.Get(key(mixerMenu), false);
                // Empty text or text starting with "[" is treated as missing and falls back to our
                // own strings.
                if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("[")) return text;
            }
        }
        catch
        {
        }
        return Lang.T(fallback);
    }

    /// <summary>A potion line: the bottle icon, the slot name and the blood type with its quality.</summary>
    private static void PotionHeader(Transform parent, string slot, BloodTypeEntry type, int quality)
    {
        var row = UIKit.Row(parent, 10f, false);
        UIKit.Height(row, 52);

        var potion = UIKit.Rect("Potion", row);
        var le = potion.gameObject.AddComponent<LayoutElement>();
        le.preferredWidth = le.minWidth = 48;
        le.preferredHeight = le.minHeight = 48;

        var image = UIKit.Image(potion, Color.white, false);
        image.sprite = Catalog.ItemIcon(Catalog.BloodMerlot);
        image.preserveAspect = true;
        if (image.sprite == null) image.color = new Color(0, 0, 0, 0);

        var text = type == null
            ? $"<color=#DBAD5C>{slot}</color>   {Lang.T("none")}"
            : $"<color=#DBAD5C>{slot}</color>   {type.Name} ({quality} %)";
        var label = UIKit.Label(row, text, 20, TextAlignmentOptions.Left);
        label.richText = true;
        label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
    }

    private static void BuildBlood()
    {
        var (left, center, _) = Columns(withRight: true);

        PageTitle(left, Lang.T("tab.blood"));
        UIKit.Height(UIKit.Label(left, Lang.T("blood.desc"), 16, TextAlignmentOptions.TopLeft, UIKit.Dim).rectTransform, 270);

        Title(left, Lang.T("quantity"));
        var quantities = Flow(left, 64);
        foreach (var q in new[] { 1, 5, 10 })
        {
            var amount = q;
            FilterChip(quantities, amount.ToString(), Blood.Quantity == amount, () => Blood.Quantity = amount, Lang.T("tip.quantity"));
        }

        // the infusion trait, kept legal for the blend in hand
        ClampTrait();

        // An unknown saved primary falls back to the first blood type. This assumes the catalog
        // has at least one.
        var primary = Catalog.BloodTypes.FirstOrDefault(b => b.Internal == Blood.Primary) ?? Catalog.BloodTypes[0];
        // A secondary equal to the primary is treated as none.
        var secondary = Catalog.BloodTypes.FirstOrDefault(b => b.Internal == Blood.Secondary && b.Internal != primary.Internal);

        var list = ListColumn(center);

        // ---- primary: identity, quality gauge, the type and its bonuses ----
        PotionHeader(list, MixerText(m => m.LKey_PrimaryBloodType, "primary"), primary, Blood.Quality);
        // These bar marks line up with the 30/60/90 trait thresholds.
        UIKit.Bar(list, Blood.Quality / 100f, new[] { (0f, "I"), (0.3f, "II"), (0.6f, "III"), (0.9f, "IV"), (1f, "V") }, 14);

        var primaryTypes = Flow(list, cellW: 150);
        foreach (var type in Catalog.BloodTypes)
        {
            var t = type;
            FilterChip(primaryTypes, t.Name, primary == t, () =>
            {
                Blood.Primary = t.Internal;
                // Picking as primary the type that is the current secondary clears the secondary,
                // so a blend never holds one type twice.
                if (Blood.Secondary == t.Internal) Blood.Secondary = "";
            }, Catalog.BloodBuffs(t.Guid, primary: true, Blood.Quality));
        }
        StepperTip(Stepper(list, Lang.T("quality"), () => Blood.Quality, v => { Blood.Quality = v; SaveFilters(); Rebuild(); }, 0, 100, 5, " %"), Lang.T("quality"), Lang.T("tip.quality"));

        UIKit.Height(UIKit.Rect("Gap", list), 10);
        PotionHeader(list, MixerText(m => m.LKey_SecondaryBloodType, "secondary"), secondary, Blood.SecondaryQuality);
        // ---- secondary ----
        var secondaryTypes = Flow(list, cellW: 150);
        FilterChip(secondaryTypes, Lang.T("none"), secondary == null, () => Blood.Secondary = "");
        foreach (var type in Catalog.BloodTypes.Where(b => b != primary))
        {
            var t = type;
            FilterChip(secondaryTypes, t.Name, secondary == t, () => Blood.Secondary = t.Internal, Catalog.BloodBuffs(t.Guid, primary: false, Blood.SecondaryQuality));
        }

        if (secondary != null)
        {
            StepperTip(Stepper(list, Lang.T("quality"), () => Blood.SecondaryQuality, v => { Blood.SecondaryQuality = v; ClampTrait(); SaveFilters(); Rebuild(); }, 0, 100, 5, " %"), Lang.T("quality"), Lang.T("tip.quality.secondary"));

            // the trait comes from the secondary: three legal tiers, and the fourth slot is the
            // infusion bonus — all shown whatever the mixture, but only those reached are granted
            var traits = Catalog.SecondaryTraits(secondary.Guid, Blood.SecondaryQuality);
            for (var i = 0; i < 3; i++) TraitRow(list, secondary, traits, i);
            InfusionBonusRow(list, traits);
        }

        rightBuilder = r => BloodDetail(r, primary, secondary);
    }

    /// <summary>A text with its rich-text tags removed.</summary>
    private static string Strip(string s) => Regex.Replace(s ?? "", "<[^>]+>", "");

    /// <summary>One trait cell: a title line and its description, dimmed while not reached.</summary>
    private static RectTransform TraitCell(Transform row, string title, string text, bool active, bool framed)
    {
        var cell = UIKit.Rect("Trait", row);

        var le = cell.gameObject.AddComponent<LayoutElement>();
        le.flexibleWidth = 1;
        le.preferredHeight = le.minHeight = 66;
        if (!framed) cell.name = "TraitInfo";

        UIKit.Stretch(UIKit.Label(cell, title, 17, TextAlignmentOptions.TopLeft, active ? UIKit.Gold : UIKit.Dim).rectTransform, left: 10, right: 10, top: 5, bottom: 40);

        var body = UIKit.Label(cell, active ? text : Strip(text), 14, TextAlignmentOptions.TopLeft, active ? UIKit.Text : UIKit.Dim);
        body.richText = true;
        UIKit.Stretch(body.rectTransform, left: 10, right: 10, top: 28, bottom: 4);
        return cell;
    }

    /// <summary>The tier column of a trait row: <c>I</c> with its threshold.</summary>
    private static TextMeshProUGUI TierLabel(Transform row, int i, bool active)
    {
        var label = UIKit.Label(row, $"<b>{Roman[i]}</b>  {TraitQuality[i]}%+", 18, TextAlignmentOptions.Left, active ? UIKit.Text : UIKit.Dim);
        label.richText = true;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.gameObject.AddComponent<LayoutElement>().preferredWidth = 120;
        return label;
    }

    /// <summary>One trait row, clicked once it is reached to make it the chosen trait.</summary>
    private static void TraitRow(Transform parent, BloodTypeEntry type, List<string> traits, int i)
    {
        var reached = Blood.SecondaryQuality >= TraitQuality[i];
        var row = UIKit.Row(parent, 10f, flow: false);
        UIKit.Height(row, 70);
        TierLabel(row, i, reached);

        var heading = $"{type.Name} – {Lang.T("trait.short")} {Roman[i]}";
        var text = i < traits.Count ? traits[i] : "";
        var detail = text + "\n\n" + (reached ? Lang.T("tip.trait") : string.Format(Lang.T("trait.locked"), TraitQuality[i]));

        if (VanillaUI.Ready)
        {
            // a vanilla text cell
            var index = i;
            var widget = VanillaUI.TextCell(row,
                $"<color={(reached ? "#DBAD5C" : "#8C8680")}>{heading}</color>\n{(reached ? text : Strip(text))}",
                reached ? () => { Blood.Trait = index; SaveFilters(); Rebuild(); } : null);
            widget.Rect.name = "Trait";
            var le = widget.Rect.gameObject.AddComponent<LayoutElement>();
            le.flexibleWidth = 1;
            le.preferredHeight = le.minHeight = 66;
            widget.Selected = reached && Blood.Trait == i;
            widget.Interactable = reached;
            Tooltip.Text(widget.Rect, heading, detail);
            return;
        }

        var box = TraitCell(row, heading, text, reached, framed: true);
        var frame = UIKit.Image(box, Color.white);
        var button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = frame;
        UIKit.Paint(button, reached && Blood.Trait == i, available: reached);
        var index0 = i;
        if (reached) button.onClick.AddListener((Action)(() => { Blood.Trait = index0; SaveFilters(); Rebuild(); }));
        Tooltip.Text(box, heading, detail);
    }

    /// <summary>The infusion bonus: the fourth slot of the trait, granted from the last threshold on.</summary>
    private static void InfusionBonusRow(Transform parent, List<string> traits)
    {
        var reached = Blood.SecondaryQuality >= TraitQuality[3];
        var row = UIKit.Row(parent, 10f, flow: false);
        UIKit.Height(row, 70);
        TierLabel(row, 3, reached);
        var text = traits.Count > 3 ? traits[3] : "";
        Tooltip.Text(TraitCell(row, Lang.T("infusion.bonus"), text, reached, framed: false),
            Lang.T("infusion.bonus"), text + "\n\n" + Lang.T("tip.infusion.bonus"));
    }

    /// <summary>The potion preview: the primary and its bonuses, the secondary and its chosen trait,
    /// and the create button.</summary>
    private static void BloodDetail(RectTransform right, BloodTypeEntry primary, BloodTypeEntry secondary)
    {
        DetailTitle(right, Lang.T("preview"));

        var head = UIKit.Label(right, $"<color=#DBAD5C>{MixerText(m => m.LKey_PrimaryBloodType, "primary")}</color>  {primary.Name} ({Blood.Quality} %)", 17, TextAlignmentOptions.TopLeft);
        head.richText = true;
        UIKit.Height(head.rectTransform, 26);

        var lines = new List<string>();
        var primaries = Catalog.PrimaryBonuses(primary.Guid, Blood.Quality);
        for (var i = 0; i < primaries.Count; i++)
        {
            var threshold = Catalog.BonusThreshold(i);
            var reached = Blood.Quality >= threshold;
            // Bonuses past the fifth are labelled with plain numbers, because Roman has only five
            // entries.
            var numeral = i < Roman.Length ? Roman[i] : (i + 1).ToString();
            lines.Add(reached
                ? $"<b>{numeral}</b>  {primaries[i]}"
                : $"<color=#9E948C><b>{numeral}</b>  {Strip(primaries[i])}  ({threshold:0}%+)</color>");
        }
        BodyText(right, lines);

        if (secondary != null)
        {
            var traits = Catalog.SecondaryTraits(secondary.Guid, Blood.SecondaryQuality);

            var head2 = UIKit.Label(right, $"<color=#DBAD5C>{MixerText(m => m.LKey_SecondaryBloodType, "secondary")}</color>  {secondary.Name} ({Blood.SecondaryQuality} %)", 17, TextAlignmentOptions.TopLeft);
            head2.richText = true;
            UIKit.Height(head2.rectTransform, 26);

            var extra = new List<string>();
            // Trait is clamped to 0 to 2 when the page is built, so it always indexes Roman. It is
            // shown only if the catalog has that tier.
            if (Blood.Trait < traits.Count) extra.Add($"<b>{Roman[Blood.Trait]}</b>  {traits[Blood.Trait]}");
            if (Blood.SecondaryQuality >= TraitQuality[3] && traits.Count > 3) extra.Add($"<b>{Roman[3]}</b>  {traits[3]}");
            BodyText(right, extra);
        }

        Create(right, Blood.Quantity > 1 ? $"{Lang.T("create")} ×{Blood.Quantity}" : Lang.T("create"), CreateBlood);
    }

    /// <summary>A list of descriptions in the panel's own type.</summary>
    private static void BodyText(Transform parent, List<string> lines)
    {
        if (lines.Count == 0) return;
        var text = UIKit.Label(parent, string.Join("\n", lines), 15, TextAlignmentOptions.TopLeft);
        text.richText = true;
        text.overflowMode = TextOverflowModes.Overflow;
        text.paragraphSpacing = 6;
    }

    /// <summary>Mints a potion: primary, primary quality, secondary, secondary quality, trait — with
    /// the trait kept legal first.</summary>
    public static void CreateBlood()
    {
        var primary = Catalog.BloodTypes.FirstOrDefault(b => b.Internal == Blood.Primary);
        if (primary == null) return;

        // Qualities may have changed since the page was drawn, so the trait is clamped again here.
        // Otherwise a tier the secondary quality no longer reaches would be sent.
        ClampTrait();

        var secondary = Catalog.BloodTypes.FirstOrDefault(b => b.Internal == Blood.Secondary && b.Internal != primary.Internal);
        // a single-blood potion is its own consumable, a mixed one another
        var consumable = secondary != null ? Catalog.MixedBloodMerlot : Catalog.BloodMerlot;
        // The field order is consumable, primary guid, quality, secondary guid, secondary quality,
        // trait. A single blood sends 0 as its secondary guid.
        var body = $"{consumable} {primary.Guid} {Blood.Quality} {secondary?.Guid ?? 0} {Blood.SecondaryQuality} {Blood.Trait}";

        // Math.Max(1, …) means a quantity of zero or below still mints one potion. Each potion is
        // a separate request, so a quantity of 5 sends five identical bodies.
        for (var i = 0; i < Math.Max(1, Blood.Quantity); i++)
            Request(MirrorProtocol.Blood, body, primary.Name);
    }

    // -------------------------------------------------------------------------- abilities

    private static void BuildJewels()
    {
        if (VanillaUI.Ready) { BuildJewelsVanilla(); return; }

        var (left, center, _) = Columns(withRight: true);

        Title(left, Lang.T("tab.jewels"));

        var schools = Flow(left);
        FilterChip(schools, Lang.T("all"), Jewels.School == "All", () => Jewels.School = "All");
        foreach (var s in Catalog.Jewels.Select(j => j.School).Distinct())
        {
            var name = s;
            FilterChip(schools, name, Jewels.School == name, () => Jewels.School = name);
        }

        var list = ListGrid(center);
        // The list is made concrete so the filter is run once, not again for the shown list.
        IEnumerable<JewelAbility> jewels = Jewels.School == "All" ? Catalog.Jewels : Catalog.Jewels.Where(j => j.School == Jewels.School).ToList();
        foreach (var jewel in jewels)
        {
            var j = jewel;
            var cell = ItemCell(list, j.Icon, j.Name, j.School, () => selectedJewel == j, () =>
            {
                SelectJewel(j);
                SelectionChanged();
            });
            // the game's tooltip, ours when it has none
            Tooltip.Text(cell, () => { var t = Tooltip.AbilityText(j.Guid); return (t.title ?? j.Name, t.detail); });
        }

        var shown = jewels.ToList();
        rightBuilder = r => JewelDetail(r, shown);
    }

    private static void JewelDetail(RectTransform right, List<JewelAbility> items)
    {
        if (selectedJewel == null || !items.Contains(selectedJewel))
        {
            UIKit.Height(UIKit.Label(right, Lang.T("pick.jewel"), 18, TextAlignmentOptions.Left, UIKit.Dim).rectTransform, 40);
            return;
        }

        Title(right, selectedJewel.Name);
        Title(right, Lang.T("mods"));
        var box = Flow(right, 490);
        foreach (var m in selectedJewel.Mods)
        {
            var mod = m;
            var order = selectedJewelMods.IndexOf(mod);
            ModChip(box, (order >= 0 ? $"{order + 1}. " : "") + Catalog.ModNames[mod], order >= 0, () => Toggle(selectedJewelMods, mod),
                mod, () => Jewels.Power);
        }

        StepperTip(Stepper(right, Lang.T("power"), () => Jewels.Power, v => { Jewels.Power = v; SaveFilters(); RebuildRight(); }, 0, 100, 5, " %"),
            Lang.T("power"), Lang.T("tip.power"));

        StepperTip(Stepper(right, Lang.T("tier"), () => Jewels.Tier + 1, v => { Jewels.Tier = v - 1; SaveFilters(); }, 1, 4, 1),
            Lang.T("tier"), Lang.T("tip.tier.jewel"));

        Preview(right, selectedJewelMods, Jewels.Power);

        UIKit.Chip(right, Lang.T("create"), CreateJewel, 0, 44, 22);
    }

    private static void BuildJewelsVanilla()
    {
        // the weapons shell: window, list, detail panel — the list is the school-tinted gem grid
        var window = VanillaUI.Window(content, TabName(Tab.Jewels)).win;
        window.anchorMin = Vector2.zero;
        window.anchorMax = Vector2.one;
        window.pivot = new Vector2(0, 1);
        window.offsetMin = new Vector2(SideMargin, 50);
        window.offsetMax = new Vector2(-740, -100);

        // the school picker: a labelled bar at the top of the window
        var schools = VanillaUI.SchoolBar(window);
        UIKit.Place(schools, 0.5f, 1, 0, -58, 596, 50);

        var all = Catalog.Jewels.Select(j => j.School).Distinct().ToList();
        // Known schools come first in a fixed order. Unknown ones follow in catalog order.
        var ordered = SchoolOrder.Where(all.Contains).Concat(all.Where(x => !SchoolOrder.Contains(x)));
        SchoolTab(schools, "All", Lang.T("all"));
        foreach (var school in ordered) SchoolTab(schools, school, school);

        // the gradient under the tabs and the divider under that, stretched over the list's width
        foreach (var (artwork, colour) in new[] { ("TabGradient", Color.black), ("TabDivider", Color.white) })
        {
            var strip = VanillaUI.Image(window, artwork, Image.Type.Simple, false);
            strip.color = colour;
            strip.pixelsPerUnitMultiplier = 2;
            var band = strip.rectTransform;
            band.anchorMin = new Vector2(0, 1);
            band.anchorMax = new Vector2(1, 1);
            band.pivot = new Vector2(0.5f, 0.0f);
            band.offsetMin = new Vector2(8, -146);
            band.offsetMax = new Vector2(-8, -118 + 10);
        }

        var scroll = VanillaUI.Scroll(window, caption: false);
        var view = scroll.outer;
        view.anchorMin = Vector2.zero;
        view.anchorMax = Vector2.one;
        view.pivot = new Vector2(0.5f, 1);
        view.offsetMin = new Vector2(8, 24);
        view.offsetMax = new Vector2(-8, -146);

        var list = scroll.content;
        var grid = list.GetComponent<GridLayoutGroup>();
        if (grid != null)
        {
            grid.cellSize = new Vector2(255, 58);
            // A fixed column count replaces the flexible layout that ListGrid uses.
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        }

        IEnumerable<JewelAbility> jewels = Jewels.School == "All" ? Catalog.Jewels : Catalog.Jewels.Where(j => j.School == Jewels.School);
        foreach (var jewel in jewels)
        {
            var j = jewel;
            var cell = VanillaUI.RecipeCell(list, j.Icon, j.Name, null, () =>
            {
                SelectJewel(j);
                SelectionChanged();
            });
            cell.Selected = selectedJewel == j;
            // The cell is registered directly, because this grid does not go through ItemCell.
            cells.Add((sel => cell.Selected = sel, () => selectedJewel == j));
            Tooltip.Text(cell.Rect, () => { var t = Tooltip.AbilityText(j.Guid); return (t.title ?? j.Name, t.detail); });
        }

        // the detail panel: a window for the gem's name, its column of sections below, and the
        // vanilla button
        var (win, title) = VanillaUI.Window(content, TabName(Tab.Jewels));
        SideWindow(win, right: true);
        rightTitle = title;
        var panel = UIKit.Column(win, 8);
        // The panel sits between the title strip and the create button at the foot.
        UIKit.Stretch(panel, 32, 64, 32, 92);
        rightPanel = panel;
        // The button calls CreateJewel directly, so JewelDetailVanilla gates it through
        // Interactable rather than createAction.
        createButton = VanillaUI.Button(win, Lang.T("create"), CreateJewel);
        UIKit.Place(createButton.Rect, 0.5f, 0, 0, 28, 256, 48);
        var shown = jewels.ToList();
        rightBuilder = r => JewelDetailVanilla(r, shown);
    }

    /// <summary>A school tab of the jewel school bar.</summary>
    private static void SchoolTab(RectTransform bar, string school, string text)
    {
        var name = school;
        var tab = VanillaUI.SchoolTab(bar, school, text, () =>
        {
            Jewels.School = name;
            SaveFilters();
            Rebuild();
        });
        tab.Selected = Jewels.School == name;
        Tooltip.Text(tab.Rect, text, school == "All" ? Lang.T("all") : text);
    }

    /// <summary>The vanilla tier mark for a percentage, or -1 when the game has no tier sprites.</summary>
    private static int TierMark(int percent)
        => VanillaUI.TierCount != 0 ? Mathf.RoundToInt(percent / 100f * (VanillaUI.TierCount - 1)) : -1;

    private static void JewelDetailVanilla(RectTransform right, List<JewelAbility> items)
    {
        var picked = selectedJewel != null && items.Contains(selectedJewel);
        if (rightTitle != null) rightTitle.text = picked ? selectedJewel.Name : TabName(Tab.Jewels);
        if (createButton != null) createButton.Interactable = picked;

        if (!picked)
        {
            UIKit.Height(VanillaUI.Label(right, Lang.T("pick.jewel"), 18, TextAlignmentOptions.Center, PanelText, false).rectTransform, 80);
            return;
        }

        var j = selectedJewel;

        // the gem in hand: the icon with the game's own tooltip over it
        var shown = UIKit.Rect("Icon", right);
        UIKit.Height(shown, 78);
        var icon = UIKit.Place(UIKit.Rect("Image", shown), 0.5f, 1, 0, 0, 78, 78);
        var image = UIKit.Image(icon, Color.white);
        image.sprite = j.Icon;
        image.preserveAspect = true;
        if (image.sprite == null) image.color = new Color(0, 0, 0, 0);
        Tooltip.Text(icon, () => { var t = Tooltip.AbilityText(j.Guid); return (t.title ?? j.Name, t.detail); });

        UIKit.Height(VanillaUI.Label(right, j.School, 20, TextAlignmentOptions.Center, PanelText, true).rectTransform, 26);
        Divider(right);

        // the modifier lines — vanilla modifier rows
        UIKit.Height(VanillaUI.Label(right, Lang.T("mods"), 20, TextAlignmentOptions.Left, new Color(0.9f, 0.9f, 0.9f, 1f), true).rectTransform, 28);
        var box = UIKit.Column(right, 6f, 0);
        box.GetComponent<VerticalLayoutGroup>().padding = UIKit.Pad(44, 0, 0, 0);
        var tier = TierMark(Jewels.Power);
        foreach (var m in j.Mods)
        {
            var mod = m;
            var order = selectedJewelMods.IndexOf(mod);
            var row = VanillaUI.ModRow(box, (order >= 0 ? $"{order + 1}. " : "") + Catalog.ModNames[mod], tier, order >= 0, () =>
            {
                Toggle(selectedJewelMods, mod);
                SaveFilters();
                RebuildRight();
            });
            Tooltip.Text(row.Rect, () => (Catalog.ModNames[mod], ModLine(mod, Jewels.Power)));
        }
        Divider(right);
        StepperTip(Stepper(right, Lang.T("power"), () => Jewels.Power, v => { Jewels.Power = v; SaveFilters(); RebuildRight(); }, 0, 100, 5, " %"),
            Lang.T("power"), Lang.T("tip.power"));
        StepperTip(Stepper(right, Lang.T("tier"), () => Jewels.Tier + 1, v => { Jewels.Tier = v - 1; SaveFilters(); }, 1, 4, 1),
            Lang.T("tier"), Lang.T("tip.tier.jewel"));

        var lines = selectedJewelMods.Where(m => m != 0).Select(m => "• " + ModLine(m, Jewels.Power)).ToList();
        if (lines.Count > 0)
        {
            Divider(right);
            UIKit.Height(VanillaUI.Label(right, Lang.T("preview"), 20, TextAlignmentOptions.Left, new Color(0.9f, 0.9f, 0.9f, 1f), true).rectTransform, 28);
            var text = VanillaUI.Label(right, string.Join("\n", lines), 16, TextAlignmentOptions.TopLeft, PanelText, false);
            text.overflowMode = TextOverflowModes.Overflow;
            text.paragraphSpacing = 4;
        }
    }

    /// <summary><c>Divider_Big_02</c>, stretched over a panel's width.</summary>
    private static void Divider(Transform parent)
    {
        var line = VanillaUI.Image(parent, "Divider_Big_02", Image.Type.Simple, false);
        line.pixelsPerUnitMultiplier = 2;
        UIKit.Height(line.rectTransform, 12);
    }

    /// <summary>A label and a {−} value {+} {max} stepper, the value in the middle.</summary>
    private static TextMeshProUGUI Stepper(Transform parent, string label, Func<int> get, Action<int> set, int min, int max, int step, string unit = "")
    {
        var row = UIKit.Row(parent, 8f, flow: false);
        UIKit.Height(row, 40);

        var caption = VanillaUI.Label(row, label, 18, TextAlignmentOptions.Left, PanelText, gold: false);
        caption.gameObject.AddComponent<LayoutElement>().preferredWidth = 170;

        TextMeshProUGUI value = null;
        void Arrow(string chevron, Action act, float width)
        {
            // the vanilla small button, or a chip when vanilla's art is missing
            if (VanillaUI.SmallButton(row, chevron, act, width, 36) == null) UIKit.Chip(row, chevron, act, width, 34, 18);
        }

        // The readout is refreshed from get() after set, so it shows the value as stored. The
        // closure reads value, which is assigned before any click can arrive.
        Arrow("-", () => { set(Math.Max(min, get() - step)); value.text = get() + unit; }, 48);
        value = VanillaUI.Label(row, get() + unit, 18, TextAlignmentOptions.Center, new Color(0.9f, 0.9f, 0.9f, 1f), gold: false);
        value.gameObject.AddComponent<LayoutElement>().preferredWidth = 80;
        Arrow("+", () => { set(Math.Min(max, get() + step)); value.text = get() + unit; }, 48);
        // Max jumps straight to the upper bound. Unlike the power steppers, the tier steppers do
        // not redraw the panel.
        Arrow("max", () => { set(max); value.text = get() + unit; }, 72);

        return value;
    }

    /// <summary>Marks an ability as chosen, with its first four mod slots.</summary>
    public static void SelectJewel(JewelAbility j)
    {
        selectedJewel = j;
        selectedJewelMods.Clear();
        // Up to four of the jewel's mods are preselected, in their catalog order.
        selectedJewelMods.AddRange(j.Mods.Take(4));
    }

    public static void CreateJewel()
    {
        if (selectedJewel == null) return;

        // This pads to four slots like the weapon body. Toggle and SelectJewel never keep more
        // than four picks, so Take(4) only trims the zero padding.
        var mods = selectedJewelMods.Concat(Enumerable.Repeat(0, 4)).Take(4).ToArray();
        var power = Power(Jewels.Power);
        var body = $"{selectedJewel.Guid} {Jewels.Tier} " +
                   string.Join(" ", mods.Select(m => $"{m} {(m == 0 ? "0" : power)}"));

        Request(MirrorProtocol.Jewel, body, selectedJewel.Name);
    }

    /// <summary>Asks the server for a catalogued inventory item.</summary>
    public static void Give(CatalogItem item, int amount)
        => Request(MirrorProtocol.Give, $"{item.Guid} {amount}", amount > 1 ? $"{amount} x {item.Name}" : item.Name);

    /// <summary>Posts a mirror command and reports the server's answer.</summary>
    private static void Request(string command, string body, string what)
    {
        ClientChannel.Send(command, body, (ok, reply) =>
        {
            // The status line shows the server's reply only on failure.
            SetStatus(ok ? $"{Lang.T("received")} : {what}" : $"{Lang.T("failed")} : {what} ({reply})");
            Core.Log.LogInfo($"mirror: {command} {what} -> {(ok ? "ok" : reply)}");
        });
    }

    // ------------------------------------------------------------- filter saving

    /// <summary>Pulls the saved filters from the server. Asked once per world; if it is late, the
    /// defaults on screen stay until the answer redraws the page.</summary>
    private static void LoadFilters()
    {
        filtersLoading = true;

        ClientChannel.Send(MirrorProtocol.FiltersGet, "", (ok, body) =>
        {
            // Loaded is set even when the answer fails. That way Open does not ask again in the
            // same world, and the defaults stay on screen.
            filtersLoading = false;
            filtersLoaded = true;
            if (!ok) return;

            try
            {
                // A null result from the deserializer becomes an empty map, so every page keeps
                // the filter it already had.
                var map = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(body) ?? new Dictionary<string, string>();
                Gear = Key("gear", Gear, map);
                Weapons = Key("weapons", Weapons, map);
                Consumables = Key("consumables", Consumables, map);
                Blood = Key("blood", Blood, map);
                Jewels = Key("jewels", Jewels, map);
                Core.Log.LogInfo($"mirror: filters loaded ({map.Count})");
                Rebuild();
            }
            catch (Exception e) { Core.Log.LogWarning($"mirror: bad filters: {e.Message}"); }
        });
    }

    /// <summary>Filter changes are small and frequent: the write is sent a moment after the last one.</summary>
    private static void SaveFilters()
    {
        // The debounce starts only one coroutine. Later calls just push the deadline back, so a
        // burst of clicks ends in a single write, one second after the last click.
        var first = saveAt < 0;
        saveAt = Time.realtimeSinceStartup + 1f;
        if (first) Scheduler.Start(SaveLater(), "mirror-save");
    }

    private static IEnumerator SaveLater()
    {
        while (Time.realtimeSinceStartup < saveAt) yield return new Wait(0.25f);
        // The deadline is reset before the connection check. A later SaveFilters therefore starts
        // a new coroutine even when this write is dropped while disconnected.
        saveAt = -1f;
        if (!ClientChannel.Connected) yield break;

        // Each page's filter is stored under its own key. The key names must match the ones
        // LoadFilters reads through Key.
        ClientChannel.Send(MirrorProtocol.FiltersSet, "gear|" + JsonSerializer.Serialize(Gear), null);
        ClientChannel.Send(MirrorProtocol.FiltersSet, "weapons|" + JsonSerializer.Serialize(Weapons), null);
        ClientChannel.Send(MirrorProtocol.FiltersSet, "consumables|" + JsonSerializer.Serialize(Consumables), null);
        ClientChannel.Send(MirrorProtocol.FiltersSet, "blood|" + JsonSerializer.Serialize(Blood), null);
        ClientChannel.Send(MirrorProtocol.FiltersSet, "jewels|" + JsonSerializer.Serialize(Jewels), null);
    }

    public sealed class GearFilter
    {
        public string Slot { get; set; } = "All";
        public bool Best { get; set; } = true;
    }

    public sealed class WeaponFilter
    {
        public string Type { get; set; } = "All";
        public bool Best { get; set; } = true;
        public int Tier { get; set; } = 3;   // 0..3, shown as 1..4
        public int Power { get; set; } = 100;
    }

    public sealed class ConsumableFilter
    {
        public bool Best { get; set; } = true;
        /// <summary>1, 5, 10 or 0 for "match the stack size" (MaxStack).</summary>
        public int Quantity { get; set; } = 1;
    }

    /// <summary>What the potion page remembers: the blend, its qualities, the trait and how many to make.</summary>
    public sealed class BloodFilter
    {
        /// <summary>The trait tier taken from the secondary: 0 to 2, as far as its quality reaches.</summary>
        public int Trait { get; set; }

        public string Primary { get; set; } = "BloodType_Rogue";
        public int Quality { get; set; } = 100;
        /// <summary>Empty for a single blood.</summary>
        public string Secondary { get; set; } = "";
        public int SecondaryQuality { get; set; } = 100;

        public int Quantity { get; set; } = 1;
    }

    /// <summary>Abilities: the school shown, the power the mods are made at, and the tier.</summary>
    public sealed class JewelFilter
    {
        public string School { get; set; } = "All";
        public int Tier { get; set; } = 3;            // 0..3, shown as 1..4
        public int Power { get; set; } = 100;      // percent
    }

    /// <summary>Drops the chosen weapon and jewel: the catalog is the next world's.</summary>
    private static void ForgetSelection()
    {
        selectedWeapon = null;
        selectedJewel = null;
        selectedStatMods.Clear();
        selectedJewelMods.Clear();
    }

    /// <summary>A saved filter, keyed by page; the current one when nothing is saved for it.</summary>
    private static T Key<T>(string key, T fallback, Dictionary<string, string> map) where T : class
    {
        // A missing key or a JSON null keeps the current object. A malformed value throws, and
        // LoadFilters logs that and keeps whatever it had assigned so far.
        if (!map.TryGetValue(key, out var json)) return fallback;
        var value = JsonSerializer.Deserialize<T>(json, Json);
        return value ?? fallback;
    }
}
