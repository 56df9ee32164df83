/*
 * Captures the game's damage, shot and projectile calls through Harmony patches and raises each
 * as a record. A damage call takes its sequence number when it starts, and one that starts while
 * another is still running is nested under that one. Its record is raised once the game has
 * computed the figures, so a nested hit is raised before the hit that caused it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;

namespace NumbersGuy.Capture
{
    /// One damage call: its inputs and every figure the game computed from them.
    internal sealed class HitRecord
    {
        public int Sequence;
        /// The sequence of the damage call this one ran inside, or 0.
        public int ParentSequence;
        public int Frame;
        public Unit Target;
        public bool TargetIsDummy;
        public Weapon Weapon;
        public int SourceInstanceId;
        public DamageType DamageType;
        public HitboxColliders.Parts Part;
        public bool Melee;
        public bool Periodic;
        /// Damage entering the call, already times HitBonus; an explosion's is ExplosionDamage × Falloff.
        public float Incoming;
        public float HitBonus;
        public float ExplosionDamage;
        public float Falloff;
        public float CritChance;
        public bool IsCritical;
        public bool OilDoubled;
        public float GhostBonus;
        /// The part's factor times HeadshotBonus, which is 1 off the head and eye.
        public float PartMultiplier;
        public float HeadshotBonus;
        public float BeforeResistance;
        public float Mitigation;
        public float Final;
    }

    /// One shot or one projectile of a weapon.
    internal sealed class ShotRecord
    {
        public int Frame;
        /// Time.unscaledTime, the clock the overlay hands the tracker.
        public float Time;
        public Weapon Weapon;
    }

    internal static class HitCapture
    {
        public static event Action<HitRecord> HitCommitted;
        public static event Action<ShotRecord> ShotFired;
        public static event Action<ShotRecord> ProjectileFired;

        private static int _sequence;
        /// Sequences of the damage calls now running, innermost on top.
        private static readonly Stack<int> Running = new Stack<int>();

        private static ShotRecord Shot(Weapon weapon)
        {
            return new ShotRecord { Frame = UnityEngine.Time.frameCount, Time = UnityEngine.Time.unscaledTime, Weapon = weapon };
        }

        [HarmonyPatch(typeof(Unit), nameof(Unit.Damage))]
        private static class DamagePatch
        {
            private static void Prefix(out int __state)
            {
                __state = ++_sequence;
                Running.Push(__state);
            }

            // A finalizer, so a call the game fails still leaves the running stack.
            private static void Finalizer(Exception __exception, Unit __instance, DamageInfo info, int __state)
            {
                Running.Pop();
                if (__exception != null) return;
                HitCommitted?.Invoke(new HitRecord
                {
                    Sequence = __state,
                    ParentSequence = Running.Count > 0 ? Running.Peek() : 0,
                    Frame = UnityEngine.Time.frameCount,
                    Target = __instance,
                    TargetIsDummy = __instance.isTrainingDummy,
                    Weapon = info.weapon,
                    SourceInstanceId = info.source != null ? info.source.GetInstanceID() : 0,
                    DamageType = info.damageType,
                    Part = info.part,
                    Melee = info.melee,
                    Periodic = info.periodic,
                    Incoming = info.incoming,
                    HitBonus = info.hitBonus,
                    ExplosionDamage = info.explosionDamage,
                    Falloff = info.falloff,
                    CritChance = info.critChance,
                    IsCritical = info.critical,
                    OilDoubled = info.oiled,
                    GhostBonus = info.ghostBonus,
                    PartMultiplier = info.partMultiplier,
                    HeadshotBonus = info.headshotMultiplier,
                    BeforeResistance = info.beforeResistance,
                    Mitigation = info.mitigation,
                    Final = info.final
                });
            }
        }

        // After the shot, so lastAmountShotProjectiles is this shot's.
        [HarmonyPatch(typeof(Weapon), nameof(Weapon.Shoot))]
        private static class ShootPatch
        {
            private static void Postfix(Weapon __instance) => ShotFired?.Invoke(Shot(__instance));
        }

        [HarmonyPatch(typeof(Weapon), nameof(Weapon.SpawnProjectile))]
        private static class ProjectilePatch
        {
            private static void Postfix(Weapon __instance) => ProjectileFired?.Invoke(Shot(__instance));
        }
    }
}
