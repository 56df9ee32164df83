/*
 * Plain data holders for damage arrivals and formula display. HitTerms carries one arrival's body
 * part, flags, incoming and final damage, and its multipliers. FormulaLine keeps a formula as
 * tokens, which can be rendered as text or reduced to a signature of keys.
 */
namespace NumbersGuy.Formula
{
    /// The body part a hit landed on.
    internal enum BodyPart { None, Eye, Head, Thorax, Body, Groin, Arm, Leg, Other }

    /// How a token reads: a plain number, a factor that raises or lowers the damage, an operator or the result.
    internal enum TokenTone { Plain, Up, Down, Operator, Result }

    /// The text for a key, or the English fallback.
    internal delegate string TextLookup(string key, string fallback);

    /// The terms behind one damage arrival.
    internal sealed class HitTerms
    {
        public int Sequence;
        public int ParentSequence;
        public BodyPart Part;
        public bool Periodic;
        public bool AddOn;
        public bool Nested;
        public string DamageType = "Normal";

        /// <summary>
        /// ScoreSession sums Final into total damage and averages Incoming over main hits for its
        /// paper rates.
        /// </summary>
        public float Incoming;
        public bool Crit;
        public bool Oil;
        public float GhostBonus;
        public float Final;

        /// <summary>
        /// Decided by string comparison on DamageType, so the exact spelling matters.
        /// </summary>
        public bool IsExplosion => DamageType == "Explosive";

        /// <summary>
        /// Multipliers default to 1, so one left unset does not change the damage.
        /// </summary>
        public float Falloff = 1f;
        public float HitBonus = 1f;
        public float PartFactor = 1f;
        public float HeadshotBonus = 1f;
        public float Mitigation = 1f;
    }

    /// One unit of a formula line.
    internal sealed class FormulaToken
    {
        public string Key;
        public string Text;
        public string Label;
        public TokenTone Tone;
        public override string ToString() => Text;
    }

    /// One formula line, kept as tokens.
    internal sealed class FormulaLine
    {
        public readonly System.Collections.Generic.List<FormulaToken> Tokens =
            new System.Collections.Generic.List<FormulaToken>();
        public bool HasCrit;
        /// The line's running total after its last operation.
        public float Result;

        public string Text
        {
            get
            {
                var builder = new System.Text.StringBuilder();
                // Tokens are joined with single spaces.
                for (int i = 0; i < Tokens.Count; i++)
                {
                    if (i > 0) builder.Append(' ');
                    builder.Append(Tokens[i].Text);
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Joins the token keys with '|' and ignores the texts, so lines with the same steps but
        /// different numbers share a signature.
        /// </summary>
        public string Signature
        {
            get
            {
                var builder = new System.Text.StringBuilder();
                for (int i = 0; i < Tokens.Count; i++)
                {
                    if (i > 0) builder.Append('|');
                    builder.Append(Tokens[i].Key);
                }
                return builder.ToString();
            }
        }
    }
}
