/*
 * Keeps the current weapon's ScoreSession from the captured shots and projectiles and from the
 * resolved shots. Rounds of the current weapon go straight into its running session; every other
 * round waits as a recent round, to be counted into the lead-in of the next session or stretch of
 * its weapon, and is forgotten once it is older than ScoreSession.LeadInSeconds.
 */
using System.Collections.Generic;
using NumbersGuy.Capture;
using NumbersGuy.Display;
using PerfectRandom.Sulfur.Core.Weapons;

namespace NumbersGuy.Scoreboard
{
    /// Feeds the session the scoreboard views show.
    internal sealed class ScoreboardTracker
    {
        private sealed class Round
        {
            public float Time;
            public int WeaponId;
            public bool Projectile;
        }

        private readonly List<Round> _recent = new List<Round>();
        /// The game's weapon behind Current, for reading its name again.
        private Weapon _weapon;

        /// The session the views show, or null.
        public ScoreSession Current { get; private set; }

        public void OnShot(ShotRecord shot)
        {
            OnRound(shot, false);
        }

        public void OnProjectile(ShotRecord shot)
        {
            OnRound(shot, true);
        }

        private void OnRound(ShotRecord round, bool projectile)
        {
            int id = round.Weapon.GetInstanceID();
            if (Current != null && Current.Weapon.Id == id && !Current.IsPaused(round.Time))
            {
                if (projectile) Current.AddProjectile();
                else Current.AddShot();
                return;
            }
            _recent.Add(new Round { Time = round.Time, WeaponId = id, Projectile = projectile });
        }

        /// Counts the outcome's dummies, and its enemies too when includeEnemies; an outcome with
        /// none of them changes nothing.
        public void OnOutcome(ShotOutcome outcome, float now, bool includeEnemies)
        {
            var counted = outcome.Targets.FindAll(t => t.IsDummy || includeEnemies);
            if (counted.Count == 0) return;

            Weapon weapon = outcome.Weapon;
            if (weapon != null && (Current == null || Current.Weapon.Id != weapon.GetInstanceID()))
            {
                _weapon = weapon;
                Current = new ScoreSession(Info(weapon), now, TakeRecent(weapon.GetInstanceID(), false), TakeRecent(weapon.GetInstanceID(), true));
            }
            // An outcome with no weapon (a tick whose root has none) only adds to a session.
            if (Current == null) return;
            if (Current.IsPaused(now))
            {
                Current.Resume(now, TakeRecent(Current.Weapon.Id, false), TakeRecent(Current.Weapon.Id, true));
            }

            foreach (var target in counted)
            {
                if (!target.IsDummy) Current.HitEnemies = true;
                foreach (var hit in target.Hits)
                {
                    Current.AddHit(now, weapon != null && hit.Role == HitRole.Shot, hit.Terms, hit.CritChance);
                }
            }
        }

        /// Forgets recent rounds too old to lead into a hit now.
        public void Tick(float now)
        {
            _recent.RemoveAll(r => r.Time < now - ScoreSession.LeadInSeconds);
        }

        public void Reset()
        {
            Current = null;
            _weapon = null;
            _recent.Clear();
        }

        /// Reads the current weapon's name again, in the language the game now shows.
        public void RefreshWeaponName()
        {
            if (Current != null && _weapon != null) Current.Weapon.Name = _weapon.DisplayName;
        }

        /// The weapon's recent rounds of one kind, taken out of the list.
        private List<float> TakeRecent(int weaponId, bool projectiles)
        {
            var times = new List<float>();
            foreach (var round in _recent)
            {
                if (round.WeaponId == weaponId && round.Projectile == projectiles) times.Add(round.Time);
            }
            _recent.RemoveAll(r => r.WeaponId == weaponId && r.Projectile == projectiles);
            return times;
        }

        private static WeaponInfo Info(Weapon weapon)
        {
            return new WeaponInfo
            {
                Id = weapon.GetInstanceID(),
                Melee = weapon.isMelee,
                Cooldown = weapon.cooldown,
                Name = weapon.DisplayName,
                AmmoPerShot = weapon.ammoPerShot,
                MagazineSize = weapon.magazineSize,
                ReloadTime = weapon.reloadTime
            };
        }
    }
}
