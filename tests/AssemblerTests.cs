// HitAssembler: roots, shot keys, targets, roles, add-ons and the formula terms of buffered hits.
using NumbersGuy.Capture;
using NumbersGuy.Display;
using NumbersGuy.Formula;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Xunit;

namespace NumbersGuy.Tests;

/// <summary>
/// Feeds hand-built HitRecord values into a new HitAssembler, flushes it and checks the ShotOutcome
/// values raised through ShotResolved. The checks cover which hits share a shot, which target each
/// hit lands under, what role each takes, and how ToTerms turns captured figures into formula
/// terms. Outcomes are only read after Flush, so every test adds all its records first and inspects
/// the collected outcomes afterwards. The last test makes a handler throw during Flush and checks
/// that the buffered hit is still gone.
/// </summary>
public class AssemblerTests
{
    /// <summary>
    /// Each call makes a new GameObject, so every Unit is a distinct reference, and the tests
    /// compare targets by identity.
    /// </summary>
    private static Unit U() => new GameObject("dummy").AddComponent<Unit>();
    private static Weapon W() => new GameObject("gun").AddComponent<Weapon>();

    /// <summary>
    /// Subscribes before adding anything, adds the records in the order given, flushes once and
    /// returns every outcome in the order it was raised; a fresh assembler per call keeps buffered
    /// hits from carrying over between tests.
    /// </summary>
    private static List<ShotOutcome> Flush(params HitRecord[] hits)
    {
        var assembler = new HitAssembler();
        var outcomes = new List<ShotOutcome>();
        assembler.ShotResolved += outcomes.Add;
        foreach (var hit in hits) assembler.Add(hit);
        assembler.Flush();
        return outcomes;
    }

    /// <summary>
    /// Flattens an outcome to hit sequences, target by target and then hit by hit, so an order such
    /// as 3,1,2 shows both the target grouping and the order inside each target.
    /// </summary>
    private static int[] Seqs(ShotOutcome o) => o.Targets.SelectMany(t => t.Hits).Select(h => h.Terms.Sequence).ToArray();

    [Fact]
    public void ChainsJoinTheirRootsShotAndAMissingParentLeavesTheHitItsOwnRoot()
    {
        Unit a = U(), b = U();
        Weapon gun = W(), other = W();
        // Nested hits arrive before their parents, as the capture raises them.
        var shots = Flush(
            new HitRecord { Sequence = 3, ParentSequence = 2, Target = a, SourceInstanceId = 7 },
            new HitRecord { Sequence = 2, ParentSequence = 1, Target = b, SourceInstanceId = 7 },
            new HitRecord { Sequence = 1, Target = a, Weapon = gun },
            new HitRecord { Sequence = 5, ParentSequence = 4, Target = a, Weapon = other });
        // Hits 1 to 3 chain up to root 1 and form one shot keyed by gun. Hit 5 names parent 4,
        // which never arrives, so it stands as the root of a second shot keyed by the other
        // weapon.
        Assert.Equal(2, shots.Count);
        Assert.Same(gun, shots[0].Weapon);
        Assert.Equal(new[] { a, b }, shots[0].Targets.Select(t => t.Target));
        // Target a is listed first and holds 3 and then 1, so hits keep their arrival order inside
        // a target; b holds 2.
        Assert.Equal(new[] { 3, 1, 2 }, Seqs(shots[0]));
        Assert.Equal(new[] { HitRole.Nested, HitRole.Shot, HitRole.Nested }, shots[0].Targets.SelectMany(t => t.Hits).Select(h => h.Role));
        // The Nested term follows the Nested role, and the orphan root in the second shot is a
        // Shot with the term unset.
        Assert.True(shots[0].Targets[0].Hits[0].Terms.Nested);
        Assert.Equal(HitRole.Shot, shots[1].Targets[0].Hits[0].Role);
        Assert.False(shots[1].Targets[0].Hits[0].Terms.Nested);
    }

    [Fact]
    public void ShotsAreKeyedByWeaponThenSourceAndEachPeriodicRootIsItsOwnShot()
    {
        Unit t = U();
        Weapon gun = W(), other = W();
        var shots = Flush(
            new HitRecord { Sequence = 1, Target = t, Weapon = gun, SourceInstanceId = 5 },
            new HitRecord { Sequence = 2, Target = t, Weapon = other, SourceInstanceId = 5 },
            new HitRecord { Sequence = 3, Target = t, Weapon = gun },
            new HitRecord { Sequence = 4, Target = t, SourceInstanceId = 5 },
            new HitRecord { Sequence = 5, Target = t, SourceInstanceId = 6 },
            new HitRecord { Sequence = 6, Target = t, SourceInstanceId = 5 },
            new HitRecord { Sequence = 7, Target = t, Weapon = gun, Periodic = true, DamageType = DamageType.Fire },
            new HitRecord { Sequence = 8, Target = t, Weapon = gun, Periodic = true, DamageType = DamageType.Fire },
            new HitRecord { Sequence = 9, ParentSequence = 8, Target = t, Periodic = true, DamageType = DamageType.Fire });
        // Hits 1 and 3 share gun although only 1 has a source, and 2 with source 5 but another
        // weapon stands apart, so a weapon decides the key before a source does. Hits 4 and 6 have
        // no weapon and share source 5, while 5 with source 6 is separate. Periodic roots 7 and 8
        // match in weapon and type, yet each opens its own shot, and 9 joins 8 only as its child.
        Assert.Equal(new[] { "1,3", "2", "4,6", "5", "7", "8,9" }, shots.Select(s => string.Join(",", Seqs(s))));
        Assert.Equal(new[] { false, false, false, false, true, true }, shots.Select(s => s.Periodic));
        // Inside a periodic shot the root takes the Periodic role and its child stays Nested.
        Assert.Equal(new[] { HitRole.Periodic, HitRole.Nested }, shots[5].Targets[0].Hits.Select(h => h.Role));
    }

    [Fact]
    public void TargetsTakeIsDummyFromTheirFirstHitAndTotalEveryHit()
    {
        Unit dummy = U(), enemy = U();
        Weapon gun = W();
        var shot = Flush(
            new HitRecord { Sequence = 1, Target = dummy, TargetIsDummy = true, Weapon = gun, Final = 30 },
            new HitRecord { Sequence = 2, Target = enemy, Weapon = gun, Final = 50 },
            new HitRecord { Sequence = 3, Target = dummy, Weapon = gun, Final = 20 },
            new HitRecord { Sequence = 4, ParentSequence = 1, Target = dummy, Final = 5 }).Single();
        // The dummy flag comes from the first hit on the dummy; the later hits on the dummy have
        // it unset and do not clear it.
        Assert.Equal(new[] { true, false }, shot.Targets.Select(t => t.IsDummy));
        // Totals add Final over all of a target's hits, nested ones included: 30 + 20 + 5 = 55 for
        // the dummy and 50 for the enemy.
        Assert.Equal(new[] { 55f, 50f }, shot.Targets.Select(t => t.Total));
    }

    [Fact]
    public void LaterShotHitsOfAnotherTypeOrWithoutCritChanceAreAddOnsPerTarget()
    {
        Unit a = U(), b = U();
        Weapon gun = W();
        HitRecord Hit(int seq, Unit t, DamageType type, float chance, int parent = 0) =>
            new HitRecord { Sequence = seq, ParentSequence = parent, Target = t, Weapon = gun, DamageType = type, CritChance = chance };
        var shot = Flush(
            Hit(1, a, DamageType.Normal, 0.1f), Hit(2, a, DamageType.Normal, 0f), Hit(3, a, DamageType.Fire, 0.1f),
            Hit(4, a, DamageType.Frost, 0f, 1), Hit(5, b, DamageType.Fire, 0f), Hit(6, b, DamageType.Fire, 0f)).Single();
        // On a, hit 1 is the Shot. Hit 2 matches its type but has zero crit chance, and hit 3 has
        // crit chance but Fire type, so both become add-ons. Hit 4 has a parent and stays Nested.
        // On b, hit 5 is the Shot, and 6, with the same type and the same zero chance, is a Shot
        // too.
        Assert.Equal(new[] { HitRole.Shot, HitRole.AddOn, HitRole.AddOn, HitRole.Nested }, shot.Targets[0].Hits.Select(h => h.Role));
        // The AddOn term follows the AddOn role only; nested hit 4 leaves it false.
        Assert.Equal(new[] { false, true, true, false }, shot.Targets[0].Hits.Select(h => h.Terms.AddOn));
        Assert.Equal(new[] { HitRole.Shot, HitRole.Shot }, shot.Targets[1].Hits.Select(h => h.Role));
    }

    /// <summary>
    /// In the first row the hit bonus is divided out of the incoming, 120 / 1.5 = 80, and the
    /// headshot out of the part multiplier, 3 / 1.5 = 2. In the second row the explosion figure 50
    /// with falloff 0.6 is taken as the incoming, the hit bonus comes out as 1, and a zero headshot
    /// reads as 1.
    /// </summary>
    [Theory]
    [InlineData(120f, 1.5f, 0f, 0f, 3f, 1.5f, 80f, 1.5f, 1f, 2f, 1.5f)]
    [InlineData(30f, 1.2f, 50f, 0.6f, 2f, 0f, 50f, 1f, 0.6f, 2f, 1f)]
    // An explosion without a falloff is not summed yet; a hit bonus below 1 reads as 1.
    [InlineData(40f, 0.5f, 50f, 0f, 1f, 1f, 40f, 1f, 1f, 1f, 1f)]
    public void ToTermsTakesTheBonusesOutOfTheCapturedFigures(float incoming, float hitBonus, float explosion, float falloff, float partMultiplier, float headshot,
        float wantIncoming, float wantHitBonus, float wantFalloff, float wantPartFactor, float wantHeadshot)
    {
        var terms = HitAssembler.ToTerms(new HitRecord { Incoming = incoming, HitBonus = hitBonus, ExplosionDamage = explosion, Falloff = falloff,
            PartMultiplier = partMultiplier, HeadshotBonus = headshot, Part = HitboxColliders.Parts.Thorax, DamageType = DamageType.Explosive });
        Assert.Equal(wantIncoming, terms.Incoming, 4);
        Assert.Equal(wantHitBonus, terms.HitBonus, 4);
        Assert.Equal(wantFalloff, terms.Falloff, 4);
        Assert.Equal(wantPartFactor, terms.PartFactor, 4);
        Assert.Equal(wantHeadshot, terms.HeadshotBonus, 4);
        // Thorax maps to BodyPart.Thorax, and the Explosive type sets IsExplosion in every row.
        Assert.Equal(BodyPart.Thorax, terms.Part);
        Assert.True(terms.IsExplosion);
    }

    [Fact]
    public void AThrowingHandlerStillEmptiesTheBuffer()
    {
        var assembler = new HitAssembler();
        int raised = 0;
        assembler.ShotResolved += _ => { raised++; throw new InvalidOperationException(); };
        assembler.Add(new HitRecord { Sequence = 1, Target = U(), Weapon = W() });
        // The handler runs once and its exception escapes Flush; the second Flush raises nothing,
        // so the buffered hit was dropped despite the throw.
        Assert.Throws<InvalidOperationException>(assembler.Flush);
        assembler.Flush();
        Assert.Equal(1, raised);
    }
}
