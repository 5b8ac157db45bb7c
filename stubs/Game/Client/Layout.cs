// Stand-in for the automatic layout of Unity's UI: before a canvas is drawn, its layout groups
// place their active children by their minimum, preferred and flexible sizes (stacked in a row or
// a column, or in the cells of a grid) and content size fitters size their own object, widths
// first, then heights. A plain version: texts measure by TMP_Text.GetPreferredValues, images and
// layout priorities count for nothing.
using TMPro;

namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        /// Lays out the object and everything under it at once.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Layout.Arrange(layoutRoot, 0);
            Layout.Arrange(layoutRoot, 1);
        }
    }

    static class Layout
    {
        const int Min = 0, Preferred = 1, Flexible = 2;

        static float Of(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
        static float Pad(RectOffset p, int axis) => axis == 0 ? p.left + p.right : p.top + p.bottom;
        static float Start(RectOffset p, int axis) => axis == 0 ? p.left : p.top;
        /// Where a smaller child sits in the room it has: 0 at the left or top, 1 at the right or bottom.
        static float Align(TextAnchor a, int axis) => (axis == 0 ? (int)a % 3 : (int)a / 3) * 0.5f;

        static List<RectTransform> Children(RectTransform rt, bool laidOut)
        {
            List<RectTransform> list = new();
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeSelf
                    && !(laidOut && c.GetComponent<LayoutElement>() is { ignoreLayout: true })) list.Add(c);
            return list;
        }

        /// Sizes this object where a fitter asks, places its children where a group does, then goes down.
        internal static void Arrange(RectTransform rt, int axis)
        {
            if (rt.GetComponent<ContentSizeFitter>() is { } fitter)
            {
                var fit = axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (fit != ContentSizeFitter.FitMode.Unconstrained) Resize(rt, axis, Size(rt, axis, fit == ContentSizeFitter.FitMode.MinSize ? Min : Preferred));
            }
            if (rt.GetComponent<HorizontalOrVerticalLayoutGroup>() is { } line) Stack(rt, line, axis);
            else if (rt.GetComponent<GridLayoutGroup>() is { } grid) Cells(rt, grid, axis);
            foreach (RectTransform child in Children(rt, false)) Arrange(child, axis);
        }

        static void Resize(RectTransform rt, int axis, float size)
        {
            Vector2 parent = rt.parent is RectTransform p ? p.rect.size : Vector2.zero, d = rt.sizeDelta;
            if (axis == 0) d.x = size - parent.x * (rt.anchorMax.x - rt.anchorMin.x);
            else d.y = size - parent.y * (rt.anchorMax.y - rt.anchorMin.y);
            rt.sizeDelta = d;
        }

        /// As a group places a child: anchored at the parent's top left, pos from that corner.
        static void Place(RectTransform c, int axis, float pos, float size)
        {
            c.anchorMin = c.anchorMax = Vector2.up;
            Vector2 d = c.sizeDelta, a = c.anchoredPosition;
            if (axis == 0) { d.x = size; a.x = pos + size * c.pivot.x; }
            else { d.y = size; a.y = -pos - size * (1 - c.pivot.y); }
            c.sizeDelta = d;
            c.anchoredPosition = a;
        }

        /// A minimum, preferred or flexible size: the LayoutElement's where it sets one, else what the
        /// object's group or text needs. The preferred size is never below the minimum.
        internal static float Size(RectTransform rt, int axis, int kind)
        {
            LayoutElement e = rt.GetComponent<LayoutElement>();
            float own = e == null ? -1 : (axis, kind) switch
            {
                (0, Min) => e.minWidth, (0, Preferred) => e.preferredWidth, (0, _) => e.flexibleWidth,
                (_, Min) => e.minHeight, (_, Preferred) => e.preferredHeight, _ => e.flexibleHeight,
            };
            float size = own >= 0 ? own : Needed(rt, axis, kind);
            return kind == Preferred ? Math.Max(size, Size(rt, axis, Min)) : size;
        }

        static float Needed(RectTransform rt, int axis, int kind)
        {
            if (rt.GetComponent<HorizontalOrVerticalLayoutGroup>() is { } line)
            {
                bool main = (axis == 0) == line is HorizontalLayoutGroup;
                float total = 0;
                List<RectTransform> children = Children(rt, true);
                foreach (RectTransform c in children)
                {
                    float s = Controlled(line, c, axis, kind);
                    total = main ? total + s : Math.Max(total, s);
                }
                if (kind == Flexible) return total;
                return total + Pad(line.padding, axis) + (main ? line.spacing * Math.Max(0, children.Count - 1) : 0);
            }
            if (rt.GetComponent<GridLayoutGroup>() is { } grid)
            {
                if (kind == Flexible) return 0;
                int n = Children(rt, true).Count, cols = Columns(rt, grid, n);
                if (axis == 0 && grid.constraint == GridLayoutGroup.Constraint.Flexible) cols = kind == Min ? 1 : (int)Math.Ceiling(Math.Sqrt(n));
                int count = axis == 0 ? Math.Min(cols, n) : (n + cols - 1) / cols;
                return Pad(grid.padding, axis) + count * Of(grid.cellSize, axis) + Math.Max(0, count - 1) * Of(grid.spacing, axis);
            }
            if (kind == Preferred && rt.GetComponent<TMP_Text>() is { enabled: true } text) return Of(text.GetPreferredValues(text.text), axis);
            return 0;
        }

        /// A child's size as its group counts it: its own sizes when the group controls that axis,
        /// its rect otherwise; a group that expands its children makes each at least flexible.
        static float Controlled(HorizontalOrVerticalLayoutGroup line, RectTransform c, int axis, int kind)
        {
            bool control = axis == 0 ? line.childControlWidth : line.childControlHeight;
            bool expand = axis == 0 ? line.childForceExpandWidth : line.childForceExpandHeight;
            if (kind == Flexible) return Math.Max(control ? Size(c, axis, Flexible) : 0, expand ? 1 : 0);
            return control ? Size(c, axis, kind) : Of(c.rect.size, axis);
        }

        static void Stack(RectTransform rt, HorizontalOrVerticalLayoutGroup line, int axis)
        {
            List<RectTransform> children = Children(rt, true);
            float inner = Of(rt.rect.size, axis) - Pad(line.padding, axis), start = Start(line.padding, axis);
            if ((axis == 0) != line is HorizontalLayoutGroup)
            {
                // Across the stack: each child as wide as the room when flexible, else its preferred size.
                foreach (RectTransform c in children)
                {
                    float size = Mathf.Clamp(inner, Controlled(line, c, axis, Min), Controlled(line, c, axis, Flexible) > 0 ? inner : Controlled(line, c, axis, Preferred));
                    Place(c, axis, start + (inner - size) * Align(line.childAlignment, axis), size);
                }
                return;
            }
            // Along the stack: preferred sizes, the room left shared by flexibility, or sizes between
            // the minimum and the preferred when the room is short.
            float[] min = children.Select(c => Controlled(line, c, axis, Min)).ToArray();
            float[] pref = children.Select(c => Controlled(line, c, axis, Preferred)).ToArray();
            float[] flex = children.Select(c => Controlled(line, c, axis, Flexible)).ToArray();
            float room = inner - line.spacing * Math.Max(0, children.Count - 1);
            float minSum = min.Sum(), prefSum = pref.Sum(), flexSum = flex.Sum();
            float extra = room > prefSum && flexSum > 0 ? (room - prefSum) / flexSum : 0;
            float t = room >= prefSum || prefSum <= minSum ? 1 : Mathf.Clamp01((room - minSum) / (prefSum - minSum));
            float[] sizes = children.Select((c, i) => min[i] + (pref[i] - min[i]) * t + flex[i] * extra).ToArray();
            float used = sizes.Sum() + line.spacing * Math.Max(0, children.Count - 1);
            float pos = start + Math.Max(0, inner - used) * Align(line.childAlignment, axis);
            for (int i = 0; i < children.Count; i++)
            {
                Place(children[i], axis, pos, sizes[i]);
                pos += sizes[i] + line.spacing;
            }
        }

        static int Columns(RectTransform rt, GridLayoutGroup grid, int n) => grid.constraint switch
        {
            GridLayoutGroup.Constraint.FixedColumnCount => Math.Max(1, grid.constraintCount),
            GridLayoutGroup.Constraint.FixedRowCount => Math.Max(1, (n + grid.constraintCount - 1) / Math.Max(1, grid.constraintCount)),
            _ => Math.Max(1, (int)Math.Floor((rt.rect.width - Pad(grid.padding, 0) + grid.spacing.x + 0.001f) / (grid.cellSize.x + grid.spacing.x))),
        };

        /// A grid fills its cells row by row from the top left.
        static void Cells(RectTransform rt, GridLayoutGroup grid, int axis)
        {
            List<RectTransform> children = Children(rt, true);
            int n = children.Count, cols = Columns(rt, grid, n), count = axis == 0 ? Math.Min(cols, n) : (n + cols - 1) / cols;
            float cell = Of(grid.cellSize, axis), gap = Of(grid.spacing, axis);
            float used = count * cell + Math.Max(0, count - 1) * gap;
            float start = Start(grid.padding, axis) + Math.Max(0, Of(rt.rect.size, axis) - Pad(grid.padding, axis) - used) * Align(grid.childAlignment, axis);
            for (int i = 0; i < n; i++)
                Place(children[i], axis, start + (axis == 0 ? i % cols : i / cols) * (cell + gap), cell);
        }
    }
}
