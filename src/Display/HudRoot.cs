/*
 * Hosts the overlay on one persistent object. Hit, shot and projectile events from HitCapture feed
 * a HitAssembler and a ScoreboardTracker, and each resolved shot becomes a formula caption for its
 * highest-damage allowed target. Every LateUpdate follows the game's language and fonts, flushes
 * the assembler, advances the tracker and handles the reset key. Once a text font exists, it
 * builds the views lazily and shows the canvas only while IsLiveView holds. Fonts flow from the
 * game's font cache into the three views, and numbers switch to the Latin round face once it is
 * found. Nothing appears until Create has run; DestroyInstance removes the object, and OnDestroy
 * drops its event hooks.
 */
using BepInEx.Logging;
using NumbersGuy.Capture;
using NumbersGuy.Formula;
using NumbersGuy.Localization;
using NumbersGuy.Scoreboard;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Player = PerfectRandom.Sulfur.Core.Units.Player;

namespace NumbersGuy.Display
{
    /// <summary>
    /// The overlay root: a persistent object, hidden unless a live level has the player on camera.
    /// Fonts are taken from the game's current language, numbers use the Latin round font once it is
    /// loaded, and captions look up their string in the current language.
    /// </summary>
    internal sealed class HudRoot : MonoBehaviour
    {
        /// <summary>
        /// Minimum gap between language and font reload attempts in FollowLanguage;
        /// OnLanguageChange resets the wait to zero so the next frame retries at once.
        /// </summary>
        private const float RetrySeconds = 1f;

        /// <summary>
        /// The single live overlay; Create refuses a second one, and OnDestroy clears this field
        /// only when it still points at itself.
        /// </summary>
        private static HudRoot _instance;

        private Canvas _canvas;
        private RectTransform _canvasRect;
        private FormulaView _formula;
        private ScoreboardView _scoreboard;
        private ScoreLineView _scoreLine;
        /// <summary>
        /// Receives committed hits through Add; Tick calls Flush every frame, and OnShotResolved
        /// handles its ShotResolved event.
        /// </summary>
        private readonly HitAssembler _assembler = new HitAssembler();
        private readonly ScoreboardTracker _tracker = new ScoreboardTracker();

        /// <summary>
        /// _font is the main text face and _semibold the second face handed to the scoreboard
        /// views. _numbers is the face for numbers: the Latin round font once found, otherwise the
        /// same as _font.
        /// </summary>
        private TMP_FontAsset _font;
        private TMP_FontAsset _semibold;
        private TMP_FontAsset _numbers;
        private string _pluginDirectory;
        /// <summary>
        /// Kept so OnDestroy can unhook onLanguageChange from the same loader it was hooked to.
        /// </summary>
        private AsyncAssetLoading _languageSource;
        private float _nextLanguageAttempt;
        /// <summary>
        /// Starts true so the first frames load the language; OnLanguageChange sets it again, and
        /// it clears only once a game language code and a text font both exist.
        /// </summary>
        private bool _languageDirty = true;
        private bool _fontsLogged;
        private bool _numbersLatin;
        /// <summary>
        /// Per-language count of Latin font lookups. At 30 attempts one second apart, lookups stop
        /// after about 30 seconds until a language change or a lost font resets the count.
        /// </summary>
        private int _numberAttempts;
        private const int NumberAttemptLimit = 30;

        public static void Create(string pluginDirectory)
        {
            // A second call is ignored and keeps the first plugin directory.
            if (_instance != null) return;

            var go = new GameObject("Numbers Guy");
            // The object survives scene loads, so the tracker's state and the event hooks carry
            // across levels.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<HudRoot>();
            _instance._pluginDirectory = pluginDirectory;
        }

        public static void DestroyInstance()
        {
            if (_instance == null) return;
            Destroy(_instance.gameObject);
            // Cleared here as well as in OnDestroy, because Destroy only takes effect at the end
            // of the frame.
            _instance = null;
        }

        private void Awake()
        {
            var canvasGo = new GameObject("Numbers Guy Canvas", typeof(Canvas), typeof(CanvasScaler));
            canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A negative order draws this canvas beneath screen-space overlay canvases with a
            // higher sorting order.
            _canvas.sortingOrder = -90;
            // Stays hidden until Tick finds a live view.
            _canvas.enabled = false;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matches height only: at 2560x1440 each reference unit is 1440/1080 ≈ 1.33 pixels
            // whatever the width.
            scaler.matchWidthOrHeight = 1f;
            _canvasRect = (RectTransform)canvasGo.transform;

            // The formula is a caption that appears right after the shot. The digest remains available
            // through the optional scoreboard style.
            _assembler.ShotResolved += OnShotResolved;
            // Static events hold this component until OnDestroy unhooks them.
            HitCapture.HitCommitted += OnHit;
            HitCapture.ShotFired += OnShot;
            HitCapture.ProjectileFired += OnProjectile;
        }

        private void OnDestroy()
        {
            HitCapture.HitCommitted -= OnHit;
            HitCapture.ShotFired -= OnShot;
            HitCapture.ProjectileFired -= OnProjectile;
            _assembler.ShotResolved -= OnShotResolved;
            if (_languageSource != null)
            {
                _languageSource.onLanguageChange -= OnLanguageChange;
            }
            // A late destroy of an older object cannot forget a newer instance.
            if (_instance == this) _instance = null;
        }

        private void OnHit(HitRecord hit)
        {
            _assembler.Add(hit);
        }

        private void OnShot(ShotRecord shot)
        {
            _tracker.OnShot(shot);
        }

        private void OnProjectile(ShotRecord shot)
        {
            _tracker.OnProjectile(shot);
        }

        // A failing frame hides the overlay instead of letting Unity disable the behaviour; failures
        // are logged at most once per ErrorLogSeconds with a count of those in between.
        private void LateUpdate()
        {
            // Catching here keeps LateUpdate running on later frames, so the overlay recovers as
            // soon as Tick stops failing.
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                // Never leave the overlay up over a broken frame.
                _canvas.enabled = false;
                // Discards hits gathered so far, so they are not resolved on a later frame.
                _assembler.Clear();
                var now = Time.unscaledTime;
                _overlayErrors++;
                // With a failure every frame, the first is logged at once and the next only ten
                // seconds later, reporting about 600 failures at 60 fps.
                if (now >= _nextOverlayErrorLog)
                {
                    _nextOverlayErrorLog = now + ErrorLogSeconds;
                    Plugin.Log.LogError("The overlay failed and was hidden for this frame" +
                        (_overlayErrors > 1 ? " (" + _overlayErrors + " failures since the last report)" : "") + ": " + e);
                    _overlayErrors = 0;
                }
            }
        }

        private int _overlayErrors;
        private float _nextOverlayErrorLog;
        private const float ErrorLogSeconds = 10f;

        /// <summary>
        /// Language, assembler and tracker run every frame even while hidden. The views are built
        /// and shown only after a text font is known.
        /// </summary>
        private void Tick()
        {
            var now = Time.unscaledTime;

            FollowLanguage(now);
            // Flush can lead to OnShotResolved; before EnsureViews has run, _formula is null and
            // that handler only updates the tracker.
            _assembler.Flush();
            _tracker.Tick(now);

            var live = IsLiveView();
            // The reset key counts only during live play, so pressing it in menus leaves the
            // scoreboard alone.
            if (live && KeyInput.WasPressedThisFrame(Plugin.ScoreboardResetKey.Value))
            {
                _tracker.Reset();
                if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[scoreboard] cleared by the reset key");
            }

            // Without a font no views exist, and the canvas keeps whatever enabled state it last
            // had.
            if (_font == null) return;

            EnsureViews();

            // Advance the timed text before deciding whether the scene still supports the HUD.
            _formula.Tick(now, Plugin.FormulaHoldTime.Value, Plugin.FormulaScale.Value);
            // Turning the formula off in settings removes a caption that is already up.
            if (!Plugin.FormulaEnabled.Value && _formula.IsShowing) _formula.Clear();

            if (live)
            {
                UpdateScoreboard(now);
            }

            LogFontsOnce();

            // Hiding through the canvas, not the object, keeps this LateUpdate running.
            _canvas.enabled = live;
        }

        /// <summary>
        /// Every outcome reaches the tracker first, whatever the formula settings. The caption then
        /// explains one target: the largest Total among dummies, or among all targets under
        /// DummiesAndEnemies. Example: a dummy hit for 40 and an enemy for 90 explains the enemy
        /// under DummiesAndEnemies and the dummy otherwise.
        /// </summary>
        private void OnShotResolved(ShotOutcome outcome)
        {
            var now = Time.unscaledTime;
            _tracker.OnOutcome(outcome, now, Plugin.ScoreboardTargets.Value == TargetScope.DummiesAndEnemies);

            if (_formula == null || !Plugin.FormulaEnabled.Value) return;
            // Periodic outcomes are explained only when FormulaShowDamageOverTime is on, though
            // the tracker has already counted them.
            if (outcome.Periodic && !Plugin.FormulaShowDamageOverTime.Value) return;

            var allowed = Plugin.FormulaTargets.Value == TargetScope.DummiesAndEnemies;
            TargetHits best = null;
            for (int i = 0; i < outcome.Targets.Count; i++)
            {
                var target = outcome.Targets[i];
                if (!target.IsDummy && !allowed) continue;
                // Strict greater-than keeps the earlier target on a tie.
                if (best == null || target.Total > best.Total) best = target;
            }
            if (best == null) return;   // nothing to explain - never an empty frame

            // The caption covers every hit on that one target, in stored order.
            var terms = new List<HitTerms>(best.Hits.Count);
            for (int i = 0; i < best.Hits.Count; i++) terms.Add(best.Hits[i].Terms);
            var line = FormulaBuilder.Build(terms, LangText.Get);
            _formula.Show(line, now);
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[formula] " + line.Text);
        }

        /// <summary>
        /// At most one view shows. The Line style uses the one-line view, every other style except
        /// Off uses the panel, and no current session hides both.
        /// </summary>
        private void UpdateScoreboard(float now)
        {
            var style = Plugin.ScoreboardStyleSetting.Value;
            var session = _tracker.Current;
            var line = style == ScoreboardStyle.Line;
            var panel = style != ScoreboardStyle.Off && !line;
            if (session == null || !line) _scoreLine.Hide();
            if (session == null || !panel) _scoreboard.Hide();
            if (session == null || (!line && !panel)) return;
            var paused = session.IsPaused(now);
            // Null when the key is None or no keyboard exists; the views receive it as is.
            var keyName = KeyInput.DisplayName(Plugin.ScoreboardResetKey.Value);
            if (line) _scoreLine.Show(session, paused, keyName);
            else _scoreboard.Show(session, paused, keyName);
        }

        /// <summary>
        /// Each view is created once, after a text font exists. The formula's fonts are reapplied
        /// every frame, so it always holds the current number and text faces.
        /// </summary>
        private void EnsureViews()
        {
            if (_formula == null) _formula = new FormulaView(_canvasRect);
            if (_scoreboard == null)
            {
                _scoreboard = new ScoreboardView(_canvasRect, _font, _semibold);
                // A panel created after the Latin font was found gets it here; later finds reach
                // it through ResolveNumberFont.
                if (_numbersLatin) _scoreboard.SetNumberFont(_numbers);
            }
            if (_scoreLine == null) _scoreLine = new ScoreLineView(_canvasRect, _font, _semibold);
            _formula.SetFonts(_numbers, _font);
        }

        /// <summary>
        /// True only in a level the player should see: load finished, no locked player controller,
        /// the player alive, the gameplay camera actually rendering, and no hide padlock on the HUD.
        /// The camera check is what keeps the overlay off the title screen.
        /// </summary>
        private static bool IsLiveView()
        {
            var game = StaticInstance<GameManager>.Instance;
            if (game == null || game.gameState != GameState.Level || game.awaitingStartLevel) return false;
            if (game.PlayerControllerLocked) return false;      // shipping, victory, scripted death

            var player = game.PlayerScript;
            var unit = game.PlayerUnit;
            if (player == null || unit == null || unit.UnitState != UnitState.Alive) return false;
            if (player.HudHiddenBy(LockStatePadlock.LockOnHud) || player.HudHiddenBy(LockStatePadlock.LockOnAll)) return false;

            var camera = game.currentCamera;
            // Any other active camera, such as a cutscene or menu camera, fails the equality with
            // the player's own camera.
            return camera != null && camera == player.playerCamera && camera.isActiveAndEnabled;
        }

        /// <summary>
        /// Hooks the language-change event once the loader exists. At most once per second it then
        /// reloads strings and fonts while something is still missing: a dirty language, no game
        /// code, no text font, or an unfound Latin face within its attempt limit.
        /// </summary>
        private void FollowLanguage(float now)
        {
            if (_languageSource == null)
            {
                var loading = StaticInstance<AsyncAssetLoading>.Instance;
                if (loading != null)
                {
                    _languageSource = loading;
                    loading.onLanguageChange += OnLanguageChange;
                }
            }

            // The cached Latin font can be destroyed when the scene unloads.
            if (_numbersLatin && _numbers == null) ForgetNumberFont();

            var needMore = _languageDirty || LangText.GameCode == null || _font == null ||
                (!_numbersLatin && _numberAttempts < NumberAttemptLimit);
            if (!needMore || now < _nextLanguageAttempt) return;
            // Set before trying, so a failing reload waits a full second instead of retrying every
            // frame.
            _nextLanguageAttempt = now + RetrySeconds;

            if (LangText.Reload(_pluginDirectory))
            {
                LogLanguage();
                // Weapon names are refreshed only when Reload reports that strings were loaded.
                _tracker.RefreshWeaponName();
            }
            if (LangText.GameCode != null)
            {
                RefreshFont();
                ResolveNumberFont();
            }

            // The dirty flag stays set until both a code and a font exist, so a change made while
            // fonts are still loading is retried.
            if (LangText.GameCode != null && _font != null) _languageDirty = false;
        }

        /// <summary>
        /// Retries on the very next frame and forgets the Latin face, so numbers are looked up
        /// again for the new language.
        /// </summary>
        private void OnLanguageChange()
        {
            _languageDirty = true;
            _nextLanguageAttempt = 0f;
            ForgetNumberFont();
        }

        private void ForgetNumberFont()
        {
            _numbersLatin = false;
            _numberAttempts = 0;
            // Numbers use the text font until ResolveNumberFont finds the Latin face again.
            _numbers = _font;
        }

        private static void LogLanguage()
        {
            var summary = "Text language: " + LangText.GameCode + " - " + LangText.LoadedCount + " strings" +
                (LangText.LoadedFrom != null ? " from " + LangText.LoadedFrom : "") +
                (LangText.LastLoadNote != null ? " | " + LangText.LastLoadNote : "");
            // A language that loaded zero strings is logged as a warning.
            if (LangText.LoadedCount == 0) Plugin.Log.LogWarning(summary);
            else Plugin.Log.LogInfo(summary);
        }

        /// <summary>
        /// _font takes cache entry 2, or entry 1 when 2 is empty, and _semibold takes entry 1, or
        /// _font when 1 is empty. The early return when both already match re-fonts views only on a
        /// real change. Clearing _fontsLogged gets the new faces logged.
        /// </summary>
        private void RefreshFont()
        {
            var loading = StaticInstance<AsyncAssetLoading>.Instance;
            if (loading == null) return;

            // Force the game's own font cache load while either entry is still empty.
            if (loading.fontCache[2] == null || loading.fontCache[1] == null) FontLocalizer.LoadFontCache();

            var regular = loading.fontCache[1];
            var semibold = loading.fontCache[2] ?? regular;
            if (semibold == null || (semibold == _font && regular == _semibold)) return;

            _font = semibold;
            _semibold = regular ?? semibold;
            if (!_numbersLatin) _numbers = _font;
            // Passes _numbers, which stays the Latin face when it is already in use.
            if (_formula != null) _formula.SetFonts(_numbers, _font);
            if (_scoreboard != null) _scoreboard.SetFonts(_font, _semibold);
            if (_scoreLine != null) _scoreLine.SetFonts(_font, _semibold);
            _fontsLogged = false;
        }

        /// <summary>
        /// Numbers stay Latin even when the language has its own font: the round face is what the
        /// game uses for them. Retried up to NumberAttemptLimit times per language, since the asset
        /// may not be loaded yet.
        /// </summary>
        private void ResolveNumberFont()
        {
            if (_numbersLatin || _numberAttempts >= NumberAttemptLimit) return;
            // Counted before the lookup, so the message below is written only on the last of the
            // 30 tries.
            _numberAttempts++;

            var latin = GameLanguage.FontIn<TMP_FontAsset>("Font/" + PerfectRandom.Sulfur.Core.FontStyle.Latin, "English");
            if (latin == null)
            {
                if (_numberAttempts == NumberAttemptLimit)
                    Plugin.Log.LogInfo("The game's Latin round font isn't loaded; the formula uses the language's font for its numbers.");
                return;
            }

            _numbersLatin = true;
            _numbers = latin;
            // The formula, panel and log are updated here; the one-line view is never given the
            // number font.
            if (_formula != null) _formula.SetFonts(_numbers, _font);
            if (_scoreboard != null) _scoreboard.SetNumberFont(_numbers);
            _fontsLogged = false;
        }

        private void LogFontsOnce()
        {
            // Waits until some ShadowText has applied a font, so the shadow mode can be reported.
            // It logs again whenever a font change clears _fontsLogged.
            if (_fontsLogged || ShadowText.LastShadowMode == null) return;
            _fontsLogged = true;
            Plugin.Log.LogInfo("Fonts: numbers " + Name(_numbers) + ", text " + Name(_font) + " / " + Name(_semibold) +
                ", formula shadow " + ShadowText.LastShadowMode);
            if (Plugin.DebugLog.Value)
            {
                // A missing glyph renders as a box without any error; check every font in use.
                LogMissingGlyphs(_font);
                if (_semibold != _font) LogMissingGlyphs(_semibold);
            }
        }

        /// <summary>
        /// Logs each character of the loaded language strings that the font cannot draw, once per
        /// character. Keys and section titles are skipped.
        /// </summary>
        private static void LogMissingGlyphs(TMP_FontAsset font)
        {
            if (font == null) return;
            var missing = new StringBuilder();
            var seen = new HashSet<char>();
            foreach (var pair in LangText.Loaded)
            {
                if (pair.Key.StartsWith("entry.", StringComparison.Ordinal) ||
                    pair.Key.StartsWith("section.", StringComparison.Ordinal) ||
                    pair.Key.StartsWith("plugin.", StringComparison.Ordinal) ||
                    pair.Key.StartsWith("value.", StringComparison.Ordinal)) continue;  // keys and derived helper tokens
                var text = pair.Value ?? "";
                for (int i = 0; i < text.Length; i++)
                {
                    var c = text[i];
                    // Only missing characters enter seen, so each is reported once, with the first
                    // key where it appeared.
                    if (seen.Contains(c)) continue;
                    if (!UiKit.Draws(font, c))
                    {
                        seen.Add(c);
                        missing.Append(' ').Append(c).Append(" (").Append(pair.Key).Append(')');
                    }
                }
            }
            if (missing.Length > 0)
                Plugin.Log.LogWarning("Text language " + LangText.GameCode + ": " + font.name + " cannot draw" + missing);
        }

        private static string Name(UnityEngine.Object o)
        {
            return o != null ? o.name : "none";
        }

        /// <summary>The folder of an assembly file path, or null for an in-memory assembly.</summary>
        internal static string DirectoryOf(string assemblyLocation)
        {
            try
            {
                return Path.GetDirectoryName(assemblyLocation);
            }
            catch (Exception)
            {
                // GetDirectoryName throws on an empty or malformed path; any such failure yields
                // null.
                return null;
            }
        }
    }
}
