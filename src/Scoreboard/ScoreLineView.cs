/*
 * Draws a compact readout of one or two rounded pills centred below the screen's middle, from the
 * same ScoreSession the card uses. Show asks its own RedrawGate first. It then builds a first line
 * with DPS, damage, time, hits and a paused note, and a second line with part shares, crits and,
 * while paused, the reset hint. Layout sizes each pill to its text, and the second pill stacks
 * below the first or hides when its line is empty. Separators are built per pill from the measured
 * width of the dot in the current font and cached until that font changes.
 */
using System.Globalization;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using NumbersGuy.Display;

namespace NumbersGuy.Scoreboard;

//プレイ中の画面中央の下に出す、半透明の丸い帯の 1〜2 行表示。操作の邪魔にならないよう
//変化したときだけ作り直す
internal sealed class ScoreLineView
{
    //全体を 1.1829134（元から約 18% 増し）倍に広げて見やすくする
    private const float Scale = 1.1829134f;
    private const float Below = 108.23658f;
    /// <summary>
    /// Vertical space between the bottom of the first pill and the top of the second.
    /// </summary>
    private const float Gap = 4.7316537f;
    private static readonly Color PillColor = new(0.13725491f, 0.11764706f, 0.1254902f, 0.72f);
    private static readonly Color TextColor = UiKit.Hex(0xE4E6DF, 1f);
    private static readonly Color DimColor = UiKit.Hex(0x8C9C9E, 1f);

    /// <summary>
    /// One pill's background, text, horizontal padding per side and fixed height, plus a cached
    /// separator string.
    /// </summary>
    private sealed class Pill
    {
        public Image Back;
        public TextMeshProUGUI Text;
        public float PadX;
        public float Height;

        //区切り記号の見本を取った時点のフォント
        public TMP_FontAsset SeparatorFont;
        public string Separator;
    }

    private readonly RectTransform _root;
    private readonly Pill _top;
    private readonly Pill _bottom;
    private readonly RedrawGate _gate = new();

    public ScoreLineView(RectTransform canvas, TMP_FontAsset bold, TMP_FontAsset semibold)
    {
        // The root has zero size and a top-centre pivot; both pills hang from its top edge.
        _root = UiKit.Rect("Scoreboard Line", canvas);
        _root.anchorMin = new Vector2(0.5f, 0.5f);
        _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.pivot = new Vector2(0.5f, 1f);
        //画面中央から Below だけ下へ置く
        _root.anchoredPosition = new Vector2(0f, -Below);
        _root.sizeDelta = Vector2.zero;

        // Heights follow MakePill: the top pill rounds 19.99 + 7.10 to 27, the bottom 16.92 + 2.37
        // to 19.
        _top = MakePill("Top", 13f * Scale, 12f * Scale, 3f * Scale, TextColor);
        _bottom = MakePill("Bottom", 11f * Scale, 10f * Scale, Scale, DimColor);
        // Runs after both pills exist, because their texts are created without a font.
        SetFonts(bold, semibold);
        _root.gameObject.SetActive(false);
    }

    // 太字を使い、太字と半太字が同じフォントのときは太字の書式で描いて、
    // その分広がる字間を詰める
    public void SetFonts(TMP_FontAsset bold, TMP_FontAsset semibold)
    {
        _gate.Invalidate();
        // same is false when bold is null, so the bold.boldSpacing read below is never reached
        // with a null font.
        bool same = bold != null && bold == semibold;
        foreach (var pill in new[] { _top, _bottom })
        {
            var text = pill.Text;
            if (bold != null) text.font = bold;
            text.fontStyle = same ? FontStyles.Bold : FontStyles.Normal;
            text.characterSpacing = same ? -bold.boldSpacing : 0f;
        }
    }

    public void Hide()
    {
        _gate.Invalidate();
        if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false);
    }

    public void Show(ScoreSession s, bool paused, string resetKey)
    {
        // Skips all rebuilding when the gate reports no change.
        if (!_gate.Changed(s, paused, resetKey)) return;
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

        // 値を区切り記号でつないで 1 行目にする
        string separator = Separator(_top);
        var first = ScoreText.Tint(ScoreText.Gold, s.HasRate ? ScoreText.Dps(s.Dps) : "—") + " DPS"
            + separator + ScoreText.Amount(s.TotalDamage)
            + separator + ScoreText.Seconds(s.Duration)
            + separator + ScoreText.L("score.hits", "Hits") + " "
            + (!s.Weapon.Melee && s.Projectiles > 0 ? ScoreText.Percent(s.HitRate)
                : s.MainHits.ToString(CultureInfo.InvariantCulture));
        if (paused) first += separator + ScoreText.DimText(ScoreText.L("score.paused", "Paused"));

        separator = Separator(_bottom);
        var second = Parts(s);
        // Each pill gets its own separator, because sizes and possibly fonts differ between the
        // two.
        if (!s.Weapon.Melee) second = Join(second,
            ScoreText.L("score.crits", "Crits") + " " + s.Crits + " / " + s.MainHits, separator);
        // The reset hint appears only while paused and only if a key is bound.
        if (paused && !string.IsNullOrEmpty(resetKey))
            second = Join(second, ScoreText.L("score.resetHint", "Press {0} to clear").Replace("{0}", resetKey), separator);

        // The top pill sits at offset 0 and returns its bottom, where the second pill's spacing
        // starts.
        float below = Layout(_top, first, 0f);
        if (string.IsNullOrEmpty(second))
        {
            if (_bottom.Back.gameObject.activeSelf) _bottom.Back.gameObject.SetActive(false);
            return;
        }
        if (!_bottom.Back.gameObject.activeSelf) _bottom.Back.gameObject.SetActive(true);
        Layout(_bottom, second, below + Gap);
    }

    // 件数のある部位の割合を 1 行にして返す
    private static string Parts(ScoreSession s)
    {
        int total = 0;
        for (int i = 0; i < ScoreSession.PartGroupCount; i++) total += s.PartCount((PartGroup)i);
        // Returns an empty string when nothing has been hit, so the second line may end up empty.
        if (total == 0) return "";
        var line = "";
        for (int i = 0; i < ScoreSession.PartGroupCount; i++)
        {
            int count = s.PartCount((PartGroup)i);
            if (count != 0)
                line = Join(line, ScoreText.PartName((PartGroup)i) + " " + ScoreText.Percent((float)count / total), "　");
        }
        return line;
    }

    //区切り記号 · の左右に入れる空きの目安（em）
    private const float DotGap = 1.15f;

    private static string Separator(Pill pill)
    {
        var font = pill.Text.font;
        // Reuses the cached string until the pill's font object changes.
        if (pill.Separator != null && pill.SeparatorFont == font) return pill.Separator;
        // · の幅を文字の大きさに対する比で測る
        float dot = pill.Text.GetPreferredValues(UiKit.Fit(font, "·", out _)).x / pill.Text.fontSize;
        float gap = Mathf.Max(0.2f, DotGap - dot / 2f);
        var space = "<space=" + gap.ToString("0.00", CultureInfo.InvariantCulture) + "em>";
        pill.Separator = space + "·" + space;
        pill.SeparatorFont = font;
        return pill.Separator;
    }

    private static string Join(string a, string b, string separator)
    {
        // An empty first part yields only b, so no line starts with a separator.
        return string.IsNullOrEmpty(a) ? b : a + separator + b;
    }

    // 行の上の中央に、文字幅に合わせた横長の丸い帯を置く
    private static float Layout(Pill pill, string text, float y)
    {
        UiKit.Set(pill.Text, text);
        // Example: text 200 wide with PadX 12 × Scale ≈ 14.19 gives 228.39, rounded up to 229.
        var width = pill.Text.GetPreferredValues(pill.Text.text).x + pill.PadX * 2f;
        var rect = pill.Back.rectTransform;
        // y is negated because the pill hangs from the root's top and later pills go further down.
        rect.anchoredPosition = new Vector2(0, -y);
        rect.sizeDelta = new Vector2(Mathf.Ceil(width), pill.Height);
        return y + pill.Height;
    }

    private Pill MakePill(string name, float fontSize, float padX, float padY, Color color)
    {
        //高さは文字の 1.3 倍に上下の余白を足して丸め、角は高さの半分で丸める
        float height = Mathf.Round(fontSize * 1.3f + padY * 2f);
        var back = UiKit.Image(name, _root, PillColor, UiKit.Rounded(Mathf.FloorToInt(height / 2f), true, true));
        var rect = back.rectTransform;
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        var text = UiKit.Text("Text", rect, null, fontSize, color, TextAlignmentOptions.Midline);
        // 文字は帯いっぱいに広げて中央にそろえる
        var textRect = text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.pivot = new Vector2(0.5f, 0.5f);
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
        return new Pill { Back = back, Text = text, PadX = padX, Height = height };
    }
}
