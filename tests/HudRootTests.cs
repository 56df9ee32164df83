// HudRoot through the stand-in game: formula target choice, live-view gating, reset key, failing frames; HitProbeLog lines.
using System.Reflection;
using NumbersGuy.Capture;
using Xunit;

namespace NumbersGuy.Tests;

/// <summary>
/// Drives the overlay through scripted Run commands, each of which returns the printed log and
/// screen, and checks what HudRoot shows. It covers which target the formula explains and when
/// periodic ticks are explained. It also checks that the overlay hides outside a live view, when
/// the reset key clears the scoreboard, and how a failing frame is handled. The last test reads the
/// [hit] log lines, including a MISMATCH warning for a record whose figures do not agree.
/// </summary>
public class HudRootTests
{
    /// <summary>
    /// Splits output into lines and trims any trailing carriage return, so whole-line checks match
    /// on either line ending.
    /// </summary>
    private static string[] Lines(string printed) => printed.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

    /// <summary>
    /// With the Dummies scope only the dummy's 40 is explained. Once enemies are in scope the
    /// enemy's larger 90 is shown instead, and the other value appears nowhere in the overlay
    /// texts.
    /// </summary>
    [Theory]
    [InlineData("Dummies", "40", "90")]
    [InlineData("DummiesAndEnemies", "90", "40")]
    public void TheFormulaExplainsTheLargestTargetInScope(string scope, string shown, string other)
    {
        using var o = new Overlay("Formula.Targets=" + scope, "Scoreboard.Style=Off", "Debug.Log=true");
        var printed = o.Run("level", "weapon Rifle damage=40", "shoot", "hit dummy body", "hit enemy1 body damage=90", "screen");
        Assert.Contains("[Info:Numbers Guy] [formula] " + shown, Lines(printed));
        Assert.Contains(shown, Overlay.Texts(printed));
        Assert.DoesNotContain(other, Overlay.Texts(printed));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TicksAreExplainedOnlyWhenDamageOverTimeIsShown(bool show)
    {
        using var o = new Overlay("Formula.ShowDamageOverTime=" + show.ToString().ToLowerInvariant(), "Debug.Log=true");
        var printed = o.Run("level", "hit dummy body tick type=Fire damage=5", "screen");
        // A Fire tick produces a formula log line only when ShowDamageOverTime is on.
        Assert.Equal(show, printed.Contains("[formula]"));
    }

    [Theory]
    [InlineData("menu", "level")]
    [InlineData("hud off", "hud on")]
    [InlineData("die", "level")]
    public void TheOverlayShowsOnlyInALiveView(string hide, string restore)
    {
        // Each row hides the overlay one way (menu, HUD off or death) and then restores it; the
        // earlier 40 shows again, so hiding keeps the data.
        using var o = new Overlay();
        Assert.DoesNotContain("(the overlay is hidden)", o.Run("level", "weapon Rifle damage=40", "shoot", "hit dummy body", "screen"));
        Assert.Contains("(the overlay is hidden)", o.Run(hide, "screen"));
        var printed = o.Run(restore, "screen");
        Assert.DoesNotContain("(the overlay is hidden)", printed);
        Assert.Contains("40", Overlay.Texts(printed));
    }

    [Fact]
    public void TheResetKeyClearsTheScoreboardOnlyInALiveView()
    {
        using var o = new Overlay("Debug.Log=true");
        // F9 pressed in the menu does nothing: after returning to the level the scoreboard is
        // still drawn.
        var printed = o.Run("level", "weapon Rifle damage=40", "shoot", "hit dummy body", "menu", "press F9", "wait 0.1", "level", "screen");
        Assert.DoesNotContain("cleared by the reset key", printed);
        Assert.Contains("Scoreboard/", printed);
        printed = o.Run("press F9", "screen");
        Assert.Contains("[Info:Numbers Guy] [scoreboard] cleared by the reset key", Lines(printed));
        Assert.DoesNotContain("Scoreboard/", printed);
    }

    [Fact]
    public void AFailingFrameHidesTheOverlayLogsOnceAndRecovers()
    {
        using var o = new Overlay();
        Assert.DoesNotContain("(the overlay is hidden)", o.Run("level", "weapon Rifle damage=40", "shoot", "hit dummy body", "screen"));
        // FormulaHoldTime is static, so it is put back before the asserts, and a failing assert
        // cannot leave it null for later tests.
        var hold = Plugin.FormulaHoldTime;
        Plugin.FormulaHoldTime = null;
        var printed = o.Run("wait 0.5", "screen");
        Plugin.FormulaHoldTime = hold;
        Assert.Contains("(the overlay is hidden)", printed);
        // Half a second of failing frames logs the error line exactly once.
        Assert.Single(Lines(printed), l => l.StartsWith("[Error:Numbers Guy] The overlay failed"));
        Assert.DoesNotContain("(the overlay is hidden)", o.Run("screen"));
    }

    [Fact]
    public void TheHitLogChecksEveryHitAndMarksNestedOnes()
    {
        using var o = new Overlay("Debug.Log=true");
        var hits = Lines(o.Run("level", "weapon Rifle damage=40 crit=0.2",
            "hit dummy head crit oil ghost=5 bonus=1.5 headshot=2 resist=0.5 > hit enemy1 body type=Fire explosion=50 falloff=0.6")).Where(l => l.Contains("[hit]")).ToArray();
        Assert.Equal(2, hits.Length);
        Assert.All(hits, l => Assert.StartsWith("[Info:Numbers Guy] [hit] #", l));
        Assert.All(hits, l => Assert.DoesNotContain("MISMATCH", l));
        // The fourth space-separated word is the hit's #number; the inner hit joined by > is
        // logged first and names the outer one.
        var outer = hits[1].Split(' ')[3];
        Assert.Contains(" (inside " + outer + ") ", hits[0]);
        Assert.DoesNotContain("(inside", hits[1]);

        // Reads the backing field of HitCapture's HitCommitted by reflection and calls it directly
        // with a record whose 40 before resistance times 0.5 mitigation makes 20 against a Final
        // of 40, which the log flags as MISMATCH.
        var raise = (Action<HitRecord>)typeof(HitCapture).GetField("HitCommitted", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var console = Console.Out;
        var log = new StringWriter();
        // The warning is caught by redirecting Console.Out, and the previous writer is put back
        // right after the call.
        Console.SetOut(log);
        raise(new HitRecord { Sequence = 999, Incoming = 40, PartMultiplier = 1, BeforeResistance = 40, Mitigation = 0.5f, Final = 40 });
        Console.SetOut(console);
        Assert.Contains(Lines(log.ToString()), l => l.StartsWith("[Warning:Numbers Guy] [hit] #999") && l.Contains("MISMATCH"));
    }
}
