/*
 * Turns statistics into score-card strings. Each label is fetched by key through LangText with the
 * English text passed as fallback. Numbers are formatted with the invariant culture, so separators
 * do not follow the player's locale. Tint and DimText wrap text in colour tags for rich-text
 * display.
 */
using System;
using System.Globalization;
using NumbersGuy.Localization;
using UnityEngine;

namespace NumbersGuy.Scoreboard
{
    /// Score-card strings, translated through LangText with an English
    /// fallback beside each one.
    internal static class ScoreText
    {
        public static string PartName(PartGroup group)
        {
            switch (group)
            {
                case PartGroup.Eye: return L("partGroup.Eye", "eye");
                case PartGroup.Head: return L("partGroup.Head", "head");
                case PartGroup.Chest: return L("partGroup.Chest", "chest");
                case PartGroup.Body: return L("partGroup.Body", "body");
                case PartGroup.Limbs: return L("partGroup.Limbs", "limbs");
                default: return L("partGroup.Other", "other");
            }
        }

        public const string Dim = "#8c9c9e";
        public const string Gold = "#f2b75e";

        /// Wraps text in a hex color tag when there is any.
        public static string DimText(string text)
        {
            return Tint(Dim, text);
        }

        public static string Tint(string hex, string text)
        {
            // Null or empty text yields an empty string, never an empty pair of tags.
            return string.IsNullOrEmpty(text) ? "" : "<color=" + hex + ">" + text + "</color>";
        }

        public static string Dps(float v) { return Amount(v); }

        /// Large values are rounded and grouped, small ones keep one decimal.
        public static string Amount(float v)
        {
            // Example: 1234.6 becomes "1,235", 12.34 becomes "12.3" and 12.0 becomes "12".
            return v >= 100f ? Mathf.Round(v).ToString("#,0", CultureInfo.InvariantCulture)
                             : v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static string Seconds(float v)
        {
            // The translated template carries {0}, which is filled with one decimal, so 12.34
            // shows as "12.3 s" with the English text.
            return L("score.seconds", "{0} s").Replace("{0}", v.ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// A 0..1 fraction as a whole percentage.
        public static string Percent(float fraction)
        {
            // Example: 0.456 gives "46%"; values above 1 are not capped.
            return Mathf.RoundToInt(fraction * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        }

        public static string L(string key, string english)
        {
            return LangText.Get(key, english);
        }
    }
}
