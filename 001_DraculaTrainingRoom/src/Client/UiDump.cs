/*
 * Writes a plain-text snapshot of a Unity UI hierarchy to a file under the data directory and
 * returns that file's path. Write adds a header from the root canvas and its scaler, then calls
 * Node, which walks the tree depth-first. Node prints one line per transform with its rect
 * geometry, then one indented line per component, and Describe fills in that component's fields. A
 * single node counter is passed by ref through the whole recursion, so maxNodes caps the entire
 * tree rather than each branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DraculaTrainingRoom.Client;

/// <summary>
/// Structural dump of a Canvas subtree. It reads the values at the source
/// instead of guessing from screenshots: RectTransform geometry, Image sprites
/// and colors, TMP fonts and sizes, layout-group params, sprite-to-state bindings.
///
/// Every component goes through TryCast first: the managed wrapper returned by
/// GetComponents is typed as Component, so matching it by managed type would
/// silently print nothing.
/// </summary>
internal static class UiDump
{
    /// <summary>
    /// Dump the subtree under <paramref name="root"/> to data/ui/&lt;name&gt;.txt.
    /// Prelude records the canvas the subtree hangs off, because an anchored rect's
    /// geometry is only meaningful against the CanvasScaler that sizes it.
    /// </summary>
    public static string Write(string name, Transform root, int maxDepth = 40, int maxNodes = 6000)
    {
        var sb = new StringBuilder();
        // GetComponentInParent searches the root object itself as well as its ancestors.
        // rootCanvas then climbs through any nested canvases to the topmost one, which is where
        // the scaler is read from.
        var canvas = root.GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            var c = canvas.rootCanvas;
            sb.AppendLine($"root canvas '{c.name}' mode={c.renderMode} scale={F(c.scaleFactor)} sorting={c.sortingOrder} screen={Screen.width}x{Screen.height}");
            var scaler = c.GetComponent<CanvasScaler>();
            if (scaler != null)
                sb.AppendLine($"  scaler mode={scaler.uiScaleMode} ref={V(scaler.referenceResolution)} match={F(scaler.matchWidthOrHeight)} ppu={F(scaler.referencePixelsPerUnit)}");
        }
        sb.AppendLine($"path {Path(root)}");

        // The counter starts at zero and is shared by reference, so after the walk it holds every
        // visit, including the ones turned away by the node limit.
        var nodes = 0;
        Node(sb, root, 0, maxDepth, maxNodes, ref nodes);

        // CreateDirectory does nothing if the folder already exists, and WriteAllText overwrites
        // an earlier dump that has the same name.
        var dir = System.IO.Path.Combine(Core.DataDir, "ui");
        System.IO.Directory.CreateDirectory(dir);
        var file = System.IO.Path.Combine(dir, name + ".txt");
        System.IO.File.WriteAllText(file, sb.ToString());
        TestHarness.Log($"ui dump {name}: {nodes} nodes");
        return file;
    }

    /// <summary>Full hierarchy path, scene root down to <paramref name="t"/>.</summary>
    public static string Path(Transform t)
    {
        var parts = new List<string>();
        // Follows parent links until null, collecting names from the leaf upward, and Reverse puts
        // them root-first. For example, Canvas > Panel > Button becomes "Canvas/Panel/Button".
        for (var c = t; c != null; c = c.parent) parts.Add(c.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Uses at most two decimals and drops trailing zeros, so 2f gives "2" and 1.256f gives "1.26".
    /// The invariant culture keeps the '.' separator whatever the machine's locale is.
    /// </summary>
    private static string F(float f) => f.ToString("0.##", Inv);
    private static string V(Vector2 v) => $"({F(v.x)},{F(v.y)})";
    /// <summary>
    /// Clamps each channel to 0..1, scales it to 0..255 and writes it as two hex digits in RGBA
    /// order. For example, (1, 0.2, 0, 1) gives 255, 51, 0, 255, which is "#FF3300FF".
    /// </summary>
    private static string C(Color c) => "#" + string.Join("", new[] { c.r, c.g, c.b, c.a }
        .Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255).ToString("X2")));

    private static void Node(StringBuilder sb, Transform t, int depth, int maxDepth, int maxNodes, ref int nodes)
    {
        // The increment happens before the test, so exactly maxNodes nodes are written. Only the
        // first node past the limit writes the marker; every later one, such as a remaining
        // sibling, returns silently.
        if (++nodes > maxNodes)
        {
            if (nodes == maxNodes + 1) sb.AppendLine("... node limit");
            return;
        }

        var pad = new string(' ', depth * 2);
        // activeSelf reflects only this object's own flag, so a child under an inactive parent is
        // not tagged.
        var line = new StringBuilder(pad + "- " + t.name + (t.gameObject.activeSelf ? "" : " [inactive]"));
        // A plain Transform casts to null here, so only RectTransform nodes get geometry on their
        // line.
        var rt = t.TryCast<RectTransform>();
        if (rt != null)
        {
            line.Append($" size={V(rt.rect.size)} amin={V(rt.anchorMin)} amax={V(rt.anchorMax)} piv={V(rt.pivot)} pos={V(rt.anchoredPosition)}");
            // Scale is printed only when it differs from one. Unity's Vector3 inequality is
            // approximate, so tiny drift does not show up.
            if (rt.localScale != Vector3.one) line.Append($" scale=({F(rt.localScale.x)},{F(rt.localScale.y)})");
        }
        sb.AppendLine(line.ToString());

        // Missing scripts come back as null entries and are skipped.
        foreach (var comp in t.GetComponents<Component>())
        {
            if (comp == null) continue;
            var typeName = comp.GetIl2CppType().FullName;
            // The transform data is already on the node line, and a CanvasRenderer carries nothing
            // that Describe prints.
            if (typeName is "UnityEngine.RectTransform" or "UnityEngine.Transform" or "UnityEngine.CanvasRenderer") continue;
            sb.Append(pad).Append("    ").Append(typeName);
            // A property that throws is noted on that component's line, so one bad component
            // cannot abort the whole dump.
            try { Describe(sb, comp); }
            catch (Exception e) { sb.Append($" !{e.GetType().Name}: {e.Message}"); }
            sb.AppendLine();
        }

        // A node at maxDepth still prints itself and its components, but its children are only
        // counted.
        if (depth >= maxDepth)
        {
            if (t.childCount > 0) sb.AppendLine($"{pad}  ... {t.childCount} children");
            return;
        }
        // Children are visited in sibling order, which is UGUI draw order: later siblings render
        // on top.
        for (var i = 0; i < t.childCount; i++) Node(sb, t.GetChild(i), depth + 1, maxDepth, maxNodes, ref nodes);
    }

    private static void Describe(StringBuilder sb, Component c)
    {
        // The enabled flag is checked for every Behaviour. Each branch below returns, so a
        // component is described only by the first type it casts to, and the order of the branches
        // decides which one that is.
        var b = c.TryCast<Behaviour>();
        if (b != null && !b.enabled) sb.Append(" [disabled]");

        var img = c.TryCast<Image>();
        if (img != null)
        {
            var s = img.sprite;
            sb.Append($" sprite={(s == null ? "none" : s.name)}");
            if (s != null)
            {
                sb.Append($" tex={(s.texture == null ? "?" : s.texture.name)} rect={V(s.rect.size)} ppu={F(s.pixelsPerUnit)}");
                if (s.border != Vector4.zero) sb.Append($" border=({F(s.border.x)},{F(s.border.y)},{F(s.border.z)},{F(s.border.w)})");
            }
            sb.Append($" type={img.type} color={C(img.color)}");
            if (img.pixelsPerUnitMultiplier != 1f) sb.Append($" ppuMul={F(img.pixelsPerUnitMultiplier)}");
            // The default UI material is omitted to keep the output short.
            if (img.material != null && img.material.name != "Default UI Material") sb.Append($" mat={img.material.name}");
            if (img.preserveAspect) sb.Append(" aspect");
            if (!img.raycastTarget) sb.Append(" noray");
            return;
        }

        var raw = c.TryCast<RawImage>();
        if (raw != null)
        {
            sb.Append($" tex={(raw.texture == null ? "none" : raw.texture.name)} color={C(raw.color)}");
            return;
        }

        var tmp = c.TryCast<TextMeshProUGUI>();
        if (tmp != null)
        {
            // Newlines are escaped and the text is cut at 80 characters so each component stays on
            // one line.
            var text = (tmp.text ?? "").Replace("\n", "\\n");
            if (text.Length > 80) text = text[..80] + "...";
            sb.Append($" '{text}' font={(tmp.font == null ? "?" : tmp.font.name)} size={F(tmp.fontSize)}{(tmp.enableAutoSizing ? $" auto {F(tmp.fontSizeMin)}-{F(tmp.fontSizeMax)}" : "")} color={C(tmp.color)} align={tmp.alignment} style={tmp.fontStyle}");
            if (tmp.characterSpacing != 0) sb.Append($" spacing={F(tmp.characterSpacing)}");
            if (tmp.fontSharedMaterial != null) sb.Append($" mat={tmp.fontSharedMaterial.name}");
            return;
        }

        var grid = c.TryCast<GridLayoutGroup>();
        if (grid != null)
        {
            sb.Append($" cell={V(grid.cellSize)} spacing={V(grid.spacing)} pad=({grid.padding.left},{grid.padding.right},{grid.padding.top},{grid.padding.bottom}) constraint={grid.constraint}/{grid.constraintCount} align={grid.childAlignment}");
            return;
        }
        // This covers both horizontal and vertical layout groups. GridLayoutGroup is handled
        // separately above.
        var hl = c.TryCast<HorizontalOrVerticalLayoutGroup>();
        if (hl != null)
        {
            sb.Append($" spacing={F(hl.spacing)} pad=({hl.padding.left},{hl.padding.right},{hl.padding.top},{hl.padding.bottom}) align={hl.childAlignment} control=({hl.childControlWidth},{hl.childControlHeight}) expand=({hl.childForceExpandWidth},{hl.childForceExpandHeight})");
            return;
        }
        var le = c.TryCast<LayoutElement>();
        if (le != null)
        {
            sb.Append($" min={V(new Vector2(le.minWidth, le.minHeight))} pref={V(new Vector2(le.preferredWidth, le.preferredHeight))} flex={V(new Vector2(le.flexibleWidth, le.flexibleHeight))}{(le.ignoreLayout ? " ignore" : "")}");
            return;
        }
        var csf = c.TryCast<ContentSizeFitter>();
        if (csf != null)
        {
            sb.Append($" h={csf.horizontalFit} v={csf.verticalFit}");
            return;
        }
        var cg = c.TryCast<CanvasGroup>();
        if (cg != null)
        {
            sb.Append($" alpha={F(cg.alpha)} interactable={cg.interactable} blocks={cg.blocksRaycasts}");
            return;
        }
        var canvas = c.TryCast<Canvas>();
        if (canvas != null)
        {
            sb.Append($" override={canvas.overrideSorting} sorting={canvas.sortingOrder}");
            return;
        }
        var stun = c.TryCast<SimpleStunSelectable>();
        // A SimpleStunSelectable with no TargetSettings falls through to the checks that follow.
        if (stun != null && stun.TargetSettings != null)
        {
            sb.Append($" interactable={stun.interactable}");
            // Each target setting adds its own "|"-separated segment listing its transition and
            // the graphics it drives.
            foreach (var ts in stun.TargetSettings)
            {
                if (ts == null) continue;
                var targets = new List<string>();
                if (ts.GraphicTargets != null)
                    foreach (var g in ts.GraphicTargets) targets.Add(g == null ? "null" : g.name);
                sb.Append($" | {(ts.Enabled ? "" : "off ")}{ts.Transition} [{string.Join(",", targets)}]");
                if (ts.Transition == Transition.ColorTint)
                {
                    var cb = ts.Colors;
                    sb.Append($" normal={C(cb.normalColor)} hl={C(cb.highlightedColor)} pressed={C(cb.pressedColor)} selected={C(cb.selectedColor)} disabled={C(cb.disabledColor)} fade={F(cb.fadeDuration)}");
                }
                else if (ts.Transition == Transition.SpriteSwap)
                {
                    var ss = ts.SpriteState;
                    // Sprites that are not set print as empty values.
                    sb.Append($" hl={ss.highlightedSprite?.name} pressed={ss.pressedSprite?.name} selected={ss.selectedSprite?.name} disabled={ss.disabledSprite?.name}");
                }
                else if (ts.Transition == Transition.FontSwap)
                {
                    var fs = ts.FontState;
                    sb.Append($" normal={fs.normalFont?.name} hl={fs.highlightedFont?.name} selected={fs.selectedFont?.name}");
                }
            }
            return;
        }
        // This matches any remaining Selectable, such as a Button or a Toggle.
        var sel = c.TryCast<Selectable>();
        if (sel != null)
        {
            sb.Append($" transition={sel.transition}");
            if (sel.transition == Selectable.Transition.SpriteSwap)
            {
                var ss = sel.spriteState;
                sb.Append($" hl={ss.highlightedSprite?.name} pressed={ss.pressedSprite?.name} selected={ss.selectedSprite?.name} disabled={ss.disabledSprite?.name}");
            }
            else if (sel.transition == Selectable.Transition.ColorTint)
            {
                var cb = sel.colors;
                sb.Append($" normal={C(cb.normalColor)} hl={C(cb.highlightedColor)} pressed={C(cb.pressedColor)} selected={C(cb.selectedColor)} mul={F(cb.colorMultiplier)}");
            }
            return;
        }

        // Outline derives from Shadow, so outlines are printed by this branch too.
        var shadow = c.TryCast<Shadow>();
        if (shadow != null)
        {
            sb.Append($" color={C(shadow.effectColor)} dist={V(shadow.effectDistance)}");
            return;
        }

        var loc = c.TryCast<LocalizedText>();
        if (loc != null)
        {
            // Reading the key is guarded and any failure is swallowed, which leaves only the type
            // name on the line. As the last branch, it needs no return.
            try { sb.Append($" key={loc.LocalizationKey}"); } catch { }
        }
    }
}
