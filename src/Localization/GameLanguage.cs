/*
 * Wraps the I2 localization manager for the mod's needs: it reads the current language code, finds
 * a font or other asset through a localization term, and prepares right-to-left text. Every call
 * into the manager is caught, so while the game's localization is not ready, callers get null,
 * false or the input text back. FallbackChain and Resolve map any game code onto the catalogs the
 * mod ships, and LangText loads those catalogs in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NumbersGuy.Localization
{
    /// The game's notion of "the current language", read from
    /// I2.Loc.LocalizationManager. Every call is wrapped so that a failure
    /// costs a string, not the caller.
    internal static class GameLanguage
    {
        public const string FallbackCode = "en";

        /// The game's current code, or null when it cannot be read yet.
        public static string CurrentCode()
        {
            try
            {
                string code = LocalizationManager.CurrentLanguageCode;
                if (string.IsNullOrEmpty(code)) return null;
                // A bare "zh" is treated as "zh-TW", which FallbackChain then backs with "zh-CN".
                return code == "zh" ? "zh-TW" : code;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// An asset named by a localization term in the given language, or null
        /// when the term has no translation there or the asset cannot be found.
        public static T FontIn<T>(string term, string languageName) where T : Object
        {
            try
            {
                string name = LocalizationManager.GetTranslation(
                    term, false, 0, true, false, null, languageName, true);
                // An empty result, or one starting with "<!-", counts as no translation in that
                // language.
                if (string.IsNullOrEmpty(name) || name.StartsWith("<!-")) return null;
                T asset = LocalizationManager.GetTranslatedObject<T>(name);
                if (asset != null) return asset;
                // Exact asset-name match among the loaded objects.
                T[] loaded = Resources.FindObjectsOfTypeAll<T>();
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (loaded[i] != null && loaded[i].name == name) return loaded[i];
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// Whether the current language is written right to left.
        public static bool IsRightToLeft()
        {
            try { return LocalizationManager.IsRight2Left; }
            catch (Exception) { return false; }
        }

        /// Conditions a string for right-to-left display, then puts the
        /// format items back in their readable order.
        public static string FixRightToLeft(string text)
        {
            string fixedText;
            try
            {
                fixedText = LocalizationManager.FixRTL_IfNeeded(
                    text, 0, false);
            }
            catch (Exception)
            {
                return text;
            }
            // Placeholders are repaired after conditioning, so later Replace("{0}", ...) calls
            // still find them.
            return RestorePlaceholders(fixedText);
        }

        /// Turns the flipped format items "}n{" back into "{n}".
        internal static string RestorePlaceholders(string text)
        {
            // Text without a closing brace cannot hold a flipped item and is returned as is.
            if (string.IsNullOrEmpty(text) || text.IndexOf('}') < 0) return text;
            // Only single-digit items are handled: "}0{ s" becomes "{0} s".
            for (int n = 0; n <= 9; n++)
            {
                string d = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                text = text.Replace("}" + d + "{", "{" + d + "}");
            }
            return text;
        }

        /// The catalog codes to load for a language, English first and the
        /// language itself last, so each later one overrides the earlier.
        public static List<string> FallbackChain(string languageCode)
        {
            var chain = new List<string> { FallbackCode };
            string code = Resolve(languageCode);
            // Traditional Chinese takes Simplified Chinese entries before its own. Example:
            // "zh-TW" gives en, zh-CN, zh-TW, and an unsupported code gives just en.
            if (code == "zh-TW") chain.Add("zh-CN");
            // Skips English when the code resolves to it, so no catalog loads twice.
            if (!chain.Contains(code)) chain.Add(code);
            return chain;
        }

        private static readonly string[] ShippedCodes =
        {
            "en", "sv", "fr", "it", "de", "es", "pt", "ru", "pl", "ja",
            "ko", "zh-CN", "tr", "zh-TW", "ar",
        };

        private static string Resolve(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode)) return FallbackCode;
            foreach (string shipped in ShippedCodes)
            {
                // An exact match, ignoring case, is tried first.
                if (string.Equals(shipped, languageCode, StringComparison.OrdinalIgnoreCase)) return shipped;
            }
            // Then the base language is matched: "pt-BR" resolves to "pt", and "zh-HK" to the
            // first Chinese code listed, "zh-CN".
            string language = LanguageOf(languageCode);
            foreach (string shipped in ShippedCodes)
            {
                if (string.Equals(LanguageOf(shipped), language, StringComparison.OrdinalIgnoreCase)) return shipped;
            }
            return FallbackCode;
        }

        private static string LanguageOf(string languageCode)
        {
            // A leading '-' does not count as a separator, so the whole code is kept.
            int separator = languageCode.IndexOf('-');
            return separator > 0 ? languageCode.Substring(0, separator) : languageCode;
        }
    }
}
