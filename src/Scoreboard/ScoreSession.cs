/*
 * Accumulates one weapon's fight statistics across separate stretches of fighting. The constructor
 * and Resume both start a stretch through BeginStretch, which moves the start back to rounds fired
 * shortly before the hit. AddShot, AddProjectile and AddHit then feed the counters, and
 * LastHitTime follows the newest hit. IsPaused tells the caller to call Resume rather than extend
 * a stalled stretch. Duration sums the closed stretches and the open one, and the rate properties
 * divide damage by it or derive paper rates from the weapon's cooldown, magazine and reload.
 */
using System;
using System.Collections.Generic;
using NumbersGuy.Formula;

namespace NumbersGuy.Scoreboard
{
    /// The board's body-part groups, in the order the card lists them.
    internal enum PartGroup { Eye, Head, Chest, Body, Limbs, Other }

    /// One weapon's section of the board.
    internal sealed class ScoreSession
    {
        /// Silence that makes the session a new fight.
        public const float PauseAfterSeconds = 5f;

        /// How long before a hit a fired round still counts toward it.
        public const float LeadInSeconds = 1.5f;

        public readonly WeaponInfo Weapon;
        private bool _hitEnemies;
        public float StartTime { get; private set; }
        public float LastHitTime { get; private set; }
        public int Shots { get; private set; }
        public int Projectiles { get; private set; }
        public int MainHits { get; private set; }
        public int Crits { get; private set; }
        /// <summary>
        /// Indexed by (int)PartGroup, so every value GroupOf returns must cast into
        /// 0..PartGroupCount-1.
        /// </summary>
        private readonly int[] _partCounts = new int[PartGroupCount];
        public float TotalDamage { get; private set; }
        public bool HitEnemies {
            get { return _hitEnemies; }
            set
            {
                // Only a real change bumps Version, so setting the same value again leaves it
                // alone.
                if (_hitEnemies == value) return;
                _hitEnemies = value;
                Version++;
            }
        }
        /// Fighting time of the stretches before the current one.
        private float _pausedStretches;

        public ScoreSession(WeaponInfo weapon, float firstHitTime,
            IList<float> recentShots, IList<float> recentProjectiles)
        {
            Weapon = weapon;
            LastHitTime = firstHitTime;
            BeginStretch(firstHitTime, recentShots, recentProjectiles);
        }

        /// True once nothing has hit anything for PauseAfterSeconds.
        public bool IsPaused(float now)
        {
            return (now - LastHitTime) >= PauseAfterSeconds;
        }

        /// Hitting started again after a pause: the silent time stops
        /// counting, the stretch before it is kept.
        public void Resume(float hitTime, IList<float> recentShots,
            IList<float> recentProjectiles)
        {
            // Banks the stretch that just ended; the clamp keeps a stretch that never advanced
            // from subtracting time. Example: a stretch that started at 10 with its last hit at 14
            // adds 4 seconds.
            _pausedStretches += Math.Max(0f, LastHitTime - StartTime);
            LastHitTime = hitTime;
            Version++;
            BeginStretch(hitTime, recentShots, recentProjectiles);
        }

        private void BeginStretch(float hitTime, IList<float> recentShots,
            IList<float> recentProjectiles)
        {
            StartTime = hitTime;
            if (recentShots != null)
            {
                for (int i = 0; i < recentShots.Count; i++)
                {
                    // Only rounds in the window from hitTime-1.5 to hitTime count. Example: a hit
                    // at 10 with shots at 8.4, 9 and 9.8 counts two shots and sets StartTime to 9,
                    // because 8.4 falls outside.
                    if (recentShots[i] < hitTime - LeadInSeconds || recentShots[i] > hitTime)
                        continue;
                    Shots++;
                    // The first round fired belongs to the elapsed time, because
                    // DPS is damage over that span.
                    if (recentShots[i] < StartTime) StartTime = recentShots[i];
                }
            }
            if (recentProjectiles != null)
            {
                for (int i = 0; i < recentProjectiles.Count; i++)
                {
                    // Projectiles use the same window but do not move StartTime.
                    if (recentProjectiles[i] >= hitTime - LeadInSeconds &&
                        recentProjectiles[i] <= hitTime) Projectiles++;
                }
            }
        }
        /// <summary>
        /// Change counter raised by Resume, the Add methods and real HitEnemies changes; the
        /// lead-in counts made by BeginStretch do not raise it on their own.
        /// </summary>
        public int Version { get; private set; }

        public void AddShot() { Shots++; Version++; }
        public void AddProjectile() { Projectiles++; Version++; }

        public void AddHit(float time, bool main, HitTerms terms, float critChance)
        {
            TotalDamage += terms.Final;
            if (time > LastHitTime) LastHitTime = time;   // out-of-order arrivals
            Version++;
            // Non-main hits still add damage and keep the stretch alive, but they touch no hit,
            // crit, chance or part tallies.
            if (!main) return;
            MainHits++;
            if (terms.Crit) Crits++;
            _critChanceSum += critChance;
            _mainIncomingSum += terms.Incoming;
            _partCounts[(int)GroupOf(terms.Part)]++;
        }
        private float _critChanceSum;
        private float _mainIncomingSum;

        /// Seconds of actual fighting: every hit-to-hit stretch counted, silence
        /// between them not.
        public float Duration
        {
            // Example: a closed stretch of 4 s plus an open one running from 25 to 27 gives 6 s.
            get { return _pausedStretches + Math.Max(0f, LastHitTime - StartTime); }
        }

        /// Rate displays need both enough time and at least two shots behind them.
        /// Melee weapons count their hits instead of shots.
        public bool HasRate => Duration >= 0.25f && (Weapon.Melee ? MainHits >= 2 : Shots >= 2);

        /// Damage over the measured fighting time. Zero when there is no rate.
        public float Dps => HasRate ? TotalDamage / Duration : 0f;

        public int PartCount(PartGroup group) => _partCounts[(int)group];

        public const int PartGroupCount = 6;

        /// <summary>
        /// Falls back to 1 when either count is zero; otherwise 16 projectiles over 2 shots gives
        /// 8.
        /// </summary>
        public float ProjectilesPerShot => Shots <= 0 || Projectiles <= 0 ? 1f : (float)Projectiles / Shots;

        /// Average incoming damage of a main hit, times the projectiles per shot.
        public float PaperDamagePerShot => MainHits <= 0 ? 0f : _mainIncomingSum / MainHits * ProjectilesPerShot;

        /// <summary>
        /// Zero for a weapon without a positive cooldown, which avoids a division by zero.
        /// </summary>
        public float PaperBurstDps => Weapon.Cooldown > 0 ? PaperDamagePerShot / Weapon.Cooldown : 0f;
        public float PaperSustainedDps
        {
            get
            {
                if (Weapon.Cooldown <= 0 || Weapon.MagazineSize <= 0 || Weapon.ReloadTime <= 0)
                    return 0f;
                // MagazineSize counts units of ammunition; AmmoPerShot turns
                // them into shots per magazine.
                int per = Math.Max(1, Weapon.AmmoPerShot);
                // Ceiling division: 30 units at 4 per shot gives 8 shots, the last one partial.
                int shots = (Weapon.MagazineSize + per - 1) / per;
                // Damage of a full magazine over its firing time plus the reload. Example: 40 per
                // shot, 30 shots, a 0.1 s cooldown and a 2 s reload give 1200 / 5 = 240.
                return PaperDamagePerShot * shots / (shots * Weapon.Cooldown + Weapon.ReloadTime);
            }
        }
        public float AverageCritChance => MainHits > 0 ? _critChanceSum / MainHits : 0f;
        /// <summary>
        /// Clamped to 1 in case main hits outnumber the projectiles counted.
        /// </summary>
        public float HitRate => Projectiles > 0 ? Math.Min(1f, (float)MainHits / Projectiles) : 0f;

        /// <summary>
        /// Folds body parts into the six board groups; any part not listed lands in Other.
        /// </summary>
        public static PartGroup GroupOf(BodyPart part)
        {
            switch (part)
            {
                case BodyPart.Eye: return PartGroup.Eye;
                case BodyPart.Head: return PartGroup.Head;
                case BodyPart.Thorax: return PartGroup.Chest;
                case BodyPart.Body:
                case BodyPart.Groin: return PartGroup.Body;
                case BodyPart.Arm:
                case BodyPart.Leg: return PartGroup.Limbs;
                default: return PartGroup.Other;
            }
        }
    }
}
