/*
 * Builds Unity uGUI widgets from code: a shared colour palette, a TextMeshPro font taken from an
 * existing label, RectTransform placement helpers, row, column and scroll containers, clickable
 * chips, a threshold bar and a numeric stepper. Call EnsureFont before building anything, because
 * Label copies Font only when it is non-null, and every chip and stepper label goes through Label.
 * Chip colours come from Paint, which runs through ChipButton.Selected. Stepper combines Row,
 * Label and Chip, and keeps no value of its own: it reads and writes through the caller's get and
 * set delegates.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DraculaTrainingRoom.Client
{
    // Tiny immediate-mode UI toolkit over the game's own TMP font.
    internal static class UIKit
    {
        /// <summary>
        /// Paint draws from the chip, hover, selected and unavailable colours, Label uses Text
        /// unless given a colour, and Bar lights reached marks in Gold and leaves the rest Dim.
        /// </summary>
        public static readonly Color Background = new Color(0.05f, 0.03f, 0.04f, 1f);
        public static readonly Color Panel = new Color(0.11f, 0.08f, 0.09f, 1f);
        public static readonly Color ChipColor = new Color(0.18f, 0.14f, 0.15f, 1f);
        public static readonly Color ChipHover = new Color(0.28f, 0.20f, 0.21f, 1f);
        public static readonly Color Selected = new Color(0.55f, 0.07f, 0.09f, 1f);
        public static readonly Color Text = new Color(0.92f, 0.88f, 0.84f, 1f);
        public static readonly Color Dim = new Color(0.62f, 0.58f, 0.55f, 1f);
        public static readonly Color Gold = new Color(0.86f, 0.68f, 0.36f, 1f);
        public static readonly Color Unavailable = new Color(0.08f, 0.06f, 0.07f, 1f);

        /// <summary>
        /// Null until EnsureFont finds a donor label. While it is null, new labels keep
        /// TextMeshPro's default font.
        /// </summary>
        public static TMP_FontAsset Font;

        // Harvests the font from a real in-game label once and keeps it static.
        public static void EnsureFont(GameObject root = null)
        {
            // Once a font is found, later calls return at once. If no donor was found, the next
            // call searches again.
            if (Font != null) return;
            // The true argument also searches inactive children, so a hidden label under root can
            // still supply the font.
            TMP_Text donor = root != null ? root.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            if (donor == null) donor = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
            if (donor != null) Font = donor.font;
        }

        public static RectOffset Pad(int left, int right, int top, int bottom)
            => new RectOffset { left = left, right = right, top = top, bottom = bottom };

        public static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.layer = 5; // UI
            RectTransform rt = go.AddComponent<RectTransform>();
            // Passing false for worldPositionStays keeps the new rect's local values relative to
            // its parent rather than keeping its world position.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// The arguments are insets from each edge. offsetMax is measured from the top-right
        /// corner, so right and top are negated: Stretch(6, 2, 6, 2) leaves 6 units left and right
        /// and 2 top and bottom.
        /// </summary>
        public static RectTransform Stretch(this RectTransform rt, float left = 0, float top = 0, float right = 0, float bottom = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        public static RectTransform Place(this RectTransform rt, float ax, float ay, float x, float y, float w, float h)
        {
            // Anchor and pivot share one point, so x and y offset that corner or edge of the rect.
            // For example, ax=1 and ay=0 position the rect by its bottom-right corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        public static Image Image(RectTransform rt, Color color, bool raycast = true)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        public static TextMeshProUGUI Label(Transform parent, string text, float size = 20f,
            TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, Color? color = null)
        {
            RectTransform rt = Rect("Label", parent);
            TextMeshProUGUI tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null) tmp.font = Font;
            tmp.fontSize = size;
            tmp.color = color ?? Text;
            tmp.alignment = align;
            tmp.enableWordWrapping = true;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            // Labels are decorative — never block input.
            tmp.raycastTarget = false;
            tmp.text = text;
            return tmp;
        }

        /// <summary>
        /// Unavailable overrides selected. A selected button keeps the Selected colour on hover, so
        /// hovering never hides the selection. selectedColor copies normalColor, so keyboard or
        /// click focus adds no separate tint.
        /// </summary>
        public static void Paint(Button b, bool selected, bool available = true)
        {
            ColorBlock cb = b.colors;
            cb.normalColor = available
                ? (selected ? Selected : ChipColor)
                : Unavailable;
            cb.highlightedColor = available
                ? (selected ? Selected : ChipHover)
                : Unavailable;
            cb.selectedColor = cb.normalColor;
            cb.pressedColor = available ? Selected : Unavailable;
            b.colors = cb;
            // A zero-duration cross-fade applies the new normal colour at once instead of fading
            // to it.
            if (b.targetGraphic != null) b.targetGraphic.CrossFadeColor(cb.normalColor, 0f, true, true);
        }

        public sealed class ChipButton
        {
            public Button Button;
            public Image Back;
            public TextMeshProUGUI Text;
            public RectTransform Rect;
            /// <summary>
            /// Paint is called without the available argument, so setting Selected always paints
            /// the chip as available.
            /// </summary>
            public bool Selected { get => selected; set { selected = value; Paint(Button, value); } }
            private bool selected;
        }

        /// <summary>
        /// Iterates backwards because children are removed by index. Destroy only takes effect at
        /// the end of the frame, so each child is deactivated first to stop it drawing and to drop
        /// it from layout groups now. A child equal to keep is left untouched.
        /// </summary>
        public static void DestroyChildren(Transform t, Transform keep = null)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform child = t.GetChild(i);
                if (child == keep) continue;
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        // Track with captioned thresholds on it. Each entry is (fraction 0..1, caption).
        // The fill renders "the amount committed"; markers light up once reached.
        public static RectTransform Bar(Transform parent, float fill, (float At, string Caption)[] marks, float height = 14f)
        {
            RectTransform outer = Rect("Bar", parent);
            // The extra 22 units above the track hold the caption row, since the track is anchored
            // to the bottom edge and captions hang from the top.
            Height(outer, height + 22f);
            RectTransform track = Rect("Track", outer);
            track.anchorMin = new Vector2(0, 0);
            track.anchorMax = new Vector2(1, 0);
            track.pivot = new Vector2(0.5f, 0f);
            track.anchoredPosition = Vector2.zero;
            track.sizeDelta = new Vector2(0, height);
            Image(track, new Color(0.25f, 0.05f, 0.06f, 1f), false);

            RectTransform fillRt = Rect("Fill", track);
            fillRt.anchorMin = Vector2.zero;
            // The fill's right anchor is the clamped fraction, so fill 0.4 covers 40% of the
            // track. Marks are compared against the unclamped fill.
            fillRt.anchorMax = new Vector2(Mathf.Clamp01(fill), 1f);
            fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            Image(fillRt, new Color(0.7f, 0.08f, 0.1f, 1f), false);

            foreach ((float at, string caption) in marks)
            {
                TextMeshProUGUI label = Label(outer, caption, 16f, TextAlignmentOptions.Center,
                    at <= fill + 0.0001f ? Gold : Dim);
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(at, 1f);
                // Captions at or past 0.99 hang from their right edge and those at or below 0.01
                // from their left, so the 40-unit caption stays inside the bar. Captions in
                // between are centred on their mark.
                label.rectTransform.pivot = new Vector2(at >= 0.99f ? 1f : (at <= 0.01f ? 0f : 0.5f), 1f);
                label.rectTransform.anchoredPosition = Vector2.zero;
                label.rectTransform.sizeDelta = new Vector2(40, 20);
            }
            return outer;
        }

        // A clickable chip. Returns the button with its back, label and rect.
        // Pass width=0 to let it size to its label.
        public static ChipButton Chip(Transform parent, string text, Action onClick, float width = 0f, float height = 34f, float fontSize = 18f)
        {
            RectTransform rt = Rect("Chip", parent);
            // A white base is used because the button's tint multiplies the graphic colour, which
            // leaves the palette colours from Paint unchanged.
            Image back = Image(rt, Color.white);
            Button btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = back;

            TextMeshProUGUI tmp = Label(rt, text, fontSize, TextAlignmentOptions.Center);
            tmp.rectTransform.Stretch(6, 2, 6, 2);

            LayoutElement le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = height;
            le.minHeight = height;
            le.flexibleHeight = 0;
            if (width <= 0f)
            {
                // Width is measured from the label's preferred text width before layout runs, plus
                // room for the 6-unit side insets and margin. A text 20 units wide gives 48, and a
                // very short text still gets 40.
                width = Mathf.Max(40f, tmp.GetPreferredValues(text).x + 28f);
            }
            le.preferredWidth = width;
            le.minWidth = width;

            // Setting Selected here runs Paint, so the chip starts in ChipColor instead of the
            // white base.
            ChipButton chip = new ChipButton { Button = btn, Back = back, Text = tmp, Rect = rt, Selected = false };
            // Each click calls onClick. With a null onClick the button still tints on hover and
            // press but does nothing.
            if (onClick != null) btn.onClick.AddListener(new Action(() => onClick()));
            return chip;
        }

        public static RectTransform Row(Transform parent, float spacing = 6f, bool flow = false)
        {
            RectTransform rt = Rect(flow ? "Flow" : "Row", parent);
            if (flow)
            {
                GridLayoutGroup g = rt.gameObject.AddComponent<GridLayoutGroup>();
                // Flow rows use fixed 150 by 34 cells that wrap, whatever the children's preferred
                // sizes, and the ContentSizeFitter grows the height to fit the wrapped rows.
                g.cellSize = new Vector2(150, 34);
                g.spacing = new Vector2(spacing, spacing);
                rt.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            else
            {
                HorizontalLayoutGroup h = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
                h.spacing = spacing;
                // Children get their preferred sizes without being stretched, so chip widths from
                // Chip are kept.
                h.childControlWidth = true; h.childControlHeight = true;
                h.childForceExpandWidth = false; h.childForceExpandHeight = false;
                h.childAlignment = TextAnchor.MiddleLeft;
            }
            return rt;
        }

        public static RectTransform Column(Transform parent, float spacing = 8f, int padding = 0)
        {
            RectTransform rt = Rect("Column", parent);
            VerticalLayoutGroup v = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing;
            v.padding = Pad(padding, padding, padding, padding);
            v.childControlWidth = true; v.childControlHeight = true;
            // Children are stretched to the column's width, while their heights come from their
            // preferred values.
            v.childForceExpandWidth = true; v.childForceExpandHeight = false;
            return rt;
        }

        // Declares a fixed preferred height on a layout item.
        public static void Height(this RectTransform rt, float h)
        {
            LayoutElement le = rt.GetComponent<LayoutElement>() ?? rt.gameObject.AddComponent<LayoutElement>();
            // Min height equals preferred height, so the layout never squeezes the item below h.
            le.preferredHeight = h;
            le.minHeight = h;
        }

        public static void FlexibleHeight(this RectTransform rt)
        {
            LayoutElement le = rt.GetComponent<LayoutElement>() ?? rt.gameObject.AddComponent<LayoutElement>();
            // A flexible height of 1 lets the item take the space left over in a Column, whose
            // children are not force-expanded.
            le.flexibleHeight = 1f;
        }

        // Vertical scroll area. Returns the content rect.
        public static RectTransform Scroll(RectTransform area, float cellW = 0f, float cellH = 0f, float spacing = 8f)
        {
            // The given area itself becomes the ScrollRect and must already have a size. Content
            // is anchored to the top, and its height comes from the ContentSizeFitter, so
            // scrolling starts at the top and is clamped at both ends.
            ScrollRect sr = area.gameObject.AddComponent<ScrollRect>();
            sr.horizontal = false;
            sr.vertical = true;
            sr.scrollSensitivity = 40f;
            sr.movementType = ScrollRect.MovementType.Clamped;

            RectTransform viewport = Rect("Viewport", area).Stretch();
            viewport.gameObject.AddComponent<RectMask2D>();
            // A nearly transparent image gives the viewport a raycast surface, so drags and wheel
            // input over empty gaps still reach the ScrollRect.
            Image(viewport, new Color(0, 0, 0, 0.01f));

            RectTransform content = Rect("Content", viewport);
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.offsetMin = content.offsetMax = Vector2.zero;

            // A positive cellW selects a grid with fixed cellW by cellH cells. Otherwise the
            // content is a vertical list sized by its children's preferred heights.
            if (cellW > 0)
            {
                GridLayoutGroup g = content.gameObject.AddComponent<GridLayoutGroup>();
                g.cellSize = new Vector2(cellW, cellH);
                g.spacing = new Vector2(spacing, spacing);
                g.padding = Pad(8, 8, 8, 8);
            }
            else
            {
                VerticalLayoutGroup v = content.gameObject.AddComponent<VerticalLayoutGroup>();
                v.spacing = spacing;
                v.padding = Pad(8, 8, 8, 8);
                v.childControlWidth = true; v.childControlHeight = true;
                v.childForceExpandHeight = false;
            }
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            sr.viewport = viewport;
            sr.content = content;
            return content;
        }

        public static void Clear(Transform t)
        {
            // Unlike DestroyChildren, this keeps nothing and does not deactivate, so the children
            // stay drawn and in the layout until the frame ends.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        /// <summary>Label with -, value, + and max chips.</summary>
        public static TextMeshProUGUI Stepper(Transform parent, string label, Func<int> get, Action<int> set,
            int min, int max, int step, string unit = "")
        {
            // Each button calls set and then reads get again, so the value shown is whatever the
            // setter stored. "-" stops at min and "+" at max: with min 0 and step 5, a value of 3
            // goes to 0. "max" sets max directly. The returned label lets the caller refresh the
            // display when the value changes elsewhere.
            RectTransform row = Row(parent);
            Height(row, 34);
            // A fixed label width lines up the value chips of steppers stacked in one column.
            Label(row, label, 18f).gameObject.AddComponent<LayoutElement>().preferredWidth = 170f;
            // Declared before the "-" chip because its lambda captures this variable. The label is
            // assigned before any click can run the lambda.
            TextMeshProUGUI value = null;
            Chip(row, "-", () =>
            {
                set(Math.Max(min, get() - step));
                value.text = get() + unit;
            }, width: 34f, height: 34f, fontSize: 18f);
            value = Label(row, get() + unit, 18f, TextAlignmentOptions.Center);
            value.gameObject.AddComponent<LayoutElement>().preferredWidth = 70f;
            Chip(row, "+", () =>
            {
                set(Math.Min(max, get() + step));
                value.text = get() + unit;
            }, width: 34f, height: 34f, fontSize: 18f);
            Chip(row, "max", () =>
            {
                set(max);
                value.text = get() + unit;
            }, width: 60f, height: 34f, fontSize: 18f);
            return value;
        }
    }
}
