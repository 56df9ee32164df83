/*
 * Writes debug log lines for hit and shot events from HitCapture, and checks each hit's recorded
 * damage against a recomputation. Attach and Detach add and remove the same static handlers, so
 * they should be paired. The debug setting is read on every event, so logging can be switched
 * without detaching.
 */
using System;
using System.Globalization;
using UnityEngine;
using NumbersGuy.Capture;

namespace NumbersGuy.Diagnostics
{
    /// Prints every hit event and the damage recomputed from first principles, to check the game arithmetic
    /// is what we think it is. Only runs while debugLog is enabled.
    internal static class HitProbeLog
    {
        /// <summary>
        /// The tolerance is relative above 1 and absolute below it. At 200 damage the allowed gap
        /// is 2; at 0.5 it is 0.01.
        /// </summary>
        private const float Tolerance = 0.01f;

        public static void Attach()
        {
            HitCapture.HitCommitted += OnHit;
            HitCapture.ShotFired += OnShot;
        }

        public static void Detach()
        {
            HitCapture.HitCommitted -= OnHit;
            HitCapture.ShotFired -= OnShot;
        }

        private static void OnHit(HitRecord h)
        {
            if (!Plugin.DebugLog.Value) return;

            // Recompute the whole-damage figure before mitigation from the game's own formula and compare.
            float expected = (h.Incoming * (h.IsCritical ? 2f : 1f) * (h.OilDoubled ? 2f : 1f) + h.GhostBonus) * h.PartMultiplier;
            // This uses the recorded pre-resistance value, not the recomputed one, so each check
            // is tested on its own.
            float expectedFinal = Mathf.Max(0f, h.BeforeResistance * h.Mitigation);

            // Optional fields appear only when they differ from their neutral value. A
            // ParentSequence of 0 means the hit has no parent.
            string line = "[hit] #" + h.Sequence + (h.ParentSequence != 0 ? " (inside #" + h.ParentSequence + ")" : "") + " f=" + h.Frame +
                " target=" + Name(h.Target) + (h.TargetIsDummy ? " [dummy]" : "") + " weapon=" + Name(h.Weapon) + " src=" + h.SourceInstanceId +
                " type=" + h.DamageType + " part=" + h.Part + (h.Melee ? " melee" : "") + (h.Periodic ? " periodic" : "") +
                " | in=" + F(h.Incoming) +
                (h.HitBonus > 1f ? " (incl. bonus x" + F(h.HitBonus) + ")" : "") +
                (h.ExplosionDamage > 0f ? " (explosion " + F(h.ExplosionDamage) + " x falloff " + F(h.Falloff) + ")" : "") +
                " critChance=" + F(h.CritChance) + (h.IsCritical ? " CRIT x2" : "") +
                (h.OilDoubled ? " oil x2" : "") +
                (h.GhostBonus != 0f ? " ghost +" + F(h.GhostBonus) : "") +
                " part x" + F(h.PartMultiplier) + (h.HeadshotBonus != 1f ? " (headshot bonus x" + F(h.HeadshotBonus) + ")" : "") +
                " = " + F(h.BeforeResistance) +
                " resist x" + F(h.Mitigation) + " = " + F(h.Final);

            bool match = Math.Abs(expected - h.BeforeResistance) <= Tolerance * Math.Max(1f, h.BeforeResistance);
            bool matchFinal = Math.Abs(expectedFinal - h.Final) <= Tolerance * Math.Max(1f, h.Final);

            // Any mismatch raises the line to a warning and appends both expected figures.
            if (match && matchFinal) Plugin.Log.LogInfo(line);
            else Plugin.Log.LogWarning(line + " | MISMATCH expected beforeResist=" + F(expected) + " final=" + F(expectedFinal));
        }

        private static void OnShot(ShotRecord s)
        {
            if (!Plugin.DebugLog.Value) return;
            Plugin.Log.LogInfo("[shot] f=" + s.Frame + " t=" + s.Time.ToString("0.000", CultureInfo.InvariantCulture) +
                               " weapon=" + Name(s.Weapon) +
                               " projectiles last shot=" + s.Weapon.lastAmountShotProjectiles);
        }

        /// <summary>
        /// Invariant culture keeps decimal points stable in the log regardless of system locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        /// <summary>
        /// Unity's null comparison also catches destroyed objects, so these print "null" instead of
        /// throwing.
        /// </summary>
        private static string Name(UnityEngine.Object o) => o == null ? "null" : o.name;
    }
}
