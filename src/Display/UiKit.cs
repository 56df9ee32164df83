/*
 * Builds bare Unity UI pieces in code: rounded white sprites for sliced Images, top-left anchored
 * rects, and TextMeshPro labels whose special characters are swapped for something the active font
 * can draw. Sprites are cached by radius and corner flags, and glyph lookups are cached per font
 * and character for the life of the process. Fit reuses one shared StringBuilder, so calls must
 * not overlap. Positions use a top-left origin with y growing downward: TopLeft sets the anchors,
 * then Place converts y.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NumbersGuy.Display
{
    /// <summary>Neutral panel building blocks. Zero templates, zero project assets.</summary>
    internal static class UiKit
    {
        /// <summary>White fill whose alpha falls off inside rounded ends.</summary>
        public static Sprite Rounded(int radius, bool roundTop = true, bool roundBottom = true)
        {
            // The cache key joins the radius and corner flags; for example radius 6 with both ends
            // rounded gives "6tb". A cached sprite that Unity has destroyed compares equal to
            // null, so it is rebuilt.
            string key = radius + (roundTop ? "t" : "") + (roundBottom ? "b" : "");
            if (Sprites.TryGetValue(key, out var cached) && cached != null) return cached;

            // With radius 6 the texture is 16 pixels wide. Slicing at 7 pixels per side leaves a
            // 2-pixel stretchable middle.
            int size = radius * 2 + 4; // straight middle for the nine-slice
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            texture.hideFlags = HideFlags.HideAndDontSave;

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Sampling at pixel centres keeps the arc symmetric from side to side.
                float px = x + 0.5f, py = y + 0.5f;
                bool top = py > size - radius, bottom = py < radius;
                bool left = px < radius, right = px > size - radius;

                float alpha = 1f;
                // Corner pixels get an alpha of one pixel of antialiasing around the arc. Corners
                // whose end is not rounded stay fully opaque, so an unrounded end has square
                // corners.
                if ((left || right) && ((top && roundTop) || (bottom && roundBottom)))
                {
                    float cx = left ? radius : size - radius;
                    float cy = bottom ? radius : size - radius;
                    float distance = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    // At radius 6, a pixel centre exactly 6 from the arc centre gets alpha 0.5.
                    // The corner pixel at (0.5, 0.5) is about 7.78 away and clamps to 0.
                    alpha = Mathf.Clamp01(radius - distance + 0.5f);
                }
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
            texture.SetPixels32(pixels);
            // The second argument drops the CPU-side pixel copy, so the texture cannot be read or
            // rewritten afterwards.
            texture.Apply(false, true);

            float slice = radius + 1;
            var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Sprites[key] = sprite;
            return sprite;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            // Passing false keeps local values, so the new rect is laid out in its parent's space.
            rect.SetParent(parent, false);
            TopLeft(rect);
            return rect;
        }

        public static Image Image(string name, Transform parent, Color color, Sprite sprite = null)
        {
            var image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            // Decorative elements ignore raycasts, so they never block clicks on the game's UI.
            image.raycastTarget = false;
            if (sprite != null)
            {
                image.sprite = sprite;
                // Only a sprite image is sliced; without a sprite the Image is a plain filled
                // rectangle.
                image.type = UnityEngine.UI.Image.Type.Sliced;
            }
            return image;
        }

        public static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font, float size, Color color, TextAlignmentOptions alignment)
        {
            var text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            // No wrapping and free overflow keep each label on one line at its natural width.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.richText = true;
            return text;
        }

        /// <summary>Replace what the font cannot draw with a neat equivalent, or a phantom character that still occupies
        /// its width, so columns stay lined up whichever font the game has active.</summary>
        public static void Set(TextMeshProUGUI text, string value)
        {
            // The comparison is against the substituted string, so an unchanged value does not
            // reassign the text every call. The covered flag is ignored here.
            value = Fit(text.font, value ?? "", out var _);
            if (text.text != value) text.text = value;
        }

        /// <summary>
        /// Glyphs records what a font draws by itself. Reach records what it can draw through its
        /// fallbacks or the global TMP fallbacks.
        /// </summary>
        private static readonly Dictionary<TMP_FontAsset, Dictionary<char, bool>> Glyphs = new();
        private static readonly Dictionary<TMP_FontAsset, Dictionary<char, bool>> Reach = new();
        private static readonly Dictionary<string, Sprite> Sprites = new();
        private static readonly char[] Special = { '×', '·', '●', '　' };
        private static readonly System.Text.StringBuilder Builder = new();

        public static string Fit(TMP_FontAsset font, string text, out bool covered)
        {
            covered = true;
            // Text with no special character is returned unchanged and reported as covered,
            // without copying.
            if (font == null || string.IsNullOrEmpty(text) || text.IndexOfAny(Special) < 0) return text;
            Builder.Length = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A special character the font draws directly is kept as is.
                if (System.Array.IndexOf(Special, c) < 0 || Has(font, c)) { Builder.Append(c); continue; }
                switch (c)
                {
                    case '×': // the variation cross is the plus rotated
                        // Drawn as a plus rotated 45 degrees with a rich-text tag. Without a plus,
                        // the original stays and covered becomes false.
                        if (Has(font, '+')) { Builder.Append("<rotate=45>+</rotate>"); break; }
                        Builder.Append(c); covered = false; break;
                    case '·': // bullet, then middot from a fallback, then CJK middle dot; never a stray box
                        if (Has(font, '•')) Builder.Append('•');
                        else if (Reachable(font, c)) Builder.Append(c);
                        else if (Has(font, '・')) Builder.Append('・');
                        else { Builder.Append("<space=0.5em>"); covered = false; }
                        // The last resort is half an em of blank space, so the column keeps its
                        // width.
                        break;
                    case '●': // bullet, else the dot from a fallback, else its width as blank space
                        if (Has(font, '•')) Builder.Append('•');
                        else if (Reachable(font, c)) Builder.Append(c);
                        else { Builder.Append("<space=0.5em>"); covered = false; }
                        break;
                    default: // ideographic space: an em of space
                        // The ideographic space never breaks coverage, since it becomes an em of
                        // space.
                        Builder.Append("<space=1em>");
                        break;
                }
            }
            return Builder.ToString();
        }

        /// <summary>Can this font draw every character the value needs, with no tofu?</summary>
        public static bool Covers(TMP_FontAsset font, string text)
        {
            // Unlike Fit, this check does not consult fallbacks for the dot characters. A null
            // font counts as not covering.
            if (font == null) return false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (Has(font, c)) continue;
                if (c == '×' && Has(font, '+')) continue;
                if (c == '·' && Has(font, '•')) continue;
                if (c == '●' && Has(font, '•')) continue;
                if (c == '·' && Has(font, '・')) continue;
                if (c == '　') continue; // draws nothing, so it never shows a box
                return false;
            }
            return true;
        }

        /// <summary>Does this text renderer actually draw the character? This font asset or one of its fallbacks.</summary>
        public static bool Draws(TMP_FontAsset font, char c)
        {
            if (font == null) return false;
            // These characters always show as blank or as a substitute, never as a missing-glyph
            // box. This mirrors what Fit does with them.
            if (c is ' ' or '·' or '●' or '　') return true; // blank or replaced, never a box
            if (Has(font, c) || Reachable(font, c)) return true;
            return c == '×' && Has(font, '+');
        }

        private static bool Reachable(TMP_FontAsset font, char c)
        {
            if (!Reach.TryGetValue(font, out var cache)) Reach[font] = cache = new Dictionary<char, bool>();
            if (cache.TryGetValue(c, out var reachable)) return reachable;

            // The arguments search this font's own fallbacks and let a dynamic font add the glyph.
            // After that, the global fallback list and then the default font asset are tried.
            reachable = font.HasCharacter(c, true, true);
            if (!reachable && TMP_Settings.fallbackFontAssets is { } globalFallbacks)
                for (int i = 0; !reachable && i < globalFallbacks.Count; i++)
                    reachable = globalFallbacks[i] != null && globalFallbacks[i].HasCharacter(c, true, true);
            var defaultFont = TMP_Settings.defaultFontAsset;
            if (!reachable && defaultFont != null) reachable = defaultFont.HasCharacter(c, true, true);
            // The result is cached per font and character, including negative answers, so later
            // fallback changes are not seen.
            return cache[c] = reachable;
        }

        private static bool Has(TMP_FontAsset font, char c)
        {
            if (!Glyphs.TryGetValue(font, out var cache)) Glyphs[font] = cache = new Dictionary<char, bool>();
            // Only the font itself is checked here, with no fallbacks. A space always counts as
            // drawable.
            if (!cache.TryGetValue(c, out var has)) cache[c] = has = c == ' ' || font.HasCharacter(c, false, true);
            return has;
        }

        /// <summary>Pin a rect's top left corner so anchoredPosition is relative to its parent's top left.</summary>
        public static void TopLeft(RectTransform rect)
        {
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
        }

        public static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // The y value is measured downward from the parent's top. For example, Place(r, 10,
            // 20, w, h) sets anchoredPosition to (10, -20).
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// The RGB integer is split into bytes; 0xFF8000 becomes (1, about 0.502, 0, alpha).
        /// </summary>
        public static Color Hex(int rgb, float alpha = 1f)
            => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);
    }
}
