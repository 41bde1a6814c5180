using System.Globalization;
using System.Text;

namespace DradeVan.Core;

/// <summary>
/// The game's configuration file, lanvaren_impact.toml, read and edited in place.
/// </summary>
/// <remarks>
/// The game writes this file itself on first launch with every setting present and
/// commented. Editing goes through a purpose-built reader
/// rather than a TOML library: the game uses its own dialect and this file has a fixed
/// shape, and a round trip through a general serializer would drop the comments that
/// explain each setting.
/// </remarks>
public sealed class GameConfig
{
    public const string FileName = "lanvaren_impact.toml";

    // Used when the game hasn't written one yet (its first-launch settings run uses the
    // same defaults). Kept to the settings this launcher exposes.
    private const string DefaultHeader = """
        # LANVAREN Impact! settings - read at startup. Restart the game after editing.

        # Internal render resolution (the game's native 1280x720 times this):
        #   1 = 1280x720 (original)
        #   2 = 2560x1440 (default, locked 60 fps on an RTX 4080)
        #   3 = 3840x2160 (sharpest, but roughly 35-40 fps in matches)
        resolution_scale = 2

        # Sharpening of the final picture (AMD FidelityFX CAS): present_effect = "bilinear" is off,
        # "cas" is on, with present_cas_additional_sharpness from 0 (light) to 1 (strong).
        present_effect = "cas"
        present_cas_additional_sharpness = 0.5

        """;

    /// <summary>CAS sharpness for sharpening levels 1 to 3.</summary>
    private static readonly double[] SharpeningSteps = [0.25, 0.5, 1.0];

    /// <summary>
    /// The file's lines are kept verbatim. Edits replace or insert single lines, so comments and
    /// layout survive a save.
    /// </summary>
    private readonly List<string> _lines;

    private GameConfig(string path, List<string> lines)
    {
        Path = path;
        _lines = lines;
    }

    public string Path { get; }

    public int ResolutionScale
    {
        get => GetInt("resolution_scale", 2);
        // Out-of-range scales are clamped before saving: 0 is written as 1, 5 as 3.
        set => Set("resolution_scale", Math.Clamp(value, 1, 3).ToString());
    }

    public int GpuAdapter
    {
        get => GetInt("d3d12_adapter", -1);
        set => Set("d3d12_adapter", value.ToString(CultureInfo.InvariantCulture));
    }

    public bool Fullscreen
    {
        get => GetBool("fullscreen", false);
        set => Set("fullscreen", value ? "true" : "false");
    }

    public bool VSync
    {
        get => GetBool("vsync", true);
        set => Set("vsync", value ? "true" : "false");
    }

    public bool Mute
    {
        get => GetBool("audio_mute", false);
        set => Set("audio_mute", value ? "true" : "false");
    }

    public bool UnlockAll
    {
        get => GetBool("lanvaren_unlock_all", false);
        set => Set("lanvaren_unlock_all", value ? "true" : "false");
    }

    public bool SkipIntro
    {
        get => GetBool("lanvaren_skip_intro", false);
        set => Set("lanvaren_skip_intro", value ? "true" : "false");
    }

    /// <summary>0 = off (present_effect "bilinear"), 1 = CAS light (0.25), 2 = CAS (0.5), 3 = CAS strong (1.0).</summary>
    public int Sharpening
    {
        get
        {
            // Get has already stripped the quotes, so this compares the bare word. Any effect
            // other than "cas" counts as off.
            if (Get("present_effect") != "cas")
                return 0;

            var value = double.TryParse(Get("present_cas_additional_sharpness"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0.0;
            // The splits are the midpoints between steps: 0.375 lies between 0.25 and 0.5, and
            // 0.75 between 0.5 and 1.0. A hand-edited 0.6 reads as 2. A missing or unparsable
            // value reads as 0.0, which is level 1.
            return value < 0.375 ? 1 : value < 0.75 ? 2 : 3;
        }
        set
        {
            // Turning sharpening off leaves the sharpness line untouched, so the old level returns
            // when it is switched on again.
            if (value <= 0)
            {
                Set("present_effect", "\"bilinear\"");
            }
            else
            {
                Set("present_effect", "\"cas\"");
                // Levels above 3 use the strongest step. InvariantCulture keeps 0.5 from being
                // written as "0,5".
                Set("present_cas_additional_sharpness",
                    SharpeningSteps[Math.Min(value, 3) - 1].ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    /// <param name="gameExeDirectory">The folder holding the game exe. The config sits next to it.</param>
    public static GameConfig Load(string gameExeDirectory)
    {
        var path = System.IO.Path.Combine(gameExeDirectory, FileName);
        // CRLF is folded to LF so no line keeps a stray '\r'. Save writes LF only. A missing file
        // starts from the defaults, and Path still names where Save will create it.
        var lines = File.Exists(path)
            ? [.. File.ReadAllText(path).Replace("\r\n", "\n").Split('\n')]
            : new List<string>(DefaultHeader.Split('\n'));

        return new GameConfig(path, lines);
    }

    public void Save()
    {
        // Trailing empty lines collapse into a single final newline.
        var text = string.Join("\n", _lines).TrimEnd('\n') + "\n";

        // The write goes to a temp file that is then moved over the config, so a failed write
        // leaves the old file intact.
        var temp = Path + ".tmp";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, Path, overwrite: true);
    }

    private int FindKey(string key)
    {
        for (var i = 0; i < _lines.Count; i++)
        {
            var trimmed = _lines[i].TrimStart();
            // Only top-level keys are handled. The first table header ends the search.
            if (trimmed.StartsWith('['))
                break;                      // past the flat keys, in a table
            var eq = trimmed.IndexOf('=');
            // The text left of '=' must equal the key exactly. eq > 0 rejects lines that start
            // with '='.
            if (eq > 0 && trimmed[..eq].Trim() == key && !trimmed.StartsWith('#'))
                return i;
        }
        return -1;
    }

    private string? Get(string key)
    {
        var i = FindKey(key);
        if (i < 0)
            return null;

        var value = _lines[i][(_lines[i].IndexOf('=') + 1)..];
        // An inline comment is cut off before the quotes are trimmed, so `present_effect = "cas" #
        // on` reads as cas.
        var comment = value.IndexOf('#');
        if (comment >= 0)
            value = value[..comment];
        return value.Trim().Trim('"');
    }

    private int GetInt(string key, int fallback)
        => int.TryParse(Get(key), out var value) ? value : fallback;

    private bool GetBool(string key, bool fallback)
        => Get(key) switch { "true" => true, "false" => false, _ => fallback };

    private void Set(string key, string value)
    {
        var i = FindKey(key);
        // Replacing a line drops any inline comment it had.
        var line = $"{key} = {value}";

        if (i >= 0)
        {
            _lines[i] = line;
            return;
        }

        // New keys go at the end of the flat section, before the first table
        // and any blank lines leading up to it.
        var insertAt = _lines.FindIndex(l => l.TrimStart().StartsWith('['));
        if (insertAt < 0)
            insertAt = _lines.Count;
        // With lines [a, b, "", "[t]"], insertAt moves from 3 to 2, so the new key lands right
        // after b.
        while (insertAt > 0 && string.IsNullOrWhiteSpace(_lines[insertAt - 1]))
            insertAt--;

        _lines.Insert(insertAt, line);
    }
}
