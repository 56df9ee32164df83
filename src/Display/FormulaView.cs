/*
 * Draws a FormulaLine as a row of token objects under a top-centred root, and animates every
 * change from the time values it is given. Show applies a line, or parks it in _pending when it
 * arrives within MinGap of the last one. Tick clamps the scale, applies any parked line, starts
 * the fade-out once the hold time runs out, and then calls Evaluate. Evaluate writes positions,
 * scales and alphas each frame. Apply either swaps values in place when the signature matches, or
 * rebuilds the order while reusing tokens by key so that survivors slide from their old X. Every
 * animation is a Tween struct started at a given time and read back through Eased and Done, so
 * nothing moves unless Tick is called with increasing times.
 */
using NumbersGuy.Formula;
using TMPro;
using UnityEngine;

namespace NumbersGuy.Display;

/// <summary>
/// Owns every GameObject it creates under _root. Clear destroys them all, and SetFonts calls Clear,
/// so tokens are always built with the current fonts.
/// </summary>
internal sealed class FormulaView
{
    /// <summary>
    /// Shortest time in seconds between two applied lines. A line shown sooner waits in _pending,
    /// and only the latest such line survives until Tick applies it.
    /// </summary>
    const float MinGap = 0.125f;
    /// <summary>
    /// Every layout size below is multiplied by this one factor, so they can all be resized
    /// together.
    /// </summary>
    const float Scale = 1.1829134f;
    /// <summary>
    /// Distance of the root's top edge below the canvas top. Evaluate and Clear both return the
    /// root to -Top.
    /// </summary>
    const float Top = 70f * Scale;
    const float Gap = 10f * Scale;
    const float NumberSize = 40f * Scale;
    const float ResultSize = 46f * Scale;
    const float BorrowedOperatorSize = 30f * Scale;
    /// <summary>
    /// The label row sits under the number row at LabelTop, and both the root and each token box
    /// are NumberHeight + LabelHeight tall.
    /// </summary>
    const float NumberHeight = 42f * Scale;
    const float LabelSize = 14f * Scale;
    const float LabelTop = 44f * Scale;
    const float LabelHeight = 19.6f * Scale;

    static readonly Color TextColor = Hex(0xE4E6DF);
    static readonly Color LabelColor = Hex(0xC9CFC6);
    static readonly Color OperatorColor = Hex(0xB9C0B8);
    static readonly Color UpColor = Hex(0xF1583A);
    static readonly Color DownColor = Hex(0x8FB3C2);
    static readonly Color ResultColor = Hex(0xFCB041);

    /// <summary>
    /// Sideways offsets the root passes through during one shake, read at evenly spaced points by
    /// ReadShake. The list starts and ends at 0, so the line comes back to centre.
    /// </summary>
    static readonly float[] ShakeKeys = { 0f, -3f, 3f, -2f, 0f };

    readonly RectTransform _root;

    // A line wider than 94% of the canvas is scaled down until it fits.
    const float MaxWidthShare = 0.94f;

    /// <summary>
    /// Unscaled width of the laid-out row. Layout sets it and Tick uses it to clamp the scale; it
    /// is 0 until the first Layout.
    /// </summary>
    float _lineWidth;
    readonly CanvasGroup _group;

    /// <summary>
    /// Live tokens by key, so a token can carry over from one line to the next. Tokens being
    /// removed leave this map but stay in _removing.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, Token> _tokens = new System.Collections.Generic.Dictionary<string, Token>();
    /// <summary>
    /// Live tokens in left-to-right display order; Layout and Evaluate both walk this list.
    /// </summary>
    readonly System.Collections.Generic.List<Token> _order = new System.Collections.Generic.List<Token>();
    /// <summary>
    /// Tokens fading out after leaving the line. Evaluate destroys each one when its TokenTween
    /// ends.
    /// </summary>
    readonly System.Collections.Generic.List<Token> _removing = new System.Collections.Generic.List<Token>();

    TMP_FontAsset _numberFont;
    TMP_FontAsset _labelFont;
    /// <summary>
    /// Signature of the last applied line. A match lets Apply update values in place instead of
    /// rebuilding the row.
    /// </summary>
    string _signature;
    /// <summary>
    /// Time of the last Apply. It starts at negative infinity so the first Show is never held back,
    /// and the hold time before fading counts from it.
    /// </summary>
    float _lastShow = float.NegativeInfinity;
    FormulaLine _pending;
    Tween _shake;
    Tween _fadeIn;
    Tween _fadeOut;
    /// <summary>
    /// Set when the hold time runs out and cleared by Clear or by a new Apply. While it is set,
    /// Evaluate reads _fadeOut.
    /// </summary>
    bool _fading;

    /// <summary>
    /// Anchors and pivots the root at the top centre of the canvas, so token X values are offsets
    /// from that centre. The CanvasGroup neither takes input nor blocks raycasts.
    /// </summary>
    public FormulaView(RectTransform canvas)
    {
        var root = new GameObject("Formula", typeof(RectTransform), typeof(CanvasGroup));
        _root = (RectTransform)root.transform;
        _root.SetParent(canvas, false);
        _root.anchorMin = new Vector2(0.5f, 1f);
        _root.anchorMax = new Vector2(0.5f, 1f);
        _root.pivot = new Vector2(0.5f, 1f);
        _root.sizeDelta = new Vector2(0f, NumberHeight + LabelHeight);
        _root.anchoredPosition = new Vector2(0f, -Top);
        _group = root.GetComponent<CanvasGroup>();
        _group.interactable = false;
        _group.blocksRaycasts = false;
    }

    /// <summary>
    /// True while any live or fading-out token exists.
    /// </summary>
    public bool IsShowing => _order.Count > 0 || _removing.Count > 0;

    /// <summary>
    /// Only a real change of either font clears the view, since existing tokens keep the fonts they
    /// were built with. The next line is then built from scratch.
    /// </summary>
    public void SetFonts(TMP_FontAsset numbers, TMP_FontAsset labels)
    {
        if (numbers == _numberFont && labels == _labelFont)
        {
            return;
        }
        _numberFont = numbers;
        _labelFont = labels;
        Clear();
    }

    /// <summary>
    /// Null or empty lines are ignored. For example, if the last apply was at 10.00 and Show comes
    /// at 10.05, the gap is 0.05 &lt; 0.125, so the line waits and Tick applies it at 10.125 or
    /// later.
    /// </summary>
    public void Show(FormulaLine line, float now)
    {
        if (line == null || line.Tokens.Count == 0)
        {
            return;
        }
        if (now - _lastShow < MinGap)
        {
            _pending = line;
            return;
        }
        // A line applied now replaces any parked one, which is older.
        _pending = null;
        Apply(line, now);
    }

    /// <summary>
    /// Meant to run every frame with the current time. holdTime is the number of seconds after the
    /// last Apply before the 0.30 s fade-out starts, and scale is the wanted uniform scale before
    /// clamping.
    /// </summary>
    public void Tick(float now, float holdTime, float scale)
    {
        // Clamp the line to the canvas before the scale is applied.
        RectTransform parent = _root.parent as RectTransform;
        if (parent != null && _lineWidth > 0f)
        {
            float max = parent.rect.width * MaxWidthShare;
            if (_lineWidth * scale > max)
            {
                scale = max / _lineWidth;
            }
        }
        _root.localScale = new Vector3(scale, scale, 1f);

        // A parked line is applied before the fade check, so its Apply cancels any fade that was
        // about to start.
        if (_pending != null && now - _lastShow >= MinGap)
        {
            FormulaLine line = _pending;
            _pending = null;
            Apply(line, now);
        }

        // The fade-out can start only once per hold, because _fading blocks a restart. Apply
        // clears _fading, so each new line gets a full hold time.
        if (_order.Count > 0 && !_fading && now >= _lastShow + holdTime)
        {
            _fading = true;
            _fadeOut = Tween.Begin(now, 0f, 0.30f, CubicBezier.EaseIn);
        }
        // When the fade ends, everything is destroyed and Evaluate is skipped for this frame.
        if (_fading && _fadeOut.Done(now))
        {
            Clear();
            return;
        }

        Evaluate(now);
    }

    /// <summary>
    /// Destroys live and fading tokens at once and resets every tween, the alpha and the root
    /// position. The next Apply then counts as a first show, with staggered entry.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < _order.Count; i++)
        {
            Object.Destroy(_order[i].Root.gameObject);
        }
        for (int i = 0; i < _removing.Count; i++)
        {
            Object.Destroy(_removing[i].Root.gameObject);
        }
        _order.Clear();
        _removing.Clear();
        _tokens.Clear();
        _signature = null;
        _pending = null;
        _fading = false;
        _fadeOut = default(Tween);
        _fadeIn = default(Tween);
        _shake = default(Tween);
        _group.alpha = 1f;
        _root.anchoredPosition = new Vector2(0f, -Top);
    }

    /// <summary>
    /// Reads the reduce-animation setting on every call. With it on, values still change but no
    /// per-token tweens start, removed tokens are destroyed at once, and only a first show fades
    /// the whole group in.
    /// </summary>
    void Apply(FormulaLine line, float now)
    {
        bool reduced = Plugin.ReduceFormulaAnimation.Value;
        // True when a line is already on screen. It turns off the entry stagger and the group
        // fade-in.
        bool replaced = _order.Count > 0;
        string signature = line.Signature;
        // A new line cancels any running fade-out, so the hold starts again.
        _fading = false;
        _fadeOut = default(Tween);

        // An unchanged signature lets each changed value swap in place.
        if (replaced && signature == _signature)
        {
            for (int i = 0; i < line.Tokens.Count; i++)
            {
                FormulaToken incoming = line.Tokens[i];
                // Keys are looked up directly here, relying on a matching signature to carry the
                // same token keys as the line on screen.
                Token token = _tokens[incoming.Key];
                // Only a changed text starts a motion, while tone and label are rewritten every
                // time.
                if (token.Number.Text != incoming.Text)
                {
                    token.Number.Text = incoming.Text;
                    if (!reduced)
                    {
                        if (incoming.Tone == TokenTone.Result)
                        {
                            // A changed result punches from 1.18 back to 1.
                            StartNumber(token, NumberMotion.Punch, Tween.Begin(now, 0f, 0.14f, CubicBezier.Punch), 1.18f);
                        }
                        else
                        {
                            StartNumber(token, NumberMotion.SwapUp, Tween.Begin(now, 0f, 0.11f, CubicBezier.EaseOut), 1f);
                        }
                    }
                }
                SetTone(token, incoming.Tone);
                token.Label.Text = incoming.Label;
            }
            Layout();
        }
        else
        {
            // Records each live token's X before Layout so that survivors can slide from there.
            System.Collections.Generic.Dictionary<string, float> oldX = new System.Collections.Generic.Dictionary<string, float>();
            for (int i = 0; i < _order.Count; i++)
            {
                oldX[_order[i].Key] = _order[i].X;
            }

            var keys = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < line.Tokens.Count; i++)
            {
                keys.Add(line.Tokens[i].Key);
            }
            // Tokens whose key is missing from the new line leave _tokens at once, so a key that
            // comes back later gets a fresh token.
            for (int i = 0; i < _order.Count; i++)
            {
                Token token = _order[i];
                if (keys.Contains(token.Key))
                {
                    continue;
                }
                _tokens.Remove(token.Key);
                if (reduced)
                {
                    Object.Destroy(token.Root.gameObject);
                    continue;
                }
                else
                {
                    // The removed token fades and shrinks over 0.11 s while the survivors slide.
                    token.Removing = true;
                    token.ResultPop = false;
                    token.TokenTween = Tween.Begin(now, 0f, 0.11f, CubicBezier.EaseIn);
                    _removing.Add(token);
                }
            }

            // The order is rebuilt from the incoming line. Reused tokens keep their objects and
            // only take the new text, label and tone.
            _order.Clear();
            for (int i = 0; i < line.Tokens.Count; i++)
            {
                FormulaToken incoming = line.Tokens[i];
                Token token;
                if (!_tokens.TryGetValue(incoming.Key, out token))
                {
                    token = Create(incoming);
                    _tokens[incoming.Key] = token;
                }
                else
                {
                    token.Number.Text = incoming.Text;
                    token.Label.Text = incoming.Label;
                    SetTone(token, incoming.Tone);
                }
                _order.Add(token);
            }

            // Layout runs before the motion loop so that each token's new X is known.
            Layout();

            int enter = 0;
            for (int i = 0; i < _order.Count; i++)
            {
                Token token = _order[i];
                float previous;
                if (oldX.TryGetValue(token.Key, out previous))
                {
                    // For example, a survivor that was at -40 and is now laid out at 20 gets
                    // SlideFrom -60 and eases back to no offset. Moves of half a unit or less
                    // don't slide.
                    float from = previous - token.X;
                    if (!reduced && Mathf.Abs(from) > 0.5f)
                    {
                        token.SlideFrom = from;
                        token.Slide = Tween.Begin(now, 0f, 0.14f, CubicBezier.Slide);
                    }
                }
                else if (!reduced)
                {
                    // On a first show, each new token starts 0.035 s after the one before it, so
                    // the third one starts at 0.07 s. For a replaced line, all new tokens start
                    // together.
                    float delay = replaced ? 0f : enter * 0.035f;
                    if (token.Tone == TokenTone.Result)
                    {
                        // The result token scales its whole slot from 1.45 to 1 instead of using a
                        // number motion, and starts 0.02 s after its stagger.
                        token.ResultPop = true;
                        token.TokenTween = Tween.Begin(now, delay + 0.02f, 0.21f, CubicBezier.Pop);
                    }
                    else
                    {
                        Tween slot = Tween.Begin(now, delay, 0.18f, CubicBezier.Pop);
                        if (IsCritFactor(token.Key))
                        {
                            // The crit factor punches in from 1.6 while it fades in on the slot's curve.
                            StartNumber(token, NumberMotion.CritPopIn, Tween.Begin(now, delay, 0.22f, CubicBezier.Punch), 1.6f);
                            token.NumberFade = slot;
                        }
                        else
                        {
                            StartNumber(token, NumberMotion.PopIn, slot, 1f);
                        }
                        // The label rises starting 0.06 s after its number starts.
                        token.LabelRise = Tween.Begin(now, delay + 0.06f, 0.16f, CubicBezier.EaseOut);
                    }
                    enter++;
                }
            }
        }

        // Any line with a crit shakes the whole root, whether it was swapped in place or rebuilt.
        if (line.HasCrit && !reduced)
        {
            _shake = Tween.Begin(now, 0f, 0.13f, CubicBezier.Linear);
        }
        if (reduced && !replaced)
        {
            _fadeIn = Tween.Begin(now, 0f, 0.12f, CubicBezier.Linear);
        }

        // Both are stored last, so the gap and the hold for the next call count from this line.
        _signature = signature;
        _lastShow = now;
    }

    /// <summary>
    /// The `.crit` multiplier token.
    /// </summary>
    static bool IsCritFactor(string key)
    {
        return key == "crit" || key.EndsWith(".crit");
    }

    /// <summary>
    /// The single assignment point for a number motion. <paramref name="punchFrom"/> is the
    /// scale a punch starts from.
    /// </summary>
    static void StartNumber(Token token, NumberMotion motion, Tween tween, float punchFrom)
    {
        // Setting all three together replaces any motion still running on the token, so a new swap
        // cuts the old one short.
        token.Motion = motion;
        token.NumberTween = tween;
        token.PunchFrom = punchFrom;
    }

    /// <summary>
    /// Each token is as wide as the wider of its number and its label, and both text boxes get 8
    /// extra units. Widths come from the current text, so Layout has to run after texts and tones
    /// are set.
    /// </summary>
    void Layout()
    {
        float width = 0f;
        for (int i = 0; i < _order.Count; i++)
        {
            Token token = _order[i];
            token.Width = Mathf.Max(token.Number.PreferredWidth, token.Label.PreferredWidth);
            token.Number.Rect.sizeDelta = new Vector2(token.Width + 8f, NumberHeight);
            token.Label.Rect.sizeDelta = new Vector2(token.Width + 8f, LabelHeight);
            width += token.Width;
        }
        // Gaps fall only between tokens, so a single token has no gap and an empty row has width
        // 0.
        width += Gap * Mathf.Max(0, _order.Count - 1);
        _lineWidth = width;
        // The row is centred on the root. Taking Gap as 10 for this example, widths 30 and 50 give
        // a row of 90, the cursor starts at -45, and the two X values are -30 and 20.
        float cursor = -width * 0.5f;
        for (int i = 0; i < _order.Count; i++)
        {
            Token token = _order[i];
            token.X = cursor + token.Width * 0.5f;
            cursor += token.Width + Gap;
        }
    }

    /// <summary>
    /// Builds a token box parented to the root, an inner number box that the motions move and
    /// scale, the number text centred in that box, and the label pinned LabelTop below the box top.
    /// Texts and tone are set at once so that Layout can measure them.
    /// </summary>
    Token Create(FormulaToken t)
    {
        var root = new GameObject("Token " + t.Key, typeof(RectTransform));
        RectTransform box = (RectTransform)root.transform;
        box.SetParent(_root, false);
        box.anchorMin = new Vector2(0.5f, 1f);
        box.anchorMax = new Vector2(0.5f, 1f);
        box.pivot = new Vector2(0.5f, 1f);
        box.sizeDelta = new Vector2(10f, NumberHeight + LabelHeight);

        // The number sits in its own box and scales about that box's centre.
        var numberBox = new GameObject("Number", typeof(RectTransform));
        RectTransform nb = (RectTransform)numberBox.transform;
        nb.SetParent(box, false);
        nb.anchorMin = new Vector2(0.5f, 1f);
        nb.anchorMax = new Vector2(0.5f, 1f);
        nb.pivot = new Vector2(0.5f, 0.5f);
        nb.sizeDelta = Vector2.zero;
        nb.anchoredPosition = new Vector2(0f, -NumberHeight * 0.5f);

        var token = new Token
        {
            Key = t.Key,
            Root = box,
            NumberBox = nb,
            Number = new ShadowText(nb, "Value", _numberFont, NumberSize, TextAlignmentOptions.Center)
        };
        token.Number.SetFonts(_numberFont, _labelFont);
        token.Number.Rect.anchorMin = new Vector2(0.5f, 0.5f);
        token.Number.Rect.anchorMax = new Vector2(0.5f, 0.5f);
        token.Number.Rect.pivot = new Vector2(0.5f, 0.5f);
        token.Label = new ShadowText(box, "Label", _labelFont, LabelSize, TextAlignmentOptions.Top);
        token.Label.Rect.anchorMin = new Vector2(0.5f, 1f);
        token.Label.Rect.anchorMax = new Vector2(0.5f, 1f);
        token.Label.Rect.pivot = new Vector2(0.5f, 1f);
        token.Label.Rect.anchoredPosition = new Vector2(0f, -LabelTop);

        token.Number.Text = t.Text;
        token.Label.Text = t.Label;
        SetTone(token, t.Tone);
        return token;
    }

    /// <summary>
    /// Tone picks the number colour, and only a result token gives its label the result colour.
    /// </summary>
    static void SetTone(Token token, TokenTone tone)
    {
        token.Tone = tone;
        switch (tone)
        {
            case TokenTone.Up:
                token.Number.Color = UpColor;
                break;
            case TokenTone.Down:
                token.Number.Color = DownColor;
                break;
            case TokenTone.Operator:
                token.Number.Color = OperatorColor;
                break;
            case TokenTone.Result:
                token.Number.Color = ResultColor;
                break;
            default:
                token.Number.Color = TextColor;
                break;
        }
        // An operator drawn from a fallback font gets its own size and a bold style.
        bool borrowedGlyph = tone == TokenTone.Operator && token.Number.UsesFallback;
        // Every tone change resets both size and style, so a token that stops being an operator
        // drops the bold.
        token.Number.SetFontSize(tone == TokenTone.Result ? ResultSize :
            borrowedGlyph ? BorrowedOperatorSize : NumberSize);
        token.Number.SetStyle(borrowedGlyph ? FontStyles.Bold : FontStyles.Normal);
        token.Label.Color = tone == TokenTone.Result ? ResultColor : LabelColor;
    }

    /// <summary>
    /// Multiplies the group fade-in and fade-out alphas together, moves the root sideways by the
    /// shake and down by up to 8 units while fading, then updates each live token and each fading
    /// one.
    /// </summary>
    void Evaluate(float now)
    {
        float groupAlpha = 1f;
        float shake = 0f;
        float fallY = 0f;

        // Finished tweens are reset to default so their Active flag drops and later frames skip
        // them.
        if (_fadeIn.Active)
        {
            groupAlpha *= Mathf.Clamp01(_fadeIn.Eased(now));
            if (_fadeIn.Done(now))
            {
                _fadeIn = default(Tween);
            }
        }
        if (_shake.Active)
        {
            // Shake progress is taken straight from elapsed time over duration and clamped to
            // 0..1.
            float p = Mathf.Clamp01((now - _shake.Start) / _shake.Duration);
            shake = ReadShake(p);
            if (_shake.Done(now))
            {
                _shake = default(Tween);
            }
        }
        if (_fading)
        {
            float t = Mathf.Clamp01(_fadeOut.Eased(now));
            groupAlpha *= 1f - t;
            if (!Plugin.ReduceFormulaAnimation.Value)
            {
                fallY = 8f * t;
            }
        }

        _group.alpha = groupAlpha;
        _root.anchoredPosition = new Vector2(shake, -Top + fallY);

        for (int i = 0; i < _order.Count; i++)
        {
            EvaluateToken(_order[i], now);
        }
        // Walks backwards so that RemoveAt doesn't skip the next entry. A token is destroyed on
        // the frame its tween ends, without being evaluated again.
        for (int i = _removing.Count - 1; i >= 0; i--)
        {
            Token token = _removing[i];
            if (token.TokenTween.Done(now))
            {
                Object.Destroy(token.Root.gameObject);
                _removing.RemoveAt(i);
                continue;
            }
            EvaluateToken(token, now);
        }
    }

    /// <summary>
    /// Interpolates linearly between the keys: 5 keys give 4 segments. For example, p = 0.6 gives
    /// scaled 2.4 and i = 2, which is 40% of the way from 3 to -2, so the result is 1. The Min
    /// keeps p = 1 on the last segment.
    /// </summary>
    static float ReadShake(float p)
    {
        float scaled = p * (ShakeKeys.Length - 1);
        int i = Mathf.Min(ShakeKeys.Length - 2, (int)scaled);
        return Mathf.Lerp(ShakeKeys[i], ShakeKeys[i + 1], scaled - i);
    }

    /// <summary>
    /// Puts the slide and slot scale on the token box, the number motion on the number box, and the
    /// rise on the label. The token alpha from removal or from the result pop multiplies both text
    /// alphas.
    /// </summary>
    static void EvaluateToken(Token token, float now)
    {
        float x = token.X;
        if (token.Slide.Active)
        {
            // The offset starts at SlideFrom and shrinks to 0 as the curve reaches 1.
            x += token.SlideFrom * (1f - token.Slide.Eased(now));
            if (token.Slide.Done(now))
            {
                token.Slide = default(Tween);
            }
        }

        float slotScale = 1f;
        float tokenAlpha = 1f;
        if (token.Removing)
        {
            float t = Mathf.Clamp01(token.TokenTween.Eased(now));
            tokenAlpha = 1f - t;
            // For example, with the eased value at 0.5 during removal, the token has alpha 0.5 and
            // scale 0.85.
            slotScale = Mathf.Lerp(1f, 0.7f, t);
        }
        else if (token.ResultPop)
        {
            // LerpUnclamped passes curve values beyond 0 or 1 straight through to the scale, while
            // the alpha is clamped.
            float p = token.TokenTween.Eased(now);
            slotScale = Mathf.LerpUnclamped(1.45f, 1f, p);
            tokenAlpha = Mathf.Clamp01(p);
            if (token.TokenTween.Done(now))
            {
                token.ResultPop = false;
            }
        }

        token.Root.anchoredPosition = new Vector2(x, 0f);
        token.Root.localScale = new Vector3(slotScale, slotScale, 1f);

        float numberScale = 1f;
        float numberY = 0f;
        float numberAlpha = 1f;
        // Each motion runs from a start state to rest. PopIn starts at scale 0.6 and 10 units up,
        // SwapUp starts 14 units down, and Punch and CritPopIn start at the PunchFrom scale. None
        // leaves the number at rest.
        switch (token.Motion)
        {
            case NumberMotion.PopIn:
            {
                float p = token.NumberTween.Eased(now);
                numberScale = Mathf.LerpUnclamped(0.6f, 1f, p);
                numberY = Mathf.LerpUnclamped(10f, 0f, p);
                numberAlpha = Mathf.Clamp01(p);
                break;
            }
            case NumberMotion.CritPopIn:
            {
                float p = token.NumberTween.Eased(now);
                numberScale = Mathf.LerpUnclamped(token.PunchFrom, 1f, p);
                numberAlpha = Mathf.Clamp01(token.NumberFade.Eased(now));
                break;
            }
            case NumberMotion.SwapUp:
            {
                float p = token.NumberTween.Eased(now);
                numberY = Mathf.LerpUnclamped(-14f, 0f, p);
                numberAlpha = Mathf.Clamp01(p);
                break;
            }
            case NumberMotion.Punch:
            {
                float p = token.NumberTween.Eased(now);
                numberScale = Mathf.LerpUnclamped(token.PunchFrom, 1f, p);
                break;
            }
        }
        if (token.Motion != NumberMotion.None && token.NumberTween.Done(now))
        {
            // The single motion completes ONCE all its channels are settled - CritPopIn holds
            // the punch until its own fade ends.
            if (token.Motion != NumberMotion.CritPopIn || token.NumberFade.Done(now))
            {
                token.Motion = NumberMotion.None;
            }
        }
        token.NumberBox.anchoredPosition = new Vector2(0f, -NumberHeight * 0.5f + numberY);
        token.NumberBox.localScale = new Vector3(numberScale, numberScale, 1f);
        // The number's alpha is its motion alpha times the token alpha.
        token.Number.Alpha = numberAlpha * tokenAlpha;

        float labelAlpha = 1f;
        float labelY = 0f;
        if (token.LabelRise.Active)
        {
            float p = token.LabelRise.Eased(now);
            labelY = Mathf.LerpUnclamped(-4f, 0f, p);
            labelAlpha = Mathf.Clamp01(p);
            if (token.LabelRise.Done(now))
            {
                token.LabelRise = default(Tween);
            }
        }
        token.Label.Rect.anchoredPosition = new Vector2(0f, -LabelTop + labelY);
        token.Label.Alpha = labelAlpha * tokenAlpha;
    }

    /// <summary>
    /// Splits a 0xRRGGBB integer into its red, green and blue bytes and scales each to 0..1, with
    /// alpha always 1.
    /// </summary>
    static Color Hex(int rgb)
    {
        return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
    }

    /// <summary>
    /// A value type, so a tween stored in a field is replaced, not shared. default(Tween) is
    /// inactive, which makes Eased return 1 and Done return true: the resting state.
    /// </summary>
    struct Tween
    {
        public bool Active;
        public float Start;
        public float Duration;
        public CubicBezier Curve;

        public static Tween Begin(float now, float delay, float duration, CubicBezier curve)
        {
            return new Tween { Active = true, Start = now + delay, Duration = duration, Curve = curve };
        }

        /// <summary>
        /// Raw progress is not clamped before it goes to the curve, so it is negative during a
        /// delay and above 1 after the end. Callers clamp where they need to.
        /// </summary>
        public float Eased(float now)
        {
            if (!Active)
            {
                return 1f;
            }
            float raw = (now - Start) / Duration;
            return Curve.Evaluate(raw);
        }

        /// <summary>
        /// Counts from Start, which already includes the delay.
        /// </summary>
        public bool Done(float now)
        {
            return !Active || now >= Start + Duration;
        }
    }

    /// <summary>
    /// Mutable state for one displayed token. Apply sets its targets and tweens, and EvaluateToken
    /// reads them every frame.
    /// </summary>
    sealed class Token
    {
        public string Key;
        public TokenTone Tone;
        public RectTransform Root;
        public RectTransform NumberBox;
        public ShadowText Number;
        public ShadowText Label;
        /// <summary>
        /// Rest centre of the token relative to the root's centre, set by Layout.
        /// </summary>
        public float X;
        public float Width;
        public float SlideFrom;
        public Tween Slide;
        public NumberMotion Motion;
        public Tween NumberTween;
        /// <summary>
        /// Only read for CritPopIn, whose alpha follows this tween apart from the scale punch.
        /// </summary>
        public Tween NumberFade;
        public float PunchFrom;
        public Tween LabelRise;
        /// <summary>
        /// True while a new result token's slot pop runs. EvaluateToken clears it when the pop
        /// ends, and Apply clears it when the token starts its removal.
        /// </summary>
        public bool ResultPop;
        public Tween TokenTween;
        public bool Removing;
    }

    /// <summary>
    /// EvaluateToken returns a motion to None once its tweens finish, leaving the number at rest.
    /// </summary>
    enum NumberMotion
    {
        None,
        PopIn,
        CritPopIn,
        SwapUp,
        Punch
    }
}
