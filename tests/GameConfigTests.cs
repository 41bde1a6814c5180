/*
 * Tests GameConfig, which loads its file from a folder and saves it back in place. Write puts the
 * given text into a new scratch folder as the config file, and Read reads back what Save wrote.
 * The tests check the values read from text, the clamped ranges, and the exact text Save produces:
 * existing lines and comments are kept, and keys the file lacked are added.
 */
using System.Globalization;
using DradeVan.Core;

namespace DradeVan.Tests;

public class GameConfigTests
{
    /// <summary>
    /// Returns the folder, not the file, because that is the argument GameConfig.Load takes.
    /// </summary>
    private static string Write(string text)
    {
        var folder = Scratch.Folder();
        File.WriteAllText(Path.Combine(folder, GameConfig.FileName), text);
        return folder;
    }

    private static string Read(string folder) => File.ReadAllText(Path.Combine(folder, GameConfig.FileName));

    [Fact]
    public void MissingFileStartsFromDefaultsAndSaveCreatesIt()
    {
        var folder = Scratch.Folder();
        var config = GameConfig.Load(folder);
        // When no file exists: scale 2, adapter -1, windowed, vsync on, sound on and sharpening
        // level 2.
        Assert.Equal((2, -1, false, true, false, 2), (config.ResolutionScale, config.GpuAdapter,
            config.Fullscreen, config.VSync, config.Mute, config.Sharpening));

        config.Fullscreen = true;
        config.Save();
        var text = Read(folder);
        Assert.Contains("# Internal render resolution", text);
        Assert.Contains("\nfullscreen = true\n", text);
        Assert.True(GameConfig.Load(folder).Fullscreen);
    }

    [Fact]
    public void SaveKeepsCommentsAndPutsNewKeysBeforeTheFirstTable()
    {
        // The comment after resolution_scale, the blank lines before [input] and the three
        // trailing newlines test how much of the layout Save keeps.
        var folder = Write("# top comment\nresolution_scale = 3 # sharp\nvsync = false\n\n\n[input]\nfullscreen = true\n\n\n");
        var config = GameConfig.Load(folder);
        Assert.Equal(3, config.ResolutionScale);
        Assert.False(config.VSync);
        Assert.False(config.Fullscreen);        // only flat keys are read

        config.VSync = true;
        config.Mute = true;
        config.Save();
        // audio_mute goes right after the last flat key, ahead of the blank lines before [input].
        // The inline comment survives, and the trailing blank lines shrink to one newline.
        Assert.Equal("# top comment\nresolution_scale = 3 # sharp\nvsync = true\naudio_mute = true\n\n\n[input]\nfullscreen = true\n",
            Read(folder));
    }

    [Fact]
    public void CommentedKeysAreNotReadAndCrlfIsFolded()
    {
        // Lines starting with #, with or without a space after it, are skipped on load.
        var config = GameConfig.Load(Write("# fullscreen = true\r\n#audio_mute = true\r\nd3d12_adapter = 2\r\n"));
        Assert.False(config.Fullscreen);
        Assert.False(config.Mute);
        Assert.Equal(2, config.GpuAdapter);

        config.Fullscreen = true;
        config.Save();
        // The file is rewritten with LF line endings, and with no table present the new key goes
        // after the last line.
        Assert.Equal("# fullscreen = true\n#audio_mute = true\nd3d12_adapter = 2\nfullscreen = true\n", Read(Path.GetDirectoryName(config.Path)!));
    }

    [Fact]
    public void AutomaticAdapterIsWrittenWithAPlainMinusInAnyCulture()
    {
        var folder = Write("d3d12_adapter = 1\n");
        var config = GameConfig.Load(folder);
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Swedish formats negative numbers with U+2212, which TOML does not read as a number.
            CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
            config.GpuAdapter = -1;
            config.Save();
        }
        finally
        {
            // Restored in finally so that a failing Save cannot leave Swedish culture in place for
            // later tests.
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("d3d12_adapter = -1\n", Read(folder));
    }

    [Fact]
    public void ResolutionIsClamped()
    {
        var config = GameConfig.Load(Scratch.Folder());
        // Values below 1 become 1, and values above 3 become 3.
        config.ResolutionScale = 0;
        Assert.Equal(1, config.ResolutionScale);
        config.ResolutionScale = 5;
        Assert.Equal(3, config.ResolutionScale);
    }

    [Fact]
    public void SharpeningLevelsReadAndWriteBothWays()
    {
        // present_effect "cas" with extra sharpness 0.6 reads as level 2, and the comment after
        // the quoted value is ignored.
        var folder = Write("present_effect = \"cas\" # on\npresent_cas_additional_sharpness = 0.6\n");
        var config = GameConfig.Load(folder);
        Assert.Equal(2, config.Sharpening);

        config.Sharpening = 3;
        Assert.Equal(3, config.Sharpening);
        config.Sharpening = 1;
        Assert.Equal(1, config.Sharpening);

        config.Sharpening = 0;
        config.Save();
        // Level 0 writes the bilinear effect and resets the sharpness to 0.25. The comment on
        // present_effect is lost because that line is rewritten whole.
        Assert.Equal("present_effect = \"bilinear\"\npresent_cas_additional_sharpness = 0.25\n", Read(folder));
        Assert.Equal(0, GameConfig.Load(folder).Sharpening);
    }
}
