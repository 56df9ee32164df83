// One test a job, through the plugin as the loader starts it in the stand-in game.
using NumbersGuy.Capture;
using NumbersGuy.Display;
using NumbersGuy.Localization;
using NumbersGuy.Scoreboard;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Xunit;

namespace NumbersGuy.Tests;

/// <summary>
/// Loads the plugin through an Overlay in each test and checks each job end to end: the written
/// config, settings edited before load, the figures HitCapture records, the ScoreboardTracker
/// session rules, the language catalog and the example overlay in two languages. Most tests drive
/// the game with Run scripts. The tracker test instead wires a HitAssembler directly into a tracker
/// and controls time through a captured local.
/// </summary>
public class JobTests
{
    [Fact]
    public void LoadingThePluginWritesEveryConfigEntryAndCreatesTheOverlay()
    {
        using var overlay = new Overlay();
        var config = File.ReadAllText(overlay.ConfigPath);
        // Every entry is written with its default value, and two entries named Targets both
        // default to Dummies.
        foreach (var key in new[] { "Enabled = true", "HoldTime = 3", "Scale = 1", "ShowDamageOverTime = false", "ReduceAnimation = false",
                     "Style = Panel", "ResetKey = F9", "Log = false" })
            Assert.Contains(key, config);
        Assert.Equal(2, config.Split("Targets = Dummies").Length - 1);
        // FindObjectsOfTypeAll also returns inactive objects, so the overlay object is found
        // whether or not it is active.
        Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name == "Numbers Guy" && o.GetComponent<HudRoot>() != null);
    }

    [Fact]
    public void EditedSettingsAreWhatTheNextRunUsesAndAnUnreadableOneFallsBack()
    {
        // Formula.Scale=big cannot be parsed, so its value falls back to 1 and the load log says
        // so, while the other edits take effect.
        using var overlay = new Overlay("Scoreboard.Style=Line", "Formula.Enabled=false", "Scoreboard.ResetKey=F7", "Formula.Scale=big");
        Assert.Contains("Style = Line", File.ReadAllText(overlay.ConfigPath));
        Assert.Equal(1f, Plugin.FormulaScale.Value);
        Assert.Contains("\"Formula.Scale\" could not be parsed", overlay.LoadLog);
        // With the formula off, no Formula element is drawn. Line style draws the scoreboard's
        // bottom text with the edited key, and pressing F7 empties it.
        var printed = overlay.Run("level", "weapon Rifle damage=40 cooldown=0.1 magazine=30 reload=2", "shoot", "hit dummy head", "wait 6", "screen");
        Assert.DoesNotContain("Formula/", printed);
        Assert.Contains("Scoreboard Line/Bottom/Text: ", printed);
        Assert.Contains("Press F7 to clear", printed);
        Assert.Contains("(no text)", overlay.Run("press F7", "screen"));
    }

    [Fact]
    public void TheCaptureRecordsShotsProjectilesAndNestedHitsAsTheGameComputedThem()
    {
        using var overlay = new Overlay();
        var shots = new List<ShotRecord>();
        var projectiles = new List<ShotRecord>();
        var hits = new List<HitRecord>();
        // Keeping the handlers in locals lets finally remove the same delegates even if Run
        // throws, leaving no handler on the static events for later tests.
        Action<ShotRecord> onShot = shots.Add, onProjectile = projectiles.Add;
        Action<HitRecord> onHit = hits.Add;
        HitCapture.ShotFired += onShot;
        HitCapture.ProjectileFired += onProjectile;
        HitCapture.HitCommitted += onHit;
        try
        {
            overlay.Run("weapon Gun damage=10 pellets=2 crit=0.2", "shoot", "hit dummy head crit bonus=1.5 headshot=2 resist=0.5 > hit dummy2 body type=Fire damage=4 oil ghost=1");
        }
        finally
        {
            HitCapture.ShotFired -= onShot;
            HitCapture.ProjectileFired -= onProjectile;
            HitCapture.HitCommitted -= onHit;
        }
        Assert.Single(shots);
        // One shot with two pellets raises one ShotFired and two ProjectileFired.
        Assert.Equal(2, projectiles.Count);
        Assert.Equal("Gun", shots[0].Weapon.name);
        var outer = hits.Single(h => h.ParentSequence == 0);
        var inner = hits.Single(h => h.ParentSequence != 0);
        Assert.Equal(outer.Sequence, inner.ParentSequence);
        // 10 × 1.5 team mark = 15; × 2 crit × (1.5 head × 2 headshot) = 90; × 0.5 = 45.
        Assert.Equal((15f, 3f, 2f, 90f, 0.5f, 45f, true, 0.2f), (outer.Incoming, outer.PartMultiplier, outer.HeadshotBonus, outer.BeforeResistance, outer.Mitigation, outer.Final, outer.TargetIsDummy, outer.CritChance));
        // (4 × 2 oil + 1 ghost) × body 1 = 9.
        Assert.Equal((DamageType.Fire, 4f, 1f, 9f, 9f), (inner.DamageType, inner.Incoming, inner.HeadshotBonus, inner.BeforeResistance, inner.Final));
    }

    [Fact]
    public void TheTrackerKeepsTheCurrentWeaponsSession()
    {
        var gun = new GameObject("Gun").AddComponent<Weapon>();
        gun.cooldown = 0.5f;
        var knife = new GameObject("Knife").AddComponent<Weapon>();
        var dummy = new GameObject("dummy").AddComponent<Unit>();
        dummy.isTrainingDummy = true;
        var enemy = new GameObject("enemy").AddComponent<Unit>();
        // The tracker is fed only through the assembler's outcomes, and the handler captures now
        // and enemies, so each Flush reads their current values.
        var tracker = new ScoreboardTracker();
        var assembler = new HitAssembler();
        bool enemies = false;
        float now = 0f;
        assembler.ShotResolved += outcome => tracker.OnOutcome(outcome, now, enemies);
        int sequence = 0;
        void Hit(Weapon weapon, Unit target, PerfectRandom.Sulfur.Core.HitboxColliders.Parts part, bool crit) =>
            assembler.Add(new HitRecord { Sequence = ++sequence, Weapon = weapon, Target = target, TargetIsDummy = target.isTrainingDummy, Part = part, IsCritical = crit, CritChance = 0.25f, Incoming = 10f, PartMultiplier = 1f, Final = 10f });

        tracker.OnShot(new ShotRecord { Time = 0f, Weapon = gun });
        for (int i = 0; i < 3; i++) tracker.OnProjectile(new ShotRecord { Time = 0f, Weapon = gun });
        now = 0.2f;
        Hit(gun, dummy, PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Head, true);
        Hit(gun, dummy, PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Leg, false);
        Hit(gun, enemy, PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Body, false);
        assembler.Flush();
        var session = tracker.Current;
        // The enemy hit is left out while enemies is false. The dummy takes two main hits, one of
        // them a crit, for 20 damage, with the head and a leg, counted as limbs, once each.
        Assert.Equal((1, 3, 2, 1, 20f, false), (session.Shots, session.Projectiles, session.MainHits, session.Crits, session.TotalDamage, session.HitEnemies));
        Assert.Equal((1, 1, 0), (session.PartCount(PartGroup.Head), session.PartCount(PartGroup.Limbs), session.PartCount(PartGroup.Body)));

        enemies = true;
        // Once enemies count, the next shot and the enemy body hit raise the counts and set
        // HitEnemies.
        tracker.OnShot(new ShotRecord { Time = 0.3f, Weapon = gun });
        Hit(gun, enemy, PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Body, false);
        assembler.Flush();
        Assert.Equal((2, 3, true), (session.Shots, session.MainHits, session.HitEnemies));

        // At 10 seconds the session reads as paused. A new hit from the same weapon resumes the
        // same session, and Duration stays 0.2, so the idle gap is not added.
        now = 10f;
        Assert.True(session.IsPaused(now));
        Hit(gun, dummy, PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Head, false);
        assembler.Flush();
        Assert.Same(session, tracker.Current);
        Assert.False(session.IsPaused(now));
        Assert.Equal(0.2f, session.Duration, 3);

        // A hit from another weapon opens a new session for that weapon, and Reset leaves no
        // current session.
        Hit(knife, dummy, PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Head, false);
        assembler.Flush();
        Assert.NotSame(session, tracker.Current);
        Assert.Equal(knife.GetInstanceID(), tracker.Current.Weapon.Id);
        tracker.Reset();
        Assert.Null(tracker.Current);
    }

    [Fact]
    public void ACatalogLoadsThroughLangTextForTheGamesLanguage()
    {
        using var overlay = new Overlay();
        overlay.Run("lang fr");
        // Forget drops the cached catalog, so Reload has to find the French file beside the plugin
        // assembly, from a path ending in lang.
        LangText.Forget();
        Assert.True(LangText.Reload(HudRoot.DirectoryOf(typeof(Plugin).Assembly.Location)));
        Assert.Equal("fr", LangText.GameCode);
        Assert.Equal("En pause", LangText.Get("score.paused", "Paused"));
        Assert.EndsWith("lang", LangText.LoadedFrom);
    }

    [Fact]
    public void TheExampleShowsTheFormulaAndTheCardInTheGamesLanguage()
    {
        using var overlay = new Overlay();
        var texts = Overlay.Texts(overlay.Run("level", "weapon Rifle damage=40 cooldown=0.1 magazine=30 reload=2 crit=0.1", "shoot", "hit dummy head crit", "screen"));
        // The first eight texts that are not rotating read 40 weapon damage, 2 crit, 1.5 head =
        // 120, since 40 × 2 × 1.5 = 120.
        Assert.Equal(new[] { "40", "weapon damage", "2", "crit", "1.5", "head", "=", "120" }, texts.Where(t => !t.Contains("rotate")).Take(8));
        Assert.Contains("Range · Rifle", texts);
        // After switching to Japanese and waiting, the card title is translated while the weapon
        // name stays as it is, and the menu still hides the overlay.
        texts = Overlay.Texts(overlay.Run("lang ja", "wait 5", "screen"));
        Assert.Contains("射撃場 ・ Rifle", texts);
        Assert.Contains("(the overlay is hidden)", overlay.Run("menu", "screen"));
    }
}
