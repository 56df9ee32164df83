// FormulaBuilder.Build on hand-made hits with the English fallbacks, and its number formats.
using NumbersGuy.Formula;
using Xunit;

namespace NumbersGuy.Tests;

/// <summary>
/// Checks the text, labels and tones that FormulaBuilder.Build produces for hand-made HitTerms
/// lists, passing null as the second argument and reading the English labels that result, along
/// with the rounding of FormatFactor and FormatDamage. The cases cover a single hit, add-ons with
/// factors of their own, and fizzled and dropped add-ons. They also cover nested and orphaned hits,
/// pellet grouping, lists that fall back to a bare total, unmodified hits and an empty list.
/// </summary>
public class FormulaBuilderTests
{
    /// <summary>
    /// Builds a plain hit on the body with no factors, whose Final is given directly.
    /// </summary>
    static HitTerms Hit(float incoming, float final, string type = "Normal") => new() { Incoming = incoming, Final = final, DamageType = type, Part = BodyPart.Body };

    static FormulaLine Build(params HitTerms[] hits) => FormulaBuilder.Build(hits, null);

    /// <summary>
    /// Joins the label of every non-operator token in order; the result token has an empty label,
    /// which is why the expected strings end in a bar.
    /// </summary>
    static string Labels(FormulaLine line) => string.Join("|", line.Tokens.Where(t => t.Tone != TokenTone.Operator).Select(t => t.Label));

    /// <summary>
    /// With part factor 1.5 a lone 10 is simply multiplied. Adding a ghost 5 or a fire add-on 4
    /// makes a sum that has to be bracketed, ( 10 + 5 ) × 1.5 = 22.5. With part factor 1 no factor
    /// is shown, and the sum goes unbracketed.
    /// </summary>
    [Theory]
    [InlineData(0f, 1.5f, 0f, "10 × 1.5 = 15", "weapon damage|chest|")]
    [InlineData(5f, 1.5f, 0f, "( 10 + 5 ) × 1.5 = 22.5", "weapon damage|ghost|chest|")]
    [InlineData(0f, 1.5f, 4f, "( 10 + 4 ) × 1.5 = 21", "weapon damage|fire add-on|chest|")]
    [InlineData(5f, 1f, 0f, "10 + 5 = 15", "weapon damage|ghost|")]
    [InlineData(0f, 1f, 4f, "10 + 4 = 14", "weapon damage|fire add-on|")]
    public void OneHitBracketsASumOnlyWhenAnOuterFactorFollows(float ghost, float part, float fire, string text, string labels)
    {
        var hits = new List<HitTerms> { new() { Incoming = 10, GhostBonus = ghost, PartFactor = part, Part = BodyPart.Thorax, Final = (10 + ghost) * part } };
        // The add-on shares the main hit's part factor, so it joins the main bracket even though
        // its part is Head, and only one part label appears.
        if (fire > 0) hits.Add(new() { Incoming = fire, DamageType = "Fire", PartFactor = part, Part = BodyPart.Head, Final = fire * part });
        var line = FormulaBuilder.Build(hits, null);
        Assert.Equal(text, line.Text);
        Assert.Equal(labels, Labels(line));
        // In every row the last token is the result.
        Assert.Equal(TokenTone.Result, line.Tokens[^1].Tone);
    }

    [Fact]
    public void AddOnsWithOtherOuterFactorsEachGetTheirOwnGroup()
    {
        // The crit's 2 sits next to the weapon damage as 10 × 2, the ghost 5 is added inside the
        // bracket, and the head factor 2 applies to the whole, giving 50. The fire add-on has its
        // own mitigation, so it forms a separate term, 4 × 0.5 = 2, for a total of 52.
        var main = new HitTerms { Incoming = 10, GhostBonus = 5, PartFactor = 2, Part = BodyPart.Head, Crit = true, Final = 50 };
        var fire = new HitTerms { Incoming = 4, DamageType = "Fire", Mitigation = 0.5f, Final = 2 };
        var line = Build(main, fire);
        Assert.Equal("( 10 × 2 + 5 ) × 2 + 4 × 0.5 = 52", line.Text);
        Assert.Equal("weapon damage|crit|ghost|head|fire add-on|resistance 50%|", Labels(line));
        Assert.True(line.HasCrit);
        // a crit on an add-on alone leaves HasCrit unset
        fire.Crit = true;
        main.Crit = false;
        Assert.False(Build(main, fire).HasCrit);
    }

    [Fact]
    public void AFizzledAddOnShowsWhileAddOnsThatRoundToZeroAreDropped()
    {
        // With Final 0, incoming 5 and mitigation 0, the fire add-on still shows as 5 × 0 and
        // reads as resistance 100%. The Frost hit with no damage and the Dark hit of 0.04, which
        // formats to 0, add no tokens.
        var fizzled = new HitTerms { Incoming = 5, DamageType = "Fire", Mitigation = 0f, Final = 0 };
        var line = Build(Hit(10, 10), fizzled, Hit(0, 0, "Frost"), Hit(0.04f, 0.04f, "Dark"));
        Assert.Equal("10 + 5 × 0 = 10", line.Text);
        // The tokens run 10, +, 5, ×, 0, so index 4 is the mitigation factor.
        Assert.Equal("resistance 100%", line.Tokens[4].Label);
    }

    [Fact]
    public void NestedHitsFollowAsSumsAndHiddenHitsStillCountInTheTotal()
    {
        // The chain names main's Sequence as its parent and is appended as + 3. The tiny nested
        // hit and the orphan, whose parent 9 is not in the list, stay out of the text but still
        // count: 20 + 3 + 0.04 + 0.04 = 23.08, shown as 23.1.
        var main = new HitTerms { Sequence = 1, Incoming = 10, PartFactor = 2, Part = BodyPart.Head, Final = 20 };
        var chain = new HitTerms { ParentSequence = 1, Incoming = 3, DamageType = "Electric", Final = 3 };
        var tiny = new HitTerms { Nested = true, Incoming = 1, DamageType = "Fire", Final = 0.04f };
        var orphan = new HitTerms { ParentSequence = 9, Incoming = 0.04f, DamageType = "Holy", Final = 0.04f };
        var line = Build(main, chain, tiny, orphan);
        Assert.Equal("10 × 2 + 3 = 23.1", line.Text);
        // Index 4 is the chain's 3 in 10 × 2 + 3, and Electric reads as shock.
        Assert.Equal("shock", line.Tokens[4].Label);
        Assert.Equal(23.08f, line.Result, 4);
    }

    [Fact]
    public void PelletsAreGroupedLargestFirstThenByFirstAppearance()
    {
        // Each pellet deals 10 × part factor, doubled on a crit and halved by the 0.5 mitigation.
        HitTerms Pellet(BodyPart part, float factor, bool crit = false) =>
            new() { Incoming = 10, Part = part, PartFactor = factor, Crit = crit, Mitigation = 0.5f, Final = 10 * factor * (crit ? 2 : 1) * 0.5f };
        // Groups run by count, largest first, with ties in order of first appearance: three legs
        // at 0.5, then body before head at two each because a body pellet came first, then the
        // crit head with its factor doubled to 4. That gives 1.5 + 2 + 4 + 4 = 11.5, times 10 and
        // 0.5 = 57.5, and the two fire add-ons fold into + 5 for 62.5.
        var line = Build(Pellet(BodyPart.Body, 1), Pellet(BodyPart.Head, 2), Pellet(BodyPart.Head, 2), Pellet(BodyPart.Head, 2, true),
            Pellet(BodyPart.Leg, 0.5f), Pellet(BodyPart.Leg, 0.5f), Pellet(BodyPart.Leg, 0.5f), Pellet(BodyPart.Body, 1),
            Hit(2, 2, "Fire"), Hit(3, 3, "Fire"));
        Assert.Equal("10 × ( 0.5×3 + 1×2 + 2×2 + 4×1 ) × 0.5 + 5 = 62.5", line.Text);
        Assert.Equal("per pellet|leg (3)|body (2)|head (2)|head crit (1)|resistance 50%|fire add-on|", Labels(line));
        // The four tokens keyed pg are the groups, toned by factor: below 1 Down, exactly 1 Plain,
        // above 1 Up.
        Assert.Equal(new[] { TokenTone.Down, TokenTone.Plain, TokenTone.Up, TokenTone.Up }, line.Tokens.Where(t => t.Key.StartsWith("pg")).Select(t => t.Tone));
        Assert.True(line.HasCrit);
        // an add-on without a damage type is summed under an empty name
        Assert.Equal("10 × ( 1×2 ) × 0.5 + 3 = 13", Build(Pellet(BodyPart.Body, 1), Pellet(BodyPart.Body, 1), Hit(3, 3, null)).Text);
    }

    [Fact]
    public void HitsThatCannotShareOneLineShowOnlyTheirTotal()
    {
        // Two separate hits of 10 and 8 plus a nested 1 give 19; a ghost bonus alongside a crit
        // gives 15 + 25 = 40; add-ons with no main hit give 4 + 2 = 6. Each list collapses to a
        // single result token labelled with its hit count.
        var apart = Build(Hit(10, 10), Hit(8, 8), new HitTerms { Nested = true, Incoming = 1, Final = 1 });
        var ghostCrit = Build(new HitTerms { Incoming = 10, GhostBonus = 5, Final = 15 }, new HitTerms { Incoming = 10, GhostBonus = 5, Crit = true, Final = 25 });
        var onlyAddOns = Build(new HitTerms { Incoming = 4, AddOn = true, Final = 4 }, new HitTerms { Incoming = 2, AddOn = true, Final = 2 });
        foreach (var (line, text, label) in new[] { (apart, "19", "3 hits"), (ghostCrit, "40", "2 hits"), (onlyAddOns, "6", "2 hits") })
        {
            var only = Assert.Single(line.Tokens);
            Assert.Equal((text, label, TokenTone.Result), (only.Text, only.Label, only.Tone));
        }
    }

    [Theory]
    [InlineData("Normal", false, "weapon damage · no modifiers")]
    [InlineData("Fire", true, "fire tick · no modifiers")]
    [InlineData("Explosive", false, "explosion · no modifiers")]
    public void AnUnmodifiedHitIsOneTokenWithoutAResult(string type, bool periodic, string label)
    {
        // An unmodified hit keeps its number under a label naming its kind, with a periodic Fire
        // hit reading as a tick, and no result token follows.
        var hit = Hit(12, 12, type);
        hit.Periodic = periodic;
        var only = Assert.Single(Build(hit).Tokens);
        Assert.Equal(("12", label), (only.Text, only.Label));
    }

    [Theory]
    [InlineData(0.75f, "0.75", "resistance 25%", -1)]
    [InlineData(1.2f, "1.2", "weakness 20%", 1)]
    [InlineData(0.998f, "0.998", "resistance 0.2%", -1)]
    public void MitigationReadsAsResistanceOrWeakness(float mitigation, string text, string label, int up)
    {
        // The tokens run 10, ×, factor, so index 2 is the mitigation. Below 1 it reads as
        // resistance of the missing share, 0.75 giving 25% and 0.998 giving 0.2%; above 1 it reads
        // as weakness, 1.2 giving 20%.
        var hit = Hit(10, 10 * mitigation);
        hit.Mitigation = mitigation;
        var res = Build(hit).Tokens[2];
        Assert.Equal((text, label, up > 0 ? TokenTone.Up : TokenTone.Down), (res.Text, res.Label, res.Tone));
    }

    /// <summary>
    /// FormatFactor keeps up to four decimals, so 0.9996 stays and 0.00004 becomes 0, and it passes
    /// NaN through. FormatDamage keeps one decimal: 12.25 gives 12.3, 0.05 gives 0.1, 0.04 gives 0,
    /// and 12.0 prints as 12.
    /// </summary>
    [Theory]
    [InlineData(true, 0.998f, "0.998")]
    [InlineData(true, 0.9996f, "0.9996")]
    [InlineData(true, 0.00004f, "0")]
    [InlineData(true, 1.25f, "1.25")]
    [InlineData(true, float.NaN, "NaN")]
    [InlineData(false, 12.0f, "12")]
    [InlineData(false, 12.25f, "12.3")]
    [InlineData(false, 0.05f, "0.1")]
    [InlineData(false, 0.04f, "0")]
    public void NumbersRoundAsTheFormatsSay(bool factor, float value, string expected)
    {
        Assert.Equal(expected, factor ? FormulaBuilder.FormatFactor(value) : FormulaBuilder.FormatDamage(value));
    }

    [Fact]
    public void NoHitsThrow()
    {
        // A null list and an empty list both throw ArgumentException, so every call needs at least
        // one hit.
        Assert.Throws<ArgumentException>(() => FormulaBuilder.Build(null, null));
        Assert.Throws<ArgumentException>(() => FormulaBuilder.Build(new List<HitTerms>(), null));
    }
}
