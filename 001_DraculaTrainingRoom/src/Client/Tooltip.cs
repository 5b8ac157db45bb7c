using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.Shared;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using ProjectM.Camera;


namespace DraculaTrainingRoom.Client;

/// <summary>
/// Hover tooltips for the overlay: item tooltips through the game's own
/// tooltip prefab, and a plain text panel for everything else.
/// </summary>
internal static class Tooltip
{
    // --- util ---------------------------------------------------------------

    private static Transform host;

    /// <summary>The vanilla item tooltip, reused: it knows everything a weapon or chest item tooltip needs.</summary>
    private static FakeTooltip itemTip;
    private static bool itemTipFailed;

    /// <summary>Plain text panel, the fallback for everything that is not an item.</summary>
    private static RectTransform panel;
    private static TextMeshProUGUI panelTitle;
    private static TextMeshProUGUI panelBody;

    private static Entry shown;
    private static bool running;

    /// <summary>Hovering is ignored until this time, so a tooltip shown on purpose stays up.</summary>
    public static float ForcedUntil;

    /// <summary>The parent canvas every tooltip hangs off.</summary>
    public static Transform HostTransform => host;

    /// <summary>
    /// Shows the tooltip registered for a target without a hover and keeps it
    /// up for the given seconds. Returns false when the target has no tooltip.
    /// </summary>
    public static bool ShowFor(RectTransform target, float seconds = 3f)
    {
        // The tooltip is shown even if its target is inactive or off screen; the first registered
        // entry for the target is used.
        foreach (Entry e in entries) if (e.Target == target) { Show(e); ForcedUntil = Time.realtimeSinceStartup + seconds; return true; }
        return false;
    }

    /// <summary>Every active tooltip target with whether it shows an item.</summary>
    public static List<(RectTransform Target, bool Item)> Targets()
    {
        List<(RectTransform, bool)> list = new();
        // An entry with a nonzero item id counts as an item even though it may be shown as text.
        foreach (Entry e in entries) if (e.Target != null && e.Target.gameObject.activeInHierarchy) list.Add((e.Target, e.ItemGuid != 0));
        return list;
    }

    private static readonly List<Entry> entries = new();
    public static string LastShown { get; private set; } = "";
    public static bool ItemTooltipVisible => itemTip != null && itemTip.gameObject.activeInHierarchy;

    /// <summary>Placement diagnostics for the item tooltip.</summary>
    public static string ItemTooltipDebug()
    {
        if (itemTip == null) return "none";
        StringBuilder sb = new();
        void Describe(Transform t, int depth)
        {
            // Only two levels below the tooltip and at most six children per level are described,
            // to keep the line short.
            if (depth > 2) return;
            RectTransform r = t as RectTransform ?? t.GetComponent<RectTransform>();
            CanvasGroup cg = t.GetComponent<CanvasGroup>();
            Canvas cv = t.GetComponent<Canvas>();
            sb.Append($"[{new string('-', depth)}{t.name} active={t.gameObject.activeSelf} pos={t.position} scale={t.lossyScale}" +
                $"{(r != null ? $" rect={r.rect}" : "")}{(cg != null ? $" alpha={cg.alpha}" : "")}{(cv != null ? $" canvas(override={cv.overrideSorting} order={cv.sortingOrder} layer={cv.sortingLayerName})" : "")}] ");
            for (int i = 0; i < t.childCount && i < 6; i++) Describe(t.GetChild(i), depth + 1);
        }
        Describe(itemTip.transform, 0);
        return sb.ToString();
    }

    public static bool TextTooltipVisible => panel != null && panel.gameObject.activeSelf;
    public static string TextShown => panel == null ? "" : $"{panelTitle.text} | {panelBody.text}";

    // --- registration -------------------------------------------------------

    public static void Attach(Transform canvas)
    {
        host = canvas;
        // The poll loop is started only once; attaching again only moves the host.
        if (!running) { running = true; Scheduler.Start(Poll(), "tooltips"); }
    }

    public static void Item(RectTransform target, int itemGuid)
        => entries.Add(new Entry { Target = target, ItemGuid = itemGuid });

    public static void Text(RectTransform target, System.Func<(string title, string body)> text)
        => entries.Add(new Entry { Target = target, Text = text });

    public static void Text(RectTransform target, string title, string body)
        => Text(target, () => (title, body));

    public static void Prune()
    {
        // Entries are also removed during polling; this removes them all at once and hides a
        // tooltip whose target was destroyed.
        entries.RemoveAll(e => e.Target == null);
        if (shown != null && shown.Target == null) Hide();
    }

    // --- hover loop ----------------------------------------------------------

    private static Vector2 MousePosition()
    {
        try { Mouse m = Mouse.current; if (m != null) return m.position.ReadValue(); } catch { }
        // Negative infinity lies inside no rectangle, so without a mouse nothing counts as hovered
        // and the shown tooltip is hidden.
        return new Vector2(float.NegativeInfinity, float.NegativeInfinity);
    }

    private static IEnumerator Poll()
    {
        while (true)
        {
            yield return null;
            try
            {
                PlaceItemTip();
                // Placement runs before the host check so a tooltip already shown keeps being
                // re-placed on the frames after layout, even while hover detection is paused.
                if (host == null || !host.gameObject.activeInHierarchy) continue;
                // While a tooltip forced by ShowFor is up, hovering neither replaces nor hides it.
                if (ForcedUntil > Time.realtimeSinceStartup) continue;

                Vector2 mouse = MousePosition();
                Entry hit = null;
                // The list is walked from the end so RemoveAt does not shift entries still to be
                // visited. It also means the most recently registered target wins where targets
                // overlap.
                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    Entry e = entries[i];
                    if (e.Target == null) { entries.RemoveAt(i); continue; }
                    if (!e.Target.gameObject.activeInHierarchy) continue;
                    if (RectTransformUtility.RectangleContainsScreenPoint(e.Target, mouse))
                    {
                        hit = e;
                        break;
                    }
                }

                if (hit != shown)
                {
                    if (hit == null) Hide(); else Show(hit);
                }
            }
            catch (Exception e) { Core.Log.LogWarning($"tooltip: {e.Message}"); }
        }
    }

    private static void Show(Entry e)
    {
        // Hide also clears itemRight, so a text tooltip never leaves the item tooltip being
        // re-placed over a stale target.
        Hide();
        shown = e;

        // Both tooltips anchor off the hovered tile's top corners: to its
        // right, or to its left when there is no room on the right.
        Il2CppStructArray<Vector3> corners = new(4);
        e.Target.GetWorldCorners(corners);
        Vector3 right = corners[2];   // top right
        Vector3 left = corners[1];    // top left

        // When the item tooltip cannot be drawn or reports the item as unknown, the entry falls
        // through to the text panel.
        if (e.ItemGuid != 0 && ShowItem(e.ItemGuid, right, left)) return;

        if (e.Text != null)
        {
            (string title, string body) = e.Text();
            ShowText(title, body, right, left);
        }
        else if (e.ItemGuid != 0)
        {
            ShowText(Catalog.ItemName(e.ItemGuid), Catalog.ItemDescription(e.ItemGuid), right, left);
        }
    }

    public static void Hide()
    {
        shown = null;
        itemRight = null;
        if (panel != null) panel.gameObject.SetActive(false);
        // Before our tooltip has ever shown, the prefab has no canvas yet and
        // its DisableTooltip insists on one to read the WindowManager through.
        try { if (itemTip != null) itemTip.DisableTooltip(); } catch { }
    }

    // --- item tooltip ---------------------------------------------------------

    // The item tooltip holds game references (its transform hierarchy among
    // them) that go dead when a level loads, so every read of one must answer
    // for the CURRENT session. The tooltip is rebuilt instead of reused.
    private static int session = -1;

    private static void CheckSession()
    {
        // Nothing is reset while there is no client world; a session change seen here destroys the
        // tooltip that was built against the old world.
        if (Core.ClientWorld == null || session == Core.Session) return;
        session = Core.Session;
        if (itemTip != null) UnityEngine.Object.Destroy(itemTip.gameObject);
        itemTip = null;
        itemTipFailed = false;
        // Everything read out of the last session's world is dead with it.
        capsQuery = default;
        statLogs = 0;
        setNames.Clear();
    }

    private static bool EnsureItemTip()
    {
        CheckSession();
        if (itemTip != null) return true;
        if (itemTipFailed || host == null) return false;
        try
        {
            var sample = UnityEngine.Object.FindObjectsOfType<FakeTooltip>(true);
            FakeTooltip original = null;
            foreach (var t in sample)
                if (t.ItemStats != null && t.TooltipHeader != null) { original = t; break; }
            // No usable template yet is not taken as a failure, so a later call tries again; only
            // an exception marks the item tooltip as failed for the session.
            if (original == null) return false;

            // Instantiated under our canvas, never under the game's, so it is
            // only ever ours to destroy. The copy is not used as an additional
            // tooltip: we parent and place it ourselves.
            GameObject go = UnityEngine.Object.Instantiate(original.gameObject, host, false);
            go.name = "MirrorItemTooltip";
            itemTip = go.GetComponent<FakeTooltip>();
            itemTip.UseAdditionalTooltip = false;
            var chat = Core.ClientWorld.GetExistingSystemManaged<ClientChatSystem>();
            itemTip.InitializeTooltip(chat, default(AdditionalTooltipSetting));
            // The copy starts hidden and is shown only through SetTooltip.
            itemTip.DisableTooltip();
            Core.Log.LogInfo("tooltip: item tooltip ready");
            return true;
        }
        catch (Exception e)
        {
            itemTipFailed = true;
            Core.Log.LogWarning($"tooltip: no item tooltip, text tooltips instead ({e.Message})");
            return false;
        }
    }

    /// <summary>Fills the item tooltip for an item as seen by the local character.</summary>
    private static bool SetItemTooltip(int guid, Vector3 position)
        => itemTip.SetTooltip(position, new PrefabGUID(guid), new Il2CppSystem.Nullable_Unboxed<Entity>(Core.LocalCharacter), default,
            null, null, null, null, null, default, false, default,
            new Il2CppSystem.Nullable_Unboxed<Entity>(Core.LocalUser), false, new Il2CppSystem.Nullable<ExtraItemInfo>(),
            false, false, false, 1f, false);

    /// <summary>The piece's set name, learned from the game's own tooltip text ("Chest Armor Set (15/15)").</summary>
    private static readonly Dictionary<int, string> setNames = new();
    private static readonly Regex SetHeader = new(@"^(.+?)\s*\(\d+\s*/\s*\d+\)\s*$");

    /// <summary>
    /// The set name of a piece of gear, read once from a tooltip of our own,
    /// drawn off screen, and cached per session. Null when there is none.
    /// </summary>
    public static string SetName(int pieceGuid)
    {
        if (setNames.TryGetValue(pieceGuid, out string cached)) return cached;
        if (!EnsureItemTip()) return null;
        string name = null;
        try
        {
            // Drawn far off screen, so reading the set name never flashes a tooltip in front of
            // the player.
            SetItemTooltip(pieceGuid, new Vector3(-10000, -10000, 0));
            // The tooltip's set section: the line that ends in "(n/m)" names the set.
            if (itemTip.SetItems != null)
                foreach (LocalizedText text in itemTip.SetItems.GetComponentsInChildren<LocalizedText>(true))
                {
                    // Rich text tags are stripped first, otherwise colour markup around the count
                    // would stop the "(n/m)" pattern from matching at the end of the line.
                    string s = Regex.Replace(text.GetText() ?? "", "<[^>]+>", "").Trim();
                    Match m = SetHeader.Match(s);
                    if (m.Success) { name = m.Groups[1].Value; break; }
                }
            itemTip.DisableTooltip();
        }
        catch (Exception e) { Core.Log.LogWarning($"tooltip: set name {pieceGuid}: {e.Message}"); }
        // A null result is cached as well, so a piece without a set, or a failed read, is not
        // drawn again until the session changes.
        setNames[pieceGuid] = name;
        return name;
    }

    private static bool ShowItem(int guid, Vector3 position, Vector3 left)
    {
        // An item the client world does not know has no tooltip to draw; the
        // plain text one is the better view of it.
        if (!EnsureItemTip()) return false;
        try
        {
            itemTip.transform.SetAsLastSibling();
            bool known = SetItemTooltip(guid, position);
            LastShown = $"item {Catalog.ItemName(guid)}";

            // The prefab still carries the inventory screen's leftovers: the
            // equipped mark ("You have this item equipped") at its top, and the
            // gear level box. A hover tooltip is about an item, not about us.
            if (itemTip.CurrentlyEquipped != null) itemTip.CurrentlyEquipped.gameObject.SetActive(false);
            if (itemTip.GearlevelFrame != null) itemTip.GearlevelFrame.SetActive(false);

            // Over our overlay, so the view's tiles and dialogs never sit on top of it.
            Canvas canvas = itemTip.GetComponent<Canvas>();
            // A fixed high sorting order that overrides the parent canvas keeps the copy above the
            // overlay's own elements.
            if (canvas != null) { canvas.overrideSorting = true; canvas.sortingOrder = 30010; }

            itemRight = position;
            itemLeft = left;
            PlaceItemTip();
            // The result of SetTooltip is passed back so an item the tooltip does not know falls
            // back to the text panel in Show, with the item tooltip hidden.
            if (!known) itemTip.DisableTooltip();
            return known;
        }
        catch (Exception e) { Core.Log.LogWarning($"tooltip: item {guid}: {e.Message}"); return false; }
    }

    /// <summary>
    /// Positions the item tooltip beside the hovered tile. Its extent is its
    /// own content — which exists only once it is laid out, hence the
    /// frame after it shows.
    /// </summary>
    private static void PlaceItemTip()
    {
        if (itemTip == null || itemRight == null || !itemTip.gameObject.activeInHierarchy) return;

        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        Il2CppStructArray<Vector3> corners = new(4);
        foreach (RectTransform r in itemTip.GetComponentsInChildren<RectTransform>(false))
        {
            // Children of one pixel or less are skipped so empty placeholders and zero-size
            // holders do not stretch the measured box; only real content counts toward the extent.
            if (r.rect.width <= 1f || r.rect.height <= 1f) continue;
            r.GetWorldCorners(corners);
            for (int i = 0; i < 4; i++)
            {
                minX = Mathf.Min(minX, corners[i].x); maxX = Mathf.Max(maxX, corners[i].x);
                minY = Mathf.Min(minY, corners[i].y); maxY = Mathf.Max(maxY, corners[i].y);
            }
        }
        // Nothing measurable was found, so min stays at float.MaxValue and max at float.MinValue,
        // and moving now would send the tooltip off by infinities.
        if (minX > maxX) return; // layout not there yet; the next frame has it

        float width = maxX - minX, height = maxY - minY;
        float x = itemRight.Value.x + 8f;
        // With a tile whose right edge is at x 1800, a 300 wide tooltip on a 1920 wide screen
        // would end at 2108, so it flips to the tile's left edge less 8 and the width.
        if (x + width > Screen.width) x = itemLeft.Value.x - 8f - width;
        // The top edge is clamped between the tooltip's height and the screen top so its bottom
        // never drops below zero. Min with the screen height keeps the range valid when the
        // tooltip is taller than the screen, and it then hangs from the top.
        float y = Mathf.Clamp(itemRight.Value.y, Mathf.Min(height, Screen.height), Screen.height);
        // The shift moves the whole tooltip by the offset between its measured top-left corner and
        // the target, so the prefab's own pivot and anchors never have to be known. For example,
        // content whose top left sits at (100, 900) with a target of (508, 700) moves by (408,
        // -200).
        itemTip.transform.position += new Vector3(x - minX, y - maxY, 0);
    }
    private static Vector3? itemRight, itemLeft;

    // --- text panel ---------------------------------------------------------

    private static void EnsurePanel()
    {
        if (panel != null) return;

        panel = UIKit.Column(host, 6f, 12);
        panel.name = "MirrorTextTooltip";
        panel.pivot = new Vector2(0, 1);
        panel.anchorMin = panel.anchorMax = new Vector2(0, 0);
        panel.sizeDelta = new Vector2(440, 0);
        UIKit.Image(panel, new Color(0.06f, 0.04f, 0.05f, 0.97f), false);
        var outline = panel.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(0.55f, 0.07f, 0.09f, 1f);
        outline.effectDistance = new Vector2(2, -2);
        panel.GetComponent<VerticalLayoutGroup>().childForceExpandWidth = true;
        panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        panelTitle = UIKit.Label(panel, "", 20, TextAlignmentOptions.TopLeft, UIKit.Gold);
        panelTitle.overflowMode = TextOverflowModes.Overflow;
        panelBody = UIKit.Label(panel, "", 17, TextAlignmentOptions.TopLeft);
        panelBody.overflowMode = TextOverflowModes.Overflow;
        panelBody.richText = true;
    }

    private static void ShowText(string title, string body, Vector3 right, Vector3 left)
    {
        EnsurePanel();
        panelTitle.text = title ?? "";
        panelTitle.gameObject.SetActive(!string.IsNullOrEmpty(title));
        panelBody.text = body ?? "";
        panelBody.gameObject.SetActive(!string.IsNullOrEmpty(body));
        panel.gameObject.SetActive(true);
        panel.SetAsLastSibling();

        // The content size fitter only resizes on the next layout pass, so the rebuild is forced
        // here; without it the measured rect would be the previous text's size and placement would
        // be off by one frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        // The rect is in the panel's local units, while the positions compared against it are in
        // screen units; the x scale is used for both axes, so the canvas is taken to scale
        // uniformly.
        float scale = panel.lossyScale.x;
        float width = panel.rect.width * scale, height = panel.rect.height * scale;

        float x = right.x + 8f;
        if (x + width > Screen.width) x = left.x - 8f - width;
        // Unlike the item tooltip, the lower bound is the height itself. A panel taller than the
        // screen gives a lower bound above the upper one, and Mathf.Clamp then settles on the
        // height.
        float y = Mathf.Clamp(right.y, height, Screen.height);
        panel.position = new Vector3(x, y, 0);
        LastShown = $"text {title}";
    }

    // --- description text ------------------------------------------------------

    /// <summary>The built description of a stat mod at a power, rich text and all, exactly as the game composes it.</summary>
    public static unsafe string ModDescription(int modGuid, float power)
    {
        try
        {
            var blobs = Core.ClientWorld.GetExistingSystemManaged<SpellModCollectionSystem_UI>().SpellModCollection.SpellModBlobs;
            if (!blobs.TryGetValue(new PrefabGUID(modGuid), out BlobAssetReference<SpellModBlob_UI> blob) || !blob.IsCreated) return null;
            CurveCollection curves = Core.ClientWorld.GetExistingSystemManaged<CurveCollectionSystem>().CurveCollection;
            // The blob is read by reference in place rather than copied, and it is valid only
            // while the blob asset lives.
            ref SpellModBlob_UI mod = ref System.Runtime.CompilerServices.Unsafe.AsRef<SpellModBlob_UI>(blob.GetUnsafePtr());
            string built = mod.GetBuiltDescription(ref curves, power, default, default).Text;

            // A mod without a description of its own is shown as its stat line.
            return string.IsNullOrWhiteSpace(built) ? StatModText(ref mod, ref curves, power, modGuid) : built;
        }
        catch (Exception e) { Core.Log.LogWarning($"tooltip: mod {modGuid}: {e.Message}"); return null; }
    }

    /// <summary>
    /// The world's own vampire attribute caps, which the game evaluates stat
    /// mods against. Looked up once per session.
    /// </summary>
    private static bool TryCaps(out VampireAttributeCaps caps)
    {
        caps = default;
        try
        {
            CheckSession();
            var em = Core.EntityManager;
            if (capsQuery == default) capsQuery = em.CreateEntityQuery(ComponentType.ReadOnly<VampireAttributeCaps>());
            var entities = capsQuery.ToEntityArray(Allocator.Temp);
            bool found = false;
            foreach (Entity entity in entities)
            {
                caps = em.GetComponentData<VampireAttributeCaps>(entity);
                // Entities whose caps blob is not created are skipped; the first entity with a
                // live blob is used.
                if (caps.Caps.IsCreated) { found = true; break; }
            }
            entities.Dispose();
            // The counter caps the warnings at two per session, so a world without caps does not
            // flood the log on every hover.
            if (!found) { if (statLogs++ < 2) Core.Log.LogWarning("tooltip: no vampire attribute caps in the client world"); }
            return found;
        }
        catch (Exception e) { if (statLogs++ < 2) Core.Log.LogWarning($"tooltip: caps: {e.Message}"); return false; }
    }

    /// <summary>
    /// What one stat mod adds, as a line of rich text: "+31.4% Critical Rate",
    /// read off the same curves and attribute caps the game itself uses.
    /// </summary>
    private static unsafe string StatModText(ref SpellModBlob_UI mod, ref CurveCollection curves, float power, int modGuid)
    {
        // Only the first value of the mod is shown; a mod without values or whose first value is
        // not a stat mod has no line.
        if (mod.Values.Length == 0) return null;
        ref SpellModBlobValue value = ref mod.Values[0];
        StatModValue stat;
        if (!value.TryGetStatMod(out stat)) return null;
        if (!TryCaps(out VampireAttributeCaps caps)) return null;
        float result = stat.Evaluate(ref caps, ref curves, power);

        // How the game displays the value: as a percentage when it says so,
        // at its own number of decimals, at least one.
        bool percent = false;
        int decimals = 1;
        if (mod.UIValues.Length > 0)
        {
            ref SpellModBlobValue_UI ui = ref mod.UIValues[0];
            percent = ui.DisplayFormat == SpellModBlobValue_UI.ValueNumericFormat.Percentage100;
            // The game's decimal count is limited to 0 to 2, and formatting below uses at least 1.
            decimals = Math.Clamp(ui.DisplayDecimals, 0, 2);
        }
        float shown = percent ? result * 100f : result;
        string statName = Catalog.ModNames.TryGetValue(modGuid, out string n) ? n : stat.StatType.ToString();
        string number = shown.ToString("F" + Math.Max(decimals, 1));
        // Trailing zeros and then a bare separator are dropped, so "12.0" becomes "12" and "12.30"
        // becomes "12.3", while "12.5" is left as it is.
        if (number.EndsWith("0") && (number.Contains('.') || number.Contains(','))) number = number.TrimEnd('0').TrimEnd('.', ',');
        // The plus sign is added for zero and positive values only; negative numbers already carry
        // their minus.
        return $"<color=#E6E6E6>{(shown >= 0 ? "+" : "")}{number}{(percent ? "%" : "")}</color> {statName}";
    }

    // --- ability text ---------------------------------------------------------

    /// <summary>What an ability is, straight out of the game's managed data.</summary>
    public static (string title, string detail) AbilityText(int abilityGuid)
    {
        try
        {
            var world = Core.ClientWorld;
            ManagedAbilityGroupData group = world.GetExistingSystemManaged<ManagedDataSystem>()
                .ManagedDataRegistry.GetOrDefault<ManagedAbilityGroupData>(new PrefabGUID(abilityGuid), null);
            if (group == null) return (null, null);

            PrefabCollectionSystem prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
            string description = null;
            // The description is built against the ability's prefab entity, so without one the
            // name is still returned with no description.
            if (prefabs._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(abilityGuid), out Entity prefab))
                description = group.Description.Build(Core.EntityManager, prefab).Text;

            return (Localization.Get(group.Name, false), description);
        }
        catch (Exception e) { Core.Log.LogWarning($"tooltip: ability {abilityGuid}: {e.Message}"); return (null, null); }
    }

    private static int statLogs;
    private static EntityQuery capsQuery;

    private sealed class Entry
    {
        public RectTransform Target;
        public int ItemGuid;
        public System.Func<(string title, string body)> Text;
    }
}
