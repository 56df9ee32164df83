/*
 * Wraps a TextMeshPro label that carries its own shadow. Each font it switches to gets a shared
 * underlay copy of that font's material when the shader supports one; otherwise a second text
 * object drawn two units lower in the shadow tint. Setting text or fonts re-renders: a face is
 * picked per string, the string is fitted for that face, and both label and copy receive the
 * fitted result. The static LastShadowMode records which method the latest font got, for the
 * overlay's font log.
 */
using NumbersGuy.Localization;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NumbersGuy.Display
{
    /// <summary>
    /// A text label with a soft drop shadow, so the overlay stays readable over bright backdrops.
    ///
    /// The text gets an SDF underlay when the font's material supports it; otherwise a tinted copy
    /// of the text is drawn behind it, offset downward, as a fallback shadow.
    /// </summary>
    internal sealed class ShadowText
    {
        private static readonly Vector2 CopyOffset = new Vector2(0f, -2f);
        /// <summary>
        /// Near-black shadow tint; ApplyColor scales its alpha by the label's colour alpha and
        /// Alpha.
        /// </summary>
        private static readonly Color ShadowColor = new Color(0.078431375f, 0.05490196f, 0.0627451f, 0.88f);
        /// <summary>
        /// Keyed by each font's source material, shared by every label and never cleared.
        /// </summary>
        private static readonly Dictionary<Material, Material> UnderlayMaterials = new Dictionary<Material, Material>();

        // The shadow mode of the most recently applied font, null until one is applied.
        public static string LastShadowMode { get; private set; }
        /// <summary>
        /// The unfitted string; the TMP components hold the fitted one.
        /// </summary>
        private string _text = "";
        private Color _color = Color.white;
        private float _alpha = 1f;

        public readonly RectTransform Rect;
        private readonly TextMeshProUGUI _main;
        private TextMeshProUGUI _shadow;
        /// <summary>
        /// _primary and _fallback are the requested faces; _current is the one drawn, and only
        /// UseFont changes it after construction.
        /// </summary>
        private TMP_FontAsset _primary;
        private TMP_FontAsset _fallback;
        private TMP_FontAsset _current;

        public ShadowText(Transform parent, string name, TMP_FontAsset font, float size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            Rect = (RectTransform)go.transform;
            Rect.SetParent(parent, false);

            _main = CreateText(Rect, "Text", font, size, alignment);
            _primary = font;
            _current = font;
            // Called directly because UseFont skips a font equal to _current.
            ApplyShadow(font);
        }

        /// <summary>The label's text; null is treated as empty and an unchanged value is ignored.</summary>
        public string Text
        {
            get { return _text; }
            set
            {
                if (value == null) value = "";
                // An equal value skips the refit and the font check.
                if (value == _text) return;
                _text = value;
                Render();
            }
        }

        public Color Color
        {
            set { _color = value; ApplyColor(); }
        }

        public float Alpha
        {
            set
            {
                // An approximate match skips recolouring for tiny alpha steps.
                if (Mathf.Approximately(value, _alpha)) return;
                _alpha = value;
                ApplyColor();
            }
        }

        public void SetFont(TMP_FontAsset font)
        {
            SetFonts(font, null);
        }

        /// <summary>
        /// Sets the primary face and an optional fallback. Fallback is per string: a string the
        /// primary face cannot fully draw renders entirely in the fallback, never split.
        /// </summary>
        public void SetFonts(TMP_FontAsset primary, TMP_FontAsset fallback)
        {
            // A null primary is ignored and keeps the previous faces, fallback included.
            if (primary == null) return;
            _primary = primary;
            _fallback = fallback;
            Render();
        }

        /// <summary>True while the current string renders in the fallback face.</summary>
        public bool UsesFallback
        {
            get { return _fallback != null && _current == _fallback && _current != _primary; }
        }

        private TMP_FontAsset Pick()
        {
            if (_fallback == null || _primary == null || string.IsNullOrEmpty(_text)) return _primary;
            // Example: with a Latin primary and a language-font fallback, a string of digits stays
            // in the primary. One character the primary cannot draw moves the whole string to the
            // fallback.
            return UiKit.Covers(_primary, _text) ? _primary : _fallback;
        }

        private void Render()
        {
            UseFont(Pick());
            // Fit the string to the label with the selected font before rendering.
            // Fitted against _current, just set by Pick and UseFont, so the fit matches the face
            // drawn.
            string fitted = UiKit.Fit(_current, _text, out _);
            _main.text = fitted;
            // The shadow copy, when present, mirrors the fitted text.
            if (_shadow != null) _shadow.text = fitted;
        }

        private void UseFont(TMP_FontAsset font)
        {
            // The same face means no shadow rebuild.
            if (font == null || font == _current) return;
            _current = font;
            _main.font = font;
            ApplyShadow(font);
        }

        public void SetStyle(FontStyles style)
        {
            _main.fontStyle = style;
            if (_shadow != null) _shadow.fontStyle = style;
        }

        public void SetFontSize(float size)
        {
            _main.fontSize = size;
            if (_shadow != null) _shadow.fontSize = size;
        }

        public float PreferredWidth
        {
            // Measured on the main label's fitted text, so trimming is reflected.
            get { return !string.IsNullOrEmpty(_text) ? _main.GetPreferredValues(_main.text).x : 0f; }
        }

        private void ApplyShadow(TMP_FontAsset font)
        {
            // Each font change chooses the shadow method anew, so one label can move between copy
            // and underlay.
            var underlay = font != null ? UnderlayFor(font.material) : null;
            var shader = font != null && font.material != null && font.material.shader != null ? font.material.shader.name : "no shader";
            LastShadowMode = (underlay != null ? "underlay (" : "copy (") + shader + ")";
            if (underlay != null)
            {
                _main.fontSharedMaterial = underlay;
                // With an underlay in place, the copy would double the shadow, so it is destroyed.
                if (_shadow != null) { Object.Destroy(_shadow.gameObject); _shadow = null; }
            }
            else if (_shadow == null)
            {
                // The copy takes the main label's current size, alignment and style; later
                // SetFontSize and SetStyle calls update both.
                _shadow = CreateText(Rect, "Shadow", font, _main.fontSize, _main.alignment);
                _shadow.fontStyle = _main.fontStyle;
                _shadow.transform.SetAsFirstSibling();  // behind the text
                ((RectTransform)_shadow.transform).anchoredPosition = CopyOffset;
                _shadow.text = _main.text;
            }
            else
            {
                _shadow.font = font;
            }
            // Recolours so a newly created copy gets the shadow tint.
            ApplyColor();
        }

        // One tinted copy of each font's own material, hidden and not saved, shared by every label of
        // that font, so the original material is never changed.
        private static Material UnderlayFor(Material source)
        {
            if (source == null) return null;
            Material copy;
            // A destroyed cached copy compares equal to null in Unity and is rebuilt below.
            if (UnderlayMaterials.TryGetValue(source, out copy) && copy != null) return copy;
            // A shader without underlay properties gets no copy, which sends ApplyShadow to the
            // copy fallback.
            if (!source.HasProperty(ShaderUtilities.ID_UnderlayColor) || !source.HasProperty(ShaderUtilities.ID_UnderlaySoftness)) return null;

            copy = new Material(source) { name = source.name + " (Numbers Guy shadow)" };
            copy.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            copy.SetColor(ShaderUtilities.ID_UnderlayColor, ShadowColor);
            // A soft shadow just below the strokes.
            copy.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0f);
            copy.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -1f);
            copy.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.6f);
            copy.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.55f);
            // Kept out of scenes and saves, so scene unloads and unused-asset cleanup leave it in
            // place.
            copy.hideFlags = HideFlags.HideAndDontSave;
            UnderlayMaterials[source] = copy;
            return copy;
        }

        private void ApplyColor()
        {
            var c = _color;
            // Example: colour alpha 0.8 with Alpha 0.5 gives text alpha 0.4 and shadow alpha 0.88
            // × 0.5 × 0.8 = 0.352.
            c.a *= _alpha;
            _main.color = c;
            if (_shadow == null) return;
            var s = ShadowColor;
            s.a *= _alpha * _color.a;
            _shadow.color = s;
        }

        /// <summary>
        /// Stretches the text over its parent without wrapping, lets it overflow, and keeps it out
        /// of UI raycasts, so labels never catch clicks.
        /// </summary>
        private static TextMeshProUGUI CreateText(RectTransform parent, string name, TMP_FontAsset font, float size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var text = go.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = size;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.richText = true;
            return text;
        }
    }
}
