// GameLanguage fallback chains and LangText's catalog search, overrides and notes.
using I2.Loc;
using NumbersGuy.Localization;
using Xunit;

namespace NumbersGuy.Tests;

/// <summary>
/// Each test gets a fresh instance with its own temp root; the constructor registers three
/// languages and creates the two lang folders, and Dispose resets LocalizationManager's static
/// current language to en, clears LangText and deletes the tree.
/// </summary>
public class LanguageTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "numbersguy-lang-" + Guid.NewGuid().ToString("N"));
    private string Plugin => Path.Combine(_root, "plugin");

    public LanguageTests()
    {
        // AddLanguage replaces a language with the same code, so running this for every test keeps
        // one entry per language.
        foreach (var (name, code) in new[] { ("English", "en"), ("Chinese", "zh"), ("Arabic", "ar") })
            LocalizationManager.AddLanguage(name, code, new Dictionary<string, string>());
        Directory.CreateDirectory(Path.Combine(Plugin, "lang"));
        Directory.CreateDirectory(Path.Combine(_root, "lang"));
    }

    public void Dispose()
    {
        LocalizationManager.CurrentLanguageCode = "en";
        LangText.Forget();
        Directory.Delete(_root, true);
    }

    private void Write(string folder, string code, string json) => File.WriteAllText(Path.Combine(_root, folder, code + ".json"), json);

    /// <summary>
    /// Turns "key=value" strings into the catalog JSON, e.g. "a=A" gives {"key":"a","value":"A"};
    /// "e=" gives an empty value.
    /// </summary>
    private static string Entries(params string[] pairs) =>
        "{\"entries\":[" + string.Join(",", pairs.Select(p => p.Split('=')).Select(p => "{\"key\":\"" + p[0] + "\",\"value\":\"" + p[1] + "\"}")) + "]}";

    /// <summary>
    /// Forget comes first so Reload answers true; the bare Chinese test shows that reloading the
    /// unchanged language answers false.
    /// </summary>
    private void Reload(string code)
    {
        LangText.Forget();
        LocalizationManager.CurrentLanguageCode = code;
        Assert.True(LangText.Reload(Plugin));
    }

    /// <summary>
    /// A bare or region code is resolved: zh-HK falls to zh-CN, pt-BR to pt, and an unknown or
    /// empty code leaves only en.
    /// </summary>
    [Theory]
    [InlineData("zh-TW", "en zh-CN zh-TW")]
    [InlineData("ZH-cn", "en zh-CN")]
    [InlineData("pt-BR", "en pt")]
    [InlineData("zh-HK", "en zh-CN")]
    [InlineData("en", "en")]
    [InlineData("xx-YY", "en")]
    [InlineData("-pt", "en")]
    [InlineData("", "en")]
    public void FallbackChainStartsWithEnglishAndEndsWithTheResolvedCode(string code, string chain)
    {
        Assert.Equal(chain.Split(' '), GameLanguage.FallbackChain(code));
    }

    /// <summary>
    /// Reversing right-to-left text turns {0} into }0{; only single-digit placeholders are turned
    /// back.
    /// </summary>
    [Theory]
    [InlineData("}0{ s", "{0} s")]
    [InlineData("}1{ / }0{", "{1} / {0}")]
    [InlineData("}10{", "}10{")]
    public void RestorePlaceholdersUnflipsSingleDigitItems(string text, string restored)
    {
        Assert.Equal(restored, GameLanguage.RestorePlaceholders(text));
    }

    /// <summary>
    /// Later catalogs in the chain win per key: a comes from en, b from zh-CN, c from zh-TW.
    /// </summary>
    [Fact]
    public void BareChineseLoadsEnglishThenSimplifiedThenTraditional()
    {
        Write("plugin/lang", "en", Entries("a=A", "b=B", "c=C"));
        Write("plugin/lang", "zh-CN", Entries("b=B-cn", "c=C-cn"));
        Write("plugin/lang", "zh-TW", Entries("c=C-tw"));
        Reload("zh");
        Assert.Equal("zh-TW", LangText.GameCode);
        Assert.Equal(new[] { "A", "B-cn", "C-tw" }, new[] { "a", "b", "c" }.Select(k => LangText.Get(k, "?")));
        Assert.False(LangText.Reload(Plugin));
    }

    [Fact]
    public void RightToLeftEntriesAreReversedWithTheirPlaceholdersRestored()
    {
        Write("plugin/lang", "ar", Entries("s=ab {0}"));
        Reload("ar");
        // Arabic is right-to-left, so "ab {0}" is reversed to "}0{ ba" and its placeholder
        // restored.
        Assert.Equal("{0} ba", LangText.Get("s", "?"));
    }

    /// <summary>
    /// Catalogs are searched in plugin/lang, then plugin, then the root's lang; a key missing from
    /// the winning catalog takes the fallback.
    /// </summary>
    [Fact]
    public void TheFirstUsableCatalogInSearchOrderWins()
    {
        Write("plugin/lang", "en", Entries("x=lang"));
        Write("plugin", "en", Entries("x=plugin", "y=plugin", "e="));
        Write("lang", "en", Entries("x=up"));
        Reload("en");
        Assert.Equal(new[] { "lang", "fb" }, new[] { LangText.Get("x", "fb"), LangText.Get("y", "fb") });
        Assert.Equal(Path.Combine(Plugin, "lang"), LangText.LoadedFrom);

        // Entries with an empty key or no value are dropped, leaving this catalog unusable, so the
        // search moves on.
        Write("plugin/lang", "en", "{\"entries\":[{\"key\":\"\",\"value\":\"v\"},{\"key\":\"k\"}]}");
        Reload("en");
        Assert.Equal("plugin", LangText.Get("x", "fb"));
        Assert.Equal("fb", LangText.Get("e", "fb"));
        Assert.Equal(Plugin, LangText.LoadedFrom);

        // Malformed JSON is skipped, and the note names the exception and the file.
        Write("plugin", "en", "{\"entries\":[");
        Reload("en");
        Assert.Equal("up", LangText.Get("x", "fb"));
        Assert.Equal(Path.Combine(_root, "lang"), LangText.LoadedFrom);
        Assert.Matches(@"^\w+Exception reading " + System.Text.RegularExpressions.Regex.Escape(Path.Combine(Plugin, "en.json")) + "$", LangText.LastLoadNote);

        File.Delete(Path.Combine(_root, "lang", "en.json"));
        File.Delete(Path.Combine(Plugin, "en.json"));
        Reload("en");
        Assert.Equal(0, LangText.LoadedCount);
        Assert.Null(LangText.LoadedFrom);
        Assert.Equal("no readable en.json near " + Plugin, LangText.LastLoadNote);
    }
}
