/*
 * Turns a list of damage hits into a row of operator and number tokens that reads as a formula and
 * ends in the summed total. Build splits the hits into nested, main and add-on hits. It passes one
 * main hit to BuildSingle and several to BuildPellets. Both lay out tokens through Inner,
 * BeforeDamageCall and OuterTokens, while Num and Op append to the shared FormulaLine. When the
 * hits cannot be shown as one formula, the line shrinks to a single total token, and FormatFactor
 * and FormatDamage decide how every number is rounded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NumbersGuy.Formula
{
    internal static class FormulaBuilder
    {
        /// <summary>
        /// Tolerance for every float comparison here: a factor within 0.0001 of 1 counts as 1 and
        /// is left out, and damage at or below it counts as none.
        /// </summary>
        private const float Epsilon = 0.0001f;

        /// <summary>
        /// Throws ArgumentException on null or empty input. A null lookup is replaced by one that
        /// returns the given default text, so every label then uses its built-in English.
        /// </summary>
        public static FormulaLine Build(IList<HitTerms> hits, TextLookup text)
        {
            if (hits == null || hits.Count == 0)
            {
                throw new ArgumentException("no hits", nameof(hits));
            }
            TextLookup t = text ?? new TextLookup((k, f) => f);

            FormulaLine line = new FormulaLine();
            float total = 0f;
            // Result sums the Final of every hit, nested ones and add-ons that are later hidden
            // included, so hidden terms still count toward the total.
            for (int i = 0; i < hits.Count; i++) { total += hits[i].Final; }
            line.Result = total;

            // nested hits are shown after the main part, not as add-ons
            List<HitTerms> nestedHits = new List<HitTerms>();
            List<HitTerms> direct = new List<HitTerms>();
            for (int i = 0; i < hits.Count; i++)
            {
                // A hit is nested when flagged so, or when a hit with its ParentSequence is in
                // this list; 0 means no parent, and a parent absent from the list leaves the hit
                // direct.
                bool nested = hits[i].Nested
                    || (hits[i].ParentSequence != 0 && ContainsSequence(hits, hits[i].ParentSequence));
                if (nested) { nestedHits.Add(hits[i]); } else { direct.Add(hits[i]); }
            }

            // the main type is that of the first direct hit; its hits that are not add-ons are the main hits
            string mainType = direct.Count > 0 ? direct[0].DamageType : hits[0].DamageType;
            // Main hits have the main type and no AddOn flag; every other direct hit becomes an
            // add-on, including hits of the main type flagged AddOn.
            List<HitTerms> mains = new List<HitTerms>();
            List<HitTerms> addOns = new List<HitTerms>();
            for (int i = 0; i < direct.Count; i++)
            {
                if (direct[i].DamageType == mainType && !direct[i].AddOn)
                {
                    mains.Add(direct[i]);
                }
                else
                {
                    addOns.Add(direct[i]);
                }
            }
            // Reached when every hit is nested, or when the first direct hit is itself an add-on
            // and no direct hit of its type is a main one.
            if (mains.Count == 0)
            {
                OnlyResult(line, hits.Count, t);
                return line;
            }

            bool built = mains.Count == 1
                ? BuildSingle(line, mains[0], addOns, t)
                : BuildPellets(line, mains, addOns, t);
            // Only BuildPellets can return false; clearing the tokens makes the total-only line
            // start empty.
            if (!built)
            {
                line.Tokens.Clear();
                OnlyResult(line, hits.Count, t);
                return line;
            }

            // Nested hits follow the whole main part as plain sums, keyed by their index in
            // nestedHits so keys stay unique; those that round to 0 are skipped.
            for (int i = 0; i < nestedHits.Count; i++)
            {
                if (!ShowsAsDamage(nestedHits[i].Final)) { continue; }
                Op(line, "+", "o-nest" + i);
                Num(line, "nest" + i, FormatDamage(nestedHits[i].Final), TypeName(nestedHits[i].DamageType, t), TokenTone.Plain);
            }

            // A single token means one main hit with no factors, add-ons or nested hits, so weapon
            // damage becomes weapon damage · no modifiers and no = result follows.
            if (line.Tokens.Count == 1)
            {
                // nothing modifies the base, so the breakdown would read "x = x"
                FormulaToken only = line.Tokens[0];
                only.Label = t.Invoke("formula.noModifiers", "{0} · no modifiers").Replace("{0}", only.Label);
                return line;
            }

            // The result token shows the total of all hits, not of the visible terms.
            Op(line, "=", "o-eq");
            Num(line, "result", FormatDamage(total), "", TokenTone.Result);
            return line;
        }

        // ---- one hit ----

        // Builds one main hit with its add-ons. Add-ons that show damage or
        // fizzle to zero are kept.
        private static bool BuildSingle(FormulaLine line, HitTerms main, List<HitTerms> addOns, TextLookup t)
        {
            // An add-on shows when its Final formats as nonzero, or when it had incoming damage
            // but ended at 0, e.g. 5 fire reduced to 0, so the zero is shown rather than dropped.
            List<HitTerms> visible = new List<HitTerms>();
            for (int i = 0; i < addOns.Count; i++)
            {
                bool fizzled = addOns[i].Incoming > Epsilon && addOns[i].Final <= Epsilon;
                if (ShowsAsDamage(addOns[i].Final) || fizzled) { visible.Add(addOns[i]); }
            }

            Outer mainOuter = OuterOf(main);
            // The outer factors can be written once only if every visible add-on has the main
            // hit's part, headshot and resistance factors.
            bool sharedOuter = true;
            for (int i = 0; i < visible.Count; i++)
            {
                if (!OuterOf(visible[i]).SameAs(mainOuter)) { sharedOuter = false; }
            }

            if (visible.Count == 0 || sharedOuter)
            {
                // (base + other) × outer, or just base × outer
                bool grouped = (visible.Count > 0 || HasAddition(main)) && !mainOuter.IsIdentity;
                // Brackets appear only when a sum sits inside and some outer factor follows: main
                // 10 with a 4 fire add-on, both at part 1.5, reads ( 10 + 4 ) × 1.5, while 10
                // alone reads 10 × 1.5.
                if (grouped) { Op(line, "(", "o-open"); }
                Inner(line, main, "", BaseLabel(main, t), t);
                for (int i = 0; i < visible.Count; i++)
                {
                    Op(line, "+", "o-add" + i);
                    // The add-prefix keys each add-on's tokens apart from the main hit's.
                    Inner(line, visible[i], "add" + i + ".", AddOnLabel(visible[i].DamageType, t), t);
                }
                if (grouped) { Op(line, ")", "o-close"); }
                OuterTokens(line, mainOuter, "", t);
            }
            else
            {
                // the outer factors differ, so each hit gets its own group
                Part(line, main, mainOuter, "", BaseLabel(main, t), t);
                // Each add-on then carries its own inner and outer factors, joined to the main
                // group by +.
                for (int i = 0; i < visible.Count; i++)
                {
                    Op(line, "+", "o-add" + i);
                    Part(line, visible[i], OuterOf(visible[i]), "add" + i + ".", AddOnLabel(visible[i].DamageType, t), t);
                }
            }
            // Only the main hit's crit sets HasCrit; crits on add-ons show as tokens but leave it
            // unset.
            line.HasCrit = main.Crit;
            return true;
        }

        // ---- shotgun spread ----

        private static bool BuildPellets(FormulaLine line, List<HitTerms> mains, List<HitTerms> addOns, TextLookup t)
        {
            HitTerms first = mains[0];
            // Every pellet must match the first in incoming damage, team-mark bonus, falloff, oil,
            // ghost and resistance, because these are written once for all; any mismatch returns
            // false before a token is added.
            for (int i = 1; i < mains.Count; i++)
            {
                if (!Near(mains[i].Incoming, first.Incoming)
                    || !Near(mains[i].HitBonus, first.HitBonus)
                    || !Near(mains[i].Falloff, first.Falloff)
                    || mains[i].Oil != first.Oil
                    || !Near(mains[i].GhostBonus, first.GhostBonus)
                    || !Near(mains[i].Mitigation, first.Mitigation))
                {
                    return false;   // pellets differ in a way one line cannot show
                }
            }
            if (first.GhostBonus > Epsilon)
            {
                for (int i = 0; i < mains.Count; i++)
                {
                    if (mains[i].Crit) { return false; }   // crits cannot be shown next to ghost damage
                }
            }

            // group pellets by what they can resolve to
            List<KeyValuePair<string, int>> order = new List<KeyValuePair<string, int>>();
            Dictionary<string, List<HitTerms>> groups = new Dictionary<string, List<HitTerms>>();
            for (int i = 0; i < mains.Count; i++)
            {
                HitTerms h = mains[i];
                // Pellets share a group when part, crit and the formatted headshot and part
                // factors match, so factors that differ only past the shown digits merge; a crit
                // head pellet keys as Head!@ followed by its factors.
                string key = h.Part + (h.Crit ? "!" : "") + "@" + FormatFactor(h.HeadshotBonus) + "/" + FormatFactor(h.PartFactor);
                List<HitTerms> bucket;
                if (!groups.TryGetValue(key, out bucket))
                {
                    bucket = new List<HitTerms>();
                    groups[key] = bucket;
                    // Each key keeps the index of its first pellet for the tie-break in the sort.
                    order.Add(new KeyValuePair<string, int>(key, i));
                }
                bucket.Add(h);
            }
            // Larger groups come first, and equal sizes keep the order in which their first pellet
            // appeared.
            order.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int byCount = groups[b.Key].Count.CompareTo(groups[a.Key].Count);
                return byCount != 0 ? byCount : a.Value.CompareTo(b.Value);
            });

            bool ghostGrouped = first.GhostBonus > Epsilon;
            if (ghostGrouped) { Op(line, "(", "o-gopen"); }
            // The shared terms are written once: base per pellet, falloff, bonus and oil, with
            // ghost bracketed alongside when present.
            Num(line, "base", FormatDamage(first.Incoming), t.Invoke("formula.perPellet", "per pellet"), TokenTone.Plain);
            BeforeDamageCall(line, first, "", t);
            if (first.Oil) { Op(line, "×", "o-oil"); Num(line, "oil", "2", t.Invoke("formula.oil", "oil"), TokenTone.Up); }
            if (ghostGrouped)
            {
                Op(line, "+", "o-ghost");
                Num(line, "ghost", FormatDamage(first.GhostBonus), t.Invoke("formula.ghost", "ghost"), TokenTone.Up);
                Op(line, ")", "o-gclose");
            }

            Op(line, "× (", "o-popen");
            for (int g = 0; g < order.Count; g++)
            {
                List<HitTerms> pellets = groups[order[g].Key];
                HitTerms rep = pellets[0];
                // Each group shows one combined factor times its pellet count: 3 crit pellets at
                // part 1.5 and headshot 1 give 2 × 1.5 × 1 = 3, shown as 3×3.
                float bodyFactor = (rep.Crit ? 2f : 1f) * rep.PartFactor * rep.HeadshotBonus;
                if (g > 0) { Op(line, "+", "o-pg" + order[g].Key); }
                string name = PartName(rep.Part, t);
                if (rep.Crit) { name = t.Invoke("formula.critOf", "{0} crit").Replace("{0}", name); }
                string label = t.Invoke("formula.pelletGroup", "{0} ({1})").Replace("{0}", name).Replace("{1}", pellets.Count.ToString(CultureInfo.InvariantCulture));
                TokenTone tone = bodyFactor > 1.0001f ? TokenTone.Up : (bodyFactor < 0.9999f ? TokenTone.Down : TokenTone.Plain);
                Num(line, "pg" + order[g].Key, FormatFactor(bodyFactor) + "×" + pellets.Count.ToString(CultureInfo.InvariantCulture), label, tone);
                if (rep.Crit) { line.HasCrit = true; }
            }
            Op(line, ")", "o-pclose");

            // Resistance is shared by all pellets, so it is written once after the bracket.
            if (!Near(first.Mitigation, 1f))
            {
                Op(line, "×", "o-res");
                Num(line, "res", FormatFactor(first.Mitigation), ResistanceLabel(first.Mitigation, t), Tone(first.Mitigation));
            }

            // other damage types were added once, on top, as ONE sum
            List<string> typeOrder = new List<string>();
            // Add-ons are summed per damage type in first-seen order and shown once each after the
            // pellet part; sums that round to 0 are dropped, so fizzled add-ons do not show here
            // as they do in BuildSingle.
            Dictionary<string, float> addOnSum = new Dictionary<string, float>();
            for (int i = 0; i < addOns.Count; i++)
            {
                // A null type is summed under the empty name that TypeName gives it.
                string type = addOns[i].DamageType ?? "";
                if (!addOnSum.ContainsKey(type)) { addOnSum[type] = 0f; typeOrder.Add(type); }
                addOnSum[type] += addOns[i].Final;
            }
            for (int i = 0; i < typeOrder.Count; i++)
            {
                if (!ShowsAsDamage(addOnSum[typeOrder[i]])) { continue; }
                Op(line, "+", "o-addsum" + typeOrder[i]);
                Num(line, "addsum" + typeOrder[i], FormatDamage(addOnSum[typeOrder[i]]), AddOnLabel(typeOrder[i], t), TokenTone.Plain);
            }
            return true;
        }

        // ---- one hit, as its own group ----

        private static void Part(FormulaLine line, HitTerms h, Outer outer, string prefix, string baseLabel, TextLookup t)
        {
            // Brackets only when ghost damage is added inside and an outer factor follows, giving
            // ( base + ghost ) × part.
            bool grouped = HasAddition(h) && !outer.IsIdentity;
            if (grouped) { Op(line, "(", prefix + "o-open"); }
            Inner(line, h, prefix, baseLabel, t);
            if (grouped) { Op(line, ")", prefix + "o-close"); }
            OuterTokens(line, outer, prefix, t);
        }

        // True when the hit adds ghost damage on top of its base.
        private static bool HasAddition(HitTerms h)
        {
            return h.GhostBonus > Epsilon;
        }

        // ---- the piece inside the parentheses ----

        // base, then falloff and bonus, then crit, oil and ghost
        private static void Inner(FormulaLine line, HitTerms h, string prefix, string baseLabel, TextLookup t)
        {
            // Tokens follow the reading order of the line, and the prefix keeps the main hit's
            // keys apart from each add-on's.
            Num(line, prefix + "base", FormatDamage(h.Incoming), baseLabel, TokenTone.Plain);
            BeforeDamageCall(line, h, prefix, t);
            if (h.Crit) { Op(line, "×", prefix + "o-crit"); Num(line, prefix + "crit", "2", t.Invoke("formula.crit", "crit"), TokenTone.Up); }
            if (h.Oil) { Op(line, "×", prefix + "o-oil"); Num(line, prefix + "oil", "2", t.Invoke("formula.oil", "oil"), TokenTone.Up); }
            if (h.GhostBonus > Epsilon)
            {
                Op(line, "+", prefix + "o-ghost");
                Num(line, prefix + "ghost", FormatDamage(h.GhostBonus), t.Invoke("formula.ghost", "ghost"), TokenTone.Up);
            }
        }

        // The shares vanilla folds in before DamageCall.
        private static void BeforeDamageCall(FormulaLine line, HitTerms h, string prefix, TextLookup t)
        {
            // Each factor shows only when it is not within Epsilon of 1; falloff is always toned
            // Down and the bonus Up.
            if (!Near(h.Falloff, 1f))
            {
                Op(line, "×", prefix + "o-falloff"); Num(line, prefix + "falloff", FormatFactor(h.Falloff), t.Invoke("formula.falloff", "falloff"), TokenTone.Down);
            }
            if (!Near(h.HitBonus, 1f))
            {
                Op(line, "×", prefix + "o-bonus"); Num(line, prefix + "bonus", FormatFactor(h.HitBonus), t.Invoke("formula.teamMark", "team mark"), TokenTone.Up);
            }
        }

        private static void OuterTokens(FormulaLine line, Outer o, string prefix, TextLookup t)
        {
            // Part, headshot and resistance follow in that order, each left out when within
            // Epsilon of 1, with the tone set by whether the factor is above or below 1.
            if (!Near(o.Part, 1f))
            {
                Op(line, "×", prefix + "o-part"); Num(line, prefix + "part", FormatFactor(o.Part), PartName(o.PartName, t), Tone(o.Part));
            }
            if (!Near(o.Headshot, 1f))
            {
                Op(line, "×", prefix + "o-hs"); Num(line, prefix + "hs", FormatFactor(o.Headshot), t.Invoke("formula.headshotBonus", "headshot bonus"), Tone(o.Headshot));
            }
            if (!Near(o.Mitigation, 1f))
            {
                Op(line, "×", prefix + "o-res"); Num(line, prefix + "res", FormatFactor(o.Mitigation), ResistanceLabel(o.Mitigation, t), Tone(o.Mitigation));
            }
        }

        // Shows only the summed result of all hits.
        private static void OnlyResult(FormulaLine line, int hitCount, TextLookup t)
        {
            // Counts every hit passed to Build, nested ones included, e.g. 12 hits.
            string label = t.Invoke("formula.hits", "{0} hits").Replace("{0}", hitCount.ToString(CultureInfo.InvariantCulture));
            Num(line, "result", FormatDamage(line.Result), label, TokenTone.Result);
        }

        // ---- names ----

        private static Outer OuterOf(HitTerms h)
        {
            return new Outer { Part = h.PartFactor, PartName = h.Part, Headshot = h.HeadshotBonus, Mitigation = h.Mitigation };
        }

        private static string BaseLabel(HitTerms h, TextLookup t)
        {
            // The checks run in order, so a child hit is named by its type even when periodic or
            // an explosion; a periodic fire hit reads fire tick.
            if (h.ParentSequence != 0) { return TypeName(h.DamageType, t); }
            if (h.Periodic) { return t.Invoke("formula.tick", "{0} tick").Replace("{0}", TypeName(h.DamageType, t)); }
            if (h.IsExplosion) { return t.Invoke("formula.explosion", "explosion"); }
            return t.Invoke("formula.weaponDamage", "weapon damage");
        }

        private static string ResistanceLabel(float mitigation, TextLookup t)
        {
            // Mitigation 0.75 gives 25 and reads resistance 25%; 1.2 gives -20 and reads weakness
            // 20%.
            float percent = (1f - mitigation) * 100f;
            decimal exact = ToDecimal(Math.Abs(percent));
            // Mitigation 0.998 gives 0.2, which rounds to 0 whole, so it keeps one decimal and
            // reads resistance 0.2%.
            decimal whole = Math.Round(exact, 0, MidpointRounding.AwayFromZero);
            // a tiny resistance keeps one decimal instead of reading 0%
            decimal shown = whole == 0m && exact != 0m ? Math.Round(exact, 1, MidpointRounding.AwayFromZero) : whole;
            string value = shown.ToString("0.#", CultureInfo.InvariantCulture);
            if (percent < 0f)
            {
                return t.Invoke("formula.weakness", "weakness {0}%").Replace("{0}", value);
            }
            return t.Invoke("formula.resistance", "resistance {0}%").Replace("{0}", value);
        }

        private static string PartName(BodyPart part, TextLookup t)
        {
            switch (part)
            {
                case BodyPart.Head: return t.Invoke("part.Head", "head");
                case BodyPart.Eye: return t.Invoke("part.Eye", "eye");
                case BodyPart.Thorax: return t.Invoke("part.Thorax", "chest");
                case BodyPart.Body: return t.Invoke("part.Body", "body");
                case BodyPart.Groin: return t.Invoke("part.Groin", "groin");
                case BodyPart.Arm: return t.Invoke("part.Arm", "arm");
                case BodyPart.Leg: return t.Invoke("part.Leg", "leg");
                default: return t.Invoke("part.Other", "body part");
            }
        }

        private static string AddOnLabel(string damageType, TextLookup t)
        {
            return t.Invoke("formula.addOn", "{0} add-on").Replace("{0}", TypeName(damageType, t));
        }

        internal static string TypeName(string damageType, TextLookup t)
        {
            switch (damageType)
            {
                case "Normal": return t.Invoke("type.Normal", "damage");
                case "Fire": return t.Invoke("type.Fire", "fire");
                case "Frost": return t.Invoke("type.Frost", "frost");
                case "Dark": return t.Invoke("type.Dark", "dark");
                case "Holy": return t.Invoke("type.Holy", "holy");
                case "Poison": return t.Invoke("type.Poison", "poison");
                case "Electric": return t.Invoke("type.Electric", "shock");
                case "Explosive": return t.Invoke("type.Explosive", "explosion");
                case "Bleed": return t.Invoke("type.Bleed", "bleeding");
                // Unknown types show lowercased as given, e.g. Acid as acid, and null gives an
                // empty name.
                default: return damageType != null ? damageType.ToLowerInvariant() : "";
            }
        }

        private static TokenTone Tone(float factor)
        {
            // Uses the same 0.0001 band around 1 as Near, so a factor left out of the line would
            // also be Plain.
            if (factor > 1.0001f) { return TokenTone.Up; }
            if (factor < 0.9999f) { return TokenTone.Down; }
            return TokenTone.Plain;
        }

        // ---- tokens ----

        private static void Num(FormulaLine line, string key, string value, string label, TokenTone tone)
        {
            // A null label becomes empty, so token labels are never null.
            line.Tokens.Add(new FormulaToken { Key = key, Text = value, Label = label ?? "", Tone = tone });
        }

        private static void Op(FormulaLine line, string symbol, string key)
        {
            line.Tokens.Add(new FormulaToken { Key = key, Text = symbol, Label = "", Tone = TokenTone.Operator });
        }

        private static bool ContainsSequence(IList<HitTerms> hits, int sequence)
        {
            // A linear scan, run once for each hit that has a parent.
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i].Sequence == sequence) { return true; }
            }
            return false;
        }

        private static bool Near(float a, float b)
        {
            // Absolute rather than relative tolerance, which suits factors near 1 and small damage
            // values.
            return Math.Abs(a - b) <= Epsilon;
        }

        // ---- numbers ----

        internal static string FormatFactor(float v)
        {
            // NaN and infinity would make the decimal conversion throw, so they and very large
            // values print raw.
            if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 1e9f)
            {
                return v.ToString(CultureInfo.InvariantCulture);
            }
            decimal exact = ToDecimal(v);
            // 0.998 rounds to 1.00, so 3 digits give 0.998; 0.9996 needs 4 digits; 0.00004 is
            // still 0 at 4 digits and prints 0.
            decimal rounded = Math.Round(exact, 2, MidpointRounding.AwayFromZero);
            // a factor near 0 or 1 gets more digits so it does not read as exactly 0 or 1
            for (int digits = 3; digits <= 4 && (rounded == 0m || rounded == 1m) && rounded != exact; digits++)
            {
                rounded = Math.Round(exact, digits, MidpointRounding.AwayFromZero);
            }
            return rounded.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static bool ShowsAsDamage(float v)
        {
            // 0.04 formats as 0 and is hidden, while 0.05 rounds away from zero to 0.1 and shows.
            return v > Epsilon && FormatDamage(v) != "0";
        }

        internal static string FormatDamage(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 1e15f)
            {
                return v.ToString(CultureInfo.InvariantCulture);
            }
            // One decimal with a trailing zero dropped: 12.0 reads 12 and 12.25 reads 12.3.
            return Math.Round(ToDecimal(v), 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static decimal ToDecimal(float v)
        {
            // The float-to-decimal cast keeps about seven significant digits, so 0.998f becomes
            // 0.998; it throws OverflowException on NaN or infinity.
            return (decimal)v;
        }

        /// <summary>
        /// The factors applied after the inner sum; PartName only supplies the label.
        /// </summary>
        private struct Outer
        {
            public float Part;
            public BodyPart PartName;
            public float Headshot;
            public float Mitigation;

            public bool SameAs(Outer o)
            {
                // Only the three factors are compared, so hits on different parts with equal
                // factors still share one outer group.
                return Near(Part, o.Part) && Near(Headshot, o.Headshot) && Near(Mitigation, o.Mitigation);
            }

            public bool IsIdentity
            {
                // True when OuterTokens would write nothing, so brackets would enclose a sum with
                // nothing multiplying it.
                get { return Near(Part, 1f) && Near(Headshot, 1f) && Near(Mitigation, 1f); }
            }
        }
    }
}
