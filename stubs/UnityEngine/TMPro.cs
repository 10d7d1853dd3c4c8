// Stand-in for TextMeshPro (TMPro): text components that hold their text and style, and measure it
// with a plain estimate (a character is half the font size wide, a line 1.2 font sizes high).
// Written from the plugin's calls; not the real engine.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, TopRight, Center, MidlineLeft, Midline, MidlineRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_SpriteAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        static Material defaultMaterial;
        static Material DefaultMaterial => defaultMaterial ??= new Material("Default SDF Material",
            "_OutlineColor", "_OutlineWidth", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness");
        Material shared;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get => shared ? shared : DefaultMaterial; set => shared = value; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        /// <summary>
        /// Only stored in this stub: fontSize stays as set, and GetPreferredValues measures with
        /// it. TextMeshPro with auto-sizing on picks a size between fontSizeMin and fontSizeMax
        /// that fits the rectangle.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }

        /// <summary>
        /// Does nothing here; in TextMeshPro it recalculates the mesh padding from the material's
        /// outline and underlay settings.
        /// </summary>
        public void UpdateMeshPadding() { }

        // Width and height the text needs, wrapped at `width` when wrapping is on.
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f + lineSpacing * fontSize / 100f;
            if (richText) value = Regex.Replace(value ?? "", "<[^>]*>", "");
            bool wrap = textWrappingMode == TextWrappingModes.Normal;
            int perLine = wrap && !float.IsInfinity(width) ? Math.Max(1, (int)(width / charWidth)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var line in (value ?? "").Split('\n'))
            {
                int n = line.Length, rows = Math.Max(1, (n + perLine - 1) / perLine);
                lines += rows; widest = Math.Max(widest, Math.Min(n, perLine));
            }
            return new Vector2(widest * charWidth, lines * lineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
