/*
 * Stand-in for I2 Localization (I2.Loc): languages with a name, a code and a term table, the
 * current language, assets found by name, right-to-left for Arabic, and FixRTL_IfNeeded reversing
 * the text of a right-to-left language. No shaping of letters is done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        private sealed class Language
        {
            public string Name;
            public string Code;
            public Dictionary<string, string> Terms;
        }

        private static readonly List<Language> Languages = new List<Language>();
        private static readonly List<Object> Assets = new List<Object>();
        private static Language _current;

        /// <summary>Adds a language the game ships, or replaces the terms of one it has.</summary>
        public static void AddLanguage(string name, string code, Dictionary<string, string> terms)
        {
            Languages.RemoveAll(l => l.Code == code);
            Languages.Add(new Language { Name = name, Code = code, Terms = terms });
        }

        public static void AddAsset(Object asset) { Assets.Add(asset); }

        /// <summary>Setting an unknown code is ignored, as the game offers only its languages.</summary>
        public static string CurrentLanguageCode
        {
            get => _current?.Code;
            set => _current = Languages.Find(l => l.Code == value) ?? _current;
        }

        public static bool IsRight2Left => IsRTL(CurrentLanguageCode);

        private static bool IsRTL(string code) => code != null && (code == "ar" || code.StartsWith("ar-") || code == "he" || code == "fa" || code == "ur");

        /// <summary>The term in the current language or the one named by overrideLanguage; null when it has none.</summary>
        public static string GetTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true,
            bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            var language = overrideLanguage != null ? Languages.Find(l => l.Name == overrideLanguage) : _current;
            if (language == null || !language.Terms.TryGetValue(Term, out var text)) return null;
            return FixForRTL && IsRTL(language.Code) ? FixRTL_IfNeeded(text, maxLineLengthForRTL, ignoreRTLnumbers) : text;
        }

        public static T GetTranslatedObject<T>(string AssetName) where T : Object
        {
            foreach (var asset in Assets)
                if (asset is T typed && typed != null && typed.name == AssetName) return typed;
            return null;
        }

        /// <summary>Reverses the text for a right-to-left language, so it reads right to left when drawn left to right.</summary>
        public static string FixRTL_IfNeeded(string text, int maxCharacters = 0, bool ignoreNumber = false)
        {
            if (!IsRight2Left || string.IsNullOrEmpty(text)) return text;
            var characters = text.ToCharArray();
            Array.Reverse(characters);
            return new string(characters);
        }
    }
}
