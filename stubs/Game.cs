/*
 * Stand-in for the game (PerfectRandom.Sulfur.Core): only the types and members the plugin, its
 * capture patches and the example use. The game manager and the player say whether a level is
 * live; the asset loader keeps the font cache of the current language and tells of a language
 * change; weapons shoot and spawn projectiles; units take hits through one damage call that
 * computes the damage from the hit's inputs and runs the hits it causes from inside itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using TMPro;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core
{
    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() { Instance = (T)this; }
    }

    public enum GameState { MainMenu, Loading, Level }
    public enum LockStatePadlock { LockOnHud, LockOnAll }
    public enum FontStyle { Latin, Regular, Semibold }
    public enum DamageType { Normal, Fire, Frost, Dark, Holy, Poison, Electric, Explosive, Bleed }

    public sealed class HitboxColliders : MonoBehaviour
    {
        public enum Parts { None, Eye, Head, Thorax, Body, Groin, Arm, Leg }
    }

    public sealed class GameManager : StaticInstance<GameManager>
    {
        public GameState gameState;
        public bool awaitingStartLevel;
        public Camera currentCamera;
        public bool PlayerControllerLocked { get; set; }
        public Player PlayerScript { get; set; }
        public Unit PlayerUnit { get; set; }
    }

    public sealed class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        /// <summary>One font a FontStyle, for the current language.</summary>
        public TMP_FontAsset[] fontCache = new TMP_FontAsset[3];
        public event Action onLanguageChange;

        /// <summary>The game's language menu: switch the language, load its fonts and tell the listeners.</summary>
        public void ChangeLanguage(string code)
        {
            LocalizationManager.CurrentLanguageCode = code;
            FontLocalizer.LoadFontCache();
            onLanguageChange?.Invoke();
        }
    }

    public static class FontLocalizer
    {
        /// <summary>Fills the font cache from the current language's "Font/&lt;style&gt;" terms.</summary>
        public static void LoadFontCache()
        {
            var loading = StaticInstance<AsyncAssetLoading>.Instance;
            if (loading == null) return;
            foreach (FontStyle style in Enum.GetValues(typeof(FontStyle)))
            {
                var name = LocalizationManager.GetTranslation("Font/" + style, false);
                loading.fontCache[(int)style] = name != null ? LocalizationManager.GetTranslatedObject<TMP_FontAsset>(name) : null;
            }
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public enum UnitState { Alive, Dead }

    public sealed class Player : MonoBehaviour
    {
        private readonly HashSet<LockStatePadlock> _hudLocks = new HashSet<LockStatePadlock>();
        public Camera playerCamera;

        public void HideHud(LockStatePadlock padlock, bool hidden)
        {
            if (hidden) _hudLocks.Add(padlock);
            else _hudLocks.Remove(padlock);
        }

        public bool HudHiddenBy(LockStatePadlock padlock) => _hudLocks.Contains(padlock);
    }

    /// <summary>One hit's inputs, and the figures the damage call computes from them.</summary>
    public sealed class DamageInfo
    {
        public Weapon weapon;
        public UnityEngine.Object source;
        public DamageType damageType;
        public HitboxColliders.Parts part;
        public bool melee;
        public bool periodic;
        public float damage;
        public float hitBonus = 1f;
        public float explosionDamage;
        public float falloff = 1f;
        public float critChance;
        public bool critical;
        public bool oiled;
        public float ghostBonus;
        public float headshotBonus = 1f;
        /// <summary>Hits this one causes (a burst, a chain), run from inside its damage call.</summary>
        public readonly List<KeyValuePair<Unit, DamageInfo>> causes = new List<KeyValuePair<Unit, DamageInfo>>();

        public float incoming;
        public float headshotMultiplier;
        public float partMultiplier;
        public float beforeResistance;
        public float mitigation;
        public float final;
    }

    public class Unit : MonoBehaviour
    {
        private readonly Dictionary<DamageType, float> _mitigation = new Dictionary<DamageType, float>();
        public UnitState UnitState = UnitState.Alive;
        public float health = 1000f;
        public bool isTrainingDummy;

        /// <summary>Damage factor of each body part.</summary>
        public readonly Dictionary<HitboxColliders.Parts, float> partFactors = new Dictionary<HitboxColliders.Parts, float>
        {
            { HitboxColliders.Parts.Eye, 2f }, { HitboxColliders.Parts.Head, 1.5f }, { HitboxColliders.Parts.Arm, 0.8f }, { HitboxColliders.Parts.Leg, 0.8f },
        };

        /// <summary>What the unit lets through of a damage type: 0.75 takes a quarter off, 1.2 adds a fifth.</summary>
        public float GetMitigation(DamageType type) => _mitigation.TryGetValue(type, out var m) ? m : 1f;
        public void SetMitigation(DamageType type, float factor) { _mitigation[type] = factor; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(DamageInfo info)
        {
            info.incoming = info.explosionDamage > 0f ? info.explosionDamage * info.falloff : info.damage * info.hitBonus;
            bool head = info.part == HitboxColliders.Parts.Head || info.part == HitboxColliders.Parts.Eye;
            info.headshotMultiplier = head ? info.headshotBonus : 1f;
            info.partMultiplier = (partFactors.TryGetValue(info.part, out var factor) ? factor : 1f) * info.headshotMultiplier;
            info.beforeResistance = (info.incoming * (info.critical ? 2f : 1f) * (info.oiled ? 2f : 1f) + info.ghostBonus) * info.partMultiplier;
            info.mitigation = GetMitigation(info.damageType);
            info.final = Math.Max(0f, info.beforeResistance * info.mitigation);
            health -= info.final;
            if (health <= 0f && !isTrainingDummy) UnitState = UnitState.Dead;
            foreach (var caused in info.causes) caused.Key.Damage(caused.Value);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Weapons
{
    public sealed class Weapon : MonoBehaviour
    {
        public float damage;
        public float cooldown;
        public int magazineSize;
        public float reloadTime;
        public int ammoPerShot = 1;
        public int projectilesPerShot = 1;
        public float critChance;
        public bool isMelee;
        public int lastAmountShotProjectiles;

        /// <summary>The name as the game shows it: its "Weapons/&lt;name&gt;" term in the current language, else the name.</summary>
        public string DisplayName => LocalizationManager.GetTranslation("Weapons/" + name) ?? name;

        /// <summary>One shot: a melee swing spawns nothing, a gun one projectile a pellet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot()
        {
            lastAmountShotProjectiles = isMelee ? 0 : projectilesPerShot;
            for (int i = 0; i < lastAmountShotProjectiles; i++) SpawnProjectile();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnProjectile() { }
    }
}
