// Stand-in for TextMeshPro's TMP_Text, TextMeshProUGUI, TMP_FontAsset and text enums: texts hold their values (new ones
// get a shared default font, as TextMeshPro gives them), and GetPreferredValues measures plainly: each character is half
// the font size wide, each line 1.2 font sizes high, rich-text tags take no room, and a wrapping text breaks between
// words to fit the given width.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Left, Center, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : Graphic
    {
        private static TMP_FontAsset s_DefaultFont;
        private static TMP_FontAsset DefaultFont => s_DefaultFont != null ? s_DefaultFont : s_DefaultFont = new TMP_FontAsset { name = "Default SDF" };

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = DefaultFont;
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // An auto-sized text is measured at its largest size.
            float size = enableAutoSizing ? fontSizeMax : fontSize, charWidth = size * 0.5f;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && width > 0f && !float.IsInfinity(width);
            int perLine = wrap ? Mathf.Max(1, Mathf.FloorToInt(width / charWidth)) : int.MaxValue, lines = 0, longest = 0;
            foreach (string paragraph in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
            {
                int length = 0;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    int joined = length == 0 ? word.Length : length + 1 + word.Length;
                    if (length > 0 && joined > perLine) { longest = Mathf.Max(longest, length); lines++; length = word.Length; }
                    else length = joined;
                }
                longest = Mathf.Max(longest, length);
            }
            return new Vector2(longest * charWidth, lines * size * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
