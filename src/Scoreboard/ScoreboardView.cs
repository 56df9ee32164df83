/*
 * Builds the top-right score card once and then rewrites it in place from a ScoreSession. Show
 * first asks the shared RedrawGate whether anything changed. Begin then resets the running top
 * offset _y. Each row helper places its elements at _y and moves it down, and End hides pooled
 * rows not used this pass and sizes the card to the final _y. Text rows are pooled in _rows and
 * reused by position, so a shorter pass leaves later rows hidden rather than destroyed. Fonts are
 * kept in fields because rows created later take the current semibold font.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using NumbersGuy.Display;

namespace NumbersGuy.Scoreboard;

//画面右上に出す記録の枠。見出し、大きな DPS、各行、部位の内訳の横棒と見本を並べる
internal sealed class ScoreboardView
{
    //全体を 1.1829134（元から約 18% 増し）倍に広げて見やすくする
    private const float Scale = 1.1829134f;

    //寸法はすべて Scale を掛けた値で持つ
    private const float Width = 295.72836f;
    /// <summary>
    /// Right and Top are the card's distances from the canvas's top-right corner, applied once in
    /// the constructor.
    /// </summary>
    private const float Right = 21.292442f;
    private const float Top = 295.72836f;
    private const float Border = 2f;
    /// <summary>
    /// The header band is the strip of orange frame left uncovered above the body panel; content
    /// starts at HeaderHeight plus PadTop.
    /// </summary>
    private const float HeaderHeight = 30.755749f;
    private const float PadX = 10.646221f;
    private const float PadTop = 5.914567f;
    private const float PadBottom = 8.280394f;
    private const float FontSize = 14.194962f;
    private const float LineHeight = 22.002188f;
    private const float SmallFontSize = 13.012048f;
    private const float HeaderFontSize = 15.377874f;
    private const float BigFontSize = 35.487404f;
    private const float BigHeight = 37.261772f;
    private const float BarHeight = 10.646221f;
    /// <summary>
    /// RowGap has several uses: half of it spaces groups of rows, AddRow adds it as space beside
    /// the right-hand value, and PartsBar uses it as the side of each legend square.
    /// </summary>
    private const float RowGap = 9.463307f;

    private static readonly Color Orange = UiKit.Hex(0xFCB041, 1f);
    private static readonly Color Ink = UiKit.Hex(0x231E20, 1f);
    private static readonly Color BodyColor = new(0.18039216f, 0.24313726f, 0.25882354f, 0.93f);
    private static readonly Color TextColor = UiKit.Hex(0xE4E6DF, 1f);
    /// <summary>
    /// One colour per PartGroup index 0 to 5; a group's bar segment and legend square take the same
    /// entry, so the array must hold six.
    /// </summary>
    private static readonly Color[] PartColors =
    {
        UiKit.Hex(0xDBD3C3, 1f), UiKit.Hex(0xF1583A, 1f), UiKit.Hex(0xFCB041, 1f), UiKit.Hex(0xADB96A, 1f), UiKit.Hex(0x6A91A2, 1f), UiKit.Hex(0x8C9C9E, 1f)
    };

    private readonly RectTransform _card;
    private readonly TextMeshProUGUI _headerLeft;
    private readonly TextMeshProUGUI _headerRight;
    private readonly float _headerWidth;
    private readonly TextMeshProUGUI _big;
    private readonly TextMeshProUGUI _bigNote;
    private readonly RectTransform _bar;
    /// <summary>
    /// _barParts, _legendSquares and _legendTexts are parallel arrays indexed by the PartGroup
    /// value.
    /// </summary>
    private readonly Image[] _barParts = new Image[ScoreSession.PartGroupCount];
    private readonly Image[] _legendSquares = new Image[ScoreSession.PartGroupCount];
    private readonly TextMeshProUGUI[] _legendTexts = new TextMeshProUGUI[ScoreSession.PartGroupCount];
    /// <summary>
    /// _rows only grows; _rowCount is how many of its label/value pairs the current Show has used.
    /// </summary>
    private readonly List<Row> _rows = new();
    private readonly RedrawGate _gate = new();
    private TMP_FontAsset _semibold;
    private TMP_FontAsset _bold;
    private TMP_FontAsset _numbers;
    private int _rowCount;
    /// <summary>
    /// _y is where the next element's top goes, measured down from the card's top; Begin resets it
    /// and each helper advances it.
    /// </summary>
    private float _y;

    /// <summary>
    /// Creates every element up front with fixed anchors, then leaves the card inactive until the
    /// first Show.
    /// </summary>
    public ScoreboardView(RectTransform canvas, TMP_FontAsset bold, TMP_FontAsset semibold)
    {
        _semibold = semibold;
        _bold = bold;

        var obj = new GameObject("Scoreboard", typeof(RectTransform), typeof(CanvasGroup));
        _card = (RectTransform)obj.transform;
        _card.SetParent(canvas, false);
        _card.anchorMin = new Vector2(1f, 1f);
        _card.anchorMax = new Vector2(1f, 1f);
        _card.pivot = new Vector2(1f, 1f);
        //画面右上から Right と Top だけ離して置く
        _card.anchoredPosition = new Vector2(-Right, -Top);

        var group = obj.GetComponent<CanvasGroup>();
        // 操作の邪魔をしない
        group.interactable = false;
        group.blocksRaycasts = false;

        // The frame fills the card, and the body is inset by Border on three sides and by
        // HeaderHeight at the top, so the frame shows as a thin edge plus the header band.
        Stretch(UiKit.Image("Frame", _card, Orange, UiKit.Rounded(12, true, true)).rectTransform, 0, 0, 0, 0);
        Stretch(UiKit.Image("Body", _card, BodyColor, UiKit.Rounded(10, false, true)).rectTransform,
            Border, HeaderHeight, Border, Border);

        float pad = Border + PadX;
        // Title and state share one header box, aligned left and right; FitTitle later narrows the
        // title so it stops before the state text.
        _headerLeft = UiKit.Text("Title", _card, bold, HeaderFontSize, Ink, TextAlignmentOptions.MidlineLeft);
        _headerRight = UiKit.Text("State", _card, bold, SmallFontSize, Ink, TextAlignmentOptions.MidlineRight);
        float innerWidth = Width - Border * 2 - PadX * 2;
        UiKit.Place(_headerLeft.rectTransform, pad, 0, innerWidth, HeaderHeight);
        UiKit.Place(_headerRight.rectTransform, pad, 0, innerWidth, HeaderHeight);
        _headerLeft.overflowMode = TextOverflowModes.Truncate;
        _headerWidth = innerWidth;

        _big = UiKit.Text("Dps", _card, bold, BigFontSize, Orange, TextAlignmentOptions.BottomLeft);
        _bigNote = UiKit.Text("DpsNote", _card, semibold, FontSize, TextColor, TextAlignmentOptions.BottomRight);

        // 部位の内訳は1本の横棒で見せ、色が何を表すかを下の行に見本でそろえる
        var background = UiKit.Image("Parts", _card, Color.white, UiKit.Rounded(4, true, true));
        // The Mask with its own graphic hidden clips the segment images to the rounded background,
        // so the bar's ends are rounded and the white never shows.
        background.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        _bar = background.rectTransform;
        for (var i = 0; i < _barParts.Length; i++)
        {
            _barParts[i] = UiKit.Image("Part" + i, _bar, PartColors[i], null);
            _legendSquares[i] = UiKit.Image("Key" + i, _card, PartColors[i], UiKit.Rounded(2, true, true));
            _legendTexts[i] = UiKit.Text("KeyText" + i, _card, semibold, SmallFontSize, TextColor,
                TextAlignmentOptions.MidlineLeft);
        }

        //表示するまでは隠しておく
        obj.SetActive(false);
    }

    /// <summary>
    /// Updates every existing text and stores the fonts for rows AddRow creates later; the gate is
    /// invalidated so the next Show redraws even with unchanged figures.
    /// </summary>
    public void SetFonts(TMP_FontAsset bold, TMP_FontAsset semibold)
    {
        _gate.Invalidate();
        _semibold = semibold;
        _bold = bold;
        _headerLeft.font = bold;
        _headerRight.font = bold;
        _big.font = bold;
        _bigNote.font = semibold;
        for (var i = 0; i < _legendTexts.Length; i++) _legendTexts[i].font = semibold;
        for (var i = 0; i < _rows.Count; i++)
        {
            _rows[i].Left.font = semibold;
            _rows[i].Right.font = semibold;
        }
    }

    /// <summary>
    /// Only stored here; BigRow applies it at the next redraw, which the invalidated gate lets
    /// through.
    /// </summary>
    public void SetNumberFont(TMP_FontAsset numbers)
    {
        _gate.Invalidate();
        _numbers = numbers;
    }

    //武器名の幅を、ヘッダーの内側の幅から状態の幅と PadX を引いた残りに合わせる
    private void FitTitle()
    {
        // Example: with the inner width about 270.44 and a state text 80 wide, the title gets
        // 270.44 − 80 − 10.65 ≈ 179.79, and Truncate cuts anything longer; the 0.5 tolerance skips
        // resizing on tiny changes.
        float available = Mathf.Max(0f, _headerWidth - _headerRight.preferredWidth - PadX);
        var rect = _headerLeft.rectTransform;
        if (Mathf.Abs(rect.sizeDelta.x - available) > 0.5f) rect.sizeDelta = new Vector2(available, rect.sizeDelta.y);
    }

    public void Hide()
    {
        _gate.Invalidate();
        if (_card.gameObject.activeSelf) _card.gameObject.SetActive(false);
    }

    public void Show(ScoreSession s, bool paused, string resetKey)
    {
        // Does no layout at all when the gate reports the same state as the last drawn one.
        if (!_gate.Changed(s, paused, resetKey)) return;
        Begin();

        string title = s.HitEnemies ? ScoreText.L("score.headerFight", "Fight · {0}") : ScoreText.L("score.headerRange", "Range · {0}");
        UiKit.Set(_headerLeft, title.Replace("{0}", s.Weapon.Name));
        UiKit.Set(_headerRight, paused ? ScoreText.L("score.paused", "Paused") : ScoreText.L("score.recording", "● Recording"));
        // Must follow setting the state text, because FitTitle measures that text's preferred
        // width.
        FitTitle();

        BigRow(s.HasRate ? ScoreText.Dps(s.Dps) : "—", ScoreText.DimText(ScoreText.L("score.measured", "DPS (measured)")));
        // The paper line appears only for non-melee weapons with a positive burst rate; when
        // sustained is zero or less it shows burst alone.
        if (!s.Weapon.Melee && s.PaperBurstDps > 0f)
        {
            //計算できたときだけ連射間隔とリロードの時間を含む定常を併記する
            float sustained = s.PaperSustainedDps;
            string paper = sustained > 0f
                ? ScoreText.L("score.paperLine", "On paper: sustained {0} · burst {1}")
                    .Replace("{0}", ScoreText.Dps(sustained)).Replace("{1}", ScoreText.Dps(s.PaperBurstDps))
                : ScoreText.L("score.paperBurst", "On paper: burst {0}").Replace("{0}", ScoreText.Dps(s.PaperBurstDps));
            AddRow(ScoreText.DimText(paper), "");
        }
        // Half a RowGap sets the plain rows apart from the DPS block above them.
        _y += RowGap / 2f;
        AddRow(ScoreText.L("score.time", "Time"), ScoreText.Seconds(s.Duration));
        AddRow(ScoreText.L("score.damage", "Total damage"), ScoreText.Amount(s.TotalDamage));
        HitRow(s);
        CritRow(s);

        // Adds nothing and leaves _y unchanged when no part has been hit.
        PartsBar(s);

        // 消すキーが割り当てられているときだけ案内を出す
        if (!string.IsNullOrEmpty(resetKey))
        {
            _y += RowGap / 2f;
            AddRow(ScoreText.DimText(ScoreText.L("score.resetHint", "Press {0} to clear").Replace("{0}", resetKey)), "");
        }
        End();
    }

    //射撃数が分かる近接以外の武器では 命中/射撃 と命中率を、それ以外は命中数だけを出す
    private void HitRow(ScoreSession s)
    {
        // Example: 12 hits from 16 projectiles shows "12 / 16 shots" followed by the rate from
        // s.HitRate; melee weapons or zero projectiles show only the hit count.
        if (!s.Weapon.Melee && s.Projectiles > 0)
        {
            // 命中率は 命中/射撃 を含めた行に出す
            string hits = ScoreText.L("score.hitsOf", "{0} / {1} shots")
                .Replace("{0}", s.MainHits.ToString(CultureInfo.InvariantCulture))
                .Replace("{1}", s.Projectiles.ToString(CultureInfo.InvariantCulture));
            AddRow(ScoreText.L("score.hits", "Hits"), hits + "　" + ScoreText.Percent(s.HitRate));
            return;
        }
        AddRow(ScoreText.L("score.hits", "Hits"), s.MainHits.ToString(CultureInfo.InvariantCulture));
    }
    private void CritRow(ScoreSession s)
    {
        // Melee weapons get no crit row, so their card is one row shorter.
        if (s.Weapon.Melee) return;
        AddRow(ScoreText.L("score.crits", "Crits"),
            s.Crits + " / " + s.MainHits + "　" + ScoreText.DimText(ScoreText.L("score.critChance", "chance {0}").Replace("{0}", ScoreText.Percent(s.AverageCritChance))));
    }
    private void PartsBar(ScoreSession s)
    {
        int total = 0;
        // A zero total hides the bar and every legend entry and returns before any division by
        // total.
        for (var p = 0; p < ScoreSession.PartGroupCount; p++) total += s.PartCount((PartGroup)p);
        bool any = total > 0;
        if (_bar.gameObject.activeSelf != any) _bar.gameObject.SetActive(any);
        for (var p = 0; p < ScoreSession.PartGroupCount; p++)
        {
            bool shown = any && s.PartCount((PartGroup)p) > 0;
            if (_legendSquares[p].gameObject.activeSelf != shown) _legendSquares[p].gameObject.SetActive(shown);
            if (_legendTexts[p].gameObject.activeSelf != shown) _legendTexts[p].gameObject.SetActive(shown);
        }
        if (!any) return;

        float innerWidth = Width - Border * 2 - PadX * 2;
        float left = Border + PadX;
        _y += RowGap / 2f;
        UiKit.Place(_bar, left, _y, innerWidth, BarHeight);

        //各部位の割合をそのまま横幅に写す
        float offset = 0f;
        for (var p = 0; p < ScoreSession.PartGroupCount; p++)
        {
            // Example: counts 3, 1, 0, 0, 0, 0 give total 4 and widths 0.75 × 270.44 ≈ 202.83 and
            // ≈ 67.61; zero-count groups get zero width, and the offsets add up to the full inner
            // width.
            float width = innerWidth * s.PartCount((PartGroup)p) / total;
            UiKit.Place(_barParts[p].rectTransform, offset, 0, width, BarHeight);
            offset += width;
        }
        // _y moves by SmallFontSize rather than BarHeight, leaving a small gap above the legend.
        _y += SmallFontSize;

        // 見本と「部位名 割合」は次の行へそのまま続けて置く。幅は実際に表示している文言のものに合わせ、
        // 収まらなくなったところでだけ行を変え、行には収まっている数だけを置く
        float x = left;
        // Each square is RowGap wide, its label starts 3 × Scale past it (gap ≈ 13.01), and legend
        // lines are 1.55 × the small font, about 20.17 high.
        float dot = RowGap;
        float lineHeight = SmallFontSize * 1.55f;
        float gap = dot + 3f * Scale;
        for (var p = 0; p < ScoreSession.PartGroupCount; p++)
        {
            int count = s.PartCount((PartGroup)p);
            if (count == 0) continue;
            var text = _legendTexts[p];
            UiKit.Set(text, ScoreText.PartName((PartGroup)p) + " " + ScoreText.Percent((float)count / total));
            float width = text.GetPreferredValues(text.text).x;
            float used = gap + width;
            // Wraps only when the line already holds an entry, so an entry wider than the card
            // still gets a line of its own.
            if (x > left && x + used > left + innerWidth)
            {
                x = left;
                _y += lineHeight;
            }
            // Centres the square on the line: (20.17 − 9.46) / 2 ≈ 5.35 below the line's top.
            UiKit.Place(_legendSquares[p].rectTransform, x, _y + (lineHeight - dot) / 2f, dot, dot);
            UiKit.Place(text.rectTransform, x + dot + 3f * Scale, _y, width + 2f, lineHeight);
            // The next entry starts after this one's square, label and a PadX space.
            x += used + PadX;
        }
        _y += lineHeight;
    }

    private void Begin()
    {
        // Re-activates the card in case Hide ran, then resets row use and places content just
        // below the header.
        if (!_card.gameObject.activeSelf) _card.gameObject.SetActive(true);
        _rowCount = 0;
        _y = HeaderHeight + PadTop;
    }

    private void End()
    {
        // Hides pooled rows this pass did not reach, so rows from a longer earlier pass do not
        // linger.
        for (var i = _rowCount; i < _rows.Count; i++)
        {
            if (_rows[i].Left.gameObject.activeSelf) _rows[i].Left.gameObject.SetActive(false);
            if (_rows[i].Right.gameObject.activeSelf) _rows[i].Right.gameObject.SetActive(false);
        }
        _card.sizeDelta = new Vector2(Width, _y + PadBottom + Border);
    }

    // いちばん上の大きな値（DPSなど）を描き、続く行をその下へ置く
    private void BigRow(string value, string note)
    {
        float innerWidth = Width - Border * 2 - PadX * 2;
        float left = Border + PadX;

        // 大きな値には数値フォントを使い、その字を持たないときは太字へ戻す
        var font = _numbers != null && UiKit.Covers(_numbers, value) ? _numbers : _bold;
        if (_big.font != font) _big.font = font;
        UiKit.Set(_big, value);
        UiKit.Set(_bigNote, note);
        UiKit.Place(_big.rectTransform, left, _y, innerWidth, BigHeight);
        // The note's box is 3 × Scale shorter than the value's, so the bottom-aligned note sits
        // that much higher.
        UiKit.Place(_bigNote.rectTransform, left, _y, innerWidth, BigHeight - 3f * Scale);
        _y += BigHeight;
    }

    // 左の文字は右の値の幅を除いた残りに収め、収まらなければ縮める
    private void AddRow(string left, string right)
    {
        // Creates a new pair only when every pooled row is already used this pass.
        if (_rowCount == _rows.Count)
        {
            var rowLeft = ShrinkToFit(UiKit.Text("RowLeft", _card, _semibold, FontSize, TextColor,
                TextAlignmentOptions.MidlineLeft));
            var rowRight = UiKit.Text("RowRight", _card, _semibold, FontSize, TextColor,
                TextAlignmentOptions.MidlineRight);
            _rows.Add(new Row { Left = rowLeft, Right = rowRight });
        }
        var row = _rows[_rowCount++];
        if (!row.Left.gameObject.activeSelf) row.Left.gameObject.SetActive(true);
        if (!row.Right.gameObject.activeSelf) row.Right.gameObject.SetActive(true);
        UiKit.Set(row.Left, left);
        UiKit.Set(row.Right, right);
        // PadX は左右に適用される。右が無い行には残りの枠の幅をすべて渡す
        float innerWidth = Width - Border * 2 - PadX * 2;
        float left0 = Border + PadX;
        // Example: a right value 100 wide reserves 109.46, leaving the label ≈ 160.97; a label
        // never gets less than 30% of the inner width, about 81.13.
        float rightReserve = string.IsNullOrEmpty(right)
            ? 0f : row.Right.GetPreferredValues(row.Right.text).x + RowGap;
        UiKit.Place(row.Left.rectTransform, left0, _y, Mathf.Max(innerWidth - rightReserve, innerWidth * 0.3f), LineHeight);
        // The value box spans the full inner width and is right-aligned, so every value ends at
        // the same edge.
        UiKit.Place(row.Right.rectTransform, left0, _y, innerWidth, LineHeight);
        _y += LineHeight;
    }

    // 左の文字は幅に収まらないとき元の 7 割まで自動で縮める
    private static TextMeshProUGUI ShrinkToFit(TextMeshProUGUI text)
    {
        // Lets TextMeshPro size the label between FontSize and 70% of it, about 14.19 down to
        // 9.94.
        text.enableAutoSizing = true;
        text.fontSizeMax = FontSize;
        text.fontSizeMin = FontSize * 0.7f;
        return text;
    }

    private static void Stretch(RectTransform rect, float left, float top, float right, float bottom)
    {
        // Anchors span the parent and the offsets inset each edge by the given amount; top and
        // right are negated because offsetMax is measured from the upper-right corner.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    private sealed class Row
    {
        public TextMeshProUGUI Left;
        public TextMeshProUGUI Right;
    }
}
