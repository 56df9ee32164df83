/*
 * The start: does the host's part for the plugin and no more. It loads the built plugin as the
 * loader does, with the current directory as the game's folder, and plays the stand-in game from
 * a script of lines (a file argument, or standard input). It prints the plugin's log and, at
 * `screen`, every active text under an enabled canvas in tree order with its object path.
 */
using System.Globalization;
using BepInEx.Bootstrap;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace NumbersGuy.Example;

public static class Program
{
    /// <summary>
    /// Builds the game before loading the plugin, so the plugin's Awake already finds the managers,
    /// cameras and languages. Only a FormatException from a line stops the run with 1; any other
    /// exception is not caught here.
    /// </summary>
    public static int Main(string[] args)
    {
        var game = new Game();
        // The plugin DLL is expected beside the example's own executable, not in the current
        // directory.
        game.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "NumbersGuy.dll"));
        // The game's first frame, in the menu, before the script plays.
        Frame.Step(Game.FrameSeconds);
        using var script = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        int number = 0;
        for (var line = script.ReadLine(); line != null; line = script.ReadLine())
        {
            number++;
            // Run echoes the line before parsing it, so an error message appears right after the
            // command that caused it.
            try { game.Run(line); }
            catch (FormatException e)
            {
                // The number counts every line read, blank and comment lines included, starting at
                // 1.
                Console.WriteLine("line " + number + ": " + e.Message);
                return 1;
            }
        }
        return 0;
    }
}

/// <summary>The stand-in game with its languages, fonts, player and cameras, played one script line at a time.</summary>
public sealed class Game
{
    /// <summary>
    /// One frame at 60 frames per second; `wait 0.5` rounds 0.5 / (1/60) to 30 frame steps.
    /// </summary>
    public const float FrameSeconds = 1f / 60f;

    /// <summary>
    /// Fonts names a key of the character sets built in the constructor, so each language's font
    /// terms resolve to assets such as "JP Regular". Code is what `lang` accepts.
    /// </summary>
    private static readonly (string Code, string Name, string Fonts)[] Languages =
    {
        ("en", "English", "Latin"), ("sv", "Swedish", "Latin"), ("fr", "French", "Latin"), ("it", "Italian", "Latin"),
        ("de", "German", "Latin"), ("es", "Spanish", "Latin"), ("pt", "Portuguese", "Latin"), ("ru", "Russian", "Latin"),
        ("pl", "Polish", "Latin"), ("tr", "Turkish", "Latin"), ("ja", "Japanese", "JP"), ("ko", "Korean", "KR"),
        ("zh-CN", "Chinese (Simplified)", "SC"), ("zh-TW", "Chinese (Traditional)", "TC"), ("ar", "Arabic", "Arabic"),
    };

    private readonly GameManager _manager;
    private readonly AsyncAssetLoading _loading;
    private readonly Player _player;
    private readonly Camera _menuCamera;
    private readonly Dictionary<string, Unit> _units = new();
    private readonly Dictionary<string, Weapon> _weapons = new();
    private Weapon _weapon;

    /// <summary>
    /// Registers 13 font assets: six character sets in two weights, plus "Latin Round" for ASCII.
    /// It then adds the 15 languages and builds the scene, which starts in the main menu seen
    /// through the menu camera.
    /// </summary>
    public Game()
    {
        var shader = new Shader("TextMeshPro/Distance Field", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness");
        // Each font asset is given the characters its set covers. The ranges are inclusive, and
        // the CJK sets share ASCII plus the kana and full-width blocks.
        var ascii = Range(' ', '~');
        var latin = ascii.Concat(Range('\u00A0', '\u017F')).Concat(Range('\u0400', '\u04FF')).Concat("—•");
        var cjk = ascii.Concat(Range('\u3000', '\u30FF')).Concat(Range('\uFF00', '\uFFEF'));
        var sets = new Dictionary<string, IEnumerable<char>>
        {
            ["Latin"] = latin, ["JP"] = cjk.Concat(Range('\u4E00', '\u9FFF')), ["KR"] = cjk.Concat(Range('\uAC00', '\uD7A3')),
            ["SC"] = cjk.Concat(Range('\u4E00', '\u9FFF')), ["TC"] = cjk.Concat(Range('\u4E00', '\u9FFF')), ["Arabic"] = ascii.Concat(Range('\u0600', '\u06FF')),
        };
        foreach (var set in sets)
            foreach (var weight in new[] { "Regular", "Semibold" })
                LocalizationManager.AddAsset(new TMP_FontAsset(set.Key + " " + weight, new Material(shader) { name = set.Key + " " + weight + " SDF" }, set.Value));
        LocalizationManager.AddAsset(new TMP_FontAsset("Latin Round", new Material(shader) { name = "Latin Round SDF" }, ascii));
        foreach (var language in Languages)
        {
            var terms = new Dictionary<string, string> { ["Font/Regular"] = language.Fonts + " Regular", ["Font/Semibold"] = language.Fonts + " Semibold" };
            // Only English gets a Font/Latin term, pointing at the round Latin font; other
            // languages have no such term.
            if (language.Code == "en") terms["Font/Latin"] = "Latin Round";
            LocalizationManager.AddLanguage(language.Name, language.Code, terms);
        }
        LocalizationManager.CurrentLanguageCode = "en";
        Keyboard.current = new Keyboard();

        _manager = new GameObject("GameManager").AddComponent<GameManager>();
        _loading = new GameObject("AsyncAssetLoading").AddComponent<AsyncAssetLoading>();
        var player = new GameObject("Player");
        _player = player.AddComponent<Player>();
        _player.playerCamera = new GameObject("Player Camera").AddComponent<Camera>();
        _menuCamera = new GameObject("Menu Camera").AddComponent<Camera>();
        _manager.PlayerScript = _player;
        // The player's Unit sits on the same GameObject as the Player component.
        _manager.PlayerUnit = player.AddComponent<Unit>();
        _manager.gameState = GameState.MainMenu;
        _manager.currentCamera = _menuCamera;
    }

    public List<BepInEx.BaseUnityPlugin> LoadPlugin(string path) => Chainloader.LoadPlugin(path);

    public void Run(string line)
    {
        Console.WriteLine("> " + line);
        // Text after '#' is dropped, and a line with no words is echoed but does nothing else.
        var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        switch (words[0])
        {
            case "level":
                _manager.gameState = GameState.Level;
                // Entering a level switches to the player camera and revives the player unit, so
                // `level` after `die` starts alive again.
                _manager.currentCamera = _player.playerCamera;
                _manager.PlayerUnit.UnitState = UnitState.Alive;
                break;
            case "menu":
                _manager.gameState = GameState.MainMenu;
                _manager.currentCamera = _menuCamera;
                break;
            case "hud":
                // Passes true only when the second word is exactly "off"; any other word passes
                // false, and a missing word is a FormatException.
                _player.HideHud(LockStatePadlock.LockOnHud, Word(words, 1) == "off");
                break;
            case "die":
                _manager.PlayerUnit.UnitState = UnitState.Dead;
                break;
            case "lang":
                // Word checks that the language code exists before words[1] is read, so a missing
                // code reports a missing word, not an index error.
                if (!Languages.Any(l => l.Code == Word(words, 1))) throw new FormatException("no language " + words[1]);
                _loading.ChangeLanguage(words[1]);
                break;
            case "weapon":
                Equip(words);
                break;
            case "shoot":
                (_weapon ?? throw new FormatException("no weapon equipped")).Shoot();
                break;
            case "hit":
                // A line such as `hit dummy head > hit enemy1 body` is split on '>' into one hit
                // per segment, and each segment must itself begin with "hit".
                var hits = line.Split('>').Select(Hit).ToList();
                // Each hit records the next one as its cause, forming a chain from the first. Only
                // the first hit is dealt to its target; the later ones exist only inside that
                // chain.
                for (int i = 1; i < hits.Count; i++) hits[i - 1].Info.causes.Add(new KeyValuePair<Unit, DamageInfo>(hits[i].Target, hits[i].Info));
                hits[0].Target.Damage(hits[0].Info);
                break;
            case "wait":
                // Seconds are rounded to whole frames, so a zero or negative time steps nothing.
                for (int frames = (int)Math.Round(Number(Word(words, 1)) / FrameSeconds); frames > 0; frames--) Frame.Step(FrameSeconds);
                break;
            case "press":
                // Key names are matched to the Key enum without regard to case, so `press f9` and
                // `press F9` press the same key.
                Keyboard.current.Press(Enum.TryParse<Key>(Word(words, 1), true, out var key) ? key : throw new FormatException("no key " + words[1]));
                break;
            case "screen":
                // One frame is stepped first, so the plugin's per-frame updates show in the
                // printout.
                Frame.Step(FrameSeconds);
                PrintScreen();
                break;
            default:
                throw new FormatException("unknown command " + words[0]);
        }
    }

    /// <summary>weapon NAME damage=N cooldown=N magazine=N reload=N ammo=N pellets=N crit=N [melee]; a known name is equipped again.</summary>
    private void Equip(string[] words)
    {
        var name = Word(words, 1);
        // A name seen before equips the same weapon object again, and the options that follow
        // change it. On a miss, TryGetValue leaves _weapon null until the new weapon is assigned.
        if (!_weapons.TryGetValue(name, out _weapon)) _weapons[name] = _weapon = new GameObject(name).AddComponent<Weapon>();
        foreach (var (option, value) in Options(words.Skip(2)))
        {
            switch (option)
            {
                case "damage": _weapon.damage = Number(value); break;
                case "cooldown": _weapon.cooldown = Number(value); break;
                // Integer options drop the fraction, so `magazine=2.9` sets 2.
                case "magazine": _weapon.magazineSize = (int)Number(value); break;
                case "reload": _weapon.reloadTime = Number(value); break;
                case "ammo": _weapon.ammoPerShot = (int)Number(value); break;
                case "pellets": _weapon.projectilesPerShot = (int)Number(value); break;
                case "crit": _weapon.critChance = Number(value); break;
                case "melee": _weapon.isMelee = true; break;
                default: throw new FormatException("unknown weapon option " + option);
            }
        }
    }

    /// <summary>hit dummy|dummyN|enemyN PART [type=T] [crit] [oil] [ghost=N] [bonus=N] [headshot=N] [resist=N] [explosion=N falloff=N] [damage=N] [tick]</summary>
    private (Unit Target, DamageInfo Info) Hit(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (Word(words, 0) != "hit") throw new FormatException("expected a hit after >");
        var target = Unit(Word(words, 1));
        if (!Enum.TryParse<HitboxColliders.Parts>(Word(words, 2), true, out var part)) throw new FormatException("no body part " + words[2]);
        // Damage, crit chance, melee, weapon and source come from the equipped weapon. With none
        // equipped, damage and crit chance are 0 and the hit is not melee; `damage=` can override
        // the damage.
        var info = new DamageInfo { weapon = _weapon, source = _weapon, part = part, melee = _weapon != null && _weapon.isMelee, damage = _weapon?.damage ?? 0f, critChance = _weapon?.critChance ?? 0f };
        // Resistance is kept aside and applied after all options. `resist` therefore uses the
        // damage type set by `type` in either order.
        float? mitigation = null;
        foreach (var (option, value) in Options(words.Skip(3)))
        {
            switch (option)
            {
                case "type": info.damageType = Enum.TryParse<DamageType>(value, true, out var type) ? type : throw new FormatException("no damage type " + value); break;
                case "crit": info.critical = true; break;
                case "oil": info.oiled = true; break;
                case "ghost": info.ghostBonus = Number(value); break;
                case "bonus": info.hitBonus = Number(value); break;
                case "headshot": info.headshotBonus = Number(value); break;
                case "resist": mitigation = Number(value); break;
                case "explosion": info.explosionDamage = Number(value); break;
                case "falloff": info.falloff = Number(value); break;
                case "damage": info.damage = Number(value); break;
                // A tick is periodic and carries no weapon, no source and no crit chance.
                case "tick": info.periodic = true; info.weapon = null; info.source = null; info.critChance = 0f; break;
                default: throw new FormatException("unknown hit option " + option);
            }
        }
        if (mitigation != null) target.SetMitigation(info.damageType, mitigation.Value);
        return (target, info);
    }

    private Unit Unit(string name)
    {
        // A target name is created once and reused, so repeated hits on `dummy1` land on the same
        // unit.
        if (_units.TryGetValue(name, out var unit)) return unit;
        if (!name.StartsWith("dummy") && !name.StartsWith("enemy")) throw new FormatException("a target is dummy… or enemy…, not " + name);
        unit = new GameObject(name).AddComponent<Unit>();
        // The prefix alone decides: `dummy2` is a training dummy and `enemy1` is not.
        unit.isTrainingDummy = name.StartsWith("dummy");
        return _units[name] = unit;
    }

    private static void PrintScreen()
    {
        // FindObjectsOfTypeAll also returns inactive canvases, hence the isActiveAndEnabled
        // filter.
        var canvases = Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.isActiveAndEnabled).ToList();
        if (canvases.Count == 0) Console.WriteLine("  (the overlay is hidden)");
        else if (canvases.Sum(canvas => Print(canvas.transform, "")) == 0) Console.WriteLine("  (no text)");
    }

    /// <summary>
    /// Walks the tree depth-first, printing a child before its own children. A path joins object
    /// names with '/' and leaves out the canvas itself. An inactive child is skipped together with
    /// its whole subtree. It returns the number of lines printed.
    /// </summary>
    private static int Print(Transform node, string path)
    {
        int printed = 0;
        for (int i = 0; i < node.childCount; i++)
        {
            var child = node.GetChild(i);
            if (!child.gameObject.activeSelf) continue;
            var childPath = path + child.gameObject.name;
            var text = child.GetComponent<TextMeshProUGUI>();
            if (text != null && text.enabled && text.text.Length > 0)
            {
                Console.WriteLine("  " + childPath + ": " + text.text);
                printed++;
            }
            printed += Print(child, childPath + "/");
        }
        return printed;
    }

    private static IEnumerable<(string, string)> Options(IEnumerable<string> words)
    {
        foreach (var word in words)
        {
            int split = word.IndexOf('=');
            // Splits on the first '=': `damage=5` gives ("damage", "5"), `a=b=c` gives ("a",
            // "b=c"), and a bare `crit` gives ("crit", null).
            yield return split < 0 ? (word, null) : (word.Substring(0, split), word.Substring(split + 1));
        }
    }

    private static string Word(string[] words, int index) => index < words.Length ? words[index] : throw new FormatException("missing a word after " + string.Join(' ', words));

    private static float Number(string text) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new FormatException("not a number: " + text);

    /// <summary>
    /// Both ends are included: Range('a', 'c') yields a, b and c.
    /// </summary>
    private static IEnumerable<char> Range(char from, char to) => Enumerable.Range(from, to - from + 1).Select(c => (char)c);
}
