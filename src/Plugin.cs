/*
 * The BepInEx entry point. Awake binds the settings, patches the game's damage, shot and
 * projectile calls through Harmony, attaches the debug hit log and creates the overlay with the
 * folder of the plugin's DLL, where its lang catalogs lie. OnDestroy undoes those steps in reverse.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using NumbersGuy.Diagnostics;
using NumbersGuy.Display;
using UnityEngine.InputSystem;

namespace NumbersGuy
{
    /// <summary>Which targets a view takes: training dummies only, or enemies too.</summary>
    internal enum TargetScope { Dummies, DummiesAndEnemies }

    /// <summary>The scoreboard's look: none, the top-right card, or the one-line readout.</summary>
    internal enum ScoreboardStyle { Off, Panel, Line }

    [BepInPlugin(Guid, "Numbers Guy", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "numbersguy";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> FormulaEnabled;
        internal static ConfigEntry<float> FormulaHoldTime;
        internal static ConfigEntry<float> FormulaScale;
        internal static ConfigEntry<bool> FormulaShowDamageOverTime;
        internal static ConfigEntry<TargetScope> FormulaTargets;
        internal static ConfigEntry<bool> ReduceFormulaAnimation;
        internal static ConfigEntry<ScoreboardStyle> ScoreboardStyleSetting;
        internal static ConfigEntry<TargetScope> ScoreboardTargets;
        internal static ConfigEntry<Key> ScoreboardResetKey;
        internal static ConfigEntry<bool> DebugLog;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            FormulaEnabled = Config.Bind("Formula", "Enabled", true, "Show the damage formula after each shot.");
            FormulaHoldTime = Config.Bind("Formula", "HoldTime", 3f, "Seconds the formula stays up before it fades out.");
            FormulaScale = Config.Bind("Formula", "Scale", 1f, "Size of the formula; a line wider than the screen is shrunk to fit.");
            FormulaShowDamageOverTime = Config.Bind("Formula", "ShowDamageOverTime", false, "Also explain damage-over-time ticks.");
            FormulaTargets = Config.Bind("Formula", "Targets", TargetScope.Dummies, "Explain hits on training dummies only, or on enemies too.");
            ReduceFormulaAnimation = Config.Bind("Formula", "ReduceAnimation", false, "Change the formula's numbers without motion.");
            ScoreboardStyleSetting = Config.Bind("Scoreboard", "Style", ScoreboardStyle.Panel, "Off, a card at the top right (Panel), or one line below the centre (Line).");
            ScoreboardTargets = Config.Bind("Scoreboard", "Targets", TargetScope.Dummies, "Count hits on training dummies only, or on enemies too.");
            ScoreboardResetKey = Config.Bind("Scoreboard", "ResetKey", Key.F9, "Key that clears the scoreboard; None for no key.");
            DebugLog = Config.Bind("Debug", "Log", false, "Log every hit with an arithmetic check, every shot and every formula.");

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            HitProbeLog.Attach();
            HudRoot.Create(HudRoot.DirectoryOf(Info.Location));
            Log.LogInfo("Numbers Guy " + Info.Metadata.Version + " loaded");
        }

        private void OnDestroy()
        {
            HitProbeLog.Detach();
            HudRoot.DestroyInstance();
            _harmony.UnpatchAll(Guid);
        }
    }
}
