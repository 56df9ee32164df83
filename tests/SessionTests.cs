// ScoreSession: lead-in window, pauses, rates, paper figures, part groups and the change counter.
using NumbersGuy.Formula;
using NumbersGuy.Scoreboard;
using Xunit;

namespace NumbersGuy.Tests;

public class SessionTests
{
    private static readonly WeaponInfo Rifle = new() { Cooldown = 0.1f, MagazineSize = 30, ReloadTime = 2f };

    private static HitTerms T(float final = 10f, float incoming = 0f, BodyPart part = BodyPart.Body, bool crit = false) =>
        new() { Final = final, Incoming = incoming, Part = part, Crit = crit };

    [Fact]
    public void RoundsInTheLeadInWindowCountAndOnlyShotsMoveTheStart()
    {
        var s = new ScoreSession(Rifle, 10f, new[] { 8.4f, 9f, 9.8f, 10.5f }, new[] { 8.4f, 8.6f, 9.5f, 10.5f });
        Assert.Equal(2, s.Shots);
        Assert.Equal(2, s.Projectiles);
        Assert.Equal(9f, s.StartTime);
        Assert.Equal(0, s.Version);
    }

    [Fact]
    public void PauseAfterFiveSilentSecondsAndResumeBanksTheStretch()
    {
        var s = new ScoreSession(Rifle, 10f, null, null);
        s.AddHit(14f, true, T(), 0f);
        Assert.False(s.IsPaused(18.9f));
        Assert.True(s.IsPaused(19f));
        s.Resume(25f, null, null);
        s.AddHit(27f, true, T(), 0f);
        s.AddHit(26f, true, T(), 0f);
        Assert.Equal(27f, s.LastHitTime);
        Assert.Equal(6f, s.Duration, 4);
    }

    [Theory]
    [InlineData(false, 2, 1, 0, 0.25f, true)]
    [InlineData(false, 1, 1, 0, 1f, false)]
    [InlineData(false, 2, 1, 0, 0.2f, false)]
    [InlineData(true, 0, 2, 0, 1f, true)]
    [InlineData(true, 5, 1, 1, 1f, false)]
    public void RatesNeedAQuarterSecondAndTwoShotsOrTwoMeleeHits(bool melee, int shots, int mainHits, int otherHits, float end, bool hasRate)
    {
        var s = new ScoreSession(new WeaponInfo { Melee = melee }, 0f, Enumerable.Repeat(0f, shots).ToList(), null);
        for (int i = 0; i < mainHits; i++) s.AddHit(end, true, T(), 0f);
        for (int i = 0; i < otherHits; i++) s.AddHit(end, false, T(), 0f);
        Assert.Equal(hasRate, s.HasRate);
        Assert.Equal(hasRate ? 10f * (mainHits + otherHits) / end : 0f, s.Dps, 3);
    }

    [Theory]
    [InlineData(0.1f, 30, 2f, 1, 400f, 240f)]
    [InlineData(0.1f, 30, 2f, 4, 400f, 40f * 8 / 2.8f)]
    [InlineData(0.1f, 30, 2f, 0, 400f, 240f)]
    [InlineData(0f, 30, 2f, 1, 0f, 0f)]
    [InlineData(0.1f, 0, 2f, 1, 400f, 0f)]
    [InlineData(0.1f, 30, 0f, 1, 400f, 0f)]
    public void PaperRatesFollowCooldownMagazineAndReload(float cooldown, int magazine, float reload, int ammo, float burst, float sustained)
    {
        var s = new ScoreSession(new WeaponInfo { Cooldown = cooldown, MagazineSize = magazine, ReloadTime = reload, AmmoPerShot = ammo }, 0f, null, null);
        s.AddHit(0f, true, T(incoming: 40f), 0f);
        Assert.Equal(burst, s.PaperBurstDps, 3);
        Assert.Equal(sustained, s.PaperSustainedDps, 3);
    }

    [Fact]
    public void ProjectilesPerShotScaleThePaperShotAndHitRateIsClamped()
    {
        var s = new ScoreSession(Rifle, 0f, null, null);
        s.AddHit(0f, true, T(incoming: 30f), 0f);
        s.AddHit(0f, true, T(incoming: 50f), 0f);
        s.AddHit(0f, false, T(incoming: 500f), 0f);
        Assert.Equal(1f, s.ProjectilesPerShot);
        Assert.Equal(0f, s.HitRate);
        Assert.Equal(40f, s.PaperDamagePerShot, 4);
        s.AddProjectile();
        Assert.Equal(1f, s.HitRate);
        s.AddShot();
        s.AddShot();
        for (int i = 1; i < 16; i++) s.AddProjectile();
        Assert.Equal(8f, s.ProjectilesPerShot);
        Assert.Equal(320f, s.PaperDamagePerShot, 3);
        Assert.Equal(0.125f, s.HitRate, 4);
    }

    [Fact]
    public void MainHitsFillPartGroupsAndOtherHitsOnlyAddDamage()
    {
        var s = new ScoreSession(Rifle, 0f, null, null);
        foreach (BodyPart part in Enum.GetValues<BodyPart>()) s.AddHit(0f, true, T(part: part, crit: part == BodyPart.Eye), 0.2f);
        s.AddHit(0f, false, T(final: 100f, part: BodyPart.Head, crit: true), 1f);
        Assert.Equal(new[] { 1, 1, 1, 2, 2, 2 }, Enum.GetValues<PartGroup>().Select(s.PartCount));
        Assert.Equal(9, s.MainHits);
        Assert.Equal(1, s.Crits);
        Assert.Equal(0.2f, s.AverageCritChance, 4);
        Assert.Equal(190f, s.TotalDamage);
    }

    [Fact]
    public void VersionChangesWithEveryCountAndOnlyARealEnemyChange()
    {
        var s = new ScoreSession(Rifle, 0f, new[] { 0f }, null);
        s.AddShot();
        s.AddProjectile();
        s.AddHit(1f, false, T(), 0f);
        Assert.Equal(3, s.Version);
        s.HitEnemies = true;
        s.HitEnemies = true;
        Assert.Equal(4, s.Version);
        s.HitEnemies = false;
        s.Resume(10f, new[] { 9f }, null);
        Assert.Equal(6, s.Version);
    }
}

public class RedrawGateTests
{
    [Fact]
    public void TheGateOpensOnlyForAChangeOfWhatIsDrawn()
    {
        I2.Loc.LocalizationManager.AddLanguage("French", "fr", new Dictionary<string, string>());
        NumbersGuy.Localization.LangText.Forget();
        var gate = new RedrawGate();
        var s = new ScoreSession(new WeaponInfo(), 0f, null, null);
        Assert.True(gate.Changed(s, false, "F9"));
        Assert.False(gate.Changed(s, false, "F9"));
        s.AddShot();
        Assert.True(gate.Changed(s, false, "F9"));
        Assert.True(gate.Changed(s, true, "F9"));
        Assert.True(gate.Changed(s, true, "F7"));
        Assert.True(gate.Changed(new ScoreSession(new WeaponInfo(), 0f, null, null), true, "F7"));
        gate.Invalidate();
        Assert.True(gate.Changed(s, true, "F7"));
        I2.Loc.LocalizationManager.CurrentLanguageCode = "fr";
        NumbersGuy.Localization.LangText.Reload(null);
        Assert.True(gate.Changed(s, true, "F7"));
        Assert.False(gate.Changed(s, true, "F7"));
        NumbersGuy.Localization.LangText.Forget();
    }
}
