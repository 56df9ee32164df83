/*
 * Holds the mod's translated strings in one dictionary and rebuilds it whenever the game's
 * language changes. Reload asks GameLanguage for the current code and its fallback chain. For each
 * level, LoadFirstMatch tries a list of directories and LoadInto parses the first usable JSON
 * catalog, overwriting keys from earlier levels. Get reads the result with an English fallback.
 * LoadedFrom and LastLoadNote record where the requested catalog came from or why it could not be
 * read, and Forget makes the next Reload load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace NumbersGuy.Localization
{
    /// Loads the mod's own translations: one JSON file per language.
    internal static class LangText
    {
        /// The key -> value pairs of the most recently loaded language.
        private static readonly Dictionary<string, string> Strings =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// The game language the current Strings were loaded for; null before
        /// the first Reload and after Forget.
        public static string GameCode { get; private set; }

        public static int LoadedCount => Strings.Count;

        public static System.Collections.Generic.IEnumerable<
            System.Collections.Generic.KeyValuePair<string, string>> Loaded
        {
            // Exposes the live dictionary, so its contents change with the next Reload.
            get { return Strings; }
        }

        public static string LoadedFrom { get; private set; }
        public static string LastLoadNote { get; private set; }

        /// Loads the catalogs for the game's current language, if that is not
        /// the one already loaded. Returns true when the catalog changed, and
        /// false while the game's language is not yet knowable or unchanged.
        public static bool Reload(string pluginDirectory)
        {
            string code = GameLanguage.CurrentCode();
            // Returns before touching Strings, so an unreadable or unchanged language keeps the
            // previous catalog.
            if (code == null || code == GameCode) return false;

            // Cleared before loading, so keys from the previous language cannot linger where the
            // new one has no entry.
            Strings.Clear();
            LoadedFrom = null;
            LastLoadNote = null;

            // English first; every later level overrides what came before, and
            // the last one is the requested language.
            List<string> chain = GameLanguage.FallbackChain(code);
            for (int i = 0; i < chain.Count; i++)
            {
                // Only the last level, the requested language, records LoadedFrom or a
                // missing-file note.
                LoadFirstMatch(pluginDirectory, chain[i], i == chain.Count - 1);
            }
            // GameCode is set even when nothing loaded, so the same language is not tried again
            // until Forget.
            GameCode = code;
            return true;
        }

        private static void LoadFirstMatch(string pluginDirectory,
            string code, bool requested)
        {
            // A note from a fallback level is not about the requested catalog.
            if (requested) LastLoadNote = null;
            // The first directory whose file yields at least one entry wins; later directories are
            // not read.
            foreach (string directory in CandidateDirectories(pluginDirectory))
            {
                if (LoadInto(directory, code))
                {
                    if (requested) LoadedFrom = directory;
                    return;
                }
            }
            // A note already set by LoadInto, such as a parse failure, is kept as the more
            // specific reason.
            if (requested && LastLoadNote == null)
            {
                LastLoadNote = "no readable " + code + ".json near " +
                    (pluginDirectory ?? "<unknown>");
            }
        }

        /// <summary>
        /// Search order: the plugin's lang folder, the plugin folder itself, then a lang folder
        /// beside the plugin folder.
        /// </summary>
        private static IEnumerable<string> CandidateDirectories(string pluginDirectory)
        {
            // No plugin directory means no candidates, so nothing loads and Get returns the
            // English fallbacks.
            if (string.IsNullOrEmpty(pluginDirectory)) yield break;
            yield return Path.Combine(pluginDirectory, "lang");
            yield return pluginDirectory;
            string up = null;
            try
            {
                DirectoryInfo parent = Directory.GetParent(pluginDirectory);
                if (parent != null) up = parent.FullName;
            }
            catch (Exception)
            {
            }
            if (up != null) yield return Path.Combine(up, "lang");
        }

        /// <summary>
        /// Leaves LoadedFrom and LastLoadNote as they were.
        /// </summary>
        public static void Forget()
        {
            Strings.Clear();
            GameCode = null;
        }

        /// The translated text, or `englishFallback` when no catalog carries
        /// one for the key.
        public static string Get(string key, string englishFallback)
        {
            string text;
            // An empty value counts as missing, so a blank catalog entry falls back to English.
            return Strings.TryGetValue(key, out text) && !string.IsNullOrEmpty(text)
                ? text
                : englishFallback;
        }

        [DataContract]
        private sealed class LangFile
        {
            [DataMember(Name = "entries")]
            public LangEntry[] Entries;
        }

        [DataContract]
        private sealed class LangEntry
        {
            [DataMember(Name = "key")]
            public string Key;
            [DataMember(Name = "value")]
            public string Value;
        }

        private static bool LoadInto(string directory, string code)
        {
            string path = Path.Combine(directory, code + ".json");
            if (!File.Exists(path)) return false;

            try
            {
                LangFile file;
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
                {
                    // Expects an object with an "entries" array of key/value objects, matching the
                    // data contracts above.
                    file = new DataContractJsonSerializer(typeof(LangFile))
                        .ReadObject(stream) as LangFile;
                }
                if (file == null || file.Entries == null)
                {
                    LastLoadNote = "no entries in " + path;
                    return false;
                }

                bool rightToLeft = GameLanguage.IsRightToLeft();
                int added = 0;
                for (int i = 0; i < file.Entries.Length; i++)
                {
                    LangEntry entry = file.Entries[i];
                    // Entries without a key or a value are skipped; an empty string value is
                    // stored, but Get ignores it.
                    if (entry == null || string.IsNullOrEmpty(entry.Key) ||
                        entry.Value == null) continue;
                    // Right-to-left conditioning happens once at load time, using the current
                    // language's direction.
                    Strings[entry.Key] = rightToLeft
                        ? GameLanguage.FixRightToLeft(entry.Value)
                        : entry.Value;
                    added++;
                }
                // A file with only unusable entries counts as not found, so the next directory is
                // tried.
                return added > 0;
            }
            catch (Exception exception)
            {
                // Any read or parse failure becomes a note naming the exception type and the path,
                // and the search moves on.
                LastLoadNote = exception.GetType().Name + " reading " + path;
                return false;
            }
        }
    }
}
