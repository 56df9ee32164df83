/*
 * Turns a buffer of captured hit records into ShotOutcome groups passed to ShotResolved listeners.
 * Add collects records, and Flush groups them and then always empties the buffer. Group finds each
 * hit's root through ParentSequence, keys the shot by that root, splits it by target, converts
 * each record to HitTerms and gives it a role. A second pass then marks add-on hits per target.
 * Shots, targets and hits keep the order of their first record, and only hits within the same
 * flush can join one chain.
 */
using NumbersGuy.Formula;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;

namespace NumbersGuy.Display;

/// <summary>How a hit came about: from the shot itself, a periodic tick, inside another hit, or as an add-on.</summary>
internal enum HitRole { Shot, Periodic, Nested, AddOn }

/// <summary>
/// One hit as the formula counts it. <see cref="CritChance"/> helps decide whether a later
/// hit of the same shot counts as an add-on.
/// </summary>
internal sealed class CountedHit
{
    /// <summary>
    /// Formula inputs for the hit. Group sets their Nested and AddOn flags after conversion.
    /// </summary>
    public HitTerms Terms;
    /// <summary>
    /// Shot, Periodic or Nested from grouping, with some Shot hits later turned into AddOn.
    /// </summary>
    public HitRole Role;
    public float CritChance;
}

/// <summary>All the hits one target received in one shot.</summary>
internal sealed class TargetHits
{
    public Unit Target;
    public bool IsDummy;
    public readonly System.Collections.Generic.List<CountedHit> Hits = new System.Collections.Generic.List<CountedHit>();
    /// <summary>
    /// Sum of Final over every hit in Hits, nested and add-on hits included.
    /// </summary>
    public float Total;
}

/// <summary>One weapon shot, as the assembler hands it to the formula.</summary>
internal sealed class ShotOutcome
{
    public Weapon Weapon;
    /// <summary>
    /// Taken from the root hit, so a shot whose root is periodic counts as periodic as a whole.
    /// </summary>
    public bool Periodic;
    public readonly System.Collections.Generic.List<TargetHits> Targets = new System.Collections.Generic.List<TargetHits>();
}

/// <summary>
/// Buffers the captured hits and, on flush, groups them into shots.
///
/// Grouping: the chain's root is the hit whose ParentSequence never resolves to another hit
/// in the buffer. Hits are grouped by their root's key - the weapon, the source, or for a
/// periodic root its target, damage type and sequence - and then by target.
/// </summary>
internal sealed class HitAssembler
{
    /// <summary>
    /// Records in arrival order. That order decides the order of shots, targets and hits in the
    /// outcome.
    /// </summary>
    readonly System.Collections.Generic.List<NumbersGuy.Capture.HitRecord> _pending = new System.Collections.Generic.List<NumbersGuy.Capture.HitRecord>();

    /// <summary>
    /// Raised once per shot during Flush, in first-hit order.
    /// </summary>
    public event System.Action<ShotOutcome> ShotResolved;

    public void Add(NumbersGuy.Capture.HitRecord hit)
    {
        _pending.Add(hit);
    }

    public void Clear()
    {
        _pending.Clear();
    }

    public void Flush()
    {
        if (_pending.Count == 0)
        {
            return;
        }
        // The finally block empties the buffer even when grouping or a handler throws, so that
        // batch is dropped and not grouped again.
        try
        {
            System.Collections.Generic.List<ShotOutcome> outcomes = Group(_pending);
            for (int i = 0; i < outcomes.Count; i++)
            {
                ShotResolved?.Invoke(outcomes[i]);
            }
        }
        finally
        {
            _pending.Clear();
        }
    }

    static System.Collections.Generic.List<ShotOutcome> Group(System.Collections.Generic.List<NumbersGuy.Capture.HitRecord> hits)
    {
        // Maps each sequence to its index. If two records share a sequence, the later index wins.
        var bySequence = new System.Collections.Generic.Dictionary<int, int>();
        for (int i = 0; i < hits.Count; i++)
        {
            bySequence[hits[i].Sequence] = i;
        }

        var outcomes = new System.Collections.Generic.List<ShotOutcome>();
        var outcomeByKey = new System.Collections.Generic.Dictionary<string, ShotOutcome>();
        for (int i = 0; i < hits.Count; i++)
        {
            NumbersGuy.Capture.HitRecord hit = hits[i];
            NumbersGuy.Capture.HitRecord root = RootOf(hit, hits, bySequence);
            string key = KeyOf(root);
            ShotOutcome outcome;
            if (!outcomeByKey.TryGetValue(key, out outcome))
            {
                // Weapon and Periodic come from the first root seen for this key.
                outcome = new ShotOutcome { Weapon = root.Weapon, Periodic = root.Periodic };
                outcomeByKey[key] = outcome;
                outcomes.Add(outcome);
            }
            TargetHits target = TargetOf(outcome, hit);
            // A hit is nested when its chain led to another hit, and Nested takes priority over
            // Periodic for the role.
            bool nested = root.Sequence != hit.Sequence;
            HitTerms terms = ToTerms(hit);
            terms.Nested = nested;
            target.Hits.Add(new CountedHit
            {
                Terms = terms,
                Role = nested ? HitRole.Nested : (hit.Periodic ? HitRole.Periodic : HitRole.Shot),
                CritChance = hit.CritChance
            });
            target.Total += hit.Final;
        }

        // A later shot hit of another damage type, or one without crit chance after a first
        // hit that had it, is an add-on.
        for (int i = 0; i < outcomes.Count; i++)
        {
            for (int t = 0; t < outcomes[i].Targets.Count; t++)
            {
                System.Collections.Generic.List<CountedHit> list = outcomes[i].Targets[t].Hits;
                string seenShot = null;
                bool seenCrit = false;
                for (int k = 0; k < list.Count; k++)
                {
                    // Only Shot hits are compared: periodic and nested hits never become add-ons
                    // and never set the reference.
                    if (list[k].Role != HitRole.Shot)
                    {
                        continue;
                    }
                    if (seenShot == null)
                    {
                        // The first shot hit sets the reference type and crit state, and later
                        // hits are compared with it, not with each other.
                        seenShot = list[k].Terms.DamageType;
                        seenCrit = list[k].CritChance > 0f;
                    }
                    else if (list[k].Terms.DamageType != seenShot ||
                             (seenCrit && list[k].CritChance <= 0f))
                    {
                        // For example, take shot hits of type A with crit chance 0.1, then type A
                        // with chance 0, then type B. The second loses crit chance and the third
                        // changes type, so both become add-ons.
                        list[k].Role = HitRole.AddOn;
                        list[k].Terms.AddOn = true;
                    }
                }
            }
        }

        return outcomes;
    }

    /// <summary>
    /// Walks ParentSequence up to the hit that has no parent in the buffer, at most 32 steps.
    /// </summary>
    static NumbersGuy.Capture.HitRecord RootOf(
        NumbersGuy.Capture.HitRecord hit, System.Collections.Generic.List<NumbersGuy.Capture.HitRecord> hits,
        System.Collections.Generic.Dictionary<int, int> indexBySequence)
    {
        // A ParentSequence of 0 means no parent. A parent missing from the buffer ends the walk at
        // the current hit, and the 32-step cap keeps a looping chain from running forever by
        // returning wherever the walk stopped.
        NumbersGuy.Capture.HitRecord current = hit;
        for (int guard = 0; guard < 32 && current.ParentSequence != 0; guard++)
        {
            int parent;
            if (!indexBySequence.TryGetValue(current.ParentSequence, out parent))
            {
                break;
            }
            current = hits[parent];
        }
        return current;
    }

    /// <summary>
    /// Periodic roots are keyed by target, damage type and their own sequence, so each tick is a
    /// separate shot. Other roots share one key per weapon instance, or per source id when there is
    /// no weapon, so all of their hits in one flush join a single shot.
    /// </summary>
    static string KeyOf(NumbersGuy.Capture.HitRecord root)
    {
        if (root.Periodic)
        {
            // A null target contributes 0 to the key.
            return "tick:" + InstanceId(root.Target) + ":" + root.DamageType + ":" + root.Sequence;
        }
        if (root.Weapon != null)
        {
            return "weapon:" + root.Weapon.GetInstanceID();
        }
        return "source:" + root.SourceInstanceId;
    }

    /// <summary>
    /// Finds the target by linear search. A new TargetHits takes IsDummy from the first hit on that
    /// target.
    /// </summary>
    static TargetHits TargetOf(ShotOutcome outcome, NumbersGuy.Capture.HitRecord hit)
    {
        for (int i = 0; i < outcome.Targets.Count; i++)
        {
            if (outcome.Targets[i].Target == hit.Target)
            {
                return outcome.Targets[i];
            }
        }
        TargetHits target = new TargetHits { Target = hit.Target, IsDummy = hit.TargetIsDummy };
        outcome.Targets.Add(target);
        return target;
    }

    static int InstanceId(UnityEngine.Object o)
    {
        return o == null ? 0 : o.GetInstanceID();
    }

    /// <summary>The flow data a captured HIT carries, mapped to the formula's own vocabulary.</summary>
    internal static HitTerms ToTerms(NumbersGuy.Capture.HitRecord h)
    {
        // A missing headshot bonus, or a hit bonus not above 1, reads as 1.
        float head = h.HeadshotBonus > 0f ? h.HeadshotBonus : 1f;
        float hit = h.HitBonus > 1f ? h.HitBonus : 1f;
        // An explosion damage with a falloff is already summed: the falloff is kept and the
        // hit bonus stays neutral.
        bool preSummed = h.ExplosionDamage > 0f && h.Falloff > 0f;
        // For example, Incoming 120 with HitBonus 1.5 and no explosion gives Incoming 80, HitBonus
        // 1.5 and Falloff 1. ExplosionDamage 50 with Falloff 0.6 gives Incoming 50, Falloff 0.6
        // and HitBonus 1. A PartMultiplier of 3 with a headshot bonus of 1.5 gives PartFactor 2.
        return new HitTerms
        {
            Sequence = h.Sequence,
            ParentSequence = h.ParentSequence,
            DamageType = h.DamageType.ToString(),
            Part = MapPart(h.Part),
            Periodic = h.Periodic,
            Incoming = preSummed ? h.ExplosionDamage : h.Incoming / hit,
            Falloff = preSummed ? h.Falloff : 1f,
            HitBonus = preSummed ? 1f : hit,
            Crit = h.IsCritical,
            Oil = h.OilDoubled,
            GhostBonus = h.GhostBonus,
            // The part multiplier is taken without the headshot bonus.
            PartFactor = h.PartMultiplier / head,
            HeadshotBonus = head,
            Mitigation = h.Mitigation,
            Final = h.Final
        };
    }

    /// <summary>
    /// Each listed part maps to the BodyPart of the same name, and any other value maps to Other.
    /// </summary>
    static BodyPart MapPart(PerfectRandom.Sulfur.Core.HitboxColliders.Parts part)
    {
        switch (part)
        {
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.None:
                return BodyPart.None;
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Eye:
                return BodyPart.Eye;
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Head:
                return BodyPart.Head;
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Thorax:
                return BodyPart.Thorax;
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Body:
                return BodyPart.Body;
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Groin:
                return BodyPart.Groin;
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Arm:
                return BodyPart.Arm;
            case PerfectRandom.Sulfur.Core.HitboxColliders.Parts.Leg:
                return BodyPart.Leg;
            default:
                return BodyPart.Other;
        }
    }
}
