/*
 * Stand-in for TextMeshPro (TMPro): only the types and members the plugin and the example use. A
 * font asset is a named set of characters with fallbacks and a material; a text's preferred width
 * is measured from its characters and font size, with rich-text tags left out. Nothing is drawn.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates the TextMeshPro font assets, settings and UI text that the plugin uses. Here a font
    /// is a fixed character set with fallbacks, and a text's width comes from a fixed advance for
    /// each character.
    /// </summary>
    public sealed class TMP_FontAsset : ScriptableObject
    {
        private readonly HashSet<char> _characters;

        public TMP_FontAsset(string name, Material material, IEnumerable<char> characters)
        {
            this.name = name;
            this.material = material;
            _characters = new HashSet<char>(characters);
        }

        public Material material { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public float boldSpacing { get; set; } = 7f;

        /// <summary>
        /// tryAddCharacter is ignored, so a character missing from the set is never added.
        /// TextMeshPro can add such a character to a dynamic font asset.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return HasCharacter(character, searchFallbacks, new HashSet<TMP_FontAsset>());
        }

        private bool HasCharacter(char character, bool searchFallbacks, HashSet<TMP_FontAsset> searched)
        {
            if (_characters.Contains(character)) return true;
            if (!searchFallbacks || !searched.Add(this)) return false;
            foreach (var fallback in fallbackFontAssetTable)
                if (fallback != null && fallback.HasCharacter(character, true, searched)) return true;
            return false;
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public const string Keyword_Underlay = "UNDERLAY_ON";
    }

    public enum TextAlignmentOptions { TopLeft, Top, Center, Midline, MidlineLeft, MidlineRight, BottomLeft, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TextMeshProUGUI : Graphic
    {
        private static readonly Regex Tag = new Regex(@"<(/?)([a-z]+)(=[^>]*)?>");

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public float characterSpacing { get; set; }

        public float preferredWidth => GetPreferredValues(text).x;

        /// <summary>
        /// Width in ems from the characters (a wide East Asian character is one em, a space a
        /// quarter, any other character 0.55) plus each &lt;space=Nem&gt;, times the font size.
        /// </summary>
        public Vector2 GetPreferredValues(string value)
        {
            // The font, fontStyle and characterSpacing play no part here. TextMeshPro measures
            // text from the font's glyph metrics instead.
            float ems = 0f;
            value = value ?? "";
            int i = 0;
            while (i < value.Length)
            {
                var tag = richText ? Tag.Match(value, i) : Match.Empty;
                if (tag.Success && tag.Index == i)
                {
                    if (tag.Groups[2].Value == "space" && tag.Groups[3].Value.EndsWith("em"))
                        ems += float.Parse(tag.Groups[3].Value.Substring(1, tag.Groups[3].Value.Length - 3), System.Globalization.CultureInfo.InvariantCulture);
                    i += tag.Length;
                    continue;
                }
                ems += Advance(value[i]);
                i++;
            }
            return new Vector2(ems * fontSize, value.Length > 0 ? fontSize * 1.2f : 0f);
        }

        private static float Advance(char c)
        {
            if (c == ' ') return 0.25f;
            bool wide = c >= '\u1100' && c <= '\u115F' || c >= '\u2E80' && c <= '\uA4CF' || c >= '\uAC00' && c <= '\uD7A3' || c >= '\uFF00' && c <= '\uFF60';
            return wide ? 1f : 0.55f;
        }
    }
}
