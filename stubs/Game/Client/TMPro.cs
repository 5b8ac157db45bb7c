// Stand-in for TextMesh Pro: text components that keep their text and settings. Nothing is drawn;
// the preferred size of a text is estimated from its length and font size.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(nint pointer) : base(pointer) { }
    }

    public class TMP_Text : MaskableGraphic
    {
        public TMP_Text() { }
        public TMP_Text(nint pointer) : base(pointer) { }

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        static readonly Regex Tags = new("<[^>]+>");

        /// Width and height the text would take on one line per line break: half the font size per
        /// character, and 1.2 times the font size per line. Rich text tags take no room.
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = (richText ? Tags.Replace(text ?? "", "") : text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(nint pointer) : base(pointer) { }
    }
}
