// Test helper: loads the plugin into the example's stand-in game as the example does, in a fresh
// game folder, and captures what the game and the plugin print.
using NumbersGuy.Example;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NumbersGuy.Tests;

internal sealed class Overlay : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();

    public readonly Game Game;
    /// <summary>What loading the plugin and the first frame printed.</summary>
    public readonly string LoadLog;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "numbersguy-" + Guid.NewGuid().ToString("N"));

    /// <summary>config: "Section.Key=value" lines written to the config file before the plugin loads.</summary>
    public Overlay(params string[] config)
    {
        Console.SetOut(_output);
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        Directory.SetCurrentDirectory(Folder);
        var sections = config.Select(c => c.Split('.', 2)).GroupBy(c => c[0]);
        File.WriteAllLines(ConfigPath, sections.SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Select(c => c[1].Replace("=", " = ")))));
        Game = new Game();
        Game.LoadPlugin(typeof(Plugin).Assembly.Location).Single();
        Frame.Step(Game.FrameSeconds);
        LoadLog = _output.ToString();
    }

    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg");

    /// <summary>Plays the script lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        _output.GetStringBuilder().Clear();
        foreach (var line in lines) Game.Run(line);
        return _output.ToString();
    }

    /// <summary>The texts the last `screen` printed, without their object paths.</summary>
    public static List<string> Texts(string printed) =>
        printed.Split('\n').Where(l => l.StartsWith("  ") && l.Contains(": ")).Select(l => l.Substring(l.IndexOf(": ") + 2).TrimEnd('\r')).ToList();

    /// <summary>Unloads the plugin and destroys every object the test left, so the next test starts on an empty screen.</summary>
    public void Dispose()
    {
        foreach (var root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null)) UnityEngine.Object.Destroy(root);
        Frame.Step(Game.FrameSeconds);
        Console.SetOut(_console);
    }
}
