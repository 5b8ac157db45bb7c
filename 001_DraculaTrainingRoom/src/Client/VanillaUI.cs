/*
 * Builds one set of inactive template GameObjects per session by cloning parts of the game's
 * Jewelcrafting menu prefab, then hands out active copies of them as windows, tab bars, tabs,
 * buttons, recipe cells, scroll views and spell mod rows. Ensure has to succeed before the factory
 * methods are used. It runs Build, which clones the two sub menus, harvests their sprites, school
 * styles, tier sprites and fonts, cuts each template out, strips unkept components and trims
 * children. Each factory then copies a template with Clone, wraps it in a Widget and fills in
 * text, icons and click handlers. All of this state lives in static fields, so a rebuild replaces
 * every template at once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Transition = ProjectM.UI.Transition;

namespace DraculaTrainingRoom.Client;

// The game's own UI pieces, cloned from the Jewelcrafting menu prefab: its crafting sub menu gives the
// window frame, the spell school bar, the recipe cell, the scroll view, the jewel info button and the spell
// mod row; its inventory sub menu gives the tab bar and a small sort button. Every clone is stripped of the
// game's behaviour so only layout, graphics, text and the buttons themselves remain.
internal static class VanillaUI
{
    /// <summary>
    /// True only after a Build that found the window, tab, tab bar, button and text font. Other
    /// templates may still be missing while it is true.
    /// </summary>
    public static bool Ready { get; private set; }
    /// <summary>
    /// Holds the last Build's summary or the failure message. Ensure logs it after every rebuild
    /// attempt.
    /// </summary>
    public static string Report { get; private set; } = "not loaded";
    /// <summary>
    /// The fonts and materials are read off the window title and the tab text. Label uses the title
    /// pair for gold text and the text pair otherwise.
    /// </summary>
    public static TMP_FontAsset TitleFont;
    public static TMP_FontAsset TextFont;
    public static Material TitleMaterial;
    public static Material TextMaterial;
    /// <summary>
    /// The window background image's material, which Image gives to every image it creates.
    /// </summary>
    public static Material UiMaterial;

    // The templates live under a DontDestroyOnLoad holder that is never activated, so they cannot reach
    // any menu; the holder is destroyed and rebuilt when the session changes.
    private static GameObject holder;
    /// <summary>
    /// The Core.Session value the templates were built for. Any other value makes Ensure rebuild.
    /// </summary>
    private static int session;
    /// <summary>
    /// Sprites by name, filled by Harvest. When two sprites share a name, the first one found is
    /// kept.
    /// </summary>
    private static readonly Dictionary<string, Sprite> sprites = new();
    /// <summary>
    /// Each template is a clone named "T_" plus its part name under the holder. Clone cuts those
    /// two characters off for its copies.
    /// </summary>
    private static GameObject window, tabBar, tab, schoolBar, schoolTab, recipe, button, smallButton, scroll, modRow;
    // Paths inside the spell mod row to its text and to its tier indicator image.
    private static string modRowTextPath, modRowTierPath;
    /// <summary>
    /// Replaced only when Build finds the tier indicator's sprites. TierSprite and TierCount read
    /// it.
    /// </summary>
    private static Sprite[] tierSprites = { };
    /// <summary>
    /// Filled first from the crafting menu's own school entries and then by CompleteSchools. This
    /// dictionary uses the default comparer, so School lookups are case-sensitive, while the
    /// spellbook icon lookup in CompleteSchools is not.
    /// </summary>
    private static readonly Dictionary<string, SchoolStyle> schools = new();

    // Component types a template keeps; everything else on the clones is stripped.
    private static readonly HashSet<string> Keep = new()
    {
        "UnityEngine.Transform", "UnityEngine.RectTransform", "UnityEngine.CanvasRenderer",
        "UnityEngine.UI.Image", "UnityEngine.UI.RawImage", "UnityEngine.UI.Mask", "UnityEngine.UI.RectMask2D",
        "TMPro.TextMeshProUGUI", "UnityEngine.UI.LayoutElement", "UnityEngine.UI.HorizontalLayoutGroup",
        "UnityEngine.UI.VerticalLayoutGroup", "UnityEngine.UI.GridLayoutGroup", "UnityEngine.UI.ContentSizeFitter",
        "UnityEngine.UI.ScrollRect", "UnityEngine.UI.Scrollbar", "ProjectM.UI.SimpleStunButton",
    };

    /// <summary>
    /// Null before the first Build and once the holder object has been destroyed.
    /// </summary>
    public static Transform Holder => holder != null ? holder.transform : null;

    /// <summary>
    /// Returns at once while the holder exists, the session is unchanged and the last build was
    /// ready. Otherwise it records the session and rebuilds. An incomplete build leaves Ready
    /// false, so every later call retries Build. Exceptions are caught here: Ready becomes false
    /// and Report carries the message, so callers only see the bool.
    /// </summary>
    public static bool Ensure()
    {
        if (holder != null && session == Core.Session && Ready) return true;
        session = Core.Session;
        try { Build(); }
        catch (Exception e) { Ready = false; Report = "failed: " + e.Message; Core.Log.LogWarning($"vanilla ui: {e}"); }
        Core.Log.LogInfo("vanilla ui: " + Report);
        return Ready;
    }

    /// <summary>
    /// Icon is the emblem, IconColor its tint, and Active the plate that SchoolTab shows for the
    /// highlighted and selected states.
    /// </summary>
    public sealed class SchoolStyle
    {
        public Sprite Icon, Active;
        public Color IconColor = Color.white;
    }

    // Spell schools completed from the loaded spellbook icons, each with its emblem colour.
    private static readonly (string, Color)[] SchoolColors =
    {
        ("Blood", new Color(0.54f, 0.11f, 0.18f)), ("Chaos", new Color(0.75f, 0.46f, 0.29f)),
        ("Frost", new Color(0.39f, 0.71f, 0.85f)), ("Illusion", new Color(0.51f, 0.42f, 0.76f)),
        ("Storm", new Color(0.82f, 0.69f, 0.30f)), ("Unholy", new Color(0.44f, 0.34f, 0.22f)),
        ("Warrior", new Color(0.72f, 0.65f, 0.49f)), ("Corruption", new Color(0.69f, 0.22f, 0.76f)),
        ("Isfj", new Color(0.37f, 0.49f, 0.34f)), ("Plague", new Color(0.37f, 0.49f, 0.34f)),
    };
    /// <summary>
    /// Indexes every loaded sprite whose name starts with the spellbook prefix by the rest of its
    /// name, ignoring case; a sprite named "Stunlock_Icons_spellbook_Frost" is stored under
    /// "Frost". Each listed school then gets a style if it has none, plus its listed colour.
    /// </summary>
    private static void CompleteSchools()
    {
        var loaded = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            if (s != null && s.name.StartsWith( "Stunlock_Icons_spellbook_", StringComparison.OrdinalIgnoreCase ))
                loaded[s.name.Substring( "Stunlock_Icons_spellbook_".Length )] = s;
        foreach (var (name, color) in SchoolColors)
        {
            if (!schools.TryGetValue(name, out var style)) schools[name] = style = new SchoolStyle();
            // This overwrites any icon Build took from the menu entry, so a listed school's Icon
            // comes from the spellbook sprites, or is null when none is loaded.
            style.Icon = loaded.TryGetValue(name, out var icon) ? icon : null;
            style.IconColor = color;
            // ??= keeps an Active sprite already taken from the entry's sprite swap. The harvested
            // "Tab_<name>_Active" sprite is used only when none was found, and Sprite returns null
            // for an unknown name.
            style.Active ??= Sprite("Tab_" + name + "_Active");
        }
    }

    /// <summary>
    /// Both lookups return null for a null name or an unknown key instead of throwing.
    /// </summary>
    public static Sprite Sprite(string name) => name != null && sprites.TryGetValue(name, out var s) ? s : null;
    public static SchoolStyle School(string name) => name != null && schools.TryGetValue(name, out var s) ? s : null;

    // The tier indicator's sprites, the tier clamped to the ones shipped.
    public static Sprite TierSprite(int tier) => tierSprites.Length == 0 ? null : tierSprites[Math.Clamp(tier, 0, tierSprites.Length - 1)];
    /// <summary>
    /// With four tier sprites TierCount is 4, TierSprite(7) returns the last one and TierSprite(-2)
    /// the first. With no sprites loaded, TierSprite returns null.
    /// </summary>
    public static int TierCount => tierSprites.Length;

    /// <summary>
    /// The order matters. The two sub menus are cloned whole so their sprites can be harvested and
    /// their parts cut out while the references between those parts still resolve. They are
    /// destroyed only after every cut and font read. After that, the independent templates are
    /// stripped and trimmed.
    /// </summary>
    private static void Build()
    {
        Ready = false;
        // Destroy is deferred to the end of the frame, so the old holder may linger briefly, but
        // it is inactive and shows nothing.
        if (holder != null) UnityEngine.Object.Destroy(holder);
        sprites.Clear();
        schools.Clear();
        holder = new GameObject("DT_VanillaTemplates");
        // The holder is deactivated before anything is parented under it. Every clone made beneath
        // it is then inactive in the hierarchy, so the game scripts on it get no Awake or OnEnable
        // before Strip removes them.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        var canvas = UnityEngine.Object.FindObjectOfType<UICanvasBase>(true);
        if (canvas?.HUDMenus == null) throw new InvalidOperationException("no HUD canvas");
        JewelCraftingMenu menu = null;
        // Takes the first HUD menu mapping whose prefab carries a JewelCraftingMenu. The prefab
        // itself is only instantiated, never changed.
        foreach (var mapping in canvas.HUDMenus)
        {
            if (mapping.Prefab == null) continue;
            if ((menu = mapping.Prefab.GetComponent<JewelCraftingMenu>()) != null) break;
        }
        if (menu == null || menu.JewelCraftingSubMenu == null || menu.InventorySubMenu == null) throw new InvalidOperationException("no Jewelcrafting menu prefab");
        var crafting = UnityEngine.Object.Instantiate(menu.JewelCraftingSubMenu.gameObject, holder.transform, false).GetComponent<JewelCraftingSubMenu>();
        var inventory = UnityEngine.Object.Instantiate(menu.InventorySubMenu.gameObject, holder.transform, false).GetComponent<InventorySubMenu>();
        // Harvest runs on the whole sub menu clones, so sprites of parts never cut into templates
        // are collected too.
        Harvest(crafting.gameObject);
        Harvest(inventory.gameObject);

        var missing = new List<string>();
        // Returns null and records the part name in missing when the source is absent. Otherwise
        // it makes a separate copy, so "Window" becomes "T_Window", and that copy outlives the sub
        // menu clones destroyed below.
        GameObject Cut(GameObject src, string what)
        {
            if (src == null) { missing.Add(what); return null; }
            var go = UnityEngine.Object.Instantiate(src, holder.transform, false);
            go.name = "T_" + what;
            return go;
        }

        window = Cut(crafting.transform.Find("MotionRoot/HUDPanelBackground")?.gameObject, "Window");
        var tabs = inventory.TabButtons;
        // The tab and the tab bar both come from the first tab button. The bar is that button's
        // parent, cloned with all its tabs, which PrepareBars trims away.
        tab = Cut(tabs != null && tabs.Length > 0 ? tabs[0].gameObject : null, "Tab");
        tabBar = Cut(tabs != null && tabs.Length > 0 ? tabs[0].transform.parent.gameObject : null, "TabBar");

        // The school styles come off the crafting menu's own school entries, keyed by the entry name's suffix.
        var entries = crafting.SpellSchoolsEntries;
        if (entries != null)
        {
            foreach (var entry in entries)
            {
                if (entry == null) continue;
                var style = new SchoolStyle { Icon = entry.Icon != null ? entry.Icon.sprite : null, IconColor = entry.Icon != null ? entry.Icon.color : Color.white };
                if (entry.Button?.TargetSettings != null)
                    foreach (var target in entry.Button.TargetSettings)
                        if (target != null && target.Transition == Transition.SpriteSwap) style.Active = target.SpriteState.selectedSprite;
                // The key is the text after the last underscore, so a name ending "_Frost" gives
                // "Frost". A name with no underscore gives the whole name, because LastIndexOf
                // returns -1. A later entry with the same suffix replaces an earlier one.
                schools[entry.name.Substring(entry.name.LastIndexOf('_') + 1)] = style;
            }
        }
        // Runs after the entries, so the listed colours and spellbook icons override the entry
        // values, while the entry Active sprites stay.
        CompleteSchools();
        schoolTab = Cut(entries != null && entries.Length > 0 ? entries[0].gameObject : null, "SchoolTab");
        schoolBar = Cut(entries != null && entries.Length > 0 ? entries[0].transform.parent.gameObject : null, "SchoolBar");
        recipe = Cut(crafting.RecipeEntryPrefab != null ? crafting.RecipeEntryPrefab.gameObject : null, "Recipe");
        // Walks up from the recipes parent to the nearest "Scroll View" ancestor. The template is
        // therefore the whole scroll view, with its viewport and content.
        scroll = Cut(crafting.RecipesParent != null ? FindUp(crafting.RecipesParent.transform, "Scroll View") : null, "Scroll");
        button = Cut(crafting.JewelInfo?.Button != null ? crafting.JewelInfo.Button.gameObject : null, "Button");
        // The first of the three buttons that is not null.
        var sortButton = inventory.SelfSortButton ?? inventory.AllSortButton ?? inventory.DropAllButton;
        smallButton = Cut(sortButton != null ? sortButton.gameObject : null, "SmallButton");
        var modEntry = crafting.JewelInfo?.SpellModEntryParent?.EntryPrefab;
        modRow = Cut(modEntry != null ? modEntry.gameObject : null, "ModRow");
        if (modEntry != null)
        {
            // Paths are stored relative to the entry, so ModRow can find the same text and tier
            // image inside each clone of the row template.
            modRowTextPath = modEntry.Text != null ? RelPath(modEntry.transform, modEntry.Text.transform) : null;
            var indicator = modEntry.TierIndicator;
            if (indicator != null)
            {
                modRowTierPath = indicator.TierImage != null ? RelPath(modEntry.transform, indicator.TierImage.transform) : null;
                if (indicator.TierSprites != null)
                {
                    // Copies the indicator's array into a managed array that outlives the
                    // destroyed sub menu clone.
                    var pearls = new List<Sprite>();
                    foreach (var pearl in indicator.TierSprites) pearls.Add(pearl);
                    tierSprites = pearls.ToArray();
                }
            }
        }

        // The first TextMeshProUGUI inside the window, inactive ones included, supplies the title
        // font and material.
        var titleText = window != null ? window.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        if (titleText != null)
        {
            TitleFont = titleText.font;
            TitleMaterial = titleText.fontSharedMaterial;
        }
        var tabText = tab != null ? tab.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        if (tabText != null)
        {
            TextFont = tabText.font;
            TextMaterial = tabText.fontSharedMaterial;
        }
        var windowImage = window != null ? window.GetComponent<UnityEngine.UI.Image>() : null;
        if (windowImage != null) UiMaterial = windowImage.material;

        // Once every template is cut, the sub menu clones are no longer needed. DestroyImmediate
        // removes them from the holder now instead of at the end of the frame.
        UnityEngine.Object.DestroyImmediate(crafting.gameObject);
        UnityEngine.Object.DestroyImmediate(inventory.gameObject);
        var stripped = 0;
        // The counts from each Strip are summed for the report.
        foreach (var go in new[] { window, tabBar, tab, schoolBar, schoolTab, recipe, scroll, button, smallButton, modRow })
            if (go != null) stripped += Strip(go);
        PrepareWindow();
        PrepareBars();
        PrepareRecipe();
        PrepareScroll();
        PrepareButtons();
        Ready = window != null && tab != null && tabBar != null && button != null && TextFont != null;
        // Produces for example "ready: 120 sprites, 10 schools, 4 tier sprites, 300 components
        // stripped, missing ModRow".
        Report = $"{(Ready ? "ready" : "incomplete")}: {sprites.Count} sprites, {schools.Count} schools, {tierSprites.Length} tier sprites, {stripped} components stripped" + (missing.Count > 0 ? ", missing " + string.Join(",", missing) : "");
    }

    /// <summary>
    /// Checks t itself first, then each ancestor, and returns the nearest match or null.
    /// </summary>
    private static GameObject FindUp(Transform t, string name)
    {
        for (var current = t; current != null; current = current.parent)
            if (current.name == name) return current.gameObject;
        return null;
    }

    /// <summary>
    /// Collects names from t up to, but not including, root, then reverses them. For root → A → B
    /// with B as t, the result is "A/B", the form Transform.Find accepts. When t is root, the
    /// result is an empty string.
    /// </summary>
    private static string RelPath(Transform root, Transform t)
    {
        var names = new List<string>();
        for (var current = t; current != null && current != root; current = current.parent) names.Add(current.name);
        names.Reverse();
        return string.Join("/", names);
    }

    // Every sprite the menus show, including the button states' swaps, by name.
    private static void Harvest(GameObject root)
    {
        // Null sprites are ignored, and a name already present keeps its first sprite.
        void Add(Sprite s)
        {
            if (s != null && !sprites.ContainsKey(s.name)) sprites[s.name] = s;
        }
        foreach (var image in root.GetComponentsInChildren<UnityEngine.UI.Image>(true)) Add(image.sprite);
        foreach (var b in root.GetComponentsInChildren<SimpleStunButton>(true))
        {
            if (b.TargetSettings == null) continue;
            foreach (var target in b.TargetSettings)
            {
                if (target == null) continue;
                var state = target.SpriteState;
                Add(state.highlightedSprite);
                Add(state.pressedSprite);
                Add(state.selectedSprite);
                Add(state.disabledSprite);
            }
        }
    }

    // Two passes, since a component another one depends on can only go once that one is gone.
    private static int Strip(GameObject root)
    {
        var count = 0;
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var item in root.GetComponentsInChildren<Component>(true))
            {
                // Each pass reads the components again, so one that could not be destroyed in the
                // first pass because another depended on it gets a second try. Failures are
                // swallowed and not counted.
                if (item == null || Keep.Contains(item.GetIl2CppType().FullName)) continue;
                try { UnityEngine.Object.DestroyImmediate(item); count++; } catch { }
            }
        }
        // Kept buttons get fresh, empty events. This drops the click and double-click listeners
        // they carried over from the game's prefab, so only handlers added through Widget.OnClick
        // run.
        foreach (var b in root.GetComponentsInChildren<SimpleStunButton>(true))
        {
            b.onClick = new SimpleStunButton.ButtonClickedEvent();
            b.onDoubleClick = new SimpleStunButton.ButtonClickedEvent();
        }
        return count;
    }

    /// <summary>
    /// Walks from the last child down, because DestroyImmediate removes a child at once and would
    /// shift the later indices. With no names given, every child is destroyed.
    /// </summary>
    private static void DestroyChildrenExcept(Transform t, params string[] keep)
    {
        for (var i = t.childCount - 1; i >= 0; i--)
        {
            var child = t.GetChild(i);
            if (Array.IndexOf(keep, child.name) < 0) UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
    }

    /// <summary>
    /// Tests each child's own activeSelf flag, so a child that is hidden only by an inactive parent
    /// is kept.
    /// </summary>
    private static void DestroyInactiveChildren(Transform t)
    {
        for (var i = t.childCount - 1; i >= 0; i--)
            if (!t.GetChild(i).gameObject.activeSelf) UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
    }

    private static void PrepareWindow()
    {
        if (window == null) return;
        // The window template is the background itself: only its "Name" title stays (and a nested
        // background keeps only its own), so a window clone starts empty apart from its frame and title.
        DestroyChildrenExcept(window.transform, "HUDPanelBackground", "Name");
        // The nested background, if any, keeps only its own title.
        var background = window.transform.Find("HUDPanelBackground");
        if (background != null) DestroyChildrenExcept(background, "Name");
    }

    private static void PrepareBars()
    {
        // The tab bar keeps only its gradient and divider. The school bar loses all its children,
        // so the tabs added later are its only cells.
        if (tabBar != null) DestroyChildrenExcept(tabBar.transform, "TabGradient", "TabDivider");
        if (schoolBar != null) DestroyChildrenExcept(schoolBar.transform);
        if (tab != null)
        {
            tab.SetActive(true);
            var image = tab.GetComponent<UnityEngine.UI.Image>();
            if (image != null)
            {
                // Sliced with a pixelsPerUnitMultiplier of 2 draws the border at half size, so the
                // tab can stretch to whatever width Tab gives it.
                image.type = UnityEngine.UI.Image.Type.Sliced;
                image.preserveAspect = false;
                image.pixelsPerUnitMultiplier = 2f;
            }
        }
        if (tabBar != null)
        {
            // Tabs keep their preferred widths instead of being stretched. The ContentSizeFitter
            // sizes the bar to their total width, reusing an existing fitter rather than adding a
            // second one.
            var layout = tabBar.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
            {
                layout.childForceExpandWidth = false;
                layout.childAlignment = TextAnchor.UpperCenter;
            }
            (tabBar.GetComponent<ContentSizeFitter>() ?? tabBar.AddComponent<ContentSizeFitter>()).horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        }
        if (schoolTab != null) schoolTab.SetActive(true);
    }

    // The recipe cell without its crafting queue, unlock and upgrade readouts.
    private static void PrepareRecipe()
    {
        if (recipe == null) return;
        recipe.SetActive(true);
        // Parts are hidden rather than destroyed. Find returns null for a path that is absent, so
        // that part is simply skipped.
        foreach (var path in new[] { "ProgressBackground", "QueueAmount", "NotUnlocked", "Upgrade", "NewUnlock_Simple", "IconBackground/OutputAmount", "IconBackground/Highlight", "Background/NotUnlockedBackground" })
        {
            var part = recipe.transform.Find(path);
            if (part != null) part.gameObject.SetActive(false);
        }
        var background = recipe.transform.Find("Background");
        // Background is forced on so every cell shows its plate.
        if (background != null) background.gameObject.SetActive(true);
        // Enabling the sprite swap targets lets hover and selection change the cell's sprite.
        EnableSpriteSwap(recipe);
    }

    // An empty, vertically scrolling view without the recipe list's edge gradients.
    private static void PrepareScroll()
    {
        if (scroll == null) return;
        var content = ScrollContent(scroll.transform);
        if (content != null)
        {
            // Removes the recipe cells copied from the menu, leaving the content empty.
            DestroyChildrenExcept(content);
            var rect = content.GetComponent<RectTransform>();
            // Stretched across the top edge with the pivot at the top, so the content grows
            // downward as children are added and scrolling starts at the first row.
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(.5f, 1);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        var viewport = scroll.transform.Find("Viewport")?.GetComponent<RectTransform>();
        if (viewport != null)
        {
            UIKit.Stretch(viewport, 0, 0, 0, 0);
            viewport.pivot = new Vector2(.5f, 1);
        }
        // Each named edge or gradient part is destroyed if present.
        foreach (var path in new[] { "BGGradientTop", "BGGradientBottom", "Viewport/TopGradient", "Viewport/BottomGradient", "TopEdge", "BottomEdge" })
        {
            var part = scroll.transform.Find(path);
            if (part != null) UnityEngine.Object.DestroyImmediate(part.gameObject);
        }
        // Clamped stops the view from scrolling past its ends, and AutoHide hides the scrollbar
        // while the content fits.
        var scrollRect = scroll.GetComponent<ScrollRect>();
        if (scrollRect != null)
        {
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 40f;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }
    }

    private static void PrepareButtons()
    {
        // Hidden children of the jewel info button are removed, so clones carry only its visible
        // parts.
        if (button != null) DestroyInactiveChildren(button.transform);
        if (modRow != null) modRow.SetActive(true);
        if (smallButton == null) return;
        // The sort button loses its icon for a label that its colour tint drives.
        DestroyChildrenExcept(smallButton.transform);
        var image = smallButton.GetComponent<UnityEngine.UI.Image>();
        if (image != null)
        {
            image.type = UnityEngine.UI.Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 2f;
        }
        var layout = smallButton.GetComponent<LayoutElement>();
        // Removed so that SmallButton's AddComponent gives each clone exactly one LayoutElement.
        if (layout != null) UnityEngine.Object.DestroyImmediate(layout);
        // Starts empty; SmallButton sets the text on each clone.
        var label = Label(smallButton.transform, "", 16, TextAlignmentOptions.Center, new Color(0.9f, 0.9f, 0.9f, 1f));
        UIKit.Stretch(label.rectTransform, 4, 2, 4, 4);
        var stunButton = smallButton.GetComponent<SimpleStunButton>();
        if (stunButton?.TargetSettings == null) return;
        foreach (var target in stunButton.TargetSettings)
        {
            if (target == null || target.Transition != Transition.ColorTint) continue;
            // Colour tint targets now drive only the new label, so hover and press tint the text.
            // Selected is set to nearly white.
            target.GraphicTargets = new Il2CppReferenceArray<Graphic>(new Graphic[] { label });
            var colors = target.Colors;
            colors.selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f);
            target.Colors = colors;
        }
    }

    /// <summary>
    /// Turns on every sprite swap target of every SimpleStunButton under go, inactive ones
    /// included.
    /// </summary>
    private static void EnableSpriteSwap(GameObject go)
    {
        foreach (var b in go.GetComponentsInChildren<SimpleStunButton>(true))
        {
            if (b.TargetSettings == null) continue;
            foreach (var target in b.TargetSettings)
                if (target != null && target.Transition == Transition.SpriteSwap) target.Enabled = true;
        }
    }

    /// <summary>
    /// Prefers the ScrollRect's content, falls back to the first child of "Viewport", and returns
    /// null when neither exists.
    /// </summary>
    private static Transform ScrollContent(Transform scrollRoot)
    {
        var scrollRect = scrollRoot.GetComponent<ScrollRect>();
        if (scrollRect != null && scrollRect.content != null) return scrollRect.content;
        var viewport = scrollRoot.Find("Viewport");
        return viewport != null && viewport.childCount > 0 ? viewport.GetChild(0) : null;
    }

    // Clones drop the templates' "T_" prefix.
    private static GameObject Clone(GameObject template, Transform parent)
    {
        // Instantiated with worldPositionStays false, so the template's local layout carries over
        // under the new parent.
        var go = UnityEngine.Object.Instantiate(template, parent, false);
        go.name = template.name.Substring(2);
        // Activated here because the template's own flag may be off.
        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// Label is the first TextMeshProUGUI among the children, inactive ones included. Icon and Sub
    /// stay null for the factory to fill.
    /// </summary>
    private static Widget Wrap(GameObject go) => new Widget
    {
        Rect = go.GetComponent<RectTransform>(),
        Button = go.GetComponent<SimpleStunButton>(),
        Label = go.GetComponentInChildren<TextMeshProUGUI>(true),
    };

    /// <summary>
    /// The title goes to the first text in the clone, which PrepareWindow left as "Name". The label
    /// returned is null if there is none.
    /// </summary>
    public static (RectTransform win, TextMeshProUGUI title) Window(Transform parent, string title)
    {
        var clone = Clone(window, parent);
        var rect = clone.GetComponent<RectTransform>();
        var label = clone.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null) label.text = title;
        return (rect, label);
    }

    public static RectTransform TabBar(Transform parent) => Clone(tabBar, parent).GetComponent<RectTransform>();

    // A tab cloned off the inventory's tab button, as wide as its own text needs.
    public static Widget Tab(Transform bar, string text, Action onClick)
    {
        var w = Wrap(Clone(tab, bar));
        if (w.Label != null)
        {
            w.Label.text = text;
            var go = w.Rect.gameObject;
            (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).preferredWidth = Mathf.Max(148.5f, w.Label.GetPreferredValues(text).x + 44f);
        }
        w.OnClick(onClick);
        return w;
    }

    // A small button scaled to the given size; a width of zero leaves the width to the layout.
    public static Widget SmallButton(Transform parent, string text, Action onClick, float width = 56, float height = 36)
    {
        // Unlike the other factories, this one returns null when no sort button template was
        // found.
        if (smallButton == null) return null;
        var widget = Wrap(Clone(smallButton, parent));
        if ( widget.Label != null )
        {
            widget.Label.text = text;
            // Auto-sizing between 12 and 16 shrinks long text before it is cut off with an
            // ellipsis.
            widget.Label.enableAutoSizing = true;
            widget.Label.fontSizeMin = 12;
            widget.Label.fontSizeMax = 16;
            widget.Label.enableWordWrapping = false;
            widget.Label.overflowMode = TextOverflowModes.Ellipsis;
        }
        // With width 56 the minimum and preferred widths are both 56. With width 0 both stay
        // unset, and only the height is fixed.
        var layout = widget.Rect.gameObject.AddComponent<LayoutElement>();
        if ( width > 0 )
            layout.preferredWidth = layout.minWidth = width;
        layout.preferredHeight = layout.minHeight = height;
        widget.OnClick(onClick);
        return widget;
    }

    public static RectTransform SchoolBar(Transform parent) => Clone(schoolBar, parent).GetComponent<RectTransform>();

    // A school switcher cell showing the school's emblem in its colour, lit white while selected; without
    // an emblem it shows the given text instead.
    public static Widget SchoolTab(Transform bar, string school, string text, Action onClick)
    {
        var go = Clone(schoolTab, bar);
        var widget = Wrap(go);
        // The icon is the first child's Image, or null when the clone has no children.
        widget.Icon = go.transform.childCount > 0 ? go.transform.GetChild(0).GetComponent<UnityEngine.UI.Image>() : null;
        var style = School(school);
        if (style?.Icon != null && widget.Icon != null)
        {
            widget.Icon.sprite = style.Icon;
            widget.Icon.color = style.IconColor;
            var icon = widget.Icon;
            // The closure captures this icon and style, so Selected switches the emblem between
            // white and its school colour.
            widget.SelectedChanged = on => icon.color = on ? Color.white : style.IconColor;
        }
        else
        {
            if (widget.Icon != null) widget.Icon.gameObject.SetActive(false);
            // Fallback when either the style's emblem or the cell's icon image is missing: the
            // icon is hidden and a centred text label fills the cell.
            widget.Label = Label(go.transform, text, 16, TextAlignmentOptions.Center);
            UIKit.Stretch(widget.Label.rectTransform, 4, 4, 4, 8);
        }
        // The highlighted and selected states show the school's active plate.
        var plate = style?.Active ?? Sprite("Tab_Active");
        // Falls back to the harvested "Tab_Active" sprite when the school has no Active plate.
        // Each sprite swap state is copied out, changed and assigned back so the change reaches
        // the target.
        if (plate != null && widget.Button?.TargetSettings != null)
        {
            foreach (var target in widget.Button.TargetSettings)
            {
                if (target == null || target.Transition != Transition.SpriteSwap) continue;
                var st = target.SpriteState;
                st.highlightedSprite = plate;
                st.selectedSprite = plate;
                target.SpriteState = st;
            }
        }
        widget.OnClick(onClick);
        return widget;
    }

    // A recipe grid cell: the game's recipe prefab with an icon, a name and an optional second line. A
    // compact cell moves the icon to the left and lets the name fill the cell beside it.
    public static Widget RecipeCell( Transform parent, Sprite icon, string name, string sub, Action onClick, bool compact = false )
    {
        var go = Clone(recipe, parent);
        var widget = Wrap(go);
        if ( compact )
        {
            var background = go.transform.Find("IconBackground")?.GetComponent<RectTransform>();
            if (background != null)
            {
                background.sizeDelta = new Vector2(44, 44);
                background.anchoredPosition = new Vector2(8, 0);
            }
            var label = go.transform.Find("ItemName")?.GetComponent<RectTransform>();
            if (label != null)
            {
                label.anchorMin = Vector2.zero;
                label.anchorMax = Vector2.one;
                label.pivot = new Vector2(0, .5f);
                // The name's bottom edge sits at 16 when a second line is shown and at 2
                // otherwise.
                label.offsetMin = new( 60, string.IsNullOrEmpty( sub ) ? 2f : 16 );
                label.offsetMax = new Vector2(-8, -2);
                var text = label.GetComponent<TextMeshProUGUI>();
                if (text != null) text.alignment = TextAlignmentOptions.MidlineLeft;
            }
        }
        widget.Icon = go.transform.Find("IconBackground/ItemIcon")?.GetComponent<UnityEngine.UI.Image>();
        if (widget.Icon != null)
        {
            widget.Icon.sprite = icon;
            // The image is disabled when there is no sprite, so an empty cell does not draw a
            // blank square.
            widget.Icon.enabled = icon != null;
        }
        widget.Label = go.transform.Find("ItemName")?.GetComponent<TextMeshProUGUI>();
        if (widget.Label != null) widget.Label.text = name;
        widget.Sub = go.transform.Find("Duration")?.GetComponent<TextMeshProUGUI>();
        if (widget.Sub != null)
        {
            widget.Sub.text = sub ?? "";
            // The second line is hidden when sub is null or empty.
            widget.Sub.gameObject.SetActive(!string.IsNullOrEmpty(sub));
        }
        widget.OnClick(onClick);
        return widget;
    }

    public static Widget TextCell(Transform parent, string richText, Action onClick)
    {
        // Built on a compact recipe cell with no icon or second line. The icon background is then
        // hidden, and the label spans the cell with 14 and 4 unit margins, a fixed size of 15,
        // wrapping and rich text.
        var widget = RecipeCell(parent, null, richText, null, onClick, true);
        var background = widget.Rect.Find("IconBackground");
        if (background != null) background.gameObject.SetActive(false);
        if (widget.Label != null)
        {
            var rect = widget.Label.rectTransform;
            rect.offsetMin = new(14, 4);
            rect.offsetMax = new(-14, -4);
            widget.Label.enableAutoSizing = false;
            widget.Label.fontSize = 15;
            widget.Label.richText = true;
            widget.Label.enableWordWrapping = true;
            widget.Label.overflowMode = TextOverflowModes.Ellipsis;
        }
        return widget;
    }

    public static Widget Button(Transform parent, string text, Action onClick)
    {
        // A copy of the jewel info button with its text replaced.
        var widget = Wrap(Clone(button, parent));
        if (widget.Label != null) widget.Label.text = text;
        widget.OnClick( onClick );
        return widget;
    }

    public static (RectTransform outer, RectTransform content) Scroll(Transform parent, bool caption = false)
    {
        // Returns the outer rect and the content pane; the pane is null when no content was found.
        var go = Clone(scroll, parent);
        var content = ScrollContent(go.transform);
        var pane = content != null ? content.GetComponent<RectTransform>() : null;
        if (caption && pane != null)
        {
            var gridCells = pane.GetComponent<GridLayoutGroup>();
            // The grid is destroyed immediately because a second layout group cannot be added
            // while it is still on the object. The vertical stack then lets children take the full
            // width and their own heights.
            if (gridCells != null) UnityEngine.Object.DestroyImmediate(gridCells);
            var stack = pane.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.spacing = 8;
            stack.padding = UIKit.Pad(8, 16, 8, 8);
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
        }
        return (go.GetComponent<RectTransform>(), pane);
    }

    // A spell mod row with the tier pearl; chosen rows are bright, the others dimmed, and a click handler
    // makes the row's text a button.
    public static Widget ModRow(Transform parent, string text, int tier, bool chosen, Action onClick)
    {
        // Builds the plain row first, then dims or brightens it.
        var row = ModRow(parent, text, tier);
        if (row.Label != null) row.Label.color = chosen ? new Color(0.9f, 0.9f, 0.9f, 1f) : new Color(0.55f, 0.55f, 0.55f, 1f);
        // The tier pearl is fully opaque on chosen rows and at 0.2 alpha on the others.
        if (row.Icon != null) row.Icon.color = new Color(1, 1, 1, chosen ? 1f : 0.2f);
        if (onClick != null && row.Label != null)
        {
            row.Label.raycastTarget = true;
            // A standard Button is added for the click. Only the label is its target graphic, so
            // only the text tints.
            var hit = row.Rect.gameObject.AddComponent<UnityEngine.UI.Button>();
            hit.targetGraphic = row.Label;
            var colors = hit.colors;
            colors.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            colors.selectedColor = colors.normalColor;
            colors.fadeDuration = 0.05f;
            hit.colors = colors;
            // The button was added before its target graphic was set, so the normal tint is
            // applied to the label here with no fade.
            row.Label.CrossFadeColor(colors.normalColor, 0f, true, true);
            hit.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() => onClick()));
        }
        return row;
    }
    public static Widget ModRow(Transform parent, string text, int tier)
    {
        var go = Clone(modRow, parent);
        var widget = new Widget { Rect = go.GetComponent<RectTransform>() };
        // Uses the stored text path when there is one, otherwise the first text in the clone.
        widget.Label = modRowTextPath != null ? go.transform.Find(modRowTextPath)?.GetComponent<TextMeshProUGUI>() : go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (widget.Label != null)
        {
            widget.Label.text = text;
            widget.Label.richText = true;
        }
        // With no stored tier path, the row has no icon.
        widget.Icon = modRowTierPath != null ? go.transform.Find(modRowTierPath)?.GetComponent<UnityEngine.UI.Image>() : null;
        if (widget.Icon != null)
        {
            var pearl = TierSprite(tier);
            widget.Icon.sprite = pearl;
            // Shown only when a sprite exists and the tier is 0 or more. Tier -1 hides the pearl
            // even though TierSprite would clamp it to the first sprite.
            widget.Icon.gameObject.SetActive(pearl != null && tier >= 0);
        }
        return widget;
    }

    public static UnityEngine.UI.Image Image(Transform parent, string sprite, UnityEngine.UI.Image.Type type = UnityEngine.UI.Image.Type.Sliced, bool raycast = false)
    {
        var rect = UIKit.Rect(sprite, parent);
        var image = rect.gameObject.AddComponent<UnityEngine.UI.Image>();
        image.sprite = Sprite(sprite);
        // Sliced drawing needs a bordered sprite, so an unbordered or missing sprite is drawn
        // Simple whatever type was asked for.
        image.type = image.sprite != null && image.sprite.border != Vector4.zero ? type : UnityEngine.UI.Image.Type.Simple;
        if (UiMaterial != null) image.material = UiMaterial;
        image.raycastTarget = raycast;
        return image;
    }
    public static TextMeshProUGUI Label(Transform parent, string text, float size = 18, TextAlignmentOptions align = TextAlignmentOptions.Left, Color? color = null, bool gold = false)
    {
        // Default colour is light grey. gold chooses the title font and material, and each is
        // applied only if Build found it.
        var l = UIKit.Label(parent, text, size, align, color ?? new Color(0.9f, 0.9f, 0.9f, 1f));
        var font = gold ? TitleFont : TextFont;
        var mat = gold ? TitleMaterial : TextMaterial;
        if (font != null) l.font = font;
        if (mat != null) l.fontSharedMaterial = mat;
        l.richText = true;
        return l;
    }

    /// <summary>
    /// A handle on one cloned piece. Factories fill only the fields their piece has, so any field
    /// may be null.
    /// </summary>
    public sealed class Widget
    {
        public RectTransform Rect;
        public SimpleStunButton Button;
        public TextMeshProUGUI Label;
        public TextMeshProUGUI Sub;
        public UnityEngine.UI.Image Icon;
        public Action<bool> SelectedChanged;
        private bool selected;

        // Selection is forced on the game's button so it keeps its selected look without focus.
        public bool Selected
        {
            get => selected;
            set
            {
                selected = value;
                // SelectedChanged fires before the button check, so widgets without a button still
                // receive it. The forced flags and an instant state transition then apply the
                // look, and a failed transition is only logged.
                SelectedChanged?.Invoke(value);
                if (Button == null) return;
                Button.ForceSelect = value;
                Button.ForceHighlight = value;
                try { Button.DoStateTransition(value ? Selectable.SelectionState.Selected : Selectable.SelectionState.Normal, true); }
                catch (Exception e) { Core.Log.LogWarning($"vanilla ui: state transition: {e.Message}"); }
            }
        }

        public bool Interactable
        {
            // Reads as true when there is no button; setting it then does nothing.
            get => Button == null || Button.interactable;
            set { if (Button != null) Button.interactable = value; }
        }

        public void OnClick(Action action)
        {
            // Listeners are added, not replaced, so two calls run two handlers. A null action or a
            // missing button is ignored.
            if (Button != null && action != null)
                Button.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() => action()));
        }
    }
}
